/*
 * Builds the tenant dashboard page by deciding which sign-in methods to advertise. It packs those
 * methods, the public Supabase settings, a license snapshot and a version string into a boot
 * config, which UiShell.Render embeds in the shared HTML shell.
 */
using System.Text.Json;

namespace Valvoria.IssuingService;

public static class DashboardPage
{
    /// <summary>Tenant-facing self-serve SPA (/dashboard). Password sign-in is offered by default only
    /// when neither Supabase nor an OAuth provider is active.</summary>
    public static string Render(BrandConfig brand, Valvoria.IssuingService.Services.SupabaseAuthOptions? supabase = null,
        bool oauthGoogle = false, bool oauthGitHub = false, Valvoria.IssuingService.Services.SelfLicenseState? license = null,
        DateTime? nowUtc = null, UiAuthMethods? auth = null, string? version = null)
    {
        // Supabase counts as on only when it is enabled and has an anon key; otherwise its url and
        // anonKey go out as empty strings.
        var supaOn = supabase?.Enabled == true && !string.IsNullOrEmpty(supabase.AnonKey);
        // With no explicit auth set, password sign-in is on only when Supabase, Google and GitHub
        // are all off, while SSO and self-signup stay off.
        auth ??= new UiAuthMethods(Password: !supaOn && !oauthGoogle && !oauthGitHub, Supabase: supaOn,
            Google: oauthGoogle, GitHub: oauthGitHub, Sso: false, SelfSignup: false);
        var cfg = new Dictionary<string, object?>
        {
            ["auth"] = new { password = auth.Password, supabase = auth.Supabase && supaOn, google = auth.Google, github = auth.GitHub, sso = auth.Sso, selfSignup = auth.SelfSignup },
            ["supabase"] = new { url = supaOn ? supabase!.Url : "", anonKey = supaOn ? supabase!.AnonKey : "" },
            ["selfLicense"] = UiShell.SelfLicense(license, nowUtc ?? DateTime.UtcNow),
            ["version"] = version ?? "",
            // Docs host for the /docs link.
            ["docsUrl"] = "https://docs.example/docs/valvoria",
        };
        return UiShell.Render("dashboard", "dashboard.js", brand, Valvoria.IssuingService.Resources.UiMessages.Get("dash.licensing"), cfg);
    }
}
