using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// One refund made on a transaction: its id, the state it is in, the merchant note that
// names it to Hostpanel, and the reference of the transaction it is on where Paystack gives one.
// A record, because two refunds that are the same refund must be the same value wherever
// the plugin compares them.
internal sealed record PaystackRefund(string Id, PaystackRefundStatus Status, string MerchantNote, string? TransactionReference = null);
