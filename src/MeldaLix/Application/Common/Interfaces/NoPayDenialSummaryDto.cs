namespace MeldaLix.Application.Common.Interfaces;

/// <summary>Claim counts, line counts and billed amounts per no-pay / denial category.</summary>
public record NoPayDenialSummaryDto(
    int UnpaidClaimCount,
    int DeniedAdjustedOffClaimCount,
    int DeniedPRClaimCount,
    int DeniedWriteOffClaimCount,
    int FinalizedClaimCount,
    int PartiallyPaidClaimCount,
    int MixedClaimCount,
    int UnpaidLineCount,
    int DeniedAdjustedOffLineCount,
    int DeniedPRLineCount,
    int DeniedWriteOffLineCount,
    int FinalizedLineCount,
    int PartiallyPaidLineCount,
    decimal UnpaidClaimAmount,
    decimal DeniedAdjustedOffClaimAmount,
    decimal DeniedPRClaimAmount,
    decimal DeniedWriteOffClaimAmount,
    decimal MixedClaimAmount);
