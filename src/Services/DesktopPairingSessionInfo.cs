/*
 * Immutable record bundling one pairing session's host, port, certificate pin, token, expiry and
 * QR payload.
 */
namespace PribeTro.Windows.Services;

public sealed record DesktopPairingSessionInfo(
    string Host,
    int Port,
    string CertPinSha256,
    string PairingToken,
    long ExpiresAtUtcMs,
    string QrPayload,
    string Protocol,
    int PairedDeviceCount);
