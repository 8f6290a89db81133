/*
 * Manages authenticator-app MFA for users: fetching the key, enabling and removing it, admin
 * enforcement, reset passkeys with an expiry, and the audit trail. Every operation returns an
 * Ardalis Result, so callers check the result status to detect failure.
 */
using Ardalis.Result;

namespace MeldaLix.Application.Common.Interfaces;

public interface IAuthenticatorService
{
    Task<Result<MfaAuthenticatorTokenResponse>> GetAuthenticatorKeyAsync(ProfileUserIdRequest request, CancellationToken cancellationToken = default);

    Task<Result> AddAuthenticatorAsync(CreateMfaAuthTokenRequest request, CancellationToken cancellationToken = default);

    Task<Result> RemoveAuthenticatorAsync(ProfileUserIdRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// performedByUserId and reason are optional; when no user performed an action,
    /// MfaAuditLogEntry shows System.
    /// </summary>
    Task<Result> SetAdminMfaEnforcementAsync(Guid userId, bool enabled, Guid? performedByUserId = null, string? reason = null, CancellationToken cancellationToken = default);

    Task<Result<GenerateResetPasskeyResponse>> GenerateResetPasskeyAsync(Guid userId, Guid? performedByUserId = null, string? reason = null, CancellationToken cancellationToken = default);

    Task<Result<List<MfaAuditLogEntry>>> GetMfaAuditLogsAsync(Guid userId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Here userId is a string, while the admin methods take a Guid.
/// </summary>
public record ProfileUserIdRequest(string userId);

public record CreateMfaAuthTokenRequest(string userId, string Token);

public record MfaAuthenticatorTokenResponse(string UserId, bool IsTwoFactorEnabled, string? AuthenticatorKey, bool IsAdmin2FaConfigured);

public record GenerateResetPasskeyResponse(string Passkey, DateTime ExpiresAt);

/// <summary>PerformedBy* are "System" and empty when no user performed the action.</summary>
public record MfaAuditLogEntry(string PerformedByUserName, string PerformedByEmail, string Action, string? Reason, DateTime PerformedAt);
