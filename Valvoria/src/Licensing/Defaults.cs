namespace Valvoria.Licensing;

/// <summary>Shared defaults of issuer and client.</summary>
public static class Defaults
{
    /// <summary>Lifetime of an activation lease, in days.</summary>
    public const int LeaseTtlDays = 14;
}
