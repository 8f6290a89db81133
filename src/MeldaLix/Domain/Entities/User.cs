/*
 * A user account: name, email, optional phone, password hash, role name and role id, status,
 * optional organization and picture, then two-factor and authenticator settings, MFA enrollment
 * and last verification times, an MFA reset passkey hash with its expiry, and access, creation and
 * update times.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class User
{
    public Guid Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string HashedPassword { get; set; } = string.Empty;
    /// <summary>Role name carried as a claim; null or empty means no role claim.</summary>
    public string? Role { get; set; }
    public Guid? RoleId { get; set; }
    public UserStatus Status { get; set; }
    /// <summary>
    /// Nullable, so a user need not belong to an organization.
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string? ProfilePictureUrl { get; set; }
    public bool IsTwoFactorEnabled { get; set; }
    public bool IsAdmin2FaConfigured { get; set; }
    public string? AuthenticatorKey { get; set; }
    public string? AuthenticatorType { get; set; }
    public DateTime? MfaEnrolledAt { get; set; }
    public DateTime? LastMfaVerifiedAt { get; set; }
    public string? MfaResetPasskeyHash { get; set; }
    public DateTime? MfaResetPasskeyExpiresAt { get; set; }
    public DateTime? LastAccessAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
}
