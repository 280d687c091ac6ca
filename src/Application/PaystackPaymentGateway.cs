using System.Net.Http;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Paystack.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.Paystack.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application;

/// <summary>
/// Takes money online through Paystack and tells the panel how that went. The panel
/// sends a customer to Paystack's own checkout — a card number, a bank login or a
/// mobile-money pin is never handed to us and never reaches Hostpanel. When the
/// customer comes back, or Paystack reports what happened, the panel asks once more
/// for the plain answer: paid, still pending, or failed.
///
/// Cards a customer chose to save are charged, listed and removed through the
/// stored-credential calls.
/// </summary>
public sealed class PaystackPaymentGateway : PaymentGatewayBase, IStoredCredentialPlugin, IPaymentPlugin,
    IPaymentReturnPlugin, IPaymentRefundStatePlugin, IPluginEndpoints
{
    /// <summary>The plugin's stable name, the same string that appears in its config.xml.</summary>
    public const string PluginId = "paystack";

    private const string DefaultCurrency = "NGN";
    private const string TestModeName = "test";
    private const string LiveModeName = "live";

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly TimeProvider _time;
    private readonly IPluginStore _store;

    // Built from configuration on first use, because configuration is only
    // available once the panel has loaded the file.
    private PaystackClientOptions? _clientOptions;
    /// <summary>
    /// Cached with the options it was built from; both change only under _clientGate.
    /// </summary>
    private IPaystackApi? _client;

    /// <summary>
    /// What the panel uses. The HTTP client comes from the
    /// <see cref="IHttpClientFactory.CreateClient(string)"/> factory under the plugin's name.
    /// </summary>
    public PaystackPaymentGateway(IConfiguration configuration, ILogger<PaystackPaymentGateway> logger,
        IHttpClientFactory httpClientFactory, IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), TimeProvider.System, store) { }

    /// <summary>
    /// The seam the tests use: the HTTP client and the clock are handed in, whether
    /// the tests run the real code or a stand-in written by hand.
    /// </summary>
    internal PaystackPaymentGateway(IConfiguration configuration, ILogger<PaystackPaymentGateway> logger,
        HttpClient httpClient, TimeProvider time, IPluginStore store)
        : base(PluginId, configuration, logger)
    {
        _http = httpClient;
        _time = time;
        _store = store;
        // The helper shares the gateway's clock, so tests that hand in a TimeProvider control it
        // too.
        _pluginHttp = new PluginHttp(time);
    }

    // Two calls into the same plugin must never race when the client is rebuilt, so
    // rebuilding takes a lock.
    private readonly object _clientGate = new();

    /// <summary>The currency this plugin charges in, as its three-digit number: "566" for Nigeria.</summary>
    public string CurrencyCode => ConfiguredCurrency().Numeric;

    /// <summary>
    /// Whether <paramref name="currencyNumeric"/> is a currency this plugin takes.
    /// The panel stops an invoice before it is paid when this is false.
    /// </summary>
    public bool AcceptsCurrency(string currencyNumeric) =>
        AcceptedCurrencies(strict: false).Any(c => string.Equals(c.Numeric, currencyNumeric, StringComparison.Ordinal));

    /// <summary>
    /// Opens one Paystack checkout and says where to send the customer. The panel
    /// stores the returned <see cref="PaymentSession.GatewayOrderId"/> against the
    /// transaction and sends the customer to the returned address.
    /// </summary>
    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // A zero or negative amount is refused before a reference is made or Paystack is called.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(instruction.AmountMinor);

        var reference = PaystackReferences.ForPayment(instruction.OrderNumber);
        var currency = CurrencyOf(instruction.Currency);

        // Checked before any call to Paystack, so a missing email costs no request.
        if (!PaystackPayerEmails.IsValid(instruction.PayerEmail))
        {
            // Say so plainly; a confused "transaction rejected" is worse.
            throw new InvalidOperationException(
                "Paystack: the payment carries no payer email, which Paystack requires.");
        }
        // The check above is what this null-forgiving read relies on.
        var email = instruction.PayerEmail!;

        // A customer code is passed only when the customer asked to save the card and the
        // reference has the shape of a Paystack customer code; otherwise the checkout is made with
        // none.
        var customerCode = instruction.SavePaymentMethod && PaystackIdentifiers.IsCustomerCode(instruction.CustomerRef)
            ? instruction.CustomerRef!
            : null;
        // The configured channels are narrowed to the checkout currency.
        var options = new PaystackCheckoutOptions(
            PaystackChannels.ForCurrency(ConfiguredChannels(), currency), ConfiguredSplit(), customerCode);
        var client = CreateClient();
        var checkout = await client.InitializeAsync(instruction, reference, currency, email, options, ct);

        // The answer names a transaction and a checkout address. An answer that
        // names another transaction, or points away from Paystack, is not an answer
        // the panel can act on, and the customer must not be sent to it.
        if (!string.Equals(checkout.Reference, reference, StringComparison.Ordinal)
            || !PaystackCheckoutUrls.IsPaystack(checkout.AuthorizationUrl))
        {
            throw new InvalidOperationException(
                "Paystack: the answer names another transaction or a checkout address that is not a Paystack address.");
        }
        // This reference is the id the panel later hands to GetStatusAsync, CompleteAsync and the
        // refund calls.
        return new PaymentSession(reference, checkout.AuthorizationUrl);
    }

    /// <summary>
    /// Asks Paystack what became of the transaction the panel built. A reference
    /// Paystack does not know reads as not found.
    /// </summary>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        PaystackTransaction transaction;
        try
        {
            // Only a not-found failure becomes an answer here; every other failure reaches the
            // caller.
            transaction = await CreateClient().VerifyAsync(gatewayOrderId, ct);
        }
        catch (PaystackApiException ex) when (ex.Kind == PaystackFailureKind.NotFound)
        {
            // An id Paystack never saw is a live answer; the payment is simply not recorded.
            return PaystackTransactionStatusMapper.NotFound();
        }

        // The strict currency reading throws on an unusable setting rather than judging a paid
        // answer against no currency. The current time is passed as well.
        var reading = PaystackTransactionStatusMapper.Map(
            transaction, gatewayOrderId, AcceptedCurrencies(strict: true), _time.GetUtcNow());
        // This only logs; the status returned is whatever the reading holds.
        if (reading.PaidAnswerUnusable)
        {
            Logger.LogWarning("Paystack reports transaction {Reference} as successful, but the answer does not " +
                              "match the request or carries no usable amount or currency, so it is kept pending",
                gatewayOrderId);
        }
        return reading.Status;
    }

    /// <summary>
    /// Sends money back for a paid transaction and returns Paystack's refund id.
    /// </summary>
    public async Task<string?> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct) =>
        (await RefundCoreAsync(gatewayOrderId, amountMinor, refundId: null, ct)).Reference;

    /// <summary>
    /// The retry-safe form of <see cref="RefundAsync(string, long, CancellationToken)"/>.
    /// A refund made earlier under the same refund id is found and reported instead of
    /// being made a second time.
    /// </summary>
    public async Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);
        return (await RefundCoreAsync(instruction.GatewayOrderId, instruction.AmountMinor, instruction.RefundId, ct)).Reference;
    }

    /// <summary>
    /// Starts a refund and says whether Paystack completed it at once or it is still
    /// pending. A refund Paystack does not accept throws.
    /// </summary>
    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);

        var (reference, status) = await RefundCoreAsync(instruction.GatewayOrderId, instruction.AmountMinor, instruction.RefundId, ct);
        // Only Processed reads as completed. Any other status that the ledger counts is reported
        // as pending, under the same id.
        return status == PaystackRefundStatus.Processed
            ? PaymentRefundResult.Completed(reference)
            : PaymentRefundResult.Pending(reference);
    }

    /// <summary>
    /// Reads the current state of a refund by its Paystack id, checking that the
    /// answer is about that refund of this transaction.
    /// </summary>
    public async Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // Paystack refund ids are all ASCII digits, 0 to 9, so an empty id or anything else is
        // refused before any call.
        if (string.IsNullOrEmpty(gatewayReference) || !gatewayReference.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("The gateway reference is not a Paystack refund id.", nameof(gatewayReference));
        }

        var refund = await CreateClient().FetchRefundAsync(gatewayReference, ct);

        // An answer that names another refund, or another transaction, is not the
        // answer about this refund, and must not be read as its settled state.
        if (!string.Equals(refund.Id, gatewayReference, StringComparison.Ordinal)
            || (refund.TransactionReference is not null
                && !string.Equals(refund.TransactionReference, instruction.GatewayOrderId, StringComparison.Ordinal)))
        {
            throw new InvalidOperationException("Paystack: the answer is not for the refund that was asked for.");
        }

        // Failed and Reversed are final failures. Every other status, including one this plugin
        // does not know, stays pending so the panel asks again.
        return refund.Status switch
        {
            PaystackRefundStatus.Processed => PaymentRefundResult.Completed(gatewayReference),
            PaystackRefundStatus.Failed or PaystackRefundStatus.Reversed => PaymentRefundResult.Failed(gatewayReference),
            _ => PaymentRefundResult.Pending(gatewayReference),
        };
    }

    // Makes the refund, or reports the one already made under the same refund id.
    private async Task<(string Reference, PaystackRefundStatus Status)> RefundCoreAsync(
        string gatewayOrderId, long amountMinor, string? refundId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amountMinor);

        var client = CreateClient();

        // A refund that went through once is never made again: one already made
        // under this refund id is reported instead.
        if (refundId is not null)
        {
            // The lookup runs before the transaction is verified, so a retry reports the earlier
            // refund even if Paystack would now refuse a new one. The plain RefundAsync passes no
            // refund id, skips this step, and a repeated call makes a second refund.
            var earlier = PaystackRefundLedger.FindEarlier(
                await client.ListRefundsAsync(gatewayOrderId, ct), refundId);
            if (earlier is not null)
            {
                return EarlierReference(earlier, gatewayOrderId);
            }
        }

        // Only a successful payment of this very transaction is refunded.
        var transaction = await client.VerifyAsync(gatewayOrderId, ct);
        // Both the reference in the answer and a successful outcome are required; a pending or
        // failed payment is not refunded.
        if (!transaction.IsFor(gatewayOrderId) || !PaystackTransactionStatusMapper.IsSuccessful(transaction))
        {
            throw new InvalidOperationException(
                "Paystack: the transaction has no successful payment to refund.");
        }

        // The note is built from the refund id, or from null for the plain form.
        var refund = await client.CreateRefundAsync(gatewayOrderId, amountMinor, PaystackRefundLedger.NoteFor(refundId), ct);

        // A refund Paystack did not accept is reported as not done.
        if (string.IsNullOrEmpty(refund.Id) || !PaystackRefundLedger.Counts(refund))
        {
            Logger.LogWarning("Paystack refund of transaction {Reference} ended with status {Status}",
                gatewayOrderId, refund.Status);
            throw new PaystackRefundNotDoneException(refund.Status);
        }
        return (refund.Id, refund.Status);
    }

    // An earlier refund that still counts is reported with its id; one that does not
    // is refused, and no second refund is made.
    private (string Reference, PaystackRefundStatus Status) EarlierReference(PaystackRefund earlier, string gatewayOrderId)
    {
        // The same rule as for a new refund: an earlier one with no id, or one that does not
        // count, blocks a second attempt rather than letting one through.
        if (string.IsNullOrEmpty(earlier.Id) || !PaystackRefundLedger.Counts(earlier))
        {
            Logger.LogWarning(
                "Paystack holds a refund of transaction {Reference} for this refund id with status {Status}, " +
                "so no second refund is made", gatewayOrderId, earlier.Status);
            throw new PaystackRefundNotDoneException(earlier.Status);
        }
        // The check above ruled out a null or empty id.
        return (earlier.Id!, earlier.Status);
    }

    /// <summary>
    /// Reads the customer's return from Paystack. A return that names another
    /// transaction is left pending; otherwise the transaction is verified.
    /// </summary>
    public async Task<GatewayPaymentStatus> CompleteAsync(
        string gatewayOrderId, IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        ArgumentNullException.ThrowIfNull(returnParameters);

        // A return that names another reference than the one asked for is not read.
        foreach (var name in ReturnReferenceNames)
        {
            // A parameter that is absent is no objection; only one that is present and differs,
            // compared case-sensitively, stops the read.
            if (returnParameters.TryGetValue(name, out var value)
                && !string.Equals(value, gatewayOrderId, StringComparison.Ordinal))
            {
                Logger.LogWarning("The return of a Paystack payment named another transaction, so it was not read");
                // Pending rather than failed, because a mismatched return proves nothing about the
                // real transaction, and the panel may still ask again.
                return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, "Pending");
            }
        }

        // The status always comes from Paystack; the return parameters only decide whether it is
        // asked.
        return await GetStatusAsync(gatewayOrderId, ct);
    }

    /// <summary>
    /// Hands back the Paystack customer this panel's customer is known by, creating
    /// one when needed.
    /// </summary>
    public async Task<CredentialCustomerResult> EnsureCustomerAsync(
        CredentialCustomerContext context, CancellationToken ct) =>
        await StoredCredentials().EnsureCustomerAsync(context, ct);

    /// <summary>
    /// Not supported: Paystack stores a card on the transaction that paid it, so it
    /// is saved within a payment rather than through a session of its own.
    /// </summary>
    public Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct) =>
        throw new NotSupportedException("Paystack stores a card only within a payment, not on its own.");

    /// <summary>
    /// Has nothing to finish, as no save session is ever begun; reports nothing saved.
    /// </summary>
    public Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct) =>
        Task.FromResult(new SavedMethodResult(false));

    /// <summary>
    /// Charges a card the customer saved earlier, in the payment's currency.
    /// </summary>
    public async Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        var currency = CurrencyOf(instruction.Currency);
        return await StoredCredentials().ChargeAsync(instruction, currency, ConfiguredSplit(), ct);
    }

    public async Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct) =>
        await StoredCredentials().FindChargeAsync(customerRef, idempotencyKey, ct);

    public async Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct) =>
        await StoredCredentials().ListAsync(customerRef, ct);

    /// <summary>
    /// Makes one saved card the customer's default.
    /// </summary>
    public async Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct) =>
        await StoredCredentials().SetDefaultAsync(customerRef, methodRef, ct);

    /// <summary>
    /// Removes one saved card of the customer.
    /// </summary>
    public async Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct) =>
        await StoredCredentials().RemoveAsync(customerRef, methodRef, ct);

    /// <summary>
    /// A new object for each call. Only the client, cached above, is shared between them.
    /// </summary>
    private PaystackStoredCredentials StoredCredentials() => new(CreateClient(), _store, _time, Logger);

    /// <summary>
    /// Hands Paystack's incoming calls to the webhook endpoint, which is given the
    /// configured API key.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // The key is read with GetConfig, not Require, so the endpoint may receive an empty or
        // missing key. A new endpoint is made for each call.
        var endpoint = new PaystackWebhookEndpoint(GetConfig(PaystackConfigKeys.ApiKey), Logger);
        return await endpoint.HandleAsync(call, ct);
    }

    /// <summary>
    /// Builds the client on first use and again when the API key changes.
    /// </summary>
    private IPaystackApi CreateClient()
    {
        // The mode is read before the key, so a bad 'mode' setting is reported even when 'api_key'
        // is missing.
        var mode = ConfiguredMode();
        var apiKey = Require(PaystackConfigKeys.ApiKey);

        // A key must belong to the configured mode: a test key for test, a live key
        // for live.
        if (!PaystackApiKeys.Suits(mode, apiKey))
        {
            // The message names the prefixes and the mode, never the key itself.
            throw new InvalidOperationException(
                $"Paystack: the 'api_key' setting does not match the 'mode' " +
                $"setting ({mode}): a test key starts with {PaystackApiKeys.TestPrefix} and a live key with " +
                $"{PaystackApiKeys.LivePrefix}.");
        }

        var options = new PaystackClientOptions(apiKey);
        lock (_clientGate)
        {
            // The client is rebuilt only when the options differ, so calls with unchanged settings
            // share one client. Mode is not in the options; the key check above ties it to the
            // key.
            if (_client is null || _clientOptions is null || !_clientOptions.SameAs(options))
            {
                _client = new PaystackApiClient(_http, options, Logger, _pluginHttp);
                _clientOptions = options;
            }
            return _client;
        }
    }

    private PaystackMode ConfiguredMode()
    {
        var configured = GetConfig(PaystackConfigKeys.Mode);
        // A blank setting means test. The names are compared exactly, so "Test" or "LIVE" throws.
        return string.IsNullOrWhiteSpace(configured)
            ? PaystackMode.Test
            : configured switch
            {
                TestModeName => PaystackMode.Test,
                LiveModeName => PaystackMode.Live,
                _ => throw new InvalidOperationException(
                    $"Paystack: the 'mode' setting must be '{TestModeName}' or '{LiveModeName}'.")
            };
    }

    private PaystackCurrency ConfiguredCurrency()
    {
        // One currency is configured; NGN is what this plugin takes when nothing is
        // said.
        var alpha = GetConfig(PaystackConfigKeys.Currency);
        // The setting is trimmed before lookup. The error names the trimmed value.
        var currency = string.IsNullOrWhiteSpace(alpha) ? DefaultCurrency : alpha.Trim();
        return PaystackCurrencies.FromAlpha(currency)
               ?? throw new InvalidOperationException(
                   $"Paystack: '{currency}' is not a currency this plugin charges in.");
    }

    /// <summary>
    /// The currencies this plugin takes: every Paystack currency when 'all_currencies'
    /// is true, otherwise the configured one.
    /// </summary>
    private IReadOnlyList<PaystackCurrency> AcceptedCurrencies(bool strict)
    {
        // bool.TryParse takes "true" in any letter case. An empty, missing or unparseable value
        // falls back to the single configured currency.
        if (bool.TryParse(GetConfig(PaystackConfigKeys.AllCurrencies), out var all) && all)
        {
            return PaystackCurrencies.All;
        }

        // The strict reading throws on an unusable currency setting; the lenient one
        // then takes no currency at all.
        if (strict)
        {
            return new[] { ConfiguredCurrency() };
        }
        var alpha = GetConfig(PaystackConfigKeys.Currency);
        // The lenient reading never throws: an unusable 'currency' setting yields no currency at
        // all, so AcceptsCurrency answers false for every number instead of failing the panel's
        // check.
        return PaystackCurrencies.FromAlpha(string.IsNullOrWhiteSpace(alpha) ? DefaultCurrency : alpha.Trim()) is { } currency
            ? new[] { currency }
            : Array.Empty<PaystackCurrency>();
    }

    /// <summary>
    /// The currency the panel records with a payment, checked against the set it was
    /// said to take. A number outside that set is not money this account takes.
    /// </summary>
    private PaystackCurrency CurrencyOf(string? currencyNumeric)
    {
        // With no number recorded the configured currency is used, even when 'all_currencies' is
        // on. A recorded number must be in the strict set.
        return currencyNumeric is null
            ? ConfiguredCurrency()
            : AcceptedCurrencies(strict: true).FirstOrDefault(c => string.Equals(c.Numeric, currencyNumeric, StringComparison.Ordinal))
              ?? throw new InvalidOperationException("Paystack: the plugin does not charge in the currency of the payment.");
    }

    /// <summary>
    /// The channels to offer, as read from the 'channels' setting.
    /// </summary>
    private IReadOnlyList<PaystackChannel> ConfiguredChannels()
    {
        try
        {
            return PaystackChannels.Parse(GetConfig(PaystackConfigKeys.Channels));
        }
        catch (FormatException ex)
        {
            // Only a FormatException is restated with the setting's name; any other exception
            // passes through as thrown.
            throw new InvalidOperationException($"Paystack: the 'channels' setting is not usable. {ex.Message}");
        }
    }

    // How the 'split_code' and 'subaccount' settings are read, naming those settings
    // when one is not usable. The shape and its evidence are the domain's.
    private PaystackSplit ConfiguredSplit()
    {
        try
        {
            return PaystackSplit.Read(GetConfig(PaystackConfigKeys.SplitCode), GetConfig(PaystackConfigKeys.Subaccount));
        }
        catch (FormatException ex)
        {
            // As with channels, only a FormatException is restated, naming both settings.
            throw new InvalidOperationException(
                $"Paystack: the 'split_code' and 'subaccount' settings are not usable. {ex.Message}");
        }
    }

    private string Require(string key)
    {
        var value = GetConfig(key);
        // A value that is only whitespace counts as missing. A usable value is returned untrimmed.
        return string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException($"Paystack: '{key}' setting is required.") : value;
    }

    // The return parameters in which Paystack may name the transaction reference.
    private static readonly string[] ReturnReferenceNames = { "reference", "trxref" };
}
