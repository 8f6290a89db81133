namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Amounts of one service line, as read from the intake, for the no-pay/denial classification.</summary>
public record ArCptLineNoPayDenialInput(
    decimal BilledAmount,
    decimal InsurancePayment,
    decimal? InsuranceBalance,
    decimal? AdjustmentAmount,
    decimal? PatientResponsibility,
    decimal? InsuranceWriteOff,
    string? InsurancePaymentDate);
