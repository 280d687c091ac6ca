using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application.Interfaces;

// The plugin's view of Paystack. `InitializeAsync` takes the SDK's `PaymentInstruction`;
// the other calls take shapes the domain owns.
internal interface IPaystackApi
{
    /// <summary>
    /// The reference travels beside the instruction rather than inside it, and is the same string
    /// VerifyAsync and CreateRefundAsync later take.
    /// </summary>
    Task<PaystackCheckout> InitializeAsync(
        PaymentInstruction instruction, string reference,
        PaystackCurrency currency, string? payerEmail,
        PaystackCheckoutOptions options, CancellationToken ct);

    Task<PaystackTransaction> VerifyAsync(string reference, CancellationToken ct);

    /// <summary>
    /// Keyed by the transaction reference. FetchRefundAsync takes a refund id instead.
    /// </summary>
    Task<IReadOnlyList<PaystackRefund>> ListRefundsAsync(string reference, CancellationToken ct);

    Task<PaystackRefund> FetchRefundAsync(string refundId, CancellationToken ct);

    // Finds a transaction carrying this reference.
    Task<PaystackTransaction> FindTransactionAsync(string reference, CancellationToken ct);

    // Looks up a Paystack customer by email or customer code, or creates one.
    Task<PaystackCustomer> FindCustomerAsync(string codeOrEmail, CancellationToken ct);
    Task<PaystackCustomer> CreateCustomerAsync(string email, string name, CancellationToken ct);

    // Recurring: a renewal charge against a saved authorization.
    Task<PaystackTransaction> ChargeAuthorizationAsync(
        string email, long amountMinor, string authorizationCode, string reference,
        PaystackCurrency currency, PaystackSplit? split, CancellationToken ct);

    /// <summary>
    /// Takes the same authorization code that ChargeAuthorizationAsync charges.
    /// </summary>
    Task DeactivateAuthorizationAsync(string authorizationCode, CancellationToken ct);

    // Creates a Paystack refund of an amount in minor units, with an optional merchant note.
    Task<PaystackRefund> CreateRefundAsync(
        string reference, long amountMinor, string? merchantNote, CancellationToken ct);
}
