using MeldaLix.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Services;

/// <summary>Nothing in this program carries notifications to a client, so each stage change is written to the log.</summary>
public class LoggingPipelineProgressNotifier : IPipelineProgressNotifier
{
    private readonly ILogger<LoggingPipelineProgressNotifier> _logger;

    public LoggingPipelineProgressNotifier(ILogger<LoggingPipelineProgressNotifier> logger)
    {
        _logger = logger;
    }

    public Task NotifyStageChangedAsync(Guid sessionId, string stage, string status, string? message, CancellationToken cancellationToken)
    {
        _logger.LogInformation("AR session {SessionId}: stage {Stage} is {Status}. {Message}", sessionId, stage, status, message);
        return Task.CompletedTask;
    }
}
