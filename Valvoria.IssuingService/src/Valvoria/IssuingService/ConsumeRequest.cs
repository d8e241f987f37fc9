namespace Valvoria.IssuingService;

/// <summary>Request body for consuming credits by key.</summary>
public sealed record ConsumeRequest(
    string Key,
    string Product,
    string Action,
    long? Quantity = null,
    string? IdempotencyKey = null,
    bool DryRun = false);

/// <summary>Counterpart of <see cref="ConsumeRequest"/> without a key or product.</summary>
public sealed record ConsumeByActionRequest(
    string Action,
    long? Quantity = null,
    string? IdempotencyKey = null,
    bool DryRun = false);
