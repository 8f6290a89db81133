namespace MeldaLix.Application.Common.Interfaces;

public interface IFileStorageService
{
    /// <summary>Stores the content under folder/fileName; failures are reported in the result, not thrown.</summary>
    Task<FileUploadResult> UploadAsync(Stream content, string fileName, string contentType, string? folder = null, CancellationToken cancellationToken = default);

    Task<string?> GetUrlAsync(string key, TimeSpan? expiry = null, CancellationToken cancellationToken = default);

    /// <summary>Null when the key is empty or the file cannot be read.</summary>
    Task<Stream?> OpenReadAsync(string key, CancellationToken cancellationToken = default);

    Task<FileOperationResult> DeleteAsync(string key, CancellationToken cancellationToken = default);
}

public record FileUploadResult(bool Success, string? Key, string? Url, long Size, string? ContentType, string? Error);

public record FileOperationResult(bool Success, string? Error = null);
