/*
 * Matches each sentence of a Markdown report against the raw transcript it was written from.
 * Headings, header and notice lines and placeholders ("Nicht erwähnt.") become TemplateOrNotice
 * rows; every other sentence, with its [cf-…] citation markers removed, is looked up in the
 * transcript. A sentence found there word for word is direct evidence; otherwise the transcript
 * sentence sharing the most of its keywords (words of four or more letters that are not stop
 * words, inflected endings tolerated) is the match, and the share of keywords found decides the
 * level. The match's character span indexes the transcript string as passed in, so the caller can
 * select it. Counts and the coverage percent are taken over the content sentences only.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace PribeTro.Windows.Services;

public static class SentenceProvenanceMatcher
{
    private static readonly Regex CitationRegex = new(@"\s*`?\[cf-[^\]]+\]`?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ListMarkerRegex = new(@"^(?:[-*+•]\s+|\d+[.)]\s+)", RegexOptions.Compiled);
    private static readonly Regex SentenceSplitRegex = new(@"(?<=[.!?…])\s+", RegexOptions.Compiled);
    private static readonly Regex WordRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);
    private static readonly Regex TranscriptSentenceRegex = new(@"[^.!?…\n]+[.!?…]*", RegexOptions.Compiled);

    /// <summary>Header lines the generator and the exports put above a report body.</summary>
    private static readonly string[] HeaderLinePrefixes =
    {
        "**Chiffre:**", "**Code/Chiffre:**", "**Behandler:**", "**Clinician:**", "**Klient:**", "**Stand:**"
    };

    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "aber", "alle", "allem", "allen", "aller", "alles", "also", "andere", "anderen", "auch", "auf", "aus",
        "bei", "beim", "bereits", "bzw", "dabei", "damit", "dann", "darauf", "darüber", "dass", "daß", "dem",
        "den", "denen", "denn", "der", "des", "dessen", "die", "dies", "diese", "diesem", "diesen", "dieser",
        "dieses", "doch", "dort", "durch", "eine", "einem", "einen", "einer", "eines", "einige", "etwa", "etwas",
        "für", "gegen", "habe", "haben", "hat", "hatte", "hatten", "hier", "ihre", "ihrem", "ihren", "ihrer",
        "immer", "jedoch", "kann", "keine", "keinen", "können", "lässt", "mehr", "mich", "mir", "mit", "nach",
        "nicht", "noch", "nun", "nur", "oder", "ohne", "schon", "sehr", "sein", "seine", "seinem", "seinen",
        "seiner", "seit", "sich", "sie", "sind", "soll", "sollte", "sowie", "über", "und", "uns", "unter",
        "viel", "vom", "von", "vor", "wäre", "war", "waren", "was", "weil", "wenn", "werden", "wie", "wieder",
        "wird", "wurde", "wurden", "zum", "zur", "zwischen", "with", "that", "this", "from", "have", "were",
    };

    public static ReportProvenanceAnalysis Analyze(string? reportMarkdown, string? transcript)
    {
        var source = transcript ?? string.Empty;
        var transcriptSentences = TranscriptSentenceRegex.Matches(source)
            .Select(m => TrimSpan(source, m.Index, m.Length))
            .Where(s => s.Length > 0)
            .Select(s => (s.Start, s.Length, Words: Keywords(source.Substring(s.Start, s.Length))))
            .ToList();
        var (normalizedSource, sourceMap) = Normalize(source);

        var items = new List<SentenceProvenanceItem>();
        var heading = string.Empty;
        foreach (var rawLine in (reportMarkdown ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("---", StringComparison.Ordinal)) continue;

            if (line.StartsWith('#'))
            {
                heading = line.TrimStart('#').Trim().Trim('*').Trim();
                items.Add(Notice(items.Count, heading, heading));
                continue;
            }

            var text = CitationRegex.Replace(line, string.Empty).Trim();
            if (IsNoticeLine(text))
            {
                items.Add(Notice(items.Count, heading, text));
                continue;
            }

            text = ListMarkerRegex.Replace(text.TrimStart('>').Trim(), string.Empty).Replace("**", string.Empty).Replace("__", string.Empty).Replace("`", string.Empty);
            foreach (var part in SentenceSplitRegex.Split(text))
            {
                var sentence = part.Trim();
                if (!WordRegex.IsMatch(sentence)) continue;
                items.Add(ReportCompletenessAnalyzer.IsMissingPlaceholderLine(sentence)
                    ? Notice(items.Count, heading, sentence)
                    : Match(items.Count, heading, sentence, source, normalizedSource, sourceMap, transcriptSentences));
            }
        }

        var content = items.Count(i => i.Level != ProvenanceMatchLevel.TemplateOrNotice);
        var backed = items.Count(i => i.Level is ProvenanceMatchLevel.DirectEvidence or ProvenanceMatchLevel.Supported);
        var review = items.Count(i => i.Level == ProvenanceMatchLevel.ReviewRecommended);
        // Without content sentences nothing is unbacked, which counts as full coverage.
        var coverage = content > 0 ? 100.0 * backed / content : 100.0;
        return new ReportProvenanceAnalysis(items, content, backed, review, coverage);
    }

    /// <summary>
    /// Placeholders, header lines, blockquotes and lines wholly in emphasis (italic notes, bold
    /// labels) carry no statement about the client.
    /// </summary>
    private static bool IsNoticeLine(string line) =>
        ReportCompletenessAnalyzer.IsMissingPlaceholderLine(line) ||
        HeaderLinePrefixes.Any(p => line.StartsWith(p, StringComparison.OrdinalIgnoreCase)) ||
        line.StartsWith('>') ||
        (line.Length > 2 && line[0] is '*' or '_' && !char.IsWhiteSpace(line[1]) && line[^1] == line[0]);

    private static SentenceProvenanceItem Notice(int index, string heading, string text) =>
        new(index, heading, text, ProvenanceMatchLevel.TemplateOrNotice, 0, string.Empty, -1, 0, Array.Empty<string>());

    private static SentenceProvenanceItem Match(
        int index, string heading, string sentence, string source, string normalizedSource, List<int> sourceMap,
        List<(int Start, int Length, List<string> Words)> transcriptSentences)
    {
        var keywords = Keywords(sentence);

        // Word-for-word containment, ignoring case, punctuation and spacing.
        var needle = Normalize(sentence).Text;
        var at = needle.Length > 0 ? normalizedSource.IndexOf(needle, StringComparison.Ordinal) : -1;
        // Only whole words count, so "Ruhe" is not found inside "Unruhe".
        while (at >= 0 && ((at > 0 && normalizedSource[at - 1] != ' ') ||
                           (at + needle.Length < normalizedSource.Length && normalizedSource[at + needle.Length] != ' ')))
            at = normalizedSource.IndexOf(needle, at + 1, StringComparison.Ordinal);
        if (at >= 0)
        {
            var start = sourceMap[at];
            var end = sourceMap[at + needle.Length - 1] + 1;
            if (end < source.Length && ".!?…".Contains(source[end]) && sentence.EndsWith(source[end])) end++;
            return new SentenceProvenanceItem(index, heading, sentence, ProvenanceMatchLevel.DirectEvidence, 1.0,
                source.Substring(start, end - start), start, end - start, keywords);
        }

        var best = (Start: -1, Length: 0, Found: (IReadOnlyList<string>)Array.Empty<string>());
        foreach (var candidate in transcriptSentences)
        {
            var found = keywords.Where(k => candidate.Words.Any(w => SameWord(k, w))).ToList();
            if (found.Count > best.Found.Count) best = (candidate.Start, candidate.Length, found);
        }

        var confidence = keywords.Count > 0 ? (double)best.Found.Count / keywords.Count : 0.0;
        var level = confidence >= 0.8 && best.Found.Count >= 2 ? ProvenanceMatchLevel.DirectEvidence
            : confidence >= 0.5 ? ProvenanceMatchLevel.Supported
            : ProvenanceMatchLevel.ReviewRecommended;
        return best.Start < 0
            ? new SentenceProvenanceItem(index, heading, sentence, level, confidence, string.Empty, -1, 0, best.Found)
            : new SentenceProvenanceItem(index, heading, sentence, level, confidence,
                source.Substring(best.Start, best.Length), best.Start, best.Length, best.Found);
    }

    /// <summary>
    /// Equal words match, and so do two words of five or more letters where one begins with the
    /// other ("Schlafstörung" and "Schlafstörungen").
    /// </summary>
    private static bool SameWord(string a, string b) =>
        a == b || (Math.Min(a.Length, b.Length) >= 5 && (a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal)));

    private static List<string> Keywords(string text) =>
        WordRegex.Matches(text)
            .Select(m => m.Value.ToLowerInvariant())
            .Where(w => w.Length >= 4 && !StopWords.Contains(w))
            .Distinct()
            .ToList();

    /// <summary>
    /// Lowercases letters and digits and turns every run of other characters into one space; the
    /// map gives each normalized character's index in the original text.
    /// </summary>
    private static (string Text, List<int> Map) Normalize(string text)
    {
        var builder = new StringBuilder(text.Length);
        var map = new List<int>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (char.IsLetterOrDigit(text[i]))
            {
                builder.Append(char.ToLowerInvariant(text[i]));
                map.Add(i);
            }
            else if (builder.Length > 0 && builder[^1] != ' ')
            {
                builder.Append(' ');
                map.Add(i);
            }
        }
        if (builder.Length > 0 && builder[^1] == ' ')
        {
            builder.Length--;
            map.RemoveAt(map.Count - 1);
        }
        return (builder.ToString(), map);
    }

    private static (int Start, int Length) TrimSpan(string text, int start, int length)
    {
        var end = start + length;
        while (start < end && char.IsWhiteSpace(text[start])) start++;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        return (start, end - start);
    }
}
