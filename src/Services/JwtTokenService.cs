/*
 * Issues HMAC-SHA256-signed JWTs and random refresh tokens from the bound JwtOptions.
 * GenerateAccessToken and GenerateVerificationToken each build a claim list and pass it to
 * GenerateJwt, which signs it with the configured secret, issuer and audience. Access tokens carry
 * user name and optional role claims and expire after the configured number of seconds.
 * Verification tokens carry only id, email and a unique id, and expire after a span the caller
 * gives.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure.Services;

public class JwtTokenService : IJwtTokenService
{
    private readonly JwtOptions _options;

    public JwtTokenService(IOptions<JwtOptions> options) => _options = options.Value;

    public string GenerateAccessToken(User user)
    {
        var claims = BuildClaims(user);
        // Lifetime comes from options; for example Seconds = 900 makes the token expire 15 minutes
        // after now.
        var expires = DateTime.UtcNow.AddSeconds(_options.Seconds);
        return GenerateJwt(claims, expires);
    }

    public string GenerateRefreshToken()
    {
        // 64 bytes from the cryptographic generator encode to an 88-character Base64 string, which
        // is not a JWT and is not stored by this class.
        var randomBytes = new byte[64];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(randomBytes);
        return Convert.ToBase64String(randomBytes);
    }

    public (string Token, DateTime IssuedAtUtc, DateTime ExpiresAtUtc) GenerateVerificationToken(User user, TimeSpan expiry)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("email", user.Email),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
        };

        // The issue and expiry times are returned with the token so the caller can record when it
        // lapses.
        var issuedAtUtc = DateTime.UtcNow;
        var expiresAtUtc = issuedAtUtc.Add(expiry);

        return (GenerateJwt(claims, expiresAtUtc, totalSeconds: expiry.TotalSeconds), issuedAtUtc, expiresAtUtc);
    }

    private static List<Claim> BuildClaims(User user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new("email", user.Email),
            new(JwtRegisteredClaimNames.Sub, user.UserName),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N"))
        };

        // The role claim is added only when Role has text, so a user without one gets a token with
        // no role claim.
        if (!string.IsNullOrEmpty(user.Role))
        {
            claims.Add(new Claim(ClaimTypes.Role, user.Role));
        }

        return claims;
    }

    private string GenerateJwt(IEnumerable<Claim> claims, DateTime expires, double? totalSeconds = null)
    {
        var key = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_options.Secret));
        var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var token = new JwtSecurityToken(
            issuer: _options.Issuer,
            audience: _options.Audience,
            claims: claims,
            notBefore: null,
            expires: expires,
            signingCredentials: creds
        );

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
