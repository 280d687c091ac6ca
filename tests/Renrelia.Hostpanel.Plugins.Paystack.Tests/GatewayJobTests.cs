/*
 * Drives each gateway job through the panel's plugin interfaces, against a harness that holds a
 * fake Paystack. The tests cover checkout, status reads, returns, refunds, refund state, stored
 * customers, saved cards, stored charges and webhooks. The fake is moved forward between calls
 * with Pay, SettleRefund and LetChargesSucceed, so the order of calls in each test matters. The
 * static helpers at the end are also imported by GatewayRuleTests, so changing their signatures
 * affects both classes.
 */
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;

namespace Renrelia.Hostpanel.Plugins.Paystack.Tests;

/// <summary>One test a job, each through the gateway as the panel calls it.</summary>
public class GatewayJobTests
{
    /// <summary>
    /// Every checkout and every ensured customer uses this one email, which is why ensuring a
    /// customer twice yields the same code.
    /// </summary>
    private const string Email = "ada@example.com";
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public void Currency_settings_give_the_code_and_the_accepted_currencies()
    {
        IPaymentPlugin single = new Harness(new() { ["currency"] = "GHS" }).Gateway;
        // The setting's value is "TRUE" in capitals, so all_currencies is read without regard to
        // case.
        IPaymentPlugin all = new Harness(new() { ["all_currencies"] = "TRUE" }).Gateway;

        // With one configured currency, CurrencyCode is its numeric code and only that code is
        // accepted. With all currencies on, the code falls back to 566, which the checkout below
        // holds as NGN.
        Assert.Equal("936", single.CurrencyCode);
        Assert.True(single.AcceptsCurrency("936"));
        Assert.False(single.AcceptsCurrency("566"));
        Assert.Equal("566", all.CurrencyCode);
        Assert.True(all.AcceptsCurrency("840"));
    }

    [Fact]
    public async Task Checkout_opens_a_paystack_session_with_the_configured_shape()
    {
        // The spaces after the commas are tolerated, but only card and bank reach the held
        // transaction for this saving checkout.
        var harness = new Harness(new() { ["channels"] = "card, bank, mobile_money", ["split_code"] = "SPL_abc123" });
        var customer = await EnsureCustomerAsync(harness);

        var session = await Checkout(harness, "INV-1", 250000, customer);

        Assert.Equal("INV-1", session.GatewayOrderId);
        Assert.StartsWith("https://checkout.paystack.com/", session.RedirectUrl);
        var held = harness.Paystack.Transaction("INV-1")!;
        Assert.Equal((250000L, "NGN"), (held.Amount, held.Currency));
        Assert.Equal(["card", "bank"], held.Channels);
        Assert.Equal("SPL_abc123", held.SplitCode);
        // The customer code rides in the transaction metadata under hostpanel_save_for, which is
        // how a paid card is later tied to that customer.
        Assert.Equal(customer, held.Metadata!["hostpanel_save_for"]!.GetValue<string>());
    }

    [Fact]
    public async Task Status_reads_unpaid_paid_and_unknown_payments()
    {
        var harness = new Harness();
        IPaymentPlugin payments = harness.Gateway;
        var customer = await EnsureCustomerAsync(harness);
        await Checkout(harness, "INV-2", 500000, customer);

        // Before the fake is paid, the read status is NotCompleted rather than Pending or
        // NotFound.
        Assert.Equal(GatewayPaymentState.NotCompleted, (await payments.GetStatusAsync("INV-2", None)).State);

        // Pay returns the authorization the fake created. Because the checkout asked to save, the
        // paid status carries it back as SavedMethod.
        var card = harness.Paystack.Pay("INV-2");
        var paid = await payments.GetStatusAsync("INV-2", None);
        Assert.Equal((GatewayPaymentState.Succeeded, "INV-2", 500000L, "566"),
            (paid.State, paid.TransactionId, paid.AmountMinor, paid.Currency));
        Assert.Equal(card.Code, paid.SavedMethod!.MethodRef);

        // A reference Paystack does not know gives NotFound.
        Assert.Equal(GatewayPaymentState.NotFound, (await payments.GetStatusAsync("INV-404", None)).State);
    }

    [Fact]
    public async Task Return_is_pending_when_it_names_another_reference_else_the_read_status()
    {
        var harness = new Harness();
        IPaymentReturnPlugin returns = harness.Gateway;
        await Checkout(harness, "INV-3", 1000);
        harness.Paystack.Pay("INV-3");

        // A return whose trxref names a different reference is answered Pending without being
        // trusted. The same reference given under the reference key is read and reports the real
        // state.
        var other = await returns.CompleteAsync("INV-3", new Dictionary<string, string> { ["trxref"] = "INV-9" }, None);
        var same = await returns.CompleteAsync("INV-3", new Dictionary<string, string> { ["reference"] = "INV-3" }, None);

        Assert.Equal(GatewayPaymentState.Pending, other.State);
        Assert.Equal(GatewayPaymentState.Succeeded, same.State);
    }

