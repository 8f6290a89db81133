/*
 * Builds a session's analysis report either as data or as downloadable files.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface IArAnalysisReportService
{
    /// <summary>
    /// The return type is non-nullable, unlike GetArAnalysisReportAsync, which may return null.
    /// </summary>
    Task<ArAnalysisReportDto> GetReportAsync(Guid sessionId, CancellationToken cancellationToken);

    Task<ArAnalysisReportDto?> GetArAnalysisReportAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<ArAnalysisFileResponse?> GenerateReportAsync(Guid sessionId, CancellationToken cancellationToken = default);

    Task<ArAnalysisFileResponse> ExportFullReportAsync(Guid sessionId, CancellationToken cancellationToken);
}
