namespace MeldaLix.Domain.Enums;

/// <summary>Funding of a commercial plan, as listed in the Plans template.</summary>
public enum PlanFunding
{
    FullyInsured,
    SelfFunded
}
