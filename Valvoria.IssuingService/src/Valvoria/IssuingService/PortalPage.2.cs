using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;


/// <summary>
/// No version key is passed, so portal asset URLs always end in ?v=0. selfLicense is null when no
/// state is given.
/// </summary>
public static class PortalPage
{
    /// <summary>End-user customer portal. The page is a thin shell around the portal.js UI module;
    /// the customer's data is loaded client-side.</summary>
    public static string Render(BrandConfig brand, SelfLicenseState? license = null, DateTime? nowUtc = null)
        => UiShell.Render("portal", "portal.js", brand, Valvoria.IssuingService.Resources.UiMessages.Get("portal.yourLicenses"),
            new Dictionary<string, object?> { ["selfLicense"] = UiShell.SelfLicense(license, nowUtc ?? DateTime.UtcNow) });
}
