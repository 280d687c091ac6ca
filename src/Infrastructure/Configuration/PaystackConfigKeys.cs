namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Configuration;

// The keys under which the gateway stores its settings. Renaming one would strand every
// setting already saved.
internal static class PaystackConfigKeys
{
    /// <summary>
    /// Only the string is stored. The constant's C# name can change freely, but its text cannot.
    /// </summary>
    public const string ApiKey = "api_key";
    public const string Mode = "mode";
    public const string Currency = "currency";
    public const string AllCurrencies = "all_currencies";
    public const string Channels = "channels";
    public const string SplitCode = "split_code";
    public const string Subaccount = "subaccount";
}
