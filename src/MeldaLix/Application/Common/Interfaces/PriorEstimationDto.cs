/*
 * A recovery estimate snapshot: optional collection rate, max and low recovery, company revenue
 * and contingency fee tiers.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record PriorEstimationDto(
    DateTimeOffset EstimatedAt,
    decimal? EstimatedCollectionRatePct,
    decimal ExpectedMaxRecovery,
    decimal ExpectedLowRecovery,
    decimal CompanyMaxServiceRevenue,
    decimal CompanyAdjustedServiceRevenue,
    IReadOnlyList<PriorEstimationTierDto> ContingencyFees);
