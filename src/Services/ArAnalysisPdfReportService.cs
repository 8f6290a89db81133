/*
 * Builds a downloadable PDF for one AR analysis session from two sources: an aggregated report DTO
 * from the report service, and claim, CPT-line and skip-log rows read from the database context.
 * ExportFullReportPdfAsync loads all the data first. It then hands the data to a single QuestPDF
 * page whose header and footer repeat on every page, while RenderBody stacks the section renderers
 * in a fixed order. Several renderers return without drawing when their data is null or empty.
 * Shared cell helpers, the Fmt formatters and the palette constants keep the tables consistent,
 * and every table depends on cells being added row by row.
 */
using System.Globalization;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Holds no state beyond the two injected dependencies. Every rendering helper is static and
/// receives its data as arguments, so nothing passes between sections except what
/// ExportFullReportPdfAsync hands down.
/// </summary>
public class ArAnalysisPdfReportService : IArAnalysisPdfReportService
{
    /// <summary>
    /// Supplies the pre-aggregated report DTO (session summary, totals, breakdowns, projections).
    /// Most sections print its values directly without recomputing them.
    /// </summary>
    private readonly IArAnalysisReportService _reportService;
    /// <summary>
    /// Used for the row-level claim, CPT-line and skip-log data that the aggregated DTO does not
    /// carry; only ExportFullReportPdfAsync reads from it.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public ArAnalysisPdfReportService(
        IArAnalysisReportService reportService,
        IApplicationDbContext context)
    {
        _reportService = reportService;
        _context = context;
    }

    /// <summary>
    /// Returns null when either the report or the session row cannot be found. Otherwise the whole
    /// PDF is built in memory and returned as a stream with a file name and the application/pdf
    /// content type. The cancellation token reaches only the data loads; PDF generation runs
    /// synchronously once all four data sets are in hand.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> ExportFullReportPdfAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        // The report lookup comes first, so an unknown session stops here before any of the row
        // queries run.
        var report = await _reportService.GetReportAsync(sessionId, cancellationToken);
        if (report == null)
            return null;

        // The session row is read without change tracking and is only checked for existence. A
        // report whose session row is missing still produces null.
        var session = await _context.ARAnalysisSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);

        if (session == null)
            return null;

        // Claims are ordered by SourceRowIndex, so the claim detail table lists them in source-row
        // order. The same list also feeds the tier and denial sections, where order has no effect
        // on the sums.
        var claimDetails = await _context.ArAnalysisClaimDetails
            .AsNoTracking()
            .Where(d => d.ArAnalysisSessionId == sessionId)
            .OrderBy(d => d.SourceRowIndex)
            .ToListAsync(cancellationToken);

        // Including ClaimDetail lets the CPT table print each line's parent Client Claim ID.
        // Sorting by the parent's SourceRowIndex and then by the line's own keeps every claim's
        // lines together, in the same claim order as the claim table.
        var lineDetails = await _context.ArAnalysisClaimLineDetails
            .AsNoTracking()
            .Include(l => l.ClaimDetail)
            .Where(l => l.ClaimDetail.ArAnalysisSessionId == sessionId)
            .OrderBy(l => l.ClaimDetail.SourceRowIndex)
            .ThenBy(l => l.SourceRowIndex)
            .ToListAsync(cancellationToken);

        // Skip logs feed the closing Calculation Diagnostics section.
        var skipLogs = await _context.ArMerSkipLogs
            .AsNoTracking()
            .Where(s => s.ArAnalysisSessionId == sessionId)
            .OrderBy(s => s.Reason)
            .ToListAsync(cancellationToken);

        // One page descriptor covers the whole report. Content flows onto as many A3 pages as it
        // needs, and the header and footer are redrawn on each page. GeneratePdf lays out the full
        // document and returns it as a byte array.
        var pdfBytes = Document.Create(container =>
        {
            container.Page(page =>
            {
                // A3 gives the width needed for the 24- and 25-column detail tables. A narrower
                // page size would squeeze those tiny-font columns further.
                page.Size(PageSizes.A3);
                // The margin is in points, the QuestPDF default unit, and applies on all four
                // sides.
                page.Margin(28);
                page.PageColor(Colors.White);
                // This default style applies to every Text call unless a helper overrides the size
                // or color, which most helpers do.
                page.DefaultTextStyle(s => s.FontFamily("Helvetica").FontSize(10).FontColor(BodyText));

                // The header lambda captures the report, so the practice name and upload time
                // repeat on every page.
                page.Header().Element(c => RenderHeader(c, report));
                // RenderBody receives all four data sets. The aggregated report drives the KPI
                // sections, and the raw lists drive the tier, denial, detail and diagnostics
                // sections.
                page.Content().Element(c => RenderBody(c, report, claimDetails, lineDetails, skipLogs));
                page.Footer().Element(RenderFooter);
            });
        }).WithSettings(new DocumentSettings
        {
            ImageRasterDpi = 288,
            ImageCompressionQuality = ImageCompressionQuality.High,
        }).GeneratePdf();
        // The byte array is wrapped in a new MemoryStream positioned at the start, so the caller
        // can stream it directly. The ":N" format writes the session Guid as 32 hex digits without
        // hyphens, which gives one unbroken token in the file name.
        return new ArAnalysisFileResponse(
            new MemoryStream(pdfBytes),
            $"AR-Analysis-Report-{sessionId:N}.pdf",
            "application/pdf");
    }

    /// <summary>
    /// Draws a row above a 1-point accent rule. The left side holds the title and a practice/upload
    /// line; the right side is a fixed 120-point block of two right-aligned branding lines. The
    /// upload time in the interpolated string uses the current culture, because no culture is
    /// passed.
    /// </summary>
    private static void RenderHeader(IContainer container, ArAnalysisReportDto report)
    {
        container.PaddingBottom(8).BorderBottom(1).BorderColor(AccentBlue).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("AR Recovery Analysis Report").FontSize(15).Bold().FontColor(AccentBlue);
                // The middle dot separates the practice name from the timestamp. A null
                // PracticeName interpolates as an empty string, leaving only the separator and the
                // time.
                col.Item().Text($"{report.AnalysisSummary.PracticeName} · {report.AnalysisSummary.UploadedAt:MMM dd, yyyy - h:mm tt}")
                    .FontSize(8).FontColor(MutedText).Italic();
            });
            row.ConstantItem(120).AlignRight().Column(col =>
            {
                col.Item().Text("TalraFen").FontSize(11).Bold().FontColor(AccentBlue);
                col.Item().Text("Contoso Revenue Partners")
                    .FontSize(7).FontColor(MutedText);
            });
        });
    }

    private static void RenderFooter(IContainer container)
    {
        container.PaddingTop(6).BorderTop(0.5f).BorderColor(MutedText).Row(row =>
        {
            row.RelativeItem().Text(t =>
            {
                t.Span("Confidential & Proprietary — © ").FontSize(7).FontColor(MutedText);
                t.Span(DateTime.UtcNow.Year.ToString(CultureInfo.InvariantCulture)).FontSize(7).FontColor(MutedText);
                t.Span(" MelmeNo, LLC.").FontSize(7).FontColor(MutedText);
            });
            row.ConstantItem(80).AlignRight().Text(t =>
            {
                t.Span("Page ").FontSize(7).FontColor(MutedText);
                // CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in during
                // layout. That is why the counter is built from text-descriptor spans rather than
                // one formatted string.
                t.CurrentPageNumber().FontSize(7).FontColor(MutedText);
                t.Span(" of ").FontSize(7).FontColor(MutedText);
                t.TotalPages().FontSize(7).FontColor(MutedText);
            });
        });
    }

    /// <summary>
    /// Sections appear in the PDF in the order they are added here, each in its own column item
    /// with 10 points of spacing. A renderer that returns early leaves its item with no content.
    /// </summary>
    private static void RenderBody(
        IContainer container,
        ArAnalysisReportDto report,
        IReadOnlyList<ArAnalysisClaimDetail> claimDetails,
        IReadOnlyList<ArAnalysisClaimLineDetail> lineDetails,
        IReadOnlyList<ArMerSkipLog> skipLogs)
    {
        container.PaddingTop(10).Column(column =>
        {
            column.Spacing(10);

            // TotalClaimsAnalyzed is passed separately from the summary DTO because the summary
            // table prints it as "Claims Passed" next to the session metadata.
            column.Item().Element(c => RenderAnalysisSummary(c, report.AnalysisSummary, report.TotalClaimsAnalyzed));
            column.Item().Element(c => RenderPortfolioKpis(c, report));
            column.Item().Element(c => RenderValuationKpis(c, report));
            column.Item().Element(c => RenderServiceTypeTable(c, report));
            column.Item().Element(c => RenderClaimCategorizationTables(c, report));
            column.Item().Element(c => RenderNoPayDenialSummary(c, report));
            column.Item().Element(c => RenderInsurancePriorityTable(c, report));
            column.Item().Element(c => RenderAgingTable(c, report));
            column.Item().Element(c => RenderRecoveryProjection(c, report));
            column.Item().Element(c => RenderPatientArMetrics(c, report));
            column.Item().Element(c => RenderPatientBalanceTable(c, report));
            column.Item().Element(c => RenderResolutionSummary(c, report));
            // From here on, the sections take the raw claim and line lists rather than report
            // aggregates. Their figures therefore come from the rows loaded in
            // ExportFullReportPdfAsync.
            column.Item().Element(c => RenderRecoveryTierBreakdown(c, report, claimDetails));
            column.Item().Element(c => RenderDenialClassification(c, claimDetails, lineDetails));
            column.Item().Element(c => RenderClaimDetailsTable(c, claimDetails));
            column.Item().Element(c => RenderCptLineDetailsTable(c, lineDetails));
            // Diagnostics is the last section and the only one drawn even when its list is empty.
            column.Item().Element(c => RenderCalculationDiagnostics(c, skipLogs));
        });
    }

    /// <summary>Section band (blue header + border).</summary>
    private static void Section(ColumnDescriptor col, string title, Action<ColumnDescriptor> body)
    {
        // The band is a column item separate from the body. Callers therefore add their content to
        // the nested column handed to body, not to col directly.
        col.Item().Background(SectionBandColor).PaddingVertical(5).PaddingHorizontal(10)
            .Text(title).FontSize(10).SemiBold().FontColor(Colors.White);

        // The body lambda runs right away to fill a nested column placed 4 points below the band.
        col.Item().PaddingTop(4).Column(body);
    }

    /// <summary>Yellow informational banner — heading followed by bullets.</summary>
    private static void RenderNote(ColumnDescriptor col, string heading, params string[] bullets)
    {
        // The whole note is one padded yellow block. The heading gets a bold "Note: " prefix and
        // each bullet sits on its own line; with no bullets, only the heading line is drawn.
        col.Item().PaddingVertical(3).Background(NoteBg).Padding(6).Column(noteCol =>
        {
            noteCol.Item().Text(t =>
            {
                t.Span("Note: ").FontSize(8).FontColor(NoteText).Bold();
                t.Span(heading).FontSize(8).FontColor(NoteText);
            });
            foreach (var bullet in bullets)
            {
                noteCol.Item().Text("• " + bullet).FontSize(8).FontColor(NoteText);
            }
        });
    }

    // ── Analysis Summary ──────────────────────────────────────────────────

    private static void RenderAnalysisSummary(IContainer container, ArAnalysisSummaryDto s, int claimsPassed)
    {
        // Draws a single section: a four-column table of label/value pairs. Four AddMetaRow calls
        // fill it as four rows.
        container.Column(col =>
        {
            Section(col, "Analysis Summary", inner =>
            {
                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        // Label columns (weight 2) alternate with value columns (weight 3), so
                        // each value gets 60% of its half of the table width.
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(3);
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(3);
                    });

                    AddMetaRow(table, "Session Name", s.SessionName, "Source Type", s.SourceType);
                    AddMetaRow(table, "Practice Name", s.PracticeName, "Uploaded By", s.UploadedBy);
                    // The upload time here is formatted with the current culture. A null TotalRows
                    // prints "—"; otherwise N0 with the invariant culture adds grouping, so 12345
                    // becomes "12,345".
                    AddMetaRow(
                        table,
                        "Uploaded On", s.UploadedAt.ToString("MMM dd, yyyy - h:mm tt"),
                        "Total Rows", s.TotalRows?.ToString("N0", CultureInfo.InvariantCulture) ?? "—");
                    // A blank or whitespace-only template name prints "—" instead of an empty
                    // cell.
                    AddMetaRow(
                        table,
                        "Claims Passed", claimsPassed.ToString("N0", CultureInfo.InvariantCulture),
                        "Intake Template", string.IsNullOrWhiteSpace(s.IntakeTemplateFile) ? "—" : s.IntakeTemplateFile);
                });
            });
        });
    }

    /// <summary>
    /// Adds exactly four cells, filling one row of the four-column summary table. The table must
    /// stay four columns wide, or later pairs spill into the wrong cells. Labels are shaded,
    /// smaller and muted; values use the default color at 8 points.
    /// </summary>
    private static void AddMetaRow(TableDescriptor table, string l1, string v1, string l2, string v2)
    {
        table.Cell().Border(0.5f).BorderColor("#E2E8F0").Background(TableHeaderBg).Padding(3)
            .Text(l1).FontSize(7).SemiBold().FontColor(MutedText);
        table.Cell().Border(0.5f).BorderColor("#E2E8F0").Padding(3).Text(v1).FontSize(8);
        table.Cell().Border(0.5f).BorderColor("#E2E8F0").Background(TableHeaderBg).Padding(3)
            .Text(l2).FontSize(7).SemiBold().FontColor(MutedText);
        table.Cell().Border(0.5f).BorderColor("#E2E8F0").Padding(3).Text(v2).FontSize(8);
    }

    // ── Portfolio Overview KPIs ───────────────────────────────────────────

    private static void RenderPortfolioKpis(IContainer container, ArAnalysisReportDto r)
    {
        // The projection summary supplies the recovery tiles and the collection ratio. The other
        // tiles come straight from report totals.
        var p = r.RecoveryProjectionSummary;
        // HistoricalCollectionRatePct is already a percentage, so it is printed with F2 and a "%"
        // sign without scaling; 85.5 prints as "85.50%". A null value prints "—".
        var hcr = p.HistoricalCollectionRatePct;

        container.Column(col =>
        {
            Section(col, "Portfolio Overview KPIs", inner =>
            {
                inner.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    // Nine tiles in three columns make three full rows; a count that is not a
                    // multiple of three would leave the last row short.
                    KpiTile(t, "Total Billed", Fmt(r.TotalBilledAmount), AccentBlue);
                    KpiTile(t, "Total Underbilled", Fmt(r.TotalUnderbilledAmount), "#F59E0B");
                    KpiTile(t, "Total Insurance Paid", Fmt(r.TotalPaidAmount), "#10B981");
                    // TotalUnderpaymentAllowed is the same figure shown as "Total Underpayment at
                    // Allowed" in the valuation section.
                    KpiTile(t, "Total Insurance Underpayment", Fmt(r.TotalUnderpaymentAllowed), "#DC2626");
                    KpiTile(t, "Maximum Recovery", Fmt(p.MaxPotentialRecovery), "#7C3AED");
                    KpiTile(t, "Adjusted Recovery", Fmt(p.RiskAdjustedRecovery), "#0E7490");
                    KpiTile(t, "Historical Collection Ratio",
                        hcr.HasValue ? $"{hcr.Value:F2}%" : "—", AccentBlue);
                    KpiTile(t, "Max Recovery Service Revenue",
                        Fmt(r.MaxRecoveryServiceRevenue), "#7C3AED");
                    KpiTile(t, "Adjusted Service Revenue",
                        Fmt(r.AdjustedRecoveryServiceRevenue), "#0E7490");
                });
            });
        });
    }

    /// <summary>
    /// Each tile is one table cell, so tiles fill the table row by row in call order. The value is
    /// printed large in the accent color above a small muted label, beside a 2-point left border in
    /// the same color. The outer 2-point padding keeps neighbouring tiles apart.
    /// </summary>
    private static void KpiTile(TableDescriptor t, string label, string value, string accent)
    {
        t.Cell().Padding(2).Background("#FFFFFF").BorderLeft(2).BorderColor(accent)
            .PaddingLeft(5).PaddingVertical(4).PaddingRight(4).Column(col =>
        {
            col.Item().Text(value).FontSize(11).Bold().FontColor(accent);
            col.Item().Text(label).FontSize(7).FontColor(MutedText);
        });
    }

    // ── Valuation KPIs ────────────────────────────────────────────────────

    private static void RenderValuationKpis(IContainer container, ArAnalysisReportDto r)
    {
        // Six tiles in two columns make three rows. Each row pairs a total value (left, blue) with
        // its matching underpayment (right, amber), for the fee schedule, the allowed amount and
        // the OON adjustment in turn.
        container.Column(col =>
        {
            Section(col, "Valuation KPIs", inner =>
            {
                inner.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    KpiTile(t, "Total Value at FS", Fmt(r.TotalMerFs), AccentBlue);
                    KpiTile(t, "Total Underpayment at FS", Fmt(r.TotalUnderpaymentFs), "#F59E0B");
                    KpiTile(t, "Total Value at Allowed Amount", Fmt(r.TotalMerAllowed), AccentBlue);
                    KpiTile(t, "Total Underpayment at Allowed", Fmt(r.TotalUnderpaymentAllowed), "#F59E0B");
                    KpiTile(t, "Total Value for OON Adjustment", Fmt(r.TotalMerOonAdjusted), AccentBlue);
                    KpiTile(t, "Total Underpayment for OON Adjustment", Fmt(r.TotalUnderpaymentOon), "#F59E0B");
                });
            });
        });
    }

    // ── Service Type KPIs ─────────────────────────────────────────────────

    private static void RenderServiceTypeTable(IContainer container, ArAnalysisReportDto r)
    {
        // Layer 4 of the categorisation breakdown holds the service types. When it has no entries,
        // the whole section is omitted.
        var items = r.ClaimCategorisationBreakdown.Where(x => x.Layer == 4).ToList();
        if (items.Count == 0) return;

        container.Column(col =>
        {
            Section(col, "Service Type KPIs", inner =>
            {
                // The threshold bullets are fixed text. This method does not apply them; it only
                // prints the categories the report supplies.
                RenderNote(inner,
                    "Service Type has been assigned by adopting the following assumed financial claim values:",
                    "Consultation: value less than $1,500",
                    "Procedure: value between $1,500 and $5,000",
                    "Surgery: value above $5,000");
                inner.Item().Element(c => RenderCategoryTable(c, items));
            });
        });
    }

    // ── Claim Categorization KPIs ─────────────────────────────────────────

    private static void RenderClaimCategorizationTables(IContainer container, ArAnalysisReportDto r)
    {
        // Layers 1 to 3 are filtered separately and each prints as its own subtable. The section
        // is dropped only when all three are empty; an empty layer just loses its heading and
        // table.
        var l1 = r.ClaimCategorisationBreakdown.Where(x => x.Layer == 1).ToList();
        var l2 = r.ClaimCategorisationBreakdown.Where(x => x.Layer == 2).ToList();
        var l3 = r.ClaimCategorisationBreakdown.Where(x => x.Layer == 3).ToList();
        if (l1.Count == 0 && l2.Count == 0 && l3.Count == 0) return;

        container.Column(col =>
        {
            Section(col, "Claim Categorization KPIs", inner =>
            {
                if (l1.Count > 0)
                {
                    inner.Item().Text("Layer 1 — Payer Entity Type").FontSize(9).SemiBold().FontColor(MutedText);
                    inner.Item().Element(c => RenderCategoryTable(c, l1));
                }
                if (l2.Count > 0)
                {
                    // Later subheadings get 4 points of top padding to separate them from the
                    // table above. The first subheading follows the section band and needs none.
                    inner.Item().PaddingTop(4).Text("Layer 2 — Plan Category").FontSize(9).SemiBold().FontColor(MutedText);
                    inner.Item().Element(c => RenderCategoryTable(c, l2));
                }
                if (l3.Count > 0)
                {
                    inner.Item().PaddingTop(4).Text("Layer 3 — Commercial Sub-Category").FontSize(9).SemiBold().FontColor(MutedText);
                    inner.Item().Element(c => RenderCategoryTable(c, l3));
                }
            });
        });
    }

    /// <summary>
    /// Five columns, with the name column three times as wide as each numeric one. The header cells
    /// are ordinary first-row cells, so the column titles print once, at the top of the table.
    /// </summary>
    private static void RenderCategoryTable(IContainer container, IReadOnlyList<ClaimCategoryBreakdownDto> items)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn(3); // Category name
                cd.RelativeColumn(1); // Claims
                cd.RelativeColumn(1); // Billed
                cd.RelativeColumn(1); // Underpayment
                cd.RelativeColumn(1); // % Portfolio
            });

            HeaderCell(table, "Category");
            HeaderCellRight(table, "Claims");
            HeaderCellRight(table, "Billed");
            HeaderCellRight(table, "Underpayment");
            HeaderCellRight(table, "% Portfolio");

            var i = 0;
            foreach (var item in items)
            {
                // The post-increment tests the index before advancing, so rows 0, 2, 4… are white
                // and rows 1, 3, 5… use ZebraBg, and the first data row is always white. Every
                // table in this class uses the same pattern.
                var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                CellBg(table, bg, item.Category);
                CellRightBg(table, bg, item.Count.ToString("N0", CultureInfo.InvariantCulture));
                CellRightBg(table, bg, Fmt(item.BilledAmount));
                CellRightBg(table, bg, Fmt(item.UnderpaymentAmount));
                // PctOfPortfolio is printed as-is with one decimal, so it is expected in percent
                // units; 12.34 prints as "12.3%".
                CellRightBg(table, bg, $"{item.PctOfPortfolio:F1}%");
            }
        });
    }

    // ── No Payment / Denial KPIs ──────────────────────────────────────────

    private static void RenderNoPayDenialSummary(IContainer container, ArAnalysisReportDto r)
    {
        // A null denial summary drops the section.
        var d = r.NoPayDenialSummary;
        if (d == null) return;

        // One row per No Pay Denial category; the section is skipped when every row is zero.
        var rows = new[]
        {
            (Label: "Unpaid", Claims: d.UnpaidClaimCount, Lines: d.UnpaidLineCount, Billed: d.UnpaidClaimAmount),
            (Label: "Denied & Adjusted-Off", Claims: d.DeniedAdjustedOffClaimCount, Lines: d.DeniedAdjustedOffLineCount, Billed: d.DeniedAdjustedOffClaimAmount),
            (Label: "Denied & Transferred to PR", Claims: d.DeniedPRClaimCount, Lines: d.DeniedPRLineCount, Billed: d.DeniedPRClaimAmount),
            (Label: "Denied & Written-Off", Claims: d.DeniedWriteOffClaimCount, Lines: d.DeniedWriteOffLineCount, Billed: d.DeniedWriteOffClaimAmount),
            (Label: "Finalized", Claims: d.FinalizedClaimCount, Lines: d.FinalizedLineCount, Billed: 0m),
            (Label: "Partially Paid", Claims: d.PartiallyPaidClaimCount, Lines: d.PartiallyPaidLineCount, Billed: 0m),
            (Label: "Mixed Adjudicated", Claims: d.MixedClaimCount, Lines: 0, Billed: d.MixedClaimAmount),
        };

        // The section is dropped only when every row is zero in all three measures; one non-zero
        // value shows all seven rows. The tuples fix the Billed value at zero for Finalized and
        // Partially Paid and the Lines value at zero for Mixed Adjudicated, so those cells print
        // $0.00 or 0.
        if (rows.All(x => x.Claims == 0 && x.Lines == 0 && x.Billed == 0m)) return;

        container.Column(col =>
        {
            Section(col, "No Payment / Denial KPIs", inner =>
            {
                inner.Item().Table(table =>
                {
                    // The label column has weight 3 and each of the three numeric columns weight
                    // 1, so the label takes half the table width.
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(3);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Category");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Lines");
                    HeaderCellRight(table, "Billed");

                    var i = 0;
                    foreach (var row in rows)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, row.Label);
                        CellRightBg(table, bg, row.Claims.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, row.Lines.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, Fmt(row.Billed));
                    }
                });
            });
        });
    }

    // ── Insurance Collection Priority KPIs ───────────────────────────────

    private static void RenderInsurancePriorityTable(IContainer container, ArAnalysisReportDto r)
    {
        // Hide priority tiers with neither a claim nor a dollar.
        var items = r.UnderpaymentByPriority?
            .Where(p => p.Amount > 0 || p.ClaimCount > 0)
            .ToList();
        // A null UnderpaymentByPriority makes the ?. chain yield null, and filtering out every
        // tier leaves an empty list. Either case skips the section.
        if (items == null || items.Count == 0) return;

        container.Column(col =>
        {
            Section(col, "Insurance Collection Priority KPIs", inner =>
            {
                // As in the service-type note, these thresholds are descriptive text only. The
                // tiers arrive already assigned in the report data.
                RenderNote(inner,
                    "Collection Priority has been assigned by adopting the following assumed financial claim values:",
                    "High Priority: value above $50,000",
                    "Mid Priority: value between $10,000 and $50,000",
                    "Low Priority: value less than $10,000");

                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        // The priority name column is twice as wide as each numeric column.
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1); // Billed
                        cd.RelativeColumn(1); // Underpayment
                        cd.RelativeColumn(1); // % Portfolio
                    });

                    HeaderCell(table, "Priority");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Billed");
                    HeaderCellRight(table, "Underpayment");
                    HeaderCellRight(table, "% Portfolio");

                    var i = 0;
                    foreach (var p in items)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, p.Priority);
                        CellRightBg(table, bg, p.ClaimCount.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, Fmt(p.BilledAmount));
                        CellRightBg(table, bg, Fmt(p.Amount));
                        // Amount is printed under the Underpayment heading, and PctOfPortfolio is
                        // printed unscaled as a percent with one decimal.
                        CellRightBg(table, bg, $"{p.PctOfPortfolio:F1}%");
                    }
                });
            });
        });
    }

    // ── Patient AR KPIs (patient-facing balance side) ───────────────────────

    private static void RenderPatientArMetrics(IContainer container, ArAnalysisReportDto r)
    {
        // A null PatientArSummary drops this section. The balance priority table reads the same
        // property, so it is dropped as well.
        var p = r.PatientArSummary;
        if (p == null) return;

        container.Column(col =>
        {
            Section(col, "Patient AR KPIs", inner =>
            {
                inner.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    // Nine tiles in three columns fill exactly three rows.
                    KpiTile(t, "Total Patient Responsibility", Fmt(p.TotalPatientResponsibility), AccentBlue);
                    KpiTile(t, "Total Patient Paid", Fmt(p.TotalPatientPaid), "#10B981");
                    KpiTile(t, "Total Open Patient Balance", Fmt(p.TotalOpenPatientBalance), "#F59E0B");
                    KpiTile(t, "Total Patient Write-Off", Fmt(p.TotalPatientWriteOff), MutedText);
                    KpiTile(t, "Total Paid-to-Member (PTM)", Fmt(p.TotalPaidToMember), AccentBlue);
                    KpiTile(t, "PTM Claim Count", p.PtmClaimCount.ToString("N0", CultureInfo.InvariantCulture), MutedText);
                    // The three patient ratios are fractions and are multiplied by 100 before
                    // printing, unlike the collection ratio in the portfolio tiles; 0.4231 prints
                    // as "42.3%". A null ratio prints "—".
                    KpiTile(t, "Patient Collection Ratio",
                        p.PatientCollectionRatio.HasValue ? $"{p.PatientCollectionRatio.Value * 100m:F1}%" : "—", "#10B981");
                    KpiTile(t, "Patient Outstanding Ratio",
                        p.PatientOutstandingRatio.HasValue ? $"{p.PatientOutstandingRatio.Value * 100m:F1}%" : "—", "#F59E0B");
                    KpiTile(t, "Patient Write-Off Ratio",
                        p.PatientWriteOffRatio.HasValue ? $"{p.PatientWriteOffRatio.Value * 100m:F1}%" : "—", MutedText);
                });
            });
        });
    }

    // ── Patient Balance Priority Classification ──────────────────────────

    private static void RenderPatientBalanceTable(IContainer container, ArAnalysisReportDto r)
    {
        // Either the summary or its distribution may be null, and either one short-circuits the
        // chain to a null list. Tiers with no claims and no open balance are removed before
        // display.
        var items = r.PatientArSummary?.BalancePriorityDistribution
            ?.Where(b => b.ClaimCount > 0 || b.OpenBalanceAmount > 0)
            .ToList();
        if (items == null || items.Count == 0) return;

        container.Column(col =>
        {
            Section(col, "Patient Balance Priority", inner =>
            {
                RenderNote(inner,
                    "Balance priority has been assigned by adopting the following assumed financial values:",
                    "High Balance: value above $5,000",
                    "Mid Balance: value between $1,000 and $5,000",
                    "Low Balance: value less than $1,000");

                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Tier");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Open Balance");
                    HeaderCellRight(table, "% Patient AR");

                    var i = 0;
                    foreach (var b in items)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, b.Tier);
                        CellRightBg(table, bg, b.ClaimCount.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, Fmt(b.OpenBalanceAmount));
                        // PortfolioPercent is printed unscaled with one decimal, so it is expected
                        // in percent units of patient AR.
                        CellRightBg(table, bg, $"{b.PortfolioPercent:F1}%");
                    }
                });
            });
        });
    }

    // ── AR Aging KPIs ─────────────────────────────────────────────────────

    private static void RenderAgingTable(IContainer container, ArAnalysisReportDto r)
    {
        // A null or empty bucket list skips the section. Buckets print in the order the report
        // supplies them; nothing here sorts or filters them.
        if (r.ArAgingBuckets == null || r.ArAgingBuckets.Count == 0) return;

        container.Column(col =>
        {
            Section(col, "AR Aging KPIs", inner =>
            {
                inner.Item().Table(table =>
                {
                    // Six columns: the tier name at double width plus five numeric columns,
                    // matching the six cells added per bucket.
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Age Tier");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Billed");
                    HeaderCellRight(table, "Underpayment");
                    HeaderCellRight(table, "Max Recovery");
                    HeaderCellRight(table, "Adjusted Recovery");

                    var i = 0;
                    foreach (var b in r.ArAgingBuckets)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, b.AgeTier);
                        CellRightBg(table, bg, b.ClaimCount.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, Fmt(b.BilledAmount));
                        CellRightBg(table, bg, Fmt(b.UnderpaymentAmount));
                        CellRightBg(table, bg, Fmt(b.MaxRecoveryAmount));
                        CellRightBg(table, bg, Fmt(b.AdjustedRecoveryAmount));
                    }
                });
            });
        });
    }

    // ── Recovery Projection Summary ───────────────────────────────────────

    private static void RenderRecoveryProjection(IContainer container, ArAnalysisReportDto r)
    {
        // Four tiles in two columns make two rows. AdjustedRecoveryPct is printed directly with
        // two decimals and a "%" sign, with no scaling.
        var p = r.RecoveryProjectionSummary;

        container.Column(col =>
        {
            Section(col, "Recovery Projection Summary", inner =>
            {
                inner.Item().Table(t =>
                {
                    t.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    KpiTile(t, "Maximum Recovery", Fmt(p.MaxPotentialRecovery), "#7C3AED");
                    KpiTile(t, "Adjusted Recovery", Fmt(p.RiskAdjustedRecovery), "#0E7490");
                    KpiTile(t, "Historical Collection Ratio",
                        p.HistoricalCollectionRatePct.HasValue ? $"{p.HistoricalCollectionRatePct.Value:F2}%" : "—", AccentBlue);
                    KpiTile(t, "Adjusted Recovery %",
                        $"{p.AdjustedRecoveryPct:F2}%", "#0E7490");
                });
            });
        });
    }

    // ── Resolution Summary ──────────────────────────────────────────────

    private static void RenderResolutionSummary(IContainer container, ArAnalysisReportDto r)
    {
        // A null resolution summary drops the section.
        var rs = r.ResolutionSummary;
        if (rs == null) return;

        // One row per validation step; a step without a summary still gets a row of "—" cells.
        var rows = new[]
        {
            (Step: "Data Validation", Summary: rs.DataValidation),
            (Step: "Claim Integrity", Summary: rs.ClaimIntegrity),
            (Step: "Payer Validation", Summary: rs.Payer),
            (Step: "Plan Validation", Summary: rs.Plan),
            (Step: "Provider Participation", Summary: rs.ProviderParticipation),
        };

        // Skip the entire section if the session has no resolution data at all.
        if (rows.All(x => x.Summary == null)) return;

        container.Column(col =>
        {
            Section(col, "Resolution Summary", inner =>
            {
                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Validation Step");
                    HeaderCellRight(table, "Analyzed");
                    HeaderCellRight(table, "Pending");
                    HeaderCellRight(table, "Resolved");
                    HeaderCellRight(table, "Excluded");
                    HeaderCellRight(table, "Proceeding");

                    var i = 0;
                    foreach (var row in rows)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, row.Step);
                        // A step without a summary still adds six cells, the label plus five
                        // dashes, so later rows stay aligned in the six-column grid.
                        if (row.Summary != null)
                        {
                            CellRightBg(table, bg, row.Summary.ClaimsAnalyzed.ToString("N0", CultureInfo.InvariantCulture));
                            CellRightBg(table, bg, row.Summary.ClaimsPending.ToString("N0", CultureInfo.InvariantCulture));
                            CellRightBg(table, bg, row.Summary.ClaimsResolved.ToString("N0", CultureInfo.InvariantCulture));
                            CellRightBg(table, bg, row.Summary.ClaimsExcluded.ToString("N0", CultureInfo.InvariantCulture));
                            CellRightBg(table, bg, row.Summary.ClaimsProceeding.ToString("N0", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            CellRightBg(table, bg, "—");
                            CellRightBg(table, bg, "—");
                            CellRightBg(table, bg, "—");
                            CellRightBg(table, bg, "—");
                            CellRightBg(table, bg, "—");
                        }
                    }
                });
            });
        });
    }

    // ── Denial Classification ──

    private static void RenderDenialClassification(
        IContainer container,
        IReadOnlyList<ArAnalysisClaimDetail> claims,
        IReadOnlyList<ArAnalysisClaimLineDetail> lines)
    {
        // 8 buckets (7 categories + "(none)"); every bucket is shown even when a session has zero rows
        // in it, so the report layout is identical across runs.
        var buckets = new[]
        {
            ("Unpaid", NoPayDenialCategory.FullOutstanding),
            ("Denied & Adjusted-Off", NoPayDenialCategory.FullyDenied),
            ("Denied & Transferred to PR", NoPayDenialCategory.PatientResponsibility),
            ("Denied & Written-Off", NoPayDenialCategory.Contractual),
            ("Finalized", NoPayDenialCategory.Adjusted),
            ("Partially Paid", NoPayDenialCategory.Paid),
            ("Mixed Adjudicated", NoPayDenialCategory.Mixed),
            ("(none / unclassified)", NoPayDenialCategory.NotApplicable),
        };

        // The section is always drawn; with no claims or lines it shows eight rows of zeros.
        container.Column(col =>
        {
            Section(col, "Denial Classification", inner =>
            {
                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Category");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Billed");
                    HeaderCellRight(table, "Paid");
                    HeaderCellRight(table, "Underpayment");
                    HeaderCellRight(table, "Lines");

                    var i = 0;
                    foreach (var (label, cat) in buckets)
                    {
                        // Claims are filtered once per bucket, so the work grows with buckets
                        // times claims. A claim whose category matches none of the eight values is
                        // counted in no row.
                        var catClaims = claims.Where(d => d.NoPayDenialCategory == cat).ToList();
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, label);
                        CellRightBg(table, bg, catClaims.Count.ToString("N0", CultureInfo.InvariantCulture));
                        // The sums are decimals, so the totals carry no binary floating-point
                        // rounding. An empty bucket sums to zero and prints $0.00.
                        CellRightBg(table, bg, Fmt(catClaims.Sum(d => d.TotalBilledAmount)));
                        CellRightBg(table, bg, Fmt(catClaims.Sum(d => d.TotalInsurancePayment)));
                        CellRightBg(table, bg, Fmt(catClaims.Sum(d => d.ClaimUnderpayment)));
                        // The Lines column counts CPT lines by each line's own category, not by
                        // the lines belonging to this bucket's claims. A claim and its lines can
                        // therefore land in different rows.
                        CellRightBg(table, bg,
                            lines.Count(l => l.NoPayDenialCategory == cat).ToString("N0", CultureInfo.InvariantCulture));
                    }
                });
            });
        });
    }

    // ── Recovery Tier Breakdown ──

    private static void RenderRecoveryTierBreakdown(
        IContainer container,
        ArAnalysisReportDto r,
        IReadOnlyList<ArAnalysisClaimDetail> claims)
    {
        // HCR drives the adjusted revenue. The four age tiers are computed from each claim's DateOfService
        // relative to the session UploadedAt date; claims are bucketed at the claim level.
        var hcrPct = r.RecoveryProjectionSummary.HistoricalCollectionRatePct ?? 0m;
        // A null, zero or negative rate becomes a factor of 0, which makes every adjusted revenue
        // zero. Otherwise the percent is scaled to a fraction, so 85 becomes 0.85.
        var hcr = hcrPct > 0m ? hcrPct / 100m : 0m;
        // Ages are measured from the UTC calendar date of the upload, with the time of day
        // dropped.
        var uploadDate = r.AnalysisSummary.UploadedAt.UtcDateTime.Date;

        // Tier bounds must stay contiguous so a claim counts in at most one tier. The last tier
        // starts after 3 years, and int.MaxValue leaves it open-ended.
        var tiers = new (string label, int minYears, int maxYears, decimal feePct)[]
        {
            ("Up to 1 year", 0, 1, 0.20m),
            ("1 to 2 years", 1, 2, 0.30m),
            ("2 to 3 years", 2, 3, 0.40m),
            ("3+ years", 3, int.MaxValue, 0.50m),
        };

        // The running totals collect across tiers for the closing totals row. Claims that fall
        // into no tier are absent from every total, so totalCount can be smaller than the number
        // of claims.
        decimal totalUnderpay = 0m, totalMax = 0m, totalAdj = 0m;
        int totalCount = 0;
        var tierRows = new List<(string label, decimal feePct, int count,
            decimal underpayment, decimal maxRevenue, decimal adjRevenue)>();

        // Each tier rescans every claim and parses its date of service again, so the work grows
        // with tiers times claims.
        foreach (var (label, lo, hi, feePct) in tiers)
        {
            var tierClaims = claims.Where(d =>
            {
                // DateTime.TryParse follows the current culture's date rules. A null or
                // unparseable date of service leaves the claim out of every tier.
                if (!DateTime.TryParse(d.DateOfService, out var dos)) return false;
                // The day count is divided by 365.25 to average out leap years. For example, 400
                // days before upload gives about 1.095 years. That fails the first tier (at most
                // 1) and passes the second (above 1, at most 2).
                var years = (uploadDate - dos.Date).TotalDays / 365.25;
                // The lower bound is exclusive, except 0 for the first tier, and the upper
                // inclusive. A claim dated on the upload day (0 years) or exactly 1.0 years before
                // it lands in "Up to 1 year", while one dated after it (negative years) falls in
                // no tier.
                return (lo == 0 ? years >= 0 : years > lo) && years <= hi;
            }).ToList();

            var underpayment = tierClaims.Sum(d => d.ClaimUnderpayment);
            // Worked example: a $1,000 tier underpayment in "2 to 3 years" gives a max revenue of
            // 1,000 × 0.40 = $400. With a collection factor of 0.85, the adjusted revenue is 400 ×
            // 0.85 = $340.
            var maxRevenue = underpayment * feePct;
            var adjRevenue = maxRevenue * hcr;

            totalUnderpay += underpayment;
            totalMax += maxRevenue;
            totalAdj += adjRevenue;
            totalCount += tierClaims.Count;

            // Rows are kept in tier order, so the table prints from the youngest tier to the
            // oldest.
            tierRows.Add((label, feePct, tierClaims.Count, underpayment, maxRevenue, adjRevenue));
        }

        container.Column(col =>
        {
            Section(col, "Recovery Tier Breakdown (v3 §10)", inner =>
            {
                inner.Item().Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Age Tier");
                    HeaderCellRight(table, "Fee %");
                    HeaderCellRight(table, "Claims");
                    HeaderCellRight(table, "Tier Underpayment");
                    HeaderCellRight(table, "Tier Max Revenue");
                    HeaderCellRight(table, "Tier Adjusted Revenue");

                    var i = 0;
                    foreach (var (label, feePct, count, underpay, max, adj) in tierRows)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        CellBg(table, bg, label);
                        // Fee fractions are scaled for display: 0.20 × 100 prints as "20%".
                        CellRightBg(table, bg, $"{feePct * 100:F0}%");
                        CellRightBg(table, bg, count.ToString("N0", CultureInfo.InvariantCulture));
                        CellRightBg(table, bg, Fmt(underpay));
                        CellRightBg(table, bg, Fmt(max));
                        CellRightBg(table, bg, Fmt(adj));
                    }

                    // Totals row — bold blue text indicates the rollup line.
                    TotalCell(table, "Total");
                    // The totals row must also fill six cells. The fee column has no total, so it
                    // shows "—".
                    TotalCellRight(table, "—");
                    TotalCellRight(table, totalCount.ToString("N0", CultureInfo.InvariantCulture));
                    TotalCellRight(table, Fmt(totalUnderpay));
                    TotalCellRight(table, Fmt(totalMax));
                    TotalCellRight(table, Fmt(totalAdj));
                });

                // The footnote prints hcrPct, which is 0 when the rate is missing. In that case
                // the text reads 0.00% rather than a dash.
                inner.Item().PaddingTop(2).Text(
                        $"Historical Collection Ratio (3-year rolling): {hcrPct:F2}%")
                    .FontSize(8).FontColor(MutedText).Italic();
            });
        });
    }

    // ── Claim Details (flat per-claim table) ──

    private static void RenderClaimDetailsTable(
        IContainer container,
        IReadOnlyList<ArAnalysisClaimDetail> claims)
    {
        // Flat per-claim extract mirroring the Excel Claim Details sheet, so the PDF can serve as a
        // self-contained extract for printing or auditing.
        //
        // 24 columns in 2 bands:
        //   Band 1 — Claim identity & financial (9):
        //     Client Claim ID, DOS, Payer, Plan, Rendering Provider, Lines, Billed, Paid, Allowed
        //
        //   Band 2 — Valuation & computed (15):
        //     Payer Entity Type, Plan Category, Commercial Sub Category, Service Type,
        //     MER Applicable, Claim MER FS, Claim MER Allowed, Claim MER OON, Claim Underpayment,
        //     Underbilled, Underbilled Amount, NoPay/Denial Category, Priority Tier,
        //     Contingency %, Contingency $

        if (claims.Count == 0) return;

        // The claim count in the title is formatted with N0 under the current culture.
        container.Column(col =>
        {
            Section(col, $"Claim Details ({claims.Count:N0} claims)", inner =>
            {
                inner.Item().Text(
                        "All 24 columns from the Excel Claim Details sheet — table auto-flows across pages.")
                    .FontSize(7).FontColor(MutedText).Italic();

                // Every claim row must add exactly 24 cells, in the same order as the column
                // definitions and header calls. Otherwise values shift into the wrong columns and
                // wrap into later rows.
                inner.Item().PaddingTop(2).Table(table =>
                {
                    // Tighter relative weights than other sections to fit the page width.
                    // Numeric/ID columns are narrow; free-text name columns get more space.
                    table.ColumnsDefinition(cd =>
                    {
                        // Band 1 — claim identity & financial (9 cols)
                        cd.RelativeColumn(1.6f); // Client Claim ID
                        cd.RelativeColumn(1.1f); // DOS
                        cd.RelativeColumn(1.5f); // Payer
                        cd.RelativeColumn(1.5f); // Plan
                        cd.RelativeColumn(1.5f); // Rendering Provider
                        cd.RelativeColumn(0.6f); // Lines (numeric)
                        cd.RelativeColumn(1.2f); // Billed
                        cd.RelativeColumn(1.2f); // Paid
                        cd.RelativeColumn(1.2f); // Allowed
                        // Band 2 — valuation & computed (15 cols)
                        cd.RelativeColumn(1.1f); // Payer Entity Type
                        cd.RelativeColumn(1.1f); // Plan Category
                        cd.RelativeColumn(1.1f); // Commercial Sub
                        cd.RelativeColumn(1.1f); // Service Type
                        cd.RelativeColumn(0.7f); // MER Applicable (Yes/No)
                        cd.RelativeColumn(1.2f); // Claim MER FS
                        cd.RelativeColumn(1.2f); // Claim MER Allowed
                        cd.RelativeColumn(1.2f); // Claim MER OON (may be blank)
                        cd.RelativeColumn(1.2f); // Claim Underpayment
                        cd.RelativeColumn(0.7f); // Underbilled
                        cd.RelativeColumn(1.2f); // Underbilled Amount
                        cd.RelativeColumn(1.3f); // NoPay/Denial Category
                        cd.RelativeColumn(0.9f); // Priority Tier
                        cd.RelativeColumn(0.8f); // Contingency %
                        cd.RelativeColumn(1.2f); // Contingency $
                    });

                    // Text columns use the left-aligned HeaderCell and numeric columns use
                    // HeaderCellRight, matching the alignment of the data cells below. Some header
                    // labels are shorter than the column names in the comments above.
                    HeaderCell(table, "Claim ID");
                    HeaderCell(table, "DOS");
                    HeaderCell(table, "Payer");
                    HeaderCell(table, "Plan");
                    HeaderCell(table, "Rendering Provider");
                    HeaderCellRight(table, "Lines");
                    HeaderCellRight(table, "Billed");
                    HeaderCellRight(table, "Paid");
                    HeaderCellRight(table, "Allowed");

                    HeaderCell(table, "Payer Entity");
                    HeaderCell(table, "Plan Category");
                    HeaderCell(table, "Commercial Sub");
                    HeaderCell(table, "Service Type");
                    HeaderCell(table, "MER Applicable");
                    HeaderCellRight(table, "Claim MER FS");
                    HeaderCellRight(table, "Claim MER Allowed");
                    HeaderCellRight(table, "Claim MER OON");
                    HeaderCellRight(table, "Claim Underpayment");
                    HeaderCell(table, "Underbilled");
                    HeaderCellRight(table, "Underbilled Amount");
                    HeaderCell(table, "NoPay/Denial");
                    HeaderCell(table, "Priority");
                    HeaderCellRight(table, "Contingency %");
                    HeaderCellRight(table, "Contingency $");

                    var i = 0;
                    foreach (var c in claims)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;

                        // Band 1 — identity & financial
                        TinyCellBg(table, bg, c.ClientClaimId ?? "");
                        // DateOfService is printed as stored text, not reformatted, so it appears
                        // even when the tier breakdown could not parse it.
                        TinyCellBg(table, bg, c.DateOfService ?? "");
                        TinyCellBg(table, bg, c.PayerName ?? "");
                        TinyCellBg(table, bg, c.PlanName ?? "");
                        TinyCellBg(table, bg, c.RenderingProviderName ?? "");
                        TinyCellRightBg(table, bg, c.ServiceLineCount.ToString("N0", CultureInfo.InvariantCulture));
                        TinyCellRightBg(table, bg, Fmt(c.TotalBilledAmount));
                        TinyCellRightBg(table, bg, Fmt(c.TotalInsurancePayment));
                        // The allowed amount is nullable and prints "—" when missing, while Billed
                        // and Paid always print a currency value.
                        TinyCellRightBg(table, bg, FmtNullable(c.TotalAllowedAmount));

                        // Band 2 — valuation & computed
                        TinyCellBg(table, bg, c.PayerEntityType ?? "");
                        TinyCellBg(table, bg, c.PlanCategory ?? "");
                        TinyCellBg(table, bg, c.CommercialSubCategory ?? "");
                        TinyCellBg(table, bg, c.ServiceType ?? "");
                        // Boolean flags print as "Yes" or "No".
                        TinyCellBg(table, bg, c.IsMerApplicable ? "Yes" : "No");
                        TinyCellRightBg(table, bg, Fmt(c.ClaimMerFs));
                        // ClaimMerOonAdjusted is nullable; a missing value shows as "—".
                        TinyCellRightBg(table, bg, Fmt(c.ClaimMerAllowed));
                        TinyCellRightBg(table, bg, c.ClaimMerOonAdjusted.HasValue ? Fmt(c.ClaimMerOonAdjusted.Value) : "—");
                        TinyCellRightBg(table, bg, Fmt(c.ClaimUnderpayment));
                        TinyCellBg(table, bg, c.IsUnderbilled ? "Yes" : "No");
                        TinyCellRightBg(table, bg, Fmt(c.UnderbilledAmount));
                        // Enum names print verbatim, for example "FullyDenied", not the
                        // friendly labels used in the denial tables.
                        TinyCellBg(table, bg, c.NoPayDenialCategory.ToString());
                        TinyCellBg(table, bg, c.PriorityTier ?? "");
                        // ContingencyFeePct is a fraction scaled by 100 and shown with two
                        // decimals, so 0.25 prints as "25.00%".
                        TinyCellRightBg(table, bg, $"{c.ContingencyFeePct * 100m:F2}%");
                        TinyCellRightBg(table, bg, Fmt(c.ContingencyFeeAmount));
                    }
                });
            });
        });
    }

    // ── Claim Line Item Details (flat per-CPT-line table) ──

    private static void RenderCptLineDetailsTable(
        IContainer container,
        IReadOnlyList<ArAnalysisClaimLineDetail> lines)
    {
        // Each row = one CPT line, including the fee-schedule percentile lookup results per line.
        //
        // 25 columns:
        //   Band 1 — Identity & billed:     7  (Claim ID, CPT, Mods, Units, Billed, Paid, Allowed)
        //   Band 2 — Patient/adjustment:    3  (PR, Adjustment, Fee Sched Code)
        //   Band 3 — Valuation & MER:       3  (CPT MER FS, CPT MER Allowed, CPT MER OON)
        //   Band 4 — Fee-sched percentiles: 8  (FS 50th, 60th, 70th, 75th, 80th, 85th, 90th, 95th)
        //   Band 5 — Underpayment totals:   4  (Underpayment FS, Underpayment Allowed, Underpayment OON, NoPay/Denial)

        if (lines.Count == 0) return;

        // The line count in the title is formatted with N0 under the current culture.
        container.Column(col =>
        {
            Section(col, $"CPT Line Details ({lines.Count:N0} lines)", inner =>
            {
                inner.Item().Text(
                        "All 25 columns from the Excel CPT Line Details sheet — table auto-flows across pages.")
                    .FontSize(7).FontColor(MutedText).Italic();

                // Every line row must add exactly 25 cells in definition order. The header calls
                // and the row loop follow the same five bands, so a column added to one place must
                // be added to all three.
                inner.Item().PaddingTop(2).Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        // Band 1 — identity & billed (7 cols)
                        cd.RelativeColumn(1.5f); // Claim ID
                        cd.RelativeColumn(0.8f); // CPT
                        cd.RelativeColumn(0.9f); // Mods
                        cd.RelativeColumn(0.6f); // Units
                        cd.RelativeColumn(1.1f); // Billed
                        cd.RelativeColumn(1.1f); // Paid
                        cd.RelativeColumn(1.1f); // Allowed
                        // Band 2 — patient/adjustment (3 cols)
                        cd.RelativeColumn(1.1f); // PR
                        cd.RelativeColumn(1.1f); // Adjustment
                        cd.RelativeColumn(0.9f); // Fee Sched Code
                        // Band 3 — valuation & MER (3 cols)
                        cd.RelativeColumn(1.1f); // CPT MER FS
                        cd.RelativeColumn(1.1f); // CPT MER Allowed
                        cd.RelativeColumn(1.1f); // CPT MER OON
                        // Band 4 — fee-schedule percentiles (8 cols)
                        cd.RelativeColumn(1.0f); // FS 50th
                        cd.RelativeColumn(1.0f); // FS 60th
                        cd.RelativeColumn(1.0f); // FS 70th
                        cd.RelativeColumn(1.0f); // FS 75th
                        cd.RelativeColumn(1.0f); // FS 80th
                        cd.RelativeColumn(1.0f); // FS 85th
                        cd.RelativeColumn(1.0f); // FS 90th
                        cd.RelativeColumn(1.0f); // FS 95th
                        // Band 5 — underpayment totals (4 cols)
                        cd.RelativeColumn(1.1f); // Underpayment FS
                        cd.RelativeColumn(1.1f); // Underpayment Allowed
                        cd.RelativeColumn(1.1f); // Underpayment OON
                        cd.RelativeColumn(1.2f); // NoPay/Denial
                    });

                    // Band 1 — identity & billed
                    HeaderCell(table, "Claim ID");
                    HeaderCell(table, "CPT");
                    HeaderCell(table, "Mods");
                    HeaderCellRight(table, "Units");
                    HeaderCellRight(table, "Billed");
                    HeaderCellRight(table, "Paid");
                    HeaderCellRight(table, "Allowed");
                    // Band 2 — patient/adjustment
                    HeaderCellRight(table, "PR");
                    HeaderCellRight(table, "Adjustment");
                    HeaderCell(table, "Fee Schedule");
                    // Band 3 — valuation & MER
                    HeaderCellRight(table, "CPT MER FS");
                    HeaderCellRight(table, "CPT MER Allowed");
                    HeaderCellRight(table, "CPT MER OON");
                    // Band 4 — fee-schedule percentiles
                    HeaderCellRight(table, "MER FS 50th");
                    HeaderCellRight(table, "MER FS 60th");
                    HeaderCellRight(table, "MER FS 70th");
                    HeaderCellRight(table, "MER FS 75th");
                    HeaderCellRight(table, "MER FS 80th");
                    HeaderCellRight(table, "MER FS 85th");
                    HeaderCellRight(table, "MER FS 90th");
                    HeaderCellRight(table, "MER FS 95th");
                    // Band 5 — underpayment totals
                    HeaderCellRight(table, "Underpayment FS");
                    HeaderCellRight(table, "Underpayment Allowed");
                    HeaderCellRight(table, "Underpayment OON");
                    HeaderCell(table, "NoPay/Denial");

                    var i = 0;
                    foreach (var l in lines)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;

                        // Band 1 — identity & billed
                        TinyCellBg(table, bg, l.ClaimDetail?.ClientClaimId ?? "");
                        TinyCellBg(table, bg, l.CptHcpcs ?? "");
                        TinyCellBg(table, bg, l.Modifiers ?? "");
                        TinyCellRightBg(table, bg, l.Units.ToString("N0", CultureInfo.InvariantCulture));
                        TinyCellRightBg(table, bg, Fmt(l.BilledAmount));
                        TinyCellRightBg(table, bg, Fmt(l.PaidAmount));
                        // The allowed amount, patient responsibility and adjustment are nullable
                        // and print "—" when absent. Billed and paid always print a currency
                        // amount.
                        TinyCellRightBg(table, bg, FmtNullable(l.AllowedAmount));

                        // Band 2 — patient/adjustment
                        TinyCellRightBg(table, bg, FmtNullable(l.PatientResponsibility));
                        TinyCellRightBg(table, bg, FmtNullable(l.AdjustmentAmount));
                        TinyCellBg(table, bg, l.FeeScheduleCode ?? "");

                        // Band 3 — valuation & MER
                        TinyCellRightBg(table, bg, Fmt(l.CptMerFs));
                        // CptMerOonAdjusted is nullable; a missing value shows as "—".
                        TinyCellRightBg(table, bg, Fmt(l.CptMerAllowed));
                        TinyCellRightBg(table, bg, l.CptMerOonAdjusted.HasValue ? Fmt(l.CptMerOonAdjusted.Value) : "—");

                        // Band 4 — fee-schedule percentiles (snapshot per line — basis of underpayment calcs).
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs50th));
                        // Each percentile column prints "—" when that percentile was not recorded
                        // for the line.
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs60th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs70th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs75th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs80th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs85th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs90th));
                        TinyCellRightBg(table, bg, FmtNullable(l.CptMerFs95th));

                        // Band 5 — underpayment totals (nullable for OON)
                        TinyCellRightBg(table, bg, Fmt(l.CptUnderpaymentFs));
                        TinyCellRightBg(table, bg, Fmt(l.CptUnderpaymentAllowed));
                        // The OON underpayment prints "—" when null instead of $0.00, matching the
                        // OON value column.
                        TinyCellRightBg(table, bg, l.CptUnderpaymentOon.HasValue ? Fmt(l.CptUnderpaymentOon.Value) : "—");
                        // The category prints as the raw enum name, as in the claim table.
                        TinyCellBg(table, bg, l.NoPayDenialCategory.ToString());
                    }
                });
            });
        });
    }

    // ── Calculation Diagnostics (skip log) ──────────────────────────────

    private static void RenderCalculationDiagnostics(IContainer container, IReadOnlyList<ArMerSkipLog> skipLogs)
    {
        // Always render this section — the empty state explicitly confirms the calc ran clean.
        container.Column(col =>
        {
            // The event count is part of the title, so an empty log shows "(0 skip events)".
            Section(col, $"Calculation Diagnostics ({skipLogs.Count:N0} skip events)", inner =>
            {
                if (skipLogs.Count == 0)
                {
                    inner.Item().Padding(6).Text(
                            "No skip events recorded — every claim/CPT line was priced successfully.")
                        .FontSize(9).SemiBold().FontColor("#10B981");
                    // This return exits only the body lambda. The band is already drawn, so an
                    // empty log shows the band and the green message.
                    return;
                }

                inner.Item().Text(
                        "Each skip event names the config gap that prevented a fee being applied. Full diagnostic data is in the Excel export.")
                    .FontSize(7).FontColor(MutedText).Italic();

                inner.Item().PaddingTop(2).Table(table =>
                {
                    table.ColumnsDefinition(cd =>
                    {
                        // The five weights total 8.5, so the Reason column gets about 29% of the
                        // width.
                        cd.RelativeColumn(2.5f);
                        cd.RelativeColumn(2);
                        cd.RelativeColumn(1.5f);
                        cd.RelativeColumn(1.5f);
                        cd.RelativeColumn(1);
                    });

                    HeaderCell(table, "Reason");
                    HeaderCell(table, "Impact");
                    HeaderCell(table, "Client Claim ID");
                    HeaderCell(table, "CPT");
                    HeaderCell(table, "Modifiers");

                    var i = 0;
                    foreach (var s in skipLogs)
                    {
                        var bg = (i++ & 1) == 0 ? "#FFFFFF" : ZebraBg;
                        // Reason and Impact print their enum names. Because the query sorted by
                        // Reason, rows with the same reason sit together.
                        CellBg(table, bg, s.Reason.ToString());
                        CellBg(table, bg, s.Impact.ToString());
                        CellBg(table, bg, s.ClientClaimId ?? "");
                        CellBg(table, bg, s.CptHcpcs ?? "");
                        CellBg(table, bg, s.Modifiers ?? "");
                    }
                });
            });
        });
    }

    // ── Table helpers ────────────────────────────────────────────────────────

    private static void HeaderCell(TableDescriptor t, string text) =>
        t.Cell().Background(TableHeaderBg).BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(4)
            .Text(text).FontSize(8).Bold().FontColor(AccentBlue);

    /// <summary>
    /// Same as HeaderCell but right-aligned, so header text lines up with the numeric values drawn
    /// by CellRightBg.
    /// </summary>
    private static void HeaderCellRight(TableDescriptor t, string text) =>
        t.Cell().Background(TableHeaderBg).BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(4)
            .AlignRight().Text(text).FontSize(8).Bold().FontColor(AccentBlue);

    /// <summary>
    /// The standard body cell. The caller supplies the zebra background, and a 0.25-point bottom
    /// rule separates rows.
    /// </summary>
    private static void CellBg(TableDescriptor t, string bg, string text) =>
        t.Cell().Background(bg).BorderBottom(0.25f).BorderColor("#E2E8F0").Padding(3)
            .Text(text).FontSize(8);

    /// <summary>
    /// Right-aligned body cell for counts, amounts and percentages in the standard-size tables.
    /// </summary>
    private static void CellRightBg(TableDescriptor t, string bg, string text) =>
        t.Cell().Background(bg).BorderBottom(0.25f).BorderColor("#E2E8F0").Padding(3)
            .AlignRight().Text(text).FontSize(8);

    // Tinier variants for the wide Claim Details and CPT Line Details tables — 6.5pt font and
    // 2pt padding so all columns fit on an A3 page.
    private static void TinyCellBg(TableDescriptor t, string bg, string text) =>
        t.Cell().Background(bg).BorderBottom(0.25f).BorderColor("#E2E8F0").Padding(2)
            .Text(text).FontSize(6.5f);

    /// <summary>
    /// Right-aligned tiny cell for the amounts and counts in the two wide detail tables.
    /// </summary>
    private static void TinyCellRightBg(TableDescriptor t, string bg, string text) =>
        t.Cell().Background(bg).BorderBottom(0.25f).BorderColor("#E2E8F0").Padding(2)
            .AlignRight().Text(text).FontSize(6.5f);

    /// <summary>
    /// Totals cells use a light blue fill and a 0.75-point accent rule on top to set them apart
    /// from the data rows. Only the tier breakdown uses them.
    /// </summary>
    private static void TotalCell(TableDescriptor t, string text) =>
        t.Cell().Background("#E8F1FB").BorderTop(0.75f).BorderColor(AccentBlue).Padding(3)
            .Text(text).FontSize(8).Bold().FontColor(AccentBlue);

    private static void TotalCellRight(TableDescriptor t, string text) =>
        t.Cell().Background("#E8F1FB").BorderTop(0.75f).BorderColor(AccentBlue).Padding(3)
            .AlignRight().Text(text).FontSize(8).Bold().FontColor(AccentBlue);

    /// <summary>
    /// Currency formatting is pinned to en-US, so the output does not depend on the server culture:
    /// 1234.5 becomes "$1,234.50".
    /// </summary>
    private static string Fmt(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Format a nullable decimal monetary value — returns "—" (em-dash) when null so the
    /// PDF shows a clean placeholder rather than a misleading "$0.00".
    /// </summary>
    private static string FmtNullable(decimal? value) =>
        value.HasValue ? Fmt(value.Value) : "—";

    // Palette
    private const string AccentBlue = "#0066CC";       // report title, table header text
    private const string SectionBandColor = "#1F3A5F"; // section header background band
    /// <summary>
    /// Used for labels, captions, the footer and other secondary text throughout the report.
    /// </summary>
    private const string MutedText = "#64748B";
    private const string BodyText = "#1F2937";
    private const string TableHeaderBg = "#F1F5F9";
    private const string ZebraBg = "#FAFBFD";
    private const string NoteBg = "#FEF3C7";
    private const string NoteText = "#92400E";
}
