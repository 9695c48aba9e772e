using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed record DesktopReportBatchResult(
    IReadOnlyList<StoredDesktopGeneratedReport> GeneratedReports,
    IReadOnlyList<StoredDesktopSessionSummaryResult> GeneratedSummaries,
    IReadOnlyList<string> CompletedJobIds);
