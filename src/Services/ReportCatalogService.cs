/*
 * Turns the stored report list into a client picker and a filtered card list. ComputeClientKey is
 * the single grouping rule. BuildClientDossiers groups by it to make one dossier per client behind
 * a leading all-clients entry. FilterReports recomputes it for each report to match the selected
 * dossier key, so both depend on the same key format. ExtractPreviewSnippet reduces a Markdown
 * body to a one-line plain-text preview. The only state is a set of compiled, read-only regexes.
 */
using System.Linq;

namespace PribeTro.Windows.Services;

using System.Text.RegularExpressions;
using PribeTro.Windows.Models;

public static class ReportCatalogService
{
    /// <summary>
    /// Sentinel dossier key meaning no client filter; FilterReports compares it ordinally, so it
    /// must match exactly.
    /// </summary>
    public const string AllClientsKey = "__ALL__";

    private static readonly Regex CitationTagRegex = new("\\[cf-[^\\]]+\\]", RegexOptions.Compiled);
    private static readonly Regex MarkdownDecorRegex = new("[#*_`>]+", RegexOptions.Compiled);
    private static readonly Regex WhitespaceRegex = new("\\s+", RegexOptions.Compiled);

    /// <summary>
    /// Picks the identity in priority order: chiffre, then a positive client id, then name. Two
    /// reports with the same chiffre therefore group together even if their ids differ. Example:
    /// chiffre " ab12 " gives "chiffre:AB12"; no chiffre, id 0 and name " AB " gives "name:ab"; all
    /// blank gives "name:unbekannt".
    /// </summary>
    public static string ComputeClientKey(LocalDesktopGeneratedReport report)
    {
        if (!string.IsNullOrWhiteSpace(report.Chiffre))
        {
            return $"chiffre:{report.Chiffre.Trim().ToUpperInvariant()}";
        }

        if (report.ClientId > 0)
        {
            return $"id:{report.ClientId}";
        }

        var nameBucket = string.IsNullOrWhiteSpace(report.ClientName)
            ? "unbekannt"
            : report.ClientName.Trim().ToLowerInvariant();
        return $"name:{nameBucket}";
    }

    /// <summary>
    /// The all-clients entry always comes first and counts every report; its latest timestamp is 0
    /// when the list is empty. Client dossiers follow, most recent activity first, with ties
    /// ordered by display name ignoring case.
    /// </summary>
    public static IReadOnlyList<ClientDossierOption> BuildClientDossiers(
        IReadOnlyList<StoredDesktopGeneratedReport> allReports)
    {
        var options = new List<ClientDossierOption>();

        // Sammeleintrag für alle Klienten
        options.Add(new ClientDossierOption(
            AllClientsKey,
            "Alle Klienten",
            string.Empty,
            allReports.Count,
            allReports.Count(r => r.Report.IsApproved),
            allReports.Count(r => !r.Report.IsApproved),
            allReports.Count > 0 ? allReports.Max(r => r.Report.CreatedAtUtcMs) : 0,
            IsAllClientsOption: true));

        var grouped = allReports
            .GroupBy(x => ComputeClientKey(x.Report))
            .Select(g =>
            {
                // Sorting newest first makes anchor the latest report, so the picks below prefer
                // the most recent non-blank name and chiffre.
                var sorted = g.OrderByDescending(x => x.Report.CreatedAtUtcMs).ToList();
                var anchor = sorted[0].Report;

                var displayName = sorted
                    .Select(x => x.Report.ClientName?.Trim())
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "Unbenannter Klient";

                var chiffre = sorted
                    .Select(x => x.Report.Chiffre?.Trim())
                    .FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? string.Empty;

                return new ClientDossierOption(
                    g.Key,
                    displayName,
                    chiffre,
                    sorted.Count,
                    sorted.Count(x => x.Report.IsApproved),
                    sorted.Count(x => !x.Report.IsApproved),
                    anchor.CreatedAtUtcMs,
                    IsAllClientsOption: false);
            })
            .OrderByDescending(d => d.LatestCreatedAtUtcMs)
            .ThenBy(d => d.ClientName, StringComparer.CurrentCultureIgnoreCase);

        options.AddRange(grouped);
        return options;
    }

