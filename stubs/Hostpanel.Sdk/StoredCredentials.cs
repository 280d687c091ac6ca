// Stands in for the Hostpanel plug-in SDK: the stored-credential shapes and the interface the panel calls them through.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.StoredCredentials;

public sealed record CredentialCustomerContext(string? Email, string? Name);

public sealed record CredentialCustomerResult(string CustomerRef);

public sealed record SaveMethodContext();

public sealed record SaveMethodSession();

public sealed record SavedMethodResult(bool Saved);

/// <summary>Currency is an ISO 4217 numeric code, or null for the gateway's own.</summary>
public sealed record StoredChargeInstruction(
    string CustomerRef, string MethodRef, long AmountMinor, string? Currency, string IdempotencyKey);

public sealed record StoredChargeResult(
    StoredChargeOutcome Outcome, string? TransactionId, long? AmountMinor, string? Currency, string? FailureCode);

public sealed record StoredChargeLookup(
    bool Found,
    StoredChargeOutcome? Outcome,
    string? TransactionId,
    long? AmountMinor,
    string? Currency,
    string? FailureCode);

public sealed record SavedMethod(
    string MethodRef, string? Brand, string? Last4, int ExpiryMonth, int ExpiryYear, bool IsDefault)
{
    public SavedMethodKind Kind { get; init; }
}

public interface IStoredCredentialPlugin
{
    Task<CredentialCustomerResult> EnsureCustomerAsync(CredentialCustomerContext context, CancellationToken ct);

    Task<SaveMethodSession> BeginSaveMethodAsync(SaveMethodContext context, CancellationToken ct);

    Task<SavedMethodResult> CompleteSaveMethodAsync(string sessionId, CancellationToken ct);

    Task<StoredChargeResult> ChargeAsync(StoredChargeInstruction instruction, CancellationToken ct);

    Task<StoredChargeLookup> FindChargeAsync(string customerRef, string idempotencyKey, CancellationToken ct);

    Task<IReadOnlyList<SavedMethod>> ListMethodsAsync(string customerRef, CancellationToken ct);

    Task SetDefaultMethodAsync(string customerRef, string methodRef, CancellationToken ct);

    Task RemoveMethodAsync(string customerRef, string methodRef, CancellationToken ct);
}
