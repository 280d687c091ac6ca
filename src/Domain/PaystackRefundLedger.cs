using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// Which refunds on a transaction are this plugin's own, found by the merchant note the
// plugin puts on each refund it makes, and which of them count toward what the customer
// has had back.
internal static class PaystackRefundLedger
{
    // The merchant note the plugin puts on the refunds it makes.
    private const string Note = "Hostpanel refund";

    /// <summary>
    /// The text between the words and the refund id. A note written with any other lead no longer
    /// matches in FindEarlier, which compares notes ordinally.
    /// </summary>
    private const string ReferenceLead = ", reference ";

    // The note for a refund: the words alone when no refund id is given, otherwise the
    // words, the lead, then the id.
    public static string NoteFor(string? refundId)
    {
        if (refundId is null)
        {
            return Note;
        }

        // Null gives the bare note, but an empty or blank id throws rather than giving a note that
        // ends in the lead.
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        return $"{Note}{ReferenceLead}{refundId}";
    }

    // Whether the refund is under way or done, and so counts toward what the customer has
    // had back.
    public static bool Counts(PaystackRefund refund) => refund.Status is
        PaystackRefundStatus.Processing or
        PaystackRefundStatus.Processed or
        PaystackRefundStatus.NeedsAttention;

    // Whether the refund failed or was reversed, and so moved no money.
    public static bool DidNotStand(PaystackRefund refund) =>
        refund.Status is PaystackRefundStatus.Failed or PaystackRefundStatus.Reversed;

    // The earlier refund carrying the note: the first one that counts, or else the first
    // other one carrying it that did not fail or get reversed.
    public static PaystackRefund? FindEarlier(IReadOnlyList<PaystackRefund> refunds, string? refundId)
    {
        var note = NoteFor(refundId);
        var carried = refunds
            .Where(r => string.Equals(r.MerchantNote, note, StringComparison.Ordinal))
            .Where(r => !DidNotStand(r))
            .ToList();

        // Failed and reversed refunds were dropped above, so the fallback is one that is Pending
        // or Unknown. The result is null when no refund carries the note.
        return carried.FirstOrDefault(Counts) ?? carried.FirstOrDefault();
    }
}
