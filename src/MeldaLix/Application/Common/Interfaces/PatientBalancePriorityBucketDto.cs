/*
 * One priority tier of open patient balances, with its portfolio share.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record PatientBalancePriorityBucketDto(
    string Tier,
    int ClaimCount,
    decimal OpenBalanceAmount,
    decimal PortfolioPercent);
