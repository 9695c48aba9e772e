/*
 * Checks the per-client report catalogue and the two text analysers on German report bodies, with
 * no files or services involved. Stored builds in-memory StoredDesktopGeneratedReport values named
 * after their id. The tests hand these values straight to the static ReportCatalogService,
 * ReportCompletenessAnalyzer and GutachterReadinessAnalyzer methods and compare their counts,
 * keys, order and percentages.
 */
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

public class ReportAnalysisTests
{
    /// <summary>
    /// Only the fields that catalogue grouping, status and search read vary; the title follows from
    /// the id.
    /// </summary>
    private static StoredDesktopGeneratedReport Stored(string id, long created, string chiffre = "", long clientId = 0,
        string name = "", bool approved = false, string body = "") =>
        new($"{id}.psreport", new LocalDesktopGeneratedReport
        {
            ReportId = id, CreatedAtUtcMs = created, Chiffre = chiffre, ClientId = clientId,
            ClientName = name, IsApproved = approved, Body = body, Title = "Bericht " + id,
        });

    [Fact]
    public void CatalogBuildsDossiersPerClient_AndFiltersByClientStatusAndSearch()
    {
        // Reports 1 and 2 differ only in case and spacing of the chiffre, yet share one dossier.
        // Report 3 has only a client id, and report 4 only a padded name. Only report 1 is
        // approved.
        var reports = new[]
        {
            Stored("1", 100, chiffre: "k7", name: "Anna", approved: true, body: "Angst vor Prüfungen"),
            Stored("2", 300, chiffre: " K7 ", name: "Anna B.", body: "Schlaf und Angst"),
            Stored("3", 200, clientId: 12, name: "Ben"),
            Stored("4", 50, name: " Carla "),
        };

        var dossiers = ReportCatalogService.BuildClientDossiers(reports);

        // The all-clients entry comes first, with 4 reports, 1 approved and 3 drafts. The chiffre
        // key is trimmed and upper-cased ("chiffre:K7", 2 reports), while the name key is trimmed
        // and lower-cased ("name:carla").
        Assert.Equal(
            [(ReportCatalogService.AllClientsKey, 4, 1, 3), ("chiffre:K7", 2, 1, 1), ("id:12", 1, 0, 1), ("name:carla", 1, 0, 1)],
            dossiers.Select(d => (d.ClientKey, d.TotalReports, d.ApprovedReports, d.DraftReports)));
        Assert.True(dossiers[0].IsAllClientsOption);
        // The title takes "Anna B." from report 2, the newer of the two K7 reports, and appends
        // the report count.
        Assert.Equal("Anna B. · K7 (2)", dossiers[1].DisplayTitle);

        // The two K7 reports come back newest first: report 2 (created 300) before report 1
        // (created 100).
        Assert.Equal(["2", "1"], ReportCatalogService.FilterReports(reports, "chiffre:K7", ReportStatusFilter.All, null).Select(c => c.Stored.Report.ReportId));
        Assert.Equal(["1"], ReportCatalogService.FilterReports(reports, ReportCatalogService.AllClientsKey, ReportStatusFilter.Approved, null).Select(c => c.Stored.Report.ReportId));
        // A null client key means all clients. Search words match regardless of case, and only
        // report 2 contains both "angst" and "schlaf".
        Assert.Equal(["2"], ReportCatalogService.FilterReports(reports, null, ReportStatusFilter.Draft, "angst SCHLAF").Select(c => c.Stored.Report.ReportId));
    }

    [Fact]
    public void CompletenessAndGutachterChecksFindTheOpenSection()
    {
        // Seven "##" sections, each filled with content that names the keywords the analysers look
        // for.
        const string complete = """
            # Erstantrag
            ## Symptomatik
            Seit Monaten Schlafstörungen und gedrückte Stimmung, deutliche Belastung im Alltag.
            ## Befund
            Affekt gedrückt, Antrieb reduziert, keine Suizidalität, absprachefähig, Kontakt offen.
            ## Somatik
            Konsiliarbericht des Hausarztes liegt vor, keine Medikamente, organisch unauffällig.
            ## Anamnese
            Biografie: Kindheit in der Familie belastet, keine Vorbehandlung, Auslöser im Beruf.
            ## Erklärungsmodell
            Verhaltensanalyse nach SORKC, aufrechterhaltende Bedingungen und Funktion des Rückzugs.
            ## Einordnung
            ICD-10 F32.1, Diagnose einer mittelgradigen depressiven Störung.
            ## Behandlungsplan
            Ziele: Aktivierung, Intervention mit Umstrukturierung, Prognose günstig, KZT mit 24 Stunden.
            """;
        // Only the Einordnung section is turned into the placeholder, so that section alone should
        // be reported as open.
        var open = complete.Replace("ICD-10 F32.1, Diagnose einer mittelgradigen depressiven Störung.", "Nicht erwähnt.");

        var full = ReportCompletenessAnalyzer.Analyze(complete);
        Assert.Equal((7, 7, true, 100), (full.TotalSections, full.FilledSections, full.IsComplete, full.PercentComplete));

        var partial = ReportCompletenessAnalyzer.Analyze(open);
        Assert.Equal(["Einordnung"], partial.MissingSections);
        Assert.Equal("Nicht erwähnt.", open.Substring(partial.FirstMissingPlaceholderIndex, partial.FirstMissingPlaceholderLength));
        // Six of seven sections filled gives 6/7 = 85.7, shown as 86, so the percentage is rounded
        // rather than cut off.
        Assert.Equal(86, partial.PercentComplete);
        // A list bullet in front of the placeholder still counts as an open section.
        Assert.Equal(["Einordnung"], ReportCompletenessAnalyzer.Analyze(open.Replace("Nicht erwähnt.", "* Nicht erwähnt.")).MissingSections);

        var ready = GutachterReadinessAnalyzer.Evaluate(complete);
        Assert.Equal((7, 100, true), (ready.CoveredCount, ready.ScorePercent, ready.IsGutachterReady));
        // The "KJP" profile adds one criterion, giving 8 criteria instead of the 7 used for the
        // default check.
        var notReady = GutachterReadinessAnalyzer.Evaluate(open, "KJP");
        Assert.Equal((8, false), (notReady.TotalCount, notReady.IsGutachterReady));
        // The ICD criterion is uncovered because the text with the ICD-10 code was replaced by the
        // placeholder.
        Assert.Contains(notReady.Criteria, c => c.Id == "einordnung_icd" && !c.IsCovered);
    }
}
