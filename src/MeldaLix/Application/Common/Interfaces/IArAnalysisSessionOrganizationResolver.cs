namespace MeldaLix.Application.Common.Interfaces;

public interface IArAnalysisSessionOrganizationResolver
{
    /// <summary>The session's organization, ignoring tenant filters; null when no session has this id.</summary>
    Task<Guid?> GetOrganizationIdAsync(Guid sessionId, CancellationToken cancellationToken = default);
}
