/*
 * Stores, reads, deletes and signs download URLs for objects in one Google Cloud Storage bucket,
 * using a single credential loaded once from a JSON file when the service is constructed. Every
 * public method turns the caller's key or file name into an object name under KeyPrefix, so keys
 * returned by UploadAsync can be passed straight back to GetUrlAsync, OpenReadAsync or
 * DeleteAsync. Each storage call creates its own StorageClient and disposes it afterwards.
 * Failures are logged and reported through null or a failed result object rather than thrown,
 * except in the constructor, which throws.
 */
using MeldaLix.Application.Common.Interfaces;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// File storage backed by Google Cloud Storage. Upload and read use the credentials JSON from
/// Configuration folder (see DefaultCredentialsFileName). Object keys use prefix RCM360/;
/// getUrl returns a signed URL (download) using the same credentials.
/// </summary>
public class GoogleCloudStorageService : IFileStorageService
{
    private const string KeyPrefix = "RCM360/";
    private const string DefaultCredentialsFileName = "service-account-credentials.json";

    private readonly string _bucketName;
    private readonly GoogleCredential _googleCredential;
    private readonly ILogger<GoogleCloudStorageService> _logger;

    public GoogleCloudStorageService(
        IOptions<BucketSettings> bucketSettings,
        IOptions<FileStorageSettings> fileStorageSettings,
        ILogger<GoogleCloudStorageService> logger)
    {
        _logger = logger;

        // A missing bucket name fails construction, so no method ever runs against an unnamed
        // bucket.
        _bucketName = bucketSettings.Value.BucketName
            ?? throw new InvalidOperationException("BucketSettings:BucketName is required.");

        // Use credentials JSON from Configuration folder explicitly (not ADC).
        var credentialsPath = fileStorageSettings.Value.CredentialsPath;
        // A blank setting falls back to Configuration/service-account-credentials.json under the
        // application base directory. A relative path such as "keys/gcs.json" resolves against
        // that same directory, and a rooted path is used unchanged.
        if (string.IsNullOrWhiteSpace(credentialsPath))
        {
            credentialsPath = Path.Combine(AppContext.BaseDirectory, "Configuration", DefaultCredentialsFileName);
        }
        else if (!Path.IsPathRooted(credentialsPath))
        {
            credentialsPath = Path.Combine(AppContext.BaseDirectory, credentialsPath);
        }

        if (!File.Exists(credentialsPath))
        {
            _logger.LogError("GCS credentials file not found at {Path}", credentialsPath);
            throw new InvalidOperationException(
                $"GCS credentials file not found at {credentialsPath}.");
        }

        try
        {
            _googleCredential = GoogleCredential.FromFile(credentialsPath);
        }
        catch (Exception ex)
        {
            // The error is logged with its path and then rethrown, so a bad credentials file stops
            // the service from being created.
            _logger.LogError(ex, "Failed to load GCS credentials from {Path}", credentialsPath);
            throw;
        }
    }

    public async Task<FileUploadResult> UploadAsync(
        Stream content,
        string fileName,
        string contentType,
        string? folder = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the last path segment is kept, so "a/b/report.pdf" uploads as "report.pdf". A
            // name that ends in a separator yields an empty segment and gets a 32-character GUID
            // instead.
            var safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(safeFileName))
                safeFileName = Guid.NewGuid().ToString("N");

            var fullPath = string.IsNullOrEmpty(folder)
                ? safeFileName
                : $"{SanitizeFolder(folder)}/{safeFileName}";
            var key = KeyPrefix + fullPath;

            // A stream that was already read, for example to validate it, is rewound so the whole
            // content is uploaded. Non-seekable streams are sent from their current position.
            if (content.CanSeek)
                content.Position = 0;

            using var client = await StorageClient.CreateAsync(_googleCredential);
            var obj = await client.UploadObjectAsync(
                _bucketName,
                key,
                contentType,
                content,
                cancellationToken: cancellationToken);

            // The key is already prefixed, so GetUrlAsync leaves it unchanged. If signing fails
            // the upload is still reported as successful, with a null URL.
            var url = await GetUrlAsync(key, TimeSpan.FromMinutes(30), cancellationToken);
            // Size falls back to 0 when the returned object carries no size.
            return new FileUploadResult(true, key, url, (long)(obj.Size ?? 0), contentType, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GCS upload failed. FileName: {FileName}, Folder: {Folder}", fileName, folder);
            // All failures become a failed result that carries the exception message, so callers
            // must check the success flag.
            return new FileUploadResult(false, null, null, 0, null, ex.Message);
        }
    }

    public async Task<string?> GetUrlAsync(string key, TimeSpan? expiry = default, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        // Leading slashes are dropped before the prefix check, so "/RCM360/a" and "a" both resolve
        // to "RCM360/a". Object names are case-sensitive, so "rcm360/a" is prefixed to
        // "RCM360/rcm360/a".
        key = key.TrimStart('/');
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            key = KeyPrefix + key;

        try
        {
            // Signing needs a service-account key. Other credential types return null with a
            // warning instead of an exception.
            var serviceAccount = _googleCredential.UnderlyingCredential as ServiceAccountCredential;
            if (serviceAccount == null)
            {
                _logger.LogWarning("GCS credentials are not ServiceAccountCredential; cannot generate signed URL.");
                return null;
            }

            var urlSigner = UrlSigner.FromCredential(serviceAccount);
            // A null expiry defaults to 30 minutes, the same lifetime UploadAsync requests.
            var duration = expiry ?? TimeSpan.FromMinutes(30);
            return await urlSigner.SignAsync(_bucketName, key, duration);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GCS GetUrlAsync failed for key {Key}", key);
            return null;
        }
    }

    public async Task<Stream?> OpenReadAsync(string key, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        key = key.TrimStart('/');
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            key = KeyPrefix + key;

        try
        {
            using var client = await StorageClient.CreateAsync(_googleCredential);
            // The whole object is buffered in memory and rewound before it is returned. The caller
            // owns the stream and disposes it.
            var stream = new MemoryStream();
            await client.DownloadObjectAsync(_bucketName, key, stream, cancellationToken: cancellationToken);
            stream.Position = 0;
            return stream;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GCS OpenReadAsync failed for key {Key}", key);
            // A missing object, like any other error, gives null, so callers cannot tell "not
            // found" apart from other failures.
            return null;
        }
    }

    public async Task<FileOperationResult> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new FileOperationResult(false, "Key is required.");
        key = key.TrimStart('/');
        if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal))
            key = KeyPrefix + key;

        try
        {
            using var client = await StorageClient.CreateAsync(_googleCredential);
            // Keys are normalised the same way as in GetUrlAsync, so "/x" and "x" delete the same
            // object.
            await client.DeleteObjectAsync(_bucketName, key, cancellationToken: cancellationToken);
            return new FileOperationResult(true, null);
        }
        catch (Google.GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // NotFound counts as success, so deleting the same key twice is harmless.
            return new FileOperationResult(true, null); // Already deleted
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GCS DeleteAsync failed for key {Key}", key);
            return new FileOperationResult(false, ex.Message);
        }
    }

    private static string SanitizeFolder(string folder)
    {
        // Both separator styles are accepted, and empty and ".." segments are dropped. For
        // example, "..\\a//b/" becomes "a/b". A "." segment is kept.
        return string.Join("/", folder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(segment => segment != "..").ToArray());
    }
}
