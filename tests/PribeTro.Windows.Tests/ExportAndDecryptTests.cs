/*
 * Exercises the file exports and the reader for encrypted exports. PvsGdtExportService writes a
 * GDT and a BDT file, and the first test parses them record by record using each record's
 * three-digit length prefix. The consent PDF is checked with and without a therapist name. The
 * Envelope helper builds encrypted report JSON in two formats, v3 with AES-GCM and v1 with AES-CBC
 * plus HMAC-SHA256. The last test feeds these to ReportDecryptor and pins the German messages for
 * a wrong passphrase, expiry, a low iteration count and a missing file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

public class ExportAndDecryptTests
{
    [Fact]
    public void PvsExportWritesLengthPrefixedGdtAndBdtRecords()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var report = new LocalDesktopGeneratedReport
        {
            Chiffre = "K-7", ClientName = "Jörg Müller", Title = "Verlaufsbericht", TemplateId = "verlaufsbericht_psychotherapie_de",
            Body = "## Befund\nGedrückte Stimmung, Schlafstörungen – seit Wochen.", CreatedAtUtcMs = 1_700_000_000_000,
        };

        var result = PvsGdtExportService.ExportToDirectory(report, new DesktopUiSettings(TherapistName: "Dr. Weiß"), dir);

        // Both files are checked the same way, and each reported byte length must equal the size
        // on disk.
        foreach (var (path, length) in new[] { (result.GdtFilePath, result.GdtByteLength), (result.BdtFilePath, result.BdtByteLength) })
        {
            var bytes = File.ReadAllBytes(path);
            Assert.Equal(bytes.Length, length);
            var lines = new List<string>();
            // Each record starts with three ASCII digits giving its full length, counting the
            // prefix and the trailing CRLF, so its content is that length minus 5 bytes. For
            // example, "01092063\r\n" is 10 bytes: the prefix "010", the content "92063" and the
            // CRLF.
            for (var pos = 0; pos < bytes.Length;)
            {
                var lineLength = int.Parse(Encoding.ASCII.GetString(bytes, pos, 3));
                Assert.Equal("\r\n", Encoding.ASCII.GetString(bytes, pos + lineLength - 2, 2));
                lines.Add(Encoding.Latin1.GetString(bytes, pos + 3, lineLength - 5));
                pos += lineLength;
            }

            // The second record is field 8100 carrying the whole file's byte count as five
            // zero-padded digits, so it must agree with the file length read back.
            Assert.Equal($"8100{bytes.Length:D5}", lines[1]);
            Assert.Contains("3101Jörg Müller", lines);
            // The body has an en dash, which ISO 8859-1 lacks, and field 6228 is expected to carry
            // a plain hyphen in its place.
            Assert.Contains("6228Gedrückte Stimmung, Schlafstörungen - seit Wochen.", lines);
        }

        var gdt = Encoding.Latin1.GetString(File.ReadAllBytes(result.GdtFilePath));
        // The therapist name from the settings is checked only in the GDT file.
        Assert.Contains("6221Behandler: Dr. Weiß", gdt);
        // 9206 = 3 declares ISO 8859-1, the charset of the bytes written (2 would be IBM CP437).
        Assert.Contains("01092063\r\n", gdt);
    }

    [Fact]
    public void ConsentPdfIsOnePageNamingTheTherapistOrLeavingABlankLine()
    {
        var named = Encoding.Latin1.GetString(PatientConsentPdfGenerator.GenerateConsentPdfBytes("Praxis Dr. Jäger"));
        var blank = Encoding.Latin1.GetString(PatientConsentPdfGenerator.GenerateConsentPdfBytes());

        Assert.StartsWith("%PDF-1.4", named);
        // "/Count 1" is the page count in the PDF page tree, so the consent form must fit on one
        // page.
        Assert.Contains("/Count 1", named);
        Assert.Contains("Praxis Dr. Jäger", named);
        // Without a name, the generator prints an underscore line to be filled in by hand.
        Assert.Contains("(____________", blank);
        Assert.DoesNotContain("Jäger", blank);
    }

    /// <summary>
    /// Builds envelope JSON for the decryptor. PBKDF2-SHA256 stretches the passphrase over a random
    /// 16-byte salt with the given iteration count, and the expiry defaults to 0.
    /// </summary>
    private static string Envelope(string format, string passphrase, string json, int iterations = 100_000, long expiresAtUtcMs = 0)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var plain = Encoding.UTF8.GetBytes(json);
        byte[] iv, cipher, tag;
        // The format is chosen by its suffix: names ending in "v3" use AES-GCM, and any other name
        // uses the v1 scheme.
        if (format.EndsWith("v3"))
        {
            iv = RandomNumberGenerator.GetBytes(12);
            cipher = new byte[plain.Length];
            tag = new byte[16];
            using var gcm = new AesGcm(Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 32), 16);
            // The header string "format|expiry|iterations|1" is authenticated as associated data,
            // so altering any of those envelope fields makes decryption fail even when the
            // ciphertext is intact.
            gcm.Encrypt(iv, plain, cipher, tag, Encoding.UTF8.GetBytes($"{format}|{expiresAtUtcMs}|{iterations}|1"));
        }
        else
        {
            // v1 derives 64 bytes: the first 32 form the AES key, and the last 32 form the HMAC
            // key.
            var key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, iterations, HashAlgorithmName.SHA256, 64);
            using var aes = Aes.Create();
            aes.Key = key[..32];
            iv = aes.IV;
            cipher = aes.EncryptCbc(plain, iv);
            // The tag is an HMAC over the header string, the IV and the ciphertext, in that order,
            // so the decryptor must rebuild exactly that byte sequence to verify it.
            tag = HMACSHA256.HashData(key[32..], (byte[])[.. Encoding.UTF8.GetBytes($"{format}|{expiresAtUtcMs}|{iterations}"), .. iv, .. cipher]);
        }

        return JsonSerializer.Serialize(new SecureReportEnvelope
        {
            Format = format, SaltB64 = Convert.ToBase64String(salt), IvB64 = Convert.ToBase64String(iv),
            CiphertextB64 = Convert.ToBase64String(cipher), AuthTagB64 = Convert.ToBase64String(tag),
            Iterations = iterations, ExpiresAtUtcMs = expiresAtUtcMs,
        });
    }

    [Fact]
    public void DecryptorOpensV3AndV1Exports_AndRefusesBadOnesWithGermanMessages()
    {
        // The title is empty, so the decryptor is expected to build one from the report type and
        // client name, giving "Befundbericht - Anna".
        const string json = """{"title":"","reportType":"Befundbericht","clientName":"Anna","body":"Inhalt","attachmentsZipB64":"UEsFBg=="}""";
        var decryptor = new ReportDecryptor();
        var dir = Directory.CreateTempSubdirectory().FullName;
        var v3Path = Path.Combine(dir, "bericht.psxsecure");
        File.WriteAllText(v3Path, Envelope("pribetro-secure-report-v3", "geheim", json));

        var v3 = decryptor.DecryptFromFile(v3Path, "geheim");
        // For a file, the source label is the file name without its directory.
        Assert.Equal(("Befundbericht - Anna", "Inhalt", "bericht.psxsecure"), (v3.Title, v3.Body, v3.SourceLabel));
        Assert.Equal(Convert.FromBase64String("UEsFBg=="), v3.AttachmentsZipBytes);
        // The attachment archive is returned as bytes and removed from the JSON meant for export.
        Assert.DoesNotContain("attachmentsZipB64", v3.JsonForExport);

        var v1 = Envelope("pribetro-secure-report-v1", "geheim", json);
        Assert.Equal("Inhalt", decryptor.DecryptFromJson(v1, "x", "geheim").Body);

        // A wrong passphrase on v1 fails the HMAC check and surfaces as a CryptographicException
        // carrying the German text.
        Assert.Equal("Integritätsprüfung fehlgeschlagen: falsche Passphrase oder veränderte Datei.",
            Assert.Throws<CryptographicException>(() => decryptor.DecryptFromJson(v1, "x", "falsch")).Message);
        // An expiry of 1 ms after the Unix epoch is long past, so even the right passphrase is
        // refused.
        Assert.Equal("Dieser Export ist abgelaufen und kann nicht mehr geöffnet werden.",
            Assert.Throws<InvalidOperationException>(() => decryptor.DecryptFromJson(
                Envelope("pribetro-secure-report-v3", "geheim", json, expiresAtUtcMs: 1), "x", "geheim")).Message);
        // An envelope built with 1000 iterations is refused as not being a valid export, even with
        // the right passphrase.
        Assert.Equal("Die Datei ist kein gültiger sicherer PribeTro-Export.",
            Assert.Throws<InvalidOperationException>(() => decryptor.DecryptFromJson(
                Envelope("pribetro-secure-report-v3", "geheim", json, iterations: 1000), "x", "geheim")).Message);
        Assert.Equal("Die Datei wurde nicht gefunden.",
            Assert.Throws<FileNotFoundException>(() => decryptor.DecryptFromFile(Path.Combine(dir, "fehlt.psxsecure"), "geheim")).Message);
    }
}
