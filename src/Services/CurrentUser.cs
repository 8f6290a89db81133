using System.Security.Claims;
using MeldaLix.Application.Common.Interfaces;
using Microsoft.AspNetCore.Http;

namespace MeldaLix.Infrastructure.Services;

/// <summary>The current request's user: the NameIdentifier claim that the access tokens carry; null outside a request.</summary>
public class CurrentUser : IUser
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentUser(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public string? Id => _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
}
