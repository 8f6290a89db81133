/*
 * Imports spreadsheet rows into an organization's entity providers, entity locations and
 * facilities, and routes plan-participation imports to shared importers. Each direct importer
 * reads the rows, stops at once on read errors, and then loads the organization's entities keyed
 * by trimmed, lower-cased legal name. Rows are checked one at a time, and every problem goes into
 * one error list. If any error exists, nothing is written; otherwise all new records are saved in
 * a single SaveChangesAsync call. The rendering importer passes the generic participation importer
 * an add callback and a loader of existing provider-plan pairs.
 */
using Ardalis.Result;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    // ── Entity-Providers ──────────────────────────────────────────────────────

    private async Task<BulkImportResult> ImportEntityProvidersAsync(
        Guid orgId, Stream fileStream, CancellationToken ct)
    {
        const int ExpectedCols = 5; // Entity Legal Name, Provider Name, NPI, Credential, Specialty
        var (rows, errors) = ReadRows(fileStream, ExpectedCols);
        // Structural errors from reading the file, such as an unreadable file or an empty sheet,
        // stop the import before any database lookups are made.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // Entity lookup by LegalName (case-insensitive)
        var entities = await _context.Entities.AsNoTracking()
            .Where(e => e.OrganizationId == orgId)
            .ToListAsync(ct);
        // Legal names that differ only by case or surrounding spaces share one key, and the first
        // entity in the loaded list supplies the Id; "Acme " and "ACME" both map to "acme".
        // Without the grouping, ToDictionary would throw on such duplicates.
        var entityMap = entities
            .GroupBy(e => e.LegalName.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Id);

        // Existing NPIs in org (to detect duplicates)
        var existingNpis = (await _context.EntityProviders.AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .Select(p => p.Npi)
            .ToListAsync(ct))
            .Select(n => n.Trim().ToLowerInvariant())
            .ToHashSet();

        // All errors across every row are collected before any write so the
        // caller receives the complete list in one response and can fix all problems
        // at once — no partial inserts, no import-then-fix-then-reimport cycle.
        var seenNpis = new HashSet<string>(); // dedupe within the file itself
        // toAdd and links grow together, one link per provider, so both lists always have the same
        // length.
        var toAdd    = new List<EntityProvider>();
        var links    = new List<EntityProviderLink>();

        // Cells are read by position: 0 entity name, 1 provider name, 2 NPI, 3 credential, 4
        // specialty. Reported row numbers are the index plus two, so the first returned row is
        // reported as Row 2.
        for (int i = 0; i < rows.Count; i++)
        {
            var c        = rows[i];
            int rowNum   = i + 2;
            // The null-conditional trims let a null cell print as an empty value in the message
            // instead of throwing.
            string rowRef = $"Entity='{c[0]?.Trim()}', Provider='{c[1]?.Trim()}'";

            // Each row yields at most one error: the first failing check records it and continue
            // skips the rest, so a row with a blank name and a bad credential reports only the
            // blank name.
            if (string.IsNullOrWhiteSpace(c[0])) { errors.Add($"Row {rowNum}: Entity Legal Name is required. ({rowRef})"); continue; }
            if (string.IsNullOrWhiteSpace(c[1])) { errors.Add($"Row {rowNum}: Provider Name is required. ({rowRef})"); continue; }
            if (string.IsNullOrWhiteSpace(c[2])) { errors.Add($"Row {rowNum}: NPI is required. ({rowRef})"); continue; }

            // The lookup uses the same trim and lower-case form as the map keys, while the message
            // echoes the cell as typed.
            if (!entityMap.TryGetValue(c[0].Trim().ToLowerInvariant(), out var entityId))
            {
                errors.Add($"Row {rowNum}: Entity '{c[0]}' not found. ({rowRef})");
                continue;
            }

            // Credential has no separate blank check; whatever TryParseEnum rejects is reported
            // with this one message.
            if (!TryParseEnum<ProviderCredential>(c[3], out var cred))
            {
                errors.Add($"Row {rowNum}: Invalid or missing Credential '{c[3]}'. ({rowRef})");
                continue;
            }

            var npi = c[2].Trim();
            // The limit applies after trimming, so padding spaces do not count; a 21-character NPI
            // fails.
            if (npi.Length > 20)
            {
                errors.Add($"Row {rowNum}: NPI '{npi}' exceeds 20 characters. ({rowRef})");
                continue;
            }

            var providerName = c[1].Trim();
            // As with the NPI, the 500-character limit is measured on the trimmed name.
            if (providerName.Length > 500)
            {
                errors.Add($"Row {rowNum}: Provider Name exceeds 500 characters. ({rowRef})");
                continue;
            }

            var npiLower = npi.ToLowerInvariant();
            // The || short-circuits, so an NPI already in the database is rejected without being
            // added to seenNpis. Otherwise Add returns false on a repeat: with rows "ab12" and
            // "AB12" the first is kept and the second fails. The NPI is claimed here, so a row
            // that later fails the specialty check still makes a later row with the same NPI count
            // as a duplicate.
            if (existingNpis.Contains(npiLower) || !seenNpis.Add(npiLower))
            {
                errors.Add($"Row {rowNum}: A provider with NPI '{npi}' already exists. ({rowRef})");
                continue;
            }

            var providerType = ProviderCredentialInfo.GetProviderType(cred);
            var rule = ProviderCredentialInfo.Rule(cred);
            Specialty? specialty;
            // Under FixedToCredential the specialty cell is ignored and the credential's default
            // is used.
            if (rule == SpecialtyRule.FixedToCredential)
            {
                specialty = ProviderCredentialInfo.DefaultSpecialty(cred);
            }
            else
            {
                // The parse's bool is discarded; only whether specialty ends up null matters.
                // Under Required a null is an error, and under any other rule the provider is
                // saved with whatever the parse produced, possibly null.
                TryParseSpecialty(c[4], out specialty);
                if (rule == SpecialtyRule.Required && specialty is null)
                {
                    errors.Add($"Row {rowNum}: Primary Specialty is required for credential '{c[3]}'. ({rowRef})");
                    continue;
                }
            }

            // The Id is created here rather than by the database so the link row can refer to the
            // provider before anything is saved.
            var id = Guid.NewGuid();
            // Ssn is left null and every imported provider starts active.
            toAdd.Add(new EntityProvider
            {
                Id = id, OrganizationId = orgId,
                ProviderName = providerName, Npi = npi, Ssn = null,
                Credential = cred, ProviderType = providerType,
                PrimarySpecialty = specialty, IsActive = true,
            });
            links.Add(new EntityProviderLink
            {
                Id = Guid.NewGuid(), OrganizationId = orgId,
                EntityId = entityId, EntityProviderId = id,
            });
        }

        // An error in any row discards every valid row as well, so the batch is all-or-nothing.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // Providers and their links are added together and persisted by the one SaveChangesAsync
        // call.
        _context.EntityProviders.AddRange(toAdd);
        _context.EntityProviderLinks.AddRange(links);
        await _context.SaveChangesAsync(ct);
        // The imported count is the number of providers; link rows are not counted.
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }

    // ── Entity-Locations ──────────────────────────────────────────────────────

    private async Task<BulkImportResult> ImportEntityLocationsAsync(
        Guid orgId, Stream fileStream, CancellationToken ct)
    {
        const int ExpectedCols = 5; // Entity Legal Name, Location Name, Location Type, Physical Address, POS Code
        var (rows, errors) = ReadRows(fileStream, ExpectedCols);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        var entities = await _context.Entities.AsNoTracking()
            .Where(e => e.OrganizationId == orgId).ToListAsync(ct);
        var entityMap = entities
            .GroupBy(e => e.LegalName.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Id);

        var toAdd = new List<EntityLocation>();
        var links = new List<EntityLocationLink>();
        // Row numbers and messages follow the provider import, with cells 0 entity name, 1
        // location name, 2 type, 3 address, 4 POS code.
        for (int i = 0; i < rows.Count; i++)
        {
            var c      = rows[i];
            int rowNum = i + 2;
            string rowRef = $"Entity='{c[0]?.Trim()}', Location='{c[1]?.Trim()}'";

            if (string.IsNullOrWhiteSpace(c[0])) { errors.Add($"Row {rowNum}: Entity Legal Name is required. ({rowRef})"); continue; }
            if (!entityMap.TryGetValue(c[0].Trim().ToLowerInvariant(), out var entityId))
            {
                errors.Add($"Row {rowNum}: Entity '{c[0]}' not found. ({rowRef})");
                continue;
            }
            // Only Entity Legal Name is validated for locations. Every other column may be blank:
            // Name becomes an empty string, a Location Type that does not parse falls back to the
            // first type (Medical Office), and the remaining fields become null when their cell is null.
            TryParseLocationType(c[2], out var locationType);
            // The Id is made before saving so the link row can point at this location.
            var id = Guid.NewGuid();
            toAdd.Add(new EntityLocation
            {
                Id = id, OrganizationId = orgId,
                LocationName = c[1]?.Trim() ?? "", LocationType = locationType,
                PhysicalAddress = c[3]?.Trim(), PosCode = c[4]?.Trim(), IsActive = true,
            });
            // A location belongs to its entity through a link row, as the seeder stores it.
            links.Add(new EntityLocationLink
            {
                Id = Guid.NewGuid(), OrganizationId = orgId,
                EntityId = entityId, EntityLocationId = id,
            });
        }

        // For locations, only a blank or unmatched entity name can have added an error here.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        _context.EntityLocations.AddRange(toAdd);
        _context.EntityLocationLinks.AddRange(links);
        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }

    // ── Entity-Facilities ─────────────────────────────────────────────────────

    private async Task<BulkImportResult> ImportFacilitiesAsync(
        Guid orgId, Stream fileStream, CancellationToken ct)
    {
        const int ExpectedCols = 5; // Entity Legal Name, Facility Name, Facility Type, Address, POS Code
        var (rows, errors) = ReadRows(fileStream, ExpectedCols);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        var entities = await _context.Entities.AsNoTracking()
            .Where(e => e.OrganizationId == orgId).ToListAsync(ct);
        var entityMap = entities
            .GroupBy(e => e.LegalName.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Id);

        // Facilities carry EntityId directly, so no link rows are built.
        var toAdd = new List<Facility>();
        for (int i = 0; i < rows.Count; i++)
        {
            var c      = rows[i];
            int rowNum = i + 2;
            string rowRef = $"Entity='{c[0]?.Trim()}', Facility='{c[1]?.Trim()}'";

            // Entity name and facility name are both required; type, address and POS code may be
            // blank.
            if (string.IsNullOrWhiteSpace(c[0])) { errors.Add($"Row {rowNum}: Entity Legal Name is required. ({rowRef})"); continue; }
            if (string.IsNullOrWhiteSpace(c[1])) { errors.Add($"Row {rowNum}: Facility Name is required. ({rowRef})"); continue; }
            if (!entityMap.TryGetValue(c[0].Trim().ToLowerInvariant(), out var entityId))
            {
                errors.Add($"Row {rowNum}: Entity '{c[0]}' not found. ({rowRef})");
                continue;
            }
            // The "General" fallback applies only to a null cell: a cell holding "  " trims to an
            // empty string and is stored as "". AddressLine2 and ZipCode are always null because
            // no column supplies them.
            toAdd.Add(new Facility
            {
                Id = Guid.NewGuid(), OrganizationId = orgId, EntityId = entityId,
                Name = c[1].Trim(), FacilityType = c[2]?.Trim() ?? "General", AddressLine1 = c[3]?.Trim(), AddressLine2 = null,
                ZipCode = null, PosCode = c[4]?.Trim(), IsActive = true,
            });
        }

        // As in the other importers, any row error leaves every row unsaved.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        _context.Facilities.AddRange(toAdd);
        await _context.SaveChangesAsync(ct);
        // The count equals the number of facility rows accepted.
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }

    // ── Rendering-Participations ──────────────────────────────────────────────

    private async Task<BulkImportResult> ImportRenderingParticipationsAsync(
        Guid orgId, Stream fileStream, CancellationToken ct)
        => await ImportParticipationsAsync<RenderingProviderPlanParticipation>(
            orgId, fileStream, ct,
            toAdd => _context.RenderingProviderPlanParticipations.AddRange(toAdd),
            async forOrgId => (await _context.RenderingProviderPlanParticipations.AsNoTracking()
                .Where(p => p.EntityProvider.OrganizationId == forOrgId)
                .Select(p => new { p.EntityProviderId, p.PlanId })
                .ToListAsync(ct))
                .Select(p => (p.EntityProviderId, p.PlanId))
                .ToHashSet());

    // ── Group-Participations ──────────────────────────────────────────────────

    // The 7-column Group Plan Participations template is read by the fuller importer in
    // SettingsBulkImportService.GroupParticipations.cs; this name stays as a forward to it.
    private async Task<BulkImportResult> ImportGroupParticipationsAsync(
        Guid orgId, Stream fileStream, CancellationToken ct)
        => await ImportGroupProviderPlanParticipationsAsync(orgId, fileStream, ct);
}
