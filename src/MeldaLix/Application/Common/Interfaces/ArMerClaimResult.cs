namespace MeldaLix.Application.Common.Interfaces;

/// <summary>MER values of one claim; LineResults[i] belongs to input line i.</summary>
public record ArMerClaimResult
{
    public decimal ClaimMerFs { get; init; }
    public decimal ClaimMerAllowed { get; init; }
    public decimal? ClaimMerOonPlanBenefitsAdjusted { get; init; }
    public decimal ClaimUnderpayment { get; init; }
    public bool IsUnderbilled { get; init; }
    public decimal UnderbilledAmount { get; init; }
    public IReadOnlyList<ArMerCptLineResult> LineResults { get; init; } = Array.Empty<ArMerCptLineResult>();
}
