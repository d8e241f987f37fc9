/*
 * Builds the service's outgoing emails and hands each one, as an EmailMessage, to the injected
 * IEmailSender: magic sign-in links, trial keys, workspace invites, expiry and seat-limit
 * warnings, and vendor digests. Subjects and bodies come from UiMessages templates filled with
 * brand settings and call arguments, and every body ends with Signature(). Every message except
 * the vendor digest sets its reply address to the brand's support mailbox when one is configured.
 * Trial mail is the only one that also carries an HTML card, built by TrialHtml, and a plain-text
 * contact block from ContactPlain.
 */
using Valvoria.IssuingService.Resources;

namespace Valvoria.IssuingService.Services;

/// <summary>Friendly notifications built on top of any IEmailSender, with the brand config.</summary>
public sealed class NotificationService
{
    /// <summary>
    /// Sender that receives the finished messages; this class only composes text and never talks to
    /// a mail server itself.
    /// </summary>
    private readonly IEmailSender _email;
    /// <summary>
    /// Brand settings read on every send: name, colour, logo, support and sales addresses, support
    /// URL and company.
    /// </summary>
    private readonly BrandConfig _brand;
    /// <summary>
    /// Base URL for links, stored without trailing slashes. A null value becomes an empty string,
    /// which turns off the invite dashboard link.
    /// </summary>
    private readonly string _publicUrl;

    public NotificationService(IEmailSender email, BrandConfig brand, string publicUrl)
    {
        // TrimEnd strips every trailing slash, so "base//" is stored as "base" and
        // SendTeamInviteAsync appends "/dashboard" without doubling the slash.
        _email = email; _brand = brand; _publicUrl = (publicUrl ?? "").TrimEnd('/');
    }

    /// <summary>
    /// Footer shared by every plain-text body. With Name "Demo" and no SupportUrl it yields a blank
    /// line followed by "— Demo". When a SupportUrl is set, a second line holds the localized
    /// support label and the URL.
    /// </summary>
    private string Signature() =>
        "\n\n— " + _brand.Name + (string.IsNullOrEmpty(_brand.SupportUrl) ? "" : "\n" + UiMessages.Get("email.supportLabel") + " " + _brand.SupportUrl);

    /// <summary>
    /// Passes the brand name to both the subject and body templates, with the link as the body's
    /// second argument.
    /// </summary>
    public Task SendMagicLinkAsync(string toEmail, string link) =>
        _email.SendAsync(new EmailMessage(toEmail, UiMessages.Format("email.magicSubject", _brand.Name),
            UiMessages.Format("email.magicBody", _brand.Name, link) + Signature(), ReplyTo: ReplyToAddress));

    /// <summary>Deliver a self-serve trial key: plain-text plus a branded HTML card.</summary>
    public Task SendTrialAsync(string toEmail, string productName, string key, string tier, int days, DateTime? expiresUtc)
    {
        // Date only, in ISO order. A null expiry becomes an empty string, so the template and the
        // HTML card show a blank expiry.
        var expiry = expiresUtc?.ToString("yyyy-MM-dd") ?? "";
        var tierLabel = FriendlyTier(tier);

        // The plain-text part runs in this order: the filled template, then the contact block
        // (empty when neither address is set), then the signature.
        var plain = UiMessages.Format("email.trialBody", productName, days.ToString(), key, tierLabel, expiry)
            + ContactPlain() + Signature();

        var html = TrialHtml(productName, key, tierLabel, days, expiry);

        // The sales address, or null when unset, goes to EmailMessage as an extra argument ahead
        // of the reply address.
        var sales = string.IsNullOrEmpty(_brand.SalesEmail) ? null : _brand.SalesEmail;
        return _email.SendAsync(new EmailMessage(toEmail, UiMessages.Format("email.trialSubject", productName), plain, html, sales, ReplyToAddress));
    }

    /// <summary>Where replies should go (support mailbox), falling back to the SMTP sender.</summary>
    private string? ReplyToAddress => string.IsNullOrEmpty(_brand.SupportEmail) ? null : _brand.SupportEmail;

