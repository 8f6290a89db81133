/*
 * Maps the domain types to SQL Server tables through EF Core and narrows most organization-owned
 * sets to one tenant. The constructor stores an ITenantContext, and every query filter set in
 * OnModelCreating reads its BypassTenantFilter and CurrentOrganizationId. EF Core builds and
 * caches the model once, but a filter that refers to a field of the context is evaluated against
 * the context instance running the query. Each query therefore uses the tenant values that are
 * current when it runs. OnModelCreating first applies the configuration classes of this assembly
 * and only then declares the filters.
 */
using Assembly = System.Reflection.Assembly;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Data;

public class ApplicationDbContext : DbContext, IApplicationDbContext
{
    /// <summary>
    /// Shared by every query filter below; its two members are read when a query runs, not when the
    /// model is built, so whatever values it holds at that moment decide which rows the query
    /// returns.
    /// </summary>
    private readonly ITenantContext _tenantContext;

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, ITenantContext tenantContext)
        : base(options)
    {
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Each set is fetched with Set&lt;T&gt;() on every access rather than held in a field; a query
    /// started from it carries whatever filter OnModelCreating gave that type.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<UserInvite> UserInvites => Set<UserInvite>();
    public DbSet<Organization> Organizations => Set<Organization>();
    public DbSet<Token> Tokens => Set<Token>();
    public DbSet<OrganizationSetting> OrganizationSettings => Set<OrganizationSetting>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Module> Modules => Set<Module>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserModule> UserModules => Set<UserModule>();
    public DbSet<Entity> Entities => Set<Entity>();
    public DbSet<EntityProvider> EntityProviders => Set<EntityProvider>();
    public DbSet<EntityLocation> EntityLocations => Set<EntityLocation>();
    public DbSet<EntityProviderLink> EntityProviderLinks => Set<EntityProviderLink>();
    public DbSet<EntityLocationLink> EntityLocationLinks => Set<EntityLocationLink>();
    public DbSet<EntityFeeSchedule> EntityFeeSchedules => Set<EntityFeeSchedule>();
    public DbSet<EntityFeeScheduleCustomLine> EntityFeeScheduleCustomLines => Set<EntityFeeScheduleCustomLine>();
    public DbSet<Facility> Facilities => Set<Facility>();
    public DbSet<Payer> Payers => Set<Payer>();
    public DbSet<PayerAddress> PayerAddresses => Set<PayerAddress>();
    public DbSet<PayerPhone> PayerPhones => Set<PayerPhone>();
    public DbSet<PayerEmail> PayerEmails => Set<PayerEmail>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<GroupProviderPlanParticipation> GroupProviderPlanParticipations => Set<GroupProviderPlanParticipation>();
    public DbSet<EntityPlanParticipation> EntityPlanParticipations => Set<EntityPlanParticipation>();
    public DbSet<FacilityPlanParticipation> FacilityPlanParticipations => Set<FacilityPlanParticipation>();
    public DbSet<RenderingProviderPlanParticipation> RenderingProviderPlanParticipations => Set<RenderingProviderPlanParticipation>();
    public DbSet<FeeSchedule> FeeSchedules => Set<FeeSchedule>();
    public DbSet<FeeScheduleLine> FeeScheduleLines => Set<FeeScheduleLine>();
    public DbSet<ZipGeoMapping> ZipGeoMappings => Set<ZipGeoMapping>();
    public DbSet<FeeScheduleApplicabilityRule> FeeScheduleApplicabilityRules => Set<FeeScheduleApplicabilityRule>();
    public DbSet<IcdCode> IcdCodes => Set<IcdCode>();
    public DbSet<NdcCode> NdcCodes => Set<NdcCode>();
    public DbSet<CptHcpcsCode> CptHcpcsCodes => Set<CptHcpcsCode>();
    public DbSet<AddOnCode> AddOnCodes => Set<AddOnCode>();
    public DbSet<Modifier> Modifiers => Set<Modifier>();
    public DbSet<FinancialModifier> FinancialModifiers => Set<FinancialModifier>();
    public DbSet<BundlingReductionRule> BundlingReductionRules => Set<BundlingReductionRule>();
    public DbSet<ProcedureGroupingRule> ProcedureGroupingRules => Set<ProcedureGroupingRule>();
    public DbSet<ARAnalysisSession> ARAnalysisSessions => Set<ARAnalysisSession>();
    public DbSet<ArAnalysisClaimDetail> ArAnalysisClaimDetails => Set<ArAnalysisClaimDetail>();
    public DbSet<ArAnalysisClaimLineDetail> ArAnalysisClaimLineDetails => Set<ArAnalysisClaimLineDetail>();
    public DbSet<ARAnalysisStageSummary> ARAnalysisStageSummaries => Set<ARAnalysisStageSummary>();
    public DbSet<ARAnalysisSessionEvent> ARAnalysisSessionEvents => Set<ARAnalysisSessionEvent>();
    public DbSet<RecoveryServiceFeeTier> RecoveryServiceFeeTiers => Set<RecoveryServiceFeeTier>();
    public DbSet<ArSessionCustomFeeScheduleLine> ArSessionCustomFeeScheduleLines => Set<ArSessionCustomFeeScheduleLine>();
    public DbSet<ArMerSkipLog> ArMerSkipLogs => Set<ArMerSkipLog>();
    public DbSet<MfaAuditLog> MfaAuditLogs => Set<MfaAuditLog>();
    public DbSet<GeneralAuditLog> GeneralAuditLogs => Set<GeneralAuditLog>();
    public DbSet<UserColumnPreference> UserColumnPreferences => Set<UserColumnPreference>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        base.OnModelCreating(builder);

        // Scans the assembly holding this class for IEntityTypeConfiguration implementations and
        // applies each one. The filters are declared after this call, so if a configuration class
        // also sets an unnamed filter on one of these types, the one declared here replaces it.
        builder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());

        // Tenant-scoped entity filters
        builder.Entity<Entity>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        // Every filter has the same shape: with BypassTenantFilter true it passes all rows,
        // otherwise it keeps only rows whose OrganizationId equals CurrentOrganizationId. With
        // bypass false and organization A current, an EntityProvider row of organization B is left
        // out of every query on this set.
        builder.Entity<EntityProvider>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityLocation>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityProviderLink>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityLocationLink>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityFeeSchedule>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityFeeScheduleCustomLine>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<Payer>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<Plan>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<EntityPlanParticipation>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<FacilityPlanParticipation>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        // Group and rendering participations carry no OrganizationId of their own; they are scoped
        // through the organization of their plan and of their provider.
        builder.Entity<GroupProviderPlanParticipation>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.Plan!.OrganizationId == _tenantContext.CurrentOrganizationId);
        // Like the plan-based filter above it, this reads OrganizationId through a navigation,
        // which the query turns into a join; the relationship to EntityProvider is required, so
        // every row has a provider whose organization can be tested.
        builder.Entity<RenderingProviderPlanParticipation>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.EntityProvider.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<OrganizationSetting>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        // Users, Roles and UserSessions also pass rows whose OrganizationId is null, and those
        // rows appear whichever organization is current: with A current, a user of A and a user
        // with no organization are both returned, while a user of B is not.
        builder.Entity<User>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == null || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<Role>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == null || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<UserSession>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == null || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<Facility>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<ARAnalysisSession>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<ArAnalysisClaimDetail>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        builder.Entity<ArAnalysisClaimLineDetail>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
        // Sets given no filter in this method, such as Organizations, Modules, the code tables and
        // the rule tables, are not narrowed by organization here.
        builder.Entity<RecoveryServiceFeeTier>().HasQueryFilter(e => _tenantContext.BypassTenantFilter || e.OrganizationId == _tenantContext.CurrentOrganizationId);
    }
}
