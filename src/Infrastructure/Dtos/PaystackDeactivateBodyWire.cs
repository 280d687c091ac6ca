using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>DTO for the authorization deactivate request body.</summary>
internal sealed record PaystackDeactivateBodyWire([property: JsonPropertyName("authorization_code")] string AuthorizationCode);
