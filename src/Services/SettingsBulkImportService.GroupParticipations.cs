/*
 * Bulk-imports provider-to-plan participation records for one organization from an uploaded file.
 * It loads the organization's providers, plans, payers and existing participations once, then
 * resolves each row's provider, payer and plan references against those in-memory lookups. Rows
 * are validated in order and every failure is collected rather than stopping the import. Nothing
 * is saved unless every row passes, so an import either adds all of its rows or none.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    public async Task<BulkImportResult> ImportGroupProviderPlanParticipationsAsync(Guid orgId, Stream fileStream, CancellationToken ct)
    {
        // Read-stage errors end the import before any database query runs, and they are reported
        // with a count of zero.
        var (rows, errors) = ReadRows(fileStream, 7);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors);

        var existingProviders = await _context.EntityProviders.AsNoTracking()
            .Where(ep => ep.OrganizationId == orgId)
            .ToListAsync(ct);
        // Keys are trimmed and compared case-insensitively, and TryAdd keeps the first provider
        // when two share a name or NPI, so later duplicates are never matched.
        var providerByName = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        var providerByNpi = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var ep in existingProviders)
        {
            providerByName.TryAdd(ep.ProviderName.Trim(), ep.Id);
            providerByNpi.TryAdd(ep.Npi.Trim(), ep.Id);
        }

        var existingPlans = await _context.Plans.AsNoTracking()
            .Include(p => p.Payer)
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);

        var existingPayers = await _context.Payers.AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);
        // Payers are keyed by trimmed lowercase name and the first payer wins on duplicates. Row
        // lookups lowercase the already-trimmed payer reference so the keys line up.
        var payerByName = existingPayers.GroupBy(p => p.PayerName.Trim().ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().Id);

        var existingParticipations = await _context.GroupProviderPlanParticipations.AsNoTracking()
            .Where(g => g.Plan!.OrganizationId == orgId)
            .Select(g => new { g.EntityProviderId, g.PlanId })
            .ToListAsync(ct);
        // Holds existing (provider, plan) pairs and grows as rows are accepted, so duplicates
        // within the file are rejected as well as duplicates of stored records.
        var seen = existingParticipations.Select(g => (g.EntityProviderId, g.PlanId)).ToHashSet();

        var entities = new List<GroupProviderPlanParticipation>();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The first data row (i = 0) is reported as Row 2.
            int rowNum = i + 2;
            var providerIdRef = row[0]?.Trim();
            var payerRef = row[1]?.Trim();
            var planRef = row[2]?.Trim();
            string rowCtx = $"Provider='{providerIdRef}', Payer='{payerRef}', Plan='{planRef}'";

            if (string.IsNullOrWhiteSpace(planRef))
            {
                errors.Add($"Row {rowNum}: Plan Name is required. ({rowCtx})");
                continue;
            }
            // A blank provider column leaves the provider id null. Otherwise the value is tried as
            // a provider name first and then as an NPI.
            Guid? epId = null;
            if (!string.IsNullOrWhiteSpace(providerIdRef))
            {
                if (providerByName.TryGetValue(providerIdRef, out var byName)) epId = byName;
                else if (providerByNpi.TryGetValue(providerIdRef, out var byNpi)) epId = byNpi;
                else { errors.Add($"Row {rowNum}: Provider '{providerIdRef}' not found by name or NPI. ({rowCtx})"); continue; }
            }
            Guid planId;
            // When the payer is blank or not found, the plan is matched by name alone and the
            // first matching plan in the list is used.
            if (!string.IsNullOrWhiteSpace(payerRef) && payerByName.TryGetValue(payerRef.ToLowerInvariant(), out var payerIdGuid))
            {
                var plan = existingPlans.FirstOrDefault(p => p.PlanName.Trim().Equals(planRef, StringComparison.OrdinalIgnoreCase) && p.PayerId == payerIdGuid);
                if (plan is null) { errors.Add($"Row {rowNum}: Plan '{planRef}' not found under payer '{payerRef}'. ({rowCtx})"); continue; }
                planId = plan.Id;
            }
            else
            {
                var plan = existingPlans.FirstOrDefault(p => p.PlanName.Trim().Equals(planRef, StringComparison.OrdinalIgnoreCase));
                if (plan is null) { errors.Add($"Row {rowNum}: Plan '{planRef}' not found. ({rowCtx})"); continue; }
                planId = plan.Id;
            }
            // The pair includes a possibly null provider id, so a second row with a blank provider
            // and the same plan also counts as a duplicate.
            if (seen.Contains((epId, planId))) { errors.Add($"Row {rowNum}: Participation already exists. ({rowCtx})"); continue; }

            // A blank status defaults to InNetwork. A non-blank value that fails to parse rejects
            // the row.
            if (!TryParseEnum(row[3], out ParticipationStatus status))
            {
                if (!string.IsNullOrWhiteSpace(row[3]))
                { errors.Add($"Row {rowNum}: Invalid Participation Status '{row[3]}'. Use In Network, Out-of-Network, or Unknown Not Verified. ({rowCtx})"); continue; }
                status = ParticipationStatus.InNetwork;
            }
            var effFrom = ParseDate(row[4]);
            var effTo = ParseDate(row[5]);
            // A blank date is allowed and stored as null. Only text that fails to parse is an
            // error.
            if (!string.IsNullOrWhiteSpace(row[4]) && effFrom is null) { errors.Add($"Row {rowNum}: Invalid Effective From date '{row[4]}'. Use yyyy-MM-dd format. ({rowCtx})"); continue; }
            if (!string.IsNullOrWhiteSpace(row[5]) && effTo is null) { errors.Add($"Row {rowNum}: Invalid Effective To date '{row[5]}'. Use yyyy-MM-dd format. ({rowCtx})"); continue; }
            if (!TryParseEnum(row[6], out ParticipationSource source))
            {
                if (!string.IsNullOrWhiteSpace(row[6]))
                { errors.Add($"Row {rowNum}: Invalid Source '{row[6]}'. Use Credentialing, Entity Provided, or Inferred Assumed. ({rowCtx})"); continue; }
                source = ParticipationSource.EntityProvided;
            }

            entities.Add(new GroupProviderPlanParticipation
            {
                Id = Guid.NewGuid(),
                EntityProviderId = epId,
                PlanId = planId,
                ParticipationStatus = status,
                EffectiveFrom = effFrom,
                EffectiveTo = effTo,
                Source = source,
                IsActive = true
            });
            // Recording the pair here lets a later row with the same provider and plan be caught
            // as a duplicate.
            seen.Add((epId, planId));
        }

        // Any row error discards every built entity, so SaveChangesAsync runs only for a fully
        // valid file.
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors);
        _context.GroupProviderPlanParticipations.AddRange(entities);
        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, entities.Count, Array.Empty<string>());
    }
}
