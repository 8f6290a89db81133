/*
 * Builds an Excel workbook for one AR analysis session and returns it as an in-memory .xlsx file,
 * or null when the session id matches no row. The session, its claims and its CPT lines are loaded
 * without tracking. Session-wide totals and a historical collection ratio are computed once and
 * feed the Summary and AR Aging tabs. Other tabs list claims and CPT lines in source-row order,
 * unpack JSON summaries stored on the session, and hand the denial, recovery-tier and diagnostics
 * tabs to helpers of the same class. On the Summary sheet a single row counter, moved forward by
 * the section writers, decides where each block lands.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisReportService : IArAnalysisReportService
{
    /// <summary>
    /// Runs top to bottom as a series of awaited queries and sheet writers, and the cancellation
    /// token goes to every awaited query and helper. A cancellation therefore surfaces from
    /// whichever await is running, and nothing is returned.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GenerateReportAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // The session is only read, hence AsNoTracking. FirstOrDefaultAsync yields null for an
        // unknown id, which the check below turns into a null result rather than an exception.
        var session = await _context.ARAnalysisSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);

        if (session is null)
        {
            return null;
        }

        // The workbook is disposed when the method exits, but only after SaveAs has copied it into
        // the returned stream. The Calibri font set here is the workbook default that later sheets
        // start from.
        using var workbook = new XLWorkbook();
        workbook.Properties.Title = $"AR Recovery Analysis — {session.PracticeName}";
        workbook.Properties.Subject = "AR Recovery Analysis Report";
        workbook.Properties.Author = "TalraFen";
        workbook.Style.Font.FontName = "Calibri";

        // Every claim of the session is loaded once, in no particular order. This list feeds all
        // totals and helper calls below; the Claim Details tab queries again with an ordering.
        var claims = await _context.ArAnalysisClaimDetails
            .AsNoTracking()
            .Where(d => d.ArAnalysisSessionId == sessionId)
            .ToListAsync(cancellationToken);

        // Lines are matched through their parent claim's session id, so a line reaches the report
        // only by way of a ClaimDetail belonging to this session.
        var lines = await _context.ArAnalysisClaimLineDetails
            .AsNoTracking()
            .Where(l => l.ClaimDetail!.ArAnalysisSessionId == sessionId)
            .ToListAsync(cancellationToken);

        // Compute summary metrics from claims
        var billed = claims.Sum(d => d.TotalBilledAmount);
        var paid = claims.Sum(d => d.TotalInsurancePayment);
        var merFs = claims.Sum(d => d.ClaimMerFs);
        var merAllowed = claims.Sum(d => d.ClaimMerAllowed);
        // A missing OON-adjusted value counts as zero instead of being skipped. The OON totals
        // therefore sum over all claims and lines, including those with no OON figure.
        var merOon = claims.Sum(d => d.ClaimMerOonAdjusted ?? 0m);
        // Underpayment at FS, Allowed and OON are summed from CPT lines, whereas the recovery
        // figures below start from the claim-level ClaimUnderpayment.
        var underpaymentFs = lines.Sum(l => l.CptUnderpaymentFs);
        var underpaymentAllowed = lines.Sum(l => l.CptUnderpaymentAllowed);
        var underpaymentOon = lines.Sum(l => l.CptUnderpaymentOon ?? 0m);

        var underpayment = claims.Sum(c => c.ClaimUnderpayment);

        // Maximum Recovery = Underpayment; Adjusted Recovery = Maximum Recovery × Historical Collection Ratio.
        // Historical Collection Ratio is paid / billed over claims of the last three years before upload, falling back to all claims.
        var hcrCutoff = session.UploadedAt.UtcDateTime.AddYears(-3);
        // Claims for which IsHighChargedBalance returns true against the cutoff are left out of
        // the ratio's base. The cutoff is the upload moment in UTC moved back three calendar
        // years.
        var hcrClaims = claims.Where(c => !ArAnalysisCategoryClassifier.IsHighChargedBalance(c, hcrCutoff)).ToList();
        var hBilled = hcrClaims.Sum(c => c.TotalBilledAmount);
        var hPaid = hcrClaims.Sum(c => c.TotalInsurancePayment);
        // Example: filtered claims billing 10,000 with 6,500 paid give 0.65. If the filtered
        // claims bill nothing, the ratio falls back to paid over billed across all claims. With
        // nothing billed at all it is 0, which makes Adjusted Recovery 0.
        var historicalRatio = hBilled > 0 ? hPaid / hBilled
            : billed > 0 ? paid / billed
            : 0m;
        var maximumRecovery = underpayment;
        // With an underpayment of 2,000 and a ratio of 0.65 this gives 1,300. The ratio stays a
        // fraction here and is multiplied by 100 only when passed to the aging helper.
        var adjustedRecovery = maximumRecovery * historicalRatio;

        // ---------------------------- Tab 1: Summary ----------------------------
        var summary = workbook.Worksheets.Add("Summary");
        // Column 1 holds labels and columns 2 to 4 hold values. The title and subtitle are merged
        // across exactly these four columns.
        summary.Column(1).Width = 45;
        summary.Column(2).Width = 25;
        summary.Column(3).Width = 25;
        summary.Column(4).Width = 25;

        var titleCell = summary.Cell(1, 1);
        titleCell.Value = "AR Recovery Analysis Report";
        titleCell.Style.Font.Bold = true;
        titleCell.Style.Font.FontSize = 16;
        titleCell.Style.Font.FontColor = XLColor.White;
        // Fill and vertical alignment are applied to the whole merged range, so the band colour
        // spans all four columns and not just the anchor cell.
        summary.Range(1, 1, 1, 4).Merge();
        summary.Range(1, 1, 1, 4).Style.Fill.BackgroundColor = XLColor.FromHtml(SectionBandBg);
        summary.Range(1, 1, 1, 4).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        summary.Row(1).Height = 28;

        var subtitleCell = summary.Cell(2, 1);
        // UploadedAt is formatted in its stored offset with the current culture's month and AM/PM
        // names, whereas the ratio cutoff above uses its UTC form.
        subtitleCell.Value = $"{session.PracticeName} — {session.UploadedAt:MMM dd, yyyy - h:mm tt}";
        subtitleCell.Style.Font.FontColor = XLColor.FromHtml(AccentBlue);
        subtitleCell.Style.Font.FontSize = 11;
        subtitleCell.Style.Font.Italic = true;
        summary.Range(2, 1, 2, 4).Merge();

        // Row 3 stays blank as a gap under the subtitle. From here on, row is the next free row on
        // the Summary sheet.
        var row = 4;

        // ---- Analysis Summary ----
        row = WriteSectionBand(summary, row, "Analysis Summary");
        // Each call writes at row and receives the counter by ref, so the order of these calls is
        // the order of rows on the sheet.
        WriteSummaryRow(summary, ref row, "Session Name", session.SessionName);
        WriteSummaryRow(summary, ref row, "Practice Name", session.PracticeName);
        WriteSummaryRow(summary, ref row, "Total Rows", session.TotalRowCount, isInt: true);
        WriteSummaryRow(summary, ref row, "Claims Passed", session.ClaimsPassedCount, isInt: true);
        WriteSummaryRow(summary, ref row, "Underbilled Claims", session.UnderbilledClaimCount, isInt: true);
        // A null stored underbilled total is shown as 0. The same figure appears again in the KPI
        // section below.
        WriteSummaryRow(summary, ref row, "Total Underbilled Amount", session.TotalUnderbilledAmount ?? 0m, isCurrency: true);

        // ---- Portfolio Overview KPIs (Insurance AR, claim-level) ----
        row++;
        // The increment before this call leaves one blank row between sections. The value returned
        // by WriteSectionBand becomes the first row of the section body.
        row = WriteSectionBand(summary, row, "Portfolio Overview KPIs (Insurance AR)");
        WriteSummaryRow(summary, ref row, "Total Billed Amount", billed, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Insurance Paid Amount", paid, isCurrency: true);
        // This KPI is the line-level underpayment at allowed amount, not the claim-level
        // underpayment behind Maximum Recovery, so the two rows can show different amounts.
        WriteSummaryRow(summary, ref row, "Total Insurance Underpayment Amount", underpaymentAllowed, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Underbilled Amount", session.TotalUnderbilledAmount ?? 0m, isCurrency: true);

        // Each of these four totals sums billed amount over claims in one no-pay/denial category.
        // Each filter tests a single enum value, so a claim counts toward at most one of them.
        var unpaidAmt = claims.Where(d => d.NoPayDenialCategory == NoPayDenialCategory.FullOutstanding)
            .Sum(d => d.TotalBilledAmount);
        var deniedAdjOffAmt = claims.Where(d => d.NoPayDenialCategory == NoPayDenialCategory.FullyDenied)
            .Sum(d => d.TotalBilledAmount);
        var deniedPrAmt = claims.Where(d => d.NoPayDenialCategory == NoPayDenialCategory.PatientResponsibility)
            .Sum(d => d.TotalBilledAmount);
        var deniedWoAmt = claims.Where(d => d.NoPayDenialCategory == NoPayDenialCategory.Contractual)
            .Sum(d => d.TotalBilledAmount);
        WriteSummaryRow(summary, ref row, "Total Unpaid Amount", unpaidAmt, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Denied & Adjusted-Off Amount", deniedAdjOffAmt, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Denied & Transferred to PR Amount", deniedPrAmt, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Denied & Written-Off Amount", deniedWoAmt, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Maximum Recovery", maximumRecovery, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Historical Collection Ratio", historicalRatio, isPercent: true);
        WriteSummaryRow(summary, ref row, "Adjusted Recovery", adjustedRecovery, isCurrency: true);

        // ---- Valuation KPIs ----
        row++;
        row = WriteSectionBand(summary, row, "Valuation KPIs");
        WriteSummaryRow(summary, ref row, "Total Value at Fee Schedule (MER_FS)", merFs, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Underpayment at FS", underpaymentFs, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Value at Allowed Amount (MER_Allowed)", merAllowed, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Underpayment at Allowed", underpaymentAllowed, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Value for OON Plan Benefits Adjustment", merOon, isCurrency: true);
        WriteSummaryRow(summary, ref row, "Total Underpayment for OON Plan Benefits Adjustment", underpaymentOon, isCurrency: true);

        // ---- NoPay/Denial Summary (per claim) ----
        row++;
        row = WriteSectionBand(summary, row, "No-Pay / Denial Summary");
        // The order of this array is the row order of the table. Only these seven categories are
        // tabulated, so a claim with any other category value appears in no row.
        var categories = new[]
        {
            ("Unpaid", NoPayDenialCategory.FullOutstanding),
            ("Denied & Adjusted-Off", NoPayDenialCategory.FullyDenied),
            ("Denied & Transferred to PR", NoPayDenialCategory.PatientResponsibility),
            ("Denied & Written-Off", NoPayDenialCategory.Contractual),
            ("Finalized", NoPayDenialCategory.Adjusted),
            ("Partially Paid", NoPayDenialCategory.Paid),
            ("Mixed Adjudicated", NoPayDenialCategory.Mixed),
        };
        // The post-increment writes the header at the current row and starts the data one row
        // lower.
        WriteTableHeader(summary, row++, new[] { "Category", "Claims", "Billed Amount" });
        foreach (var (name, cat) in categories)
        {
            // Each category filters the full claim list again. A category with no claims still
            // gets a row showing a zero count and a zero amount.
            var group = claims.Where(d => d.NoPayDenialCategory == cat).ToList();
            summary.Cell(row, 1).Value = name;
            summary.Cell(row, 2).Value = group.Count;
            FormatInteger(summary.Cell(row, 2));
            summary.Cell(row, 3).Value = group.Sum(d => d.TotalBilledAmount);
            FormatCurrency(summary.Cell(row, 3));
            row++;
        }
        row++;

        // ---- Optional Claim Categorization KPIs (Layers 1–4) ----
        var breakdown = ParseClaimCategoryBreakdownJson(session.ClaimCategoryBreakdownJson);
        breakdown = EnrichBreakdownWithAmounts(breakdown, claims, billed);
        var layerTitles = new Dictionary<int, string>
        {
            [1] = "Claim Categorization — Layer 1: Payer Entity Type",
            [2] = "Claim Categorization — Layer 2: Plan Category",
            [3] = "Claim Categorization — Layer 3: Commercial Sub-Category",
            [4] = "Service Type KPIs (Layer 4)"
        };

        // Layers are written in the fixed order 1 to 4 whatever the JSON order. A layer with no
        // items is skipped entirely, band included, so an absent layer leaves no empty section.
        foreach (var layer in new[] { 1, 2, 3, 4 })
        {
            var layerItems = breakdown.Where(b => b.Layer == layer).ToList();
            if (layerItems.Count == 0) continue;

            row = WriteSectionBand(summary, row, layerTitles[layer]);

            if (layer == 4)
            {
                // The thresholds in this note are fixed text; this method does not apply them to
                // any claim.
                row = WriteNoteBlock(summary, row,
                    "Service Type has been assigned by adopting the following assumed financial claim values:",
                    "• Consultation: value less than $1,500",
                    "• Procedure: value between $1,500 and $5,000",
                    "• Surgery: value above $5,000");
            }

            WriteTableHeader(summary, row++, new[] { "Category", "Claims", "Billed Amount", "Underpayment" });
            foreach (var item in layerItems)
            {
                summary.Cell(row, 1).Value = item.Category;
                summary.Cell(row, 2).Value = item.Count;
                FormatInteger(summary.Cell(row, 2));
                summary.Cell(row, 3).Value = item.BilledAmount;
                FormatCurrency(summary.Cell(row, 3));
                summary.Cell(row, 4).Value = item.UnderpaymentAmount;
                FormatCurrency(summary.Cell(row, 4));
                row++;
            }
            row++;
        }

        // ---- Optional Insurance Collection Priority KPIs ----
        var priorityDist = ParseUnderpaymentByPriorityJson(session.UnderpaymentByPriorityJson);
        // Priority entries are parsed from session JSON and then enriched from the loaded claims.
        // Their Amount is written in the Underpayment column below.
        priorityDist = EnrichPriorityWithAmounts(priorityDist, claims, billed);
        // The priority section appears only if some tier has a positive amount or at least one
        // claim; an all-zero distribution is left out.
        var hasPriority = priorityDist.Any(p => p.Amount > 0 || p.ClaimCount > 0);
        if (hasPriority)
        {
            row = WriteSectionBand(summary, row, "Insurance Collection Priority KPIs");
            row = WriteNoteBlock(summary, row,
                "Collection Priority has been assigned by adopting the following assumed financial claim values:",
                "• High Priority: value above $50,000",
                "• Mid Priority: value between $10,000 and $50,000",
                "• Low Priority: value less than $10,000");

            WriteTableHeader(summary, row++, new[] { "Priority", "Claims", "Billed Amount", "Underpayment" });
            foreach (var item in priorityDist)
            {
                summary.Cell(row, 1).Value = item.Priority;
                summary.Cell(row, 2).Value = item.ClaimCount;
                FormatInteger(summary.Cell(row, 2));
                summary.Cell(row, 3).Value = item.BilledAmount;
                FormatCurrency(summary.Cell(row, 3));
                summary.Cell(row, 4).Value = item.Amount;
                FormatCurrency(summary.Cell(row, 4));
                row++;
            }
            row++;
        }

        // ---- Optional Patient Balance Priority ----
        var patientAr = BuildPatientArSummary(claims);
        var hasPatientPriority = patientAr.BalancePriorityDistribution
            .Any(b => b.ClaimCount > 0 || b.OpenBalanceAmount > 0);
        if (hasPatientPriority)
        {
            row = WriteSectionBand(summary, row, "Patient Balance Priority");
            row = WriteNoteBlock(summary, row,
                "Balance priority has been assigned by adopting the following assumed financial values:",
                "• High Balance: value above $5,000",
                "• Mid Balance: value between $1,000 and $5,000",
                "• Low Balance: value less than $1,000");

            WriteTableHeader(summary, row++, new[] { "Tier", "Claims", "Open Balance", "% of Patient AR" });
            foreach (var bucket in patientAr.BalancePriorityDistribution)
            {
                summary.Cell(row, 1).Value = bucket.Tier;
                summary.Cell(row, 2).Value = bucket.ClaimCount;
                FormatInteger(summary.Cell(row, 2));
                summary.Cell(row, 3).Value = bucket.OpenBalanceAmount;
                FormatCurrency(summary.Cell(row, 3));
                // PortfolioPercent is a percentage value, so it is divided by 100 before the
                // percent format is applied. For example, 25 is written as 0.25.
                summary.Cell(row, 4).Value = bucket.PortfolioPercent / 100m;
                summary.Cell(row, 4).Style.NumberFormat.Format = PercentFormat;
                row++;
            }
            row++;
        }

        // Freezing two rows keeps the title and subtitle in view while scrolling the summary.
        summary.SheetView.FreezeRows(2);

        // ---------------------------- Tab 2: Claim Details ----------------------------
        var orderedClaims = await _context.ArAnalysisClaimDetails
            .AsNoTracking()
            .Where(d => d.ArAnalysisSessionId == sessionId)
            .OrderBy(d => d.SourceRowIndex)
            .ToListAsync(cancellationToken);

        // This second query reloads the session's claims sorted by SourceRowIndex, so rows follow
        // upload order. With no claims the tab is not created.
        if (orderedClaims.Count > 0)
        {
            var details = workbook.Worksheets.Add("Claim Details");
            // Header order must match the column indices 1 to 24 written in the loop. Inserting a
            // header means renumbering every later cell and the currency ranges after the loop.
            var headers = new[]
            {
                "Client Claim ID", "Date of Service", "Payer", "Plan", "Rendering Provider", "Lines",
                "Billed Amount", "Insurance Payment Amount", "Allowed Amount",
                "Payer Entity Type", "Plan Category", "Commercial Sub", "Service Type",
                "MER Applicable", "Claim MER FS", "Claim MER Allowed", "Claim MER OON", "Claim Underpayment",
                "Underbilled", "Underbilled Amount",
                "NoPay/Denial Category", "Priority Tier", "Contingency %", "Contingency Amount"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = details.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
            }

            var r = 2;
            // r starts at 2 under the header and rises by one per claim, so the last data row is
            // Count + 1, which the currency ranges after the loop rely on.
            foreach (var claim in orderedClaims)
            {
                details.Cell(r, 1).Value = claim.ClientClaimId;
                details.Cell(r, 2).Value = claim.DateOfService;
                details.Cell(r, 3).Value = claim.PayerName;
                details.Cell(r, 4).Value = claim.PlanName;
                details.Cell(r, 5).Value = claim.RenderingProviderName;
                details.Cell(r, 6).Value = claim.ServiceLineCount;
                details.Cell(r, 7).Value = claim.TotalBilledAmount;
                details.Cell(r, 8).Value = claim.TotalInsurancePayment;
                details.Cell(r, 9).Value = claim.TotalAllowedAmount;
                details.Cell(r, 10).Value = claim.PayerEntityType;
                details.Cell(r, 11).Value = claim.PlanCategory;
                details.Cell(r, 12).Value = claim.CommercialSubCategory;
                details.Cell(r, 13).Value = claim.ServiceType;
                details.Cell(r, 14).Value = claim.IsMerApplicable ? "Yes" : "No";
                details.Cell(r, 15).Value = claim.ClaimMerFs;
                details.Cell(r, 16).Value = claim.ClaimMerAllowed;
                details.Cell(r, 17).Value = claim.ClaimMerOonAdjusted;
                details.Cell(r, 18).Value = claim.ClaimUnderpayment;
                details.Cell(r, 19).Value = claim.IsUnderbilled ? "Yes" : "No";
                details.Cell(r, 20).Value = claim.UnderbilledAmount;
                details.Cell(r, 21).Value = claim.NoPayDenialCategory.ToString();
                details.Cell(r, 22).Value = claim.PriorityTier;
                // The stored value is multiplied by 100 and shown with a literal percent sign
                // rather than Excel's percent format, which would scale it again. For example,
                // 0.15 is written as 15 and displays as 15.00%.
                details.Cell(r, 23).Value = claim.ContingencyFeePct * 100m;
                details.Cell(r, 24).Value = claim.ContingencyFeeAmount;
                details.Cell(r, 23).Style.NumberFormat.Format = "0.00\"%\"";

                // Even rows are shaded, so the first data row, row 2, is shaded and odd rows stay
                // plain.
                if (r % 2 == 0)
                {
                    details.Range(r, 1, r, 24).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
                }

                r++;
            }

            // The currency ranges cover billed, payment and allowed amounts, the MER and
            // underpayment columns 15 to 18, the underbilled amount and the contingency amount.
            // Text columns and the percent column 23 keep their own formats.
            FormatCurrency(details.Range(2, 7, orderedClaims.Count + 1, 9));
            FormatCurrency(details.Range(2, 15, orderedClaims.Count + 1, 18));
            FormatCurrency(details.Range(2, 20, orderedClaims.Count + 1, 20));
            FormatCurrency(details.Range(2, 24, orderedClaims.Count + 1, 24));

            details.Row(1).Height = 20;
            details.SheetView.FreezeRows(1);
            // Columns are sized only after all values and formats are set, so the widths fit the
            // formatted contents.
            details.Columns().AdjustToContents();
        }

        // ---------------------------- Tab 3: CPT Line Details ----------------------------
        var cptLines = await _context.ArAnalysisClaimLineDetails
            .AsNoTracking()
            .Where(l => l.ClaimDetail!.ArAnalysisSessionId == sessionId)
            .OrderBy(l => l.ClaimDetail!.SourceRowIndex).ThenBy(l => l.SourceRowIndex)
            .Select(l => new
            {
                l.ClaimDetail!.ClientClaimId,
                l.CptHcpcs,
                l.Modifiers,
                l.Units,
                l.BilledAmount,
                l.PaidAmount,
                l.AllowedAmount,
                l.PatientResponsibility,
                l.AdjustmentAmount,
                l.FeeScheduleCode,
                l.CptMerFs,
                l.CptMerAllowed,
                l.CptMerOonAdjusted,
                l.CptMerFs50th, l.CptMerFs60th, l.CptMerFs70th, l.CptMerFs75th, l.CptMerFs80th, l.CptMerFs85th, l.CptMerFs90th, l.CptMerFs95th,
                l.CptUnderpaymentFs, l.CptUnderpaymentAllowed, l.CptUnderpaymentOon,
                l.NoPayDenialCategory
            })
            .ToListAsync(cancellationToken);

        // Lines were projected with their parent's ClientClaimId and ordered by claim source row,
        // then line source row. Each claim's lines therefore sit together in upload order. No
        // lines means no tab.
        if (cptLines.Count > 0)
        {
            var cptSheet = workbook.Worksheets.Add("CPT Line Details");
            var cptHeaders = new[]
            {
                "Client Claim ID", "CPT", "Modifiers", "Units", "Billed Amount", "Paid Amount", "Allowed Amount", "Patient Responsibility Amount", "Adjustment Amount", "Fee Schedule",
                "CPT MER FS", "CPT MER Allowed", "CPT MER OON",
                "MER FS 50th", "MER FS 60th", "MER FS 70th", "MER FS 75th", "MER FS 80th", "MER FS 85th", "MER FS 90th", "MER FS 95th",
                "Underpayment FS", "Underpayment Allowed", "Underpayment OON",
                "NoPay/Denial Category"
            };

            for (int i = 0; i < cptHeaders.Length; i++)
            {
                var cell = cptSheet.Cell(1, i + 1);
                cell.Value = cptHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
            }

            // The row is derived as i + 2 instead of kept as a running counter, which keeps data
            // clear of the header in row 1 and makes Count + 1 the last row.
            for (int i = 0; i < cptLines.Count; i++)
            {
                var line = cptLines[i];
                var r = i + 2;
                cptSheet.Cell(r, 1).Value = line.ClientClaimId;
                cptSheet.Cell(r, 2).Value = line.CptHcpcs;
                cptSheet.Cell(r, 3).Value = line.Modifiers;
                cptSheet.Cell(r, 4).Value = line.Units;
                cptSheet.Cell(r, 5).Value = line.BilledAmount;
                cptSheet.Cell(r, 6).Value = line.PaidAmount;
                cptSheet.Cell(r, 7).Value = line.AllowedAmount;
                cptSheet.Cell(r, 8).Value = line.PatientResponsibility;
                cptSheet.Cell(r, 9).Value = line.AdjustmentAmount;
                cptSheet.Cell(r, 10).Value = line.FeeScheduleCode;
                cptSheet.Cell(r, 11).Value = line.CptMerFs;
                cptSheet.Cell(r, 12).Value = line.CptMerAllowed;
                cptSheet.Cell(r, 13).Value = line.CptMerOonAdjusted;
                cptSheet.Cell(r, 14).Value = line.CptMerFs50th;
                cptSheet.Cell(r, 15).Value = line.CptMerFs60th;
                cptSheet.Cell(r, 16).Value = line.CptMerFs70th;
                cptSheet.Cell(r, 17).Value = line.CptMerFs75th;
                cptSheet.Cell(r, 18).Value = line.CptMerFs80th;
                cptSheet.Cell(r, 19).Value = line.CptMerFs85th;
                cptSheet.Cell(r, 20).Value = line.CptMerFs90th;
                cptSheet.Cell(r, 21).Value = line.CptMerFs95th;
                cptSheet.Cell(r, 22).Value = line.CptUnderpaymentFs;
                cptSheet.Cell(r, 23).Value = line.CptUnderpaymentAllowed;
                cptSheet.Cell(r, 24).Value = line.CptUnderpaymentOon;
                cptSheet.Cell(r, 25).Value = line.NoPayDenialCategory.ToString();

                if (r % 2 == 0)
                {
                    cptSheet.Range(r, 1, r, 25).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
                }
            }

            // Columns 5 to 9 and 11 to 24 hold amounts. Units, the fee schedule code and the
            // category text are left unformatted.
            FormatCurrency(cptSheet.Range(2, 5, cptLines.Count + 1, 9));
            FormatCurrency(cptSheet.Range(2, 11, cptLines.Count + 1, 24));

            cptSheet.Row(1).Height = 20;
            cptSheet.SheetView.FreezeRows(1);
            cptSheet.Columns().AdjustToContents();
        }

        // ---------------------------- Tab 4: Resolution Summary ----------------------------
        var rsSummary = ParseResolutionSummaryJson(session.ResolutionSummaryJson);
        // When ParseResolutionSummaryJson returns null for the stored JSON, this tab is left out
        // of the workbook.
        if (rsSummary != null)
        {
            var resSheet = workbook.Worksheets.Add("Resolution Summary");
            var resHeaders = new[] { "Validation Step", "Claims Analyzed", "Claims Pending", "Claims Resolved", "Claims Excluded", "Claims Proceeding" };
            for (int i = 0; i < resHeaders.Length; i++)
            {
                var cell = resSheet.Cell(1, i + 1);
                cell.Value = resHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
            }

            // The five steps are listed in a fixed order, and a step that is missing from the
            // summary still gets its named row.
            var steps = new (string Name, Application.Common.Models.StepResolutionSummary? Step)[]
            {
                ("Data Validation", rsSummary.DataValidation),
                ("Claim Integrity", rsSummary.ClaimIntegrity),
                ("Payer Validation", rsSummary.Payer),
                ("Plan Validation", rsSummary.Plan),
                ("Provider Participation", rsSummary.ProviderParticipation),
            };

            var rr = 2;
            foreach (var (name, step) in steps)
            {
                resSheet.Cell(rr, 1).Value = name;
                if (step is not null)
                {
                    resSheet.Cell(rr, 2).Value = step.ClaimsAnalyzed;
                    resSheet.Cell(rr, 3).Value = step.ClaimsPending;
                    resSheet.Cell(rr, 4).Value = step.ClaimsResolved;
                    resSheet.Cell(rr, 5).Value = step.ClaimsExcluded;
                    resSheet.Cell(rr, 6).Value = step.ClaimsProceeding;
                }
                else
                {
                    // A missing step shows N/A in the first count column only; its other count
                    // cells stay empty.
                    resSheet.Cell(rr, 2).Value = "N/A";
                }
                rr++;
            }

            resSheet.Row(1).Height = 20;
            resSheet.SheetView.FreezeRows(1);
        }

        // ---------------------------- Tab 5: Patient AR ----------------------------
        var patientArSummary = BuildPatientArSummary(claims);
        // Unlike the optional tabs, Patient AR is always added, even for a session with no claims.
        var patientArSheet = workbook.Worksheets.Add("Patient AR");
        patientArSheet.Cell(1, 1).Value = "Patient AR KPIs";
        patientArSheet.Cell(1, 1).Style.Font.Bold = true;

        // Values are typed object? so that amounts, a count and ratios can share one loop. The
        // switch below writes decimals and ints as numbers, null as N/A and anything else as text.
        var patientArRows = new (string, object?)[]
        {
            ("Total Patient Responsibility", patientArSummary.TotalPatientResponsibility),
            ("Total Patient Paid", patientArSummary.TotalPatientPaid),
            ("Total Open Patient Balance", patientArSummary.TotalOpenPatientBalance),
            ("Total Patient Write-Off", patientArSummary.TotalPatientWriteOff),
            ("Total Paid-to-Member (PTM)", patientArSummary.TotalPaidToMember),
            ("PTM Claim Count", patientArSummary.PtmClaimCount),
            ("Patient Collection Ratio", patientArSummary.PatientCollectionRatio),
            ("Patient Outstanding Ratio", patientArSummary.PatientOutstandingRatio),
            ("Patient Write-Off Ratio", patientArSummary.PatientWriteOffRatio)
        };

        patientArSheet.Column(1).Width = 32;
        patientArSheet.Column(2).Width = 18;

        for (int i = 0; i < patientArRows.Length; i++)
        {
            patientArSheet.Cell(i + 2, 1).Value = patientArRows[i].Item1;
            // The number format is chosen from the label: a leading "Total " means currency and a
            // trailing " Ratio" means percent. Renaming a label therefore changes its format. PTM
            // Claim Count matches neither and gets no format.
            var isCurrency = patientArRows[i].Item1.StartsWith("Total ");
            var isPercent = patientArRows[i].Item1.EndsWith(" Ratio");
            patientArSheet.Cell(i + 2, 2).Value = patientArRows[i].Item2 switch
            {
                decimal d => d,
                int n => n,
                null => "N/A",
                _ => patientArRows[i].Item2!.ToString()
            };
            if (isCurrency)
            {
                FormatCurrency(patientArSheet.Cell(i + 2, 2));
            }
            else if (isPercent)
            {
                // The ratios are written as returned, with no division by 100, unlike the
                // PortfolioPercent column further down.
                patientArSheet.Cell(i + 2, 2).Style.NumberFormat.Format = PercentFormat;
            }
        }

        // The nine KPI rows fill rows 2 to 10. The section title lands on row 13 after two blank
        // rows, the table header on row 14, and the tiers start at row 15.
        var priorityHeaderRow = patientArRows.Length + 4;
        patientArSheet.Cell(priorityHeaderRow, 1).Value = "Balance Priority Distribution";
        patientArSheet.Cell(priorityHeaderRow, 1).Style.Font.Bold = true;
        WriteTableHeader(patientArSheet, priorityHeaderRow + 1, new[] { "Tier", "Claim Count", "Open Balance", "% of Patient AR" });
        for (var i = 0; i < patientArSummary.BalancePriorityDistribution.Count; i++)
        {
            var bucket = patientArSummary.BalancePriorityDistribution[i];
            var rr = priorityHeaderRow + 2 + i;
            patientArSheet.Cell(rr, 1).Value = bucket.Tier;
            patientArSheet.Cell(rr, 2).Value = bucket.ClaimCount;
            FormatInteger(patientArSheet.Cell(rr, 2));
            patientArSheet.Cell(rr, 3).Value = bucket.OpenBalanceAmount;
            FormatCurrency(patientArSheet.Cell(rr, 3));
            patientArSheet.Cell(rr, 4).Value = bucket.PortfolioPercent / 100m;
            patientArSheet.Cell(rr, 4).Style.NumberFormat.Format = PercentFormat;
        }

        // ---------------------------- Tab 6: AR Aging ----------------------------
        var agingBuckets = BuildArAgingBuckets(claims, session.UploadedAt, historicalRatio * 100m);
        var arAgingSheet = workbook.Worksheets.Add("AR Aging");
        var agingHeaders = new[] { "Age Tier", "Claim Count", "Billed Amount", "Underpayment", "Max Recovery", "Adjusted Recovery" };
        WriteTableHeader(arAgingSheet, 1, agingHeaders);
        for (var i = 0; i < agingBuckets.Count; i++)
        {
            var b = agingBuckets[i];
            arAgingSheet.Cell(i + 2, 1).Value = b.AgeTier;
            arAgingSheet.Cell(i + 2, 2).Value = b.ClaimCount;
            FormatInteger(arAgingSheet.Cell(i + 2, 2));
            arAgingSheet.Cell(i + 2, 3).Value = b.BilledAmount;
            arAgingSheet.Cell(i + 2, 4).Value = b.UnderpaymentAmount;
            arAgingSheet.Cell(i + 2, 5).Value = b.MaxRecoveryAmount;
            arAgingSheet.Cell(i + 2, 6).Value = b.AdjustedRecoveryAmount;

            // i is zero-based and the row is i + 2, so an even i means an even row. This matches
            // the even-row shading of the other tabs.
            if (i % 2 == 0)
            {
                arAgingSheet.Range(i + 2, 1, i + 2, 6).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
            }
        }

        // Columns 3 to 6, down to the last bucket row, get currency format. The claim counts were
        // formatted cell by cell in the loop.
        FormatCurrency(arAgingSheet.Range(2, 3, agingBuckets.Count + 1, 6));
        arAgingSheet.Columns().AdjustToContents();
        arAgingSheet.SheetView.FreezeRows(1);

        // ---------------------------- Tab 7: Denial Classification ----------------------------
        var lineDetailsForSession = await GetLineDetailsForSessionAsync(sessionId, cancellationToken);
        // Line details are fetched again through a helper for the denial sheet rather than reusing
        // the lines list above. The recovery-tier sheet after it gets the session's stored
        // HistoricalCollectionRatePct, not the ratio computed here.
        AddDenialClassificationSheet(workbook, claims, lineDetailsForSession);

        // ---------------------------- Tab 8: Recovery Tier Breakdown ----------------------------
        AddRecoveryTierBreakdownSheet(workbook, claims, session.UploadedAt, session.HistoricalCollectionRatePct);

        // ---------------------------- Tab 9: Calculation Diagnostics ----------------------------
        await AddCalculationDiagnosticsSheetAsync(workbook, sessionId, cancellationToken);

        // The stream is not disposed here. It is rewound to position 0 so it reads from the start,
        // then handed to the response, which holds it from then on.
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;

        // The N format writes the session id as 32 hex digits without hyphens. The content type is
        // the standard MIME type for .xlsx workbooks.
        var fileName = $"AR-Analysis-Report-{sessionId:N}.xlsx";
        return new ArAnalysisFileResponse(stream, fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }
}
