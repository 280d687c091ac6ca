using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>
/// Wire shape of Paystack's customer object. Only the fields the
/// Paystack service cares about are projected; extras are ignored.
/// Internal because Paystack's wire shape is not a public contract.
/// </summary>
internal sealed record PaystackCustomerWire(
    [property: JsonPropertyName("customer_code")] string? CustomerCode,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("authorizations")] IReadOnlyList<PaystackAuthorizationWire>? Authorizations)
{
    public PaystackCustomer ToDomain()
    {
        // An absent or null authorizations array becomes an empty list, never null.
        var rows = (Authorizations ?? Array.Empty<PaystackAuthorizationWire>())
            .Select(a => a.ToDomain())
            .ToList();
        // The ! only silences warnings, so a missing customer_code or email reaches the domain
        // object as null.
        return new PaystackCustomer(
            Code: CustomerCode!,
            Email: Email!,
            Authorizations: rows);
    }
}
