/*
 * Accepts a URL only when it is absolute HTTPS on the default port, with no user info, and its
 * host is the domain or a subdomain of it.
 */
using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

internal static class PaystackCheckoutUrls
{
    public const string RegistrableDomain = "paystack.com";

    public static bool IsPaystack([NotNullWhen(true)] string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps
            || !parsed.IsDefaultPort
            || !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        var host = parsed.IdnHost;
        // The leading dot keeps a host such as "notpaystack.com" from passing the suffix test.
        return string.Equals(host, RegistrableDomain, StringComparison.OrdinalIgnoreCase)
               || host.EndsWith("." + RegistrableDomain, StringComparison.OrdinalIgnoreCase);
    }
}
