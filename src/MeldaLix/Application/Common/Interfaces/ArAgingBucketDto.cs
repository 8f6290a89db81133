/*
 * Holds one age tier's claim count with its billed, underpayment and recovery amounts.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record ArAgingBucketDto(
    string AgeTier,
    int ClaimCount,
    decimal BilledAmount,
    decimal UnderpaymentAmount,
    decimal MaxRecoveryAmount,
    decimal AdjustedRecoveryAmount);
