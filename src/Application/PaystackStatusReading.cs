using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

// How one transaction reads for the panel, and whether a paid answer could not be
// used.
internal sealed record PaystackStatusReading(GatewayPaymentStatus Status, bool PaidAnswerUnusable = false);
