namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>Conversion of the panel's <c>decimal?</c> amounts into Paystack's integer amounts.</summary>
internal static class PaystackAmounts
{
    /// <summary>The exact integer value, or <c>null</c> for an absent, non-positive, fractional or beyond-int64
    /// amount.</summary>
    public static long? ToMinor(decimal? amount)
    {
        // For example, 1500m gives 1500, while 15.5m, 0m, -3m and null give null. The upper bound
        // keeps the cast from overflowing.
        if (amount is not { } value || value <= 0m || decimal.Truncate(value) != value || value > long.MaxValue)
        {
            return null;
        }

        return (long)value;
    }
}
