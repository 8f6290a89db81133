namespace MeldaLix.Application.Common.Interfaces;

/// <summary>HistoricalCollectionRatePct and the percentages are on a 0-100 scale.</summary>
public record RecoveryProjectionSummaryDto(
    decimal MaxPotentialRecovery,
    decimal RiskAdjustedRecovery,
    decimal? HistoricalCollectionRatePct,
    decimal TotalUnderpaymentPercent,
    decimal AdjustedRecoveryPct);
