using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>The email of the person being charged, checked as one before a charge is spent on a mistyped address.</summary>
internal static class PaystackPayerEmails
{
    public static bool IsValid([NotNullWhen(true)] string? email)
        => MailAddress.TryCreate(email, out var address) && string.Equals(address.Address, email, StringComparison.Ordinal);
}
