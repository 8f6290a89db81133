/*
 * Records one event for an analysis session, with the current user as actor and the UTC time of
 * the call. The event is only added to the context. Nothing here calls SaveChanges, so the caller
 * must save the context for the event to be stored.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;

namespace MeldaLix.Infrastructure.Services;

public class ArSessionEventLogger : IArSessionEventLogger
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserContextService _userContext;

    public ArSessionEventLogger(IApplicationDbContext context, ICurrentUserContextService userContext)
    {
        _context = context;
        _userContext = userContext;
    }

    public async Task LogAsync(
        Guid sessionId,
        ArSessionEventType eventType,
        string? stage = null,
        string? fileName = null,
        string? fileStoragePath = null,
        ArSessionFileKind? fileKind = null,
        string? detailsJson = null,
        CancellationToken cancellationToken = default)
    {
        Guid? actorUserId = null;
        try
        {
            var current = await _userContext.GetCurrentUserAsync(cancellationToken);
            // If no user is resolved, the actor stays null and the event is still logged.
            actorUserId = current?.UserId;
        }
        catch
        {
            // An event with no actor is acceptable, so a failure to resolve
            // the current user must not fail the log itself.
        }

        // The Id is generated here, and OccurredAt is the time of this call, not the time of the
        // underlying action.
        _context.ARAnalysisSessionEvents.Add(new ARAnalysisSessionEvent
        {
            Id = Guid.NewGuid(),
            ARAnalysisSessionId = sessionId,
            EventType = eventType,
            Stage = stage,
            ActorUserId = actorUserId,
            OccurredAt = DateTimeOffset.UtcNow,
            FileName = fileName,
            FileStoragePath = fileStoragePath,
            FileKind = fileKind,
            DetailsJson = detailsJson,
        });
    }
}
