/*
 * Builds the "Calculation Diagnostics" worksheet from the skip-log rows saved for one analysis
 * session. The sheet has a summary block grouped by reason and impact, followed by one detail row
 * per event. ReasonLabel and ImpactLabel turn the enum values into readable text for both blocks.
 * The small nested classes are JSON-bound entry shapes; their attributes map JSON keys to property
 * names that differ from them.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisReportService : IArAnalysisReportService
{
    /// <summary>One row per unique skip event captured during bulk calc. Lets the doc partner
    /// tell "CPT not in FS" (CPT-coverage configuration gap) apart from "no applicability
    /// rule" (code-flow condition). Surfaces the exact line and the financial impact tier.</summary>
    private async Task AddCalculationDiagnosticsSheetAsync(
        XLWorkbook workbook, Guid sessionId, CancellationToken ct)
    {
        // Reads the session's rows without change tracking, since the sheet only reads them.
        // Sorting by reason, then claim, then CPT sets the order of the detail rows and groups
        // each reason's events together.
        var skipLogs = await _context.ArMerSkipLogs
            .AsNoTracking()
            .Where(s => s.ArAnalysisSessionId == sessionId)
            .OrderBy(s => s.Reason)
            .ThenBy(s => s.ClientClaimId)
            .ThenBy(s => s.CptHcpcs)
            .ToListAsync(ct);

        var sheet = workbook.Worksheets.Add("Calculation Diagnostics");
        sheet.Cell(1, 1).Value = "Every MER calculation skip captured during this run. Each entry names the config gap (or data condition) " +
                                  "that prevented a fee being applied, and the downstream calculation it impacted.";
        sheet.Cell(1, 1).Style.Font.Italic = true;
        // Merges the note across the first eight columns so the long text shows as one band above
        // the tables.
        sheet.Range(1, 1, 1, 8).Merge();

        // When there are no events, a bold green message goes in row 3 and the method returns
        // early. No headers are written, columns are not autosized and no rows are frozen.
        if (skipLogs.Count == 0)
        {
            sheet.Cell(3, 1).Value = "No skip events recorded — every claim/CPT line was priced successfully.";
            sheet.Cell(3, 1).Style.Font.Bold = true;
            sheet.Cell(3, 1).Style.Font.FontColor = XLColor.FromHtml("#2E7D32");
            return;
        }

        // Summary by reason — grouped counts the doc can use as bullet points.
        sheet.Cell(3, 1).Value = "Summary by Reason";
        sheet.Cell(3, 1).Style.Font.Bold = true;
        // Summary headers go on row 4, so the first summary data row is row 5.
        var hdrRow = 4;
        string[] summaryHeaders = { "Reason", "Impact", "Event Count", "Affected Claims", "Affected CPTs" };
        for (var i = 0; i < summaryHeaders.Length; i++)
        {
            var c = sheet.Cell(hdrRow, i + 1);
            c.Value = summaryHeaders[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
        }

        // Groups by the (Reason, Impact) pair, so one reason logged with two impacts yields two
        // summary rows. The ordering uses reason only; because OrderBy is stable, impacts within a
        // reason keep the order in which they first appear in the sorted list.
        var summaryRows = skipLogs
            .GroupBy(s => new { s.Reason, s.Impact })
            .OrderBy(g => g.Key.Reason)
            .ToList();
        var r = hdrRow + 1;
        foreach (var g in summaryRows)
        {
            sheet.Cell(r, 1).Value = ReasonLabel(g.Key.Reason);
            sheet.Cell(r, 2).Value = ImpactLabel(g.Key.Impact);
            sheet.Cell(r, 3).Value = g.Count();
            // Counts distinct non-empty claim IDs, so null or empty IDs are ignored. For example,
            // events on claims "A", "A" and "" give an Event Count of 3 but an Affected Claims
            // count of 1.
            sheet.Cell(r, 4).Value = g.Select(s => s.ClientClaimId).Where(s => !string.IsNullOrEmpty(s)).Distinct().Count();
            sheet.Cell(r, 5).Value = g.Select(s => s.CptHcpcs).Where(s => !string.IsNullOrEmpty(s)).Distinct().Count();
            r++;
        }

        // Detail — one row per skip.
        var detailStart = r + 2;
        sheet.Cell(detailStart, 1).Value = "Detail (one row per event)";
        sheet.Cell(detailStart, 1).Style.Font.Bold = true;

        var detailHdrRow = detailStart + 1;
        string[] detailHeaders = { "Reason", "Impact", "Client Claim ID", "CPT", "Modifiers",
                                    "Payer Entity", "Plan Category", "Participation", "State",
                                    "Message", "Suggested Action" };
        for (var i = 0; i < detailHeaders.Length; i++)
        {
            var c = sheet.Cell(detailHdrRow, i + 1);
            c.Value = detailHeaders[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
        }

        for (var i = 0; i < skipLogs.Count; i++)
        {
            var s = skipLogs[i];
            // Detail rows follow the query's sort order directly, starting on the row just below
            // the detail headers.
            var row = detailHdrRow + 1 + i;
            sheet.Cell(row, 1).Value = ReasonLabel(s.Reason);
            sheet.Cell(row, 2).Value = ImpactLabel(s.Impact);
            sheet.Cell(row, 3).Value = s.ClientClaimId;
            sheet.Cell(row, 4).Value = s.CptHcpcs;
            sheet.Cell(row, 5).Value = s.Modifiers;
            sheet.Cell(row, 6).Value = s.PayerEntityType;
            sheet.Cell(row, 7).Value = s.PlanCategory;
            sheet.Cell(row, 8).Value = s.ProviderParticipation;
            sheet.Cell(row, 9).Value = s.ServiceState;
            sheet.Cell(row, 10).Value = s.Message;
            sheet.Cell(row, 11).Value = s.SuggestedAction;
        }
        // Column widths are sized only after every cell is filled, so the widths fit the longest
        // text.
        sheet.Columns().AdjustToContents();
        // Freezes every row from the top down to the detail header row, including the note and the
        // summary block, so the detail headers stay visible while scrolling.
        sheet.SheetView.FreezeRows(detailHdrRow);
    }

    /// <summary>
    /// Enum values with no case here fall back to the enum member name, so new reasons still appear
    /// in the sheet.
    /// </summary>
    private static string ReasonLabel(ArMerSkipReason r) => r switch
    {
        ArMerSkipReason.NoMatchingApplicabilityRule => "No applicability rule matched",
        ArMerSkipReason.ApplicabilityRuleMissingMerFsAssignment => "No fee schedule in resolved category",
        ArMerSkipReason.CptNotInFeeSchedule => "CPT missing from fee schedule",
        ArMerSkipReason.Mode2CptNotInCustomFeeSchedule => "Mode 2: no custom-FS row for CPT",
        ArMerSkipReason.UnknownFinancialModifier => "Unknown financial modifier",
        ArMerSkipReason.CptNotInCptHcpcsCatalog => "CPT not in CptHcpcsCodes catalog",
        ArMerSkipReason.PrimaryFeeScheduleInactiveForState => "Primary FS inactive / state mismatch",
        _ => r.ToString()
    };

    /// <summary>
    /// As with reasons, unmapped impact values show their enum member name.
    /// </summary>
    private static string ImpactLabel(ArMerSkipImpact i) => i switch
    {
        ArMerSkipImpact.CptLine => "CPT line excluded — line MER = 0",
        ArMerSkipImpact.Claim => "Entire claim excluded — claim MER = 0",
        ArMerSkipImpact.Modifier => "Financial modifier treated as 1.00",
        ArMerSkipImpact.AddOnExclusion => "Add-on exclusion not applied; bundle reduction may have been wrongly applied",
        _ => i.ToString()
    };

    // Tiered prior-estimation config entry.
    private class PriorEstimationTierEntry
    {
        public string Label { get; set; }
        public int FromMonths { get; set; }
        public int? ToMonths { get; set; }
        public decimal FeePct { get; set; }
    }

    // File-processing-session contingency entry.
    private class AnalysisRunContingencyBandEntry
    {
        /// <summary>
        /// The JSON keys "bucket" and "percent" bind to AgeBand and FeePct. Amount has no
        /// attribute, so it binds by its own property name under the serializer's naming options.
        /// </summary>
        [JsonPropertyName("bucket")] public string AgeBand { get; set; }
        [JsonPropertyName("percent")] public decimal FeePct { get; set; }
        public decimal Amount { get; set; }
    }
    private class PmFileEntry { public string FileName { get; set; } }

    // Contingency Fee Details block in the Analysis Summary xlsx.
    private class ContingencyFeeEntry
    {
        [JsonPropertyName("bucket")] public string AgeBand { get; set; }
        [JsonPropertyName("percent")] public decimal FeePct { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
    }

    // Claim-category count row in the Categorization xlsx.
    private class CategoryCountEntry
    {
        public string Category { get; set; }
        [JsonPropertyName("resultCount")] public int Count { get; set; }
        /// <summary>
        /// When "priority" is absent from the JSON, the initializer leaves Layer at 3. Count binds
        /// from "resultCount".
        /// </summary>
        [JsonPropertyName("priority")] public int Layer { get; set; } = 3;
    }

    // Self-Pay priority amount row in the Tier Distribution xlsx.
    private class PriorityAmountEntry
    {
        /// <summary>
        /// The JSON key "tier" binds to Priority, and "amount" binds to Amount.
        /// </summary>
        [JsonPropertyName("tier")] public string Priority { get; set; }
        [JsonPropertyName("amount")] public decimal Amount { get; set; }
    }
}
