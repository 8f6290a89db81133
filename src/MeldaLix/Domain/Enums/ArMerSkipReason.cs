namespace MeldaLix.Domain.Enums;

/// <summary>Why the MER calculation skipped or degraded a claim, line or modifier.</summary>
public enum ArMerSkipReason
{
    NoMatchingApplicabilityRule,
    ApplicabilityRuleMissingMerFsAssignment,
    CptNotInFeeSchedule,
    Mode2CptNotInCustomFeeSchedule,
    UnknownFinancialModifier,
    CptNotInCptHcpcsCatalog,
    PrimaryFeeScheduleInactiveForState
}
