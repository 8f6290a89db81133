namespace MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

/// <summary>One kind of issue (e.g. "PAYER_NOT_FOUND") with up to 100 sample details.</summary>
public record DryRunIssueGroup(
    string Category,
    string Label,
    DryRunIssueSeverity Severity,
    int AffectedClaimCount,
    string Description,
    string SuggestedAction,
    DryRunActionType ActionType,
    IReadOnlyList<DryRunIssueDetail> SampleDetails);
