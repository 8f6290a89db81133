/*
 * Declares identity operations keyed by a string user id: name lookup, role and policy checks, and
 * user creation and deletion, reported through Result.
 */
using MeldaLix.Application.Common.Models;

namespace MeldaLix.Application.Common.Interfaces;

public interface IIdentityService
{
    Task<string?> GetUserNameAsync(string userId);

    Task<bool> IsInRoleAsync(string userId, string role);

    Task<bool> AuthorizeAsync(string userId, string policyName);

    Task<(Result Result, string UserId)> CreateUserAsync(string userName, string password);

    Task<Result> DeleteUserAsync(string userId);
}
