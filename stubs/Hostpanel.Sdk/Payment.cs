// Stands in for the Hostpanel plug-in SDK: the payment shapes and the interfaces the panel calls a gateway through.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.StoredCredentials;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>One payment the panel asks for; Currency is an ISO 4217 numeric code, or null for the gateway's own.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string? PayerEmail,
    string ReturnUrl,
    string? Description = null,
    bool SavePaymentMethod = false,
    string? CustomerRef = null);

/// <summary>The gateway's id for the payment, and the address the customer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? RawStatus,
    long? AmountMinor = null,
    string? Currency = null)
{
    public SavedMethod? SavedMethod { get; init; }
}

public sealed record RefundInstruction(string GatewayOrderId, long AmountMinor, string? RefundId);

public enum PaymentRefundState { Completed, Pending, Failed }

public sealed record PaymentRefundResult(PaymentRefundState State, string? Reference)
{
    public static PaymentRefundResult Completed(string? reference) => new(PaymentRefundState.Completed, reference);

    public static PaymentRefundResult Pending(string? reference) => new(PaymentRefundState.Pending, reference);

    public static PaymentRefundResult Failed(string? reference) => new(PaymentRefundState.Failed, reference);
}

public interface IPaymentPlugin
{
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string?> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

public interface IPaymentReturnPlugin
{
    Task<GatewayPaymentStatus> CompleteAsync(
        string gatewayOrderId, IReadOnlyDictionary<string, string> returnParameters, CancellationToken ct);
}

public interface IPaymentRefundStatePlugin
{
    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}
