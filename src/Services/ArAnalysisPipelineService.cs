/*
 * Reads the first worksheet of an intake Excel workbook into ArIntakeRowDto rows, then checks
 * those rows before analysis continues. GetClaimIntegrityConflicts takes rows already grouped by
 * claim ID and flags groups whose claim-level fields disagree; PauseForClaimIntegrityAsync uploads
 * a conflict file for them and parks the session until someone resolves it.
 * MergeResolvedRowIntoIntakeRow writes resolved values back over the original rows.
 * GetPayerNotFoundRows checks primary payers against the payer catalog, and the participation
 * helpers match claims on a provider, payer and plan key. State carried between steps lives on the
 * ARAnalysisSession as JSON strings, which the Get and Deserialize helpers read back leniently.
 */
using System.Text.Json;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisPipelineService : IArAnalysisPipelineService
{
    /// <summary>
    /// The database context is what PauseForClaimIntegrityAsync saves through; the other services
    /// are injected for the pipeline's other steps.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IFileStorageService _fileStorage;
    private readonly IArAnalysisFileService _fileService;
    private readonly IArNoPayDenialService _noPayDenialService;
    private readonly IArPriorityTierService _priorityTierService;
    private readonly IArMerCalculationService _merCalculationService;
    private readonly IPipelineProgressNotifier _progressNotifier;
    private readonly IArCalculationDiagnostics _diagnostics;
    private readonly ILogger<ArAnalysisPipelineService> _logger;

    public ArAnalysisPipelineService(
        IApplicationDbContext context,
        IFileStorageService fileStorage,
        IArAnalysisFileService fileService,
        IArNoPayDenialService noPayDenialService,
        IArPriorityTierService priorityTierService,
        IArMerCalculationService merCalculationService,
        IPipelineProgressNotifier progressNotifier,
        IArCalculationDiagnostics diagnostics,
        ILogger<ArAnalysisPipelineService> logger)
    {
        _context = context;
        _fileStorage = fileStorage;
        _fileService = fileService;
        _noPayDenialService = noPayDenialService;
        _priorityTierService = priorityTierService;
        _merCalculationService = merCalculationService;
        _progressNotifier = progressNotifier;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    /// <summary>
    /// Merges one or more step summaries into the session's stored ResolutionSummaryJson. A step
    /// passed as null keeps its stored value. For example, passing only payer replaces the Payer
    /// entry and leaves the other four as they were.
    /// </summary>
    private static void UpdateResolutionSummary(
        ARAnalysisSession session,
        StepResolutionSummary? dataValidation = null,
        StepResolutionSummary? claimIntegrity = null,
        StepResolutionSummary? payer = null,
        StepResolutionSummary? plan = null,
        StepResolutionSummary? providerParticipation = null)
    {
        // Stays null when there is no stored JSON, or when the stored JSON cannot be read. In both
        // cases every step not passed in becomes null.
        ResolutionSummaryDto? existing = null;
        if (!string.IsNullOrWhiteSpace(session.ResolutionSummaryJson))
        {
            try
            {
                // Reading ignores property-name case. Writing below uses default options, so the
                // stored names keep the record's own casing.
                existing = JsonSerializer.Deserialize<ResolutionSummaryDto>(session.ResolutionSummaryJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
            }
        }

        // Each argument that is given replaces the stored value; the ?? falls back to the stored
        // one, which may itself be null.
        var dto = new ResolutionSummaryDto(
            DataValidation: dataValidation ?? existing?.DataValidation,
            ClaimIntegrity: claimIntegrity ?? existing?.ClaimIntegrity,
            Payer: payer ?? existing?.Payer,
            Plan: plan ?? existing?.Plan,
            ProviderParticipation: providerParticipation ?? existing?.ProviderParticipation
        );

        session.ResolutionSummaryJson = JsonSerializer.Serialize(dto);
    }

    /// <summary>
    /// Counts distinct claims, not rows. IDs are trimmed and compared without regard to case, so
    /// "A1", " a1 " and "B2" give 2. The same claim can appear on several rows because each intake
    /// line is flagged on its own.
    /// </summary>
    private static int CountUniqueClaimIds(List<PayerNotFoundRowDto> rows)
    {
        return rows
            .Select(r => r.ClientClaimId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Same rule as the payer overload: trimmed, case-insensitive distinct claim IDs.
    /// </summary>
    private static int CountUniqueClaimIds(List<PlanNotFoundRowDto> rows)
    {
        return rows
            .Select(r => r.ClientClaimId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Counts distinct in-scope claims whose provider, payer and plan combination appears in the
    /// pending participation list.
    /// </summary>
    private static int CountClaimsAffectedByParticipationCombos(
        List<RenderingProviderParticipationPendingRowDto> pendingCombos,
        List<ArIntakeRowDto> inScope)
    {
        // Keys come from BuildParticipationComboKey, which trims and lower-cases each part.
        // Matching therefore ignores case and surrounding spaces on both sides.
        var pendingKeys = new HashSet<string>(
            pendingCombos.Select(c => BuildParticipationComboKey(
                c.RenderingProviderName,
                c.PrimaryPayerName,
                c.PlanName)),
            StringComparer.OrdinalIgnoreCase);

        // The plan side uses the row's PlanName (the responsible plan column), not
        // PrimaryPlanName. A claim with several matching lines is counted once.
        return inScope
            .Where(r => pendingKeys.Contains(BuildParticipationComboKey(
                r.RenderingProviderName,
                r.PrimaryPayerName.Trim(),
                r.PlanName)))
            .Select(r => r.ClientClaimId.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>
    /// Reads a JSON array of claim IDs into a case-insensitive set. Blank input, a JSON null, or
    /// text that does not parse as a string array all give an empty set, so the caller always gets
    /// a usable set.
    /// </summary>
    private static HashSet<string> GetExcludedClaimIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
            if (list == null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Entries are trimmed, and null or blank entries are dropped before they go into the
            // set.
            return new HashSet<string>(
                list.Select(s => s?.Trim()).Where(s => !string.IsNullOrWhiteSpace(s))!,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds a "provider|payer|plan" key from normalized parts. For example, ("  Prov A ", " PAYER
    /// B", "Plan C") becomes "prov a|payer b|plan c".
    /// </summary>
    private static string BuildParticipationComboKey(string providerName, string payerName, string planName)
        => $"{NormalizeComboPart(providerName)}|{NormalizeComboPart(payerName)}|{NormalizeComboPart(planName)}";

    /// <summary>
    /// Trims and lower-cases one part of a combo key; null becomes an empty part, as in
    /// NormalizeLookupValue.
    /// </summary>
    private static string NormalizeComboPart(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Reads a JSON object of combo key to status into a dictionary whose lookups ignore case.
    /// Blank, null or unreadable JSON gives an empty map.
    /// </summary>
    private static Dictionary<string, string> DeserializeParticipationStatusMap(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (map == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // The deserializer builds a case-sensitive dictionary, so its entries are copied into
            // a case-insensitive one for lookups.
            var normalized = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in map)
            {
                // TryAdd keeps only the first entry enumerated when two keys differ only by case;
                // the later one is dropped without an error.
                normalized.TryAdd(pair.Key, pair.Value);
            }

            return normalized;
        }
        catch
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads the ConflictingClaimIdsJson list, which PauseForClaimIntegrityAsync writes. It follows
    /// the same rules as GetExcludedClaimIds: trimmed, blanks dropped, case-insensitive, and an
    /// empty set on any failure.
    /// </summary>
    private static HashSet<string> GetConflictingClaimIds(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);
            if (list == null) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            return new HashSet<string>(
                list.Select(s => s?.Trim()).Where(s => !string.IsNullOrWhiteSpace(s))!,
                StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds an intake row from a resolved conflict row and the original line. Claim-level fields
    /// come from the resolution: entity, providers, patient, DOB, date of service, primary and
    /// secondary payer and plan, and location. RowIndex, the responsible payer, plan and plan ID,
    /// and all line and amount fields stay as they were in the original.
    /// </summary>
    private static ArIntakeRowDto MergeResolvedRowIntoIntakeRow(ClaimIntegrityConflictRowDto resolved, ArIntakeRowDto original)
    {
        return new ArIntakeRowDto(
            RowIndex: original.RowIndex,
            ClientClaimId: resolved.ClientClaimId,
            ClientEntityName: resolved.ClientEntityName,
            BillingProviderName: resolved.BillingProviderName,
            RenderingProviderName: resolved.RenderingProviderName,
            PatientName: resolved.PatientName,
            PatientDob: resolved.PatientDob,
            DateOfService: resolved.DateOfService,
            PrimaryPayerName: resolved.PrimaryPayerName,
            PrimaryPlanName: resolved.PrimaryPlanName,
            SecondaryPayerName: resolved.SecondaryPayerName,
            SecondaryPlanName: resolved.SecondaryPlanName,
            PayerName: original.PayerName,
            PlanName: original.PlanName,
            PlanId: original.PlanId,
            BilledAmount: original.BilledAmount,
            InsurancePayment: original.InsurancePayment,
            LocationName: resolved.LocationName,
            Pos: original.Pos,
            State: original.State,
            City: original.City,
            ZipCode: original.ZipCode,
            CptHcpcs: original.CptHcpcs,
            Modifiers: original.Modifiers,
            Units: original.Units,
            AllowedAmount: original.AllowedAmount,
            InsurancePaymentDate: original.InsurancePaymentDate,
            AdjustmentAmount: original.AdjustmentAmount,
            InsuranceWriteOff: original.InsuranceWriteOff,
            InsuranceBalanceAmount: original.InsuranceBalanceAmount,
            PatientResponsibility: original.PatientResponsibility,
            PaidToMember: original.PaidToMember,
            PatientPayment: original.PatientPayment,
            PatientPaymentDate: original.PatientPaymentDate,
            PatientWriteOff: original.PatientWriteOff,
            PatientBalanceAmount: original.PatientBalanceAmount);
    }

    // ---------------------------------------------------------------------------
    // Parse intake to ArIntakeRowDto
    // ---------------------------------------------------------------------------
    private static List<ArIntakeRowDto> ParseIntakeToRows(System.IO.Stream stream)
    {
        // An empty sheet returns this empty list.
        var result = new List<ArIntakeRowDto>();
        // Only the first worksheet is read. Disposing the workbook does not touch the caller's
        // stream.
        using var workbook = new XLWorkbook(stream);
        var ws = workbook.Worksheet(1);
        // RangeUsed is null when no cell has content, so the early return covers a blank sheet.
        var range = ws.RangeUsed();
        if (range == null) return result;

        // The header row is the first row of the used range, not necessarily sheet row 1. Column
        // numbers are stored zero-based, to match GetCell's colIndex + 1.
        var headerCells = range.FirstRow().CellsUsed()
            .Select(c => (col: c.Address.ColumnNumber - 1, name: (c.GetString() ?? "").Trim()))
            .OrderBy(t => t.col)
            .ToList();

        // Scans the headers in column order and returns the first one whose name matches, ignoring
        // case, or -1 if none does. A duplicated header therefore resolves to its leftmost column.
        int GetCol(string name)
        {
            foreach (var (c, h) in headerCells)
                if (string.Equals(h, name, StringComparison.OrdinalIgnoreCase)) return c;
            return -1;
        }

        // Skip(1) drops the header row; every later row in the used range is a data row.
        foreach (var row in range.Rows().Skip(1).ToList())
        {
            var wsRow = row.WorksheetRow();
            var clm = GetCell(wsRow, GetCol("Client Claim ID"));
            // Rows without a Client Claim ID are dropped entirely; RowIndex is the sheet row number.
            if (string.IsNullOrWhiteSpace(clm)) continue;

            // If the column is missing, the primary plan is null. A column that is present but
            // blank gives an empty string.
            var primaryPlan = GetCol("Primary Plan Name") >= 0 ? GetCell(wsRow, GetCol("Primary Plan Name")) : null;
            // A missing or blank secondary payer becomes null in the DTO below, unlike most
            // fields, which fall back to an empty string.
            var secondaryPayer = GetCell(wsRow, GetCol("Secondary Payer Name"));
            var secondaryPlan = GetCol("Secondary Plan Name") >= 0 ? GetCell(wsRow, GetCol("Secondary Plan Name")) : null;

            // "CPT" wins over "CPT/HCPCS" when both headers exist. If neither exists, CptHcpcs is
            // null.
            var cptCol = GetCol("CPT") >= 0 ? GetCol("CPT") : GetCol("CPT/HCPCS");
            var unitsCol = GetCol("Units");
            var mod = CombineModifiers(
                wsRow,
                GetCol("Modifier 1"),
                GetCol("Modifier 2"),
                GetCol("Modifier 3"),
                GetCol("Modifier 4"),
                GetCol("Modifiers"));

            // Headers with two spellings try the longer or "Responsible" form first and fall back
            // to the shorter one. Fields read with a plain GetCell become an empty string when
            // their column is missing, while fields guarded by a GetCol check become null.
            result.Add(new ArIntakeRowDto(
                RowIndex: wsRow.RowNumber(),
                ClientClaimId: clm,
                ClientEntityName: GetCell(wsRow, GetCol("Client Entity Name")),
                BillingProviderName: GetCell(wsRow, GetCol("Billing Provider Name")),
                RenderingProviderName: GetCell(wsRow, GetCol("Rendering Provider Name")),
                PatientName: GetCell(wsRow, GetCol("Patient Name")),
                PatientDob: GetCell(wsRow, GetCol("DOB")),
                DateOfService: GetCell(wsRow, GetCol("Date of Service")),
                PrimaryPayerName: GetCell(wsRow, GetCol("Primary Payer Name")),
                PrimaryPlanName: primaryPlan,
                SecondaryPayerName: string.IsNullOrWhiteSpace(secondaryPayer) ? null : secondaryPayer,
                SecondaryPlanName: secondaryPlan,
                PayerName: GetCell(wsRow, GetCol("Responsible Payer Name") >= 0 ? GetCol("Responsible Payer Name") : GetCol("Payer Name")),
                PlanName: GetCell(wsRow, GetCol("Responsible Plan Name") >= 0 ? GetCol("Responsible Plan Name") : GetCol("Plan Name")),
                PlanId: GetCell(wsRow, GetCol("Responsible Plan ID #") >= 0 ? GetCol("Responsible Plan ID #") : GetCol("Plan ID #")),
                BilledAmount: GetCell(wsRow, GetCol("Billed Amount")),
                InsurancePayment: GetCol("Insurance Payment Amount") >= 0 ? GetCell(wsRow, GetCol("Insurance Payment Amount"))
                    : (GetCol("Insurance Payment") >= 0 ? GetCell(wsRow, GetCol("Insurance Payment")) : null),
                LocationName: GetCell(wsRow, GetCol("Location Name")),
                Pos: GetCell(wsRow, GetCol("POS")),
                State: GetCell(wsRow, GetCol("State")),
                City: GetCell(wsRow, GetCol("City")),
                ZipCode: GetCell(wsRow, GetCol("Zip Code")),
                CptHcpcs: cptCol >= 0 ? GetCell(wsRow, cptCol) : null,
                Modifiers: mod,
                Units: unitsCol >= 0 ? GetCell(wsRow, unitsCol) : null,
                AllowedAmount: GetCol("Allowed Amount") >= 0 ? GetCell(wsRow, GetCol("Allowed Amount")) : null,
                InsurancePaymentDate: GetCol("Insurance Payment Date") >= 0 ? GetCell(wsRow, GetCol("Insurance Payment Date")) : null,
                AdjustmentAmount: GetCol("Adjustment Amount") >= 0 ? GetCell(wsRow, GetCol("Adjustment Amount")) : null,
                InsuranceWriteOff: GetCol("Insurance Write Off Amount") >= 0 ? GetCell(wsRow, GetCol("Insurance Write Off Amount"))
                    : (GetCol("Insurance Write Off") >= 0 ? GetCell(wsRow, GetCol("Insurance Write Off")) : null),
                InsuranceBalanceAmount: GetCol("Insurance Balance Amount") >= 0 ? GetCell(wsRow, GetCol("Insurance Balance Amount")) : null,
                PatientResponsibility: GetCol("Patient Responsibility Amount") >= 0 ? GetCell(wsRow, GetCol("Patient Responsibility Amount"))
                    : (GetCol("Patient Responsibility") >= 0 ? GetCell(wsRow, GetCol("Patient Responsibility")) : null),
                PaidToMember: GetCol("Paid to Member Amount") >= 0 ? GetCell(wsRow, GetCol("Paid to Member Amount"))
                    : (GetCol("Paid to Member") >= 0 ? GetCell(wsRow, GetCol("Paid to Member")) : null),
                PatientPayment: GetCol("Patient Payment Amount") >= 0 ? GetCell(wsRow, GetCol("Patient Payment Amount"))
                    : (GetCol("Patient Payment") >= 0 ? GetCell(wsRow, GetCol("Patient Payment")) : null),
                PatientPaymentDate: GetCol("Patient Payment Date") >= 0 ? GetCell(wsRow, GetCol("Patient Payment Date")) : null,
                PatientWriteOff: GetCol("Patient Write Off Amount") >= 0 ? GetCell(wsRow, GetCol("Patient Write Off Amount"))
                    : (GetCol("Patient Write Off") >= 0 ? GetCell(wsRow, GetCol("Patient Write Off")) : null),
                PatientBalanceAmount: GetCol("Patient Balance Amount") >= 0 ? GetCell(wsRow, GetCol("Patient Balance Amount")) : null));
        }
        return result;
    }

    /// <summary>
    /// colIndex is zero-based as produced by GetCol; -1 means the column is missing and gives an
    /// empty string.
    /// </summary>
    private static string GetCell(IXLRow row, int colIndex)
    {
        if (colIndex < 0) return string.Empty;
        // ClosedXML cells are one-based, hence the + 1. GetString returns the cell's text, which
        // is then trimmed.
        return row.Cell(colIndex + 1).GetString().Trim();
    }

    /// <summary>
    /// Joins the non-blank Modifier 1 to 4 cells with single spaces. For example, "25", blank and
    /// "59" give "25 59".
    /// </summary>
    private static string? CombineModifiers(IXLRow row, int mod1, int mod2, int mod3, int mod4, int legacyMod)
    {
        var modifierValues = new[] { mod1, mod2, mod3, mod4 }
            .Where(c => c >= 0)
            .Select(c => GetCell(row, c))
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .ToList();

        if (modifierValues.Count > 0)
            return string.Join(" ", modifierValues);

        // The single Modifiers column is read only when none of the numbered modifier columns has
        // a value. A blank cell there gives null.
        if (legacyMod >= 0)
        {
            var v = GetCell(row, legacyMod);
            return string.IsNullOrWhiteSpace(v) ? null : v;
        }

        return null;
    }

    /// <summary>
    /// Takes groups of rows that share a claim ID and returns every row of each group whose
    /// claim-level fields disagree. Each row is tagged with one conflict type for its whole group.
    /// </summary>
    private static List<ClaimIntegrityConflictRowDto> GetClaimIntegrityConflicts(
        List<IGrouping<string, ArIntakeRowDto>> byClcid)
    {
        var conflicts = new List<ClaimIntegrityConflictRowDto>();

        foreach (var group in byClcid)
        {
            var rows = group.ToList();
            // A claim with one row cannot conflict with itself.
            if (rows.Count <= 1) continue;

            // Each row is compared with the group's first row, not with every other row.
            var first = rows[0];
            string? conflictType = null;

            // For each row, the first field that differs, in this fixed order, names the conflict.
            // For example, if row 2 differs in both DOB and Location, the conflict is "DOB
            // mismatch" because DOB is checked first.
            foreach (var r in rows)
            {
                if (!string.Equals(r.ClientEntityName, first.ClientEntityName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Client Entity Name mismatch";
                }
                else if (!string.Equals(r.BillingProviderName, first.BillingProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Billing Provider Name mismatch";
                }
                else if (!string.Equals(r.RenderingProviderName, first.RenderingProviderName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Rendering Provider Name mismatch";
                }
                else if (!string.Equals(r.PatientName, first.PatientName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Patient Name mismatch";
                }
                else if (!string.Equals(r.PatientDob, first.PatientDob, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "DOB mismatch";
                }
                else if (!string.Equals(r.DateOfService, first.DateOfService, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Date of Service mismatch";
                }
                else if (!string.Equals(r.PrimaryPayerName, first.PrimaryPayerName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Primary Payer Name mismatch";
                }
                else if (!string.Equals(r.PrimaryPlanName ?? "", first.PrimaryPlanName ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Primary Plan Name mismatch";
                }
                else if (!string.Equals(r.SecondaryPayerName ?? "", first.SecondaryPayerName ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Secondary Payer Name mismatch";
                }
                else if (!string.Equals(r.SecondaryPlanName ?? "", first.SecondaryPlanName ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Secondary Plan Name mismatch";
                }
                else if (!string.Equals(r.LocationName, first.LocationName, StringComparison.OrdinalIgnoreCase))
                {
                    conflictType = "Location Name mismatch";
                }

                // Scanning stops at the first row that differs, so later rows may hold other
                // mismatches that are never named.
                if (conflictType != null) break;
            }

            // Every row of a conflicting group is reported, including the rows that match the
            // first one. Location is sent as an empty string when it is null.
            if (conflictType != null)
            {
                foreach (var r in rows)
                {
                    conflicts.Add(new ClaimIntegrityConflictRowDto(
                        r.ClientClaimId,
                        r.ClientEntityName,
                        r.BillingProviderName,
                        r.RenderingProviderName,
                        r.PatientName,
                        r.PatientDob,
                        r.DateOfService,
                        r.PrimaryPayerName,
                        r.PrimaryPlanName,
                        r.SecondaryPayerName,
                        r.SecondaryPlanName,
                        r.LocationName ?? "",
                        conflictType));
                }
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Turns the conflict rows into a file, stores it under the session's folder, records the
    /// conflicting claims on the session, and sets the session to PendingClaimIntegrity with one
    /// save.
    /// </summary>
    private async Task PauseForClaimIntegrityAsync(
        ARAnalysisSession session,
        List<ClaimIntegrityConflictRowDto> conflictRows,
        CancellationToken ct)
    {
        var result = _fileService.GenerateClaimIntegrityConflictsFile(conflictRows);
        // Disposes the generated stream when the method ends, after the upload has read it.
        await using var fileStream = result.Content;

        // The upload path "ARAnalysis/{session.Id}" keeps each session's files apart.
        var uploadResult = await _fileStorage.UploadAsync(
            result.Content,
            result.FileName,
            result.ContentType,
            $"ARAnalysis/{session.Id}",
            ct);

        // A failed upload throws, so the session is not paused without its conflict file; the
        // caller's failure handling reports it.
        if (uploadResult.Success && uploadResult.Key is not null)
        {
            session.ConflictFileStoragePath = uploadResult.Key;
            // The count covers distinct claims, not rows. Three rows across two claim IDs give 2.
            session.ConflictsDetectedCount = conflictRows
                .Select(r => r.ClientClaimId)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .Count();

            var affectedClaimIds = conflictRows
                .Select(r => r.ClientClaimId)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Saves the list that GetConflictingClaimIds reads back later.
            session.ConflictingClaimIdsJson = JsonSerializer.Serialize(affectedClaimIds);
        }
        else
            throw new InvalidOperationException($"Claim integrity conflict file upload failed: {uploadResult.Error}");

        // Reached only after a successful upload, because the else branch throws before the status
        // changes.
        session.SessionStatus = ArAnalysisSessionStatus.PendingClaimIntegrity;
        session.CurrentStage = "Pending Claim Integrity Resolution";
        await _context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Flags each in-scope row whose trimmed primary payer is not a catalog payer name or alias. A
    /// claim with several such lines produces several rows.
    /// </summary>
    private static List<PayerNotFoundRowDto> GetPayerNotFoundRows(
        List<ArIntakeRowDto> inScope,
        List<Payer> payers)
    {
        // Names are trimmed and compared without regard to case, so " ACME " in the catalog
        // matches "acme" on a claim.
        var payerNameSet = new HashSet<string>(
            payers.Select(p => p.PayerName.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // Add catalog aliases to the set so claims using an alias name are not flagged
        foreach (var p in payers)
        {
            // Aliases are a comma-separated list. Empty pieces are dropped and each piece is
            // trimmed before it is added to the set.
            if (!string.IsNullOrEmpty(p.Aliases))
            {
                foreach (var alias in p.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    payerNameSet.Add(alias.Trim());
                }
            }
        }

        var payerNotFoundRows = new List<PayerNotFoundRowDto>();
        foreach (var r in inScope)
        {
            var claimPayer = r.PrimaryPayerName.Trim();
            // Rows with a blank primary payer are skipped here rather than being flagged as
            // unknown.
            if (string.IsNullOrEmpty(claimPayer) || payerNameSet.Contains(claimPayer))
                continue;

            payerNotFoundRows.Add(new PayerNotFoundRowDto(
                claimPayer,
                r.ClientClaimId,
                "Pending Payer Enrollment"));
        }

        return payerNotFoundRows;
    }
}
