/*
 * Stores one claim's result within a session: identifying fields, intake money totals, payer and
 * plan categorization, and the computed MER, underpayment, underbilling, denial category, priority
 * tier and contingency fee. Its service lines hang off LineDetails.
 */
using MeldaLix.Domain.Enums;

namespace MeldaLix.Domain.Entities;

/// <summary>Per-claim result of an AR analysis session, with its service lines.</summary>
public class ArAnalysisClaimDetail
{
    public Guid Id { get; set; }
    public Guid ArAnalysisSessionId { get; set; }
    /// <summary>
    /// Stored on the claim itself, alongside the session id.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string ClientClaimId { get; set; } = string.Empty;
    public int SourceRowIndex { get; set; }
    public int ServiceLineCount { get; set; }
    public string DateOfService { get; set; } = string.Empty;
    public string PayerName { get; set; } = string.Empty;
    public string? PlanName { get; set; }
    public string RenderingProviderName { get; set; } = string.Empty;
    public bool ResponsibleIsSecondary { get; set; }

    /// <summary>
    /// Billed and insurance payment are required, while the other totals are nullable, so a missing
    /// intake value stays distinct from 0.
    /// </summary>
    public decimal TotalBilledAmount { get; set; }
    public decimal TotalInsurancePayment { get; set; }
    public decimal? TotalAllowedAmount { get; set; }
    public decimal? TotalAdjustmentAmount { get; set; }
    public decimal? TotalInsuranceWriteOff { get; set; }
    public decimal? TotalInsuranceBalanceAmount { get; set; }
    public decimal? TotalPatientResponsibility { get; set; }
    public decimal? TotalPatientPayment { get; set; }
    public decimal? TotalPatientWriteOff { get; set; }
    public decimal? TotalPatientBalance { get; set; }
    public decimal? TotalPaidToMember { get; set; }

    public string? PayerEntityType { get; set; }
    public string? PlanCategory { get; set; }
    public string? CommercialSubCategory { get; set; }
    public string? ServiceType { get; set; }

    public bool IsMerApplicable { get; set; }
    public decimal ClaimMerFs { get; set; }
    public decimal ClaimMerAllowed { get; set; }
    /// <summary>
    /// Only the OON-adjusted MER is nullable; the FS and allowed MER values default to 0.
    /// </summary>
    public decimal? ClaimMerOonAdjusted { get; set; }
    public decimal ClaimUnderpayment { get; set; }
    public bool IsUnderbilled { get; set; }
    public decimal UnderbilledAmount { get; set; }
    public NoPayDenialCategory NoPayDenialCategory { get; set; }
    public string? PriorityTier { get; set; }
    public decimal ContingencyFeePct { get; set; }
    public decimal ContingencyFeeAmount { get; set; }

    /// <summary>
    /// Starts empty, so lines can be added without a null check.
    /// </summary>
    public ICollection<ArAnalysisClaimLineDetail> LineDetails { get; set; } = new List<ArAnalysisClaimLineDetail>();
}
