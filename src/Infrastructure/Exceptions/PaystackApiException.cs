using System.Net;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Exceptions;

/// <summary>
/// Raised when a call to Paystack cannot be resolved into a result: the transport failed, the answer
/// was not a usable document, or Paystack refused the request.
/// </summary>
/// <remarks>
/// <para>
/// <b>What reaches the message.</b> Only the operation, the failure kind, the HTTP status and the
/// Paystack error code. Never a URI, a header, a query string, the request body, the secret key,
/// the authorization code, the reason phrase of an answer, or an inner exception.
/// </para>
/// <para>
/// The reason phrase is free text that may echo any of those back, and <see cref="Exception.Message"/>
/// may be shown, stored and logged by callers - so none of it is placed there.
/// </para>
/// <para>
/// Whether Paystack had already acted when this is thrown is deliberately not part of it: a failed
/// remote write leaves that unknown, and the caller is to search for the outcome rather than be
/// told one.
/// </para>
/// </remarks>
internal sealed class PaystackApiException : Exception
{
    /// <summary>
    /// Status is left null for failures with no answer status: transport faults, redirects,
    /// unreadable answers and an incomplete refund list.
    /// </summary>
    public PaystackApiException(
        string operation,
        PaystackFailureKind kind,
        HttpStatusCode? status = null,
        string? errorCode = null)
        : base(BuildMessage(operation, kind, status, errorCode))
    {
        // The error code reaches only the message; no property keeps it.
        Kind = kind;
        HttpStatus = status;
    }

    /// <summary>
    /// Why the call failed: the answer never arrived, the answer was not Paystack's, was a
    /// verdict on the request, or carried a status no single verdict fits.
    /// </summary>
    public PaystackFailureKind Kind { get; }

    /// <summary>The HTTP status Paystack answered with, or <see langword="null"/> when there was no answer.</summary>
    public HttpStatusCode? HttpStatus { get; }

    /// <summary>
    /// Bounded to the operation, the kind, the HTTP status and the Paystack error code - never a URI,
    /// header, body, key, or inner exception.
    /// </summary>
    private static string BuildMessage(
        string operation,
        PaystackFailureKind kind,
        HttpStatusCode? status,
        string? errorCode)
    {
        // An undefined kind throws ArgumentOutOfRangeException from the constructor instead of
        // building this exception. For example, verify transaction, NotFound, 404 and no code gives
        // "Paystack verify transaction failed: HTTP 404."
        var cause = kind switch
        {
            PaystackFailureKind.Transport => "no usable response",
            PaystackFailureKind.Refused
                or PaystackFailureKind.NotFound
                or PaystackFailureKind.RateLimited
                or PaystackFailureKind.ServerError => StatusText(status),
            PaystackFailureKind.UnreadableAnswer => "unreadable answer",
            PaystackFailureKind.IncompleteRefundList => "the refund list is incomplete",
            PaystackFailureKind.Redirected => "the answer was a redirect or came from another address",

            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The failure kind is not defined."),
        };

        // An empty code is treated as absent, so the message gets no trailing space.
        var detail = string.IsNullOrEmpty(errorCode) ? string.Empty : " " + errorCode;

        return $"Paystack {operation} failed: {cause}{detail}.";
    }

    /// <summary>Renders a status, which is absent only when the call never answered.</summary>
    private static string StatusText(HttpStatusCode? status) =>
        status is { } value ? $"HTTP {(int)value}" : "no HTTP status";
}
