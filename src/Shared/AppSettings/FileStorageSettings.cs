namespace Shared.AppSettings;

public class FileStorageSettings
{
    /// <summary>Root folder of the local file store.</summary>
    public string BasePath { get; set; } = string.Empty;
    /// <summary>Prefix for local file URLs; null returns the bare key.</summary>
    public string? BaseUrl { get; set; }
    /// <summary>Google Cloud credentials JSON; empty uses Configuration/service-account-credentials.json.</summary>
    public string? CredentialsPath { get; set; }
}
