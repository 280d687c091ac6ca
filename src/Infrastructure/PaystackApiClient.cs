using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Paystack.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Paystack.Infrastructure;

/// <summary>
/// Performs the Paystack calls, turning every answer into domain types or one
/// <see cref="PaystackApiException"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>What carries the key.</b> The secret key is read from
/// <see cref="PaystackClientOptions"/> at the moment a request is sent and is placed in that
/// request's <c>Authorization</c> header only. It is never built into a URI, never logged, never
/// placed in an exception, and never returned in an answer reporting a refusal.
/// </para>
/// <para>
/// <b>The address the call is sent to.</b> The address is always built from
/// <see cref="PaystackEndpoints.BaseAddress"/>, and every identifier echoed from Paystack is
/// escaped rather than assumed to fit a URI.
/// </para>
/// <para>
/// <b>Redirection.</b> An answer with a redirect status is refused, and so is an answer that
/// arrived from another host than the one the request was sent to, because neither can be shown
/// to have come from Paystack.
/// </para>
/// <para>
/// <b>What each failure is logged as.</b> The transport fault, the HTTP status, the Paystack
/// error code when one is present, and the operation. Never a URI, a header, a body or the reason
/// phrase, which are free text and may echo the request.
/// </para>
/// </remarks>
internal sealed class PaystackApiClient : IPaystackApi
{
    /// <summary>
    /// The most a Paystack answer is read to. A checkout answer is a few kilobytes; the largest
    /// document in this client is a page of a hundred refunds, a few hundred kilobytes at most.
    /// </summary>
    public const int MaxResponseBytes = 1_048_576;

    /// <summary>
    /// The longest a Paystack call may take. An answer that has not arrived by then is given up on,
    /// and the operation records the outcome as indeterminate rather than inferring one.
    /// </summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>The content type the request body and the request for an answer both declare.</summary>
    private const string JsonMediaType = "application/json";

    /// <summary>The scheme of the <c>Authorization</c> header carrying the secret key.</summary>
    private const string BearerScheme = "Bearer";

    /// <summary>A request outlived <see cref="RequestTimeout"/>.</summary>
    private const string TimeoutTemplate = "Paystack {Operation} timed out";

    /// <summary>A request could not be completed at all.</summary>
    private const string UnreachableTemplate = "Paystack {Operation} could not reach Paystack: {Reason}";

    /// <summary>Paystack answered with a status.</summary>
    private const string RefusalTemplate = "Paystack {Operation} answered HTTP {Status}";

    /// <summary>Paystack answered with a status and the error code it reported.</summary>
    private const string RefusalWithCodeTemplate = "Paystack {Operation} answered HTTP {Status} {ErrorCode}";

    /// <summary>Paystack answered with a status carrying an address.</summary>
    private const string RedirectTemplate = "Paystack {Operation} was redirected (HTTP {Status})";

    /// <summary>Paystack was not the host the request was sent to.</summary>
    private const string AnotherAddressTemplate = "Paystack {Operation} was answered from another address";

    /// <summary>The answer was larger than the client will read.</summary>
    private const string OversizeTemplate = "Paystack {Operation} answered more than {Limit} bytes";

    private readonly HttpClient _http;
    private readonly PaystackClientOptions _options;
    private readonly ILogger _logger;
    private readonly PluginHttp _pluginHttp;

