/*
 * Pairing and sync with the phone stand-in (stubs/PhoneApp) driven from the test against
 * DesktopSyncServer, with the inbox and outbox stores joined as MainWindow joins them, and the LAN
 * download of a staged phone APK through LanApkDistributionServer. One class, so its tests never
 * run in parallel with each other.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using PribeTro.PhoneApp;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own temporary folder in _dir
/// and its own _owned list. Each server and phone a test creates goes into _owned, and Dispose
/// tears them down before deleting the folder.
/// </summary>
public sealed class PhoneSyncTests : IDisposable
{
    /// <summary>
    /// The tests match this text with Contains, so a refused connection's message may carry more
    /// text around it.
    /// </summary>
    private const string Unauthorized = "UNAUTHORIZED_PAIRING_OR_DEVICE_TOKEN";
    /// <summary>
    /// This is the upper bound for the connect event and for the phone's answering loop to end.
    /// WaitAsync throws a TimeoutException after it, so a missed event fails the test instead of
    /// hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly List<IDisposable> _owned = [];

    private string PathOf(string name) => Path.Combine(_dir, name);

    /// <summary>
    /// Only the state file name varies between phones, so two phones in one test (for example
    /// "other.json" or "wrong.json") hold separate identities. They still share the received folder
    /// and the jobs, watch and reports inputs, which tests write before connecting.
    /// </summary>
    private PhoneStandInOptions Phone(string state) =>
        new(PathOf(state), PathOf("received"), "Pixel Test", PathOf("jobs.json"), PathOf("watch.json"), PathOf("reports"));

    /// <summary>
    /// Every server in a test uses the same pairing folder, so a server started after the first is
    /// disposed reads the same paired devices; the restart check relies on this. The server is
    /// registered in _owned before StartSession, so Dispose still reaches it if starting throws.
    /// </summary>
    private DesktopSyncServer StartServer()
    {
        var server = new DesktopSyncServer(PathOf("pairing"));
        _owned.Add(server);
        server.StartSession();
        return server;
    }

    /// <summary>
    /// Connects the phone and, once the desktop reports it connected, lets it answer in the
    /// background; returns the answering task and the reported device name.
    /// </summary>
    private async Task<(Task Run, string Name)> ConnectAsync(DesktopSyncServer server, string state = "phone.json", string? link = null)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises ConnectedDeviceChanged.
        var connected = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An empty name signals a disconnect (the revoke test records ""), so only a non-empty
        // name completes the source. TrySetResult ignores any later reports.
        Action<string> onChange = name => { if (name.Length > 0) connected.TrySetResult(name); };
        // The handler is subscribed before the phone connects, so an event raised during
        // ConnectAsync is not missed.
        server.ConnectedDeviceChanged += onChange;
        try
        {
            var phone = new PhoneStandIn(Phone(state));
            _owned.Add(phone);
            // Without an explicit link, the phone uses the server's current QR payload. After a
            // pairing, that payload carries a fresh pairing token, which is what lets reconnects
            // after restart work.
            await phone.ConnectAsync(link ?? server.GetCurrentPairingInfo().QrPayload);
            // The phone's ConnectAsync returning does not prove the desktop has recorded the
            // device, so the test waits for the server's own event.
            var name = await connected.Task.WaitAsync(Wait);
            // The answering loop starts only once the connection is seen. Its task ends when the
            // connection ends, which the revoke test awaits.
            return (phone.RunAsync(), name);
        }
        finally
        {
            // Unsubscribing in finally keeps later events, such as the "" on revoke, away from
            // this already completed source.
            server.ConnectedDeviceChanged -= onChange;
        }
    }

    /// <summary>
    /// Connects a separate phone with its own state file and returns the message of the
    /// InvalidOperationException that ConnectAsync must throw. The test fails if the phone connects
    /// or throws any other exception type.
    /// </summary>
    private async Task<string> RefusalAsync(string link, string state) =>
        (await Assert.ThrowsAsync<InvalidOperationException>(() => new PhoneStandIn(Phone(state)).ConnectAsync(link))).Message;

    [Fact]
    public async Task ShownTokenPairsOnce_KeptDeviceTokenReconnectsAfterRestart_WrongTokenIsRefused()
    {
        var server = StartServer();
        var shown = server.GetCurrentPairingInfo();

        var (_, name) = await ConnectAsync(server, link: shown.QrPayload);

        Assert.Equal("Pixel Test", name);
        Assert.True(server.IsConnected);
        var device = Assert.Single(server.GetPairedDevices());
        Assert.Equal("Pixel Test", device.DeviceName);
        // The phone's state file holds the same device token the server lists; this kept token is
        // what reconnects after the restart below.
        Assert.Equal(device.DeviceToken, JsonNode.Parse(File.ReadAllText(PathOf("phone.json")))!["deviceToken"]!.GetValue<string>());
        Assert.NotEqual(shown.PairingToken, server.GetCurrentPairingInfo().PairingToken);
        Assert.Contains(Unauthorized, await RefusalAsync(shown.QrPayload, "other.json"));

        // Disposing and starting again on the same pairing folder; ConnectAsync defaults to
        // phone.json, so the reconnect uses the kept device token.
        server.Dispose();
        var restarted = StartServer();
        Assert.Equal("Pixel Test", (await ConnectAsync(restarted)).Name);

        // A hand-written state file reuses the paired device id but carries a different device
        // token. The $$ raw string makes {{...}} interpolate while single braces stay literal
        // JSON.
        File.WriteAllText(PathOf("wrong.json"), $$"""{"deviceId":"{{device.DeviceId}}","deviceToken":"{{new string('0', 64)}}","ackedRequestIds":[]}""");
        Assert.Contains(Unauthorized, await RefusalAsync(restarted.GetCurrentPairingInfo().QrPayload, "wrong.json"));
        // A refused attempt leaves the phone that is already connected connected.
        Assert.True(restarted.IsConnected);
    }

    [Fact]
    public async Task RevokeAllPairedDevicesClearsThePairingsAndDisconnects()
    {
        var server = StartServer();
        var (run, _) = await ConnectAsync(server);
        var names = new List<string>();
        // Subscribing only after the connect means the list records just the change caused by the
        // revoke: exactly one event, with an empty name.
        server.ConnectedDeviceChanged += names.Add;

        server.RevokeAllPairedDevices();

        Assert.Empty(server.GetPairedDevices());
        Assert.False(server.IsConnected);
        Assert.Equal([""], names);
        // The phone's answering loop ends once its pairing is revoked.
        await run.WaitAsync(Wait);
        // phone.json still holds its old device token, but with the pairings cleared that token no
        // longer reconnects.
        Assert.Contains(Unauthorized, await RefusalAsync(server.GetCurrentPairingInfo().QrPayload, "phone.json"));
    }

    [Fact]
    public async Task PulledJobsReachTheInbox_AndOnceAcknowledgedThePhoneOffersThemNoMore()
    {
        // The phone offers whatever jobs.json lists, so the file is written before connecting. The
        // second job has no clientId and no categories.
        File.WriteAllText(PathOf("jobs.json"), """
            [{"requestId":"job-1","clientId":4,"clientName":"Frau A.","createdAtUtcMs":1700000000000,"categories":[{"templateId":"vt","title":"Erstbericht VT"}]},
             {"requestId":"job-2","clientName":"Herr B.","isSessionSummaryJob":true,"sessionNoteId":12}]
            """);
        var server = StartServer();
        await ConnectAsync(server);
        var inbox = new DesktopGenerationInboxService(PathOf("inbox"));

        var jobs = await server.PullGenerationJobsAsync();
        foreach (var job in jobs)
            inbox.SaveJob(job);
        // Jobs are acknowledged only after each one is in the inbox. The final pull shows that
        // acknowledged jobs are not offered again.
        await server.AckGenerationJobsAsync(jobs.Select(job => job.RequestId));

        var stored = inbox.LoadJobs();
        Assert.Equal(["job-1", "job-2"], stored.Select(job => job.RequestId));
        // With a single category, CategorySummary equals that category's title.
        Assert.Equal(("Frau A.", "Erstbericht VT"), (stored[0].ClientName, stored[0].CategorySummary));
        Assert.Equal(12, stored[1].Job.SessionNoteId);
        Assert.Empty(await server.PullGenerationJobsAsync());
    }

    [Fact]
    public async Task ReportsAndSummaryResultsReachThePhone_AndOnlyAcknowledgedResultsLeaveTheOutbox()
    {
        // Only job-2 is listed on the phone side, and only job-2 comes back as delivered below;
        // "fremd" is not.
        File.WriteAllText(PathOf("jobs.json"), """[{"requestId":"job-2","isSessionSummaryJob":true,"sessionNoteId":12}]""");
        var server = StartServer();
        await ConnectAsync(server);
        var outbox = new DesktopSessionSummaryResultOutboxService(PathOf("outbox"));
        outbox.Save(new DesktopSessionSummaryResult { RequestId = "job-2", SessionNoteId = 12, Summary = "Stabil", CompletedAtUtcMs = 1 });
        outbox.Save(new DesktopSessionSummaryResult { RequestId = "fremd", SessionNoteId = 99, CompletedAtUtcMs = 2 });

        var saved = await server.DeliverGeneratedReportsAsync([new LocalDesktopGeneratedReport { ReportId = "r-1", Body = "Befund" }]);
        var deliveredIds = await server.DeliverSessionSummaryResultsAsync(outbox.LoadResults().Select(x => x.Result));
        // Only the ids the phone confirmed are removed, so the unconfirmed "fremd" result stays in
        // the outbox for a later delivery.
        outbox.DeleteByRequestIds(deliveredIds);

        Assert.Equal(1, saved);
        Assert.Equal(["job-2"], deliveredIds);
        Assert.Equal("fremd", Assert.Single(outbox.LoadResults()).Result.RequestId);
        // Each delivered item lands as one file in the phone's received folder: one for the report
        // and one for the summary.
        var received = Directory.GetFiles(PathOf("received")).Select(File.ReadAllText).ToList();
        Assert.Equal(2, received.Count);
        Assert.Contains(received, json => json.Contains("\"Befund\""));
        Assert.Contains(received, json => json.Contains("\"Stabil\""));
    }

    [Fact]
    public async Task WatchStatusReportListAndOneReportReadBackAsThePhoneHoldsThem()
    {
        File.WriteAllText(PathOf("watch.json"), """{"isConnected":true,"isAppInstalled":true,"watchName":"Pixel Watch","pendingOfflineSessions":2}""");
        Directory.CreateDirectory(PathOf("reports"));
        // The report file name gives the id 7 that the list and the source label show.
        File.WriteAllText(PathOf("reports/7.json"), """{"clientId":4,"clientName":"Frau A.","title":"Sitzung","reportType":"Erstbericht","body":"Befund","createdAtUtcMs":1700000000000}""");
        var server = StartServer();
        await ConnectAsync(server);

        var watch = await server.GetWatchStatusAsync();
        var item = Assert.Single(await server.ListReportsAsync());
        var report = await server.GetReportAsync(item.ReportId);

        // watch.json gives neither a nearby flag nor a status code, so IsNearby and "UNKNOWN" come
        // from the desktop-side defaults.
        Assert.True(watch!.IsConnected && watch.IsAppInstalled && !watch.IsNearby);
        Assert.Equal(("Pixel Watch", "UNKNOWN", 2), (watch.WatchName, watch.StatusCode, watch.PendingOfflineSessions));
        Assert.Equal((7L, 4L, "Frau A.", "Erstbericht"), (item.ReportId, item.ClientId, item.ClientName, item.ReportType));
        // The title is built as report type plus client name, and the source label comes from the
        // report id.
        Assert.Equal(("Erstbericht - Frau A.", "Befund", "Smartphone #7"), (report.Title, report.Body, report.SourceLabel));

        // An error answer from the phone drops the connection; without one the watch status is null.
        Assert.Equal("REPORT_NOT_FOUND", (await Assert.ThrowsAsync<InvalidOperationException>(() => server.GetReportAsync(8))).Message);
        Assert.False(server.IsConnected);
        Assert.Null(await server.GetWatchStatusAsync());
    }

    [Fact]
    public async Task StagedPhoneApkIsServedAtTheDownloadUrlWithTheToken_AndRefusedWithoutIt()
    {
        var staging = Directory.CreateDirectory(PathOf("apks")).FullName;
        // Random content means the byte comparison cannot pass by accident.
        var apk = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(Path.Combine(staging, "pribetro-phone.apk"), apk);
        using var server = new LanApkDistributionServer(staging);
        var session = server.Start();
        // UseProxy = false sends requests to the LAN address directly instead of through a system
        // proxy.
        using var http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        // The APK address is derived from the download page address by swapping the path and
        // keeping the "?t=" token query.
        var apkUrl = session.DownloadUrl.Replace("/download?", "/apk/phone?");

        var page = await http.GetStringAsync(session.DownloadUrl);
        var download = await http.GetAsync(apkUrl);

        Assert.Contains($"/apk/phone?t={session.AccessToken}", page);
        Assert.Equal(apk, await download.Content.ReadAsByteArrayAsync());
        // The X-Content-Sha256 header must match the hash the session recorded for the staged APK.
        Assert.Equal(session.PhoneApk!.Sha256Hex, download.Headers.GetValues("X-Content-Sha256").Single());
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(apkUrl.Replace(session.AccessToken, "falsch"))).StatusCode);
        // Cutting the URL at '?' drops the token entirely, which is refused just like a wrong
        // token.
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(apkUrl[..apkUrl.IndexOf('?')])).StatusCode);
    }

    public void Dispose()
    {
        // Reverse order disposes phones, which are added after the server, before the server they
        // talk to.
        foreach (var owned in Enumerable.Reverse(_owned))
            owned.Dispose();
        // An IOException from a file still held open is ignored, so a leftover temporary folder
        // does not fail the test.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
