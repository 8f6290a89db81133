/*
 * Drives one AR analysis session from its stored intake file to final recovery figures. Each call
 * parses the intake again and applies every stored resolve file again. The validation stages run
 * in order: claim integrity, payer, plan, provider participation and facility participation. Any
 * of them can stop the run with a result code, after saving the session and notifying progress, to
 * wait for resolved input or for a stage acknowledgment. Categorization then builds per-claim
 * details from MER or no-pay/denial results, replaces the session's stored details and totals
 * them, and three guards each pause once until acknowledged. The tracked session is the shared
 * state, and diagnostics opened for it are flushed whatever the outcome.
 */
using System.Text.Json;
using MeldaLix.Application.Common.Helpers;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisPipelineService : IArAnalysisPipelineService
{
    /// <summary>
    /// Returns success only when the run passes every acknowledgment gate to the end. Every other
    /// return carries false and a code naming why it stopped, such as "EnrichmentPending" or
    /// "AwaitingContinuePlanValidation". A caller resumes by calling again once the needed input or
    /// acknowledgment is recorded. That call repeats the earlier stages on its way to the point
    /// where the last run stopped.
    /// </summary>
    public async Task<ArPipelineResult> RunAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("AR pipeline RunAsync started for session {SessionId}", sessionId);
        // The session is loaded with change tracking, so every later assignment to its properties
        // is written by the next SaveChangesAsync on the same context.
        var session = await _context.ARAnalysisSessions.FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        // This return comes before BeginSession and leaves the session's status untouched. A
        // missing intake path is treated the same as a missing session.
        if (session == null || string.IsNullOrEmpty(session.IntakeFileStoragePath))
        {
            _logger.LogWarning("AR pipeline session or intake not found for session {SessionId}", sessionId);
            return new ArPipelineResult(false, "Session or intake file not found.");
        }

        // Called outside the try so that the finally block pairs with it: every return and every
        // exception after this point reaches FlushAsync.
        _diagnostics.BeginSession(sessionId, session.OrganizationId);
        try
        {
        // A null stream ends the run as a failure without marking the session Failed, unlike the
        // empty-file case below. The using declaration keeps the stream open until the try block
        // ends.
        using var stream = await _fileStorage.OpenReadAsync(session.IntakeFileStoragePath!, cancellationToken);
        if (stream == null)
            return new ArPipelineResult(false, "Intake file not found in storage.");
        // rows is the full intake, including rows that are excluded later. It is reassigned below
        // when conflict resolutions are merged, and its count is what the intake summary and the
        // log report.
        var rows = ParseIntakeToRows(stream);
        // Null and an empty list are handled alike: the session is marked Failed with a stage
        // message and saved before "EmptyFile" is returned.
        if (rows == null || rows.Count == 0)
        {
            session.SessionStatus = ArAnalysisSessionStatus.Failed;
            session.CurrentStage = "No claim data found in intake file.";
            await _context.SaveChangesAsync(cancellationToken);
            return new ArPipelineResult(false, "EmptyFile");
        }
        var conflictingIds = GetConflictingClaimIds(session.ConflictingClaimIdsJson);
        // Resolved conflict rows are merged only when conflicting IDs are stored and a resolve
        // file path exists. The merge pairs rows by position, not by claim ID, so it depends on
        // both lists being in matching order.
        if (conflictingIds.Count > 0 && !string.IsNullOrEmpty(session.ConflictFileStoragePath))
        {
            await using var conflictResolveStream = await _fileStorage.OpenReadAsync(session.ConflictFileStoragePath, cancellationToken);
            if (conflictResolveStream != null)
            {
                var resolvedConflictRows = _fileService.ParseClaimIntegrityResolveRows(conflictResolveStream);
                if (resolvedConflictRows.Count > 0)
                {
                    // Ordering by RowIndex sets the pairing order. With conflicting intake rows at
                    // RowIndex 4, 9 and 12 and three resolved rows, resolved[0] merges into row 4,
                    // resolved[1] into row 9 and resolved[2] into row 12.
                    var conflictRowsOrdered = rows.Where(r => conflictingIds.Contains(r.ClientClaimId.Trim()))
                        .OrderBy(r => r.RowIndex)
                        .ToList();
                    // When the counts differ, nothing is merged and rows keeps the intake values.
                    // When they match, the conflicting rows are dropped and the merged rows are
                    // appended at the end, so rows is no longer in RowIndex order.
                    if (resolvedConflictRows.Count == conflictRowsOrdered.Count)
                    {
                        rows = rows.Where(r => !conflictingIds.Contains(r.ClientClaimId.Trim())).ToList();
                        for (var i = 0; i < resolvedConflictRows.Count; i++)
                            rows.Add(MergeResolvedRowIntoIntakeRow(resolvedConflictRows[i], conflictRowsOrdered[i]));
                        // The list is kept: every run parses the intake afresh, so the resolve
                        // file is merged again on each run.
                        _logger.LogInformation("AR pipeline session {SessionId}: merged {Count} resolved claim integrity rows into intake", sessionId, resolvedConflictRows.Count);
                    }
                }
                else
                {
                    // Reached when the resolve file opens but yields no rows. The stored
                    // conflicting IDs are cleared and saved, so later runs skip this merge block.
                    session.ConflictingClaimIdsJson = null;
                    await _context.SaveChangesAsync(cancellationToken);
                }
            }
        }

        // Exclusion works by trimmed claim ID and drops every row of an excluded claim.
        // rowsForProcessing is a new list, so the in-place record replacements made later in the
        // run never change rows.
        var excludedSet = GetExcludedClaimIds(session.ExcludedClaimIdsJson);
        var rowsForProcessing = rows.Where(r => !excludedSet.Contains(r.ClientClaimId.Trim())).ToList();
        // Grouping trims IDs and ignores case, so " ab1" and "AB1" form one claim. These groups
        // hold the record instances that exist now. Later with-replacements in rowsForProcessing
        // do not reach them until the regrouping before categorization.
        var byClcid = rowsForProcessing.GroupBy(r => r.ClientClaimId.Trim(), StringComparer.OrdinalIgnoreCase).ToList();
        _logger.LogInformation("AR pipeline session {SessionId}: total rows={Total}, excluded (skipped) count={ExcludedCount}, inScope (analyzing) count={InScopeCount}", sessionId, rows.Count, excludedSet.Count, rowsForProcessing.Count);
        // Reached when every intake row belongs to an excluded claim. The session is marked Failed
        // rather than paused.
        if (rowsForProcessing.Count == 0)
        {
            session.SessionStatus = ArAnalysisSessionStatus.Failed;
            session.CurrentStage = "No claims in scope after exclusions.";
            await _context.SaveChangesAsync(cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Pipeline", "Failed", "No claims in scope after exclusions", cancellationToken);
            return new ArPipelineResult(false, "NoClaimsInScope");
        }
        // The intake slot of the resolution summary receives row counts, not claim counts: ten
        // rows with two of them excluded give (10, 0, 0, 0, 8). The other four slots are passed as
        // null.
        UpdateResolutionSummary(session, new StepResolutionSummary(rows.Count, 0, 0, 0, rowsForProcessing.Count), null, null, null, null);
        // Set ClaimsPassedCount so the progress UI can show it during Phase 1 (intake / conflict check).
        session.ClaimsPassedCount = byClcid.Count;
        // Intake validation needs no user action, so it is acknowledged automatically on the first
        // run. The save happens only when the acknowledgment is new.
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.IntakeValidation))
        {
            StageAcknowledgmentHelper.Acknowledge(session, ArAnalysisPipelineStage.IntakeValidation);
            await _context.SaveChangesAsync(cancellationToken);
        }

        // Conflicts are looked for inside each grouped claim after exclusions, so conflicts in
        // excluded claims are not seen. Any conflict saves the pause state and returns
        // "ConflictResolution" before the count updates below.
        var conflictDtos = GetClaimIntegrityConflicts(byClcid);
        if (conflictDtos.Count > 0)
        {
            await PauseForClaimIntegrityAsync(session, conflictDtos, cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Claim integrity (conflicts)", "ActionRequired", "Claim integrity conflicts detected", cancellationToken);
            return new ArPipelineResult(false, "ConflictResolution");
        }

        session.ClaimsPassedCount = byClcid.Count;

        // Counts distinct claims over all intake rows, excluded claims included, with the same
        // trim and case rules as byClcid.
        var totalIntakeClaims = rows.GroupBy(r => r.ClientClaimId.Trim(), StringComparer.OrdinalIgnoreCase).Count();
        var conflictsDetected = session.ConflictsDetectedCount ?? 0;
        var excludedCount = excludedSet.Count;
        // Clamped at zero: 5 conflicts detected with 2 claims excluded give 3, and 1 detected with
        // 3 excluded gives 0 rather than -2.
        var conflictSkipped = Math.Max(0, conflictsDetected - excludedCount);
        // Called on every run that gets this far, including runs after the stage was acknowledged,
        // so this stage summary is emitted again each time.
        await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.ConflictResolution, byClcid.Count, conflictsDetected, conflictSkipped, byClcid.Count, 0, null, byClcid.Count, null, cancellationToken);
        UpdateResolutionSummary(session, null, new StepResolutionSummary(totalIntakeClaims, 0, conflictSkipped, excludedCount, byClcid.Count), null, null, null);
        // Writes back the value read above, which turns a null ConflictsDetectedCount into 0
        // before the save.
        session.ConflictsDetectedCount = conflictsDetected;
        session.CurrentStage = "Payer & Plan Validation";
        await _context.SaveChangesAsync(cancellationToken);
        await _progressNotifier.NotifyStageChangedAsync(sessionId, "Claim integrity (conflicts)", "Completed", null, cancellationToken);
        // CurrentStage already points at Payer & Plan Validation and is saved before this gate, so
        // an unacknowledged run stops here with its summaries stored. Once the stage is
        // acknowledged, later runs fall through to payer validation.
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.ConflictResolution))
        {
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Claim integrity (conflicts)", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueClaimIntegrity");
        }

        // Phase 2: Payer & Plan Validation
        var payers = await _context.Payers.AsNoTracking().Where(p => p.OrganizationId == session.OrganizationId && p.Status == PayerStatus.Active).ToListAsync(cancellationToken);
        // Loads only the active plans of the session's organization, together with their payer.
        // When no other entity type is found, that payer later supplies the claim's payer entity
        // type. Both lists are read without tracking.
        var plans = await _context.Plans.AsNoTracking().Where(p => p.OrganizationId == session.OrganizationId && p.Status == PayerStatus.Active).Include(p => p.Payer).ToListAsync(cancellationToken);
        // Payer names from the payer-not-found resolve file replace both PrimaryPayerName and
        // PayerName on every in-scope row of that claim. When a claim ID appears more than once in
        // the file, the first row wins, because TryAdd ignores later keys.
        if (!string.IsNullOrEmpty(session.PayerNotFoundFileStoragePath))
        {
            await using var payerResolveStream = await _fileStorage.OpenReadAsync(session.PayerNotFoundFileStoragePath, cancellationToken);
            if (payerResolveStream != null)
            {
                var resolvedPayerRows = _fileService.ParsePayerNotFoundResolveRows(payerResolveStream);
                if (resolvedPayerRows.Count > 0)
                {
                    var clientClaimIdToResolvedPayer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (clientClaimId, payerName) in resolvedPayerRows)
                        clientClaimIdToResolvedPayer.TryAdd(clientClaimId.Trim(), payerName);
                    for (var i = 0; i < rowsForProcessing.Count; i++)
                    {
                        if (!clientClaimIdToResolvedPayer.TryGetValue(rowsForProcessing[i].ClientClaimId.Trim(), out var resolvedPayer))
                            continue;
                        var row = rowsForProcessing[i];
                        // Rows are records, so the with-expression builds a new row and the list
                        // slot is replaced. rows and the byClcid groups keep the old instance.
                        rowsForProcessing[i] = row with { PrimaryPayerName = resolvedPayer, PayerName = resolvedPayer };
                    }
                    _logger.LogInformation("AR pipeline session {SessionId}: merged {Count} payer names from payer-not-found resolve file into intake", sessionId, resolvedPayerRows.Count);
                }
            }
        }
        // Checked after the merge, so a claim fixed by the resolve file no longer shows up here.
        // Any remaining row with an unknown payer stops the run.
        var payerNotFoundRows = GetPayerNotFoundRows(rowsForProcessing, payers);
        if (payerNotFoundRows.Count > 0)
        {
            // Processed counts distinct affected claims, and skipped counts distinct payer names
            // ignoring case and outer spaces. Six rows across four claims naming "Payer A", "payer
            // a " and "Payer B" give 4 and 2.
            var payerValidationClaimsProcessed = CountUniqueClaimIds(payerNotFoundRows);
            var payerSkippedCount = payerNotFoundRows.Select(r => r.PrimaryPayerName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var payerValidationLast = await GetLastItemsNotFoundAsync(session.Id, ArAnalysisPipelineStage.PayerValidation, cancellationToken);
            // Null when no earlier not-found count exists for this stage. Otherwise it is the
            // earlier count minus this run's distinct names, floored at zero: 5 earlier and 2 now
            // give 3.
            var payerValidationPendingInSession = payerValidationLast.HasValue ? Math.Max(0, payerValidationLast.Value - payerSkippedCount) : (int?)null;
            // The payer slot records blocked claims as processed and the rest as passing. With 20
            // claims and 4 blocked, it is (20, 4, 0, excluded count, 16).
            UpdateResolutionSummary(session, null, null, new StepResolutionSummary(byClcid.Count, payerValidationClaimsProcessed, 0, excludedSet.Count, byClcid.Count - payerValidationClaimsProcessed), null, null);
            _logger.LogInformation("AR pipeline session {SessionId}: pausing for payer-not-found, count={Count}", sessionId, payerNotFoundRows.Count);
            await PauseForPayerNotFoundAsync(session, payerNotFoundRows, cancellationToken);
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.PayerValidation, byClcid.Count, null, null, null, payerSkippedCount, payerValidationPendingInSession, byClcid.Count - payerValidationClaimsProcessed, session.ResolutionSummaryJson, cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Payer & Plan Validation", "ActionRequired", "Payer not found", cancellationToken);
            // The same code is returned for the payer, plan and participation pauses. Only the
            // stage notification sent just before tells them apart.
            return new ArPipelineResult(false, "EnrichmentPending");
        }
        var payerClaimsResolved = 0;
        if (!string.IsNullOrWhiteSpace(session.ResolutionSummaryJson))
        {
            try
            {
                // Carries the pending count from the saved summary into the completed summary, and
                // on later runs the count already resolved. Blank or malformed JSON leaves the count
                // at 0 and does not stop the run.
                var summary = JsonSerializer.Deserialize<ResolutionSummaryDto>(session.ResolutionSummaryJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // The addition is on nullable ints, so a missing payer section or a null in either
                // field makes the sum null and the count 0. Pending 3 and resolved 2 give 5.
                payerClaimsResolved = (summary?.Payer?.ClaimsPending + summary?.Payer?.ClaimsResolved) ?? 0;
            }
            catch { /* ignore */ }
        }
        // With no payer rows outstanding, processed drops to 0, the carried count becomes the
        // resolved figure and every in-scope claim passes.
        UpdateResolutionSummary(session, null, null, new StepResolutionSummary(byClcid.Count, 0, payerClaimsResolved, excludedSet.Count, byClcid.Count), null, null);
        session.PayerValidationStatus = ArValidationStepStatus.Completed;
        await _context.SaveChangesAsync(cancellationToken);
        // The comparison is lifted over int?, so null != 0 is true. With no earlier count, the
        // summary is still emitted with 0; it is skipped only when the last recorded count is
        // exactly 0.
        var payerLast = await GetLastItemsNotFoundAsync(session.Id, ArAnalysisPipelineStage.PayerValidation, cancellationToken);
        if (payerLast != 0)
        {
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.PayerValidation, byClcid.Count, null, null, null, 0, payerLast.GetValueOrDefault(), byClcid.Count, session.ResolutionSummaryJson, cancellationToken);
        }
        await _progressNotifier.NotifyStageChangedAsync(sessionId, "Payer Validation", "Completed", null, cancellationToken);
        // PayerValidationStatus is already saved as Completed before this gate, so the pause keeps
        // that progress.
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.PayerValidation))
        {
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Payer Validation", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinuePayerValidation");
        }

        // Plan-not-found resolutions are applied after the payer check above. A resolved payer
        // name replaces both payer fields only when it is non-empty. Plan name and plan ID use ??,
        // so an empty string in the file replaces the intake value while a null keeps it.
        if (!string.IsNullOrEmpty(session.PlanNotFoundFileStoragePath))
        {
            await using var planResolveStream = await _fileStorage.OpenReadAsync(session.PlanNotFoundFileStoragePath, cancellationToken);
            if (planResolveStream != null)
            {
                var resolvedPlanRows = _fileService.ParsePlanNotFoundResolveRows(planResolveStream);
                if (resolvedPlanRows.Count > 0)
                {
                    var claimIdToResolved = new Dictionary<string, (string? PayerName, string? PlanName, string? PlanId)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (clientClaimId, payerName, planName, planId) in resolvedPlanRows)
                        claimIdToResolved.TryAdd(clientClaimId.Trim(), (payerName, planName, planId));
                    for (var i = 0; i < rowsForProcessing.Count; i++)
                    {
                        if (!claimIdToResolved.TryGetValue(rowsForProcessing[i].ClientClaimId.Trim(), out var resolved))
                            continue;
                        var row = rowsForProcessing[i];
                        rowsForProcessing[i] = row with
                        {
                            PrimaryPayerName = string.IsNullOrEmpty(resolved.PayerName) ? row.PrimaryPayerName : resolved.PayerName!,
                            PayerName = string.IsNullOrEmpty(resolved.PayerName) ? row.PayerName : resolved.PayerName!,
                            PlanName = resolved.PlanName ?? row.PlanName,
                            PlanId = resolved.PlanId ?? row.PlanId
                        };
                    }
                    _logger.LogInformation("AR pipeline session {SessionId}: merged {Count} plan data from plan-not-found resolve file into intake", sessionId, resolvedPlanRows.Count);
                }
            }
        }
        // The matched-plan map, the second tuple element, is discarded here. Categorization calls
        // GetPlanNotFoundRows again to get it.
        var (planNotFoundList, _) = GetPlanNotFoundRows(rowsForProcessing, payers, plans);
        if (planNotFoundList.Count > 0)
        {
            var planValidationClaimsProcessed = CountUniqueClaimIds(planNotFoundList);
            // Counts distinct payer and plan pairs after trimming and invariant lowercasing, with
            // a null plan name counted as empty. ("Payer A", "Gold") and ("payer a ", "GOLD")
            // count once.
            var planValidationSkipped = planNotFoundList.Select(r => (r.PrimaryPayerName.Trim().ToLowerInvariant(), (r.PlanName ?? string.Empty).Trim().ToLowerInvariant())).Distinct().Count();
            var planValidationLast = await GetLastItemsNotFoundAsync(session.Id, ArAnalysisPipelineStage.PlanValidation, cancellationToken);
            // Same arithmetic as for payers: null when no earlier count exists, otherwise the
            // earlier count minus the distinct pairs, never below zero.
            var planValidationPendingInSession = planValidationLast.HasValue ? Math.Max(0, planValidationLast.Value - planValidationSkipped) : (int?)null;
            UpdateResolutionSummary(session, null, null, null, new StepResolutionSummary(byClcid.Count, planValidationClaimsProcessed, 0, excludedSet.Count, byClcid.Count - planValidationClaimsProcessed), null);
            _logger.LogInformation("AR pipeline session {SessionId}: pausing for plan-not-found, count={Count}", sessionId, planNotFoundList.Count);
            await PauseForPlanNotFoundAsync(session, planNotFoundList, cancellationToken);
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.PlanValidation, byClcid.Count, null, null, null, planValidationSkipped, planValidationPendingInSession, byClcid.Count - planValidationClaimsProcessed, session.ResolutionSummaryJson, cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Payer & Plan Validation", "ActionRequired", "Plan not found", cancellationToken);
            return new ArPipelineResult(false, "EnrichmentPending");
        }
        var planClaimsResolved = 0;
        if (!string.IsNullOrWhiteSpace(session.ResolutionSummaryJson))
        {
            try
            {
                var summary = JsonSerializer.Deserialize<ResolutionSummaryDto>(session.ResolutionSummaryJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // Carried the same way as the payer total. A missing Plan section or a null field
                // gives 0.
                planClaimsResolved = (summary?.Plan?.ClaimsPending + summary?.Plan?.ClaimsResolved) ?? 0;
            }
            catch { /* ignore */ }
        }
        UpdateResolutionSummary(session, null, null, null, new StepResolutionSummary(byClcid.Count, 0, planClaimsResolved, excludedSet.Count, byClcid.Count), null);
        session.PlanValidationStatus = ArValidationStepStatus.Completed;
        await _context.SaveChangesAsync(cancellationToken);
        // As with payerLast, a null last count still emits a summary with 0.
        var planLast = await GetLastItemsNotFoundAsync(session.Id, ArAnalysisPipelineStage.PlanValidation, cancellationToken);
        if (planLast != 0)
        {
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.PlanValidation, byClcid.Count, null, null, null, 0, planLast.GetValueOrDefault(), byClcid.Count, session.ResolutionSummaryJson, cancellationToken);
        }
        await _progressNotifier.NotifyStageChangedAsync(sessionId, "Plan Validation", "Completed", null, cancellationToken);
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.PlanValidation))
        {
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Plan Validation", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinuePlanValidation");
        }

        // Phase 3: Provider Participation Validation
        var participationStatusMap = DeserializeParticipationStatusMap(session.ProviderParticipationStatusMapJson);
        // Statuses from the provider participation resolve file overwrite any existing entry for
        // the same provider, payer and plan key. They are saved to the session at once, so they
        // survive even if the run stops later.
        if (!string.IsNullOrEmpty(session.ProviderParticipationNotFoundFileStoragePath))
        {
            await using var participationResolveStream = await _fileStorage.OpenReadAsync(session.ProviderParticipationNotFoundFileStoragePath, cancellationToken);
            if (participationResolveStream != null)
            {
                var resolvedParticipationRows = _fileService.ParseRenderingProviderParticipationResolveRows(participationResolveStream);
                if (resolvedParticipationRows.Count > 0)
                {
                    foreach (var (providerName, payerName, planName, status) in resolvedParticipationRows)
                    {
                        var comboKey = BuildParticipationComboKey(providerName, payerName, planName);
                        participationStatusMap[comboKey] = status;
                    }
                    session.ProviderParticipationStatusMapJson = JsonSerializer.Serialize(participationStatusMap);
                    await _context.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("AR pipeline session {SessionId}: merged {Count} combo rows from provider participation resolve file", sessionId, resolvedParticipationRows.Count);
                }
            }
        }
        // Claims listed as out-of-network get "OON" for their combo only where no status exists
        // yet, so a resolve-file status wins. These additions stay in this in-memory map. The
        // session JSON read again during categorization does not hold them.
        var oonClaimIds = GetExcludedClaimIds(session.ProviderParticipationOonClaimIdsJson);
        if (oonClaimIds.Count > 0)
        {
            foreach (var row in rowsForProcessing)
            {
                if (!oonClaimIds.Contains(row.ClientClaimId.Trim())) continue;
                var comboKey = BuildParticipationComboKey(row.RenderingProviderName, row.PrimaryPayerName, row.PlanName);
                participationStatusMap.TryAdd(comboKey, "OON");
            }
        }
        // Pending combos that already have any status are removed, so only combos with no status
        // at all stop the run.
        var renderingProviderParticipationPendingRows = GetRenderingProviderParticipationPendingRows(rowsForProcessing, payers, plans);
        if (participationStatusMap.Count > 0)
            renderingProviderParticipationPendingRows.RemoveAll(r => participationStatusMap.ContainsKey(r.ParticipationComboKey));
        if (renderingProviderParticipationPendingRows.Count > 0)
        {
            // The number of claims touched by the still-pending combos fills the processed
            // position of the participation slot. The remainder is recorded as passing.
            var prpClaimsAffected = CountClaimsAffectedByParticipationCombos(renderingProviderParticipationPendingRows, rowsForProcessing);
            UpdateResolutionSummary(session, null, null, null, null, new StepResolutionSummary(byClcid.Count, prpClaimsAffected, 0, excludedSet.Count, byClcid.Count - prpClaimsAffected));
            await PauseForRenderingProviderParticipationAsync(session, renderingProviderParticipationPendingRows, cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Provider Participation Validation", "ActionRequired", "Provider participation not found", cancellationToken);
            return new ArPipelineResult(false, "EnrichmentPending");
        }
        var prpClaimsResolved = 0;
        if (!string.IsNullOrWhiteSpace(session.ResolutionSummaryJson))
        {
            try
            {
                var summary = JsonSerializer.Deserialize<ResolutionSummaryDto>(session.ResolutionSummaryJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                prpClaimsResolved = (summary?.ProviderParticipation?.ClaimsPending + summary?.ProviderParticipation?.ClaimsResolved) ?? 0;
            }
            catch { /* ignore */ }
        }
        UpdateResolutionSummary(session, null, null, null, null, new StepResolutionSummary(byClcid.Count, 0, prpClaimsResolved, excludedSet.Count, byClcid.Count));
        // Reaching this point marks payer and plan validation Passed and provider participation
        // Completed, all in one save.
        session.PayerValidationStatus = ArValidationStepStatus.Passed;
        session.PlanValidationStatus = ArValidationStepStatus.Passed;
        session.ProviderParticipationValidationStatus = ArValidationStepStatus.Completed;
        await _context.SaveChangesAsync(cancellationToken);
        // These counts take the first row of each group built before the resolve-file merges, so
        // they reflect the intake's names. Blank names are skipped and case is ignored.
        var providerCount = byClcid.Select(g => g.First().RenderingProviderName?.Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var payerCount = byClcid.Select(g => g.First().PrimaryPayerName?.Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var planCount = byClcid.Select(g => g.First().PlanName?.Trim()).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // The provider count goes in the first count position, and the plan and payer counts in
        // later ones.
        await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.ProviderParticipation, providerCount, null, null, null, 0, planCount, payerCount, session.ResolutionSummaryJson, cancellationToken);
        await _progressNotifier.NotifyStageChangedAsync(sessionId, "Provider Participation Validation", "Completed", null, cancellationToken);
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.ProviderParticipation))
        {
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Provider Participation Validation", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueProviderParticipation");
        }

        // Phase 4: Facility Participation Validation
        var facilityStatusMap = DeserializeParticipationStatusMap(session.FacilityParticipationStatusMapJson);
        // The same merge as for provider participation, keyed by facility, payer and plan, and
        // saved at once.
        if (!string.IsNullOrEmpty(session.FacilityParticipationNotFoundFileStoragePath))
        {
            await using var facilityResolveStream = await _fileStorage.OpenReadAsync(session.FacilityParticipationNotFoundFileStoragePath, cancellationToken);
            if (facilityResolveStream != null)
            {
                var resolvedFacilityRows = _fileService.ParseFacilityParticipationResolveRows(facilityResolveStream);
                if (resolvedFacilityRows.Count > 0)
                {
                    foreach (var (facilityName, payerName, planName, status) in resolvedFacilityRows)
                    {
                        var comboKey = BuildParticipationComboKey(facilityName, payerName, planName);
                        facilityStatusMap[comboKey] = status;
                    }
                    session.FacilityParticipationStatusMapJson = JsonSerializer.Serialize(facilityStatusMap);
                    await _context.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation("AR pipeline session {SessionId}: merged {Count} combo rows from facility participation resolve file", sessionId, resolvedFacilityRows.Count);
                }
            }
        }
        var facilityPendingRows = GetFacilityParticipationPendingRows(rowsForProcessing, payers, plans)
            .Where(row => !facilityStatusMap.ContainsKey(BuildParticipationComboKey(row.FacilityName, row.PrimaryPayerName, row.PlanName)))
            .ToList();
        // Facility combos that still have no status default to "OON" instead of pausing, so this
        // stage never asks for input. The map is serialized here and saved together with the
        // status change below.
        if (facilityPendingRows.Count > 0)
        {
            foreach (var row in facilityPendingRows)
            {
                var comboKey = BuildParticipationComboKey(row.FacilityName, row.PrimaryPayerName, row.PlanName);
                if (!facilityStatusMap.ContainsKey(comboKey)) facilityStatusMap[comboKey] = "OON";
            }
            session.FacilityParticipationStatusMapJson = JsonSerializer.Serialize(facilityStatusMap);
        }
        // Facility validation is marked Passed and acknowledged automatically, so no continue
        // prompt is ever sent for it.
        session.FacilityParticipationValidationStatus = ArValidationStepStatus.Passed;
        session.CurrentStage = "Facility Participation Validation";
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.FacilityParticipation))
            StageAcknowledgmentHelper.Acknowledge(session, ArAnalysisPipelineStage.FacilityParticipation);
        await _context.SaveChangesAsync(cancellationToken);

        // Read before any categorization work. A run made after acknowledgment skips straight to
        // the guards and uses the stored claim details.
        var categorizationAcknowledged = StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.CategorizationGuard);
        // Regrouping picks up the payer and plan values merged into rowsForProcessing; the earlier
        // groups still hold intake records. planMatched maps a (payer name, plan key) pair to the
        // matched plan ID.
        byClcid = rowsForProcessing.GroupBy(r => r.ClientClaimId.Trim(), StringComparer.OrdinalIgnoreCase).ToList();
        var (planNotFoundRows, planMatched) = GetPlanNotFoundRows(rowsForProcessing, payers, plans);

        // Phase 5: Categorization
        if (!categorizationAcknowledged)
        {
            // Statuses come from the saved JSON, which holds resolve-file entries but not this
            // run's in-memory OON additions.
            var storedParticipationMap = DeserializeParticipationStatusMap(session.ProviderParticipationStatusMapJson);
            // Looks for any claim on an active Commercial plan that counts as in-network and stops
            // at the first one found. Claims without a matched plan are skipped.
            var hasCommercialIn = false;
            foreach (var group in byClcid)
            {
                var first = group.First();
                var payerName = first.PrimaryPayerName.Trim();
                // The plan key prefers PlanId. " 123 " gives "id:123", a blank PlanId with
                // PlanName "Gold" gives "name:Gold", and both missing give "name:".
                var planKey = string.IsNullOrWhiteSpace(first.PlanId) ? "name:" + first.PlanName?.Trim() : "id:" + first.PlanId.Trim();
                if (!planMatched.TryGetValue((payerName, planKey), out var planIds))
                    continue;
                var matchedPlan = plans.FirstOrDefault(p => p.Id == planIds.planId);
                if (matchedPlan == null || matchedPlan.PlanCategory != PlanCategory.Commercial)
                    continue;
                // A plan without OON benefits always counts as in-network. With OON benefits the
                // stored status decides, and a combo with no stored status stays OON.
                var isOon = matchedPlan.OonBenefits;
                if (matchedPlan.OonBenefits)
                {
                    var partComboKey = BuildParticipationComboKey(first.RenderingProviderName, payerName, first.PlanName);
                    if (storedParticipationMap.TryGetValue(partComboKey, out var partStatus))
                        isOon = string.Equals(partStatus, "OON", StringComparison.OrdinalIgnoreCase);
                }
                if (!isOon)
                {
                    hasCommercialIn = true;
                    break;
                }
            }

            // In custom fee schedule mode the run waits until a schedule covering all claims
            // exists. The lookup is awaited only in that mode.
            var awaitingCustomFeeSchedule = session.FsApplicationMode == FeeScheduleApplicationMode.CustomClientFeeSchedule;
            if (awaitingCustomFeeSchedule)
                awaitingCustomFeeSchedule = !await HasCustomFeeScheduleAsync(sessionId, CustomFeeScheduleScope.AllClaims, cancellationToken);
            if (awaitingCustomFeeSchedule)
            {
                session.ValueCalculationStatus = ArValidationStepStatus.AwaitingCustomFeeScheduleUpload;
                session.SessionStatus = ArAnalysisSessionStatus.AwaitingInput;
                session.CurrentStage = "Awaiting custom Fee Schedule upload (Mode 2)";
                await _context.SaveChangesAsync(cancellationToken);
                await _progressNotifier.NotifyStageChangedAsync(sessionId, "Value Calculation", "AwaitingCustomFeeScheduleUpload", "Custom client Fee Schedule required (Mode 2)", cancellationToken);
                return new ArPipelineResult(false, "AwaitingCustomFeeScheduleUpload");
            }
            // Standard mode with at least one in-network commercial claim needs a strategy or a
            // multiplier before value calculation. With neither set, the run asks for a strategy.
            if (session.FsApplicationMode == FeeScheduleApplicationMode.Standard && hasCommercialIn
                && !session.CommercialInStrategy.HasValue && !session.CommercialMedicareMultiplierPct.HasValue)
            {
                session.ValueCalculationStatus = ArValidationStepStatus.AwaitingFsModeSelection;
                session.SessionStatus = ArAnalysisSessionStatus.AwaitingInput;
                session.CurrentStage = "Awaiting Commercial IN strategy (Option 1 multiplier vs Option 2 custom FS)";
                await _context.SaveChangesAsync(cancellationToken);
                await _progressNotifier.NotifyStageChangedAsync(sessionId, "Value Calculation", "AwaitingFsModeSelection", "Commercial IN strategy required", cancellationToken);
                return new ArPipelineResult(false, "AwaitingFsModeSelection");
            }
            // Reached only when a strategy or a multiplier is set. A strategy other than the
            // custom schedule, with no multiplier, asks for the multiplier. A multiplier with no
            // strategy passes this check and the next one.
            if (session.FsApplicationMode == FeeScheduleApplicationMode.Standard && hasCommercialIn
                && session.CommercialInStrategy != CommercialInStrategy.CustomFeeSchedule && !session.CommercialMedicareMultiplierPct.HasValue)
            {
                session.ValueCalculationStatus = ArValidationStepStatus.AwaitingClientInput;
                session.SessionStatus = ArAnalysisSessionStatus.AwaitingInput;
                session.CurrentStage = "Awaiting Commercial IN Medicare % multiplier";
                await _context.SaveChangesAsync(cancellationToken);
                await _progressNotifier.NotifyStageChangedAsync(sessionId, "Value Calculation", "AwaitingClientInputMultiplier", "Commercial IN Medicare % multiplier required", cancellationToken);
                return new ArPipelineResult(false, "AwaitingClientInputMultiplier");
            }
            // Choosing the custom schedule strategy requires an upload scoped to Commercial IN.
            // The multiplier is not consulted in this check.
            var awaitingCommercialInFeeSchedule = session.FsApplicationMode == FeeScheduleApplicationMode.Standard && hasCommercialIn
                && session.CommercialInStrategy == CommercialInStrategy.CustomFeeSchedule;
            if (awaitingCommercialInFeeSchedule)
                awaitingCommercialInFeeSchedule = !await HasCustomFeeScheduleAsync(sessionId, CustomFeeScheduleScope.CommercialIn, cancellationToken);
            if (awaitingCommercialInFeeSchedule)
            {
                session.ValueCalculationStatus = ArValidationStepStatus.AwaitingCustomFeeScheduleUpload;
                session.SessionStatus = ArAnalysisSessionStatus.AwaitingInput;
                session.CurrentStage = "Awaiting Commercial IN custom Fee Schedule upload (Option 2)";
                await _context.SaveChangesAsync(cancellationToken);
                await _progressNotifier.NotifyStageChangedAsync(sessionId, "Value Calculation", "AwaitingCustomFeeScheduleUpload", "Commercial IN custom Fee Schedule required (Option 2)", cancellationToken);
                return new ArPipelineResult(false, "AwaitingCustomFeeScheduleUpload");
            }

            // Until the stage is acknowledged, every run recomputes categorization from here and
            // replaces the stored details.
            session.CurrentStage = "Categorization";
            _logger.LogInformation("AR pipeline session {SessionId}: categorization planMatched={MatchedCount}, planNotFound={NotFoundCount}, inScope={InScopeCount}, byClcid={GroupCount}", sessionId, planMatched.Count, planNotFoundRows.Count, rowsForProcessing.Count, byClcid.Count);
            // Only the first three claims are logged as samples.
            foreach (var sample in byClcid.Take(3))
            {
                var first = sample.First();
                _logger.LogInformation("AR pipeline session {SessionId}: sample claim {ClaimId}: PrimaryPayerName={PrimaryPayerName}, PlanName={PlanName}, PlanId={PlanId}, PayerName={PayerName}", sessionId, first.ClientClaimId, first.PrimaryPayerName, first.PlanName ?? "(null)", first.PlanId ?? "(null)", first.PayerName);
            }
            var totalUnderpayment = 0m;
            var underbilledClaimCount = 0;
            var totalUnderbilledAmount = 0m;
            var maxPotentialRecovery = 0m;
            // Duplicate payer names keep the first payer. Aliases are added afterwards with
            // TryAdd, so a payer's own name always wins over an alias with the same text, and
            // among equal aliases the first payer wins.
            var payerByName = payers.GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var p in payers)
                if (!string.IsNullOrEmpty(p.Aliases))
                    foreach (var alias in p.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        payerByName.TryAdd(alias.Trim(), p);

            // Each claim is counted once under the entity type of its responsible payer: PayerName
            // when present, otherwise PrimaryPayerName. Names not found, even through aliases,
            // count as "Other".
            var payerEntityTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in byClcid)
            {
                var first = group.First();
                var responsibleName = (string.IsNullOrWhiteSpace(first.PayerName) ? first.PrimaryPayerName : first.PayerName).Trim();
                var entityTypeKey = payerByName.TryGetValue(responsibleName, out var entityPayer) ? entityPayer.EntityType.ToString() : "Other";
                payerEntityTypeCounts[entityTypeKey] = payerEntityTypeCounts.GetValueOrDefault(entityTypeKey) + 1;
            }
            var breakdownCategoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Commercial sub-category counts (Commercial IN / Commercial OON)
            var commercialSubCategoryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var serviceTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var claimParticipationMap = DeserializeParticipationStatusMap(session.ProviderParticipationStatusMapJson);
            // Seeded so that all three tiers appear in the serialized result even at zero. Any
            // other tier name is still summed below but is not serialized.
            var priorityAmountMap = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase) { ["High"] = 0m, ["Mid"] = 0m, ["Low"] = 0m };
            // Aging buckets for underpayment contingency fee computation (index 0..3 matches GetContingencyBandIndex)
            var agingBucketBands = new (string Label, decimal Rate, decimal Amount)[]
            {
                ("< 1 Year",   0.20m, 0m),
                ("1-2 Years",  0.30m, 0m),
                ("2-3 Years",  0.40m, 0m),
                ("> 3 Years",  0.50m, 0m),
            };
            var claimDetails = new List<ArAnalysisClaimDetail>(byClcid.Count);
            // Each claim takes its plan, payer, service date, state and location from its first
            // row. Line values come from every row.
            foreach (var group in byClcid)
            {
                var representative = group.First();
                var claimRows = group.ToList();
                var payerName = representative.PrimaryPayerName.Trim();
                var planKey = string.IsNullOrWhiteSpace(representative.PlanId) ? "name:" + representative.PlanName?.Trim() : "id:" + representative.PlanId.Trim();

                Plan? planFromGroup = null;
                if (planMatched.TryGetValue((payerName, planKey), out var planIds))
                {
                    planFromGroup = plans.FirstOrDefault(p => p.Id == planIds.planId);
                }

                // These defaults are what a claim keeps when no branch below sets them: zero
                // underpayment and MER, no category label, and NotApplicable no-pay/denial
                // categories.
                decimal claimUnderpayment = 0, claimMerFs = 0;
                ArMerClaimResult? merResult = null;
                IReadOnlyList<ArCptLineNoPayDenialResult>? noPayDenialLines = null;
                NoPayDenialCategory? noPayDenialCategory = null;
                bool isMerApplicable = false;
                string? planCategoryLabel = null;
                string? commercialSubCategory = null;
                string? serviceType = null;
                string? payerEntityTypeStr = null;

                if (planFromGroup != null)
                {
                    // The enriched context supplies the category string, the initial OON flag and
                    // the OON benefits percentage that are passed to MER.
                    var (planCategoryStr, isOon, oonBenefitsPct) = BuildEnrichedClaimContext(planFromGroup);
                    // For Commercial plans with OON benefits, a stored participation status
                    // overrides the initial flag. Without a stored status, the flag from
                    // BuildEnrichedClaimContext stands.
                    if (planFromGroup.PlanCategory == PlanCategory.Commercial && planFromGroup.OonBenefits)
                    {
                        // Plan allows OON → check participation combo map
                        var partComboKey = BuildParticipationComboKey(representative.RenderingProviderName, payerName, representative.PlanName);
                        if (claimParticipationMap.TryGetValue(partComboKey, out var partStatus))
                            isOon = string.Equals(partStatus, "OON", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (planFromGroup.PlanCategory == PlanCategory.Commercial && !planFromGroup.OonBenefits)
                    {
                        // Plan does not allow OON at all → force IN
                        isOon = false;
                    }

                    var isCommercialIn = planFromGroup.PlanCategory == PlanCategory.Commercial && !isOon;

                    // For a Commercial plan, one of isOon and isCommercialIn is always true, so
                    // MER always applies. Other categories apply only as MVA, NoFault or when
                    // flagged OON; the rest go to the no-pay/denial service.
                    isMerApplicable = isOon
                        || isCommercialIn
                        || planFromGroup.PlanCategory == PlanCategory.MVA
                        || planFromGroup.PlanCategory == PlanCategory.NoFault;

                    planCategoryLabel = GetPlanCategoryLabel(planFromGroup.PlanCategory);
                    breakdownCategoryCounts[planCategoryLabel] = breakdownCategoryCounts.GetValueOrDefault(planCategoryLabel) + 1;

                    // Commercial breakdown: split commercial claims by IN vs OON
                    if (planFromGroup.PlanCategory == PlanCategory.Commercial)
                    {
                        var subLabel = !isOon ? "Commercial IN" : "Commercial OON";
                        commercialSubCategory = subLabel;
                        commercialSubCategoryCounts[subLabel] = commercialSubCategoryCounts.GetValueOrDefault(subLabel) + 1;
                    }

                    if (isMerApplicable)
                    {
                        // Rows without a CPT/HCPCS code are left out. Units that parse to zero or
                        // less become 1, and so does unparseable text if ParseDecimal returns 0
                        // for it.
                        var cptLineInputs = group.Where(r => !string.IsNullOrWhiteSpace(r.CptHcpcs)).Select(r => new ArMerCptLineInput(r.CptHcpcs.Trim(), r.Modifiers, (ParseDecimal(r.Units) > 0 ? ParseDecimal(r.Units) : 1), ParseDecimal(r.BilledAmount), ParseDecimal(r.InsurancePayment))).ToList();
                        if (cptLineInputs.Count > 0)
                        {
                            // DateTime.TryParse uses the current culture. An unparseable date
                            // passes null to MER.
                            DateTime? serviceDate = DateTime.TryParse(representative.DateOfService, out var dos) ? dos : null;
                            decimal? commercialMultiplier = null;
                            if (isCommercialIn && session.CommercialMedicareMultiplierPct.HasValue)
                            {
                                var commercialMultiplierPct = session.CommercialMedicareMultiplierPct.Value;
                                // Values above 1 are read as percentages: 120 becomes 1.2 and 0.8
                                // stays 0.8. Any value above 1 is divided, so 1.5 becomes 0.015,
                                // while exactly 1 stays 1.
                                commercialMultiplier = commercialMultiplierPct > 1 ? commercialMultiplierPct / 100m : commercialMultiplierPct;
                            }
                            var merContext = new ArMerClaimContext(
                                planCategoryStr,
                                isOon,
                                oonBenefitsPct,
                                representative.State ?? "",
                                representative.ZipCode,
                                representative.Pos,
                                session.OrganizationId,
                                serviceDate,
                                commercialMultiplier,
                                isCommercialIn,
                                sessionId,
                                null,
                                representative.ClientClaimId
                            );
                            // A null result leaves underpayment and MER at 0 and logs a warning.
                            // Underbilled claims add their amount to the session total.
                            merResult = await _merCalculationService.CalculateMerForClaimAsync(cptLineInputs, merContext, cancellationToken);
                            claimUnderpayment = merResult?.ClaimUnderpayment ?? 0;
                            claimMerFs = merResult?.ClaimMerFs ?? 0;
                            if (merResult?.IsUnderbilled == true)
                            {
                                underbilledClaimCount++;
                                totalUnderbilledAmount += merResult.UnderbilledAmount;
                            }
                            if (merResult == null)
                                _logger.LogWarning("AR pipeline session {SessionId}: MER calculation returned null for claim {ClaimId}, payer={PayerName}. Check fee schedule applicability rule and UCR fee schedule for CPT codes.", sessionId, representative.ClientClaimId, payerName);
                        }
                    }
                    else
                    {
                        // All rows of the claim, including rows without a CPT code, go to the
                        // no-pay/denial service, so its line results are indexed by position in
                        // claimRows.
                        var noPayDenialResult = _noPayDenialService.ComputeForClaim(claimRows.Select(BuildNoPayDenialInput).ToList());
                        noPayDenialLines = noPayDenialResult?.LineResults;
                        noPayDenialCategory = noPayDenialResult?.ClaimCategory;
                    }

                    // Bands on claim MER: 1499.99 is Consultation, 1500 through 5000 is Procedure,
                    // and 5000.01 is Surgery. Claims with no MER get no service type.
                    if (isMerApplicable && claimMerFs > 0)
                    {
                        serviceType = claimMerFs < 1500 ? "Consultation" : claimMerFs <= 5000 ? "Procedure" : "Surgery";
                        serviceTypeCounts[serviceType] = serviceTypeCounts.GetValueOrDefault(serviceType) + 1;
                    }
                }
                else
                {
                    // Without a matched plan, the claim is classified through its responsible
                    // payer: PayerName when present, otherwise PrimaryPayerName, looked up by name
                    // or alias.
                    var responsiblePayerName = (string.IsNullOrWhiteSpace(representative.PayerName) ? representative.PrimaryPayerName : representative.PayerName).Trim();

                    if (payerByName.TryGetValue(responsiblePayerName, out var knownPayer) && knownPayer.EntityType == PayerEntityType.Insurance)
                    {
                        payerEntityTypeStr = knownPayer.EntityType.ToString();
                        // An Insurance payer whose sub-category is set and is not Commercial
                        // supplies the label. A Commercial or missing sub-category lands in
                        // Unclassified below.
                        if (knownPayer.InsuranceSubCategory.HasValue && knownPayer.InsuranceSubCategory.Value != PlanCategory.Commercial)
                        {
                            var subCategory = knownPayer.InsuranceSubCategory.Value;
                            planCategoryLabel = GetPlanCategoryLabel(subCategory);
                            breakdownCategoryCounts[planCategoryLabel] = breakdownCategoryCounts.GetValueOrDefault(planCategoryLabel) + 1;

                            isMerApplicable = subCategory == PlanCategory.MVA || subCategory == PlanCategory.NoFault;

                            if (isMerApplicable)
                            {
                                var cptLineInputs = group.Where(r => !string.IsNullOrWhiteSpace(r.CptHcpcs)).Select(r => new ArMerCptLineInput(r.CptHcpcs.Trim(), r.Modifiers, (ParseDecimal(r.Units) > 0 ? ParseDecimal(r.Units) : 1), ParseDecimal(r.BilledAmount), ParseDecimal(r.InsurancePayment))).ToList();
                                if (cptLineInputs.Count > 0)
                                {
                                    DateTime? serviceDate = DateTime.TryParse(representative.DateOfService, out var dos) ? dos : null;
                                    // MER runs with OON false, a fixed 0.50 benefits percentage,
                                    // no multiplier and no entity type. Unlike the matched-plan
                                    // branch, a null result is not logged here.
                                    var merCtx = new ArMerClaimContext(
                                        subCategory.ToString(),
                                        false,
                                        0.50m,
                                        representative.State ?? "",
                                        representative.ZipCode,
                                        representative.Pos,
                                        session.OrganizationId,
                                        serviceDate,
                                        null,
                                        false,
                                        sessionId,
                                        null,
                                        representative.ClientClaimId
                                    );
                                    merResult = await _merCalculationService.CalculateMerForClaimAsync(cptLineInputs, merCtx, cancellationToken);
                                    claimUnderpayment = merResult?.ClaimUnderpayment ?? 0;
                                    claimMerFs = merResult?.ClaimMerFs ?? 0;
                                    if (merResult?.IsUnderbilled == true) { underbilledClaimCount++; totalUnderbilledAmount += merResult.UnderbilledAmount; }
                                }
                            }
                            else
                            {
                                var noPayDenialResult = _noPayDenialService.ComputeForClaim(claimRows.Select(BuildNoPayDenialInput).ToList());
                                noPayDenialLines = noPayDenialResult?.LineResults;
                                noPayDenialCategory = noPayDenialResult?.ClaimCategory;
                            }

                            if (isMerApplicable && claimMerFs > 0)
                            {
                                serviceType = claimMerFs < 1500 ? "Consultation" : claimMerFs <= 5000 ? "Procedure" : "Surgery";
                                serviceTypeCounts[serviceType] = serviceTypeCounts.GetValueOrDefault(serviceType) + 1;
                            }
                        }
                        else
                        {
                            // Unclassified claims get only no-pay/denial results.
                            breakdownCategoryCounts["Unclassified"] = breakdownCategoryCounts.GetValueOrDefault("Unclassified") + 1;
                            var noPayDenialResult = _noPayDenialService.ComputeForClaim(claimRows.Select(BuildNoPayDenialInput).ToList());
                            noPayDenialLines = noPayDenialResult?.LineResults;
                            noPayDenialCategory = noPayDenialResult?.ClaimCategory;
                        }
                    }
                    else if (knownPayer != null)
                    {
                        payerEntityTypeStr = knownPayer.EntityType.ToString();
                        var entityTypeStr = knownPayer.EntityType.ToString();

                        // Aggregate label: primary Insurance payer with MVA sub-category → "MVA"; everything else → "UCR"
                        string aggregateLabel;
                        // An attorney responsible payer gets the label "MVA" when its primary
                        // payer is an Insurance payer with the MVA sub-category. For example, a
                        // PayerName naming an attorney and a PrimaryPayerName naming an MVA
                        // insurer give "MVA"; anything else gives "UCR".
                        if (knownPayer.EntityType == PayerEntityType.Attorney)
                        {
                            var payerNameForAgg = representative.PrimaryPayerName?.Trim();
                            aggregateLabel = !string.IsNullOrWhiteSpace(payerNameForAgg)
                                && payerByName.TryGetValue(payerNameForAgg, out var kp)
                                && kp.EntityType == PayerEntityType.Insurance
                                && kp.InsuranceSubCategory == PlanCategory.MVA
                                ? "MVA" : "UCR";
                        }
                        else
                        {
                            aggregateLabel = "UCR";
                        }
                        planCategoryLabel = aggregateLabel;
                        breakdownCategoryCounts[planCategoryLabel] = breakdownCategoryCounts.GetValueOrDefault(planCategoryLabel) + 1;

                        var cptLineInputs = group.Where(r => !string.IsNullOrWhiteSpace(r.CptHcpcs)).Select(r => new ArMerCptLineInput(r.CptHcpcs.Trim(), r.Modifiers, (ParseDecimal(r.Units) > 0 ? ParseDecimal(r.Units) : 1), ParseDecimal(r.BilledAmount), ParseDecimal(r.InsurancePayment))).ToList();
                        if (cptLineInputs.Count > 0)
                        {
                            DateTime? serviceDate = DateTime.TryParse(representative.DateOfService, out var dos) ? dos : null;
                            var merCtx = new ArMerClaimContext(
                                aggregateLabel,
                                false,
                                0.50m,
                                representative.State ?? "",
                                representative.ZipCode,
                                representative.Pos,
                                session.OrganizationId,
                                serviceDate,
                                null,
                                false,
                                sessionId,
                                entityTypeStr,
                                representative.ClientClaimId
                            );
                            // The entity type and aggregate label passed in the context are the
                            // same values the warning below reports when MER returns null.
                            merResult = await _merCalculationService.CalculateMerForClaimAsync(cptLineInputs, merCtx, cancellationToken);
                            claimUnderpayment = merResult?.ClaimUnderpayment ?? 0;
                            claimMerFs = merResult?.ClaimMerFs ?? 0;
                            if (merResult?.IsUnderbilled == true) { underbilledClaimCount++; totalUnderbilledAmount += merResult.UnderbilledAmount; }
                            if (merResult == null)
                                _logger.LogWarning("AR pipeline session {SessionId}: MER returned null for non-Insurance claim {ClaimId} payer={PayerName} entityType={EntityType} planCategory={PlanCategory}. Ensure an active FeeScheduleApplicabilityRule exists for this PayerEntityType/PlanCategory.", sessionId, representative.ClientClaimId, responsiblePayerName, entityTypeStr, aggregateLabel);
                        }
                        // The service type is set whenever MER returns a positive value, without
                        // the isMerApplicable check that the other branches use.
                        if (claimMerFs > 0)
                        {
                            serviceType = claimMerFs < 1500 ? "Consultation" : claimMerFs <= 5000 ? "Procedure" : "Surgery";
                            serviceTypeCounts[serviceType] = serviceTypeCounts.GetValueOrDefault(serviceType) + 1;
                        }
                        var noPayDenialResult = _noPayDenialService.ComputeForClaim(claimRows.Select(BuildNoPayDenialInput).ToList());
                        noPayDenialLines = noPayDenialResult?.LineResults;
                        noPayDenialCategory = noPayDenialResult?.ClaimCategory;
                    }
                    else
                    {
                        var noPayDenialResult = _noPayDenialService.ComputeForClaim(claimRows.Select(BuildNoPayDenialInput).ToList());
                        noPayDenialLines = noPayDenialResult?.LineResults;
                        noPayDenialCategory = noPayDenialResult?.ClaimCategory;
                    }
                }

                // Tiers come from the claim's underpayment and the default thresholds. Claims with
                // zero underpayment are tiered too and add 0 to their tier's amount.
                var assessedPriorityTier = _priorityTierService.GetPriorityTier(claimUnderpayment, ArPriorityTierThresholds.Default);
                priorityAmountMap[assessedPriorityTier.PriorityTier] = priorityAmountMap.GetValueOrDefault(assessedPriorityTier.PriorityTier) + claimUnderpayment;
                totalUnderpayment += claimUnderpayment;

                var contingencyFeePct = 0m;
                var contingencyFeeAmount = 0m;
                // Only positive underpayments incur a contingency fee. With 1,000 underpaid and a
                // service date in band 1, the rate is 0.30, so 300 goes to the claim, to
                // maxPotentialRecovery and to that band's amount.
                if (claimUnderpayment > 0)
                {
                    // Map service date to aging bucket (0=<1yr, 1=1-2yr, 2=2-3yr, 3=>3yr)
                    var bandIndex = GetContingencyBandIndex(representative.DateOfService);
                    contingencyFeePct = agingBucketBands[bandIndex].Rate;
                    contingencyFeeAmount = claimUnderpayment * contingencyFeePct;
                    maxPotentialRecovery += contingencyFeeAmount;
                    // Accumulate the contingency fee amount into the aging bucket for this claim
                    agingBucketBands[bandIndex] = new(
                        agingBucketBands[bandIndex].Label,
                        agingBucketBands[bandIndex].Rate,
                        agingBucketBands[bandIndex].Amount + contingencyFeeAmount
                    );
                }

                var lineDetails = new List<ArAnalysisClaimLineDetail>();
                // Uses the same CPT filter and order as the MER inputs, so MER line results can be
                // matched to rows by index. Changing either filter breaks this match. No-pay/denial
                // results cover every claim row, so they are matched by the row's place in claimRows.
                var currentClaimRows = claimRows.Where(r => !string.IsNullOrWhiteSpace(r.CptHcpcs)).ToList();
                for (var i = 0; i < currentClaimRows.Count; i++)
                {
                    var row = currentClaimRows[i];
                    // Uses the MER line result at the same index when there is one. A shorter or
                    // null list leaves the line's MER fields at 0 or null.
                    var lr = merResult?.LineResults is { } lines && i < lines.Count ? lines[i] : null;
                    // IndexOf compares records by value, so two rows with identical contents both
                    // resolve to the first one's position.
                    var claimRowIndex = claimRows.IndexOf(row);
                    var noPayDenialLine = noPayDenialLines is { } noPayLines && claimRowIndex < noPayLines.Count ? noPayLines[claimRowIndex] : null;
                    // The allowed amount prefers the row's AllowedAmount. Failing that, when
                    // payment or patient responsibility is present, it is their sum: 80 paid plus
                    // 20 patient gives 100. Otherwise it is null. A missing no-pay/denial line
                    // falls back to NotApplicable.
                    lineDetails.Add(new ArAnalysisClaimLineDetail
                    {
                        Id = Guid.NewGuid(),
                        OrganizationId = session.OrganizationId,
                        SourceRowIndex = row.RowIndex,
                        CptHcpcs = row.CptHcpcs.Trim(),
                        Modifiers = row.Modifiers,
                        Units = ParseDecimal(row.Units) > 0 ? ParseDecimal(row.Units) : 1,
                        BilledAmount = ParseDecimal(row.BilledAmount),
                        PaidAmount = ParseDecimal(row.InsurancePayment),
                        AllowedAmount = ParseDecimalNullable(row.AllowedAmount) ?? (row.InsurancePayment != null || row.PatientResponsibility != null ? ParseDecimal(row.InsurancePayment) + ParseDecimal(row.PatientResponsibility) : (decimal?)null),
                        AdjustmentAmount = ParseDecimalNullable(row.AdjustmentAmount),
                        PatientResponsibility = ParseDecimalNullable(row.PatientResponsibility),
                        FeeScheduleCode = lr?.FeeScheduleCode,
                        CptMerFs = lr?.CptMerFs ?? 0,
                        CptMerAllowed = lr?.CptMerAllowed ?? 0,
                        CptMerOonAdjusted = lr?.CptMerOonPlanBenefitsAdjusted,
                        CptMerFs50th = lr?.CptMerFs50th,
                        CptMerFs60th = lr?.CptMerFs60th,
                        CptMerFs70th = lr?.CptMerFs70th,
                        CptMerFs75th = lr?.CptMerFs75th,
                        CptMerFs80th = lr?.CptMerFs80th,
                        CptMerFs85th = lr?.CptMerFs85th,
                        CptMerFs90th = lr?.CptMerFs90th,
                        CptMerFs95th = lr?.CptMerFs95th,
                        CptUnderpaymentFs = lr?.CptUnderpaymentFs ?? 0,
                        CptUnderpaymentAllowed = lr?.CptUnderpaymentAllowed ?? 0,
                        CptUnderpaymentOon = lr?.CptUnderpaymentOon,
                        NoPayDenialCategory = noPayDenialLine?.Category ?? NoPayDenialCategory.NotApplicable,
                    });
                }

                // Each claim total is null when no row carries the field, and otherwise the sum
                // across all rows. Total allowed follows the line rule. The claim counts as
                // secondary-responsible when PayerName equals SecondaryPayerName, ignoring case
                // and outer spaces.
                var claimDetail = new ArAnalysisClaimDetail
                {
                    Id = Guid.NewGuid(),
                    ArAnalysisSessionId = sessionId,
                    OrganizationId = session.OrganizationId,
                    ClientClaimId = representative.ClientClaimId,
                    SourceRowIndex = representative.RowIndex,
                    ServiceLineCount = claimRows.Count,
                    DateOfService = representative.DateOfService,
                    PayerName = payerName,
                    PlanName = representative.PlanName,
                    RenderingProviderName = representative.RenderingProviderName,
                    ResponsibleIsSecondary = !string.IsNullOrWhiteSpace(representative.PayerName)
                        && !string.IsNullOrWhiteSpace(representative.SecondaryPayerName)
                        && string.Equals(representative.PayerName.Trim(), representative.SecondaryPayerName.Trim(), StringComparison.OrdinalIgnoreCase),
                    TotalBilledAmount = claimRows.Sum(r => ParseDecimal(r.BilledAmount)),
                    TotalInsurancePayment = claimRows.Sum(r => ParseDecimal(r.InsurancePayment)),
                    TotalAllowedAmount = claimRows.Any(r => r.AllowedAmount != null)
                        ? claimRows.Sum(r => ParseDecimal(r.AllowedAmount))
                        : claimRows.Any(r => r.InsurancePayment != null || r.PatientResponsibility != null)
                            ? claimRows.Sum(r => ParseDecimal(r.InsurancePayment) + ParseDecimal(r.PatientResponsibility))
                            : (decimal?)null,
                    TotalAdjustmentAmount = claimRows.Any(r => r.AdjustmentAmount != null) ? claimRows.Sum(r => ParseDecimal(r.AdjustmentAmount)) : (decimal?)null,
                    TotalInsuranceWriteOff = claimRows.Any(r => r.InsuranceWriteOff != null) ? claimRows.Sum(r => ParseDecimal(r.InsuranceWriteOff)) : (decimal?)null,
                    TotalInsuranceBalanceAmount = claimRows.Any(r => r.InsuranceBalanceAmount != null) ? claimRows.Sum(r => ParseDecimal(r.InsuranceBalanceAmount)) : (decimal?)null,
                    TotalPatientResponsibility = claimRows.Any(r => r.PatientResponsibility != null) ? claimRows.Sum(r => ParseDecimal(r.PatientResponsibility)) : (decimal?)null,
                    TotalPatientPayment = claimRows.Any(r => r.PatientPayment != null) ? claimRows.Sum(r => ParseDecimal(r.PatientPayment)) : (decimal?)null,
                    TotalPatientWriteOff = claimRows.Any(r => r.PatientWriteOff != null) ? claimRows.Sum(r => ParseDecimal(r.PatientWriteOff)) : (decimal?)null,
                    TotalPatientBalance = claimRows.Any(r => r.PatientBalanceAmount != null) ? claimRows.Sum(r => ParseDecimal(r.PatientBalanceAmount)) : (decimal?)null,
                    TotalPaidToMember = claimRows.Any(r => r.PaidToMember != null) ? claimRows.Sum(r => ParseDecimal(r.PaidToMember)) : (decimal?)null,
                    PayerEntityType = payerEntityTypeStr ?? planFromGroup?.Payer?.EntityType.ToString(),
                    PlanCategory = planCategoryLabel,
                    CommercialSubCategory = commercialSubCategory,
                    ServiceType = serviceType,
                    IsMerApplicable = isMerApplicable,
                    ClaimMerFs = merResult?.ClaimMerFs ?? 0,
                    ClaimMerAllowed = merResult?.ClaimMerAllowed ?? 0,
                    ClaimMerOonAdjusted = merResult?.ClaimMerOonPlanBenefitsAdjusted,
                    ClaimUnderpayment = claimUnderpayment,
                    IsUnderbilled = merResult?.IsUnderbilled ?? false,
                    UnderbilledAmount = merResult?.UnderbilledAmount ?? 0,
                    NoPayDenialCategory = noPayDenialCategory ?? NoPayDenialCategory.NotApplicable,
                    PriorityTier = assessedPriorityTier.PriorityTier,
                    ContingencyFeePct = contingencyFeePct,
                    ContingencyFeeAmount = contingencyFeeAmount,
                    LineDetails = lineDetails
                };
                claimDetails.Add(claimDetail);
            }

            _logger.LogInformation("AR pipeline session {SessionId}: persisting {ClaimCount} claim details with line items", sessionId, claimDetails.Count);
            // Remove any existing claim details for this session before inserting to avoid unique constraint IX_ARAnalysisClaimDetails_Session_ClientClaimId violation on re-run
            var existingDetails = await _context.ArAnalysisClaimDetails.Where(d => d.ArAnalysisSessionId == sessionId).ToListAsync(cancellationToken);
            if (existingDetails.Count > 0)
            {
                _logger.LogInformation("AR pipeline session {SessionId}: removing {ExistingCount} existing claim details before re-insert", sessionId, existingDetails.Count);
                _context.ArAnalysisClaimDetails.RemoveRange(existingDetails);
            }
            _context.ArAnalysisClaimDetails.AddRange(claimDetails);
            session.TotalUnderpayment = totalUnderpayment;
            session.UnderbilledClaimCount = underbilledClaimCount;
            session.TotalUnderbilledAmount = totalUnderbilledAmount;
            session.MaxPotentialRecovery = maxPotentialRecovery;
            // Scales by the historical collection rate as a percentage: 10,000 at 40 gives 4,000.
            // A missing or non-positive rate leaves the full amount.
            session.RiskAdjustedRecovery = session.HistoricalCollectionRatePct.HasValue && session.HistoricalCollectionRatePct.Value > 0
                ? maxPotentialRecovery * (session.HistoricalCollectionRatePct.Value / 100m)
                : maxPotentialRecovery;
            // The percent is stored as the rate times 100, so 0.20 is written as 20.00, next to
            // each bucket's accumulated fee amount.
            session.ContingencyFeeScheduleJson = JsonSerializer.Serialize(agingBucketBands.Select(b => new { bucket = b.Label, percent = b.Rate * 100m, amount = b.Amount }));
            // Lists entity types, then plan categories, then commercial IN/OON, then service
            // types, each group in alphabetical order and tagged with a priority from 1 to 4.
            var breakdownList = payerEntityTypeCounts.Select(kvp => new { Category = kvp.Key, resultCount = kvp.Value, priority = 1 }).OrderBy(x => x.Category).Cast<object>()
                .Concat(breakdownCategoryCounts.Select(kvp => new { Category = kvp.Key, resultCount = kvp.Value, priority = 2 }).OrderBy(x => x.Category).Cast<object>())
                .Concat(commercialSubCategoryCounts.Select(kvp => new { Category = kvp.Key, resultCount = kvp.Value, priority = 3 }).OrderBy(x => x.Category).Cast<object>())
                .Concat(serviceTypeCounts.Select(kvp => new { Category = kvp.Key, resultCount = kvp.Value, priority = 4 }).OrderBy(x => x.Category).Cast<object>())
                .ToList();
            session.ClaimCategoryBreakdownJson = JsonSerializer.Serialize(breakdownList);
            // Only High, Mid and Low are written, in that order.
            session.UnderpaymentByPriorityJson = JsonSerializer.Serialize(new[] { "High", "Mid", "Low" }.Select(t => new { tier = t, amount = priorityAmountMap.GetValueOrDefault(t) }));
            _logger.LogInformation("AR pipeline session {SessionId}: categorization computed, saving {ClaimDetailCount} claim details + {TotalLineCount} line details", sessionId, claimDetails.Count, claimDetails.Sum(c => c.LineDetails.Count));
            // Categorization always pauses after computing. The first run after acknowledgment
            // skips all of the work above.
            session.CategorizationStatus = ArValidationStepStatus.Completed;
            session.CurrentStage = "Claim Categorization";
            await _context.SaveChangesAsync(cancellationToken);
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.CategorizationGuard, byClcid.Count, null, null, byClcid.Count, null, null, byClcid.Count, session.ClaimCategoryBreakdownJson, cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Claim Categorization", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueCategorization");
        }

        // Value Calculation guard — pause for acknowledgment only
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.ValueCalculationGuard))
        {
            session.ValueCalculationStatus = ArValidationStepStatus.Completed;
            session.CurrentStage = "Value Calculation";
            await _context.SaveChangesAsync(cancellationToken);
            // Counts and sums come from the stored details, because runs that reach here skip
            // categorization.
            var totalClaimCount = await _context.ArAnalysisClaimDetails.CountAsync(d => d.ArAnalysisSessionId == sessionId, cancellationToken);
            // The figure serialized as claimsAffected is the sum of ClaimMerFs across the
            // session's details. The decimal? cast makes an empty set give null, which becomes 0.
            var claimsAffected = (await _context.ArAnalysisClaimDetails.Where(d => d.ArAnalysisSessionId == sessionId).SumAsync(d => (decimal?)d.ClaimMerFs, cancellationToken)).GetValueOrDefault();
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.ValueCalculationGuard, totalClaimCount, null, null, totalClaimCount, null, null, totalClaimCount, JsonSerializer.Serialize(new { claimsAffected }), cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Value Calculation", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueValueCalculation");
        }
        // Passed is written by the next save in a later block, not here.
        session.ValueCalculationStatus = ArValidationStepStatus.Passed;

        // Underpayment guard — pause for acknowledgment only
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.UnderpaymentGuard))
        {
            session.UnderpaymentStatus = ArValidationStepStatus.Completed;
            session.CurrentStage = "Underpayment";
            await _context.SaveChangesAsync(cancellationToken);
            // Uses the session totals saved during categorization, with nulls shown as 0.
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.UnderpaymentGuard, session.UnderbilledClaimCount ?? 0, session.UnderbilledClaimCount ?? 0, null, null, null, null, null, JsonSerializer.Serialize(new { totalUnderpayment = session.TotalUnderpayment ?? 0, underbilledClaimCount = session.UnderbilledClaimCount ?? 0, totalUnderbilledAmount = session.TotalUnderbilledAmount ?? 0 }), cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Underpayment", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueUnderpayment");
        }
        // Like the value calculation status, this is persisted by a later save.
        session.UnderpaymentStatus = ArValidationStepStatus.Passed;

        // Contingency recovery — pause at completion
        if (!StageAcknowledgmentHelper.IsAcknowledged(session, ArAnalysisPipelineStage.ContingencyRecovery))
        {
            // Once this gate is acknowledged, the next run marks the session Completed.
            session.RecoveryCalculationStatus = ArValidationStepStatus.Completed;
            session.CurrentStage = "Contingency Recovery";
            await _context.SaveChangesAsync(cancellationToken);
            await EmitStageSummaryAsync(session, ArAnalysisPipelineStage.ContingencyRecovery, null, null, null, null, null, null, null, JsonSerializer.Serialize(new { maxPotentialRecovery = session.MaxPotentialRecovery ?? 0, riskAdjustedRecovery = session.RiskAdjustedRecovery ?? 0 }), cancellationToken);
            await _progressNotifier.NotifyStageChangedAsync(sessionId, "Contingency Recovery", "AwaitingContinue", null, cancellationToken);
            return new ArPipelineResult(false, "AwaitingContinueContingencyRecovery");
        }
        // Completed — final step
        session.RecoveryCalculationStatus = ArValidationStepStatus.Passed;
        // The final state is saved only after every acknowledgment has been recorded.
        session.SessionStatus = ArAnalysisSessionStatus.Completed;
        session.CurrentStage = "Completed";
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("AR pipeline session {SessionId}: final SaveChangesAsync succeeded", sessionId);
        await _progressNotifier.NotifyStageChangedAsync(sessionId, "Completed", "Completed", null, cancellationToken);
        _logger.LogInformation("AR pipeline session {SessionId}: completed successfully", sessionId);
        return new ArPipelineResult(true, null);
        }
        finally
        {
            try
            {
                // CancellationToken.None keeps a cancelled run from skipping the flush. A flush
                // failure is logged and does not replace the method's result or exception.
                await _diagnostics.FlushAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AR pipeline session {SessionId}: failed to flush MER diagnostics", sessionId);
            }
        }
    }
}
