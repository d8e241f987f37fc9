namespace Valvoria.IssuingService.Services;

/// <summary>
/// Outbound lock-down (air gap): when blocked, the instance makes no calls of its own to the vendor
/// (telemetry, update check, feedback). Set VALVORIA_AIR_GAP to "1" or "true" to block.
/// </summary>
public sealed class OutboundGate
{
    private OutboundGate(bool blocked) => IsBlocked = blocked;

    public bool IsBlocked { get; }

    public static OutboundGate FromEnvironment(Func<string, string?> env)
    {
        var v = (env("VALVORIA_AIR_GAP") ?? "").Trim();
        return new OutboundGate(v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
    }
}
