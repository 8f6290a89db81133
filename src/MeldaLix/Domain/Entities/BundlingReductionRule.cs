/*
 * Defines a reduction between a primary and a secondary CPT code: its factor, whether modifier 59
 * overrides it, its rule type, an optional effective date window and an active flag.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class BundlingReductionRule
{
    public Guid Id { get; set; }
    public string PrimaryCptCode { get; set; } = string.Empty;
    public string SecondaryCptCode { get; set; } = string.Empty;
    public decimal ReductionFactor { get; set; }
    public bool Modifier59Override { get; set; }
    public BundlingReductionRuleType RuleType { get; set; }
    public string? RuleName { get; set; }
    public DateTime? EffectiveStartDate { get; set; }
    public DateTime? EffectiveEndDate { get; set; }
    public bool IsActive { get; set; }
}
