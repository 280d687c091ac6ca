using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// The parts of a Paystack transaction this plugin reads back: the reference it is for,
// its state, the currency and amount it charged, the authorization Paystack keeps to
// charge with again, the customer code, and the customer it is to be saved for.
internal sealed record PaystackTransaction(
    string Reference,
    PaystackTransactionStatus Status,
    string? Currency,
    decimal? Amount,
    PaystackAuthorization? Authorization = null,
    string? CustomerCode = null,
    string? SaveForCustomer = null)
{
    // Whether the transaction is the one that was asked about. The references are compared
    // ordinally, case included.
    public bool IsFor(string requestedReference)
        => string.Equals(Reference, requestedReference, StringComparison.Ordinal);
}
