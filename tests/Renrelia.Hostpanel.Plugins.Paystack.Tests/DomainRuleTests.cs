/*
 * Checks the payment domain's pure rules directly, without a gateway or a fake Paystack. The rules
 * covered are reference and identifier shapes, amount conversion, the refund ledger's matching of
 * earlier refunds, and when a saved card may still be charged.
 */
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Tests;

/// <summary>The domain's rules: references, identifiers, amounts, the refund ledger and card expiry.</summary>
public class DomainRuleTests
{
    [Fact]
    public void References_identifiers_and_amounts_take_only_their_own_shape()
    {
        Assert.True(PaystackReferences.IsValid("INV-1.a=b"));
        Assert.False(PaystackReferences.IsValid("INV_1"));
        // A 65-character reference is refused, so the accepted length stops below 65.
        Assert.False(PaystackReferences.IsValid(new string('a', 65)));
        // The stored-charge reference is derived from the idempotency key, so it is the same for
        // equal keys, differs for different keys, and is always hp-sc- followed by 40 lowercase
        // hex digits.
        var charge = PaystackReferences.ForStoredCharge("renew-1");
        Assert.Equal(charge, PaystackReferences.ForStoredCharge("renew-1"));
        Assert.NotEqual(charge, PaystackReferences.ForStoredCharge("renew-2"));
        Assert.Matches("^hp-sc-[0-9a-f]{40}$", charge);
        Assert.Throws<ArgumentException>(() => PaystackReferences.ForStoredCharge(new string('k', 65)));

        // A customer code body of 60 characters after CUS_ passes and 61 fails. An empty body, an
        // underscore inside the body or a lowercase prefix also fails.
        Assert.True(PaystackIdentifiers.IsCustomerCode("CUS_" + new string('a', 60)));
        Assert.False(PaystackIdentifiers.IsCustomerCode("CUS_" + new string('a', 61)));
        Assert.False(PaystackIdentifiers.IsCustomerCode("CUS_"));
        Assert.False(PaystackIdentifiers.IsCustomerCode("CUS_ab_1"));
        Assert.False(PaystackIdentifiers.IsCustomerCode("cus_ab1"));
        Assert.False(PaystackIdentifiers.IsAuthorizationCode("CUS_ab1"));

        Assert.Equal(1500L, PaystackAmounts.ToMinor(1500m));
        // Only a whole, positive amount that fits converts. Fractions, zero, negatives, null and
        // decimal.MaxValue all give null.
        Assert.All(new decimal?[] { 15.5m, 0m, -3m, null, decimal.MaxValue }, a => Assert.Null(PaystackAmounts.ToMinor(a)));
    }

    [Fact]
    public void The_ledger_finds_the_earlier_refund_that_still_stands()
    {
        var note = PaystackRefundLedger.NoteFor("r-1");
        PaystackRefund Refund(string id, PaystackRefundStatus status, string merchantNote) => new(id, status, merchantNote);

        Assert.Equal("Hostpanel refund", PaystackRefundLedger.NoteFor(null));
        Assert.Equal("Hostpanel refund, reference r-1", note);
        Assert.Throws<ArgumentException>(() => PaystackRefundLedger.NoteFor(" "));
        // Refund 4's note is for r-10, so it must not match r-1 merely by sharing its start.
        var refunds = new[]
        {
            Refund("1", PaystackRefundStatus.Failed, note),
            Refund("2", PaystackRefundStatus.Pending, note),
            Refund("3", PaystackRefundStatus.NeedsAttention, note),
            Refund("4", PaystackRefundStatus.Processed, PaystackRefundLedger.NoteFor("r-10")),
        };
        // Failed refund 1 does not stand. Among the matching refunds that still stand, 3 is chosen
        // over 2.
        Assert.Equal("3", PaystackRefundLedger.FindEarlier(refunds, "r-1")?.Id);
        Assert.Equal("2", PaystackRefundLedger.FindEarlier(refunds[..2], "r-1")?.Id);
        // A reversed refund does not stand either, and a null reference never finds anything.
        Assert.Null(PaystackRefundLedger.FindEarlier([Refund("5", PaystackRefundStatus.Reversed, note)], "r-1"));
        Assert.Null(PaystackRefundLedger.FindEarlier(refunds, null));
    }

    [Fact]
    public void A_card_is_chargeable_through_its_expiry_month_when_reusable()
    {
        var card = new PaystackAuthorization("AUTH_abc1", true, PaystackChannel.Card, "visa", "4081", 3, 2025);
        // The card expires 3/2025, so it is chargeable through the last minute of March 2025 UTC
        // and not from 1 April.
        var lastDay = new DateTimeOffset(2025, 3, 31, 23, 59, 0, TimeSpan.Zero);

        Assert.True(card.IsChargeable(lastDay));
        Assert.False(card.IsChargeable(lastDay.AddMinutes(1)));
        // An expiry month outside 1 to 12 is not read as a past expiry, so this card still passes
        // five years on.
        Assert.True((card with { ExpiryMonth = 13 }).IsChargeable(lastDay.AddYears(5)));
        Assert.False((card with { Reusable = false }).IsChargeable(lastDay));
        Assert.False((card with { Channel = PaystackChannel.Bank }).IsChargeable(lastDay));
        // A code without the AUTH_ prefix fails, even when the card is otherwise reusable.
        Assert.False((card with { Code = "abc1" }).IsChargeable(lastDay));
    }
}
