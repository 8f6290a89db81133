namespace MeldaLix.Application.Common.Interfaces;

/// <summary>The ratios are fractions of total patient responsibility; null when that total is 0.</summary>
public record PatientArSummaryDto(
    decimal TotalPatientResponsibility,
    decimal TotalPatientPaid,
    decimal TotalOpenPatientBalance,
    decimal TotalPatientWriteOff,
    decimal TotalPaidToMember,
    int PtmClaimCount,
    decimal? PatientCollectionRatio,
    decimal? PatientOutstandingRatio,
    decimal? PatientWriteOffRatio,
    IReadOnlyList<PatientBalancePriorityBucketDto> BalancePriorityDistribution);
