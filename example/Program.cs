// The panel's part, and no more: builds the gateway through its public constructor, then turns each typed command
// into the panel's call through the SDK's interfaces. Paystack is the in-process stand-in of stubs/Paystack, which
// answers unpaid.
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Hostpanel.Sdk.Plugins.StoredCredentials;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Paystack.StandIn;
using Renrelia.Hostpanel.Plugins.Paystack.Application;

// Runs the example panel as a line-driven console. Configuration comes from config.xml beside the
// binary, with command-line arguments laid over it. The gateway, its in-memory store and the
// Paystack handler are built once, so records from one command are still there for the next. Each
// input line goes to Panel.RunAsync, which matches the words to one command and calls the gateway
// through that command's SDK interface, then prints the answer or an error line.
var configuration = new ConfigurationBuilder()
    .AddXmlFile(Path.Combine(AppContext.BaseDirectory, "config.xml"))
    .AddCommandLine(args)
    .Build();
// Every level from Trace up goes to standard error, so standard output carries only command
// answers and the usage text.
using var loggers = LoggerFactory.Create(logging =>
    logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
// A missing api_key becomes the empty string, and the handler refuses every request under an empty
// key as unauthorized.
var standIn = new PaystackStandIn(configuration["api_key"] ?? "");
// The gateway gets its HttpClients from the factory below, so every call it makes reaches the
// in-process handler.
var gateway = new PaystackPaymentGateway(configuration, loggers.CreateLogger<PaystackPaymentGateway>(),
    new StandInHttpClientFactory(standIn), new InMemoryPluginStore());
var panel = new Panel(gateway);

// The loop ends at end of input, when ReadLine returns null.
while (Console.ReadLine() is { } line)
{
    // Any exception from a command, such as a FormatException from a non-numeric amount, is
    // printed on one line and the loop moves on to the next line.
    try
    {
        Console.WriteLine(await panel.RunAsync(line));
    }
    catch (Exception exception)
    {
        Console.WriteLine("error: " + exception.Message);
    }
}

/// <summary>
/// Every client name maps to the same handler. Passing disposeHandler false keeps that handler and
/// its records alive when a client is disposed.
/// </summary>
internal sealed class StandInHttpClientFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}

/// <summary>
/// Also serves as the host API: Webhook passes this panel in each PluginCall it builds.
/// </summary>
internal sealed class Panel(PaystackPaymentGateway gateway) : IPluginHostPaymentApi
{
    private const string ReturnUrl = "https://panel.localhost/payments/return";

    private const string Usage = """
        commands:
          currency | accepts NUMERIC
          checkout ORDER AMOUNT EMAIL [CURRENCY] [save CUSTOMER] [DESCRIPTION...]
          status ORDER | return ORDER [name=value ...]
          refund ORDER AMOUNT [REFUND_ID] | start-refund ORDER AMOUNT REFUND_ID | refund-state ORDER REFUND_ID PAYSTACK_REFUND_ID
          customer EMAIL [NAME...] | save-begin | save-complete SESSION
          charge CUSTOMER METHOD AMOUNT KEY [CURRENCY] | find-charge CUSTOMER KEY
          methods CUSTOMER | default CUSTOMER METHOD | remove CUSTOMER METHOD
          webhook SIGNATURE BODY...
        """;

    /// <summary>
    /// All five fields hold the one gateway, seen through different SDK interfaces, so each command
    /// goes through the interface it belongs to.
    /// </summary>
    private readonly IPaymentPlugin _payments = gateway;
    private readonly IPaymentReturnPlugin _returns = gateway;
    private readonly IPaymentRefundStatePlugin _refunds = gateway;
    private readonly IStoredCredentialPlugin _credentials = gateway;
    private readonly IPluginEndpoints _endpoints = gateway;

