// Stands in for the Hostpanel plug-in SDK: the base class a payment gateway plug-in derives from.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

public abstract class PaymentGatewayBase
{
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _configuration = configuration;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    /// <summary>The configuration's value under the key, or null where it has none.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
