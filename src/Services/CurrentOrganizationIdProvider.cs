using MeldaLix.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Resolves the current user's organization ID: user's OrganizationId, or the organization where
/// the user is PrimaryAdministrator (for org admins who may not have OrganizationId set).
/// Uses AsNoTracking so concurrent queries don't conflict.
/// </summary>
public class CurrentOrganizationIdProvider : ICurrentOrganizationIdProvider
{
    private readonly IUser _user;
    private readonly IApplicationDbContext _context;

    public CurrentOrganizationIdProvider(IUser user, IApplicationDbContext context)
    {
        _user = user;
        _context = context;
    }

    public async Task<Guid?> GetCurrentOrganizationIdAsync(CancellationToken cancellationToken = default)
    {
        // A missing or non-GUID user id yields null instead of throwing.
        if (string.IsNullOrEmpty(_user.Id) || !Guid.TryParse(_user.Id, out var userId))
            return null;

        var userOrgId = await _context.Users.AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => u.OrganizationId)
            .FirstOrDefaultAsync(cancellationToken);

        // The user's own organization takes precedence over one they administer.
        if (userOrgId.HasValue)
            return userOrgId;

        // This is null when the user neither belongs to nor administers an organization.
        return await _context.Organizations.AsNoTracking()
            .Where(o => o.PrimaryAdministratorUserId == userId)
            .Select(o => (Guid?)o.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
