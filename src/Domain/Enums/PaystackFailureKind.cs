namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// One value per kind of Paystack failure the plugin reports.
internal enum PaystackFailureKind
{
    // No network: DNS, refused connection, TLS, timeout.
    Transport = 1,

    // Paystack looked at the request and refused it.
    Refused,

    // Paystack has never heard of this (404).
    NotFound,

    // Paystack answered with something that is not the JSON its documentation describes.
    UnreadableAnswer,

    // Its list of refunds stopped before saying whether it was done: one of its pages failed
    // or answered with something unreadable.
    IncompleteRefundList,

    // Paystack refused on volume (429). Transient: safe to retry later.
    RateLimited,

    // Paystack itself failed (a 5xx). Transient: safe to retry later.
    ServerError,

    // Paystack answered the request with a redirect (a 3xx), ignored rather than followed.
    Redirected,
}
