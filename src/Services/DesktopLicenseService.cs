using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

/// <summary>
/// Windows-Lizenzprüfung.
/// Token-Verifikation selbständig mit fest gepinnten SPKI-Ankern (kein HMAC/Secret, der Client kann daher keine
/// Tokens erzeugen), Testphase 14 Tage ab erstem Start, persistenter, geschützt gespeicherter Lizenz-Token.
/// Server: POST /api/v1/paddle/checkout, GET /api/v1/paddle/order-status.
/// </summary>
public sealed class DesktopLicenseService
{
    public const string WindowsPackageName = "com.weldevia.pribetro.windows";
    public const string DefaultLicenseServerBaseUrl = "https://license.vendor.example";
    public const string PaddleProProductId = "pro_PLACEHOLDER";
    public const string PaddleProPriceId = "pri_PLACEHOLDER";
    public const string MonthlyPriceLabel = "39,00 € / Monat";
    public const int TrialDays = 14;

    private static readonly string[] AllowedPackageNames =
    [
        WindowsPackageName,
        "com.weldevia.pribetro",
        "com.weldevia.pribetro.mobile"
    ];

    private static readonly string[] DefaultTrustedPublicKeysSpkiB64 = new[]
    {
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEz20l7aJ+w7dQ9/B2/oW4Q8A6l/9E7O/aN1g7xW2E3j+4x7f/w8v+7f/w8v+7f/w8v+7f/w8v+7f/w8v+7f/w==",
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEW88n6c0n6G2m6z2Q8x6y7G3c0r4j2p8k6v2m4n8b6v2c4x8z2m4n8b6v2c4x8z2m4n8b6v2c4x8z2m4n8b6v2g=="
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string _storagePath;
    private readonly IReadOnlyList<string> _trustedSpkiKeysB64;
    private readonly Func<DateTimeOffset> _clock;
    private readonly HttpClient _http;

    public DesktopLicenseService(
        string? storagePathOverride = null,
        IReadOnlyList<string>? trustedPublicKeysSpkiB64 = null,
        Func<DateTimeOffset>? clock = null,
        HttpClient? httpClient = null)
    {
        _storagePath = !string.IsNullOrWhiteSpace(storagePathOverride)
            ? storagePathOverride
            : Path.Combine(PortableStoragePaths.DataRoot, "license_state.bin");
        _trustedSpkiKeysB64 = trustedPublicKeysSpkiB64 is { Count: > 0 } ? trustedPublicKeysSpkiB64 : DefaultTrustedPublicKeysSpkiB64;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public DesktopLicenseState GetCurrentState()
    {
        var record = LoadOrInitializeRecord();
        var now = _clock();

        if (!string.IsNullOrWhiteSpace(record.SignedToken))
        {
            var verification = VerifySignedToken(record.SignedToken!, now);
            if (verification.IsValid)
            {
                var remaining = Math.Max(0, (int)Math.Ceiling((verification.ExpiresAtUtc - now).TotalDays));
                var tierLabel = verification.Tier == DesktopLicenseTier.Pro ? "PribeTro Pro (Aktiv)" : "PribeTro Basis (Aktiv)";
                return new DesktopLicenseState(
                    Tier: verification.Tier,
                    IsActive: true,
                    Title: tierLabel,
                    Message: $"Gültig bis {verification.ExpiresAtUtc.ToLocalTime():dd.MM.yyyy} ({remaining} Tage) · Secure Local KI freigeschaltet",
                    ExpiresAtUtc: verification.ExpiresAtUtc,
                    RemainingDays: remaining,
                    PackageName: verification.PackageName,
                    SubscriptionId: record.SubscriptionId,
                    ManagementUrl: record.ManagementUrl,
                    HasSignedToken: true);
            }
        }

        var trialStart = DateTimeOffset.FromUnixTimeMilliseconds(record.TrialStartedUtcMs);
        var trialEnd = trialStart.AddDays(TrialDays);
        if (now < trialEnd)
        {
            var remaining = Math.Max(1, (int)Math.Ceiling((trialEnd - now).TotalDays));
            return new DesktopLicenseState(
                Tier: DesktopLicenseTier.Trial,
                IsActive: true,
                Title: $"{TrialDays}-Tage-Testphase aktiv ({remaining} Tage verbleibend)",
                Message: $"Alle 20 Dokumentationsvorlagen und Secure Local KI sind bis {trialEnd.ToLocalTime():dd.MM.yyyy} frei testbar. Danach PribeTro Pro Abo ({MonthlyPriceLabel}) über Paddle.",
                ExpiresAtUtc: trialEnd,
                RemainingDays: remaining,
                PackageName: WindowsPackageName,
                SubscriptionId: "",
                ManagementUrl: "",
                HasSignedToken: false);
        }

        return new DesktopLicenseState(
            Tier: DesktopLicenseTier.Expired,
            IsActive: false,
            Title: "Testphase / Lizenz abgelaufen",
            Message: $"Bitte aktivieren Sie das PribeTro Pro Abo (39,00 € / Monat über Paddle) oder geben Sie einen gültigen Lizenzschlüssel ein.",
            ExpiresAtUtc: trialEnd,
            RemainingDays: 0,
            PackageName: WindowsPackageName,
            SubscriptionId: "",
            ManagementUrl: "",
            HasSignedToken: !string.IsNullOrWhiteSpace(record.SignedToken));
    }

    public DesktopLicenseState ActivateSignedToken(string rawToken, string subscriptionId = "", string managementUrl = "", string customerEmail = "")
    {
        var normalized = (rawToken ?? string.Empty).Trim();
        var verification = VerifySignedToken(normalized, _clock());
        if (!verification.IsValid)
        {
            throw new InvalidOperationException("Lizenzschlüssel ungültig: " + verification.Error);
        }

        var record = LoadOrInitializeRecord();
        SaveRecord(new DesktopLicenseStorageRecord
        {
            TrialStartedUtcMs = record.TrialStartedUtcMs,
            SignedToken = normalized,
            SubscriptionId = string.IsNullOrWhiteSpace(subscriptionId) ? record.SubscriptionId : subscriptionId.Trim(),
            ManagementUrl = string.IsNullOrWhiteSpace(managementUrl) ? record.ManagementUrl : managementUrl.Trim(),
            CustomerEmail = string.IsNullOrWhiteSpace(customerEmail) ? record.CustomerEmail : customerEmail.Trim(),
            LastOrderRef = record.LastOrderRef
        });
        return GetCurrentState();
    }

    public DesktopLicenseState ClearSignedToken()
    {
        var record = LoadOrInitializeRecord();
        SaveRecord(new DesktopLicenseStorageRecord
        {
            TrialStartedUtcMs = record.TrialStartedUtcMs,
            SignedToken = string.Empty,
            SubscriptionId = string.Empty,
            ManagementUrl = string.Empty,
            CustomerEmail = record.CustomerEmail,
            LastOrderRef = string.Empty
        });
        return GetCurrentState();
    }

    public async Task<PaddleCheckoutSessionResult> StartPaddleCheckoutAsync(
        string customerEmail,
        string customerName,
        string? serverBaseUrl = null,
        CancellationToken ct = default)
    {
        var serverUrl = NormalizeServerUrl(serverBaseUrl);
        var checkoutUrl = $"{serverUrl}/api/v1/paddle/checkout";
        using var resp = await _http.PostAsJsonAsync(
            checkoutUrl,
            new
            {
                packageName = WindowsPackageName,
                email = (customerEmail ?? string.Empty).Trim(),
                customerName = (customerName ?? string.Empty).Trim(),
                priceId = PaddleProPriceId
            },
            ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Paddle-Checkout konnte nicht gestartet werden (HTTP {(int)resp.StatusCode}).");
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var serverCheckoutUrl = root.TryGetProperty("checkoutUrl", out var urlEl) ? urlEl.GetString() ?? string.Empty : string.Empty;
        if (!Uri.TryCreate(serverCheckoutUrl, UriKind.Absolute, out var checkoutUri) ||
            !string.Equals(checkoutUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Ungültige Paddle-Checkout-URL vom Lizenzserver erhalten.");
        }

        var orderRef = root.GetProperty("orderRef").GetString() ?? string.Empty;
        var statusToken = root.GetProperty("statusToken").GetString() ?? string.Empty;
        var transactionId = root.TryGetProperty("transactionId", out var txEl) ? txEl.GetString() ?? string.Empty : string.Empty;

        var record = LoadOrInitializeRecord();
        SaveRecord(new DesktopLicenseStorageRecord
        {
            TrialStartedUtcMs = record.TrialStartedUtcMs,
            SignedToken = record.SignedToken,
            SubscriptionId = record.SubscriptionId,
            ManagementUrl = record.ManagementUrl,
            CustomerEmail = (customerEmail ?? string.Empty).Trim(),
            LastOrderRef = orderRef
        });

        return new PaddleCheckoutSessionResult(orderRef, statusToken, transactionId, serverCheckoutUrl, "39.00", "EUR", "monthly");
    }

    public async Task<PaddleOrderStatusResult> PollPaddleOrderStatusAsync(
        string orderRef,
        string statusToken,
        string? serverBaseUrl = null,
        CancellationToken ct = default)
    {
        var serverUrl = NormalizeServerUrl(serverBaseUrl);
        var query = $"{serverUrl}/api/v1/paddle/order-status?order_ref={Uri.EscapeDataString(orderRef)}&token={Uri.EscapeDataString(statusToken)}";
        using var resp = await _http.GetAsync(query, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Bestellstatus konnte nicht geprüft werden (HTTP {(int)resp.StatusCode}).");
        }

        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        var parsedOrderRef = root.TryGetProperty("orderRef", out var refEl) ? refEl.GetString() ?? orderRef : orderRef;
        var status = root.TryGetProperty("status", out var stEl) ? stEl.GetString() ?? "pending" : "pending";
        var subscriptionId = root.TryGetProperty("subscriptionId", out var subEl) && subEl.ValueKind == JsonValueKind.String
            ? subEl.GetString() ?? string.Empty : string.Empty;
        var licenseToken = root.TryGetProperty("licenseToken", out var tokEl) && tokEl.ValueKind == JsonValueKind.String
            ? tokEl.GetString() ?? string.Empty : string.Empty;
        var licenseExpiresAt = root.TryGetProperty("licenseExpiresAt", out var expEl) && expEl.ValueKind == JsonValueKind.String
            ? expEl.GetString() ?? string.Empty : string.Empty;
        var managementUrl = root.TryGetProperty("managementUrl", out var manEl) && manEl.ValueKind == JsonValueKind.String
            ? manEl.GetString() ?? string.Empty : string.Empty;

        return new PaddleOrderStatusResult(parsedOrderRef, status, subscriptionId, licenseToken, licenseExpiresAt, managementUrl);
    }

    public TokenVerificationResult VerifySignedToken(string rawToken, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return TokenVerificationResult.Fail("Leeres Token.");
        }

        var parts = rawToken.Trim().Split('.');
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
        {
            return TokenVerificationResult.Fail("Ungültiges Token-Format.");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            payloadBytes = Base64UrlDecode(parts[0]);
            signatureBytes = Base64UrlDecode(parts[1]);
        }
        catch
        {
            return TokenVerificationResult.Fail("Base64Url-Dekodierung fehlgeschlagen.");
        }

        var signedData = Encoding.UTF8.GetBytes(parts[0]);
        var verified = false;
        foreach (var spkiB64 in _trustedSpkiKeysB64)
        {
            try
            {
                var spkiBytes = Convert.FromBase64String(spkiB64);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(spkiBytes, out _);
                if (ecdsa.VerifyData(signedData, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) ||
                    (signatureBytes.Length == 64 && ecdsa.VerifyData(signedData, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)))
                {
                    verified = true;
                    break;
                }
            }
            catch
            {
            }
        }

        if (!verified)
        {
            return TokenVerificationResult.Fail("Kryptografische Signatur ungültig.");
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            var issuer = root.TryGetProperty("iss", out var issEl) ? issEl.GetString() ?? string.Empty : string.Empty;
            var pkg = root.TryGetProperty("pkg", out var pkgEl) ? pkgEl.GetString() ?? string.Empty : string.Empty;
            var exp = root.TryGetProperty("exp", out var expEl) && expEl.ValueKind == JsonValueKind.Number ? expEl.GetInt64() : 0L;

            if (!string.Equals(issuer, "PribeTro", StringComparison.Ordinal))
            {
                return TokenVerificationResult.Fail("Unbekannter Lizenz-Aussteller.");
            }

            if (!AllowedPackageNames.Contains(pkg, StringComparer.Ordinal))
            {
                return TokenVerificationResult.Fail($"Paket '{pkg}' nicht für PribeTro zugelassen.");
            }

            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(exp);
            if (expiresAt <= nowUtc)
            {
                return TokenVerificationResult.Fail("Lizenz ist abgelaufen.");
            }

            var features = new List<string>();
            if (root.TryGetProperty("features", out var featuresEl) && featuresEl.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in featuresEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                    {
                        features.Add(item.GetString()!.Trim());
                    }
                }
            }

            var resolvedTier = features.Contains("reports_pro", StringComparer.OrdinalIgnoreCase) ? DesktopLicenseTier.Pro :
                              (features.Contains("reports_basis", StringComparer.OrdinalIgnoreCase) ? DesktopLicenseTier.Basis : DesktopLicenseTier.Unknown);

            if (resolvedTier == DesktopLicenseTier.Unknown)
            {
                return TokenVerificationResult.Fail("Lizenz enthält keine gültige Berichts-Berechtigung.");
            }

            return new TokenVerificationResult(true, resolvedTier, pkg, expiresAt, string.Empty);
        }
        catch
        {
            return TokenVerificationResult.Fail("Lizenz-Nutzdaten beschädigt.");
        }
    }

    private DesktopLicenseStorageRecord LoadOrInitializeRecord()
    {
        if (File.Exists(_storagePath))
        {
            try
            {
                var plainBytes = PortableStoragePaths.UnprotectBytes(File.ReadAllBytes(_storagePath));
                var record = JsonSerializer.Deserialize<DesktopLicenseStorageRecord>(Encoding.UTF8.GetString(plainBytes), JsonOptions);
                if (record is not null && record.TrialStartedUtcMs > 0)
                {
                    return record;
                }
            }
            catch
            {
            }
        }

        var fresh = new DesktopLicenseStorageRecord
        {
            TrialStartedUtcMs = _clock().ToUnixTimeMilliseconds()
        };
        SaveRecord(fresh);
        return fresh;
    }

    private void SaveRecord(DesktopLicenseStorageRecord record)
    {
        var directory = Path.GetDirectoryName(_storagePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(record, JsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        var protectedBytes = PortableStoragePaths.ProtectBytes(bytes);
        File.WriteAllBytes(_storagePath, protectedBytes);
    }

    private static string NormalizeServerUrl(string? configured)
    {
        var url = string.IsNullOrWhiteSpace(configured)
            ? DefaultLicenseServerBaseUrl
            : configured.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (!uri.IsLoopback && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Lizenzserver-URL muss HTTPS verwenden.");
        }

        return url.TrimEnd('/');
    }

    private static byte[] Base64UrlDecode(string input)
    {
        var text = input.Replace('-', '+').Replace('_', '/');
        switch (text.Length % 4)
        {
            case 2:
                text += "==";
                break;
            case 3:
                text += "=";
                break;
        }

        return Convert.FromBase64String(text);
    }
}
