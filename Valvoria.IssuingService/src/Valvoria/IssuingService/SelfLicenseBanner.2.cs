/*
 * Renders an inline HTML warning strip for the self-hosted license, or an empty string when none
 * is needed. The phase chooses the colours and the headline, and the grace and expiring branches
 * add a day countdown.
 */
using System.Net;
using System.Text.Json;

namespace Valvoria.IssuingService;


public static class SelfLicenseBanner
{
    public static string Html(Valvoria.IssuingService.Services.SelfLicenseState? st, DateTime nowUtc)
    {
        // A missing or unenforced license state never shows a banner.
        if (st is null || !st.Enforced) return "";
        var phase = st.Phase(nowUtc);
        // Any phase other than gated or grace falls through to the expiring-soon branch.
        if (phase is "active" or "off") return "";
        string bg, fg, border, head, tail = "";
        if (phase == "gated") { bg = "#fef2f2"; fg = "#991b1b"; border = "#fecaca"; head = "License required"; }
        else if (phase == "grace") { bg = "#fff7ed"; fg = "#9a3412"; border = "#fed7aa"; head = "License expired — read-only grace period";
            // For example, g = 1 gives " · 1 grace day left" and g = 3 gives " · 3 grace days
            // left"; a null g adds no tail.
            if (st.GraceDaysLeft(nowUtc) is { } g) tail = $" · {g} grace day{(g == 1 ? "" : "s")} left"; }
        else { bg = "#fffbeb"; fg = "#92400e"; border = "#fde68a"; head = st.IsTrial ? "Trial ending soon" : "License expiring soon";
            if (st.DaysUntilExpiry(nowUtc) is { } d) tail = $" · {d} day{(d == 1 ? "" : "s")} left"; }
        // The message, headline and tail are HTML-encoded because they are interpolated into
        // markup.
        var msg = WebUtility.HtmlEncode(st.Message);
        return $"<div style=\"background:{bg};color:{fg};border-bottom:1px solid {border};" +
               "padding:10px 16px;font:600 13px/1.45 system-ui,-apple-system,Segoe UI,sans-serif;text-align:center\">" +
               $"<strong>{WebUtility.HtmlEncode(head)}{WebUtility.HtmlEncode(tail)}</strong> — {msg}</div>";
    }
}
