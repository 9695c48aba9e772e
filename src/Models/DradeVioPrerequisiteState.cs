/*
 * Prerequisite states for the companion service, where NotInstalled is the zero default value.
 */
namespace PribeTro.Windows.Models;

public enum DradeVioPrerequisiteState
{
    NotInstalled,
    InstalledServiceStopped,
    ServiceUnhealthyOrPinMismatch,
    Ready
}
