using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>Paystack's reusable card authorization, which backs later off-session recurring charges.</summary>
internal sealed record PaystackAuthorization(
    string Code,
    bool Reusable,
    PaystackChannel? Channel,
    string? Brand,
    string? Last4,
    int ExpiryMonth,
    int ExpiryYear)
{
    /// <summary>True when this authorization can be charged again off-session: a reusable card authorization code
    /// whose card has not expired (an invalid or missing date is treated as current).</summary>
    public bool IsChargeable(DateTimeOffset now) =>
        Reusable && PaystackIdentifiers.IsAuthorizationCode(Code) && Channel == PaystackChannel.Card &&
        !IsExpired(now);

    private bool IsExpired(DateTimeOffset now)
    {
        if (ExpiryMonth is < 1 or > 12 || ExpiryYear < 1)
        {
            // Without a usable expiry date the card is treated as current.
            return false;
        }

        // A card stays chargeable through its whole expiry month: with expiry 3/2025 it is current
        // on the last day of March and expired from April. Year and month come from now in its own
        // offset.
        return ExpiryYear < now.Year || (ExpiryYear == now.Year && ExpiryMonth < now.Month);
    }
}
