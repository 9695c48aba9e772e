/*
 * Opens an exported secure report: it reads the JSON envelope, checks the iteration bounds and
 * expiry, and derives a key from the passphrase with PBKDF2-SHA256. It then authenticates and
 * decrypts the payload by one of two schemes, chosen by the envelope's format string.
 * BuildReportDocument turns the decrypted JSON into a ReportDocument, lifting out the attachment
 * archive and composing a display title. Every failure surfaces as an exception carrying a
 * localized UiText message.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using PribeTro.Windows.Localization;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class ReportDecryptor
{
    /// <summary>
    /// Format is compared ordinally against these, so any difference in case or spacing is treated
    /// as an unknown format.
    /// </summary>
    private const string FormatVersionV1 = "pribetro-secure-report-v1";
    private const string FormatVersionV3 = "pribetro-secure-report-v3";
    /// <summary>
    /// v1 derives 64 bytes: the first 32 are the AES-CBC key and the last 32 are the HMAC-SHA256
    /// key.
    /// </summary>
    private const int DerivedKeyLengthV1 = 64;
    /// <summary>
    /// Envelopes outside this range are rejected before any key derivation, which caps the PBKDF2
    /// work a file can demand.
    /// </summary>
    private const int MinIterations = 100_000;
    private const int MaxIterations = 1_000_000;

    /// <summary>
    /// A blank path, a missing file or a blank passphrase fails before any parsing; only the file
    /// name, not the full path, becomes the source label.
    /// </summary>
    public ReportDocument DecryptFromFile(string inputFilePath, string passphrase)
    {
        if (string.IsNullOrWhiteSpace(inputFilePath) || !File.Exists(inputFilePath))
        {
            throw new FileNotFoundException(UiText.Get("FriendlyErrorFileNotFound"), inputFilePath);
        }

        if (string.IsNullOrWhiteSpace(passphrase))
        {
            throw new InvalidOperationException(UiText.Get("FriendlyErrorPassphraseMissing"));
        }

        var encryptedJson = File.ReadAllText(inputFilePath, Encoding.UTF8);
        return DecryptFromJson(encryptedJson, Path.GetFileName(inputFilePath), passphrase);
    }

    public ReportDocument DecryptFromJson(string encryptedJson, string sourceLabel, string passphrase)
    {
        var envelope = JsonSerializer.Deserialize<SecureReportEnvelope>(encryptedJson)
                       ?? throw new InvalidOperationException(UiText.Get("FriendlyErrorInvalidSecureFile"));

        if (envelope.Iterations < MinIterations || envelope.Iterations > MaxIterations)
        {
            throw new InvalidOperationException(UiText.Get("FriendlyErrorInvalidSecureFile"));
        }

        // An expiry of zero or less means the export never expires; otherwise it is compared with
        // this machine's UTC clock in Unix milliseconds.
        if (envelope.ExpiresAtUtcMs > 0)
        {
            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (nowMs > envelope.ExpiresAtUtcMs)
            {
                throw new InvalidOperationException(UiText.Get("FriendlyErrorExpiredExport"));
            }
        }

        var salt = Convert.FromBase64String(envelope.SaltB64);
        var iv = Convert.FromBase64String(envelope.IvB64);
        var ciphertext = Convert.FromBase64String(envelope.CiphertextB64);
        var authTag = Convert.FromBase64String(envelope.AuthTagB64);

        string plaintext;
        if (string.Equals(envelope.Format, FormatVersionV3, StringComparison.Ordinal))
        {
            var key = Rfc2898DeriveBytes.Pbkdf2(
                passphrase,
                salt,
                envelope.Iterations,
                HashAlgorithmName.SHA256,
                32);
            // A missing or non-positive epoch counts as 1. For example, expiry 0, 200000
            // iterations and epoch 0 give the AAD "pribetro-secure-report-v3|0|200000|1", so
            // editing any of these envelope fields fails the tag check.
            var effectiveKeyEpoch = envelope.KeyEpoch > 0 ? envelope.KeyEpoch : 1;
            var aad = Encoding.UTF8.GetBytes($"{FormatVersionV3}|{envelope.ExpiresAtUtcMs}|{envelope.Iterations}|{effectiveKeyEpoch}");
            var plaintextBytes = new byte[ciphertext.Length];
            // With a 16-byte tag size, AuthTagB64 must decode to 16 bytes; a wrong passphrase or
            // altered data makes Decrypt throw a CryptographicException and yield no plaintext.
            using var aesGcm = new AesGcm(key, 16);
            aesGcm.Decrypt(iv, ciphertext, authTag, plaintextBytes, aad);
            plaintext = Encoding.UTF8.GetString(plaintextBytes);
        }
        else
        {
        if (!string.Equals(envelope.Format, FormatVersionV1, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(UiText.Get("FriendlyErrorUnknownExportFormat"));
        }

            var key = Rfc2898DeriveBytes.Pbkdf2(
                passphrase,
                salt,
                envelope.Iterations,
                HashAlgorithmName.SHA256,
                DerivedKeyLengthV1);

            var encryptionKey = key[..32];
            var authKey = key[32..];

            // v1 binds format, expiry and iterations, but no epoch, by prefixing them to IV and
            // ciphertext under the HMAC.
            var aad = Encoding.UTF8.GetBytes($"{FormatVersionV1}|{envelope.ExpiresAtUtcMs}|{envelope.Iterations}");
            var signed = new byte[aad.Length + iv.Length + ciphertext.Length];
            Buffer.BlockCopy(aad, 0, signed, 0, aad.Length);
            Buffer.BlockCopy(iv, 0, signed, aad.Length, iv.Length);
            Buffer.BlockCopy(ciphertext, 0, signed, aad.Length + iv.Length, ciphertext.Length);

            using var hmac = new HMACSHA256(authKey);
            var computedTag = hmac.ComputeHash(signed);
            // The tag is checked in constant time before any decryption; a wrong passphrase,
            // altered bytes or a tag of another length all end here with the integrity message.
            if (!CryptographicOperations.FixedTimeEquals(computedTag, authTag))
            {
                throw new CryptographicException(UiText.Get("FriendlyErrorIntegrityFailed"));
            }

            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = encryptionKey;
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            // TransformFinalBlock strips PKCS7 padding and throws if the padding is invalid.
            var plaintextBytes = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            plaintext = Encoding.UTF8.GetString(plaintextBytes);
        }
        return BuildReportDocument(plaintext, sourceLabel, envelope.ExpiresAtUtcMs);
    }

    internal static ReportDocument BuildReportDocument(string plaintextJson, string sourceLabel, long expiresAtUtcMs)
    {
        // AsObject throws when the root is valid JSON but not an object, such as an array.
        var sanitized = JsonNode.Parse(plaintextJson)?.AsObject()
            ?? throw new InvalidOperationException(UiText.Get("FriendlyErrorInvalidReportJson"));

        byte[]? attachmentsZipBytes = null;
        // GetValue<string> throws when the field exists but is not a JSON string, which aborts the
        // whole build.
        var attachmentsZipB64 = sanitized["attachmentsZipB64"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(attachmentsZipB64))
        {
            attachmentsZipBytes = Convert.FromBase64String(attachmentsZipB64);
        }

        var attachmentsZipFileName = sanitized["attachmentsZipFileName"]?.GetValue<string>();
        // The base64 archive is dropped so that JsonForExport carries no attachment payload, while
        // attachmentsZipFileName stays in it; the bytes live only in AttachmentsZipBytes.
        sanitized.Remove("attachmentsZipB64");

        // Body falls back to rawContent; ExpiresAtUtcMs comes from the envelope, not from the
        // decrypted JSON.
        return new ReportDocument
        {
            Title = BuildDisplayTitle(
                sanitized["title"]?.GetValue<string>() ?? string.Empty,
                sanitized["reportType"]?.GetValue<string>() ?? string.Empty,
                sanitized["clientName"]?.GetValue<string>() ?? string.Empty),
            Body = sanitized["body"]?.GetValue<string>() ?? sanitized["rawContent"]?.GetValue<string>() ?? string.Empty,
            Summary = sanitized["summary"]?.GetValue<string>() ?? string.Empty,
            ReportType = sanitized["reportType"]?.GetValue<string>() ?? string.Empty,
            ClientName = sanitized["clientName"]?.GetValue<string>() ?? string.Empty,
            CreatedAtUtcMs = sanitized["createdAtUtcMs"]?.GetValue<long>() ?? 0,
            ExportedAtUtcMs = sanitized["exportedAtUtcMs"]?.GetValue<long>() ?? 0,
            ExpiresAtUtcMs = expiresAtUtcMs,
            SourceLabel = sourceLabel,
            AttachmentsZipFileName = attachmentsZipFileName,
            AttachmentsZipBytes = attachmentsZipBytes,
            JsonForExport = sanitized.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
        };
    }

    /// <summary>
    /// Keeps the trimmed title unless it is blank or matches the localized fallback or either fixed
    /// literal; then it uses "type - client". For example, title "Sitzung", type "Intake" and blank
    /// client give "Intake", while title "Notes" stays "Notes".
    /// </summary>
    private static string BuildDisplayTitle(string rawTitle, string reportType, string clientName)
    {
        var trimmedTitle = rawTitle.Trim();
        var trimmedType = reportType.Trim();
        var trimmedClient = clientName.Trim();
        var compositeTitle = string.Join(" - ", new[] { trimmedType, trimmedClient }.Where(value => !string.IsNullOrWhiteSpace(value)));

        if (!string.IsNullOrWhiteSpace(compositeTitle) &&
            (string.IsNullOrWhiteSpace(trimmedTitle) ||
            trimmedTitle.Equals(UiText.Get("ReportFallbackTitle"), StringComparison.OrdinalIgnoreCase) ||
            trimmedTitle.Equals("Unbenannter Bericht", StringComparison.OrdinalIgnoreCase) ||
            trimmedTitle.Equals("Sitzung", StringComparison.OrdinalIgnoreCase)))
        {
            return compositeTitle;
        }

        return string.IsNullOrWhiteSpace(trimmedTitle)
            ? compositeTitle.IfBlank(UiText.Get("UnnamedReport"))
            : trimmedTitle;
    }
}

internal static class StringExtensions
{
    /// <summary>
    /// Returns fallback for null, empty or whitespace-only input, and value unchanged otherwise.
    /// </summary>
    public static string IfBlank(this string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }
}
