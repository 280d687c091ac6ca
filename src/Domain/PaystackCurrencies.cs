/*
 * Holds the five supported currencies and finds one by its numeric code, matched exactly, or its
 * alphabetic code, matched ignoring case. Either lookup returns null when nothing matches.
 */
namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>The currencies this gateway charges in.</summary>
internal static class PaystackCurrencies
{
    private static readonly PaystackCurrency[] Supported =
    [
        new("GHS", "936"),
        new("KES", "404"),
        new("NGN", "566"),
        new("USD", "840"),
        new("ZAR", "710")
    ];

    public static IReadOnlyList<PaystackCurrency> All => Supported;

    /// <summary>
    /// Ordinal match: "566" finds NGN, but "0566" or " 566" finds nothing.
    /// </summary>
    public static PaystackCurrency? FromNumeric(string numeric) =>
        Supported.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));

    /// <summary>
    /// For example, "ngn" returns the NGN entry, whose Alpha is upper case.
    /// </summary>
    public static PaystackCurrency? FromAlpha(string alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));
}
