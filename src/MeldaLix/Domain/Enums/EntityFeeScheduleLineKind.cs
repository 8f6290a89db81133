namespace MeldaLix.Domain.Enums;

/// <summary>Which side of an entity fee schedule a custom line prices; stored as an integer.</summary>
public enum EntityFeeScheduleLineKind
{
    Billable,
    Expected
}
