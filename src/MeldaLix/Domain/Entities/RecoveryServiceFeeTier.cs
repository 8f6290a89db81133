namespace MeldaLix.Domain.Entities;

/// <summary>Recovery service fee percentage for claims aged FromMonths up to ToMonths (open-ended when null).</summary>
public class RecoveryServiceFeeTier
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Label { get; set; } = string.Empty;
    public int FromMonths { get; set; }
    public int? ToMonths { get; set; }
    public decimal FeePct { get; set; }
    public int SortOrder { get; set; }
}
