/*
 * Data shapes of the Secure Local KI clinical service: the discovery manifest and service info it
 * publishes, the template list, the requests sent to it (snake_case, as the service's own JSON)
 * and the answers DradeVioClinicalHttpsClient reads from it, plus the status the prerequisite
 * check reports to the window.
 */
using System.Text.Json.Serialization;

namespace PribeTro.Windows.Models;

/// <summary>
/// Callers pass 7, 11 or all 13 values; the service details default to empty when not known.
/// </summary>
public sealed record DradeVioStatus(
    DradeVioPrerequisiteState State,
    string Summary,
    string Detail,
    string InstallDirectory,
    string EndpointBaseUrl,
    string CertPinSha256,
    string CredentialsFilePath,
    string ProtocolVersion = "",
    int TemplateCount = 0,
    bool HybridLlmAvailable = false,
    string HybridLlmModel = "",
    bool OfflineOnly = false,
    bool ZeroKnowledgeInCode = false)
{
    /// <summary>
    /// True only in the Ready state. RefreshLicenseUi combines this with an active license to
    /// enable the processing and approve-and-export buttons, so any other state keeps both
    /// disabled.
    /// </summary>
    public bool IsReady => State == DradeVioPrerequisiteState.Ready;

    /// <summary>
    /// Installed but stopped, with an install directory the service can be started from.
    /// </summary>
    public bool CanAutoStartService =>
        State == DradeVioPrerequisiteState.InstalledServiceStopped && !string.IsNullOrWhiteSpace(InstallDirectory);
}

/// <summary>
/// Read with the service's snake_case keys. Each property defaults to an empty string, so a key
/// missing from the JSON gives "" rather than null.
/// </summary>
public sealed class DradeVioEndpointManifest
{
    [JsonPropertyName("base_url")]
    public string BaseUrl { get; init; } = string.Empty;

    [JsonPropertyName("cert_pin_sha256")]
    public string CertPinSha256 { get; init; } = string.Empty;

    [JsonPropertyName("credentials_file")]
    public string CredentialsFile { get; init; } = string.Empty;
}

/// <summary>
/// Its six properties carry the same names as the six optional trailing parameters of
/// DradeVioStatus. Missing keys read as empty, 0 or false, which match those parameters' defaults.
/// </summary>
public sealed class DradeVioServiceInfo
{
    [JsonPropertyName("protocol_version")]
    public string ProtocolVersion { get; init; } = string.Empty;

    [JsonPropertyName("template_count")]
    public int TemplateCount { get; init; }

    [JsonPropertyName("hybrid_llm_available")]
    public bool HybridLlmAvailable { get; init; }

    [JsonPropertyName("hybrid_llm_model")]
    public string HybridLlmModel { get; init; } = string.Empty;

    [JsonPropertyName("offline_only")]
    public bool OfflineOnly { get; init; }

    [JsonPropertyName("zero_knowledge_in_code")]
    public bool ZeroKnowledgeInCode { get; init; }
}

/// <summary>
/// Has no JSON attributes. RefreshReportTypesUi builds one for each enabled
/// DesktopReportTypePreference, copying the four fields one-to-one, and binds the list to the
/// template picker.
/// </summary>
public sealed class DradeVioTemplateDescriptor
{
    public string TemplateId { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
}

/// <summary>
/// FragmentType and Content default to empty strings. SessionDate and Speaker are nullable, so they
/// stay null when the caller does not set them.
/// </summary>
public sealed class DradeVioRawFragment
{
    [JsonPropertyName("fragment_type")]
    public string FragmentType { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    [JsonPropertyName("session_number")]
    public int SessionNumber { get; init; }

    [JsonPropertyName("session_date")]
    public string? SessionDate { get; init; }

    [JsonPropertyName("speaker")]
    public string? Speaker { get; init; }

    [JsonPropertyName("content")]
    public string Content { get; init; } = string.Empty;
}

/// <summary>
/// Serialized with snake_case names as the service expects. All string fields default to empty
/// except Lang.
/// </summary>
public sealed class DradeVioGenerateRequest
{
    [JsonPropertyName("case_id")]
    public string CaseId { get; init; } = string.Empty;

    [JsonPropertyName("template_id")]
    public string TemplateId { get; init; } = string.Empty;

