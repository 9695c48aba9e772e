/*
 * Stand-in for the PribeTro phone app, the peer of the desktop's DesktopSyncServer. ConnectAsync
 * reads the pairing link the desktop shows (pribetro://pair?h=…&p=…&pin=…&tok=…), connects over TLS
 * and accepts only a server certificate whose SHA-256 hash equals the link's pin. Its client hello
 * carries the device id and name and the device token kept from an earlier pairing or, without
 * one, the link's pairing token; an issued device token is kept in the JSON state file together
 * with the device id and the ids of acknowledged jobs. RunAsync then answers the desktop's
 * requests, one JSON line each with the seq echoed, until the desktop closes the connection: jobs
 * come from the given jobs file less the acknowledged ones, delivered reports and summary results
 * are saved into the received folder, the watch status comes from the given file, and the report
 * list and single reports come from a folder of <reportId>.json report files.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeTro.PhoneApp;

/// <summary>
/// JobsFile holds a JSON array of jobs in the desktop's camelCase wire names; ReceivedDir collects
/// what the desktop delivers. Log, when given, gets one line per answered request.
/// </summary>
public sealed record PhoneStandInOptions(
    string StateFile,
    string ReceivedDir,
    string DeviceName = "PribeTro-Testhandy",
    string? JobsFile = null,
    string? WatchStatusFile = null,
    string? ReportsDir = null,
    TextWriter? Log = null);

/// <summary>
/// What the phone keeps between runs.
/// </summary>
public sealed record PhoneState(string DeviceId, string DeviceToken, List<string> AckedRequestIds);

public sealed class PhoneStandIn : IDisposable
{
    private static readonly JsonSerializerOptions IndentedJsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly PhoneStandInOptions _options;
    private PhoneState _state;
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public PhoneStandIn(PhoneStandInOptions options)
    {
        _options = options;
        _state = File.Exists(options.StateFile)
            ? JsonSerializer.Deserialize<PhoneState>(File.ReadAllText(options.StateFile), IndentedJsonOptions)!
            : new PhoneState(Guid.NewGuid().ToString("N"), string.Empty, []);
    }

    /// <summary>
    /// Returns the desktop's machine name. Throws when the certificate does not match the link's
    /// pin or when the desktop refuses the hello (the message then carries the desktop's error).
    /// </summary>
    public async Task<string> ConnectAsync(string pairingLink, CancellationToken ct = default)
    {
        var query = pairingLink[(pairingLink.IndexOf('?') + 1)..]
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1) ?? string.Empty));
        var host = query["h"];
        var pin = query["pin"];

        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, int.Parse(query["p"]), ct);
        var pinRefused = false;
        _ssl = new SslStream(_tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            await _ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                // Only the pin counts: the desktop's certificate is self-signed and names no host.
                RemoteCertificateValidationCallback = (_, certificate, _, _) => !(pinRefused =
                    certificate is null ||
                    !string.Equals(Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), pin, StringComparison.OrdinalIgnoreCase)),
            }, ct);
        }
        catch (AuthenticationException ex) when (pinRefused)
        {
            Dispose();
            throw new InvalidOperationException("Das Zertifikat des PCs passt nicht zum Pin im Kopplungslink.", ex);
        }

        _reader = new StreamReader(_ssl, new UTF8Encoding(false), false, 8192, leaveOpen: true);
        _writer = new StreamWriter(_ssl, new UTF8Encoding(false), 8192, leaveOpen: true) { NewLine = "\n" };

        // The desktop speaks first; its hello only repeats what the link already told.
        _ = await _reader.ReadLineAsync(ct);

        var hello = new JsonObject
        {
            ["deviceId"] = _state.DeviceId,
            ["deviceName"] = _options.DeviceName,
        };
        if (string.IsNullOrEmpty(_state.DeviceToken))
            hello["pairingToken"] = query.GetValueOrDefault("tok", string.Empty);
        else
            hello["deviceToken"] = _state.DeviceToken;
        await WriteLineAsync(hello, ct);

        var reply = JsonNode.Parse(await _reader.ReadLineAsync(ct) ?? "{}")!.AsObject();
        if (!string.Equals(reply["status"]?.GetValue<string>(), "ok", StringComparison.Ordinal))
        {
            Dispose();
            throw new InvalidOperationException($"Kopplung vom PC abgelehnt: {reply["error"]?.GetValue<string>()}");
        }

        var issuedDeviceToken = reply["issuedDeviceToken"]?.GetValue<string>() ?? string.Empty;
        if (issuedDeviceToken.Length > 0)
            SaveState(_state with { DeviceToken = issuedDeviceToken });

        return reply["machineName"]?.GetValue<string>() ?? string.Empty;
    }

    /// <summary>
    /// Answers requests until the desktop closes the connection or ct is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        try
        {
            while (await _reader!.ReadLineAsync(ct) is { } line)
            {
                var envelope = JsonNode.Parse(line)!.AsObject();
                var request = envelope["payload"]?.AsObject() ?? [];
                var type = request["type"]?.GetValue<string>() ?? string.Empty;
                JsonObject payload;
                try
                {
                    payload = Answer(type, request);
                    payload["status"] = "ok";
                }
                catch (Exception ex)
                {
                    payload = new JsonObject { ["status"] = "error", ["error"] = ex.Message };
                }

                _options.Log?.WriteLine($"{type}: {payload["status"]}");
                await WriteLineAsync(new JsonObject
                {
                    ["seq"] = envelope["seq"]?.DeepClone(),
                    ["dir"] = "phone_to_pc",
                    ["payload"] = payload,
                }, ct);
            }
        }
        catch (IOException)
        {
            // The desktop dropped the connection.
        }
    }

    private JsonObject Answer(string type, JsonObject request)
    {
        switch (type)
        {
            case "pullGenerationJobs":
                return new JsonObject
                {
                    ["jobs"] = new JsonArray(LoadJobs()
                        .Where(job => !_state.AckedRequestIds.Contains(RequestIdOf(job)))
                        .Select(job => job!.DeepClone())
                        .ToArray()),
                };

            case "ackGenerationJobs":
                var ids = request["requestIds"]?.AsArray().Select(id => id!.GetValue<string>()) ?? [];
                SaveState(_state with { AckedRequestIds = _state.AckedRequestIds.Union(ids).ToList() });
                return [];

            case "deliverGeneratedReports":
                return SaveDelivered(request["reports"], "bericht", _ => true);

            case "deliverSessionSummaryResults":
                // A summary result is taken only for a job this phone handed over.
                var ownRequestIds = LoadJobs().Select(RequestIdOf).ToHashSet(StringComparer.Ordinal);
                return SaveDelivered(request["results"], "zusammenfassung", result => ownRequestIds.Contains(RequestIdOf(result)));

            case "getWatchStatus":
                return _options.WatchStatusFile is { } watchFile && File.Exists(watchFile)
                    ? new JsonObject { ["watch"] = JsonNode.Parse(File.ReadAllText(watchFile)) }
                    : [];

            case "listReports":
                return new JsonObject { ["reports"] = new JsonArray(ListReports().ToArray()) };

            case "getReport":
                var reportPath = Path.Combine(_options.ReportsDir ?? string.Empty, $"{request["reportId"]?.GetValue<long>()}.json");
                if (_options.ReportsDir is null || !File.Exists(reportPath))
                    throw new InvalidOperationException("REPORT_NOT_FOUND");
                return new JsonObject { ["report"] = JsonNode.Parse(File.ReadAllText(reportPath)) };

            default:
                throw new InvalidOperationException($"UNKNOWN_REQUEST_TYPE {type}");
        }
    }

    /// <summary>
    /// Saves each accepted item as its own JSON file and answers how many were saved and their
    /// request ids.
    /// </summary>
    private JsonObject SaveDelivered(JsonNode? items, string prefix, Func<JsonNode, bool> accept)
    {
        Directory.CreateDirectory(_options.ReceivedDir);
        var acked = new JsonArray();
        foreach (var item in items?.AsArray().OfType<JsonNode>() ?? [])
        {
            if (!accept(item))
                continue;

            var name = $"{prefix}-{item["reportId"] ?? item["requestId"]}-{item["sessionNoteId"]}";
            var safeName = string.Concat(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_')).TrimEnd('-');
            File.WriteAllText(Path.Combine(_options.ReceivedDir, safeName + ".json"), item.ToJsonString(IndentedJsonOptions));
            acked.Add(RequestIdOf(item));
        }

        return new JsonObject { ["savedCount"] = acked.Count, ["ackedRequestIds"] = acked };
    }

    private IEnumerable<JsonObject> ListReports()
    {
        if (_options.ReportsDir is null || !Directory.Exists(_options.ReportsDir))
            yield break;

        foreach (var path in Directory.EnumerateFiles(_options.ReportsDir, "*.json").Order(StringComparer.Ordinal))
        {
            if (!long.TryParse(Path.GetFileNameWithoutExtension(path), out var reportId))
                continue;

            var report = JsonNode.Parse(File.ReadAllText(path))!;
            yield return new JsonObject
            {
                ["reportId"] = reportId,
                ["clientId"] = report["clientId"]?.GetValue<long>() ?? 0,
                ["clientName"] = report["clientName"]?.GetValue<string>() ?? string.Empty,
                ["title"] = report["title"]?.GetValue<string>() ?? string.Empty,
                ["reportType"] = report["reportType"]?.GetValue<string>() ?? string.Empty,
                ["createdAtUtcMs"] = report["createdAtUtcMs"]?.GetValue<long>() ?? 0,
            };
        }
    }

    private JsonArray LoadJobs() =>
        _options.JobsFile is { } jobsFile && File.Exists(jobsFile)
            ? JsonNode.Parse(File.ReadAllText(jobsFile))!.AsArray()
            : [];

    private static string RequestIdOf(JsonNode? item) => item?["requestId"]?.GetValue<string>() ?? string.Empty;

    private void SaveState(PhoneState state)
    {
        _state = state;
        File.WriteAllText(_options.StateFile, JsonSerializer.Serialize(state, IndentedJsonOptions));
    }

    private async Task WriteLineAsync(JsonObject message, CancellationToken ct)
    {
        await _writer!.WriteLineAsync(message.ToJsonString().AsMemory(), ct);
        await _writer.FlushAsync(ct);
    }

    public void Dispose()
    {
        // Reader and writer leave the TLS stream open and hold nothing of their own.
        _ssl?.Dispose();
        _tcp?.Dispose();
    }
}