    /// <summary>
    /// The HttpClient is held, not owned: nothing here disposes it, so its lifetime stays with
    /// whoever supplied it.
    /// </summary>
    public PaystackApiClient(
        HttpClient http,
        PaystackClientOptions options,
        ILogger logger,
        PluginHttp pluginHttp)
    {
        _http = http;
        _options = options;
        _logger = logger;
        _pluginHttp = pluginHttp;
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not return a usable checkout.</exception>
    public async Task<PaystackCheckout> InitializeAsync(
        PaymentInstruction instruction,
        string reference,
        PaystackCurrency currency,
        string payerEmail,
        PaystackCheckoutOptions options,
        CancellationToken ct)
    {
        var body = PaystackRequests.Initialize(instruction, reference, currency, payerEmail, options);

        var answer = await SendAsync(
            HttpMethod.Post, PaystackEndpoints.Initialize, PaystackOperations.Initialize, body, ct);

        // Read throws UnreadableAnswer when the envelope's status is not true or its data is
        // absent, so a null checkout is never returned.
        return Read<PaystackInitializeWire>(answer, PaystackOperations.Initialize).ToDomain();
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not return the transaction.</exception>
    public async Task<PaystackTransaction> VerifyAsync(string reference, CancellationToken ct)
    {
        // Verify escapes the reference as data, so a reference holding a slash or a question mark
        // stays one path segment.
        var answer = await SendAsync(
            HttpMethod.Get, PaystackEndpoints.Verify(reference), PaystackOperations.Verify, null, ct);

        return Read<PaystackTransactionWire>(answer, PaystackOperations.Verify).ToDomain();
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not return the refund.</exception>
    public async Task<PaystackRefund> FetchRefundAsync(string refundId, CancellationToken ct)
    {
        var answer = await SendAsync(
            HttpMethod.Get, PaystackEndpoints.Refund(refundId), PaystackOperations.FetchRefund, null, ct);

        return Read<PaystackRefundWire>(answer, PaystackOperations.FetchRefund).ToDomain();
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">
    /// Paystack did not answer, or refused the request for any reason other than the customer
    /// being unknown.
    /// </exception>
    public async Task<PaystackCustomer?> FindCustomerAsync(string codeOrEmail, CancellationToken ct)
    {
        // Only a 404 becomes null; a timeout, a redirect, a rate limit or an unreadable answer
        // still throws, since none of them shows the customer is absent.
        try
        {
            var answer = await SendAsync(
                HttpMethod.Get, PaystackEndpoints.Customer(codeOrEmail), PaystackOperations.FetchCustomer, null, ct);

            return Read<PaystackCustomerWire>(answer, PaystackOperations.FetchCustomer).ToDomain();
        }
        catch (PaystackApiException exception) when (exception.Kind == PaystackFailureKind.NotFound)
        {
            return null;
        }
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">
    /// Paystack did not answer, or refused the request for any reason other than the transaction
    /// being unknown.
    /// </exception>
    public async Task<PaystackTransaction?> FindTransactionAsync(string reference, CancellationToken ct)
    {
        try
        {
            // Reuses VerifyAsync, so a 404 from the verify endpoint is the only answer read as no
            // such transaction.
            return await VerifyAsync(reference, ct);
        }
        catch (PaystackApiException exception) when (exception.Kind == PaystackFailureKind.NotFound)
        {
            return null;
        }
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not return the customer.</exception>
    public async Task<PaystackCustomer> CreateCustomerAsync(string email, string name, CancellationToken ct)
    {
        var answer = await SendAsync(
            HttpMethod.Post, PaystackEndpoints.Customers, PaystackOperations.CreateCustomer,
            PaystackRequests.Customer(email, name), ct);

        return Read<PaystackCustomerWire>(answer, PaystackOperations.CreateCustomer).ToDomain();
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">
    /// Paystack did not answer, or refused for any reason other than the credential being void.
    /// </exception>
    public async Task<PaystackTransaction?> ChargeAuthorizationAsync(
        string email,
        long amountMinor,
        string authorizationCode,
        string reference,
        PaystackCurrency currency,
        PaystackSplit split,
        CancellationToken ct)
    {
        var body = PaystackRequests.Charge(email, amountMinor, authorizationCode, reference, currency, split);

        try
        {
            // Failures with no HTTP status, such as transport faults, redirects or an unreadable
            // 2xx answer, carry a null HttpStatus, so they pass the 400 filter below and rise.
            var answer = await SendAsync(
                HttpMethod.Post, PaystackEndpoints.ChargeAuthorization, PaystackOperations.ChargeAuthorization, body, ct);

            return Read<PaystackTransactionWire>(answer, PaystackOperations.ChargeAuthorization).ToDomain();
        }
        catch (PaystackApiException exception) when (exception.HttpStatus == HttpStatusCode.BadRequest)
        {
            // A 400 is taken as the verdict that the credential is void; for the transport and
            // every other refusal the call could not be shown to have failed, and the error rises
            // to the caller.
            return null;
        }
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not confirm the deactivation.</exception>
    public async Task DeactivateAuthorizationAsync(string authorizationCode, CancellationToken ct)
    {
        var answer = await SendAsync(
            HttpMethod.Post, PaystackEndpoints.DeactivateAuthorization, PaystackOperations.DeactivateAuthorization,
            PaystackRequests.Deactivate(authorizationCode), ct);

        // The data is discarded and may be any shape or absent; only the envelope's status flag
        // confirms the deactivation.
        ReadEnvelope<JsonElement?>(answer, PaystackOperations.DeactivateAuthorization);
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">
    /// Paystack did not answer, refused, or returned a list that may not be the whole of it.
    /// </exception>
    public async Task<IReadOnlyList<PaystackRefund>> ListRefundsAsync(string reference, CancellationToken ct)
    {
        var answer = await SendAsync(
            HttpMethod.Get, PaystackEndpoints.RefundsOf(reference), PaystackOperations.ListRefunds, null, ct);

        var envelope = ReadEnvelope<IReadOnlyList<PaystackRefundWire>>(answer, PaystackOperations.ListRefunds);

        // Missing data is unreadable, but an empty list is a valid answer and is returned as
        // empty.
        var wires = envelope.Data
                    ?? throw new PaystackApiException(PaystackOperations.ListRefunds, PaystackFailureKind.UnreadableAnswer);

        // The endpoint pages at a hundred refunds and a transaction is not limited in how many it
        // carries. Any of these means there may be more than is held here, so the list is refused
        // rather than used: a credit amount decided from a partial list would be worse than
        // no list at all.
        if (envelope.Meta?.PageCount > 1 || wires.Count >= PaystackEndpoints.MaxRefundsPerPage)
        {
            // For example, 100 refunds on one page are refused, since a full page cannot be told from
            // the first of several; 99 with no meta pass, as a null page count compares false.
            throw new PaystackApiException(PaystackOperations.ListRefunds, PaystackFailureKind.IncompleteRefundList);
        }

        return wires.Select(r => r.ToDomain()).ToList();
    }

    /// <inheritdoc />
    /// <exception cref="PaystackApiException">Paystack did not confirm the refund.</exception>
    public async Task<PaystackRefund> CreateRefundAsync(
        string reference,
        long amountMinor,
        string merchantNote,
        CancellationToken ct)
    {
        var body = PaystackRequests.Refund(reference, amountMinor, merchantNote);

        var answer = await SendAsync(HttpMethod.Post, PaystackEndpoints.Refunds, PaystackOperations.CreateRefund, body, ct);

        return Read<PaystackRefundWire>(answer, PaystackOperations.CreateRefund).ToDomain();
    }

    /// <summary>
    /// Sends one request and returns the text of the answer, or throws.
    /// </summary>
    private async Task<string> SendAsync(
        HttpMethod method,
        string path,
        string operation,
        string? jsonBody,
        CancellationToken ct)
    {
        // Every path comes from PaystackEndpoints, which escapes identifiers, so the host is
        // always the fixed base address.
        using var request = new HttpRequestMessage(method, PaystackEndpoints.BaseAddress + path);

        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        request.Headers.Authorization = new AuthenticationHeaderValue(BearerScheme, _options.ApiKey);

        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, JsonMediaType);
        }

        try
        {
            // The response is disposed when this block ends, so the body must be read inside it.
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);

            // Any 3xx is refused before the host check and before the body is read, so a
            // redirect's body is never parsed.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                _logger.LogWarning(RedirectTemplate, operation, (int)response.StatusCode);
                throw new PaystackApiException(operation, PaystackFailureKind.Redirected);
            }

            // Kept ahead of the read, so nothing from an answer this check rejects is parsed.
            PluginHttp.EnsureFinalHost(response, request.RequestUri!);

            // The body is read for failures too, so Failure can take Paystack's error code from
            // it.
            var text = await ReadTextAsync(response, ct);

            // Checked before the null test, so an oversized error answer still raises a refusal
            // with its status, only without an error code.
            if (!response.IsSuccessStatusCode)
            {
                throw Failure(operation, response.StatusCode, text);
            }

            // Null here only means the answer passed MaxResponseBytes.
            if (text is null)
            {
                _logger.LogWarning(OversizeTemplate, operation, MaxResponseBytes);
                throw new PaystackApiException(operation, PaystackFailureKind.UnreadableAnswer);
            }

            return text;
        }
        catch (PluginHttpException fault)
        {
            // Only PluginHttp's faults are translated; a PaystackApiException raised above passes
            // through this catch untouched.
            throw Translate(fault, operation);
        }
    }

    /// <summary>Reads the answer body, or <see langword="null"/> if it could not be read in full.</summary>
    private async Task<string?> ReadTextAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The size limit and the timeout apply to reading the body as well as to the send.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);

            // Encoding.UTF8 is not given throwOnInvalidBytes, so malformed bytes decode to U+FFFD
            // rather than throwing; an undecodable answer is caught when the text is parsed.
            return Encoding.UTF8.GetString(bytes);
        }
        catch (PluginHttpException fault) when (fault.Fault == PluginHttpFault.TooLarge)
        {
            // An over-limit answer is not usable, and is reported as unreadable rather than as a
            // transport failure, which it is not.
            return null;
        }
    }

    /// <summary>Maps <see cref="PluginHttp"/>'s faults onto the client's own exception.</summary>
    private PaystackApiException Translate(PluginHttpException fault, string operation)
    {
        switch (fault.Fault)
        {
            case PluginHttpFault.CrossHostRedirect:
                _logger.LogWarning(AnotherAddressTemplate, operation);
                // A cross-host answer is given the same kind as a 3xx, so callers handle both as
                // one.
                return new PaystackApiException(operation, PaystackFailureKind.Redirected);

            case PluginHttpFault.Timeout:
                _logger.LogWarning(TimeoutTemplate, operation);
                // A timeout is Transport, not a verdict: whether Paystack acted stays unknown.
                return new PaystackApiException(operation, PaystackFailureKind.Transport);

            default:
                // Only the fault value is logged, not the exception's message, keeping free text
                // out of the log.
                _logger.LogWarning(UnreachableTemplate, operation, fault.Fault);
                return new PaystackApiException(operation, PaystackFailureKind.Transport);
        }
    }

    /// <summary>
    /// Turns an unsuccessful answer into an exception, taking the Paystack error code from the body
    /// when one can be read there.
    /// </summary>
    private PaystackApiException Failure(string operation, HttpStatusCode status, string? text)
    {
        string? errorCode = null;

        // Text is null when the answer was oversized; such a refusal is raised without an error
        // code.
        if (text is not null)
        {
            try
            {
                // A body that is the JSON literal null deserializes to null and also yields no
                // code.
                errorCode = JsonSerializer.Deserialize<PaystackErrorWire>(text)?.Bounded();
            }
            catch (JsonException)
            {
                // The refusal is raised anyway; an unreadable body only costs the error code.
            }
        }

        if (errorCode is null)
        {
            _logger.LogWarning(RefusalTemplate, operation, (int)status);
        }
        else
        {
            _logger.LogWarning(RefusalWithCodeTemplate, operation, (int)status, errorCode);
        }

        // The status is always passed here, so callers such as ChargeAuthorizationAsync can filter
        // on HttpStatus.
        return new PaystackApiException(operation, KindOf(status), status, errorCode);
    }

    /// <summary>
    /// The reason Paystack answered a status with.
    /// </summary>
    /// <remarks>
    /// A 5xx is a server error, a 429 a rate limit, a 404 an unknown resource, and the rest a
    /// refusal of the request.
    /// </remarks>
    private static PaystackFailureKind KindOf(HttpStatusCode status)
    {
        // Checked first, so every 5xx is a server error whether or not the switch names it; a 501
        // and a 599 land alike.
        if ((int)status >= 500)
        {
            return PaystackFailureKind.ServerError;
        }

        return status switch
        {
            HttpStatusCode.NotFound => PaystackFailureKind.NotFound,
            HttpStatusCode.TooManyRequests => PaystackFailureKind.RateLimited,
            _ => PaystackFailureKind.Refused,
        };
    }

    /// <summary>Parses an answer into the envelope, or throws if it is not one of Paystack's.</summary>
    private static PaystackEnvelopeWire<T> ReadEnvelope<T>(string text, string operation)
    {
        try
        {
            // A data member of the wrong shape throws JsonException just as malformed text does,
            // and both end as UnreadableAnswer.
            var envelope = JsonSerializer.Deserialize<PaystackEnvelopeWire<T>>(text);

            // An envelope without the flag cannot be told apart from noise, so it is refused rather
            // than read as success by default.
            if (envelope is null || envelope.Status != true)
            {
                throw new PaystackApiException(operation, PaystackFailureKind.UnreadableAnswer);
            }

            return envelope;
        }
        catch (JsonException)
        {
            throw new PaystackApiException(operation, PaystackFailureKind.UnreadableAnswer);
        }
    }

    /// <summary>Reads the answer data, or throws if Paystack did not return any.</summary>
    private static T Read<T>(string text, string operation) where T : class
    {
        // An envelope whose status is true but whose data is null is still refused.
        return ReadEnvelope<T>(text, operation).Data
               ?? throw new PaystackApiException(operation, PaystackFailureKind.UnreadableAnswer);
    }
}
