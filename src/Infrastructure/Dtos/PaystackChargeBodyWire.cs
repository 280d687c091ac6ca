using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of Paystack's <c>POST /transaction/charge_authorization</c>
/// request body. Split and subaccount are mutually exclusive.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackChargeBodyWire(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("authorization_code")] string AuthorizationCode,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("split_code")]
    string? SplitCode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonPropertyName("subaccount")]
    string? Subaccount);
