/*
 * Declares email sending, either from recipient, subject and HTML body, or from a prepared
 * EmailMessage.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface IEmailService
{
    Task<EmailResult> SendAsync(string to, string subject, string htmlBody, CancellationToken cancellationToken = default);

    Task<EmailResult> SendAsync(EmailMessage message, CancellationToken cancellationToken = default);
}
