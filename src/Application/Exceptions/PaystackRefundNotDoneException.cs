using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Application.Exceptions;

/// <summary>
/// Paystack gave its consent to a refund, but the refund has not reached a refunded state: it is still being processed,
/// or it did not go through.
/// </summary>
/// <remarks>
/// Its message carries no sensitive material, as it may end up in a log.
/// </remarks>
internal sealed class PaystackRefundNotDoneException : Exception
{
    /// <summary>
    /// The message names only the enum value. Status holds that same value for code that catches
    /// the exception.
    /// </summary>
    public PaystackRefundNotDoneException(PaystackRefundStatus status)
        : base($"Paystack refund was not confirmed: its status is {status}.")
    {
        Status = status;
    }

    /// <summary>
    /// The refund's status when what was read did not warrant a refund.
    /// </summary>
    public PaystackRefundStatus Status { get; }
}
