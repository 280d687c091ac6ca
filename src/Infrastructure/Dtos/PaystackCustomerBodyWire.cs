using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of Paystack's <c>POST /customer</c> request body.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackCustomerBodyWire(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("first_name")]
    string? FirstName);
