/*
 * Desktop license tiers, where Expired is the enum's zero default value and Unknown marks a token
 * without a report entitlement.
 */
namespace PribeTro.Windows.Models;

public enum DesktopLicenseTier
{
    Expired,
    Trial,
    Basis,
    Pro,
    Unknown
}
