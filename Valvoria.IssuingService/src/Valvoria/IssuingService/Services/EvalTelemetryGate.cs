namespace Valvoria.IssuingService.Services;

/// <summary>
/// Only "1", after trimming, opts out. Values like "true" or "yes" leave telemetry on.
/// </summary>
public static class EvalTelemetryGate
{
    /// <summary>Whether to forward a trial's signup/renewal to the central tracker. Operator mode wins — the operator's own
    /// test trials must not count; VALVORIA_NO_TELEMETRY=1 lets an anonymous evaluator opt out.</summary>
    public static bool Enabled(bool operatorMode, string? noTelemetryEnv)
        => !operatorMode && noTelemetryEnv?.Trim() != "1";
}
