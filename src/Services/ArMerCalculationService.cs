/*
 * Prices each CPT line of one claim and rolls the lines up into claim totals: fee-schedule value,
 * allowed value, the plan-adjusted value of OON claims, underpayment and underbilling.
 * CalculateMerForClaimAsync first reads the session to choose between the session's custom lines
 * and a rule and schedule resolved from BuildSelectionRequest. It then loads financial modifier
 * factors, procedure modifier codes and bundling rules once per claim. For each line it calls
 * PriceLineAsync for the unit fee and GetBundlingFactorAsync for the reduction. All skips pass
 * through one local function, which records each reason, CPT and modifier text at most once per
 * claim.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Computes a claim's MER values from the fee schedule the shared FeeScheduleSelectionService
/// resolves (or, in Mode 2 and Commercial IN Option 2, from the session's custom lines). Skips are
/// recorded into the pipeline's diagnostics; nothing is saved here.
/// </summary>
public class ArMerCalculationService : IArMerCalculationService
{
    /// <summary>
    /// Every query in this class uses AsNoTracking, so none of the rows it loads are tracked for
    /// saving.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Resolves the rule and schedule for standard pricing and finds schedule lines. Its static
    /// IsEffective also filters every dated settings table read here.
    /// </summary>
    private readonly FeeScheduleSelectionService _feeScheduleSelection;
    /// <summary>
    /// Receives skip entries only through the local Skip function in CalculateMerForClaimAsync.
    /// </summary>
    private readonly IArCalculationDiagnostics _diagnostics;

    public ArMerCalculationService(
        IApplicationDbContext context,
        FeeScheduleSelectionService feeScheduleSelection,
        IArCalculationDiagnostics diagnostics)
    {
        _context = context;
        _feeScheduleSelection = feeScheduleSelection;
        _diagnostics = diagnostics;
    }

    /// <summary>LineFactor scales the line's fees (an adopting schedule's multiplier); UnitFee is the line fee times it.</summary>
    private sealed record PricedLine(decimal UnitFee, decimal LineFactor, FeeScheduleLine? Line, string? ModifierInFee, string? FeeScheduleCode);

    /// <summary>
    /// Returns null for an empty claim or when standard pricing finds no schedule. Otherwise it
    /// returns one line result per input line, in input order, so LineResults[i] always belongs to
    /// cptLines[i].
    /// </summary>
    public async Task<ArMerClaimResult?> CalculateMerForClaimAsync(IReadOnlyList<ArMerCptLineInput> cptLines, ArMerClaimContext context, CancellationToken cancellationToken)
    {
        // An empty claim returns before any query runs or any diagnostic is recorded.
        if (cptLines.Count == 0) return null;
        // The same participation text feeds both the diagnostics and the selection request. OON
        // takes precedence when both flags are set, and a claim with neither flag is "NA".
        var participation = context.IsOon ? "OutOfNetwork" : context.IsCommercialIn ? "InNetwork" : "NA";
        // Keys of the diagnostics already recorded for this claim. Claim-level skips pass no line,
        // so their key is the reason followed by two empty parts.
        var logged = new HashSet<string>();
        void Skip(ArMerSkipReason reason, ArMerSkipImpact impact, ArMerCptLineInput? line, string message, string? action)
        {
            // HashSet.Add returns false for a repeated key, so two lines with the same CPT and the
            // same raw modifier text log a reason only once. Text such as "59,LT" and "LT 59"
            // still gives two keys.
            if (!logged.Add($"{reason}|{line?.CptHcpcs}|{line?.Modifiers}")) return;
            // Each entry carries the claim id, the payer type (Insurance when missing), plan
            // category, participation and service state from the captured context.
            _diagnostics.Record(new ArDiagnosticEntry
            {
                Reason = reason,
                Impact = impact,
                ClientClaimId = context.ClientClaimId,
                CptHcpcs = line?.CptHcpcs,
                Modifiers = line?.Modifiers,
                PayerEntityType = context.PayerEntityType ?? nameof(PayerEntityType.Insurance),
                PlanCategory = context.PlanCategory,
                ProviderParticipation = participation,
                ServiceState = context.State,
                Message = message,
                SuggestedAction = action
            });
        }

        // Mode 2 prices every claim from the session's custom schedule; Commercial IN Option 2
        // prices in-network commercial claims from theirs. Otherwise the rule's fee schedule does.
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .Where(s => s.Id == context.SessionId)
            .Select(s => new { s.FsApplicationMode, s.CommercialInStrategy })
            .FirstOrDefaultAsync(cancellationToken);
        // Mode 2 takes precedence: a Mode 2 session prices every claim from AllClaims lines.
        // Otherwise a Commercial IN claim in an Option 2 session uses CommercialIn lines. Null
        // means standard schedule pricing, which is also what a missing session gives.
        CustomFeeScheduleScope? customScope = session?.FsApplicationMode == FeeScheduleApplicationMode.CustomClientFeeSchedule ? CustomFeeScheduleScope.AllClaims
            : context.IsCommercialIn && session?.CommercialInStrategy == CommercialInStrategy.CustomFeeSchedule ? CustomFeeScheduleScope.CommercialIn
            : null;

        // Exactly one price source is filled: resolution for standard pricing, or customLines when
        // customScope is set. PriceLineAsync relies on this pairing.
        FeeScheduleSelectionService.FeeScheduleResolution? resolution = null;
        // Starts empty so that standard pricing still passes a non-null list.
        List<ArSessionCustomFeeScheduleLine> customLines = new();
        if (customScope != null)
        {
            // Only lines of the matching scope are loaded, so an Option 2 claim never sees
            // AllClaims lines. An empty result is not fatal; each line is then skipped as missing
            // from the custom schedule.
            customLines = await _context.ArSessionCustomFeeScheduleLines.AsNoTracking()
                .Where(l => l.ArAnalysisSessionId == context.SessionId && l.Scope == customScope)
                .ToListAsync(cancellationToken);
        }
        else
        {
            // Standard pricing: the shared selection service picks the rule and schedule for the
            // request that BuildSelectionRequest builds.
            resolution = await _feeScheduleSelection.ResolveAsync(BuildSelectionRequest(context, participation), cancellationToken);
            // A missing schedule stops the whole claim, because no line can be priced without one.
            if (resolution.Schedule == null)
            {
                // Any other skip reason is reported with the matched rule's set name and applied
                // schedule, so such a resolution must carry both its rule and its reason.
                if (resolution.SkipReason == ArMerSkipReason.NoMatchingApplicabilityRule)
                    Skip(ArMerSkipReason.NoMatchingApplicabilityRule, ArMerSkipImpact.Claim, null,
                        $"No active applicability rule matches payer type {context.PayerEntityType ?? "Insurance"}, plan category {context.PlanCategory}, participation {participation}.",
                        "Add an active Fee Schedule Applicability Rule for this payer type, plan category and participation.");
                else
                    Skip(resolution.SkipReason!.Value, ArMerSkipImpact.Claim, null,
                        $"Rule '{resolution.Rule!.RuleSetName}' resolves to {resolution.Rule.FeeScheduleApplied}, but no active fee schedule covers state {context.State}, ZIP {context.ZipCode}, date {context.ServiceDate:yyyy-MM-dd}.",
                        "Import a fee schedule of that category for the claim's state or locality (with its ZIP mapping), year and quarter.");
                // No partial result is produced; the caller gets null, as for an empty claim.
                return null;
            }
        }

        // The service date may be null and is passed as is to every IsEffective check below.
        var dos = context.ServiceDate;
        // Builds a case-insensitive map from the trimmed code to the factor of active rows
        // effective on the service date. Rows whose trimmed codes collide, such as "50 " and "50",
        // keep the factor of the first row returned.
        var financialModifiers = (await _context.FinancialModifiers.AsNoTracking().Where(m => m.IsActive).ToListAsync(cancellationToken))
            .Where(m => FeeScheduleSelectionService.IsEffective(m.EffectiveStartDate, m.EffectiveEndDate, dos))
            .GroupBy(m => m.ModifierCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Factor, StringComparer.OrdinalIgnoreCase);
        // Procedure modifiers (59, 76, ...) do not change the fee; billing modifiers and unknown
        // ones without a financial factor are counted as 1.00 and logged.
        var procedureModifiers = (await _context.Modifiers.AsNoTracking()
                .Where(m => m.IsActive && m.ModifierType == ModifierType.ProcedurePhysician)
                .Select(m => m.ModifierCode).ToListAsync(cancellationToken))
            .Select(c => c.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The claim's CPT codes. Only bundling rules whose primary and secondary codes both appear
        // on the claim are fetched.
        var claimCpts = cptLines.Select(l => l.CptHcpcs).ToList();
        // Activity and codes are filtered in the database, and effective dates are filtered in
        // memory after loading.
        var bundlingRules = (await _context.BundlingReductionRules.AsNoTracking()
                .Where(r => r.IsActive && claimCpts.Contains(r.PrimaryCptCode) && claimCpts.Contains(r.SecondaryCptCode))
                .ToListAsync(cancellationToken))
            .Where(r => FeeScheduleSelectionService.IsEffective(r.EffectiveStartDate, r.EffectiveEndDate, dos))
            .ToList();

        // The capacity equals the input count because each iteration adds exactly one result.
        var lineResults = new List<ArMerCptLineResult>(cptLines.Count);
        for (var i = 0; i < cptLines.Count; i++)
        {
            var input = cptLines[i];
            // Splits the modifiers into distinct codes. Only the first picks the priced line,
            // while all of them feed the factor.
            var modifiers = SplitModifiers(input.Modifiers);
            // For example, modifiers "26, 59" look for a line priced for 26, and 59 only affects
            // the factor.
            var priced = await PriceLineAsync(input, modifiers.FirstOrDefault(), context, customScope, customLines, resolution, cancellationToken);
            // An unpriced line still takes its slot, so claim sums and the index-based underbilled
            // total stay aligned with cptLines.
            if (priced == null)
            {
                // The Mode 2 reason is used only for AllClaims scope. Standard pricing and
                // Commercial IN custom pricing share the not-in-schedule reason.
                if (customScope == CustomFeeScheduleScope.AllClaims)
                    Skip(ArMerSkipReason.Mode2CptNotInCustomFeeSchedule, ArMerSkipImpact.CptLine, input,
                        $"CPT {input.CptHcpcs} has no row in the session's custom fee schedule. CPT line excluded — line MER = 0.",
                        "Add the CPT to the custom client fee schedule.");
                else
                    Skip(ArMerSkipReason.CptNotInFeeSchedule, ArMerSkipImpact.CptLine, input,
                        $"CPT {input.CptHcpcs} is not in fee schedule {resolution?.Schedule?.ScheduleCode ?? "(custom Commercial IN)"}. CPT line excluded — line MER = 0.",
                        "Add the CPT to the fee schedule's lines.");
                // Only the OON fields are set, to 0 on OON claims and null otherwise, matching how
                // priced lines fill them.
                lineResults.Add(new ArMerCptLineResult { CptMerOonPlanBenefitsAdjusted = context.IsOon ? 0m : null, CptUnderpaymentOon = context.IsOon ? 0m : null });
                continue;
            }

            // Factor = rule multiplier × commercial IN multiplier (Option 1) × financial modifiers × bundling.
            var factor = customScope == null ? (resolution!.Rule!.MultiplierPct ?? 1m) * (context.CommercialMultiplier ?? 1m) : 1m;
            // Each modifier either multiplies the factor by its financial factor, is ignored as a
            // procedure modifier, or is logged and counted as 1. For example, rule multiplier 1.5,
            // commercial multiplier 1 and a modifier factor of 0.5 give 0.75 before bundling.
            foreach (var modifier in modifiers)
            {
                // A modifier the schedule line itself is priced for is already in its fee.
                if (string.Equals(modifier, priced.ModifierInFee, StringComparison.OrdinalIgnoreCase)) continue;
                // A modifier already priced into the line's fee is skipped just above, so its
                // factor is never applied twice.
                if (financialModifiers.TryGetValue(modifier, out var modifierFactor))
                    factor *= modifierFactor;
                else if (!procedureModifiers.Contains(modifier))
                    Skip(ArMerSkipReason.UnknownFinancialModifier, ArMerSkipImpact.Modifier, input,
                        $"Modifier {modifier} on CPT {input.CptHcpcs} has no active financial modifier factor. Financial modifier treated as 1.00.",
                        "Add the modifier to Financial Modifiers if it changes the fee.");
            }
            // Bundling contributes one factor, the lowest applicable one, rather than a product of
            // all matching rules.
            factor *= await GetBundlingFactorAsync(input, i, modifiers, cptLines, bundlingRules, Skip, cancellationToken);

            // Rounded to cents after multiplying. For example, unit fee 100 × 2 units × 0.75 gives
            // 150.00.
            var merFs = Money(priced.UnitFee * input.Units * factor);
            // Expected allowed: the lesser of the fee-schedule value and the billed charge.
            var merAllowed = Math.Min(merFs, input.BilledAmount);
            // With the allowed value capped at the billed charge, MER 150 billed at 120 gives 120,
            // and OonBenefitsPct 0.7 then gives Money(84) = 84.00.
            decimal? merOon = context.IsOon ? Money(merAllowed * context.OonBenefitsPct) : null;
            // The percentiles are scaled like the fee, so they compare with it.
            decimal? Percentile(decimal? fee) => fee.HasValue ? Money(fee.Value * priced.LineFactor * input.Units * factor) : null;
            // Percentile values are raw line fees, so they get the LineFactor that UnitFee already
            // includes, then units and factor. Custom-priced lines have no Line, so all their
            // percentiles are null.
            lineResults.Add(new ArMerCptLineResult
            {
                FeeScheduleCode = priced.FeeScheduleCode,
                CptMerFs = merFs,
                CptMerAllowed = merAllowed,
                CptMerOonPlanBenefitsAdjusted = merOon,
                CptMerFs50th = Percentile(priced.Line?.Fee50th),
                CptMerFs60th = Percentile(priced.Line?.Fee60th),
                CptMerFs70th = Percentile(priced.Line?.Fee70th),
                CptMerFs75th = Percentile(priced.Line?.Fee75th),
                CptMerFs80th = Percentile(priced.Line?.Fee80th),
                CptMerFs85th = Percentile(priced.Line?.Fee85th),
                CptMerFs90th = Percentile(priced.Line?.Fee90th),
                CptMerFs95th = Percentile(priced.Line?.Fee95th),
                // Overpaid lines count as 0, so they do not reduce the claim's underpayment.
                CptUnderpaymentFs = Math.Max(0m, merFs - input.InsurancePayment),
                CptUnderpaymentAllowed = Math.Max(0m, merAllowed - input.InsurancePayment),
                CptUnderpaymentOon = merOon.HasValue ? Math.Max(0m, merOon.Value - input.InsurancePayment) : null
            });
        }

        // Sums by index how far each line's fee-schedule value exceeds its billed charge. For
        // example, lines MER 150 billed 120 and MER 80 billed 100 give 30 + 0 = 30.
        var underbilledAmount = lineResults.Select((r, i) => Math.Max(0m, r.CptMerFs - cptLines[i].BilledAmount)).Sum();
        // Claim totals are plain sums of the line values. Each line underpayment is already
        // floored at zero, so an overpaid line never offsets another line.
        return new ArMerClaimResult
        {
            ClaimMerFs = lineResults.Sum(r => r.CptMerFs),
            ClaimMerAllowed = lineResults.Sum(r => r.CptMerAllowed),
            ClaimMerOonPlanBenefitsAdjusted = context.IsOon ? lineResults.Sum(r => r.CptMerOonPlanBenefitsAdjusted ?? 0m) : null,
            // OON claims are owed the plan's share of the allowed value; the others the allowed value.
            ClaimUnderpayment = context.IsOon ? lineResults.Sum(r => r.CptUnderpaymentOon ?? 0m) : lineResults.Sum(r => r.CptUnderpaymentAllowed),
            IsUnderbilled = underbilledAmount > 0,
            UnderbilledAmount = underbilledAmount,
            LineResults = lineResults
        };
    }

    /// <summary>The unit fee of the line: the session's custom row, or the resolved schedule's line (first modifier, as the dry run asks).</summary>
    private async Task<PricedLine?> PriceLineAsync(
        ArMerCptLineInput input,
        string? modifier,
        ArMerClaimContext context,
        CustomFeeScheduleScope? customScope,
        List<ArSessionCustomFeeScheduleLine> customLines,
        FeeScheduleSelectionService.FeeScheduleResolution? resolution,
        CancellationToken cancellationToken)
    {
        // Custom pricing: a row's trimmed CPT must equal the input ignoring case, and its modifier
        // must be blank or equal the first modifier. Rows with a modifier sort first, so with
        // modifier 25 a 25 row at 95 beats a blank row at 80.
        if (customScope != null)
        {
            var custom = customLines
                .Where(l => string.Equals(l.Cpt.Trim(), input.CptHcpcs, StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(l.Modifier) || string.Equals(l.Modifier.Trim(), modifier, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(l => string.IsNullOrWhiteSpace(l.Modifier) ? 1 : 0)
                .FirstOrDefault();
            // A custom fee is used unscaled, with LineFactor 1 and no schedule line or code. A
            // matched row modifier is reported so the factor loop skips it.
            return custom == null ? null : new PricedLine(custom.Fee, 1m, null, string.IsNullOrWhiteSpace(custom.Modifier) ? null : custom.Modifier.Trim(), null);
        }

        // Reached only when customScope is null, and the caller has already returned if the
        // schedule was missing.
        var schedule = resolution!.Schedule!;
        // The selection service handles the line lookup, ZIP handling and scaling; its Factor
        // becomes the LineFactor.
        var match = await _feeScheduleSelection.FindLineAsync(schedule, input.CptHcpcs, modifier, context.ZipCode, cancellationToken);
        // The modifier counts as part of the fee only when the service matched on it; otherwise it
        // still feeds the factor.
        return match == null ? null : new PricedLine(match.UnitFee, match.Factor, match.Line, match.ModifierMatched ? modifier : null, schedule.ScheduleCode);
    }

    /// <summary>
    /// The lowest reduction factor of the rules whose primary CPT is another line of the claim and
    /// whose secondary CPT is this line; 1 when none applies, when modifier 59 overrides the rule,
    /// or when the CPT is an add-on code.
    /// </summary>
    private async Task<decimal> GetBundlingFactorAsync(
        ArMerCptLineInput input,
        int index,
        List<string> modifiers,
        IReadOnlyList<ArMerCptLineInput> cptLines,
        List<BundlingReductionRule> bundlingRules,
        Action<ArMerSkipReason, ArMerSkipImpact, ArMerCptLineInput?, string, string?> skip,
        CancellationToken cancellationToken)
    {
        // A rule applies when this line is its secondary CPT and a different line index carries
        // its primary CPT. So a rule whose primary and secondary are the same code reduces only
        // when that code appears on two lines.
        var applicable = bundlingRules
            .Where(r => string.Equals(r.SecondaryCptCode.Trim(), input.CptHcpcs, StringComparison.OrdinalIgnoreCase)
                && cptLines.Where((l, j) => j != index).Any(l => string.Equals(l.CptHcpcs, r.PrimaryCptCode.Trim(), StringComparison.OrdinalIgnoreCase))
                && !(r.Modifier59Override && modifiers.Contains("59", StringComparer.OrdinalIgnoreCase)))
            .ToList();
        // Most lines return here without any further query.
        if (applicable.Count == 0) return 1m;

        var cpt = input.CptHcpcs;
        // The catalog and add-on tables are queried only for lines that would be reduced, using
        // the input CPT as given.
        var catalog = await _context.CptHcpcsCodes.AsNoTracking().Where(c => c.IsActive && c.Code == cpt).ToListAsync(cancellationToken);
        var isAddOn = catalog.Any(c => c.IsAddOn)
            || await _context.AddOnCodes.AsNoTracking().AnyAsync(a => a.IsActive && a.Code == cpt, cancellationToken);
        // An add-on flag in either the catalog or the add-on codes cancels every reduction for the
        // line.
        if (isAddOn) return 1m;
        // Reached when the CPT is neither in the catalog nor an add-on code. The reduction is
        // still applied, but the unchecked add-on status is logged.
        if (catalog.Count == 0)
            skip(ArMerSkipReason.CptNotInCptHcpcsCatalog, ArMerSkipImpact.AddOnExclusion, input,
                $"CPT {cpt} is not in the CPT/HCPCS catalog, so whether it is an add-on code is unknown. Add-on exclusion not applied; bundle reduction may have been wrongly applied.",
                "Add the CPT to the CPT/HCPCS codes with its add-on flag.");
        // For example, applicable rules with factors 0.5 and 0.75 give 0.5.
        return applicable.Min(r => r.ReductionFactor);
    }

    /// <summary>The claim as the applicability rules see it: insurance claims by plan category; an attorney claim labelled MVA has an MVA insurance primary payer.</summary>
    private static FeeScheduleSelectionRequest BuildSelectionRequest(ArMerClaimContext context, string participation)
    {
        // A missing payer type is treated as Insurance, as in the diagnostics.
        var entityType = context.PayerEntityType ?? nameof(PayerEntityType.Insurance);
        var isInsurance = string.Equals(entityType, nameof(PayerEntityType.Insurance), StringComparison.OrdinalIgnoreCase);
        // Parsing ignores case, and unknown or missing text gives null rather than throwing.
        PlanCategory? planCategory = Enum.TryParse<PlanCategory>(context.PlanCategory, true, out var parsed) ? parsed : null;
        // Any non-insurance type with plan category MVA qualifies, including employer and other
        // types. Every non-insurance payer sends a null responsible plan type.
        var primaryIsMva = !isInsurance && planCategory == PlanCategory.MVA;
        // Billing type is always Professional. Year and quarter come from the service date; August
        // gives (8 − 1) / 3 + 1 = 3, and with no date both are null.
        return new FeeScheduleSelectionRequest(
            entityType,
            isInsurance ? planCategory : null,
            primaryIsMva ? nameof(PayerEntityType.Insurance) : null,
            primaryIsMva ? PlanCategory.MVA : null,
            participation,
            context.State,
            nameof(BillingType.Professional),
            context.ZipCode,
            context.ServiceDate?.Year,
            context.ServiceDate.HasValue ? (context.ServiceDate.Value.Month - 1) / 3 + 1 : null,
            context.Pos,
            null,
            context.ServiceDate,
            context.ClientClaimId);
    }

    /// <summary>
    /// Splits on spaces and commas, trims, drops empty entries and repeats that differ only in
    /// case, and keeps first-seen order. For example, "59, 59 lt" gives [59, lt].
    /// </summary>
    private static List<string> SplitModifiers(string? modifiers) =>
        string.IsNullOrWhiteSpace(modifiers)
            ? new List<string>()
            : modifiers.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Two decimals with halves rounded away from zero, so 2.345 gives 2.35 and −2.345 gives −2.35.
    /// </summary>
    private static decimal Money(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
