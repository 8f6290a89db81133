/*
 * Looks up the signed-in user's id and organization id from the database, using the id string
 * exposed by IUser. GetParentAsync builds on GetCurrentUserAsync and returns only the organization
 * id.
 */
using MeldaLix.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public class CurrentUserContextService : ICurrentUserContextService
{
    private readonly IUser _user;
    private readonly IApplicationDbContext _context;

    public CurrentUserContextService(IUser user, IApplicationDbContext context)
    {
        _user = user;
        _context = context;
    }

    public async Task<CurrentUserContextDto?> GetCurrentUserAsync(CancellationToken cancellationToken = default)
    {
        // A missing or non-Guid id yields null without querying the database.
        if (string.IsNullOrEmpty(_user.Id) || !Guid.TryParse(_user.Id, out var userId))
            return null;

        var result = await _context.Users
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new { u.Id, u.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        // Null when no user row matches the id.
        return result == null
            ? null
            : new CurrentUserContextDto(result.Id, result.OrganizationId);
    }

    public async Task<Guid?> GetParentAsync(CancellationToken cancellationToken = default)
    {
        var user = await GetCurrentUserAsync(cancellationToken);
        // Null either when no user is found or when the user has no OrganizationId.
        return user?.OrganizationId;
    }
}
