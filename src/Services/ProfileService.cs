/*
 * Reads and updates a user's own profile through ApplicationDbContext. GetProfileAsync assembles a
 * read-only view from the user, the user's organization name, role and the role's per-module
 * permissions. UpdateProfileAsync applies only the fields passed as non-null, validates them and
 * saves once at the end.
 */
using Ardalis.Result;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public class ProfileService : IProfileService
{
    private readonly ApplicationDbContext _context;
    private readonly IPasswordHasher _passwordHasher;

    public ProfileService(ApplicationDbContext context, IPasswordHasher passwordHasher)
    {
        _context = context;
        _passwordHasher = passwordHasher;
    }

    public async Task<Result<UserProfileResponse>> GetProfileAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // IgnoreQueryFilters bypasses any global query filters on Users, as the role lookup does
        // on Roles; the organization and permission queries keep theirs.
        var user = await _context.Users.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
            return Result.NotFound();

        string? orgName = null;
        if (user.OrganizationId.HasValue)
        {
            var org = await _context.Organizations.AsNoTracking().FirstOrDefaultAsync(o => o.Id == user.OrganizationId.Value, cancellationToken);
            // A missing organization leaves the name null rather than failing the request.
            orgName = org?.Name;
        }

        ProfileRoleDto? role = null;
        var permissions = new List<ProfilePermissionDto>();
        if (user.RoleId.HasValue)
        {
            var roleEntity = await _context.Roles.IgnoreQueryFilters().AsNoTracking().FirstOrDefaultAsync(r => r.Id == user.RoleId.Value, cancellationToken);
            if (roleEntity is not null)
                role = new ProfileRoleDto(roleEntity.Id, roleEntity.Name, roleEntity.Description);
            // Permissions are loaded by RoleId even when the role row itself was not found;
            // Include is needed because Module.Name is read below.
            var rolePerms = await _context.RolePermissions.AsNoTracking()
                .Where(rp => rp.RoleId == user.RoleId.Value)
                .Include(rp => rp.Module)
                .ToListAsync(cancellationToken);
            permissions = rolePerms.Select(rp => new ProfilePermissionDto(
                rp.ModuleId,
                rp.Module.Name,
                rp.CanView,
                rp.CanCreate,
                rp.CanUpdate,
                rp.CanDelete,
                rp.VisibilityLevel)).ToList();
        }

        var response = new UserProfileResponse(
            user.Id.ToString(),
            user.UserName,
            user.Email,
            user.OrganizationId,
            orgName,
            role,
            user.Status.ToString(),
            user.IsTwoFactorEnabled,
            user.MfaEnrolledAt,
            user.LastMfaVerifiedAt,
            permissions,
            user.ProfilePictureUrl,
            user.IsAdmin2FaConfigured,
            user.Phone);

        return Result.Success(response);
    }

    public async Task<Result> UpdateProfileAsync(Guid userId, string? userName, string? email, string? profilePictureUrl = null, string? newPassword = null, string? phone = null, CancellationToken cancellationToken = default)
    {
        // The query is tracked so that SaveChangesAsync persists the edits below.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user is null)
            return Result.NotFound();

        // Null leaves a field unchanged, while an empty or whitespace value is rejected; an early
        // return skips SaveChangesAsync, so nothing from this call is saved.
        if (userName is not null)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return Result.Invalid(new List<ValidationError> { new("User name is required.") });
            user.UserName = userName.Trim();
        }

        if (email is not null)
        {
            if (string.IsNullOrWhiteSpace(email))
                return Result.Invalid(new List<ValidationError> { new("Email is required.") });
            // The uniqueness check uses the trimmed email and excludes this user, so saving one's
            // own current address again is allowed.
            var emailExists = await _context.Users.AnyAsync(u => u.Email == email.Trim() && u.Id != userId, cancellationToken);
            if (emailExists)
                return Result.Conflict("Email already in use.");
            user.Email = email.Trim();
        }

        // For phone, a whitespace value clears the number instead of being rejected.
        if (phone is not null)
            user.Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();

        // UpdatedAt changes on every call that passes validation, even one that changes no fields.
        user.UpdatedAt = DateTime.UtcNow;

        if (profilePictureUrl is not null)
            user.ProfilePictureUrl = profilePictureUrl;

        // An empty or whitespace password is ignored, so the current hash is kept.
        if (!string.IsNullOrWhiteSpace(newPassword))
            user.HashedPassword = _passwordHasher.Hash(newPassword);

        await _context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
}
