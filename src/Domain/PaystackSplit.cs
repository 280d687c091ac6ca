namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// How payments are split on Paystack: a split code, or a subaccount that every payment is
// routed to, never both.
// A record, so two splits are equal only when they agree on both.
internal sealed record PaystackSplit(string? SplitCode, string? Subaccount)
{
    // Neither is set: no split.
    public static PaystackSplit None { get; } = new(null, null);

    // The reading of the two codes the admin typed: a blank value reads as absent, a
    // trimmed present value is a code in hand, and both at once is an error. A code that
    // is not what Paystack calls one is rejected, so the charge that would carry it is
    // never tried.
    public static PaystackSplit Read(string? splitCode, string? subaccount)
    {
        var splitCodeValue = Clean(splitCode);
        var subaccountCode = Clean(subaccount);
        // Both values are cleaned before this check, so a blank split code beside a subaccount is
        // not an error.
        if (splitCodeValue is not null && subaccountCode is not null)
        {
            throw new FormatException("Set either a split code or a subaccount, not both.");
        }

        if (splitCodeValue is not null && !PaystackIdentifiers.IsSplitCode(splitCodeValue))
        {
            throw new FormatException("The split code is not a Paystack split code.");
        }

        if (subaccountCode is not null && !PaystackIdentifiers.IsSubaccountCode(subaccountCode))
        {
            throw new FormatException("The subaccount is not a Paystack subaccount code.");
        }

        // Two absent values give the shared None. Record equality makes it equal to new(null,
        // null) either way.
        return splitCodeValue is null && subaccountCode is null ? None : new PaystackSplit(splitCodeValue, subaccountCode);
    }

    /// <summary>
    /// Spaces are trimmed before the format checks, so surrounding spaces alone do not fail them.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
