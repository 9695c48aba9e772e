/*
 * Report generation through the Secure Local KI stand-in (stubs/SecureLocalKi), which the fixture
 * starts as a child process on a free loopback port with a temporary discovery folder. The
 * services are joined as MainWindow joins them, on temporary stores and a fresh 14-day trial.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

/// <summary>
/// As an xUnit class fixture, a single process serves every test in SecureLocalKiTests, and all of
/// them share Dir as the discovery folder.
/// </summary>
public sealed class SecureLocalKiFixture : IDisposable
{
    private readonly Process _process;

    public string Dir { get; } = Directory.CreateTempSubdirectory().FullName;

    public SecureLocalKiFixture()
    {
        // The "--dir" argument points the started process at Dir, where it writes the manifest
        // this constructor waits for.
        _process = StandInProcess.Start("SecureLocalKi.dll", out _, false, "--dir", Dir);
        var manifest = Path.Combine(Dir, "clinical_service_endpoint.json");
        // Polls for at most 300 × 100 ms = 30 s, stopping early once the manifest appears or the
        // process has exited.
        for (var i = 0; i < 300 && !File.Exists(manifest) && !_process.HasExited; i++)
            Thread.Sleep(100);
        // If no manifest appeared, construction fails, so each test in the class fails with this
        // message rather than with a connection error.
        if (!File.Exists(manifest))
            throw new InvalidOperationException("Secure Local KI stand-in did not start.");
    }

    public void Dispose()
    {
        // Kill followed by WaitForExit makes sure the process has ended before its handle is
        // disposed.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}

public sealed class SecureLocalKiTests(SecureLocalKiFixture ki) : IClassFixture<SecureLocalKiFixture>
{
    private const string Transcript = "Die Klientin klagt über anhaltende Schlafprobleme. In der Sitzung wurde ein Gedankenprotokoll erarbeitet. Als nächster Schritt wurde ein Schlaftagebuch vereinbart.";

    /// <summary>
    /// Each rig has its own temporary folder, and only the engine's discovery folder is shared with
    /// the fixture. Every Service() call builds a new generation service over the same report
    /// store, outbox and report types. The settings and license_state.bin files in Dir are new,
    /// which starts the fresh trial.
    /// </summary>
    private sealed record Rig(string Dir, DradeVioPrerequisiteService Engine, DesktopGeneratedReportStore Store, DesktopSessionSummaryResultOutboxService Outbox, DesktopReportTypeStore Types)
    {
        public DesktopReportGenerationService Service() =>
            new(Engine, Store, Outbox, new DesktopUiSettingsService(Dir), new DesktopLicenseService(Path.Combine(Dir, "license_state.bin")), Types);
    }

    /// <summary>
    /// A discoveryDir other than the fixture's lets a test point the engine at an empty folder with
    /// no manifest.
    /// </summary>
    private Rig NewRig(string? discoveryDir = null)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        return new Rig(dir, new DradeVioPrerequisiteService(discoveryDir ?? ki.Dir), new DesktopGeneratedReportStore(Path.Combine(dir, "reports")),
            new DesktopSessionSummaryResultOutboxService(Path.Combine(dir, "outbox")), new DesktopReportTypeStore(Path.Combine(dir, "report_types.json")));
    }

    /// <summary>
    /// Each job carries one source session holding the transcript. Summary jobs get SessionNoteId
    /// 11, and all other jobs get null.
    /// </summary>
    private static DesktopGenerationJob Job(string id, string transcript, bool summary = false, params DesktopGenerationCategory[] categories) => new()
    {
        RequestId = id,
        ClientId = 7,
        ClientName = "Klientin A",
        CreatedAtUtcMs = 1_700_000_000_000,
        IsSessionSummaryJob = summary,
        SessionNoteId = summary ? 11 : null,
        Categories = categories.ToList(),
        SourceSessions = { new DesktopGenerationSourceSession { CreatedAtUtcMs = 1_700_000_000_000, Title = "Sitzung 3", Transcript = transcript } },
    };

    private static readonly DesktopGenerationCategory Verlauf = new() { TemplateId = "verlaufsbericht_psychotherapie_de", TypeKey = "verlauf", Title = "Verlaufsbericht" };

    [Fact]
    public async Task EngineCheck_IsReadyWithTemplateCountAndSyncsTemplates_AndWithoutManifestOrInstallIsNotInstalled()
    {
        var rig = NewRig();
        var status = await rig.Engine.CheckStatusAsync("");
        // With the fixture running, the engine reports Ready and 26 templates.
        Assert.Equal((DradeVioPrerequisiteState.Ready, 26), (status.State, status.TemplateCount));

        // The verified client is disposed right after listing. The sync writes into the rig's
        // report_types.json, so Load below sees all 26 templates.
        using (var client = rig.Engine.CreateVerifiedClient(status))
            rig.Types.SyncWithEngineTemplates(await client.ListTemplatesAsync("de"));
        var synced = rig.Types.Load();
        Assert.Equal(26, synced.Count);
        Assert.All(synced, t => Assert.StartsWith("Abschnitte: ", t.Description));
        Assert.Contains(synced, t => t is { TemplateId: "kjp_mas_befund_de", Group: "Kinder- & Jugendlichenpsychotherapie (KJP)", IsDefaultForSync: false });

        // A new, empty folder has no endpoint manifest, so the engine reports NotInstalled and
        // cannot start the service itself.
        var absent = NewRig(Directory.CreateTempSubdirectory().FullName);
        var missing = await absent.Engine.CheckStatusAsync("");
        Assert.Equal((DradeVioPrerequisiteState.NotInstalled, false), (missing.State, missing.CanAutoStartService));
        // Preflight through the generation service fails with the prerequisite message before
        // anything else happens.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => absent.Service().RunPreflightForJobAsync(Job("j", Transcript)));
        Assert.StartsWith("Secure Local KI Voraussetzung nicht erfüllt: Secure Local KI ist nicht installiert", ex.Message);
    }

    [Fact]
    public async Task PreflightOfPendingJob_CountsFragmentsAndFacts_AndNamesCoveredAndMissingSections()
    {
        var job = Job("job-1", Transcript, false, Verlauf);
        job.TherapistNotes = "Stimmung gedrückt, Antrieb vermindert.";
        var service = NewRig().Service();

        var pf = await service.RunPreflightForJobAsync(job);

        // Two fragments arrive, the transcript and the therapist notes; the same job without notes
        // gives one fragment below. Three of five sections covered gives 3/5 = 60%.
        Assert.Equal((2, 4, 60d), (pf.FragmentsReceived, pf.CanonicalFactCount, pf.ReadinessScorePct));
        Assert.Equal(["Anlass und aktuelle Beschwerden", "Interventionen", "Ziele und weiteres Vorgehen"], pf.CoveredSections);
        Assert.Equal(["Verlauf", "Testdiagnostik"], pf.MissingSections);
        Assert.Equal(2, pf.ClinicianQuestions.Count);
        // An explicit template wins over the job's category: the findings report has a "Befund" section.
        Assert.Contains("Psychischer Befund", (await service.RunPreflightForJobAsync(job, "befund")).CoveredSections);
    }

    [Fact]
    public async Task ProcessAllPendingJobs_StoresReportsUnapproved_QueuesSummary_AndManagedJobUsesDefaults()
    {
        var rig = NewRig();
        var catalog = DesktopReportTypeStore.BuildDefaultCatalog();
        // Only arztbrief_de and soap_de are marked default for sync, so the "windows_managed" job
        // expands into exactly these two reports.
        foreach (var t in catalog)
            t.IsDefaultForSync = t.TemplateId is "arztbrief_de" or "soap_de";
        rig.Types.Save(catalog);
        var inbox = new DesktopGenerationInboxService(Path.Combine(rig.Dir, "inbox"));
        var managed = new DesktopGenerationCategory { TemplateId = "windows_managed", TypeKey = "windows_managed", Title = "Automatisch" };
        var pending = new[]
        {
            Job("job-bericht", Transcript, false, Verlauf),
            Job("job-summary", "Heute wurde eine Atemübung geübt.", true),
            Job("job-managed", Transcript, false, managed),
        }.Select(inbox.SaveJob).ToList();

        // The saved inbox entries, as returned by SaveJob, form the pending list; completion
        // follows their input order.
        var batch = await rig.Service().ProcessAllPendingJobsAsync(pending);

        Assert.Equal(["job-bericht", "job-summary", "job-managed"], batch.CompletedJobIds);
        var report = batch.GeneratedReports.Single(r => r.Report.RequestId == "job-bericht").Report;
        Assert.Equal(("verlaufsbericht_psychotherapie_de", "verlauf", "Verlaufsbericht", false), (report.TemplateId, report.ReportType, report.Title, report.IsApproved));
        Assert.StartsWith("# Verlaufsbericht Psychotherapie\n", report.Body);
        // Each fact becomes a bullet ending in a "[cf-" id made of eight lowercase hex digits.
        Assert.Matches(@"\n- Die Klientin klagt über anhaltende Schlafprobleme\. \[cf-[0-9a-f]{8}\]\n", report.Body);
        // A section with no matching fact gets the placeholder text that the completeness analyser
        // treats as open.
        Assert.Contains("## Testdiagnostik\n\nNicht erwähnt.", report.Body);
        Assert.Equal(Transcript, report.SourceTranscript);
        Assert.Equal(["soap_de", "arztbrief_de"], batch.GeneratedReports.Where(r => r.Report.RequestId == "job-managed").Select(r => r.Report.ReportType));
        // Three stored reports, all unapproved: the Verlauf report plus the two for the managed
        // job. The summary job goes to the outbox instead of the store.
        Assert.Equal(3, rig.Store.LoadReports().Count(r => !r.Report.IsApproved));
        var summary = Assert.Single(rig.Outbox.LoadResults()).Result;
        Assert.Equal(("job-summary", 11L, "Sitzungszusammenfassung"), (summary.RequestId, summary.SessionNoteId, summary.Title));
        Assert.Contains("## Interventionen\n\n- Heute wurde eine Atemübung geübt. [cf-", summary.Summary);
    }

    [Fact]
    public async Task StoredReports_GiveAnotherTypeAndLongitudinalReport_AndApproveExportMarksTheStoredReport()
    {
        var rig = NewRig();
        var service = rig.Service();
        StoredDesktopGeneratedReport Stored(string id, long at, string transcript) => rig.Store.Save(new LocalDesktopGeneratedReport
        {
            ReportId = id, RequestId = "req-" + id, ClientId = 7, ClientName = "Klientin A", Chiffre = "K-7", Title = "Sitzung",
            ReportType = "zusammenfassung_de", TemplateId = "zusammenfassung_de", Body = "# Sitzung", SourceTranscript = transcript, CreatedAtUtcMs = at,
        });
        var first = Stored("a", 1_700_000_000_000, "Die Klientin klagt über Panikattacken im Bus.");
        var second = Stored("b", 1_700_600_000_000, "Seit der Exposition sind die Attacken seltener geworden.");

        // The letter reuses the stored report's source transcript. Its title comes out as
        // "Arztbrief / Epikrise", not the "Arztbrief" that was passed in.
        var letter = (await service.GenerateAdditionalReportTypeAsync(first, "arztbrief_de", "Arztbrief")).Report;
        Assert.Equal(("arztbrief_de", "Arztbrief / Epikrise", first.Report.SourceTranscript, false), (letter.TemplateId, letter.Title, letter.SourceTranscript, letter.IsApproved));
        Assert.Contains("- Die Klientin klagt über Panikattacken im Bus. [cf-", letter.Body);

        // Reports are passed newest first, yet the first session's complaint lands in the opening
        // section and the second session's change in Verlauf. The extra test score becomes a
        // Testdiagnostik fact, and the source label counts the 2 sessions.
        var longitudinal = await service.GenerateLongitudinalReportAsync([second, first], "verlauf", "Verlaufsbericht", "PHQ-9 zuletzt 8 Punkte.");
        var body = longitudinal.Report.Body;
        Assert.Equal(("verlaufsbericht_psychotherapie_de", "Secure Local KI · Längsschnitt (2 Sitzungen)"), (longitudinal.Report.TemplateId, longitudinal.Report.SourceLabel));
        Assert.Contains("## Anlass und aktuelle Beschwerden\n\n- Die Klientin klagt über Panikattacken im Bus. [cf-", body);
        Assert.Contains("## Verlauf\n\n- Seit der Exposition sind die Attacken seltener geworden. [cf-", body);
        Assert.Contains("## Testdiagnostik\n\n- PHQ-9 zuletzt 8 Punkte. [cf-", body);

        var export = await service.ApproveAndExportReportAsync(longitudinal, "Dr. Berg", null, "Passwort-123");
        Assert.Equal((true, "Dr. Berg"), (export.IsApproved, export.ApprovedBy));
        // The BDT text opens with a fixed record header line.
        Assert.StartsWith("01380006200\r\n", export.BdtText);
        // Each line's length and the 8100 total count the UTF-8 bytes in which MainWindow writes bdt_text ("über" has an umlaut).
        var bdtLines = export.BdtText!.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains(bdtLines, l => l.Contains("über"));
        // The first three characters of each line give its UTF-8 byte count plus 2 for CRLF. For
        // example, "01380006200" has 11 bytes, and 11 + 2 = 13 gives "013".
        Assert.All(bdtLines, l => Assert.Equal(int.Parse(l[..3]), Encoding.UTF8.GetByteCount(l) + 2));
        // The second line's field 8100 carries the byte count of the whole BDT text in five
        // digits.
        Assert.Equal($"8100{Encoding.UTF8.GetByteCount(export.BdtText):D5}", bdtLines[1][3..]);
        Assert.Contains(longitudinal.Report.DradeVioReportId, export.ProvenanceJson);
        Assert.Equal(body, new ReportDecryptor().DecryptFromJson(export.PsxSecureV3Json!, "export", "Passwort-123").Body);
        var reports = rig.Store.LoadReports();
        // The store holds four reports: a, b, the letter and the longitudinal report.
        Assert.Equal(4, reports.Count);
        Assert.Equal((true, "Dr. Berg"), reports.Where(r => r.Report.ReportId == longitudinal.Report.ReportId).Select(r => (r.Report.IsApproved, r.Report.ApprovedBy)).Single());

        // A too short approver name is refused before the service is asked; a report the service never generated is unknown to it.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ApproveAndExportReportAsync(first, "B"));
        var unknown = await Assert.ThrowsAsync<DradeVioClinicalApiException>(() => service.ApproveAndExportReportAsync(first, "Dr. Berg"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // The refused approvals leave stored report "a" unapproved.
        Assert.False(rig.Store.LoadReports().Single(r => r.Report.ReportId == "a").Report.IsApproved);
    }

    [Fact]
    public async Task WrongServiceTokenIsRefused_UnlessTheCredentialsFileGivesTheRightOne_AndAnotherPinIsNotTrusted()
    {
        var status = await new DradeVioPrerequisiteService(ki.Dir).CheckStatusAsync("");
        var wrongToken = new string('0', 64);
        // A request built without any therapist notes, so a successful preflight reports exactly
        // one fragment.
        var request = DesktopReportGenerationService.BuildGenerateRequest(Job("j", Transcript), "soap_de", new DesktopUiSettings(), "ephemeral");

        using var wrong = new DradeVioClinicalHttpsClient(status.EndpointBaseUrl, wrongToken, status.CertPinSha256);
        // The service's 401 answer surfaces as a DradeVioClinicalApiException with status
        // Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<DradeVioClinicalApiException>(() => wrong.RunPreflightAsync(request))).StatusCode);

        using var reloading = new DradeVioClinicalHttpsClient(status.EndpointBaseUrl, wrongToken, status.CertPinSha256, status.CredentialsFilePath);
        // Given the credentials file path from the status check, the same wrong token no longer
        // fails, and preflight returns its one fragment.
        Assert.Equal(1, (await reloading.RunPreflightAsync(request)).FragmentsReceived);

        using var otherPin = new DradeVioClinicalHttpsClient(status.EndpointBaseUrl, wrongToken, new string('a', 64));
        // A pin that does not match the service certificate surfaces as an HttpRequestException
        // rather than as an API exception.
        await Assert.ThrowsAsync<HttpRequestException>(() => otherPin.GetServiceInfoAsync());
    }
}
