/*
 * Sends HTML email over SMTP with MailKit, using the bound EmailSettings. The string overload
 * wraps its arguments in an EmailMessage and forwards them to the message overload. That overload
 * checks the configuration, connects, authenticates when credentials are set, builds the MIME
 * message with any attachments, sends it and disconnects. Each failure, including an unparsable
 * recipient, is logged and returned as an unsuccessful EmailResult instead of being thrown.
 */
using MeldaLix.Application.Common.Interfaces;
using MailKit.Net.Smtp;
using MimeKit;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure.Services;

public sealed class MimeKitEmailService : IEmailService
{
    private readonly EmailSettings _settings;
    private readonly ILogger<MimeKitEmailService> _logger;

    public MimeKitEmailService(IOptions<EmailSettings> settings, ILogger<MimeKitEmailService> logger)
    {
        _settings = settings.Value;
        _logger = logger;
    }

    public Task<EmailResult> SendAsync(string to, string subject, string htmlBody, CancellationToken cancellationToken = default)
        => SendAsync(new EmailMessage(to, subject, htmlBody), cancellationToken);

    public async Task<EmailResult> SendAsync(EmailMessage message, CancellationToken cancellationToken = default)
    {
        // Without a server name no connection is attempted and the send is reported as failed.
        if (string.IsNullOrWhiteSpace(_settings.SmtpServer))
        {
            _logger.LogError("Email send skipped: SmtpServer not configured. Set EmailSettings:SmtpServer (or EmailSettingsNew:SmtpSettings:Server) in appsettings.");
            return new EmailResult(false, "SMTP not configured.");
        }

        try
        {
            using var client = new SmtpClient();
            var sslOnConnect = _settings.UseSsl;
            // Port 465 expects TLS from the first byte, so SSL on connect is forced there even
            // when UseSsl is off.
            if (!sslOnConnect && _settings.SmtpPort == 465)
            {
                _logger.LogInformation("EmailSettings.UseSsl is false but SmtpPort is 465; forcing SSL on connect for {Server}.", _settings.SmtpServer);
                sslOnConnect = true;
            }
            await client.ConnectAsync(_settings.SmtpServer, _settings.SmtpPort, sslOnConnect, cancellationToken);
            // Authentication runs only when both user name and password are set; otherwise the
            // message goes out unauthenticated.
            if (!string.IsNullOrEmpty(_settings.SmtpUsername) && !string.IsNullOrEmpty(_settings.SmtpPassword))
                await client.AuthenticateAsync(_settings.SmtpUsername, _settings.SmtpPassword, cancellationToken);

            var mime = new MimeMessage();
            mime.From.Add(new MailboxAddress(_settings.SenderName ?? "TalraFen", _settings.SenderEmail));
            mime.To.Add(MailboxAddress.Parse(message.To));
            if (!string.IsNullOrWhiteSpace(message.ReplyTo))
            {
                // An unparsable ReplyTo is logged and dropped so the message is still sent.
                try
                {
                    mime.ReplyTo.Add(MailboxAddress.Parse(message.ReplyTo));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Ignoring invalid ReplyTo {ReplyTo} for {To}.", message.ReplyTo, message.To);
                }
            }

            mime.Subject = message.Subject;

            // The plain-text part is a fixed notice for clients that cannot render HTML.
            var builder = new BodyBuilder
            {
                HtmlBody = message.HtmlBody,
                TextBody = "Please view this email in an HTML-capable email client."
            };

            if (message.Attachments is { Count: > 0 })
            {
                foreach (var att in message.Attachments)
                {
                    // Null or empty attachments are skipped; a missing MIME type defaults to
                    // application/octet-stream and a missing name to "attachment".
                    if (att is null || att.Content is null || att.Content.Length == 0)
                        continue;
                    var mimeType = string.IsNullOrWhiteSpace(att.MimeType) ? "application/octet-stream" : att.MimeType;
                    var namePart = string.IsNullOrWhiteSpace(att.FileName) ? "attachment" : att.FileName;
                    builder.Attachments.Add(namePart, att.Content, ContentType.Parse(mimeType));
                }
            }
            mime.Body = builder.ToMessageBody();

            await client.SendAsync(mime, cancellationToken);
            // Passing true sends QUIT before closing the connection.
            await client.DisconnectAsync(true, cancellationToken);
            _logger.LogDebug("Email sent to {To}, Subject: {Subject}", message.To, message.Subject);
            return new EmailResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Email send failed. To: {To}, Subject: {Subject}", message.To, message.Subject);
            return new EmailResult(false, ex.Message);
        }
    }
}
