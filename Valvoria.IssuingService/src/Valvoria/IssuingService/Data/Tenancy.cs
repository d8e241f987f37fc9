namespace Valvoria.IssuingService.Data;

/// <summary>Tenancy identifiers.</summary>
public static class Tenancy
{
    /// <summary>The default tenant id.</summary>
    public const string DefaultId = "default";
}
