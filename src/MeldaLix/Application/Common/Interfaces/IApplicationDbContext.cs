/*
 * Exposes the entity sets that application services query and change, plus one SaveChangesAsync
 * that writes everything tracked. Services add or modify entities through these sets and then call
 * SaveChangesAsync; nothing is persisted before that call.
 */
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Application.Common.Interfaces;

/// <summary>The sets of ApplicationDbContext that application services read and write through.</summary>
public interface IApplicationDbContext
{
    DbSet<User> Users { get; }
    DbSet<Organization> Organizations { get; }
    DbSet<Entity> Entities { get; }
    DbSet<EntityProvider> EntityProviders { get; }
    DbSet<EntityLocation> EntityLocations { get; }
    DbSet<EntityProviderLink> EntityProviderLinks { get; }
    DbSet<EntityLocationLink> EntityLocationLinks { get; }
    DbSet<Facility> Facilities { get; }
    DbSet<Payer> Payers { get; }
    DbSet<Plan> Plans { get; }
    DbSet<GroupProviderPlanParticipation> GroupProviderPlanParticipations { get; }
    DbSet<RenderingProviderPlanParticipation> RenderingProviderPlanParticipations { get; }
    DbSet<FeeSchedule> FeeSchedules { get; }
    DbSet<FeeScheduleLine> FeeScheduleLines { get; }
    DbSet<ZipGeoMapping> ZipGeoMappings { get; }
    DbSet<FeeScheduleApplicabilityRule> FeeScheduleApplicabilityRules { get; }
    DbSet<IcdCode> IcdCodes { get; }
    DbSet<NdcCode> NdcCodes { get; }
    DbSet<CptHcpcsCode> CptHcpcsCodes { get; }
    DbSet<AddOnCode> AddOnCodes { get; }
    DbSet<Modifier> Modifiers { get; }
    DbSet<FinancialModifier> FinancialModifiers { get; }
    DbSet<BundlingReductionRule> BundlingReductionRules { get; }
    DbSet<ProcedureGroupingRule> ProcedureGroupingRules { get; }
    /// <summary>
    /// The sessions, together with their claim, line, stage summary, event, custom fee line and
    /// skip log sets, hold the AR analysis data.
    /// </summary>
    DbSet<ARAnalysisSession> ARAnalysisSessions { get; }
    DbSet<ArAnalysisClaimDetail> ArAnalysisClaimDetails { get; }
    DbSet<ArAnalysisClaimLineDetail> ArAnalysisClaimLineDetails { get; }
    DbSet<ARAnalysisStageSummary> ARAnalysisStageSummaries { get; }
    DbSet<ARAnalysisSessionEvent> ARAnalysisSessionEvents { get; }
    DbSet<ArSessionCustomFeeScheduleLine> ArSessionCustomFeeScheduleLines { get; }
    DbSet<ArMerSkipLog> ArMerSkipLogs { get; }

    /// <summary>
    /// Returns the number of state entries written, as DbContext.SaveChangesAsync does.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
