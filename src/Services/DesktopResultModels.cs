/*
 * Results handed back to the window: the phone's report of the paired watch, the files of a
 * practice-software export, and the per-client timelines with their psychometric scores.
 */
namespace PribeTro.Windows.Services;

public sealed class WatchDeviceStatus(
    bool watchEnabled,
    bool isConnected,
    bool isAppInstalled,
    bool isAppUpToDate,
    bool isNearby,
    string watchName,
    string statusCode,
    int pendingOfflineSessions)
{
    public bool WatchEnabled { get; } = watchEnabled;
    public bool IsConnected { get; } = isConnected;
    public bool IsAppInstalled { get; } = isAppInstalled;
    public bool IsAppUpToDate { get; } = isAppUpToDate;
    public bool IsNearby { get; } = isNearby;
    public string WatchName { get; } = watchName;
    public string StatusCode { get; } = statusCode;
    public int PendingOfflineSessions { get; } = pendingOfflineSessions;
}

public sealed record PvsExportResult(
    string GdtFilePath,
    string BdtFilePath,
    int GdtByteLength,
    int BdtByteLength,
    int GdtRecordCount);

public sealed record LongitudinalClientTimeline(
    string ClientKey,
    string DisplayLabel,
    string Chiffre,
    long ClientId,
    int SessionCount,
    DateTimeOffset? FirstSession,
    DateTimeOffset? LastSession,
    IReadOnlyList<StoredDesktopGeneratedReport> Reports,
    IReadOnlyList<string> ClinicalThemes,
    IReadOnlyList<string> ProposedInterventions,
    IReadOnlyList<PsychometricScorePoint> ExtractedScores);

public sealed record PsychometricScorePoint(
    string Scale,
    double Value,
    DateTimeOffset Date,
    string SourceTitle);
