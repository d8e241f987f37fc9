/*
 * Builds and sends the service's outgoing emails (sign-in links, trial keys, self-hosted trial
 * tokens, team invites, expiry and seat warnings, and a vendor digest) by filling localized
 * templates from UiMessages with brand settings and handing one EmailMessage per call to the
 * injected IEmailSender. Every send method except the digest appends the shared Signature footer
 * and sets the brand's support mailbox as Reply-To when one is configured. The two trial sends
 * produce both a plain-text part and an HTML part, and CC the sales mailbox when it is set. On a
 * repeat claim (alreadyIssued) they swap in a different subject and add a notice at the top of
 * both parts. The instance holds no mutable state, so the send methods have no required call
 * order.
 */
using System.Net;
using System.Text;
using Valvoria.IssuingService.Resources;

namespace Valvoria.IssuingService.Services;

public sealed class NotificationService
{
    /// <summary>
    /// Transport for every message; each public send method ends by returning its SendAsync task,
    /// so callers must await it to see send failures.
    /// </summary>
    private readonly IEmailSender _email;
    /// <summary>
    /// Brand settings read on every send: name, colour, logo, support and sales mailboxes, support
    /// URL and company.
    /// </summary>
    private readonly BrandConfig _brand;
    /// <summary>
    /// Base URL with trailing slashes removed, or an empty string when none was given; only the
    /// invite link uses it.
    /// </summary>
    private readonly string _publicUrl;

    /// <summary>
    /// Stores the collaborators as given; none is checked for null here.
    /// </summary>
    public NotificationService(IEmailSender email, BrandConfig brand, string publicUrl)
    {
        _email = email;
        _brand = brand;
        // Trimming lets later code append "/dashboard" without doubling the slash: a base ending
        // in "/" keeps a single separator, and a null base becomes "" and turns the invite link
        // off.
        _publicUrl = (publicUrl ?? "").TrimEnd('/');
    }

    /// <summary>
    /// Footer for the plain-text bodies: a blank line, a dash and the brand name, plus a labelled
    /// support URL line only when SupportUrl is non-empty.
    /// </summary>
    private string Signature() =>
        "\n\n— " + _brand.Name +
        (string.IsNullOrEmpty(_brand.SupportUrl) ? "" : "\n" + UiMessages.Get("email.supportLabel") + " " + _brand.SupportUrl);

    /// <summary>
    /// Converts an empty SupportEmail to null so the message carries no Reply-To header instead of
    /// an empty one.
    /// </summary>
    private string? ReplyToAddress => string.IsNullOrEmpty(_brand.SupportEmail) ? null : _brand.SupportEmail;

    /// <summary>
    /// Plain-text sign-in email; the null argument fills the HTML slot, so only a text part is
    /// sent.
    /// </summary>
    public Task SendMagicLinkAsync(string toEmail, string link) =>
        _email.SendAsync(new EmailMessage(toEmail,
            UiMessages.Format("email.magicSubject", _brand.Name),
            UiMessages.Format("email.magicBody", _brand.Name, link) + Signature(), null, ReplyTo: ReplyToAddress));

    /// <summary>
    /// Trial-key delivery. The same key, tier label, expiry and activation command feed both the
    /// text body and TrialHtml, so the two parts always agree.
    /// </summary>
    public Task SendTrialAsync(string toEmail, string productName, string productSlug, string key, string tier, int days, DateTime? expiresUtc,
        bool alreadyIssued = false)
    {
        // A null expiry becomes an empty string, which shows as a blank in both the text and the
        // "Expires:" field of the HTML.
        var expiry = expiresUtc?.ToString("yyyy-MM-dd") ?? "";
        var tierLabel = FriendlyTier(tier);
        var activateCommand = ActivationCommand(productSlug, key);
        var activateEnvVar = ActivationEnvVar(productSlug);
        // The notice exists only for a re-issue. Being null otherwise is what TrialHtml tests to
        // choose its headline wording, and what NoticeBlockHtml tests to omit the callout.
        var notice = alreadyIssued ? UiMessages.Format("email.trialAgainNotice", productName, expiry, SalesContact()) : null;

        // Plain-text part — same notice, full contact + signature footer.
        var lines =
            (notice is null ? "" : notice + "\n\n") +
            UiMessages.Format("email.trialBody", productName, days.ToString(), key, tierLabel, expiry, activateCommand) +
            ContactPlain() + Signature();
        // HTML part — branded body with a match-to-site header, key card and copy-paste command block.
        var html = TrialHtml(productName, key, tierLabel, days, expiry, activateCommand, activateEnvVar, notice);

        // CC sales if configured
        var cc = string.IsNullOrEmpty(_brand.SalesEmail) ? null : _brand.SalesEmail;
        // A re-issue gets its own subject so the recipient can tell it from the first delivery.
        var subject = alreadyIssued
            ? UiMessages.Format("email.trialAgainSubject", productName)
            : UiMessages.Format("email.trialSubject", productName);
        // Argument order here is recipient, subject, text, HTML, CC and Reply-To; the other sends
        // pass null for HTML and omit CC.
        return _email.SendAsync(new EmailMessage(toEmail, subject, lines, html, cc, ReplyToAddress));
    }

