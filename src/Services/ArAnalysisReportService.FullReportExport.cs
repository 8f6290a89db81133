/*
 * Builds the full AR analysis Excel export for one completed session, plus JSON and
 * worksheet-writing helpers for the service. ExportFullReportAsync loads the session, its claim
 * details and their line details without change tracking. It writes a denial classification sheet
 * and a recovery tier sheet with ClosedXML, then returns the workbook bytes in a stream with a
 * file name built from the session name and id. The JSON parse helpers turn stored JSON text into
 * DTO lists and return empty, zeroed or null results on blank or malformed input instead of
 * throwing. The styling helpers write at a given row index and either return or advance the next
 * free row, so callers can stack sections down a sheet.
 */
using System.Text.Json;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class ArAnalysisReportService : IArAnalysisReportService
{
    /// <summary>
    /// Keeps entry order and maps each entry to a DTO carrying only the priority label and amount,
    /// with the other three numeric fields set to zero. A null priority becomes an empty string.
    /// Blank text, a null or empty array, and any deserialization exception all yield the same
    /// three zeroed rows High, Mid and Low, so the result is never empty.
    /// </summary>
    private static IReadOnlyList<UnderpaymentByPriorityDto> ParseUnderpaymentByPriorityJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new[]
            {
                new UnderpaymentByPriorityDto("High", 0m, 0, 0m, 0m),
                new UnderpaymentByPriorityDto("Mid", 0m, 0, 0m, 0m),
                new UnderpaymentByPriorityDto("Low", 0m, 0, 0m, 0m),
            };
        }
        try
        {
            // No options are passed, so JSON property names must match the entry type's names
            // exactly in case, unlike ParseResolutionSummaryJson.
            var raw = JsonSerializer.Deserialize<List<PriorityAmountEntry>>(json);
            if (raw == null || raw.Count == 0)
                return new[]
                {
                    new UnderpaymentByPriorityDto("High", 0m, 0, 0m, 0m),
                    new UnderpaymentByPriorityDto("Mid", 0m, 0, 0m, 0m),
                    new UnderpaymentByPriorityDto("Low", 0m, 0, 0m, 0m),
                };
            return raw.Select(e => new UnderpaymentByPriorityDto(e.Priority ?? "", e.Amount, 0, 0m, 0m)).ToList();
        }
        catch
        {
            return new[]
            {
                new UnderpaymentByPriorityDto("High", 0m, 0, 0m, 0m),
                new UnderpaymentByPriorityDto("Mid", 0m, 0, 0m, 0m),
                new UnderpaymentByPriorityDto("Low", 0m, 0, 0m, 0m),
            };
        }
    }

    /// <summary>
    /// Each entry keeps its category, count and layer, and the three money fields are zero. Blank,
    /// null or malformed input yields an empty list rather than an exception.
    /// </summary>
    private static IReadOnlyList<ClaimCategoryBreakdownDto> ParseClaimCategoryBreakdownJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<ClaimCategoryBreakdownDto>();
        try
        {
            var raw = JsonSerializer.Deserialize<List<CategoryCountEntry>>(json);
            if (raw == null) return Array.Empty<ClaimCategoryBreakdownDto>();
            return raw.Select(e => new ClaimCategoryBreakdownDto(e.Category ?? "", e.Count, e.Layer, 0m, 0m, 0m)).ToList();
        }
        catch { return Array.Empty<ClaimCategoryBreakdownDto>(); }
    }

    /// <summary>
    /// Each entry keeps its age band, fee percent and amount, and the last field is zero. Blank,
    /// null or malformed input yields an empty list.
    /// </summary>
    private static IReadOnlyList<ContingencyFeeByAgeDto> ParseContingencyFeeScheduleJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<ContingencyFeeByAgeDto>();
        try
        {
            var raw = JsonSerializer.Deserialize<List<ContingencyFeeEntry>>(json);
            if (raw == null) return Array.Empty<ContingencyFeeByAgeDto>();
            return raw.Select(e => new ContingencyFeeByAgeDto(e.AgeBand ?? "", e.FeePct, e.Amount, 0m)).ToList();
        }
        catch { return Array.Empty<ContingencyFeeByAgeDto>(); }
    }

    private static IReadOnlyList<string> ParsePmSourceFilesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<string>();
        try
        {
            var raw = JsonSerializer.Deserialize<List<PmFileEntry>>(json);
            // Entries with a null or empty file name are dropped rather than kept as empty
            // strings. A JSON literal null falls through to an empty list.
            return raw?.Select(x => x.FileName ?? "").Where(x => !string.IsNullOrEmpty(x)).ToList() ?? new List<string>();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Deserializes straight into the DTO with case-insensitive property names. It returns null for
    /// blank or malformed input, so callers must handle a missing summary.
    /// </summary>
    private static ResolutionSummaryDto? ParseResolutionSummaryJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<ResolutionSummaryDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }
    /// <summary>
    /// Throws InvalidOperationException when the session id matches no session. Both sheets are
    /// built only from rows read here, so the file reflects the database state at the time of the
    /// call.
    /// </summary>
    public async Task<ArAnalysisFileResponse> ExportFullReportAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session == null) throw new InvalidOperationException($"AR analysis session '{sessionId}' not found.");
        // Export is allowed only once the session has completed; otherwise it throws.
        if (session.SessionStatus != ArAnalysisSessionStatus.Completed)
            throw new InvalidOperationException(
                $"AR analysis session '{sessionId}' has not been health-scored or resolved yet. " +
                "Run /recalculate-eligibility followed by /health-score or /complete-resolution first.");

        // Line details are matched through their claim detail's session id, so they belong to the
        // same claims loaded on the next statement.
        var lineDetails = await GetLineDetailsForSessionAsync(sessionId, cancellationToken);
        var claimDetails = await _context.ArAnalysisClaimDetails
            .AsNoTracking()
            .Where(d => d.ArAnalysisSessionId == sessionId)
            .ToListAsync(cancellationToken);

        // The workbook is disposed when the method returns, so the response wraps a byte array
        // taken from it beforehand and not the workbook itself.
        using var workbook = new XLWorkbook();

        // Sheets appear as tabs in the order they are added, so Denial Classification is the first
        // tab.
        AddDenialClassificationSheet(workbook, claimDetails, lineDetails);
        AddRecoveryTierBreakdownSheet(workbook, claimDetails, session.UploadedAt, session.HistoricalCollectionRatePct);

        var bytes = workbook.ToByteArray();
        // Strips any directory and extension from the session name, so "Q3 claims.csv" becomes "Q3
        // claims" and then "Q3_claims" after sanitizing. A null session name falls back to "case".
        var baseName = Path.GetFileNameWithoutExtension(session.SessionName) ?? session.SessionName ?? "case";
        // The N format writes the session Guid as 32 hex digits without hyphens, which keeps names
        // distinct across sessions that share a name.
        var fileName = $"AR_Analysis_Report_{SanitizeForFileName(baseName)}_{sessionId:N}.xlsx";
        return new ArAnalysisFileResponse(
            new MemoryStream(bytes),
            fileName,
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Replaces characters that are invalid in file names, and whitespace, with underscores.
    /// </summary>
    private static string SanitizeForFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Maps character by character, so the length never changes; for example "a/b c" becomes
        // "a_b_c".
        return new string(name.Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
    }

    private async Task<List<ArAnalysisClaimLineDetail>> GetLineDetailsForSessionAsync(Guid sessionId, CancellationToken ct)
    {
        return await _context.ArAnalysisClaimLineDetails
            .AsNoTracking()
            .Where(l => l.ClaimDetail.ArAnalysisSessionId == sessionId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Merges columns 1 to 4 of the given row into one bold white heading on the band fill. It
    /// returns the next row index so the caller can continue below it.
    /// </summary>
    private static int WriteSectionBand(IXLWorksheet sheet, int row, string title)
    {
        sheet.Range(row, 1, row, 4).Merge();
        var cell = sheet.Cell(row, 1);
        cell.Value = title;
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = XLColor.White;
        cell.Style.Font.FontSize = 12;
        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(SectionBandBg);
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        sheet.Row(row).Height = 22;
        return row + 1;
    }

    /// <summary>
    /// Writes the label in column 1 and the value in column 2, then advances the caller's row
    /// through ref. The format flags are tested in the order currency, percent, integer, and only
    /// the first true one applies. Even rows get the zebra fill across columns 1 to 4.
    /// </summary>
    private static void WriteSummaryRow(IXLWorksheet sheet, ref int row, string label, object? value, bool isCurrency = false, bool isPercent = false, bool isInt = false)
    {
        var labelCell = sheet.Cell(row, 1);
        labelCell.Value = label;
        labelCell.Style.Font.Bold = false;
        labelCell.Style.Font.FontColor = XLColor.FromHtml("#1F2937");

        var valueCell = sheet.Cell(row, 2);
        // A null value shows a dash. Decimals and ints stay numeric so the number formats take
        // effect, and any other type is written as its text.
        valueCell.Value = value switch
        {
            null => "—",
            decimal d => d,
            int i => i,
            DateTimeOffset dto => dto.LocalDateTime,
            DateTime dt => dt,
            _ => value.ToString() ?? string.Empty,
        };
        valueCell.Style.Font.Bold = true;
        if (isCurrency) FormatCurrency(valueCell);
        else if (isPercent) valueCell.Style.NumberFormat.Format = PercentFormat;
        else if (isInt) FormatInteger(valueCell);
        if (row % 2 == 0) sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
        row++;
    }

    /// <summary>
    /// Writes headers from column 1 across but does not return or advance the row, so the caller
    /// must move to the next row itself.
    /// </summary>
    private static void WriteTableHeader(IXLWorksheet sheet, int row, IReadOnlyList<string> columns)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            var cell = sheet.Cell(row, i + 1);
            cell.Value = columns[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.FromHtml(AccentBlue);
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
            cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.BottomBorderColor = XLColor.FromHtml(BorderGrey);
        }
        sheet.Row(row).Height = 18;
    }

    /// <summary>
    /// Prefixes the heading with "Note: " and puts it and each bullet on its own merged, filled row
    /// over columns 1 to 4. It returns the index after one blank row; for example, a heading at row
    /// 10 with two bullets fills rows 10 to 12 and returns 14.
    /// </summary>
    private static int WriteNoteBlock(IXLWorksheet sheet, int row, string heading, params string[] bullets)
    {
        var headerCell = sheet.Cell(row, 1);
        headerCell.Value = "Note: " + heading;
        headerCell.Style.Font.Bold = true;
        headerCell.Style.Font.Italic = true;
        headerCell.Style.Font.FontColor = XLColor.FromHtml("#92400E");
        sheet.Range(row, 1, row, 4).Merge();
        sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
        row++;
        foreach (var b in bullets)
        {
            var cell = sheet.Cell(row, 1);
            cell.Value = b;
            cell.Style.Font.FontColor = XLColor.FromHtml("#92400E");
            sheet.Range(row, 1, row, 4).Merge();
            sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#FEF3C7");
            row++;
        }
        return row + 1;
    }

    /// <summary>
    /// The cell and range overloads apply the same currency format, so single values and blocks of
    /// values display alike.
    /// </summary>
    private static void FormatCurrency(IXLCell cell) => cell.Style.NumberFormat.Format = CurrencyFormat;

    private static void FormatCurrency(IXLRange range) => range.Style.NumberFormat.Format = CurrencyFormat;

    private static void FormatInteger(IXLCell cell) => cell.Style.NumberFormat.Format = IntegerFormat;

    /// <summary>
    /// Writes a header in row 1 and one row per category in the fixed order of the table below, in
    /// rows 2 to 9. Claim count and billed, paid and underpayment sums come from claims with that
    /// category. Line count uses each line's own category, not its claim's. Only claims whose
    /// category equals one of the eight listed values appear in any row.
    /// </summary>
    private static void AddDenialClassificationSheet(XLWorkbook workbook, List<ArAnalysisClaimDetail> claims, List<ArAnalysisClaimLineDetail> lines)
    {
        var sheet = workbook.Worksheets.Add("Denial Classification");
        var headers = new[] { "Denial Category", "Claim Count", "Claim Billed $", "Claim Paid $", "Claim Underpayment $", "Line Count" };
        for (var i = 0; i < headers.Length; i++)
        {
            var c = sheet.Cell(1, i + 1);
            c.Value = headers[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
        }
        // The trailing Unclassified bucket picks up claims with the
        // (none / unclassified) enum value (0).
        var rows = new (string Label, NoPayDenialCategory Cat)[]
        {
            ("Unpaid",                       NoPayDenialCategory.FullOutstanding),
            ("Denied & Adjusted-Off",        NoPayDenialCategory.FullyDenied),
            ("Denied & Transferred to PR",   NoPayDenialCategory.PatientResponsibility),
            ("Denied & Written-Off",         NoPayDenialCategory.Contractual),
            ("Finalized",                    NoPayDenialCategory.Adjusted),
            ("Partially Paid",               NoPayDenialCategory.Paid),
            ("Mixed Adjudicated",            NoPayDenialCategory.Mixed),
            ("(none / unclassified)",        NoPayDenialCategory.NotApplicable),
        };
        for (var i = 0; i < rows.Length; i++)
        {
            var (label, cat) = rows[i];
            var r = i + 2;
            var group = claims.Where(d => d.NoPayDenialCategory == cat).ToList();
            sheet.Cell(r, 1).Value = label;
            sheet.Cell(r, 2).Value = group.Count;
            FormatInteger(sheet.Cell(r, 2));
            sheet.Cell(r, 3).Value = group.Sum(d => d.TotalBilledAmount);
            FormatCurrency(sheet.Cell(r, 3));
            sheet.Cell(r, 4).Value = group.Sum(d => d.TotalInsurancePayment);
            FormatCurrency(sheet.Cell(r, 4));
            sheet.Cell(r, 5).Value = group.Sum(d => d.ClaimUnderpayment);
            FormatCurrency(sheet.Cell(r, 5));
            sheet.Cell(r, 6).Value = lines.Count(l => l.NoPayDenialCategory == cat);
            FormatInteger(sheet.Cell(r, 6));
            // Shades even rows, so data rows 2, 4, 6 and 8 get the zebra fill across all six
            // columns.
            if (r % 2 == 0) sheet.Range(r, 1, r, 6).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
        }
        // Autofits after every value is written so widths account for formatted numbers. Freezing
        // keeps the header row visible while scrolling.
        sheet.Columns().AdjustToContents();
        sheet.SheetView.FreezeRows(1);
    }

    /// <summary>
    /// Layout is a title in row 1, headers in row 3, tier rows 4 to 7, a total in row 8 and the
    /// collection ratio in row 10. For each age tier it sums the underpayment of claims falling in
    /// it. That sum times the tier fee gives max revenue, and max revenue times the historical
    /// collection ratio gives adjusted revenue.
    /// </summary>
    private static void AddRecoveryTierBreakdownSheet(XLWorkbook workbook, List<ArAnalysisClaimDetail> claims, DateTimeOffset uploadedAt, decimal? historicalCollectionRatePct)
    {
        var sheet = workbook.Worksheets.Add("Recovery Tier Breakdown");
        sheet.Cell(1, 1).Value = "v3 §10 Recovery Service Value Estimation — claims allocated to age tier by (Upload Date − Date of Service)";
        sheet.Cell(1, 1).Style.Font.Italic = true;

        var headers = new[]
        {
            "Age Tier",
            "Tier Contingency Fee %",
            "Claim Count",
            "Tier Underpayment (Max Recovery)",
            "Tier Max Recovery Service Revenue",
            "Tier Adjusted Recovery Service Revenue (× HCR)",
        };
        for (var i = 0; i < headers.Length; i++)
        {
            var c = sheet.Cell(3, i + 1);
            c.Value = headers[i];
            c.Style.Font.Bold = true;
            c.Style.Fill.BackgroundColor = XLColor.FromHtml(TableHeaderBg);
        }

        var tiers = new (string Label, int LowExcl, int HighIncl, decimal FeePct)[]
        {
            ("Up to 1 year", 0, 1, 0.20m),
            ("1 to 2 years", 1, 2, 0.30m),
            ("2 to 3 years", 2, 3, 0.40m),
            ("3+ years", 3, int.MaxValue, 0.50m),
        };

        // The rate is stored as a percentage, so 62.5 becomes 0.625. A missing rate gives 0, which
        // makes every adjusted revenue zero.
        var hcr = historicalCollectionRatePct.HasValue ? historicalCollectionRatePct.Value / 100m : 0m;
        // Ages are measured from the upload's UTC calendar date, so the time of day does not shift
        // a claim between tiers.
        var uploadDate = uploadedAt.UtcDateTime.Date;

        decimal totalUnder = 0m, totalMax = 0m, totalAdj = 0m;
        int totalCount = 0;
        for (var i = 0; i < tiers.Length; i++)
        {
            var (label, lo, hi, fee) = tiers[i];
            var group = claims.Where(d =>
            {
                // The date of service is text parsed with the current culture. Claims whose date
                // does not parse fall in no tier and are left out of the totals.
                if (!DateTime.TryParse(d.DateOfService, out var dos)) return false;
                // Uses 365.25 days per year. A gap of 365 days gives about 0.999 years (first
                // tier), 366 days gives about 1.002 (second tier), and 730 days gives about 1.999
                // (second tier).
                var ageYears = (uploadDate - dos.Date).TotalDays / 365.25;
                // Each tier is open at the bottom, except 0 for the first tier, and closed at the
                // top. A claim of exactly 1.0 years, or of zero (service on the upload date), goes
                // to "Up to 1 year". A claim aged less than zero matches no tier.
                return (lo == 0 ? ageYears >= 0 : ageYears > lo) && ageYears <= hi;
            }).ToList();
            var under = group.Sum(d => d.ClaimUnderpayment);
            // For example, an underpayment of 10,000 in the 2 to 3 year tier at 0.40 gives 4,000
            // max revenue. With a ratio of 0.625, the adjusted revenue is 2,500.
            var maxRev = under * fee;
            var adjRev = maxRev * hcr;
            totalUnder += under; totalMax += maxRev; totalAdj += adjRev; totalCount += group.Count;

            var r = i + 4;
            sheet.Cell(r, 1).Value = label;
            sheet.Cell(r, 2).Value = fee;
            sheet.Cell(r, 2).Style.NumberFormat.Format = "0%";
            sheet.Cell(r, 3).Value = group.Count;
            FormatInteger(sheet.Cell(r, 3));
            sheet.Cell(r, 4).Value = under;
            FormatCurrency(sheet.Cell(r, 4));
            sheet.Cell(r, 5).Value = maxRev;
            FormatCurrency(sheet.Cell(r, 5));
            sheet.Cell(r, 6).Value = adjRev;
            FormatCurrency(sheet.Cell(r, 6));
            if (r % 2 == 0) sheet.Range(r, 1, r, headers.Length).Style.Fill.BackgroundColor = XLColor.FromHtml(ZebraRowBg);
        }

        // With four tiers the total lands in row 8. The fee column is left blank there because a
        // sum of fees has no meaning.
        var totalRow = tiers.Length + 4;
        sheet.Cell(totalRow, 1).Value = "Total";
        sheet.Cell(totalRow, 1).Style.Font.Bold = true;
        sheet.Cell(totalRow, 3).Value = totalCount;
        FormatInteger(sheet.Cell(totalRow, 3));
        sheet.Cell(totalRow, 4).Value = totalUnder;
        FormatCurrency(sheet.Cell(totalRow, 4));
        sheet.Cell(totalRow, 5).Value = totalMax;
        FormatCurrency(sheet.Cell(totalRow, 5));
        sheet.Cell(totalRow, 6).Value = totalAdj;
        FormatCurrency(sheet.Cell(totalRow, 6));
        sheet.Range(totalRow, 1, totalRow, headers.Length).Style.Font.Bold = true;
        sheet.Range(totalRow, 1, totalRow, headers.Length).Style.Border.TopBorder = XLBorderStyleValues.Medium;

        sheet.Cell(totalRow + 2, 1).Value = "Historical Collection Ratio (3-year rolling, when available)";
        sheet.Cell(totalRow + 2, 1).Style.Font.Bold = true;
        // Repeats the conversion used for hcr and shows it with the percent format. A missing rate
        // displays as 0 rather than a dash.
        sheet.Cell(totalRow + 2, 2).Value = historicalCollectionRatePct.HasValue ? historicalCollectionRatePct.Value / 100m : 0m;
        sheet.Cell(totalRow + 2, 2).Style.NumberFormat.Format = PercentFormat;

        sheet.Columns().AdjustToContents();
        // Freezes the top three rows so the title, spacer row and headers stay visible while
        // scrolling.
        sheet.SheetView.FreezeRows(3);
    }
}
