/*
 * Builds the A/R analysis report for one session. It loads the session (with its user), the
 * session's claim details and their line details read-only, then computes money totals in memory.
 * Persisted JSON columns are parsed, and some of the parsed sections are enriched with the loaded
 * claims. One recovery rate, derived from billed and insurance-paid amounts, drives the recovery
 * projection, the unpaid contingency fee and the aging buckets, so it is computed before any of
 * them.
 */
#nullable disable
using System.Text.Json;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisReportService : IArAnalysisReportService
{
    /// <summary>
    /// Returns null only when no session has the given id; otherwise every section is built from
    /// that session's rows, and a session with no claims yields zero totals.
    /// </summary>
    public async Task<ArAnalysisReportDto?> GetArAnalysisReportAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Read-only query; User is included so the report can show the uploader's user name
        // instead of the raw id.
        var session = await _context.ARAnalysisSessions
            .AsNoTracking()
            .Include(s => s.User)
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);

        // Stops before any claim queries run, so an unknown id costs a single lookup.
        if (session is null)
            return null;

        var pmSourceFileNames = ParsePmSourceFilesJson(session.PmSourceFilesJson);

        // When the User navigation is null, UploadedBy falls back to the UploadedByUserId value as
        // text.
        var summary = new ArAnalysisSummaryDto(
            SessionName: session.SessionName,
            PracticeName: session.PracticeName,
            UploadedBy: session.User?.UserName ?? session.UploadedByUserId.ToString(),
            UploadedAt: session.UploadedAt,
            SourceType: session.SourceType.ToString(),
            IntakeTemplateFile: session.IntakeFileName,
            PmSourceFileNames: pmSourceFileNames,
            TotalRows: session.TotalRowCount);

        var claimCategoryBreakdown = ParseClaimCategoryBreakdownJson(session.ClaimCategoryBreakdownJson);
        var underpaymentByPriority = ParseUnderpaymentByPriorityJson(session.UnderpaymentByPriorityJson);
        var contingencyFeeByAge = ParseContingencyFeeScheduleJson(session.ContingencyFeeScheduleJson);

        // Loaded once and reused for all claim-level sums, breakdown enrichment, patient A/R,
        // recovery and aging below.
        var claimDetails = await _context.ArAnalysisClaimDetails
            .AsNoTracking()
            .Where(d => d.ArAnalysisSessionId == sessionId)
            .ToListAsync(cancellationToken);

        var totalBilledAmount = claimDetails.Sum(d => d.TotalBilledAmount);
        var totalInsurancePayment = claimDetails.Sum(d => d.TotalInsurancePayment);
        var totalClaimMerFs = claimDetails.Sum(d => d.ClaimMerFs);
        var totalClaimMerAllowed = claimDetails.Sum(d => d.ClaimMerAllowed);
        // A claim with no OON-adjusted value counts as zero in this total.
        var totalClaimMerOonAllowed = claimDetails.Sum(d => d.ClaimMerOonAdjusted ?? 0m);

        // Lines are selected through their parent claim's session id, so they cover the same
        // claims as claimDetails.
        var lineDetails = await _context.ArAnalysisClaimLineDetails
            .AsNoTracking()
            .Where(l => l.ClaimDetail.ArAnalysisSessionId == sessionId)
            .ToListAsync(cancellationToken);

        // A line with no OON underpayment counts as zero in the OON total.
        var totalCptUnderpaymentFs = lineDetails.Sum(l => l.CptUnderpaymentFs);
        var totalCptUnderpaymentAllowed = lineDetails.Sum(l => l.CptUnderpaymentAllowed);
        var totalCptUnderpaymentOon = lineDetails.Sum(l => l.CptUnderpaymentOon ?? 0m);

        // Build no-pay / denial summary from claim line details.
        var noPayDenialSummary = new NoPayDenialSummaryDto(
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.FullOutstanding),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.FullyDenied),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.PatientResponsibility),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.Contractual),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.Adjusted),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.Paid),
            CountClaimsInDenialCategory(lineDetails, NoPayDenialCategory.Mixed),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.FullOutstanding),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.FullyDenied),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.PatientResponsibility),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.Contractual),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.Adjusted),
            CountLinesInDenialCategory(lineDetails, NoPayDenialCategory.Paid),
            SumBilledInDenialCategory(lineDetails, NoPayDenialCategory.FullOutstanding),
            SumBilledInDenialCategory(lineDetails, NoPayDenialCategory.FullyDenied),
            SumBilledInDenialCategory(lineDetails, NoPayDenialCategory.PatientResponsibility),
            SumBilledInDenialCategory(lineDetails, NoPayDenialCategory.Contractual),
            SumBilledInDenialCategory(lineDetails, NoPayDenialCategory.Mixed));

        // Deserialize persisted resolution-summary JSON.
        var resolutionSummary = ParseResolutionSummaryJson(session.ResolutionSummaryJson);

        // Patient A/R comes only from claim-level rows, not from the line details.
        var patientArSummary = BuildPatientArSummary(claimDetails);

        // Each enrichment receives the parsed section plus the loaded claims, and its result
        // replaces the parsed value; the breakdown and priority sections also get the overall
        // billed total.
        claimCategoryBreakdown = EnrichBreakdownWithAmounts(claimCategoryBreakdown, claimDetails, totalBilledAmount);

        // The contingency section is enriched against the upload date, not the current date.
        contingencyFeeByAge = EnrichContingencyWithUnderpayment(contingencyFeeByAge, claimDetails, session.UploadedAt);

        underpaymentByPriority = EnrichPriorityWithAmounts(underpaymentByPriority, claimDetails, totalBilledAmount);

        // Recovery projection: projected = claim-level underpayment × recoveryRate.
        // The recovery rate leaves out claims older than three years before the upload date.
        var totalClaimUnderpayment = claimDetails.Sum(c => c.ClaimUnderpayment);
        // The cutoff is three years before the upload time in UTC; claims the classifier marks as
        // high-charged balance against this cutoff are left out of the rate.
        var hcrCutoff = session.UploadedAt.UtcDateTime.AddYears(-3);
        var nonHcrClaims = claimDetails
            .Where(c => !ArAnalysisCategoryClassifier.IsHighChargedBalance(c, hcrCutoff))
            .ToList();
        var nonHcrClaimsTotalBilled = nonHcrClaims.Sum(c => c.TotalBilledAmount);
        var nonHcrClaimsTotalInsurance = nonHcrClaims.Sum(c => c.TotalInsurancePayment);
        // Example: non-excluded claims billed 10,000 with 4,000 paid give a rate of 0.4. If their
        // billed sum is zero, the rate falls back to the ratio over all claims, and it is zero
        // when nothing was billed at all, so no division by zero occurs.
        var recoveryRate = nonHcrClaimsTotalBilled > decimal.Zero
            ? nonHcrClaimsTotalInsurance / nonHcrClaimsTotalBilled
            : (totalBilledAmount > decimal.Zero
                ? totalInsurancePayment / totalBilledAmount
                : decimal.Zero);
        // The percent form of the rate is passed to the aging buckets; the fractional form is used
        // for the amounts.
        var recoveryRatePct = recoveryRate * 100m;
        // Continuing the example, an underpayment of 2,500 projects 2,500 × 0.4 = 1,000.
        var recoveryProjectedAmount = totalClaimUnderpayment * recoveryRate;
        // With 20,000 billed overall, the underpayment is 2,500 / 20,000 × 100 = 12.5 percent.
        var totalUnderpaymentPercent = totalBilledAmount > decimal.Zero
            ? totalClaimUnderpayment / totalBilledAmount * 100m
            : decimal.Zero;
        // The projected share is 1,000 / 20,000 × 100 = 5 percent, and zero when nothing was
        // billed.
        var projectedRecoveryPercent = totalBilledAmount > decimal.Zero
            ? recoveryProjectedAmount / totalBilledAmount * 100m
            : decimal.Zero;
        var recoveryProjectionSummary = new RecoveryProjectionSummaryDto(
            MaxPotentialRecovery: totalClaimUnderpayment,
            RiskAdjustedRecovery: recoveryProjectedAmount,
            HistoricalCollectionRatePct: recoveryRatePct,
            TotalUnderpaymentPercent: totalUnderpaymentPercent,
            AdjustedRecoveryPct: projectedRecoveryPercent);

        // Unpaid contingency fee: projected_contingency × recoveryRate.
        var totalContingencyFee = claimDetails.Sum(d => d.ContingencyFeeAmount);
        // For example, a contingency total of 3,000 at a rate of 0.4 leaves 1,200 unpaid.
        var unpaidContingencyFee = totalContingencyFee * recoveryRate;

        // A/R aging buckets by claim date (UploadedAt as analysis anchor).
        var arAgingBuckets = BuildArAgingBuckets(claimDetails, session.UploadedAt, recoveryRatePct);

        // The prior estimation depends only on the session row, not on the loaded claims.
        var priorEstimation = BuildPriorEstimation(session);

        // Session counts that were never stored (null) are reported as zero.
        return new ArAnalysisReportDto(
            summary,
            session.ClaimsPassedCount ?? 0,
            totalClaimUnderpayment,
            recoveryProjectedAmount,
            claimCategoryBreakdown,
            underpaymentByPriority,
            recoveryProjectionSummary,
            contingencyFeeByAge,
            session.UnderbilledClaimCount ?? 0,
            session.TotalUnderbilledAmount ?? 0,
            totalBilledAmount,
            totalInsurancePayment,
            totalClaimMerFs,
            totalClaimMerAllowed,
            totalClaimMerOonAllowed,
            totalCptUnderpaymentFs,
            totalCptUnderpaymentAllowed,
            totalCptUnderpaymentOon,
            noPayDenialSummary,
            patientArSummary,
            arAgingBuckets,
            totalContingencyFee,
            unpaidContingencyFee,
            resolutionSummary)
        {
            PriorEstimation = priorEstimation,
        };
    }

    /// <summary>Number of distinct claims with at least one line in the category.</summary>
    private static int CountClaimsInDenialCategory(List<ArAnalysisClaimLineDetail> lines, NoPayDenialCategory category) =>
        lines.Where(l => l.NoPayDenialCategory == category).Select(l => l.ClaimDetailId).Distinct().Count();

    /// <summary>Number of lines in the category.</summary>
    private static int CountLinesInDenialCategory(List<ArAnalysisClaimLineDetail> lines, NoPayDenialCategory category) =>
        lines.Count(l => l.NoPayDenialCategory == category);

    /// <summary>Billed amount of the lines in the category.</summary>
    private static decimal SumBilledInDenialCategory(List<ArAnalysisClaimLineDetail> lines, NoPayDenialCategory category) =>
        lines.Where(l => l.NoPayDenialCategory == category).Sum(l => l.BilledAmount);
}
