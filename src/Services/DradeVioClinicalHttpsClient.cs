/*
 * Talks to a clinical report service that must run on the local machine over HTTPS. The
 * constructor accepts only a loopback HTTPS URL and builds an HttpClient that trusts a server
 * certificate only when its SHA-256 hash matches the pin. Service info and template listing are
 * plain GETs. Preflight, generation and approve/export go through PostEncryptedAsync, which seals
 * the payload with EncryptTransportV1, sends it, and opens the reply with DecryptTransportV1,
 * using AES-GCM under an HKDF key derived from the service token. The token is the one shared
 * mutable state: it is both the bearer credential and the encryption secret, and it can be
 * reloaded from a credentials file after a 401.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

/// <summary>
/// HTTPS client for DradeVio clinical service with SHA-256 certificate pin, Bearer auth
/// and PribeTro secure-transport-v1 encrypted request/response envelopes.
/// </summary>
public sealed class DradeVioClinicalHttpsClient : IDisposable
{
    public const string TransportFormatV1 = "pribetro-secure-transport-v1";
    public const string ReportFormatV3 = "pribetro-secure-report-v3";

    /// <summary>
    /// HKDF info bytes bind derived keys to this transport; the server must use identical bytes or
    /// every tag check fails.
    /// </summary>
    private static readonly byte[] TransportHkdfInfo = Encoding.UTF8.GetBytes("dradevio-pribetro-transport-v1");
    /// <summary>
    /// Case-insensitive matching is used only for the service-info deserialization; the other
    /// responses are read field by field through the Get helpers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly string _credentialsFilePath;
    /// <summary>
    /// Not readonly because TryReloadServiceToken may replace it; every request reads it again for
    /// both the Authorization header and the envelope key.
    /// </summary>
    private string _serviceToken;

    public DradeVioClinicalHttpsClient(
        string baseUrl,
        string serviceToken,
        string certPinSha256,
        string credentialsFilePath = "",
        TimeSpan? timeout = null)
    {
        // Validation throws InvalidOperationException before any field is set, so a rejected URL
        // never yields a half-built client.
        ValidateStrictLoopbackHttpsUrl(baseUrl);
        if (string.IsNullOrWhiteSpace(serviceToken))
        {
            throw new ArgumentException("DradeVio clinical service token must not be empty.", nameof(serviceToken));
        }

        // Colons are stripped and case folded, so "AB:CD:…" becomes "abcd…"; a SHA-256 hex hash is
        // 64 characters after this.
        var expectedPin = NormalizeSha256Pin(certPinSha256);
        if (expectedPin.Length != 64)
        {
            throw new ArgumentException("DradeVio TLS certificate SHA-256 pin must be 64 hex characters.", nameof(certPinSha256));
        }

        _baseUrl = baseUrl.TrimEnd('/');
        _serviceToken = serviceToken.Trim();
        _credentialsFilePath = credentialsFilePath;

        var expectedPinBytes = Encoding.ASCII.GetBytes(expectedPin);

        // Redirects are not followed and no proxy is used, so requests go only to the loopback URL
        // checked above.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert is null)
                {
                    return false;
                }

                // GetCertHashString returns uppercase hex, so it is lowercased to match the
                // normalized pin.
                var actual = cert.GetCertHashString(HashAlgorithmName.SHA256)
                    .Trim()
                    .ToLowerInvariant();
                // Unequal lengths return early because FixedTimeEquals only gives a constant-time
                // answer for equal-length spans.
                if (actual.Length != expectedPinBytes.Length)
                {
                    return false;
                }

                return CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(actual),
                    expectedPinBytes);
            },
        };

        _http = new HttpClient(handler)
        {
            Timeout = timeout ?? TimeSpan.FromMinutes(4),
        };
    }

    public static void ValidateStrictLoopbackHttpsUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("DradeVio clinical service URL is invalid.");
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("DradeVio clinical service must use HTTPS.");
        }

        // The bracket-stripped host is checked, so an IPv6 literal such as "[::1]" passes as
        // "::1".
        if (!IsStrictLoopbackHost(uri.Host))
        {
            throw new InvalidOperationException($"Refusing non-loopback DradeVio clinical host '{uri.Host}'. Only 127.0.0.1, ::1, or localhost are allowed.");
        }
    }

    public static bool IsStrictLoopbackHost(string host)
    {
        var normalized = host.Trim().Trim('[', ']').ToLowerInvariant();
        if (normalized == "localhost" || normalized == "127.0.0.1" || normalized == "::1")
        {
            return true;
        }

        return IPAddress.TryParse(normalized, out var ip) && IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// A null pin becomes the empty string, which then fails the constructor's 64-character length
    /// check.
    /// </summary>
    public static string NormalizeSha256Pin(string pin) =>
        (pin ?? string.Empty).Replace(":", string.Empty).Trim().ToLowerInvariant();

    public async Task<DradeVioServiceInfo> GetServiceInfoAsync(CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync(_baseUrl + "/service/info", ct);
        await EnsureSuccessOrThrowAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<DradeVioServiceInfo>(json, JsonOptions)
               ?? throw new InvalidOperationException("Empty service/info response from DradeVio.");
    }

    public async Task<IReadOnlyList<DradeVioTemplateDescriptor>> ListTemplatesAsync(string lang = "de", CancellationToken ct = default)
    {
        // Any language other than "en", case-insensitive, maps to "de", for example "fr" or null
        // both request "de".
        var normalizedLang = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
        using var resp = await _http.GetAsync(_baseUrl + $"/templates?lang={normalizedLang}", ct);
        await EnsureSuccessOrThrowAsync(resp, ct);
        var json = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var list = new List<DradeVioTemplateDescriptor>();
        // A missing or non-array "templates" property yields an empty list rather than an error.
        if (root.TryGetProperty("templates", out var tpl) && tpl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in tpl.EnumerateArray())
            {
                list.Add(new DradeVioTemplateDescriptor
                {
                    TemplateId = GetString(item, "template_id"),
                    Title = GetString(item, "title", GetString(item, $"title_{normalizedLang}", GetString(item, "title_de", ""))),
                    Group = GetString(item, "group", GetString(item, $"group_{normalizedLang}", "")),
                    Description = GetString(item, "description", GetString(item, $"description_{normalizedLang}", "")),
                });
            }
        }

        return list;
    }

    public async Task<DradeVioPreflightResponse> RunPreflightAsync(DradeVioGenerateRequest request, CancellationToken ct = default)
    {
        // The returned JsonDocument owns pooled memory, so it is disposed when this method
        // returns; all fields are copied into strings and numbers first.
        using var envelopeResponse = await PostEncryptedAsync("/pribetro/secure-preflight", request, ct);
        var root = envelopeResponse.RootElement;
        // If the reply has no "preflight" object, the root itself is read as the preflight
        // section.
        var pre = root.TryGetProperty("preflight", out var p) ? p : root;
        var cong = root.TryGetProperty("conglomeration", out var c) ? c : default;
        return new DradeVioPreflightResponse
        {
            ReadinessScorePct = GetDouble(pre, "readiness_score_pct", 0),
            FragmentsReceived = cong.ValueKind == JsonValueKind.Object
                ? GetInt(cong, "fragments_received", 0)
                : request.Fragments.Count,
            CanonicalFactCount = cong.ValueKind == JsonValueKind.Object
                ? GetInt(cong, "canonical_fact_count", 0)
                : 0,
            CoveredSections = GetStringList(pre, "covered_sections"),
            MissingSections = GetStringList(pre, "missing_sections"),
            ClinicianQuestions = GetStringList(pre, "clinician_questions"),
            ScaleTrajectorySummaries = ExtractScaleSummaries(cong),
            Contradictions = ExtractContradictions(cong),
            RawJson = root.GetRawText(),
        };
    }

    public async Task<DradeVioGenerateResponse> GenerateReportAsync(DradeVioGenerateRequest request, CancellationToken ct = default)
    {
        using var envelopeResponse = await PostEncryptedAsync("/pribetro/secure-generate", request, ct);
        var root = envelopeResponse.RootElement;
        // Each section is a default JsonElement (kind Undefined) when absent, which the ValueKind
        // checks below treat as missing.
        var draft = root.TryGetProperty("draft", out var d) ? d : default;
        var qa = root.TryGetProperty("qa_gate", out var q) ? q : default;
        var preflight = root.TryGetProperty("preflight", out var pf) ? pf : default;

        var claimCount = 0;
        if (draft.ValueKind == JsonValueKind.Object
            && draft.TryGetProperty("claims", out var claims)
            && claims.ValueKind == JsonValueKind.Array)
        {
            claimCount = claims.GetArrayLength();
        }

        var unsupported = 0;
        if (qa.ValueKind == JsonValueKind.Object
            && qa.TryGetProperty("layer1_evidence", out var l1)
            && l1.ValueKind == JsonValueKind.Object)
        {
            // Unsupported claims are counted only from "qa_gate" → "layer1_evidence"; either level
            // missing leaves 0.
            unsupported = GetInt(l1, "unsupported_claims", 0);
        }

        return new DradeVioGenerateResponse
        {
            ReportId = draft.ValueKind == JsonValueKind.Object ? GetString(draft, "report_id") : string.Empty,
            CaseId = draft.ValueKind == JsonValueKind.Object ? GetString(draft, "case_id") : request.CaseId,
            DocumentType = draft.ValueKind == JsonValueKind.Object ? GetString(draft, "document_type") : request.TemplateId,
            Title = draft.ValueKind == JsonValueKind.Object ? GetString(draft, "title") : request.TemplateId,
            MarkdownContent = draft.ValueKind == JsonValueKind.Object ? GetString(draft, "markdown_content") : string.Empty,
            Chiffre = GetString(root, "chiffre"),
            SynthesisMode = GetString(root, "synthesis_mode", "PURE_SYMBOLIC"),
            ElapsedMs = GetDouble(root, "elapsed_ms", 0),
            QaGateValid = qa.ValueKind == JsonValueKind.Object && GetBool(qa, "is_valid", false),
            QaErrors = qa.ValueKind != JsonValueKind.Object ? Array.Empty<string>() : GetStringList(qa, "errors"),
            QaWarnings = qa.ValueKind != JsonValueKind.Object ? Array.Empty<string>() : GetStringList(qa, "warnings"),
            MicaDigest = qa.ValueKind == JsonValueKind.Object ? GetString(qa, "layer4_mica_digest") : string.Empty,
            UnsupportedClaimsCount = unsupported,
            MissingItems = draft.ValueKind != JsonValueKind.Object ? Array.Empty<string>() : GetStringList(draft, "missing_items"),
            ReadinessScorePct = preflight.ValueKind == JsonValueKind.Object ? GetDouble(preflight, "readiness_score_pct", 0) : 0,
            ClaimCount = claimCount,
            RawJson = root.GetRawText(),
        };
    }

    public async Task<DradeVioApproveExportResponse> ApproveAndExportAsync(
        DradeVioApproveExportRequest request,
        CancellationToken ct = default)
    {
        using var envelopeResponse = await PostEncryptedAsync("/pribetro/secure-approve-and-export", request, ct);
        var root = envelopeResponse.RootElement;
        var exports = root.TryGetProperty("exports", out var ex) ? ex : default;

        byte[]? docx = null;
        string? bdt = null;
        string? provenance = null;
        string? psxSecure = null;

        if (exports.ValueKind == JsonValueKind.Object)
        {
            var b64 = GetString(exports, "docx_b64");
            if (!string.IsNullOrWhiteSpace(b64))
            {
                // Convert.FromBase64String throws FormatException on invalid base64, which
                // propagates out of this method.
                docx = Convert.FromBase64String(b64);
            }

            if (exports.TryGetProperty("bdt_text", out var bdtEl) && bdtEl.ValueKind == JsonValueKind.String)
            {
                bdt = bdtEl.GetString();
            }

            if (exports.TryGetProperty("provenance_json", out var provEl) && provEl.ValueKind != JsonValueKind.Null)
            {
                // Raw text keeps the JSON exactly as sent, so a string value keeps its quotes and
                // an object stays serialized JSON.
                provenance = provEl.GetRawText();
            }

            if (exports.TryGetProperty("psxsecure_v3", out var psxEl) && psxEl.ValueKind != JsonValueKind.Null)
            {
                psxSecure = psxEl.GetRawText();
            }
        }

        return new DradeVioApproveExportResponse
        {
            ReportId = GetString(root, "report_id", request.ReportId),
            Chiffre = GetString(root, "chiffre"),
            IsApproved = GetBool(root, "is_approved", false),
            ApprovedBy = GetString(root, "approved_by", request.ApproverId),
            ApprovedAt = GetString(root, "approved_at"),
            DocxBytes = docx,
            BdtText = bdt,
            ProvenanceJson = provenance,
            PsxSecureV3Json = psxSecure,
        };
    }

    /// <summary>Encrypted POST with nonce/timestamp headers and one retry on 401 after credential reload or on 409.</summary>
    public async Task<JsonDocument> PostEncryptedAsync(
        string relativePath,
        object plaintextPayload,
        CancellationToken ct = default)
    {
        // At most two sends: the first, and one retry after a 401 with a reloaded token or after a
        // 409.
        var attempt = 0;
        while (attempt < 2)
        {
            // The envelope is rebuilt on every attempt, with new salt, IV and expiry, so a retry
            // after a token reload is encrypted under the new token's key.
            var envelope = EncryptTransportV1(plaintextPayload, _serviceToken, ttlSeconds: 300, keyEpoch: 1);
            var json = JsonSerializer.Serialize(new
            {
                envelope,
                response_format = TransportFormatV1,
                ttl_hours = 12,
            });

            // A fresh HttpRequestMessage is created per attempt because HttpClient refuses to send
            // the same message twice.
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + relativePath);
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serviceToken);
            // Timestamp is Unix seconds and the nonce a new 32-hex GUID per attempt, so a retried
            // request never repeats the first one's nonce.
            req.Headers.Add("X-Request-Timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            req.Headers.Add("X-Request-Nonce", Guid.NewGuid().ToString("N"));
            req.Headers.Add("X-Correlation-Id", $"pribetro-{Guid.NewGuid():N}");

            using var resp = await _http.SendAsync(req, ct);
            // A 401 is retried only if a valid token could be loaded from the credentials file;
            // otherwise it falls through and EnsureSuccessOrThrowAsync raises the API exception.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && TryReloadServiceToken())
            {
                attempt++;
                continue;
            }

            if (resp.StatusCode == HttpStatusCode.Conflict && attempt == 0)
            {
                attempt++;
                continue;
            }

            await EnsureSuccessOrThrowAsync(resp, ct);
            var respJson = await resp.Content.ReadAsStringAsync(ct);
            using var outer = JsonDocument.Parse(respJson);
            // The outer document is disposed on return, which is fine because DecryptTransportV1
            // returns a new document parsed from the decrypted bytes.
            return DecryptTransportV1(outer.RootElement, _serviceToken);
        }

        throw new InvalidOperationException("DradeVio encrypted request failed after retry.");
    }

    public static Dictionary<string, object> EncryptTransportV1(
        object payload,
        string secret,
        int ttlSeconds = 300,
        int keyEpoch = 1)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ArgumentException("Shared secret must not be empty.", nameof(secret));
        }

        // Lifetime is at least 30 seconds, so a ttlSeconds of 10 still gives 30; expiry is in Unix
        // milliseconds.
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(30, ttlSeconds)).ToUnixTimeMilliseconds();
        var salt = RandomNumberGenerator.GetBytes(16);
        var iv = RandomNumberGenerator.GetBytes(12);
        // A random 16-byte salt per message gives a different 32-byte key each time even with the
        // same secret.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(secret), 32, salt, TransportHkdfInfo);
        // Format, expiry and key epoch are authenticated as associated data, so changing any of
        // them in the envelope makes the tag check fail on the receiving side.
        var aad = Encoding.UTF8.GetBytes($"{TransportFormatV1}|{expiresAt}|{keyEpoch}");
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        try
        {
            // AES-GCM ciphertext is the same length as the plaintext; the 16-byte tag is carried
            // separately.
            var cipher = new byte[plain.Length];
            var tag = new byte[16];
            using var aes = new AesGcm(key, 16);
            aes.Encrypt(iv, plain, cipher, tag, aad);

            return new Dictionary<string, object>
            {
                ["format"] = TransportFormatV1,
                ["keyEpoch"] = keyEpoch,
                ["expiresAtUtcMs"] = expiresAt,
                ["saltB64"] = Convert.ToBase64String(salt),
                ["ivB64"] = Convert.ToBase64String(iv),
                ["ciphertextB64"] = Convert.ToBase64String(cipher),
                ["authTagB64"] = Convert.ToBase64String(tag),
            };
        }
        finally
        {
            // Key and plaintext buffers are cleared in finally so they are wiped even when
            // encryption throws.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public static JsonDocument DecryptTransportV1(JsonElement envelope, string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            throw new ArgumentException("Shared secret must not be empty.", nameof(secret));
        }

        // GetProperty throws KeyNotFoundException for any missing envelope field, before any
        // decryption is attempted.
        var format = envelope.GetProperty("format").GetString() ?? string.Empty;
        if (!string.Equals(format, TransportFormatV1, StringComparison.Ordinal))
        {
            throw new CryptographicException($"Unexpected transport envelope format '{format}'.");
        }

        var expiresAt = envelope.GetProperty("expiresAtUtcMs").GetInt64();
        // An expiry of zero or less skips the age check entirely; otherwise a reply read after its
        // expiry is rejected.
        if (expiresAt > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() > expiresAt)
        {
            throw new CryptographicException("DradeVio response transport envelope has expired.");
        }

        var keyEpoch = envelope.GetProperty("keyEpoch").GetInt32();
        var salt = Convert.FromBase64String(envelope.GetProperty("saltB64").GetString()!);
        var iv = Convert.FromBase64String(envelope.GetProperty("ivB64").GetString()!);
        var cipher = Convert.FromBase64String(envelope.GetProperty("ciphertextB64").GetString()!);
        var tag = Convert.FromBase64String(envelope.GetProperty("authTagB64").GetString()!);
        // The key is derived exactly as in EncryptTransportV1 from the envelope's salt, so both
        // sides must share the same secret and info bytes.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(secret), 32, salt, TransportHkdfInfo);
        var aad = Encoding.UTF8.GetBytes($"{TransportFormatV1}|{expiresAt}|{keyEpoch}");
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(key, 16);
            // Decrypt throws a CryptographicException when the tag, key, IV or associated data do
            // not match, so no unauthenticated plaintext is parsed.
            aes.Decrypt(iv, cipher, tag, plain, aad);
            // JsonDocument.Parse works on the decoded string, so clearing plain afterwards does
            // not affect the returned document, which the caller must dispose.
            return JsonDocument.Parse(Encoding.UTF8.GetString(plain));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    private bool TryReloadServiceToken()
    {
        // Returns false without any file access when no path was given or the file is missing.
        if (string.IsNullOrWhiteSpace(_credentialsFilePath) || !System.IO.File.Exists(_credentialsFilePath))
        {
            return false;
        }

        try
        {
            var json = System.IO.File.ReadAllText(_credentialsFilePath, Encoding.UTF8);
            using var doc = JsonDocument.Parse(json);
            // The file must contain a root object with a "service_token" string; GetProperty
            // throws if it is missing, which the catch turns into false.
            var token = doc.RootElement.GetProperty("service_token").GetString()?.Trim();
            // Tokens shorter than 32 characters after trimming are rejected, and the current token
            // stays in use.
            if (!string.IsNullOrWhiteSpace(token) && token.Length >= 32)
            {
                _serviceToken = token;
                return true;
            }
        }
        catch
        {
            // Ignore malformed sidecar credentials.
        }

        return false;
    }

    private static async Task EnsureSuccessOrThrowAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
        {
            return;
        }

        var raw = await resp.Content.ReadAsStringAsync(ct);
        // The message defaults to the status code, for example "HTTP 503", when the body is not
        // JSON or has no "detail".
        var detail = $"HTTP {(int)resp.StatusCode}";
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("detail", out var detailEl))
            {
                // ToString gives the string value for a JSON string and raw JSON text for an
                // object or array detail.
                detail = detailEl.ToString();
            }
        }
        catch
        {
            // non-JSON error
        }

        throw new DradeVioClinicalApiException(resp.StatusCode, detail, $"DradeVio clinical API error ({(int)resp.StatusCode}): {detail}");
    }

    /// <summary>
    /// Falls back when the element is not an object, the property is missing, or it is not a
    /// string; for example a numeric 5 returns the fallback.
    /// </summary>
    private static string GetString(JsonElement el, string prop, string fallback = "") =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? fallback
            : fallback;

    /// <summary>
    /// A fractional or out-of-range number fails TryGetInt32, so 3.5 returns the fallback.
    /// </summary>
    private static int GetInt(JsonElement el, string prop, int fallback = 0) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var p)
        && p.ValueKind == JsonValueKind.Number
        && p.TryGetInt32(out var v)
            ? v
            : fallback;

    private static double GetDouble(JsonElement el, string prop, double fallback = 0) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var p)
        && p.ValueKind == JsonValueKind.Number
        && p.TryGetDouble(out var v)
            ? v
            : fallback;

    /// <summary>
    /// Returns null instead of a default, so callers can tell an absent value from an actual 0.
    /// </summary>
    private static double? GetNullableDouble(JsonElement el, string prop) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var p)
        && p.ValueKind == JsonValueKind.Number
        && p.TryGetDouble(out var v)
            ? v
            : null;

    private static bool GetBool(JsonElement el, string prop, bool fallback = false) =>
        el.ValueKind == JsonValueKind.Object
        && el.TryGetProperty(prop, out var p)
        && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False)
            ? p.GetBoolean()
            : fallback;

    /// <summary>
    /// Non-string and blank entries are dropped and the rest trimmed: [" a ", "", 3] becomes ["a"].
    /// </summary>
    private static IReadOnlyList<string> GetStringList(JsonElement el, string prop)
    {
        if (el.ValueKind != JsonValueKind.Object
            || !el.TryGetProperty(prop, out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        foreach (var item in arr.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            {
                list.Add(item.GetString()!.Trim());
            }
        }

        return list;
    }

    private static IReadOnlyList<string> ExtractScaleSummaries(JsonElement cong)
    {
        if (cong.ValueKind != JsonValueKind.Object
            || !cong.TryGetProperty("scale_trajectories", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        foreach (var item in arr.EnumerateArray())
        {
            var scale = GetString(item, "scale");
            var trend = GetString(item, "trend");
            var delta = GetNullableDouble(item, "delta");
            // Entries without a scale name are skipped, but a missing trend still produces a line
            // with an empty trend.
            if (string.IsNullOrWhiteSpace(scale))
            {
                continue;
            }

            // Format keeps up to two decimals with an explicit sign: scale "S", trend "up", delta
            // 2.5 gives "S: up (Δ +2.5)"; -1.234 gives "-1.23"; 0 gives "0".
            list.Add(delta.HasValue ? $"{scale}: {trend} (Δ {delta.Value:+0.##;-0.##;0})" : $"{scale}: {trend}");
        }

        return list;
    }

    private static IReadOnlyList<string> ExtractContradictions(JsonElement cong)
    {
        if (cong.ValueKind != JsonValueKind.Object
            || !cong.TryGetProperty("contradictions_detected", out var arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<string>();
        }

        var list = new List<string>();
        foreach (var item in arr.EnumerateArray())
        {
            // Uses "description", then "summary", then the raw JSON of the entry; a
            // whitespace-only description is still chosen and then skipped below.
            var summary = GetString(item, "description", GetString(item, "summary", item.GetRawText()));
            if (!string.IsNullOrWhiteSpace(summary))
            {
                list.Add(summary);
            }
        }

        return list;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes the handler it was built with.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
