/*
 * Builds blank Excel templates for the settings import types and loads filled-in sheets back into
 * the database, one import type per call. GetTemplate and ImportAsync each switch on
 * SettingsImportType, and ImportAsync hands the stream to a per-type import, passing the
 * organization ID only to the organization-scoped types. The payer, plan and entity imports each
 * read the sheet with ReadRows at a fixed column count. They check every row by column index
 * against the template's header order and collect row errors instead of stopping. They are
 * all-or-nothing: any read or row error returns a failed BulkImportResult and saves nothing, and
 * otherwise the new records are added and saved with one SaveChangesAsync call.
 */
using System.Text.RegularExpressions;
using Ardalis.Result;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    /// <summary>
    /// Shared by every import: the payer, plan and entity imports query it for lookups, add the new
    /// records to its sets and save once per call.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public SettingsBulkImportService(IApplicationDbContext context) => _context = context;

    /// <summary>
    /// Each case passes a sheet name and the header texts to BuildTemplate. The header order is the
    /// column order the matching import reads by index, so a column added, removed or moved here
    /// must be matched in that import and in its ReadRows count (14 for Payers, 18 for Plans, 12
    /// for Entities). The bracketed hints list the accepted values and which rows a column applies
    /// to. An unlisted enum value throws ArgumentOutOfRangeException.
    /// </summary>
    public byte[] GetTemplate(SettingsImportType importType) => importType switch
    {
        SettingsImportType.Payers => BuildTemplate("Payers", [
            "Payer Name",
            "Aliases",
            "Entity Type (Insurance/Attorney/Employer/Other)",
            "Address Line 1 (non-Insurance only)",
            "Address Line 2 (non-Insurance only)",
            "City (non-Insurance only)",
            "State (non-Insurance only)",
            "Zip (non-Insurance only)",
            "Address Label (non-Insurance only, e.g. Billing)",
            "Phone Number (non-Insurance only)",
            "Phone Label (non-Insurance only)",
            "Email Address (non-Insurance only)",
            "Email Label (non-Insurance only)",
            "Linked Plan Names (Insurance only, comma-separated)"]),

        SettingsImportType.Plans => BuildTemplate("Plans", [
            "Payer Name",
            "Plan Name",
            "State",
            "Aliases",
            "Plan ID Prefix",
            "Plan Category (Commercial/Medicaid/Medicare/MVA/Railroad Medicare/Tricare/WC)",
            "Plan Type (HMO/PPO/EPO/POS/Traditional/Managed Care/Prime/Select/N/A)",
            "Plan Product (Individual/Group/Part A/Part B/Part C/Part D/CHAMPUS/CHAMPVA/N/A)",
            "Plan Funding (Commercial only: Fully Insured/Self Funded)",
            "OON Benefits (Commercial only: Yes/No)",
            "Typical Copay",
            "Plan Responsibility %",
            "Patient Responsibility %",
            "Typical Deductible",
            "OOP Max",
            "Timely Filing Initial Days",
            "Timely Filing Resubmission Days",
            "Timely Filing Appeal Days"]),

        SettingsImportType.Entities => BuildTemplate("Entities", [
            "Legal Name",
            "DBA",
            "Group NPI",
            "Tax ID",
            "Entity Type (Medical Practice/Hospital/ASC/Imaging Center/Laboratory/Urgent Care Center/DME Supplier/State Licensed Facility/MSO/Other)",
            "Specialties (Medical Practice only, comma-separated)",
            "State Licensed Facility Type (that type only)",
            "Other Type Description (Other type only)",
            "Contact Name",
            "Contact Role",
            "Contact Email",
            "Contact Phone"]),

        SettingsImportType.EntityProviders => BuildTemplate("Entity Providers", [
            "Entity Legal Name",
            "Provider Name",
            "NPI",
            "Credential (MD/DO/NP/PA/CNS/CNM/CRNA/PT/PTA/OT/OTA/SLP/DC/Psychologist/Audiologist/Optometrist/DPM/Dentist/RN/LPN)",
            "Primary Specialty (required for MD/DO; auto-set for others)"]),

        SettingsImportType.EntityLocations => BuildTemplate("Entity Locations", [
            "Entity Legal Name",
            "Location Name",
            "Location Type (Medical Office/Pay-To Address)",
            "Physical Address",
            "POS Code (Medical Office only)"]),

        SettingsImportType.Facilities => BuildTemplate("Facilities", [
            "Entity Legal Name",
            "Facility Name",
            "Facility Type",
            "Address Line 1",
            "POS Code"]),

        SettingsImportType.RenderingPlanParticipations => BuildTemplate("Rendering Plan Particip.", [
            "Provider Name (or NPI)",
            "Payer Name",
            "Plan Name",
            "Participation Status (In Network/Out-of-Network/Unknown Not Verified)",
            "Effective From (yyyy-MM-dd)",
            "Effective To (yyyy-MM-dd)",
            "Source (Credentialing/Entity Provided/Inferred Assumed)"]),

        SettingsImportType.GroupPlanParticipations => BuildTemplate("Group Plan Particip.", [
            "Provider Name (or NPI)",
            "Payer Name",
            "Plan Name",
            "Participation Status (In Network/Out-of-Network/Unknown Not Verified)",
            "Effective From (yyyy-MM-dd)",
            "Effective To (yyyy-MM-dd)",
            "Source (Credentialing/Entity Provided/Inferred Assumed)"]),

        SettingsImportType.CptHcpcsCodes => BuildTemplate("CPT HCPCS Codes", [
            "Code",
            "Short Description",
            "Long Description",
            "Code Type (CPT/HCPCS)",
            "Is Add-On (Yes/No)",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)"]),

        SettingsImportType.IcdCodes => BuildTemplate("ICD Codes", [
            "Code",
            "Description",
            "Version (ICD-10/ICD-9)",
            "Is Billable (Yes/No)",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)"]),

        SettingsImportType.NdcCodes => BuildTemplate("NDC Codes", [
            "NDC Code",
            "Description",
            "Package Size",
            "Unit of Measure",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)"]),

        SettingsImportType.Modifiers => BuildTemplate("Modifiers", [
            "Modifier Code",
            "Description",
            "Modifier Type (Procedure/Financial/Both)"]),

        SettingsImportType.FinancialModifiers => BuildTemplate("Financial Modifiers", [
            "Modifier Code",
            "Factor"]),

        SettingsImportType.BundlingReductionRules => BuildTemplate("Bundling Reduction Rules", [
            "Primary CPT Code",
            "Secondary CPT Code",
            "Reduction Factor",
            "Modifier 59 Override (Yes/No)",
            "Rule Type (Bundling/Reduction)",
            "Rule Name",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)"]),

        SettingsImportType.ProcedureGroupingRules => BuildTemplate("Procedure Grouping Rules", [
            "Group Code",
            "Group Name",
            "CPT/HCPCS Code",
            "Sort Order",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)"]),

        SettingsImportType.ApplicabilityRules => BuildTemplate("Applicability Rules", [
            "Sort Order",
            "Rule Set Name",
            "Display Name",
            "Responsible Payer Entity Type",
            "Responsible Plan Category",
            "Provider Participation (InNetwork/OutOfNetwork/NA)",
            "Payer Category (AttorneyOrEmployerOrOther/Medicare/RailroadMedicare/Tricare/Medicaid/CommercialIN/CommercialOON/MVA/WorkersCompensation)",
            "Fee Schedule Applied (UCR/Medicare/MedicareMultiplier/MVA/WC)",
            "MER Calculation Scope (None/NoPayDenialOnly/FullMer)",
            "State",
            "Place of Service",
            "Modifier",
            "Effective Start Date (yyyy-MM-dd)",
            "Effective End Date (yyyy-MM-dd)",
            "Multiplier Pct (e.g. 1.00=100%, 1.50=150%)",
            "Primary Payer Entity Type (Attorney rules only)",
            "Primary Plan Type (Attorney rules only)"]),

        SettingsImportType.FeeSchedules => BuildTemplate("Fee Schedules", [
            "Schedule Code",
            "Category (Medicare/UCR/MVA/WC/Custom)",
            "State",
            "Geo Type (State/Area/Zip)",
            "Geo Code",
            "Geo Name",
            "Billing Type (Professional/Facility)",
            "Years (comma-separated, e.g. 2024,2025)",
            "Quarters (1-4 comma-separated, empty = Whole Year, e.g. 1,2)",
            "Calculation Model (DirectFee/RvFactor)",
            "Multiplier Pct"]),

        SettingsImportType.AddOnCodes => BuildTemplate("Add-On Codes", [
            "AddOn_Code"]),

        _ => throw new ArgumentOutOfRangeException(nameof(importType))
    };

    /// <summary>
    /// Returns whatever the selected import returns, so row validation failures come back as error
    /// strings inside the result, while an unknown import type throws.
    /// </summary>
    public async Task<BulkImportResult> ImportAsync(
        SettingsImportType importType,
        Guid organizationId,
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        // Payers, plans, entities, entity providers, locations, facilities and both participation
        // types are scoped to organizationId. The code-set and rule imports, from CPT/HCPCS
        // through add-on codes, are given only the stream and the token.
        return importType switch
        {
            SettingsImportType.Payers => await ImportPayersAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.Plans => await ImportPlansAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.Entities => await ImportEntitiesAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.EntityProviders => await ImportEntityProvidersAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.EntityLocations => await ImportEntityLocationsAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.Facilities => await ImportFacilitiesAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.RenderingPlanParticipations => await ImportRenderingParticipationsAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.GroupPlanParticipations => await ImportGroupProviderPlanParticipationsAsync(organizationId, fileStream, cancellationToken),
            SettingsImportType.CptHcpcsCodes => await ImportCptHcpcsCodesAsync(fileStream, cancellationToken),
            SettingsImportType.IcdCodes => await ImportIcdCodesAsync(fileStream, cancellationToken),
            SettingsImportType.NdcCodes => await ImportNdcCodesAsync(fileStream, cancellationToken),
            SettingsImportType.Modifiers => await ImportModifiersAsync(fileStream, cancellationToken),
            SettingsImportType.FinancialModifiers => await ImportFinancialModifiersAsync(fileStream, cancellationToken),
            SettingsImportType.BundlingReductionRules => await ImportBundlingReductionRulesAsync(fileStream, cancellationToken),
            SettingsImportType.ProcedureGroupingRules => await ImportProcedureGroupingRulesAsync(fileStream, cancellationToken),
            SettingsImportType.ApplicabilityRules => await ImportApplicabilityRulesAsync(fileStream, cancellationToken),
            SettingsImportType.FeeSchedules => await ImportFeeSchedulesAsync(fileStream, cancellationToken),
            SettingsImportType.AddOnCodes => await ImportAddOnCodesAsync(fileStream, cancellationToken),
            _ => throw new ArgumentOutOfRangeException(nameof(importType))
        };
    }

    // -----------------------------------------------------------------------
    // Payers
    // -----------------------------------------------------------------------

    private async Task<BulkImportResult> ImportPayersAsync(Guid orgId, Stream fileStream, CancellationToken ct)
    {
        // Reads the sheet as rows of 14 cells indexed like the Payers template headers. Errors
        // found while reading end the import here, before any database query runs.
        var (rows, errors) = ReadRows(fileStream, 14);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // Plans are loaded untracked only to build the name lookup below. Each plan that a row
        // actually links is fetched again, tracked, further down.
        var allPlans = await _context.Plans
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);

        // Case-insensitive map: planName.Trim().ToLower() → Plan.Id (first match wins)
        var planMap = allPlans
            .GroupBy(p => p.PlanName.Trim().ToLowerInvariant())
            .ToDictionary(g => g.Key, g => g.First().Id);

        // Stored payer names are kept trimmed and lowercased, so 'Acme ' in the database blocks
        // 'ACME' in the file.
        var existingPayerNames = (await _context.Payers
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .Select(p => p.PayerName)
            .ToListAsync(ct))
            .Select(n => n.Trim().ToLowerInvariant())
            .ToHashSet();

        // Holds names accepted from earlier rows of this file, in the same trimmed and lowercased
        // form, so the first occurrence is kept and later ones are reported.
        var seenPayerNames = new HashSet<string>();
        var toAdd = new List<Payer>();

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The first data row sits under the header, so rows[0] is reported as Row 2.
            int rowNum = i + 2;
            // Appended to every error for this row. The null-conditional is needed because the
            // required-name check only runs after this line.
            string rowContext = $"Payer='{row[0]?.Trim()}'";

            // Each failing check below adds one error and skips the rest of the row. Only the
            // linked-plan lookup further down reports an error without skipping the row.
            if (string.IsNullOrWhiteSpace(row[0]))
            { errors.Add($"Row {rowNum}: Payer Name is required. ({rowContext})"); continue; }

            // The parsed entity type decides below whether contact columns are allowed and whether
            // linked plans are reclassified.
            if (!TryParseEnum<PayerEntityType>(row[2], out var entityType))
            { errors.Add($"Row {rowNum}: Invalid Entity Type '{row[2]}'. Use Insurance/Attorney/Employer/Other. ({rowContext})"); continue; }

            var normalizedName = row[0].Trim().ToLowerInvariant();
            // The stored-name check runs before the in-file check and skips the row, so a name
            // that is both stored and repeated is reported as already existing on every
            // occurrence.
            if (existingPayerNames.Contains(normalizedName))
            { errors.Add($"Row {rowNum}: A payer named '{row[0].Trim()}' already exists. ({rowContext})"); continue; }
            if (!seenPayerNames.Add(normalizedName))
            { errors.Add($"Row {rowNum}: Duplicate payer '{row[0].Trim()}' appears more than once in this file. ({rowContext})"); continue; }

            // New payers start Active with a fresh Id, which the address, phone and email records
            // below use as their PayerId.
            var payer = new Payer
            {
                Id = Guid.NewGuid(),
                OrganizationId = orgId,
                PayerName = row[0].Trim(),
                Aliases = row[1]?.Trim(),
                EntityType = entityType,
                Status = PayerStatus.Active
            };

            bool isInsurance = entityType == PayerEntityType.Insurance;

            // Non-Insurance: Address/Phone/Email at payer level
            bool hasNonInsuranceContact = !string.IsNullOrWhiteSpace(row[3]) || !string.IsNullOrWhiteSpace(row[9]) || !string.IsNullOrWhiteSpace(row[11]);
            if (isInsurance && hasNonInsuranceContact)
            { errors.Add($"Row {rowNum}: Address, Phone, and Email are not applicable for Insurance payers. Please remove them. ({rowContext})"); continue; }

            if (!isInsurance && !string.IsNullOrWhiteSpace(row[3]))
            {
                payer.PayerAddresses.Add(new PayerAddress
                {
                    Id = Guid.NewGuid(),
                    PayerId = payer.Id,
                    AddressLine1 = row[3].Trim(),
                    AddressLine2 = row[4]?.Trim(),
                    City = row[5]?.Trim() ?? "",
                    State = row[6]?.Trim() ?? "",
                    Zip = row[7]?.Trim() ?? "",
                    Label = row[8]?.Trim()
                });
            }
            // A payer gets at most one phone and one email, each created only when its value
            // column (9 or 11) has text. The label in the next column is optional.
            if (!isInsurance && !string.IsNullOrWhiteSpace(row[9]))
            {
                payer.PayerPhones.Add(new PayerPhone
                {
                    Id = Guid.NewGuid(),
                    PayerId = payer.Id,
                    PhoneNumber = row[9].Trim(),
                    Label = row[10]?.Trim()
                });
            }
            if (!isInsurance && !string.IsNullOrWhiteSpace(row[11]))
            {
                payer.PayerEmails.Add(new PayerEmail
                {
                    Id = Guid.NewGuid(),
                    PayerId = payer.Id,
                    EmailAddress = row[11].Trim(),
                    Label = row[12]?.Trim()
                });
            }

            // Optional: Linked Plan Names (col index 13)
            if (!string.IsNullOrWhiteSpace(row[13]))
            {
                // For example, 'Gold PPO, , silver hmo' splits to 'Gold PPO' and 'silver hmo'. The
                // entries are already trimmed, so only lowercasing is needed to match the planMap
                // keys.
                var planNames = row[13].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                foreach (var pn in planNames)
                {
                    if (planMap.TryGetValue(pn.ToLowerInvariant(), out var planId))
                    {
                        // FindAsync returns a tracked Plan, looking in the change tracker first,
                        // so repeated links to one plan share one instance. The category and type
                        // changes below are saved together with the new payer by the single
                        // SaveChangesAsync.
                        var plan = await _context.Plans.FindAsync([planId], ct);
                        if (plan != null)
                        {
                            // Linking a plan to an Attorney, Employer or Other payer rewrites that
                            // stored plan's own category and type to Other.
                            if (!isInsurance)
                            {
                                // Promote plan type/category to Other for all non-Insurance payer types
                                plan.PlanCategory = PlanCategory.Other;
                                plan.PlanType     = PlanType.Other;
                            }
                            payer.Plans.Add(plan);
                        }
                    }
                    else
                    {
                        // The row is still added to toAdd after this error. Because errors is now
                        // non-empty, the final check discards the whole batch, and each missing
                        // name in the cell gets its own message.
                        errors.Add($"Row {rowNum}: Plan '{pn}' not found. Create the plan first or check the name. ({rowContext})");
                    }
                }
            }

            toAdd.Add(payer);
        }

        // A single row error returns every collected message, and nothing from this call is saved.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        _context.Payers.AddRange(toAdd);
        await _context.SaveChangesAsync(ct);
        // The count is the number of payers only. Their address, phone and email records and plan
        // links are saved with them but not counted.
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }

    // -----------------------------------------------------------------------
    // Plans
    // -----------------------------------------------------------------------

    private async Task<BulkImportResult> ImportPlansAsync(Guid orgId, Stream fileStream, CancellationToken ct)
    {
        // 18 is the number of columns in the Plans template, read by index like the payer import.
        var (rows, errors) = ReadRows(fileStream, 18);
        // A read error stops the import before the payer and plan lookups are queried.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // All payers of the organization are loaded untracked. Only their Id, name and aliases are
        // used, to build payerMap.
        var payers = await _context.Payers
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(ct);

        // A payer is found by its name first, then by one of its comma-separated aliases, both
        // trimmed and compared case-insensitively. TryAdd keeps the first payer on a clash, so a
        // name always wins over another payer's alias.
        var payerMap = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in payers)
            payerMap.TryAdd(p.PayerName.Trim(), p.Id);
        // For example, a payer 'Acme Health' with aliases 'AH, Acme' is found by 'acme health',
        // 'ah' or 'ACME', unless another payer already holds that key.
        foreach (var p in payers.Where(p => !string.IsNullOrWhiteSpace(p.Aliases)))
            foreach (var alias in p.Aliases!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                payerMap.TryAdd(alias, p.Id);

        // A plan is a duplicate when its payer already has a plan of that name, compared after
        // Trim and ToLowerInvariant.
        var existingPlanKeys = (await _context.Plans
            .AsNoTracking()
            .Where(p => p.OrganizationId == orgId)
            .Select(p => new { p.PayerId, p.PlanName })
            .ToListAsync(ct))
            .Select(p => (p.PayerId, p.PlanName.Trim().ToLowerInvariant()))
            .ToHashSet();

        // Typed with Guid? to match the stored-plan keys, so the same cast planKey can be checked
        // against both sets.
        var seenPlanKeys = new HashSet<(Guid?, string)>();
        var toAdd = new List<Plan>();

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The first data row is reported as row 2, under the template's header row.
            int rowNum = i + 2;
            // Appended to every error for this row. Null-safe because the required checks only run
            // after this line.
            string rowContext = $"Payer='{row[0]?.Trim()}', Plan='{row[1]?.Trim()}'";

            // The checks run in column order, and the first failure skips the row, so each plan
            // row reports at most one error.
            if (string.IsNullOrWhiteSpace(row[0]))
            { errors.Add($"Row {rowNum}: Payer Name is required. ({rowContext})"); continue; }
            if (string.IsNullOrWhiteSpace(row[1]))
            { errors.Add($"Row {rowNum}: Plan Name is required. ({rowContext})"); continue; }
            // The key is only trimmed here. Case does not matter because payerMap compares with
            // OrdinalIgnoreCase.
            if (!payerMap.TryGetValue(row[0].Trim(), out var payerId))
            { errors.Add($"Row {rowNum}: Payer '{row[0].Trim()}' not found by name or alias. Create the payer first or check the name. ({rowContext})"); continue; }

            // "WC" is the template's shorthand for Workers Comp; every other category is parsed
            // by member name.
            PlanCategory planCategory;
            if (string.Equals(row[5]?.Trim(), "WC", StringComparison.OrdinalIgnoreCase))
                planCategory = PlanCategory.WorkersComp;
            else if (!TryParseEnum(row[5], out planCategory))
            { errors.Add($"Row {rowNum}: Invalid or missing Plan Category '{row[5]}'. Use Commercial/Medicaid/Medicare/MVA/Railroad Medicare/Tricare/WC. ({rowContext})"); continue; }

            // A blank Plan Type is stored as Other; "N/A" reads as NotApplicable.
            var planType = PlanType.Other;
            // TryParseEnum overwrites planType through its out parameter, but a failed parse skips
            // the row. The Other default therefore survives only for a blank cell.
            if (!string.IsNullOrWhiteSpace(row[6]) && !TryParseEnum(NotApplicableText(row[6]), out planType))
            { errors.Add($"Row {rowNum}: Invalid Plan Type '{row[6]}'. Use HMO/PPO/EPO/POS/Traditional/Managed Care/Prime/Select/N/A. ({rowContext})"); continue; }

            // Plan Product stays null when its cell is blank, unlike Plan Type, which falls back
            // to Other.
            PlanProduct? planProduct = null;
            if (!string.IsNullOrWhiteSpace(row[7]))
            {
                if (!TryParseEnum<PlanProduct>(NotApplicableText(row[7]), out var product))
                { errors.Add($"Row {rowNum}: Invalid Plan Product '{row[7]}'. Use Individual/Group/Part A/Part B/Part C/Part D/CHAMPUS/CHAMPVA/N/A. ({rowContext})"); continue; }
                planProduct = product;
            }

            // Funding and OON benefits apply to Commercial plans only. They are rejected on other
            // categories, as the payer import rejects contact details on Insurance payers.
            bool isCommercial = planCategory == PlanCategory.Commercial;
            if (!isCommercial && (!string.IsNullOrWhiteSpace(row[8]) || !string.IsNullOrWhiteSpace(row[9])))
            { errors.Add($"Row {rowNum}: Plan Funding and OON Benefits apply to Commercial plans only. Please remove them. ({rowContext})"); continue; }

            // Funding is parsed only after the Commercial check, so any value that reaches here
            // belongs to a Commercial plan.
            PlanFunding? planFunding = null;
            if (!string.IsNullOrWhiteSpace(row[8]))
            {
                if (!TryParseEnum<PlanFunding>(row[8], out var funding))
                { errors.Add($"Row {rowNum}: Invalid Plan Funding '{row[8]}'. Use Fully Insured/Self Funded. ({rowContext})"); continue; }
                planFunding = funding;
            }

            // Numeric cells are optional; a blank cell stores null, while text that does not parse
            // fails the row and names the column.
            var decimalCols = new[] { (10, "Typical Copay"), (11, "Plan Responsibility %"), (12, "Patient Responsibility %"), (13, "Typical Deductible"), (14, "OOP Max") };
            var intCols = new[] { (15, "Timely Filing Initial Days"), (16, "Timely Filing Resubmission Days"), (17, "Timely Filing Appeal Days") };
            // Decimal columns are checked before integer columns, and only the first bad column in
            // that order is named. For example, a row with Typical Copay 'abc' and Timely Filing
            // Initial Days 'x' reports only 'Typical Copay must be a number.'
            var badCol = decimalCols.Where(c => !string.IsNullOrWhiteSpace(row[c.Item1]) && ParseDecimal(row[c.Item1]) is null)
                .Concat(intCols.Where(c => !string.IsNullOrWhiteSpace(row[c.Item1]) && ParseInt(row[c.Item1]) is null))
                .Select(c => c.Item2)
                .FirstOrDefault();
            if (badCol != null)
            { errors.Add($"Row {rowNum}: {badCol} must be a number. ({rowContext})"); continue; }

            // The stored plans are checked first and then the earlier rows of this file, so a
            // repeated row is rejected and the first one is kept.
            var planKey = ((Guid?)payerId, row[1].Trim().ToLowerInvariant());
            if (existingPlanKeys.Contains(planKey))
            { errors.Add($"Row {rowNum}: Plan '{row[1].Trim()}' already exists for payer '{row[0].Trim()}'. ({rowContext})"); continue; }
            if (!seenPlanKeys.Add(planKey))
            { errors.Add($"Row {rowNum}: Duplicate plan '{row[1].Trim()}' for payer '{row[0].Trim()}' appears more than once in this file. ({rowContext})"); continue; }

            // State is uppercased, so 'ny' is stored as 'NY'. OonBenefits is false for
            // non-Commercial plans and otherwise takes ParseBool's reading of column 9. The
            // numeric cells were validated above, so here a blank cell becomes null and any other
            // cell parses.
            toAdd.Add(new Plan
            {
                Id = Guid.NewGuid(),
                OrganizationId = orgId,
                PayerId = payerId,
                PlanName = row[1].Trim(),
                State = row[2]?.Trim().ToUpperInvariant(),
                Aliases = row[3]?.Trim(),
                PlanIdPrefix = row[4]?.Trim(),
                PlanCategory = planCategory,
                PlanType = planType,
                PlanProduct = planProduct,
                PlanFunding = planFunding,
                OonBenefits = isCommercial && ParseBool(row[9]),
                TypicalCopay = ParseDecimal(row[10]),
                PlanResponsibilityPct = ParseDecimal(row[11]),
                PatientResponsibilityPct = ParseDecimal(row[12]),
                TypicalDeductible = ParseDecimal(row[13]),
                OopMax = ParseDecimal(row[14]),
                TimelyFilingInitialDays = ParseInt(row[15]),
                TimelyFilingResubmissionDays = ParseInt(row[16]),
                TimelyFilingAppealDays = ParseInt(row[17]),
                // As for every plan the seeder creates.
                ProviderParticipationApplicable = true,
                Status = PayerStatus.Active
            });
        }

        // All-or-nothing, as for payers: any row error saves nothing.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // The count returned is the number of plans added.
        _context.Plans.AddRange(toAdd);
        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }

    // -----------------------------------------------------------------------
    // Entities
    // -----------------------------------------------------------------------

    private async Task<BulkImportResult> ImportEntitiesAsync(Guid orgId, Stream fileStream, CancellationToken ct)
    {
        // Reads 12 columns in the Entities template's header order. A read error returns before
        // any row is checked.
        var (rows, errors) = ReadRows(fileStream, 12);
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        // This import runs no database lookups, and each row is checked only on its own cells. A
        // legal name, NPI or Tax ID that is already stored, or repeated in the file, is accepted.
        var toAdd = new List<Entity>();
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            int rowNum = i + 2;

            // Checks run in this order and stop at the first failure, so a row gets at most one
            // error. These messages carry only the row number, with no extra row context.
            if (string.IsNullOrWhiteSpace(row[0]))
            { errors.Add($"Row {rowNum}: Legal Name is required."); continue; }
            if (string.IsNullOrWhiteSpace(row[2]))
            { errors.Add($"Row {rowNum}: Group NPI is required."); continue; }
            if (string.IsNullOrWhiteSpace(row[3]))
            { errors.Add($"Row {rowNum}: Tax ID is required."); continue; }
            if (!TryParseEntityType(row[4], out var entityType))
            { errors.Add($"Row {rowNum}: Invalid or missing Entity Type '{row[4]}'."); continue; }
            // Columns 6 and 7 are required only for their own entity type. For any other type they
            // are ignored when the entity is built, rather than rejected.
            if (entityType == EntityType.StateLicensedFacility && string.IsNullOrWhiteSpace(row[6]))
            { errors.Add($"Row {rowNum}: State Licensed Facility Type is required when Entity Type is State Licensed Facility."); continue; }
            if (entityType == EntityType.Other && string.IsNullOrWhiteSpace(row[7]))
            { errors.Add($"Row {rowNum}: Other Type Description is required when Entity Type is Other."); continue; }
            // Email is optional, and only a non-blank value is passed to IsValidEmail.
            if (!string.IsNullOrWhiteSpace(row[10]) && !IsValidEmail(row[10]))
            { errors.Add($"Row {rowNum}: Contact Email '{row[10]}' is not a valid email address."); continue; }

            // Specialties are parsed only for Medical Practice; every other type gets an empty
            // list, even when column 5 has text. Optional text cells that are blank or whitespace
            // are stored as null, not as empty strings.
            toAdd.Add(new Entity
            {
                Id = Guid.NewGuid(),
                OrganizationId = orgId,
                LegalName = row[0].Trim(),
                Dba = string.IsNullOrWhiteSpace(row[1]) ? null : row[1].Trim(),
                GroupNpi = row[2].Trim(),
                TaxId = row[3].Trim(),
                Type = entityType,
                Specialties = entityType == EntityType.MedicalPractice
                    ? ParseSpecialties(row[5])
                    : new List<Specialty>(),
                StateLicensedFacilityType = entityType == EntityType.StateLicensedFacility && !string.IsNullOrWhiteSpace(row[6])
                    ? row[6].Trim()
                    : null,
                OtherTypeDescription = entityType == EntityType.Other && !string.IsNullOrWhiteSpace(row[7])
                    ? row[7].Trim()
                    : null,
                ContactName = string.IsNullOrWhiteSpace(row[8]) ? null : row[8].Trim(),
                ContactRole = string.IsNullOrWhiteSpace(row[9]) ? null : row[9].Trim(),
                ContactEmail = string.IsNullOrWhiteSpace(row[10]) ? null : row[10].Trim(),
                ContactPhone = string.IsNullOrWhiteSpace(row[11]) ? null : row[11].Trim(),
                Status = EntityStatus.Active
            });
        }

        // Any row error discards every entity in the file and saves nothing, as in the payer and
        // plan imports.
        if (errors.Count > 0)
            return new BulkImportResult(false, 0, errors, 0);

        _context.Entities.AddRange(toAdd);
        await _context.SaveChangesAsync(ct);
        // The count is the number of entities added.
        return new BulkImportResult(true, toAdd.Count, Array.Empty<string>(), 0);
    }
}
