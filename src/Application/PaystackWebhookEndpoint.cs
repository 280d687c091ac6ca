using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Net;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

/// <summary>
/// Receives Paystack's notifications for the configured account and turns them into a re-read of the order they concern.
/// </summary>
/// <remarks>
/// <para>
/// An acknowledgement is sent only once the notification has been authenticated and parsed, and even then an event that
/// concerns nothing that exists is simply ignored; every other outcome is a refusal, which is what leaves Paystack to
/// resend it — a once-only acknowledgement would lose a payment for good.
/// </para>
/// </remarks>
internal sealed class PaystackWebhookEndpoint
{
    /// <summary>
    /// The route this endpoint answers within the gateway area.
    /// </summary>
    public const string Route = "/webhook";

    /// <summary>
    /// Paystack's notifications are small and fixed in shape; anything larger is refused rather than read into memory.
    /// </summary>
    public const int MaxBodyBytes = 256 * 1024;

    private const string TextPlain = "text/plain; charset=utf-8";
    private const string Acknowledged = "ok";
    private const string Refused = "Invalid webhook";
    private const string RouteNotFoundCode = "route_not_found";

    private readonly string _secretKey;
    private readonly ILogger _logger;

    public PaystackWebhookEndpoint(string secretKey, ILogger logger)
    {
        _secretKey = secretKey;
        _logger = logger;
    }

    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // Checked before the secret key, so a call to any other route gets a 404 whatever the
        // configuration.
        if (call.Area != PluginArea.Gateway || call.Method != PluginRouteMethod.Post || call.Route != Route)
        {
            return PluginReply.Problem((int)HttpStatusCode.NotFound, RouteNotFoundCode);
        }

        // Without the secret key there is no way to confirm that a notification came from Paystack rather than from
        // anyone who can reach this address, so it is refused rather than accepted unauthenticated.
        if (string.IsNullOrWhiteSpace(_secretKey))
        {
            _logger.LogWarning("A Paystack webhook arrived but the plugin has no secret key, so it cannot be verified");

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // Refused before the digest, which costs time proportional to the body.
        if (call.Body.Length > MaxBodyBytes)
        {
            _logger.LogWarning("A Paystack webhook was refused: its body is larger than the {Limit} bytes allowed", MaxBodyBytes);

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // The signature is checked over the raw bytes before any parsing, so the parser only ever
        // sees authenticated input.
        if (!PaystackWebhookSignature.IsValid(call.Body.Span, SingleHeader(call), _secretKey))
        {
            _logger.LogWarning("A Paystack webhook was refused: its signature is missing or does not match");

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // Parsed from the same bytes that were signed.
        PaystackWebhookEvent notification = PaystackWebhookEvent.Read(call.Body);

        if (notification is null)
        {
            // Authentic but unusable: there is no reference to re-read, and no sender to be wrong about.
            _logger.LogWarning("A signed Paystack webhook was refused: its body is not an event");

            return Text(HttpStatusCode.BadRequest, Refused);
        }

        // A charge event and a refund event each name the order of their transaction to re-read; an event that names
        // nothing usable is acknowledged and otherwise ignored.
        if (notification.Kind is PaystackWebhookEventKind.ChargeSuccess or PaystackWebhookEventKind.RefundChanged
            && PaystackReferences.IsValid(notification.Reference)
            && call.Host is IPluginHostPaymentApi paymentHost)
        {
            // Only the reference is taken from the notification. The order's state comes from the
            // re-read it prompts, not from the event's contents.
            await paymentHost.RequestOrderReadAsync(notification.Reference, ct);
        }

        return Text(HttpStatusCode.OK, Acknowledged);
    }

    private static PluginReply Text(HttpStatusCode status, string body) =>
        PluginReply.Raw((int)status, System.Text.Encoding.UTF8.GetBytes(body), TextPlain);

    /// <summary>
    /// The signature header, provided there is exactly one; a duplicated header is refused rather than having one of its
    /// values believed, since which of them is wanted cannot be known.
    /// </summary>
    private static string SingleHeader(PluginCall call)
    {
        foreach ((string name, IReadOnlyList<string> values) in call.Headers)
        {
            // Header names are compared case-insensitively, as HTTP defines them. The first entry
            // with this name decides the result.
            if (string.Equals(name, PaystackWebhookSignature.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                // No value or several values give null, the same result as a missing header.
                return values.Count == 1 ? values[0] : null;
            }
        }

        return null;
    }
}
