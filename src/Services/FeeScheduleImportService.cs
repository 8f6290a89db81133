/*
 * Imports fee schedule lines from the first worksheet of an Excel workbook into an existing fee
 * schedule, and builds blank workbooks for each line layout. The import reads each row by
 * zero-based column positions that depend on the schedule's category and checks every row. If any
 * row fails, it rejects the whole file without saving. Valid rows are matched to the schedule's
 * stored lines by ZIP, CPT/HCPCS and modifier: matches are overwritten in place, the rest are
 * added, and one save writes both. Each template's column order matches the positions the import
 * reads for that layout.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public class FeeScheduleImportService : IFeeScheduleImportService
{
    private readonly IApplicationDbContext _context;

    public FeeScheduleImportService(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns success with the count of added plus updated lines, or failure with messages and
    /// nothing saved. Stored lines that are absent from the file are left as they are.
    /// </summary>
    public async Task<FeeScheduleLineImportResult> ImportLinesAsync(
        Guid feeScheduleId,
        Stream fileStream,
        string fileName,
        CancellationToken cancellationToken)
    {
        var errors = new List<string>();

        var schedule = await _context.FeeSchedules
            .Include(f => f.Lines)
            .FirstOrDefaultAsync(f => f.Id == feeScheduleId, cancellationToken);

        if (schedule == null)
        {
            return new FeeScheduleLineImportResult(false, 0, new[] { "Fee schedule not found." });
        }

        using var workbook = new XLWorkbook(fileStream);
        var ws = workbook.Worksheet(1);
        // The first row of the used range is treated as the header. RangeUsed is null when the
        // sheet has no used cells.
        var rows = ws.RangeUsed()?.Rows().Skip(1).ToList(); // Skip header
        if (rows == null)
        {
            return new FeeScheduleLineImportResult(false, 0, new[] { "No data found in worksheet." });
        }

        // UCR files put ZIP in the first column, which shifts CPT/HCPCS and modifier one column
        // right and puts the fee in the 50th percentile column. Other categories start with
        // CPT/HCPCS.
        var isUcr = schedule.Category == FeeScheduleCategory.Ucr;
        var seenKeys = new HashSet<string>();

        var linesToAdd = new List<FeeScheduleLine>();

        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i].WorksheetRow();
            // Messages assume the header is sheet row 1, so the first data row (i = 0) is reported
            // as Row 2.
            var excelRow = i + 2;

            string? zip = null;
            string? cptHcpcs = GetCellString(row, isUcr ? 1 : 0);

            if (isUcr)
            {
                zip = GetCellString(row, 0);
            }

            // Rows with no CPT/HCPCS code are skipped without an error, so blank rows in the range
            // are harmless.
            if (string.IsNullOrWhiteSpace(cptHcpcs))
            {
                continue;
            }

            var modifier = GetCellString(row, isUcr ? 2 : 1);
            var fee = GetCellDecimal(row, isUcr ? 4 : 2);
            // A missing, non-numeric or negative fee is recorded and the row is skipped. Scanning
            // continues, so all row errors come back together. Zero is accepted.
            if (fee is null or < 0)
            {
                errors.Add($"Row {excelRow}: Invalid Fee Amount.");
                continue;
            }

            // The key joins ZIP, code and modifier, with blanks as empty text. For example, ZIP
            // 90210, code 99213 and no modifier give "90210|99213|", and a non-UCR row with
            // modifier 25 gives "|99213|25". Comparison is case-sensitive.
            var key = $"{zip ?? ""}|{cptHcpcs.Trim()}|{(modifier ?? "").Trim()}";
            if (seenKeys.Contains(key))
            {
                errors.Add($"Row {excelRow}: Duplicate CPT/Modifier{(isUcr ? "/ZIP" : "")} combination. Re-upload with corrected file.");
                continue;
            }

            seenKeys.Add(key);

            // RV is at zero-based column 3 in every layout. Percentile fees are read only for UCR,
            // and the PC/TC indicator only for the Wc category, from column 4.
            var rv = GetCellDecimal(row, 3);
            var fee50 = isUcr ? GetCellDecimal(row, 4) : null;
            var fee60 = isUcr ? GetCellDecimal(row, 5) : null;
            var fee70 = isUcr ? GetCellDecimal(row, 6) : null;
            var fee75 = isUcr ? GetCellDecimal(row, 7) : null;
            var fee80 = isUcr ? GetCellDecimal(row, 8) : null;
            var fee85 = isUcr ? GetCellDecimal(row, 9) : null;
            var fee90 = isUcr ? GetCellDecimal(row, 10) : null;
            var fee95 = isUcr ? GetCellDecimal(row, 11) : null;
            var pctc = schedule.Category == FeeScheduleCategory.Wc ? GetPctc(GetCellString(row, 4)) : null;

            // For UCR the fee was read from the same column as fee50, so FeeAmount equals the 50th
            // percentile value.
            var line = new FeeScheduleLine
            {
                Id = Guid.NewGuid(),
                FeeScheduleId = feeScheduleId,
                Zip = string.IsNullOrWhiteSpace(zip) ? null : zip.Trim(),
                CptHcpcs = cptHcpcs.Trim(),
                Modifier = string.IsNullOrWhiteSpace(modifier) ? null : modifier.Trim(),
                FeeAmount = isUcr ? (fee50 ?? fee.Value) : fee.Value,
                Rv = rv,
                Fee50th = fee50,
                Fee60th = fee60,
                Fee70th = fee70,
                Fee75th = fee75,
                Fee80th = fee80,
                Fee85th = fee85,
                Fee90th = fee90,
                Fee95th = fee95,
                PctcIndicator = pctc
            };

            linesToAdd.Add(line);
        }

        // Any row error rejects the whole file before anything is written.
        if (errors.Count > 0)
        {
            return new FeeScheduleLineImportResult(false, 0, errors);
        }

        if (linesToAdd.Count == 0)
        {
            return new FeeScheduleLineImportResult(false, 0, new[] { "No valid data rows found. Please check the file has data below the header row." });
        }

        // Keys are built the same way as the file keys. Stored Zip and Modifier are null when
        // blank, which yields the same empty segments as the parsed lines.
        var existing = schedule.Lines.ToDictionary(l => $"{l.Zip ?? ""}|{l.CptHcpcs}|{l.Modifier ?? ""}", l => l);
        var added = 0;
        var updated = 0;
        foreach (var line in linesToAdd)
        {
            var key = $"{line.Zip ?? ""}|{line.CptHcpcs}|{line.Modifier ?? ""}";
            // A matched stored line is changed in place and keeps its Id. The parsed line and its
            // generated Id are dropped.
            if (existing.TryGetValue(key, out var ex))
            {
                ex.FeeAmount = line.FeeAmount;
                ex.Rv = line.Rv;
                ex.Fee50th = line.Fee50th;
                ex.Fee60th = line.Fee60th;
                ex.Fee70th = line.Fee70th;
                ex.Fee75th = line.Fee75th;
                ex.Fee80th = line.Fee80th;
                ex.Fee85th = line.Fee85th;
                ex.Fee90th = line.Fee90th;
                ex.Fee95th = line.Fee95th;
                ex.PctcIndicator = line.PctcIndicator;
                updated++;
            }
            else
            {
                _context.FeeScheduleLines.Add(line);
                added++;
            }
        }

        // One save writes all additions and updates together.
        await _context.SaveChangesAsync(cancellationToken);

        return new FeeScheduleLineImportResult(true, added + updated, Array.Empty<string>());
    }

    /// <summary>
    /// Returns an .xlsx file with only a header row, in the column order the import reads for
    /// non-UCR schedules.
    /// </summary>
    public byte[] GetMedicareLinesTemplate()
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Lines");
        ws.Cell(1, 1).Value = "CPT/HCPCS";
        ws.Cell(1, 2).Value = "Modifier";
        ws.Cell(1, 3).Value = "Fee Amount";
        ws.Cell(1, 4).Value = "RV";

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The column order matches the UCR positions: ZIP, code, modifier, RV, then the 50th to 95th
    /// percentile fees at zero-based columns 4 to 11.
    /// </summary>
    public byte[] GetUCRLinesTemplate()
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Lines");
        ws.Cell(1, 1).Value = "ZIP";
        ws.Cell(1, 2).Value = "CPT/HCPCS";
        ws.Cell(1, 3).Value = "Modifier";
        ws.Cell(1, 4).Value = "RV";
        ws.Cell(1, 5).Value = "50th Fee Amount";
        ws.Cell(1, 6).Value = "60th Fee Amount";
        ws.Cell(1, 7).Value = "70th Fee Amount";
        ws.Cell(1, 8).Value = "75th Fee Amount";
        ws.Cell(1, 9).Value = "80th Fee Amount";
        ws.Cell(1, 10).Value = "85th Fee Amount";
        ws.Cell(1, 11).Value = "90th Fee Amount";
        ws.Cell(1, 12).Value = "95th Fee Amount";

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    public byte[] GetMVALinesTemplate() => GetMedicareLinesTemplate();

    /// <summary>
    /// The fifth column holds the PC/TC value, which the import reads only for Wc schedules and
    /// maps from P or T.
    /// </summary>
    public byte[] GetWCLinesTemplate()
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Lines");
        ws.Cell(1, 1).Value = "CPT/HCPCS";
        ws.Cell(1, 2).Value = "Modifier";
        ws.Cell(1, 3).Value = "Fee Amount";
        ws.Cell(1, 4).Value = "RV";
        ws.Cell(1, 5).Value = "PC/TC (P or T)";

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// col is zero-based and is shifted to ClosedXML's one-based cells. Blank text becomes null,
    /// and anything else is trimmed.
    /// </summary>
    private static string? GetCellString(IXLRow row, int col)
    {
        var v = row.Cell(col + 1).GetString();
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }

    /// <summary>
    /// Numeric cells convert directly, and text cells fall back to decimal.TryParse in the current
    /// culture. Empty or unparseable cells give null, which the caller rejects only for the fee
    /// column.
    /// </summary>
    private static decimal? GetCellDecimal(IXLRow row, int col)
    {
        var cell = row.Cell(col + 1);
        if (cell.TryGetValue(out decimal d))
        {
            return d;
        }

        return cell.TryGetValue(out string s) && decimal.TryParse(s, out d) ? d : null;
    }

    /// <summary>
    /// Matching is case-insensitive after trimming: "p" maps to Professional and "t" to T. Any
    /// other value yields null rather than an error.
    /// </summary>
    private static PctcIndicator? GetPctc(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var u = s.Trim().ToUpperInvariant();
        if (u == "P") return PctcIndicator.Professional;
        if (u == "T") return PctcIndicator.T;
        return null;
    }
}
