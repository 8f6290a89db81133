namespace MeldaLix.Domain.Enums;

public enum MerCalculationScope
{
    ServicesOnly,
    ServicesToSubscribers,
    // The values the settings import template lists.
    None,
    NoPayDenialOnly,
    FullMer
}
