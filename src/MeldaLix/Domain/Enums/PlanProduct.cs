namespace MeldaLix.Domain.Enums;

/// <summary>Plan product as listed in the Plans template.</summary>
public enum PlanProduct
{
    Individual,
    Group,
    PartA,
    PartB,
    PartC,
    PartD,
    Champus,
    Champva,
    NotApplicable
}
