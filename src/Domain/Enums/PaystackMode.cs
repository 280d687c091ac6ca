namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// Paystack runs two sets of keys side by side.
internal enum PaystackMode
{
    /// <summary>
    /// An unset mode reads as 0, which is neither Test nor Live.
    /// </summary>
    Test = 1,
    Live = 2,
}
