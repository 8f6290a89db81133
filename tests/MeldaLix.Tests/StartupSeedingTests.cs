/*
 * Tests what the program's database start does. Each test builds a host through TestHost, runs
 * InitialiseDatabaseAsync, and reads the results through a context that ignores the tenant filter.
 * The tests check the seeded organization, the admin accounts, the module tree, the administrator
 * permissions and the fee tiers. A rerun of the bootstrapper, or of the whole start, must add no
 * rows and must rename a legacy module name in place. The tests also check that the shipped
 * settings sign tokens that verify and store uploads under the content root, that
 * DataSeeding=false keeps the accounts, and that a Docs workbook seeds intake reference data once.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Infrastructure;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Shared.AppSettings;

namespace MeldaLix.Tests;

public class StartupSeedingTests
{
    [Fact]
    public async Task Start_seeds_organization_admins_modules_permissions_and_fee_tiers_once()
    {
        // Every host gets its own uniquely named in-memory database, so the counts below reflect a
        // single start.
        await using var app = await TestHost.CreateSeededAsync();
        // OpenDb sets BypassTenantFilter, so these queries see rows of every organization; the
        // using block disposes the scope.
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // SingleAsync also asserts that exactly one organization was seeded.
            var org = await db.Organizations.SingleAsync();
            Assert.Equal("Default Organization", org.Name);

            var hasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();
            var admins = await db.Users.Where(u => u.Email == "admin@seed.example" || u.Email == "superadmin@seed.example").ToListAsync();
            Assert.Equal(2, admins.Count);
            // The hasher's Verify does the comparison, so the check holds whatever form the stored
            // hash takes.
            Assert.All(admins, u => Assert.True(hasher.Verify("<ADMIN_PASSWORD>", u.HashedPassword)));
            Assert.Equal(admins.Single(u => u.Email == "admin@seed.example").Id, org.PrimaryAdministratorUserId);

            var modules = await db.Modules.ToListAsync();
            var rcm = modules.Single(m => m.Name == "RCM Intelligence");
            // The module must exist under its current name with RCM Intelligence as its parent,
            // and its legacy name must be absent.
            Assert.Contains(modules, m => m.Name == "AR Recovery Analysis" && m.ParentId == rcm.Id);
            Assert.DoesNotContain(modules, m => m.Name == "Insurance AR Analysis");

            var adminRole = await db.Roles.SingleAsync(r => r.Name == "Administrator");
            Assert.All(admins, u => Assert.Equal(adminRole.Id, u.RoleId));
            // These are distinct module ids granted to Administrator, so equality with the module
            // count means every module has at least one permission row.
            var permittedModules = await db.RolePermissions.Where(p => p.RoleId == adminRole.Id).Select(p => p.ModuleId).Distinct().CountAsync();
            Assert.Equal(modules.Count, permittedModules);
            // TenantScope sets the current organization, so the profile service runs as a request
            // of that tenant and not with the filter bypassed.
            using (var request = app.Services.TenantScope(org.Id))
            {
                var profile = (await request.ServiceProvider.GetRequiredService<IProfileService>().GetProfileAsync(org.PrimaryAdministratorUserId!.Value)).Value;
                Assert.Equal(modules.Count, profile.Permissions.Count(p => p.CanView));
                // The administrator can view every module, but only two modules carry full create,
                // update and delete rights.
                Assert.Equal(2, profile.Permissions.Count(p => p.CanCreate && p.CanUpdate && p.CanDelete));
            }

            // Sorting by SortOrder makes the fee percentages compare in their intended sequence.
            var tiers = await db.RecoveryServiceFeeTiers.OrderBy(t => t.SortOrder).ToListAsync();
            Assert.Equal(new[] { 20m, 30m, 40m, 50m }, tiers.Select(t => t.FeePct));
            Assert.True(await db.FeeScheduleApplicabilityRules.AnyAsync());

            // Tuple equality compares element by element, so growth in any one of the four tables
            // after the rerun fails the next assert.
            var counts = (await db.Modules.CountAsync(), await db.RolePermissions.CountAsync(), await db.Roles.CountAsync(), await db.RecoveryServiceFeeTiers.CountAsync());
            await StartupAdminPermissionsBootstrapper.EnsureModulesAndAdminPermissionsAsync(db, NullLogger.Instance);
            Assert.Equal(counts, (await db.Modules.CountAsync(), await db.RolePermissions.CountAsync(), await db.Roles.CountAsync(), await db.RecoveryServiceFeeTiers.CountAsync()));

            // A database still holding a module's legacy name has that row renamed, not a second row added,
            // by the bootstrapper and by the whole start.
            var ar = modules.Single(m => m.Name == "AR Recovery Analysis");
            // Each pass uses one entry point: the bootstrapper alone first, then the whole
            // database start.
            foreach (var start in new Func<Task>[] { () => StartupAdminPermissionsBootstrapper.EnsureModulesAndAdminPermissionsAsync(db, NullLogger.Instance), () => app.Services.InitialiseDatabaseAsync() })
            {
                // The context still tracks ar, so this writes the legacy name back into the same
                // row before each pass.
                ar.Name = "Insurance AR Analysis";
                await db.SaveChangesAsync();
                await start();
                // AsNoTracking reads the stored rows; a single element carrying ar.Id proves the
                // row was renamed and no second row was added.
                Assert.Equal(new[] { new { ar.Id, Name = "AR Recovery Analysis" } },
                    await db.Modules.AsNoTracking().Where(m => m.Name == "AR Recovery Analysis" || m.Name == "Insurance AR Analysis").Select(m => new { m.Id, m.Name }).ToArrayAsync());
            }
        }
    }

    [Fact]
    public async Task Shipped_appsettings_sign_tokens_that_validate_and_store_uploads_under_the_content_root()
    {
        // The build copies src/appsettings.json beside the tests; this host reads it as the program's start does.
        await using var app = TestHost.Create(contentRoot: AppContext.BaseDirectory);
        using var scope = app.Services.CreateScope();
        var jwt = scope.ServiceProvider.GetRequiredService<IOptions<JwtOptions>>().Value;
        var token = scope.ServiceProvider.GetRequiredService<IJwtTokenService>()
            .GenerateAccessToken(new User { Id = Guid.NewGuid(), UserName = "admin", Email = "admin@x.example" });
        // ValidateToken throws on a bad signature, issuer, audience or lifetime, so reaching the
        // next line is the assertion; the key is the ASCII bytes of the configured Secret.
        new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
        {
            ValidIssuer = jwt.Issuer, ValidAudience = jwt.Audience, IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(jwt.Secret)),
        }, out _);

        var upload = await scope.ServiceProvider.GetRequiredService<IFileStorageService>()
            .UploadAsync(new MemoryStream("hello"u8.ToArray()), Guid.NewGuid() + ".txt", "text/plain", "shipped-settings");
        Assert.True(upload.Success, upload.Error);
        var basePath = app.Configuration["FileStorageSettings:BasePath"];
        // The shipped BasePath is relative, and the next line shows it resolves against the
        // content root.
        Assert.False(Path.IsPathRooted(basePath));
        Assert.True(File.Exists(Path.Combine(app.Environment.ContentRootPath, basePath, upload.Key)));
    }

    [Fact]
    public async Task DataSeeding_false_skips_the_reference_data_but_not_the_accounts()
    {
        await using var app = await TestHost.CreateSeededAsync(new Dictionary<string, string?> { ["DataSeeding"] = "false" });
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Both seeded admin accounts still exist even though the reference data was skipped.
            Assert.Equal(2, await db.Users.CountAsync());
            Assert.True(await db.RolePermissions.AnyAsync());
            Assert.False(await db.FeeScheduleApplicabilityRules.AnyAsync());
            Assert.False(await db.FeeSchedules.AnyAsync());
        }
    }

    [Fact]
    public async Task Default_data_workbook_under_Docs_seeds_entities_providers_locations_facilities_payers_and_plans()
    {
        // This temp folder becomes the content root, and the seeder finds the workbook at
        // Docs/AR_Intake_Template_Default_Data.xlsx under it.
        var root = Directory.CreateTempSubdirectory("meldalix-docs-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Docs"));
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Data");
            string[] headers = ["Client Entity Name", "Rendering Provider Name", "Location Name", "City", "State", "Zip Code", "POS", "Responsible Payer Name", "Responsible Plan Name", "Responsible Plan ID #", "Practice Name", "LegalName"];
            // ClosedXML cells are 1-based, so the headers fill row 1 from column 1.
            for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
            string[][] rows =
            [
                ["Acme Medical PC", "Dr. Ann Lee", "Main Office", "Albany", "NY", "12207", "11", "Acme Health", "Acme PPO", "ACP", "", ""],
                ["Acme Medical PC", "Dr. Bo Chan", "Main Office", "Albany", "NY", "12207", "11", "Acme Health", "Acme HMO", "ACH", "", ""],
                // A practice whose legal name differs from the name its rows go by.
                ["", "Dr. Cy Park", "Bay Office", "Troy", "NY", "12180", "11", "", "", "", "Bay Clinic", "Bay Clinic LLC"],
            ];
            // Data rows start at row 2, below the headers.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < headers.Length; c++) ws.Cell(r + 2, c + 1).Value = rows[r][c];
            wb.SaveAs(Path.Combine(root, "Docs", "AR_Intake_Template_Default_Data.xlsx"));
        }

        await using var app = await TestHost.CreateSeededAsync(contentRoot: root);
        await app.Services.InitialiseDatabaseAsync();   // a second start seeds nothing twice
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // SingleAsync shows that the two Acme rows collapse into one entity, keyed by its
            // client entity name.
            var entity = await db.Entities.SingleAsync(e => e.LegalName == "Acme Medical PC");
            var providers = await db.EntityProviderLinks.Where(l => l.EntityId == entity.Id).Select(l => l.EntityProvider.ProviderName).ToListAsync();
            // Sorting the names makes the comparison independent of the order the rows come back
            // in.
            Assert.Equal(new[] { "Dr. Ann Lee", "Dr. Bo Chan" }, providers.Order());
            Assert.Equal("Main Office", (await db.EntityLocationLinks.Where(l => l.EntityId == entity.Id).Select(l => l.EntityLocation).SingleAsync()).LocationName);
            Assert.Equal("12207", (await db.Facilities.SingleAsync(f => f.EntityId == entity.Id)).ZipCode);
            var payer = await db.Payers.SingleAsync(p => p.PayerName == "Acme Health");
            var plans = await db.Plans.Where(p => p.PayerId == payer.Id).Select(p => p.PlanName).ToListAsync();
            Assert.Equal(new[] { "Acme HMO", "Acme PPO" }, plans.Order());
            // Each row pairs its rendering provider with its plan, giving two participations: Ann
            // Lee with Acme PPO and Bo Chan with Acme HMO.
            Assert.Equal(2, await db.RenderingProviderPlanParticipations.CountAsync(p => p.Plan.PayerId == payer.Id));
            // The Bay row has no client entity name, so its entity takes Dba from Practice Name
            // and LegalName from the LegalName column.
            var bay = await db.Entities.SingleAsync(e => e.Dba == "Bay Clinic");
            Assert.Equal("Bay Clinic LLC", bay.LegalName);
            Assert.Equal("Dr. Cy Park", await db.EntityProviderLinks.Where(l => l.EntityId == bay.Id).Select(l => l.EntityProvider.ProviderName).SingleAsync());
            Assert.Equal("Bay Office", await db.EntityLocationLinks.Where(l => l.EntityId == bay.Id).Select(l => l.EntityLocation.LocationName).SingleAsync());
        }
    }
}
