/*
 * Decides where the app stores its data and hands out named subfolders beneath that root. The root
 * is a test override if one is set; otherwise a Data folder beside the executable when portable
 * mode is requested and that folder is writable; otherwise a PribeTro folder in local application
 * data. InitializeFromArgs sets IsPortableMode at startup, and ResolveDataRoot re-checks the same
 * signals on every access. The file also wraps current-user DPAPI protection, derives fixed-length
 * hashed file ids, and confines file names to a root directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PribeTro.Windows.Services;

public static class PortableStoragePaths
{
    /// <summary>
    /// Passed as extra entropy to both Protect and Unprotect. Changing these bytes stops data
    /// protected earlier from decrypting with them, leaving only the retry without entropy in
    /// UnprotectBytes.
    /// </summary>
    private static readonly byte[] VaultEntropy = Encoding.UTF8.GetBytes("<vault-entropy-placeholder>");
    /// <summary>
    /// Set only through ConfigureOverrideForTests; when non-null it takes precedence over both
    /// portable and profile storage.
    /// </summary>
    private static string? _overrideDataRoot;

    /// <summary>
    /// Written by InitializeFromArgs and also set to true by ResolveDataRoot. ResolveDataRoot never
    /// sets it back to false.
    /// </summary>
    public static bool IsPortableMode { get; private set; }

    /// <summary>
    /// AppContext.BaseDirectory normally ends with a separator; trimming it gives the bare folder
    /// path.
    /// </summary>
    public static string ExecutableDir => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Recomputed on every read. Each access, including every folder property below, can run the
    /// write probe and create directories.
    /// </summary>
    public static string DataRoot => ResolveDataRoot();
    public static string InboxDir => EnsureDirectory(Path.Combine(DataRoot, "DesktopGenerationInbox"));
    public static string OutboxDir => EnsureDirectory(Path.Combine(DataRoot, "DesktopSessionSummaryOutbox"));
    public static string ReportsDir => EnsureDirectory(Path.Combine(DataRoot, "GeneratedReports"));
    public static string SettingsDir => EnsureDirectory(Path.Combine(DataRoot, "Settings"));
    public static string PairingDir => EnsureDirectory(Path.Combine(DataRoot, "Pairing"));
    public static string VaultExportsDir => EnsureDirectory(Path.Combine(DataRoot, "Exports"));
    public static string LogsDir => EnsureDirectory(Path.Combine(DataRoot, "Logs"));

    /// <summary>
    /// Locations searched in order for pre-loaded PribeTro Android APK builds. Checked first is the
    /// <c>Assets\Mobile</c> staging folder next to the app executable.
    /// </summary>
    public static string MobileApkStagingDir
    {
        get
        {
            // Returns the first of these folders that already exists. If none exists, the first
            // one under the executable folder is created and returned, or, where that folder is
            // read-only, the one under the data root.
            string[] searchRoots =
            {
                Path.Combine(ExecutableDir, "Assets", "Mobile"),
                Path.Combine(ExecutableDir, "MobileApks"),
                Path.Combine(DataRoot, "MobileApks")
            };
            foreach (string root in searchRoots)
            {
                if (Directory.Exists(root))
                {
                    return root;
                }
            }

            try
            {
                return EnsureDirectory(Path.Combine(ExecutableDir, "Assets", "Mobile"));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                return EnsureDirectory(searchRoots[2]);
            }
        }
    }

    public static void ConfigureOverrideForTests(string? customDataRoot)
    {
        // A blank value clears the override. Other values are stored as full paths so later
        // relative-path changes do not affect them.
        _overrideDataRoot = string.IsNullOrWhiteSpace(customDataRoot)
            ? null
            : Path.GetFullPath(customDataRoot);
    }

    public static void InitializeFromArgs(string[] args)
    {
        bool cliPortable = args?.Any(a => string.Equals(a, "--portable", StringComparison.OrdinalIgnoreCase)) ?? false;
        string markerPath = Path.Combine(ExecutableDir, "portable.marker");
        string embeddedData = Path.Combine(ExecutableDir, "Data");

        // Portable mode needs one of three signals (the --portable flag, matched
        // case-insensitively; the marker file; or an existing Data folder) and a successful write
        // probe in the executable folder. Without a writable folder it falls back to profile
        // storage.
        if (cliPortable ||
            File.Exists(markerPath) ||
            Directory.Exists(embeddedData))
        {
            if (CanWriteToDirectory(ExecutableDir))
            {
                IsPortableMode = true;
                Directory.CreateDirectory(embeddedData);
                return;
            }
        }

        IsPortableMode = false;
    }

    public static byte[] ProtectBytes(byte[] plaintext)
    {
        // CurrentUser scope ties decryption to the same Windows user account.
        return ProtectedData.Protect(plaintext, VaultEntropy, DataProtectionScope.CurrentUser);
    }

    public static byte[] UnprotectBytes(byte[] protectedBytes)
    {
        try
        {
            return ProtectedData.Unprotect(protectedBytes, VaultEntropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // Retries without entropy, so blobs protected with no entropy still open. If this also
            // fails, the exception propagates.
            return ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        }
    }

    public static string ComputeSafeOpaqueFileId(string rawIdentifier)
    {
        // Trimmed, so " abc" and "abc" give the same id. Blank input hashes a random GUID, so each
        // call returns a different id.
        string normalized = string.IsNullOrWhiteSpace(rawIdentifier) ? Guid.NewGuid().ToString("N") : rawIdentifier.Trim();
        byte[] bytes = Encoding.UTF8.GetBytes(normalized);
        byte[] hash = SHA256.HashData(bytes);
        // 24 hex characters are the first 12 bytes of the SHA-256 digest, in lowercase.
        return Convert.ToHexString(hash)[..24].ToLowerInvariant();
    }

    public static string ResolveSafeChildPath(string rootDir, string fileName)
    {
        string rootFull = Path.GetFullPath(rootDir);
        // GetFileName drops any directory parts, and the check below rejects any name containing
        // "..", for example "a..b.txt".
        string safeFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeFileName) || safeFileName.Contains(".."))
        {
            throw new InvalidOperationException("Invalid storage file name.");
        }
        string childFull = Path.GetFullPath(Path.Combine(rootFull, safeFileName));
        // The trailing separator stops a sibling such as "C:\data2" from matching the root
        // "C:\data". The comparison ignores case.
        if (!childFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Storage path escapes root directory.");
        }
        return childFull;
    }

    private static string ResolveDataRoot()
    {
        if (!string.IsNullOrWhiteSpace(_overrideDataRoot))
        {
            return EnsureDirectory(_overrideDataRoot);
        }

        // Precedence below: override, then portable (flag or signals plus writable folder), then
        // LocalApplicationData\PribeTro.
        bool portable = IsPortableMode ||
            File.Exists(Path.Combine(ExecutableDir, "portable.marker")) ||
            Directory.Exists(Path.Combine(ExecutableDir, "Data"));

        if (portable)
        {
            string portableData = Path.Combine(ExecutableDir, "Data");
            if (CanWriteToDirectory(ExecutableDir))
            {
                IsPortableMode = true;
                return EnsureDirectory(portableData);
            }
        }

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return EnsureDirectory(Path.Combine(localAppData, "PribeTro"));
    }

    private static bool CanWriteToDirectory(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // The probe uses a random name and is deleted straight away. Any exception, including
            // one from creating the folder, counts as not writable.
            string probe = Path.Combine(dir, $".write-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string EnsureDirectory(string path)
    {
        // Creating a directory that already exists does nothing, so callers can use this on every
        // access.
        Directory.CreateDirectory(path);
        return path;
    }
}
