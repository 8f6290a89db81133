namespace MeldaLix.Domain.Enums;

public enum ApplicabilityFeeScheduleApplied
{
    EzLocal,
    Ucr,
    Medicare,
    MedicareCapped
}
