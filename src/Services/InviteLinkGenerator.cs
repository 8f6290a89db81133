using MeldaLix.Application.Common.Interfaces;
using Microsoft.Extensions.Options;
using Shared.AppSettings;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Builds frontend invitation links from InviteSettings (FrontendBaseUrl, SetPasswordPath).
/// Handlers should use this instead of reading FrontendBaseUrl from AppSettings.
/// </summary>
public class InviteLinkGenerator : IInviteLinkGenerator
{
    private readonly InviteSettings _settings;

    public InviteLinkGenerator(IOptions<InviteSettings> settings)
    {
        _settings = settings.Value;
    }

    /// <inheritdoc />
    public int TokenValidityHours => _settings.TokenValidityHours <= 0
        ? 168 // 7 days
        : _settings.TokenValidityHours;

    /// <inheritdoc />
    public string GetSetPasswordLink(string token)
    {
        var baseUrl = (_settings.FrontendBaseUrl ?? "https://localhost").TrimEnd('/');
        var path = (_settings.SetPasswordPath ?? "set-password").TrimStart('/');
        // The token is escaped so characters such as "+", "/" and "=" survive in the query string.
        return $"{baseUrl}/{path}?token={Uri.EscapeDataString(token)}";
    }
}
