using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>The references the platform gives Paystack, and that Paystack gives back on every event.</summary>
internal static class PaystackReferences
{
    /// <summary>The longest reference this gateway gives Paystack.</summary>
    public const int MaxLength = 64;

    /// <summary>Paystack keeps a reference a transaction has used forever — even a failed transaction's, which frees the idempotency key for a retry. The order number is that reference, and one order is charged many ways over its life; each stored card takes its own.</summary>
    private const string StoredChargePrefix = "hp-sc-";

    /// <summary>The longest idempotency key taken — past it the charge is refused.</summary>
    public const int MaxIdempotencyKeyLength = 64;

    /// <summary>Twenty bytes of digest, hex-encoded — plenty to keep distinct cards from colliding, short enough to keep well under a reference's length limit and to read in Paystack's dashboard.</summary>
    private const int StoredChargeDigestLength = 40;

    /// <summary>
    /// The order number is sent as the reference unchanged, so it has to pass the same character
    /// and length rules. A null value throws ArgumentNullException, and an empty one throws
    /// ArgumentException.
    /// </summary>
    public static string ForPayment(string orderNumber)
    {
        ArgumentException.ThrowIfNullOrEmpty(orderNumber);

        if (!IsValid(orderNumber))
        {
            throw new ArgumentException($"The order number must hold only letters, digits, hyphens, dots and equal signs, at most {MaxLength} characters.", nameof(orderNumber));
        }

        return orderNumber;
    }

    /// <summary>A reference for a charge made against a stored card — derived from the idempotency key, so one stored-card charge keeps one reference (and so Paystack's record of it) for the duration of the intent, while a key Paystack refused is never reused.</summary>
    public static string ForStoredCharge(string idempotencyKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(idempotencyKey);

        if (idempotencyKey.Length > MaxIdempotencyKeyLength)
        {
            throw new ArgumentException($"The idempotency key must be at most {MaxIdempotencyKeyLength} characters.", nameof(idempotencyKey));
        }

        // SHA-256 gives 32 bytes, which is 64 hex characters. Lowercase hex also passes IsAllowed.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(idempotencyKey))).ToLowerInvariant();

        // The 6-character prefix plus 40 digest characters makes 46, within MaxLength. The same
        // key always yields the same reference.
        return StoredChargePrefix + digest[..StoredChargeDigestLength];
    }

    public static bool IsValid([NotNullWhen(true)] string? reference)
    {
        return !string.IsNullOrEmpty(reference)
               && reference.Length <= MaxLength
               && reference.All(IsAllowed);
    }

    /// <summary>
    /// ASCII only, so spaces, underscores and accented letters are refused.
    /// </summary>
    private static bool IsAllowed(char character)
        => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '=';
}