    [JsonPropertyName("therapy_modality")]
    public string TherapyModality { get; init; } = string.Empty;

    [JsonPropertyName("age_group")]
    public string AgeGroup { get; init; } = string.Empty;

    [JsonPropertyName("therapist_name")]
    public string TherapistName { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "de", so a request built without setting Lang still carries a language.
    /// </summary>
    [JsonPropertyName("lang")]
    public string Lang { get; init; } = "de";

    /// <summary>
    /// Defaults to false, so the LLM is used only when the caller sets this explicitly.
    /// </summary>
    [JsonPropertyName("use_llm")]
    public bool UseLlm { get; init; }

    [JsonPropertyName("include_inline_citations")]
    public bool IncludeInlineCitations { get; init; }

    [JsonPropertyName("storage_mode")]
    public string StorageMode { get; init; } = string.Empty;

    /// <summary>
    /// Starts as an empty array, so an unset request sends an empty list rather than null.
    /// </summary>
    [JsonPropertyName("fragments")]
    public IReadOnlyList<DradeVioRawFragment> Fragments { get; init; } = Array.Empty<DradeVioRawFragment>();
}

public sealed class DradeVioApproveExportRequest
{
    [JsonPropertyName("report_id")]
    public string ReportId { get; init; } = string.Empty;

    [JsonPropertyName("approver_id")]
    public string ApproverId { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty array when no export formats are named.
    /// </summary>
    [JsonPropertyName("exports")]
    public IReadOnlyList<string> Exports { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Nullable, unlike the other fields, so it can be left out entirely.
    /// </summary>
    [JsonPropertyName("psxsecure_passphrase")]
    public string? PsxSecurePassphrase { get; init; }
}

/// <summary>
/// Unlike the request types, this has no JsonPropertyName attributes. Every list defaults to an
/// empty array, so readers can enumerate the sections, questions and contradictions without null
/// checks.
/// </summary>
public sealed class DradeVioPreflightResponse
{
    public double ReadinessScorePct { get; init; }
    public int FragmentsReceived { get; init; }
    public int CanonicalFactCount { get; init; }
    public IReadOnlyList<string> CoveredSections { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> MissingSections { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ClinicianQuestions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ScaleTrajectorySummaries { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Contradictions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to an empty string when not set.
    /// </summary>
    public string RawJson { get; init; } = string.Empty;
}

/// <summary>
/// Also has no JSON attributes. Lists default to empty arrays and numbers to 0.
/// </summary>
public sealed class DradeVioGenerateResponse
{
    public string ReportId { get; init; } = string.Empty;
    public string CaseId { get; init; } = string.Empty;
    public string DocumentType { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string MarkdownContent { get; init; } = string.Empty;
    public string Chiffre { get; init; } = string.Empty;
    public string SynthesisMode { get; init; } = string.Empty;
    public double ElapsedMs { get; init; }
    /// <summary>
    /// False by default, so a response whose flag was never set counts as not passing the QA gate.
    /// </summary>
    public bool QaGateValid { get; init; }
    public IReadOnlyList<string> QaErrors { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> QaWarnings { get; init; } = Array.Empty<string>();
    public string MicaDigest { get; init; } = string.Empty;
    public int UnsupportedClaimsCount { get; init; }
    public IReadOnlyList<string> MissingItems { get; init; } = Array.Empty<string>();
    public double ReadinessScorePct { get; init; }
    public int ClaimCount { get; init; }
    public string RawJson { get; init; } = string.Empty;
}

/// <summary>
/// The IsApproved flag defaults to false.
/// </summary>
public sealed class DradeVioApproveExportResponse
{
    public string ReportId { get; init; } = string.Empty;
    public string Chiffre { get; init; } = string.Empty;
    public bool IsApproved { get; init; }
    public string ApprovedBy { get; init; } = string.Empty;
    public string ApprovedAt { get; init; } = string.Empty;
    /// <summary>
    /// The four export payloads are nullable and stay null unless set, so callers must check each
    /// one before writing it out.
    /// </summary>
    public byte[]? DocxBytes { get; init; }
    public string? BdtText { get; init; }
    public string? ProvenanceJson { get; init; }
    public string? PsxSecureV3Json { get; init; }
}
