namespace Valvoria.IssuingService.Services;

/// <summary>Outcome of a top-up.</summary>
public sealed record TopUpOutcome(string Status, long Balance, long Added, bool Idempotent);
