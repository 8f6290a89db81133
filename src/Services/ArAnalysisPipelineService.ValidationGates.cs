using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Pauses an analysis session at one of three gates (unknown payer, unmatched plan, unconfirmed
/// rendering-provider participation). Each pause uploads an exception workbook under
/// ARAnalysis/{sessionId}, records its storage key on the session and saves the blocked state.
/// </summary>
public partial class ArAnalysisPipelineService : IArAnalysisPipelineService
{
    private async Task PauseForPayerNotFoundAsync(
        ARAnalysisSession session,
        List<PayerNotFoundRowDto> rows,
        CancellationToken ct)
    {
        // Mirror the PayerNotFound file to blob so a partner who has left the
        // TalraFen screen still has somewhere to download from.
        var exportFile = _fileService.GeneratePayerNotFoundFile(rows);
        // The stream is disposed when the block ends, even if the upload throws.
        await using (exportFile.Content)
        {
            var uploadResult = await _fileStorage.UploadAsync(
                exportFile.Content,
                exportFile.FileName,
                exportFile.ContentType,
                $"ARAnalysis/{session.Id}",
                ct);

            // A failed upload leaves the storage path unset, but the session is still marked
            // blocked below.
            if (uploadResult.Success && uploadResult.Key is not null)
                session.PayerNotFoundFileStoragePath = uploadResult.Key;
        }

        // All three pauses share this status. CurrentStage and the per-step validation status
        // record which gate blocked.
        session.SessionStatus = ArAnalysisSessionStatus.PendingPlanEnrollment;
        session.CurrentStage = "Pending Payer Enrollment";
        session.PayerValidationStatus = ArValidationStepStatus.Blocked;

        // One save persists the storage path and the blocked state together.
        await _context.SaveChangesAsync(ct);
    }

    // Returns (missing rows for the pause file, resolved payer+plan per
    // (primaryPayer, planIdOrName) pair).
    private static (
        List<PlanNotFoundRowDto> Missing,
        Dictionary<(string payer, string planKey), (Guid payerId, Guid planId)> Resolved
    ) GetPlanNotFoundRows(
        List<ArIntakeRowDto> inScope,
        List<Payer> payers,
        List<Plan> plans)
    {
        // Plan keys treat null and "" alike. Both parts compare case-insensitively, so
        // "Aetna"/"id:X1" and "AETNA"/"ID:x1" are one entry.
        var resolved = new Dictionary<(string, string), (Guid, Guid)>(
            EqualityComparer<(string, string)>.Create(
                (a, b) => string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Item2 ?? "", b.Item2 ?? "", StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item1 ?? ""),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item2 ?? ""))));

        var missingRows = new List<PlanNotFoundRowDto>();

        // Lookup by display name covers both p.PayerName and any aliases.
        var payerLookup = payers
            .GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var payer in payers)
        {
            if (string.IsNullOrEmpty(payer.Aliases)) continue;
            // TryAdd never overwrites, so an alias matching another payer's display name (or an
            // earlier alias) resolves to the existing entry, as in the provider pass.
            foreach (var alias in payer.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerLookup.TryAdd(alias.Trim(), payer);
        }

        foreach (var claim in inScope)
        {
            var primaryPayerRaw = claim.PrimaryPayerName.Trim();
            // Unknown payers are skipped here and cause no plan-gate row.
            if (!payerLookup.TryGetValue(primaryPayerRaw, out var payer))
                continue;

            // Only Insurance payers (EntityType = Insurance) are routed through the
            // plan-enrollment gate. Other entity types never cause a pause.
            if (payer.EntityType != PayerEntityType.Insurance) continue;

            // Only payers without a sub-category or with the default one go through the plan gate.
            if (payer.InsuranceSubCategory is not null and not PlanCategory.Commercial) continue;

            var planIdRaw = (claim.PlanId ?? "").Trim();
            var planNameRaw = (claim.PlanName ?? "").Trim();
            // A claim with neither PlanId nor PlanName can't be matched and never pauses at this
            // gate.
            if (string.IsNullOrEmpty(planIdRaw) && string.IsNullOrEmpty(planNameRaw))
                continue;

            // The prefixes keep identifiers and names from colliding: PlanId "123" gives "id:123"
            // and PlanName "123" gives "name:123". When both are present, only the PlanId forms
            // the key.
            var planKey = planIdRaw.Length > 0 ? "id:" + planIdRaw : "name:" + planNameRaw;
            var planInCatalog = plans.Where(pl => pl.PayerId == payer.Id).ToList();

            // Identifier-First: PlanId (stored as PlanIdPrefix) match first,
            // falling back to case-insensitive PlanName match. Catch-all variants
            // (IsUnclassified=true) are NOT a match target; they are the floor below.
            Plan? matched = null;
            if (!string.IsNullOrEmpty(planIdRaw))
            {
                // An exact PlanIdPrefix match wins; otherwise a prefix match accepts longer
                // identifiers, so PlanId "ABC12345" matches PlanIdPrefix "ABC". The first matching
                // catalog row wins, so catalog order decides between overlapping prefixes.
                matched = planInCatalog.FirstOrDefault(pl =>
                              string.Equals(pl.PlanIdPrefix, planIdRaw, StringComparison.OrdinalIgnoreCase))
                          ?? planInCatalog.FirstOrDefault(pl =>
                              pl.PlanIdPrefix != null &&
                              planIdRaw.StartsWith(pl.PlanIdPrefix, StringComparison.OrdinalIgnoreCase));
            }
            if (matched is null && !string.IsNullOrEmpty(planNameRaw))
            {
                matched = planInCatalog.FirstOrDefault(pl =>
                    string.Equals(pl.PlanName.Trim(), planNameRaw, StringComparison.OrdinalIgnoreCase));
            }

            // No identifier match → fall back to the payer's IsUnclassified catch-all
            // so the claim still ties to a real Plan row. If the payer has no catch-all,
            // the row goes to PlanNotFoundRowDto for partner selection.
            if (matched is null)
            {
                // The catch-all is tried only after both identifier and name fail, so a specific
                // plan always takes precedence.
                matched = planInCatalog.FirstOrDefault(pl => pl.IsUnclassified);
            }

            if (matched is not null)
            {
                // The first claim to resolve a pair fixes its payer and plan. Later claims with
                // the same pair do not change it.
                if (!resolved.ContainsKey((primaryPayerRaw, planKey)))
                    resolved[(primaryPayerRaw, planKey)] = (payer.Id, matched.Id);
                continue;
            }

            // No match even after fallback: this payer's catalog has no IsUnclassified
            // row, so the claim can't tie to a real Plan. Pause until partner picks.
            missingRows.Add(new PlanNotFoundRowDto(
                primaryPayerRaw,
                planNameRaw,
                string.IsNullOrEmpty(planIdRaw) ? null : planIdRaw,
                claim.ClientClaimId,
                "Pending Plan Enrollment"));
        }

        // Missing may hold several rows for the same payer and plan, one per claim, because rows
        // are not deduplicated.
        return (missingRows, resolved);
    }

    private async Task PauseForPlanNotFoundAsync(
        ARAnalysisSession session,
        List<PlanNotFoundRowDto> rows,
        CancellationToken ct)
    {
        // Mirror the PlanNotFound file to blob so a partner who has left the
        // TalraFen screen still has somewhere to download from.
        var exportFile = _fileService.GeneratePlanNotFoundFile(rows);
        await using (exportFile.Content)
        {
            var uploadResult = await _fileStorage.UploadAsync(
                exportFile.Content,
                exportFile.FileName,
                exportFile.ContentType,
                $"ARAnalysis/{session.Id}",
                ct);

            if (uploadResult.Success && uploadResult.Key is not null)
                session.PlanNotFoundFileStoragePath = uploadResult.Key;
        }

        session.SessionStatus = ArAnalysisSessionStatus.PendingPlanEnrollment;
        session.CurrentStage = "Pending Plan Enrollment";
        session.PlanValidationStatus = ArValidationStepStatus.Blocked;

        await _context.SaveChangesAsync(ct);
    }

    // Returns rows for the pause file: one entry per unique (renderingProvider, payer, plan)
    // combo where the payer is an Insurance payer (EntityType == Insurance).
    private List<RenderingProviderParticipationPendingRowDto> GetRenderingProviderParticipationPendingRows(
        List<ArIntakeRowDto> inScope,
        List<Payer> payers,
        List<Plan> plans)
    {
        // Same display-name + alias lookup used by GetPlanNotFoundRows so the two passes
        // resolve payers alike.
        var payerLookup = payers
            .GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var payer in payers)
        {
            if (string.IsNullOrEmpty(payer.Aliases)) continue;
            foreach (var alias in payer.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerLookup.TryAdd(alias.Trim(), payer);
        }

        // Plans indexed by (payerName, planName) so the plan for each combo below
        // doesn't need a scan of the whole catalog.
        var planByPayerAndName = new Dictionary<(string payer, string planName), Plan>(
            EqualityComparer<(string, string)>.Create(
                (a, b) => string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item1),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item2))));
        foreach (var p in plans)
        {
            var payerName = p.Payer?.PayerName?.Trim() ?? "";
            // Plans whose Payer is not loaded or has no name can't be indexed and are left out of
            // the lookup.
            if (string.IsNullOrEmpty(payerName)) continue;
            planByPayerAndName.TryAdd((payerName, p.PlanName.Trim()), p);
        }

        // Group candidate claims by (rendering provider, payer, plan). The plan key is the
        // PlanName string from the workbook.
        var byCombo = new Dictionary<(string rp, string payer, string? planName), List<ArIntakeRowDto>>(
            EqualityComparer<(string, string, string?)>.Create(
                (a, b) => string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Item2, b.Item2, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Item3 ?? "", b.Item3 ?? "", StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item1),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item2),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Item3 ?? ""))));

        foreach (var claim in inScope)
        {
            var primaryPayerRaw = claim.PrimaryPayerName.Trim();
            if (!payerLookup.TryGetValue(primaryPayerRaw, out var payer)) continue;
            // Unlike the plan gate, this pass has no sub-category filter, so every Insurance
            // payer's claims are grouped.
            if (payer.EntityType != PayerEntityType.Insurance) continue;

            // A null PlanName and an empty one fall into the same group because the comparer maps
            // null to "".
            var key = (claim.RenderingProviderName.Trim(), primaryPayerRaw, claim.PlanName?.Trim());
            if (!byCombo.TryGetValue(key, out var list))
            {
                list = new List<ArIntakeRowDto>();
                byCombo[key] = list;
            }
            list.Add(claim);
        }

        var missingRows = new List<RenderingProviderParticipationPendingRowDto>();

        foreach (var (combo, claimsForCombo) in byCombo)
        {
            var (rp, payerName, planName) = combo;

            // Date-of-service range across the combo's claims for the row.
            DateOnly? minDos = null, maxDos = null;
            foreach (var c in claimsForCombo)
            {
                // Unparseable dates of service are ignored. If none parse, the range is empty
                // rather than null.
                if (!DateOnly.TryParse(c.DateOfService, out var d)) continue;
                if (minDos is null || d < minDos) minDos = d;
                if (maxDos is null || d > maxDos) maxDos = d;
            }
            // The range uses the format "MMM dd, yyyy - MMM dd, yyyy". When every claim shares one
            // date, both ends are the same.
            var dateRange = minDos.HasValue && maxDos.HasValue
                ? $"{minDos.Value:MMM dd, yyyy} - {maxDos.Value:MMM dd, yyyy}"
                : "";

            // States in combo
            var states = string.Join(", ", claimsForCombo
                .Select(c => c.State?.Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase));

            // Pull the plan row to surface PlanIdPrefix + PlanType for admin lookup.
            string? planIdPrefix = null;
            string? planType = null;
            // This lookup is keyed by the catalog's display name, while payerName is the claim's raw
            // text, so it goes through the resolved payer's name to serve alias-named claims too.
            if (!string.IsNullOrEmpty(planName) && planByPayerAndName.TryGetValue((payerLookup[payerName].PayerName.Trim(), planName), out var plan))
            {
                planIdPrefix = plan.PlanIdPrefix;
                planType = plan.PlanType.ToString();
            }

            missingRows.Add(new RenderingProviderParticipationPendingRowDto(
                RenderingProviderName: rp,
                PrimaryPayerName: payerName,
                PlanName: planName,
                PlanState: string.IsNullOrEmpty(states) ? null : states,
                PlanIdPrefix: planIdPrefix,
                PlanType: planType,
                DosRange: dateRange,
                ParticipationStatus: ""));
        }

        return missingRows;
    }

    /// <summary>
    /// Produces one workbook row per (provider, payer, plan) group. The rows come from
    /// GetRenderingProviderParticipationPendingRows.
    /// </summary>
    private async Task PauseForRenderingProviderParticipationAsync(
        ARAnalysisSession session,
        List<RenderingProviderParticipationPendingRowDto> rows,
        CancellationToken ct)
    {
        // The upload, path recording and blocked-state save follow the same order as the other two
        // pauses.
        var exportFile = _fileService.GenerateRenderingProviderParticipationPendingFile(rows);
        await using (exportFile.Content)
        {
            var uploadResult = await _fileStorage.UploadAsync(
                exportFile.Content,
                exportFile.FileName,
                exportFile.ContentType,
                $"ARAnalysis/{session.Id}",
                ct);

            if (uploadResult.Success && uploadResult.Key is not null)
                session.ProviderParticipationNotFoundFileStoragePath = uploadResult.Key;
        }

        session.SessionStatus = ArAnalysisSessionStatus.PendingPlanEnrollment;
        session.CurrentStage = "Pending Rendering Provider Participation";
        session.ProviderParticipationValidationStatus = ArValidationStepStatus.Blocked;

        await _context.SaveChangesAsync(ct);
    }
}
