/*
 * Runs a short-lived HTTP/1.1 server on a raw TcpListener that hands APK files from a staging
 * folder to devices on the local network. Start picks the newest matching APK for each kind and
 * hashes it, binds a port, creates a random hex token and an expiry, and launches an accept loop.
 * Each connection is handled on its own task, checked against the token and expiry under a shared
 * lock, and answered with a landing page, an APK stream or an error. Stop clears the session state
 * under the same lock and cancels the loop, while GetStatus reports the session with a ready-made
 * download URL.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace PribeTro.Windows.Services;

/// <summary>
/// Snapshot of one staged file, taken when it was discovered; SizeBytes and Sha256Hex later become
/// the Content-Length and checksum headers, so they describe the file as it was when it was hashed.
/// </summary>
public sealed record StagedApkInfo(
    string FilePath,
    string FileName,
    long SizeBytes,
    string Sha256Hex,
    DateTimeOffset LastWriteUtc);

/// <summary>
/// DownloadUrl and AccessToken are empty whenever IsRunning is false.
/// </summary>
public sealed record ApkDownloadSessionInfo(
    bool IsRunning,
    string DownloadUrl,
    string HostIp,
    int Port,
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    StagedApkInfo? PhoneApk,
    StagedApkInfo? WatchApk,
    StagedApkInfo? WatchfaceApk);

/// <summary>Minimal HTTP/1.1 distribution server for PribeTro mobile APK installation.</summary>
public sealed class LanApkDistributionServer : IDisposable
{
    /// <summary>
    /// Folder scanned for *.apk files; fixed at construction.
    /// </summary>
    private readonly string _stagingDir;
    /// <summary>
    /// Guards all session fields below, which handler tasks read while Start and Stop replace them.
    /// </summary>
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptTask;
    /// <summary>
    /// Empty means no session; handlers treat an empty token like an expired session and answer
    /// 410.
    /// </summary>
    private string _accessToken = string.Empty;
    private string _hostIp = "127.0.0.1";
    private int _port;
    private DateTimeOffset _expiresAtUtc;
    /// <summary>
    /// Files captured at Start; handlers serve these snapshots rather than rescanning the folder.
    /// </summary>
    private StagedApkInfo? _phoneApk;
    private StagedApkInfo? _watchApk;
    private StagedApkInfo? _watchfaceApk;

    public LanApkDistributionServer(string? stagingDirOverride = null)
    {
        // A null, empty or whitespace override falls back to the default staging path.
        _stagingDir = string.IsNullOrWhiteSpace(stagingDirOverride)
            ? PortableStoragePaths.MobileApkStagingDir
            : stagingDirOverride;
    }

    public ApkDownloadSessionInfo GetStatus()
    {
        lock (_gate)
        {
            // A session counts as running only while a listener exists and the expiry is still
            // ahead; after expiry the listener is not stopped here, it is just no longer reported
            // as running.
            var running = _listener is not null && DateTimeOffset.UtcNow < _expiresAtUtc;
            var url = running
                ? $"http://{_hostIp}:{_port}/download?t={Uri.EscapeDataString(_accessToken)}"
                : string.Empty;

            // When no session snapshot exists, the APK fields come from a fresh scan, which
            // rehashes every matching file on each call.
            return new ApkDownloadSessionInfo(
                running,
                url,
                _hostIp,
                _port,
                running ? _accessToken : string.Empty,
                _expiresAtUtc,
                _phoneApk ?? DiscoverApk("phone"),
                _watchApk ?? DiscoverApk("watch"),
                _watchfaceApk ?? DiscoverApk("watchface"));
        }
    }

    public ApkDownloadSessionInfo Start(string? preferredLanIp = null, int validityMinutes = 15, int listenPort = 0)
    {
        // Tears down any previous session first, so only one listener exists and the old token
        // stops working.
        Stop();

        var phoneApk = DiscoverApk("phone");
        var watchApk = DiscoverApk("watch");
        var watchfaceApk = DiscoverApk("watchface");
        // The chosen address only goes into the URL; the listener itself binds to all interfaces.
        var hostIp = LanNetworkSelector.SelectBestLanIpv4(preferredLanIp);

        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint once the
        // listener has started.
        var listener = new TcpListener(IPAddress.Any, listenPort);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // 16 random bytes give a 32-character lowercase hex token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // Validity is clamped to 2–60 minutes: 0 becomes 2, 90 becomes 60, and 15 stays 15.
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(Math.Clamp(validityMinutes, 2, 60));
        var cts = new CancellationTokenSource();

        // All fields are published together under the lock, so a handler never sees the token of
        // one session with the expiry of another.
        lock (_gate)
        {
            _listener = listener;
            _cts = cts;
            _accessToken = token;
            _hostIp = hostIp;
            _port = port;
            _expiresAtUtc = expiresAt;
            _phoneApk = phoneApk;
            _watchApk = watchApk;
            _watchfaceApk = watchfaceApk;
            // The loop receives the local listener and cancellation token rather than the fields,
            // so it stays bound to its own session after Stop nulls the fields.
            _acceptTask = Task.Run(() => AcceptLoopAsync(listener, cts.Token));
        }

        return GetStatus();
    }

    /// <summary>
    /// Fields are swapped out under the lock, while cancellation and listener shutdown happen
    /// outside it. Each step swallows its exceptions so the remaining cleanup still runs, and with
    /// no session active a call only clears the fields.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        TcpListener? listener;
        lock (_gate)
        {
            cts = _cts;
            listener = _listener;
            _cts = null;
            _listener = null;
            _port = 0;
            _accessToken = string.Empty;
        }

        try
        {
            cts?.Cancel();
        }
        catch
        {
            // ignore
        }

        try
        {
            // Stopping the listener makes a pending AcceptTcpClientAsync throw, which ends the
            // accept loop.
            listener?.Stop();
        }
        catch
        {
            // ignore
        }

        try
        {
            cts?.Dispose();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns null when the folder is missing, nothing matches, or the kind is unknown. Otherwise
    /// it opens and hashes the whole file, so the cost grows with the APK size.
    /// </summary>
    public StagedApkInfo? DiscoverApk(string kind)
    {
        if (!Directory.Exists(_stagingDir))
        {
            return null;
        }

        // Newest first, so when several names match, the most recently written file wins.
        var candidates = Directory.EnumerateFiles(_stagingDir, "*.apk", SearchOption.TopDirectoryOnly)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();

        // Kind is compared case-insensitively. The watch rule must exclude names containing
        // watchface, because those also contain watch: app-watchface.apk is picked only for the
        // watchface kind, and app-watch.apk only for watch.
        string? picked = kind.ToLowerInvariant() switch
        {
            "phone" => candidates.FirstOrDefault(p =>
                Path.GetFileName(p).Contains("phone", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(p).Contains("mobile", StringComparison.OrdinalIgnoreCase)),
            "watch" => candidates.FirstOrDefault(p =>
                Path.GetFileName(p).Contains("watch", StringComparison.OrdinalIgnoreCase)
                && !Path.GetFileName(p).Contains("watchface", StringComparison.OrdinalIgnoreCase)),
            "watchface" => candidates.FirstOrDefault(p =>
                Path.GetFileName(p).Contains("watchface", StringComparison.OrdinalIgnoreCase)),
            _ => null,
        };

        if (picked is null)
        {
            return null;
        }

        var info = new FileInfo(picked);
        using var fs = File.OpenRead(picked);
        var hash = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        return new StagedApkInfo(picked, info.Name, info.Length, hash, info.LastWriteTimeUtc);
    }

    /// <summary>
    /// Runs until cancellation or until accepting fails, for example after the listener is stopped;
    /// any accept error ends the loop rather than being retried.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }

            // Each client is handled without being awaited, so a slow download does not block
            // further accepts; the shared token also cancels in-flight transfers on Stop.
            _ = Task.Run(() => HandleClientAsync(client, ct), ct);
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                // Allows 8 s for receives and 60 s per send.
                client.ReceiveTimeout = 8000;
                client.SendTimeout = 60000;

                using var stream = client.GetStream();
                // leaveOpen keeps the stream usable after the reader is disposed; any buffering
                // past the headers does not matter because request bodies are never read.
                using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 4096, leaveOpen: true);

                var requestLine = await reader.ReadLineAsync(ct);
                if (string.IsNullOrWhiteSpace(requestLine))
                {
                    return;
                }

                // For "GET /apk/phone?t=abc HTTP/1.1" this yields method, target and version; only
                // the method and target are used.
                var parts = requestLine.Split(' ');
                if (parts.Length < 2 || !string.Equals(parts[0], "GET", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteTextResponseAsync(stream, "405 Method Not Allowed", "text/plain; charset=utf-8", "Method Not Allowed", ct);
                    return;
                }

                for (var i = 0; i < 64; i++)
                {
                    // Reads and discards up to 64 header lines, stopping at the blank line that
                    // ends them; header contents are never inspected.
                    var headerLine = await reader.ReadLineAsync(ct);
                    if (string.IsNullOrEmpty(headerLine))
                    {
                        break;
                    }
                }

                // For "/apk/phone?t=abc", pathOnly is "/apk/phone" and query is "t=abc"; with no
                // '?', the query is empty, the token comes back empty and the token check fails.
                var requestTarget = parts[1];
                var q = requestTarget.IndexOf('?');
                var pathOnly = q >= 0
                    ? requestTarget[..q]
                    : requestTarget;
                var query = q >= 0 ? requestTarget[(q + 1)..] : string.Empty;
                var token = ExtractQueryParam(query, "t");

                string currentToken;
                DateTimeOffset currentExpiry;
                StagedApkInfo? phoneApk;
                StagedApkInfo? watchApk;

                // Copies session state under the lock so the checks below use one consistent
                // snapshot even if Start or Stop runs at the same time.
                lock (_gate)
                {
                    currentToken = _accessToken;
                    currentExpiry = _expiresAtUtc;
                    phoneApk = _phoneApk;
                    watchApk = _watchApk;
                }

                // Expiry is checked before the token, so after expiry every request gets 410
                // whatever token it carries; after Stop the empty token also leads to 410.
                if (DateTimeOffset.UtcNow > currentExpiry || string.IsNullOrEmpty(currentToken))
                {
                    await WriteTextResponseAsync(stream, "410 Gone", "text/plain; charset=utf-8",
                        "Download session expired. Please generate a fresh QR code in PribeTro PC.", ct);
                    return;
                }

                // FixedTimeEquals compares equal-length spans, hence the length check first; the
                // byte comparison then takes the same time wherever the inputs differ.
                if (token.Length != currentToken.Length
                    || !CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(token),
                        Encoding.ASCII.GetBytes(currentToken)))
                {
                    await WriteTextResponseAsync(stream, "403 Forbidden", "text/plain; charset=utf-8", "Invalid download token.", ct);
                    return;
                }

                // Both paths serve the landing page, and its links carry the same token.
                if (pathOnly == "/" || pathOnly == "/download")
                {
                    var html = BuildLandingHtml(token, phoneApk, watchApk);
                    await WriteTextResponseAsync(stream, "200 OK", "text/html; charset=utf-8", html, ct);
                    return;
                }

                // APK paths match case-insensitively, unlike the exact landing paths above.
                if (string.Equals(pathOnly, "/apk/phone", StringComparison.OrdinalIgnoreCase))
                {
                    await StreamApkAsync(stream, phoneApk, ct);
                    return;
                }

                if (string.Equals(pathOnly, "/apk/watch", StringComparison.OrdinalIgnoreCase))
                {
                    await StreamApkAsync(stream, watchApk, ct);
                    return;
                }

                await WriteTextResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "Not Found", ct);
            }
            catch
            {
                // Client disconnect / transfer cancellation is expected; server keeps running.
            }
        }
    }

    /// <summary>
    /// Sends headers built from the staged snapshot, then copies the file in 64 KB chunks; if the
    /// file was deleted after staging, it answers 404 instead.
    /// </summary>
    private static async Task StreamApkAsync(NetworkStream stream, StagedApkInfo? apk, CancellationToken ct)
    {
        if (apk is null || !File.Exists(apk.FilePath))
        {
            await WriteTextResponseAsync(stream, "404 Not Found", "text/plain; charset=utf-8", "APK not staged on PC.", ct);
            return;
        }

        // Quotes are stripped so the name cannot close the quoted filename parameter early.
        var fileName = Path.GetFileName(apk.FileName).Replace("\"", string.Empty);
        var header = new StringBuilder()
            .Append("HTTP/1.1 200 OK\r\n")
            .Append("Content-Type: application/vnd.android.package-archive\r\n")
            .Append($"Content-Length: {apk.SizeBytes}\r\n")
            .Append($"Content-Disposition: attachment; filename=\"{fileName}\"\r\n")
            .Append($"X-Content-Sha256: {apk.Sha256Hex}\r\n")
            .Append("Cache-Control: no-store\r\n")
            .Append("Connection: close\r\n\r\n")
            .ToString();

        var headerBytes = Encoding.ASCII.GetBytes(header);
        await stream.WriteAsync(headerBytes, ct);

        await using var fs = File.OpenRead(apk.FilePath);
        await fs.CopyToAsync(stream, 64 * 1024, ct);
        await stream.FlushAsync(ct);
    }

    private static async Task WriteTextResponseAsync(
        NetworkStream stream,
        string status,
        string contentType,
        string body,
        CancellationToken ct)
    {
        // Content-Length counts UTF-8 bytes, not characters, so non-ASCII text in the body is
        // measured correctly.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        var header =
            $"HTTP/1.1 {status}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {bodyBytes.Length}\r\n" +
            "Cache-Control: no-store\r\n" +
            "Connection: close\r\n\r\n";

        await stream.WriteAsync(Encoding.ASCII.GetBytes(header), ct);
        await stream.WriteAsync(bodyBytes, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Builds the page with phone and watch buttons only; a missing phone APK shows a warning and a
    /// missing watch APK shows nothing. Sizes are in MB with one decimal, so 12,582,912 bytes shows
    /// as 12.0 MB.
    /// </summary>
    private static string BuildLandingHtml(string token, StagedApkInfo? phoneApk, StagedApkInfo? watchApk)
    {
        // The token is URL-escaped inside links and the file name HTML-encoded; only the first 16
        // hex characters of the hash are shown.
        var phoneBlock = phoneApk is not null
            ? $"<a class=\"btn\" href=\"/apk/phone?t={Uri.EscapeDataString(token)}\">PribeTro Android App herunterladen ({phoneApk.SizeBytes / 1024.0 / 1024.0:0.0} MB)</a>"
              + $"<p class=\"meta\">Datei: <code>{WebUtility.HtmlEncode(phoneApk.FileName)}</code><br/>SHA-256: <code>{phoneApk.Sha256Hex[..16]}...</code></p>"
            : "<p class=\"warn\">Keine aktuelle Android-APK im PC-Ordner <code>Assets/Mobile</code> hinterlegt.</p>";

        var watchBlock = watchApk is not null
            ? $"<p><a class=\"btn secondary\" href=\"/apk/watch?t={Uri.EscapeDataString(token)}\">Wear OS Watch APK ({watchApk.SizeBytes / 1024.0 / 1024.0:0.0} MB)</a></p>"
            : string.Empty;

        return "<!DOCTYPE html><html lang=\"de\"><head>"
            + "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
            + "<title>PribeTro Portable – App Download</title>"
            + "<style>"
            + "body{font-family:system-ui,-apple-system,sans-serif;background:#0f172a;color:#f8fafc;margin:0;padding:24px;}"
            + ".card{max-width:520px;margin:24px auto;background:#1e293b;border-radius:16px;padding:24px;box-shadow:0 12px 30px rgba(0,0,0,.35);}"
            + "h1{margin-top:0;font-size:22px;}"
            + "p{color:#cbd5e1;line-height:1.5;}"
            + ".btn{display:block;text-align:center;background:#2563eb;color:#fff;text-decoration:none;font-weight:700;padding:14px 18px;border-radius:12px;margin:16px 0;}"
            + ".btn.secondary{background:#334155;}"
            + ".meta{font-size:12px;color:#94a3b8;word-break:break-all;}"
            + ".warn{color:#fca5a5;}"
            + "code{background:#0f172a;padding:2px 6px;border-radius:6px;}"
            + "</style></head><body><div class=\"card\">"
            + "<h1>PribeTro Android Installation</h1>"
            + "<p>1. Tippen Sie unten auf <strong>Herunterladen</strong> und installieren Sie die aktuelle PribeTro App.<br/>"
            + "2. Öffnen Sie danach PribeTro auf dem Handy und scannen Sie <strong>QR-Code #2 (Kopplung)</strong> am PC.</p>"
            + phoneBlock
            + watchBlock
            + "<p class=\"meta\">Lokales WLAN – keine Cloud-Übertragung.</p>"
            + "</div></body></html>";
    }

    /// <summary>
    /// Returns the first value for the key, URL-decoded, or empty if it is absent. Pairs without
    /// '=' or with an empty name are skipped, so for "t=ab%20c&amp;=x&amp;y" the key t yields "ab
    /// c".
    /// </summary>
    private static string ExtractQueryParam(string query, string key)
    {
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            if (idx <= 0)
            {
                continue;
            }

            var k = Uri.UnescapeDataString(pair[..idx]);
            if (string.Equals(k, key, StringComparison.Ordinal))
            {
                return Uri.UnescapeDataString(pair[(idx + 1)..]);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Disposing ends any running session through Stop.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }
}