    /// <summary>"talk to sales" — always points at the sales mailbox when one is configured, otherwise a generic phrase.</summary>
    private string SalesContact() =>
        string.IsNullOrWhiteSpace(_brand.SalesEmail) ? "our sales team" : _brand.SalesEmail!;

    /// <summary>Self-hosted trial delivery — emailed when someone claims a self-hosted evaluation. Points
    /// them at the public image and shows the env var the token goes in.</summary>
    public Task SendSelfHostedTrialAsync(string toEmail, string token, string edition, int days, DateTime? expiresUtc,
        bool alreadyIssued = false)
    {
        // Same layout as SendTrialAsync, but the template is filled with the brand name instead of
        // a product and with the token instead of an activation command.
        var expiry = expiresUtc?.ToString("yyyy-MM-dd") ?? "";
        var editionLabel = FriendlyTier(edition);
        var brand = _brand.Name;
        var subject = alreadyIssued
            ? UiMessages.Format("email.selfTrialAgainSubject", brand)
            : UiMessages.Format("email.selfTrialSubject", brand);
        // The repeat-claim notice quotes the earlier expiry and SalesContact(), which gives the
        // sales address or a generic phrase when none is configured.
        var notice = alreadyIssued ? UiMessages.Format("email.selfTrialAgainNotice", brand, expiry, SalesContact()) : null;

        var lines =
            (notice is null ? "" : notice + "\n\n") +
            UiMessages.Format("email.selfTrialBody", brand, days.ToString(), editionLabel, expiry, token) +
            ContactPlain() + Signature();
        // The HTML part gets the same notice, so the amber callout appears only on a repeat claim.
        var html = SelfHostedTrialHtml(token, editionLabel, days, expiry, notice);

        // CC goes to sales whenever SalesEmail is non-empty, independently of the trial's state.
        var cc = string.IsNullOrEmpty(_brand.SalesEmail) ? null : _brand.SalesEmail;
        return _email.SendAsync(new EmailMessage(toEmail, subject, lines, html, cc, ReplyToAddress));
    }

    /// <summary>The exact command a freshly-claimed trial runs: the binary named after the product, and
    /// the product's bearer-token env var (the product's slug + "_LICENSE_KEY").</summary>
    internal static string ActivationCommand(string productSlug, string key)
    {
        // Normalises the slug to the binary name: " MyApp " becomes "myapp", giving "myapp
        // register --key K".
        var name = (productSlug ?? "").Trim().ToLowerInvariant();
        // A missing or blank slug still yields a readable command: "your-product register --key
        // K".
        if (string.IsNullOrEmpty(name)) name = "your-product";
        return name + " register --key " + key;
    }
    internal static string ActivationEnvVar(string productSlug)
    {
        // Unlike ActivationCommand, this keeps the caller's casing until the loop upper-cases each
        // character.
        var clean = (productSlug ?? "").Trim();
        // An empty slug falls back to "product", giving "PRODUCT_LICENSE_KEY".
        if (clean.Length == 0) clean = "product";
        var sb = new StringBuilder(clean.Length);
        // Each character that is not a letter or digit becomes an underscore, so "my-app" becomes
        // "MY_APP" and the result is "MY_APP_LICENSE_KEY".
        foreach (var c in clean) sb.Append(char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : '_');
        // Concatenating the StringBuilder with a string calls its ToString.
        return sb + "_LICENSE_KEY";
    }

