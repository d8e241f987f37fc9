namespace Valvoria.IssuingService.Services;

/// <summary>
/// Result of a deduct.
/// </summary>
public sealed record DeductOutcome(
    string Status,
    long Balance,
    long Deducted,
    bool Idempotent,
    bool Overage = false);
