namespace MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

/// <summary>One affected claim or line of a dry-run issue.</summary>
public record DryRunIssueDetail(
    string ClientClaimId,
    string? CptCode,
    string? Modifier,
    string? PayerName,
    string? PlanName,
    string? RenderingProviderName,
    string Message);
