using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

// How one transaction reads for the panel, and whether a paid answer could not be
// used.
internal sealed record PaystackStatusReading(GatewayPaymentStatus Status, bool PaidAnswerUnusable = false);
