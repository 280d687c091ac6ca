using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

/// <summary>Paystack's mode-encoding secret-key prefixes: a <c>sk_test_</c> key belongs to test mode, a
/// <c>sk_live_</c> key to live mode.</summary>
internal static class PaystackApiKeys
{
    /// <summary>
    /// Suits compares both prefixes ordinally and case-sensitively, so a key starting with SK_LIVE_
    /// suits neither mode, and a test key never suits live.
    /// </summary>
    public const string TestPrefix = "sk_test_";

    public const string LivePrefix = "sk_live_";

    /// <summary>True when the key carries the prefix matching <paramref name="mode"/>; any other mode matches
    /// nothing.</summary>
    public static bool Suits(PaystackMode mode, string apiKey) => mode switch
    {
        PaystackMode.Test => apiKey.StartsWith(TestPrefix, StringComparison.Ordinal),
        PaystackMode.Live => apiKey.StartsWith(LivePrefix, StringComparison.Ordinal),
        _ => false
    };
}
