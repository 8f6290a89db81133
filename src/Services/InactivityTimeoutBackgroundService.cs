/*
 * Runs a sweep on a timer that fires at startup and then every 30 minutes. The sweep ends the
 * sessions of users who have been idle longer than their organization's timeout. Each tick opens
 * its own DI scope, turns off tenant filtering, loads every user with a recorded LastAccessAt, and
 * resolves a timeout per user. For users past that timeout it deletes all their UserSession rows.
 * StopAsync halts further ticks and Dispose releases the timer.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Services;

public class InactivityTimeoutBackgroundService : IHostedService, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InactivityTimeoutBackgroundService> _logger;
    private Timer? _timer;

    public InactivityTimeoutBackgroundService(
        IServiceScopeFactory scopeFactory,
        ILogger<InactivityTimeoutBackgroundService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Inactivity Timeout Background Service starting.");

        // A due time of zero runs the first sweep as soon as the host starts.
        _timer = new Timer(ProcessInactivityTimeouts, null, TimeSpan.Zero,
            TimeSpan.FromMinutes(30));

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Changing the timer stops future ticks but does not wait for a sweep that is already
        // running.
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks for users whose LastAccessAt exceeds the configured inactivity timeout
    /// and forces a logout by invalidating their sessions.
    /// The timeout is loaded from each user's organization settings (OrganizationSetting.InactivityTimeoutMinutes)
    /// with a default of 30 minutes when no organization setting is found.
    /// </summary>
    private async void ProcessInactivityTimeouts(object? state)
    {
        // The callback is async void, so an exception that escaped here could not be observed by
        // any caller. The catch-all logs it, and the next tick simply tries again.
        try
        {
            // A fresh scope per tick gives every sweep its own scoped DbContext and tenant
            // context.
            await using var scope = _scopeFactory.CreateAsyncScope();
            // The sweep serves every organization, so its scope bypasses the tenant filter.
            scope.ServiceProvider.GetRequiredService<ITenantContext>().BypassTenantFilter = true;
            var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            var usersWithLastAccess = await context.Users
                .Where(u => u.LastAccessAt != null)
                .ToListAsync();

            const int defaultTimeoutMinutes = 30;

            foreach (var user in usersWithLastAccess)
            {
                // This is never true after the query filter. It only narrows the nullable value
                // for the code below.
                if (user.LastAccessAt is null)
                    continue;

                var timeoutMinutes = defaultTimeoutMinutes;

                if (user.OrganizationId.HasValue)
                {
                    // The setting is looked up once per user. Users without an organization, or
                    // whose organization has no setting row, keep the 30-minute default.
                    var orgSetting = await context.OrganizationSettings
                        .FirstOrDefaultAsync(s => s.OrganizationId == user.OrganizationId.Value);
                    if (orgSetting is not null)
                    {
                        timeoutMinutes = orgSetting.InactivityTimeoutMinutes;
                    }
                }

                // The boundary counts as still active. With a 30-minute timeout and LastAccessAt
                // at 10:00 UTC, a sweep at 10:30 skips the user and a sweep at 10:31 ends their
                // sessions.
                if (DateTime.UtcNow - user.LastAccessAt.Value <= TimeSpan.FromMinutes(timeoutMinutes))
                    continue;

                // User has exceeded the inactivity timeout - invalidate their sessions
                var activeSessions = await context.UserSessions
                    .Where(s => s.UserId == user.Id)
                    .ToListAsync();

                // Users who are already logged out have no sessions, so nothing is saved for them.
                // LastAccessAt is left unchanged, so they are checked again on every sweep.
                if (activeSessions.Count > 0)
                {
                    context.UserSessions.RemoveRange(activeSessions);
                    // Changes are saved per user, so sessions removed before a later error in the
                    // loop stay removed.
                    await context.SaveChangesAsync();
                    _logger.LogInformation(
                        "Invalidated {Count} session(s) for user {UserId} due to inactivity.",
                        activeSessions.Count, user.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing inactivity timeouts.");
        }
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
