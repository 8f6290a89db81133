/*
 * Kind of payer. ArMerCalculationService treats a missing type as Insurance.
 */
namespace MeldaLix.Domain.Enums;

public enum PayerEntityType
{
    Insurance,
    Attorney,
    Employer,
    Other
}