    [Fact]
    public async Task Refunds_are_made_and_a_retry_reports_the_earlier_one()
    {
        var harness = new Harness();
        IPaymentPlugin payments = harness.Gateway;
        await Checkout(harness, "INV-4", 5000);
        harness.Paystack.Pay("INV-4");

        // This refund has no instruction key, so it cannot be matched on retry. It leaves 4000 of
        // the 5000 refundable.
        var plain = await payments.RefundAsync("INV-4", 1000, None);
        // The rest of the payment: a second refund of it would be over what is left, and refused.
        var first = await payments.RefundAsync(new RefundInstruction("INV-4", 4000, "r-1"), None);
        // Repeating key r-1 finds the earlier refund through its merchant note and returns that
        // refund instead of starting another.
        var retried = await payments.RefundAsync(new RefundInstruction("INV-4", 4000, "r-1"), None);

        Assert.NotNull(plain);
        Assert.NotEqual(plain, first);
        Assert.Equal(first, retried);
    }

    [Fact]
    public async Task Refund_state_follows_the_refund_until_it_settles()
    {
        var harness = new Harness();
        IPaymentRefundStatePlugin refunds = harness.Gateway;
        await Checkout(harness, "INV-5", 5000);
        harness.Paystack.Pay("INV-5");
        var done = new RefundInstruction("INV-5", 1000, "r-done");
        var failing = new RefundInstruction("INV-5", 1000, "r-fail");

        // Two refunds of the same payment start side by side and both begin Pending. Their
        // references are numeric Paystack refund ids, which is why long.Parse works on them.
        var started = await refunds.StartRefundAsync(done, None);
        var other = await refunds.StartRefundAsync(failing, None);
        Assert.Equal(PaymentRefundState.Pending, started.State);
        Assert.Equal(PaymentRefundState.Pending, (await refunds.GetRefundStateAsync(done, started.Reference!, None)).State);

        // Settling in the fake is what moves the refund. The state read then maps processed to
        // Completed and failed to Failed, keeping each reference.
        harness.Paystack.SettleRefund(long.Parse(started.Reference!), "processed");
        harness.Paystack.SettleRefund(long.Parse(other.Reference!), "failed");

        Assert.Equal(PaymentRefundResult.Completed(started.Reference), await refunds.GetRefundStateAsync(done, started.Reference!, None));
        Assert.Equal(PaymentRefundResult.Failed(other.Reference), await refunds.GetRefundStateAsync(failing, other.Reference!, None));
    }

    [Fact]
    public async Task Ensuring_a_customer_twice_gives_one_customer_code()
    {
        var harness = new Harness();

        var first = await EnsureCustomerAsync(harness);
        var second = await EnsureCustomerAsync(harness);

        Assert.True(PaystackIdentifiers.IsCustomerCode(first));
        Assert.Equal(first, second);
    }

    [Fact]
    public async Task A_method_is_not_saved_on_its_own()
    {
        IStoredCredentialPlugin credentials = new Harness().Gateway;

        // A method cannot be saved apart from a payment. Beginning throws NotSupportedException,
        // and completing any session reports nothing saved, so cards are only saved through a
        // checkout with saveFor.
        await Assert.ThrowsAsync<NotSupportedException>(() => credentials.BeginSaveMethodAsync(new SaveMethodContext(), None));
        Assert.False((await credentials.CompleteSaveMethodAsync("session", None)).Saved);
    }

    [Fact]
    public async Task A_stored_card_is_charged_once_a_key_and_found_again()
    {
        var harness = new Harness();
        IStoredCredentialPlugin credentials = harness.Gateway;
        var (customer, card) = await SavedCardAsync(harness, "INV-6");

        // Charges are declined until the fake is told to let them succeed. A null currency is
        // allowed.
        var unpaid = await credentials.ChargeAsync(new StoredChargeInstruction(customer, card, 700, null, "renew-1"), None);
        harness.Paystack.LetChargesSucceed();
        var paid = await credentials.ChargeAsync(new StoredChargeInstruction(customer, card, 700, "566", "renew-2"), None);
        // The repeated key renew-2 gives the same result as the first charge, since the key fixes
        // the transaction reference.
        var again = await credentials.ChargeAsync(new StoredChargeInstruction(customer, card, 700, "566", "renew-2"), None);
        // The charge is found again by customer and key alone.
        var found = await credentials.FindChargeAsync(customer, "renew-2", None);

        Assert.Equal(StoredChargeOutcome.Declined, unpaid.Outcome);
        Assert.Equal((StoredChargeOutcome.Succeeded, 700L, "566"), (paid.Outcome, paid.AmountMinor, paid.Currency));
        Assert.Equal(paid, again);
        Assert.Equal(new StoredChargeLookup(true, StoredChargeOutcome.Succeeded, paid.TransactionId, 700, "566", null), found);
        Assert.False((await credentials.FindChargeAsync(customer, "renew-3", None)).Found);
    }

