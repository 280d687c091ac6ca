/*
 * Manages a customer's saved Paystack card authorisations: it finds or creates the customer by
 * email, lists the chargeable authorisations, records a default, deactivates a method and charges
 * a stored method. Each per-customer operation first fetches the customer from Paystack by code
 * and checks that the answer is for that code. It then keeps only the authorisations that are
 * chargeable at the current instant from the TimeProvider. The default choice is the only state
 * held locally, in the plugin store. A charge is keyed by a reference derived from the idempotency
 * key, so a repeated instruction reports the earlier transaction instead of charging again.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.Paystack.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

/// <summary>
/// Reads a customer's saved authorisations back from Paystack, keeping only the choice of default in the plugin store;
/// a method is identified by its authorisation code.
/// </summary>
/// <remarks>
/// A method that cannot be charged is left out of lists rather than deleted for the customer.
/// </remarks>
internal sealed class PaystackStoredCredentials
{
    /// <summary>
    /// The default is stored under this prefix followed by the customer code, which gives one store
    /// entry per customer.
    /// </summary>
    private const string DefaultKeyPrefix = "default:";

    /// <summary>
    /// Paystack handles a name of at most one hundred characters.
    /// </summary>
    private const int MaxNameLength = 100;

    /// <summary>
    /// One shared result with no transaction id, amount or currency. It is returned for failed or
    /// reversed transactions, for unusable methods and for charges Paystack refuses.
    /// </summary>
    private static readonly StoredChargeResult Declined = new(StoredChargeOutcome.Declined, null, null, null, null);

    private readonly IPaystackApi _api;
    private readonly IPluginStore _store;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public PaystackStoredCredentials(IPaystackApi api, IPluginStore store, TimeProvider time, ILogger logger)
    {
        _api = api;
        _store = store;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Looks up the customer by email before creating one, so repeated calls for the same email
    /// reuse the existing Paystack customer.
    /// </summary>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!PaystackPayerEmails.IsValid(context.Email))
        {
            throw new ArgumentException("Paystack identifies a customer by email address, and none was given.", nameof(context));
        }

        PaystackCustomer found = await _api.FindCustomerAsync(context.Email, ct);

        if (found is null)
        {
            // A blank or whitespace name is sent as null; any other name is trimmed, then passed
            // through PaystackTexts.Truncate with MaxNameLength.
            var name = string.IsNullOrWhiteSpace(context.Name)
                ? null
                : PaystackTexts.Truncate(context.Name.Trim(), MaxNameLength);

            found = await _api.CreateCustomerAsync(context.Email, name, ct);
        }

        // Applies to a found customer as well as a created one, so the caller only ever receives a
        // value shaped like a customer code.
        if (!PaystackIdentifiers.IsCustomerCode(found.Code))
        {
            throw new InvalidOperationException("Paystack: the answer names no customer code.");
        }

        return new CredentialCustomerResult(found.Code);
    }

    public async Task<IReadOnlyList<SavedMethod>> ListAsync(string customerRef, CancellationToken ct)
    {
        PaystackCustomer customer = await FetchCustomerAsync(customerRef, ct);
        List<PaystackAuthorization> chargeable = ChargeableOf(customer);

        // Returns before reading the store when nothing can be charged.
        if (chargeable.Count == 0)
        {
            return Array.Empty<SavedMethod>();
        }

        var stored = await _store.GetAsync(DefaultKeyPrefix + customerRef, ct);
        // A stored default counts only while it is still chargeable; otherwise the first
        // chargeable authorisation in Paystack's order is marked instead. For example, with
        // chargeable [A, B] and a stored default C that has expired, A is reported as the default,
        // so exactly one method carries the flag.
        var defaultCode = chargeable.Any(a => a.Code == stored) ? stored : chargeable[0].Code;

        return chargeable.Select(a => ToMethod(a, a.Code == defaultCode)).ToList();
    }

    public async Task SetDefaultAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        // The code's shape is checked before any call to Paystack.
        RequireAuthorizationCode(methodRef);

        PaystackCustomer customer = await FetchCustomerAsync(customerRef, ct);

        // The store is written only after this check, so a default always names a method that was
        // chargeable for this customer when it was set.
        if (!ChargeableOf(customer).Any(a => a.Code == methodRef))
        {
            throw new InvalidOperationException("Paystack: the method is not the customer's or cannot be charged, so it is not made the default.");
        }

        await _store.SetAsync(DefaultKeyPrefix + customerRef, methodRef, ct);
    }

    public async Task RemoveAsync(string customerRef, string methodRef, CancellationToken ct)
    {
        RequireAuthorizationCode(methodRef);

        PaystackCustomer customer = await FetchCustomerAsync(customerRef, ct);

        // Searches every authorisation, not only chargeable ones, so an expired card can still be
        // deactivated. A code the customer does not hold skips Paystack but still clears a
        // matching default below.
        if (customer.Authorizations.Any(a => string.Equals(a.Code, methodRef, StringComparison.Ordinal)))
        {
            await _api.DeactivateAuthorizationAsync(methodRef, ct);
        }

        var defaultKey = DefaultKeyPrefix + customerRef;
        var stored = await _store.GetAsync(defaultKey, ct);

        // The default is cleared only when it names the removed method; a different default stays
        // as it is.
        if (string.Equals(stored, methodRef, StringComparison.Ordinal))
        {
            await _store.RemoveAsync(defaultKey, ct);
        }
    }

    public async Task<StoredChargeResult> ChargeAsync(
        StoredChargeInstruction instruction,
        PaystackCurrency currency,
        PaystackSplit split,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // A zero or negative amount throws before Paystack is contacted.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);
        RequireAuthorizationCode(instruction.MethodRef);

        // Paystack does not make a charge idempotent, so a retried attempt is recognised by its reference and not charged again.
        var reference = PaystackReferences.ForStoredCharge(instruction.IdempotencyKey);

        // A transaction already held under this reference means an earlier attempt reached
        // Paystack, and its outcome is reported without charging again.
        PaystackTransaction attempted = await FindTransactionAsync(reference, ct);

        if (attempted is not null)
        {
            return ResultOf(attempted, reference);
        }

        PaystackCustomer customer = await FetchCustomerAsync(instruction.CustomerRef, ct);

        // Chargeability is checked again at charge time, so a card that has expired since it was
        // listed is declined without a charge attempt.
        var usable = ChargeableOf(customer).FirstOrDefault(a => a.Code == instruction.MethodRef);

        if (usable is null || !PaystackPayerEmails.IsValid(customer.Email))
        {
            return Declined;
        }

        PaystackTransaction attempt = await _api.ChargeAuthorizationAsync(
            customer.Email!,
            instruction.AmountMinor,
            instruction.MethodRef,
            reference,
            currency,
            split,
            ct);

        // A null answer from the charge call is treated as a decline.
        if (attempt is null)
        {
            _logger.LogWarning("Paystack refused the charge of a stored method");

            return Declined;
        }

        return ResultOf(attempt, reference);
    }

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct)
    {
        // The customer code is only checked for shape. The lookup goes by the reference derived
        // from the idempotency key alone.
        if (!PaystackIdentifiers.IsCustomerCode(customerRef))
        {
            throw new ArgumentException("The customer reference is not a Paystack customer code.", nameof(customerRef));
        }

        var reference = PaystackReferences.ForStoredCharge(idempotencyKey);
        PaystackTransaction attempt = await FindTransactionAsync(reference, ct);

        if (attempt is null)
        {
            // Not found: every other field is null.
            return new StoredChargeLookup(false, null, null, null, null, null);
        }

        StoredChargeResult result = ResultOf(attempt, reference);

        return new StoredChargeLookup(true, result.Outcome, result.TransactionId, result.AmountMinor, result.Currency, null);
    }

    /// <summary>
    /// The transaction Paystack holds under the reference, confirmed to be for that reference before it is believed.
    /// </summary>
    private async Task<PaystackTransaction> FindTransactionAsync(string reference, CancellationToken ct)
    {
        PaystackTransaction transaction = await _api.FindTransactionAsync(reference, ct);

        if (transaction is null)
        {
            return null;
        }

        // An answer for a different reference throws rather than being reported as this charge's
        // outcome.
        if (!transaction.IsFor(reference))
        {
            throw new InvalidOperationException("Paystack: the answer is not for the transaction that was asked for.");
        }

        return transaction;
    }

    private StoredChargeResult ResultOf(PaystackTransaction transaction, string reference)
    {
        switch (transaction.Status)
        {
            case PaystackTransactionStatus.Success:
                var minor = PaystackAmounts.ToMinor(transaction.Amount);
                PaystackCurrency currency = PaystackCurrencies.FromAlpha(transaction.Currency);

                // A success is reported only when the amount converts to minor units, the currency
                // is known and its code matches the returned text exactly (ordinal). Otherwise it
                // stays pending, so nothing is recorded as paid with a wrong amount or currency.
                if (minor is null || currency is null || !string.Equals(currency.Alpha, transaction.Currency, StringComparison.Ordinal))
                {
                    _logger.LogWarning(
                        "Paystack reports charge {Reference} as successful, but the answer carries no usable amount or currency, so it is kept pending",
                        reference);

                    return new StoredChargeResult(StoredChargeOutcome.Pending, null, null, null, null);
                }

                // On success the reference serves as the transaction id, and the currency is given
                // by its numeric code.
                return new StoredChargeResult(StoredChargeOutcome.Succeeded, reference, minor, currency.Numeric, null);

            case PaystackTransactionStatus.Failed:
            case PaystackTransactionStatus.Reversed:
                return Declined;

            // Every other status, including one this code does not know, is pending, so the caller
            // asks again rather than treating it as settled or declined.
            default:
                return new StoredChargeResult(StoredChargeOutcome.Pending, null, null, null, null);
        }
    }

    private async Task<PaystackCustomer> FetchCustomerAsync(string customerRef, CancellationToken ct)
    {
        if (!PaystackIdentifiers.IsCustomerCode(customerRef))
        {
            throw new ArgumentException("The customer reference is not a Paystack customer code.", nameof(customerRef));
        }

        PaystackCustomer customer = await _api.FindCustomerAsync(customerRef, ct)
                                    ?? throw new InvalidOperationException("Paystack does not know the customer.");

        // Guards against an answer about another customer, which would expose or charge that
        // customer's cards.
        if (!customer.IsFor(customerRef))
        {
            throw new InvalidOperationException("Paystack: the answer is not for the customer that was asked for.");
        }

        return customer;
    }

    private List<PaystackAuthorization> ChargeableOf(PaystackCustomer customer)
    {
        // The time is read once, so every authorisation in a call is judged against the same
        // instant.
        var now = _time.GetUtcNow();

        return customer.Authorizations.Where(a => a.IsChargeable(now)).ToList();
    }

    /// <summary>
    /// Every method is reported as a card and keeps Paystack's authorisation code as its reference.
    /// </summary>
    private static SavedMethod ToMethod(PaystackAuthorization authorization, bool isDefault) => new(
        authorization.Code,
        authorization.Brand,
        authorization.Last4,
        authorization.ExpiryMonth,
        authorization.ExpiryYear,
        isDefault)
    {
        Kind = SavedMethodKind.Card
    };

    private static void RequireAuthorizationCode(string methodRef)
    {
        if (!PaystackIdentifiers.IsAuthorizationCode(methodRef))
        {
            throw new ArgumentException("The method reference is not a Paystack authorization code.", nameof(methodRef));
        }
    }
}
