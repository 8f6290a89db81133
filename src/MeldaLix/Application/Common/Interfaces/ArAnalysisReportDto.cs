/*
 * Carries the full AR analysis report as one immutable record. It holds portfolio totals, then MER
 * and underpayment totals under the fee-schedule, allowed and out-of-network bases, then
 * breakdowns by category, priority, age and resolution. Its nullable members may be absent from a
 * report.
 */
using MeldaLix.Application.Common.Models;

namespace MeldaLix.Application.Common.Interfaces;

public record ArAnalysisReportDto(
    ArAnalysisSummaryDto AnalysisSummary,
    int TotalClaimsAnalyzed,
    decimal TotalClaimUnderpayment,
    decimal RecoveryProjectedAmount,
    IReadOnlyList<ClaimCategoryBreakdownDto> ClaimCategorisationBreakdown,
    IReadOnlyList<UnderpaymentByPriorityDto>? UnderpaymentByPriority,
    RecoveryProjectionSummaryDto RecoveryProjectionSummary,
    IReadOnlyList<ContingencyFeeByAgeDto> ContingencyFeeByAge,
    int UnderbilledClaimCount,
    decimal TotalUnderbilledAmount,
    decimal TotalBilledAmount,
    decimal TotalPaidAmount,
    decimal TotalMerFs,
    decimal TotalMerAllowed,
    decimal TotalMerOonAdjusted,
    decimal TotalUnderpaymentFs,
    decimal TotalUnderpaymentAllowed,
    decimal TotalUnderpaymentOon,
    NoPayDenialSummaryDto? NoPayDenialSummary,
    PatientArSummaryDto? PatientArSummary,
    IReadOnlyList<ArAgingBucketDto>? ArAgingBuckets,
    decimal MaxRecoveryServiceRevenue,
    decimal AdjustedRecoveryServiceRevenue,
    ResolutionSummaryDto? ResolutionSummary)
{
    /// <summary>
    /// It sits outside the positional constructor, so it is set through an object initializer and
    /// otherwise stays null.
    /// </summary>
    public PriorEstimationDto? PriorEstimation { get; init; }
}
