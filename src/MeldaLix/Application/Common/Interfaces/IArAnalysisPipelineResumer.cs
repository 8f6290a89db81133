namespace MeldaLix.Application.Common.Interfaces;

/// <summary>
/// Implementations return before the pipeline finishes, so callers cannot observe its outcome.
/// </summary>
public interface IArAnalysisPipelineResumer
{
    /// <summary>
    /// Runs the AR pipeline for a session on a background thread (e.g. after confirm).
    /// Does not block the caller.
    /// </summary>
    void RunInBackground(Guid sessionId);
}
