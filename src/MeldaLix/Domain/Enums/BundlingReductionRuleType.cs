namespace MeldaLix.Domain.Enums;

public enum BundlingReductionRuleType
{
    Bundle,
    Reduce
}
