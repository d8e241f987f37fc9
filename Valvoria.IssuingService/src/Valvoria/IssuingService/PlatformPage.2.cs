using System.Text.Json;

namespace Valvoria.IssuingService;


public static class PlatformPage
{
    /// <summary>Platform console (/platform). The operatorMode flag is handed to the client in its
    /// boot config.</summary>
    public static string Render(BrandConfig brand, bool operatorMode = true, string? version = null)
    {
        // An absent version is sent as "". UiShell then uses the cache token "0".
        var cfg = new Dictionary<string, object?>
        {
            ["operatorMode"] = operatorMode,
            ["version"] = version ?? "",
        };
        return UiShell.Render("platform", "platform.js", brand, Valvoria.IssuingService.Resources.UiMessages.Get("ui.plat.title"), cfg);
    }
}
