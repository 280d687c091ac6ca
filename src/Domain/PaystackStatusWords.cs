using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// The words Paystack puts a state in, and the state each one reads as.
//
// One place for them, so every reading of a transaction or a refund uses the same words.
// A word reads one way on a refund and another on a transaction, and an unknown word reads
// Unknown on both.
internal static class PaystackStatusWords
{
    // A payment that went through.
    public const string SuccessWord = "success";

    // A payment or refund that failed.
    public const string FailedWord = "failed";

    // The word for a payment begun in the checkout and never completed there.
    public const string AbandonedWord = "abandoned";

    // A payment still going on with the buyer.
    public const string OngoingWord = "ongoing";

    // A payment or refund that may still succeed or fail.
    public const string PendingWord = "pending";

    // A payment or refund being processed.
    public const string ProcessingWord = "processing";

    // A payment Paystack has queued up but not yet begun to process.
    public const string QueuedWord = "queued";

    // A payment or refund Paystack reversed.
    public const string ReversedWord = "reversed";

    // A refund the bank has carried out.
    public const string ProcessedWord = "processed";

    // A refund that needs an admin to act before it completes.
    public const string NeedsAttentionWord = "needs-attention";

    // What a transaction state word reads as.
    public static PaystackTransactionStatus ToTransactionStatus(string? word) => word switch
    {
        SuccessWord => PaystackTransactionStatus.Success,
        FailedWord => PaystackTransactionStatus.Failed,
        AbandonedWord => PaystackTransactionStatus.Abandoned,
        OngoingWord => PaystackTransactionStatus.Ongoing,
        PendingWord => PaystackTransactionStatus.Pending,
        ProcessingWord => PaystackTransactionStatus.Processing,
        QueuedWord => PaystackTransactionStatus.Queued,
        ReversedWord => PaystackTransactionStatus.Reversed,
        _ => PaystackTransactionStatus.Unknown,
    };

    // What a refund state word reads as.
    public static PaystackRefundStatus ToRefundStatus(string? word) => word switch
    {
        PendingWord => PaystackRefundStatus.Pending,
        ProcessingWord => PaystackRefundStatus.Processing,
        ProcessedWord => PaystackRefundStatus.Processed,
        FailedWord => PaystackRefundStatus.Failed,
        ReversedWord => PaystackRefundStatus.Reversed,
        NeedsAttentionWord => PaystackRefundStatus.NeedsAttention,
        _ => PaystackRefundStatus.Unknown,
    };
}
