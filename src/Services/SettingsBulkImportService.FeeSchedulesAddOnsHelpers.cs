using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Lookups;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

public partial class SettingsBulkImportService : ISettingsBulkImportService
{
    // ───────────────────────── FEE SCHEDULES + ADD-ON CODES ─────────────────────────

    private async Task<BulkImportResult> ImportFeeSchedulesAsync(Stream fileStream, CancellationToken ct)
    {
        // Eleven columns, read by position: 0 code, 1 category, 2 state, 3 geo type, 4 geo code, 5
        // geo name, 6 billing type, 7 years, 8 quarters, 9 calculation model, 10 multiplier.
        var (rows, errors) = ReadRows(fileStream, 11);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        // Keyed by trimmed upper-case code so matching ignores case and spacing; when several
        // stored schedules share a key, only the first one is updated, and blank codes are never
        // matched.
        var existing = (await _context.FeeSchedules.ToListAsync(ct))
            .Where(f => !string.IsNullOrWhiteSpace(f.ScheduleCode))
            .GroupBy(f => f.ScheduleCode.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        int added = 0, updated = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Reported row numbers are one-based and count the header, so the first data row is
            // row 2. Blank rows were dropped by ReadRows, so later numbers can run lower than the
            // sheet row.
            var rowNum = i + 2;
            var code = r[0];
            if (string.IsNullOrWhiteSpace(code))
            { errors.Add($"Row {rowNum}: Schedule Code is required."); continue; }

            if (!TryParseEnum<FeeScheduleCategory>(r[1], out var category))
            { errors.Add($"Row {rowNum}: Invalid Category '{r[1]}'. Use Medicare/UCR/MVA/WC/Custom."); continue; }

            if (!TryParseEnum<FeeScheduleGeoType>(r[3], out var geoType))
            { errors.Add($"Row {rowNum}: Invalid Geo Type '{r[3]}'. Use State/Area/Zip."); continue; }

            if (!TryParseEnum<BillingType>(r[6], out var billingType))
            { errors.Add($"Row {rowNum}: Invalid Billing Type '{r[6]}'. Use Professional/Facility."); continue; }

            var years = ParseIntList(r[7]);
            if (years.Count == 0)
            { errors.Add($"Row {rowNum}: At least one Year is required (comma-separated, e.g. 2024,2025)."); continue; }

            var quarters = ParseIntList(r[8]);
            // Calculation model is optional: a blank or unrecognised value falls back to the enum
            // default instead of failing the row.
            if (!TryParseEnum<CalculationModel>(r[9], out var calcModel))
                calcModel = default;
            // A blank or unparseable multiplier becomes 1.00 rather than an error.
            var multiplier = ParseDecimal(r[10]) ?? 1.00m;

            var key = code.Trim().ToUpperInvariant();
            if (existing.TryGetValue(key, out var schedule))
            {
                schedule.Category = category;
                schedule.State = r[2]?.Trim();
                schedule.GeoType = geoType;
                schedule.GeoCode = r[4]?.Trim();
                schedule.GeoName = r[5]?.Trim();
                schedule.BillingType = billingType;
                schedule.Years = years;
                schedule.Quarters = quarters;
                schedule.CalculationModel = calcModel;
                schedule.MultiplierPct = multiplier;
                updated++;
            }
            else
            {
                var entity = new FeeSchedule
                {
                    Id = Guid.NewGuid(),
                    ScheduleCode = code.Trim(),
                    Category = category,
                    State = r[2]?.Trim(),
                    GeoType = geoType,
                    GeoCode = r[4]?.Trim(),
                    GeoName = r[5]?.Trim(),
                    BillingType = billingType,
                    Years = years,
                    Quarters = quarters,
                    CalculationModel = calcModel,
                    MultiplierPct = multiplier,
                    Status = default,
                    Source = null,
                    Notes = null
                };
                _context.FeeSchedules.Add(entity);
                // Registering the new entity lets a repeated code later in the same file update it
                // instead of adding a second schedule; only the last row's values survive.
                existing[key] = entity;
                added++;
            }
        }

        // No row errors may exist before saving, so a file with any bad row changes nothing in the
        // store, even though earlier rows already changed tracked entities.
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);
        await _context.SaveChangesAsync(ct);
        // The count is added plus updated, so a code repeated in the file is counted once per row.
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    private async Task<BulkImportResult> ImportAddOnCodesAsync(Stream fileStream, CancellationToken ct)
    {
        var (rows, errors) = ReadRows(fileStream, 1);
        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);

        // As with fee schedules, stored codes that differ only in case or spacing share a key and
        // only the first one is updated; blank codes are never matched.
        var existing = (await _context.AddOnCodes.ToListAsync(ct))
            .Where(c => !string.IsNullOrWhiteSpace(c.Code))
            .GroupBy(c => c.Code.Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.First());

        int added = 0, updated = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var rowNum = i + 2;
            var code = r[0];
            if (string.IsNullOrWhiteSpace(code))
            { errors.Add($"Row {rowNum}: Code is required."); continue; }

