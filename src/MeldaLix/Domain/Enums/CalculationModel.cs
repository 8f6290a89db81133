namespace MeldaLix.Domain.Enums;

public enum CalculationModel
{
    Direct,
    OacfMultiplier
}
