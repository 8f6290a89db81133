/*
 * Exports a session's full analysis report as a PDF file response, which may be null.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface IArAnalysisPdfReportService
{
    Task<ArAnalysisFileResponse?> ExportFullReportPdfAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
