namespace MeldaLix.Domain.Enums;

/// <summary>Pipeline stages in run order; persisted as int in ARAnalysisStageSummaries, so values must stay fixed.</summary>
public enum ArAnalysisPipelineStage
{
    IntakeValidation,
    ConflictResolution,
    PayerValidation,
    PlanValidation,
    ProviderParticipation,
    FacilityParticipation,
    CategorizationGuard,
    ValueCalculationGuard,
    UnderpaymentGuard,
    ContingencyRecovery
}
