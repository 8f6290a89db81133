namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Imports fee schedule lines from a workbook and builds the per-category line templates.</summary>
public interface IFeeScheduleImportService
{
    Task<FeeScheduleLineImportResult> ImportLinesAsync(
        Guid feeScheduleId,
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken);

    byte[] GetMedicareLinesTemplate();
    byte[] GetUCRLinesTemplate();
    byte[] GetMVALinesTemplate();
    byte[] GetWCLinesTemplate();
}

public record FeeScheduleLineImportResult(bool Success, int ImportedCount, IReadOnlyList<string> Errors);
