namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>A customer as Paystack knows them — the email is only a convenience to find the code by, so they are no proof of identity.</summary>
internal sealed record PaystackCustomer(string Code, string Email, IReadOnlyList<PaystackAuthorization> Authorizations)
{
    /// <summary>
    /// Ordinal comparison, so a code differing only by case is a different customer.
    /// </summary>
    public bool IsFor(string requestedCode) => string.Equals(Code, requestedCode, StringComparison.Ordinal);
}
