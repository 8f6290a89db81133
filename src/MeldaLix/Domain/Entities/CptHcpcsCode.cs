/*
 * A CPT/HCPCS code entry with short and optional long descriptions, code type, add-on flag,
 * optional effective dates and active flag.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class CptHcpcsCode
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string? LongDescription { get; set; }
    public CptHcpcsCodeType CodeType { get; set; }
    public bool IsAddOn { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
