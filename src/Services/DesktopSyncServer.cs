/*
 * Runs a local-network pairing and sync server for one phone at a time. StartSession opens a TCP
 * listener on all interfaces and a UDP discovery responder, and issues a short-lived pairing
 * token. Each connection goes through a TLS handshake with a self-signed certificate whose SHA-256
 * hash is published as a pin in the pairing URI and the discovery reply. After an exchange of JSON
 * hello lines, the phone proves itself with a stored device token or the current pairing token,
 * and it then replaces any earlier connection. The public RPC methods send one newline-delimited
 * JSON request through SendRpcAsync and wait for the matching reply, one request at a time per
 * connection. All mutable session state is guarded by _gate, and trusted devices are kept in a
 * protected file.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopSyncServer : IDisposable
{
    /// <summary>
    /// Case-insensitive so that the phone's JSON property names bind to the model properties
    /// whatever their casing; SavePairedDevices uses its own options instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Advertised in the TLS hello, the success reply and the discovery reply; the client's hello
    /// is never checked against it.
    /// </summary>
    public const string ProtocolVersionV2 = "pribetro-direct-tls-v2";
    /// <summary>
    /// Fixed port the discovery responder binds; if it is already taken, discovery is skipped for
    /// the session.
    /// </summary>
    public const int UdpDiscoveryPort = 41891;
    public const int DefaultSyncTcpPort = 41892;

    /// <summary>
    /// Applies from StartSession, from each RotatePairingQr call and after each successful pairing,
    /// because all three set a fresh expiry.
    /// </summary>
    private const int PairingValidityMinutes = 15;
    /// <summary>
    /// One budget that covers the TLS handshake and both hello lines, since authCts is used for all
    /// of them.
    /// </summary>
    private const int HandshakeTimeoutMs = 15_000;
    /// <summary>
    /// Bounds only the wait for a reply; the request write is limited only by the caller's token.
    /// </summary>
    private const int RpcReadTimeoutMs = 30_000;
    /// <summary>
    /// Counts consecutive failed authentications across all peers; reaching it starts a 30-second
    /// lockout and resets the count.
    /// </summary>
    private const int MaxFailedAttemptsBeforeBackoff = 5;

    private readonly string _pairingDir;
    private readonly string _pairedDevicesPath;
    private readonly string _certPfxPath;
    /// <summary>
    /// Guards every mutable field below; the properties take it too, so readers on other threads
    /// see consistent values.
    /// </summary>
    private readonly object _gate = new();

    private X509Certificate2 _serverCertificate;
    /// <summary>
    /// Lowercase hex SHA-256 hash of the whole certificate, fixed for the lifetime of this
    /// instance.
    /// </summary>
    private string _certPinSha256 = string.Empty;

    private TcpListener? _listener;
    private UdpClient? _udpResponder;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The single active phone connection; each newly authenticated connection replaces it.
    /// </summary>
    private ConnectedClient? _connectedClient;

    /// <summary>
    /// 32 lowercase hex characters from 16 random bytes, compared against the token the phone
    /// presents.
    /// </summary>
    private string _pairingToken = string.Empty;
    /// <summary>
    /// Unix milliseconds; a token is accepted while the current time is at or before this value.
    /// </summary>
    private long _pairingExpiresAtUtcMs;
    private string _hostAddress = "127.0.0.1";
    /// <summary>
    /// Zero means not listening; the discovery responder sends no reply while it is zero.
    /// </summary>
    private int _port;
    private int _failedAuthAttempts;
    /// <summary>
    /// MinValue means no lockout is active.
    /// </summary>
    private DateTimeOffset _authLockedUntilUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// In-memory copy of the persisted trust list; it is changed only under _gate and saved after
    /// every change.
    /// </summary>
    private List<PairedMobileDevice> _pairedDevices = [];

    /// <summary>
    /// Creates the storage directory, then loads or generates the certificate and loads trusted
    /// devices; the server stays idle until StartSession is called.
    /// </summary>
    public DesktopSyncServer(string? pairingDirOverride = null)
    {
        _pairingDir = string.IsNullOrWhiteSpace(pairingDirOverride)
            ? PortableStoragePaths.PairingDir
            : pairingDirOverride;
        Directory.CreateDirectory(_pairingDir);
        _pairedDevicesPath = Path.Combine(_pairingDir, "paired-devices.dat");
        _certPfxPath = Path.Combine(_pairingDir, "sync-server-tls.pfx");

        var (cert, pin) = LoadOrCreateServerCertificate(_certPfxPath);
        _serverCertificate = cert;
        _certPinSha256 = pin;
        _pairedDevices = LoadPairedDevices();
    }

    /// <summary>
    /// Raised with the device name on connect and with an empty string on disconnect, Stop or
    /// revoke. It is invoked outside _gate on whatever thread caused the change, and Stop raises it
    /// even when nothing was connected.
    /// </summary>
    public event Action<string>? ConnectedDeviceChanged;

    public bool IsListening
    {
        get { lock (_gate) return _listener is not null; }
    }

    public bool IsConnected
    {
        get { lock (_gate) return _connectedClient is not null; }
    }

    public string ConnectedDeviceName
    {
        get { lock (_gate) return _connectedClient?.DeviceName ?? string.Empty; }
    }

    public string CertPinSha256 => _certPinSha256;
    public string HostAddress
    {
        get { lock (_gate) return _hostAddress; }
    }

    public int Port
    {
        get { lock (_gate) return _port; }
    }

    /// <summary>
    /// Returns a copy so callers can enumerate it without holding _gate.
    /// </summary>
    public IReadOnlyList<PairedMobileDevice> GetPairedDevices()
    {
        lock (_gate)
            return _pairedDevices.ToList();
    }

    /// <summary>
    /// Clears and persists the trust list and closes the current connection. The listener and the
    /// current pairing token stay active, so a phone can still pair with the code on screen.
    /// </summary>
    public void RevokeAllPairedDevices()
    {
        lock (_gate)
        {
            _pairedDevices.Clear();
            SavePairedDevices(_pairedDevices);
            _connectedClient?.Dispose();
            _connectedClient = null;
        }

        ConnectedDeviceChanged?.Invoke(string.Empty);
    }

    /// <summary>
    /// Calls Stop first so that any earlier listener, responder and connection are torn down. If
    /// binding the requested port fails, for example 41892 already in use, it rebinds to port 0 and
    /// reads back the port the OS chose; with listenPort 0 the exception propagates because of the
    /// filter. The new state is published under _gate before the loops start.
    /// </summary>
    public DesktopPairingSessionInfo StartSession(string? preferredLanIp = null, int listenPort = 0)
    {
        Stop();

        var lanHost = LanNetworkSelector.SelectBestLanIpv4(preferredLanIp);

        TcpListener listener;
        try
        {
            listener = new TcpListener(IPAddress.Any, listenPort);
            listener.Start();
        }
        catch (SocketException) when (listenPort > 0)
        {
            listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
        }

        var actualPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var expiresAt = DateTimeOffset.UtcNow.AddMinutes(PairingValidityMinutes).ToUnixTimeMilliseconds();
        var cts = new CancellationTokenSource();

        // The failed-attempt count and the lockout are reset with each new session.
        lock (_gate)
        {
            _listener = listener;
            _cts = cts;
            _hostAddress = lanHost;
            _port = actualPort;
            _pairingToken = token;
            _pairingExpiresAtUtcMs = expiresAt;
            _failedAuthAttempts = 0;
            _authLockedUntilUtc = DateTimeOffset.MinValue;
        }

        // Fire-and-forget; the loop ends when the token is cancelled or Stop stops the listener.
        _ = Task.Run(() => AcceptLoopAsync(listener, cts.Token));

        // Started after _port is published so that discovery replies carry the real port.
        StartUdpDiscoveryResponder(cts.Token);

        return GetCurrentPairingInfo();
    }

    /// <summary>
    /// If nothing is listening, it starts a full session; _gate is reentrant on the same thread, so
    /// StartSession can lock it again. Otherwise only the token and its expiry are replaced, which
    /// makes the old code invalid at once, and the host changes only when a preferred IP is given.
    /// The current connection and the trusted devices stay as they are.
    /// </summary>
    public DesktopPairingSessionInfo RotatePairingQr(string? preferredLanIp = null)
    {
        lock (_gate)
        {
            if (_listener is null)
                return StartSession(preferredLanIp);

            if (!string.IsNullOrWhiteSpace(preferredLanIp))
                _hostAddress = LanNetworkSelector.SelectBestLanIpv4(preferredLanIp);

            _pairingToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _pairingExpiresAtUtcMs = DateTimeOffset.UtcNow.AddMinutes(PairingValidityMinutes).ToUnixTimeMilliseconds();
            return GetCurrentPairingInfo();
        }
    }

    /// <summary>
    /// Builds the pairing URI from host, port, pin, token, machine name and expiry, escaping each
    /// string. Everything is read under _gate, so the URI and the returned fields always describe
    /// the same token.
    /// </summary>
    public DesktopPairingSessionInfo GetCurrentPairingInfo()
    {
        lock (_gate)
        {
            var uri =
                $"pribetro://pair?v=2&h={Uri.EscapeDataString(_hostAddress)}&p={_port}&pin={Uri.EscapeDataString(_certPinSha256)}&tok={Uri.EscapeDataString(_pairingToken)}&n={Uri.EscapeDataString(Environment.MachineName)}&e={_pairingExpiresAtUtcMs}";
            return new DesktopPairingSessionInfo(
                _hostAddress,
                _port,
                _certPinSha256,
                _pairingToken,
                _pairingExpiresAtUtcMs,
                uri,
                ProtocolVersionV2,
                _pairedDevices.Count);
        }
    }

    /// <summary>
    /// Swaps every resource out under _gate, then releases them outside it. Cancelling first lets
    /// the accept and discovery loops treat the exceptions that follow as a signal to exit.
    /// Stopping the listener and disposing the UDP client unblock their pending waits. Each step
    /// swallows its own exception so that one failure does not skip the rest. The pairing token and
    /// the trusted devices are kept.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cts;
        TcpListener? listener;
        UdpClient? udp;
        ConnectedClient? client;

        lock (_gate)
        {
            cts = _cts;
            listener = _listener;
            udp = _udpResponder;
            client = _connectedClient;
            _cts = null;
            _listener = null;
            _udpResponder = null;
            _connectedClient = null;
            _port = 0;
        }

        try { cts?.Cancel(); } catch { }
        try { listener?.Stop(); } catch { }
        try { udp?.Dispose(); } catch { }
        try { client?.Dispose(); } catch { }
        try { cts?.Dispose(); } catch { }
        ConnectedDeviceChanged?.Invoke(string.Empty);
    }

    public async Task<IReadOnlyList<DirectSyncReportListItem>> ListReportsAsync(CancellationToken ct = default)
    {
        var result = await SendRpcAsync(new { type = "listReports" }, ct);
        var node = result["reports"];
        // A missing "reports" node, or a null deserialization result, yields an empty list rather
        // than an error.
        var list = node is null ? null : JsonSerializer.Deserialize<List<DirectSyncReportListItem>>(node.ToJsonString(), JsonOptions);
        return list ?? [];
    }

    public async Task<ReportDocument> GetReportAsync(long reportId, CancellationToken ct = default)
    {
        var result = await SendRpcAsync(new { type = "getReport", reportId }, ct);
        var reportJson = result["report"]?.ToJsonString();
        // A reply without a "report" node throws, but the connection stays, because SendRpcAsync
        // already returned.
        if (reportJson is null)
            throw new InvalidOperationException("Berichtsdaten fehlen in der Antwort vom Smartphone.");

        // The raw report JSON and a label built from the id are passed on; for id 7 the label is
        // "Smartphone #7".
        return ReportDecryptor.BuildReportDocument(reportJson, $"Smartphone #{reportId}", 0);
    }

    public async Task<IReadOnlyList<DesktopGenerationJob>> PullGenerationJobsAsync(CancellationToken ct = default)
    {
        var result = await SendRpcAsync(new { type = "pullGenerationJobs" }, ct);
        var node = result["jobs"];
        var list = node is null ? null : JsonSerializer.Deserialize<List<DesktopGenerationJob>>(node.ToJsonString(), JsonOptions);
        return list ?? [];
    }

    public async Task AckGenerationJobsAsync(IEnumerable<string> requestIds, CancellationToken ct = default)
    {
        // Removes blank ids and ordinal duplicates, so ["a","a"," ","b"] becomes ["a","b"]; when
        // nothing is left, no request is sent.
        var distinct = requestIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count == 0)
            return;

        await SendRpcAsync(new { type = "ackGenerationJobs", requestIds = distinct }, ct);
    }

    /// <summary>
    /// Returns the request ids the phone confirmed. An explicit non-empty ackedRequestIds list
    /// wins. Otherwise the first appliedCount results are assumed applied in the order sent,
    /// clamped to the list size: with three results, appliedCount 5 gives all three ids and a
    /// missing count gives none.
    /// </summary>
    public async Task<IReadOnlyList<string>> DeliverSessionSummaryResultsAsync(
        IEnumerable<DesktopSessionSummaryResult> results,
        CancellationToken ct = default)
    {
        var list = results.ToList();
        if (list.Count == 0)
            return [];

        var result = await SendRpcAsync(new { type = "deliverSessionSummaryResults", results = list }, ct);
        var ackedNode = result["ackedRequestIds"];
        var ackedIds = ackedNode is null
            ? null
            : JsonSerializer.Deserialize<List<string>>(ackedNode.ToJsonString(), JsonOptions);
        if (ackedIds is { Count: > 0 })
            return ackedIds;

        var applied = result["appliedCount"]?.GetValue<int>() ?? 0;
        return list.Take(Math.Clamp(applied, 0, list.Count)).Select(r => r.RequestId).ToList();
    }

    public async Task<int> DeliverGeneratedReportsAsync(
        IEnumerable<LocalDesktopGeneratedReport> reports,
        CancellationToken ct = default)
    {
        var list = reports.ToList();
        if (list.Count == 0)
            return 0;

        var result = await SendRpcAsync(new { type = "deliverGeneratedReports", reports = list }, ct);
        // If the phone omits savedCount, every report sent is assumed saved.
        return result["savedCount"]?.GetValue<int>() ?? list.Count;
    }

    /// <summary>
    /// Every failure returns null, including having no connection. A failed RPC still drops the
    /// connection inside SendRpcAsync, so a status poll that fails also disconnects. Missing fields
    /// default to false, an empty name, "UNKNOWN" and zero.
    /// </summary>
    public async Task<WatchDeviceStatus?> GetWatchStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var result = await SendRpcAsync(new { type = "getWatchStatus" }, ct);
            var watchNode = result["watch"];
            if (watchNode is null)
                return null;

            return new WatchDeviceStatus(
                watchEnabled: watchNode["watchEnabled"]?.GetValue<bool>() ?? false,
                isConnected: watchNode["isConnected"]?.GetValue<bool>() ?? false,
                isAppInstalled: watchNode["isAppInstalled"]?.GetValue<bool>() ?? false,
                isAppUpToDate: watchNode["isAppUpToDate"]?.GetValue<bool>() ?? false,
                isNearby: watchNode["isNearby"]?.GetValue<bool>() ?? false,
                watchName: watchNode["watchName"]?.GetValue<string>() ?? string.Empty,
                statusCode: watchNode["statusCode"]?.GetValue<string>() ?? "UNKNOWN",
                pendingOfflineSessions: watchNode["pendingOfflineSessions"]?.GetValue<int>() ?? 0);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Takes a snapshot of the current client, then holds its Gate so that only one request is in
    /// flight and each reply belongs to the request just written. The request is wrapped in an
    /// envelope with an increasing seq, written and flushed, and the reply must echo that seq with
    /// the direction "phone_to_pc" and carry status "ok". Any exception after the Gate is acquired,
    /// including timeout, caller cancellation or an error status from the phone, drops the
    /// connection. A cancelled WaitAsync throws before the try block, so nothing is released or
    /// dropped.
    /// </summary>
    private async Task<JsonObject> SendRpcAsync(object requestPayload, CancellationToken ct)
    {
        ConnectedClient? client;
        lock (_gate)
            client = _connectedClient;

        if (client is null)
            throw new InvalidOperationException("Kein Smartphone über TLS gekoppelt.");

        await client.Gate.WaitAsync(ct);
        try
        {
            // The first request on a connection gets seq 1; the counter lives on the connection,
            // so a reconnect starts again at 1.
            var seq = Interlocked.Increment(ref client.OutboundSeq);
            var envelope = new JsonObject
            {
                ["seq"] = seq,
                ["dir"] = "pc_to_phone",
                ["payload"] = JsonSerializer.SerializeToNode(requestPayload),
            };

            await client.Writer.WriteLineAsync(envelope.ToJsonString().AsMemory(), ct);
            await client.Writer.FlushAsync(ct);

            // Either the caller's token or the 30-second timer aborts the read.
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(RpcReadTimeoutMs);

            var responseLine = await client.Reader.ReadLineAsync(readCts.Token);
            // A null line means the stream ended, which is reported as a closed connection.
            if (string.IsNullOrWhiteSpace(responseLine))
                throw new IOException("Smartphone hat die TLS-Verbindung geschlossen.");

            var envelopeIn = JsonNode.Parse(responseLine)?.AsObject()
                ?? throw new InvalidOperationException("Ungültige JSON-Antwort vom Smartphone.");
            var inSeq = envelopeIn["seq"]?.GetValue<long>() ?? -1;
            var inDir = envelopeIn["dir"]?.GetValue<string>() ?? string.Empty;
            if (inSeq != seq || !string.Equals(inDir, "phone_to_pc", StringComparison.Ordinal))
                throw new CryptographicException("Antwort-Sequenz oder Richtung ungültig (Replay-Schutz).");

            var result = envelopeIn["payload"]?.AsObject()
                ?? throw new InvalidOperationException("Leere RPC-Antwort.");

            var status = result["status"]?.GetValue<string>();
            if (!string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(result["error"]?.GetValue<string>() ?? "Unbekannter Fehler auf dem Smartphone.");

            return result;
        }
        catch
        {
            DropClient(client);
            throw;
        }
        finally
        {
            try
            {
                // DropClient in the catch may already have disposed the Gate, so
                // ObjectDisposedException from Release is ignored.
                client.Gate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Any exception from accept ends the loop, not only cancellation. Each connection is handled
    /// on its own task so that a slow handshake does not block further accepts.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? tcpClient;
            try
            {
                tcpClient = await listener.AcceptTcpClientAsync(ct);
            }
            catch
            {
                break;
            }

            _ = Task.Run(() => HandleIncomingClientAsync(tcpClient, ct), ct);
        }
    }

    /// <summary>
    /// Runs the full admission of one connection: lockout check, TLS handshake, server hello, one
    /// client hello line, authentication and reply. On success the connection becomes the current
    /// client. Malformed input and timeouts land in the final catch and do not count as failed
    /// attempts; only rejected credentials do.
    /// </summary>
    private async Task HandleIncomingClientAsync(TcpClient tcpClient, CancellationToken ct)
    {
        SslStream? ssl = null;
        try
        {
            lock (_gate)
            {
                // During a lockout every new connection is closed before TLS, including
                // connections from already trusted phones.
                if (DateTimeOffset.UtcNow < _authLockedUntilUtc)
                {
                    tcpClient.Close();
                    return;
                }
            }

            tcpClient.NoDelay = true;
            try
            {
                // Keep-alive is best effort; failing to set it does not reject the connection.
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }
            catch
            {
            }

            // The SslStream owns the network stream, so disposing it also closes the socket
            // stream.
            ssl = new SslStream(tcpClient.GetStream(), leaveInnerStreamOpen: false);
            using var authCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            authCts.CancelAfter(HandshakeTimeoutMs);

            await ssl.AuthenticateAsServerAsync(
                new SslServerAuthenticationOptions
                {
                    ServerCertificate = _serverCertificate,
                    ClientCertificateRequired = false,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                },
                authCts.Token);

            // Reader and writer leave the SslStream open and are disposed separately, in
            // ConnectedClient or when the process ends; the writer emits no BOM.
            var reader = new StreamReader(ssl, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 8192, leaveOpen: true);
            var writer = new StreamWriter(ssl, new UTF8Encoding(false), bufferSize: 8192, leaveOpen: true)
            {
                AutoFlush = false,
            };

            // The server speaks first and sends its pin, so the phone can compare it with the pin
            // from the QR code or discovery before sending any token.
            var hello = JsonSerializer.Serialize(
                new
                {
                    protocol = ProtocolVersionV2,
                    machineName = Environment.MachineName,
                    certPinSha256 = _certPinSha256,
                });
            await writer.WriteLineAsync(hello.AsMemory(), authCts.Token);
            await writer.FlushAsync(authCts.Token);

            var requestLine = await reader.ReadLineAsync(authCts.Token);
            if (string.IsNullOrWhiteSpace(requestLine))
                throw new InvalidOperationException("Empty clientHello.");

            var request = JsonNode.Parse(requestLine)?.AsObject()
                ?? throw new InvalidOperationException("Invalid clientHello JSON.");

            // Missing fields become empty strings after trimming, and the name falls back to a
            // default.
            var clientDeviceId = (request["deviceId"]?.GetValue<string>() ?? string.Empty).Trim();
            var clientDeviceName = (request["deviceName"]?.GetValue<string>() ?? "Android").Trim();
            var presentedPairingToken = (request["pairingToken"]?.GetValue<string>() ?? string.Empty).Trim();
            var presentedDeviceToken = (request["deviceToken"]?.GetValue<string>() ?? string.Empty).Trim();

            string? issuedDeviceToken = null;
            var authenticated = false;

            lock (_gate)
            {
                authenticated = TryAuthenticateLocked(
                    clientDeviceId,
                    clientDeviceName,
                    presentedPairingToken,
                    presentedDeviceToken,
                    out issuedDeviceToken);

                if (!authenticated)
                {
                    // Example: the fifth consecutive failure sets the lockout to now plus 30
                    // seconds and resets the count to 0, so five more failures are needed to
                    // trigger the next lockout.
                    _failedAuthAttempts++;
                    if (_failedAuthAttempts >= MaxFailedAttemptsBeforeBackoff)
                    {
                        _authLockedUntilUtc = DateTimeOffset.UtcNow.AddSeconds(30);
                        _failedAuthAttempts = 0;
                    }
                }
                else
                {
                    _failedAuthAttempts = 0;
                }
            }

            if (!authenticated)
            {
                // The rejection is sent before closing so the phone can tell a bad token from a
                // network error.
                var fail = JsonSerializer.Serialize(new { status = "error", error = "UNAUTHORIZED_PAIRING_OR_DEVICE_TOKEN" });
                await writer.WriteLineAsync(fail.AsMemory(), authCts.Token);
                await writer.FlushAsync(authCts.Token);
                ssl.Dispose();
                tcpClient.Dispose();
                return;
            }

            var ok = JsonSerializer.Serialize(new
            {
                status = "ok",
                protocol = ProtocolVersionV2,
                machineName = Environment.MachineName,
                issuedDeviceToken = issuedDeviceToken ?? string.Empty,
            });
            await writer.WriteLineAsync(ok.AsMemory(), authCts.Token);
            await writer.FlushAsync(authCts.Token);

            // Ownership of the streams and socket passes to this object from here on.
            var connected = new ConnectedClient(tcpClient, ssl, reader, writer, clientDeviceName);
            ConnectedClient? previous;
            lock (_gate)
            {
                previous = _connectedClient;
                _connectedClient = connected;
            }

            // The previous connection is disposed outside _gate. An RPC still running on it then
            // fails, and DropClient sees it is no longer current, so no disconnect event is raised
            // for it.
            previous?.Dispose();
            ConnectedDeviceChanged?.Invoke(clientDeviceName);
        }
        catch
        {
            try { ssl?.Dispose(); } catch { }
            try { tcpClient.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// The caller must hold _gate. A matching device id and device token are tried first; they
    /// refresh the name (an empty new name keeps the stored one) and the last-seen time. If that
    /// fails, a valid, unexpired pairing token creates or replaces the entry for that id, issues a
    /// new 64-hex-character device token and at once rotates the pairing token. Because of that
    /// rotation, each shown code pairs exactly one device, and the UI must read
    /// GetCurrentPairingInfo again to show the new code.
    /// </summary>
    private bool TryAuthenticateLocked(
        string deviceId,
        string deviceName,
        string presentedPairingToken,
        string presentedDeviceToken,
        out string? newlyIssuedDeviceToken)
    {
        newlyIssuedDeviceToken = null;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        if (!string.IsNullOrWhiteSpace(deviceId) && !string.IsNullOrWhiteSpace(presentedDeviceToken))
        {
            // Ids are matched exactly; a wrong device token for a known id falls through to the
            // pairing-token check.
            var existingIndex = _pairedDevices.FindIndex(d => string.Equals(d.DeviceId, deviceId, StringComparison.Ordinal));
            if (existingIndex >= 0 && FixedTimeStringEquals(_pairedDevices[existingIndex].DeviceToken, presentedDeviceToken))
            {
                _pairedDevices[existingIndex] = _pairedDevices[existingIndex] with
                {
                    DeviceName = string.IsNullOrWhiteSpace(deviceName) ? _pairedDevices[existingIndex].DeviceName : deviceName,
                    LastSeenUtcMs = nowMs,
                };
                SavePairedDevices(_pairedDevices);
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(presentedPairingToken) &&
            nowMs <= _pairingExpiresAtUtcMs &&
            FixedTimeStringEquals(_pairingToken, presentedPairingToken))
        {
            // A phone that sends no id gets a random 32-hex-character id.
            var effectiveDeviceId = string.IsNullOrWhiteSpace(deviceId) ? Guid.NewGuid().ToString("N") : deviceId;
            var newDeviceToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

            // Re-pairing an id removes its old entry, so the old device token stops working.
            _pairedDevices.RemoveAll(d => string.Equals(d.DeviceId, effectiveDeviceId, StringComparison.Ordinal));
            _pairedDevices.Add(new PairedMobileDevice(
                effectiveDeviceId,
                string.IsNullOrWhiteSpace(deviceName) ? "Android" : deviceName,
                newDeviceToken,
                nowMs,
                nowMs));
            SavePairedDevices(_pairedDevices);

            newlyIssuedDeviceToken = newDeviceToken;
            _pairingToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _pairingExpiresAtUtcMs = DateTimeOffset.UtcNow.AddMinutes(PairingValidityMinutes).ToUnixTimeMilliseconds();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Binds the fixed discovery port and answers every datagram whose trimmed UTF-8 text exactly
    /// equals the discovery string with a JSON reply sent back to the sender. Host and port are
    /// read under _gate for each request, so a changed host shows up at once. An error on one
    /// datagram is swallowed and the loop keeps going unless cancellation has been requested.
    /// </summary>
    private void StartUdpDiscoveryResponder(CancellationToken ct)
    {
        UdpClient? udp;
        try
        {
            udp = new UdpClient(UdpDiscoveryPort) { EnableBroadcast = true };
            lock (_gate)
                _udpResponder = udp;

            _ = Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var received = await udp.ReceiveAsync(ct);
                        var text = Encoding.UTF8.GetString(received.Buffer).Trim();
                        if (!string.Equals(text, "PRIBETRO_DISCOVER_V2", StringComparison.Ordinal))
                            continue;

                        string host;
                        int port;
                        lock (_gate)
                        {
                            host = _hostAddress;
                            port = _port;
                        }

                        if (port <= 0)
                            continue;

                        var response = JsonSerializer.Serialize(new
                        {
                            protocol = ProtocolVersionV2,
                            host,
                            port,
                            certPinSha256 = _certPinSha256,
                            machineName = Environment.MachineName,
                        });
                        var bytes = Encoding.UTF8.GetBytes(response);
                        await udp.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
                    }
                    catch
                    {
                        if (ct.IsCancellationRequested)
                            break;
                    }
                }
            }, ct);
        }
        catch
        {
            // UDP discovery is optional; manual connect still works.
        }
    }

    /// <summary>
    /// Always disposes the given client, but clears the field and raises the disconnect event only
    /// if it is still the current one, so a stale connection cannot remove its replacement.
    /// </summary>
    private void DropClient(ConnectedClient client)
    {
        var disconnected = false;
        lock (_gate)
        {
            if (ReferenceEquals(_connectedClient, client))
            {
                _connectedClient = null;
                disconnected = true;
            }
        }

        client.Dispose();
        if (disconnected)
            ConnectedDeviceChanged?.Invoke(string.Empty);
    }

    /// <summary>
    /// Holds one authenticated connection. Gate allows one RPC at a time, and OutboundSeq is a
    /// plain field so that Interlocked can take it by ref. Dispose releases writer, reader, TLS
    /// stream, socket and semaphore in that order, each guarded so one failure does not skip the
    /// rest.
    /// </summary>
    private sealed class ConnectedClient : IDisposable
    {
        public ConnectedClient(TcpClient tcp, SslStream ssl, StreamReader reader, StreamWriter writer, string deviceName)
        {
            Tcp = tcp;
            Ssl = ssl;
            Reader = reader;
            Writer = writer;
            DeviceName = deviceName;
        }

        public TcpClient Tcp { get; }
        public SslStream Ssl { get; }
        public StreamReader Reader { get; }
        public StreamWriter Writer { get; }
        public string DeviceName { get; }
        public long OutboundSeq;
        public SemaphoreSlim Gate { get; } = new(1, 1);

        public void Dispose()
        {
            try { Writer.Dispose(); } catch { }
            try { Reader.Dispose(); } catch { }
            try { Ssl.Dispose(); } catch { }
            try { Tcp.Dispose(); } catch { }
            try { Gate.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Reuses the stored certificate when its protected file decrypts and it is valid for more than
    /// 30 more days; a certificate ending in 20 days is replaced. Otherwise it creates a new P-256
    /// self-signed certificate, valid from five minutes ago for three years, and stores it
    /// protected. Any new certificate changes the pin that the pairing URI and discovery reply
    /// publish. The result is reloaded from the PFX bytes with the same flags as a stored one.
    /// </summary>
    private static (X509Certificate2 Cert, string PinSha256Hex) LoadOrCreateServerCertificate(string pfxPath)
    {
        if (File.Exists(pfxPath))
        {
            try
            {
                var existing = new X509Certificate2(
                    PortableStoragePaths.UnprotectBytes(File.ReadAllBytes(pfxPath)),
                    (string?)null,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
                if (existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30))
                    return (existing, existing.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant());
                existing.Dispose();
            }
            catch
            {
                // Regenerate below.
            }
        }

        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            "CN=PribeTro Local Sync",
            ecdsa,
            HashAlgorithmName.SHA256);
        // Marks the certificate as a non-CA end-entity certificate that is limited to digital
        // signatures.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection
        {
            new Oid("1.3.6.1.5.5.7.3.1"),
        }, false));

        var now = DateTimeOffset.UtcNow;
        using var generated = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(3));
        var pfxBytes = generated.Export(X509ContentType.Pfx);
        File.WriteAllBytes(pfxPath, PortableStoragePaths.ProtectBytes(pfxBytes));
        var cert = new X509Certificate2(
            pfxBytes,
            (string?)null,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
        return (cert, cert.GetCertHashString(HashAlgorithmName.SHA256).ToLowerInvariant());
    }

    /// <summary>
    /// A missing file, a failed unprotect or bad JSON all give an empty list, so an unreadable file
    /// loses all trusted devices and is overwritten on the next save.
    /// </summary>
    private List<PairedMobileDevice> LoadPairedDevices()
    {
        if (!File.Exists(_pairedDevicesPath))
            return [];

        try
        {
            var raw = PortableStoragePaths.UnprotectBytes(File.ReadAllBytes(_pairedDevicesPath));
            return JsonSerializer.Deserialize<List<PairedMobileDevice>>(raw, JsonOptions) ?? [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Rewrites the whole file each time as indented UTF-8 JSON passed through ProtectBytes; the
    /// callers hold _gate, so saves never overlap.
    /// </summary>
    private void SavePairedDevices(List<PairedMobileDevice> devices)
    {
        var json = JsonSerializer.Serialize(devices, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllBytes(_pairedDevicesPath, PortableStoragePaths.ProtectBytes(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>
    /// A null or empty value on either side never matches, so a missing stored token cannot be
    /// satisfied. The byte comparison runs in fixed time once the lengths are equal.
    /// </summary>
    private static bool FixedTimeStringEquals(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            return false;
        var ab = Encoding.UTF8.GetBytes(a);
        var bb = Encoding.UTF8.GetBytes(b);
        return ab.Length == bb.Length && CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    /// <summary>
    /// Stops everything and releases the certificate, after which StartSession can no longer
    /// complete a handshake.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _serverCertificate.Dispose();
    }
}
