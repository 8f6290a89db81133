using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Data;

/// <summary>
/// Startup guard that ensures the canonical Module rows exist in the DB,
/// and that the Administrator role (when present) has a RolePermission
/// row for every Module.
///
/// Safe to call on every startup: second and later runs insert nothing
/// for rows that already exist by name.
/// </summary>
public static partial class StartupAdminPermissionsBootstrapper
{
    /// <summary>
    /// Top-level Module rows this bootstrap ensures exist by name.
    /// </summary>
    private static readonly string[] TopLevelModules =
    [
        "Dashboard",
        "Patients",
        "Claims",
        "Operational Modules",
        "RCM Intelligence",
        "Settings & Configurations",
        "Help & Support",
    ];

    /// <summary>Module children keyed by their parent's Name.</summary>
    private static readonly Dictionary<string, string[]> ChildModulesByParent = new()
    {
        ["Operational Modules"] =
        [
            "EzCredentialing",
            "EzEnrollment",
            "EzScheduler",
            "EzBenefitsVerification",
            "EzMedicalRecords",
            "EzAuth",
            "EzSurgicalCoordination",
            "EzMedicalCoding",
            "EzClaimProcessing",
            "EzPaymentValidation",
            "EzNegotiations",
            "EzARManagement",
            "EzNSAArbitration",
            "EzAppeals",
            "EzMVALitigation",
            "EzPatientAR",
            "EzPaymentPosting",
            "EzQualityAssurance",
            "EzAccounting",
        ],
        ["RCM Intelligence"] =
        [
            "AR Recovery Analysis",
        ],
        ["Help & Support"] =
        [
            "Resource Library",
            "Contact Support",
            "Feedback & Feature Request",
        ],
    };

    /// <summary>
    /// Renames applied on every startup. Each entry is "old name → new name";
    /// the bootstrap looks up any Module row whose Name matches the key and,
    /// if found, sets it to the value.
    ///
    /// Behaviour:
    ///   - If the old row exists and the new name doesn't: rename in place.
    ///   - If old row exists and new row ALSO exists: leave both unchanged,
    ///     so the name doesn't end up on two rows.
    ///   - If old row doesn't exist: no-op.
    /// </summary>
    private static readonly Dictionary<string, string> ModuleRenames = new()
    {
        ["Insurance AR Analysis"] = "AR Recovery Analysis",
    };

    /// <summary>
    /// Recovery service fee tier bands seeded per-org:
    ///   &lt;=1y: 20% · 1-2y: 30% · 2-3y: 40% · 3y+: 50%
    /// </summary>
    private static readonly (string Label, int From, int? To, decimal Pct, int SortOrder)[]
        DefaultRecoveryFeeTiers =
    [
        ("<=1y",   0,  12, 20m, 0),
        ("1-2y",  12,  24, 30m, 1),
        ("2-3y",  24,  36, 40m, 2),
        ("3y+",   36, null, 50m, 3),
    ];