    [Fact]
    public async Task Saved_methods_are_listed_made_default_and_removed()
    {
        var harness = new Harness();
        IStoredCredentialPlugin credentials = harness.Gateway;
        // Both cards are saved for the same customer through separate checkouts. The first saved
        // becomes the default.
        var (customer, first) = await SavedCardAsync(harness, "INV-7");
        var (_, second) = await SavedCardAsync(harness, "INV-8");

        var listed = await credentials.ListMethodsAsync(customer, None);
        await credentials.SetDefaultMethodAsync(customer, second, None);
        var afterDefault = await credentials.ListMethodsAsync(customer, None);
        // Removing the default card makes the remaining card the default again.
        await credentials.RemoveMethodAsync(customer, second, None);
        var afterRemove = await credentials.ListMethodsAsync(customer, None);

        Assert.Equal([(first, true), (second, false)], listed.Select(m => (m.MethodRef, m.IsDefault)));
        Assert.All(listed, m => Assert.Equal(SavedMethodKind.Card, m.Kind));
        Assert.Equal([(first, false), (second, true)], afterDefault.Select(m => (m.MethodRef, m.IsDefault)));
        Assert.Equal([(first, true)], afterRemove.Select(m => (m.MethodRef, m.IsDefault)));
    }

    [Fact]
    public async Task A_signed_webhook_is_acknowledged_and_prompts_a_read_and_a_forged_one_is_refused()
    {
        IPluginEndpoints endpoints = new Harness().Gateway;
        var host = new RecordingHost();
        var body = """{"event":"charge.success","data":{"reference":"INV-10"}}""";

        // The signature is computed over the exact UTF-8 body bytes with the harness key. The
        // forged one uses another key, so it is refused with 400.
        var signed = await endpoints.HandleAsync(Webhook(body, PaystackWebhookSignature.Compute(Encoding.UTF8.GetBytes(body), Harness.Key), host), None);
        var forged = await endpoints.HandleAsync(Webhook(body, PaystackWebhookSignature.Compute(Encoding.UTF8.GetBytes(body), "sk_test_other"), host), None);

        Assert.Equal((200, "ok"), (signed.Status, Encoding.UTF8.GetString(signed.Body)));
        Assert.Equal(400, forged.Status);
        // Only the signed event led the host to read a status, and it read the reference named in
        // the event.
        Assert.Equal(["INV-10"], host.Reads);
    }

    /// <summary>
    /// A null signature sends no header at all. The host is passed through as an object for the
    /// gateway to call back.
    /// </summary>
    internal static PluginCall Webhook(string body, string? signature, object? host = null, string route = "/webhook") =>
        new(PluginArea.Gateway, PluginRouteMethod.Post, route,
            signature is null ? new Dictionary<string, IReadOnlyList<string>>() : new() { ["X-Paystack-Signature"] = [signature] },
            Encoding.UTF8.GetBytes(body), host);

    internal static async Task<string> EnsureCustomerAsync(Harness harness) =>
        (await ((IStoredCredentialPlugin)harness.Gateway).EnsureCustomerAsync(new CredentialCustomerContext(Email, "Ada"), None)).CustomerRef;

    /// <summary>
    /// Currency is left null so the configured one applies. Saving is asked for exactly when a
    /// customer code is given.
    /// </summary>
    internal static Task<PaymentSession> Checkout(Harness harness, string order, long amount, string? saveFor = null) =>
        ((IPaymentPlugin)harness.Gateway).CreatePaymentAsync(
            new PaymentInstruction(order, amount, null, Email, Harness.ReturnUrl, "Hosting", saveFor is not null, saveFor), None);

    private static async Task<(string Customer, string Card)> SavedCardAsync(Harness harness, string order)
    {
        var customer = await EnsureCustomerAsync(harness);
        await Checkout(harness, order, 1000, customer);
        // Paying the checkout saves the card, and its authorization code is the method reference
        // used afterwards.
        return (customer, harness.Paystack.Pay(order).Code);
    }
}
