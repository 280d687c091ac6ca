using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>DTO for the <c>POST /transaction/initialize</c> request body. A null
/// <see cref="Channels"/> / <see cref="SplitCode"/> / <see cref="Subaccount"/> is
/// omitted so the endpoint applies its own default.</summary>
internal sealed record PaystackInitializeBodyWire(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("callback_url")] string CallbackUrl,
    [property: JsonPropertyName("metadata")] PaystackMetadataWire Metadata,
    [property: JsonPropertyName("channels")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? Channels,
    [property: JsonPropertyName("split_code")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SplitCode,
    [property: JsonPropertyName("subaccount")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Subaccount);
