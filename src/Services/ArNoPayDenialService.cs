/*
 * Gives each CPT line of a claim a no-pay category, then rolls those line categories up into one
 * category for the claim. ComputeForClaim runs ClassifyLine on every line in input order and keeps
 * the per-line results next to the claim result. ClassifyLine compares billed, paid, balance,
 * adjustment, patient-responsibility and write-off amounts, and checks whether a payment date is
 * present. AreEqual supplies the half-cent tolerance used for amount matches.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Enums;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Classifies a claim's no-pay shape. Pure / deterministic.
/// </summary>
public class ArNoPayDenialService : IArNoPayDenialService
{
    public ArClaimNoPayDenialResult ComputeForClaim(IReadOnlyList<ArCptLineNoPayDenialInput> cptLines)
    {
        // A null or empty list gives NotApplicable with an empty per-line list.
        if (cptLines == null || cptLines.Count == 0)
            return new ArClaimNoPayDenialResult(NoPayDenialCategory.NotApplicable, Array.Empty<ArCptLineNoPayDenialResult>());

        var perLine = new List<ArCptLineNoPayDenialResult>(cptLines.Count);
        foreach (var line in cptLines)
        {
            perLine.Add(new ArCptLineNoPayDenialResult(ClassifyLine(line)));
        }

        NoPayDenialCategory claimCategory;
        // One Paid line makes the whole claim Paid, whatever the other lines are.
        if (perLine.Any(r => r.Category == NoPayDenialCategory.Paid))
        {
            claimCategory = NoPayDenialCategory.Paid;
        }
        else if (perLine.Any(r => r.Category == NoPayDenialCategory.Adjusted)
            && perLine.Any(r => r.Category is NoPayDenialCategory.FullOutstanding
                or NoPayDenialCategory.FullyDenied
                or NoPayDenialCategory.PatientResponsibility
                or NoPayDenialCategory.Contractual))
        {
            // Adjusted together with any unpaid category gives Mixed. Adjusted with only
            // NotApplicable lines falls through to the next branch.
            claimCategory = NoPayDenialCategory.Mixed;
        }
        else
        {
            var distinct = perLine
                .Select(r => r.Category)
                .Distinct()
                .ToList();
            // The claim takes a category only when every line shares it. For example, FullyDenied
            // plus Contractual gives NotApplicable.
            claimCategory = distinct.Count == 1 && distinct[0] != NoPayDenialCategory.NotApplicable
                ? distinct[0]
                : NoPayDenialCategory.NotApplicable;
        }

        return new ArClaimNoPayDenialResult(claimCategory, perLine);
    }

    private static NoPayDenialCategory ClassifyLine(ArCptLineNoPayDenialInput line)
    {
        decimal billed = line.BilledAmount;
        decimal paid = line.InsurancePayment;
        decimal ins = line.InsuranceBalance.GetValueOrDefault();
        decimal adj = line.AdjustmentAmount.GetValueOrDefault();
        decimal pt = line.PatientResponsibility.GetValueOrDefault();
        decimal wo = line.InsuranceWriteOff.GetValueOrDefault();
        bool hasPayDate = !string.IsNullOrWhiteSpace(line.InsurancePaymentDate);

        // The checks run in order and the first match wins.
        if (paid > 0 && ins > 0 && hasPayDate)
            return NoPayDenialCategory.Paid;
        // Example: billed 100, adjustment 30, patient 20 and paid 50 sum to 100, so the line is
        // Adjusted.
        if (paid > 0 && ins == 0 && hasPayDate && AreEqual(billed, adj + pt + paid))
            return NoPayDenialCategory.Adjusted;
        if (paid == 0 && AreEqual(ins, billed) && !hasPayDate)
            return NoPayDenialCategory.FullOutstanding;
        if (paid == 0 && AreEqual(adj, billed) && pt == 0 && ins == 0 && wo == 0 && hasPayDate)
            return NoPayDenialCategory.FullyDenied;
        if (paid == 0 && ins == 0 && AreEqual(pt, billed) && adj == 0 && wo == 0 && hasPayDate)
            return NoPayDenialCategory.PatientResponsibility;
        // Unlike the branches above it, Contractual ignores the payment date and the adjustment
        // amount.
        if (paid == 0 && pt == 0 && ins == 0 && AreEqual(wo, billed))
            return NoPayDenialCategory.Contractual;

        return NoPayDenialCategory.NotApplicable;
    }

    /// <summary>
    /// Differences under half a cent count as equal: 100.004 matches 100.00, but 100.005 does not.
    /// </summary>
    private static bool AreEqual(decimal a, decimal b) => Math.Abs(a - b) < 0.005m;
}
