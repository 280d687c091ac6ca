/*
 * Maps the initialize response's data object, holding the authorization URL and reference, onto
 * the domain checkout type.
 */
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>DTO for the initialize <c>data</c> envelope.</summary>
internal sealed record PaystackInitializeWire(
    [property: JsonPropertyName("authorization_url")] string AuthorizationUrl,
    [property: JsonPropertyName("reference")] string Reference)
{
    /// <summary>
    /// The reference is passed first and the URL second, the reverse of this record's parameter
    /// order.
    /// </summary>
    public PaystackCheckout ToDomain() => new(Reference, AuthorizationUrl);
}
