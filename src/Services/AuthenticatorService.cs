/*
 * Manages a user's authenticator-based two-factor state in the database and records administrative
 * MFA actions. Each public method loads the user through the shared ApplicationDbContext, changes
 * properties on the tracked entity, and commits them with one SaveChangesAsync call, so any audit
 * log rows are saved together with the user changes. SetAdminMfaEnforcementAsync and
 * GenerateResetPasskeyAsync write MfaAuditLog entries, which GetMfaAuditLogsAsync reads back.
 * Reset passkeys come from GeneratePasskey, are stored only as a bcrypt hash with an expiry, and
 * are returned in plain form to the caller once.
 */
using System.Security.Cryptography;
using Ardalis.Result;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure.Data;
using BCrypt.Net;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public class AuthenticatorService : IAuthenticatorService
{
  private readonly ApplicationDbContext _context;
  /// <summary>
  /// A reset passkey expires 15 minutes after GenerateResetPasskeyAsync issues it.
  /// </summary>
  private static readonly TimeSpan PasskeyTtl = TimeSpan.FromMinutes(15);
  /// <summary>
  /// Characters a passkey is drawn from; it leaves out I, O, l, o, 0 and 1, so its length is 56.
  /// </summary>
  private const string PasskeyAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnpqrstuvwxyz23456789";
  private const int PasskeyLength = 16;

  public AuthenticatorService(ApplicationDbContext context)
  {
    _context = context;
  }

  public async Task<Result<MfaAuthenticatorTokenResponse>> GetAuthenticatorKeyAsync(ProfileUserIdRequest request, CancellationToken cancellationToken = default)
  {
    // An id that is not a Guid is reported as NotFound, the same as an unknown user.
    if (!Guid.TryParse(request.userId, out var uid))
      return Result.NotFound();
    // Read-only lookup, so the entity is not tracked; the key is returned exactly as stored.
    var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == uid, cancellationToken);
    if (user == null)
      return Result.NotFound();

    var response = new MfaAuthenticatorTokenResponse(
        user.Id.ToString(), user.IsTwoFactorEnabled, user.AuthenticatorKey, user.IsAdmin2FaConfigured);

    return Result.Success(response);
  }

  public async Task<Result> AddAuthenticatorAsync(CreateMfaAuthTokenRequest request, CancellationToken cancellationToken = default)
  {
    if (!Guid.TryParse(request.userId, out var uid))
      return Result.NotFound();
    // The entity is tracked here so the property changes below are written by SaveChangesAsync.
    var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == uid, cancellationToken);
    if (user == null)
      return Result.NotFound();
    user.AuthenticatorKey = request.Token;
    user.AuthenticatorType = "Google";
    user.IsTwoFactorEnabled = true;
    user.MfaEnrolledAt = DateTime.UtcNow;
    user.LastMfaVerifiedAt = DateTime.UtcNow;

    await _context.SaveChangesAsync(cancellationToken);
    return Result.Success();
  }

  public async Task<Result> RemoveAuthenticatorAsync(ProfileUserIdRequest request, CancellationToken cancellationToken = default)
  {
    if (!Guid.TryParse(request.userId, out var uid))
      return Result.NotFound();
    var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == uid, cancellationToken);
    if (user == null)
      return Result.NotFound();
    // Clears the key and both timestamps and turns two-factor off, undoing what
    // AddAuthenticatorAsync set.
    user.AuthenticatorKey = null;
    user.AuthenticatorType = "Google";
    user.IsTwoFactorEnabled = false;
    user.MfaEnrolledAt = null;
    user.LastMfaVerifiedAt = null;

    await _context.SaveChangesAsync(cancellationToken);
    return Result.Success();
  }

  public async Task<Result> SetAdminMfaEnforcementAsync(Guid userId, bool enabled, Guid? performedByUserId = null, string? reason = null, CancellationToken cancellationToken = default)
  {
    var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId, cancellationToken);
    if (user == null) return Result.NotFound();

    user.IsAdmin2FaConfigured = enabled;

    // The log entry is queued before saving, so the flag change and its audit record commit in the
    // same SaveChangesAsync call.
    _context.MfaAuditLogs.Add(new MfaAuditLog
    {
      Id = Guid.NewGuid(),
      TargetUserId = userId,
      PerformedByUserId = performedByUserId,
      Action = enabled ? "MfaEnabled" : "MfaDisabled",
      Reason = reason,
      PerformedAt = DateTime.UtcNow
    });

    // Turning enforcement off also wipes the user's current enrolment, so they must enroll again
    // if enforcement is later turned back on.
    if (!enabled)
    {
      user.AuthenticatorKey = null;
      user.IsTwoFactorEnabled = false;
      user.MfaEnrolledAt = null;
      user.LastMfaVerifiedAt = null;

      // After disabling MFA, clear the organization-wide MFA requirement of the
      // user's organization (or the one they administer) so the user isn't
      // trapped at the enrolment page.
      var orgId = user.OrganizationId ?? await _context.Organizations
          .IgnoreQueryFilters()
          .AsNoTracking()
          .Where(o => o.PrimaryAdministratorUserId == user.Id)
          .Select(o => (Guid?)o.Id)
          .FirstOrDefaultAsync(cancellationToken);
      if (orgId.HasValue)
      {
        // IgnoreQueryFilters lets the setting be found regardless of global query filters; the
        // flag is cleared only when it is currently set.
        var setting = await _context.OrganizationSettings
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.OrganizationId == orgId.Value, cancellationToken);
        if (setting is not null && setting.MfaRequiredForAllUsers)
        {
          setting.MfaRequiredForAllUsers = false;
        }
      }
    }

    await _context.SaveChangesAsync(cancellationToken);
    return Result.Success();
  }

  public async Task<Result<GenerateResetPasskeyResponse>> GenerateResetPasskeyAsync(Guid userId, Guid? performedByUserId = null, string? reason = null, CancellationToken cancellationToken = default)
  {
    var user = await _context.Users.FirstOrDefaultAsync(x => x.Id == userId, cancellationToken);
    if (user == null) return Result.NotFound();

    var passkey = GeneratePasskey();
    var expiresAt = DateTime.UtcNow.Add(PasskeyTtl);

    // Only the bcrypt hash (work factor 12) is stored; a new call overwrites any earlier hash and
    // expiry, so only the latest passkey can be valid.
    user.MfaResetPasskeyHash = BCrypt.Net.BCrypt.HashPassword(passkey, workFactor: 12);
    user.MfaResetPasskeyExpiresAt = expiresAt;

    _context.MfaAuditLogs.Add(new MfaAuditLog
    {
      Id = Guid.NewGuid(),
      TargetUserId = userId,
      PerformedByUserId = performedByUserId,
      Action = "PasskeyReset",
      Reason = reason,
      PerformedAt = DateTime.UtcNow
    });

    await _context.SaveChangesAsync(cancellationToken);
    // The plain passkey exists only in this response and cannot be recovered from the stored hash.
    return Result.Success(new GenerateResetPasskeyResponse(passkey, expiresAt));
  }

  public async Task<Result<List<MfaAuditLogEntry>>> GetMfaAuditLogsAsync(Guid userId, CancellationToken cancellationToken = default)
  {
    // Returns at most the 200 newest entries, newest first; entries with no performing user show
    // "System" and an empty email.
    var items = await _context.MfaAuditLogs.AsNoTracking()
        .Where(l => l.TargetUserId == userId)
        .OrderByDescending(l => l.PerformedAt)
        .Take(200)
        .Select(l => new MfaAuditLogEntry(
            l.PerformedByUser != null ? l.PerformedByUser.UserName : "System",
            l.PerformedByUser != null ? l.PerformedByUser.Email : string.Empty,
            l.Action,
            l.Reason,
            l.PerformedAt))
        .ToListAsync(cancellationToken);

    return Result.Success(items);
  }

  private static string GeneratePasskey()
  {
    var bytes = new byte[PasskeyLength];
    RandomNumberGenerator.Fill(bytes);
    var chars = new char[PasskeyLength];
    // Each random byte picks one character by its value modulo the alphabet length; for example,
    // byte 60 gives index 4, which is 'E'.
    for (int i = 0; i < PasskeyLength; i++)
      chars[i] = PasskeyAlphabet[bytes[i] % PasskeyAlphabet.Length];
    return new string(chars);
  }
}
