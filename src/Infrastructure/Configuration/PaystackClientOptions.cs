namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Configuration;

/// <summary>The Paystack configuration the plugin reads back from the store. Paystack's API is gated by a single
/// secret key.</summary>
internal sealed class PaystackClientOptions
{
    public PaystackClientOptions(string apiKey)
    {
        // A null key throws ArgumentNullException and an empty or whitespace key throws
        // ArgumentException, so every instance holds a non-blank key for SameAs to compare.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        ApiKey = apiKey;
    }

    public string ApiKey { get; }

    /// <summary>True when both options hold the very same key. A different key means the credential was rotated,
    /// so the client must be rebuilt.</summary>
    public bool SameAs(PaystackClientOptions other) => string.Equals(ApiKey, other.ApiKey, StringComparison.Ordinal);

    /// <summary>Redacted, so a stray log of these options cannot leak the secret.</summary>
    public override string ToString() => "PaystackClientOptions { ApiKey = *** }";
}
