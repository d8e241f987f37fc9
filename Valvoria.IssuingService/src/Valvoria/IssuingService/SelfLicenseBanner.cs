using System;
using System.Net;
using Valvoria.IssuingService.Services;

namespace Valvoria.IssuingService;

/// <summary>
/// Server-rendered status banner for the Customer Portal (about the instance's own
/// <see cref="SelfLicenseState"/> only). Rendered as plain HTML.
/// </summary>
public static class SelfLicenseBanner
{
    /// <summary>
    /// HTML for the status banner, or <c>""</c> when the license is not enforced or the
    /// instance is healthy.
    /// </summary>
    public static string Html(SelfLicenseState? st, DateTime nowUtc)
    {
        // No state, or a license that is not enforced, renders no banner.
        if (st == null || !st.Enforced)
        {
            return "";
        }

        var phase = st.Phase(nowUtc);
        // Healthy phases render nothing. Every phase other than gated and grace falls through to
        // the expiring-soon styling below.
        if (phase == "active" || phase == "off")
        {
            return "";
        }

        string bg, fg, border, title;
        var detail = "";
        if (phase == "gated")
        {
            bg = "#fef2f2"; fg = "#991b1b"; border = "#fecaca"; title = "License required";
        }
        else if (phase == "grace")
        {
            bg = "#fff7ed"; fg = "#9a3412"; border = "#fed7aa";
            title = "License expired — read-only grace period";
            var dg = st.GraceDaysLeft(nowUtc);
            // With no grace-day count, the title shows without a detail suffix.
            if (dg != null)
            {
                var days = dg.Value;
                // Singular only for exactly 1: "1 grace day left", "3 grace days left", "0 grace
                // days left".
                detail = $" · {days} grace day{(days == 1 ? "" : "s")} left";
            }
        }
        else
        {
            bg = "#fffbeb"; fg = "#92400e"; border = "#fde68a";
            title = st.IsTrial ? "Trial ending soon" : "License expiring soon";
            var d = st.DaysUntilExpiry(nowUtc);
            if (d != null)
            {
                var days = d.Value;
                detail = $" · {days} day{(days == 1 ? "" : "s")} left";
            }
        }

        // Message, title and detail are all HTML-encoded because they are interpolated straight
        // into markup.
        var esc = WebUtility.HtmlEncode(st.Message);
        return $"<div style=\"background:{bg};color:{fg};border-bottom:1px solid {border};"
             + "padding:10px 16px;font:600 13px/1.45 system-ui,-apple-system,Segoe UI,sans-serif;text-align:center\">"
             + $"<strong>{WebUtility.HtmlEncode(title)}{WebUtility.HtmlEncode(detail)}</strong> — {esc}</div>";
    }

    /// <summary>
    /// Community Edition "Powered by Valvoria" footer. Empty string for non-Community instances.
    /// </summary>
    public static string CommunityFooterHtml(SelfLicenseState? st)
    {
        if (st == null || !st.IsCommunity)
        {
            return "";
        }

        return "<div style=\"text-align:center;padding:14px 16px;color:#64748b;"
             + "font:500 12px/1.5 system-ui,-apple-system,Segoe UI,sans-serif;"
             + "border-top:1px solid #e2e8f0;margin-top:24px\">Powered by "
             + "<a href=\"https://rennerix.com/valvoria\" style=\"color:#4f46e5;text-decoration:none\" "
             + "target=\"_blank\" rel=\"noopener\">Valvoria</a> Community Edition</div>";
    }
}
