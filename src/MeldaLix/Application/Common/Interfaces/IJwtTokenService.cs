/*
 * Declares token issuing: access and verification tokens for a User, where the caller chooses the
 * verification expiry, and standalone refresh tokens.
 */
using MeldaLix.Domain.Entities;

namespace MeldaLix.Application.Common.Interfaces;

public interface IJwtTokenService
{
    string GenerateAccessToken(User user);

    string GenerateRefreshToken();

    (string Token, DateTime IssuedAtUtc, DateTime ExpiresAtUtc) GenerateVerificationToken(User user, TimeSpan expiry);
}
