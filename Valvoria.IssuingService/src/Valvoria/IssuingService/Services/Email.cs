/*
 * Delivers an EmailMessage through one of two IEmailSender implementations: one writes the message
 * to the log instead of sending it, and the other builds a MailMessage and sends it over SMTP
 * using the SmtpOptions settings.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Logging;

namespace Valvoria.IssuingService.Services;

/// <summary>
/// Html, Bcc and ReplyTo are optional; null or empty values are left out of the sent mail.
/// </summary>
public sealed record EmailMessage(
    string To, string Subject, string Body,
    string? Html = null, string? Bcc = null, string? ReplyTo = null);

/// <summary>No email/transport configured. Logs what would have been sent so magic links are retrievable in the logs.</summary>
public sealed class LoggingEmailSender(ILogger<LoggingEmailSender> log) : IEmailSender
{
    public Task SendAsync(EmailMessage m)
    {
        // A null Bcc or ReplyTo is logged as "-", and the Html part is never logged.
        log.LogInformation("[email:not-sent] to={To} bcc={Bcc} replyTo={ReplyTo} subject={Subject}\n{Body}",
            m.To, m.Bcc ?? "-", m.ReplyTo ?? "-", m.Subject, m.Body);
        return Task.CompletedTask;
    }
}

/// <summary>Minimal SMTP sender settings.</summary>
public sealed class SmtpOptions
{
    public string Host = "";
    public int Port = 587;
    public string? User, Password;
    public string FromAddress = "";
    public string FromName = "Valvoria";
    public bool UseSsl = true;
}

public sealed class SmtpEmailSender(SmtpOptions o) : IEmailSender
{
    public async Task SendAsync(EmailMessage m)
    {
        // A new client is created for each message and disposed after the send, with a 15-second
        // timeout.
        using var client = new SmtpClient(o.Host, o.Port) { EnableSsl = o.UseSsl, Timeout = 15000 };
        if (!string.IsNullOrEmpty(o.User)) client.Credentials = new NetworkCredential(o.User, o.Password ?? "");
        using var mail = new MailMessage(new MailAddress(o.FromAddress, o.FromName), new MailAddress(m.To))
        {
            Subject = m.Subject, Body = m.Body,  // Body is the text part
        };
        if (!string.IsNullOrEmpty(m.Html))
        {
            // Plain text goes first and HTML last, because multipart/alternative readers prefer
            // the last part they can render.
            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(m.Body, null, "text/plain"));
            mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(m.Html, null, "text/html"));
        }
        if (!string.IsNullOrEmpty(m.Bcc)) mail.Bcc.Add(new MailAddress(m.Bcc));
        if (!string.IsNullOrEmpty(m.ReplyTo)) mail.ReplyToList.Add(new MailAddress(m.ReplyTo));
        await client.SendMailAsync(mail).ConfigureAwait(false);
    }
}
