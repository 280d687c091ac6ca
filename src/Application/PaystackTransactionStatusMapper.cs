using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

/// <summary>
/// Turns a transaction, or the fact that there is none, into the outcome the rest of the system acts on.
/// </summary>
/// <remarks>
/// Only a transaction that has succeeded earns more than asking again — and only when the amount it carries can be converted
/// exactly back into minor units, the currency is one this plugin accepts and the transaction is the one asked for.
/// </remarks>
internal static class PaystackTransactionStatusMapper
{
    /// <summary>
    /// Reads a checked transaction.
    /// </summary>
    /// <param name="accepted">The currencies whose amounts may be trusted.</param>
    /// <param name="now">The instant the answer is read, against which a returned card's lifetime is judged.</param>
    public static PaystackStatusReading Map(
        PaystackTransaction transaction,
        string requestedReference,
        IReadOnlyList<PaystackCurrency> accepted,
        DateTimeOffset now)
    {
        // The enum's name is passed on as the raw status in every reading.
        var rawStatus = transaction.Status.ToString();

        // Every state but success means nothing has been taken yet, and a state Paystack adds later is asked about again
        // rather than guessed at: acting on it before it is understood is how the books end up wrong.
        if (!IsSuccessful(transaction))
        {
            return new PaystackStatusReading(Status(GatewayPaymentState.NotCompleted, rawStatus), PaidAnswerUnusable: false);
        }

        (long Minor, PaystackCurrency Currency)? trusted = TrustedAmount(transaction, requestedReference, accepted);

        if (trusted is null)
        {
            // This is the only path where PaidAnswerUnusable is true: the transaction succeeded, but its
            // reference, currency or amount could not be trusted.
            return new PaystackStatusReading(Status(GatewayPaymentState.NotCompleted, rawStatus), PaidAnswerUnusable: true);
        }

        // Only this path carries an amount, a currency and a possibly saved card.
        return new PaystackStatusReading(new GatewayPaymentStatus(
            GatewayPaymentState.Succeeded,
            transaction.Reference,
            rawStatus,
            trusted.Value.Minor,
            trusted.Value.Currency.Numeric)
        {
            SavedMethod = SavedMethodOf(transaction, now)
        }, PaidAnswerUnusable: false);
    }

    /// <summary>
    /// The card a successful payment agreed to be kept for, when what came back is exactly that and is still usable.
    /// </summary>
    /// <remarks>
    /// A card is kept only when the payment was made to keep it for the very customer the transaction names, and only while
    /// it can still be charged.
    /// </remarks>
    private static SavedMethod SavedMethodOf(PaystackTransaction transaction, DateTimeOffset now)
    {
        // SaveForCustomer must be a valid customer code that matches the transaction's customer
        // exactly. The authorisation must be present and chargeable at the given instant.
        if (!PaystackIdentifiers.IsCustomerCode(transaction.SaveForCustomer)
            || !string.Equals(transaction.CustomerCode, transaction.SaveForCustomer, StringComparison.Ordinal)
            || transaction.Authorization is not { } authorization
            || !authorization.IsChargeable(now))
        {
            return null;
        }

        // A card returned here is never marked as the default.
        return new SavedMethod(authorization.Code, authorization.Brand, authorization.Last4, authorization.ExpiryMonth, authorization.ExpiryYear, false);
    }

    /// <summary>
    /// The reading for a reference Paystack has no record of.
    /// </summary>
    public static GatewayPaymentStatus NotFound() => Status(GatewayPaymentState.NotFound, null);

    /// <summary>
    /// Whether the transaction has completed, in which case its amount and currency are what is believed.
    /// </summary>
    public static bool IsSuccessful(PaystackTransaction transaction) =>
        transaction.Status == PaystackTransactionStatus.Success;

    private static (long Minor, PaystackCurrency Currency)? TrustedAmount(
        PaystackTransaction transaction,
        string requestedReference,
        IReadOnlyList<PaystackCurrency> accepted)
    {
        long? minor = PaystackAmounts.ToMinor(transaction.Amount);
        // Currencies are matched by alpha code, case-sensitive, and only against the accepted
        // list.
        PaystackCurrency currency = accepted.FirstOrDefault(c => string.Equals(transaction.Currency, c.Alpha, StringComparison.Ordinal));

        // A transaction not confirmed to be this order's, or one in a currency this plugin cannot relate to its minor units,
        // or one with no usable amount, does not settle the order; the caller asks again.
        if (!transaction.IsFor(requestedReference) || currency is null || minor is null || minor.Value <= 0)
        {
            return null;
        }

        return (minor.Value, currency);
    }

    private static GatewayPaymentStatus Status(GatewayPaymentState state, string rawStatus) =>
        new(state, null, rawStatus, null, null);
}
