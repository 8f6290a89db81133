/*
 * Drives one analysis session end to end against reference data that enters only through the
 * bulk-import services, then checks the stored claim values. Sheet fills an import template with
 * "prefix=value" rows, ImportAsync feeds it to the settings importer under the test organization,
 * and Intake builds the claim workbook the pipeline reads. The test imports payers, plans, rules
 * and schedule headers, then schedule lines and ZIP mappings. It saves a session that points at
 * the uploaded intake, reruns the pipeline and acknowledges each gate it pauses at until the run
 * succeeds, and compares line, claim and session totals with hand-computed figures.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Helpers;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using MeldaLix.Infrastructure.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stage = MeldaLix.Domain.Enums.ArAnalysisPipelineStage;
using T = MeldaLix.Domain.Enums.SettingsImportType;

namespace MeldaLix.Tests;

/// <summary>Issue 5's done-when: a run from intake to Completed prices claims from imported reference data.</summary>
public class ArImportedValuesTests
{
    /// <summary>
    /// Every tenant scope, import and session in this class uses this one organization id, so the
    /// imported rows and the session belong to the same tenant.
    /// </summary>
    private static readonly Guid Org = Guid.NewGuid();

    /// <summary>Writes rows ("Header prefix=value|...") under a template's header row.</summary>
    private static MemoryStream Sheet(byte[] template, params string[] rows)
    {
        // The workbook is opened from the service's own template, so the header text matches what
        // the importer expects.
        using var wb = new XLWorkbook(new MemoryStream(template));
        var ws = wb.Worksheet(1);
        // Headers are read once from row 1. Data row r goes to sheet row r + 2, just below the
        // header.
        var headers = ws.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
        // Each cell such as "Payer Name=Acme" is split at its first '=' only, so a value may
        // itself contain '='. Its column is the first header that starts with the prefix, plus
        // one, because FindIndex is zero-based and sheet columns start at 1. Every prefix must
        // therefore match some header, and a prefix that is the start of an earlier header lands
        // in that earlier column.
        for (var r = 0; r < rows.Length; r++)
            foreach (var cell in rows[r].Split('|').Select(c => c.Split('=', 2)))
                ws.Cell(r + 2, headers.FindIndex(h => h.StartsWith(cell[0])) + 1).Value = cell[1];
        var ms = new MemoryStream();
        wb.SaveAs(ms);
        // The stream is rewound so the importer reads the saved workbook from its start.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// Each import runs in a fresh tenant scope and asserts success, with the importer's errors
    /// joined into the failure message so a rejected row shows why.
    /// </summary>
    private static async Task ImportAsync(WebApplication app, T kind, params string[] rows)
    {
        using var scope = app.Services.TenantScope(Org);
        var import = scope.ServiceProvider.GetRequiredService<ISettingsBulkImportService>();
        var result = await import.ImportAsync(kind, Org, Sheet(import.GetTemplate(kind), rows), "import.xlsx");
        Assert.True(result.Success, string.Join("\n", result.Errors));
    }

    /// <summary>
    /// Each tuple becomes one intake row, and rows that share a Claim id form one claim with
    /// several lines. Headers and values are matched by position, so a new column must be added to
    /// both arrays at the same index.
    /// </summary>
    private static byte[] Intake(params (string Claim, string Payer, string Plan, string Cpt, int Units, decimal Billed, decimal Paid)[] lines)
    {
        string[] headers = { "Client Claim ID", "Client Entity Name", "Rendering Provider Name", "Patient Name", "DOB", "Date of Service", "Primary Payer Name",
            "Responsible Payer Name", "Responsible Plan Name", "CPT", "Units", "Billed Amount", "Insurance Payment Amount", "Location Name", "State", "Zip Code", "POS" };
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Intake");
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < lines.Length; r++)
        {
            var l = lines[r];
            // The payer fills both Primary and Responsible payer. NY and ZIP 10001 tie every line
            // to the imported NY schedules and ZIP mapping, and "Dr A" with the payer and plan
            // forms the participation key preset on the session.
            string[] values = { l.Claim, "Clinic", "Dr A", "Ann Lee", "1980-01-01", "2025-03-10", l.Payer, l.Payer, l.Plan, l.Cpt,
                $"{l.Units}", $"{l.Billed}", $"{l.Paid}", "Main Office", "NY", "10001", "11" };
            for (var c = 0; c < values.Length; c++) ws.Cell(r + 2, c + 1).Value = values[c];
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        // ToArray copies the bytes out, so the stream can be disposed while the caller keeps the
        // workbook.
        return ms.ToArray();
    }

    [Fact]
    public async Task Run_to_completed_stores_MER_values_from_the_imported_rule_schedule_lines_and_zip_mapping()
    {
        await using var app = TestHost.CreateWithFileStore();
        // ruleMultiplier is written into the rule's Multiplier Pct column as is, while
        // commercialMultiplier is stored on the session times 100, as 150. The expected values
        // apply both, 1.10 × 1.5 = 1.65.
        const decimal fee99213 = 80m, fee99214 = 120m, mva99213 = 150m, ruleMultiplier = 1.10m, commercialMultiplier = 1.5m;

        // Plan rows name their payer, so payers are imported before plans.
        await ImportAsync(app, T.Payers, "Payer Name=Acme Health|Entity Type=Insurance", "Payer Name=Metro Auto|Entity Type=Insurance");
        await ImportAsync(app, T.Plans, "Payer Name=Acme Health|Plan Name=Gold PPO|State=NY|Plan Category=Commercial|Plan Type=PPO|OON Benefits=No",
            "Payer Name=Metro Auto|Plan Name=Auto|State=NY|Plan Category=MVA");
        // The expired rule (sort 0) and the later one (sort 2) match the Commercial IN claims too; the one in force with the lowest sort order prices them.
        const string rule = "Responsible Payer Entity Type=Insurance|Responsible Plan Category=Commercial|Provider Participation=InNetwork|Payer Category=CommercialIN"
                            + "|Fee Schedule Applied=Medicare|MER Calculation Scope=FullMer|State=NY";
        await ImportAsync(app, T.ApplicabilityRules,
            $"Sort Order=0|Rule Set Name=Expired|Display Name=Expired|{rule}|Effective End Date=2024-12-31|Multiplier Pct=5",
            $"Sort Order=1|Rule Set Name=Commercial IN|Display Name=Commercial IN|{rule}|Effective Start Date=2025-01-01|Multiplier Pct={ruleMultiplier}",
            $"Sort Order=2|Rule Set Name=Later|Display Name=Later|{rule}|Multiplier Pct=3",
            "Sort Order=3|Rule Set Name=MVA|Display Name=MVA|Responsible Payer Entity Type=Insurance|Responsible Plan Category=MVA|Provider Participation=NA"
            + "|Payer Category=MVA|Fee Schedule Applied=MVA|MER Calculation Scope=FullMer");
        // Two NY Medicare localities ("Area"): ZIP 10001 maps to area 01; area 99 is newer and sorts first by code. MVA claims take the statewide MVA schedule.
        const string schedule = "Category=Medicare|State=NY|Geo Type=Area|Billing Type=Professional|Years=2024,2025";
        // Only the schedule headers are imported here; their CPT lines are added below by looking
        // each schedule up by code.
        await ImportAsync(app, T.FeeSchedules, $"Schedule Code=MED-NY-LOC01|{schedule}|Geo Code=01|Geo Name=Manhattan", $"Schedule Code=MED-NY-ALT99|{schedule}|Geo Code=99|Geo Name=Rest of State",
            "Schedule Code=MVA-NY|Category=MVA|State=NY|Geo Type=State|Billing Type=Professional|Years=2025");

        using (var scope = app.Services.TenantScope(Org))
        {
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            var lines = scope.ServiceProvider.GetRequiredService<IFeeScheduleImportService>();
            // ALT99 gets 999 for both codes and MVA-NY gets 999 for 99214. A claim priced from the
            // wrong schedule or the wrong code would therefore show a 999-based figure instead of
            // the expected one.
            foreach (var (code, fees) in new[] { ("MED-NY-LOC01", (fee99213, fee99214)), ("MED-NY-ALT99", (999m, 999m)), ("MVA-NY", (mva99213, 999m)) })
            {
                // SingleAsync also checks that each schedule code was imported exactly once.
                var id = (await db.FeeSchedules.SingleAsync(f => f.ScheduleCode == code)).Id;
                var result = await lines.ImportLinesAsync(id, Sheet(lines.GetMedicareLinesTemplate(), $"CPT=99213|Fee Amount={fees.Item1}", $"CPT=99214|Fee Amount={fees.Item2}"), "lines.xlsx", default);
                Assert.True(result.Success, string.Join("\n", result.Errors));
            }
            var zips = scope.ServiceProvider.GetRequiredService<IZipGeoMappingImportService>();
            // The Mpfs mapping sends ZIP 10001 to geography 01, which lets the Commercial claims
            // reach MED-NY-LOC01 rather than the area-99 schedule.
            var zipResult = await zips.ImportAsync(ZipGeoFsCategory.Mpfs, Sheet(zips.GetMedicareZipGeoTemplate(), "State=NY|ZIP=10001|GeographyCode=01|GeographyName=Manhattan|Year=2025"), "zips.xlsx", default);
            Assert.True(zipResult.Success, string.Join("\n", zipResult.Errors));
        }

        var sessionId = Guid.NewGuid();
        using (var scope = app.Services.TenantScope(Org))
        {
            // C1 has two lines (99213 with 2 units, and 99214), C2 one Commercial line and C3 one
            // MVA line. Together the three claims exercise multi-unit pricing, the billed cap and
            // the MVA schedule.
            var intake = Intake(("C1", "Acme Health", "Gold PPO", "99213", 2, 300m, 100m), ("C1", "Acme Health", "Gold PPO", "99214", 1, 200m, 50m),
                ("C2", "Acme Health", "Gold PPO", "99213", 1, 100m, 0m), ("C3", "Metro Auto", "Auto", "99213", 1, 200m, 0m));
            // The intake is uploaded under the session's folder, and the returned key is stored as
            // the session's IntakeFileStoragePath.
            var upload = await scope.ServiceProvider.GetRequiredService<IFileStorageService>().UploadAsync(new MemoryStream(intake), "Intake.xlsx", null, $"ARAnalysis/{sessionId}");
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Provider participation is preset to IN for both provider, payer and plan keys, which
            // are written in lower case and joined by '|'.
            db.ARAnalysisSessions.Add(new ARAnalysisSession
            {
                Id = sessionId, OrganizationId = Org, SourceType = "Excel", UploadedAt = DateTimeOffset.UtcNow, IntakeFileName = "Intake.xlsx", IntakeFileStoragePath = upload.Key,
                CommercialMedicareMultiplierPct = commercialMultiplier * 100, ProviderParticipationStatusMapJson = """{"dr a|acme health|gold ppo":"IN","dr a|metro auto|auto":"IN"}""",
            });
            await db.SaveChangesAsync();
        }

        // Run, and acknowledge each gate the run stops at, as the continue command does.
        var gates = new Dictionary<string, Stage>
        {
            ["AwaitingContinueClaimIntegrity"] = Stage.ConflictResolution, ["AwaitingContinuePayerValidation"] = Stage.PayerValidation,
            ["AwaitingContinuePlanValidation"] = Stage.PlanValidation, ["AwaitingContinueProviderParticipation"] = Stage.ProviderParticipation,
            ["AwaitingContinueCategorization"] = Stage.CategorizationGuard, ["AwaitingContinueValueCalculation"] = Stage.ValueCalculationGuard,
            ["AwaitingContinueUnderpayment"] = Stage.UnderpaymentGuard, ["AwaitingContinueContingencyRecovery"] = Stage.ContingencyRecovery,
        };
        // Each pass uses a fresh scope. A failing result must name a known gate, and the run
        // counter caps acknowledgments at the number of gates, so a run that keeps pausing fails
        // instead of looping forever.
        for (var run = 0; ; run++)
        {
            using var scope = app.Services.TenantScope(Org);
            var result = await scope.ServiceProvider.GetRequiredService<IArAnalysisPipelineService>().RunAsync(sessionId, CancellationToken.None);
            if (result.Success) break;
            Assert.True(run < gates.Count && gates.ContainsKey(result.Message!), result.Message);
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The gate name picks the stage to acknowledge, and it is saved before the next pass
            // reruns the pipeline.
            StageAcknowledgmentHelper.Acknowledge(await db.ARAnalysisSessions.SingleAsync(s => s.Id == sessionId), gates[result.Message!]);
            await db.SaveChangesAsync();
        }

        var (dbScope, store) = app.Services.OpenDb();
        using (dbScope)
        {
            var factor = ruleMultiplier * commercialMultiplier;
            // Claims are ordered by id and lines by source row, which keeps the asserted arrays in
            // intake order.
            var claims = await store.ArAnalysisClaimDetails.Include(c => c.LineDetails).Where(c => c.ArAnalysisSessionId == sessionId).OrderBy(c => c.ClientClaimId).ToListAsync();
            var lines = claims.SelectMany(c => c.LineDetails.OrderBy(l => l.SourceRowIndex)).ToList();
            // The MVA line takes its schedule fee unchanged, with neither the rule multiplier nor
            // the Commercial multiplier.
            Assert.Equal(new[] { fee99213 * 2 * factor, fee99214 * factor, fee99213 * factor, mva99213 }, lines.Select(l => l.CptMerFs)); // 264, 198, 132, 150
            Assert.Equal(new[] { "MED-NY-LOC01", "MED-NY-LOC01", "MED-NY-LOC01", "MVA-NY" }, lines.Select(l => l.FeeScheduleCode));
            // Allowed is capped at the billed amount; underpayment is allowed less the payment.
            Assert.Equal(new[] { 164m, 148m, 100m, 150m }, lines.Select(l => l.CptUnderpaymentAllowed));
            // C1 has MER 264 + 198 = 462 and underpayment 164 + 148 = 312. C2 has MER 132 against
            // 100 billed, so it is underbilled by 32. C3 is 150 either way.
            Assert.Equal(new[] { (462m, 312m, false, 0m), (132m, 100m, true, 32m), (150m, 150m, false, 0m) },
                claims.Select(c => (c.ClaimMerFs, c.ClaimUnderpayment, c.IsUnderbilled, c.UnderbilledAmount)));

            var session = await store.ARAnalysisSessions.SingleAsync(s => s.Id == sessionId);
            // The session's underpayment is 312 + 100 + 150 = 562, and C2 is the only underbilled
            // claim.
            Assert.Equal((ArAnalysisSessionStatus.Completed, (decimal?)562m, (decimal?)32m, (int?)1),
                (session.SessionStatus, session.TotalUnderpayment, session.TotalUnderbilledAmount, session.UnderbilledClaimCount));
            var valueSummary = await store.ARAnalysisStageSummaries.SingleAsync(s => s.ARAnalysisSessionId == sessionId && s.Stage == Stage.ValueCalculationGuard);
            // 744 is the sum of the claim MER values, 462 + 132 + 150.
            Assert.Contains("\"claimsAffected\":744", valueSummary.JsonExtras);
        }
    }
}
