/*
 * Maps each checkout channel to the word Paystack uses for it and to the currencies it is limited
 * to. Parse reads a comma-separated setting through FromWord into a list with no repeats.
 * ForCurrency then narrows a list to one currency through the same table, and WireWord turns a
 * channel back into its word.
 */
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

internal static class PaystackChannels
{
    private const char Separator = ',';

    /// <summary>
    /// A null currency array means the channel is kept for any currency; otherwise it is kept only
    /// for the listed alphabetic codes.
    /// </summary>
    private static readonly Dictionary<PaystackChannel, (string Word, string[]? Currencies)> Table = new()
    {
        [PaystackChannel.Card] = ("card", null),
        [PaystackChannel.ApplePay] = ("apple_pay", null),
        [PaystackChannel.Bank] = ("bank", ["NGN"]),
        [PaystackChannel.Ussd] = ("ussd", ["NGN"]),
        [PaystackChannel.Qr] = ("qr", ["NGN"]),
        [PaystackChannel.BankTransfer] = ("bank_transfer", ["NGN"]),
        [PaystackChannel.MobileMoney] = ("mobile_money", ["GHS", "KES"]),
        [PaystackChannel.Eft] = ("eft", ["ZAR"]),
        [PaystackChannel.CapitecPay] = ("capitec_pay", ["ZAR"]),
        [PaystackChannel.PayAttitude] = ("payattitude", ["ZAR"])
    };

    public static IReadOnlyList<PaystackChannel> Parse(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting))
        {
            return [];
        }

        var channels = new List<PaystackChannel>();
        foreach (var word in setting.Split(Separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // An unknown word fails the whole setting instead of being skipped. For example,
            // "card, CARD ,ussd" yields Card then Ussd, because entries are trimmed, matched
            // ignoring case and added once, in first-seen order.
            var channel = FromWord(word) ?? throw new FormatException("The channels setting names a channel Paystack does not offer.");
            if (!channels.Contains(channel))
            {
                channels.Add(channel);
            }
        }

        return channels;
    }

    public static IReadOnlyList<PaystackChannel> ForCurrency(IReadOnlyList<PaystackChannel> channels, PaystackCurrency currency)
    {
        // For example, with ZAR, [Card, Ussd, Eft] becomes [Card, Eft]: Card has no limit, and
        // Ussd is NGN only.
        return channels.Where(c => Table[c].Currencies is not { } currencies || currencies.Contains(currency.Alpha)).ToList();
    }

    public static PaystackChannel? FromWord(string word)
    {
        // The cast to a nullable makes FirstOrDefault give null when no word matches, not the
        // enum's default member.
        return Table.Where(e => string.Equals(e.Value.Word, word, StringComparison.OrdinalIgnoreCase)).Select(e => (PaystackChannel?)e.Key).FirstOrDefault();
    }

    public static string WireWord(PaystackChannel channel) => Table[channel].Word;
}
