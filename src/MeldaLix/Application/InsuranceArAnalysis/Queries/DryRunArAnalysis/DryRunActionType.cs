namespace MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

/// <summary>What the user should do about a dry-run issue.</summary>
public enum DryRunActionType
{
    NavigateToSettings,
    FixIntake,
    AutoResolves
}
