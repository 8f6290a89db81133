/*
 * Moves Excel workbooks between an AR analysis session and its users with ClosedXML. The
 * Get*FileAsync methods look up a session row and open its stored report path. The Generate
 * methods build review sheets with a fixed header row and data from row 2. The Parse and Read
 * methods turn edited uploads or the stored intake back into claim IDs, resolve rows and name
 * combinations. Every parser reads the first worksheet's used range, finds its columns through
 * GetHeaderCellsInColumnOrder with the leftmost match winning, and reads cells through
 * GetCellString. Most parsers swallow exceptions; only the Try methods report problems as text.
 */
using System.Collections.Generic;
using System.IO;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// Keeps no state between calls besides the two injected services; every parsing and matching
/// helper is static and works only on the stream or row it is given.
/// </summary>
public class ArAnalysisFileService : IArAnalysisFileService
{
    /// <summary>
    /// Database context used only to read ARAnalysisSessions rows without change tracking, to find
    /// the stored path of each report file.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Storage abstraction whose OpenReadAsync turns a stored path into a readable stream or null;
    /// within this class the download methods and the three intake readers are its only users.
    /// </summary>
    private readonly IFileStorageService _fileStorage;

    public ArAnalysisFileService(IApplicationDbContext context, IFileStorageService fileStorage)
    {
        _context = context;
        _fileStorage = fileStorage;
    }