    public static async Task EnsureModulesAndAdminPermissionsAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken = default)
    {
        // Runs before the child pass, so a legacy row is renamed before the new name is inserted.
        await ApplyModuleRenamesAsync(context, logger, cancellationToken);
        await EnsureTopLevelAndChildModulesAsync(context, logger, cancellationToken);
        await EnsureSettingsChildModulesAsync(context, logger, cancellationToken);
        // Must precede the top-up, which returns early when no Administrator role exists.
        await EnsureAdministratorRoleAndAssignmentAsync(context, logger, cancellationToken);
        await TopUpAdminRolePermissionsAsync(context, logger, cancellationToken);
        await EnsureRecoveryServiceFeeTiersAsync(context, logger, cancellationToken);
    }

    /// <summary>
    /// Ensure the canonical top-level + child Module rows exist by name.
    /// Plain insert when missing; never mutates existing rows. Idempotent
    /// across restarts.
    /// </summary>
    private static async Task EnsureTopLevelAndChildModulesAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var existing = await context.Modules
            .Select(m => new { m.Id, m.Name })
            .ToListAsync(cancellationToken);

        // ToDictionary throws on a duplicate Name, so two Module rows sharing a name stop startup
        // here.
        var existingByName = existing.ToDictionary(m => m.Name, m => m.Id);

        // ── Pass A — top-level rows ───────────────────────────────────────
        var missingTops = TopLevelModules.Where(n => !existingByName.ContainsKey(n)).ToList();
        var inserted = new Dictionary<string, Guid>();
        foreach (var name in missingTops)
        {
            var id = Guid.NewGuid();
            context.Modules.Add(new Module
            {
                Id = id,
                Name = name,
            });
            inserted[name] = id;
        }

        if (missingTops.Count > 0)
        {
            // Top-level rows are saved first so their Ids exist in the database before child rows
            // reference them as ParentId.
            await context.SaveChangesAsync(cancellationToken);
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: Inserted {Count} top-level Module row(s).",
                missingTops.Count);

            // Merge newly inserted IDs into the working dictionary so the
            // child-row pass below can resolve parentId lookups.
            foreach (var kvp in inserted)
                existingByName[kvp.Key] = kvp.Value;
        }

        // ── Pass B — child rows ───────────────────────────────────────────
        var insertedChildren = 0;
        foreach (var (parentName, childNames) in ChildModulesByParent)
        {
            // A parent still missing here (not in TopLevelModules and not in the database) has its
            // children skipped rather than inserted without a parent.
            if (!existingByName.TryGetValue(parentName, out var parentId)) continue;
            foreach (var childName in childNames)
            {
                // Matching is by Name only, so an existing row with a child's name is kept even if
                // it sits under another parent or none.
                if (existingByName.ContainsKey(childName)) continue;
                context.Modules.Add(new Module
                {
                    Id = Guid.NewGuid(),
                    Name = childName,
                    ParentId = parentId,
                });
                insertedChildren++;
            }
        }

        if (insertedChildren > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: Inserted {Count} child Module row(s).",
                insertedChildren);
        }
    }

    /// <summary>
    /// <see cref="ModuleRenames"/> pass — runs before the settings-children
    /// pass.
    /// </summary>
    internal static async Task ApplyModuleRenamesAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        foreach (var (oldName, newName) in ModuleRenames)
        {
            var row = await context.Modules.FirstOrDefaultAsync(
                m => m.Name == oldName,
                cancellationToken);
            if (row is null) continue;
            // Skips the rename when the new name is taken, so no two rows end up with the same
            // name; the legacy row is then kept as is.
            if (await context.Modules.AnyAsync(m => m.Name == newName, cancellationToken)) continue;

            row.Name = newName;
            await context.SaveChangesAsync(cancellationToken);
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: Renamed Module '{Old}' -> '{New}'.",
                oldName, newName);
        }
    }

    /// <summary>
    /// Child Module rows placed under the <c>Settings &amp; Configurations</c>
    /// parent when missing.
    /// </summary>
    private static readonly string[] SettingsChildModules =
    [
        "Applicability Rules",
        "Fee Schedules",
        "Zip Geo Mappings",
        "ICD Codes",
        "NDC Codes",
        "CPT/HCPCS Codes",
        "AddOn Codes",
        "Modifiers",
        "Financial Modifiers",
        "Bundling/Reduction Rules",
        "Procedure Grouping Rules",
        "Organizations",
        "Entities",
        "Entity Locations",
        "Entity Providers",
        "Entity Fee Schedules",
        "Payers",
        "Plans",
        "Group Provider Plan Participations",
        "Rendering Provider Plan Participations",
        "Facilities",
        "Roles",
        "Users",
        "Security Access",
        "Recovery Service Fee Tiers",
    ];

    private static async Task EnsureSettingsChildModulesAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var settingsId = await context.Modules
            .Where(m => m.Name == "Settings & Configurations")
            .Select(m => (Guid?)m.Id)
            .FirstOrDefaultAsync(cancellationToken);

        // Without the Settings parent no children are added; with TopLevelModules seeded first
        // this branch is only reached if that row is missing after the top-level pass.
        if (settingsId is null)
        {
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: 'Settings & Configurations' module not found; skipping module bootstrap. (DB not yet bootstrapped.)");
            return;
        }

        // Names are loaded once; SettingsChildModules has no duplicates, so no name is queued
        // twice in one run.
        var existingNames = await context.Modules
            .Select(m => m.Name)
            .ToListAsync(cancellationToken);

        var inserted = 0;
        foreach (var childName in SettingsChildModules)
        {
            // Name-only check as in the child pass: an existing row of this name under another
            // parent counts as present.
            if (existingNames.Contains(childName)) continue;

            context.Modules.Add(new Module
            {
                Id = Guid.NewGuid(),
                Name = childName,
                ParentId = settingsId,
            });
            inserted++;
        }

        if (inserted > 0)
        {
            await context.SaveChangesAsync(cancellationToken);
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: Inserted {Count} missing Settings child Module row(s).",
                inserted);
        }
    }

    private static async Task TopUpAdminRolePermissionsAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Bypass the query filters so the Administrator role is found
        // regardless of request context at startup.
        var adminRole = await context.Roles
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.Name == "Administrator", cancellationToken);

        if (adminRole is null)
        {
            logger.LogInformation(
                "StartupAdminPermissionsBootstrapper: Administrator role not found; skipping permission top-up. (DB not yet bootstrapped.)");
            return;
        }

        // All Modules, including legacy rows left by a skipped rename, get an Administrator
        // permission.
        var allModules = await context.Modules
            .AsNoTracking()
            .Select(m => m.Id)
            .ToListAsync(cancellationToken);

        // Read as a set so the per-module check below stays constant-time; every Module Id without
        // a row for this role is added.
        var existingModuleIds = await context.RolePermissions
            .Where(rp => rp.RoleId == adminRole.Id)
            .Select(rp => rp.ModuleId)
            .ToHashSetAsync(cancellationToken);

        var missing = allModules.Where(id => !existingModuleIds.Contains(id)).ToList();
        if (missing.Count == 0)
        {
            logger.LogDebug(
                "StartupAdminPermissionsBootstrapper: Administrator role already covers all {Count} modules; nothing to top up.",
                allModules.Count);
            return;
        }

        foreach (var moduleId in missing)
        {
            // Missing rows get full CRUD at Organization visibility; rows already present are
            // never changed, even if they grant less.
            context.RolePermissions.Add(new RolePermission
            {
                Id = Guid.NewGuid(),
                RoleId = adminRole.Id,
                ModuleId = moduleId,
                CanView = true,
                CanCreate = true,
                CanUpdate = true,
                CanDelete = true,
                VisibilityLevel = "Organization",
            });
        }

        await context.SaveChangesAsync(cancellationToken);
        logger.LogInformation(
            "StartupAdminPermissionsBootstrapper: Topped up Administrator role with {Count} missing RolePermission row(s).",
            missing.Count);
    }

    /// <summary>
    /// Seed the 4 default tiers to every Organization that doesn't yet have
    /// any RecoveryServiceFeeTier rows. Idempotent — orgs with existing tiers
    /// are left alone.
    /// </summary>
    private static async Task EnsureRecoveryServiceFeeTiersAsync(
        ApplicationDbContext context,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // Find org Ids with no tiers at all.
        var orgIdsWithoutTiers = await context.Organizations
            .Where(o => !context.RecoveryServiceFeeTiers.Any(t => t.OrganizationId == o.Id))
            .Select(o => o.Id)
            .ToListAsync(cancellationToken);

        if (orgIdsWithoutTiers.Count == 0) return;

        foreach (var orgId in orgIdsWithoutTiers)
        {
            // Bands join at their bounds (12, 24, 36 months), and the last has no upper bound;
            // e.g. 30 months falls in "2-3y" at 40% if From is inclusive and To exclusive.
            foreach (var t in DefaultRecoveryFeeTiers)
            {
                context.RecoveryServiceFeeTiers.Add(new RecoveryServiceFeeTier
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    Label = t.Label,
                    FromMonths = t.From,
                    ToMonths = t.To,
                    FeePct = t.Pct,
                    SortOrder = t.SortOrder,
                });
            }
        }

        // One save for all orgs: 3 orgs without tiers gives 12 new rows, and a failure here adds
        // none.
        await context.SaveChangesAsync(cancellationToken);
        logger.LogInformation(
            "----- Seeded default Recovery Service Fee Tiers for {Count} organization(s).",
            orgIdsWithoutTiers.Count);
    }
}
