using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>The request body for <c>POST /refund</c>.</summary>
internal sealed record PaystackRefundBodyWire(
    [property: JsonPropertyName("transaction")] string Transaction,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("merchant_note")] string MerchantNote);

/// <summary>The <c>data</c> object of a refund response. The transaction reference is only read back when the
/// related transaction arrives as an object.</summary>
internal sealed record PaystackRefundWire(
    [property: JsonPropertyName("id")]
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] long? Id,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("merchant_note")] string? MerchantNote,
    [property: JsonPropertyName("transaction")] JsonElement? Transaction = null)
{
    /// <summary>
    /// The id is formatted with the invariant culture so the reference text never depends on the
    /// host's regional settings; a null id gives a null reference.
    /// </summary>
    public PaystackRefund ToDomain() =>
        new(Id?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            PaystackStatusWords.ToRefundStatus(Status), MerchantNote, TransactionReferenceOf(Transaction));

    /// <summary>Only an object transaction with a string <c>reference</c> yields a reference; anything else,
    /// including a null transaction, yields nothing.</summary>
    private static string? TransactionReferenceOf(JsonElement? transaction)
    {
        // A transaction sent as a bare id (a string or number) rather than an object falls through
        // to null, as does an object whose reference is not a string.
        if (transaction is { ValueKind: JsonValueKind.Object } transactionObject &&
            transactionObject.TryGetProperty("reference", out var reference) && reference.ValueKind == JsonValueKind.String)
        {
            return reference.GetString();
        }

        return null;
    }
}
