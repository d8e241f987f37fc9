namespace Valvoria.Client;

/// <summary>Identifies where the client sourced the license.</summary>
public enum LicenseSourceKind
{
    /// <summary>
    /// The numbers are explicit, so reordering members keeps each numeric value unchanged.
    /// </summary>
    None = 0,
    ExplicitString = 1,
    ExplicitFile = 2,
    EnvironmentVariable = 3,
    Config = 4,
    DefaultPath = 5,
    Lease = 6,
}
