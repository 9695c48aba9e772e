/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into the
 * Linux test build; the Windows app uses the desktop framework's own class. Protect seals the data
 * with AES-GCM under a random per-user key kept in this machine's local application data, with the
 * optional entropy as associated data, so Unprotect of altered bytes or with other entropy throws
 * CryptographicException as DPAPI does. Layout: 12-byte nonce, 16-byte tag, ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private static readonly object KeyLock = new();
    private static byte[]? _userKey;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var sealedBytes = new byte[28 + userData.Length];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Encrypt(nonce, userData, sealedBytes.AsSpan(28), sealedBytes.AsSpan(12, 16), optionalEntropy);
        nonce.CopyTo(sealedBytes, 0);
        return sealedBytes;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28)
            throw new CryptographicException("The data is invalid.");

        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(UserKey(), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        lock (KeyLock)
        {
            if (_userKey is not null)
                return _userKey;

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dpapi-standin");
            var path = Path.Combine(dir, "user.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(dir);
                // CreateNew fails if another process wrote the key first; that key is read below.
                try
                {
                    using var file = new FileStream(path, FileMode.CreateNew);
                    file.Write(RandomNumberGenerator.GetBytes(32));
                }
                catch (IOException)
                {
                }
            }

            return _userKey = File.ReadAllBytes(path);
        }
    }
}
