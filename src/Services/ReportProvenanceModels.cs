/*
 * Records that carry the result of matching each report sentence against source notes, with the
 * matched excerpt's character span and keywords, plus the totals for a whole report.
 */
namespace PribeTro.Windows.Services;

/// <summary>
/// One row of the source-evidence drill-through.
/// </summary>
public sealed record SentenceProvenanceItem(
    int SentenceIndex,
    string SectionHeading,
    string ReportSentence,
    ProvenanceMatchLevel Level,
    double Confidence,
    string MatchedSourceExcerpt,
    int MatchedSourceCharStart,
    int MatchedSourceCharLength,
    IReadOnlyList<string> MatchedKeywords)
{
    /// <summary>Short, display-ready label for the level.</summary>
    public string LevelBadge => Level switch
    {
        ProvenanceMatchLevel.DirectEvidence => "Direkt belegt",
        ProvenanceMatchLevel.Supported => "Belegt",
        ProvenanceMatchLevel.TemplateOrNotice => "Struktur / Hinweis",
        _ => "Bitte prüfen",
    };
}

/// <summary>
/// The counts and the percentage are stored as given, and nothing here checks that they agree with
/// Items.
/// </summary>
public sealed record ReportProvenanceAnalysis(
    IReadOnlyList<SentenceProvenanceItem> Items,
    int ContentSentenceCount,
    int BackedSentenceCount,
    int ReviewRecommendedCount,
    double CoveragePercent);
