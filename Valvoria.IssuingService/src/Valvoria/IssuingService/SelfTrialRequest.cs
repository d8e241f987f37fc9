namespace Valvoria.IssuingService;

/// <summary>
/// Request payload for triggering a self-service trial.
/// </summary>
public sealed record SelfTrialRequest(
    string Email,
    string Company);
