/*
 * JSON shape of an encrypted export envelope, where the attributes fix the serialized key names
 * independently of the C# property names.
 */
using System.Text.Json.Serialization;

namespace PribeTro.Windows.Models;

public sealed class SecureReportEnvelope
{
    [JsonPropertyName("format")]
    public string Format { get; init; } = string.Empty;

    [JsonPropertyName("keyEpoch")]
    public int KeyEpoch { get; init; } = 1;

    [JsonPropertyName("saltB64")]
    public string SaltB64 { get; init; } = string.Empty;

    [JsonPropertyName("ivB64")]
    public string IvB64 { get; init; } = string.Empty;

    [JsonPropertyName("ciphertextB64")]
    public string CiphertextB64 { get; init; } = string.Empty;

    [JsonPropertyName("authTagB64")]
    public string AuthTagB64 { get; init; } = string.Empty;

    /// <summary>
    /// No initializer is set, so this reads as zero when the key is absent.
    /// </summary>
    [JsonPropertyName("iterations")]
    public int Iterations { get; init; }

    [JsonPropertyName("expiresAtUtcMs")]
    public long ExpiresAtUtcMs { get; init; }
}
