// Stands in for Paystack's API, a billing service out of reach: an in-process handler (no socket, no address) that
// holds its records in memory and computes every answer from what it was sent and what it holds. It answers unpaid:
// a checkout is paid, a charge succeeds and a refund settles only through a test's own call.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Paystack.StandIn;

public sealed class StandInCustomer(long id, string code, string email)
{
    public long Id { get; } = id;
    public string Code { get; } = code;
    public string Email { get; } = email;
    public List<StandInAuthorization> Authorizations { get; } = [];
}

public sealed record StandInAuthorization(string Code, string Brand, string Last4, int ExpiryMonth, int ExpiryYear)
{
    public bool Active { get; set; } = true;
}

public sealed class StandInTransaction(long id, string reference, long amount, string currency, StandInCustomer customer)
{
    public long Id { get; } = id;
    public string Reference { get; } = reference;
    public long Amount { get; } = amount;
    public string Currency { get; } = currency;
    public StandInCustomer Customer { get; } = customer;
    public string Status { get; set; } = "abandoned";
    public JsonNode? Metadata { get; init; }
    public IReadOnlyList<string>? Channels { get; init; }
    public string? SplitCode { get; init; }
    public string? Subaccount { get; init; }
    public StandInAuthorization? Authorization { get; set; }
}

public sealed class StandInRefund(long id, StandInTransaction transaction, long amount, string? merchantNote)
{
    public long Id { get; } = id;
    public StandInTransaction Transaction { get; } = transaction;
    public long Amount { get; } = amount;
    public string? MerchantNote { get; } = merchantNote;
    public string Status { get; set; } = "processing";
}

public sealed class PaystackStandIn(string secretKey) : HttpMessageHandler
{
    private const string Alphanumerics = "abcdefghijklmnopqrstuvwxyz0123456789";

    private readonly object _gate = new();
    private readonly Dictionary<string, StandInTransaction> _transactions = new(StringComparer.Ordinal);
    private readonly List<StandInCustomer> _customers = [];
    private readonly List<StandInRefund> _refunds = [];
    private long _lastId = 1000;
    private bool _chargesSucceed;

    public StandInTransaction? Transaction(string reference)
    {
        lock (_gate) return _transactions.GetValueOrDefault(reference);
    }

    /// <summary>For tests only: the customer pays the checkout with a reusable card.</summary>
    public StandInAuthorization Pay(string reference)
    {
        lock (_gate)
        {
            var transaction = _transactions[reference];
            // In this stub the card's last four digits come from the transaction id, so id 1003
            // gives "1003" and id 12345 gives "2345", and the expiry is always December two years
            // on. Paystack reports the paying card's own digits and expiry.
            var card = new StandInAuthorization(
                "AUTH_" + RandomNumberGenerator.GetString(Alphanumerics, 10), "visa",
                (transaction.Id % 10000).ToString("D4"), 12, DateTime.UtcNow.Year + 2);
            transaction.Status = "success";
            transaction.Authorization = card;
            transaction.Customer.Authorizations.Add(card);
            return card;
        }
    }

    /// <summary>For tests only: charges of saved cards succeed from now on.</summary>
    public void LetChargesSucceed()
    {
        lock (_gate) _chargesSucceed = true;
    }

