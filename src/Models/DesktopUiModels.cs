/*
 * Defines three data shapes: a settings record whose parameter defaults supply every value left
 * out, a synced-report list item that turns its raw fields into display strings, and a locally
 * generated report mapped to JSON. In the list item, CreatedLabel feeds DisplayMeta, DisplayMeta
 * checks its parts against DisplayTitle, and ToString joins the two. The generated report keeps
 * fixed JSON keys, and absent keys leave empty strings, false or zero.
 */
namespace PribeTro.Windows.Models;

using System.Text.Json.Serialization;

/// <summary>
/// Every positional parameter has a default, so a settings object built with no arguments gets
/// these values, and a with-expression can change one setting while keeping the others.
/// </summary>
public sealed record DesktopUiSettings(
    bool AutoProcessPulledJobs = true,
    bool AutoStartDradeVioClinicalService = true,
    bool ShowOnboardingOnStartup = true,
    string DradeVioInstallDirectory = "",
    string DefaultTherapyModality = "VT",
    string DefaultAgeGroup = "ADULT",
    string TherapistName = "",
    string ReportLanguage = "de",
    string SelectedLanIp = "",
    string LicenseServerBaseUrl = "https://license.example",
    bool UseDarkTheme = false,
    string PracticeQualification = "",
    string PracticeAddress = "",
    string PracticeContact = "",
    string PracticeLanrBsnr = "",
    string PracticeLogoPath = "",
    string ReportStyleProfile = "BALANCED",
    string PvsExchangeDirectory = ""
);

/// <summary>
/// Every getter recomputes its string from the init-only fields on each read and caches nothing.
/// </summary>
public sealed class DirectSyncReportListItem
{
    public required long ReportId { get; init; }
    public required long ClientId { get; init; }
    public required string ClientName { get; init; }
    public required string Title { get; init; }
    public required string ReportType { get; init; }
    /// <summary>
    /// Milliseconds since the Unix epoch. Zero or a negative value means there is no date to show.
    /// </summary>
    public required long CreatedAtUtcMs { get; init; }

    /// <summary>
    /// Returns an empty string for values at or below zero. Other values are converted to the
    /// machine's local time zone and shown as two-digit day and month, a four-digit year and
    /// 24-hour time.
    /// </summary>
    public string CreatedLabel =>
        CreatedAtUtcMs <= 0
            ? string.Empty
            : DateTimeOffset.FromUnixTimeMilliseconds(CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    public string DisplayTitle
    {
        get
        {
            // The null checks matter because required only forces a value to be set, and that
            // value can still be null.
            var title = Title?.Trim() ?? string.Empty;
            var clientName = ClientName?.Trim() ?? string.Empty;
            var reportType = ReportType?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(title) &&
                !string.IsNullOrWhiteSpace(clientName))
            {
                // Tries a hyphen, an en dash and an em dash, ignoring case. For example, Title
                // "Intake – Client A" with ClientName "Client A" matches the suffix " – Client A"
                // and returns "Intake".
                foreach (var separator in new[] { " - ", " – ", " — " })
                {
                    var suffix = separator + clientName;
                    if (!title.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The range slice cuts off the suffix. If nothing is left, the title was only
                    // separator plus name, so the loop moves on to the next separator and then to
                    // the later checks.
                    var trimmedTitle = title[..^suffix.Length].Trim();
                    if (!string.IsNullOrWhiteSpace(trimmedTitle))
                    {
                        return trimmedTitle;
                    }
                }

                // A title that only repeats the client name tells the reader nothing, so the
                // report type is shown in its place.
                if (string.Equals(title, clientName, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(reportType))
                {
                    return reportType;
                }
            }

            // Falls back in order: title, report type, client name, and last the fixed literal.
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            if (!string.IsNullOrWhiteSpace(reportType))
            {
                return reportType;
            }

            if (!string.IsNullOrWhiteSpace(clientName))
            {
                return clientName;
            }

            return "Bericht";
        }
    }

    public string DisplayMeta
    {
        get
        {
            // Adds the date, client name and report type, skipping any value already used as the
            // title. Distinct then keeps only one of two values that differ only in case, such as
            // a client name equal to the report type.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(CreatedLabel))
            {
                parts.Add(CreatedLabel);
            }

            var clientName = ClientName?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(clientName) &&
                !string.Equals(DisplayTitle, clientName, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(clientName);
            }

            var reportType = ReportType?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(reportType) &&
                !string.Equals(DisplayTitle, reportType, StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(reportType);
            }

            return string.Join(" • ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }

    public override string ToString()
    {
        // Puts the metadata line before the title. An empty DisplayMeta is dropped, so an item
        // with no date, client or type shows only its title.
        var parts = new[] { DisplayMeta, DisplayTitle }
            .Where(value => !string.IsNullOrWhiteSpace(value));
        return string.Join(" • ", parts);
    }
}

/// <summary>
/// The JsonPropertyName attributes fix the camelCase keys whatever naming policy the serializer
/// uses. Missing keys keep the initializers shown here.
/// </summary>
public sealed class LocalDesktopGeneratedReport
{
    [JsonPropertyName("reportId")]
    public string ReportId { get; init; } = string.Empty;

    [JsonPropertyName("dradeVioReportId")]
    public string DradeVioReportId { get; init; } = string.Empty;

    [JsonPropertyName("requestId")]
    public string RequestId { get; init; } = string.Empty;

    [JsonPropertyName("clientId")]
    public long ClientId { get; init; }

    [JsonPropertyName("clientName")]
    public string ClientName { get; init; } = string.Empty;

    [JsonPropertyName("chiffre")]
    public string Chiffre { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [JsonPropertyName("reportType")]
    public string ReportType { get; init; } = string.Empty;

    [JsonPropertyName("templateId")]
    public string TemplateId { get; init; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("body")]
    public string Body { get; init; } = string.Empty;

    [JsonPropertyName("sourceTranscript")]
    public string SourceTranscript { get; init; } = string.Empty;

    [JsonPropertyName("sourceLabel")]
    public string SourceLabel { get; init; } = string.Empty;

    [JsonPropertyName("modelLabel")]
    public string ModelLabel { get; init; } = string.Empty;

    [JsonPropertyName("synthesisMode")]
    public string SynthesisMode { get; init; } = string.Empty;

    [JsonPropertyName("micaDigest")]
    public string MicaDigest { get; init; } = string.Empty;

    /// <summary>
    /// Both flags read false when their keys are absent.
    /// </summary>
    [JsonPropertyName("qaGateValid")]
    public bool QaGateValid { get; init; }

    [JsonPropertyName("qaSummary")]
    public string QaSummary { get; init; } = string.Empty;

    [JsonPropertyName("isApproved")]
    public bool IsApproved { get; init; }

    [JsonPropertyName("approvedBy")]
    public string ApprovedBy { get; init; } = string.Empty;

    [JsonPropertyName("createdAtUtcMs")]
    public long CreatedAtUtcMs { get; init; }

    [JsonPropertyName("attachmentsZipFileName")]
    public string AttachmentsZipFileName { get; init; } = string.Empty;

    /// <summary>
    /// The zip content is held as base64 text, paired with the file name above.
    /// </summary>
    [JsonPropertyName("attachmentsZipB64")]
    public string AttachmentsZipB64 { get; init; } = string.Empty;
}
