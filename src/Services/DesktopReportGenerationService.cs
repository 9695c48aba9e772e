/*
 * Turns saved session jobs into clinical reports and session summaries by sending their transcript
 * and note text to a local HTTPS generation service, then saving the answers in local stores.
 * Every generation or approval path follows the same order: load the UI settings, run the
 * readiness check (which may auto-start the service), open one verified client for that call,
 * build the request, and save what comes back. BuildGenerateRequest flattens a job into ordered
 * fragments. The template resolver maps template ids, type keys or titles to service template ids.
 * Reports are always saved unapproved, and only a successful approval through the service rewrites
 * the stored record as approved. The static helpers strip generated boilerplate and rebuild raw
 * transcript text, so saved reports can seed later generations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

/// <summary>
/// Generates therapist reports from local PribeTro.Windows session jobs using the DradeVio
/// Secure Local KI service on the loopback HTTPS interface.
///
/// Flow: ensure the Secure Local KI clinical service is reachable and ready on this workstation,
/// then send the session transcript fragments to it. The service answers with clinical text,
/// QA results and an integrity digest. Approval and document export also run through the service.
/// PribeTro.Windows stores the returned report locally.
/// </summary>
public sealed class DesktopReportGenerationService
{
    /// <summary>
    /// Holds the readiness check and the factory for the verified HTTPS client. Every public path
    /// opens and disposes its own client from the status returned by the readiness check.
    /// </summary>
    private readonly DradeVioPrerequisiteService _prerequisiteService;
    private readonly DesktopGeneratedReportStore _reportStore;
    private readonly DesktopSessionSummaryResultOutboxService _summaryOutbox;
    private readonly DesktopUiSettingsService _settingsService;
    /// <summary>
    /// Optional. When null, EnsureLicensed returns without checking anything.
    /// </summary>
    private readonly DesktopLicenseService? _licenseService;
    /// <summary>
    /// Optional. When null, a template override keeps its raw id as title, and jobs with only
    /// managed categories use those categories as they are instead of the store's default
    /// templates.
    /// </summary>
    private readonly DesktopReportTypeStore? _reportTypeStore;

    public DesktopReportGenerationService(
        DradeVioPrerequisiteService prerequisiteService,
        DesktopGeneratedReportStore reportStore,
        DesktopSessionSummaryResultOutboxService summaryOutbox,
        DesktopUiSettingsService settingsService,
        DesktopLicenseService? licenseService = null,
        DesktopReportTypeStore? reportTypeStore = null)
    {
        _prerequisiteService = prerequisiteService;
        _reportStore = reportStore;
        _summaryOutbox = summaryOutbox;
        _settingsService = settingsService;
        _licenseService = licenseService;
        _reportTypeStore = reportTypeStore;
    }

    /// <summary>
    /// Throws with the state's status title when the current license state is not entitled. Only
    /// ProcessAllPendingJobsAsync and GenerateLongitudinalReportAsync call this method.
    /// </summary>
    private void EnsureLicensed()
    {
        if (_licenseService is null) return;
        var state = _licenseService.GetCurrentState();
        if (!state.IsActive)
        {
            throw new InvalidOperationException(
                $"Lizenz erforderlich: {state.Title}. Bitte aktivieren Sie das PribeTro Pro Abo (39,00 € / Monat über Paddle) im Tab 'Lizenz & Einstellungen'.");
        }
    }

    /// <summary>
    /// Runs a Secure Local KI pre-flight only. Used by the UI to show the readiness state
    /// before a therapist dictates or generates anything.
    /// </summary>
    public async Task<DradeVioPreflightResponse> RunPreflightForJobAsync(
        DesktopGenerationJob job,
        string? explicitTemplateId = null,
        CancellationToken ct = default)
    {
        // Preflight goes through the full readiness path, so it may start the service when
        // settings allow it, and it throws if the service stays unready.
        var settings = _settingsService.Load();
        var status = await EnsureDradeVioReadyAsync(settings, progress: null, ct);
        using var client = _prerequisiteService.CreateVerifiedClient(status);
        // Only the first category matters here. An explicit id wins over its TemplateId, and its
        // type key and title feed the resolver's fallbacks. With no categories every value is
        // null, so the resolver falls through to the summary template.
        var first = job.Categories.FirstOrDefault();
        var templateId = explicitTemplateId ?? first?.TemplateId;
        var resolved = ResolveDradeVioTemplateId(templateId, first?.TypeKey, first?.Title, job.IsSessionSummaryJob);
        // Preflight always sends the ephemeral storage mode, even for jobs that the batch would
        // generate with the persistent case mode.
        var request = BuildGenerateRequest(job, resolved, settings, "ephemeral");
        return await client.RunPreflightAsync(request, ct);
    }

    /// <summary>
    /// The central orchestration entry point called after a session is saved/dictated on PribeTro.Windows. Generation is
    /// all-or-nothing: every selected report and summary is generated and stored first, and results
    /// are returned only after the complete batch succeeded.
    /// </summary>
    public async Task<DesktopReportBatchResult> ProcessAllPendingJobsAsync(
        IReadOnlyList<StoredDesktopGenerationJob> jobs,
        IProgress<string>? progress = null,
        CancellationToken ct = default,
        string? explicitTemplateOverride = null)
    {
        // An empty batch returns three empty lists before the license check and before any contact
        // with the service.
        if (jobs.Count == 0)
        {
            return new DesktopReportBatchResult(
                Array.Empty<StoredDesktopGeneratedReport>(),
                Array.Empty<StoredDesktopSessionSummaryResult>(),
                Array.Empty<string>());
        }

        // Fails the whole batch up front, before any job is sent.
        EnsureLicensed();

        var settings = _settingsService.Load();
        // Readiness is checked once per batch. The single client is reused for every job and
        // category and is disposed when the method exits.
        var dradeVioStatus = await EnsureDradeVioReadyAsync(settings, progress, ct);
        using var dradeVioClient = _prerequisiteService.CreateVerifiedClient(dradeVioStatus);

        var generatedReports = new List<StoredDesktopGeneratedReport>();
        var generatedSummaries = new List<StoredDesktopSessionSummaryResult>();
        // A job's request id is added only after all of its outputs were saved. Outputs are saved
        // as they arrive. If a later call throws, the exception leaves the method and no batch
        // result is returned, but earlier saves remain in their stores.
        var processedRequestIds = new List<string>();

        for (var index = 0; index < jobs.Count; index++)
        {
            // Cancellation is checked between jobs and again between categories. A generation call
            // that is already running receives the token directly.
            ct.ThrowIfCancellationRequested();
            var storedJob = jobs[index];
            var job = storedJob.Job;
            // A summary job makes exactly one generation from its first category. isSummary forces
            // the summary template whatever that category says, and the explicit template override
            // is not applied to summary jobs.
            if (job.IsSessionSummaryJob)
            {
                var summaryCategory = job.Categories.FirstOrDefault();
                var summaryTemplateId = ResolveDradeVioTemplateId(summaryCategory?.TemplateId, summaryCategory?.TypeKey, summaryCategory?.Title, isSummary: true);
                progress?.Report($"[{index + 1}/{jobs.Count}] Secure Local KI Sitzungszusammenfassung ({summaryTemplateId})...");
                // Summaries are always sent with the ephemeral storage mode, unlike batch reports.
                var summaryRequest = BuildGenerateRequest(job, summaryTemplateId, settings, "ephemeral");
                var summaryResponse = await dradeVioClient.GenerateReportAsync(summaryRequest, ct);
                // The completion time is taken after the service answered, so it includes the
                // generation time.
                var completedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A missing session note id is stored as 0. An empty service title falls back to
                // the category title, then to the fixed German default.
                var summary = new DesktopSessionSummaryResult
                {
                    RequestId = job.RequestId,
                    ClientId = job.ClientId,
                    ClientName = job.ClientName,
                    SessionNoteId = job.SessionNoteId ?? 0,
                    Title = string.IsNullOrWhiteSpace(summaryResponse.Title) ? summaryCategory?.Title ?? "Sitzungszusammenfassung" : summaryResponse.Title,
                    Summary = summaryResponse.MarkdownContent,
                    ModelLabel = $"Secure Local KI ({summaryResponse.SynthesisMode})",
                    CompletedAtUtcMs = completedAtUtcMs,
                };
                // The outbox returns the stored form, and that stored form is what the batch
                // result lists.
                generatedSummaries.Add(_summaryOutbox.Save(summary));
                processedRequestIds.Add(job.RequestId);
                continue;
            }

            // Categories are chosen in this order. A non-blank override replaces them all with a
            // single category. Otherwise, jobs whose categories are empty or all marked
            // windows_managed take the store's default templates. Otherwise the job's own
            // categories are used. The final else is reached only with no categories and no
            // report-type store.
            IReadOnlyList<DesktopGenerationCategory> effectiveCategories = job.Categories;

            if (!string.IsNullOrWhiteSpace(explicitTemplateOverride))
            {
                // The store lookup only supplies a display title, matched by template id ignoring
                // case. Example: override ' befund ' without a match gives TemplateId, TypeKey and
                // Title all equal to 'befund', which the alias map resolves to
                // psychologischer_befundbericht_de.
                var selected = _reportTypeStore?.Load().FirstOrDefault(x =>
                    string.Equals(x.TemplateId, explicitTemplateOverride, StringComparison.OrdinalIgnoreCase));
                effectiveCategories = new[] { new DesktopGenerationCategory
                {
                    TemplateId = explicitTemplateOverride.Trim(),
                    TypeKey = explicitTemplateOverride.Trim(),
                    Title = selected?.Title ?? explicitTemplateOverride.Trim()
                } };
            }
            else
            {
                // A category counts as managed when either its type key or its template id equals
                // windows_managed, ignoring case. An empty category list also counts as managed.
                var hasOnlyManaged = job.Categories.Count == 0 ||
                    job.Categories.All(c =>
                        string.Equals(c.TypeKey, "windows_managed", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(c.TemplateId, "windows_managed", StringComparison.OrdinalIgnoreCase));

                if (hasOnlyManaged && _reportTypeStore is not null)
                {
                    // Default templates reuse the template id as type key, so the saved report
                    // type equals the template id. An empty default list produces no reports for
                    // this job.
                    effectiveCategories = _reportTypeStore.GetDefaultSyncTemplates()
                        .Select(t => new DesktopGenerationCategory
                        {
                            TemplateId = t.TemplateId,
                            TypeKey = t.TemplateId,
                            Title = t.Title,
                        })
                        .ToList();
                }
                else if (job.Categories.Count > 0)
                {
                    effectiveCategories = job.Categories;
                }
                else
                {
                    // TypeKey is left unset here, so the resolver finds zusammenfassung_de
                    // directly through the alias map on the template id.
                    effectiveCategories = new[]
                    {
                        new DesktopGenerationCategory
                        {
                            TemplateId = "zusammenfassung_de",
                            Title = "Sitzungszusammenfassung"
                        }
                    };
                }
            }

            // Each category becomes its own request and its own saved report, in list order, all
            // tied to the same job request id.
            foreach (var selectedCategory in effectiveCategories)
            {
                ct.ThrowIfCancellationRequested();
                // isSummary is false here, so a summary-like category still goes through alias and
                // title matching. A 'zusammenfassung' key reaches the summary template only
                // through the alias map.
                var resolvedTemplateId = ResolveDradeVioTemplateId(
                    selectedCategory.TemplateId,
                    selectedCategory.TypeKey,
                    selectedCategory.Title,
                    isSummary: false);

                progress?.Report($"[{index + 1}/{jobs.Count}] Secure Local KI erstellt '{selectedCategory.Title}' ({resolvedTemplateId})...");

                // Session-wide report keeps all therapy sessions on one pseudonymous case.
                var dradeVioRequest = BuildGenerateRequest(job, resolvedTemplateId, settings, "persistent_case");
                var dradeVioResponse = await dradeVioClient.GenerateReportAsync(dradeVioRequest, ct);

                // When QA passed, the caption shows the claim count and the first 12 characters of
                // the digest. Otherwise it shows at most three messages, errors before warnings.
                // Example: with two errors and two warnings, it lists both errors and the first
                // warning.
                var qaCaption = dradeVioResponse.QaGateValid
                    ? $"4-Schichten-Qualitätsprüfung bestanden · {dradeVioResponse.ClaimCount} belegte Aussagen · Integritätssiegel {ShortDigest(dradeVioResponse.MicaDigest)}"
                    : "QA-Hinweise: " + string.Join("; ", dradeVioResponse.QaErrors.Concat(dradeVioResponse.QaWarnings).Take(3));

                // When the service gives no id, the local ReportId falls back to a 32-character
                // hex GUID, while the service-id field keeps the raw, possibly blank value.
                // Approval later reads that field to choose which id to send. Here the category
                // title wins over the service title, and the category type key wins over the
                // resolved id. The model label shows the status's model name when one is known.
                var localReport = _reportStore.Save(new LocalDesktopGeneratedReport
                {
                    ReportId = string.IsNullOrWhiteSpace(dradeVioResponse.ReportId) ? Guid.NewGuid().ToString("N") : dradeVioResponse.ReportId,
                    DradeVioReportId = dradeVioResponse.ReportId,
                    RequestId = job.RequestId,
                    ClientId = job.ClientId,
                    ClientName = job.ClientName,
                    Chiffre = dradeVioResponse.Chiffre,
                    Title = string.IsNullOrWhiteSpace(selectedCategory.Title) ? dradeVioResponse.Title : selectedCategory.Title,
                    ReportType = string.IsNullOrWhiteSpace(selectedCategory.TypeKey) ? resolvedTemplateId : selectedCategory.TypeKey,
                    TemplateId = resolvedTemplateId,
                    Summary = BuildBriefSummary(dradeVioResponse.MarkdownContent),
                    Body = dradeVioResponse.MarkdownContent,
                    SourceTranscript = ExtractRawTranscriptForStorage(job),
                    CreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    SourceLabel = $"Secure Local KI ({dradeVioResponse.SynthesisMode})",
                    ModelLabel = string.IsNullOrWhiteSpace(dradeVioStatus.HybridLlmModel)
                        ? $"Secure Local KI ({dradeVioResponse.SynthesisMode})"
                        : $"Secure Local KI / {dradeVioStatus.HybridLlmModel}",
                    SynthesisMode = dradeVioResponse.SynthesisMode,
                    QaGateValid = dradeVioResponse.QaGateValid,
                    MicaDigest = dradeVioResponse.MicaDigest,
                    QaSummary = qaCaption,
                    IsApproved = false,
                    ApprovedBy = string.Empty,
                    AttachmentsZipFileName = job.AttachmentsZipFileName,
                    AttachmentsZipB64 = job.AttachmentsZipB64,
                });
                // The stored form is collected. The job's attachment zip name and content were
                // copied onto the report so the attachments travel with it.
                generatedReports.Add(localReport);
            }

            // Reached only after every category of this job was saved. A job whose default
            // template list was empty still counts as processed.
            processedRequestIds.Add(job.RequestId);
        }

        return new DesktopReportBatchResult(generatedReports, generatedSummaries, processedRequestIds);
    }

    /// <summary>
    /// Generates an additional report type from the raw session data stored with an existing report.
    /// </summary>
    public async Task<StoredDesktopGeneratedReport> GenerateAdditionalReportTypeAsync(
        StoredDesktopGeneratedReport sourceReport,
        string targetTemplateId,
        string targetTitle,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Settings and readiness are loaded as in the batch path. The target template is then
        // resolved and a new ephemeral generation is run from the source report's raw text.
        var settings = _settingsService.Load();
        var dradeVioStatus = await EnsureDradeVioReadyAsync(settings, progress, ct);
        using var client = _prerequisiteService.CreateVerifiedClient(dradeVioStatus);

        // The target id is passed as both template id and type key, so alias lookup tries it raw
        // and then normalized before it falls back to title keywords.
        var resolvedId = ResolveDradeVioTemplateId(targetTemplateId, targetTemplateId, targetTitle, isSummary: false);
        // Raw text prefers the stored source transcript. Reports without one fall back to their
        // body with generated boilerplate stripped, so the new generation sees session content
        // rather than report formatting.
        var lr = sourceReport.Report;
        // same pipeline, only therapist-verified/raw session data
        var raw = !string.IsNullOrWhiteSpace(lr.SourceTranscript)
            ? lr.SourceTranscript.Trim()
            : StripGeneratedReportBoilerplate(lr.Body);
        // A throwaway job with no source sessions, categories or notes. BuildGenerateRequest
        // therefore emits the raw text as one transcript fragment numbered 1, or a title note when
        // the raw text is empty. RequestId joins the source request id, the resolved template id
        // and the current milliseconds, e.g. 'abc_dap_de_' followed by the time.
        var tempJob = new DesktopGenerationJob
        {
            RequestId = $"{lr.RequestId}_{resolvedId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ClientId = lr.ClientId,
            ClientName = lr.ClientName,
            SessionTitle = lr.Title,
            Transcript = raw,
            CreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        progress?.Report($"Secure Local KI erstellt '{targetTitle}' ({resolvedId})...");
        // Ephemeral storage mode, unlike the persistent case mode used for batch reports.
        var dradeVioRequest = BuildGenerateRequest(tempJob, resolvedId, settings, "ephemeral");
        var dradeVioResponse = await client.GenerateReportAsync(dradeVioRequest, ct);

        // Unlike the batch path, a missing service id falls back to 'rep-' plus 12 GUID hex
        // characters (16 characters in total). The service title wins over the target title, and
        // the chiffre falls back to the source report's. Attachments are not copied onto the new
        // record.
        var newReport = new LocalDesktopGeneratedReport
        {
            ReportId = string.IsNullOrWhiteSpace(dradeVioResponse.ReportId) ? $"rep-{Guid.NewGuid():N}"[..16] : dradeVioResponse.ReportId,
            DradeVioReportId = dradeVioResponse.ReportId,
            RequestId = tempJob.RequestId,
            ClientId = lr.ClientId,
            ClientName = lr.ClientName,
            Chiffre = string.IsNullOrWhiteSpace(dradeVioResponse.Chiffre) ? lr.Chiffre : dradeVioResponse.Chiffre,
            Title = string.IsNullOrWhiteSpace(dradeVioResponse.Title) ? targetTitle : dradeVioResponse.Title,
            ReportType = resolvedId,
            TemplateId = resolvedId,
            Summary = BuildBriefSummary(dradeVioResponse.MarkdownContent),
            Body = dradeVioResponse.MarkdownContent,
            SourceTranscript = raw,
            CreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            SourceLabel = $"Secure Local KI ({dradeVioResponse.SynthesisMode})",
            ModelLabel = string.IsNullOrWhiteSpace(dradeVioStatus.HybridLlmModel)
                ? $"Secure Local KI ({dradeVioResponse.SynthesisMode})"
                : $"Secure Local KI / {dradeVioStatus.HybridLlmModel}",
            SynthesisMode = dradeVioResponse.SynthesisMode,
            QaGateValid = dradeVioResponse.QaGateValid,
            MicaDigest = dradeVioResponse.MicaDigest,
            QaSummary = dradeVioResponse.QaGateValid
                ? $"QA-Gate bestanden ({dradeVioResponse.SynthesisMode})"
                : $"QA-Gate Hinweis ({dradeVioResponse.SynthesisMode})",
            IsApproved = false,
            ApprovedBy = string.Empty,
        };
        // The result is saved as a new record. The source report is not changed.
        return _reportStore.Save(newReport);
    }

    /// <summary>
    /// Builds a consolidated longitudinal job from the selected reports, generates the target
    /// report from it and saves the new report.
    /// </summary>
    public async Task<StoredDesktopGeneratedReport> GenerateLongitudinalReportAsync(
        IReadOnlyList<StoredDesktopGeneratedReport> selectedReports,
        string targetTemplateId,
        string targetTitle,
        string? supplementaryNotes = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Licensed and readiness-checked like the batch path, before the selected reports are
        // consolidated.
        EnsureLicensed();
        var settings = _settingsService.Load();
        var dradeVioStatus = await EnsureDradeVioReadyAsync(settings, progress, ct);
        using var client = _prerequisiteService.CreateVerifiedClient(dradeVioStatus);

        // Resolved the same way as for additional report types: the target id serves as both
        // template id and type key, and the title is the keyword fallback.
        var resolvedId = ResolveDradeVioTemplateId(targetTemplateId, targetTemplateId, targetTitle, isSummary: false);
        // This method relies only on the consolidated job's RequestId, ClientId, ClientName,
        // Chiffre and Transcript when it builds the saved record.
        var consolidatedJob = LongitudinalCaseService.BuildConsolidatedLongitudinalJob(selectedReports, resolvedId, targetTitle, supplementaryNotes);
        // The session count shown here is the number of selected reports. It is also used in the
        // fallback title, the source label and the QA caption.
        progress?.Report($"Secure Local KI erstellt Längsschnittbericht '{targetTitle}' aus {selectedReports.Count} Sitzungen...");
        var request = BuildGenerateRequest(consolidatedJob, resolvedId, settings, "ephemeral");
        var response = await client.GenerateReportAsync(request, ct);

        // The title fallback appends the count, e.g. target 'Verlaufsbericht' with 3 reports gives
        // 'Verlaufsbericht (3 Sitzungen)'. The model label ignores the status model name here and
        // shows only the synthesis mode.
        var longitudinalReport = new LocalDesktopGeneratedReport
        {
            ReportId = string.IsNullOrWhiteSpace(response.ReportId) ? $"rep-{Guid.NewGuid():N}"[..16] : response.ReportId,
            DradeVioReportId = response.ReportId,
            RequestId = consolidatedJob.RequestId,
            ClientId = consolidatedJob.ClientId,
            ClientName = consolidatedJob.ClientName,
            Chiffre = string.IsNullOrWhiteSpace(response.Chiffre) ? consolidatedJob.Chiffre : response.Chiffre,
            Title = string.IsNullOrWhiteSpace(response.Title) ? $"{targetTitle} ({selectedReports.Count} Sitzungen)" : response.Title,
            ReportType = resolvedId,
            TemplateId = resolvedId,
            Summary = BuildBriefSummary(response.MarkdownContent),
            Body = response.MarkdownContent,
            SourceTranscript = consolidatedJob.Transcript,
            CreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            SourceLabel = $"Secure Local KI · Längsschnitt ({selectedReports.Count} Sitzungen)",
            ModelLabel = $"Secure Local KI ({response.SynthesisMode})",
            SynthesisMode = response.SynthesisMode,
            QaGateValid = response.QaGateValid,
            MicaDigest = response.MicaDigest,
            QaSummary = response.QaGateValid
                ? $"Längsschnitt geprüft ({selectedReports.Count} Sitzungen · {response.SynthesisMode})"
                : $"Längsschnitt-Hinweis ({selectedReports.Count} Sitzungen · {response.SynthesisMode})",
            IsApproved = false,
            ApprovedBy = string.Empty,
        };

        return _reportStore.Save(longitudinalReport);
    }

    /// <summary>
    /// Strips known generator/diagnostic lines from persisted report markdown before reuse as raw session data.
    /// Prevents contradictory "not recorded" scaffolding from being sent into new generations.
    /// </summary>
    public static string StripGeneratedReportBoilerplate(string? markdown)
    {
        // Null or blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(markdown))
            return string.Empty;
        var lines = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // CRLF is turned into LF first, so splitting on LF leaves one entry per line.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var t = raw.Trim();
            if (string.IsNullOrEmpty(t))
                continue;
            // Drops headings, lines starting with '---', the chiffre and clinician header lines in
            // either language, and any line that starts and ends with an asterisk. That covers
            // italic notes and also fully bold lines such as '**Befund**'.
            if (t.StartsWith('#') || t.StartsWith("---") || t.StartsWith("**Chiffre:**") || t.StartsWith("**Behandler:**") ||
                t.StartsWith("**Code/Chiffre:**") || t.StartsWith("**Clinician:**") || (t.StartsWith('*') && t.EndsWith('*')))
                continue;
            // Drops whole-line filler sentences only when they match exactly, ignoring case.
            if (string.Equals(t, "Nicht erwähnt.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Not mentioned.", StringComparison.OrdinalIgnoreCase))
                continue;
            // Removes citation markers like [cf-3a9], with or without surrounding backticks,
            // wherever they appear in the line.
            var textOnly = Regex.Replace(t, @"`\[cf-[a-f0-9]+\]`|\[cf-[a-f0-9]+\]", "");
            // Removes one or more attribution prefixes anywhere in the line. The [^:]* parts
            // consume any qualifier up to and including the next colon.
            textOnly = Regex.Replace(textOnly,
                @"(?:Nach Angaben der betroffenen Person:\s*|Fremdanamnestisch[^:]*:\s*|Im klinischen Befund[^:]*:\s*|Dokumentierter Befund[^:]*:\s*|Fachliche Einordnung[^:]*:\s*)+",
                "", RegexOptions.IgnoreCase);
            // Runs of whitespace collapse to a single space, so lines differing only in spacing
            // are deduplicated together.
            textOnly = Regex.Replace(textOnly, @"\s+", " ").Trim();
            // Lines shorter than 8 characters after cleanup are dropped, e.g. '- Ja.' (5
            // characters) or a line that held only a citation marker.
            if (textOnly.Length < 8)
                continue;
            // Deduplication ignores case and keeps only the first occurrence, in original order.
            if (seen.Add(textOnly))
                lines.Add(textOnly);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Extracts the raw session data the therapist dictated or wrote (never the generated
    /// clinical output) for storage with a report.
    /// </summary>
    public static string ExtractRawTranscriptForStorage(DesktopGenerationJob job)
    {
        var parts = new List<string>();
        // Sessions are taken in creation-time order. Per session, the transcript wins and the body
        // is used only when the transcript is blank, so a session never contributes both.
        foreach (var session in job.SourceSessions.OrderBy(s => s.CreatedAtUtcMs))
        {
            if (!string.IsNullOrWhiteSpace(session.Transcript))
                parts.Add(session.Transcript!.Trim());
            else if (!string.IsNullOrWhiteSpace(session.Body)) // session body/summary is raw therapist data if no dictated transcript
                parts.Add(session.Body.Trim());
        }
        // The job's own transcript is appended last, unless an equal part is already present. The
        // comparison uses trimmed text ignoring case, without collapsing inner whitespace.
        // Therapist notes are never included.
        if (!string.IsNullOrWhiteSpace(job.Transcript))
        {
            var jt = job.Transcript!.Trim();
            if (!parts.Any(p => string.Equals(p, jt, StringComparison.OrdinalIgnoreCase)))
                parts.Add(jt);
        }
        // Parts are separated by a blank line. No usable sessions and no job transcript gives an
        // empty string.
        return string.Join("\n\n", parts);
    }

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace, e.g. ' a\n  b ' becomes 'a b'.
    /// Null becomes an empty string.
    /// </summary>
    internal static string CollapseWhitespace(string? x) => string.Join(" ", (x ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Therapist approval and export via the loopback Secure Local KI HTTPS service. On approval
    /// the local report is updated as approved.
    /// </summary>
    public async Task<DradeVioApproveExportResponse> ApproveAndExportReportAsync(
        StoredDesktopGeneratedReport storedReport,
        string approverId,
        IReadOnlyList<string>? exports = null,
        string? psxPassphrase = null,
        CancellationToken ct = default)
    {
        // The approver needs at least two characters after trimming. This is checked before any
        // service contact.
        if (string.IsNullOrWhiteSpace(approverId) || approverId.Trim().Length < 2)
            throw new ArgumentException("Name/Kürzel der freigebenden Fachkraft ist erforderlich.", nameof(approverId));

        // DradeVio report id (falls back to the wrapper's own id for older records)
        var dradeVioReportId = string.IsNullOrWhiteSpace(storedReport.Report.DradeVioReportId)
            ? storedReport.Report.ReportId
            : storedReport.Report.DradeVioReportId;

        // Runs the readiness check without progress reporting, so an auto-start during approval is
        // silent.
        var settings = _settingsService.Load();
        var dradeVioStatus = await EnsureDradeVioReadyAsync(settings, null, ct);
        using var dradeVioClient = _prerequisiteService.CreateVerifiedClient(dradeVioStatus);

        // The default export set applies only when the caller passes null. An empty list is sent
        // as it is.
        var result = await dradeVioClient.ApproveAndExportAsync(new DradeVioApproveExportRequest
        {
            ReportId = dradeVioReportId,
            ApproverId = approverId.Trim(),
            Exports = exports ?? new[] { "docx", "bdt", "provenance_json", "psxsecure_v3" },
            // Blank passphrases are sent as no passphrase.
            PsxSecurePassphrase = string.IsNullOrWhiteSpace(psxPassphrase) ? null : psxPassphrase,
        }, ct);

        // The local record changes only when the service reports approval. Otherwise the result is
        // returned and the stored report is left as it was.
        if (result.IsApproved)
        {
            // The record is rebuilt field by field rather than changed. Any property added to
            // LocalDesktopGeneratedReport must also be copied here, or it takes its default on
            // approval. The chiffre prefers the service's value, and ApprovedBy comes from the
            // service result, not from approverId.
            var approved = new LocalDesktopGeneratedReport
            {
                ReportId = storedReport.Report.ReportId,
                DradeVioReportId = storedReport.Report.DradeVioReportId,
                RequestId = storedReport.Report.RequestId,
                ClientId = storedReport.Report.ClientId,
                ClientName = storedReport.Report.ClientName,
                Chiffre = string.IsNullOrWhiteSpace(result.Chiffre) ? storedReport.Report.Chiffre : result.Chiffre,
                Title = storedReport.Report.Title,
                ReportType = storedReport.Report.ReportType,
                TemplateId = storedReport.Report.TemplateId,
                Summary = storedReport.Report.Summary,
                Body = storedReport.Report.Body,
                SourceTranscript = storedReport.Report.SourceTranscript,
                // Keep the original attachments with the approved report.
                AttachmentsZipFileName = storedReport.Report.AttachmentsZipFileName,
                AttachmentsZipB64 = storedReport.Report.AttachmentsZipB64,
                CreatedAtUtcMs = storedReport.Report.CreatedAtUtcMs,
                SourceLabel = storedReport.Report.SourceLabel,
                ModelLabel = storedReport.Report.ModelLabel,
                SynthesisMode = storedReport.Report.SynthesisMode,
                QaGateValid = storedReport.Report.QaGateValid,
                MicaDigest = storedReport.Report.MicaDigest,
                QaSummary = storedReport.Report.QaSummary,
                IsApproved = true,
                ApprovedBy = result.ApprovedBy
            };
            // Writes over the existing file path, so the approved record replaces the draft
            // instead of becoming a second entry.
            _reportStore.Update(storedReport.FilePath, approved);
        }

        return result;
    }

    /// <summary>
    /// Builds the request for the Secure Local KI HTTPS service. The fragment list mirrors what
    /// PribeTro.Windows captured for the session: the transcripts and the therapist session notes.
    /// </summary>
    public static DradeVioGenerateRequest BuildGenerateRequest(
        DesktopGenerationJob job,
        string templateId,
        DesktopUiSettings settings,
        string storageMode)
    {
        var fragments = new List<DradeVioRawFragment>();

        // Sessions are numbered 1..n by creation time, not by input order. A timestamp of 0 or
        // less gives a null date.
        var sessions = job.SourceSessions.OrderBy(s => s.CreatedAtUtcMs).ToList();
        for (var i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            var sessionNumber = i + 1;
            // Session date as whole UTC day.
            var sessionDate = session.CreatedAtUtcMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(session.CreatedAtUtcMs).UtcDateTime.ToString("yyyy-MM-dd")
                : null;
            // Each session may emit a transcript fragment, a note fragment, both or neither, all
            // under the same session number.
            if (!string.IsNullOrWhiteSpace(session.Transcript))
            {
                fragments.Add(new DradeVioRawFragment
                {
                    FragmentType = "transcript",
                    SessionNumber = sessionNumber,
                    SessionDate = sessionDate,
                    Content = session.Transcript.Trim(),
                });
            }

            // The note content is the trimmed title and body joined by a newline when a title
            // exists, e.g. 'Sitzung 2\nKlient berichtet...'.
            if (!string.IsNullOrWhiteSpace(session.Body))
            {
                fragments.Add(new DradeVioRawFragment
                {
                    FragmentType = "session_note",
                    SessionNumber = sessionNumber,
                    SessionDate = sessionDate,
                    Speaker = "THERAPIST",
                    Content = string.IsNullOrWhiteSpace(session.Title)
                        ? session.Body.Trim()
                        : session.Title.Trim() + "\n" + session.Body.Trim(),
                });
            }
        }

        // Some jobs keep the dictated/edited text only on the envelope (transcript /
        // therapist_notes) while the stored session carries authored clinical notes — both
        // must reach the model. Whitespace-collapsed comparison avoids duplicating a transcript
        // already captured as a session fragment.
        if (!string.IsNullOrWhiteSpace(job.Transcript))
        {
            // The job transcript is compared after collapsing whitespace and ignoring case, so
            // 'Hallo  Welt\n' equals 'hallo welt'. A match against any session's transcript or
            // body counts as already captured.
            var jobNorm = CollapseWhitespace(job.Transcript);
            var alreadyCaptured = sessions.Any(s =>
                string.Equals(CollapseWhitespace(s.Transcript), jobNorm, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(CollapseWhitespace(s.Body), jobNorm, StringComparison.OrdinalIgnoreCase));
            if (!alreadyCaptured)
            {
                // The job transcript is dated from the job's creation and numbered after the last
                // session, e.g. 3 with two sessions or 1 with none.
                var jobSessionDate = job.CreatedAtUtcMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(job.CreatedAtUtcMs).UtcDateTime.ToString("yyyy-MM-dd")
                    : null;
                fragments.Add(new DradeVioRawFragment
                {
                    FragmentType = "transcript",
                    SessionNumber = Math.Max(1, sessions.Count + 1),
                    SessionDate = jobSessionDate,
                    Content = job.Transcript.Trim(),
                });
            }
        }

        // Therapist notes are added whenever present, with no duplicate check. They carry the same
        // number as the job transcript and no date.
        if (!string.IsNullOrWhiteSpace(job.TherapistNotes))
        {
            fragments.Add(new DradeVioRawFragment
            {
                FragmentType = "session_note",
                SessionNumber = Math.Max(1, sessions.Count + 1),
                Speaker = "THERAPIST",
                Content = job.TherapistNotes.Trim(),
            });
        }

        // Ensures the request always has at least one fragment: the session title, or a fixed
        // German placeholder when the title is blank.
        if (fragments.Count == 0)
        {
            fragments.Add(new DradeVioRawFragment
            {
                FragmentType = "session_note",
                SessionNumber = 1,
                Speaker = "THERAPIST",
                Content = string.IsNullOrWhiteSpace(job.SessionTitle) ? "Keine Transkriptdaten übermittelt." : job.SessionTitle.Trim()
            });
        }

        // Any value other than 'en' (any case) becomes 'de', including blank values.
        var reportLanguage = string.Equals(settings.ReportLanguage, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";

        // The case id is derived from the client id or the request id only. Modality and age group
        // are reduced to fixed codes, and model use and inline citations are always on.
        return new DradeVioGenerateRequest
        {
            CaseId = BuildPseudonymizedCaseId(job.ClientId, job.RequestId),
            TemplateId = templateId,
            TherapyModality = NormalizeModality(settings.DefaultTherapyModality),
            AgeGroup = NormalizeAgeGroup(settings.DefaultAgeGroup),
            TherapistName = settings.TherapistName.Trim(),
            Lang = reportLanguage,
            UseLlm = true,
            IncludeInlineCitations = true,
            StorageMode = storageMode,
            Fragments = fragments,
        };
    }

    // Maps legacy and current keys to the Secure Local KI template ids.
    private static readonly Dictionary<string, string> TemplateAliasMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["soap"] = "soap_de",
        ["soap_de"] = "soap_de",
        ["soap_dap_de"] = "soap_de",
        ["soap_dap_en"] = "soap_de",
        ["dap"] = "dap_de",
        ["dap_de"] = "dap_de",
        ["intake"] = "intake_de",
        ["intake_de"] = "intake_de",
        ["erstgespraech"] = "intake_de",
        ["emdr"] = "emdr_de",
        ["emdr_de"] = "emdr_de",
        ["ptv3"] = "erstantrag_ptv3_de",
        ["erstantrag"] = "erstantrag_ptv3_de",
        ["erstantrag_ptv3_de"] = "erstantrag_ptv3_de",
        ["umwandlung"] = "umwandlungsantrag_kzt_lzt_de",
        ["umwandlungsantrag_kzt_lzt_de"] = "umwandlungsantrag_kzt_lzt_de",
        ["fortfuehrung"] = "fortfuehrungsantrag_lzt_de",
        ["fortfuehrungsantrag_lzt_de"] = "fortfuehrungsantrag_lzt_de",
        ["befund"] = "psychologischer_befundbericht_de",
        ["befundbericht"] = "psychologischer_befundbericht_de",
        ["psychologischer_befundbericht_de"] = "psychologischer_befundbericht_de",
        ["zusammenfassung"] = "zusammenfassung_de",
        ["zusammenfassung_de"] = "zusammenfassung_de",
        ["session_summary"] = "zusammenfassung_de",
        ["verlauf"] = "verlaufsbericht_psychotherapie_de",
        ["verlaufsbericht"] = "verlaufsbericht_psychotherapie_de",
        ["verlaufsbericht_psychotherapie_de"] = "verlaufsbericht_psychotherapie_de",
        ["abschluss"] = "abschlussbericht_psychotherapie_de",
        ["abschlussbericht"] = "abschlussbericht_psychotherapie_de",
        ["abschlussbericht_psychotherapie_de"] = "abschlussbericht_psychotherapie_de",
        ["stellungnahme"] = "stellungnahme_krankenkasse_de",
        ["stellungnahme_krankenkasse_de"] = "stellungnahme_krankenkasse_de",
        ["widerspruch"] = "widerspruch_krankenkasse_de",
        ["widerspruch_krankenkasse_de"] = "widerspruch_krankenkasse_de",
        ["arztbrief"] = "arztbrief_de",
        ["arztbrief_de"] = "arztbrief_de",
        ["adhs"] = "adhs_bericht_de",
        ["adhs_bericht_de"] = "adhs_bericht_de",
        ["autismus"] = "autismus_bericht_de",
        ["autismus_bericht_de"] = "autismus_bericht_de",
        ["konsiliar"] = "konsiliarische_zusammenfassung_de",
        ["konsiliarische_zusammenfassung_de"] = "konsiliarische_zusammenfassung_de",
        ["krisenplan"] = "krisenplan_de",
        ["krisenplan_de"] = "krisenplan_de",
        ["expert"] = "expert_overview_de",
        ["expert_overview_de"] = "expert_overview_de",
        ["patient"] = "patienten_zusammenfassung_de",
        ["patienten_zusammenfassung_de"] = "patienten_zusammenfassung_de",
        ["sorkc"] = "vt_verhaltensanalyse_sorkc_de",
        ["vt_verhaltensanalyse_sorkc_de"] = "vt_verhaltensanalyse_sorkc_de",
        ["opd"] = "tp_psychodynamik_opd_de",
        ["tp_psychodynamik_opd_de"] = "tp_psychodynamik_opd_de",
        ["systemisch"] = "st_systemische_hypothese_de",
        ["st_systemische_hypothese_de"] = "st_systemische_hypothese_de",
        ["kjp_eltern"] = "kjp_bezugspersonenstunde_de",
        ["kjp_bezugspersonenstunde_de"] = "kjp_bezugspersonenstunde_de",
        ["kjp_mas"] = "kjp_mas_befund_de",
        ["kjp_mas_befund_de"] = "kjp_mas_befund_de",
        ["kjp_35a"] = "kjp_schule_jugendamt_35a_de",
        ["kjp_schule_jugendamt_35a_de"] = "kjp_schule_jugendamt_35a_de",
    };

    /// <summary>
    /// Maps a PribeTro.Windows type key / title to a DradeVio template id. Unknown values fall back
    /// to title keywords and finally to the session summary.
    /// </summary>
    public static string ResolveDradeVioTemplateId(string? templateId, string? typeKey, string? title, bool isSummary)
    {
        // Summary jobs skip all lookups and always get the summary template.
        if (isSummary)
            return "zusammenfassung_de";

        // The template id is tried before the type key, each first as given and then with hyphens
        // and spaces turned into underscores. Example: 'Soap-DE' misses as given but matches as
        // 'soap_de'.
        foreach (var candidate in new[] { templateId, typeKey })
        {
            if (string.IsNullOrWhiteSpace(candidate))
                continue;
            var trimmed = candidate.Trim();
            if (TemplateAliasMap.TryGetValue(trimmed, out var direct))
                return direct;
            var normalized = trimmed.Replace('-', '_').Replace(' ', '_').ToLowerInvariant();
            if (TemplateAliasMap.TryGetValue(normalized, out direct))
                return direct;
        }

        // Title keywords are checked in this fixed order, and the first match wins.
        // 'Abschlussbefund' returns the findings template because 'befund' is checked before
        // 'abschluss'. These are substring matches, so 'dap' also matches inside words like
        // 'adaptiv'.
        var lower = (title ?? string.Empty).ToLowerInvariant();
        if (lower.Contains("erstantrag") || lower.Contains("ptv3")) return "erstantrag_ptv3_de";
        if (lower.Contains("umwandlung")) return "umwandlungsantrag_kzt_lzt_de";
        if (lower.Contains("fortführung") || lower.Contains("fortfuehrung")) return "fortfuehrungsantrag_lzt_de";
        if (lower.Contains("adhs")) return "adhs_bericht_de";
        if (lower.Contains("autismus")) return "autismus_bericht_de";
        if (lower.Contains("emdr")) return "emdr_de";
        if (lower.Contains("krisen")) return "krisenplan_de";
        if (lower.Contains("arztbrief")) return "arztbrief_de";
        if (lower.Contains("widerspruch")) return "widerspruch_krankenkasse_de";
        if (lower.Contains("stellungnahme")) return "stellungnahme_krankenkasse_de";
        if (lower.Contains("konsiliar")) return "konsiliarische_zusammenfassung_de";
        if (lower.Contains("befund")) return "psychologischer_befundbericht_de";
        if (lower.Contains("abschluss")) return "abschlussbericht_psychotherapie_de";
        if (lower.Contains("verlauf")) return "verlaufsbericht_psychotherapie_de";
        if (lower.Contains("erstgespräch") || lower.Contains("erstgespraech") || lower.Contains("intake")) return "intake_de";
        if (lower.Contains("dap")) return "dap_de";
        if (lower.Contains("soap")) return "soap_de";
        if (lower.Contains("patient")) return "patienten_zusammenfassung_de";
        if (lower.Contains("expert")) return "expert_overview_de";
        // Reached when no id, key or keyword matched, including an empty title.
        return "zusammenfassung_de";
    }

    /// <summary>
    /// SHA-256 pseudonymized case reference. PribeTro.Windows models clients numerically; we hash a stable key
    /// instead of forwarding raw identifiers, honoring the pseudonymized-input principle.
    /// </summary>
    public static string BuildPseudonymizedCaseId(long clientId, string requestId)
    {
        // Positive client ids are hashed as 'client:<id>'; otherwise the request id is used. The
        // first 10 uppercase hex characters of the SHA-256 digest are kept and prefixed with the
        // current UTC year. The same client therefore gets the same id within one year and a
        // different id in another year.
        var basis = clientId > 0 ? $"client:{clientId}" : $"req:{requestId}";
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).Substring(0, 10);
        return $"FALL-{DateTime.UtcNow:yyyy}-{digest}";
    }

    /// <summary>
    /// Checks the configured install directory. Only when the service is not ready, can be started
    /// automatically, and auto-start is enabled in settings does it try a start, whose returned
    /// status replaces the first one. A status that is still not ready throws with its summary and
    /// detail.
    /// </summary>
    private async Task<DradeVioStatus> EnsureDradeVioReadyAsync(DesktopUiSettings settings, IProgress<string>? progress, CancellationToken ct)
    {
        var status = await _prerequisiteService.CheckStatusAsync(settings.DradeVioInstallDirectory, ct);
        if (!status.IsReady && status.CanAutoStartService && settings.AutoStartDradeVioClinicalService)
            status = await _prerequisiteService.EnsureClinicalServiceStartedAsync(settings.DradeVioInstallDirectory, progress, ct);
        if (!status.IsReady)
            throw new InvalidOperationException(
                "Secure Local KI Voraussetzung nicht erfüllt: " + status.Summary + ". " + status.Detail);
        return status;
    }

    private static string NormalizeModality(string modality)
    {
        var normalized = modality.Trim().ToUpperInvariant();
        // Accepts only five codes, compared after trimming and upper-casing. Anything else,
        // including blank, becomes VT. Example: ' tp ' becomes 'TP'.
        return normalized is "VT" or "TP" or "AP" or "ST" or "EMDR" ? normalized : "VT";
    }

    /// <summary>
    /// Only KJP, in any case and with surrounding spaces ignored, is kept. Everything else becomes
    /// ADULT.
    /// </summary>
    private static string NormalizeAgeGroup(string ageGroup) =>
        string.Equals(ageGroup.Trim(), "KJP", StringComparison.OrdinalIgnoreCase) ? "KJP" : "ADULT";

    /// <summary>
    /// Takes the first non-blank line with leading '#' and spaces removed, e.g. '## Befund' gives
    /// 'Befund'. A line longer than 220 characters is cut to 220 followed by '...'.
    /// </summary>
    private static string BuildBriefSummary(string? markdown)
    {
        var firstLine = (markdown ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().TrimStart('#', ' '))
            .FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;
        return firstLine.Length > 220 ? firstLine.Substring(0, 220) + "..." : firstLine;
    }

    /// <summary>
    /// Returns a dash for a missing digest, otherwise at most the first 12 characters.
    /// </summary>
    private static string ShortDigest(string? digest) =>
        string.IsNullOrWhiteSpace(digest) ? "-" : (digest.Length <= 12 ? digest : digest.Substring(0, 12));
}
