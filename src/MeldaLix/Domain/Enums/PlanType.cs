namespace MeldaLix.Domain.Enums;

/// <summary>Plan type; the values of the Plans template plus those the code names.</summary>
public enum PlanType
{
    Hmo,
    Ppo,
    Epo,
    Pos,
    Traditional,
    ManagedCare,
    Prime,
    Select,
    MedicarePartD,
    NotApplicable,
    Other
}
