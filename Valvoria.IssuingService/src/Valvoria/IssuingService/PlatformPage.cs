using System.Collections.Generic;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;

/// <summary>
/// Platform admin page, rendered through the shared <see cref="UiShell"/>: only
/// <c>operatorMode</c> and the backend <c>version</c> are page-specific.
/// </summary>
public static class PlatformPage
{
    /// <summary>
    /// The page data holds only operatorMode and version; title, brand and script come from the
    /// shared shell.
    /// </summary>
    public static string Render(BrandConfig brand, bool operatorMode = true, string? version = null)
    {
        // A null version becomes an empty string, so the page data always carries a string.
        var page = new Dictionary<string, object?>
        {
            ["operatorMode"] = operatorMode,
            ["version"] = version ?? "",
        };
        return UiShell.Render("platform", "platform.js", brand, UiMessages.Get("ui.plat.title"), page);
    }
}
