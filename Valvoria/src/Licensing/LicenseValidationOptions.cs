using System;
using Valvoria.NodeLock;

namespace Valvoria.Licensing;

/// <summary>What a license or lease must satisfy besides its signature.</summary>
public sealed class LicenseValidationOptions
{
    /// <summary>When set, a document scoped to another product is refused.</summary>
    public string? ExpectedProduct { get; set; }
    /// <summary>Component source for machine binding; null reads the real machine.</summary>
    public IMachineComponents? MachineComponents { get; set; }
    /// <summary>How many fingerprint components may drift (see <see cref="MachineFingerprint.Matches"/>).</summary>
    public int NodeLockTolerance { get; set; } = 1;
    /// <summary>Injected clock; null uses the system UTC time.</summary>
    public Func<DateTime>? UtcNow { get; set; }
}
