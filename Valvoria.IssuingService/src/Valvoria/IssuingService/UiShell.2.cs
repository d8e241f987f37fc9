using System.Globalization;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Valvoria.IssuingService;


/// <summary>Shared HTML shell for the JS UI surfaces: brand color and display name, an inline no-JS
/// notice and a boot config payload for client-side data hydration.</summary>
public static class UiShell
{
    /// <summary>
    /// The caller's config is copied. surface, lang, brand and strings then overwrite any keys of
    /// the same name.
    /// </summary>
    public static string Render(string surface, string entryModule, BrandConfig brand, string title,
        IDictionary<string, object?> config)
    {
        // The current UI culture sets both the html lang attribute and the client's lang.
        var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var cfg = new Dictionary<string, object?>(config)
        {
            ["surface"] = surface,
            ["lang"] = lang,
            ["brand"] = new { displayName = brand.Name, company = brand.Company, logoUrl = brand.LogoUrl, color = brand.Color, supportUrl = brand.SupportUrl },
            ["strings"] = Valvoria.IssuingService.Resources.UiMessages.All(),           // current-language catalog
        };
        var json = JsonSerializer.Serialize(cfg);
        // An empty brand color falls back to the default green accent.
        var accent = string.IsNullOrEmpty(brand.Color) ? "#16A34A" : brand.Color;
        // Append the version as a cache-busting token to the asset URLs; "0" when none is given.
        var uiv = WebUtility.UrlEncode((config.TryGetValue("version", out var vv) ? vv?.ToString() : null) is { Length: > 0 } v ? v : "0");
        // The stylesheet and the entry module share one token, so a version change refetches both.
        var vq = $"?v={uiv}";
        return $$"""
<!doctype html>
<html lang="{{WebUtility.HtmlEncode(lang)}}">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta name="color-scheme" content="light dark">
<title>{{WebUtility.HtmlEncode(brand.Name)}} — {{WebUtility.HtmlEncode(title)}}</title>
<link rel="icon" href="/ui/favicon.svg" type="image/svg+xml">
<link rel="stylesheet" href="/ui/kr.css{{vq}}">
<style>:root{--brand-accent:{{WebUtility.HtmlEncode(accent)}}}</style>
<script>window.KR_CONFIG={{json}};</script>
</head>
<body>
<div id="kr-root"></div>
<noscript><p style="padding:24px;font:15px system-ui">{{WebUtility.HtmlEncode(Valvoria.IssuingService.Resources.UiMessages.Get("ui.noscript"))}}</p></noscript>
<script type="module" src="/ui/{{entryModule}}{{vq}}"></script>
</body>
</html>

""";
    }

    /// <summary>Compact self-hoster license snapshot for the toolbar health chip (null when there is
    /// no license state).</summary>
    public static object? SelfLicense(Valvoria.IssuingService.Services.SelfLicenseState? st, DateTime nowUtc)
    {
        if (st == null) return null;
        // With enforcement off the phase is reported as "off", but the day counts are still sent.
        var phase = st.Enforced ? st.Phase(nowUtc) : "off";
        return new { phase = phase, message = st.Message, isTrial = st.IsTrial,
            daysLeft = st.DaysUntilExpiry(nowUtc), graceDaysLeft = st.GraceDaysLeft(nowUtc),
            enforced = st.Enforced, status = st.Status.ToString() };
    }
}
