/*
 * Builds the list of facility, payer and plan combinations that await a participation decision,
 * and pauses an analysis session on that list. Intake rows are matched to payers by name or alias
 * and kept only for commercial or uncategorised insurance payers. They are then grouped, each
 * group is summarised with its date-of-service span and any known plan details, and the result is
 * written to a file. The pause step uploads that file under the session's storage folder, then
 * moves the session into its paused facility-participation state and saves. The remaining helpers
 * parse amounts, build labels and lookup keys, place a date of service in an age band, and read or
 * append per-stage summary records.
 */
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using BCrypt.Net;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisPipelineService : IArAnalysisPipelineService
{
    private List<FacilityParticipationPendingRowDto> GetFacilityParticipationPendingRows(
        List<ArIntakeRowDto> inScope,
        List<Payer> payers,
        List<Plan> plans)
    {
        // Payers sharing a trimmed name, ignoring case, collapse to the first one in list order,
        // so later duplicates are never matched.
        Dictionary<string, Payer> payerLookup = payers
            .GroupBy(p => p.PayerName.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Aliases are added after all canonical names, and TryAdd never overwrites, so a real
        // payer name always wins over an alias that equals it, and the first payer to claim an
        // alias keeps it.
        foreach (Payer payer in payers)
        {
            if (string.IsNullOrEmpty(payer.Aliases))
                continue;
            string[] parts = payer.Aliases.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (string alias in parts)
                payerLookup.TryAdd(alias.Trim(), payer);
        }

        // Plans are keyed by trimmed payer and plan name, ignoring case; plans without a payer
        // name are skipped, and for duplicate keys the first plan wins.
        Dictionary<(string, string), Plan> planLookup = new(
            EqualityComparer<(string PayerName, string PlanName)>.Create(
                (a, b) => string.Equals(a.PayerName, b.PayerName, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.PlanName, b.PlanName, StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.PayerName),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.PlanName))));
        foreach (Plan plan in plans)
        {
            string? payerName = plan.Payer?.PayerName?.Trim();
            if (string.IsNullOrEmpty(payerName))
                continue;
            planLookup.TryAdd((payerName, plan.PlanName.Trim()), plan);
        }

        // The comparer treats a null plan and an empty plan as the same group, so rows with and
        // without a blank plan name merge.
        Dictionary<(string Facility, string Payer, string? Plan), List<ArIntakeRowDto>> groups = new Dictionary<(string, string, string?), List<ArIntakeRowDto>>(
            EqualityComparer<(string Facility, string Payer, string? Plan)>.Create(
                (a, b) => string.Equals(a.Facility, b.Facility, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Payer, b.Payer, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(a.Plan ?? "", b.Plan ?? "", StringComparison.OrdinalIgnoreCase),
                h => HashCode.Combine(
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Facility),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Payer),
                    StringComparer.OrdinalIgnoreCase.GetHashCode(h.Plan ?? ""))));

        foreach (ArIntakeRowDto r in inScope)
        {
            if (string.IsNullOrWhiteSpace(r.LocationName))
                continue;

            // The trimmed name is the lookup key; the group key is the matched payer's canonical
            // name, so rows billed under an alias group with the payer's other rows.
            string payerName = r.PrimaryPayerName.Trim();
            if (!payerLookup.TryGetValue(payerName, out Payer? rowPayer))
                continue;
            // Only insurance payers whose sub-category is unset or Commercial go on; every other
            // row is dropped before grouping.
            if (rowPayer.EntityType != PayerEntityType.Insurance)
                continue;
            if (rowPayer.InsuranceSubCategory is not null and not PlanCategory.Commercial)
                continue;

            (string Facility, string Payer, string? Plan) key = (r.LocationName.Trim(), rowPayer.PayerName.Trim(), r.PlanName?.Trim());
            if (!groups.TryGetValue(key, out List<ArIntakeRowDto>? bucket))
            {
                bucket = new List<ArIntakeRowDto>();
                groups[key] = bucket;
            }

            bucket.Add(r);
        }

        var rows = new List<FacilityParticipationPendingRowDto>();
        foreach (KeyValuePair<(string Facility, string Payer, string? Plan), List<ArIntakeRowDto>> kvp in groups)
        {
            (string Facility, string Payer, string? Plan) k = kvp.Key;
            List<ArIntakeRowDto> claims = kvp.Value;
            DateOnly? first = null;
            DateOnly? last = null;
            // The span covers only dates that parse; rows with unreadable dates still count in the
            // group but do not affect the range.
            foreach (ArIntakeRowDto c in claims)
            {
                if (!DateOnly.TryParse(c.DateOfService, out DateOnly d))
                    continue;
                if (first is null || d < first)
                    first = d;
                if (last is null || d > last)
                    last = d;
            }

            // For example, dates of 03/15/2023 and 01/02/2023 give "Jan 02, 2023 - Mar 15, 2023";
            // if no date in the group parses, the range is empty.
            string dosRange = first is not null && last is not null
                ? $"{first.Value:MMM dd, yyyy} - {last.Value:MMM dd, yyyy}"
                : "";

            string? prefix = null;
            string? planType = null;
            // The plan lookup uses the group's key, the canonical payer name the plans are stored
            // under.
            if (!string.IsNullOrEmpty(k.Plan) &&
                planLookup.TryGetValue((k.Payer, k.Plan), out Plan? plan))
            {
                prefix = plan.PlanIdPrefix;
                planType = plan.PlanType.ToString();
            }

            // Every group becomes one row with an empty resolution field and the fixed status
            // "Pending Resolution".
            rows.Add(new FacilityParticipationPendingRowDto(
                k.Facility,
                k.Payer,
                k.Plan,
                prefix,
                planType,
                dosRange,
                string.Empty,
                "Pending Resolution"));
        }

        return rows;
    }

    private async Task PauseForFacilityParticipationAsync(
        ARAnalysisSession session,
        List<FacilityParticipationPendingRowDto> rows,
        CancellationToken ct)
    {
        ArAnalysisFileResponse file = _fileService.GenerateFacilityParticipationPendingFile(rows);
        // The stream is kept apart from the upload call so the finally block can dispose of it
        // even when the upload throws.
        Stream? contentStream = file.Content;
        try
        {
            FileUploadResult up = await _fileStorage.UploadAsync(
                file.Content,
                file.FileName,
                file.ContentType,
                $"ARAnalysis/{session.Id}",
                ct);

            // The storage key is recorded only for a successful upload, but the session is still
            // marked as paused when the upload merely reports failure; an exception from the
            // upload leaves the status unchanged.
            if (up.Success && up.Key is not null)
                session.FacilityParticipationNotFoundFileStoragePath = up.Key;
        }
        finally
        {
            if (contentStream is not null)
                await contentStream.DisposeAsync();
        }

        session.SessionStatus = ArAnalysisSessionStatus.SessionPausedFacilityParticipation;
        session.CurrentStage = "Pending Facility Participation";
        session.FacilityParticipationValidationStatus = ArValidationStepStatus.Pending;
        await _context.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Each part is trimmed and lowercased before joining with '|', so " North Site ", "Payer A",
    /// "Gold" gives "north site|payer a|gold".
    /// </summary>
    private static string BuildFacilityParticipationComboKey(string facilityName, string payerName, string planName) =>
        $"{NormalizeLookupValue(facilityName)}|{NormalizeLookupValue(payerName)}|{NormalizeLookupValue(planName)}";

    /// <summary>
    /// Returns the category name, whether the plan is commercial with out-of-network benefits, and
    /// the plan's share as a fraction.
    /// </summary>
    private static (string PlanCategory, bool IsCommercialOon, decimal PlanRespPct) BuildEnrichedClaimContext(Plan plan)
    {
        string planCategory = plan.PlanCategory.ToString();
        bool isCommercialOon = plan.PlanCategory == PlanCategory.Commercial && plan.OonBenefits;
        // A plan without a responsibility percentage is treated as paying half.
        decimal planRespPct = 0.50m;
        if (plan.PlanResponsibilityPct is not null)
        {
            decimal v = plan.PlanResponsibilityPct.Value;
            // Values above 1 are whole-number percentages (e.g. 50), not decimal fractions
            planRespPct = v > 1m ? v / 100m : v;
        }

        return (planCategory, isCommercialOon, planRespPct);
    }

    /// <summary>
    /// Billed amount and insurance payment fall back to zero when blank or unreadable, while the
    /// other amounts become null, which keeps "not given" apart from an actual zero.
    /// </summary>
    private static ArCptLineNoPayDenialInput BuildNoPayDenialInput(ArIntakeRowDto r) =>
        new(
            ParseDecimal(r.BilledAmount),
            ParseDecimal(r.InsurancePayment),
            ParseDecimalNullable(r.InsuranceBalanceAmount),
            ParseDecimalNullable(r.AdjustmentAmount),
            ParseDecimalNullable(r.PatientResponsibility),
            ParseDecimalNullable(r.InsuranceWriteOff),
            r.InsurancePaymentDate);

    private static decimal ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0m;
        // NumberStyles.Any accepts thousands separators, signs and parentheses, so "(1,200.50)"
        // parses as -1200.50; text that still fails gives zero rather than an error.
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)
            ? result
            : 0m;
    }

    private static decimal? ParseDecimalNullable(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal result)
            ? result
            : null;
    }

    /// <summary>
    /// Enum values missing from the switch fall back to their enum name.
    /// </summary>
    private static string GetPlanCategoryLabel(PlanCategory planCategory) =>
        planCategory switch
        {
            PlanCategory.Commercial => "Commercial",
            PlanCategory.Medicare => "Medicare",
            PlanCategory.Medicaid => "Medicaid",
            PlanCategory.MVA => "MVA",
            PlanCategory.WorkersComp => "Workers Comp",
            PlanCategory.Tricare => "Tricare",
            PlanCategory.HmoManaged => "HMO Managed",
            PlanCategory.RailroadMedicare => "Railroad Medicare",
            PlanCategory.NotApplicable => "N/A",
            _ => planCategory.ToString()
        };

    // Returns a display label combining PlanCategory with commercial OON detection.
    private static string GetCategoryLabel(PlanCategory planCategory, bool isCommercialOon) =>
        planCategory switch
        {
            PlanCategory.Commercial => isCommercialOon ? "Commercial OON" : "Commercial IN",
            PlanCategory.Medicare => "Medicare",
            PlanCategory.Medicaid => "Medicaid",
            PlanCategory.MVA => "MVA",
            PlanCategory.WorkersComp => "Workers Comp",
            PlanCategory.Tricare => "Tricare",
            PlanCategory.HmoManaged => "HMO Managed",
            PlanCategory.RailroadMedicare => "Railroad Medicare",
            PlanCategory.NotApplicable => "N/A",
            _ => planCategory.ToString()
        };

    /// <summary>
    /// Places a date of service in a yearly age band measured from now: under 365 days is 0, under
    /// 730 is 1, under 1095 is 2, and older is 3.
    /// </summary>
    private static int GetContingencyBandIndex(string dosString)
    {
        // A blank or unreadable date falls into the youngest band, as does a future date, whose
        // age is negative.
        if (string.IsNullOrWhiteSpace(dosString) || !DateTimeOffset.TryParse(dosString, out DateTimeOffset dos))
            return 0;

        // For example, a date of service 800 days ago is past 730 but under 1095, so it returns 2.
        double ageDays = (DateTimeOffset.UtcNow - dos).TotalDays;
        if (ageDays < 365d)
            return 0;
        if (ageDays < 730d)
            return 1;
        if (ageDays < 1095d)
            return 2;
        return 3;
    }

    /// <summary>
    /// Returns the newest non-null ItemsNotFound count for the stage, or null if there is none.
    /// </summary>
    private async Task<int?> GetLastItemsNotFoundAsync(
        Guid sessionId,
        ArAnalysisPipelineStage stage,
        CancellationToken cancellationToken) =>
        await _context.ARAnalysisStageSummaries.AsNoTracking()
            .Where(s =>
                s.ARAnalysisSessionId == sessionId &&
                s.Stage == stage &&
                s.ItemsNotFound != null)
            .OrderByDescending(s => s.CreatedAt)
            .Select(s => s.ItemsNotFound)
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// True when custom fee-schedule lines of the given scope have been uploaded for the session.
    /// </summary>
    private async Task<bool> HasCustomFeeScheduleAsync(
        Guid sessionId,
        CustomFeeScheduleScope scope,
        CancellationToken cancellationToken) =>
        await _context.ArSessionCustomFeeScheduleLines.AsNoTracking()
            .AnyAsync(l => l.ArAnalysisSessionId == sessionId && l.Scope == scope, cancellationToken);

    /// <summary>
    /// Each call appends a new summary row rather than updating an earlier one, so a stage can have
    /// several summaries over a session's life.
    /// </summary>
    private async Task EmitStageSummaryAsync(
        ARAnalysisSession session,
        ArAnalysisPipelineStage stage,
        int? rowsAnalyzed,
        int? rowsFlagged,
        int? rowsCorrected,
        int? rowsFinalized,
        int? itemsNotFound,
        int? itemsAdded,
        int? itemsProcessed,
        string? jsonExtras,
        CancellationToken cancellationToken)
    {
        _context.ARAnalysisStageSummaries.Add(new ARAnalysisStageSummary
        {
            Id = Guid.NewGuid(),
            ARAnalysisSessionId = session.Id,
            Stage = stage,
            RowsAnalyzed = rowsAnalyzed,
            RowsFlagged = rowsFlagged,
            RowsCorrected = rowsCorrected,
            RowsFinalized = rowsFinalized,
            ItemsNotFound = itemsNotFound,
            ItemsAdded = itemsAdded,
            ItemsProcessed = itemsProcessed,
            JsonExtras = jsonExtras
        });

        // SaveChanges also commits any other pending changes tracked on the shared context, not
        // only this summary.
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The 29 intake column headings, in a fixed order.
    /// </summary>
    private static readonly string[] IntakeHeaders =
    {
        "Client Claim ID", "Client Entity Name", "Billing Provider Name", "Rendering Provider Name",
        "Patient Name", "DOB", "Primary Payer Name", "Secondary Payer Name", "Responsible Payer Name", "Responsible Plan Name",
        "Responsible Plan ID #", "Primary Claim Initial Submission Date",
        "Date of Service", "CPT", "Modifier 1", "Modifier 2", "Modifier 3", "Modifier 4",
        "Units", "ICD 1", "ICD 2", "ICD 3", "ICD 4", "Billed Amount", "Location Name",
        "POS", "State", "City", "Zip Code"
    };

    /// <summary>
    /// Null becomes empty, then the value is trimmed and lowercased with invariant rules, so keys
    /// built from differently cased or padded input compare equal.
    /// </summary>
    internal static string NormalizeKeyValue(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();
    internal static string NormalizeLookupValue(string? s) => (s ?? string.Empty).Trim().ToLowerInvariant();
}
