/*
 * Covers the rules the gateway's jobs rest on: settings that are refused, requests checked before
 * any call to Paystack, when a paid answer is trusted, refund retries, stored credential ownership
 * and expiry, and which webhook calls are read. It reuses the checkout, customer and webhook
 * helpers of GatewayJobTests through a static import. Several tests also assert that the fake
 * Paystack holds no transaction afterwards, which proves a refusal happened before anything was
 * sent.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Paystack.Application;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using static Renrelia.Hostpanel.Plugins.Paystack.Tests.GatewayJobTests;

namespace Renrelia.Hostpanel.Plugins.Paystack.Tests;

/// <summary>The settings, request checks and refusals the gateway's jobs rest on.</summary>
public class GatewayRuleTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Settings_that_cannot_be_used_are_refused_naming_the_setting()
    {
        // Each case pairs an unusable setting with the quoted text its refusal must contain. For a
        // currency the quoted text is the value 'EUR' rather than the setting name. Mode "Test"
        // fails where "TRUE" passed for all_currencies, so mode is matched with case. A split code
        // and a subaccount together are refused as 'split_code', and a subaccount shaped like SPL_
        // is refused.
        var cases = new (Dictionary<string, string?> Settings, string Named)[]
        {
            (new() { ["mode"] = "live" }, "'mode'"),
            (new() { ["mode"] = "Test" }, "'mode'"),
            (new() { ["api_key"] = " " }, "'api_key'"),
            (new() { ["currency"] = "EUR" }, "'EUR'"),
            (new() { ["channels"] = "card,crypto" }, "'channels'"),
            (new() { ["split_code"] = "SPL_abc", ["subaccount"] = "ACCT_abc" }, "'split_code'"),
            (new() { ["subaccount"] = "SPL_abc" }, "'subaccount'"),
        };

        foreach (var (settings, named) in cases)
        {
            var harness = new Harness(settings);
            // The settings are only checked when a job runs, so the refusal surfaces at checkout
            // as an InvalidOperationException.
            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => Checkout(harness, "INV-1", 5000));
            Assert.Contains(named, refusal.Message);
            Assert.Null(harness.Paystack.Transaction("INV-1"));
        }

        // An unusable currency makes AcceptsCurrency answer false rather than throw, while
        // CurrencyCode throws.
        IPaymentPlugin unusable = new Harness(new() { ["currency"] = "EUR" }).Gateway;
        Assert.False(unusable.AcceptsCurrency("978"));
        Assert.Throws<InvalidOperationException>(() => unusable.CurrencyCode);
    }

    [Fact]
    public async Task A_checkout_is_refused_before_paystack_for_a_bad_amount_order_email_or_currency()
    {
        var harness = new Harness();
        IPaymentPlugin payments = harness.Gateway;
        PaymentInstruction Instruction(string order, long amount, string? currency, string? email) =>
            new(order, amount, currency, email, Harness.ReturnUrl);

        // A zero amount is out of range, and an order reference with a space is an argument error.
        // An email with a display name, or a currency outside the single configured one, is
        // refused as an invalid operation.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => payments.CreatePaymentAsync(Instruction("INV-1", 0, null, "a@b.co"), None));
        await Assert.ThrowsAsync<ArgumentException>(() => payments.CreatePaymentAsync(Instruction("INV 1", 100, null, "a@b.co"), None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.CreatePaymentAsync(Instruction("INV-1", 100, null, "Ada <a@b.co>"), None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.CreatePaymentAsync(Instruction("INV-1", 100, "840", "a@b.co"), None));
        Assert.Null(harness.Paystack.Transaction("INV-1"));

        // With all currencies on and card among the channels in any order, a checkout in 936 is
        // opened.
        IPaymentPlugin all = new Harness(new() { ["all_currencies"] = "true", ["channels"] = "bank,mobile_money,card" }).Gateway;
        await all.CreatePaymentAsync(Instruction("INV-2", 100, "936", "a@b.co"), None);
    }

    [Fact]
    public async Task A_paid_answer_is_trusted_only_in_an_accepted_currency_and_keeps_a_card_only_when_asked()
    {
        var harness = new Harness(new() { ["all_currencies"] = "true" });
        IPaymentPlugin payments = harness.Gateway;
        // An explicit 840 currency is accepted only because all_currencies is on. No save is asked
        // for, so the paid status later carries no SavedMethod.
        await payments.CreatePaymentAsync(new PaymentInstruction("INV-1", 900, "840", "a@b.co", Harness.ReturnUrl), None);
        harness.Paystack.Pay("INV-1");

        var paid = await payments.GetStatusAsync("INV-1", None);
        // Settings are read on each call, so turning all currencies off makes the same paid
        // transaction read as NotCompleted with no amount.
        harness.Configuration["all_currencies"] = "false";
        var untrusted = await payments.GetStatusAsync("INV-1", None);

        Assert.Equal((GatewayPaymentState.Succeeded, 900L, "840", null), (paid.State, paid.AmountMinor, paid.Currency, paid.SavedMethod));
        Assert.Equal((GatewayPaymentState.NotCompleted, null), (untrusted.State, untrusted.AmountMinor));
        // Only the paid answer in a currency not accepted is flagged for the gateway's warning.
        var paidInUsd = new PaystackTransaction("INV-1", PaystackTransactionStatus.Success, "USD", 900m);
        // The mapper flags a paid answer as unusable when its currency, USD here, has no entry in
        // the accepted list. With USD mapped to 840 it is usable.
        Assert.Equal((false, true), (
            PaystackTransactionStatusMapper.Map(paidInUsd, "INV-1", [new("USD", "840")], harness.Time.GetUtcNow()).PaidAnswerUnusable,
            PaystackTransactionStatusMapper.Map(paidInUsd, "INV-1", [], harness.Time.GetUtcNow()).PaidAnswerUnusable));
    }

    [Fact]
    public async Task A_failed_refund_lets_a_retry_refund_and_an_unpaid_payment_is_not_refunded()
    {
        var harness = new Harness();
        IPaymentRefundStatePlugin refunds = harness.Gateway;
        var instruction = new RefundInstruction("INV-1", 1000, "r-1");
        await Checkout(harness, "INV-1", 5000);

        // A refund of a payment that is not yet paid is refused before anything is started.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refunds.StartRefundAsync(instruction, None));

        harness.Paystack.Pay("INV-1");
        var failed = await refunds.StartRefundAsync(instruction, None);
        // A reversed refund no longer stands in the ledger, so retrying key r-1 starts a new
        // refund with a different reference.
        harness.Paystack.SettleRefund(long.Parse(failed.Reference!), "reversed");
        var retried = await refunds.StartRefundAsync(instruction, None);

        Assert.NotEqual(failed.Reference, retried.Reference);
        // A refund reference must be numeric, and it must belong to the instruction's order; INV-2
        // is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => refunds.GetRefundStateAsync(instruction, "12a", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            refunds.GetRefundStateAsync(instruction with { GatewayOrderId = "INV-2" }, retried.Reference!, None));
    }

    [Fact]
    public async Task Stored_credentials_refuse_what_is_not_the_customers_or_no_longer_chargeable()
    {
        var harness = new Harness();
        IStoredCredentialPlugin credentials = harness.Gateway;
        var customer = await EnsureCustomerAsync(harness);
        // A customer needs an email but not a name, so this second customer is made without one.
        var other = (await credentials.EnsureCustomerAsync(new CredentialCustomerContext("b@b.co", null), None)).CustomerRef;
        await Checkout(harness, "INV-1", 5000, customer);
        var card = harness.Paystack.Pay("INV-1").Code;
        harness.Paystack.LetChargesSucceed();

        await Assert.ThrowsAsync<ArgumentException>(() => credentials.EnsureCustomerAsync(new CredentialCustomerContext(null, "Ada"), None));
        // A customer reference must have the customer code shape, so an email is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => credentials.ListMethodsAsync("ada@example.com", None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => credentials.SetDefaultMethodAsync(other, card, None));
        // A card used for another customer is not charged for them but declined, while making it
        // their default throws.
        var elsewhere = await credentials.ChargeAsync(new StoredChargeInstruction(other, card, 100, null, "k-1"), None);
        Assert.Equal(StoredChargeOutcome.Declined, elsewhere.Outcome);

        // About three years on, the card's expiry has passed. It drops from the list, and the
        // charge is declined before any transaction is opened under the key's reference.
        harness.Time.Advance(TimeSpan.FromDays(3 * 366));
        Assert.Empty(await credentials.ListMethodsAsync(customer, None));
        var expired = await credentials.ChargeAsync(new StoredChargeInstruction(customer, card, 100, null, "k-2"), None);
        Assert.Equal(StoredChargeOutcome.Declined, expired.Outcome);
        Assert.Null(harness.Paystack.Transaction(PaystackReferences.ForStoredCharge("k-2")));
    }

    [Fact]
    public async Task The_webhook_reads_only_signed_events_on_its_route_and_refuses_the_rest()
    {
        IPluginEndpoints endpoints = new Harness().Gateway;
        // With an empty API key no signature can be checked, so even a correctly signed body is
        // refused.
        IPluginEndpoints keyless = new Harness(new() { ["api_key"] = "" }).Gateway;
        var host = new RecordingHost();
        string Sign(string body) => PaystackWebhookSignature.Compute(Encoding.UTF8.GetBytes(body), Harness.Key);
        async Task<int> Send(IPluginEndpoints to, string body, string? signature = null, string route = "/webhook") =>
            (await to.HandleAsync(Webhook(body, signature ?? Sign(body), host, route), None)).Status;
        // For a refund event the read uses transaction_reference, the payment INV-2, not the
        // refund's own reference.
        var refund = """{"event":"refund.processed","data":{"reference":"INV-9","transaction_reference":"INV-2"}}""";
        // A body padded past 256 KiB is refused.
        var big = """{"event":"charge.success","data":{"reference":"INV-3","pad":"PAD"}}""".Replace("PAD", new string('x', 256 * 1024));
        // A lowercase header name carrying two signature values is refused as a whole.
        var twice = Webhook(refund, Sign(refund), host) with
        {
            Headers = new Dictionary<string, IReadOnlyList<string>> { ["x-paystack-signature"] = [Sign(refund), Sign(refund)] },
        };

        Assert.Equal(404, await Send(endpoints, refund, route: "/webhooks"));
        Assert.Equal(400, await Send(keyless, refund));
        // The signature is compared as lowercase hex, so the uppercase form fails.
        Assert.Equal(400, await Send(endpoints, refund, Sign(refund).ToUpperInvariant()));
        Assert.Equal(400, (await endpoints.HandleAsync(twice, None)).Status);
        Assert.Equal(400, await Send(endpoints, big));
        Assert.Equal(400, await Send(endpoints, "[1,2]"));
        // An event name in other case, or an invalid reference, is still acknowledged with 200 but
        // prompts no read, so INV-2 is the only read recorded.
        Assert.Equal(200, await Send(endpoints, """{"event":"Charge.Success","data":{"reference":"INV-4"}}"""));
        Assert.Equal(200, await Send(endpoints, """{"event":"charge.success","data":{"reference":"INV 5"}}"""));
        Assert.Equal(200, await Send(endpoints, refund));
        Assert.Equal(["INV-2"], host.Reads);
    }
}