    public async Task<string> RunAsync(string line)
    {
        var ct = CancellationToken.None;
        // Splitting drops empty entries, so repeated spaces don't count. Each list pattern picks a
        // command by its first word and word count, and anything unmatched returns the usage text.
        // A return pair splits at the first '=', so a=b=c gives a → "b=c" and a bare name maps to
        // "", while a name given twice makes ToDictionary throw. refund-state always sends amount
        // 0. charge uses only the first word after the key as the currency. methods prints "no
        // saved methods" for an empty list.
        return line.Split(' ', StringSplitOptions.RemoveEmptyEntries) switch
        {
            ["currency"] => _payments.CurrencyCode,
            ["accepts", var numeric] => _payments.AcceptsCurrency(numeric).ToString(),
            ["checkout", var order, var amount, var email, .. var rest] =>
                Show(await _payments.CreatePaymentAsync(Checkout(order, long.Parse(amount), email, rest), ct)),
            ["status", var order] => Show(await _payments.GetStatusAsync(order, ct)),
            ["return", var order, .. var pairs] => Show(await _returns.CompleteAsync(
                order, pairs.Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.ElementAtOrDefault(1) ?? ""), ct)),
            ["refund", var order, var amount] => Show(await _payments.RefundAsync(order, long.Parse(amount), ct)),
            ["refund", var order, var amount, var id] =>
                Show(await _payments.RefundAsync(new RefundInstruction(order, long.Parse(amount), id), ct)),
            ["start-refund", var order, var amount, var id] =>
                Show(await _refunds.StartRefundAsync(new RefundInstruction(order, long.Parse(amount), id), ct)),
            ["refund-state", var order, var id, var paystackId] =>
                Show(await _refunds.GetRefundStateAsync(new RefundInstruction(order, 0, id), paystackId, ct)),
            ["customer", var email, .. var name] =>
                Show(await _credentials.EnsureCustomerAsync(new CredentialCustomerContext(email, string.Join(' ', name)), ct)),
            ["save-begin"] => Show(await _credentials.BeginSaveMethodAsync(new SaveMethodContext(), ct)),
            ["save-complete", var session] => Show(await _credentials.CompleteSaveMethodAsync(session, ct)),
            ["charge", var customer, var method, var amount, var key, .. var currency] =>
                Show(await _credentials.ChargeAsync(
                    new StoredChargeInstruction(customer, method, long.Parse(amount), currency.FirstOrDefault(), key), ct)),
            ["find-charge", var customer, var key] => Show(await _credentials.FindChargeAsync(customer, key, ct)),
            ["methods", var customer] => await _credentials.ListMethodsAsync(customer, ct) is { Count: > 0 } methods
                ? string.Join("; ", methods)
                : "no saved methods",
            ["default", var customer, var method] =>
                await Done(_credentials.SetDefaultMethodAsync(customer, method, ct)),
            ["remove", var customer, var method] => await Done(_credentials.RemoveMethodAsync(customer, method, ct)),
            ["webhook", var signature, ..] => Show(await _endpoints.HandleAsync(Webhook(line, signature), ct)),
            _ => Usage,
        };
    }

    /// <summary>The panel reads the order's status again, as a webhook asks.</summary>
    public async Task RequestOrderReadAsync(string reference, CancellationToken ct) =>
        Console.WriteLine($"order {reference} read again: {Show(await _payments.GetStatusAsync(reference, ct))}");

    private static PaymentInstruction Checkout(string order, long amount, string email, string[] rest)
    {
        var currency = rest is [var first, ..] && first.All(char.IsAsciiDigit) ? first : null;
        rest = rest[(currency is null ? 0 : 1)..];
        var customer = rest is ["save", var code, ..] ? code : null;
        rest = rest[(customer is null ? 0 : 2)..];
        var description = rest.Length == 0 ? null : string.Join(' ', rest);
        return new PaymentInstruction(order, amount, currency, email, ReturnUrl, description, customer is not null, customer);
    }

    private PluginCall Webhook(string line, string signature)
    {
        // The body is cut from the raw line rather than the split words, so it keeps its own
        // spacing. Splitting into at most three parts leaves everything after the signature whole.
        var parts = line.Trim().Split(' ', 3);
        var body = parts.Length > 2 ? parts[2] : "";
        var headers = new Dictionary<string, IReadOnlyList<string>> { ["x-paystack-signature"] = [signature] };
        return new PluginCall(PluginArea.Gateway, PluginRouteMethod.Post, "/webhook", headers,
            System.Text.Encoding.UTF8.GetBytes(body), this);
    }

    /// <summary>
    /// Awaiting before answering lets a failed call throw into the read loop instead of printing
    /// done.
    /// </summary>
    private static async Task<string> Done(Task call)
    {
        await call;
        return "done";
    }

    /// <summary>
    /// A null result shows as (none); records print their members through their generated ToString.
    /// </summary>
    private static string Show(object? result) => result?.ToString() ?? "(none)";
}
