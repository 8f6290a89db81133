/*
 * Places one CPT/HCPCS code in a named procedure group at a sort position, with an optional
 * effective period and an active flag.
 */
namespace MeldaLix.Domain.Entities;

public class ProcedureGroupingRule
{
    public Guid Id { get; set; }
    public string GroupCode { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string CptHcpcsCode { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
