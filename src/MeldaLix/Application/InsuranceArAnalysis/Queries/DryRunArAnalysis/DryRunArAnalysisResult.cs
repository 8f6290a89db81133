namespace MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

/// <summary>Issues a pipeline run of the session's intake is predicted to meet. AffectedClaimCount sums the groups' counts.</summary>
public record DryRunArAnalysisResult(
    Guid SessionId,
    int TotalClaims,
    int AffectedClaimCount,
    bool HasBlockers,
    IReadOnlyList<DryRunIssueGroup> IssueGroups);
