/*
 * Describes an outgoing HTML e-mail with an optional reply-to address and attachments.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record EmailMessage(
    string To,
    string Subject,
    string HtmlBody,
    string? ReplyTo = null,
    IReadOnlyList<EmailAttachment>? Attachments = null);

public record EmailAttachment(string FileName, byte[] Content, string? MimeType);