    /// <summary>
    /// Looks up the session by ID and opens the stored conflicts workbook. It returns null in three
    /// cases: no session with that ID, a session whose ConflictFileStoragePath is null, or storage
    /// returning no stream. The opened stream travels inside the response, so whoever consumes the
    /// response must dispose it. The download name is a fixed literal, not taken from the stored
    /// path.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetClaimIntegrityConflictsFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        // AsNoTracking keeps this read-only lookup out of the context's change tracker, so edits
        // to the returned entity would not be picked up by a later SaveChanges.
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        // The null-conditional covers both a missing session and a session that never stored this
        // report, so each download method needs only this one check before touching storage.
        if (session?.ConflictFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.ConflictFileStoragePath, cancellationToken);
        // Storage may return null for a path that no longer resolves; that case is reported to the
        // caller exactly like a session with no stored file.
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "ClaimIntegrityConflicts.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Same lookup pattern as the conflicts download, except that the file name comes from the
    /// session record instead of a literal.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetIntakeFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.IntakeFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.IntakeFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        // The name saved with the session is used when present; only a null name falls back to the
        // generic intake name.
        var fileName = session.IntakeFileName ?? "Intake.xlsx";
        return new ArAnalysisFileResponse(stream, fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Serves the stored Payer-NotFound workbook, returning null when the session, its
    /// PayerNotFoundFileStoragePath or the stored file is missing.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetPayerNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.PayerNotFoundFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.PayerNotFoundFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "Payer-NotFound.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Serves the stored Plan-NotFound workbook under a fixed name, with the same three null cases
    /// as the other downloads.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetPlanNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.PlanNotFoundFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.PlanNotFoundFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "Plan-NotFound.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// The stored path is ProviderParticipationNotFoundFileStoragePath, while the download name
    /// uses Pending; that name matches the one GenerateRenderingProviderParticipationPendingFile
    /// gives the same kind of workbook.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetProviderParticipationNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.ProviderParticipationNotFoundFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.ProviderParticipationNotFoundFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "RenderingProviderParticipation-Pending.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Serves the stored facility participation workbook under the name
    /// FacilityParticipation-NotFound.xlsx, returning null on any missing piece as the other
    /// downloads do.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetFacilityParticipationNotFoundFileAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.FacilityParticipationNotFoundFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.FacilityParticipationNotFoundFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "FacilityParticipation-NotFound.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Reads the validation errors workbook back from storage; GetDataValidationErrorsFileAsync
    /// produces a file of the same name from an in-memory error list instead.
    /// </summary>
    public async Task<ArAnalysisFileResponse?> GetDataValidationErrorsFileForDownloadAsync(Guid sessionId, CancellationToken cancellationToken)
    {
        var session = await _context.ARAnalysisSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == sessionId, cancellationToken);
        if (session?.DataValidationErrorsFileStoragePath == null)
            return null;
        var stream = await _fileStorage.OpenReadAsync(session.DataValidationErrorsFileStoragePath, cancellationToken);
        if (stream == null)
            return null;
        return new ArAnalysisFileResponse(stream, "DataValidationErrors.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Builds the validation errors workbook in memory from the given list. An empty list yields
    /// null rather than a header-only sheet, so callers can treat null as nothing to report. All
    /// the work runs synchronously and the result is wrapped with Task.FromResult to fit the
    /// asynchronous interface.
    /// </summary>
    public Task<ArAnalysisFileResponse?> GetDataValidationErrorsFileAsync(Guid sessionId, IReadOnlyList<ArValidationError> errors, CancellationToken cancellationToken)
    {
        if (errors.Count == 0)
            return Task.FromResult<ArAnalysisFileResponse?>(null);

        // The workbook is disposed when the method returns, which happens after SaveAs has copied
        // its content into the separate MemoryStream that is handed out.
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("ValidationErrors");
        sheet.Cell(1, 1).Value = "RowIndex";
        sheet.Cell(1, 2).Value = "ColumnName";
        sheet.Cell(1, 3).Value = "ErrorMessage";
        sheet.Cell(1, 4).Value = "InvalidValue";

        for (var i = 0; i < errors.Count; i++)
        {
            var e = errors[i];
            // Row 1 holds the headers and ClosedXML rows are one-based, so list index i goes to
            // sheet row i + 2: errors[0] lands on row 2 and errors[9] on row 11.
            var row = i + 2;
            sheet.Cell(row, 1).Value = e.RowIndex;
            sheet.Cell(row, 2).Value = e.ColumnName;
            sheet.Cell(row, 3).Value = e.Message;
            // A null InvalidValue is written as empty text so the fourth column always receives a
            // string value.
            sheet.Cell(row, 4).Value = e.InvalidValue ?? "";
        }

        // The MemoryStream is not disposed here; it is passed into the response and belongs to
        // whoever consumes that response.
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // After SaveAs the position sits at the end of the written data; rewinding to 0 lets the
        // consumer read the whole file from the start instead of getting no bytes.
        stream.Position = 0;
        return Task.FromResult<ArAnalysisFileResponse?>(new ArAnalysisFileResponse(stream, "DataValidationErrors.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"));
    }

    /// <summary>
    /// Builds the conflicts review workbook with fourteen columns whose headers are the texts
    /// ParseClaimIntegrityResolveRows looks for. Unlike the validation errors file, an empty row
    /// list still produces a file: a header-only workbook under the same name, so this method never
    /// returns null.
    /// </summary>
    public ArAnalysisFileResponse GenerateClaimIntegrityConflictsFile(IReadOnlyList<ClaimIntegrityConflictRowDto> rows)
    {
        if (rows.Count == 0)
        {
            // The empty case writes its own header row in a scoped workbook; the header texts must
            // stay identical to those of the filled case so uploads of either version parse the
            // same way.
            var empty = new MemoryStream();
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Conflicts");
                ws.Cell(1, 1).Value = "Client Claim ID";
                ws.Cell(1, 2).Value = "Client Entity Name";
                ws.Cell(1, 3).Value = "Billing Provider Name";
                ws.Cell(1, 4).Value = "Rendering Provider Name";
                ws.Cell(1, 5).Value = "Patient Name";
                ws.Cell(1, 6).Value = "DOB";
                ws.Cell(1, 7).Value = "Date of Service";
                ws.Cell(1, 8).Value = "Primary Payer Name";
                ws.Cell(1, 9).Value = "Primary Plan Name";
                ws.Cell(1, 10).Value = "Secondary Payer Name";
                ws.Cell(1, 11).Value = "Secondary Plan Name";
                ws.Cell(1, 12).Value = "Location Name";
                ws.Cell(1, 13).Value = "ConflictReason";
                ws.Cell(1, 14).Value = "Action";
                wb.SaveAs(empty);
            }
            empty.Position = 0;
            return new ArAnalysisFileResponse(empty, "ClaimIntegrityConflicts.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Conflicts");
        sheet.Cell(1, 1).Value = "Client Claim ID";
        sheet.Cell(1, 2).Value = "Client Entity Name";
        sheet.Cell(1, 3).Value = "Billing Provider Name";
        sheet.Cell(1, 4).Value = "Rendering Provider Name";
        sheet.Cell(1, 5).Value = "Patient Name";
        sheet.Cell(1, 6).Value = "DOB";
        sheet.Cell(1, 7).Value = "Date of Service";
        sheet.Cell(1, 8).Value = "Primary Payer Name";
        sheet.Cell(1, 9).Value = "Primary Plan Name";
        sheet.Cell(1, 10).Value = "Secondary Payer Name";
        sheet.Cell(1, 11).Value = "Secondary Plan Name";
        sheet.Cell(1, 12).Value = "Location Name";
        sheet.Cell(1, 13).Value = "ConflictReason";
        sheet.Cell(1, 14).Value = "Action";

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            // Same row rule as the validation sheet: rows[0] goes to sheet row 2, below the header
            // row.
            var row = i + 2;
            sheet.Cell(row, 1).Value = r.ClientClaimId;
            sheet.Cell(row, 2).Value = r.ClientEntityName;
            sheet.Cell(row, 3).Value = r.BillingProviderName;
            sheet.Cell(row, 4).Value = r.RenderingProviderName;
            sheet.Cell(row, 5).Value = r.PatientName;
            sheet.Cell(row, 6).Value = r.PatientDob;
            sheet.Cell(row, 7).Value = r.DateOfService;
            sheet.Cell(row, 8).Value = r.PrimaryPayerName;
            // Optional plan, secondary payer and reason values become empty text when null; the
            // other fields are written as the DTO carries them.
            sheet.Cell(row, 9).Value = r.PrimaryPlanName ?? "";
            sheet.Cell(row, 10).Value = r.SecondaryPayerName ?? "";
            sheet.Cell(row, 11).Value = r.SecondaryPlanName ?? "";
            sheet.Cell(row, 12).Value = r.LocationName;
            sheet.Cell(row, 13).Value = r.ConflictReason ?? "";
            // Every row starts with Action set to Resolve. ParseClaimIntegrityResolveRows keeps
            // only rows whose Action still reads Resolve, so a user opts a claim out by changing
            // this cell to anything else, such as Exclude or blank.
            sheet.Cell(row, 14).Value = "Resolve";
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return new ArAnalysisFileResponse(stream, "ClaimIntegrityConflicts.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Builds the Payer-NotFound review sheet: payer name in column A, claim ID in column B, status
    /// in column C and Action prefilled in column D. Both ParsePayerNotFoundResolveRows and the
    /// Exclude-based parsers find these same headers again after the user edits the Action cells.
    /// An empty list yields a workbook holding only the header row.
    /// </summary>
    public ArAnalysisFileResponse GeneratePayerNotFoundFile(IReadOnlyList<PayerNotFoundRowDto> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("PayerNotFound");
        sheet.Cell(1, 1).Value = "Primary Payer Name";
        sheet.Cell(1, 2).Value = "Client Claim ID";
        sheet.Cell(1, 3).Value = "Status";
        sheet.Cell(1, 4).Value = "Action";

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var row = i + 2;
            sheet.Cell(row, 1).Value = r.PrimaryPayerName;
            sheet.Cell(row, 2).Value = r.ClientClaimId;
            sheet.Cell(row, 3).Value = r.Status;
            // With Action prefilled as Resolve, a row the user leaves untouched counts as a
            // resolve in ParsePayerNotFoundResolveRows and never as an exclusion in the
            // Exclude-based parsers.
            sheet.Cell(row, 4).Value = "Resolve";
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return new ArAnalysisFileResponse(stream, "Payer-NotFound.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Builds the Plan-NotFound sheet. The headers "Responsible Plan Name" and "Responsible Plan ID
    /// #" are exact texts ParsePlanNotFoundResolveRows accepts for plan name and plan ID, so
    /// renaming them here would stop those values from being read back from uploads.
    /// </summary>
    public ArAnalysisFileResponse GeneratePlanNotFoundFile(IReadOnlyList<PlanNotFoundRowDto> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("PlanNotFound");
        sheet.Cell(1, 1).Value = "Primary Payer Name";
        sheet.Cell(1, 2).Value = "Responsible Plan Name";
        sheet.Cell(1, 3).Value = "Responsible Plan ID #";
        sheet.Cell(1, 4).Value = "Client Claim ID";
        sheet.Cell(1, 5).Value = "Status";
        sheet.Cell(1, 6).Value = "Action";

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var row = i + 2;
            sheet.Cell(row, 1).Value = r.PrimaryPayerName;
            // A missing plan name or plan ID is written as empty text; on upload the parsers turn
            // an empty cell back into null.
            sheet.Cell(row, 2).Value = r.PlanName ?? "";
            sheet.Cell(row, 3).Value = r.PlanId ?? "";
            sheet.Cell(row, 4).Value = r.ClientClaimId;
            sheet.Cell(row, 5).Value = r.Status;
            sheet.Cell(row, 6).Value = "Resolve";
        }

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return new ArAnalysisFileResponse(stream, "Plan-NotFound.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Builds the rendering provider participation sheet with a styled, frozen header row. Its
    /// headers line up with ParseRenderingProviderParticipationResolveRows: "Rendering Provider
    /// Name" by prefix, "Payer Name" and "Plan Name" exactly, and "Participation Status (In / Out)"
    /// through its "Participation" prefix. Column 8 carries the DTO's current status for the user
    /// to fill in or change.
    /// </summary>
    public ArAnalysisFileResponse GenerateRenderingProviderParticipationPendingFile(IReadOnlyList<RenderingProviderParticipationPendingRowDto> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("RenderingProviderParticipation");
        sheet.Cell(1, 1).Value = "Rendering Provider Name";
        sheet.Cell(1, 2).Value = "Payer Name";
        sheet.Cell(1, 3).Value = "Plan Name";
        sheet.Cell(1, 4).Value = "Plan State";
        sheet.Cell(1, 5).Value = "Plan ID / Prefix";
        sheet.Cell(1, 6).Value = "Plan Type";
        sheet.Cell(1, 7).Value = "DOS Range";
        sheet.Cell(1, 8).Value = "Participation Status (In / Out)";

        // Styles only the eight header cells of row 1; the loop bound has to grow if a header
        // column is added.
        for (var c = 1; c <= 8; c++)
        {
            sheet.Cell(1, c).Style.Font.Bold = true;
            sheet.Cell(1, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E1F2");
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var row = i + 2;
            sheet.Cell(row, 1).Value = r.RenderingProviderName;
            sheet.Cell(row, 2).Value = r.PrimaryPayerName;
            sheet.Cell(row, 3).Value = r.PlanName ?? "";
            sheet.Cell(row, 4).Value = r.PlanState ?? "";
            sheet.Cell(row, 5).Value = r.PlanIdPrefix ?? "";
            sheet.Cell(row, 6).Value = r.PlanType ?? "";
            sheet.Cell(row, 7).Value = r.DosRange;
            // The status cell is prefilled from the DTO; on upload IN, OUT or OON here counts as a
            // decision and any other text leaves the combination out of the resolve rows.
            sheet.Cell(row, 8).Value = r.ParticipationStatus;
        }

        // Freezing row 1 keeps the headers visible while the user scrolls; the height change
        // applies to the header row only.
        sheet.Row(1).Height = 20;
        sheet.SheetView.FreezeRows(1);

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return new ArAnalysisFileResponse(stream, "RenderingProviderParticipation-Pending.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Returns the claim IDs marked Exclude, using a column that matches Client Claim ID and one
    /// whose header begins with "Actio". Missing columns or an unreadable file give an empty list
    /// that looks the same as a file with no exclusions; a TryParse method is the one to use where
    /// that difference matters.
    /// </summary>
    public IReadOnlyList<string> ParseClaimIntegrityConflictsExclusions(Stream fileStream)
    {
        return ParseExcelForExclusions(fileStream, "Client Claim ID", "Action");
    }

    /// <summary>Parse Claim Integrity Conflicts file: rows with Action = Resolve → (ClientClaimId, ClientEntityName, BillingProviderName, RenderingProviderName, PatientName, PatientDob, DateOfService, PrimaryPayerName, PrimaryPlanName, SecondaryPayerName, SecondaryPlanName, LocationName, ConflictReason) for DataProcessing row filtering and manual entry update. Any Exclude or empty → not in list; row stays as-is.</summary>
    public IReadOnlyList<ClaimIntegrityConflictRowDto> ParseClaimIntegrityResolveRows(Stream fileStream)
    {
        // Only the Client Claim ID and Action columns are required; without either the result is
        // empty. Every other column is optional: a missing text column yields empty text, a
        // missing plan, secondary payer or reason column yields null, and a present but blank cell
        // yields empty text. Only the claim ID is trimmed; the other values keep any surrounding
        // spaces from the cell.
        var result = new List<ClaimIntegrityConflictRowDto>();
        try
        {
            // The whole upload is loaded here; a stream that is not a valid workbook throws, and
            // the catch below turns that into an empty result.
            using var workbook = new XLWorkbook(fileStream);
            // Only the first worksheet is read; any other sheets in the upload are ignored.
            var sheet = workbook.Worksheet(1);
            // RangeUsed is null for a sheet with no used cells, which ends the method with an
            // empty result.
            var range = sheet.RangeUsed();
            if (range == null) return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1, entityColIdx = -1, billingColIdx = -1, renderingColIdx = -1, patientColIdx = -1, dobColIdx = -1, dateOfServiceColIdx = -1, payerColIdx = -1, primaryPlanColIdx = -1, secondaryPayerColIdx = -1, secondaryPlanColIdx = -1, locationColIdx = -1, conflictReasonColIdx = -1, actionColIdx = -1;
            // Headers arrive left to right and each index is set only while still -1, so the
            // leftmost matching column wins. Prefix checks widen the match: "Location Name (Site)"
            // fills locationColIdx, and "Date of Service From" fills dateOfServiceColIdx.
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (entityColIdx < 0 && string.Equals(header, "Client Entity Name", StringComparison.OrdinalIgnoreCase)) entityColIdx = colIdx;
                if (billingColIdx < 0 && string.Equals(header, "Billing Provider Name", StringComparison.OrdinalIgnoreCase)) billingColIdx = colIdx;
                if (renderingColIdx < 0 && string.Equals(header, "Rendering Provider Name", StringComparison.OrdinalIgnoreCase)) renderingColIdx = colIdx;
                if (patientColIdx < 0 && string.Equals(header, "Patient Name", StringComparison.OrdinalIgnoreCase)) patientColIdx = colIdx;
                if (dobColIdx < 0 && string.Equals(header, "DOB", StringComparison.OrdinalIgnoreCase)) dobColIdx = colIdx;
                if (dateOfServiceColIdx < 0 && (string.Equals(header, "Date of Service", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Date of Service", StringComparison.OrdinalIgnoreCase))) dateOfServiceColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (primaryPlanColIdx < 0 && (string.Equals(header, "Primary Plan Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Plan", StringComparison.OrdinalIgnoreCase))) primaryPlanColIdx = colIdx;
                if (secondaryPayerColIdx < 0 && (string.Equals(header, "Secondary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Secondary Payer", StringComparison.OrdinalIgnoreCase))) secondaryPayerColIdx = colIdx;
                if (secondaryPlanColIdx < 0 && (string.Equals(header, "Secondary Plan Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Secondary Plan", StringComparison.OrdinalIgnoreCase))) secondaryPlanColIdx = colIdx;
                if (locationColIdx < 0 && (string.Equals(header, "Location Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Location", StringComparison.OrdinalIgnoreCase))) locationColIdx = colIdx;
                if (conflictReasonColIdx < 0 && (string.Equals(header, "ConflictReason", StringComparison.OrdinalIgnoreCase) || header.StartsWith("ConflictRe", StringComparison.OrdinalIgnoreCase))) conflictReasonColIdx = colIdx;
                if (actionColIdx < 0 && MatchesActionHeader(header, "Action")) actionColIdx = colIdx;
            }
            // Without a claim ID or an Action column no row can be selected, so the method stops
            // with an empty list rather than guessing.
            if (idColIdx < 0 || actionColIdx < 0) return result;

            // Skip(1) drops the header row; the rest of the used range is data, including fully
            // blank rows inside it, which then fail the Action check.
            var dataRows = range.Rows().Skip(1).ToList();
            foreach (var row in dataRows)
            {
                // WorksheetRow gives the full sheet row, so GetCellString can use the absolute
                // column indexes from the header scan even when the used range does not start at
                // column A.
                var wsRow = row.WorksheetRow();
                var action = GetCellString(wsRow, actionColIdx).Trim();
                // The comparison is case-insensitive on trimmed text, so " resolve " counts while
                // "Resolved" does not.
                if (!string.Equals(action, "Resolve", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = GetCellString(wsRow, idColIdx);
                // A Resolve row with a blank claim ID has nothing to match on and is dropped.
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var entityName = entityColIdx >= 0 ? GetCellString(wsRow, entityColIdx) : "";
                var billingName = billingColIdx >= 0 ? GetCellString(wsRow, billingColIdx) : "";
                var renderingName = renderingColIdx >= 0 ? GetCellString(wsRow, renderingColIdx) : "";
                var patientName = patientColIdx >= 0 ? GetCellString(wsRow, patientColIdx) : "";
                var patientDob = dobColIdx >= 0 ? GetCellString(wsRow, dobColIdx) : "";
                var dateOfService = dateOfServiceColIdx >= 0 ? GetCellString(wsRow, dateOfServiceColIdx) : "";
                var primaryPayerName = payerColIdx >= 0 ? GetCellString(wsRow, payerColIdx) : "";
                var primaryPlanName = primaryPlanColIdx >= 0 ? GetCellString(wsRow, primaryPlanColIdx) : null;
                var secondaryPayerName = secondaryPayerColIdx >= 0 ? GetCellString(wsRow, secondaryPayerColIdx) : null;
                var secondaryPlanName = secondaryPlanColIdx >= 0 ? GetCellString(wsRow, secondaryPlanColIdx) : null;
                var locationName = locationColIdx >= 0 ? GetCellString(wsRow, locationColIdx) : "";
                var conflictReason = conflictReasonColIdx >= 0 ? GetCellString(wsRow, conflictReasonColIdx) : null;
                result.Add(new ClaimIntegrityConflictRowDto(
                    id.Trim(),
                    entityName,
                    billingName,
                    renderingName,
                    patientName,
                    patientDob,
                    dateOfService,
                    primaryPayerName,
                    primaryPlanName,
                    secondaryPayerName,
                    secondaryPlanName,
                    locationName,
                    conflictReason));
            }
        }
        catch
        {
            // Parsing failed; return empty
        }
        return result;
    }

    /// <summary>
    /// Same Exclude scan as the other *Exclusions methods, applied to the Payer-NotFound upload;
    /// unlike TryParsePayerNotFoundExclusions it gives no sign that required columns were missing.
    /// </summary>
    public IReadOnlyList<string> ParsePayerNotFoundExclusions(Stream fileStream)
    {
        return ParseExcelForExclusions(fileStream, "Client Claim ID", "Action");
    }

    /// <summary>Parse uploaded Payer-NotFound file with validation. Returns (excluded ids, error message). If required columns are missing, errorMessage is set and excluded list is empty; call sites should not apply exclusions in that case. Uses first column whose header starts with required name.</summary>
    public (IReadOnlyList<string> ExcludedIds, string? ErrorMessage) TryParsePayerNotFoundExclusions(Stream fileStream)
    {
        // All three values come from a single read of the stream. The stream cannot be read a
        // second time here, because the workbook has already consumed it.
        var (excluded, hasId, hasAction) = ParseExcelForExclusionsWithValidation(fileStream, "Client Claim ID", "Action");
        // A false flag means the column search failed, which also covers an empty sheet or a file
        // that threw before its headers were read; in those cases the list returned alongside the
        // message is empty.
        if (!hasId || !hasAction)
            return (excluded, "The file must contain column headers 'Client Claim ID' and 'Action'. Use the downloaded template and do not rename or remove columns.");
        return (excluded, null);
    }

    /// <summary>Parse uploaded Payer-NotFound file: Exclude rows (excluded IDs) and the Primary Payer Name values of those Exclude rows. Returns (ExcludedIds, PayerNamesInFile, ErrorMessage); if required columns missing, ErrorMessage is set.</summary>
    public (IReadOnlyList<string> ExcludedIds, IReadOnlyList<string> PayerNamesInFile, string? ErrorMessage) TryParsePayerNotFoundExclusionsAndPayerNames(Stream fileStream)
    {
        // Reads the Payer-NotFound upload in one pass. Claim ID and Action columns are required;
        // the payer column is optional, and without it PayerNamesInFile stays empty while
        // exclusions are still collected. The two lists are filled independently, so an Exclude
        // row with a blank ID can still add its payer name, and the lists need not match in length
        // or position.
        var excludedIds = new List<string>();
        var payerNamesInFile = new List<string>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return (excludedIds, payerNamesInFile, null);

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1, actionColIdx = -1, payerColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (actionColIdx < 0 && MatchesActionHeader(header, "Action")) actionColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
            }
            // Missing required headers return the error text with empty lists. A parse failure
            // instead returns the lists gathered so far, with the read error.
            if (idColIdx < 0 || actionColIdx < 0)
                return (excludedIds, payerNamesInFile, "The file must contain column headers 'Client Claim ID' and 'Action'. Use the downloaded template and do not rename or remove columns.");

            var dataRows = range.Rows().Skip(1).ToList();
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var action = GetCellString(wsRow, actionColIdx).Trim();
                // Rows with any Action other than Exclude, including the prefilled Resolve, add
                // neither an ID nor a payer name.
                if (!string.Equals(action, "Exclude", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = GetCellString(wsRow, idColIdx);
                if (!string.IsNullOrWhiteSpace(id))
                    excludedIds.Add(id.Trim());
                if (payerColIdx >= 0)
                {
                    var payerName = GetCellString(wsRow, payerColIdx);
                    if (!string.IsNullOrWhiteSpace(payerName))
                        payerNamesInFile.Add(payerName.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            return (excludedIds, payerNamesInFile, "Failed to read file: " + ex.Message);
        }
        return (excludedIds, payerNamesInFile, null);
    }

    /// <summary>Read (ClientClaimId, PayerName) per row from the session intake file.</summary>
    public async Task<IReadOnlyList<(string ClientClaimId, string PayerName)>> ReadIntakeClaimIdAndPayerNamesAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default)
    {
        // Opens the stored intake workbook itself, so unlike the upload parsers it owns the stream
        // and disposes it in the finally block on success, early return and parse failure alike. A
        // null from storage gives an empty list. Both the claim ID and primary payer columns must
        // exist; a row is kept whenever its claim ID is non-blank, with empty text as payer if
        // that cell is blank.
        var result = new List<(string ClientClaimId, string PayerName)>();
        var stream = await _fileStorage.OpenReadAsync(intakeFileStoragePath, cancellationToken);
        if (stream == null)
            return result;
        try
        {
            using var workbook = new XLWorkbook(stream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1, payerColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
            }
            // Without the payer column this method returns nothing, even when the intake does have
            // claim IDs.
            if (idColIdx < 0 || payerColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1).ToList();
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var id = GetCellString(wsRow, idColIdx);
                var payerName = GetCellString(wsRow, payerColIdx);
                if (!string.IsNullOrWhiteSpace(id))
                    result.Add((id.Trim(), payerName?.Trim() ?? ""));
            }
        }
        catch
        {
            // Return empty on parse error
        }
        finally
        {
            // Runs after the workbook's using scope inside try has ended, including on the early
            // returns for an empty sheet or missing columns.
            await stream.DisposeAsync();
        }
        return result;
    }

    /// <summary>
    /// Plan-NotFound counterpart of ParsePayerNotFoundExclusions, with the same empty result when
    /// required columns are missing.
    /// </summary>
    public IReadOnlyList<string> ParsePlanNotFoundExclusions(Stream fileStream)
    {
        return ParseExcelForExclusions(fileStream, "Client Claim ID", "Action");
    }

    /// <summary>Parse uploaded Plan-NotFound file with validation. Returns (excluded ids, error message). If required columns are missing, errorMessage is set and excluded list is empty; call sites should not apply exclusions in that case. Uses first column whose header starts with required name.</summary>
    public (IReadOnlyList<string> ExcludedIds, string? ErrorMessage) TryParsePlanNotFoundExclusions(Stream fileStream)
    {
        // Same check as TryParsePayerNotFoundExclusions, applied to the Plan-NotFound upload: a
        // message comes back when either required column could not be located, and the excluded
        // IDs otherwise.
        var (excluded, hasId, hasAction) = ParseExcelForExclusionsWithValidation(fileStream, "Client Claim ID", "Action");
        if (!hasId || !hasAction)
            return (excluded, "The file must contain column headers 'Client Claim ID' and 'Action'. Use the downloaded template and do not rename or remove columns.");
        return (excluded, null);
    }

    /// <summary>Parse Payer-NotFound uploaded file: rows with Action = Resolve → (Primary Payer Name, Client Claim ID) so DataProcessing can set SetPrimaryBlank only for those rows. Uses first column whose header starts with required name. Any Exclude or empty → not in list; row stays as-is (no change).</summary>
    public IReadOnlyList<(string ClientClaimId, string PayerName)> ParsePayerNotFoundResolveRows(Stream fileStream)
    {
        // Needs the payer and claim ID columns; the Action column is optional and found only by an
        // exact header match, unlike the prefix match of MatchesActionHeader. When there is no
        // Action column every data row counts as Resolve: a sheet holding just "Primary Payer
        // Name" and "Client Claim ID" returns every row whose two cells are both non-blank.
        var result = new List<(string ClientClaimId, string PayerName)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int payerColIdx = -1;
            int idColIdx = -1;
            int actionColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (actionColIdx < 0 && string.Equals(header, "Action", StringComparison.OrdinalIgnoreCase)) actionColIdx = colIdx;
            }
            if (payerColIdx < 0 || idColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                // The "Resolve" default is what makes a missing Action column mean resolve every
                // row; a header such as "Actions" is not an exact match, so it also leads to this
                // default.
                var action = actionColIdx >= 0 ? GetCellString(wsRow, actionColIdx).Trim() : "Resolve";
                if (!string.Equals(action, "Resolve", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = GetCellString(wsRow, idColIdx).Trim();
                var payerName = GetCellString(wsRow, payerColIdx).Trim();
                // Both values were trimmed first, so a cell holding only spaces counts as empty
                // and its row is skipped.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(payerName))
                    result.Add((id, payerName));
            }
        }
        catch
        {
            // Parsing failed; return empty
        }
        return result;
    }

    /// <summary>Parse Plan-NotFound uploaded file: rows with Action = Resolve → (PayerName, PlanName?, PlanId?, ClientClaimId) so DataProcessing can update only that plan's fields for those claim IDs.</summary>
    public IReadOnlyList<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)> ParsePlanNotFoundResolveRows(Stream fileStream)
    {
        // Only the claim ID column is required; payer becomes empty text when its column is
        // missing, and plan name or plan ID become null when their column is missing or the
        // trimmed cell is empty. Action follows the same rule as ParsePayerNotFoundResolveRows:
        // exact header only, and every row counts as Resolve without one.
        var result = new List<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int payerColIdx = -1;
            int planNameColIdx = -1;
            int planIdColIdx = -1;
            int idColIdx = -1;
            int actionColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planNameColIdx < 0 && (string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase))) planNameColIdx = colIdx;
                // Plan ID accepts only these two exact headers here, while
                // ParsePlanNotFoundFileToGetPayerPlanKeys and ReadIntakeClaimIdPayerPlanAsync also
                // take any header starting with "Plan ID".
                if (planIdColIdx < 0 && (string.Equals(header, "Responsible Plan ID #", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan ID", StringComparison.OrdinalIgnoreCase))) planIdColIdx = colIdx;
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (actionColIdx < 0 && string.Equals(header, "Action", StringComparison.OrdinalIgnoreCase)) actionColIdx = colIdx;
            }
            if (idColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var action = actionColIdx >= 0 ? GetCellString(wsRow, actionColIdx).Trim() : "Resolve";
                if (!string.Equals(action, "Resolve", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = GetCellString(wsRow, idColIdx).Trim();
                if (string.IsNullOrEmpty(id))
                    continue;
                var payerName = payerColIdx >= 0 ? GetCellString(wsRow, payerColIdx).Trim() : "";
                var planName = planNameColIdx >= 0 ? GetCellString(wsRow, planNameColIdx).Trim() : null;
                var planId = planIdColIdx >= 0 ? GetCellString(wsRow, planIdColIdx).Trim() : null;
                // An empty plan name or ID after trimming is stored as null, so callers can tell
                // an unset plan field from one the user filled in.
                result.Add((id, payerName, string.IsNullOrEmpty(planName) ? null : planName, string.IsNullOrEmpty(planId) ? null : planId));
            }
        }
        catch
        {
            // Parsing failed; return empty
        }
        return result;
    }

    /// <summary>
    /// Runs the shared Exclude scan on a rendering provider participation upload; IDs come back
    /// only when the sheet has a Client Claim ID column and an Action-like column, otherwise the
    /// list is empty.
    /// </summary>
    public IReadOnlyList<string> ParseRenderingProviderParticipationExclusions(Stream fileStream)
    {
        return ParseExcelForExclusions(fileStream, "Client Claim ID", "Action");
    }

    /// <summary>Parse rendering provider participation file: rows where Participation Status = IN, OUT or OON → (ProviderName, PayerName, PlanName?, normalized status). Uses first column whose header starts with required name.</summary>
    public IReadOnlyList<(string ProviderName, string PayerName, string? PlanName, string? ParticipationStatus)> ParseRenderingProviderParticipationResolveRows(Stream fileStream)
    {
        // Needs the provider and payer columns; plan and participation are optional. The payer
        // match also accepts any header starting with "Payer", and participation any header
        // starting with "Participation", which is how the generated "Participation Status (In /
        // Out)" header is found. Rows whose status is blank or not IN, OUT or OON are left out, so
        // unfilled rows never appear in the result.
        var result = new List<(string ProviderName, string PayerName, string? PlanName, string? ParticipationStatus)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null) return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int providerColIdx = -1, payerColIdx = -1, planColIdx = -1, participationColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (providerColIdx < 0 && (string.Equals(header, "Rendering Provider Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Rendering Provider", StringComparison.OrdinalIgnoreCase))) providerColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Payer Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planColIdx < 0 && (string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase))) planColIdx = colIdx;
                if (participationColIdx < 0 && (string.Equals(header, "Participation Status", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Participation", StringComparison.OrdinalIgnoreCase))) participationColIdx = colIdx;
            }
            // Without a provider or payer column no combination can be formed, so the result is
            // empty.
            if (providerColIdx < 0 || payerColIdx < 0) return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var provider = GetCellString(wsRow, providerColIdx).Trim();
                var payer = GetCellString(wsRow, payerColIdx).Trim();
                // Plan stays null when there is no plan column; an empty trimmed cell is turned
                // into null when the tuple is built below.
                var plan = planColIdx >= 0 ? GetCellString(wsRow, planColIdx).Trim() : null;
                var participationStatus = participationColIdx >= 0 ? GetCellString(wsRow, participationColIdx).Trim() : "";
                if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(payer))
                    continue;
                // Example: a cell " out " is trimmed to "out" and normalized to "OON"; "Pending"
                // gives null and the row is skipped.
                var normalized = NormalizeParticipationStatus(participationStatus);
                if (normalized == null)
                    continue;
                result.Add((provider, payer, string.IsNullOrEmpty(plan) ? null : plan, normalized));
            }
        }
        catch { }
        return result;
    }

    /// <summary>Normalize Participation Status from upload: IN stays IN; OUT or OON both stored as OON. Case-insensitive. Returns null if not one of IN/OUT/OON.</summary>
    private static string? NormalizeParticipationStatus(string value)
    {
        // Trims again so the method also works on untrimmed input; the results are upper-case
        // literals, so a typed "in" comes back as "IN".
        var v = value.Trim();
        if (string.Equals(v, "IN", StringComparison.OrdinalIgnoreCase))
            return "IN";
        if (string.Equals(v, "OUT", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "OON", StringComparison.OrdinalIgnoreCase))
            return "OON";
        return null;
    }

    /// <summary>Parse provider participation file and return all unique (Provider, Payer, PlanName?) combos (no Status filter). Used to find combos the user did not fill so they stay pending for next run.</summary>
    public IReadOnlyList<(string ProviderName, string PayerName, string? PlanName)> ParseAllProviderParticipationCombos(Stream fileStream)
    {
        // Returns each distinct provider, payer and plan combination once, ignoring the
        // participation column. Comparison ignores case, and the first spelling met in the sheet
        // is the one kept. Rows with a blank provider or payer are skipped before the duplicate
        // check.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string ProviderName, string PayerName, string? PlanName)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null) return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int providerColIdx = -1, payerColIdx = -1, planColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (providerColIdx < 0 && (string.Equals(header, "Rendering Provider Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Rendering Provider", StringComparison.OrdinalIgnoreCase))) providerColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Payer Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planColIdx < 0 && (string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase))) planColIdx = colIdx;
            }
            if (providerColIdx < 0 || payerColIdx < 0) return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var provider = GetCellString(wsRow, providerColIdx).Trim();
                var payer = GetCellString(wsRow, payerColIdx).Trim();
                var plan = planColIdx >= 0 ? GetCellString(wsRow, planColIdx).Trim() : null;
                if (string.IsNullOrEmpty(provider) || string.IsNullOrEmpty(payer)) continue;
                // The key joins the three trimmed values with "|" and lower-cases them; a missing
                // plan column and a blank plan cell both give an empty third part, so "A|B|"
                // covers both and they count as one combination.
                var key = $"{provider}|{payer}|{plan ?? ""}".ToLowerInvariant();
                if (!seen.Add(key)) continue;
                result.Add((provider, payer, string.IsNullOrEmpty(plan) ? null : plan));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Builds the facility participation sheet in the same layout as the rendering provider one,
    /// plus a Status column. The column 7 header "Participation Status (IN / OON)" is found by
    /// ParseFacilityParticipationResolveRows through its "Participation" prefix, and only IN or OON
    /// in that column is read back.
    /// </summary>
    public ArAnalysisFileResponse GenerateFacilityParticipationPendingFile(IReadOnlyList<FacilityParticipationPendingRowDto> rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("FacilityParticipation");
        sheet.Cell(1, 1).Value = "Facility / Location Name";
        sheet.Cell(1, 2).Value = "Payer Name";
        sheet.Cell(1, 3).Value = "Plan Name";
        sheet.Cell(1, 4).Value = "Plan ID / Prefix";
        sheet.Cell(1, 5).Value = "Plan Type";
        sheet.Cell(1, 6).Value = "DOS Range";
        sheet.Cell(1, 7).Value = "Participation Status (IN / OON)";
        sheet.Cell(1, 8).Value = "Status";

        for (var c = 1; c <= 8; c++)
        {
            sheet.Cell(1, c).Style.Font.Bold = true;
            sheet.Cell(1, c).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E1F2");
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var row = i + 2;
            sheet.Cell(row, 1).Value = r.FacilityName;
            sheet.Cell(row, 2).Value = r.PrimaryPayerName;
            sheet.Cell(row, 3).Value = r.PlanName ?? "";
            sheet.Cell(row, 4).Value = r.PlanIdPrefix ?? "";
            sheet.Cell(row, 5).Value = r.PlanType ?? "";
            sheet.Cell(row, 6).Value = r.DosRange;
            sheet.Cell(row, 7).Value = r.ParticipationStatus;
            // Column 8 is written for the user's reference; ParseFacilityParticipationResolveRows
            // matches no "Status" header, so edits to it are not read back.
            sheet.Cell(row, 8).Value = r.Status;

            // Each data row gets a dropdown on its own column 7 cell limited to IN and OON, the
            // only two values the facility parser accepts; rows the user adds below the last
            // generated row carry no such list.
            var dataValidation = sheet.Range(row, 7, row, 7).CreateDataValidation();
            dataValidation.List("IN,OON");
        }

        sheet.Row(1).Height = 20;
        sheet.SheetView.FreezeRows(1);

        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return new ArAnalysisFileResponse(stream, "FacilityParticipation-Pending.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
    }

    /// <summary>
    /// Same shared Exclude scan as the rendering provider variant, applied to the facility
    /// participation upload.
    /// </summary>
    public IReadOnlyList<string> ParseFacilityParticipationExclusions(Stream fileStream)
    {
        return ParseExcelForExclusions(fileStream, "Client Claim ID", "Action");
    }

    /// <summary>
    /// Needs the facility and payer columns. A facility header may be the generated "Facility /
    /// Location Name" or anything starting with "Facility" or "Location". Only IN and OON are
    /// accepted, in any case, and stored upper-cased; OUT, which the rendering provider parser maps
    /// to OON, is not accepted here. Example: "oon" becomes "OON", while "Out" drops the row.
    /// </summary>
    public IReadOnlyList<(string FacilityName, string PayerName, string? PlanName, string ParticipationStatus)> ParseFacilityParticipationResolveRows(Stream fileStream)
    {
        var result = new List<(string FacilityName, string PayerName, string? PlanName, string ParticipationStatus)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null) return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int facilityColIdx = -1, payerColIdx = -1, planColIdx = -1, participationColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (facilityColIdx < 0 && (string.Equals(header, "Facility / Location Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Facility", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Location", StringComparison.OrdinalIgnoreCase))) facilityColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Payer Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planColIdx < 0 && (string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase))) planColIdx = colIdx;
                if (participationColIdx < 0 && (string.Equals(header, "Participation Status", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Participation", StringComparison.OrdinalIgnoreCase))) participationColIdx = colIdx;
            }
            if (facilityColIdx < 0 || payerColIdx < 0) return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var facility = GetCellString(wsRow, facilityColIdx).Trim();
                var payer = GetCellString(wsRow, payerColIdx).Trim();
                var plan = planColIdx >= 0 ? GetCellString(wsRow, planColIdx).Trim() : null;
                var participationStatus = participationColIdx >= 0 ? GetCellString(wsRow, participationColIdx).Trim() : "";
                if (string.IsNullOrEmpty(facility) || string.IsNullOrEmpty(payer))
                    continue;
                if (string.Equals(participationStatus, "IN", StringComparison.OrdinalIgnoreCase) || string.Equals(participationStatus, "OON", StringComparison.OrdinalIgnoreCase))
                    result.Add((facility, payer, string.IsNullOrEmpty(plan) ? null : plan, participationStatus.ToUpperInvariant()));
            }
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Facility counterpart of ParseAllProviderParticipationCombos: same header rules as
    /// ParseFacilityParticipationResolveRows, no status filter, and one entry per case-insensitive
    /// facility, payer and plan key, keeping the first spelling seen.
    /// </summary>
    public IReadOnlyList<(string FacilityName, string PayerName, string? PlanName)> ParseAllFacilityParticipationCombos(Stream fileStream)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string FacilityName, string PayerName, string? PlanName)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null) return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int facilityColIdx = -1, payerColIdx = -1, planColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (facilityColIdx < 0 && (string.Equals(header, "Facility / Location Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Facility", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Location", StringComparison.OrdinalIgnoreCase))) facilityColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Payer Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planColIdx < 0 && (string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase))) planColIdx = colIdx;
            }
            if (facilityColIdx < 0 || payerColIdx < 0) return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var facility = GetCellString(wsRow, facilityColIdx).Trim();
                var payer = GetCellString(wsRow, payerColIdx).Trim();
                var plan = planColIdx >= 0 ? GetCellString(wsRow, planColIdx).Trim() : null;
                if (string.IsNullOrEmpty(facility) || string.IsNullOrEmpty(payer)) continue;
                var key = $"{facility}|{payer}|{plan ?? ""}".ToLowerInvariant();
                if (!seen.Add(key)) continue;
                result.Add((facility, payer, string.IsNullOrEmpty(plan) ? null : plan));
            }
        }
        catch { }
        return result;
    }

    /// <summary>Returns (exclusion ids where Action=Exclude, whether required headers exist). Uses column order and prefix matching so header naming (case/spaces) doesn't break.</summary>
    private static (List<string> exclusionIds, bool hasIdColumn, bool hasActionColumn) ParseExcelForExclusionsWithValidation(Stream fileStream, string idColumnName, string actionColumnName)
    {
        // Shared by every *Exclusions and TryParse*Exclusions method. The two flags are set only
        // once the header row has been scanned, so an empty sheet or an exception before that
        // leaves both false, while an exception during the data rows keeps the flags true and
        // returns the IDs collected up to that point.
        var exclusionIds = new List<string>();
        var hasIdColumn = false;
        var hasActionColumn = false;
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return (exclusionIds, hasIdColumn, hasActionColumn);

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1;
            int actionColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, idColumnName))
                    idColIdx = colIdx;
                if (actionColIdx < 0 && MatchesActionHeader(header, actionColumnName))
                    actionColIdx = colIdx;
            }
            hasIdColumn = idColIdx >= 0;
            hasActionColumn = actionColIdx >= 0;
            if (idColIdx < 0 || actionColIdx < 0)
                return (exclusionIds, hasIdColumn, hasActionColumn);

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                // Only Exclude, in any case and with spaces trimmed, marks a claim for exclusion;
                // Resolve, blank and any other text are passed over.
                var action = GetCellString(wsRow, actionColIdx).Trim();
                if (!string.Equals(action, "Exclude", StringComparison.OrdinalIgnoreCase))
                    continue;
                var id = GetCellString(wsRow, idColIdx);
                if (!string.IsNullOrWhiteSpace(id))
                    exclusionIds.Add(id.Trim());
            }
        }
        catch
        {
            // Parsing failed; return what we have
        }
        return (exclusionIds, hasIdColumn, hasActionColumn);
    }

    /// <summary>True if header is a valid Action column (exact or prefix match). Handles "Action(s) - A" and similar.</summary>
    private static bool MatchesActionHeader(string header, string actionColumnName)
    {
        // Headers reach this method already trimmed by GetHeaderCellsInColumnOrder. Beyond the
        // exact name, any header beginning with "Actio" matches whatever actionColumnName says, so
        // "Actions", "Action Taken" and "Actio" all select the column.
        if (string.IsNullOrEmpty(header)) return false;
        if (string.Equals(header, actionColumnName, StringComparison.OrdinalIgnoreCase))
            return true;
        return header.StartsWith("Action", StringComparison.OrdinalIgnoreCase)
            || header.StartsWith("Actio", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Header row cells in column order so first header match is the true Client Claim ID column.</summary>
    private static List<(int colIdx, string header)> GetHeaderCellsInColumnOrder(IXLRangeRow headerRow)
    {
        // Returns one entry per used cell in the header row as (zero-based column index, trimmed
        // text). Empty header cells are not listed, so indexes can have gaps: headers in A and C
        // give 0 and 2. Sorting by column keeps every caller's first-match rule equal to the
        // leftmost column.
        return headerRow.CellsUsed()
            .Select(c => (c.Address.ColumnNumber - 1, (c.GetString() ?? "").Trim()))
            .OrderBy(t => t.Item1)
            .ToList();
    }

    /// <summary>
    /// Drops the validation flags, so callers cannot tell a file with missing columns from one with
    /// no Exclude rows.
    /// </summary>
    private static List<string> ParseExcelForExclusions(Stream fileStream, string idColumnName, string actionColumnName)
    {
        return ParseExcelForExclusionsWithValidation(fileStream, idColumnName, actionColumnName).exclusionIds;
    }

    /// <summary>
    /// Matches idColumnName exactly in any case; the prefix fallback applies only when the name
    /// asked for is "Client Claim ID". Then any header starting with "Client Clai" matches, for
    /// example "Client Claim #" or "CLIENT CLAIM ID (ORIG)". For any other idColumnName only the
    /// exact text selects a column.
    /// </summary>
    private static bool MatchesClientClaimIdHeader(string header, string idColumnName)
    {
        if (string.IsNullOrEmpty(header)) return false;
        if (string.Equals(header, idColumnName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.Equals(idColumnName, "Client Claim ID", StringComparison.OrdinalIgnoreCase))
            return false;
        var trimmed = header.Trim();
        return trimmed.StartsWith("Client Claim", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("Client Clai", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// colIndex is the zero-based index from the header scan, so one is added for ClosedXML's
    /// one-based columns: index 2 reads column C. The cell comes from the whole worksheet row, so
    /// the column stays absolute, and the result is a string in every case, never null.
    /// </summary>
    private static string GetCellString(IXLRow row, int colIndex)
    {
        var cell = row.Cell(colIndex + 1);
        return cell?.GetString() ?? "";
    }

    /// <summary>Parse uploaded Excel file (Client Manual Updates Needed): all claim IDs from "Client Claim ID" column (regardless of Action) e.g. Not Found in DB.</summary>
    public IReadOnlyList<string> ParseAllClaimIdsFromExcel(Stream fileStream, string idColumnName)
    {
        // Collects every non-blank claim ID under the first header that matches idColumnName, in
        // sheet order, whatever the Action column says. Duplicate IDs are kept. The header loop
        // breaks at the first match, so only the leftmost matching column is read.
        var result = new List<string>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (MatchesClientClaimIdHeader(header, idColumnName))
                {
                    idColIdx = colIdx;
                    break;
                }
            }
            if (idColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var id = GetCellString(wsRow, idColIdx);
                if (!string.IsNullOrWhiteSpace(id))
                    result.Add(id.Trim());
            }
        }
        catch
        {
            // Parsing failed
        }
        return result;
    }

    /// <summary>Parse Payer-NotFound file: collect all payer names from "Primary Payer Name" column (ClosedXML). Used when Excel not found so we still know which payer names attempted → NotFound.</summary>
    public IReadOnlyList<string> ParsePayerNamesFromPayerNotFoundFile(Stream fileStream)
    {
        // Collects the distinct payer names of every row, ignoring Action, comparing duplicates
        // without regard to case and keeping the first spelling seen. The header loop stops at the
        // leftmost "Primary Payer" column. A HashSet has no defined order, so callers should not
        // rely on the list following the sheet's row order.
        var payerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return payerNames.ToList();

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int payerColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))
                {
                    payerColIdx = colIdx;
                    break;
                }
            }
            if (payerColIdx < 0)
                return payerNames.ToList();

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var name = GetCellString(wsRow, payerColIdx);
                if (!string.IsNullOrWhiteSpace(name))
                    payerNames.Add(name.Trim());
            }
        }
        catch
        {
            // Parsing failed
        }
        return payerNames.ToList();
    }

    /// <summary>Parse Plan-NotFound file: collect (PayerName, PlanName?, PlanId?) per row for full-claim update. Used when intake Excel not found (TryParsePlanNotFoundExclusions also used for excluded IDs).</summary>
    public IReadOnlyList<(string PayerName, string? PlanName, string? PlanId)> ParsePlanNotFoundFileToGetPayerPlanKeys(Stream fileStream)
    {
        // Returns one entry per row with a non-blank payer, in sheet order, keeping duplicates and
        // ignoring Action. Plan name needs an exact "Responsible Plan Name" or "Plan Name" header,
        // while plan ID also takes any header starting with "Plan ID", such as "Plan ID / Prefix".
        // Blank plan cells become null.
        var result = new List<(string PayerName, string? PlanName, string? PlanId)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int payerColIdx = -1;
            int planNameColIdx = -1;
            int planIdColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase)))
                    payerColIdx = colIdx;
                if (planNameColIdx < 0 && (string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase)))
                    planNameColIdx = colIdx;
                if (planIdColIdx < 0 && (string.Equals(header, "Responsible Plan ID #", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan ID #", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Plan ID", StringComparison.OrdinalIgnoreCase)))
                    planIdColIdx = colIdx;
            }
            // Payer is the only required column here; a sheet without a "Primary Payer" header
            // returns nothing even when it has plan columns.
            if (payerColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var payerName = GetCellString(wsRow, payerColIdx);
                if (string.IsNullOrWhiteSpace(payerName))
                    continue;
                var planName = planNameColIdx >= 0 ? GetCellString(wsRow, planNameColIdx) : null;
                var planId = planIdColIdx >= 0 ? GetCellString(wsRow, planIdColIdx) : null;
                result.Add((payerName.Trim(), string.IsNullOrWhiteSpace(planName) ? null : planName.Trim(), string.IsNullOrWhiteSpace(planId) ? null : planId.Trim()));
            }
        }
        catch
        {
            // Parsing failed
        }
        return result;
    }

    /// <summary>Read from the current analysis session intake file: (ClientClaimId, PayerName, PlanName?, PlanId?) per row. Used when Plan-NotFound Excel has no Payer columns but intake has all combos.</summary>
    public async Task<IReadOnlyList<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)>> ReadIntakeClaimIdPayerPlanAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default)
    {
        // Reads the stored intake workbook, opening and disposing the stream itself as
        // ReadIntakeClaimIdAndPayerNamesAsync does. Claim ID and primary payer columns are
        // required; rows with a blank claim ID are skipped, a blank payer gives empty text, and
        // blank plan name or ID give null. Plan columns follow the same header rules as
        // ParsePlanNotFoundFileToGetPayerPlanKeys.
        var result = new List<(string ClientClaimId, string PayerName, string? PlanName, string? PlanId)>();
        var stream = await _fileStorage.OpenReadAsync(intakeFileStoragePath, cancellationToken);
        if (stream == null)
            return result;
        try
        {
            using var workbook = new XLWorkbook(stream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1;
            int payerColIdx = -1;
            int planNameColIdx = -1;
            int planIdColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planNameColIdx < 0 && (string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase))) planNameColIdx = colIdx;
                if (planIdColIdx < 0 && (string.Equals(header, "Responsible Plan ID #", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan ID #", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Plan ID", StringComparison.OrdinalIgnoreCase))) planIdColIdx = colIdx;
            }
            if (idColIdx < 0 || payerColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1).ToList();
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var id = GetCellString(wsRow, idColIdx);
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var payerName = GetCellString(wsRow, payerColIdx);
                var planName = planNameColIdx >= 0 ? GetCellString(wsRow, planNameColIdx) : null;
                var planId = planIdColIdx >= 0 ? GetCellString(wsRow, planIdColIdx) : null;
                result.Add((id.Trim(), payerName?.Trim() ?? "", string.IsNullOrWhiteSpace(planName) ? null : planName.Trim(), string.IsNullOrWhiteSpace(planId) ? null : planId.Trim()));
            }
        }
        catch
        {
            // Parsing failed; return empty
        }
        finally
        {
            // Releases the storage stream on every path out of the try block, including parse
            // failures swallowed by the catch.
            await stream.DisposeAsync();
        }
        return result;
    }

    /// <summary>Parse Provider-Participation file: collect (ProviderName, PayerName, PlanName?) per row regardless of participation status. Used when Excel not found so we still know which combos were attempted → NotFound.</summary>
    public IReadOnlyList<(string ProviderName, string PayerName, string? PlanName)> ParseProviderParticipationFileToGetProviderPayerPlanKeys(Stream fileStream)
    {
        // Returns one entry per row with both a provider and a payer, in sheet order, keeping
        // duplicates and ignoring the participation column; ParseAllProviderParticipationCombos by
        // contrast removes repeats. A blank plan cell or a missing plan column gives null.
        var result = new List<(string ProviderName, string PayerName, string? PlanName)>();
        try
        {
            using var workbook = new XLWorkbook(fileStream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int providerColIdx = -1;
            int payerColIdx = -1;
            int planColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (providerColIdx < 0 && (string.Equals(header, "Rendering Provider Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Rendering Provider", StringComparison.OrdinalIgnoreCase)))
                    providerColIdx = colIdx;
                // The participation file's "Payer Name" and the intake's "Primary Payer Name" are
                // both matched, as in the other participation parsers.
                if (payerColIdx < 0 && (string.Equals(header, "Payer Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Payer", StringComparison.OrdinalIgnoreCase)))
                    payerColIdx = colIdx;
                if (planColIdx < 0 && (string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase)))
                    planColIdx = colIdx;
            }
            if (providerColIdx < 0 || payerColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1);
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var providerName = GetCellString(wsRow, providerColIdx);
                var payerName = GetCellString(wsRow, payerColIdx);
                if (string.IsNullOrWhiteSpace(providerName) || string.IsNullOrWhiteSpace(payerName))
                    continue;
                var planName = planColIdx >= 0 ? GetCellString(wsRow, planColIdx) : null;
                result.Add((providerName.Trim(), payerName.Trim(), string.IsNullOrWhiteSpace(planName) ? null : planName.Trim()));
            }
        }
        catch
        {
            // Parsing failed
        }
        return result;
    }

    /// <summary>Read from the current analysis session intake file: (ClientClaimId, ProviderName, PayerName, PlanName?) per row.</summary>
    public async Task<IReadOnlyList<(string ClientClaimId, string ProviderName, string PayerName, string? PlanName)>> ReadIntakeClaimIdProviderPayerPlanAsync(string intakeFileStoragePath, CancellationToken cancellationToken = default)
    {
        // Reads the stored intake workbook and pairs each non-blank claim ID with its rendering
        // provider, primary payer and plan. The claim ID, provider and payer columns must all be
        // found or the result is empty; a blank provider or payer cell still yields a row with
        // empty text in that field. Plan name needs an exact header and becomes null when blank.
        var result = new List<(string ClientClaimId, string ProviderName, string PayerName, string? PlanName)>();
        var stream = await _fileStorage.OpenReadAsync(intakeFileStoragePath, cancellationToken);
        if (stream == null)
            return result;
        try
        {
            using var workbook = new XLWorkbook(stream);
            var sheet = workbook.Worksheet(1);
            var range = sheet.RangeUsed();
            if (range == null)
                return result;

            var headerCells = GetHeaderCellsInColumnOrder(range.FirstRow());
            int idColIdx = -1;
            int providerColIdx = -1;
            int payerColIdx = -1;
            int planNameColIdx = -1;
            foreach (var (colIdx, header) in headerCells)
            {
                if (idColIdx < 0 && MatchesClientClaimIdHeader(header, "Client Claim ID")) idColIdx = colIdx;
                if (providerColIdx < 0 && (string.Equals(header, "Rendering Provider Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Rendering Provider", StringComparison.OrdinalIgnoreCase))) providerColIdx = colIdx;
                if (payerColIdx < 0 && (string.Equals(header, "Primary Payer Name", StringComparison.OrdinalIgnoreCase) || header.StartsWith("Primary Payer", StringComparison.OrdinalIgnoreCase))) payerColIdx = colIdx;
                if (planNameColIdx < 0 && (string.Equals(header, "Responsible Plan Name", StringComparison.OrdinalIgnoreCase) || string.Equals(header, "Plan Name", StringComparison.OrdinalIgnoreCase))) planNameColIdx = colIdx;
            }
            if (idColIdx < 0 || providerColIdx < 0 || payerColIdx < 0)
                return result;

            var dataRows = range.Rows().Skip(1).ToList();
            foreach (var row in dataRows)
            {
                var wsRow = row.WorksheetRow();
                var id = GetCellString(wsRow, idColIdx);
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                var providerName = GetCellString(wsRow, providerColIdx);
                var payerName = GetCellString(wsRow, payerColIdx);
                var planName = planNameColIdx >= 0 ? GetCellString(wsRow, planNameColIdx) : null;
                result.Add((id.Trim(), providerName?.Trim() ?? "", payerName?.Trim() ?? "", string.IsNullOrWhiteSpace(planName) ? null : planName.Trim()));
            }
        }
        catch
        {
            // Parsing failed; return empty
        }
        finally
        {
            // Disposing in finally releases the storage stream even when parsing throws or returns
            // early after an empty sheet or missing columns.
            await stream.DisposeAsync();
        }
        return result;
    }
}
