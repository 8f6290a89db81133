/*
 * An NDC code entry with its description, optional package size and unit of measure, optional
 * effective dates and an active flag.
 */
namespace MeldaLix.Domain.Entities;

public class NdcCode
{
    public Guid Id { get; set; }
    public string NdcCodeValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? PackageSize { get; set; }
    public string? UnitOfMeasure { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
