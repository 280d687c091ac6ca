using System.Text.Json;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure;

/// <summary>
/// Serializes the request bodies the client sends to Paystack.
/// </summary>
internal static class PaystackRequests
{
    /// <summary>The custom field carrying the order number shown on the receipt.</summary>
    private const string OrderNumberLabel = "Order number";

    /// <summary>The variable name the custom field is reported back under.</summary>
    private const string OrderNumberVariable = "order_number";

    /// <summary>The custom field carrying the invoice description, when there is one.</summary>
    private const string DescriptionLabel = "Description";

    /// <summary>The variable name the description is reported back under.</summary>
    private const string DescriptionVariable = "description";

    /// <summary>
    /// The longest description sent against a transaction; a longer value is truncated rather
    /// than refused.
    /// </summary>
    private const int MaxDescriptionLength = 255;

    /// <summary>Builds the body starting a hosted checkout.</summary>
    public static string Initialize(
        PaymentInstruction instruction,
        string reference,
        PaystackCurrency currency,
        string payerEmail,
        PaystackCheckoutOptions options)
    {
        // The order number is always the first custom field; the description is added only when it
        // holds more than whitespace.
        var customFields = new List<PaystackCustomFieldWire>
        {
            new(OrderNumberLabel, OrderNumberVariable, instruction.OrderNumber),
        };

        if (!string.IsNullOrWhiteSpace(instruction.Description))
        {
            // Trimmed before truncating, so padding does not use up the limit: 300 characters with
            // 10 spaces each side are cut from the inner 280, not the padded 300.
            var description = instruction.Description.Trim();
            customFields.Add(new PaystackCustomFieldWire(
                DescriptionLabel, DescriptionVariable,
                PaystackTexts.Truncate(description, MaxDescriptionLength)));
        }

        // AmountMinor goes out as given, with no conversion between major and minor units here. An
        // empty channel set is sent as null rather than an empty list.
        var body = new PaystackInitializeBodyWire(
            Email: payerEmail,
            Amount: instruction.AmountMinor,
            Currency: currency.Alpha,
            Reference: reference,
            CallbackUrl: instruction.ReturnUrl,
            Metadata: new PaystackMetadataWire(customFields, options.SaveForCustomer),
            Channels: options.Channels.Count == 0
                ? null
                : options.Channels.Select(PaystackChannels.WireWord).ToList(),
            SplitCode: options.Split.SplitCode,
            Subaccount: options.Split.Subaccount);

        return JsonSerializer.Serialize(body);
    }

    /// <summary>Builds the body registering the customer a saved authorization will be charged to.</summary>
    public static string Customer(string email, string name) =>
        JsonSerializer.Serialize(new PaystackCustomerBodyWire(email, name));

    /// <summary>Builds the body charging a saved authorization.</summary>
    public static string Charge(
        string email,
        long amountMinor,
        string authorizationCode,
        string reference,
        PaystackCurrency currency,
        PaystackSplit split)
    {
        // Split code and subaccount are copied from the split as they stand, exactly as for a
        // checkout.
        var body = new PaystackChargeBodyWire(
            Email: email,
            Amount: amountMinor,
            AuthorizationCode: authorizationCode,
            Reference: reference,
            Currency: currency.Alpha,
            SplitCode: split.SplitCode,
            Subaccount: split.Subaccount);

        return JsonSerializer.Serialize(body);
    }

    /// <summary>Builds the body revoking a saved authorization.</summary>
    public static string Deactivate(string authorizationCode) =>
        JsonSerializer.Serialize(new PaystackDeactivateBodyWire(authorizationCode));

    /// <summary>
    /// Builds the body issuing a refund against a transaction.
    /// </summary>
    public static string Refund(string reference, long amountMinor, string merchantNote)
    {
        // Unlike the checkout description, the merchant note is neither trimmed nor truncated
        // here.
        var body = new PaystackRefundBodyWire(reference, amountMinor, merchantNote);

        return JsonSerializer.Serialize(body);
    }
}
