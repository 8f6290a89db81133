/*
 * Gives the current user's id and organization, either as one record or as the organization id
 * alone.
 */
namespace MeldaLix.Application.Common.Interfaces;

public interface ICurrentUserContextService
{
    Task<CurrentUserContextDto?> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    /// <summary>The current user's organization id.</summary>
    Task<Guid?> GetParentAsync(CancellationToken cancellationToken = default);
}

public record CurrentUserContextDto(Guid UserId, Guid? OrganizationId);