    /// <summary>Nicer plan names; falls back to the raw tier, capitalised, so any future tier still reads sensibly.</summary>
    private static string FriendlyTier(string? tier)
    {
        // Null and whitespace-only tiers trim to "", which the switch maps to "Pro".
        var raw = (tier ?? "").Trim();
        // Matching ignores case, but the fallback keeps the raw casing after the first letter:
        // "team" gives "Team", while "TEAM" stays "TEAM". Because "" is caught above, raw[0] in
        // the fallback always has a character to read.
        return raw.ToLowerInvariant() switch
        {
            "free" => "Free",
            "std" or "standard" => "Standard",
            "pro" or "" => "Pro",
            "ent" or "enterprise" => "Enterprise",
            _ => char.ToUpperInvariant(raw[0]) + raw.Substring(1),
        };
    }

    /// <summary>Plain-text contact lines for the footer.</summary>
    private string ContactPlain()
    {
        // Collects only the mailboxes that are set, in the fixed order support then sales.
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(_brand.SupportEmail)) parts.Add("Support: " + _brand.SupportEmail);
        if (!string.IsNullOrEmpty(_brand.SalesEmail))   parts.Add("Sales: " + _brand.SalesEmail);
        // Returns "" when neither is set, so the body runs straight into the signature. Otherwise
        // it adds a blank line, then one line per mailbox.
        return parts.Count == 0 ? "" : "\n\n" + string.Join("\n", parts);
    }

    /// <summary>The amber "already used" callout shown atop the trial email on a re-issue/refresh.</summary>
    private static string NoticeBlockHtml(string? notice) =>
        string.IsNullOrWhiteSpace(notice) ? "" :
        "<table role=\"presentation\" width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"margin:0 0 20px;\"><tr><td style=\"background:#fffbeb;border:1px solid #fde68a;border-radius:10px;padding:14px 16px;\">"
        + "<div style=\"font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:#92400e;font-weight:700;margin-bottom:4px;\">Trial already used</div>"
        + "<p style=\"margin:0;font-size:13px;line-height:1.6;color:#78350f;\">" + System.Net.WebUtility.HtmlEncode(notice) + "</p>"
        + "</td></tr></table>";

    /// <summary>
    /// Renders the trial email as a table-based HTML document with inline styles. Every
    /// caller-supplied value passes through E before insertion, except the accent colour and the
    /// prebuilt fragments.
    /// </summary>
    private string TrialHtml(string productName, string key, string tierLabel, int days, string expiry, string activateCommand,
        string activateEnvVar, string? notice = null)
    {
        // HTML-encodes a value and treats null as empty, so an unset brand field renders as
        // nothing instead of throwing.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Falls back to a default blue when Color is blank; the accent fills the header bar and
        // colours the contact links.
        var accent = string.IsNullOrWhiteSpace(_brand.Color) ? "#2f63f6" : _brand.Color;
        var p = E(productName);
        var k = E(key);
        var brand = E(_brand.Name);
        // Yields "" unless a notice is present, so the callout slot collapses on first-time sends.
        var noticeHtml = NoticeBlockHtml(notice);

        // Shows the logo image when LogoUrl is set, and otherwise the brand name as white header
        // text.
        var headerMark = string.IsNullOrEmpty(_brand.LogoUrl)
            ? "<span style=\"font-size:18px;font-weight:700;color:#ffffff;letter-spacing:.2px;\">" + E(_brand.Name) + "</span>"
            : $"<img src=\"{E(_brand.LogoUrl)}\" alt=\"{E(_brand.Name)}\" height=\"26\" style=\"height:26px;display:block;\">";

        // Builds the support and sales links in the same order as ContactPlain; the "<br>" sits
        // after support so two entries stack.
        var contact = new StringBuilder();
        if (!string.IsNullOrEmpty(_brand.SupportEmail))
            contact.Append($"Support: <a href=\"mailto:{E(_brand.SupportEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SupportEmail)}</a><br>");
        if (!string.IsNullOrEmpty(_brand.SalesEmail))
            contact.Append($"Sales: <a href=\"mailto:{E(_brand.SalesEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SalesEmail)}</a>");
        // Drops the "Questions?" section entirely when no mailbox is configured.
        var contactBlock = contact.Length == 0
            ? ""
            : $"<p style=\"margin:0 0 6px;font-size:13px;color:#48505e;\">Questions? We're happy to help.</p>" +
              $"<p style=\"margin:0;font-size:13px;color:#48505e;line-height:1.7;\">{contact}</p>";

        var signLine = !string.IsNullOrEmpty(_brand.Company)
            ? $"© {DateTime.UtcNow.Year} {brand} · {E(_brand.Company)}"
            : $"© {DateTime.UtcNow.Year} {brand}";

        // This is a single-dollar raw interpolated string, so any literal brace added to the
        // markup would be read as an interpolation hole.
        return
$"""
<!doctype html>
<html lang="en">
<head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"></head>
<body style="margin:0;padding:0;background:#f4f5f7;">
  <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#f4f5f7;padding:24px 12px;">
    <tr><td align="center">
      <table role="presentation" width="560" cellpadding="0" cellspacing="0" style="max-width:560px;width:100%;background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e6e8ec;font-family:-apple-system,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;">
        <tr><td style="background:{accent};padding:20px 32px;">{headerMark}</td></tr>
        <tr><td style="padding:32px 32px 8px;">
          <h1 style="margin:0 0 8px;font-size:20px;font-weight:700;color:#11151c;">Your {p} trial{(notice is null ? " is ready" : " key")}</h1>
          <p style="margin:0 0 20px;font-size:14px;line-height:1.6;color:#48505e;">Thanks for trying {p}. Your {days}-day trial key is below.</p>
          {noticeHtml}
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
            <tr><td style="background:#0f1623;border-radius:8px;padding:12px 16px;font-family:SFMono-Regular,Consolas,Menlo,monospace;font-size:13px;color:#e6edf3;word-break:break-all;">{E(activateCommand)}</td></tr>
          </table>
          <p style="margin:0;font-size:14px;line-height:1.6;color:#48505e;">For Docker or CI, set the <code style="background:#f0f2f5;padding:1px 6px;border-radius:4px;font-size:13px;">{E(activateEnvVar)}</code> environment variable.</p>
          <p style="margin:16px 0 0;font-size:13px;line-height:1.6;color:#8a93a2;">It activates online once, then works offline until the trial ends.</p>
        </td></tr>
        <tr><td style="padding:20px 32px 24px;border-top:1px solid #eef0f3;background:#fafbfc;">
          {contactBlock}
          <p style="margin:14px 0 0;font-size:12px;color:#9aa3b2;">{signLine}</p>
        </td></tr>
      </table>
    </td></tr>
  </table>
</body>
</html>
""";
    }

    /// <summary>HTML body for the self-hosted evaluation email — the token in a code box plus the single
    /// env var that flips the pulled image from trial into full self-hosted.</summary>
    private string SelfHostedTrialHtml(string token, string editionLabel, int days, string expiry, string? notice = null)
    {
        // Same encoding helper as in TrialHtml; the token, edition and expiry are all encoded
        // before insertion.
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Same default accent rule as the trial email, so both trial emails share a header colour
        // for a given brand.
        var accent = string.IsNullOrWhiteSpace(_brand.Color) ? "#2f63f6" : _brand.Color;
        var brand = E(_brand.Name);
        var tk = E(token);
        // The notice callout is inserted above the token card only on a repeat claim.
        var noticeHtml = NoticeBlockHtml(notice);

        // Here the already-encoded brand value is reused for both the header text and the image
        // alt text.
        var headerMark = string.IsNullOrEmpty(_brand.LogoUrl)
            ? "<span style=\"font-size:18px;font-weight:700;color:#ffffff;letter-spacing:.2px;\">" + brand + "</span>"
            : $"<img src=\"{E(_brand.LogoUrl)}\" alt=\"{brand}\" height=\"26\" style=\"height:26px;display:block;\">";

        // The contact links follow the same order and markup as in TrialHtml.
        var contact = new StringBuilder();
        if (!string.IsNullOrEmpty(_brand.SupportEmail))
            contact.Append($"Support: <a href=\"mailto:{E(_brand.SupportEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SupportEmail)}</a><br>");
        if (!string.IsNullOrEmpty(_brand.SalesEmail))
            contact.Append($"Sales: <a href=\"mailto:{E(_brand.SalesEmail)}\" style=\"color:{accent};text-decoration:none;\">{E(_brand.SalesEmail)}</a>");
        // As in TrialHtml, the help section is omitted when neither mailbox is set.
        var contactBlock = contact.Length == 0
            ? ""
            : $"<p style=\"margin:0 0 6px;font-size:13px;color:#48505e;\">Questions? We're happy to help.</p>" +
              $"<p style=\"margin:0;font-size:13px;color:#48505e;line-height:1.7;\">{contact}</p>";

        // The footer line is built as in TrialHtml.
        var signLine = !string.IsNullOrEmpty(_brand.Company)
            ? $"© {DateTime.UtcNow.Year} {brand} · {E(_brand.Company)}"
            : $"© {DateTime.UtcNow.Year} {brand}";

        // The docker command in this template shows a placeholder instead of the token, so the
        // token appears only once in the HTML, in the code box above the command.
        return
$"""
<!doctype html>
<html lang="en">
<head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"></head>
<body style="margin:0;padding:0;background:#f4f5f7;">
  <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="background:#f4f5f7;padding:24px 12px;">
    <tr><td align="center">
      <table role="presentation" width="560" cellpadding="0" cellspacing="0" style="max-width:560px;width:100%;background:#ffffff;border-radius:12px;overflow:hidden;border:1px solid #e6e8ec;font-family:-apple-system,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;">
        <tr><td style="background:{accent};padding:20px 32px;">{headerMark}</td></tr>
        <tr><td style="padding:32px 32px 8px;">
          <h1 style="margin:0 0 8px;font-size:20px;font-weight:700;color:#11151c;">Your {brand} self-hosted trial{(notice is null ? " is ready" : " token")}</h1>
          <p style="margin:0 0 20px;font-size:14px;line-height:1.6;color:#48505e;">Thanks for trying {brand} self-hosted. Your {days}-day license token is below &mdash; it unlocks the full self-hosted edition.</p>
          {noticeHtml}
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:0 0 22px;">
            <tr><td style="background:#f6f8fa;border:1px solid #e6e8ec;border-radius:10px;padding:16px 18px;">
              <div style="font-size:11px;text-transform:uppercase;letter-spacing:.08em;color:#8a93a2;margin-bottom:6px;">License token (VALVORIA_SELF_LICENSE)</div>
              <div style="font-family:SFMono-Regular,Consolas,Menlo,monospace;font-size:12px;line-height:1.5;color:#11151c;word-break:break-all;">{tk}</div>
              <div style="font-size:13px;color:#48505e;margin-top:12px;padding-top:10px;border-top:1px solid #e6e8ec;">Edition: <b style="color:#11151c;">{E(editionLabel)}</b> &nbsp;·&nbsp; Expires: <b style="color:#11151c;">{E(expiry)}</b></div>
            </td></tr>
          </table>
          <h2 style="margin:0 0 8px;font-size:14px;font-weight:700;color:#11151c;">Activate it</h2>
          <p style="margin:0 0 10px;font-size:14px;line-height:1.6;color:#48505e;">The public image is free to pull; this token is what unlocks it. Set it as the <code style="background:#f0f2f5;padding:1px 6px;border-radius:4px;font-size:13px;">VALVORIA_SELF_LICENSE</code> environment variable when you start the server:</p>
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:0 0 14px;">
            <tr><td style="background:#0f1623;border-radius:8px;padding:12px 16px;font-family:SFMono-Regular,Consolas,Menlo,monospace;font-size:12px;color:#e6edf3;word-break:break-all;">docker run -e VALVORIA_SELF_LICENSE="&lt;token above&gt;" ghcr.io/example-vendor/valvoria</td></tr>
          </table>
          <p style="margin:0;font-size:14px;line-height:1.6;color:#48505e;">For Docker Compose, Kubernetes or Windows/IIS, put the same value in <code style="background:#f0f2f5;padding:1px 6px;border-radius:4px;font-size:13px;">deploy/.env</code> or point <code style="background:#f0f2f5;padding:1px 6px;border-radius:4px;font-size:13px;">VALVORIA_SELF_LICENSE_FILE</code> at a file holding it. The server validates it offline on startup.</p>
          <table role="presentation" width="100%" cellpadding="0" cellspacing="0" style="margin:18px 0 0;">
            <tr><td style="background:#fff7ed;border:1px solid #fed7aa;border-radius:10px;padding:14px 16px;">
              <div style="font-size:12px;text-transform:uppercase;letter-spacing:.06em;color:#9a3412;font-weight:700;margin-bottom:4px;">Evaluation only &mdash; not for production</div>
              <p style="margin:0;font-size:13px;line-height:1.6;color:#7c2d12;">This trial unlocks the full self-hosted edition for evaluation. When it expires the instance <b>stops serving</b> immediately (a trial has no grace period), so don't put a trial-licensed server in front of production software &mdash; buy a license before you go live.</p>
            </td></tr>
          </table>
        </td></tr>
        <tr><td style="padding:20px 32px 24px;border-top:1px solid #eef0f3;background:#fafbfc;">
          {contactBlock}
          <p style="margin:14px 0 0;font-size:12px;color:#9aa3b2;">{signLine}</p>
        </td></tr>
      </table>
    </td></tr>
  </table>
</body>
</html>
""";
    }

    /// <summary>
    /// Team invite in plain text only. The access token and the invitee's address are passed
    /// straight into the template.
    /// </summary>
    public Task SendTeamInviteAsync(string toEmail, string workspaceName, string role, string accessToken)
    {
        // With no public URL the link argument is an empty string; otherwise it is the base plus
        // "/dashboard".
        var acceptLink = string.IsNullOrEmpty(_publicUrl) ? "" : _publicUrl + "/dashboard";
        return _email.SendAsync(new EmailMessage(toEmail,
            UiMessages.Format("email.inviteSubject", workspaceName),
            UiMessages.Format("email.inviteBody", workspaceName, role, acceptLink, toEmail, accessToken) + Signature(), null, ReplyTo: ReplyToAddress));
    }

    /// <summary>
    /// Expiry reminder addressed to the notification's own Email and LicenseId rather than to a
    /// caller-supplied recipient.
    /// </summary>
    public Task SendExpiryWarningAsync(DueNotification n, string licensee, string product)
    {
        // DaysLeft picks the phrase. A value of 1, 0 or negative uses the "less than a day" text,
        // 5 gives the days template with 5, and null gives the "soon" text.
        var when = n.DaysLeft is int d ? (d <= 1 ? UiMessages.Get("email.whenLessDay") : UiMessages.Format("email.whenDays", d)) : UiMessages.Get("email.whenSoon");
        return _email.SendAsync(new EmailMessage(n.Email,
            UiMessages.Format("email.expirySubject", product, when),
            UiMessages.Format("email.expiryBody", licensee, product, n.LicenseId, when) + Signature(), null, ReplyTo: ReplyToAddress));
    }

    /// <summary>
    /// Seat-limit warning: plain text, addressed and identified like the expiry warning, but
    /// without a time phrase.
    /// </summary>
    public Task SendSeatLimitAsync(DueNotification n, string licensee, string product) =>
        _email.SendAsync(new EmailMessage(n.Email,
            UiMessages.Format("email.seatSubject", product),
            UiMessages.Format("email.seatBody", licensee, product, n.LicenseId) + Signature(), null, ReplyTo: ReplyToAddress));

    /// <summary>
    /// Sends the vendor a bulleted summary. Unlike the other sends, it sets no Reply-To and no CC.
    /// </summary>
    public Task SendVendorDigestAsync(string vendorEmail, IReadOnlyList<string> lines)
    {
        // The body is the digest intro, a blank line, one " • " line per entry and then the
        // signature. An empty list sends just the intro and the signature.
        var sb = new StringBuilder();
        sb.Append(UiMessages.Get("email.digestBody")).Append("\n\n");
        foreach (var l in lines) sb.Append(" • ").Append(l).Append('\n');
        sb.Append(Signature());
        // This is the only send that uses the shorter EmailMessage form, with recipient, subject
        // and text only.
        return _email.SendAsync(new EmailMessage(vendorEmail, UiMessages.Format("email.digestSubject", _brand.Name), sb.ToString()));
    }
}
