namespace MeldaLix.Domain.Enums;

/// <summary>Claims a session's custom fee-schedule lines apply to.</summary>
public enum CustomFeeScheduleScope
{
    AllClaims,
    CommercialIn
}
