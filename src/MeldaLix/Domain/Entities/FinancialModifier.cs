/*
 * A modifier code with a fee factor. ArMerCalculationService multiplies a line's factor by it when
 * the row is active and effective on the service date.
 */
namespace MeldaLix.Domain.Entities;

public class FinancialModifier
{
    public Guid Id { get; set; }
    public string ModifierCode { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    public string? Description { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
