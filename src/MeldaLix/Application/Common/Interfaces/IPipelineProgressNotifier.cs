namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Reports AR pipeline stage changes to whoever follows the session's progress.</summary>
public interface IPipelineProgressNotifier
{
    Task NotifyStageChangedAsync(Guid sessionId, string stage, string status, string? message, CancellationToken cancellationToken);
}
