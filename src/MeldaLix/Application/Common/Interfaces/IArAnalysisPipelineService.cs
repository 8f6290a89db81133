using MeldaLix.Application.Common.Models;

namespace MeldaLix.Application.Common.Interfaces;

public interface IArAnalysisPipelineService
{
    /// <summary>Runs the pipeline for the session from the start until it pauses, fails or completes.</summary>
    Task<ArPipelineResult> RunAsync(Guid sessionId, CancellationToken cancellationToken);
}
