namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure;

/// <summary>
/// The Paystack endpoints this plugin reaches.
/// </summary>
/// <remarks>
/// Every path is built from <see cref="BaseAddress"/>, and the identifiers in it are escaped as
/// data rather than assumed to fit a URI.
/// </remarks>
internal static class PaystackEndpoints
{
    /// <summary>The only base address the client builds its requests against.</summary>
    public const string BaseAddress = "https://api.paystack.co";

    /// <summary>Starts a hosted checkout: <c>POST /transaction/initialize</c>.</summary>
    public const string Initialize = "/transaction/initialize";

    /// <summary>Issues a refund: <c>POST /refund</c>, and the list of those already issued: <c>GET /refund</c>.</summary>
    public const string Refunds = "/refund";

    /// <summary>Registers the customer a saved authorization is bound to: <c>POST /customer</c>.</summary>
    public const string Customers = "/customer";

    /// <summary>Charges a saved authorization: <c>POST /transaction/charge_authorization</c>.</summary>
    public const string ChargeAuthorization = "/transaction/charge_authorization";

    /// <summary>Revokes a saved authorization: <c>POST /customer/authorization/deactivate</c>.</summary>
    public const string DeactivateAuthorization = "/customer/authorization/deactivate";

    /// <summary>
    /// The most refunds requested for a single page of the list.
    /// </summary>
    /// <remarks>
    /// A transaction is not limited in how many refunds it carries, so a full page is the signal
    /// that there may be another one: a caller taking the list at its word would decide a credit
    /// amount from a partial record.
    /// </remarks>
    public const int MaxRefundsPerPage = 100;

    /// <summary>The path of a transaction verification: <c>/transaction/verify/{reference}</c>.</summary>
    private const string VerifyPrefix = "/transaction/verify/";

    /// <summary>The query key carrying a transaction reference.</summary>
    private const string ReferenceKey = "reference";

    /// <summary>The query key carrying the page size of a listing.</summary>
    private const string PerPageKey = "perPage";

    /// <summary>Fetches a customer: <c>/customer/{code}</c> or <c>/customer/{email}</c>.</summary>
    public static string Customer(string codeOrEmail) => "/customer/" + Uri.EscapeDataString(codeOrEmail);

    /// <summary>Fetches a refund: <c>/refund/{id}</c>.</summary>
    public static string Refund(string refundId) => "/refund/" + Uri.EscapeDataString(refundId);

    /// <summary>Verifies a transaction: <c>/transaction/verify/{reference}</c>.</summary>
    public static string Verify(string reference) => VerifyPrefix + Uri.EscapeDataString(reference);

    /// <summary>
    /// Lists the refunds issued against one transaction, in a single page large enough that a
    /// partial answer cannot be mistaken for the whole of it.
    /// </summary>
    /// <remarks>
    /// The page size is this client's own: left to Paystack's default, a transaction's refund
    /// history would be cut at the default page size, indistinguishably from a transaction that
    /// really has no more. <see cref="PaystackApiClient.ListRefundsAsync"/> reads the answer and
    /// refuses one that could not have been the whole.
    /// </remarks>
    public static string RefundsOf(string reference) =>
        $"{Refunds}?{ReferenceKey}={Uri.EscapeDataString(reference)}&{PerPageKey}={MaxRefundsPerPage}";
}
