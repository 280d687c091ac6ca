using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// JSON wire shape of Paystack's authorization object as it appears
/// inside the <c>authorizations</c> array of the customer object and
/// in the charge response payload.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackAuthorizationWire(
    [property: JsonPropertyName("authorization_code")] string? AuthorizationCode,
    [property: JsonPropertyName("reusable")] bool? Reusable,
    [property: JsonPropertyName("channel")] string? Channel,
    [property: JsonPropertyName("brand")] string? Brand,
    [property: JsonPropertyName("last4")] string? Last4,
    [property: JsonPropertyName("exp_month"), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    int? ExpMonth,
    [property: JsonPropertyName("exp_year"), JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    int? ExpYear)
{
    /// <summary>
    /// A missing reusable flag maps to false, so such an authorization reads as not reusable. A
    /// missing exp_month or exp_year becomes 0. The ! on code, brand and last4 only silences
    /// nullable warnings, so an absent field still arrives as null.
    /// </summary>
    public PaystackAuthorization ToDomain()
        => new(
            Code: AuthorizationCode!,
            Reusable: Reusable ?? false,
            Channel: PaystackChannels.FromWord(Channel),
            Brand: Brand!,
            Last4: Last4!,
            ExpiryMonth: ExpMonth ?? 0,
            ExpiryYear: ExpYear ?? 0);
}
