/*
 * Pairs the HTTP status of a failed backend call with an optional stable error code; the message
 * is passed to the base Exception.
 */
using System.Net;

namespace PribeTro.Windows.Services;

/// <summary>Laut Doku §8.1: HTTP-Status + optionaler <c>error.code</c> aus dem API-Body.</summary>
public sealed class DradeVioClinicalApiException : Exception
{
    public HttpStatusCode StatusCode { get; }

    /// <summary>Stabiler Code aus JSON (z. B. <c>not_publishable</c>, <c>etag_mismatch</c>, <c>validation_failed</c>).</summary>
    public string? ErrorCode { get; }

    public DradeVioClinicalApiException(HttpStatusCode statusCode, string? errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        // Null is stored as is, with no default substituted, so a missing code stays
        // distinguishable.
        ErrorCode = errorCode;
    }
}
