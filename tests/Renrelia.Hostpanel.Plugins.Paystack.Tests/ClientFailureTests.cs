/*
 * Tests PaystackApiClient against scripted answers instead of a network. Each Client call wraps
 * one answer function in a ScriptedHandler, so every request gets whatever that function returns
 * or throws. The first test maps each unusable answer to one PaystackFailureKind and then checks a
 * good verify. The second pins which not-found or refused answers read as null and which throw.
 * The third pins when a refund list counts as incomplete. All clients time out on one fake clock,
 * so a timeout happens only when a case advances it.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.Paystack.Domain;
using Renrelia.Hostpanel.Plugins.Paystack.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Paystack.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Paystack.Tests;

/// <summary>How the client turns each answer Paystack could give into a result or one failure kind.</summary>
public class ClientFailureTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each PluginHttp counts its timeouts on this clock. xUnit builds a fresh instance per test,
    /// so an advance in one test never carries into another.
    /// </summary>
    private readonly FakeTimeProvider _time = new();

    [Fact]
    public async Task Each_unusable_answer_fails_as_its_own_kind()
    {
        // Each case pairs an answer with the one kind it must fail as. The 5xx case uses 599 and
        // the 400 case a code with spaces, so odd statuses and codes must still sort. Redirect and
        // other host both read as Redirected; the latter answers as if for a request to another
        // host. A body one byte over MaxResponseBytes, non-JSON, status false and missing data all
        // read as UnreadableAnswer. A thrown HttpRequestException and the timeout both read as
        // Transport.
        var cases = new (string Name, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> Answer, PaystackFailureKind Kind)[]
        {
            ("404", (r, _) => Reply(r, HttpStatusCode.NotFound, """{"status":false,"code":"transaction_not_found"}"""), PaystackFailureKind.NotFound),
            ("429", (r, _) => Reply(r, HttpStatusCode.TooManyRequests, ""), PaystackFailureKind.RateLimited),
            ("5xx", (r, _) => Reply(r, (HttpStatusCode)599, "<html>"), PaystackFailureKind.ServerError),
            ("400", (r, _) => Reply(r, HttpStatusCode.BadRequest, """{"code":"bad code with spaces"}"""), PaystackFailureKind.Refused),
            ("redirect", (r, _) => Reply(r, HttpStatusCode.Found, Paid), PaystackFailureKind.Redirected),
            ("other host", (r, _) => Reply(new HttpRequestMessage(r.Method, "https://api.paystack.co.evil.example/x"), HttpStatusCode.OK, Paid), PaystackFailureKind.Redirected),
            ("too large", (r, _) => Reply(r, HttpStatusCode.OK, new string(' ', PaystackApiClient.MaxResponseBytes + 1)), PaystackFailureKind.UnreadableAnswer),
            ("not json", (r, _) => Reply(r, HttpStatusCode.OK, "<html>ok</html>"), PaystackFailureKind.UnreadableAnswer),
            ("status false", (r, _) => Reply(r, HttpStatusCode.OK, Paid.Replace("\"status\":true", "\"status\":false")), PaystackFailureKind.UnreadableAnswer),
            ("no data", (r, _) => Reply(r, HttpStatusCode.OK, """{"status":true}"""), PaystackFailureKind.UnreadableAnswer),
            ("transport", (_, _) => throw new HttpRequestException("refused"), PaystackFailureKind.Transport),
            ("timeout", async (_, ct) =>
            {
                // Advancing past RequestTimeout fires the timer PluginHttp set on this clock for
                // the send. That cancels the token the handler got, so the delay below ends at
                // once and the throw after it is never reached.
                _time.Advance(PaystackApiClient.RequestTimeout + TimeSpan.FromSeconds(1));
                await Task.Delay(Timeout.Infinite, ct);
                throw new InvalidOperationException("not reached");
            }, PaystackFailureKind.Transport),
        };

        foreach (var (name, answer, kind) in cases)
        {
            var failure = await Assert.ThrowsAsync<PaystackApiException>(() => Client(answer).VerifyAsync("INV-1", None));
            // The case name and the actual kind go into the assertion text, so a mismatch shows
            // which case failed and what it got.
            Assert.True(kind == failure.Kind, $"{name}: {failure.Kind}");
            Assert.DoesNotContain("INV-1", failure.Message);
        }

        // The same call with the good answer; the test expects Paid's amount 5000 back as 5000m
        // and its currency unchanged.
        var paid = await Client((r, _) => Reply(r, HttpStatusCode.OK, Paid)).VerifyAsync("INV-1", None);
        Assert.Equal(new PaystackTransaction("INV-1", PaystackTransactionStatus.Success, "NGN", 5000m), paid);
    }

    [Fact]
    public async Task Only_the_answer_that_means_absent_reads_as_absent()
    {
        var missing = Client((r, _) => Reply(r, HttpStatusCode.NotFound, "{}"));
        var refused = Client((r, _) => Reply(r, HttpStatusCode.BadRequest, """{"status":false,"code":"invalid_auth"}"""));
        var failing = Client((r, _) => Reply(r, HttpStatusCode.ServiceUnavailable, "{}"));
        var split = PaystackSplit.None;
        var naira = PaystackCurrencies.FromAlpha("NGN")!;

        // A 404 reads as absent for both lookups. A 400 refusal reads as null only for a charge;
        // the same 400 on a customer lookup throws, with the body's code in the message. A 503
        // throws for both kinds of call.
        Assert.Null(await missing.FindCustomerAsync("CUS_abc", None));
        Assert.Null(await missing.FindTransactionAsync("INV-1", None));
        Assert.Null(await refused.ChargeAuthorizationAsync("a@b.co", 100, "AUTH_x", "r", naira, split, None));
        var failure = await Assert.ThrowsAsync<PaystackApiException>(() => refused.FindCustomerAsync("CUS_abc", None));
        Assert.Equal("Paystack fetch customer failed: HTTP 400 invalid_auth.", failure.Message);
        await Assert.ThrowsAsync<PaystackApiException>(() => failing.ChargeAuthorizationAsync("a@b.co", 100, "AUTH_x", "r", naira, split, None));
        await Assert.ThrowsAsync<PaystackApiException>(() => failing.FindTransactionAsync("INV-1", None));
    }

    [Fact]
    public async Task A_refund_list_that_may_be_incomplete_is_refused()
    {
        // Builds a list body with count copies of one processed refund and an optional meta tail
        // after the data array. In this $$ raw string, double braces mark interpolation holes and
        // single braces stay literal JSON.
        static string List(int count, string meta) =>
            $$"""{"status":true,"data":[{{string.Join(",", Enumerable.Repeat("""{"id":1,"status":"processed","merchant_note":"n","transaction":7}""", count))}}]{{meta}}}""";

        // A page filled to MaxRefundsPerPage with no meta may have more behind it, and a pageCount
        // of 2 says so outright. One short of the limit is taken as the whole list.
        var full = Client((r, _) => Reply(r, HttpStatusCode.OK, List(PaystackEndpoints.MaxRefundsPerPage, "")));
        var paged = Client((r, _) => Reply(r, HttpStatusCode.OK, List(1, ""","meta":{"pageCount":2}""")));
        var whole = Client((r, _) => Reply(r, HttpStatusCode.OK, List(PaystackEndpoints.MaxRefundsPerPage - 1, "")));

        Assert.Equal(PaystackFailureKind.IncompleteRefundList,
            (await Assert.ThrowsAsync<PaystackApiException>(() => full.ListRefundsAsync("INV-1", None))).Kind);
        Assert.Equal(PaystackFailureKind.IncompleteRefundList,
            (await Assert.ThrowsAsync<PaystackApiException>(() => paged.ListRefundsAsync("INV-1", None))).Kind);
        var refunds = await whole.ListRefundsAsync("INV-1", None);
        // The page held MaxRefundsPerPage - 1 refunds, so this count of 99 matches only with a
        // limit of 100.
        Assert.Equal(99, refunds.Count);
        // The numeric id 1 is read back as the string "1", and the status "processed" as
        // Processed.
        Assert.Equal(new PaystackRefund("1", PaystackRefundStatus.Processed, "n"), refunds[0]);
    }

    /// <summary>
    /// A successful verify body for INV-1; the status false case is derived from it by swapping the
    /// flag.
    /// </summary>
    private const string Paid = """{"status":true,"data":{"reference":"INV-1","status":"success","amount":5000,"currency":"NGN"}}""";

    /// <summary>
    /// Each client sends through its own HttpClient on a ScriptedHandler running the given answer.
    /// It uses the harness key, logs nothing and times out on the shared fake clock.
    /// </summary>
    private PaystackApiClient Client(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) =>
        new(new HttpClient(new ScriptedHandler(answer)), new PaystackClientOptions(Harness.Key),
            NullLogger.Instance, new PluginHttp(_time));

    /// <summary>
    /// RequestMessage is set to the request sent, so the final-host check sees the host that was
    /// asked for. The other host case passes a different request to fail that check.
    /// </summary>
    private static Task<HttpResponseMessage> Reply(HttpRequestMessage request, HttpStatusCode status, string body) =>
        Task.FromResult(new HttpResponseMessage(status)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
            RequestMessage = request,
        });
}
