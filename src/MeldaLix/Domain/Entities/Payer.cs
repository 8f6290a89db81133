/*
 * A payer of one organization: name, aliases, entity type, optional insurance sub-category and
 * status, with its addresses, phones, emails and plans as child collections.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

public class Payer
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string PayerName { get; set; } = string.Empty;
    public string? Aliases { get; set; }
    public PayerEntityType EntityType { get; set; }
    /// <summary>
    /// Takes PlanCategory values, and is null when no sub-category is set.
    /// </summary>
    public PlanCategory? InsuranceSubCategory { get; set; }
    public PayerStatus Status { get; set; }
    public ICollection<PayerAddress> PayerAddresses { get; set; } = new List<PayerAddress>();
    public ICollection<PayerPhone> PayerPhones { get; set; } = new List<PayerPhone>();
    public ICollection<PayerEmail> PayerEmails { get; set; } = new List<PayerEmail>();
    public ICollection<Plan> Plans { get; set; } = new List<Plan>();
}
