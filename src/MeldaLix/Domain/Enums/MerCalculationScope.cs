namespace MeldaLix.Domain.Enums;

public enum MerCalculationScope
{
    ServicesOnly,
    ServicesToSubscribers
}
