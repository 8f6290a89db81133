namespace Shared.AppSettings;

public class InviteSettings
{
    public string? FrontendBaseUrl { get; set; }
    public string? SetPasswordPath { get; set; }
    /// <summary>Zero or less means 168 hours (7 days).</summary>
    public int TokenValidityHours { get; set; }
}
