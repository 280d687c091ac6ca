using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>The <c>data</c> object of a transaction response. <paramref name="Metadata"/> is raw because Paystack
/// may send it either as a JSON object or as a JSON-encoded string, which the reader tolerates.</summary>
internal sealed record PaystackTransactionWire(
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("amount")] decimal? Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("authorization")] PaystackAuthorizationWire? Authorization = null,
    [property: JsonPropertyName("customer")] PaystackCustomerCodeWire? Customer = null,
    [property: JsonPropertyName("metadata")] JsonElement? Metadata = null)
{
    public PaystackTransaction ToDomain() => new(
        Reference: Reference,
        Status: PaystackStatusWords.ToTransactionStatus(Status),
        Currency: Currency,
        Amount: Amount,
        Authorization: Authorization?.ToDomain(),
        CustomerCode: Customer?.CustomerCode,
        SaveForCustomer: SaveForCustomerOf(Metadata));

    /// <summary>Reads the save-for-customer marker from the metadata, tolerating metadata arriving as an object or
    /// as a JSON-encoded string.</summary>
    private static string? SaveForCustomerOf(JsonElement? metadata)
    {
        if (metadata is not { } element)
        {
            return null;
        }

        try
        {
            // String metadata is parsed as JSON in its own right; a null string parses as the JSON
            // literal null, which then fails the object check below.
            using var parsed = element.ValueKind == JsonValueKind.String
                ? JsonDocument.Parse(element.GetString() ?? "null")
                : null;
            // Object metadata needs no parse, so the original element is read directly.
            JsonElement container = parsed?.RootElement ?? element;
            return container.ValueKind == JsonValueKind.Object &&
                   container.TryGetProperty(PaystackMetadataWire.SaveForCustomerKey, out var marker) &&
                   marker.ValueKind == JsonValueKind.String
                ? marker.GetString()
                : null;
        }
        catch (JsonException)
        {
            // Malformed JSON inside string metadata means no marker rather than a failed read of
            // the whole transaction.
            return null;
        }
    }
}
