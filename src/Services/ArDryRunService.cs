/*
 * Reads an uploaded AR intake spreadsheet and checks it against the organization's active payers,
 * plans, participation records and fee schedules, then reports the problems a full analysis would
 * run into. RunDryAnalysisAsync loads the session, reads the intake workbook from file storage
 * into rows and drops excluded claim IDs. It loads active payers and plans once, then runs a fixed
 * sequence of checkers over the same in-scope rows. Each checker returns detail records, and
 * BuildIssueGroup wraps each non-empty list into a labeled, severity-tagged group. The
 * fee-schedule check works per claim ID group and caches schedule lookups for the length of one
 * call.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using System.Text.Json;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Every field is a readonly injected dependency, so no state carries over between calls; each run
/// builds its own payer lookups, participation list and schedule cache.
/// </summary>
public class ArDryRunService : IArDryRunService
{
    /// <summary>
    /// Caps the SampleDetails kept per group. AffectedClaimCount is set from the full list before
    /// the cut, so a group with 250 details reports 250 but carries only the first 100.
    /// </summary>
    private const int MaxDetailRows = 100;
    private readonly IApplicationDbContext _context;
    private readonly IFileStorageService _fileStorage;
    private readonly IFeeScheduleSelectionService _feeScheduleSelection;
    private readonly ILogger<ArDryRunService> _logger;

    public ArDryRunService(
        IApplicationDbContext context,
        IFileStorageService fileStorage,
        IFeeScheduleSelectionService feeScheduleSelection,
        ILogger<ArDryRunService> logger)
    {
        _context = context;
        _fileStorage = fileStorage;
        _feeScheduleSelection = feeScheduleSelection;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the session is missing, has no intake path, storage yields no stream, or
    /// the first worksheet produces no rows with a claim ID. Otherwise it returns a result even
    /// when no issues are found, with an empty group list and hasBlockers false.
    /// </summary>
    public async Task<DryRunArAnalysisResult?> RunDryAnalysisAsync(
        Guid sessionId,
        CancellationToken ct = default)
    {
        // The session is only read here, never modified, so it is loaded without change tracking.
        var session = await _context.ARAnalysisSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, ct);

        if (session == null || string.IsNullOrEmpty(session.IntakeFileStoragePath))
            return null;

        // await using keeps the stream open until the method returns, which is after
        // ParseIntakeToRows has fully consumed it into a list.
        await using var intakeStream = await _fileStorage.OpenReadAsync(session.IntakeFileStoragePath, ct);
        if (intakeStream == null) return null;

        var intakeRows = ParseIntakeToRows(intakeStream);
        if (intakeRows.Count == 0) return null;

        // A null or empty JSON value, or JSON that fails to parse, gives an empty set, so every
        // intake row stays in scope.
        var excludedSet = GetExcludedClaimIds(session.ExcludedClaimIdsJson);
        // Each intake claim ID is trimmed before the lookup, and the set compares IDs ignoring
        // case, so an exclusion of "abc1" also drops rows with "ABC1 ".
        var inScope = intakeRows.Where(r => !excludedSet.Contains(r.ClientClaimId.Trim())).ToList();
        // Grouping by trimmed ID ignoring case turns the multiple CPT lines of one claim into one
        // group. totalClaims counts these groups, not rows: ten rows spread over three claim IDs
        // give 3.
        var byClcid = inScope.GroupBy(r => r.ClientClaimId.Trim(), StringComparer.OrdinalIgnoreCase).ToList();
        var totalClaims = byClcid.Count;

        // Only Active payers of the session's organization are loaded. A claim that names an
        // inactive payer is therefore reported by the Payer Not Found check, just like an unknown
        // one.
        var payers = await _context.Payers
            .AsNoTracking()
            .Where(p => p.OrganizationId == session.OrganizationId && p.Status == PayerStatus.Active)
            .ToListAsync(ct);
        // Plans are filtered the same way, and each plan's Payer is loaded with it. Plan matching
        // below compares plan.PayerId against the resolved payer's Id.
        var plans = await _context.Plans
            .AsNoTracking()
            .Where(p => p.OrganizationId == session.OrganizationId && p.Status == PayerStatus.Active)
            .Include(p => p.Payer)
            .ToListAsync(ct);

        // Groups are appended in the order of the checks below, and the result lists them in that
        // order.
        var issueGroups = new List<DryRunIssueGroup>();

        // 1. Payer Not Found
        var payerNotFound = CheckPayerNotFound(inScope, payers);
        if (payerNotFound.Count > 0)
        {
            issueGroups.Add(BuildIssueGroup(
                "PAYER_NOT_FOUND",
                "Payer Not Found",
                DryRunIssueSeverity.Blocker,
                payerNotFound,
                $"{payerNotFound.Count} claim(s) reference payers not configured in the system. These claims cannot be analyzed.",
                "Add the missing payers in Settings > Payers.",
                DryRunActionType.NavigateToSettings));
        }

        // 2. Insurance Payer Sub-Category Missing
        var subCategoryMissing = CheckInsuranceSubCategoryMissing(inScope, payers);
        if (subCategoryMissing.Count > 0)
        {
            issueGroups.Add(BuildIssueGroup(
                "INSURANCE_SUBCATEGORY_MISSING",
                "Insurance Sub-Category Missing",
                DryRunIssueSeverity.Warning,
                subCategoryMissing,
                $"{subCategoryMissing.Count} claim(s) reference insurance payers without a sub-category set. Plan category cannot be determined — MER will show $0.",
                "Set the Insurance Sub-Category (Commercial, MVA, WC, etc.) on the payer in Settings > Payers.",
                DryRunActionType.NavigateToSettings));
        }

        // 3. Plan Not Found
        var (planNotFound, planIdByClaimPayerPlan) = CheckPlanNotFound(inScope, payers, plans);
        // Only the detail list feeds a group. The returned lookup maps a payer name plus an "id:"
        // or "name:" plan key to the matched payer and plan.
        if (planNotFound.Count > 0)
        {
            issueGroups.Add(BuildIssueGroup(
                "PLAN_NOT_FOUND",
                "Plan Not Found",
                DryRunIssueSeverity.Blocker,
                planNotFound,
                $"{planNotFound.Count} claim(s) reference plans not configured under their payer. These claims cannot be analyzed.",
                "Add the missing plans in Settings > Payers, or upload a corrected intake file.",
                DryRunActionType.NavigateToSettings));
        }

        // 4. Provider Participation Pending (count unique combos)
        var participationPendingCount = CountProviderParticipationCombos(inScope, payers);
        // This is a count of distinct provider, payer and plan-name combinations, not of claims.
        // It is non-zero whenever any in-scope row names a known Insurance payer.
        if (participationPendingCount > 0)
        {
            // The group carries a single placeholder detail, so the with expression replaces its
            // AffectedClaimCount (1 from the list) with the combination count.
            issueGroups.Add(BuildIssueGroup(
                "PROVIDER_PARTICIPATION_PENDING",
                "Provider Participation Pending",
                DryRunIssueSeverity.Info,
                new List<DryRunIssueDetail>
                {
                    new("—", null, null, null, null, null,
                        $"{participationPendingCount} unique Rendering Provider × Payer × Plan combination(s) will need participation status (IN/OON) during processing.")
                },
                $"{participationPendingCount} provider-payer-plan combination(s) will require participation status input during processing.",
                "No action needed now. Participation status will be collected via Excel during the pipeline.",
                DryRunActionType.AutoResolves) with { AffectedClaimCount = participationPendingCount });
        }

        // 5. Fee Schedule Resolution + CPT Line Matching (single pass through intake)
        var (noRuleDetails, cptMismatchDetails, merNotApplicable) =
            await CheckFeeScheduleAndCptLinesAsync(session.OrganizationId, byClcid, payers, plans, ct);

        // MER Not Applicable — non-Insurance payers and commercial InNetwork claims → $0 MER
        if (merNotApplicable.Count > 0)
        {
            // Within one claim group, the fee-schedule pass adds at most one of a MER Not
            // Applicable or a No Applicability Rule entry, because each of those branches moves on
            // to the next group. CPT mismatches are only produced after a schedule resolves.
            issueGroups.Add(BuildIssueGroup(
                "MER_NOT_APPLICABLE",
                "MER Not Applicable",
                DryRunIssueSeverity.Warning,
                merNotApplicable,
                $"{merNotApplicable.Count} claim(s) will have $0 MER/underpayment because MER is not applicable for their current categorization.",
                "Check if the payer entity type and provider participation status are correctly configured. Employer payers and Commercial InNetwork claims skip MER unless a matching applicability rule exists.",
                DryRunActionType.NavigateToSettings));
        }

        // A claim lands here only after its plan category and participation required MER and the
        // selection service returned no schedule for that request.
        if (noRuleDetails.Count > 0)
        {
            issueGroups.Add(BuildIssueGroup(
                "NO_APPLICABILITY_RULE",
                "No Applicability Rule",
                DryRunIssueSeverity.Warning,
                noRuleDetails,
                $"{noRuleDetails.Count} claim(s) don't match any fee schedule applicability rule. MER calculation will be skipped — underpayment will show as $0.",
                "Configure an applicability rule in Settings > Applicability Rules that matches the claim's payer type, plan category, and provider participation.",
                DryRunActionType.NavigateToSettings));
        }

        if (cptMismatchDetails.Count > 0)
        {
            // Details here are per intake line, so this group's AffectedClaimCount counts lines.
            // One claim with three unmatched CPT codes adds 3.
            issueGroups.Add(BuildIssueGroup(
                "FEE_SCHEDULE_LINE_MISMATCH",
                "Fee Schedule CPT Mismatch",
                DryRunIssueSeverity.Warning,
                cptMismatchDetails,
                $"{cptMismatchDetails.Count} claim line(s) have CPT codes not found in the applicable fee schedule (considering modifier and zip matching). These lines will show $0 MER.",
                "Verify the CPT codes and modifiers in the intake file are correct, or add the missing CPT lines to the fee schedule. Check that the claim's zip code prefix matches the fee schedule's geo code.",
                DryRunActionType.FixIntake));
        }

        // 6. Allowed Amount Mismatch
        var allowedMismatch = CheckAllowedAmountMismatch(inScope);
        if (allowedMismatch.Count > 0)
        {
            // Details here are one per claim and CPT pair, so two lines of the same claim with
            // different CPT codes count as 2.
            issueGroups.Add(BuildIssueGroup(
                "ALLOWED_AMOUNT_MISMATCH",
                "Allowed Amount Mismatch",
                DryRunIssueSeverity.Warning,
                allowedMismatch,
                $"{allowedMismatch.Count} line(s) have an Allowed Amount that differs from Insurance Payment + Patient Responsibility. The intake-provided value will be used, but this may indicate a data entry error.",
                "Verify the Allowed Amount values in the intake file. Expected: Allowed Amount = Insurance Payment + Patient Responsibility.",
                DryRunActionType.FixIntake));
        }

        // The total sums the per-group counts. A claim that fails two checks is counted twice, and
        // the line-based and combination-based groups add non-claim counts, so the total can
        // exceed totalClaims.
        var affectedTotal = issueGroups.Sum(g => g.AffectedClaimCount);
        // Only the Payer Not Found and Plan Not Found groups use Blocker severity, so hasBlockers
        // is true only when one of those two checks found something.
        var hasBlockers = issueGroups.Any(g => g.Severity == DryRunIssueSeverity.Blocker);

        return new DryRunArAnalysisResult(sessionId, totalClaims, affectedTotal, hasBlockers, issueGroups);
    }

    // ── Issue Checkers ───────────────────────────────────────────

    private static List<DryRunIssueDetail> CheckPayerNotFound(
        List<ArIntakeRowDto> inScope, List<Payer> payers)
    {
        // Payer names are trimmed and compared ignoring case, so " Blue Plan" in settings matches
        // "blue plan" in the intake.
        var payerNameSet = new HashSet<string>(payers.Select(p => p.PayerName.Trim()), StringComparer.OrdinalIgnoreCase);

        // Also include aliases
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            // Aliases are a comma-separated list with empty pieces dropped. For example, "A, B,,C"
            // adds A, B and C as extra accepted names for the same payer.
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerNameSet.Add(alias.Trim());
        }

        var details = new List<DryRunIssueDetail>();
        // The dedupe key is the payer name plus the claim ID. A claim whose five lines all name
        // the same unknown payer yields one detail, not five.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in inScope)
        {
            var payerName = row.PrimaryPayerName.Trim();
            // Rows with a blank payer name are not reported by this check.
            if (string.IsNullOrEmpty(payerName)) continue;
            if (!payerNameSet.Contains(payerName))
            {
                var key = $"{payerName}|{row.ClientClaimId}";
                if (seen.Add(key))
                    details.Add(new DryRunIssueDetail(row.ClientClaimId, null, null, payerName, null, null,
                        $"Payer \"{payerName}\" is not configured in the system."));
            }
        }

        return details;
    }

    private static List<DryRunIssueDetail> CheckInsuranceSubCategoryMissing(
        List<ArIntakeRowDto> inScope, List<Payer> payers)
    {
        // If two payers share a trimmed name, First keeps the one that came first in query order.
        // TryAdd on the aliases means an alias never overrides a real payer name or an alias added
        // earlier.
        var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerByName.TryAdd(alias.Trim(), p);
        }

        var details = new List<DryRunIssueDetail>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in inScope)
        {
            var payerName = row.PrimaryPayerName.Trim();
            // Payer names that resolve to nothing are skipped here and reported only by
            // CheckPayerNotFound.
            if (!payerByName.TryGetValue(payerName, out var payer)) continue;
            // Only Insurance payers are checked. A payer of another entity type with no
            // sub-category raises no warning.
            if (payer.EntityType != PayerEntityType.Insurance) continue;
            if (payer.InsuranceSubCategory.HasValue) continue;

            // The dedupe key is the payer name plus the claim ID, so a multi-line claim produces
            // one warning.
            var key = $"{payerName}|{row.ClientClaimId}";
            if (seen.Add(key))
                details.Add(new DryRunIssueDetail(row.ClientClaimId, null, null, payerName, null, null,
                    $"Insurance payer \"{payerName}\" has no sub-category set. Set it to Commercial, MVA, WC, etc. in Settings > Payers."));
        }

        return details;
    }

    /// <summary>
    /// Returns the rows whose plan could not be matched, together with a lookup of the plans that
    /// did match. The lookup is keyed by the intake payer name and an "id:" or "name:" plan key.
    /// </summary>
    private static (List<DryRunIssueDetail> Details, Dictionary<(string PayerName, string? PlanKey), (Guid PayerId, Guid PlanId, Plan Plan)> PlanLookup) CheckPlanNotFound(
        List<ArIntakeRowDto> inScope, List<Payer> payers, List<Plan> plans)
    {
        var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerByName.TryAdd(alias.Trim(), p);
        }

        // The comparer treats a null PlanKey as empty and compares both parts ignoring case. The
        // hash coalesces and case-folds the same way, so keys that are equal always hash alike.
        var planLookup = new Dictionary<(string PayerName, string? PlanKey), (Guid PayerId, Guid PlanId, Plan Plan)>(
            EqualityComparer<(string PayerName, string? PlanKey)>.Create(
                (a, b) => string.Equals(a.PayerName, b.PayerName, StringComparison.OrdinalIgnoreCase) && string.Equals(a.PlanKey ?? "", b.PlanKey ?? "", StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(h.PayerName ?? ""), StringComparer.OrdinalIgnoreCase.GetHashCode(h.PlanKey ?? ""))));
        var details = new List<DryRunIssueDetail>();

        foreach (var row in inScope)
        {
            var payerName = row.PrimaryPayerName.Trim();
            if (!payerByName.TryGetValue(payerName, out var payer)) continue;
            if (payer.EntityType != PayerEntityType.Insurance) continue;
            // Plans are matched only for Insurance payers whose sub-category is unset or
            // Commercial. For example, a payer with the MVA sub-category is never reported as Plan
            // Not Found.
            if (payer.InsuranceSubCategory.HasValue && payer.InsuranceSubCategory != PlanCategory.Commercial) continue;

            var planIdRaw = (row.PlanId ?? "").Trim();
            var planNameRaw = (row.PlanName ?? "").Trim();
            // A row with neither a plan ID nor a plan name is skipped, not reported.
            if (string.IsNullOrEmpty(planIdRaw) && string.IsNullOrEmpty(planNameRaw)) continue;

            // The plan ID wins when both are present. A row with ID "ABC9" and name "Gold" keys as
            // "id:ABC9".
            var planLookupKey = planIdRaw.Length > 0 ? $"id:{planIdRaw}" : $"name:{planNameRaw}";
            // Plans are filtered per row by PayerId, so the cost grows with rows times plans.
            var payerPlans = plans.Where(pl => pl.PayerId == payer.Id).ToList();

            Plan? matched = null;

            // Step 1: Exact Plan ID, then prefix match by Plan ID
            if (!string.IsNullOrEmpty(planIdRaw))
            {
                // An exact prefix equal to the intake Plan ID wins; otherwise any plan whose prefix
                // starts it. With prefixes "AB" and "ABC" and Plan ID "ABC9", whichever comes first
                // in the list is chosen.
                matched = payerPlans.FirstOrDefault(pl => string.Equals(pl.PlanIdPrefix, planIdRaw, StringComparison.OrdinalIgnoreCase))
                    ?? payerPlans.FirstOrDefault(pl =>
                        pl.PlanIdPrefix != null && planIdRaw.StartsWith(pl.PlanIdPrefix, StringComparison.OrdinalIgnoreCase));
            }

            // Step 2: Exact match by Plan Name
            if (matched == null && !string.IsNullOrEmpty(planNameRaw))
            {
                // The configured plan name is trimmed before comparison, and the intake name was
                // trimmed above.
                matched = payerPlans.FirstOrDefault(pl =>
                    string.Equals(pl.PlanName.Trim(), planNameRaw, StringComparison.OrdinalIgnoreCase));
            }

            // Step 3: Fall back to unclassified plan under this payer
            if (matched == null)
            {
                // Because of this fallback, a payer that has any unclassified plan never produces
                // Plan Not Found for rows that reach this point.
                matched = payerPlans.FirstOrDefault(pl => pl.IsUnclassified);
            }

            if (matched != null)
            {
                // The first row to produce a key keeps its match. Later rows with the same payer
                // and plan key do not replace it.
                if (!planLookup.ContainsKey((payerName, planLookupKey)))
                    planLookup[(payerName, planLookupKey)] = (payer.Id, matched.Id, matched);
            }
            else
            {
                // The detail and its message show the plan name when there is one, and otherwise
                // the plan ID.
                details.Add(new DryRunIssueDetail(row.ClientClaimId, null, null,
                    payerName, string.IsNullOrEmpty(planNameRaw) ? planIdRaw : planNameRaw, null,
                    $"Plan \"{(string.IsNullOrEmpty(planNameRaw) ? planIdRaw : planNameRaw)}\" under payer \"{payerName}\" is not configured."));
            }
        }

        return (details, planLookup);
    }

    private static int CountProviderParticipationCombos(
        List<ArIntakeRowDto> inScope, List<Payer> payers)
    {
        var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerByName.TryAdd(alias.Trim(), p);
        }

        var combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Unlike the plan check, every Insurance payer counts here whatever its sub-category.
        // Unknown and non-Insurance payers are ignored.
        foreach (var row in inScope)
        {
            if (!payerByName.TryGetValue(row.PrimaryPayerName.Trim(), out var payer)) continue;
            if (payer.EntityType != PayerEntityType.Insurance) continue;

            // The key uses the intake payer name as written, so an alias and the canonical name
            // form separate combinations. A null plan name becomes empty, and the plan ID is not
            // part of the key, e.g. "Dr A|X|" for a row without a plan name.
            var comboKey = $"{row.RenderingProviderName.Trim()}|{row.PrimaryPayerName.Trim()}|{row.PlanName?.Trim()}";
            combos.Add(comboKey);
        }

        return combos.Count;
    }

    /// <summary>
    /// Builds detail rows for claims whose rendering provider, payer and plan have no active
    /// participation record in the organization. Plans are matched by exact plan ID, then ID
    /// prefix, then plan name.
    /// </summary>
    private async Task<List<DryRunIssueDetail>> CheckProviderParticipationAsync(
        Guid organizationId, List<ArIntakeRowDto> inScope, List<Payer> payers,
        List<Plan> plans, CancellationToken ct)
    {
        // Build payer lookup
        var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerByName.TryAdd(alias.Trim(), p);
        }

        // Get existing participation records
        var allParticipations = await _context.RenderingProviderPlanParticipations
            .AsNoTracking()
            .Where(p => p.IsActive && p.EntityProvider.OrganizationId == organizationId
                        && p.Plan != null && p.Plan.OrganizationId == organizationId)
            .Include(p => p.EntityProvider)
            .Include(p => p.Plan).ThenInclude(pl => pl!.Payer)
            .ToListAsync(ct);

        // Each record adds a "name:" key and, when its plan has an ID prefix, an "id:" key. All
        // parts are trimmed and lowercased, so the default ordinal tuple equality acts as a
        // case-insensitive match.
        var resolvedSet = new HashSet<(string RenderingProvider, string PayerName, string PlanKey)>();

        foreach (var pp in allParticipations)
        {
            var renderingKey = TrimLower(pp.EntityProvider.ProviderName);
            var payerKey = TrimLower(pp.Plan?.Payer?.PayerName ?? "");

            resolvedSet.Add((
                RenderingProvider: renderingKey,
                PayerName: payerKey,
                PlanKey: $"name:{TrimLower(pp.Plan?.PlanName)}"));

            if (!string.IsNullOrWhiteSpace(pp.Plan?.PlanIdPrefix))
            {
                resolvedSet.Add((
                    RenderingProvider: renderingKey,
                    PayerName: payerKey,
                    PlanKey: $"id:{TrimLower(pp.Plan.PlanIdPrefix)}"));
            }
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<DryRunIssueDetail>();

        foreach (var row in inScope)
        {
            var payerName = row.PrimaryPayerName.Trim();
            if (!payerByName.TryGetValue(payerName, out var payer)) continue;
            if (payer.EntityType != PayerEntityType.Insurance) continue;
            // This skip mirrors CheckPlanNotFound: only payers with an unset or Commercial
            // sub-category are checked.
            if (payer.InsuranceSubCategory.HasValue && payer.InsuranceSubCategory != PlanCategory.Commercial) continue;

            // As in the plan check, a non-blank plan ID is used first, so a row with both an ID
            // and a name first looks for an "id:" key.
            var planKey = !string.IsNullOrWhiteSpace(row.PlanId)
                ? $"id:{TrimLower(row.PlanId)}"
                : $"name:{TrimLower(row.PlanName)}";
            var renderingKey = TrimLower(row.RenderingProviderName);
            // The payer key comes from the configured payer rather than the intake text, so a row
            // that names an alias still matches records stored under the canonical name.
            var payerKey = TrimLower(payer.PayerName);

            var found = resolvedSet.Contains((renderingKey, payerKey, planKey));

            // This is the prefix fallback. Intake ID "abc123" matches a stored "id:abc" because
            // [3..] strips the four-character... tag "id:" down to "abc". The Length > 3 test
            // rules out an empty prefix.
            if (!found && planKey.StartsWith("id:", StringComparison.Ordinal))
            {
                var intakePlanId = TrimLower(row.PlanId);
                found = resolvedSet.Any(t =>
                    t.RenderingProvider == renderingKey &&
                    t.PayerName == payerKey &&
                    t.PlanKey.StartsWith("id:", StringComparison.Ordinal) &&
                    t.PlanKey.Length > 3 &&
                    intakePlanId.StartsWith(t.PlanKey[3..], StringComparison.Ordinal));
            }

            // If the ID lookups fail and the row also has a plan name, the name key gets a last
            // try.
            if (!found && planKey.StartsWith("id:", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(row.PlanName))
            {
                found = resolvedSet.Contains((renderingKey, payerKey, $"name:{TrimLower(row.PlanName)}"));
            }

            if (!found)
            {
                // The dedupe key includes the claim ID, so the same missing combination is
                // reported once for each claim that uses it.
                var key = $"{row.ClientClaimId}|{renderingKey}|{payerName}|{row.PlanName}";
                if (seen.Add(key))
                {
                    missing.Add(new DryRunIssueDetail(
                        row.ClientClaimId, null, null,
                        payerName, row.PlanName,
                        row.RenderingProviderName,
                        $"No participation record for provider \"{row.RenderingProviderName}\" " +
                        $"with plan \"{row.PlanName}\" under payer \"{payerName}\"."));
                }
            }
        }

        return missing;
    }

    /// <summary>
    /// Each claim group is judged by its first row's payer, plan, provider, state, zip and service
    /// date. Only the CPT code and modifiers are read from every line.
    /// </summary>
    private async Task<(List<DryRunIssueDetail> NoRuleDetails, List<DryRunIssueDetail> CptMismatchDetails, List<DryRunIssueDetail> MerNotApplicableDetails)>
        CheckFeeScheduleAndCptLinesAsync(
            Guid organizationId, List<IGrouping<string, ArIntakeRowDto>> byClcid,
            List<Payer> payers, List<Plan> plans, CancellationToken ct)
    {
        var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
        {
            if (p.Aliases == null) continue;
            foreach (var alias in p.Aliases.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerByName.TryAdd(alias.Trim(), p);
        }

        // Participation records are loaded once per run and then scanned in memory for each
        // Commercial claim that needs a participation lookup.
        var participations = await _context.RenderingProviderPlanParticipations
            .AsNoTracking()
            .Where(pp => pp.IsActive
                        && pp.EntityProvider.OrganizationId == organizationId
                        && pp.Plan != null && pp.Plan.OrganizationId == organizationId)
            .Include(pp => pp.EntityProvider)
            .Include(pp => pp.Plan).ThenInclude(pl => pl!.Payer)
            .ToListAsync(ct);

        var noRuleDetails = new List<DryRunIssueDetail>();
        var cptMismatchDetails = new List<DryRunIssueDetail>();
        var merNotApplicableDetails = new List<DryRunIssueDetail>();
        // The cache stores null results too. TryGetValue returns true for a stored null, so a
        // request shape with no matching rule is sent to the service only once per run.
        var resolvedScheduleCache = new Dictionary<string, FeeScheduleSelectionResult?>();

        foreach (var group in byClcid)
        {
            var first = group.First();

            var payerName = first.PrimaryPayerName.Trim();
            if (!payerByName.TryGetValue(payerName, out var payer)) continue;
            // Any entity type other than Insurance ends the claim here with a MER Not Applicable
            // detail.
            if (payer.EntityType != PayerEntityType.Insurance)
            {
                merNotApplicableDetails.Add(new DryRunIssueDetail(
                    first.ClientClaimId, null, null,
                    payerName, first.PlanName, first.RenderingProviderName,
                    $"Payer \"{payerName}\" is configured as \"{payer.EntityType}\" (not Insurance). MER calculation is skipped for non-Insurance payers — underpayment will show as $0. If this payer should be Insurance, update it in Settings > Payers."));
                continue;
            }

            var planIdRaw = (first.PlanId ?? "").Trim();
            var planNameRaw = (first.PlanName ?? "").Trim();
            // These matching steps follow the same order as CheckPlanNotFound, so both checks pick
            // the same plan for a given row.
            var payerPlans = plans.Where(pl => pl.PayerId == payer.Id).ToList();
            Plan? matchedPlan = null;

            // Plan matching: case-insensitive exact Plan ID, then prefix, then exact
            // Plan Name, then unclassified fallback.
            if (!string.IsNullOrEmpty(planIdRaw))
            {
                // Exact Plan ID equality is tried before a prefix match, and the first plan in list
                // order wins. This is the same order CheckPlanNotFound uses, so both checks pick
                // the same plan for a row.
                matchedPlan = payerPlans.FirstOrDefault(pl =>
                    string.Equals(pl.PlanIdPrefix, planIdRaw, StringComparison.OrdinalIgnoreCase))
                    ?? payerPlans.FirstOrDefault(pl =>
                        pl.PlanIdPrefix != null && planIdRaw.StartsWith(pl.PlanIdPrefix, StringComparison.OrdinalIgnoreCase));
            }
            if (matchedPlan == null && !string.IsNullOrEmpty(planNameRaw))
            {
                matchedPlan = payerPlans.FirstOrDefault(pl =>
                    string.Equals(pl.PlanName.Trim(), planNameRaw, StringComparison.OrdinalIgnoreCase));
            }
            if (matchedPlan == null)
            {
                matchedPlan = payerPlans.FirstOrDefault(pl => pl.IsUnclassified);
            }

            PlanCategory? planCategory = null;

            // With no plan match, the payer's own sub-category becomes the category, but only when
            // it is set and is not Commercial. For example, an MVA payer with no plans still
            // proceeds as MVA.
            if (matchedPlan == null)
            {
                var payerPlanCategory = payer.InsuranceSubCategory;
                if (payerPlanCategory.HasValue && payerPlanCategory != PlanCategory.Commercial)
                    planCategory = payerPlanCategory.Value;
            }
            else
            {
                planCategory = matchedPlan.PlanCategory;
            }

            // A claim with no matched plan and no usable payer sub-category is skipped without any
            // detail.
            if (matchedPlan == null && planCategory == null) continue;

            // This starting value comes from the plan's OonBenefits flag and applies only to
            // Commercial. A matching participation record below can override it.
            var isOon = planCategory == PlanCategory.Commercial && (matchedPlan?.OonBenefits ?? false);
            string? participation = null;

            // Participation is consulted only for Commercial plans flagged
            // ProviderParticipationApplicable. Providers and payers are compared trimmed and
            // lowercased, and the plan by Id.
            if (planCategory == PlanCategory.Commercial && matchedPlan?.ProviderParticipationApplicable == true)
            {
                var renderingKey = TrimLowerCase(first.RenderingProviderName);
                var payerKey = TrimLowerCase(payer.PayerName);
                if (participations.Any(pp =>
                    TrimLowerCase(pp.EntityProvider.ProviderName) == renderingKey &&
                    TrimLowerCase(pp.Plan?.Payer?.PayerName ?? "") == payerKey &&
                    pp.Plan?.Id == matchedPlan.Id))
                {
                    var participationRecord = participations.First(pp =>
                        TrimLowerCase(pp.EntityProvider.ProviderName) == renderingKey &&
                        TrimLowerCase(pp.Plan?.Payer?.PayerName ?? "") == payerKey &&
                        pp.Plan?.Id == matchedPlan.Id);
                    // The first matching record decides. Any status other than OutOfNetwork is
                    // treated as in-network.
                    isOon = participationRecord.ParticipationStatus == ParticipationStatus.OutOfNetwork;
                    participation = participationRecord.ParticipationStatus.ToString();
                }
            }

            // Only Commercial out-of-network, MedicareAdvantage and MVA claims continue to
            // schedule resolution. Other categories stop here, and only the Commercial in-network
            // case records a detail.
            if (!isOon && planCategory != PlanCategory.MedicareAdvantage && planCategory != PlanCategory.MVA)
            {
                if (planCategory == PlanCategory.Commercial)
                {
                    var merType = isOon ? "OutOfNetwork" : "InNetwork";
                    merNotApplicableDetails.Add(new DryRunIssueDetail(
                        first.ClientClaimId, null, null,
                        payerName, matchedPlan?.PlanName ?? first.PlanName, first.RenderingProviderName,
                        $"Claim categorized as Commercial {merType} (participation: {participation ?? "N/A"}). MER only applies to Commercial OON, MVA, and WC claims — underpayment will show as $0. If the provider is actually out-of-network, update the participation status in Settings > Rendering Provider-Plan Participation."));
                }
                continue;
            }

            // The category goes through ToString and is parsed back inside
            // MapToFeeScheduleRequest. Commercial maps to the "InNetwork" or "OutOfNetwork"
            // participation, and MedicareAdvantage and MVA map to "NA".
            var (feeScheduleType, resolvedPlanType, resolvedParticipation) = MapToFeeScheduleRequest(planCategory.ToString()!, isOon);
            // An unparseable date gives null, which leaves both year and quarter empty. Parsing
            // follows the current culture's date format.
            DateTime? serviceDate = DateTime.TryParse(first.DateOfService, out var parsed) ? parsed : null;
            // The quarter comes from the month: August gives (8 - 1) / 3 + 1 = 3. A missing state
            // is sent as an empty string, and the literal "Professional" is passed for every
            // claim.
            var request = new FeeScheduleSelectionRequest(
                feeScheduleType,
                resolvedPlanType,
                null,
                null,
                resolvedParticipation,
                first.State ?? "",
                "Professional",
                first.ZipCode,
                serviceDate.HasValue ? serviceDate.Value.Year : null,
                serviceDate.HasValue ? (serviceDate.Value.Month - 1) / 3 + 1 : null,
                null,
                null,
                serviceDate,
                first.ClientClaimId);

            // The cache key leaves out the service date and the claim ID. Two claims that differ
            // only in those fields share the first claim's resolved schedule.
            var scheduleCacheKey = $"{request.ResponsiblePayerEntityType}|{request.ResponsiblePlanType}|" +
                $"{request.ProviderParticipation}|{request.ServiceState}|{request.ServiceZip}|{request.Year}|{request.Quarter}";

            if (!resolvedScheduleCache.TryGetValue(scheduleCacheKey, out var resolved))
            {
                resolved = await _feeScheduleSelection.ResolveFeeScheduleAsync(request, ct);
                resolvedScheduleCache[scheduleCacheKey] = resolved;
            }

            // A null result means the selection service matched no applicability rule for this
            // request, so none of the claim's CPT lines are checked.
            if (resolved == null)
            {
                noRuleDetails.Add(new DryRunIssueDetail(
                    first.ClientClaimId, null, null,
                    payerName, matchedPlan?.PlanName ?? first.PlanName, first.RenderingProviderName,
                    $"No applicability rule matches: PlanCategory={planCategory}, Participation={resolvedParticipation}, State={first.State ?? "(empty)"}."));
                continue;
            }

            // Every line in the claim is checked against the one resolved schedule, using the
            // first row's zip code. Lines with a blank CPT code are skipped.
            foreach (var intakeLine in group)
            {
                var cptCode = intakeLine.CptHcpcs?.Trim();
                if (string.IsNullOrWhiteSpace(cptCode)) continue;

                // Only the first modifier is sent, so a line with modifiers "25 59" is looked up
                // with "25".
                var modifier = GetFirstModifier(intakeLine.Modifiers);
                // Each line awaits its own lookup in turn, and these results are not cached. Only
                // Found is read from the result.
                var cptResult = await _feeScheduleSelection.GetCptFeeAsync(
                    resolved.FeeScheduleId, cptCode, modifier, first.ZipCode, 1m, ct, resolved.RuleMultiplierPct);

                if (!cptResult.Found)
                {
                    var reason = BuildCptMismatchReason(cptCode, modifier, first.ZipCode, resolved.ScheduleCode);
                    cptMismatchDetails.Add(new DryRunIssueDetail(
                        intakeLine.ClientClaimId,
                        cptCode, modifier,
                        payerName,
                        matchedPlan?.PlanName ?? first.PlanName,
                        first.RenderingProviderName,
                        reason));
                }
            }
        }

        return (noRuleDetails, cptMismatchDetails, merNotApplicableDetails);
    }

    private static List<DryRunIssueDetail> CheckAllowedAmountMismatch(List<ArIntakeRowDto> inScope)
    {
        var details = new List<DryRunIssueDetail>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var row in inScope)
        {
            // A row missing any of the three amounts is skipped rather than reported.
            if (string.IsNullOrWhiteSpace(row.AllowedAmount) ||
                string.IsNullOrWhiteSpace(row.InsurancePayment) ||
                string.IsNullOrWhiteSpace(row.PatientResponsibility)) continue;

            // The amounts are parsed with the current culture. A value with a currency symbol or a
            // different decimal separator may fail to parse, and the row is then skipped.
            if (!decimal.TryParse(row.AllowedAmount, out var allowed) ||
                !decimal.TryParse(row.InsurancePayment, out var insPayment) ||
                !decimal.TryParse(row.PatientResponsibility, out var patientResp))
                continue;

            var expectedSum = insPayment + patientResp;
            // The tolerance is two cents. Allowed 100.00 against 60.00 + 39.97 = 99.97 differs by
            // 0.03 and is reported, while 99.98 is not.
            if (Math.Abs(allowed - expectedSum) > 0.02m)
            {
                // Deduplicating on claim ID plus CPT means repeated lines with the same code in
                // one claim report once.
                var key = row.ClientClaimId + "|" + row.CptHcpcs;
                if (seen.Add(key))
                    details.Add(new DryRunIssueDetail(
                        row.ClientClaimId, row.CptHcpcs, null,
                        row.PrimaryPayerName, row.PlanName, null,
                        $"Allowed Amount ({allowed:C2}) ≠ Insurance Payment ({insPayment:C2}) + Patient Responsibility ({patientResp:C2}) = {expectedSum:C2}. Difference: {Math.Abs(allowed - expectedSum):C2}."));
            }
        }

        return details;
    }

    // ── Helpers ──────────────────────────────────────────────────

    private static string BuildCptMismatchReason(string cptCode, string? modifier, string? zip, string? scheduleCode)
    {
        // For CPT 99213, modifier 25, zip 12345 and schedule code S, the message reads: CPT 99213
        // modifier "25" not found in fee schedule "S" (zip: 12345), then the modifier hint, then
        // the check of prefix "123".
        var parts = new List<string> { $"CPT {cptCode}" };
        if (!string.IsNullOrWhiteSpace(modifier)) parts.Add($"modifier \"{modifier}\"");
        // A null schedule code is printed as "unknown".
        parts.Add($"not found in fee schedule \"{scheduleCode ?? "unknown"}\"");
        if (!string.IsNullOrWhiteSpace(zip)) parts.Add($"(zip: {zip})");
        if (!string.IsNullOrWhiteSpace(modifier))
            parts.Add("— the fee schedule may only have this CPT without a modifier. Consider checking if modifier \"" + modifier + "\" match is needed.");
        // The three-digit prefix hint appears only for zips longer than three characters, so
        // "12345" gives "123", while "123" and blank zips get no hint.
        if (!string.IsNullOrWhiteSpace(zip) && zip.Length > 3)
            parts.Add("Also verify the fee schedule zip prefix matches \"" + zip[..3] + "\" (fee schedules use 3-digit zip prefixes).");
        return string.Join(" ", parts);
    }

    private static DryRunIssueGroup BuildIssueGroup(
        string category,
        string label,
        DryRunIssueSeverity severity,
        List<DryRunIssueDetail> details,
        string description,
        string suggestedAction,
        DryRunActionType actionType)
    {
        // AffectedClaimCount is the full detail count, while SampleDetails keeps at most
        // MaxDetailRows of them in their original order. A caller can replace the count with a
        // with expression, as the participation group does.
        return new DryRunIssueGroup(
            Category: category,
            Label: label,
            Severity: severity,
            AffectedClaimCount: details.Count,
            Description: description,
            SuggestedAction: suggestedAction,
            ActionType: actionType,
            SampleDetails: details.Take(MaxDetailRows).ToList());
    }

    private static (string FeeScheduleType, PlanCategory? ResolvedPlanType, string ProviderParticipation) MapToFeeScheduleRequest(string planCategory, bool isCommercialOon)
    {
        // The category is parsed ignoring case. A string that is not a PlanCategory name yields a
        // null category.
        PlanCategory? category = Enum.TryParse<PlanCategory>(planCategory, true, out var parsed) ? parsed : null;

        if (category == PlanCategory.Commercial)
        {
            return isCommercialOon
                ? ("Insurance", PlanCategory.Commercial, "OutOfNetwork")
                : ("Insurance", PlanCategory.Commercial, "InNetwork");
        }
        if (category == PlanCategory.MedicareAdvantage)
            return ("Insurance", PlanCategory.MedicareAdvantage, "NA");
        if (category == PlanCategory.MVA)
            return ("Insurance", PlanCategory.MVA, "NA");

        // Categories other than Commercial, MedicareAdvantage and MVA get empty type and
        // participation strings. The caller filters claims so that only those three reach this
        // method.
        return ("", category, "");
    }

    /// <summary>
    /// Accepts spaces or commas as separators, so "25 59" and "25,59" both give "25". Blank input,
    /// or input that is only separators, gives null.
    /// </summary>
    private static string? GetFirstModifier(string? modifiers)
    {
        if (string.IsNullOrWhiteSpace(modifiers)) return null;
        var parts = modifiers.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length > 0 ? parts[0] : null;
    }


    /// <summary>
    /// Expects a JSON array of strings. A null array, or any deserialization exception, gives an
    /// empty case-insensitive set rather than failing the run.
    /// </summary>
    private static HashSet<string> GetExcludedClaimIds(string? json)
    {
        if (string.IsNullOrEmpty(json))
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var list = JsonSerializer.Deserialize<List<string>>(json);
            return new HashSet<string>(list ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Reads only the first worksheet and treats the first used row as the header. Header matching
    /// ignores case and surrounding spaces.
    /// </summary>
    private static List<ArIntakeRowDto> ParseIntakeToRows(Stream stream)
    {
        var list = new List<ArIntakeRowDto>();
        using var wb = new XLWorkbook(stream);
        var ws = wb.Worksheet(1);
        // RangeUsed is null for an empty sheet, and an empty list makes RunDryAnalysisAsync return
        // null.
        var range = ws.RangeUsed();
        if (range == null) return list;

        // Find intake column indices from header row
        var headerCells = range.FirstRow().CellsUsed()
            .Select((c, i) => (Index: c.Address.ColumnNumber - 1, Text: (c.GetString() ?? "").Trim()))
            .OrderBy(t => t.Index)
            .ToList();

        // Returns the zero-based absolute column of the first header that matches, or -1. It is a
        // linear scan, repeated for every lookup in every row.
        int GetCol(string name)
        {
            foreach (var (c, h) in headerCells)
                if (string.Equals(h, name, StringComparison.OrdinalIgnoreCase)) return c;
            return -1;
        }

        // Skip(1) drops the header row. The remaining rows are read through WorksheetRow, so
        // Cell's absolute column indexes stay right even when the used range does not start in
        // column A.
        foreach (var row in range.Rows().Skip(1).ToList())
        {
            var r = row.WorksheetRow();
            var claimId = Cell(r, GetCol("Client Claim ID"));
            // Rows without a Client Claim ID are dropped, such as blank or trailing rows.
            if (string.IsNullOrWhiteSpace(claimId)) continue;

            // The four numbered modifier columns take precedence over the single "Modifiers"
            // column.
            var modifiers = CombineModifiers(r, GetCol("Modifier 1"), GetCol("Modifier 2"), GetCol("Modifier 3"), GetCol("Modifier 4"), GetCol("Modifiers"));

            // The first kept row gets number 2, the next 3, and so on. Dropped rows do not advance
            // the number. Optional columns give null when their header is absent, while fields
            // read directly through Cell give an empty string. Several fields try the longer
            // header first, e.g. "Insurance Payment Amount" before "Insurance Payment".
            list.Add(new ArIntakeRowDto(
                list.Count + 2,
                claimId,
                Cell(r, GetCol("Client Entity Name")),
                Cell(r, GetCol("Billing Provider Name")),
                Cell(r, GetCol("Rendering Provider Name")),
                Cell(r, GetCol("Patient Name")),
                Cell(r, GetCol("DOB")),
                Cell(r, GetCol("Date of Service")),
                Cell(r, GetCol("Primary Payer Name")),
                GetCol("Primary Plan Name") >= 0 ? Cell(r, GetCol("Primary Plan Name")) : null,
                GetCol("Secondary Payer Name") >= 0 ? Cell(r, GetCol("Secondary Payer Name")) : null,
                GetCol("Secondary Plan Name") >= 0 ? Cell(r, GetCol("Secondary Plan Name")) : null,
                Cell(r, GetCol("Responsible Payer Name") >= 0 ? GetCol("Responsible Payer Name") : GetCol("Payer Name")),
                Cell(r, GetCol("Responsible Plan Name") >= 0 ? GetCol("Responsible Plan Name") : GetCol("Plan Name")),
                Cell(r, GetCol("Responsible Plan ID #") >= 0 ? GetCol("Responsible Plan ID #") : GetCol("Plan ID #")),
                Cell(r, GetCol("Billed Amount")),
                GetCol("Insurance Payment Amount") >= 0 ? Cell(r, GetCol("Insurance Payment Amount"))
                    : (GetCol("Insurance Payment") >= 0 ? Cell(r, GetCol("Insurance Payment")) : null),
                Cell(r, GetCol("Location Name")),
                Cell(r, GetCol("POS")),
                Cell(r, GetCol("State")),
                Cell(r, GetCol("City")),
                Cell(r, GetCol("Zip Code")),
                GetCol("CPT") >= 0 ? Cell(r, GetCol("CPT"))
                    : (GetCol("CPT/HCPCS") >= 0 ? Cell(r, GetCol("CPT/HCPCS")) : null),
                modifiers,
                GetCol("Units") >= 0 ? Cell(r, GetCol("Units")) : null,
                GetCol("Allowed Amount") >= 0 ? Cell(r, GetCol("Allowed Amount")) : null,
                GetCol("Insurance Payment Date") >= 0 ? Cell(r, GetCol("Insurance Payment Date")) : null,
                GetCol("Adjustment Amount") >= 0 ? Cell(r, GetCol("Adjustment Amount")) : null,
                GetCol("Insurance Write Off Amount") >= 0 ? Cell(r, GetCol("Insurance Write Off Amount"))
                    : (GetCol("Insurance Write Off") >= 0 ? Cell(r, GetCol("Insurance Write Off")) : null),
                GetCol("Insurance Balance Amount") >= 0 ? Cell(r, GetCol("Insurance Balance Amount")) : null,
                GetCol("Patient Responsibility Amount") >= 0 ? Cell(r, GetCol("Patient Responsibility Amount"))
                    : (GetCol("Patient Responsibility") >= 0 ? Cell(r, GetCol("Patient Responsibility")) : null),
                GetCol("Paid to Member Amount") >= 0 ? Cell(r, GetCol("Paid to Member Amount"))
                    : (GetCol("Paid to Member") >= 0 ? Cell(r, GetCol("Paid to Member")) : null),
                GetCol("Patient Payment Amount") >= 0 ? Cell(r, GetCol("Patient Payment Amount"))
                    : (GetCol("Patient Payment") >= 0 ? Cell(r, GetCol("Patient Payment")) : null),
                GetCol("Patient Payment Date") >= 0 ? Cell(r, GetCol("Patient Payment Date")) : null,
                GetCol("Patient Write Off Amount") >= 0 ? Cell(r, GetCol("Patient Write Off Amount"))
                    : (GetCol("Patient Write Off") >= 0 ? Cell(r, GetCol("Patient Write Off")) : null),
                GetCol("Patient Balance Amount") >= 0 ? Cell(r, GetCol("Patient Balance Amount")) : null
            ));
        }
        // Rows come back in sheet order. Nothing beyond the claim ID check is validated here, and
        // the checkers parse the amounts and dates themselves.
        return list;
    }

    /// <summary>
    /// Converts the zero-based index to ClosedXML's one-based column and trims the text. A missing
    /// column (-1) reads as an empty string, not null.
    /// </summary>
    private static string Cell(IXLRow row, int colIndex) =>
        colIndex >= 0 ? row.Cell(colIndex + 1).GetString().Trim() : string.Empty;

    /// <summary>Trims and lowercases for comparison. Null-safe — never throws on missing
    /// participation provider/plan navigations.</summary>
    internal static string TrimLower(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>Trims and lowercases for comparison. Null-safe.</summary>
    internal static string TrimLowerCase(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Joins the non-blank numbered modifiers with spaces, so "25" and "59" become "25 59", which
    /// GetFirstModifier later splits. The legacy column is read only when all four numbered columns
    /// are absent or blank. A result that is all blank becomes null.
    /// </summary>
    private static string? CombineModifiers(IXLRow row, int mod1, int mod2, int mod3, int mod4, int legacyMod)
    {
        var parts = new[] { mod1, mod2, mod3, mod4 }
            .Where(c => c >= 0)
            .Select(c => Cell(row, c))
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();
        if (parts.Count > 0) return string.Join(" ", parts);
        if (legacyMod >= 0)
        {
            var v = Cell(row, legacyMod);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }
        return null;
    }
}
