/*
 * Gathers the client's settings into one mutable object whose properties default to empty strings,
 * an empty key list, the VALVORIA_LICENSE variable name, a tolerance of 1, 24.0 hours, or null.
 */
using System.Text.Json;
using Valvoria.Coverage;
using Valvoria.Licensing;
using Valvoria.NodeLock;

namespace Valvoria.Client;

public sealed class ValvoriaOptions
{
    public string Product { get; set; } = "";
    public string PublicKeyBase64 { get; set; } = "";
    /// <summary>
    /// Starts as an empty list rather than null, so entries can be added without first assigning a
    /// list.
    /// </summary>
    public List<string> AdditionalPublicKeysBase64 { get; set; } = new();
    public string? LicenseString { get; set; }
    public string? LicenseFilePath { get; set; }
    public string? ConfigLicensePath { get; set; }
    public string? DefaultLicensePath { get; set; }
    public string EnvVarName { get; set; } = "VALVORIA_LICENSE";
    public string? ServiceUrl { get; set; } = null;
    public string? LeaseCachePath { get; set; }
    public int NodeLockTolerance { get; set; } = 1;
    /// <summary>
    /// A double, so fractions of an hour can be set.
    /// </summary>
    public double ClockTamperToleranceHours { get; set; } = 24.0;
    public HttpMessageHandler? HttpMessageHandler { get; set; }
    public string? RevocationListJson { get; set; }
    public string? RevocationListPath { get; set; }
    public IMachineComponents? MachineComponents { get; set; }
    public Func<DateTime>? UtcNow { get; set; }
    public string? LocalStatePath { get; set; }
    public CoverageBuildInfo? CoverageBuild { get; set; }
}
