namespace MeldaLix.Application.Common.Models;

/// <summary>Claim counts of one validation step.</summary>
public record StepResolutionSummary(int ClaimsAnalyzed, int ClaimsPending, int ClaimsResolved, int ClaimsExcluded, int ClaimsProceeding);
