namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// Paystack's transaction statuses, kept in the plugin's own vocabulary.
internal enum PaystackTransactionStatus
{
    /// <summary>
    /// Starting at 1 leaves 0 unnamed, so an uninitialised value differs from Unknown.
    /// </summary>
    Unknown = 1,
    Success,
    Failed,
    Abandoned,
    Ongoing,
    Pending,
    Processing,
    Queued,
    Reversed,
}
