/*
 * Scores how complete a Markdown report is by splitting it into sections at level-two and
 * level-three headings and classifying each section as filled or missing. Analyze walks the lines
 * once, buffering each section's lines with their character offsets. It hands them to FlushSection
 * at the next heading and at the end. FlushSection updates the shared counters and records the
 * first placeholder position. The result record derives the percentage and display labels from
 * those counts.
 */
using System.Linq;
namespace PribeTro.Windows.Services;

using System.Text.RegularExpressions;

/// <summary>
/// Ergebnis der lokalen, von externen Diensten unabhängigen Analyse
/// der Vollständigkeit von Markdown-Berichten.
/// </summary>
public sealed record ReportCompletenessResult(
    /// <summary>Gesamtsumme der analysierten Abschnitte.</summary>
    int TotalSections,

    /// <summary>Anzahl der Abschnitte mit konkretem Inhalt.</summary>
    int FilledSections,

    /// <summary>Abschnittsüberschriften ohne konkreten Inhalt.</summary>
    IReadOnlyList<string> MissingSections,

    /// <summary>UTF-16-Index der ersten Platzhalterzeile im normalisierten Text. Wert -1, falls keine vorhanden.</summary>
    int FirstMissingPlaceholderIndex,
    /// <summary>Länge der ersten Platzhalterzeile in UTF-16-Einheiten.</summary>
    int FirstMissingPlaceholderLength)
{
    public int MissingCount => MissingSections.Count;
    /// <summary>
    /// No sections counts as 100 percent. Example: 2 of 3 filled gives 66.67, rounded to 67;
    /// Math.Round rounds exact halves to even, so 1 of 8 gives 12.
    /// </summary>
    public int PercentComplete => TotalSections > 0 ? (int)Math.Round(100.0 * FilledSections / TotalSections) : 100;
    public bool IsComplete => MissingSections.Count == 0;
    /// <summary>
    /// Names at most the first two open sections and appends an ellipsis when more are open; a
    /// report without headings gets the neutral label.
    /// </summary>
    public string SummaryLabel => TotalSections switch
    {
        > 0 when !IsComplete => $"⚠ {MissingCount} von {TotalSections} Abschnitten noch offen ({string.Join(", ", MissingSections.Take(2))}{(MissingSections.Count > 2 ? ", …" : "")})",
        > 0 => $"✓ Vollständig ({FilledSections}/{TotalSections} Abschnitte ausgefüllt)",
        _ => "Bericht bereit",
    };
    public string CompactBadge => MissingCount > 0 ? $"⚠ {MissingCount} offen" : string.Empty;
}

public static class ReportCompletenessAnalyzer
{
    private static readonly Regex HeadingRegex = new("^(#{2,3})\\s+(.+)$", RegexOptions.Compiled);
    private static readonly Regex MissingLineRegex = new(
        "^(?:[-*]\\s*)?(?:nicht\\s+erwähnt\\.?|not\\s+mentioned\\.?|keine\\s+angabe(?:n)?\\.?|k\\.\\s*a\\.?|\\[offen\\]|\\[bitte\\s+ergänzen\\]|todo:?)\\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsMissingPlaceholderLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Surrounding emphasis markers are stripped so "**Nicht erwähnt.**" also counts as a
        // placeholder, and so is the space they leave, as in "* Nicht erwähnt."; blank lines never do.
        var trimmed = line.Trim().Trim('*', '_', '`').Trim();
        return MissingLineRegex.IsMatch(trimmed);
    }

    /// <summary>
    /// Blank input yields zero sections and a placeholder position of -1.
    /// </summary>
    public static ReportCompletenessResult Analyze(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return new ReportCompletenessResult(0, 0, Array.Empty<string>(), -1, 0);
        }

        // Offsets refer to this LF-normalised text, not to a CRLF original.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var total = 0;
        var filled = 0;
        var missing = new List<string>();
        string? currentHeading = null;
        var currentContentLines = new List<(string Line, int Offset)>();
        var firstMissingOffset = -1;
        var firstMissingLength = 0;
        // Running start of the current line; each line adds its length plus one for the removed
        // newline. Example: "## Befund" (9 characters) puts the next line at offset 10.
        var offset = 0;

        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.Trim();
            var headingMatch = HeadingRegex.Match(trimmed);
            // Only two or three # characters make a heading; a # title or a #### subheading is
            // treated as content. Lines before the first heading are dropped because no section is
            // open yet.
            if (headingMatch.Success)
            {
                // Vorherigen Abschnitt auf Vollständigkeit prüfen
                FlushSection(currentHeading, currentContentLines, ref total, ref filled, missing,
                    ref firstMissingOffset, ref firstMissingLength);
                // Surrounding bold markers are stripped, so "## **Befund**" is listed as Befund.
                currentHeading = headingMatch.Groups[2].Value.Trim().Trim('*');
                currentContentLines.Clear();
            }
            else if (currentHeading is not null)
            {
                currentContentLines.Add((line, offset));
            }

            offset += line.Length + 1;
        }

        // Flushes the final section, which no following heading closes.
        FlushSection(currentHeading, currentContentLines, ref total, ref filled, missing,
            ref firstMissingOffset, ref firstMissingLength);

        return new ReportCompletenessResult(
            total,
            filled,
            missing,
            firstMissingOffset,
            firstMissingLength);
    }

    private static void FlushSection(
        string? heading,
        List<(string Line, int Offset)> contentLines,
        ref int totalSections,
        ref int filledSections,
        List<string> missingSections,
        ref int firstMissingOffset,
        ref int firstMissingLength)
    {
        // A null heading occurs on the first flush, before any heading was seen, and counts as no
        // section.
        if (string.IsNullOrWhiteSpace(heading))
        {
            return;
        }

        totalSections++;

        // Blank lines and horizontal rules do not count as content. A section with nothing else is
        // missing but leaves the placeholder position unset.
        var meaningful = contentLines
            .Where(x => !string.IsNullOrWhiteSpace(x.Line) && !x.Line.Trim().StartsWith("---"))
            .ToList();

        if (meaningful.Count == 0)
        {
            missingSections.Add(heading);
            return;
        }

        // A section is missing only when every remaining line is a placeholder; one real line
        // makes it filled.
        var isPlaceholderOnly = meaningful.All(x => IsMissingPlaceholderLine(x.Line));
        if (isPlaceholderOnly)
        {
            missingSections.Add(heading);
            // Only the first placeholder-only section in document order sets the position, using
            // its first content line's offset and full untrimmed length.
            if (firstMissingOffset < 0)
            {
                var first = meaningful[0];
                firstMissingOffset = first.Offset;
                firstMissingLength = first.Line.Length;
            }
        }
        else
        {
            filledSections++;
        }
    }
}
