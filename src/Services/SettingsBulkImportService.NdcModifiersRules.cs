/*
 * Upserts six kinds of billing settings from a tabular file stream into EF Core sets, with one
 * private method per kind and all of them following the same steps. Each method reads rows of a
 * fixed column count with ReadRows and loads every stored record into a dictionary keyed by a
 * normalized natural key. It then validates each row and either edits the matched tracked entity
 * or adds a new one. A failing row adds a message and is skipped, and any message makes the method
 * return failure before SaveChangesAsync, so a file is saved in one call or not at all.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    // ── NDC Codes ─────────────────────────────────────────────────────
    // Columns: NDC Code | Description | Package Size | Unit of Measure | Effective Start Date | Effective End Date
    private async Task<BulkImportResult> ImportNdcCodesAsync(Stream fileStream, CancellationToken ct)
    {
        // ReadRows is asked for six columns; if it reports errors, the method returns failure with
        // count 0 before querying the database.
        var (rows, errors) = ReadRows(fileStream, 6);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        // Every stored NDC code is loaded so matching happens in memory; keys are trimmed and
        // upper-cased, so 'abc ' in the file finds a stored 'ABC'. ToDictionary throws if two
        // stored codes normalize to the same key.
        var existing = await _context.NdcCodes.ToListAsync(ct);
        var byKey = existing.ToDictionary(c => c.NdcCodeValue.Trim().ToUpperInvariant(), c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Messages number rows as i + 2, so rows[0] is reported as Row 2 and rows[4] as Row 6.
            int rowNum = i + 2;

            string ndcCode = r[0];
            // Each check continues to the next row on failure, so a row contributes at most one
            // message even when several columns are wrong.
            if (string.IsNullOrWhiteSpace(ndcCode)) { errors.Add($"Row {rowNum}: NDC Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[1])) { errors.Add($"Row {rowNum}: Description is required."); continue; }
            // A non-null string from InvalidDateError means the start/end pair failed its check;
            // the pattern binds that message and rejects the row.
            if (InvalidDateError(r[4], r[5], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            var key = ndcCode.Trim().ToUpperInvariant();

            // A match updates the tracked entity in place; the stored code keeps its original
            // spelling because only the normalized form was compared, and IsActive is left as it
            // was.
            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.Description = r[1].Trim();
                // Optional columns use ?. so a null cell stays null, while a whitespace-only cell
                // trims to an empty string.
                existingRecord.PackageSize = r[2]?.Trim();
                existingRecord.UnitOfMeasure = r[3]?.Trim();
                existingRecord.EffectiveStartDate = ParseDate(r[4]);
                existingRecord.EffectiveEndDate = ParseDate(r[5]);
                updated++;
            }
            else
            {
                var entity = new NdcCode
                {
                    Id = Guid.NewGuid(),
                    NdcCodeValue = ndcCode.Trim(),
                    Description = r[1].Trim(),
                    PackageSize = r[2]?.Trim(),
                    UnitOfMeasure = r[3]?.Trim(),
                    EffectiveStartDate = ParseDate(r[4]),
                    EffectiveEndDate = ParseDate(r[5]),
                    IsActive = true
                };
                _context.NdcCodes.Add(entity);
                // Filing the new entity under its key makes a later row with the same code in this
                // file update it instead of adding a second entity; a file with 'abc' then 'ABC'
                // gives one add and one update, reported as 2.
                byKey[key] = entity;
                added++;
            }
        }

        // Row errors are gathered across the whole file before this check, so the caller receives
        // every bad row at once and this method does not call SaveChangesAsync.
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        // The reported count is added plus updated, which counts accepted rows rather than
        // distinct entities; the last argument is 0 in every return in these methods.
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ── Modifiers ─────────────────────────────────────────────────────
    // Columns: Modifier Code | Description | Modifier Type (Procedure/Financial/Both)
    private async Task<BulkImportResult> ImportModifiersAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 3);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        // Same flow as the NDC import with three columns; a match changes only Description and
        // ModifierType.
        var existing = await _context.Modifiers.ToListAsync(ct);
        var byKey = existing.ToDictionary(c => c.ModifierCode.Trim().ToUpperInvariant(), c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            int rowNum = i + 2;

            string modifierCode = r[0];
            if (string.IsNullOrWhiteSpace(modifierCode)) { errors.Add($"Row {rowNum}: Modifier Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[1])) { errors.Add($"Row {rowNum}: Description is required."); continue; }

            // The type cell must parse into ModifierType through TryParseEnum; a failure echoes
            // the raw cell text in the message.
            if (!TryParseEnum<ModifierType>(r[2], out var modifierType))
            {
                errors.Add($"Row {rowNum}: Invalid Modifier Type '{r[2]}'. Use Procedure/Financial/Both.");
                continue;
            }

            var key = modifierCode.Trim().ToUpperInvariant();

            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.Description = r[1].Trim();
                existingRecord.ModifierType = modifierType;
                updated++;
            }
            else
            {
                var entity = new Modifier
                {
                    Id = Guid.NewGuid(),
                    ModifierCode = modifierCode.Trim(),
                    Description = r[1].Trim(),
                    ModifierType = modifierType,
                    IsActive = true
                };
                _context.Modifiers.Add(entity);
                byKey[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ── Financial Modifiers ───────────────────────────────────────────
    // Columns: Modifier Code | Factor
    private async Task<BulkImportResult> ImportFinancialModifiersAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 2);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        // Financial modifiers are keyed by code alone, and a match changes only Factor.
        var existing = await _context.FinancialModifiers.ToListAsync(ct);
        var byKey = existing.ToDictionary(c => c.ModifierCode.Trim().ToUpperInvariant(), c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            int rowNum = i + 2;

            string modifierCode = r[0];
            if (string.IsNullOrWhiteSpace(modifierCode)) { errors.Add($"Row {rowNum}: Modifier Code is required."); continue; }

            decimal? factor = ParseDecimal(r[1]);
            // Factor must parse and be positive: '1.25' passes, while '0', '-1' or any cell for
            // which ParseDecimal returns null all give the same message.
            if (factor == null || factor <= 0)
            {
                errors.Add($"Row {rowNum}: Factor is required and must be a number greater than 0.");
                continue;
            }

            var key = modifierCode.Trim().ToUpperInvariant();

            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.Factor = factor.Value;
                updated++;
            }
            else
            {
                var entity = new FinancialModifier
                {
                    Id = Guid.NewGuid(),
                    ModifierCode = modifierCode.Trim(),
                    Factor = factor.Value,
                    IsActive = true
                };
                _context.FinancialModifiers.Add(entity);
                byKey[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ── Bundling & Reduction Rules ────────────────────────────────────
    // Columns: Primary CPT Code | Secondary CPT Code | Reduction Factor | Modifier 59 Override | Rule Type | Rule Name | Start | End
    private async Task<BulkImportResult> ImportBundlingReductionRulesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 8);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        var existing = await _context.BundlingReductionRules.ToListAsync(ct);
        // The key joins the primary code, the secondary code and the rule type's enum name with
        // '|'. The same code pair can therefore hold one rule per type, and swapping primary and
        // secondary gives a different key.
        var byKey = existing.ToDictionary(
            c => $"{c.PrimaryCptCode.Trim().ToUpperInvariant()}|{c.SecondaryCptCode.Trim().ToUpperInvariant()}|{c.RuleType}",
            c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            int rowNum = i + 2;

            if (string.IsNullOrWhiteSpace(r[0])) { errors.Add($"Row {rowNum}: Primary CPT Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[1])) { errors.Add($"Row {rowNum}: Secondary CPT Code is required."); continue; }

            // A blank Reduction Factor defaults to 0; a non-blank cell must parse, and only
            // parseability is checked here.
            decimal reductionFactor = 0m;
            if (!string.IsNullOrWhiteSpace(r[2]))
            {
                var rf = ParseDecimal(r[2]);
                if (rf == null) { errors.Add($"Row {rowNum}: Reduction Factor must be a number."); continue; }
                reductionFactor = rf.Value;
            }

            // Rule type is checked before the dates, so a row that is bad in both reports only the
            // rule type.
            if (!TryParseEnum<BundlingReductionRuleType>(r[4], out var ruleType))
            {
                errors.Add($"Row {rowNum}: Invalid Rule Type '{r[4]}'. Use Bundling or Reduction.");
                continue;
            }
            if (InvalidDateError(r[6], r[7], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            // Built like the stored keys above, but from the parsed ruleType rather than the raw
            // cell, so any text that TryParseEnum maps to the same value lands on the same key.
            var key = $"{r[0].Trim().ToUpperInvariant()}|{r[1].Trim().ToUpperInvariant()}|{ruleType}";

            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.ReductionFactor = reductionFactor;
                // Modifier 59 Override falls back to false through ParseBool's default argument.
                existingRecord.Modifier59Override = ParseBool(r[3], false);
                existingRecord.RuleName = r[5]?.Trim();
                existingRecord.EffectiveStartDate = ParseDate(r[6]);
                existingRecord.EffectiveEndDate = ParseDate(r[7]);
                updated++;
            }
            else
            {
                var entity = new BundlingReductionRule
                {
                    Id = Guid.NewGuid(),
                    PrimaryCptCode = r[0].Trim(),
                    SecondaryCptCode = r[1].Trim(),
                    ReductionFactor = reductionFactor,
                    Modifier59Override = ParseBool(r[3], false),
                    RuleType = ruleType,
                    RuleName = r[5]?.Trim(),
                    EffectiveStartDate = ParseDate(r[6]),
                    EffectiveEndDate = ParseDate(r[7]),
                    IsActive = true
                };
                _context.BundlingReductionRules.Add(entity);
                byKey[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ── Procedure Grouping Rules ──────────────────────────────────────
    // Columns: Group Code | Group Name | CPT/HCPCS Code | Sort Order | Start Date | End Date
    private async Task<BulkImportResult> ImportProcedureGroupingRulesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 6);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        var existing = await _context.ProcedureGroupingRules.ToListAsync(ct);
        // Grouping rules are keyed by group code plus CPT/HCPCS code, so one code may belong to
        // several groups, and a repeated pair updates its name, sort order and dates.
        var byKey = existing.ToDictionary(
            c => c.GroupCode.Trim().ToUpperInvariant() + "|" + c.CptHcpcsCode.Trim().ToUpperInvariant(),
            c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            int rowNum = i + 2;

            if (string.IsNullOrWhiteSpace(r[0])) { errors.Add($"Row {rowNum}: Group Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[1])) { errors.Add($"Row {rowNum}: Group Name is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[2])) { errors.Add($"Row {rowNum}: CPT/HCPCS Code is required."); continue; }
            if (InvalidDateError(r[4], r[5], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            // Sort Order is optional: a null from ParseInt becomes 0, and no row error is raised
            // for it.
            int sortOrder = ParseInt(r[3]) ?? 0;

            var key = r[0].Trim().ToUpperInvariant() + "|" + r[2].Trim().ToUpperInvariant();

            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.GroupName = r[1].Trim();
                existingRecord.SortOrder = sortOrder;
                existingRecord.EffectiveStartDate = ParseDate(r[4]);
                existingRecord.EffectiveEndDate = ParseDate(r[5]);
                updated++;
            }
            else
            {
                var entity = new ProcedureGroupingRule
                {
                    Id = Guid.NewGuid(),
                    GroupCode = r[0].Trim(),
                    GroupName = r[1].Trim(),
                    CptHcpcsCode = r[2].Trim(),
                    SortOrder = sortOrder,
                    EffectiveStartDate = ParseDate(r[4]),
                    EffectiveEndDate = ParseDate(r[5]),
                    IsActive = true
                };
                _context.ProcedureGroupingRules.Add(entity);
                byKey[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ── Fee Schedule Applicability Rules ──────────────────────────────
    // Columns: Sort Order | Rule Set Name | Display Name | Responsible Payer Entity Type |
    //          Responsible Plan Type | Provider Participation | Payer Category | Fee Schedule Applied |
    //          MER Calculation Scope | State | Place of Service | Modifier | Start | End | Multiplier % |
    //          Primary Payer Entity Type | Primary Plan Type
    private async Task<BulkImportResult> ImportApplicabilityRulesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 17);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        var existing = await _context.FeeScheduleApplicabilityRules.ToListAsync(ct);
        // Applicability rules match on rule set name plus the payer category and provider
        // participation enum names; only the name part is normalized with Trim and
        // ToUpperInvariant.
        var byKey = existing.ToDictionary(
            c => $"{c.RuleSetName.Trim().ToUpperInvariant()}|{c.PayerCategory}|{c.ProviderParticipation}",
            c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            int rowNum = i + 2;

            if (string.IsNullOrWhiteSpace(r[1])) { errors.Add($"Row {rowNum}: Rule Set Name is required."); continue; }
            if (string.IsNullOrWhiteSpace(r[2])) { errors.Add($"Row {rowNum}: Display Name is required."); continue; }

            // Provider Participation passes through NotApplicableText before parsing, unlike the
            // other enum columns; the message lists NA as an accepted value.
            if (!TryParseEnum<ProviderParticipation>(NotApplicableText(r[5]), out var providerParticipation))
            {
                errors.Add($"Row {rowNum}: Invalid Provider Participation '{r[5]}'. Use InNetwork/OutOfNetwork/NA.");
                continue;
            }
            if (!TryParseEnum<ApplicabilityPayerCategory>(r[6], out var payerCategory))
            {
                errors.Add($"Row {rowNum}: Invalid Payer Category '{r[6]}'.");
                continue;
            }
            if (!TryParseEnum<ApplicabilityFeeScheduleApplied>(r[7], out var feeScheduleApplied))
            {
                errors.Add($"Row {rowNum}: Invalid Fee Schedule Applied '{r[7]}'.");
                continue;
            }
            if (!TryParseEnum<MerCalculationScope>(r[8], out var merScope))
            {
                errors.Add($"Row {rowNum}: Invalid MER Calculation Scope '{r[8]}'.");
                continue;
            }

            // Responsible Plan Type is optional: a blank cell leaves null, while non-blank text
            // must parse into PlanCategory or the row is rejected. Primary Plan Type below follows
            // the same rule.
            PlanCategory? responsiblePlanType = null;
            if (!string.IsNullOrWhiteSpace(r[4]))
            {
                if (!TryParseEnum<PlanCategory>(r[4], out var rpt))
                { errors.Add($"Row {rowNum}: Invalid Responsible Plan Type '{r[4]}'."); continue; }
                responsiblePlanType = rpt;
            }

            PlanCategory? primaryPlanType = null;
            if (!string.IsNullOrWhiteSpace(r[16]))
            {
                if (!TryParseEnum<PlanCategory>(r[16], out var ppt))
                { errors.Add($"Row {rowNum}: Invalid Primary Plan Type '{r[16]}'."); continue; }
                primaryPlanType = ppt;
            }
            // Dates are checked after every enum column, so a row that is bad in several columns
            // reports only the first failure.
            if (InvalidDateError(r[12], r[13], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            int sortOrder = ParseInt(r[0]) ?? 0;

            // The key uses the parsed enum values, so it lines up with the enum names used for
            // stored records in byKey.
            var key = $"{r[1].Trim().ToUpperInvariant()}|{payerCategory}|{providerParticipation}";

            if (byKey.TryGetValue(key, out var existingRecord))
            {
                existingRecord.SortOrder = sortOrder;
                existingRecord.DisplayName = r[2].Trim();
                // A null payer entity type cell is stored as an empty string, while State, Place
                // of Service and Modifier keep null.
                existingRecord.ResponsiblePayerEntityType = r[3]?.Trim() ?? string.Empty;
                existingRecord.ResponsiblePlanType = responsiblePlanType;
                existingRecord.PrimaryPayerEntityType = r[15]?.Trim() ?? string.Empty;
                existingRecord.PrimaryPlanType = primaryPlanType;
                // ProviderParticipation and PayerCategory are written with the values that formed
                // the matching key, so they stay the same on update; a different value in the file
                // yields a different key and a new rule.
                existingRecord.ProviderParticipation = providerParticipation;
                existingRecord.PayerCategory = payerCategory;
                existingRecord.FeeScheduleApplied = feeScheduleApplied;
                existingRecord.MerCalculationScope = merScope;
                existingRecord.State = r[9]?.Trim();
                existingRecord.PlaceOfService = r[10]?.Trim();
                existingRecord.Modifier = r[11]?.Trim();
                existingRecord.EffectiveStartDate = ParseDate(r[12]);
                existingRecord.EffectiveEndDate = ParseDate(r[13]);
                // MultiplierPct stores whatever ParseDecimal returns, so a cell it cannot read is
                // stored as null without a row error.
                existingRecord.MultiplierPct = ParseDecimal(r[14]);
                updated++;
            }
            else
            {
                var entity = new FeeScheduleApplicabilityRule
                {
                    Id = Guid.NewGuid(),
                    SortOrder = sortOrder,
                    RuleSetName = r[1].Trim(),
                    DisplayName = r[2].Trim(),
                    ResponsiblePayerEntityType = r[3]?.Trim() ?? string.Empty,
                    ResponsiblePlanType = responsiblePlanType,
                    PrimaryPayerEntityType = r[15]?.Trim() ?? string.Empty,
                    PrimaryPlanType = primaryPlanType,
                    ProviderParticipation = providerParticipation,
                    PayerCategory = payerCategory,
                    FeeScheduleApplied = feeScheduleApplied,
                    MerCalculationScope = merScope,
                    State = r[9]?.Trim(),
                    PlaceOfService = r[10]?.Trim(),
                    Modifier = r[11]?.Trim(),
                    EffectiveStartDate = ParseDate(r[12]),
                    EffectiveEndDate = ParseDate(r[13]),
                    MultiplierPct = ParseDecimal(r[14])
                };
                _context.FeeScheduleApplicabilityRules.Add(entity);
                // As in the other imports, later rows in this file with the same key update this
                // entity.
                byKey[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }
}
