namespace MeldaLix.Domain.Enums;

public enum BundlingReductionRuleType
{
    Bundle,
    Reduce,
    // The values the settings import template lists.
    Bundling,
    Reduction
}
