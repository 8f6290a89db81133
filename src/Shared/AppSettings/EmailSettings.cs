namespace Shared.AppSettings;

public class EmailSettings
{
    /// <summary>When empty, sending is skipped and reported as not configured.</summary>
    public string? SmtpServer { get; set; }
    public int SmtpPort { get; set; }
    public bool UseSsl { get; set; }
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? SenderName { get; set; }
    public string SenderEmail { get; set; } = string.Empty;
}
