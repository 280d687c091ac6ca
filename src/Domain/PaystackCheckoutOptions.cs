using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>Everything that shapes one checkout.</summary>
internal sealed record PaystackCheckoutOptions(
    IReadOnlyList<PaystackChannel> Channels,
    PaystackSplit? Split,
    string? SaveForCustomer);
