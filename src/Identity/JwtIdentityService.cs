/*
 * Answers identity questions from the Users table through ApplicationDbContext: reading a user
 * name, checking a role, running an authorization policy against a principal built from the stored
 * row, and creating or removing users. User ids arrive as strings and are parsed as Guids, and
 * text that does not parse is treated as no user. Lookups go through the tenant-filtered Users
 * set, so a user of another organization is not found unless the tenant context bypasses the
 * filter.
 */
using System.Security.Claims;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Identity;

public class JwtIdentityService : IIdentityService
{
    private readonly ApplicationDbContext _context;
    private readonly IAuthorizationService _authorizationService;
    private readonly IPasswordHasher _passwordHasher;

    public JwtIdentityService(
        ApplicationDbContext context,
        IAuthorizationService authorizationService,
        IPasswordHasher passwordHasher)
    {
        _context = context;
        _authorizationService = authorizationService;
        _passwordHasher = passwordHasher;
    }

    public async Task<string?> GetUserNameAsync(string userId)
    {
        if (!Guid.TryParse(userId, out var id)) return null;
        var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
        return user?.UserName;
    }

    public async Task<bool> IsInRoleAsync(string userId, string role)
    {
        if (!Guid.TryParse(userId, out var id)) return false;
        var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
        // Compares the single stored Role string while ignoring case, so "Admin" matches "admin";
        // a user whose Role is null matches no role name.
        return user != null && string.Equals(user.Role, role, StringComparison.OrdinalIgnoreCase);
    }

    public async Task<bool> AuthorizeAsync(string userId, string policyName)
    {
        if (!Guid.TryParse(userId, out var id)) return false;
        var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == id);
        if (user == null) return false;
        // The policy is evaluated against claims rebuilt from the database row, not from a token,
        // so a role saved to the row counts on the next call.
        var principal = BuildPrincipal(user);
        var result = await _authorizationService.AuthorizeAsync(principal, policyName);
        return result.Succeeded;
    }

    public async Task<(Result Result, string UserId)> CreateUserAsync(string userName, string password)
    {
        var user = new User
        {
            Id = Guid.NewGuid(),
            Email = userName,
            UserName = userName,
            HashedPassword = _passwordHasher.Hash(password)
        };
        _context.Users.Add(user);
        await _context.SaveChangesAsync();
        return (Result.Success(), user.Id.ToString());
    }

    public async Task<Result> DeleteUserAsync(string userId)
    {
        // An id that is not a Guid, or that matches no row, counts as nothing to delete and still
        // reports success; SaveChangesAsync throws if the database refuses the delete under its
        // foreign keys.
        if (!Guid.TryParse(userId, out var id)) return Result.Success();
        var user = await _context.Users.FindAsync(id);
        if (user != null)
        {
            _context.Users.Remove(user);
            await _context.SaveChangesAsync();
        }
        return Result.Success();
    }

    private static ClaimsPrincipal BuildPrincipal(User user)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.UserName),
            new(ClaimTypes.Email, user.Email)
        };
        if (!string.IsNullOrEmpty(user.Role))
            claims.Add(new Claim(ClaimTypes.Role, user.Role));
        // A non-empty authentication type makes the identity report IsAuthenticated as true; the
        // Role claim is added only when the row has a role.
        return new ClaimsPrincipal(new ClaimsIdentity(claims, "Jwt"));
    }
}
