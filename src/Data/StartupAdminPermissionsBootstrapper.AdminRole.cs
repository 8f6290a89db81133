/*
 * Runs at startup to find the seeded administrator accounts in every organization, add the global
 * Administrator role when no role has that name, and give that role to the accounts that have
 * none. The new role and the changed RoleIds are written by the single SaveChangesAsync at the
 * end, so they are saved together.
 */
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Data;

public static partial class StartupAdminPermissionsBootstrapper
{
    /// <summary>Seeded administrator accounts, as in ApplicationDbContextInitialiser.SeedAdminRoleAndPermissionsAsync.</summary>
    private static readonly string[] SeededAdminEmails = ["superadmin@seed.example", "admin@seed.example"];

    /// <summary>
    /// Ensure the global "Administrator" role exists and assign it to the seeded administrator users
    /// that have no role yet. Creates nothing when neither account exists.
    /// </summary>
    private static async Task EnsureAdministratorRoleAndAssignmentAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // IgnoreQueryFilters drops the global query filters, so the seeded admins match whichever
        // organization they belong to; the role lookup below does the same.
        var admins = await context.Users
            .IgnoreQueryFilters()
            .Where(u => SeededAdminEmails.Contains(u.Email))
            .ToListAsync(cancellationToken);

        if (admins.Count == 0) return;

        var adminRole = await context.Roles
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.Name == "Administrator", cancellationToken);

        if (adminRole is null)
        {
            adminRole = new Role
            {
                Id = Guid.NewGuid(),
                Name = "Administrator",
                Description = "Full access across all modules",
                IsActive = true,
                OrganizationId = null,
            };
            context.Roles.Add(adminRole);
            logger.LogInformation("StartupAdminPermissionsBootstrapper: Created the global Administrator role.");
        }

        // Admins that already hold a role keep it; only those with no RoleId get the Administrator
        // role.
        foreach (var user in admins.Where(u => !u.RoleId.HasValue))
        {
            user.RoleId = adminRole.Id;
        }

        await context.SaveChangesAsync(cancellationToken);
    }
}
