/*
 * Immutable report snapshot used for export: the title, body and export JSON are required, the
 * other text fields default to empty, and there are millisecond timestamps and an optional
 * attachments zip.
 */
namespace PribeTro.Windows.Models;

public sealed class ReportDocument
{
    public required string Title { get; init; }
    public string Summary { get; init; } = string.Empty;
    public required string Body { get; init; }
    public string ReportType { get; init; } = string.Empty;
    public string ClientName { get; init; } = string.Empty;
    public string SourceLabel { get; init; } = string.Empty;
    public long CreatedAtUtcMs { get; init; }
    public long ExportedAtUtcMs { get; init; }
    public long ExpiresAtUtcMs { get; init; }
    /// <summary>
    /// The file name and bytes are separate nullable properties, and nothing here requires both to
    /// be set or both to be null.
    /// </summary>
    public string? AttachmentsZipFileName { get; init; }
    public byte[]? AttachmentsZipBytes { get; init; }
    public required string JsonForExport { get; init; }
}
