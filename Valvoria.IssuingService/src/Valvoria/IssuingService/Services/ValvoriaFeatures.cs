namespace Valvoria.IssuingService.Services;

/// <summary>Self-licence feature names the API gates on. The value is kept hidden like the other edition features.</summary>
public static class ValvoriaFeatures
{
    public const string Apps = "<apps-feature>";
}
