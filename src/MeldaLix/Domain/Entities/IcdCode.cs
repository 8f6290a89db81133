/*
 * An ICD code entry with its description, version, billable flag, optional effective date range
 * and active flag.
 */
namespace MeldaLix.Domain.Entities;

public class IcdCode
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool IsBillable { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
