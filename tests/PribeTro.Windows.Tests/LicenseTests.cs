/*
 * Licence tests through DesktopLicenseService and DesktopReportGenerationService as MainWindow
 * joins them: the 14-day trial and its end gating the processing jobs, refused keys, clearing the
 * key, and the Paddle checkout and order poll against the licence server stand-in
 * (stubs/LicenseServer), started as a child process on a free loopback port.
 */
using System.Text;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

/// <summary>
/// Each test gets its own temporary directory and licence services whose clock reads the mutable
/// _now field, so a test moves time by assigning _now between calls.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// A fixed start lets trial expiry be compared exactly with Start.AddDays.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private DateTimeOffset _now = Start;

    /// <summary>
    /// Every call builds a new service on the same state file, so state persists only through that
    /// file.
    /// </summary>
    private DesktopLicenseService License() => new(Path.Combine(_dir, "license_state.bin"), clock: () => _now);

    [Fact]
    public async Task TrialEntitlesFor14Days_ThenJobsAndLongitudinalReportStopAtTheLicenceCheck()
    {
        var license = License();
        var settings = new DesktopUiSettingsService(Path.Combine(_dir, "settings"));
        settings.Save(new DesktopUiSettings(AutoStartDradeVioClinicalService: false));
        var reports = new DesktopReportGenerationService(
            new DradeVioPrerequisiteService(Directory.CreateDirectory(Path.Combine(_dir, "discovery")).FullName),
            new DesktopGeneratedReportStore(Path.Combine(_dir, "reports")),
            new DesktopSessionSummaryResultOutboxService(Path.Combine(_dir, "outbox")),
            settings, license, new DesktopReportTypeStore(Path.Combine(_dir, "report_types.json")));
        // One job carrying only a request id is enough to reach the licence check.
        var jobs = new[] { new StoredDesktopGenerationJob(Path.Combine(_dir, "job.json"), new DesktopGenerationJob { RequestId = "r1" }) };

        var trial = license.GetCurrentState();
        // The first state query starts the trial: 14 remaining days, with expiry 14 days after
        // Start.
        Assert.Equal((DesktopLicenseTier.Trial, true, 14, Start.AddDays(14)), (trial.Tier, trial.IsActive, trial.RemainingDays, trial.ExpiresAtUtc));
        // During the trial the licence check passes, and processing fails later on the local-AI
        // prerequisite, so the message shows which gate was reached.
        var passed = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.ProcessAllPendingJobsAsync(jobs));
        Assert.StartsWith("Secure Local KI Voraussetzung", passed.Message);

        // At exactly Start plus 14 days the tier is already Expired, so the expiry instant itself
        // counts as expired.
        _now = Start.AddDays(14);
        var expired = license.GetCurrentState();
        Assert.Equal((DesktopLicenseTier.Expired, false), (expired.Tier, expired.IsActive));
        var stopped = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.ProcessAllPendingJobsAsync(jobs));
        Assert.StartsWith("Lizenz erforderlich: Testphase / Lizenz abgelaufen", stopped.Message);
        // Even with an empty session list, the longitudinal report stops at the licence check
        // first.
        stopped = await Assert.ThrowsAsync<InvalidOperationException>(() => reports.GenerateLongitudinalReportAsync([], "verlaufsbericht", "Verlauf"));
        Assert.StartsWith("Lizenz erforderlich", stopped.Message);
    }

    [Fact]
    public void MalformedAndWronglySignedKeysAreRefusedUnstored_AndClearingKeepsTheTrialStart()
    {
        var license = License();
        // The first query writes the state file holding the trial start, and its bytes are kept to
        // prove later that refused keys change nothing.
        license.GetCurrentState();
        var file = Path.Combine(_dir, "license_state.bin");
        var stored = File.ReadAllBytes(file);
        // Base64url: "+" and "/" are swapped for "-" and "_", and the "=" padding is dropped.
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // A token shaped as payload.signature with a well-formed JSON payload, but whose signature
        // part does not verify.
        var forged = B64Url(Encoding.UTF8.GetBytes("""{"iss":"PribeTro","pkg":"com.weldevia.pribetro.windows","exp":4102444800,"features":["reports_pro"]}""")) + "." + B64Url(new byte[64]);

        // Input without the token shape is refused with the format message, before any signature
        // check.
        Assert.Equal("Lizenzschlüssel ungültig: Ungültiges Token-Format.", Assert.Throws<InvalidOperationException>(() => license.ActivateSignedToken("kein-schluessel")).Message);
        Assert.Equal("Lizenzschlüssel ungültig: Kryptografische Signatur ungültig.", Assert.Throws<InvalidOperationException>(() => license.ActivateSignedToken(forged)).Message);
        // Refused keys leave the state file byte for byte unchanged.
        Assert.Equal(stored, File.ReadAllBytes(file));

        _now = Start.AddDays(5);
        // Clearing on day 5 returns the trial with its original expiry, so clearing does not
        // restart the 14 days.
        var cleared = license.ClearSignedToken();
        Assert.Equal((DesktopLicenseTier.Trial, Start.AddDays(14), false), (cleared.Tier, cleared.ExpiresAtUtc, cleared.HasSignedToken));
    }

    [Fact]
    public async Task CheckoutAgainstTheStandInStaysPending_AndOnlyHttpsOrLoopbackServersAreUsed()
    {
        // The server runs as a child process on a free port, with its output redirected so the
        // test can wait for its "Now listening" line.
        using var server = StandInProcess.Start("LicenseServer.dll", out var port, redirectOutput: true);
        var ready = new TaskCompletionSource();
        // TrySetResult tolerates the event firing for later lines that contain the same text.
        server.OutputDataReceived += (_, e) => { if (e.Data?.Contains("Now listening") == true) ready.TrySetResult(); };
        server.BeginOutputReadLine();
        try
        {
            // Waits at most 60 seconds for startup, so a server that never starts fails the test
            // instead of hanging it.
            await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var license = License();
            // Plain http is accepted here because the host is loopback.
            var url = $"http://127.0.0.1:{port}";

            // The checkout URL must be https and must contain the returned order reference.
            var session = await license.StartPaddleCheckoutAsync("praxis@example.de", "Praxis Test", url);
            Assert.StartsWith("https://", session.CheckoutUrl);
            Assert.Contains(session.OrderRef, session.CheckoutUrl);
            var status = await license.PollPaddleOrderStatusAsync(session.OrderRef, session.StatusToken, url);
            // A fresh order reports "pending" with an empty licence token.
            Assert.Equal((session.OrderRef, "pending", ""), (status.OrderRef, status.Status, status.LicenseToken));
            // Polling with a wrong status token gets HTTP 404 from the server, and the service
            // reports that status code in its German message.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => license.PollPaddleOrderStatusAsync(session.OrderRef, "falsch", url));
            Assert.Equal("Bestellstatus konnte nicht geprüft werden (HTTP 404).", refused.Message);
            // Starting and polling a checkout does not change the licence tier.
            Assert.Equal(DesktopLicenseTier.Trial, license.GetCurrentState().Tier);

            // A non-loopback server over plain http is refused with the HTTPS message.
            refused = await Assert.ThrowsAsync<InvalidOperationException>(() => license.StartPaddleCheckoutAsync("praxis@example.de", "", "http://license.vendor.example"));
            Assert.Equal("Lizenzserver-URL muss HTTPS verwenden.", refused.Message);
        }
        finally
        {
            // The server is killed in finally, so a failing assertion does not leave the child
            // process running.
            server.Kill();
        }
    }
}
