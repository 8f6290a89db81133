/*
 * Assembles the pieces of an accounts-receivable analysis report for one session. GetReportAsync
 * delegates to GetArAnalysisReportAsync and turns a missing result into an exception. The static
 * helpers each take the session or its claim-detail rows and return report DTOs: a prior recovery
 * estimate, patient balance totals and priority buckets, four age buckets, and breakdown, priority
 * and contingency lists refilled with amounts summed from the claims. The age-based helpers share
 * GetAgeTierIndex, so they bucket claims by date-of-service age against the same reference time.
 * The constants at the end hold colour hex codes and number format strings.
 */
using System.Text.Json;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisReportService : IArAnalysisReportService
{
    private readonly IApplicationDbContext _context;

    public ArAnalysisReportService(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Callers of this method never see null: a null result from GetArAnalysisReportAsync becomes a
    /// KeyNotFoundException that carries the session id.
    /// </summary>
    public async Task<ArAnalysisReportDto> GetReportAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var report = await GetArAnalysisReportAsync(sessionId, cancellationToken);

        if (report is null)
            throw new KeyNotFoundException($"AR analysis session {sessionId} not found.");

        return report;
    }

    /// <summary>
    /// The manual estimate wins whenever it can be built. The snapshot is tried only when the
    /// manual path returns null: no RecoveryEstimatedAt, blank JSON, JSON that fails to parse, or
    /// an empty tier list.
    /// </summary>
    private static PriorEstimationDto? BuildPriorEstimation(ARAnalysisSession session)
    {
        var manual = BuildFromManualEstimate(session);
        if (manual is not null)
            return manual;
        return BuildFromAnalysisRunSnapshot(session);
    }

    private static PriorEstimationDto? BuildFromManualEstimate(ARAnalysisSession session)
    {
        if (session.RecoveryEstimatedAt is null)
            return null;
        if (string.IsNullOrWhiteSpace(session.EstimationContingencyFeesJson))
            return null;
        try
        {
            // Property-name matching is case-insensitive, so "feePct" and "FeePct" in the stored
            // JSON both bind.
            var tiers = JsonSerializer.Deserialize<List<PriorEstimationTierEntry>>(
                session.EstimationContingencyFeesJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (tiers is null || tiers.Count == 0)
                return null;
            var tierDtos = tiers.Select(t => new PriorEstimationTierDto(
                t.Label ?? "",
                t.FromMonths,
                t.ToMonths,
                t.FeePct)).ToList();
            // Missing money amounts become 0 here, while the collection rate stays nullable and is
            // passed through as stored.
            return new PriorEstimationDto(
                EstimatedAt: session.RecoveryEstimatedAt.Value,
                EstimatedCollectionRatePct: session.HistoricalCollectionRatePct,
                ExpectedMaxRecovery: session.MaxPotentialRecovery ?? 0,
                ExpectedLowRecovery: session.RiskAdjustedRecovery ?? 0,
                CompanyMaxServiceRevenue: session.CompanyMaxServiceRevenue ?? 0,
                CompanyAdjustedServiceRevenue: session.CompanyAdjustedServiceRevenue ?? 0,
                ContingencyFees: tierDtos);
        }
        catch
        {
            // Any exception from deserializing malformed JSON yields null, which lets
            // BuildPriorEstimation fall back to the snapshot instead of failing the report.
            return null;
        }
    }

    private static PriorEstimationDto? BuildFromAnalysisRunSnapshot(ARAnalysisSession session)
    {
        // The snapshot path is used only when the analysis run stored a maximum recovery figure.
        if (session.MaxPotentialRecovery is null)
            return null;
        if (string.IsNullOrWhiteSpace(session.ContingencyFeeScheduleJson))
            return null;
        try
        {
            var bands = JsonSerializer.Deserialize<List<AnalysisRunContingencyBandEntry>>(
                session.ContingencyFeeScheduleJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (bands is null || bands.Count == 0)
                return null;
            // The stored bands carry no month ranges, so each band's range comes from its position
            // as 12-month steps, and the last band is left open-ended. With three bands the ranges
            // are 0-12, 12-24 and 24-null.
            var tierDtos = bands.Select((b, i) => new PriorEstimationTierDto(
                b.AgeBand ?? "",
                i * 12,
                i < bands.Count - 1 ? (i + 1) * 12 : null,
                b.FeePct)).ToList();
            // The summed band amounts stand in for both company revenue figures when the session
            // has no stored value for them.
            var totalContingency = bands.Sum(b => b.Amount);
            return new PriorEstimationDto(
                EstimatedAt: session.RecoveryEstimatedAt ?? session.UploadedAt,
                EstimatedCollectionRatePct: session.HistoricalCollectionRatePct,
                ExpectedMaxRecovery: session.MaxPotentialRecovery ?? 0,
                ExpectedLowRecovery: session.RiskAdjustedRecovery ?? 0,
                CompanyMaxServiceRevenue: session.CompanyMaxServiceRevenue ?? totalContingency,
                CompanyAdjustedServiceRevenue: session.CompanyAdjustedServiceRevenue ?? totalContingency,
                ContingencyFees: tierDtos);
        }
        catch
        {
            return null;
        }
    }

    private static PatientArSummaryDto? BuildPatientArSummary(IReadOnlyList<ArAnalysisClaimDetail> claimDetails)
    {
        // Null patient amounts count as 0, so an empty claim list gives all-zero totals.
        decimal totalResp = claimDetails.Sum(d => d.TotalPatientResponsibility ?? 0);
        decimal totalPaid = claimDetails.Sum(d => d.TotalPatientPayment ?? 0);
        decimal totalBalance = claimDetails.Sum(d => d.TotalPatientBalance ?? 0);
        decimal totalWriteOff = claimDetails.Sum(d => d.TotalPatientWriteOff ?? 0);
        decimal totalPaidToMember = claimDetails.Sum(d => d.TotalPaidToMember ?? 0);
        int ptmClaimCount = claimDetails.Count(d => (d.TotalPaidToMember ?? 0) > 0);

        // These ratios are fractions of total responsibility, not percentages. With 1000 of
        // responsibility and 250 paid, the collection ratio is 0.25. Each ratio is null when
        // responsibility sums to zero or less.
        decimal? collectionRate = totalResp > 0 ? totalPaid / totalResp : null;
        decimal? outstandingRatio = totalResp > 0 ? totalBalance / totalResp : null;
        decimal? writeOffRatio = totalResp > 0 ? totalWriteOff / totalResp : null;

        var thresholds = ArPriorityTierThresholds.PatientBalanceDefault;

        // Only claims with a positive balance are bucketed, so High, Mid and Low together cover
        // all of them. The bounds are High >= MidHighBound, LowMidBound <= Mid < MidHighBound and
        // Low < LowMidBound.
        var withBalance = claimDetails.Where(d => (d.TotalPatientBalance ?? 0) > 0).ToList();
        // This total covers positive balances only, so it can be larger than
        // TotalOpenPatientBalance when some claims carry negative balances.
        decimal totalAllBalance = withBalance.Sum(d => d.TotalPatientBalance ?? 0);
        var high = withBalance.Where(d => (d.TotalPatientBalance ?? 0) >= thresholds.MidHighBound).ToList();
        var mid = withBalance.Where(d => (d.TotalPatientBalance ?? 0) >= thresholds.LowMidBound && (d.TotalPatientBalance ?? 0) < thresholds.MidHighBound).ToList();
        var low = withBalance.Where(d => (d.TotalPatientBalance ?? 0) < thresholds.LowMidBound).ToList();

        // Bucket shares are percentages (0-100) of the positive balances, and are 0 when no claim
        // has a balance.
        decimal Pct(decimal bucket) => totalAllBalance > 0 ? bucket / totalAllBalance * 100m : 0;

        // Balances of 600, 300 and 100 in High, Mid and Low give shares of 60, 30 and 10.
        var priorityBuckets = new List<PatientBalancePriorityBucketDto>
        {
            new("High", high.Count, high.Sum(d => d.TotalPatientBalance ?? 0), Pct(high.Sum(d => d.TotalPatientBalance ?? 0))),
            new("Mid", mid.Count, mid.Sum(d => d.TotalPatientBalance ?? 0), Pct(mid.Sum(d => d.TotalPatientBalance ?? 0))),
            new("Low", low.Count, low.Sum(d => d.TotalPatientBalance ?? 0), Pct(low.Sum(d => d.TotalPatientBalance ?? 0)))
        };

        return new PatientArSummaryDto(
            TotalPatientResponsibility: totalResp,
            TotalPatientPaid: totalPaid,
            TotalOpenPatientBalance: totalBalance,
            TotalPatientWriteOff: totalWriteOff,
            TotalPaidToMember: totalPaidToMember,
            PtmClaimCount: ptmClaimCount,
            PatientCollectionRatio: collectionRate,
            PatientOutstandingRatio: outstandingRatio,
            PatientWriteOffRatio: writeOffRatio,
            BalancePriorityDistribution: priorityBuckets);
    }

    /// <summary>
    /// Always returns exactly four buckets in a fixed order, including empty ones with zero counts
    /// and amounts.
    /// </summary>
    private static IReadOnlyList<ArAgingBucketDto> BuildArAgingBuckets(
        IReadOnlyList<ArAnalysisClaimDetail> claimDetails,
        DateTimeOffset uploadedAt,
        decimal? historicalCollectionRatePct)
    {
        var tierLabels = new[] { "< 1 Year", "1-2 Years", "2-3 Years", "> 3 Years" };
        // The rate is stored as a percentage and converted to a fraction. When the rate is null,
        // zero or negative, it becomes 1, so the adjusted recovery equals the maximum. A rate of
        // 40 turns an exposure of 1000 into an adjusted 400.
        var collectionRate = historicalCollectionRatePct.HasValue && historicalCollectionRatePct.Value > 0
            ? historicalCollectionRatePct.Value / 100m
            : 1m;

        var tiers = new (int Count, decimal Billed, decimal Underpayment, decimal ContingencyExposure)[4];
        foreach (var d in claimDetails)
        {
            var idx = GetAgeTierIndex(d.DateOfService, uploadedAt);
            // Value tuples in the array start as all zeros, and each claim replaces its tier's
            // whole tuple with the running sums.
            tiers[idx] = (
                tiers[idx].Count + 1,
                tiers[idx].Billed + d.TotalBilledAmount,
                tiers[idx].Underpayment + d.ClaimUnderpayment,
                tiers[idx].ContingencyExposure + d.ContingencyFeeAmount);
        }

        var result = new List<ArAgingBucketDto>(4);
        for (var i = 0; i < 4; i++)
        {
            var (count, billed, underpayment, exposure) = tiers[i];
            // The maximum recovery for a tier is the summed contingency fee of its claims, not its
            // underpayment.
            result.Add(new ArAgingBucketDto(
                AgeTier: tierLabels[i],
                ClaimCount: count,
                BilledAmount: billed,
                UnderpaymentAmount: underpayment,
                MaxRecoveryAmount: exposure,
                AdjustedRecoveryAmount: exposure * collectionRate));
        }
        return result;
    }

    /// <summary>
    /// Layer picks which claim field is compared with Category, ignoring case. An unknown layer
    /// matches no claims and so zeroes that entry's amounts.
    /// </summary>
    private static IReadOnlyList<ClaimCategoryBreakdownDto> EnrichBreakdownWithAmounts(
        IReadOnlyList<ClaimCategoryBreakdownDto> baseBreakdown,
        IReadOnlyList<ArAnalysisClaimDetail> claimDetails,
        decimal totalBilled)
    {
        if (baseBreakdown.Count == 0)
            return baseBreakdown;
        return baseBreakdown.Select(b =>
        {
            var filtered = b.Layer switch
            {
                1 => claimDetails.Where(d => string.Equals(d.PayerEntityType, b.Category, StringComparison.OrdinalIgnoreCase)),
                2 => claimDetails.Where(d => string.Equals(d.PlanCategory, b.Category, StringComparison.OrdinalIgnoreCase)),
                3 => claimDetails.Where(d => string.Equals(d.CommercialSubCategory, b.Category, StringComparison.OrdinalIgnoreCase)),
                4 => claimDetails.Where(d => string.Equals(d.ServiceType, b.Category, StringComparison.OrdinalIgnoreCase)),
                _ => Enumerable.Empty<ArAnalysisClaimDetail>()
            };
            var list = filtered.ToList();
            var billedAmount = list.Sum(d => d.TotalBilledAmount);
            var underpaymentAmount = list.Sum(d => d.ClaimUnderpayment);
            // The share is taken against the totalBilled argument, not against the sum of these
            // entries. For example, 250 billed out of 1000 gives 25.
            var pctOfPortfolio = totalBilled > 0 ? (billedAmount / totalBilled) * 100m : 0m;
            return b with
            {
                BilledAmount = billedAmount,
                UnderpaymentAmount = underpaymentAmount,
                PctOfPortfolio = pctOfPortfolio
            };
        }).ToList();
    }

    /// <summary>
    /// ClaimCount is recomputed from the claims as well, so any count already on the entry is
    /// replaced.
    /// </summary>
    private static IReadOnlyList<UnderpaymentByPriorityDto> EnrichPriorityWithAmounts(
        IReadOnlyList<UnderpaymentByPriorityDto> baseList,
        IReadOnlyList<ArAnalysisClaimDetail> claimDetails,
        decimal totalBilled)
    {
        if (baseList.Count == 0)
            return baseList;
        return baseList.Select(p =>
        {
            // Entries whose Priority matches no claim's PriorityTier end up with a count of 0 and
            // zero amounts.
            var byPriority = claimDetails.Where(d => string.Equals(d.PriorityTier, p.Priority, StringComparison.OrdinalIgnoreCase)).ToList();
            var claimCount = byPriority.Count;
            var billedAmount = byPriority.Sum(d => d.TotalBilledAmount);
            var pctOfPortfolio = totalBilled > 0 ? (billedAmount / totalBilled) * 100m : 0m;
            return p with
            {
                ClaimCount = claimCount,
                BilledAmount = billedAmount,
                PctOfPortfolio = pctOfPortfolio
            };
        }).ToList();
    }

    private static IReadOnlyList<ContingencyFeeByAgeDto> EnrichContingencyWithUnderpayment(
        IReadOnlyList<ContingencyFeeByAgeDto> baseContingency,
        IReadOnlyList<ArAnalysisClaimDetail> claimDetails,
        DateTimeOffset uploadedAt)
    {
        if (baseContingency.Count == 0)
            return baseContingency;
        var underpaymentByTier = new decimal[4];
        foreach (var d in claimDetails)
        {
            var idx = GetAgeTierIndex(d.DateOfService, uploadedAt);
            underpaymentByTier[idx] += d.ClaimUnderpayment;
        }
        // Entries are matched to age tiers by position only: the first entry gets tier 0's
        // underpayment, and so on. Entries after the fourth get 0. The meaning of each amount
        // therefore depends on the incoming list following the same young-to-old order.
        return baseContingency.Select((c, i) =>
        {
            var amount = i < underpaymentByTier.Length ? underpaymentByTier[i] : 0m;
            return c with { UnderpaymentAmount = amount };
        }).ToList();
    }

    /// <summary>
    /// Dates that fail to parse fall into index 3, the oldest tier. Age is the elapsed days divided
    /// by 365.25. For example, 400 days gives about 1.095 years, which is index 1. Dates after the
    /// reference give a negative age and land in index 0.
    /// </summary>
    private static int GetAgeTierIndex(string dosString, DateTimeOffset reference)
    {
        // DateTime.TryParse uses the current culture. The parsed value usually has an unspecified
        // kind, which ToUniversalTime treats as local time before the subtraction.
        if (!DateTime.TryParse(dosString, out var dos))
            return 3;
        var referenceUtc = reference.UtcDateTime;
        var ageYears = (referenceUtc - dos.ToUniversalTime()).TotalDays / 365.25;
        if (ageYears < 1)
            return 0;
        if (ageYears < 2)
            return 1;
        if (ageYears < 3)
            return 2;
        return 3;
    }

    private const string AccentBlue = "#0066CC";
    private const string AccentBlueLight = "#E8F1FB";
    private const string HeaderBg = "#0066CC";
    private const string SectionBandBg = "#1F3A5F";
    private const string TableHeaderBg = "#D9E1F2";
    private const string ZebraRowBg = "#F8FAFC";
    private const string BorderGrey = "#CBD5E1";
    /// <summary>
    /// The currency format shows negative amounts in red with a leading minus sign. The percent
    /// format multiplies by 100 when displayed, which suits fraction-style values such as the
    /// patient ratios.
    /// </summary>
    private const string CurrencyFormat = "$#,##0.00;[Red]-$#,##0.00";
    private const string IntegerFormat = "#,##0";
    private const string PercentFormat = "0.00%";
}
