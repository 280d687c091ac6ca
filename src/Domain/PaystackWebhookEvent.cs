using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// One Paystack notification, read down to what the webhook can act on: which kind it is
// and the reference in its data. Events the plugin has no use for are Other rather than an
// error, because Paystack is free to send them.
internal sealed record PaystackWebhookEvent(PaystackWebhookEventKind Kind, string? Reference)
{
    // The name Paystack gives its "charge was made" notification.
    private const string ChargeSuccessName = "charge.success";

    // The prefix of the name of every notification about a refund.
    private const string RefundEventPrefix = "refund.";

    /// <summary>
    /// The result is null only for a body that is not JSON or is not a JSON object. An object with
    /// no usable "event" still reads, as Other.
    /// </summary>
    public static PaystackWebhookEvent? Read(ReadOnlyMemory<byte> body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // An array or a scalar is treated as unreadable, not as Other.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var name = TextOf(root, "event");
            // Names are compared ordinally, case included, so "Charge.Success" reads as Other.
            var kind = name switch
            {
                ChargeSuccessName => PaystackWebhookEventKind.ChargeSuccess,
                _ when name is not null && name.StartsWith(RefundEventPrefix, StringComparison.Ordinal) => PaystackWebhookEventKind.RefundChanged,
                _ => PaystackWebhookEventKind.Other,
            };

            // A refund notification carries the reference of the transaction its refund is
            // on under "transaction_reference".
            var referenceName = kind == PaystackWebhookEventKind.RefundChanged ? "transaction_reference" : "reference";
            // A missing or non-object "data", or a reference that is not text, gives a null
            // reference rather than an error.
            var reference = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? TextOf(data, referenceName)
                : null;

            return new PaystackWebhookEvent(kind, reference);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as null, the same as a body that is not an object.
            return null;
        }
    }

    // The text of a property holding text, or null where it is absent or is not text.
    private static string? TextOf(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