    /// <summary>For tests only: the bank settles the refund as processed, failed, reversed or needs-attention.</summary>
    public void SettleRefund(long id, string status)
    {
        lock (_gate) _refunds.Single(r => r.Id == id).Status = status;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        HttpStatusCode status;
        JsonObject answer;
        lock (_gate)
        {
            try
            {
                var body = string.IsNullOrEmpty(text)
                    ? new JsonObject()
                    : JsonNode.Parse(text) as JsonObject ?? throw new FormatException("The body is not an object.");
                (status, answer) = Answer(request, body);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
            {
                (status, answer) = Refuse(HttpStatusCode.BadRequest, "The request is not valid.", "invalid_request");
            }
        }

        return new HttpResponseMessage(status)
        {
            Content = new StringContent(answer.ToJsonString(), Encoding.UTF8, "application/json"),
            RequestMessage = request,
        };
    }

    private (HttpStatusCode, JsonObject) Answer(HttpRequestMessage request, JsonObject body)
    {
        if (string.IsNullOrEmpty(secretKey) || request.Headers.Authorization is not { Scheme: "Bearer" } bearer
            || bearer.Parameter != secretKey)
        {
            return Refuse(HttpStatusCode.Unauthorized, "Invalid key", "invalid_key");
        }

        var uri = request.RequestUri!;
        var segments = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        var post = request.Method == HttpMethod.Post;
        return (post, segments) switch
        {
            (true, ["transaction", "initialize"]) => Initialize(body),
            (false, ["transaction", "verify", var reference]) => Verify(reference),
            (true, ["transaction", "charge_authorization"]) => Charge(body),
            (false, ["customer", var codeOrEmail]) => FetchCustomer(codeOrEmail),
            (true, ["customer"]) => Ok(CustomerJson(CustomerFor(Text(body, "email")))),
            (true, ["customer", "authorization", "deactivate"]) => Deactivate(Text(body, "authorization_code")),
            (true, ["refund"]) => CreateRefund(body),
            (false, ["refund"]) => ListRefunds(uri),
            (false, ["refund", var id]) => FetchRefund(id),
            _ => Refuse(HttpStatusCode.NotFound, "Route not found", "route_not_found"),
        };
    }

    private (HttpStatusCode, JsonObject) Initialize(JsonObject body)
    {
        var reference = Text(body, "reference");
        if (_transactions.ContainsKey(reference))
        {
            return Refuse(HttpStatusCode.BadRequest, "Duplicate Transaction Reference", "duplicate_reference");
        }

        var transaction = new StandInTransaction(++_lastId, reference, Amount(body), Currency(body),
            CustomerFor(Text(body, "email")))
        {
            Metadata = body["metadata"]?.DeepClone(),
            Channels = body["channels"]?.AsArray().Select(c => c!.GetValue<string>()).ToList(),
            SplitCode = body["split_code"]?.GetValue<string>(),
            Subaccount = body["subaccount"]?.GetValue<string>(),
        };
        _transactions.Add(reference, transaction);
        var accessCode = RandomNumberGenerator.GetString(Alphanumerics, 15);
        return Ok(new JsonObject
        {
            ["authorization_url"] = "https://checkout.paystack.com/" + accessCode,
            ["access_code"] = accessCode,
            ["reference"] = reference,
        });
    }

    private (HttpStatusCode, JsonObject) Verify(string reference) =>
        _transactions.TryGetValue(reference, out var transaction)
            ? Ok(TransactionJson(transaction))
            : Refuse(HttpStatusCode.NotFound, "Transaction reference not found", "transaction_not_found");

    private (HttpStatusCode, JsonObject) Charge(JsonObject body)
    {
        var customer = _customers.FirstOrDefault(c => c.Email == Text(body, "email"));
        var code = Text(body, "authorization_code");
        var card = customer?.Authorizations.FirstOrDefault(a => a.Active && a.Code == code);
        var reference = Text(body, "reference");
        if (card is null || _transactions.ContainsKey(reference))
        {
            return Refuse(HttpStatusCode.BadRequest, "Invalid authorization or reference", "invalid_charge");
        }

        var transaction = new StandInTransaction(++_lastId, reference, Amount(body), Currency(body), customer!)
        {
            Status = _chargesSucceed ? "success" : "failed",
            Authorization = card,
            SplitCode = body["split_code"]?.GetValue<string>(),
            Subaccount = body["subaccount"]?.GetValue<string>(),
        };
        _transactions.Add(reference, transaction);
        return Ok(TransactionJson(transaction));
    }

    private (HttpStatusCode, JsonObject) FetchCustomer(string codeOrEmail) =>
        _customers.FirstOrDefault(c => c.Code == codeOrEmail || c.Email == codeOrEmail) is { } customer
            ? Ok(CustomerJson(customer))
            : Refuse(HttpStatusCode.NotFound, "Customer not found", "customer_not_found");

    private (HttpStatusCode, JsonObject) Deactivate(string code)
    {
        var card = _customers.SelectMany(c => c.Authorizations).FirstOrDefault(a => a.Code == code);
        if (card is null)
        {
            return Refuse(HttpStatusCode.NotFound, "Authorization code not found", "authorization_not_found");
        }

        card.Active = false;
        return (HttpStatusCode.OK, new JsonObject { ["status"] = true, ["message"] = "Authorization has been deactivated" });
    }

    private (HttpStatusCode, JsonObject) CreateRefund(JsonObject body)
    {
        var transaction = _transactions.GetValueOrDefault(Text(body, "transaction"));
        var left = transaction is null
            ? 0
            : transaction.Amount - _refunds.Where(r => r.Transaction == transaction && Stands(r)).Sum(r => r.Amount);
        var amount = body["amount"] is null ? left : Amount(body);
        if (transaction?.Status != "success" || amount <= 0 || amount > left)
        {
            return Refuse(HttpStatusCode.BadRequest, "Transaction cannot be refunded", "refund_refused");
        }

        var refund = new StandInRefund(++_lastId, transaction, amount, body["merchant_note"]?.GetValue<string>());
        _refunds.Add(refund);
        return Ok(RefundJson(refund, TransactionJson(transaction)));
    }

    /// <summary>
    /// In this stub the answer is always page 1 and any page parameter is ignored, whereas
    /// Paystack's list endpoints serve the page asked for.
    /// </summary>
    private (HttpStatusCode, JsonObject) ListRefunds(Uri uri)
    {
        var query = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1) ?? ""));
        var perPage = query.TryGetValue("perPage", out var size) ? int.Parse(size) : 50;
        var refunds = _refunds.Where(r => !query.TryGetValue("reference", out var reference)
                                          || r.Transaction.Reference == reference).ToList();
        var page = new JsonArray(refunds.Take(perPage).Select(r => (JsonNode)RefundJson(r, r.Transaction.Id)).ToArray());
        return (HttpStatusCode.OK, new JsonObject
        {
            ["status"] = true,
            ["data"] = page,
            ["meta"] = new JsonObject
            {
                ["total"] = refunds.Count,
                ["perPage"] = perPage,
                ["page"] = 1,
                ["pageCount"] = Math.Max(1, (refunds.Count + perPage - 1) / perPage),
            },
        });
    }

    private (HttpStatusCode, JsonObject) FetchRefund(string id) =>
        _refunds.FirstOrDefault(r => r.Id.ToString() == id) is { } refund
            ? Ok(RefundJson(refund, new JsonObject { ["id"] = refund.Transaction.Id, ["reference"] = refund.Transaction.Reference }))
            : Refuse(HttpStatusCode.NotFound, "Refund not found", "refund_not_found");

    private StandInCustomer CustomerFor(string email)
    {
        var customer = _customers.FirstOrDefault(c => c.Email == email);
        if (customer is null)
        {
            customer = new StandInCustomer(++_lastId, "CUS_" + RandomNumberGenerator.GetString(Alphanumerics, 15), email);
            _customers.Add(customer);
        }

        return customer;
    }

    private static bool Stands(StandInRefund refund) => refund.Status is not ("failed" or "reversed");

    private static string Text(JsonObject body, string name) =>
        body[name]?.GetValue<string>() is { Length: > 0 } value ? value : throw new FormatException(name);

    private static long Amount(JsonObject body) => body["amount"]!.GetValue<long>();

    private static string Currency(JsonObject body) => body["currency"]?.GetValue<string>() ?? "NGN";

    private static JsonObject TransactionJson(StandInTransaction transaction) => new()
    {
        ["id"] = transaction.Id,
        ["reference"] = transaction.Reference,
        ["status"] = transaction.Status,
        ["amount"] = transaction.Amount,
        ["currency"] = transaction.Currency,
        ["metadata"] = transaction.Metadata?.DeepClone(),
        ["customer"] = new JsonObject
        {
            ["id"] = transaction.Customer.Id,
            ["customer_code"] = transaction.Customer.Code,
            ["email"] = transaction.Customer.Email,
        },
        ["authorization"] = transaction.Authorization is { } card ? AuthorizationJson(card) : null,
    };

    private static JsonObject CustomerJson(StandInCustomer customer) => new()
    {
        ["id"] = customer.Id,
        ["customer_code"] = customer.Code,
        ["email"] = customer.Email,
        ["authorizations"] = new JsonArray(customer.Authorizations.Where(a => a.Active)
            .Select(a => (JsonNode)AuthorizationJson(a)).ToArray()),
    };

    private static JsonObject AuthorizationJson(StandInAuthorization card) => new()
    {
        ["authorization_code"] = card.Code,
        ["reusable"] = true,
        ["channel"] = "card",
        ["brand"] = card.Brand,
        ["last4"] = card.Last4,
        ["exp_month"] = card.ExpiryMonth.ToString("D2"),
        ["exp_year"] = card.ExpiryYear.ToString(),
    };

    private static JsonObject RefundJson(StandInRefund refund, JsonNode transaction) => new()
    {
        ["id"] = refund.Id,
        ["amount"] = refund.Amount,
        ["currency"] = refund.Transaction.Currency,
        ["status"] = refund.Status,
        ["merchant_note"] = refund.MerchantNote,
        ["transaction"] = transaction,
    };

    private static (HttpStatusCode, JsonObject) Ok(JsonObject data) =>
        (HttpStatusCode.OK, new JsonObject { ["status"] = true, ["data"] = data });

    private static (HttpStatusCode, JsonObject) Refuse(HttpStatusCode status, string message, string code) =>
        (status, new JsonObject { ["status"] = false, ["message"] = message, ["code"] = code });
}
