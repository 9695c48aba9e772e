/*
 * Session jobs that the phone hands over for report generation, the session summaries sent back
 * to it, and the report types the practice keeps enabled. The phone's JSON is camelCase, so the
 * job and summary carry camelCase names, as LocalDesktopGeneratedReport does.
 */
using System.Text.Json.Serialization;

namespace PribeTro.Windows.Models;

public sealed class DesktopGenerationJob
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("clientId")]
    public long ClientId { get; init; }

    [JsonPropertyName("clientName")]
    public string ClientName { get; init; } = string.Empty;

    [JsonPropertyName("chiffre")]
    public string Chiffre { get; init; } = string.Empty;

    [JsonPropertyName("sessionTitle")]
    public string SessionTitle { get; init; } = string.Empty;

    [JsonPropertyName("transcript")]
    public string Transcript { get; init; } = string.Empty;

    /// <summary>
    /// Settable, so the therapist's supplementary notes can be appended before processing.
    /// </summary>
    [JsonPropertyName("therapistNotes")]
    public string TherapistNotes { get; set; } = string.Empty;

    [JsonPropertyName("createdAtUtcMs")]
    public long CreatedAtUtcMs { get; init; }

    [JsonPropertyName("categories")]
    public List<DesktopGenerationCategory> Categories { get; init; } = new();

    [JsonPropertyName("sourceSessions")]
    public List<DesktopGenerationSourceSession> SourceSessions { get; init; } = new();

    [JsonPropertyName("sourceSessionCount")]
    public int SourceSessionCount { get; init; }

    [JsonPropertyName("isSessionSummaryJob")]
    public bool IsSessionSummaryJob { get; init; }

    [JsonPropertyName("sessionNoteId")]
    public long? SessionNoteId { get; init; }

    [JsonPropertyName("attachmentsZipFileName")]
    public string AttachmentsZipFileName { get; init; } = string.Empty;

    [JsonPropertyName("attachmentsZipB64")]
    public string AttachmentsZipB64 { get; init; } = string.Empty;
}

public sealed class DesktopGenerationCategory
{
    [JsonPropertyName("templateId")]
    public string TemplateId { get; init; } = string.Empty;

    [JsonPropertyName("typeKey")]
    public string TypeKey { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;
}

public sealed class DesktopGenerationSourceSession
{
    [JsonPropertyName("createdAtUtcMs")]
    public long CreatedAtUtcMs { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    /// <summary>
    /// Null when the session was written, not dictated.
    /// </summary>
    [JsonPropertyName("transcript")]
    public string? Transcript { get; init; }
}

public sealed class DesktopSessionSummaryResult
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("clientId")]
    public long ClientId { get; init; }

    [JsonPropertyName("clientName")]
    public string ClientName { get; init; } = string.Empty;

    [JsonPropertyName("sessionNoteId")]
    public long SessionNoteId { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("modelLabel")]
    public string ModelLabel { get; init; } = string.Empty;

    [JsonPropertyName("completedAtUtcMs")]
    public long CompletedAtUtcMs { get; init; }
}

/// <summary>
/// One report type of the practice's catalogue; the flags are set from the settings page's
/// check boxes.
/// </summary>
public sealed class DesktopReportTypePreference
{
    public string TemplateId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public bool IsDefaultForSync { get; set; }
}
