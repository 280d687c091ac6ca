// Stands in for the Hostpanel plug-in SDK: the enums src/ uses.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState { Pending, Succeeded, NotCompleted, NotFound }

public enum PluginHttpFault { Timeout, Transport, CrossHostRedirect, TooLarge }

public enum StoredChargeOutcome { Succeeded, Pending, Declined }

public enum SavedMethodKind { Card }

public enum PluginArea { Gateway }

public enum PluginRouteMethod { Post }