    /// <summary>
    /// Maps tier codes to display names without regard to case or surrounding spaces: " ENT " gives
    /// "Enterprise". Unknown codes only get their first letter upper-cased, so "gold" gives "Gold"
    /// and "GOLD" stays "GOLD".
    /// </summary>
    private static string FriendlyTier(string tier)
    {
        // Null becomes "" and is caught by the empty case, so the fallback's t[0] only ever runs
        // on a non-empty string.
        var t = (tier ?? "").Trim();
        return t.ToLowerInvariant() switch
        {
            "pro" => "Pro",
            "ent" or "enterprise" => "Enterprise",
            "std" or "standard" => "Standard",
            "free" => "Free",
            "" => "",
            _ => char.ToUpperInvariant(t[0]) + t[1..]
        };
    }

    /// <summary>
    /// Plain-text counterpart of the HTML contact row. With both addresses set it returns a blank
    /// line, then "Support: …", then "Sales: …"; with neither set it returns "" so no stray blank
    /// lines are added.
    /// </summary>
    private string ContactPlain()
    {
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(_brand.SupportEmail)) lines.Add("Support: " + _brand.SupportEmail);
        if (!string.IsNullOrEmpty(_brand.SalesEmail)) lines.Add("Sales: " + _brand.SalesEmail);
        return lines.Count == 0 ? "" : "\n\n" + string.Join("\n", lines);
    }

    /// <summary>Minimal, email-safe HTML (table layout, inline styles) themed by the brand config.</summary>
    private string TrialHtml(string productName, string key, string tierLabel, int days, string expiry)
    {
        // Every caller-supplied or brand value placed inside HTML text or attributes goes through
        // this encoder, and null becomes "".
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
        // The accent colour is used as raw CSS in the header band and the link colours; a built-in
        // blue is used when the brand colour is blank.
        var accent = string.IsNullOrWhiteSpace(_brand.Color) ? "#2f63f6" : _brand.Color;
        var p = E(productName);
        var k = E(key);

        // Header band: logo image when set, otherwise the company name on the accent colour.
        var header = string.IsNullOrEmpty(_brand.LogoUrl)
            ? "<span style=\"font-size:18px;font-weight:700;color:#ffffff;letter-spacing:.2px;\">" + E(_brand.Name) + "</span>"
            : $"<img src=\"{E(_brand.LogoUrl)}\" alt=\"{E(_brand.Name)}\" height=\"26\" style=\"height:26px;display:block;\">";

        // Contact footer row.
        var contactParts = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(_brand.SupportEmail))
            contactParts.Append($"Support: <a href=\"mailto:{E(_brand.SupportEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SupportEmail)}</a><br>");
        if (!string.IsNullOrEmpty(_brand.SalesEmail))
            contactParts.Append($"Sales: <a href=\"mailto:{E(_brand.SalesEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SalesEmail)}</a>");
        // The whole contact section, including its "Questions?" line, is dropped when neither
        // address is configured.
        var contactHtml = contactParts.Length == 0 ? ""
            : $"<p style=\"margin:0 0 6px;font-size:13px;color:#48505e;\">Questions? We're happy to help.</p>" +
              $"<p style=\"margin:0;font-size:13px;color:#48505e;line-height:1.7;\">{contactParts}</p>";

        var footer = (!string.IsNullOrEmpty(_brand.Company))
            ? $"© {DateTime.UtcNow.Year} {E(_brand.Name)} · {E(_brand.Company)}"
            : $"© {DateTime.UtcNow.Year} {E(_brand.Name)}";

        // This is an interpolated raw string with single braces, so any literal CSS braces added
        // here would be read as interpolation holes. Values are inserted already encoded (p, k,
        // header, contactHtml, footer) or through E, except accent and the integer day count.
        return $"""
<!doctype html>
<html lang="en">
<head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"></head>
<body style="margin:0;padding:0;background:#f4f5f7;">
  <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#f4f5f7;padding:24px 12px;">
    <tr><td align="center">
      <table role="presentation" width="560" cellpadding="0" cellspacing="0" style="max-width:560px;width:100%;background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e6e8ec;font-family:-apple-system,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;">
        <tr><td style="background:{accent};padding:20px 32px;">{header}</td></tr>
        <tr><td style="padding:32px 32px 8px;">
          <h1 style="margin:0 0 8px;font-size:20px;font-weight:700;color:#11151c;">Your {p} trial is ready</h1>
          <p style="margin:0 0 20px;font-size:14px;line-height:1.6;color:#48505e;">Thanks for trying {p}. Your {days}-day trial key is below.</p>
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:0 0 22px;">
            <tr><td style="background:#f6f8fa;border:1px solid #e6e8ec;border-radius:10px;padding:16px 18px;">
              <div style="font-size:11px;text-transform:uppercase;letter-spacing:.08em;color:#8a93a2;margin-bottom:6px;">License key</div>
              <div style="font-family:SFMono-Regular,Consolas,Menlo,monospace;font-size:16px;font-weight:600;color:#11151c;word-break:break-all;">{k}</div>
              <div style="font-size:13px;color:#48505e;margin-top:12px;padding-top:10px;border-top:1px solid #e6e8ec;">Plan: <b style="color:#11151c;">{E(tierLabel)}</b> &nbsp;·&nbsp; Expires: <b style="color:#11151c;">{E(expiry)}</b></div>
            </td></tr>
          </table>
          <h2 style="margin:0 0 8px;font-size:14px;font-weight:700;color:#11151c;">Activate it</h2>
          <p style="margin:0 0 10px;font-size:14px;line-height:1.6;color:#48505e;">Install {p}, open <b>Help &rarr; Register</b> and paste the key &mdash; or from a terminal:</p>
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:0 0 14px;">
            <tr><td style="background:#0f1623;border-radius:8px;padding:12px 16px;font-family:SFMono-Regular,Consolas,Menlo,monospace;font-size:13px;color:#e6edf3;word-break:break-all;">nebula register --key {k}</td></tr>
          </table>
          <p style="margin:0;font-size:14px;line-height:1.6;color:#48505e;">For Docker or CI, set the <code style="background:#f0f2f5;padding:1px 6px;border-radius:4px;font-size:13px;">NEBULA_LICENSE_KEY</code> environment variable.</p>
          <p style="margin:16px 0 0;font-size:13px;line-height:1.6;color:#8a93a2;">It activates online once, then works offline until the trial ends.</p>
        </td></tr>
        <tr><td style="padding:20px 32px 24px;border-top:1px solid #eef0f3;background:#fafbfc;">
          {contactHtml}
          <p style="margin:14px 0 0;font-size:12px;color:#9aa3b2;">{footer}</p>
        </td></tr>
      </table>
    </td></tr>
  </table>
</body>
</html>
""";
    }

    /// <summary>Invitation to join a workspace.</summary>
    public Task SendTeamInviteAsync(string toEmail, string workspaceName, string role, string accessToken)
    {
        // When no public URL is configured the template still receives an empty link argument
        // rather than a partial path.
        var link = string.IsNullOrEmpty(_publicUrl) ? "" : _publicUrl + "/dashboard";
        return _email.SendAsync(new EmailMessage(toEmail, UiMessages.Format("email.inviteSubject", workspaceName),
            UiMessages.Format("email.inviteBody", workspaceName, role, link, toEmail, accessToken) + Signature(), ReplyTo: ReplyToAddress));
    }

    public Task SendExpiryWarningAsync(DueNotification n, string licensee, string product)
    {
        // A null DaysLeft gives the generic "soon" wording. Any value of 1 or less, including 0 or
        // negative, gives the "less than a day" wording. A value of 5 fills the days template with
        // 5.
        var when = n.DaysLeft is { } d ? (d <= 1 ? UiMessages.Get("email.whenLessDay") : UiMessages.Format("email.whenDays", d)) : UiMessages.Get("email.whenSoon");
        return _email.SendAsync(new EmailMessage(n.Email, UiMessages.Format("email.expirySubject", product, when),
            UiMessages.Format("email.expiryBody", licensee, product, n.LicenseId, when) + Signature(), ReplyTo: ReplyToAddress));
    }

    public Task SendSeatLimitAsync(DueNotification n, string licensee, string product) =>
        _email.SendAsync(new EmailMessage(n.Email, UiMessages.Format("email.seatSubject", product),
            UiMessages.Format("email.seatBody", licensee, product, n.LicenseId) + Signature(), ReplyTo: ReplyToAddress));

    /// <summary>
    /// Plain-text digest sent without a reply address. With lines ["a","b"] the body is the header
    /// text, a blank line, then " • a" and " • b" each on its own line, then the signature. An
    /// empty list leaves just the header and the signature.
    /// </summary>
    public Task SendVendorDigestAsync(string vendorEmail, IReadOnlyList<string> lines)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(UiMessages.Get("email.digestBody")).Append("\n\n");
        foreach (var l in lines) sb.Append(" • ").Append(l).Append('\n');
        sb.Append(Signature());
        return _email.SendAsync(new EmailMessage(vendorEmail, UiMessages.Format("email.digestSubject", _brand.Name), sb.ToString()));
    }
}
