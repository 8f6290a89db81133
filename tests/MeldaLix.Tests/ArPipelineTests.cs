/*
 * Exercises the analysis pipeline and its supporting services under one test organization. Intake
 * writes claim lines into a workbook, and SeedReferenceAsync adds payers and plans directly to the
 * database. NewSessionAsync stores a session whose callback can preset fields or acknowledge early
 * stages. RunAsync, AckAsync and SessionAsync each open their own scope to run the pipeline,
 * record an acknowledgment as the continue command does, or reread the session. The pipeline tests
 * alternate runs and acknowledgments and then check stored claims, totals and summaries, while the
 * remaining tests call the no-pay classifier, priority tiers, background runner, gate file service
 * and event logger directly.
 */
using System.Security.Claims;
using System.Text.Json;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Helpers;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.Common.Models;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using MeldaLix.Infrastructure.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stage = MeldaLix.Domain.Enums.ArAnalysisPipelineStage;

namespace MeldaLix.Tests;

public class ArPipelineTests
{
    /// <summary>
    /// Each test builds its own host, and this one id ties together the seeded data, sessions and
    /// tenant scopes within a test.
    /// </summary>
    private static readonly Guid Org = Guid.NewGuid();

    /// <summary>
    /// One intake row. The defaults give Acme, plan Gold, CPT 99213, billed 100 and paid 0.
    /// PayDate, InsBalance and PlanId stay null and become blank cells, while an empty Plan writes
    /// an empty string.
    /// </summary>
    private record Line(string Claim, string Payer = "Acme", string Plan = "Gold", string Cpt = "99213", decimal Billed = 100, decimal Paid = 0,
        string Patient = "Ann Lee", string? PayDate = null, decimal? InsBalance = null, string Dos = "2025-03-10", string? PlanId = null);

    /// <summary>
    /// Column order must match the value order built in Intake index for index, and Units is always
    /// written as "1".
    /// </summary>
    private static readonly string[] Headers =
    {
        "Client Claim ID", "Client Entity Name", "Billing Provider Name", "Rendering Provider Name", "Patient Name", "DOB", "Date of Service",
        "Primary Payer Name", "Responsible Payer Name", "Responsible Plan Name", "CPT", "Units", "Billed Amount", "Insurance Payment Amount",
        "Insurance Payment Date", "Insurance Balance Amount", "Location Name", "State", "Zip Code", "POS", "Responsible Plan ID #",
    };

