using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of Paystack's response body to
/// <c>POST /customer/{code}/deactivate_authorization</c>. The API
/// returns the customer object; we project down to the code only.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackCustomerCodeWire(
    [property: JsonPropertyName("customer_code")] string? CustomerCode);
