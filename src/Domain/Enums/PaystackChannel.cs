namespace Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

// Paystack's payment channels: the values its `channels` request parameter takes.
internal enum PaystackChannel
{
    /// <summary>
    /// Numbering starts at 1, so a default value (0) names no channel.
    /// </summary>
    Card = 1,
    Bank = 2,
    ApplePay = 3,
    Ussd = 4,
    Qr = 5,
    MobileMoney = 6,
    BankTransfer = 7,
    Eft = 8,
    CapitecPay = 9,
    PayAttitude = 10,
}
