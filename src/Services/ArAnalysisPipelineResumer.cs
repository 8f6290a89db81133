/*
 * Runs the AR analysis pipeline for one session as fire-and-forget work that the caller does not
 * wait on. After a short delay it opens its own DI scope, looks up the session's organization,
 * assigns it to that scope's tenant context, and then runs the pipeline. If any step throws, a
 * second scope loads the session and marks it Failed with a shortened error message.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Services;

public class ArAnalysisPipelineResumer : IArAnalysisPipelineResumer
{
    private readonly IServiceScopeFactory _scopeFactory;

    public ArAnalysisPipelineResumer(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    public void RunInBackground(Guid sessionId)
    {
        // The task is neither awaited nor stored, so every exception has to be caught inside the
        // lambda.
        Task.Run(async () =>
        {
            await Task.Delay(800, CancellationToken.None);

            // A new scope is created because the caller's scoped services may already be disposed.
            // Services resolved here live until the lambda exits.
            using var scope = _scopeFactory.CreateScope();
            var logger = scope.ServiceProvider.GetRequiredService<ILogger<ArAnalysisPipelineResumer>>();

            try
            {
                logger.LogInformation("AR pipeline resuming in background for session {SessionId}", sessionId);

                var resolver = scope.ServiceProvider.GetRequiredService<IArAnalysisSessionOrganizationResolver>();
                var orgId = await resolver.GetOrganizationIdAsync(sessionId, CancellationToken.None);
                if (orgId is null)
                {
                    logger.LogWarning(
                        "AR pipeline cannot resume: session {SessionId} not found.",
                        sessionId);
                    return;
                }

                var tenantContext = scope.ServiceProvider.GetRequiredService<ITenantContext>();
                // This is assigned before the pipeline is resolved from the same scope, so the
                // pipeline shares a tenant context that already holds the session's organization.
                tenantContext.CurrentOrganizationId = orgId;

                var pipeline = scope.ServiceProvider.GetRequiredService<IArAnalysisPipelineService>();
                await pipeline.RunAsync(sessionId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    "AR pipeline failed in background for session {SessionId}. ExType={ExType}, Message={Message}, InnerEx={InnerEx}",
                    sessionId, ex.GetType().Name, ex.Message, ex.InnerException?.Message ?? "(none)");
                try
                {
                    // A separate scope keeps the status update apart from the scope whose work
                    // just failed.
                    using var recoveryScope = _scopeFactory.CreateScope();
                    var context = recoveryScope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
                    // No organization is assigned in this new scope. IgnoreQueryFilters loads the
                    // session regardless of any global filters on the set.
                    var session = await context.ARAnalysisSessions.IgnoreQueryFilters()
                        .FirstOrDefaultAsync(s => s.Id == sessionId, CancellationToken.None);
                    if (session is not null)
                    {
                        session.SessionStatus = ArAnalysisSessionStatus.Failed;
                        // A 250-character message becomes its first 200 characters plus "…". A
                        // null message becomes the fallback text.
                        session.CurrentStage = ex.Message?.Length > 200 ? ex.Message[..200] + "…" : ex.Message ?? "Pipeline failed on resume.";
                        await context.SaveChangesAsync(CancellationToken.None);
                    }
                }
                catch (Exception inner)
                {
                    // A failed recovery is only logged, so its exception does not escape the
                    // background task.
                    logger.LogError(inner, "Failed to update session {SessionId} to Failed after pipeline error", sessionId);
                }
            }
        });
    }
}
