/*
 * Creates the database schema and fills it with startup data: a root organization, two
 * administrator accounts, the module tree, and an Administrator role that can view every module.
 * Unless the DataSeeding setting is false, it then adds sample billing reference data and rows
 * read from an intake spreadsheet. SeedAsync runs TrySeedAsync, which calls the private helpers in
 * a fixed order: modules before permissions, payers before plans, and entities before providers,
 * locations and facilities. Each table or record is added only when missing, so the whole run can
 * repeat on every startup. All helpers share one context, so rows a helper adds without saving are
 * written by whichever SaveChangesAsync runs next.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Data;
/// <summary>
/// - Seeds default organization, admin user, and all modules for dev/demo.
/// - AR analysis sample reference data (org → payer → plan → provider participation) when missing.
/// - Codes & modifiers; bundling/reduction; procedure grouping (for IntakeReference matching tests).
/// - Fee schedules + sample lines + ZIP geo mappings.
/// - Reads <c>Docs/AR_Intake_Template_Default_Data.xlsx</c> when present and seeds Entity, EntityProvider, EntityLocation, Facility, Payer, Plan.
/// </summary>
public class ApplicationDbContextInitialiser
{
    /// <summary>
    /// Workbook file name. ResolveDefaultDataExcelPath joins it with DocsFolderName under two
    /// candidate roots, and the skip message logged when the file is absent also uses it.
    /// </summary>
    private const string DefaultDataFileName = "AR_Intake_Template_Default_Data.xlsx";

    /// <summary>
    /// Folder name looked for under the content root and under the directory two levels above the
    /// content root.
    /// </summary>
    private const string DocsFolderName = "Docs";

    private readonly ILogger<ApplicationDbContextInitialiser> _logger;
    /// <summary>
    /// One context is shared by every seed step. Helpers such as SeedFeeSchedulesAndLines,
    /// SeedZipGeoMappings and SeedCodesAndModifiersAsync only add entities, so their rows stay
    /// pending in this context's change tracker until a later SaveChangesAsync writes them. Queries
    /// such as AnyAsync read the database, so they do not see those pending rows.
    /// </summary>
    private readonly ApplicationDbContext _context;
    /// <summary>
    /// Used to hash the passwords of the two seeded accounts, so the User rows store only the
    /// hashed value.
    /// </summary>
    private readonly IPasswordHasher _passwordHasher;
    /// <summary>
    /// Supplies ContentRootPath, which is the base for both spreadsheet path candidates.
    /// </summary>
    private readonly IHostEnvironment _hostEnvironment;
    /// <summary>
    /// Read only for the DataSeeding flag, which decides whether reference data is seeded after
    /// accounts, modules and permissions.
    /// </summary>
    private readonly IConfiguration _configuration;

    public ApplicationDbContextInitialiser(
        ILogger<ApplicationDbContextInitialiser> logger,
        ApplicationDbContext context,
        IPasswordHasher passwordHasher,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration)
    {
        _logger = logger;
        _context = context;
        _passwordHasher = passwordHasher;
        _hostEnvironment = hostEnvironment;
        _configuration = configuration;
    }

    public async Task InitialiseAsync()
    {
        try
        {
            // EnsureCreatedAsync creates the database and every table of the current model only
            // when the database does not exist. An existing database is left unchanged, so this
            // call does not add new tables or columns to it.
            await _context.Database.EnsureCreatedAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while initialising the database.");
            // The error is logged with context first, and the same exception is then rethrown, so
            // the caller still sees the failure.
            throw;
        }
    }

    public async Task SeedAsync()
    {
        try
        {
            // Each seed step saves on its own and no transaction is opened here. If a later step
            // throws, the rows that earlier steps already saved stay in the database, and the
            // exception reaches the caller after logging.
            await TrySeedAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while seeding the database.");
            throw;
        }
    }

    /// <summary>
    /// Order matters here. The organization and accounts come first. Modules are then created,
    /// renamed and completed before SeedAdminRoleAndPermissionsAsync grants one permission per
    /// module. Reference data follows only when DataSeeding is on, and the spreadsheet step, which
    /// needs the organization, runs last. The final save flushes whatever the helpers left pending.
    /// </summary>
    public async Task TrySeedAsync()
    {
        // Default organization (root; OrganizationId null)
        Organization? defaultOrg;
        // The default organization is created only when the table is completely empty. If any
        // organization exists, none is added, even if no row has the default name.
        if (!await _context.Organizations.AnyAsync())
        {
            defaultOrg = new Organization { Id = Guid.NewGuid(), Name = "Default Organization", IsActive = true };
            _context.Organizations.Add(defaultOrg);
            await _context.SaveChangesAsync();
        }
        else
        {
            // When no row has the default name, the first organization returned is used instead.
            // The query is untracked because only the Id is read later, by the spreadsheet step.
            defaultOrg = await _context.Organizations.AsNoTracking().FirstOrDefaultAsync(o => o.Name == "Default Organization")
                ?? await _context.Organizations.AsNoTracking().FirstOrDefaultAsync();
        }

        // Seed admin user (only if no users exist)
        if (!await _context.Users.AnyAsync())
        {
            // This check goes through any global query filters on Users, unlike the superadmin
            // check below. The admin is therefore created only when that filtered query finds no
            // user at all.
            var admin = new User
            {
                Id = Guid.NewGuid(),
                Email = "admin@seed.example",
                UserName = "admin",
                HashedPassword = _passwordHasher.Hash("<ADMIN_PASSWORD>"),
                Role = "Administrator",
                Status = UserStatus.Active,
                OrganizationId = null,  // root — belongs to TalraFen directly
                CreatedAt = DateTime.UtcNow
            };
            // The admin is saved on its own first, so the user row exists before its id is stored
            // on the organization.
            _context.Users.Add(admin);
            await _context.SaveChangesAsync();

            // Set admin as primary admin of the default organization
            var org = await _context.Organizations.FirstOrDefaultAsync(o => o.Name == "Default Organization");
            // This query is tracked, so setting the property is saved by the next
            // SaveChangesAsync. The step is skipped when no organization has the default name, for
            // example when the fallback above picked a different organization.
            if (org != null)
            {
                org.PrimaryAdministratorUserId = admin.Id;
                await _context.SaveChangesAsync();
            }
        }

        // Seed superadmin (only if they don't exist yet — even on subsequent startups)
        if (!await _context.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == "superadmin@seed.example"))
        {
            // The existence check ignores query filters, so a superadmin row hidden by a filter
            // still counts and no duplicate is created. Unlike the admin step, this one runs
            // whenever that single account is missing, even if other users exist.
            var superAdmin = new User
            {
                Id = Guid.NewGuid(),
                Email = "superadmin@seed.example",
                UserName = "superadmin",
                HashedPassword = _passwordHasher.Hash("<ADMIN_PASSWORD>"),
                Role = "Administrator",
                Status = UserStatus.Active,
                OrganizationId = null,  // root — not tied to any client org
                CreatedAt = DateTime.UtcNow
            };
            _context.Users.Add(superAdmin);
            await _context.SaveChangesAsync();
        }

        // Seed modules with hierarchy, but ensure they align with menu items
        // Structure:
        // - Dashboard
        // - Patients
        // - Claims
        // - Operational Modules
        //   - EzCredentialing, EzEnrollment, EzScheduler, EzBenefitsVerification, EzMedicalRecords
        //   - EzAuth, EzSurgicalCoordination, EzMedicalCoding, EzClaimProcessing, EzPaymentValidation
        //   - EzNegotiations, EzARManagement, EzNSAArbitration, EzAppeals, EzMVALitigation, EzPatientAR, EzPaymentPosting, EzQualityAssurance, EzAccounting
        // - RCM Intelligence
        //   - AR Recovery Analysis
        // - Settings & Configurations
        //   - Applicability Rules
        //   - Fee Schedules
        //   - Zip Geo Mappings
        //   - ICD Codes
        //   - NDC Codes
        //   - CPT/HCPCS Codes
        //   - AddOn Codes
        //   - Modifiers
        //   - Financial Modifiers
        //   - Bundling/Reduction Rules
        //   - Procedure Grouping Rules
        //   - Organizations
        //   - Entities
        //   - Entity Locations
        //   - Entity Providers
        //   - Entity Fee Schedules
        //   - Payers
        //   - Plans
        //   - Group Provider Plan Participations
        //   - Rendering Provider Plan Participations
        //   - Roles
        //   - Users
        //   - Security Access
        //   - Audit Logs
        // - Help & Support
        //   - Resource Library
        //   - Contact Support
        //   - Feedback & Feature Request
        if (!await _context.Modules.AnyAsync())
        {
            // 1. Create Top-Level Modules first
            var moduleDashboard = new Module { Id = Guid.NewGuid(), Name = "Dashboard" };
            var modulePatients = new Module { Id = Guid.NewGuid(), Name = "Patients" };
            var moduleClaims = new Module { Id = Guid.NewGuid(), Name = "Claims" };
            var moduleOp = new Module { Id = Guid.NewGuid(), Name = "Operational Modules" };
            var moduleRcm = new Module { Id = Guid.NewGuid(), Name = "RCM Intelligence" };
            var moduleSettings = new Module { Id = Guid.NewGuid(), Name = "Settings & Configurations" };
            var moduleHelp = new Module { Id = Guid.NewGuid(), Name = "Help & Support" };

            // The seven top-level modules have no ParentId. Dashboard, Patients and Claims never
            // receive children, and the other four become parents below.
            _context.Modules.AddRange(moduleDashboard, modulePatients, moduleClaims, moduleOp, moduleRcm, moduleSettings, moduleHelp);
            await _context.SaveChangesAsync();

            // 2. Create Sub-Modules
            var opId = (await _context.Modules.FirstAsync(m => m.Name == "Operational Modules")).Id;
            // Each parent id is read back from the database by exact name after the save above.
            // FirstAsync throws if the named row is absent, which would end the whole seed run.
            var rcmId = (await _context.Modules.FirstAsync(m => m.Name == "RCM Intelligence")).Id;
            var settingsId = (await _context.Modules.FirstAsync(m => m.Name == "Settings & Configurations")).Id;
            var helpId = (await _context.Modules.FirstAsync(m => m.Name == "Help & Support")).Id;

            // Every child is placed under one of the four parent ids that were just read. The
            // grouping must stay in step with the name sets in EnsureControllerModulesExistAsync,
            // which uses the same names to pick a parent for modules added later.
            _context.Modules.AddRange(
                // Operational Modules
                new Module { Id = Guid.NewGuid(), Name = "EzCredentialing", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzEnrollment", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzScheduler", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzBenefitsVerification", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzMedicalRecords", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzAuth", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzSurgicalCoordination", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzMedicalCoding", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzClaimProcessing", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzPaymentValidation", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzNegotiations", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzARManagement", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzNSAArbitration", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzAppeals", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzMVALitigation", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzPatientAR", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzPaymentPosting", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzQualityAssurance", ParentId = opId },
                new Module { Id = Guid.NewGuid(), Name = "EzAccounting", ParentId = opId },

                // RCM Intelligence
                new Module { Id = Guid.NewGuid(), Name = "AR Recovery Analysis", ParentId = rcmId },

                // Help & Support
                new Module { Id = Guid.NewGuid(), Name = "Resource Library", ParentId = helpId },
                new Module { Id = Guid.NewGuid(), Name = "Contact Support", ParentId = helpId },
                new Module { Id = Guid.NewGuid(), Name = "Feedback & Feature Request", ParentId = helpId },

                // Settings & Configurations
                new Module { Id = Guid.NewGuid(), Name = "Applicability Rules", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Fee Schedules", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Zip Geo Mappings", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "ICD Codes", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "NDC Codes", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "CPT/HCPCS Codes", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "AddOn Codes", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Modifiers", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Financial Modifiers", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Bundling/Reduction Rules", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Procedure Grouping Rules", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Organizations", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Entities", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Entity Locations", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Entity Providers", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Entity Fee Schedules", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Payers", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Plans", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Group Provider Plan Participations", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Rendering Provider Plan Participations", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Roles", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Users", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Security Access", ParentId = settingsId },
                new Module { Id = Guid.NewGuid(), Name = "Audit Logs", ParentId = settingsId }
            );
            // All child modules are inserted in one save. This block runs only when the Modules
            // table was empty, so databases that already have modules get new names only through
            // EnsureControllerModulesExistAsync.
            await _context.SaveChangesAsync();
        }

        // Legacy module names are renamed first, so the pass below does not add their new names as
        // second rows.
        await StartupAdminPermissionsBootstrapper.ApplyModuleRenamesAsync(_context, _logger, CancellationToken.None);
        // Add any missing controller modules (handles upgrades on existing databases)
        await EnsureControllerModulesExistAsync();

        // Seed Administrator role and its module permissions
        await SeedAdminRoleAndPermissionsAsync();

        // GetValue defaults to true, so a missing DataSeeding key still seeds reference data. When
        // the value is false, pending changes are saved and the method returns before the rules,
        // fee schedules, mappings, codes and spreadsheet steps.
        if (!_configuration.GetValue("DataSeeding", true))
        {
            _logger.LogInformation("----- DataSeeding is false — skipping config/reference data seeding (users, roles, modules, permissions were still seeded above).");
            await _context.SaveChangesAsync();
            return;
        }

        // Seed Fee Schedule Applicability Rules (simplified — ruleset-level dimensions only)
        if (!await _context.FeeScheduleApplicabilityRules.AnyAsync())
        {
            // Each tuple holds sort order, rule set name, listing type, plan category, provider
            // participation, payer category, fee schedule applied and MER scope. The first tuple
            // casts its plan category to PlanCategory?, which makes the inferred element type
            // nullable, so rules 5 to 7 can pass null there.
            var applicabilityRules = new[]
            {
                // Commercial PPO IN-Network - professional
                (1,
                    "Commercial PPO IN - Professional",
                    "Commercial",
                    (PlanCategory?)PlanCategory.Commercial,
                    ProviderParticipation.InNetwork,
                    ApplicabilityPayerCategory.CommercialNonMedicare,
                    ApplicabilityFeeScheduleApplied.EzLocal,
                    MerCalculationScope.ServicesOnly),

                // Commercial PPO OON - professional
                (2,
                    "Commercial PPO OON - Professional",
                    "Commercial",
                    PlanCategory.Commercial,
                    ProviderParticipation.OutOfNetwork,
                    ApplicabilityPayerCategory.MedicarePpoAndNonMedicareOon,
                    ApplicabilityFeeScheduleApplied.Ucr,
                    MerCalculationScope.ServicesToSubscribers),

                // Medicare Default - professional
                (3,
                    "Medicare Default - Professional",
                    "Medicare",
                    PlanCategory.Medicare,
                    ProviderParticipation.NotApplicable,
                    ApplicabilityPayerCategory.MedicarePpo,
                    ApplicabilityFeeScheduleApplied.Medicare,
                    MerCalculationScope.ServicesOnly),

                // Listing Type Attorney
                (4,
                    "Attorney + Primary Insurance MVA",
                    "Attorney",
                    PlanCategory.IrregularPipLop,
                    ProviderParticipation.NotApplicable,
                    ApplicabilityPayerCategory.PrimaryInsuranceMva,
                    ApplicabilityFeeScheduleApplied.MedicareCapped,
                    MerCalculationScope.ServicesToSubscribers),

                (5,
                    "Attorney - UCR Default",
                    "Attorney",
                    null,
                    ProviderParticipation.NotApplicable,
                    ApplicabilityPayerCategory.All,
                    ApplicabilityFeeScheduleApplied.Ucr,
                    MerCalculationScope.ServicesToSubscribers),

                // Listing Type Employer
                (6,
                    "Employer - UCR Default",
                    "Employer",
                    null,
                    ProviderParticipation.NotApplicable,
                    ApplicabilityPayerCategory.All,
                    ApplicabilityFeeScheduleApplied.Ucr,
                    MerCalculationScope.ServicesToSubscribers),

                // Listing Type Other
                (7,
                    "Other - UCR Default",
                    "Other",
                    null,
                    ProviderParticipation.NotApplicable,
                    ApplicabilityPayerCategory.All,
                    ApplicabilityFeeScheduleApplied.Ucr,
                    MerCalculationScope.ServicesToSubscribers)
            };

            // Each tuple is deconstructed into one rule. The name fills both RuleSetName and
            // DisplayName, and the listing-type string goes into ResponsiblePayerEntityType. The
            // rules are only added here and are saved by a later SaveChangesAsync in this run.
            foreach (var (sortOrder, ruleSetName, listingType, planCat, participation, payerType, feeScheduleApplied, merScope) in applicabilityRules)
            {
                _context.FeeScheduleApplicabilityRules.Add(new FeeScheduleApplicabilityRule
                {
                    Id = Guid.NewGuid(),
                    SortOrder = sortOrder,
                    RuleSetName = ruleSetName,
                    DisplayName = ruleSetName,
                    ResponsiblePayerEntityType = listingType,
                    ResponsiblePlanType = planCat,
                    ProviderParticipation = participation,
                    PayerCategory = payerType,
                    FeeScheduleApplied = feeScheduleApplied,
                    MerCalculationScope = merScope,
                    IsActive = true
                });
            }
        }

        // Seed Fee Schedules and Lines
        if (!await _context.FeeSchedules.AnyAsync())
        {
            // This runs only when no fee schedule exists at all. Lines are not checked separately,
            // so schedules and their lines are seeded together or not at all.
            SeedFeeSchedulesAndLines();
        }

        // Seed ZIP-Geo Mappings
        if (!await _context.ZipGeoMappings.AnyAsync())
        {
            // The whole mapping set is skipped once any mapping exists. The rows are added without
            // saving, like the fee schedules above.
            SeedZipGeoMappings();
        }

        // Both helpers make their own per-table or marker checks. The codes helper only adds rows.
        // The AR helper saves when it inserts, and that save also writes the rules, schedules,
        // mappings and codes still pending from the steps above.
        await SeedCodesAndModifiersAsync();
        await SeedArAnalysisReferenceDataAsync();

        if (defaultOrg != null)
        {
            // Every payer, plan, entity, provider, location and facility read from the spreadsheet
            // is stored under this organization's id.
            await SeedFromArIntakeConfigExcelAsync(defaultOrg);
        }

        // This final save writes anything still pending. For example, rules and codes added above
        // are written here when both the AR sample step and the spreadsheet step return early
        // without saving.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Sample org, payer, plan, and rendering provider participation for AR analysis charge intake.
    /// Runs after the default org exists; leaves E&amp;M / codes to Excel or prior seed.
    /// </summary>
    private async Task SeedArAnalysisReferenceDataAsync()
    {
        // The default organization is found the same way as in TrySeedAsync: by name, else the
        // first row. The method returns when there is no organization at all.
        var defaultOrg = await _context.Organizations.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Name == "Default Organization")
            ?? await _context.Organizations.AsNoTracking().FirstOrDefaultAsync();
        if (defaultOrg == null) return;

        // The sample payer name in this organization is the only marker for the whole sample set.
        // If it exists, nothing is added, even when other sample rows such as the plan or the
        // provider have since been removed.
        if (await _context.Payers.AnyAsync(p => p.OrganizationId == defaultOrg.Id && p.PayerName == "Acme Health Plan"))
        {
            return;
        }

        var orgId = defaultOrg.Id;
        // Taken once, so the participation window below is measured from a single instant.
        var start = DateTime.UtcNow;

        // Ids are assigned in code, so the link rows, facility, plan and participation can
        // reference the entity, provider, location and payer before anything is saved. A single
        // save at the end inserts the whole set.
        var entity = new Domain.Entities.Entity
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            LegalName = "Sample Medical Group LLC",
            Dba = "Sample Medical Group",
            Type = EntityType.Pc,
            GroupNpi = "1234567890",
            TaxId = "12-3456789",
            Status = EntityStatus.Active
        };
        _context.Entities.Add(entity);

        var provider = new Domain.Entities.EntityProvider
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            ProviderName = "Dr. Jane Smith",
            Npi = "9876543210",
            ProviderType = ProviderType.IndividualProvider,
            Credential = ProviderCredential.Mdolaordo,
            PrimarySpecialty = Specialty.FamilyMedicine,
            IsActive = true
        };
        _context.EntityProviders.Add(provider);

        // The provider is tied to the entity only through this link row. Later lookups, such as
        // the provider search in the spreadsheet step, go through EntityLinks or
        // EntityProviderLinks.
        _context.EntityProviderLinks.Add(new Domain.Entities.EntityProviderLink
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            EntityId = entity.Id,
            EntityProviderId = provider.Id
        });

        var location = new Domain.Entities.EntityLocation
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            LocationName = "Main Office",
            LocationType = LocationType.OfficeBuilding,
            PhysicalAddress = "100 Main St, Anytown, NY 10001",
            PosCode = "11",
            IsActive = true
        };
        _context.EntityLocations.Add(location);

        // The location is likewise joined to the entity through a link row. The facility below
        // instead carries EntityId directly.
        _context.EntityLocationLinks.Add(new Domain.Entities.EntityLocationLink
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            EntityId = entity.Id,
            EntityLocationId = location.Id
        });

        var facility = new Domain.Entities.Facility
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            EntityId = entity.Id,
            Name = "Main Office",
            FacilityType = "Office",
            AddressLine1 = "100 Main St",
            ZipCode = "10001",
            PosCode = "11",
            IsActive = true
        };
        _context.Facilities.Add(facility);

        var payer = new Domain.Entities.Payer
        {
            Id = Guid.NewGuid(),
            OrganizationId = orgId,
            PayerName = "Acme Health Plan",
            EntityType = PayerEntityType.Insurance,
            Status = PayerStatus.Active
        };
        _context.Payers.Add(payer);

        // The plan points to its payer through PayerId. The spreadsheet step later groups plans by
        // their payer's name through this key.
        var plan = new Domain.Entities.Plan
        {
            Id = Guid.NewGuid(),
            PayerId = payer.Id,
            OrganizationId = orgId,
            PlanName = "PPO Gold",
            PlanIdPrefix = "ACME-PPO-GOLD",
            PlanCategory = PlanCategory.Commercial,
            PlanType = PlanType.Ppo,
            OonBenefits = true,
            ProviderParticipationApplicable = true,
            TimelyFilingInitialDays = 365,
            TimelyFilingAppealDays = 60,
            Status = PayerStatus.Active
        };
        _context.Plans.Add(plan);

        // The participation names provider, payer and plan. Its effective window runs from twelve
        // months before the run time to two years after it.
        var participation = new Domain.Entities.RenderingProviderPlanParticipation
        {
            Id = Guid.NewGuid(),
            EntityProviderId = provider.Id,
            PayerId = payer.Id,
            PlanId = plan.Id,
            ParticipationStatus = ParticipationStatus.InNetworkPar,
            Source = ParticipationSource.Manual,
            EffectiveFrom = start.AddMonths(-12),
            EffectiveTo = start.AddYears(2),
            IsActive = true
        };
        _context.RenderingProviderPlanParticipations.Add(participation);

        // This save inserts the sample set together with any rows still pending from earlier
        // steps, because the context is shared.
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Each of the seven reference tables is filled only when that table is empty, and each is
    /// checked on its own. Nothing is saved here; the rows are written by the next
    /// SaveChangesAsync, inside SeedArAnalysisReferenceDataAsync or in TrySeedAsync.
    /// </summary>
    private async Task SeedCodesAndModifiersAsync()
    {
        // All code rows share this window. A run during year Y makes them effective from 1 January
        // of Y, UTC, to 1 January of Y+2.
        var start = new DateTime(DateTime.UtcNow.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var end = start.AddYears(2);

        // ICD Codes (if empty)
        if (!await _context.IcdCodes.AnyAsync())
        {
            _context.IcdCodes.AddRange(
                new IcdCode { Id = Guid.NewGuid(), Code = "I10", Description = "Essential (primary) hypertension", Version = "ICD-10", EffectiveStartDate = start, EffectiveEndDate = end, IsBillable = true, IsActive = true },
                new IcdCode { Id = Guid.NewGuid(), Code = "E11.9", Description = "Type 2 diabetes mellitus without complications", Version = "ICD-10", EffectiveStartDate = start, EffectiveEndDate = end, IsBillable = true, IsActive = true },
                new IcdCode { Id = Guid.NewGuid(), Code = "M54.5", Description = "Low back pain", Version = "ICD-10", EffectiveStartDate = start, EffectiveEndDate = end, IsBillable = true, IsActive = true },
                new IcdCode { Id = Guid.NewGuid(), Code = "J06.9", Description = "Acute upper respiratory infection, unspecified", Version = "ICD-10", EffectiveStartDate = start, EffectiveEndDate = end, IsBillable = true, IsActive = true },
                new IcdCode { Id = Guid.NewGuid(), Code = "Z00.00", Description = "Encounter for general adult medical examination without abnormal findings", Version = "ICD-10", EffectiveStartDate = start, EffectiveEndDate = end, IsBillable = true, IsActive = true }
            );
        }

        // NDC Codes (if empty)
        if (!await _context.NdcCodes.AnyAsync())
        {
            _context.NdcCodes.AddRange(
                new NdcCode { Id = Guid.NewGuid(), NdcCodeValue = "00093-7220-01", Description = "Lisinopril 10mg Tablet", PackageSize = "30", UnitOfMeasure = "TAB", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new NdcCode { Id = Guid.NewGuid(), NdcCodeValue = "00078-0215-05", Description = "Metformin 500mg Tablet", PackageSize = "60", UnitOfMeasure = "TAB", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new NdcCode { Id = Guid.NewGuid(), NdcCodeValue = "00378-0215-23", Description = "Amoxicillin 500mg Capsule", PackageSize = "21", UnitOfMeasure = "CAP", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new NdcCode { Id = Guid.NewGuid(), NdcCodeValue = "59762-5001-1", Description = "Insulin Glargine 100 units/mL", PackageSize = "10", UnitOfMeasure = "ML", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new NdcCode { Id = Guid.NewGuid(), NdcCodeValue = "00002-3227-01", Description = "Omeprazole 20mg Delayed Release Capsule", PackageSize = "30", UnitOfMeasure = "CAP", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true }
            );
        }

        // CPT/HCPCS Codes (if empty)
        if (!await _context.CptHcpcsCodes.AnyAsync())
        {
            // Only three of the five CPT/HCPCS rows carry a LongDescription. The CodeType
            // separates the one HCPCS code from the CPT codes.
            _context.CptHcpcsCodes.AddRange(
                new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99213", ShortDescription = "Office visit, established patient, 15 min", LongDescription = "Office or other outpatient visit for the evaluation and management of an established patient, 20-29 minutes.", CodeType = CptHcpcsCodeType.Cpt, IsAddOn = false, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99214", ShortDescription = "Office visit, established patient, 25 min", LongDescription = "Office or other outpatient visit for the evaluation and management of an established patient, 30-39 minutes.", CodeType = CptHcpcsCodeType.Cpt, IsAddOn = false, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99285", ShortDescription = "Emergency department visit, high severity", CodeType = CptHcpcsCodeType.Cpt, IsAddOn = false, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new CptHcpcsCode { Id = Guid.NewGuid(), Code = "J0690", ShortDescription = "Injection, ceftriaxone sodium 250 mg", CodeType = CptHcpcsCodeType.Hcpcs, IsAddOn = false, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new CptHcpcsCode { Id = Guid.NewGuid(), Code = "97110", ShortDescription = "Therapeutic exercises", LongDescription = "Therapeutic procedure, 1 or more areas, 15 minutes.", CodeType = CptHcpcsCodeType.Cpt, IsAddOn = false, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true }
            );
        }

        // Modifiers (if empty)
        if (!await _context.Modifiers.AnyAsync())
        {
            _context.Modifiers.AddRange(
                new Modifier { Id = Guid.NewGuid(), ModifierCode = "26", Description = "Professional component", ModifierType = ModifierType.ProcedurePhysician, IsActive = true },
                new Modifier { Id = Guid.NewGuid(), ModifierCode = "50", Description = "Bilateral procedure", ModifierType = ModifierType.BillingReimbursed, IsActive = true },
                new Modifier { Id = Guid.NewGuid(), ModifierCode = "59", Description = "Distinct procedural service", ModifierType = ModifierType.ProcedurePhysician, IsActive = true },
                new Modifier { Id = Guid.NewGuid(), ModifierCode = "TC", Description = "Technical component", ModifierType = ModifierType.ProcedurePhysician, IsActive = true },
                new Modifier { Id = Guid.NewGuid(), ModifierCode = "76", Description = "Repeat procedure by same physician", ModifierType = ModifierType.ProcedurePhysician, IsActive = true }
            );
        }

        // Financial Modifiers (if empty)
        if (!await _context.FinancialModifiers.AnyAsync())
        {
            // Code 50 appears both here and in the Modifiers table above. The two tables are
            // independent, each keyed by its own ModifierCode string, and each carries its own
            // fields, such as Factor here.
            _context.FinancialModifiers.AddRange(
                new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "50", Factor = 1.50m, Description = "Bilateral procedure multiplier", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "80", Factor = 0.20m, Description = "Assistant at surgery reduction", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "26", Factor = 0.50m, Description = "Professional component only", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "TC", Factor = 0.50m, Description = "Technical component only", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "52", Factor = 0.75m, Description = "Reduced services", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true }
            );
        }

        // Bundling/Reduction Rules (if empty)
        if (!await _context.BundlingReductionRules.AnyAsync())
        {
            // The rules name codes as plain strings, not as references to CptHcpcsCodes rows. This
            // is why they can mention codes such as 36415 or 97140 that the code table above does
            // not seed.
            _context.BundlingReductionRules.AddRange(
                new BundlingReductionRule { Id = Guid.NewGuid(), PrimaryCptCode = "99213", SecondaryCptCode = "36415", ReductionFactor = 0.00m, Modifier59Override = true, RuleType = BundlingReductionRuleType.Bundle, RuleName = "Office visit with venipuncture", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new BundlingReductionRule { Id = Guid.NewGuid(), PrimaryCptCode = "99214", SecondaryCptCode = "99213", ReductionFactor = 0.50m, Modifier59Override = false, RuleType = BundlingReductionRuleType.Reduce, RuleName = "Multiple E/M reduction", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new BundlingReductionRule { Id = Guid.NewGuid(), PrimaryCptCode = "97110", SecondaryCptCode = "97140", ReductionFactor = 0.50m, Modifier59Override = true, RuleType = BundlingReductionRuleType.Reduce, RuleName = "PT multiple procedure", EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true }
            );
        }

        // Procedure Grouping Rules (if empty)
        if (!await _context.ProcedureGroupingRules.AnyAsync())
        {
            // SortOrder is counted within each GroupCode, so it restarts at 1 for ED and PT. The
            // office group lists three codes in order.
            _context.ProcedureGroupingRules.AddRange(
                new ProcedureGroupingRule { Id = Guid.NewGuid(), GroupCode = "E&M-OFFICE", GroupName = "Office E&M", CptHcpcsCode = "99213", SortOrder = 1, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new ProcedureGroupingRule { Id = Guid.NewGuid(), GroupCode = "E&M-OFFICE", GroupName = "Office E&M", CptHcpcsCode = "99214", SortOrder = 2, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new ProcedureGroupingRule { Id = Guid.NewGuid(), GroupCode = "E&M-OFFICE", GroupName = "Office E&M", CptHcpcsCode = "99215", SortOrder = 3, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new ProcedureGroupingRule { Id = Guid.NewGuid(), GroupCode = "ED", GroupName = "Emergency Department", CptHcpcsCode = "99285", SortOrder = 1, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true },
                new ProcedureGroupingRule { Id = Guid.NewGuid(), GroupCode = "PT", GroupName = "Physical Therapy", CptHcpcsCode = "97110", SortOrder = 1, EffectiveStartDate = start, EffectiveEndDate = end, IsActive = true }
            );
        }
    }

    /// <summary>
    /// Five schedules are added: two statewide RCM schedules, a national UCR schedule, an MVA
    /// locality schedule and a WC schedule. Each gets its lines through AddFeeScheduleLines. All of
    /// them cover year 2024, quarter 1, and the method only adds rows.
    /// </summary>
    private void SeedFeeSchedulesAndLines()
    {
        // One timestamp is shared, so every seeded schedule has the same CreatedAt.
        var createdAt = DateTime.UtcNow;
        // Create sample fee schedules: RCM, UCR, MVA, WC
        var rcmSchedule = new FeeSchedule
        {
            Id = Guid.NewGuid(),
            ScheduleCode = "RCM-2024",
            Category = FeeScheduleCategory.Rcm,
            State = "NY",
            GeoType = FeeScheduleGeoType.Statewide,
            GeoCode = "36",
            GeoName = "New York",
            BillingType = BillingType.Global,
            Years = new() { 2024 },
            Quarters = new() { 1 },
            CalculationModel = CalculationModel.Direct,
            MultiplierPct = 1.00m,
            Status = FeeScheduleStatus.Active,
            CreatedAt = createdAt
        };
        _context.FeeSchedules.Add(rcmSchedule);

        // Add fee schedule lines for RCM schedule
        AddFeeScheduleLines(rcmSchedule.Id, new[]
        {
            ("99213", (string?)null, 98.50m, (decimal?)null, (PctcIndicator?)null),
            ("99214", (string?)null, 142.00m, (decimal?)null, (PctcIndicator?)null),
            ("99215", (string?)null, 210.00m, (decimal?)null, (PctcIndicator?)null),
            ("99285", (string?)null, 285.00m, (decimal?)null, (PctcIndicator?)null),
            ("36415", (string?)null, 25.00m, (decimal?)null, (PctcIndicator?)null),
        });

        var texasRcmSchedule = new FeeSchedule
        {
            Id = Guid.NewGuid(),
            ScheduleCode = "RCM-2025",
            Category = FeeScheduleCategory.Rcm,
            State = "TX",
            GeoType = FeeScheduleGeoType.Statewide,
            GeoCode = "48",
            GeoName = "Texas",
            BillingType = BillingType.Global,
            Years = new() { 2024 },
            Quarters = new() { 1 },
            CalculationModel = CalculationModel.Direct,
            MultiplierPct = 1.00m,
            Status = FeeScheduleStatus.Active,
            CreatedAt = createdAt
        };
        _context.FeeSchedules.Add(texasRcmSchedule);

        AddFeeScheduleLines(texasRcmSchedule.Id, new[]
        {
            ("99213", (string?)null, 92.00m, (decimal?)null, (PctcIndicator?)null),
            ("99214", (string?)null, 135.00m, (decimal?)null, (PctcIndicator?)null),
            ("99215", (string?)null, 198.00m, (decimal?)null, (PctcIndicator?)null),
        });

        // This schedule has no State or GeoCode and names RCM as its FallbackCategory. Its
        // ScheduleCode string starts with RCM even though its Category is Ucr.
        var ucrSchedule = new FeeSchedule
        {
            Id = Guid.NewGuid(),
            ScheduleCode = "RCM-2026",
            Category = FeeScheduleCategory.Ucr,
            State = null,
            GeoType = FeeScheduleGeoType.Statewide,
            GeoCode = null,
            GeoName = "National UCR",
            BillingType = BillingType.Global,
            Years = new() { 2024 },
            Quarters = new() { 1 },
            CalculationModel = CalculationModel.Direct,
            MultiplierPct = 1.00m,
            FallbackCategory = FeeScheduleCategory.Rcm,
            Status = FeeScheduleStatus.Active,
            CreatedAt = createdAt
        };
        _context.FeeSchedules.Add(ucrSchedule);

        // Only this schedule carries a line with a modifier and a PC/TC indicator: code 99285 with
        // modifier 25 and Global.
        AddFeeScheduleLines(ucrSchedule.Id, new[]
        {
            ("99213", (string?)null, 125.00m, (decimal?)null, (PctcIndicator?)null),
            ("99214", (string?)null, 185.00m, (decimal?)null, (PctcIndicator?)null),
            ("99215", (string?)null, 275.00m, (decimal?)null, (PctcIndicator?)null),
            ("99285", "25", 450.00m, (decimal?)null, (PctcIndicator?)PctcIndicator.Global),
        });

        // MVA schedule
        var mvaSchedule = new FeeSchedule
        {
            Id = Guid.NewGuid(),
            ScheduleCode = "MVA-NY-2024",
            Category = FeeScheduleCategory.Mva,
            State = "NY",
            GeoType = FeeScheduleGeoType.Locality,
            GeoCode = "NY-METRO",
            GeoName = "New York Metro",
            BillingType = BillingType.Global,
            Years = new() { 2024 },
            Quarters = new() { 1 },
            CalculationModel = CalculationModel.Direct,
            AdoptFeeScheduleId = rcmSchedule.Id,
            MultiplierPct = 1.25m,
            Status = FeeScheduleStatus.Active,
            CreatedAt = createdAt
        };
        _context.FeeSchedules.Add(mvaSchedule);

        AddFeeScheduleLines(mvaSchedule.Id, new[]
        {
            ("99213", (string?)null, 123.13m, (decimal?)null, (PctcIndicator?)null),
            ("99214", (string?)null, 177.50m, (decimal?)null, (PctcIndicator?)null),
        });

        // WC schedule
        var wcSchedule = new FeeSchedule
        {
            Id = Guid.NewGuid(),
            ScheduleCode = "WC-NY-2024",
            Category = FeeScheduleCategory.Wc,
            State = "NY",
            GeoType = FeeScheduleGeoType.Statewide,
            GeoCode = "36",
            GeoName = "New York WC",
            BillingType = BillingType.Global,
            Years = new() { 2024 },
            Quarters = new() { 1 },
            CalculationModel = CalculationModel.OacfMultiplier,
            MultiplierPct = 1.00m,
            Status = FeeScheduleStatus.Active,
            CreatedAt = createdAt
        };
        _context.FeeSchedules.Add(wcSchedule);

        AddFeeScheduleLines(wcSchedule.Id, new[]
        {
            ("99213", (string?)null, 95.00m, (decimal?)1.2m, (PctcIndicator?)PctcIndicator.Global),
            ("99214", (string?)null, 140.00m, (decimal?)1.5m, (PctcIndicator?)PctcIndicator.Global),
            ("97110", (string?)null, 85.00m, (decimal?)1.0m, (PctcIndicator?)PctcIndicator.Professional),
        });
    }

    /// <summary>
    /// Each tuple becomes one FeeScheduleLine under the given schedule id, with a new Guid and the
    /// tuple's fields copied in order. The method does not check whether the schedule row exists
    /// and does not save.
    /// </summary>
    private void AddFeeScheduleLines(Guid feeScheduleId, (string CptHcpcs, string? Modifier, decimal FeeAmount, decimal? Rv, PctcIndicator? PctcIndicator)[] lines)
    {
        foreach (var (cpt, modifier, feeAmount, rv, pctc) in lines)
        {
            _context.FeeScheduleLines.Add(new FeeScheduleLine
            {
                Id = Guid.NewGuid(),
                FeeScheduleId = feeScheduleId,
                CptHcpcs = cpt,
                Modifier = modifier,
                FeeAmount = feeAmount,
                Rv = rv,
                PctcIndicator = pctc
            });
        }
    }

    /// <summary>Inserts any <see cref="Module"/> rows that exist in code-defined module constants but are missing in the DB.</summary>
    private async Task EnsureControllerModulesExistAsync()
    {
        // This lists every leaf and top-level module that must exist. The four parent modules,
        // such as "Operational Modules", are not in this list, so this pass never creates them.
        var requiredNames = new[]
        {
            // Dashboard
            "Dashboard",
            // Patients
            "Patients",
            // Claims
            "Claims",
            // Operational Modules
            "EzCredentialing", "EzEnrollment", "EzScheduler", "EzBenefitsVerification", "EzMedicalRecords",
            "EzAuth", "EzSurgicalCoordination", "EzMedicalCoding", "EzClaimProcessing", "EzPaymentValidation",
            "EzNegotiations", "EzARManagement", "EzNSAArbitration", "EzAppeals", "EzMVALitigation",
            "EzPatientAR", "EzPaymentPosting", "EzQualityAssurance", "EzAccounting",
            // RCM Intelligence
            "AR Recovery Analysis",
            // Settings & Configurations
            "Applicability Rules", "Fee Schedules", "Zip Geo Mappings", "ICD Codes", "NDC Codes",
            "CPT/HCPCS Codes", "AddOn Codes", "Modifiers", "Financial Modifiers", "Bundling/Reduction Rules", "Procedure Grouping Rules",
            "Organizations", "Entities", "Entity Locations", "Entity Providers", "Entity Fee Schedules",
            "Payers", "Plans", "Group Provider Plan Participations", "Rendering Provider Plan Participations",
            "Roles", "Users", "Security Access", "Audit Logs",
            // Help & Support
            "Resource Library", "Contact Support", "Feedback & Feature Request"
        };

        // Names are compared exactly and case-sensitively. A module whose stored name differs only
        // in case counts as missing and is added again under the listed spelling.
        var existingNames = (await _context.Modules.Select(m => m.Name).ToListAsync()).ToHashSet();
        var missing = requiredNames.Where(n => !existingNames.Contains(n)).ToList();
        // On an up-to-date database the method stops here, without further queries and without
        // logging.
        if (missing.Count == 0) return;

        // Resolve parent IDs for new sub-modules (need existing parent modules)
        var opId = (await _context.Modules.FirstOrDefaultAsync(m => m.Name == "Operational Modules"))?.Id;
        var rcmId = (await _context.Modules.FirstOrDefaultAsync(m => m.Name == "RCM Intelligence"))?.Id;
        var settingsId = (await _context.Modules.FirstOrDefaultAsync(m => m.Name == "Settings & Configurations"))?.Id;
        var helpId = (await _context.Modules.FirstOrDefaultAsync(m => m.Name == "Help & Support"))?.Id;

        // These sets decide which parent a missing module gets. Each name belongs to at most one
        // set. Dashboard, Patients and Claims belong to none, so they are added with no parent.
        var opModules = new HashSet<string> { "EzCredentialing", "EzEnrollment", "EzScheduler", "EzBenefitsVerification", "EzMedicalRecords",
            "EzAuth", "EzSurgicalCoordination", "EzMedicalCoding", "EzClaimProcessing", "EzPaymentValidation",
            "EzNegotiations", "EzARManagement", "EzNSAArbitration", "EzAppeals", "EzMVALitigation",
            "EzPatientAR", "EzPaymentPosting", "EzQualityAssurance", "EzAccounting" };
        var settingsModules = new HashSet<string> { "Applicability Rules", "Fee Schedules", "Zip Geo Mappings", "ICD Codes", "NDC Codes", "CPT/HCPCS Codes", "AddOn Codes", "Modifiers",
            "Financial Modifiers", "Bundling/Reduction Rules", "Procedure Grouping Rules", "Organizations", "Entities", "Entity Locations", "Entity Providers", "Entity Fee Schedules",
            "Payers", "Plans", "Group Provider Plan Participations", "Rendering Provider Plan Participations", "Roles", "Users", "Security Access", "Audit Logs" };
        var helpModules = new HashSet<string> { "Resource Library", "Contact Support", "Feedback & Feature Request" };

        var rcmModules = new HashSet<string> { "AR Recovery Analysis" };

        foreach (var name in missing)
        {
            // If the matching parent row does not exist, the lookup above gave null. A missing
            // child is then inserted as a top-level module instead of failing. For example, a
            // missing "Audit Logs" goes under Settings & Configurations when that row exists.
            Guid? parentId = null;
            if (opModules.Contains(name)) parentId = opId;
            else if (rcmModules.Contains(name)) parentId = rcmId;
            else if (settingsModules.Contains(name)) parentId = settingsId;
            else if (helpModules.Contains(name)) parentId = helpId;

            _context.Modules.Add(new Module { Id = Guid.NewGuid(), Name = name, ParentId = parentId });
        }

        // All missing modules are saved in one call and logged by name, so an upgraded database
        // shows exactly which rows this run added.
        await _context.SaveChangesAsync();
        _logger.LogInformation("----- Added {Count} missing module(s): {Names}", missing.Count, string.Join(", ", missing));
    }

    /// <summary>Ensures the Administrator role exists with a RolePermission for every module. Runs on every startup.</summary>
    private async Task SeedAdminRoleAndPermissionsAsync()
    {
        // These are the two accounts seeded in TrySeedAsync, matched by email. The lookup ignores
        // query filters, so filtered-out rows still receive the role.
        var adminEmails = new[] { "superadmin@seed.example", "admin@seed.example" };

        var users = await _context.Users
            .IgnoreQueryFilters()
            .Where(u => adminEmails.Contains(u.Email))
            .ToListAsync();

        // Without either seeded account, no role or permissions are created.
        if (users.Count == 0) return;

        // Find or create a role named "Administrator" (no org scope — global admin role)
        var adminRole = await _context.Roles
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(r => r.Name == "Administrator");

        // The role is matched by exact name across all organizations, because filters are ignored.
        // A new role has no organization and is saved at once, before users are linked to it.
        if (adminRole == null)
        {
            adminRole = new Role
            {
                Id = Guid.NewGuid(),
                Name = "Administrator",
                Description = "Full access across all modules",
                IsActive = true,
                OrganizationId = null
            };
            _context.Roles.Add(adminRole);
            await _context.SaveChangesAsync();
        }

        // Step 1: Assign this role to admin users that have no role yet
        foreach (var user in users.Where(u => !u.RoleId.HasValue))
        {
            user.RoleId = adminRole.Id;
        }
        // Only accounts with no RoleId are changed, so an account already given another role keeps
        // it. The users were loaded tracked, so this save writes the new RoleId values.
        await _context.SaveChangesAsync();

        // Step 2: Ensure every module has a permission row for the role
        var allModules = await _context.Modules.ToListAsync();

        // The role's existing permission rows are collected by module id, so the loop below adds
        // rows only for modules not yet covered and leaves existing rows, with whatever flags they
        // hold, unchanged.
        var existingModuleIds = await _context.RolePermissions
            .IgnoreQueryFilters()
            .Where(rp => rp.RoleId == adminRole.Id)
            .Select(rp => rp.ModuleId)
            .ToHashSetAsync();

        foreach (var module in allModules.Where(m => !existingModuleIds.Contains(m.Id)))
        {
            // New rows grant CanView only. No other permission flag is set here.
            _context.RolePermissions.Add(new RolePermission
            {
                Id = Guid.NewGuid(),
                RoleId = adminRole.Id,
                ModuleId = module.Id,
                CanView = true,
                IsActive = true
            });
        }

        await _context.SaveChangesAsync();
        // The logged module count is the total number of modules read, not the number of
        // permission rows added in this run.
        _logger.LogInformation("----- Seeded Administrator role for {Count} admin users with {ModuleCount} module permissions",
            users.Count, allModules.Count);
    }

    private void SeedZipGeoMappings()
    {
        // Each tuple holds mapping name, fee schedule category, state, ZIP, mapping type, source
        // and geo code, plus a nested pair of geo name and year. ZIP 10001 appears twice, under
        // two different categories.
        var zipMappings = new[]
        {
            ("Medicare Locality Mapping", ZipGeoFsCategory.Mpfs, "NY", "10001", GeographyMappingType.Locality, GeographyMappingSource.CmsLocality, "36061", ("New York-Manhattan", 2024)),
            ("Medicare Locality Mapping", ZipGeoFsCategory.Mpfs, "NJ", "07001", GeographyMappingType.Locality, GeographyMappingSource.CmsLocality, "34001", ("North Jersey", 2025)),
            ("NY WC Regions", ZipGeoFsCategory.WcNy, "NY", "10001", GeographyMappingType.OacfRegion, GeographyMappingSource.StateWcBoard, "36", ("New York", 2026)),
        };

        // The nested pair is unpacked through Item1 and Item2 into GeoName and Year. The rows are
        // added without saving.
        foreach (var (name, fsCategory, state, zip, mappingType, source, geoCode, geoNameAndYear) in zipMappings)
        {
            _context.ZipGeoMappings.Add(new ZipGeoMapping
            {
                Id = Guid.NewGuid(),
                MappingName = name,
                FsCategory = fsCategory,
                State = state,
                Zip = zip,
                MappingType = mappingType,
                Source = source,
                GeoCode = geoCode,
                GeoName = geoNameAndYear.Item1,
                Year = geoNameAndYear.Item2,
                Active = true
            });
        }
    }

    /// <summary>
    /// Seeds Entity, EntityProvider, EntityLocation, Facility, Payer, Plan from docs/AR_Intake_Template_Default_Data.xlsx.
    /// Skips existing records by unique key. Only runs when org exists.
    /// </summary>
    private async Task SeedFromArIntakeConfigExcelAsync(Domain.Entities.Organization defaultOrg)
    {
        // A null path means neither candidate file exists. The File.Exists check also covers a
        // path whose file disappears between the two checks.
        var path = ResolveDefaultDataExcelPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            _logger.LogDebug("SeedFromExcel skipped: file not found at Docs/{FileName}.", DefaultDataFileName);
            return;
        }

        // Each row becomes a dictionary from header text to trimmed cell text. It is filled inside
        // the try block so that any read failure skips only this spreadsheet step.
        var rows = new List<Dictionary<string, string>>();
        try
        {
            using var wb = new XLWorkbook(path);
            // Only the first worksheet is read. Its used range must hold a header row plus at
            // least one data row.
            var ws = wb.Worksheet(1);
            var used = ws.RangeUsed();
            if (used == null || used.RowCount() < 2)
            {
                _logger.LogWarning("SeedFromExcel: file has no data rows.");
                return;
            }

            // The header is the first row of the used range, not necessarily the sheet's first
            // row. Data rows are read from position 2 of that range onward.
            var headerRow = used.FirstRow();
            var headers = new List<string>();
            // Every header cell of the used range is collected, blank ones too, because data cells
            // are then read by position within the used range.
            foreach (var cell in headerRow.Cells())
                headers.Add(cell.GetString().Trim());

            for (var r = 2; r <= used.RowCount(); r++)
            {
                var row = used.Row(r);
                // Keys ignore case, so header text differing only in case maps to the same key. If
                // two columns share a header, the later column's value replaces the earlier one.
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var col = 0; col < headers.Count; col++)
                {
                    // Cells are read by position within the used range, col + 1, matching the
                    // header list index. Empty cells give an empty string.
                    var val = row.Cell(col + 1).GetString().Trim();
                    if (!string.IsNullOrEmpty(headers[col]))
                        dict[headers[col]] = val;
                }
                rows.Add(dict);
            }
        }
        catch (Exception ex)
        {
            // A read failure is logged as a warning and this step ends without rethrowing, so the
            // rest of startup seeding still completes.
            _logger.LogWarning(ex, "SeedFromExcel: could not read file {Path}.", path);
            return;
        }

        var orgId = defaultOrg.Id;
        // One timestamp is taken for the whole spreadsheet step and used as the base of every
        // participation window it creates.
        var start = DateTime.UtcNow;

        // Seed Payers: dedupe by PayerName only
        var payerNames = rows.Select(r => GetFirstValue(r, "Responsible Payer Name", "Payer Name", "LSP_Payer", "Payer"))
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Payer names are distinct ignoring case, and the first spelling found is kept. Each name
        // is then checked against the database within this organization only, so a payer under
        // another organization does not stop the insert.
        foreach (var name in payerNames)
        {
            var exists = await _context.Payers.AnyAsync(p => p.OrganizationId == orgId && p.PayerName == name);
            if (!exists)
            {
                _context.Payers.Add(new Domain.Entities.Payer
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    PayerName = name,
                    EntityType = PayerEntityType.Insurance,
                    Status = PayerStatus.Active
                });
            }
        }
        // Payers are saved before plans because plans are matched to a payer's saved Id. The
        // reload then includes both old and new payers.
        await _context.SaveChangesAsync();
        var allPayers = await _context.Payers.Where(p => p.OrganizationId == orgId).ToListAsync();
        // Payers are grouped by name ignoring case, and the first of each group is kept, so plans
        // attach to a single payer even if the table holds names differing only in case.
        var payersByName = allPayers
            .GroupBy(p => p.PayerName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Plans: dedupe by (Payer, Plan) case-insensitive
        var planCombos = rows.Select(r => (
            Payer: GetFirstValue(r, "Responsible Payer Name", "Payer Name", "LSP_Payer", "Payer"),
            Plan: GetFirstValue(r, "Responsible Plan Name", "Plan Name"),
            PlanIdPrefix: GetFirstValue(r, "Responsible Plan ID #", "Plan ID #")))
            .Where(x => !string.IsNullOrEmpty(x.Payer) && !string.IsNullOrEmpty(x.Plan))
            .GroupBy(x => x.Payer + "|" + x.Plan, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Each payer and plan pair is handled once, ignoring case, and keeps the plan ID prefix
        // from its first row. Rows with no payer or no plan name were dropped above.
        foreach (var combo in planCombos)
        {
            // A payer name with no row in this organization skips its plans rather than creating
            // an orphan plan.
            if (!payersByName.TryGetValue(combo.Payer, out var payer)) continue;
            var planExists = await _context.Plans.AnyAsync(pl => pl.PayerId == payer.Id && pl.PlanName == combo.Plan);
            if (!planExists)
            {
                // The category and type are inferred from the plan name alone through MapPlanType.
                // An empty prefix is stored as null rather than an empty string.
                var (planCategory, planType) = MapPlanType(combo.Plan);
                _context.Plans.Add(new Domain.Entities.Plan
                {
                    Id = Guid.NewGuid(),
                    PayerId = payer.Id,
                    OrganizationId = orgId,
                    PlanName = combo.Plan,
                    PlanIdPrefix = string.IsNullOrEmpty(combo.PlanIdPrefix) ? null : combo.PlanIdPrefix,
                    PlanCategory = planCategory,
                    PlanType = planType,
                    ProviderParticipationApplicable = true,
                    TimelyFilingInitialDays = 365,
                    TimelyFilingAppealDays = 60,
                    Status = PayerStatus.Active
                });
            }
        }
        // Plans are saved here, so the participation step later finds them by reloading plans for
        // this organization.
        await _context.SaveChangesAsync();

        // Seed Entities (groups): one per client name (case-insensitive), skipped when it is already a legal name or DBA
        var clientEntityRows = rows
            .Select(r => (Name: GetFirstValue(r, "Client Entity Name", "Practice Name", "Client Name").Trim(), R: r))
            .Where(x => !string.IsNullOrEmpty(x.Name))
            .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().R, StringComparer.OrdinalIgnoreCase);
        // Existing entities are keyed first by legal name. Then each DBA is added with TryAdd, so
        // when a DBA equals another entity's legal name, the legal-name entry wins.
        var existingEntitiesForSeed = await _context.Entities
            .Where(e => e.OrganizationId == orgId)
            .ToListAsync();
        var entitiesByKey = existingEntitiesForSeed
            .GroupBy(e => e.LegalName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var known in existingEntitiesForSeed.Where(e => !string.IsNullOrEmpty(e.Dba)))
            entitiesByKey.TryAdd(known.Dba!, known);
        // The skip check compares the client name with the legal names already stored, then with
        // the DBAs, which hold the client name an entity was seeded under. A row whose "Client
        // Entity Name" is empty but whose "Practice Name" is filled uses the practice name here.
        foreach (var (name, r) in clientEntityRows)
        {
            // The name comes from "Client Entity Name", else "Practice Name", else "Client Name",
            // and is compared with both kinds of stored key.
            if (!entitiesByKey.ContainsKey(name))
            {
                // The legal name uses a different alias order that leaves out "Practice Name".
                // When only "Practice Name" is filled, the legal name falls back to that name.
                var legalName = GetFirstValue(r, "Client Entity Name", "Client Name", "LegalName");
                if (string.IsNullOrEmpty(legalName)) legalName = name;
                var groupNpi = GetFirstValue(r, "LSP_Group_NPI", "Group NPI");
                var taxId = GetFirstValue(r, "Tax ID", "LSP_TaxID", "Provider Group TIN");
                // A blank group NPI or tax id is replaced by a fixed all-zero string rather than
                // left empty.
                if (string.IsNullOrEmpty(groupNpi)) groupNpi = "0000000000";
                if (string.IsNullOrEmpty(taxId)) taxId = "00-0000000";
                var e = new Domain.Entities.Entity
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    LegalName = legalName,
                    Dba = name,
                    Type = EntityType.Pc,
                    GroupNpi = groupNpi,
                    TaxId = taxId,
                    Status = EntityStatus.Active
                };
                _context.Entities.Add(e);
                // The new entity is keyed under its legal name for the rest of this loop. If a row
                // uses "Practice Name" Alpha Clinic and "Client Name" Alpha LLC, a later row whose
                // client name is Alpha LLC is skipped.
                entitiesByKey[legalName] = e;
            }
        }
        await _context.SaveChangesAsync();
        // Reloading after the save brings in the entities just inserted. Every later step finds an
        // entity by matching the client name against its legal name, or else its DBA, ignoring case.
        var entities = await _context.Entities.Where(e => e.OrganizationId == orgId).ToListAsync();
        // This lookup is used by the provider, location, facility and participation steps. It is
        // built the same way as the seeding lookup above, legal names first and then DBAs, and it
        // now includes the entities just saved.
        var entitiesByLegalName = entities.GroupBy(e => e.LegalName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var known in entities.Where(e => !string.IsNullOrEmpty(e.Dba)))
            entitiesByLegalName.TryAdd(known.Dba!, known);

        // Seed EntityProviders and EntityProviderLinks
        var existingProviders = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // "{entityId}|{providerName}"
        foreach (var r in rows)
        {
            var clientName = GetFirstValue(r, "Client Entity Name", "Practice Name", "Client Name");
            // A provider name is taken from the first filled alias in this order. The
            // participation step uses the same order, so it looks the provider up under the name
            // it was created with.
            var providerName = GetFirstValue(r, "Rendering Provider Name", "Billing Provider Name", "Provider", "LSP_Org", "Provider Name");
            if (string.IsNullOrEmpty(clientName) || string.IsNullOrEmpty(providerName)) continue;
            // Rows whose client name is not the legal name or DBA of some entity are skipped.
            if (!entitiesByLegalName.TryGetValue(clientName, out var existingEnt)) continue;
            var key = $"{existingEnt.Id}|{providerName}";
            // The key holds the entity id and the provider name, ignoring case. Add returns false
            // for a repeat, so each pair is checked against the database at most once per run.
            if (!existingProviders.Add(key)) continue;
            // An existing provider is recognized only through a link to this same entity. A
            // provider with the same name linked to a different entity does not prevent a new
            // provider and link here.
            var providerExists = await _context.EntityProviderLinks
                .AnyAsync(l => l.EntityId == existingEnt.Id && l.EntityProvider.ProviderName == providerName);
            if (!providerExists)
            {
                var provId = Guid.NewGuid();
                // New providers get a fixed all-zero NPI and a fixed credential, because the
                // spreadsheet step reads neither from the row. The provider and its link share the
                // id generated just above.
                _context.EntityProviders.Add(new Domain.Entities.EntityProvider
                {
                    Id = provId,
                    OrganizationId = orgId,
                    ProviderName = providerName,
                    Npi = "0000000000",
                    ProviderType = ProviderType.IndividualProvider,
                    Credential = ProviderCredential.Mdolaordo,
                    IsActive = true
                });
                _context.EntityProviderLinks.Add(new Domain.Entities.EntityProviderLink
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    EntityId = existingEnt.Id,
                    EntityProviderId = provId
                });
            }
        }
        await _context.SaveChangesAsync();

        // Seed EntityLocations, linked to Entity (BU/department)
        var existingLocations = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // "{entityId}|{locationName}"
        foreach (var r in rows)
        {
            var clientName = GetFirstValue(r, "Client Entity Name", "Practice Name", "Client Name");
            var locationName = GetFirstValue(r, "Location Name", "LSP_Address", "Address");
            if (string.IsNullOrEmpty(clientName) || !entitiesByLegalName.TryGetValue(clientName, out var ent)) continue;
            // A blank location name falls back to the client name, so every matched entity gets at
            // least one location named after itself.
            if (string.IsNullOrEmpty(locationName)) locationName = clientName;
            var key = $"{ent.Id}|{locationName}";
            if (!existingLocations.Add(key)) continue;
            var locExists = await _context.EntityLocationLinks
                .AnyAsync(l => l.EntityId == ent.Id && l.EntityLocation.LocationName == locationName);
            if (!locExists)
            {
                var city = GetFirstValue(r, "City", "LSP_City");
                var state = GetFirstValue(r, "State", "LSP_State");
                var zip = GetFirstValue(r, "Zip Code", "LSP_Zip", "Zip");
                var pos = GetFirstValue(r, "POS", "LSP_Place_Of_Service");
                // The address is built only when city or state is filled, and only the ends are
                // trimmed of spaces and commas. With city blank, state NY and zip blank, ", NY "
                // becomes "NY". A zip alone gives no address.
                var address = (!string.IsNullOrEmpty(city) || !string.IsNullOrEmpty(state)) ? $"{city}, {state} {zip}".Trim(' ', ',') : null;
                var locId = Guid.NewGuid();
                _context.EntityLocations.Add(new Domain.Entities.EntityLocation
                {
                    Id = locId,
                    OrganizationId = orgId,
                    LocationName = locationName,
                    LocationType = LocationType.OfficeBuilding,
                    PhysicalAddress = address,
                    PosCode = string.IsNullOrEmpty(pos) ? null : pos,
                    IsActive = true
                });
                // The location is joined to the entity only through this link row. Its existence
                // check above goes through the link's EntityLocation navigation.
                _context.EntityLocationLinks.Add(new Domain.Entities.EntityLocationLink
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    EntityId = ent.Id,
                    EntityLocationId = locId
                });
            }
        }
        await _context.SaveChangesAsync();

        // Seed Facilities, linked to Entity (BU/department)
        var existingFacilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            var clientName = GetFirstValue(r, "Client Entity Name", "Practice Name", "Client Name");
            // Facilities use a longer alias list than locations, with the facility address column
            // checked before the general address. A row can therefore produce a facility name that
            // differs from its location name.
            var locationName = GetFirstValue(r, "Location Name", "LSP_Facility_Address", "LSP_Address", "Address");
            if (string.IsNullOrEmpty(clientName) || !entitiesByLegalName.TryGetValue(clientName, out var ent)) continue;
            if (string.IsNullOrEmpty(locationName)) locationName = clientName;
            var key = $"{ent.Id}|{locationName}";
            if (!existingFacilities.Add(key)) continue;
            // Facilities carry EntityId directly, so their existence check compares entity and
            // name without a link table. The in-run key set is separate from the one used for
            // locations.
            var facExists = await _context.Facilities
                .AnyAsync(f => f.EntityId == ent.Id && f.Name == locationName);
            if (!facExists)
            {
                var zip = GetFirstValue(r, "Zip Code", "LSP_Facility_Zip", "LSP_Zip", "Zip");
                var pos = GetFirstValue(r, "POS", "LSP_Place_Of_Service");
                _context.Facilities.Add(new Domain.Entities.Facility
                {
                    Id = Guid.NewGuid(),
                    OrganizationId = orgId,
                    EntityId = ent.Id,
                    Name = locationName,
                    FacilityType = "Office",
                    ZipCode = string.IsNullOrEmpty(zip) ? null : zip,
                    PosCode = string.IsNullOrEmpty(pos) ? null : pos,
                    IsActive = true
                });
            }
        }
        await _context.SaveChangesAsync();

        // Seed RenderingProviderPlanParticipations
        var payersById = await _context.Payers.Where(p => p.OrganizationId == orgId).ToDictionaryAsync(p => p.Id, p => p);
        // Only plans whose PayerId belongs to one of this organization's payers are grouped.
        // Grouping is by payer name ignoring case, so a row's payer name selects all plans of that
        // payer.
        var allPlans = await _context.Plans.Where(p => p.OrganizationId == orgId).ToListAsync();
        var plansByPayerName = allPlans.Where(pl => pl.PayerId.HasValue && payersById.ContainsKey(pl.PayerId.Value))
            .GroupBy(pl => payersById[pl.PayerId!.Value].PayerName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // The key pairs provider id and plan id, so repeated spreadsheet rows for the same pair do
        // not trigger a second database check.
        var existingParticipations = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // "{providerId}|{planId}"
        foreach (var r in rows)
        {
            var clientName = GetFirstValue(r, "Client Entity Name", "Practice Name", "Client Name");
            // The provider step's aliases, so the provider is looked up under the name it was created with.
            var providerName = GetFirstValue(r, "Rendering Provider Name", "Billing Provider Name", "Provider", "LSP_Org", "Provider Name");
            var payerName = GetFirstValue(r, "Responsible Payer Name", "Payer Name", "LSP_Payer", "Payer");
            var planNameVal = GetFirstValue(r, "Responsible Plan Name", "Plan Name");
            // A row is skipped when the client, provider or payer name is blank, or when the
            // client name matches no entity. The plan name may be blank.
            if (string.IsNullOrEmpty(clientName) || string.IsNullOrEmpty(providerName) || string.IsNullOrEmpty(payerName) || !entitiesByLegalName.TryGetValue(clientName, out var ent)) continue;
            // The provider is looked up by name among providers linked to the same entity, which
            // are the ones the provider step created or found. The first match is used.
            var provider = await _context.EntityProviders
                .FirstOrDefaultAsync(ep => ep.ProviderName == providerName && ep.EntityLinks.Any(l => l.EntityId == ent.Id));
            if (provider == null || !plansByPayerName.TryGetValue(payerName, out var payerPlans)) continue;
            // A named plan is matched ignoring case. If there is no match, or the row names no
            // plan, the payer's first plan in query order is used. For example, plan "Gold" under
            // a payer that only has "PPO Gold" gets "PPO Gold".
            var plan = !string.IsNullOrEmpty(planNameVal)
                ? payerPlans.FirstOrDefault(pl => string.Equals(pl.PlanName, planNameVal, StringComparison.OrdinalIgnoreCase)) ?? payerPlans.FirstOrDefault()
                : payerPlans.FirstOrDefault();
            if (plan == null) continue;
            var key = $"{provider.Id}|{plan.Id}";
            if (!existingParticipations.Add(key)) continue;
            var exists = await _context.RenderingProviderPlanParticipations
                .AnyAsync(rp => rp.EntityProviderId == provider.Id && rp.PlanId == plan.Id);
            if (!exists)
            {
                // These participations set provider and plan but not PayerId. Their window runs
                // from one year before this step started to two years after it.
                _context.RenderingProviderPlanParticipations.Add(new Domain.Entities.RenderingProviderPlanParticipation
                {
                    Id = Guid.NewGuid(),
                    EntityProviderId = provider.Id,
                    PlanId = plan.Id,
                    ParticipationStatus = ParticipationStatus.InNetworkPar,
                    Source = ParticipationSource.Manual,
                    EffectiveFrom = start.AddYears(-1),
                    EffectiveTo = start.AddYears(2),
                    IsActive = true
                });
            }
        }
        // The final save writes the participations. The log reports the source path and the number
        // of data rows read, not how many records were inserted.
        await _context.SaveChangesAsync();
        _logger.LogInformation(
            "SeedFromExcel: seeded from {Path} ({Rows} rows).",
            path,
            rows.Count);
    }

    /// <summary>
    /// The name is upper-cased, then tested for exact codes first and substrings after, in a fixed
    /// order. Order decides the result: "Medicare Advantage PPO" contains PPO, which is tested
    /// before MEDICARE, so it maps to Commercial and Ppo. "Open Choice" also maps to Ppo.
    /// </summary>
    private static (PlanCategory, PlanType) MapPlanType(string planName)
    {
        // An empty name, and any name no test matches, maps to Commercial with plan type Other.
        if (string.IsNullOrEmpty(planName)) return (PlanCategory.Commercial, PlanType.Other);
        var name = planName.ToUpperInvariant();
        if (name == "PIP") return (PlanCategory.IrregularPipLop, PlanType.Other);
        if (name == "LOP") return (PlanCategory.IrregularPipLop, PlanType.Other);
        // These are whole-name comparisons, so "WC" matches only when the entire plan name is WC,
        // not when it merely contains those letters.
        if (name == "WCP" || name == "WC") return (PlanCategory.WorkersComp, PlanType.Other);
        if (name == "ARB") return (PlanCategory.Commercial, PlanType.Other);
        if (name == "GHI") return (PlanCategory.Commercial, PlanType.Hmo);
        if (name.Contains("PPO") || name.Contains("OPEN CHOICE")) return (PlanCategory.Commercial, PlanType.Ppo);
        if (name.Contains("HMO")) return (PlanCategory.Commercial, PlanType.Hmo);
        if (name.Contains("EPO")) return (PlanCategory.Commercial, PlanType.Epo);
        if (name.Contains("MEDICARE")) return (PlanCategory.Medicare, PlanType.MedicarePartD);
        if (name.Contains("MEDICAID")) return (PlanCategory.Medicaid, PlanType.Hmo);
        return (PlanCategory.Commercial, PlanType.Other);
    }

    /// <summary>
    /// Blank text and the literal "N/A" give null. Any other text goes through DateTime.TryParse
    /// with the current culture, and unparseable text also gives null.
    /// </summary>
    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s == "N/A") return null;
        if (DateTime.TryParse(s, out var dt)) return dt;
        return null;
    }

    /// <summary>
    /// Keys are tried in the order given, and the first one whose value is non-blank and not "N/A"
    /// wins, with its value trimmed. For row {"Payer Name": "N/A", "Payer": " Acme "}, asking for
    /// "Payer Name" then "Payer" returns "Acme". With no usable key it returns an empty string,
    /// never null.
    /// </summary>
    internal static string GetFirstValue(Dictionary<string, string> row, params string[] keys)
    {
        foreach (var k in keys)
        {
            // Case-insensitive key lookup comes from the comparer of the dictionary passed in,
            // which the spreadsheet reader builds with OrdinalIgnoreCase, not from this method.
            if (row.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) && v != "N/A")
                return v.Trim();
        }
        return string.Empty;
    }

    /// <summary>Finds the workbook: [ContentRoot]/Docs/file (API start dir) or [repo]/docs/file when cwd is the API folder.</summary>
    private string? ResolveDefaultDataExcelPath()
    {
        var contentRoot = _hostEnvironment.ContentRootPath;
        if (string.IsNullOrEmpty(contentRoot)) return null;

        // The first candidate lies under the content root itself. The second climbs two directory
        // levels above it and then enters the Docs folder.
        var candidates = new[]
        {
            Path.Combine(contentRoot, DocsFolderName, DefaultDataFileName),
            Path.Combine(contentRoot, "..", "..", DocsFolderName, DefaultDataFileName),
        };
        foreach (var c in candidates)
        {
            // GetFullPath resolves the ".." segments, so the returned path is absolute. Candidates
            // are tried in order, and the first existing file wins.
            var full = Path.GetFullPath(c);
            if (File.Exists(full)) return full;
        }
        return null;
    }
}
