namespace MeldaLix.Domain.Enums;

public enum CalculationModel
{
    Direct,
    OacfMultiplier,
    // The values the settings import template lists.
    DirectFee,
    RvFactor
}
