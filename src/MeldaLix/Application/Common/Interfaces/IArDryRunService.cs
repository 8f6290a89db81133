using MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

namespace MeldaLix.Application.Common.Interfaces;

public interface IArDryRunService
{
    /// <summary>Predicts the issues a run of the session's intake would meet; null when the session or its intake is missing.</summary>
    Task<DryRunArAnalysisResult?> RunDryAnalysisAsync(Guid sessionId, CancellationToken ct = default);
}
