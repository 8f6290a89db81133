/*
 * Works out a user's session inactivity timeout in minutes: users with an organization get their
 * organization's settings value, while unknown users, users without an organization and
 * organizations without a settings row get the configured default, which is 30 when the key is
 * absent.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace MeldaLix.Infrastructure.Services
{
    public class SessionSettingsService : ISessionSettingsService
    {
        private readonly ApplicationDbContext _context;
        private readonly IConfiguration _config;

        public SessionSettingsService(ApplicationDbContext context, IConfiguration config)
        {
            _context = context;
            _config = config;
        }

        public async Task<int> GetInactivityTimeoutMinutesAsync(Guid userId, CancellationToken cancellationToken = default)
        {
            var user = await _context.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
            
            // The null-conditional gives null both for an unknown user id and for a user with no
            // organization, so either case skips the organization query and uses the configured
            // default.
            if (user?.OrganizationId != null)
            {
                var orgSetting = await _context.OrganizationSettings.AsNoTracking().FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId.Value, cancellationToken);
                // InactivityTimeoutMinutes is not nullable, so only a missing settings row falls back
                // to the configured default. Example: no "Session:DefaultInactivityTimeoutMinutes"
                // key yields 30.
                return orgSetting?.InactivityTimeoutMinutes ?? _config.GetValue<int>("Session:DefaultInactivityTimeoutMinutes", 30);
            }

            // Fallback to global config
            return _config.GetValue<int>("Session:DefaultInactivityTimeoutMinutes", 30);
        }
    }
}
