/*
 * Defines an immutable record for a token check's result, plus a factory that fills every field
 * except the message for the failure case.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed record TokenVerificationResult(
    bool IsValid,
    DesktopLicenseTier Tier,
    string PackageName,
    DateTimeOffset ExpiresAtUtc,
    string Error)
{
    /// <summary>
    /// Records compare by value, so two failures with the same message are equal.
    /// </summary>
    public static TokenVerificationResult Fail(string error) =>
        new(false, DesktopLicenseTier.Expired, string.Empty, DateTimeOffset.MinValue, error);
}