            var key = code.Trim().ToUpperInvariant();
            if (existing.TryGetValue(key, out var addOn))
            {
                // Only the stored spelling is replaced by the file's trimmed spelling; description
                // and active flag stay as they are.
                addOn.Code = code.Trim();
                updated++;
            }
            else
            {
                var entity = new AddOnCode
                {
                    Id = Guid.NewGuid(),
                    Code = code.Trim(),
                    ShortDescription = code.Trim(),
                    IsActive = true
                };
                _context.AddOnCodes.Add(entity);
                // A code repeated later in the file updates this new entity instead of adding it
                // again.
                existing[key] = entity;
                added++;
            }
        }

        if (errors.Count > 0) return new BulkImportResult(false, 0, errors, 0);
        await _context.SaveChangesAsync(ct);
        return new BulkImportResult(true, added + updated, Array.Empty<string>(), 0);
    }

    // ───────────────────────── Helpers ─────────────────────────

    private static byte[] BuildTemplate(string sheetName, params string[] headers)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheetName);
        for (int i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(1, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.LightBlue;
        }
        // Wrap text and the 40-wide cap on autofit keep long header names readable without very
        // wide columns.
        ws.Row(1).Style.Alignment.WrapText = true;
        ws.SheetView.FreezeRows(1);
        ws.Columns().AdjustToContents(1, 1d, 40d);
        using var stream = new MemoryStream();
        // Formulas are neither validated nor evaluated, since the template holds only header text.
        wb.SaveAs(stream, validate: false, evaluateFormulae: false);
        return stream.ToArray();
    }

    private static (List<string[]> rows, List<string> errors) ReadRows(Stream fileStream, int expectedColumns)
    {
        var errors = new List<string>();
        List<string[]> rows;
        try
        {
            using var wb = new XLWorkbook(fileStream);
            var ws = wb.Worksheet(1);
            var range = ws.RangeUsed();
            // A sheet with no used cells gives a single error and no rows.
            if (range is null) return ([], new() { "No data found in worksheet." });
            // The first used row is treated as the header and skipped.
            rows = range.Rows().Skip(1)
                        .Select(r =>
                        {
                            // Cells are read from the whole worksheet row, so column 1 is always
                            // sheet column A even when the used range starts further right.
                            var row = r.WorksheetRow();
                            var arr = new string[expectedColumns];
                            for (int c = 0; c < expectedColumns; c++)
                                arr[c] = GetCellString(row, c);
                            return arr;
                        })
                        .Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c)))
                        .ToList();
        }
        catch (Exception ex)
        {
            // Any failure to open or read the workbook becomes one error message instead of an
            // exception.
            return ([], new() { "Failed to read file: " + ex.Message });
        }
        if (rows.Count == 0) errors.Add("No data rows found in worksheet.");
        return (rows, errors);
    }

    /// <summary>
    /// Reads a cell as string. If the cell holds a proper Excel date, formats it as yyyy-MM-dd.
    /// If the cell is a number with a date-like number format, converts it as an Excel serial
    /// and formats it as yyyy-MM-dd. If that conversion fails, or otherwise, returns the raw
    /// string trimmed.
    /// </summary>
    private static string? GetCellString(IXLRow row, int col)
    {
        var cell = row.Cell(col + 1);
        if (cell.IsEmpty()) return null;

        try
        {
            if (cell.DataType == XLDataType.DateTime)
            {
                var dt = cell.GetDateTime();
                return dt.ToString("yyyy-MM-dd");
            }

            // Number cell whose number format is a date pattern: treat the number as an Excel serial.
            if (cell.DataType == XLDataType.Number)
            {
                var fmt = cell.Style.DateFormat.Format ?? "";
                // This is a substring check on the format text, so a format with "mm" meant as
                // minutes is also read as a date.
                if (fmt.Contains("yy") || fmt.Contains("mm") || fmt.Contains("dd") ||
                    fmt.Contains("d/") || fmt.Contains("m/"))
                {
                    var dt = DateTime.FromOADate(cell.GetDouble());
                    return dt.ToString("yyyy-MM-dd");
                }
            }
        }
        catch { /* fall through to raw string */ }

        var raw = cell.GetString();
        return !string.IsNullOrWhiteSpace(raw) ? raw.Trim() : null;
    }

    private static bool TryParseEnum<TEnum>(string? value, out TEnum result) where TEnum : struct, Enum
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Spaces, hyphens and slashes are removed so entries like "Custom" in any case or
        // "Ambulatory-Surgery Center" match member names. Enum.TryParse also accepts numeric text,
        // so "2" parses to whatever member has that value; a number with no member, or a
        // comma-separated list of names, is rejected.
        var normalized = value.Trim().Replace(" ", "").Replace("-", "").Replace("/", "");
        return !normalized.Contains(',') && Enum.TryParse(normalized, ignoreCase: true, out result) && Enum.IsDefined(result);
    }

    /// <summary>
    /// Parses an <see cref="EntityType"/> from free-text Excel values, accepting the
    /// common shorthand abbreviations used by billing teams (ASC / MSO / DME) in
    /// addition to the canonical enum member names.
    /// </summary>
    private static bool TryParseEntityType(string? value, out EntityType result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var v = value.Trim();
        switch (v.ToLowerInvariant())
        {
            case "asc": result = EntityType.AmbulatorySurgeryCenter; return true;
            case "mso": result = EntityType.ManagementService; return true;
            // Shorthand is checked before the enum so these abbreviations win over the regular
            // parse.
            case "dme": case "dme supplier": result = EntityType.DmeSupplier; return true;
        }
        return TryParseEnum(v, out result);
    }

    /// <summary>Parses the Location Type cell; the template's "Medical Office" is the OfficeBuilding type.</summary>
    private static bool TryParseLocationType(string? value, out LocationType result)
    {
        if (string.Equals(value?.Trim(), "Medical Office", StringComparison.OrdinalIgnoreCase))
        { result = LocationType.OfficeBuilding; return true; }
        return TryParseEnum(value, out result);
    }

    /// <summary>Turns the templates' "N/A" or "NA" into the NotApplicable member name; other text is returned as is.</summary>
    private static string? NotApplicableText(string? value)
        => string.Equals(value?.Trim().Replace("/", ""), "NA", StringComparison.OrdinalIgnoreCase) ? nameof(PlanType.NotApplicable) : value;

    /// <summary>Resolves a specialty cell. Accepts either the canonical enum member name
    /// (e.g. <c>GeneralSurgery</c>) or the friendly label from
    /// <see cref="LookupLabels.Specialties"/> (e.g. <c>General Surgery</c>).</summary>
    private static bool TryParseSpecialty(string? value, out Specialty? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Member names are tried first; friendly labels only when that fails.
        if (TryParseEnum<Specialty>(value, out var enumParsed))
        { result = enumParsed; return true; }

        var trimmed = value.Trim();
        foreach (var kv in LookupLabels.Specialties)
        {
            if (string.Equals(kv.Value, trimmed, StringComparison.OrdinalIgnoreCase))
            { result = kv.Key; return true; }
        }
        return false;
    }

    /// <summary>Parses a comma-separated list of specialty tokens (enum or friendly label).
    /// Empty / null → empty list.</summary>
    private static List<Specialty> ParseSpecialties(string? value)
    {
        var result = new List<Specialty>();
        if (string.IsNullOrWhiteSpace(value)) return result;
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (TryParseSpecialty(part, out var s) && s is not null && !result.Contains(s.Value))
                result.Add(s.Value);
        return result;
    }

    private static bool ParseBool(string? value, bool defaultValue = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return defaultValue;
        var v = value.Trim().ToLowerInvariant();
        // Any non-blank text not in this list reads as false, not as the default.
        return v is "yes" or "true" or "1" or "y";
    }

    /// <summary>True when the cell text is a syntactically valid email address.</summary>
    private static bool IsValidEmail(string value)
        => System.Net.Mail.MailAddress.TryCreate(value.Trim(), out _);

    private static decimal? ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Parsing uses the current culture, so the decimal separator depends on the server's
        // culture.
        return decimal.TryParse(value.Trim(), out var d) ? d : null;
    }

    private static int? ParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return int.TryParse(value.Trim(), out var n) ? n : null;
    }

    /// <summary>Parses a comma-separated list of ints (e.g. "2024,2025") into a sorted, de-duplicated list.</summary>
    private static List<int> ParseIntList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return new();
        return value
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? (int?)n : null)
            .Where(n => n.HasValue)
            .Select(n => n!.Value)
            .Distinct()
            .OrderBy(n => n)
            .ToList();
    }

    /// <summary>The row error for a filled Effective From or To cell that is not a date, or null.</summary>
    private static string? InvalidDateError(string from, string to, int rowNum)
        => !string.IsNullOrWhiteSpace(from) && ParseDate(from) == null ? $"Row {rowNum}: Invalid Effective From date '{from}'. Use yyyy-MM-dd format."
        : !string.IsNullOrWhiteSpace(to) && ParseDate(to) == null ? $"Row {rowNum}: Invalid Effective To date '{to}'. Use yyyy-MM-dd format."
        : null;

    /// <summary>Parses a date cell, accepting both real Excel DateTime values (handled
    /// upstream in <see cref="GetCellString"/>) and fallback formats like yyyy-MM-dd,
    /// MM/dd/yyyy, and Excel serial numbers (1 to 2,958,465).</summary>
    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = value.Trim();
        // Text dates parse with the current culture first; a serial number only applies when that
        // fails.
        if (DateTime.TryParse(s, out var dt)) return dt;
        // Excel serial date fallback (e.g. when reader returned numeric instead of DateTime)
        if (double.TryParse(s, out var num) && num is > 1 and < 2958466)
        {
            try { return DateTime.FromOADate(num); } catch { /* not a valid serial */ }
        }
        return null;
    }
}
