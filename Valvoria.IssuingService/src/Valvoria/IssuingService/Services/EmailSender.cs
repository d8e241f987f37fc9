using System.Net;
using System.Net.Mail;

namespace Valvoria.IssuingService.Services;

/// <summary>Provider-neutral mail message: plain <see cref="Body"/> fallback plus optional <see cref="Html"/>, a <see cref="Bcc"/>
/// recipient and a <see cref="ReplyTo"/>.</summary>
public sealed record EmailMessage(string To, string Subject, string Body, string? Html = null, string? Bcc = null, string? ReplyTo = null);

/// <summary>Logs the message instead of sending it. Used when SMTP_HOST is unset (dev / pre-configuration).</summary>
public sealed class LoggingEmailSender : IEmailSender
{
    private readonly ILogger<LoggingEmailSender> _log;
    public LoggingEmailSender(ILogger<LoggingEmailSender> log) => _log = log;
    public Task SendAsync(EmailMessage m)
    {
        // The body is logged but never the HTML view, so HTML-only content goes unseen in logs.
        _log.LogInformation("[email:not-sent] to={To} bcc={Bcc} replyTo={ReplyTo} subject={Subject}\n{Body}", m.To, m.Bcc ?? "-", m.ReplyTo ?? "-", m.Subject, m.Body);
        return Task.CompletedTask;
    }
}

/// <summary>SMTP settings for <see cref="SmtpEmailSender"/>. User/password are optional.</summary>
public sealed class SmtpOptions
{
    public string Host = "";
    public int Port = 587;
    public string? User;
    public string? Password;
    public string FromAddress = "";
    public string FromName = "Valvoria";
    public bool UseSsl = true;
}

/// <summary>Direct SMTP sender. Plain body + optional HTML alternative view, single configured From,
/// Bcc recipient, and Reply-To. Credentials optional: if the user is empty we skip authentication entirely, so a
/// local mail catcher can receive issuer mail without credentials. Throws on any SMTP failure so callers can
/// log it instead of losing mail silently.</summary>
public sealed class SmtpEmailSender : IEmailSender
{
    private readonly SmtpOptions _o;
    public SmtpEmailSender(SmtpOptions o) => _o = o;

    public async Task SendAsync(EmailMessage m)
    {
        // The timeout is in milliseconds, so a hung server fails after 15 seconds. The client is
        // disposed per send, so no connection is reused across messages.
        using var client = new System.Net.Mail.SmtpClient(_o.Host, _o.Port) { EnableSsl = _o.UseSsl, Timeout = 15000 };
        // A password without a user is ignored, and the connection stays unauthenticated.
        if (!string.IsNullOrEmpty(_o.User)) client.Credentials = new NetworkCredential(_o.User, _o.Password ?? "");
        // An empty or malformed FromAddress or To throws here, before any network traffic.
        using var mail = new System.Net.Mail.MailMessage(new System.Net.Mail.MailAddress(_o.FromAddress, _o.FromName), new System.Net.Mail.MailAddress(m.To))
        {
            Subject = m.Subject,
            Body = m.Body
        };
        // Multipart/alternative: text/plain first (correct MIME order for clients that prefer the last part shown).
        if (!string.IsNullOrEmpty(m.Html))
        {
            // When HTML is present, the plain body is carried twice: once as Body and again as the
            // first alternate view.
            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(m.Body, null, "text/plain"));
            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(m.Html!, null, "text/html"));
        }
        // Bcc and ReplyTo each take a single address; a malformed one throws and the message is
        // not sent.
        if (!string.IsNullOrEmpty(m.Bcc)) mail.Bcc.Add(new System.Net.Mail.MailAddress(m.Bcc!));
        if (!string.IsNullOrEmpty(m.ReplyTo)) mail.ReplyToList.Add(new System.Net.Mail.MailAddress(m.ReplyTo!));
        // SMTP failures propagate to the caller, and nothing here retries.
        await client.SendMailAsync(mail).ConfigureAwait(false);
    }
}
