/*
 * Immutable value record for a paired device: its identity, token and two UTC millisecond
 * timestamps.
 */
namespace PribeTro.Windows.Models;

public sealed record PairedMobileDevice(
    string DeviceId,
    string DeviceName,
    string DeviceToken,
    long PairedAtUtcMs,
    long LastSeenUtcMs)
{
}
