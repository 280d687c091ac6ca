using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of a single Paystack <c>custom_fields[]</c> entry —
/// surfaces in the merchant dashboard transaction detail page.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackCustomFieldWire(
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("variable_name")] string VariableName,
    [property: JsonPropertyName("value")] string Value);
