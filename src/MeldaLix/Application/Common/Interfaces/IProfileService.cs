/*
 * Declares reading and updating a user's profile, both wrapped in Ardalis.Result. The response
 * bundles account fields, organization, role, MFA state, picture, phone and per-module
 * permissions.
 */
using Ardalis.Result;

namespace MeldaLix.Application.Common.Interfaces;

public interface IProfileService
{
    Task<Result<UserProfileResponse>> GetProfileAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>A null argument leaves that field unchanged.</summary>
    Task<Result> UpdateProfileAsync(Guid userId, string? userName, string? email, string? profilePictureUrl = null, string? newPassword = null, string? phone = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Status is plain text here rather than an enum, and Permissions is a mutable List.
/// </summary>
public record UserProfileResponse(
    string Id,
    string UserName,
    string Email,
    Guid? OrganizationId,
    string? OrganizationName,
    ProfileRoleDto? Role,
    string Status,
    bool IsTwoFactorEnabled,
    DateTime? MfaEnrolledAt,
    DateTime? LastMfaVerifiedAt,
    List<ProfilePermissionDto> Permissions,
    string? ProfilePictureUrl,
    bool IsAdmin2FaConfigured,
    string? Phone);

public record ProfileRoleDto(Guid Id, string Name, string? Description);

/// <summary>
/// The four Can flags are independent, and VisibilityLevel is carried as text.
/// </summary>
public record ProfilePermissionDto(
    Guid ModuleId,
    string ModuleName,
    bool CanView,
    bool CanCreate,
    bool CanUpdate,
    bool CanDelete,
    string VisibilityLevel);
