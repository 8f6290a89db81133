/*
 * Stores, reads and deletes files on local disk beneath the configured BasePath, and addresses
 * each file by a '/'-separated key relative to that base. UploadAsync strips directory parts from
 * the file name and drops '..' segments from the folder, then writes the stream and returns the
 * key plus a URL from BuildUrl. OpenReadAsync and DeleteAsync map a key back to a full path. Each
 * upload, read and delete resolves the full path and refuses it when it lies outside the base.
 * Failures are logged and returned as results rather than thrown.
 */
using MeldaLix.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Local/on-premise implementation of IFileStorageService. Stores files on disk under BasePath; optionally serves via BaseUrl (e.g. API route).
/// </summary>
public class LocalFileStorageService : IFileStorageService
{
    private readonly FileStorageSettings _settings;
    private readonly ILogger<LocalFileStorageService> _logger;

    public LocalFileStorageService(IOptions<FileStorageSettings> settings, ILogger<LocalFileStorageService> logger)
    {
        _settings = settings.Value;
        _logger = logger;
    }

    public async Task<FileUploadResult> UploadAsync(Stream content, string fileName, string? contentType, string? folder = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // GetFileName keeps only the last segment, so "../../x.png" becomes "x.png"; a name
            // ending in a separator yields an empty string and falls back to a 32-digit random
            // name.
            var safeFileName = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(safeFileName))
                safeFileName = Guid.NewGuid().ToString("N");

            // The key uses '/' on every platform; for example folder "a\..\b" and file "c.txt"
            // give "a/b/c.txt".
            var relativePath = string.IsNullOrEmpty(folder)
                ? safeFileName
                : Path.Combine(SanitizeFolder(folder), safeFileName).Replace('\\', '/');

            var fullBasePath = Path.GetFullPath(_settings.BasePath);
            var fullFilePath = Path.GetFullPath(Path.Combine(_settings.BasePath, relativePath));
            // Comparing resolved full paths catches anything that still lands outside the base
            // after sanitising.
            if (!fullFilePath.StartsWith(fullBasePath, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Upload path escaped base. BasePath: {BasePath}, Folder: {Folder}, FileName: {FileName}, ResolvedFullPath: {FullPath}",
                    fullBasePath, folder, fileName, fullFilePath);
                return new FileUploadResult(false, null, null, 0, null, "Invalid path.");
            }

            var dir = Path.GetDirectoryName(fullFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // File.Create overwrites an existing file at the same key; the stream position after
            // copying equals the number of bytes written.
            await using var fileStream = File.Create(fullFilePath);
            await content.CopyToAsync(fileStream, cancellationToken);
            var size = fileStream.Position;
            return new FileUploadResult(true, relativePath, BuildUrl(relativePath), size, contentType, null);
        }
        catch (Exception ex)
        {
            // Rebuilds the attempted path from the raw folder and name only for the log entry.
            var fullBasePath = Path.GetFullPath(_settings.BasePath);
            var relativePath = string.IsNullOrEmpty(folder)
                ? Path.GetFileName(fileName)
                : Path.Combine(folder, Path.GetFileName(fileName) ?? fileName).Replace('\\', '/');
            var attemptedPath = Path.GetFullPath(Path.Combine(_settings.BasePath, relativePath.Replace('/', Path.DirectorySeparatorChar)));
            _logger.LogError(ex, "File upload failed. FileName: {FileName}, Folder: {Folder}, BasePath: {BasePath}, AttemptedPath: {AttemptedPath}",
                fileName, folder, fullBasePath, attemptedPath);
            return new FileUploadResult(false, null, null, 0, null, ex.Message);
        }
    }

    public Task<string?> GetUrlAsync(string key, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            return Task.FromResult<string?>(null);
        // Leading slashes are trimmed so BuildUrl puts exactly one separator between base URL and
        // key.
        return Task.FromResult(BuildUrl(key.TrimStart('/')));
    }

    public async Task<Stream?> OpenReadAsync(string key, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        try
        {
            var fullBasePath = Path.GetFullPath(_settings.BasePath);
            var fullPath = Path.GetFullPath(Path.Combine(_settings.BasePath, key.Replace('/', Path.DirectorySeparatorChar)));
            // Appending a separator to the base rejects the base directory itself and sibling
            // directories that share its name as a prefix, such as "files2" next to "files".
            if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(fullBasePath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("OpenRead path escaped base. Key: {Key}, BasePath: {BasePath}, ResolvedFullPath: {FullPath}", key, fullBasePath, fullPath);
                return null;
            }
            if (!File.Exists(fullPath))
                return null;
            // The returned stream belongs to the caller, who must dispose it.
            return await Task.FromResult(File.OpenRead(fullPath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OpenRead failed. Key: {Key}", key);
            return null;
        }
    }

    public Task<FileOperationResult> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(key))
                return Task.FromResult(new FileOperationResult(false, "Key is required"));
            var fullBasePath = Path.GetFullPath(_settings.BasePath);
            var fullPath = Path.GetFullPath(Path.Combine(_settings.BasePath, key.Replace('/', Path.DirectorySeparatorChar)));
            if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(fullBasePath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Delete path escaped base. Key: {Key}, BasePath: {BasePath}, ResolvedFullPath: {FullPath}", key, fullBasePath, fullPath);
                return Task.FromResult(new FileOperationResult(false, "Invalid path."));
            }
            // A missing file counts as a successful delete, so repeating a delete does not fail.
            if (!File.Exists(fullPath))
                return Task.FromResult(new FileOperationResult(true));
            File.Delete(fullPath);
            return Task.FromResult(new FileOperationResult(true));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File delete failed. Key: {Key}", key);
            return Task.FromResult(new FileOperationResult(false, ex.Message));
        }
    }

    private string? BuildUrl(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;
        // Without BaseUrl the key itself is returned; with BaseUrl "/api/files/" and key
        // "docs/a.pdf" the result is "/api/files/docs/a.pdf".
        if (_settings.BaseUrl is null)
            return key;
        return _settings.BaseUrl.TrimEnd('/') + "/" + key;
    }

    private static string SanitizeFolder(string folder)
    {
        // Empty and '..' segments are dropped, so "x//../y" becomes x and y joined by the platform
        // separator; '.' segments are kept.
        var segments = folder.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(s => s != "..")
            .ToArray();
        return string.Join(Path.DirectorySeparatorChar, segments);
    }
}
