using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

internal static class PaystackIdentifiers
{
    /// <summary>
    /// Prefixes must match exactly and in upper case, because StartsWith uses ordinal comparison.
    /// </summary>
    private const string CustomerPrefix = "CUS_";
    private const string AuthorizationPrefix = "AUTH_";
    private const string SplitPrefix = "SPL_";
    private const string SubaccountPrefix = "ACCT_";

    /// <summary>A customer, authorization, split or subaccount code is at most 64 characters: prefix plus random alphanumerics.</summary>
    private const int MaxLength = 64;

    /// <summary>Whether the value looks like a Paystack customer code — prefixed, bounded and alphanumeric — so the fallback-to-create path can never run on a stored row that was rewritten to anything else.</summary>
    public static bool IsCustomerCode([NotNullWhen(true)] string? value)
        => HasIdentifierShape(value, CustomerPrefix);

    /// <summary>Whether the value looks like a Paystack authorization code — the same shape the customer codes use: prefixed, bounded and alphanumeric.</summary>
    public static bool IsAuthorizationCode([NotNullWhen(true)] string? value)
        => HasIdentifierShape(value, AuthorizationPrefix);

    /// <summary>Whether the value looks like a Paystack split code.</summary>
    public static bool IsSplitCode([NotNullWhen(true)] string? value)
        => HasIdentifierShape(value, SplitPrefix);

    /// <summary>Whether the value looks like a Paystack subaccount code — the shape the split legs are built from, so a value smuggled in from a setting never reaches the charge as one.</summary>
    public static bool IsSubaccountCode([NotNullWhen(true)] string? value)
        => HasIdentifierShape(value, SubaccountPrefix);

    /// <summary>
    /// The 64-character limit includes the prefix. "CUS_" alone is refused, and so is "CUS_ab_1",
    /// because after the prefix only ASCII letters and digits are allowed. Null is always refused.
    /// </summary>
    private static bool HasIdentifierShape(string? value, string prefix)
    {
        // A prefix with nothing after it names nothing.
        return value is not null
               && value.Length > prefix.Length
               && value.Length <= MaxLength
               && value.StartsWith(prefix, StringComparison.Ordinal)
               && value.Skip(prefix.Length).All(char.IsAsciiLetterOrDigit);
    }
}
