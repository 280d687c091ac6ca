namespace Renrelia.Hostpanel.Plugins.Paystack.Domain;

// The user-visible name of each Paystack endpoint the gateway calls. Never build an
// operation name from a path or a reference: those are identifiers and must not leak into
// a log.
internal static class PaystackOperations
{
    /// <summary>
    /// Each value is fixed prose, not a route, so it can be logged or shown as it stands.
    /// </summary>
    public const string Initialize = "initialize transaction";
    public const string Verify = "verify transaction";
    public const string ListRefunds = "list refunds";
    public const string CreateRefund = "create refund";
    public const string FetchRefund = "fetch refund";
    public const string FetchCustomer = "fetch customer";
    public const string CreateCustomer = "create customer";
    public const string ChargeAuthorization = "charge authorization";
    public const string DeactivateAuthorization = "deactivate authorization";
}