    public static IReadOnlyList<ReportCardViewModel> FilterReports(
        IReadOnlyList<StoredDesktopGeneratedReport> allReports,
        string? selectedClientKey,
        ReportStatusFilter statusFilter,
        string? searchQuery)
    {
        IEnumerable<StoredDesktopGeneratedReport> query = allReports;

        // A null, blank or all-clients key skips client filtering.
        if (!string.IsNullOrWhiteSpace(selectedClientKey) && !string.Equals(selectedClientKey, AllClientsKey, StringComparison.Ordinal))
        {
            query = query.Where(x => string.Equals(ComputeClientKey(x.Report), selectedClientKey, StringComparison.Ordinal));
        }

        query = statusFilter switch
        {
            ReportStatusFilter.Draft => query.Where(x => !x.Report.IsApproved),
            ReportStatusFilter.Approved => query.Where(x => x.Report.IsApproved),
            _ => query,
        };

        if (!string.IsNullOrWhiteSpace(searchQuery))
        {
            // Terms are split on spaces only. Each term must appear, ignoring case, in at least
            // one field, so "angst brief" keeps only reports containing both words, possibly in
            // different fields.
            var terms = searchQuery.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            query = query.Where(x => MatchesAllTerms(x.Report, terms));
        }

        // The filters are deferred until this point and run once when the newest-first list is
        // materialised.
        return query
            .OrderByDescending(x => x.Report.CreatedAtUtcMs)
            .Select(x => new ReportCardViewModel(x))
            .ToList();
    }

    private static bool MatchesAllTerms(LocalDesktopGeneratedReport r, string[] terms)
    {
        foreach (var term in terms)
        {
            var matched =
                ContainsIgnoreCase(r.ClientName, term) ||
                ContainsIgnoreCase(r.Chiffre, term) ||
                ContainsIgnoreCase(r.Title, term) ||
                ContainsIgnoreCase(r.ReportType, term) ||
                ContainsIgnoreCase(r.Body, term) ||
                ContainsIgnoreCase(r.SourceTranscript, term);

            if (!matched)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Null or empty fields never match.
    /// </summary>
    private static bool ContainsIgnoreCase(string? source, string term)
    {
        return !string.IsNullOrEmpty(source) &&
               source.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first body line that is not blank, a heading, a rule, a Chiffre or Behandler
    /// header or a not-mentioned placeholder, and that still has at least 8 characters after
    /// cleaning. Blank input yields a fixed no-content text; a body with no qualifying line yields
    /// a fixed ready-to-view text.
    /// </summary>
    public static string ExtractPreviewSnippet(string markdownBody, int maxLength = 110)
    {
        if (string.IsNullOrWhiteSpace(markdownBody))
        {
            return "Kein Textinhalt.";
        }

        var lines = markdownBody.Replace("\r\n", "\n").Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line) ||
                line.StartsWith('#') ||
                line.StartsWith("---") ||
                line.StartsWith("**Chiffre:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Chiffre:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("**Behandler:", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("Behandler:", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(line, "Nicht erwähnt.", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(line, "Not mentioned.", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Citation tags such as [cf-…] and then Markdown marker characters are removed. After
            // that, whitespace is collapsed and spaces before periods and commas are closed up.
            var cleaned = CitationTagRegex.Replace(line, string.Empty);
            cleaned = MarkdownDecorRegex.Replace(cleaned, string.Empty);
            cleaned = WhitespaceRegex.Replace(cleaned, " ").Replace(" .", ".").Replace(" ,", ",").Trim();
            // Lines that clean down to almost nothing, such as a short bullet, are skipped rather
            // than shown.
            if (cleaned.Length < 8)
            {
                continue;
            }

            // A long line is cut to maxLength - 1 characters plus an ellipsis. With the default of
            // 110, a 150-character line becomes 109 characters, or fewer if trailing spaces are
            // trimmed, followed by ….
            if (cleaned.Length > maxLength)
            {
                return cleaned[..(maxLength - 1)].TrimEnd() + "…";
            }

            return cleaned;
        }

        return "Bericht bereit zur Ansicht.";
    }
}
