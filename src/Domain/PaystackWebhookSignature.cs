using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// Paystack signs what it sends with the HMAC-SHA512 of the raw body, in hex, under the
// secret key.
//
// The secret key is encoded as UTF-8; a key is printable ASCII, where UTF-8 and ASCII
// give the same bytes.
internal static class PaystackWebhookSignature
{
    // The header the signature travels in.
    public const string HeaderName = "x-paystack-signature";

    // The length of an HMAC-SHA512 digest written in hex: 64 bytes, two characters each.
    // A signature of any other length is not a valid one.
    public const int HexLength = 128;

    // The signature of a body, as Paystack writes it: lower-case hex.
    public static string Compute(ReadOnlySpan<byte> body, string secretKey) =>
        Convert.ToHexString(HMACSHA512.HashData(Encoding.UTF8.GetBytes(secretKey), body)).ToLowerInvariant();

    // Whether a body is hashed under this secret key. The value compared is the one
    // computed here, so a header in upper case or with stray spaces is not the signature
    // and does not pass.
    public static bool IsValid(ReadOnlySpan<byte> body, string? signature, string secretKey)
    {
        // A wrong length is rejected without hashing the body. FixedTimeEquals would also return
        // false on unequal lengths.
        if (signature is null || signature.Length != HexLength)
        {
            return false;
        }

        // Compute yields only hex digits, so its ASCII and UTF-8 bytes are the same. A non-ASCII
        // character in the header gives more than 128 bytes and fails.
        var expected = Encoding.ASCII.GetBytes(Compute(body, secretKey));
        return CryptographicOperations.FixedTimeEquals(expected, Encoding.UTF8.GetBytes(signature));
    }
}
