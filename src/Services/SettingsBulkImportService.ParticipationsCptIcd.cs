/*
 * Imports spreadsheet rows into three settings tables: provider-plan participations for one
 * organization, and the global CPT/HCPCS and ICD code lists. Each import reads rows with ReadRows,
 * checks every row and collects errors that carry row numbers, and returns without saving if any
 * error was found. When every row passes, a single SaveChangesAsync writes all of them.
 * Participation rows resolve provider, payer and plan text against lookups loaded once per import.
 * Code rows upsert by normalized code, plus version for ICD.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using DomainEnums = MeldaLix.Domain.Enums;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    /// <summary>
    /// Creates a new T for each valid row and sets its properties through dynamic, so T must expose
    /// Id, EntityProviderId, PlanId, ParticipationStatus, EffectiveFrom, EffectiveTo, Source and
    /// IsActive, or the assignment fails at runtime. The caller supplies loadExistingPairs to read
    /// stored (provider, plan) pairs and addRange to stage the new entities, so one body can serve
    /// more than one participation table.
    /// </summary>
    private async Task<BulkImportResult> ImportParticipationsAsync<T>(
        Guid orgId,
        Stream fileStream,
        CancellationToken ct,
        Action<List<T>> addRange,
        Func<Guid, Task<HashSet<(Guid EntityProviderId, Guid? PlanId)>>> loadExistingPairs)
        where T : class, new()
    {
        // Expected columns:
        // 0 Provider Name/NPI | 1 Payer Name | 2 Plan Name | 3 Participation Status
        // 4 Effective From | 5 Effective To | 6 Source
        var (rows, errors) = ReadRows(fileStream, expectedColumns: 7);
        // File-level errors such as an unreadable file or an empty sheet stop the import before any
        // database query runs.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        // Providers, plans and payers are each loaded once and searched in memory for every row,
        // so the row loop runs no queries.
        var providers = await _context.EntityProviders
            .AsNoTracking()
            .Where(ep => ep.OrganizationId == orgId)
            .ToListAsync(ct);

        // Lookups ignore case, and TryAdd keeps the first provider when two share a trimmed name
        // or NPI. A later provider with the same name can then only be matched by its NPI.
        var providerByName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var providerByNpi = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in providers)
        {
            providerByName.TryAdd(p.ProviderName.Trim(), p.Id);
            providerByNpi.TryAdd(p.Npi.Trim(), p.Id);
        }

        var plans = await _context.Plans
            .AsNoTracking()
            .Include(p => p.Payer)
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);

        var allPayers = await _context.Payers
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);

        // Names are trimmed and lower-cased to match the lookup at the payer check. Grouping keeps
        // the first payer for a repeated name, where a plain ToDictionary would throw on the
        // duplicate key.
        var payerMap = allPayers
            .GroupBy(p => p.PayerName.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Id);

        // This set is also updated as rows are accepted, so it catches repeats within the file as
        // well as pairs already stored.
        var existingPairs = await loadExistingPairs(orgId);
        var toAdd = new List<T>();

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Adds 2 so that index 0 is reported as spreadsheet row 2, the line below a header
            // row.
            int rowNum = i + 2;
            var providerRef = row[0]?.Trim();
            var payerName   = row[1]?.Trim();
            var planRef     = row[2]?.Trim();
            var rowContext  = $"Provider='{providerRef}', Payer='{payerName}', Plan='{planRef}'";

            if (string.IsNullOrWhiteSpace(providerRef))
            {
                errors.Add($"Row {rowNum}: Provider Name/NPI is required. ({rowContext})");
                continue;
            }
            if (string.IsNullOrWhiteSpace(planRef))
            {
                errors.Add($"Row {rowNum}: Plan Name is required. ({rowContext})");
                continue;
            }

            // The name is tried before the NPI. A value that is one provider's name and another's
            // NPI resolves to the provider with that name.
            if (!providerByName.TryGetValue(providerRef, out var entityProviderId) &&
                !providerByNpi.TryGetValue(providerRef, out entityProviderId))
            {
                errors.Add($"Row {rowNum}: Provider '{providerRef}' not found by name or NPI. ({rowContext})");
                continue;
            }

            Guid planId;
            // A known payer limits the plan search to that payer's plans. If the payer is blank or
            // unknown, the first plan with a matching name under any payer is taken. For example,
            // Payer='X', Plan='Gold' matches only X's Gold plan, while a blank payer matches
            // whichever Gold plan was loaded first.
            if (!string.IsNullOrWhiteSpace(payerName) &&
                payerMap.TryGetValue(payerName.ToLowerInvariant(), out var payerId))
            {
                var plan = plans.FirstOrDefault(p =>
                    p.PlanName.Trim().Equals(planRef, StringComparison.OrdinalIgnoreCase) &&
                    p.PayerId == payerId);

                if (plan == null)
                {
                    errors.Add($"Row {rowNum}: Plan '{planRef}' not found under payer '{payerName}'. ({rowContext})");
                    continue;
                }
                planId = plan.Id;
            }
            else
            {
                var plan = plans.FirstOrDefault(p =>
                    p.PlanName.Trim().Equals(planRef, StringComparison.OrdinalIgnoreCase));
                if (plan == null)
                {
                    errors.Add($"Row {rowNum}: Plan '{planRef}' not found. ({rowContext})");
                    continue;
                }
                planId = plan.Id;
            }

            (Guid, Guid?) key = (entityProviderId, planId);
            // The duplicate check runs before status, date and source are parsed, so a duplicate
            // row reports only this error.
            if (existingPairs.Contains(key))
            {
                errors.Add($"Row {rowNum}: Participation already exists. ({rowContext})");
                continue;
            }

            // A blank status defaults to InNetwork. A non-blank value that does not parse is an
            // error rather than a silent default.
            if (!TryParseEnum<DomainEnums.ParticipationStatus>(row[3], out var status))
            {
                if (!string.IsNullOrWhiteSpace(row[3]))
                {
                    errors.Add($"Row {rowNum}: Invalid Participation Status '{row[3]}'. Use In Network, Out-of-Network, or Unknown Not Verified. ({rowContext})");
                    continue;
                }
                status = DomainEnums.ParticipationStatus.InNetwork;
            }

            // ParseDate gives null for both blank and unparseable text. The two checks below
            // compare it with the raw cell to tell an invalid date apart from an omitted one.
            var fromDate = ParseDate(row[4]);
            var toDate = ParseDate(row[5]);

            if (!string.IsNullOrWhiteSpace(row[4]) && fromDate == null)
            {
                errors.Add($"Row {rowNum}: Invalid Effective From date '{row[4]}'. Use yyyy-MM-dd format. ({rowContext})");
                continue;
            }
            if (!string.IsNullOrWhiteSpace(row[5]) && toDate == null)
            {
                errors.Add($"Row {rowNum}: Invalid Effective To date '{row[5]}'. Use yyyy-MM-dd format. ({rowContext})");
                continue;
            }

            // A blank source defaults to EntityProvided, and other unparseable text is rejected.
            if (!TryParseEnum<DomainEnums.ParticipationSource>(row[6], out var source))
            {
                if (!string.IsNullOrWhiteSpace(row[6]))
                {
                    errors.Add($"Row {rowNum}: Invalid Source '{row[6]}'. Use Credentialing, Entity Provided, or Inferred Assumed. ({rowContext})");
                    continue;
                }
                source = DomainEnums.ParticipationSource.EntityProvided;
            }

            var entity = new T();
            dynamic d = entity;
            d.Id = Guid.NewGuid();
            d.EntityProviderId = entityProviderId;
            d.PlanId = planId;
            d.ParticipationStatus = status;
            d.EffectiveFrom = fromDate;
            d.EffectiveTo = toDate;
            d.Source = source;
            d.IsActive = true;

            toAdd.Add(entity);
            // Recording the key here means a second row with the same provider and plan is
            // reported as already existing.
            existingPairs.Add(key);
        }

        // One failing row discards every staged entity, so an import is all or nothing.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        addRange(toAdd);
        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>());
    }

    // --- CPT/HCPCS Codes (global) ---
    // Expected columns:
    // 0 Code | 1 Short Description | 2 Long Description | 3 Code Type | 4 Is Add-On | 5 Effective From | 6 Effective To

    private async Task<BulkImportResult> ImportCptHcpcsCodesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, expectedColumns: 7);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        // Records are loaded with tracking so that the property edits in the update branch are
        // written by SaveChangesAsync. Stored codes must be unique after trimming and
        // upper-casing, because ToDictionary throws on a duplicate key.
        var existing = (await _context.CptHcpcsCodes.ToListAsync(ct))
            .ToDictionary(c => c.Code.Trim().ToUpperInvariant(), c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            int rowNum = i + 2;
            var code = row[0];

            if (string.IsNullOrWhiteSpace(code)) { errors.Add($"Row {rowNum}: Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(row[1])) { errors.Add($"Row {rowNum}: Short Description is required."); continue; }
            // Unlike status and source in participations, code type has no default: any value
            // TryParseEnum rejects is an error.
            if (!TryParseEnum<DomainEnums.CptHcpcsCodeType>(row[3], out var codeType))
            {
                errors.Add($"Row {rowNum}: Invalid Code Type '{row[3]}'. Use CPT or HCPCS.");
                continue;
            }
            // InvalidDateError returns a message or null, and the pattern matches only a non-null
            // message.
            if (InvalidDateError(row[5], row[6], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            // Matching ignores case and surrounding spaces, so " 99213 " updates a stored "99213".
            // A new record keeps the trimmed code in its original case.
            var upperCode = code.Trim().ToUpperInvariant();

            if (existing.TryGetValue(upperCode, out var existingRecord))
            {
                existingRecord.ShortDescription = row[1].Trim();
                existingRecord.LongDescription = row[2]?.Trim();
                existingRecord.CodeType = codeType;
                existingRecord.IsAddOn = ParseBool(row[4]);
                existingRecord.EffectiveStartDate = ParseDate(row[5]);
                existingRecord.EffectiveEndDate = ParseDate(row[6]);
                updated++;
            }
            else
            {
                var newCode = new CptHcpcsCode
                {
                    Id = Guid.NewGuid(),
                    Code = code.Trim(),
                    ShortDescription = row[1].Trim(),
                    LongDescription = row[2]?.Trim(),
                    CodeType = codeType,
                    IsAddOn = ParseBool(row[4]),
                    EffectiveStartDate = ParseDate(row[5]),
                    EffectiveEndDate = ParseDate(row[6]),
                    IsActive = true
                };
                _context.CptHcpcsCodes.Add(newCode);
                // Registering the new record under its key means a later row with the same code
                // updates this entity instead of adding a second one. For two rows with code A1,
                // the second row's values are the ones saved.
                existing[upperCode] = newCode;
                added++;
            }
        }

        // Nothing is written when any row failed, even if earlier rows already changed tracked
        // records.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        await _context.SaveChangesAsync(ct);
        // Adds and updates are counted together. A code repeated in the file counts once per row.
        return new BulkImportResult(true, added + updated, Array.Empty<string>());
    }

    // --- ICD Codes (global) ---
    // Expected columns:
    // 0 Code | 1 Description | 2 Version | 3 Is Billable | 4 Effective From | 5 Effective To

    private async Task<BulkImportResult> ImportIcdCodesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, expectedColumns: 6);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        // The key joins code and version, so the same code may exist once per version. For
        // example, "E11.9|ICD-10".
        var existing = (await _context.IcdCodes.ToListAsync(ct))
            .ToDictionary(c => c.Code.Trim().ToUpperInvariant() + "|" + c.Version.Trim().ToUpperInvariant(), c => c);

        int added = 0, updated = 0;

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            int rowNum = i + 2;
            var code = row[0];

            if (string.IsNullOrWhiteSpace(code)) { errors.Add($"Row {rowNum}: Code is required."); continue; }
            if (string.IsNullOrWhiteSpace(row[1])) { errors.Add($"Row {rowNum}: Description is required."); continue; }
            if (InvalidDateError(row[4], row[5], rowNum) is { } dateError) { errors.Add(dateError); continue; }

            // A blank version becomes "ICD-10" before the key is built, so such rows match stored
            // ICD-10 records. Version matching ignores case, but a new record stores the row's own
            // casing.
            var version = string.IsNullOrWhiteSpace(row[2]) ? "ICD-10" : row[2].Trim();
            var key = code.Trim().ToUpperInvariant() + "|" + version.ToUpperInvariant();

            if (existing.TryGetValue(key, out var existingRecord))
            {
                existingRecord.Description = row[1].Trim();
                // A blank Is Billable cell counts as true. Version is not updated because it is
                // part of the key that found this record.
                existingRecord.IsBillable = ParseBool(row[3], defaultValue: true);
                existingRecord.EffectiveStartDate = ParseDate(row[4]);
                existingRecord.EffectiveEndDate = ParseDate(row[5]);
                updated++;
            }
            else
            {
                var newCode = new IcdCode
                {
                    Id = Guid.NewGuid(),
                    Code = code.Trim(),
                    Description = row[1].Trim(),
                    Version = version,
                    IsBillable = ParseBool(row[3], defaultValue: true),
                    EffectiveStartDate = ParseDate(row[4]),
                    EffectiveEndDate = ParseDate(row[5]),
                    IsActive = true
                };
                _context.IcdCodes.Add(newCode);
                // As with CPT codes, a later row with the same code and version updates this new
                // record, and the last row wins.
                existing[key] = newCode;
                added++;
            }
        }

        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors);

        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>());
    }
}
