using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;

/// <summary>DTO for checkout metadata.</summary>
internal sealed record PaystackMetadataWire(
    [property: JsonPropertyName("custom_fields")] IReadOnlyList<PaystackCustomFieldWire> CustomFields,
    [property: JsonPropertyName(PaystackMetadataWire.SaveForCustomerKey)] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SaveForCustomer = null)
{
    /// <summary>The metadata key the save-card customer id rides under; Paystack
    /// echoes metadata back verbatim on the charge event, so this correlates the
    /// reusable card with its customer without a cache or an extra call.</summary>
    public const string SaveForCustomerKey = "hostpanel_save_for";
}
