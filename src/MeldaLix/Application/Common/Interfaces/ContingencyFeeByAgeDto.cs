/*
 * Holds one age band's contingency fee percentage, fee amount and underpayment.
 */
namespace MeldaLix.Application.Common.Interfaces;

public record ContingencyFeeByAgeDto(
    string AgeBand,
    decimal FeePct,
    decimal Amount,
    decimal UnderpaymentAmount);
