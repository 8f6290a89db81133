using MeldaLix.Domain.Enums;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Imports ZIP-to-geography mappings from a workbook and builds the layout templates.</summary>
public interface IZipGeoMappingImportService
{
    Task<ZipGeoMappingImportResult> ImportAsync(
        ZipGeoFsCategory fsCategory, Stream fileStream, string fileName, CancellationToken cancellationToken);

    byte[] GetMedicareZipGeoTemplate();
    byte[] GetMVAZipGeoTemplate();
    byte[] GetWCZipGeoTemplate();
}

public record ZipGeoMappingImportResult(bool Success, int ImportedCount, IReadOnlyList<string> Errors);
