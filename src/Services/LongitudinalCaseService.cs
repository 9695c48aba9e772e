/*
 * Turns saved session reports into one timeline per client and into a single consolidated
 * generation job. BuildTimelines groups reports under a normalized client key, sorts each group by
 * creation time, and scans the group's combined text against the two static keyword tables and the
 * score pattern. ExtractPsychometricScores is called from BuildTimelines and can also be used
 * alone. BuildConsolidatedLongitudinalJob writes the chosen sessions oldest first into one
 * transcript. No mutable state is shared, so the public methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

/// <summary>
/// Builds longitudinal case summaries from existing saved reports.
/// </summary>
public static partial class LongitudinalCaseService
{
    /// <summary>
    /// Keys are lowercase stems matched as ordinal substrings of a lowercased corpus, so "angst"
    /// also hits longer words that contain it. Output themes keep this table's order, and each
    /// theme appears at most once.
    /// </summary>
    private static readonly (string Theme, string[] Keys)[] ClinicalThemeRules =
    {
        ("Schlafstörungen", new[] { "schlafstör", "einschlaf", "durchschlaf", "schlaftagebuch", "schlafhygiene" }),
        ("Depressive Symptomatik / Antrieb", new[] { "depress", "gedrückt", "antrieb", "freudlos", "erschöpf", "niedergeschlag" }),
        ("Grübeln / Kognitive Belastung", new[] { "grübel", "gedankenkreis", "gedankenparkplatz", "sorgen" }),
        ("Angst / Panik / Vermeidung", new[] { "angst", "panik", "vermeid", "phobie", "herzras" }),
        ("Berufliche / Schulische Belastung", new[] { "beruf", "arbeit", "überlast", "schule", "prüfung", "mobbing", "kita" }),
        ("Beziehung / Familie / Bezugspersonen", new[] { "beziehung", "partner", "eltern", "mutter", "vater", "familie", "bindung" }),
        ("Trauma / Belastungsreaktion", new[] { "trauma", "flashback", "albtraum", "emdr", "intrusion", "dissoziat" }),
        ("Aufmerksamkeit / ADHS / Selbstregulation", new[] { "adhs", "konzentration", "impulsiv", "unruhe", "aufmerksamkeit" })
    };

    /// <summary>
    /// Some keys also appear in the theme table, for example "schlafhygiene" and
    /// "gedankenparkplatz". A single mention of one of them therefore yields both a theme and an
    /// intervention.
    /// </summary>
    private static readonly (string Strategy, string[] Keys)[] InterventionRules =
    {
        ("Kognitive Umstrukturierung", new[] { "umstrukturier", "kognitiv", "gedankenprotokoll", "realitätsprüfung" }),
        ("Verhaltensaktivierung / Tagesstruktur", new[] { "aktivier", "tagesstruktur", "aufbau positiver", "wochenplan" }),
        ("Schlafhygiene & Abendrituale", new[] { "schlafhygiene", "schlaftagebuch", "gedankenparkplatz", "abendritual" }),
        ("Exposition / Konfrontation", new[] { "exposition", "konfrontation", "angsthierarchie" }),
        ("Achtsamkeit & Entspannung", new[] { "achtsamkeit", "pmr", "atemübung", "entspannung", "stabilisier" }),
        ("Psychodynamische / OPD-Arbeit", new[] { "übertragung", "gegenübertragung", "konflikt", "opd", "mentalisier" }),
        ("Systemische / Ressourcenarbeit", new[] { "zirkulär", "genogramm", "reframing", "ressource", "ausnahme" }),
        ("KJP Bezugspersonen- & Elternarbeit", new[] { "bezugsperson", "elterngespräch", "erziehung", "verstärkerplan", "nachteilsausgleich" })
    };

    public static IReadOnlyList<LongitudinalClientTimeline> BuildTimelines(IEnumerable<StoredDesktopGeneratedReport> allReports)
    {
        // Groups are listed newest first, ranked by each group's most recent report, so the most
        // recently active client comes first.
        var groups = allReports
            .GroupBy(r => NormalizeClientKey(r.Report), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Max(x => x.Report.CreatedAtUtcMs));

        var result = new List<LongitudinalClientTimeline>();
        foreach (var group in groups)
        {
            // Each group holds at least one report, so [^1] always exists. That last element is
            // the latest report and supplies the display fields.
            var reports = group.OrderBy(x => x.Report.CreatedAtUtcMs).ToList();
            var latest = reports[^1].Report;
            // Lowercasing the joined title, body and transcript of every session lets the
            // lowercase keys match regardless of case.
            var combinedCorpus = string.Join('\n', reports.Select(x => $"{x.Report.Title}\n{x.Report.Body}\n{x.Report.SourceTranscript}")).ToLowerInvariant();

            var themes = ClinicalThemeRules.Where(r => r.Keys.Any(k => combinedCorpus.Contains(k, StringComparison.Ordinal))).Select(r => r.Theme).ToList();
            var interventions = InterventionRules.Where(r => r.Keys.Any(k => combinedCorpus.Contains(k, StringComparison.Ordinal))).Select(r => r.Strategy).ToList();
            // The reports are already oldest first, so the score points come out in session order.
            var scores = ExtractPsychometricScores(reports);

            // A timestamp of zero or less counts as unknown and becomes null instead of the 1970
            // epoch.
            DateTimeOffset? first = reports[0].Report.CreatedAtUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(reports[0].Report.CreatedAtUtcMs) : null;
            DateTimeOffset? last = latest.CreatedAtUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(latest.CreatedAtUtcMs) : null;
            // The display name falls back from name to chiffre to "Klient #id", taken from the
            // latest report. A client with neither name nor chiffre and an id of 0 shows as
            // "Klient #0".
            var displayName = !string.IsNullOrWhiteSpace(latest.ClientName) ? latest.ClientName
                : !string.IsNullOrWhiteSpace(latest.Chiffre) ? latest.Chiffre
                : $"Klient #{latest.ClientId}";

            result.Add(new LongitudinalClientTimeline(
                group.Key,
                DisplayLabel: displayName,
                Chiffre: latest.Chiffre,
                ClientId: latest.ClientId,
                SessionCount: reports.Count,
                FirstSession: first,
                LastSession: last,
                Reports: reports,
                ClinicalThemes: themes,
                ProposedInterventions: interventions,
                ExtractedScores: scores));
        }

        return result;
    }

    public static DesktopGenerationJob BuildConsolidatedLongitudinalJob(
        IReadOnlyList<StoredDesktopGeneratedReport> selectedReports,
        string targetTemplateId,
        string targetTitle,
        string? preflightSupplementaryNotes = null)
    {
        // A job cannot be built without at least one session, so an empty selection throws.
        if (selectedReports.Count == 0)
        {
            throw new ArgumentException("Mindestens ein Bericht wird für einen Längsschnittbericht benötigt.", nameof(selectedReports));
        }

        // Sessions are sorted oldest first, and the latest session supplies the client identity
        // for the job.
        var chronological = selectedReports.OrderBy(x => x.Report.CreatedAtUtcMs).ToList();
        var latest = chronological[^1].Report;

        var sb = new StringBuilder();
        sb.AppendLine($"=== Konsolidierter Fallverlauf über {chronological.Count} Sitzungen ===");
        for (var i = 0; i < chronological.Count; i++)
        {
            var r = chronological[i].Report;
            // Without a timestamp the date slot reuses the counter, so the header reads "---
            // Sitzung 2 (Sitzung 2 · Title) ---".
            var sessionDate = r.CreatedAtUtcMs > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy")
                : $"Sitzung {i + 1}";

            sb.AppendLine();
            sb.AppendLine($"--- Sitzung {i + 1} ({sessionDate} · {r.Title}) ---");
            // The raw transcript is preferred as evidence. The body is used only when the
            // transcript is null, empty or whitespace.
            var evidence = !string.IsNullOrWhiteSpace(r.SourceTranscript) ? r.SourceTranscript : r.Body;
            sb.AppendLine(evidence.Trim());
        }

        // The notes go both into the transcript, after all sessions, and into TherapistNotes, so
        // they appear twice in the job.
        if (!string.IsNullOrWhiteSpace(preflightSupplementaryNotes))
        {
            sb.AppendLine();
            sb.AppendLine("--- Ergänzende fachliche Angaben der Behandlerin / des Behandlers ---");
            sb.AppendLine(preflightSupplementaryNotes.Trim());
        }

        // The "N" format gives 32 hex digits without hyphens, which makes each request id unique
        // under the "longitudinal-" prefix.
        return new DesktopGenerationJob
        {
            RequestId = $"longitudinal-{Guid.NewGuid():N}",
            ClientId = latest.ClientId,
            ClientName = latest.ClientName,
            Chiffre = latest.Chiffre,
            Transcript = sb.ToString(),
            TherapistNotes = preflightSupplementaryNotes?.Trim() ?? string.Empty,
            CreatedAtUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Categories = new List<DesktopGenerationCategory>
            {
                new()
                {
                    // The target template id fills both TypeKey and TemplateId.
                    TypeKey = targetTemplateId,
                    TemplateId = targetTemplateId,
                    Title = targetTitle
                }
            }
        };
    }

    public static IReadOnlyList<PsychometricScorePoint> ExtractPsychometricScores(IEnumerable<StoredDesktopGeneratedReport> chronologicalReports)
    {
        var result = new List<PsychometricScorePoint>();
        foreach (var stored in chronologicalReports)
        {
            var r = stored.Report;
            // A report without a timestamp is dated at the 1970 epoch, matching its place as the
            // oldest in the chronological order.
            var date = r.CreatedAtUtcMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAtUtcMs) : DateTimeOffset.UnixEpoch;
            var content = r.Body + "\n" + r.SourceTranscript;

            // Duplicates are tracked per report only. "phq-9: 12" in the body and "PHQ-9 = 12" in
            // the transcript both reduce to the key "PHQ-9:12" and give one point, while the same
            // value in another report is kept.
            var seenInReport = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in PsychometricRegex().Matches(content))
            {
                var scale = match.Groups["scale"].Value.ToUpperInvariant().Replace(" ", "-");
                var valueStr = match.Groups["val"].Value.Replace(',', '.');
                // A comma decimal becomes a dot, so "GAF 7,5" parses as 7.5. Values outside 0 to
                // 200 are dropped.
                if (double.TryParse(valueStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 200)
                {
                    var dedupeKey = $"{scale}:{value:0.##}";
                    if (seenInReport.Add(dedupeKey))
                    {
                        result.Add(new PsychometricScorePoint(scale, value, date, r.Title));
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Identity priority is chiffre, then client id, then name. A report with none of these falls
    /// back to its own report id and so forms a group of one.
    /// </summary>
    private static string NormalizeClientKey(LocalDesktopGeneratedReport r)
    {
        if (!string.IsNullOrWhiteSpace(r.Chiffre))
        {
            // Trimming and lowercasing make " AB12 " and "ab12" land in the same group.
            return $"chiffre:{r.Chiffre.Trim().ToLowerInvariant()}";
        }

        if (r.ClientId > 0)
        {
            return $"id:{r.ClientId}";
        }

        if (!string.IsNullOrWhiteSpace(r.ClientName))
        {
            return $"name:{r.ClientName.Trim().ToLowerInvariant()}";
        }

        return $"report:{r.ReportId}";
    }

    /// <summary>
    /// Matches a scale label, an optional ":", "=" or "-", and a value of up to three digits with
    /// one optional decimal digit. "BDI-II: 23" yields BDI-II and 23. The hyphen in a label is
    /// optional, so "GAD7" and "GAD-7" are kept as distinct scale labels.
    /// </summary>
    [GeneratedRegex(@"\b(?<scale>PHQ-?9|GAD-?7|BDI-?II|BDI-?2|CBCL|YSR|GAF|SCL-?90|CORE-?OM)\s*[:=\-]?\s*(?<val>\d{1,3}(?:[.,]\d)?)\b", RegexOptions.IgnoreCase)]
    private static partial Regex PsychometricRegex();
}
