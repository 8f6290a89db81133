/*
 * Imports ZIP-to-geography mappings for one ZipGeoFsCategory from the first worksheet of an Excel
 * workbook, and builds the blank template workbooks whose column order the import reads. Every
 * data row is validated first, and any row error rejects the whole file before the database is
 * touched. Valid rows are matched on a State|ZIP|GeographyCode|Year key, both against each other
 * and against the mappings already stored for the category, then updated or added in one save.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public class ZipGeoMappingImportService : IZipGeoMappingImportService
{
    private readonly IApplicationDbContext _context;
    public ZipGeoMappingImportService(IApplicationDbContext context) => _context = context;

    /// <summary>
    /// All-or-nothing: the result carries either the full error list with a count of zero, or
    /// success with the number of rows added plus updated.
    /// </summary>
    public async Task<ZipGeoMappingImportResult> ImportAsync(
        ZipGeoFsCategory fsCategory, Stream fileStream, string fileName, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        using var workbook = new XLWorkbook(fileStream);
        var ws = workbook.Worksheet(1);
        // The first row of the used range is taken as the header and skipped. RangeUsed returns
        // null for an empty sheet; a sheet with only a header yields an empty list and ends at the
        // "No valid data rows" check.
        var dataRows = ws.RangeUsed()?.Rows().Skip(1).ToList();
        if (dataRows == null) return new ZipGeoMappingImportResult(false, 0, new List<string> { "No data found in worksheet." });

        var seenKeys = new HashSet<string>();
        var mappingsToAdd = new List<ZipGeoMapping>();

        for (int rowIndex = 0; rowIndex < dataRows.Count; rowIndex++)
        {
            var row = dataRows[rowIndex].WorksheetRow();
            int excelRow = row.RowNumber();

            var state   = GetCellString(row, 0);
            var zip     = GetCellString(row, 1);
            var geoCode = GetCellString(row, 2);
            var geoName = GetCellString(row, 3);
            // Year falls back to the current UTC year when the cell is blank, not an integer, or
            // outside 2000–2100, so "1999" or "abc" both become the current year.
            int year    = int.TryParse(row.Cell(5).GetString(), out int y) && y >= 2000 && y <= 2100 ? y : DateTime.UtcNow.Year;
            var quarterStr = row.Cell(6).GetString();
            int? quarter = null;
            // Quarter stays null unless column 6 parses to 1–4; the MVA and WC templates have no
            // such column, so their rows import with a null quarter.
            if (int.TryParse(quarterStr, out int q) && q >= 1 && q <= 4) quarter = q;

            // GetCellString has already trimmed values and turned blanks into null, so these
            // length checks measure trimmed text.
            if (string.IsNullOrWhiteSpace(state) || string.IsNullOrWhiteSpace(zip))
            { errors.Add($"Row {excelRow}: State and ZIP are required."); continue; }
            if (state.Length > 2)
            { errors.Add($"Row {excelRow}: State must be 2 characters or fewer (e.g. 'CA'). Got '{state}' ({state.Length} characters)."); continue; }
            if (zip.Length > 10)
            { errors.Add($"Row {excelRow}: ZIP must be 10 characters or fewer. Got '{zip}' ({zip.Length} characters)."); continue; }
            if (geoCode != null && geoCode.Length > 50)
            { errors.Add($"Row {excelRow}: Geography Code must be 50 characters or fewer. Got '{geoCode}' ({geoCode.Length} characters)."); continue; }
            if (geoName != null && geoName.Length > 200)
            { errors.Add($"Row {excelRow}: Geography Name must be 200 characters or fewer ({geoName.Length} characters provided)."); continue; }

            // A missing code becomes an empty segment, e.g. "CA|90210||2024". The comparison is
            // case-sensitive, so "ca" and "CA" give different keys.
            var key = $"{state}|{zip}|{geoCode ?? ""}|{year}";
            if (seenKeys.Contains(key))
            { errors.Add($"Row {excelRow}: Duplicate State/ZIP/GeographyCode/Year. Re-upload with corrected file."); continue; }
            seenKeys.Add(key);

            mappingsToAdd.Add(new ZipGeoMapping
            {
                Id          = Guid.NewGuid(),
                MappingName = $"{fsCategory} {state} {zip}",
                FsCategory  = fsCategory,
                State       = state.Trim(),
                Zip         = zip.Trim(),
                MappingType = GeographyMappingType.Zip,
                Source      = GeographyMappingSource.Manual,
                GeoCode     = string.IsNullOrWhiteSpace(geoCode) ? null : geoCode.Trim(),
                GeoName     = string.IsNullOrWhiteSpace(geoName) ? null : geoName.Trim(),
                Year        = year,
                Quarter     = quarter,
                Active      = true,
            });
        }

        if (errors.Count > 0) return new ZipGeoMappingImportResult(false, 0, errors);
        if (mappingsToAdd.Count == 0) return new ZipGeoMappingImportResult(false, 0,
            new List<string> { "No valid data rows found. Please check the file has data below the header row." });

        var existingMappings = await _context.ZipGeoMappings
            .Where(z => z.FsCategory == fsCategory)
            .ToListAsync(cancellationToken);
        // The key must be built exactly as for the file rows above and in the loop below, with a
        // null code as an empty segment.
        // ToDictionary throws if the category already holds two rows with the same key.
        var existingLookup = existingMappings.ToDictionary(z => $"{z.State}|{z.Zip}|{z.GeoCode ?? ""}|{z.Year}", z => z);

        int added = 0, updated = 0;
        foreach (var mapping in mappingsToAdd)
        {
            var key = $"{mapping.State}|{mapping.Zip}|{mapping.GeoCode ?? ""}|{mapping.Year}";
            // A match has the same State, ZIP, code and year, so only name, GeoName and Quarter
            // are copied; Active and Source keep their stored values.
            if (existingLookup.TryGetValue(key, out var existing))
            {
                existing.MappingName = mapping.MappingName;
                existing.GeoName     = mapping.GeoName;
                existing.Quarter     = mapping.Quarter;
                updated++;
            }
            else
            {
                _context.ZipGeoMappings.Add(mapping);
                added++;
            }
        }
        // Additions and updates are committed in this single call.
        await _context.SaveChangesAsync(cancellationToken);
        return new ZipGeoMappingImportResult(true, added + updated, Array.Empty<string>());
    }

    /// <summary>
    /// Only the Medicare template gets a Quarter header, though the import reads column 6 for every
    /// category.
    /// </summary>
    public byte[] GetMedicareZipGeoTemplate() => BuildZipGeoTemplate(includeQuarter: true);
    public byte[] GetMVAZipGeoTemplate()       => BuildZipGeoTemplate(includeQuarter: false);
    public byte[] GetWCZipGeoTemplate()         => BuildZipGeoTemplate(includeQuarter: false);

    private static byte[] BuildZipGeoTemplate(bool includeQuarter)
    {
        using var workbook = new XLWorkbook();
        var ws = workbook.AddWorksheet("Mappings");
        ws.Cell(1, 1).Value = "State";
        ws.Cell(1, 2).Value = "ZIP";
        ws.Cell(1, 3).Value = "GeographyCode";
        ws.Cell(1, 4).Value = "GeographyName";
        ws.Cell(1, 5).Value = "Year";
        if (includeQuarter) ws.Cell(1, 6).Value = "Quarter";
        // The ZIP column is text, so a ZIP typed with a leading zero (e.g. 07001) keeps it.
        ws.Column(2).Style.NumberFormat.Format = "@";
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    private static string? GetCellString(IXLRow row, int col)
    {
        // Callers pass zero-based columns; ClosedXML cells are one-based.
        var v = row.Cell(col + 1).GetString();
        return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
