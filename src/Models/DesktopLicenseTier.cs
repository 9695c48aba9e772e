/*
 * Desktop license tiers, where Expired is the enum's zero default value.
 */
namespace PribeTro.Windows.Models;

public enum DesktopLicenseTier
{
    Expired,
    Trial,
    Basis,
    Pro
}
