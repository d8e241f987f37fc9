namespace Valvoria.Client;

/// <summary>One credit pool's balance as the issuing service reports it.</summary>
public sealed record PoolBalance(string Id, string Name, string Unit, long Balance);

/// <summary>The service's answer to a consume (or dry-run) request.</summary>
public sealed record ConsumeResult(string Status, long Balance, long TotalCost, long UnitCost,
    long Quantity, bool Idempotent, string? Unit, string? PoolId);
