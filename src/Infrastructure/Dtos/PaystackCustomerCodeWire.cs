using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of the <c>customer</c> object inside Paystack's
/// transaction answer. The answer carries the whole customer
/// object; we project down to the code only.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackCustomerCodeWire(
    [property: JsonPropertyName("customer_code")] string? CustomerCode);