    /// <summary>
    /// Writes the header row, then one row per Line at sheet row r + 2. A call with no lines yields
    /// a header-only workbook, which the empty-intake check relies on.
    /// </summary>
    private static byte[] Intake(params Line[] lines)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Intake");
        for (var c = 0; c < Headers.Length; c++) ws.Cell(1, c + 1).Value = Headers[c];
        for (var r = 0; r < lines.Length; r++)
        {
            var l = lines[r];
            object?[] values = { l.Claim, "Clinic", "Clinic Billing", "Dr A", l.Patient, "1980-01-01", l.Dos, l.Payer, l.Payer, l.Plan, l.Cpt, "1",
                l.Billed, l.Paid, l.PayDate, l.InsBalance, "Main Office", "NY", "10001", "11", l.PlanId };
            // Null values are skipped so the cell stays blank. Everything else is written as an
            // invariant-culture string, so a decimal never picks up the machine's decimal
            // separator.
            for (var c = 0; c < values.Length; c++)
                if (values[c] != null) ws.Cell(r + 2, c + 1).Value = Convert.ToString(values[c], System.Globalization.CultureInfo.InvariantCulture);
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>Payers Acme (Insurance, alias Acme Health; plans Gold = Medicare, Choice = Commercial without OON benefits, then plan ID
    /// prefixes X = Medicaid and X100 = Tricare) and Law Firm (Attorney).</summary>
    private static async Task SeedReferenceAsync(WebApplication app)
    {
        // Reference data is added straight to the database through OpenDb, bypassing the import
        // services.
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Acme carries the alias "Acme Health", which is how intake rows naming Acme Health
            // resolve to this payer.
            var acme = new Payer { Id = Guid.NewGuid(), OrganizationId = Org, PayerName = "Acme", Aliases = "Acme Health", EntityType = PayerEntityType.Insurance, Status = PayerStatus.Active };
            db.Payers.AddRange(acme, new Payer { Id = Guid.NewGuid(), OrganizationId = Org, PayerName = "Law Firm", EntityType = PayerEntityType.Attorney, Status = PayerStatus.Active });
            db.Plans.AddRange(
                new Plan { Id = Guid.NewGuid(), OrganizationId = Org, PayerId = acme.Id, PlanName = "Gold", PlanCategory = PlanCategory.Medicare, Status = PayerStatus.Active },
                new Plan { Id = Guid.NewGuid(), OrganizationId = Org, PayerId = acme.Id, PlanName = "Choice", PlanCategory = PlanCategory.Commercial, Status = PayerStatus.Active },
                new Plan { Id = new Guid("00000000-0000-0000-0000-000000000001"), OrganizationId = Org, PayerId = acme.Id, PlanName = "Broad", PlanIdPrefix = "X", PlanCategory = PlanCategory.Medicaid, Status = PayerStatus.Active },
                new Plan { Id = new Guid("00000000-0000-0000-0000-000000000002"), OrganizationId = Org, PayerId = acme.Id, PlanName = "Exact", PlanIdPrefix = "X100", PlanCategory = PlanCategory.Tricare, Status = PayerStatus.Active });
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// set edits the new session before any run, letting a test preset the participation map,
    /// multipliers or fee-schedule mode, or acknowledge the first four gates so the run starts past
    /// them.
    /// </summary>
    private static Task<Guid> NewSessionAsync(WebApplication app, byte[] intake, Action<ARAnalysisSession>? set = null) =>
        TestHost.NewSessionAsync(app, Org, intake, set);

    private static async Task<string?> RunAsync(WebApplication app, Guid sessionId)
    {
        using var scope = app.Services.TenantScope(Org);
        var result = await scope.ServiceProvider.GetRequiredService<IArAnalysisPipelineService>().RunAsync(sessionId, CancellationToken.None);
        // Collapses the result to "Success" or the pause or failure code, so each run can be
        // compared as one string.
        return result.Success ? "Success" : result.Message;
    }

    /// <summary>What the continue command does: acknowledge the stage and save.</summary>
    private static async Task AckAsync(WebApplication app, Guid sessionId, ArAnalysisPipelineStage stage)
    {
        using var scope = app.Services.TenantScope(Org);
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        // The session is loaded through this scope's context, so the acknowledgment is tracked and
        // then saved.
        StageAcknowledgmentHelper.Acknowledge(await db.ARAnalysisSessions.SingleAsync(s => s.Id == sessionId), stage);
        await db.SaveChangesAsync();
    }

    private static async Task<ARAnalysisSession> SessionAsync(WebApplication app, Guid sessionId)
    {
        var (scope, db) = app.Services.OpenDb();
        // A fresh scope with AsNoTracking returns the state stored by the last run rather than a
        // cached entity.
        using (scope) return await db.ARAnalysisSessions.AsNoTracking().SingleAsync(s => s.Id == sessionId);
    }

    [Fact]
    public async Task Run_stops_at_each_acknowledgment_gate_then_completes_with_details_summaries_and_totals()
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        // Two lines per claim: C1 is paid Acme Gold, C2 is unpaid with balances, and C3 goes to
        // Law Firm with no plan. Only the Acme Gold combination is marked IN.
        var id = await NewSessionAsync(app, Intake(
                new Line("C1", Cpt: "99213", Billed: 100, Paid: 60, PayDate: "2025-04-01", InsBalance: 40),
                new Line("C1", Cpt: "99214", Billed: 150, Paid: 90, PayDate: "2025-04-01", InsBalance: 60),
                new Line("C2", Cpt: "99213", Billed: 100, InsBalance: 100),
                new Line("C2", Cpt: "36415", Billed: 25, InsBalance: 25),
                new Line("C3", Payer: "Law Firm", Plan: "", Cpt: "99285", Billed: 300),
                new Line("C3", Payer: "Law Firm", Plan: "", Cpt: "99213", Billed: 100)),
            s => s.ProviderParticipationStatusMapJson = """{"dr a|acme|gold":"IN"}""");

        // gates[i] and codes[i] pair up: a run that pauses with "AwaitingContinue" + codes[i] is
        // cleared by acknowledging gates[i].
        var gates = new[] { Stage.ConflictResolution, Stage.PayerValidation, Stage.PlanValidation, Stage.ProviderParticipation, Stage.CategorizationGuard, Stage.ValueCalculationGuard, Stage.UnderpaymentGuard, Stage.ContingencyRecovery };
        var codes = new[] { "ClaimIntegrity", "PayerValidation", "PlanValidation", "ProviderParticipation", "Categorization", "ValueCalculation", "Underpayment", "ContingencyRecovery" };
        for (var i = 0; i < gates.Length; i++)
        {
            // Running twice without an acknowledgment must pause at the same gate, so a rerun
            // neither skips nor passes a gate.
            Assert.Equal("AwaitingContinue" + codes[i], await RunAsync(app, id));
            Assert.Equal("AwaitingContinue" + codes[i], await RunAsync(app, id));
            await AckAsync(app, id, gates[i]);
        }
        Assert.Equal("Success", await RunAsync(app, id));

        var session = await SessionAsync(app, id);
        Assert.Equal(ArAnalysisSessionStatus.Completed, session.SessionStatus);
        Assert.Equal("Completed", session.CurrentStage);
        // No rules or fee schedules are seeded, so every value total is zero and the underpayment
        // breakdown shows only the Low tier.
        Assert.Equal((0m, 0m, 0m), (session.TotalUnderpayment, session.MaxPotentialRecovery, session.RiskAdjustedRecovery));
        // C1 and C2 (Acme Gold) count as Medicare, and C3, billed to the attorney payer, counts as
        // UCR.
        Assert.Contains("\"Category\":\"Medicare\",\"resultCount\":2", session.ClaimCategoryBreakdownJson);
        Assert.Contains("\"Category\":\"UCR\",\"resultCount\":1", session.ClaimCategoryBreakdownJson);
        Assert.Contains("\"tier\":\"Low\"", session.UnderpaymentByPriorityJson);

        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var claims = await db.ArAnalysisClaimDetails.Include(c => c.LineDetails).Where(c => c.ArAnalysisSessionId == id).OrderBy(c => c.ClientClaimId).ToListAsync();
            Assert.Equal(new[] { "C1", "C2", "C3" }, claims.Select(c => c.ClientClaimId));
            Assert.All(claims, c => Assert.Equal(2, c.LineDetails.Count));
            // C1 billed 100 + 150 and was paid 60 + 90.
            Assert.Equal((250m, 150m), (claims[0].TotalBilledAmount, claims[0].TotalInsurancePayment));
            Assert.Equal(new[] { "Medicare", "Medicare", "UCR" }, claims.Select(c => c.PlanCategory));
            // C1 has payments, C2 only balances, and C3 neither, which gives Paid, FullOutstanding
            // and NotApplicable.
            Assert.Equal(new[] { NoPayDenialCategory.Paid, NoPayDenialCategory.FullOutstanding, NoPayDenialCategory.NotApplicable }, claims.Select(c => c.NoPayDenialCategory));
            // Lines within C1 keep their source order, 99213 then 99214.
            Assert.Equal(new[] { "99213", "99214" }, claims[0].LineDetails.OrderBy(l => l.SourceRowIndex).Select(l => l.CptHcpcs));
            var stages = await db.ARAnalysisStageSummaries.Where(s => s.ARAnalysisSessionId == id).Select(s => s.Stage).Distinct().ToListAsync();
            // Every gate stage must have at least one stage summary row.
            Assert.Empty(gates.Except(stages));
        }
    }

    [Fact]
    public async Task Gates_pause_with_their_workbook_a_resolve_file_stored_there_lets_the_next_run_pass_the_report_keeps_what_each_resolved_and_an_empty_intake_fails()
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        // C1's two lines disagree on the patient name, C2 names an unknown payer and C3 an unknown
        // plan, so each of the first three gates has one claim to resolve.
        var id = await NewSessionAsync(app, Intake(
            new Line("C1", Patient: "Ann Lee"), new Line("C1", Patient: "Anne Lee", Cpt: "99214"),
            new Line("C2", Payer: "Nobody Health"),
            new Line("C3", Plan: "Silver")));

        // Each gate: its pause code, its workbook (the cell checked, and the column the user fills in), the stage then acknowledged.
        var steps = new (string Code, ArAnalysisSessionStatus Status, Func<ARAnalysisSession, string?> File, int CheckCol, string Found, int FillCol, string Fill, ArAnalysisPipelineStage Stage, string Next)[]
        {
            ("ConflictResolution", ArAnalysisSessionStatus.PendingClaimIntegrity, s => s.ConflictFileStoragePath, 13, "Patient Name mismatch", 5, "Ann Lee", Stage.ConflictResolution, "AwaitingContinueClaimIntegrity"),
            ("EnrichmentPending", ArAnalysisSessionStatus.PendingPlanEnrollment, s => s.PayerNotFoundFileStoragePath, 1, "Nobody Health", 1, "Acme", Stage.PayerValidation, "AwaitingContinuePayerValidation"),
            ("EnrichmentPending", ArAnalysisSessionStatus.PendingPlanEnrollment, s => s.PlanNotFoundFileStoragePath, 2, "Silver", 2, "Gold", Stage.PlanValidation, "AwaitingContinuePlanValidation"),
            ("EnrichmentPending", ArAnalysisSessionStatus.PendingPlanEnrollment, s => s.ProviderParticipationNotFoundFileStoragePath, 1, "Dr A", 8, "IN", Stage.ProviderParticipation, "AwaitingContinueProviderParticipation"),
        };
        foreach (var step in steps)
        {
            // Payer, plan and provider pauses share the EnrichmentPending code and status, so only
            // the stored file path shows which gate is waiting.
            Assert.Equal(step.Code, await RunAsync(app, id));
            var session = await SessionAsync(app, id);
            Assert.Equal(step.Status, session.SessionStatus);
            // The selector picks the gate's workbook path, which must already be set when the gate
            // pauses.
            var key = step.File(session);
            Assert.NotNull(key);

            using (var scope = app.Services.TenantScope(Org))
            {
                var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
                using var ms = new MemoryStream();
                await using (var stored = await storage.OpenReadAsync(key))
                {
                    using var wb = new XLWorkbook(stored);
                    // Row 1 is the header. The first data row must show the problem, and every
                    // data row gets the fill value.
                    var rows = wb.Worksheet(1).RowsUsed().Skip(1).ToList();
                    Assert.Equal(step.Found, rows[0].Cell(step.CheckCol).GetString());
                    foreach (var row in rows) row.Cell(step.FillCol).Value = step.Fill;
                    wb.SaveAs(ms);
                }
                ms.Position = 0;
                // The edited workbook is uploaded back under the same folder and file name as the
                // stored key, so the next run reads the resolved file from the session's path.
                Assert.True((await storage.UploadAsync(ms, Path.GetFileName(key), null, Path.GetDirectoryName(key))).Success);
            }

            // With its file resolved, the rerun passes that gate and pauses for its acknowledgment
            // instead.
            Assert.Equal(step.Next, await RunAsync(app, id));
            await AckAsync(app, id, step.Stage);
        }
        Assert.Equal("AwaitingContinueCategorization", await RunAsync(app, id));
        // The four later gates are acknowledged back to back with no runs in between, and the next
        // run then completes.
        foreach (var stage in new[] { Stage.CategorizationGuard, Stage.ValueCalculationGuard, Stage.UnderpaymentGuard, Stage.ContingencyRecovery })
            await AckAsync(app, id, stage);
        Assert.Equal("Success", await RunAsync(app, id));
        // The summary the report's Resolution Summary shows: each gate keeps what it resolved through the later runs.
        var summary = JsonSerializer.Deserialize<ResolutionSummaryDto>((await SessionAsync(app, id)).ResolutionSummaryJson);
        // C1, C2 and C3 each account for one resolution at the first three gates, while the
        // provider gate counts three, one for each claim in the intake.
        Assert.Equal((1, 1, 1, 3), (summary.ClaimIntegrity.ClaimsResolved, summary.Payer.ClaimsResolved, summary.Plan.ClaimsResolved, summary.ProviderParticipation.ClaimsResolved));

        // An intake with headers and no rows fails the run with EmptyFile instead of pausing, and
        // marks the session Failed.
        var empty = await NewSessionAsync(app, Intake());
        Assert.Equal("EmptyFile", await RunAsync(app, empty));
        Assert.Equal(ArAnalysisSessionStatus.Failed, (await SessionAsync(app, empty)).SessionStatus);
    }

