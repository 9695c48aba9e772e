/*
 * Licence data shapes: the state DesktopLicenseService reports, the record it keeps protected on
 * disk, and the answers of the licence server's Paddle checkout and order status.
 */
namespace PribeTro.Windows.Models;

public sealed record DesktopLicenseState(
    DesktopLicenseTier Tier,
    bool IsActive,
    string Title,
    string Message,
    DateTimeOffset ExpiresAtUtc,
    int RemainingDays,
    string PackageName,
    string SubscriptionId,
    string ManagementUrl,
    bool HasSignedToken);

/// <summary>
/// A zero trial start means no record was stored yet.
/// </summary>
public sealed class DesktopLicenseStorageRecord
{
    public long TrialStartedUtcMs { get; init; }
    public string? SignedToken { get; init; }
    public string SubscriptionId { get; init; } = string.Empty;
    public string ManagementUrl { get; init; } = string.Empty;
    public string CustomerEmail { get; init; } = string.Empty;
    public string LastOrderRef { get; init; } = string.Empty;
}

public sealed record PaddleCheckoutSessionResult(
    string OrderRef,
    string StatusToken,
    string TransactionId,
    string CheckoutUrl,
    string PriceAmount,
    string Currency,
    string BillingInterval);

public sealed record PaddleOrderStatusResult(
    string OrderRef,
    string Status,
    string SubscriptionId,
    string LicenseToken,
    string LicenseExpiresAt,
    string ManagementUrl);
