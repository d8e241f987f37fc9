using System.Globalization;
using System.Net;
using System.Text.Json;

namespace Valvoria.IssuingService;

/// <summary>
///  Which sign-in methods the UI surfaces offer. NeedsSetup is set when no
///  account has a usable password yet.
/// </summary>
public sealed record UiAuthMethods(bool Password, bool Supabase, bool Google, bool GitHub, bool Sso,
    bool SelfSignup, bool NeedsSetup = false);

/// <summary>
///  Self-contained login-UI surface (login / admin / apply) — identical
///  markup for every surface. The served config block carries a per-request
///  brand snapshot.
/// </summary>
public static class UiShell
{
    /// <summary>
    ///  Self-license snapshot for the UI. <c>tone</c> is "off" when enforcement
    ///  is disabled, otherwise the current phase. Null when there is no loaded
    ///  snapshot.
    /// </summary>
    public static object? SelfLicense(Services.SelfLicenseState? st, DateTime nowUtc)
    {
        // Callers get null rather than an "off" tone when there is no snapshot.
        if (st == null) return null;
        // The phase is only computed when enforcement is on.
        var phase = st.Enforced ? st.Phase(nowUtc) : "off";
        return new
        {
            tone = phase,
            msg = st.Message,
            trial = st.IsTrial,
            daysUntilExpiry = st.DaysUntilExpiry(nowUtc),
            graceDaysLeft = st.GraceDaysLeft(nowUtc),
            enforced = st.Enforced,
            status = st.Status.ToString(),
            edition = st.DisplayEdition,
            community = st.IsCommunityNow(nowUtc),
        };
    }

    public static string Render(string surface, string entryModule, BrandConfig brand, string title,
        IDictionary<string, object?> config, string? topNotice = null, string? footer = null)
    {
        // Server-side chrome language: the page is tagged with the current UI
        // culture and the UI string catalog in that culture is served as
        // `strings`.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; // "en" / "zh" / "ja"
        // Copying leaves the caller's dictionary untouched, and the indexer writes overwrite any
        // caller keys named surface, lang, brand or strings.
        var conf = new Dictionary<string, object?>(config)
        {
            ["surface"] = surface,
            ["lang"] = lang,
            ["brand"] = new
            {
                name = brand.Name, company = brand.Company, logoUrl = brand.LogoUrl,
                color = brand.Color, supportUrl = brand.SupportUrl,
            },
            ["strings"] = Resources.UiMessages.All(),
        };
        var json = JsonSerializer.Serialize(conf);
        // Only the stylesheet gets the fallback accent; brand.color in the config keeps the raw
        // value, which may be null.
        var accent = string.IsNullOrEmpty(brand.Color) ? "#16A34A" : brand.Color;
        // Per-release cache-busting query taken from the configured version.
        var version = config.TryGetValue("version", out var vo) ? vo?.ToString() : null;
        // A missing or empty version gives "?v=0". "1.4 beta" gives "?v=1.4+beta". The same query
        // goes on the stylesheet and on the entry module.
        var versionQuery = "?v=" + WebUtility.UrlEncode(version is { Length: > 0 } v ? v : "0");
        return "<!doctype html>\n" +
               "<html lang=\"" + WebUtility.HtmlEncode(lang) + "\">\n" +
               "<head>\n" +
               "<meta charset=\"utf-8\">\n" +
               "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
               "<meta name=\"color-scheme\" content=\"light dark\">\n" +
               "<title>" + WebUtility.HtmlEncode(brand.Name) + " — " + WebUtility.HtmlEncode(title) + "</title>\n" +
               "<link rel=\"icon\" href=\"/ui/favicon.svg\" type=\"image/svg+xml\">\n" +
               "<link rel=\"stylesheet\" href=\"/ui/kr.css" + versionQuery + "\">\n" +
               "<style>:root{--brand-accent:" + WebUtility.HtmlEncode(accent) + "}</style>\n" +
               "<script>window.KR_CONFIG=" + json + ";</script>\n" +
               "</head>\n<body>\n" +
               topNotice +
               "<div id=\"kr-root\"></div>\n" +
               "<noscript><p style=\"padding:24px;font:15px system-ui\">" + WebUtility.HtmlEncode(Resources.UiMessages.Get("ui.noscript")) + "</p></noscript>\n" +
               "<script type=\"module\" src=\"/ui/" + entryModule + versionQuery + "\"></script>\n" +
               footer +
               "</body>\n</html>\n";
    }

}
