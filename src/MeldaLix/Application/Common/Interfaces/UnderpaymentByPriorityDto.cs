/*
 * Underpayment, claim count and billed total of one priority, with portfolio share.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record UnderpaymentByPriorityDto(
    string Priority,
    decimal Amount,
    int ClaimCount,
    decimal BilledAmount,
    decimal PctOfPortfolio);
