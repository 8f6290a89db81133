/*
 * Severity of a dry-run issue group, rising from informational to blocking.
 */
namespace MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;

public enum DryRunIssueSeverity
{
    Info,
    Warning,
    Blocker
}
