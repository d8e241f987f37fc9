/*
 * Defines an awaitable contract for sending one email message.
 */
using System.Threading.Tasks;

namespace Valvoria.IssuingService.Services;

/// <summary>Email send abstraction.</summary>
public interface IEmailSender
{
    /// <summary>
    /// The returned task represents the send; await it before continuing.
    /// </summary>
    Task SendAsync(EmailMessage message);
}
