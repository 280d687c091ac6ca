// Stands in for the Hostpanel plug-in SDK: what the panel offers a payment plug-in while it handles a call.
namespace Hostpanel.Sdk.Plugins.Host;

public interface IPluginHostPaymentApi
{
    /// <summary>Asks the panel to read the order's payment state again.</summary>
    Task RequestOrderReadAsync(string reference, CancellationToken ct);
}
