namespace Shared.AppSettings;

public class JwtOptions
{
    /// <summary>HMAC-SHA256 signing key.</summary>
    public string Secret { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;
    /// <summary>Access token lifetime in seconds.</summary>
    public int Seconds { get; set; }
}
