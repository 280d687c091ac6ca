/*
 * Names each refund status Paystack reports, numbered upward from one.
 */
namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// Paystack's refund statuses.
internal enum PaystackRefundStatus
{
    /// <summary>
    /// Zero, the enum's default value, matches no named status.
    /// </summary>
    Unknown = 1,
    Pending,
    Processing,
    Processed,
    Failed,
    NeedsAttention,
    Reversed,
}
