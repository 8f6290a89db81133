using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Builds the settings workbook templates and imports filled-in workbooks.</summary>
public interface ISettingsBulkImportService
{
    byte[] GetTemplate(SettingsImportType importType);

    Task<BulkImportResult> ImportAsync(
        SettingsImportType importType,
        Guid organizationId,
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default);
}

/// <summary>Outcome of a bulk import; Errors holds one message per rejected row.</summary>
public record BulkImportResult(bool Success, int ImportedCount, IReadOnlyList<string> Errors, int SkippedCount = 0);
