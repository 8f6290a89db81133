namespace MeldaLix.Domain.Enums;

public enum ApplicabilityFeeScheduleApplied
{
    EzLocal,
    Ucr,
    Medicare,
    MedicareCapped,
    // The values the settings import template lists.
    MedicareMultiplier,
    Mva,
    Wc
}
