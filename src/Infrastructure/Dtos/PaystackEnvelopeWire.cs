using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>Paystack's standard response envelope.</summary>
internal sealed record PaystackEnvelopeWire<T>(
    [property: JsonPropertyName("status")] bool? Status,
    [property: JsonPropertyName("data")] T? Data,
    [property: JsonPropertyName("meta")] PaystackMetaWire? Meta = null);

/// <summary>Pagination meta on list responses; only the count is read.</summary>
internal sealed record PaystackMetaWire([property: JsonPropertyName("pageCount")] int? PageCount);
