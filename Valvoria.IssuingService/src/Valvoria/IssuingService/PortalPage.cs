using System;
using System.Collections.Generic;
using Valvoria.IssuingService.Resources;
using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;

/// <summary>
/// Customer Portal page, rendered through the shared <see cref="UiShell"/>; the only
/// page-specific datum is the instance license state.
/// </summary>
public static class PortalPage
{
    /// <summary>
    /// nowUtc can be passed in so the license phase is computed against a fixed time; otherwise
    /// current UTC is used.
    /// </summary>
    public static string Render(
        BrandConfig brand,
        SelfLicenseState? license = null,
        DateTime? nowUtc = null)
    {
        var page = new Dictionary<string, object?>
        {
            ["selfLicense"] = UiShell.SelfLicense(license, nowUtc ?? DateTime.UtcNow),
        };
        return UiShell.Render("portal", "portal.js", brand, UiMessages.Get("portal.yourLicenses"), page,
            SelfLicenseBanner.Html(license, nowUtc ?? DateTime.UtcNow), SelfLicenseBanner.CommunityFooterHtml(license));
    }
}