    [Fact]
    public async Task Values_come_from_the_rule_schedule_lines_and_zip_mapping_with_skips_logged()
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        var dos = DateTime.UtcNow.Date.AddDays(-400); // 1-2 years old: 30% contingency band
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // A rule for Commercial, in-network Insurance claims that applies the Medicare
            // schedule. No multiplier is set on it, so the expected values use only the session's
            // 150 percent.
            db.FeeScheduleApplicabilityRules.Add(new FeeScheduleApplicabilityRule
            {
                Id = Guid.NewGuid(), SortOrder = 1, RuleSetName = "Commercial IN", DisplayName = "Commercial IN", ResponsiblePayerEntityType = "Insurance",
                ResponsiblePlanType = PlanCategory.Commercial, ProviderParticipation = ProviderParticipation.InNetwork,
                FeeScheduleApplied = ApplicabilityFeeScheduleApplied.Medicare, IsActive = true,
            });
            // Locality 36061 is reached only through the ZIP mapping below, and Years holds the
            // date-of-service year, so the schedule covers these lines.
            var schedule = new FeeSchedule
            {
                Id = Guid.NewGuid(), ScheduleCode = "LOC-NY", Category = FeeScheduleCategory.Rcm, State = "NY", GeoType = FeeScheduleGeoType.Locality, GeoCode = "36061",
                BillingType = BillingType.Global, Years = new() { dos.Year }, CalculationModel = CalculationModel.Direct, MultiplierPct = 1m, Status = FeeScheduleStatus.Active,
            };
            db.FeeSchedules.Add(schedule);
            db.FeeScheduleLines.AddRange(
                new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = schedule.Id, CptHcpcs = "99213", FeeAmount = 100m },
                new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = schedule.Id, CptHcpcs = "99214", FeeAmount = 8000m });
            db.ZipGeoMappings.Add(new ZipGeoMapping { Id = Guid.NewGuid(), FsCategory = ZipGeoFsCategory.Mpfs, State = "NY", Zip = "10001", GeoCode = "36061", Year = dos.Year, Active = true });
            await db.SaveChangesAsync();
        }
        var d = dos.ToString("yyyy-MM-dd");
        // V1 is a Commercial (Choice) claim with a priced CPT, an expensive CPT and an unpriced
        // CPT. V2 goes to the attorney payer, which no rule covers.
        var id = await NewSessionAsync(app, Intake(
                new Line("V1", Plan: "Choice", Cpt: "99213", Billed: 300, Paid: 50, Dos: d),
                new Line("V1", Plan: "Choice", Cpt: "99214", Billed: 15000, Paid: 1000, Dos: d),
                new Line("V1", Plan: "Choice", Cpt: "99999", Billed: 50, Dos: d),
                new Line("V2", Payer: "Law Firm", Plan: "", Cpt: "99213", Billed: 300, Dos: d)),
            s =>
            {
                // This value is a percentage: 150 means × 1.5.
                s.CommercialMedicareMultiplierPct = 150;
                s.ProviderParticipationStatusMapJson = """{"dr a|acme|choice":"IN"}""";
                foreach (var stage in new[] { Stage.ConflictResolution, Stage.PayerValidation, Stage.PlanValidation, Stage.ProviderParticipation })
                    StageAcknowledgmentHelper.Acknowledge(s, stage);
            });

        Assert.Equal("AwaitingContinueCategorization", await RunAsync(app, id));
        foreach (var stage in new[] { Stage.CategorizationGuard, Stage.ValueCalculationGuard, Stage.UnderpaymentGuard, Stage.ContingencyRecovery })
            await AckAsync(app, id, stage);
        Assert.Equal("Success", await RunAsync(app, id));

        (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var claims = await db.ArAnalysisClaimDetails.Include(c => c.LineDetails).Where(c => c.ArAnalysisSessionId == id).OrderBy(c => c.ClientClaimId).ToListAsync();
            var v1 = claims[0];
            // 99213: 100 x 1.5 commercial multiplier = 150, paid 50; 99214: 8000 x 1.5 = 12000, paid 1000; 99999 is not in the schedule.
            Assert.Equal(new[] { 150m, 12000m, 0m }, v1.LineDetails.OrderBy(l => l.SourceRowIndex).Select(l => l.CptMerFs));
            // Underpayment is the allowed amount, capped at billed, less the payment: 150 − 50 =
            // 100 and 12000 − 1000 = 11000. 99999 contributes nothing.
            Assert.Equal(new[] { 100m, 11000m, 0m }, v1.LineDetails.OrderBy(l => l.SourceRowIndex).Select(l => l.CptUnderpaymentAllowed));
            Assert.Equal("LOC-NY", v1.LineDetails.OrderBy(l => l.SourceRowIndex).First().FeeScheduleCode);
            // V1 has MER 150 + 12000 = 12150 and underpayment 100 + 11000 = 11100. That falls in
            // the Mid tier, and the 30 percent band for a 400-day-old service gives 0.30 × 11100 =
            // 3330.
            Assert.Equal((true, "Commercial IN", 12150m, 11100m, "Mid", 0.30m, 3330m),
                (v1.IsMerApplicable, v1.CommercialSubCategory, v1.ClaimMerFs, v1.ClaimUnderpayment, v1.PriorityTier, v1.ContingencyFeePct, v1.ContingencyFeeAmount));
            // V2 matched no rule, so its values stay zero and its tier is Low.
            Assert.Equal((0m, 0m, "Low"), (claims[1].ClaimMerFs, claims[1].ClaimUnderpayment, claims[1].PriorityTier));

            var session = await db.ARAnalysisSessions.SingleAsync(s => s.Id == id);
            Assert.Equal((ArAnalysisSessionStatus.Completed, 11100m, 3330m), (session.SessionStatus, session.TotalUnderpayment, session.MaxPotentialRecovery));
            Assert.Contains("\"tier\":\"Mid\",\"amount\":11100", session.UnderpaymentByPriorityJson);

            var skips = await db.ArMerSkipLogs.Where(l => l.ArAnalysisSessionId == id).Select(l => new { l.ClientClaimId, l.CptHcpcs, l.Reason }).ToListAsync();
            // The skip log holds a line-level entry for the unpriced CPT and a claim-level entry,
            // with no CPT, for the claim without a rule. The null needs its string type so the
            // anonymous objects match the query's shape and Contains compares them by value.
            Assert.Contains(new { ClientClaimId = (string?)"V1", CptHcpcs = (string?)"99999", Reason = ArMerSkipReason.CptNotInFeeSchedule }, skips);
            Assert.Contains(new { ClientClaimId = (string?)"V2", CptHcpcs = (string?)null, Reason = ArMerSkipReason.NoMatchingApplicabilityRule }, skips);
        }
    }

    [Fact]
    public async Task Categorization_takes_an_exact_plan_id_over_a_prefix_each_coded_lines_own_no_pay_result_and_one_facility_combo_for_a_payer_and_its_alias()
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        // C1's first line has no CPT but is paid, and its second is outstanding. C2 names the
        // payer by its alias. C3 has no plan name, only plan ID X100.
        var id = await NewSessionAsync(app, Intake(
                new Line("C1", Cpt: "", Paid: 60, PayDate: "2025-04-01", InsBalance: 40),  // no CPT, paid
                new Line("C1", InsBalance: 100),                                            // outstanding
                new Line("C2", Payer: "Acme Health"),
                new Line("C3", Plan: "", PlanId: "X100")),
            s =>
            {
                // The keys cover Acme Gold under both payer names and Acme with an empty plan, so
                // the run reaches categorization without a participation pause.
                s.ProviderParticipationStatusMapJson = """{"dr a|acme|gold":"IN","dr a|acme health|gold":"IN","dr a|acme|":"IN"}""";
                foreach (var stage in new[] { Stage.ConflictResolution, Stage.PayerValidation, Stage.PlanValidation, Stage.ProviderParticipation })
                    StageAcknowledgmentHelper.Acknowledge(s, stage);
            });

        Assert.Equal("AwaitingContinueCategorization", await RunAsync(app, id));

        var facilityCombos = JsonSerializer.Deserialize<Dictionary<string, string>>((await SessionAsync(app, id)).FacilityParticipationStatusMapJson!)!.Keys.Order();
        // The alias folds into Acme, so C1 and C2 share one facility key and C3's empty plan gives
        // the second. The keys are sorted before comparing.
        Assert.Equal(new[] { "main office|acme|", "main office|acme|gold" }, facilityCombos);
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var claims = await db.ArAnalysisClaimDetails.Include(c => c.LineDetails).Where(c => c.ArAnalysisSessionId == id).OrderBy(c => c.ClientClaimId).ToListAsync();
            // C2 resolves through the alias to Gold (Medicare). C3's plan ID X100 picks the exact
            // Tricare plan over the shorter X prefix (Medicaid).
            Assert.Equal(new[] { "Medicare", "Medicare", "Tricare" }, claims.Select(c => c.PlanCategory));
            // Only the coded line is stored for C1, and it keeps its own outstanding category
            // rather than the paid line's.
            Assert.Equal((NoPayDenialCategory.FullOutstanding, "99213"), (claims[0].LineDetails.Single().NoPayDenialCategory, claims[0].LineDetails.Single().CptHcpcs));
        }
    }

    /// <summary>
    /// Custom client mode waits for a custom schedule upload. Standard mode waits for a mode choice
    /// unless the Commercial IN strategy is the custom schedule, which also waits for an upload.
    /// </summary>
    [Theory]
    [InlineData(FeeScheduleApplicationMode.CustomClientFeeSchedule, false, "AwaitingCustomFeeScheduleUpload", ArValidationStepStatus.AwaitingCustomFeeScheduleUpload)]
    [InlineData(FeeScheduleApplicationMode.Standard, false, "AwaitingFsModeSelection", ArValidationStepStatus.AwaitingFsModeSelection)]
    [InlineData(FeeScheduleApplicationMode.Standard, true, "AwaitingCustomFeeScheduleUpload", ArValidationStepStatus.AwaitingCustomFeeScheduleUpload)]
    public async Task Fee_schedule_mode_gates_pause_awaiting_input(FeeScheduleApplicationMode mode, bool customStrategy, string code, ArValidationStepStatus status)
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        var id = await NewSessionAsync(app, Intake(new Line("C1", Plan: "Choice", Billed: 200), new Line("C1", Plan: "Choice", Cpt: "99214")), s =>
        {
            s.FsApplicationMode = mode;
            s.CommercialInStrategy = customStrategy ? CommercialInStrategy.CustomFeeSchedule : null;
            s.ProviderParticipationStatusMapJson = """{"dr a|acme|choice":"IN"}""";
            foreach (var stage in new[] { Stage.ConflictResolution, Stage.PayerValidation, Stage.PlanValidation, Stage.ProviderParticipation })
                StageAcknowledgmentHelper.Acknowledge(s, stage);
        });

        // In each case the run stops awaiting input, and the value-calculation step holds the
        // matching status.
        Assert.Equal(code, await RunAsync(app, id));
        var session = await SessionAsync(app, id);
        Assert.Equal((ArAnalysisSessionStatus.AwaitingInput, status), (session.SessionStatus, session.ValueCalculationStatus));
    }

    /// <summary>
    /// Each input is keyed by the category it should classify as. The test parses the key as a
    /// NoPayDenialCategory, so the keys must stay enum member names.
    /// </summary>
    private static readonly Dictionary<string, ArCptLineNoPayDenialInput> Lines = new()
    {
        ["Paid"] = new(100, 60, 40, null, null, null, "2025-04-01"),
        ["Adjusted"] = new(100, 50, 0, 30, 20, null, "2025-04-01"),
        ["FullOutstanding"] = new(100, 0, 100, null, null, null, null),
        ["FullyDenied"] = new(100, 0, 0, 100, 0, 0, "2025-04-01"),
        ["PatientResponsibility"] = new(100, 0, 0, 0, 100, 0, "2025-04-01"),
        ["Contractual"] = new(100, 0, 0, null, 0, 100, null),
        ["NotApplicable"] = new(100, 10, 0, 0, 0, 0, null),
    };

    /// <summary>
    /// Single-line cases check the line rules, and multi-line cases check how line results combine
    /// into the claim. A paid line makes the claim Paid, adjusted plus outstanding gives Mixed,
    /// matching lines keep their category, and denied plus contractual gives NotApplicable.
    /// </summary>
    [Theory]
    [InlineData("Paid", NoPayDenialCategory.Paid)]
    [InlineData("Adjusted", NoPayDenialCategory.Adjusted)]
    [InlineData("FullOutstanding", NoPayDenialCategory.FullOutstanding)]
    [InlineData("FullyDenied", NoPayDenialCategory.FullyDenied)]
    [InlineData("PatientResponsibility", NoPayDenialCategory.PatientResponsibility)]
    [InlineData("Contractual", NoPayDenialCategory.Contractual)]
    [InlineData("NotApplicable", NoPayDenialCategory.NotApplicable)]
    [InlineData("FullyDenied Paid", NoPayDenialCategory.Paid)]
    [InlineData("Adjusted FullOutstanding", NoPayDenialCategory.Mixed)]
    [InlineData("FullyDenied FullyDenied", NoPayDenialCategory.FullyDenied)]
    [InlineData("FullyDenied Contractual", NoPayDenialCategory.NotApplicable)]
    public void No_pay_denial_classifies_each_line_by_its_rule_and_the_claim_from_its_lines(string lines, NoPayDenialCategory claimCategory)
    {
        using var app = TestHost.CreateWithFileStore();
        var names = lines.Split(' ');
        // The classifier is called directly with the named inputs in order, with no session or
        // database involved.
        var result = app.Services.CreateScope().ServiceProvider.GetRequiredService<IArNoPayDenialService>().ComputeForClaim(names.Select(n => Lines[n]).ToList());
        Assert.Equal(claimCategory, result.ClaimCategory);
        // Line results come back one per input, in input order.
        Assert.Equal(names.Select(n => Enum.Parse<NoPayDenialCategory>(n)), result.LineResults.Select(r => r.Category));
    }

    /// <summary>
    /// 9999.99 is Low, 10000 through 50000 are Mid, and 50000.01 is High. The result echoes the
    /// amount and names the Default rule version.
    /// </summary>
    [Theory]
    [InlineData(0, "Low")]
    [InlineData(9_999.99, "Low")]
    [InlineData(10_000, "Mid")]
    [InlineData(50_000, "Mid")]
    [InlineData(50_000.01, "High")]
    public void Priority_tier_follows_the_default_bounds(decimal underpayment, string tier)
    {
        using var app = TestHost.CreateWithFileStore();
        var result = app.Services.CreateScope().ServiceProvider.GetRequiredService<IArPriorityTierService>().GetPriorityTier(underpayment);
        Assert.Equal((tier, underpayment, "Default"), (result.PriorityTier, result.ClaimUnderpaymentAmount, result.RuleVersionApplied));
    }

    [Fact]
    public async Task RunInBackground_runs_in_its_own_scope_as_the_sessions_organization_and_marks_a_throwing_run_failed()
    {
        await using var app = TestHost.CreateWithFileStore();
        await SeedReferenceAsync(app);
        var good = await NewSessionAsync(app, Intake(new Line("C1")));
        // These bytes are not a workbook. The exception ClosedXML throws for them is captured so
        // its message can be compared with the failed session's CurrentStage.
        var garbage = "not a workbook"u8.ToArray();
        var bad = await NewSessionAsync(app, garbage);
        var message = Assert.ThrowsAny<Exception>(() => new XLWorkbook(new MemoryStream(garbage))).Message;

        // The caller's scope has no tenant and is gone before the background runs start.
        using (var scope = app.Services.CreateScope())
        {
            // Both runs are started here, and this scope is disposed before polling begins.
            var resumer = scope.ServiceProvider.GetRequiredService<IArAnalysisPipelineResumer>();
            resumer.RunInBackground(good);
            resumer.RunInBackground(bad);
        }

        ARAnalysisSession goodSession = null!, badSession = null!;
        // Polls every 100 ms, for up to about ten seconds, until both sessions show a stage.
        for (var i = 0; i < 100; i++)
        {
            await Task.Delay(100);
            (goodSession, badSession) = (await SessionAsync(app, good), await SessionAsync(app, bad));
            if (goodSession.CurrentStage != null && badSession.CurrentStage != null) break;
        }
        // The good run pauses at payer and plan validation with intake validation acknowledged.
        // The bad run is Failed, and the read error is its stage text.
        Assert.Equal("Payer & Plan Validation", goodSession.CurrentStage);
        Assert.True(StageAcknowledgmentHelper.IsAcknowledged(goodSession, Stage.IntakeValidation));
        Assert.Equal((ArAnalysisSessionStatus.Failed, message), (badSession.SessionStatus, badSession.CurrentStage));
    }

    [Fact]
    public async Task File_service_gets_generates_and_parses_the_gate_workbooks()
    {
        await using var app = TestHost.CreateWithFileStore();
        using var scope = app.Services.TenantScope(Org);
        // The file service, storage and context here all come from one tenant scope.
        var files = scope.ServiceProvider.GetRequiredService<IArAnalysisFileService>();
        var storage = scope.ServiceProvider.GetRequiredService<IFileStorageService>();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var id = Guid.NewGuid();
        // Uploads a generated file under the session's folder and returns its key for the
        // session's path fields.
        async Task<string> Store(ArAnalysisFileResponse file) => (await storage.UploadAsync(file.Content, file.FileName, file.ContentType, $"ARAnalysis/{id}")).Key!;
        // Awaits a getter, checks the file name it returns, and disposes the content after
        // parsing.
        async Task<T> Read<T>(Task<ArAnalysisFileResponse?> get, string fileName, Func<Stream, T> parse)
        {
            var file = await get;
            Assert.Equal(fileName, file?.FileName);
            await using var content = file!.Content;
            return parse(content);
        }

        var conflict = new ClaimIntegrityConflictRowDto("C1", "Clinic", "Billing", "Dr A", "Ann Lee", "1980-01-01", "2025-03-10", "Acme", "Gold", "Beta", "Basic", "Main Office", "Patient Name mismatch");
        // Each gate file is generated, stored and its key saved on one session, so the getters
        // below find the files by session id.
        db.ARAnalysisSessions.Add(new ARAnalysisSession
        {
            Id = id,
            OrganizationId = Org,
            ConflictFileStoragePath = await Store(files.GenerateClaimIntegrityConflictsFile(new[] { conflict })),
            PayerNotFoundFileStoragePath = await Store(files.GeneratePayerNotFoundFile(new[] { new PayerNotFoundRowDto("Nobody Health", "C2", "Pending Payer Enrollment") })),
            PlanNotFoundFileStoragePath = await Store(files.GeneratePlanNotFoundFile(new[] { new PlanNotFoundRowDto("Acme", "Silver", "S-1", "C3", "Pending Plan Enrollment") })),
            ProviderParticipationNotFoundFileStoragePath = await Store(files.GenerateRenderingProviderParticipationPendingFile(new[] { new RenderingProviderParticipationPendingRowDto("Dr A", "Acme", "Gold", "NY", "G-", "PPO", "", " out ") })),
            FacilityParticipationNotFoundFileStoragePath = await Store(files.GenerateFacilityParticipationPendingFile(new[] { new FacilityParticipationPendingRowDto("Main Office", "Acme", "Gold", null, null, "", "oon", "Pending Resolution") })),
        });
        await db.SaveChangesAsync();

        // The conflict workbook round-trips the full row, and the payer sheet comes back as
        // (claim, payer) pairs.
        Assert.Equal(new[] { conflict }, await Read(files.GetClaimIntegrityConflictsFileAsync(id, default), "ClaimIntegrityConflicts.xlsx", files.ParseClaimIntegrityResolveRows));
        Assert.Equal(new[] { ("C2", "Nobody Health") }, await Read(files.GetPayerNotFoundFileAsync(id, default), "Payer-NotFound.xlsx", files.ParsePayerNotFoundResolveRows));
        Assert.Equal(new (string, string, string?, string?)[] { ("C3", "Acme", "Silver", "S-1") }, await Read(files.GetPlanNotFoundFileAsync(id, default), "Plan-NotFound.xlsx", files.ParsePlanNotFoundResolveRows));
        // The provider row's free-text " out " comes back as "OON", as does the facility row's
        // "oon". The key parser on the next line returns only provider, payer and plan.
        Assert.Equal(new (string, string, string?, string?)[] { ("Dr A", "Acme", "Gold", "OON") }, await Read(files.GetProviderParticipationNotFoundFileAsync(id, default), "RenderingProviderParticipation-Pending.xlsx", files.ParseRenderingProviderParticipationResolveRows));
        Assert.Equal(new (string, string, string?)[] { ("Dr A", "Acme", "Gold") }, await Read(files.GetProviderParticipationNotFoundFileAsync(id, default), "RenderingProviderParticipation-Pending.xlsx", files.ParseProviderParticipationFileToGetProviderPayerPlanKeys));
        Assert.Equal(new (string, string, string?, string)[] { ("Main Office", "Acme", "Gold", "OON") }, await Read(files.GetFacilityParticipationNotFoundFileAsync(id, default), "FacilityParticipation-NotFound.xlsx", files.ParseFacilityParticipationResolveRows));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LogAsync_stores_the_event_with_the_current_user_as_actor_when_there_is_one(bool signedIn)
    {
        await using var app = TestHost.CreateWithFileStore();
        var userId = Guid.NewGuid();
        var sessionId = Guid.NewGuid();
        using var scope = app.Services.TenantScope(Org);
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        db.Users.Add(new User { Id = userId, UserName = "analyst", Email = "analyst@example.test", OrganizationId = Org });
        db.ARAnalysisSessions.Add(new ARAnalysisSession { Id = sessionId, OrganizationId = Org });
        await db.SaveChangesAsync();
        // In the signed-in case, the scope's HTTP context gets a principal whose NameIdentifier is
        // the user id; otherwise no context is set.
        if (signedIn)
            scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext
            {
                User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Bearer")),
            };

        // The event type and file kind are passed as raw enum values, and they must come back
        // unchanged.
        await scope.ServiceProvider.GetRequiredService<IArSessionEventLogger>().LogAsync(sessionId, (ArSessionEventType)1, "Payer Validation",
            "Payer-NotFound.xlsx", "ARAnalysis/x/Payer-NotFound.xlsx", (ArSessionFileKind)2, "{}");
        await db.SaveChangesAsync();

        var e = await db.ARAnalysisSessionEvents.AsNoTracking().SingleAsync();
        Assert.Equal((sessionId, (ArSessionEventType)1, "Payer Validation", "Payer-NotFound.xlsx", (ArSessionFileKind?)2), (e.ARAnalysisSessionId, e.EventType, e.Stage, e.FileName, e.FileKind));
        // The actor is the user id only when signed in, and null otherwise.
        Assert.Equal(signedIn ? userId : (Guid?)null, e.ActorUserId);
        // OccurredAt must be recent, within the last minute.
        Assert.True(e.OccurredAt > DateTimeOffset.UtcNow.AddMinutes(-1));
    }
}
