/*
 * Tests the AR dry run against seeded reference data. Each test builds a host through TestHost and
 * seeds payers, plans, applicability rules and fee schedules for one organisation, saving them in
 * a scope of their own. It then writes an Excel intake with ClosedXML from Line records, opens a
 * session on it, and runs IArDryRunService in a tenant scope for that organisation. Groups reduces
 * the result to one tuple per issue category, so a single assertion checks severity, claim count
 * and sample claims together. One theory also runs the pipeline and checks that its skip log names
 * the same claims and lines as the dry run.
 */
using ClosedXML.Excel;
using MeldaLix.Application.Common.Helpers;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Application.InsuranceArAnalysis.Queries.DryRunArAnalysis;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using MeldaLix.Infrastructure.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Stage = MeldaLix.Domain.Enums.ArAnalysisPipelineStage;

namespace MeldaLix.Tests;

public class ArDryRunTests
{
    /// <summary>
    /// Static, so there is one value per test run, shared by every test; seeded rows, sessions and
    /// tenant scopes all use it, so the service sees the seeded data.
    /// </summary>
    private static readonly Guid Org = Guid.NewGuid();

    /// <summary>
    /// One intake row. By default it is an Acme/Choice claim in NY dated 2024-05-10, which matches
    /// the state and year of the schedule that AddSchedule builds; a null amount leaves its cell
    /// blank.
    /// </summary>
    private record Line(string Claim, string Payer = "Acme", string Plan = "Choice", string Cpt = "99213", string? Modifier = null,
        string State = "NY", string Dos = "2024-05-10", string? Allowed = null, string? Paid = null, string? PatientResp = null);

    /// <summary>
    /// Column order must match the values array in Intake, since both are indexed by the same c.
    /// </summary>
    private static readonly string[] Headers =
    {
        "Client Claim ID", "Rendering Provider Name", "Patient Name", "Date of Service", "Primary Payer Name", "Responsible Payer Name",
        "Responsible Plan Name", "CPT", "Modifier 1", "Units", "Billed Amount", "Insurance Payment Amount", "Allowed Amount",
        "Patient Responsibility Amount", "State", "Zip Code", "POS",
    };

    /// <summary>
    /// The header goes in row 1 and data starts at row 2. Units, billed amount, provider, patient,
    /// zip 10001 and POS are the same on every row, and Paid falls back to "0". Called with no
    /// lines, it gives a workbook with headers only, which the second test expects to yield null.
    /// </summary>
    private static byte[] Intake(params Line[] lines)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Intake");
        for (var c = 0; c < Headers.Length; c++) ws.Cell(1, c + 1).Value = Headers[c];
        for (var r = 0; r < lines.Length; r++)
        {
            var l = lines[r];
            // The payer fills both the primary and the responsible payer columns.
            string?[] values = { l.Claim, "Dr A", "Ann Lee", l.Dos, l.Payer, l.Payer, l.Plan, l.Cpt, l.Modifier, "1", "500", l.Paid ?? "0", l.Allowed, l.PatientResp, l.State, "10001", "11" };
            for (var c = 0; c < values.Length; c++)
                if (values[c] != null) ws.Cell(r + 2, c + 1).Value = values[c];
        }
        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Binds the shared organisation; the tests use the optional callback to set session fields
    /// such as exclusions, participation maps and stage acknowledgments.
    /// </summary>
    private static Task<Guid> NewSessionAsync(WebApplication app, byte[]? intake, Action<ARAnalysisSession>? set = null) =>
        TestHost.NewSessionAsync(app, Org, intake, set);

    /// <summary>
    /// The tenant scope for Org is needed for the service to find that organisation's session and
    /// seeded data.
    /// </summary>
    private static async Task<DryRunArAnalysisResult?> DryRunAsync(WebApplication app, Guid sessionId)
    {
        using var scope = app.Services.TenantScope(Org);
        return await scope.ServiceProvider.GetRequiredService<IArDryRunService>().RunDryAnalysisAsync(sessionId);
    }

    /// <summary>
    /// Adds the payer to the context without saving; the caller saves once, after all seeding.
    /// </summary>
    private static Payer AddPayer(ApplicationDbContext db, string name, PayerEntityType type, PlanCategory? subCategory = null, string? aliases = null)
    {
        var payer = new Payer { Id = Guid.NewGuid(), OrganizationId = Org, PayerName = name, Aliases = aliases, EntityType = type, InsuranceSubCategory = subCategory, Status = PayerStatus.Active };
        db.Payers.Add(payer);
        return payer;
    }

    private static Plan AddPlan(ApplicationDbContext db, Payer payer, string name, PlanCategory category, bool oon = false, bool participationApplicable = false)
    {
        var plan = new Plan { Id = Guid.NewGuid(), OrganizationId = Org, PayerId = payer.Id, PlanName = name, PlanCategory = category, OonBenefits = oon, ProviderParticipationApplicable = participationApplicable, Status = PayerStatus.Active };
        db.Plans.Add(plan);
        return plan;
    }

    /// <summary>
    /// SortOrder is the plan type's numeric enum value. Every rule made here applies the Medicare
    /// fee schedule to an Insurance responsible payer of the given plan type.
    /// </summary>
    private static void AddRule(ApplicationDbContext db, PlanCategory planType, ProviderParticipation participation) =>
        db.FeeScheduleApplicabilityRules.Add(new FeeScheduleApplicabilityRule
        {
            Id = Guid.NewGuid(), SortOrder = (int)planType, RuleSetName = planType.ToString(), DisplayName = planType.ToString(), ResponsiblePayerEntityType = "Insurance",
            ResponsiblePlanType = planType, ProviderParticipation = participation, FeeScheduleApplied = ApplicabilityFeeScheduleApplied.Medicare, IsActive = true,
        });

    /// <summary>A statewide NY Medicare-type schedule for 2024 with the given lines (CPT or CPT:modifier).</summary>
    private static FeeSchedule AddSchedule(ApplicationDbContext db, params string[] lines)
    {
        // Statewide NY, geo code 36, year 2024 only, so a TX claim or a 2023 date of service finds
        // no schedule, as the third test expects.
        var schedule = new FeeSchedule
        {
            Id = Guid.NewGuid(), ScheduleCode = "STATE-NY", Category = FeeScheduleCategory.Rcm, State = "NY", GeoType = FeeScheduleGeoType.Statewide, GeoCode = "36",
            BillingType = BillingType.Global, Years = new() { 2024 }, CalculationModel = CalculationModel.Direct, MultiplierPct = 1m, Status = FeeScheduleStatus.Active,
        };
        db.FeeSchedules.Add(schedule);
        AddLines(db, schedule, lines);
        return schedule;
    }

    /// <summary>
    /// Each entry splits on ':'. For example, "99214:26" gives CPT 99214 with modifier 26, and
    /// "99213" gives no modifier; every line costs 100.
    /// </summary>
    private static void AddLines(ApplicationDbContext db, FeeSchedule schedule, params string[] lines) =>
        db.FeeScheduleLines.AddRange(lines.Select(l => l.Split(':')).Select(p => new FeeScheduleLine
        {
            Id = Guid.NewGuid(), FeeScheduleId = schedule.Id, CptHcpcs = p[0], Modifier = p.Length > 1 ? p[1] : null, FeeAmount = 100m,
        }));

    /// <summary>
    /// A sample shows only the claim id when it has no CPT, and "claim:cpt" when it has one; the
    /// samples are sorted and joined. For example, samples for C3 and C1 give "C1,C3". ToDictionary
    /// throws if a category appears twice.
    /// </summary>
    private static Dictionary<string, (DryRunIssueSeverity Severity, int Count, string Claims)> Groups(DryRunArAnalysisResult result) =>
        result.IssueGroups.ToDictionary(g => g.Category, g => (g.Severity, g.AffectedClaimCount,
            string.Join(",", g.SampleDetails.Select(d => d.CptCode == null ? d.ClientClaimId : $"{d.ClientClaimId}:{d.CptCode}").Order())));

    /// <summary>
    /// Five rows but four claim ids, because C1 has two lines.
    /// </summary>
    private static readonly Line[] FourClaims =
    {
        new("C1", Cpt: "99213"), new("C1", Cpt: "99214"),  // Commercial OON plan; no rule until completed
        new("C2", Payer: "Nobody Health", Plan: ""),       // unknown payer
        new("C3", Plan: "Silver"),                          // unknown plan
        new("C4", Payer: "Metro Auto", Plan: ""),            // MVA payer: rule and schedule, but no 97110 line
        new("C4", Payer: "Metro Auto", Plan: "", Cpt: "97110"),
    };

    [Fact]
    public async Task Dry_run_counts_the_claims_and_groups_the_issues_with_their_claims_and_blockers()
    {
        await using var app = TestHost.CreateWithFileStore();
        // Disposing the scope after SaveChangesAsync means the seeded rows are stored before the
        // session is created and read through other scopes.
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Acme gets no insurance sub-category, and there is no Commercial rule; the test
            // expects these two gaps to give the C1 and C3 warnings below.
            AddPlan(db, AddPayer(db, "Acme", PayerEntityType.Insurance), "Choice", PlanCategory.Commercial, oon: true);
            AddPayer(db, "Metro Auto", PayerEntityType.Insurance, PlanCategory.MVA);
            AddRule(db, PlanCategory.MVA, ProviderParticipation.NotApplicable);
            AddSchedule(db, "99213");
            await db.SaveChangesAsync();
        }
        var id = await NewSessionAsync(app, Intake(FourClaims));

        var result = await DryRunAsync(app, id);

        Assert.NotNull(result);
        // TotalClaims counts claim ids, not rows: five rows give 4.
        Assert.Equal((id, 4, true), (result!.SessionId, result.TotalClaims, result.HasBlockers));
        var groups = Groups(result);
        Assert.Equal((DryRunIssueSeverity.Blocker, 1, "C2"), groups["PAYER_NOT_FOUND"]);
        Assert.Equal((DryRunIssueSeverity.Blocker, 1, "C3"), groups["PLAN_NOT_FOUND"]);
        Assert.Equal((DryRunIssueSeverity.Warning, 2, "C1,C3"), groups["INSURANCE_SUBCATEGORY_MISSING"]);
        Assert.Equal((DryRunIssueSeverity.Warning, 1, "C1"), groups["NO_APPLICABILITY_RULE"]);
        Assert.Equal((DryRunIssueSeverity.Warning, 1, "C4:97110"), groups["FEE_SCHEDULE_LINE_MISMATCH"]);
        // Only severity and count are checked for the participation note; its sample claims are
        // not compared.
        Assert.Equal((DryRunIssueSeverity.Info, 3), (groups["PROVIDER_PARTICIPATION_PENDING"].Severity, groups["PROVIDER_PARTICIPATION_PENDING"].Count));
        Assert.Equal(6, groups.Count);
        // A claim in several groups counts once per group. Here 1+1+2+1+1+3 gives 9, against 4
        // claims.
        Assert.Equal(result.IssueGroups.Sum(g => g.AffectedClaimCount), result.AffectedClaimCount);
    }

    [Fact]
    public async Task Completed_reference_data_leaves_only_the_participation_note_and_a_missing_session_or_intake_gives_null()
    {
        await using var app = TestHost.CreateWithFileStore();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var acme = AddPayer(db, "Acme", PayerEntityType.Insurance, PlanCategory.Commercial);
            AddPlan(db, acme, "Choice", PlanCategory.Commercial, oon: true);
            AddPlan(db, acme, "Silver", PlanCategory.Commercial, oon: true);
            AddPayer(db, "Metro Auto", PayerEntityType.Insurance, PlanCategory.MVA);
            AddPayer(db, "Nobody Health", PayerEntityType.Insurance, PlanCategory.MVA);
            AddRule(db, PlanCategory.MVA, ProviderParticipation.NotApplicable);
            AddRule(db, PlanCategory.Commercial, ProviderParticipation.OutOfNetwork);
            // Every reference-data gap from the first test is filled, so the remaining check is
            // that the blocker and warning groups disappear.
            AddSchedule(db, "99213", "99214", "97110");
            await db.SaveChangesAsync();
        }

        var result = await DryRunAsync(app, await NewSessionAsync(app, Intake(FourClaims)));

        Assert.NotNull(result);
        Assert.Equal((4, false), (result!.TotalClaims, result.HasBlockers));
        Assert.Equal(new[] { "PROVIDER_PARTICIPATION_PENDING" }, result.IssueGroups.Select(g => g.Category));
        // Three cases expect null: an unknown session id, a session with no intake, and an intake
        // with headers only.
        Assert.Null(await DryRunAsync(app, Guid.NewGuid()));
        Assert.Null(await DryRunAsync(app, await NewSessionAsync(app, null)));
        Assert.Null(await DryRunAsync(app, await NewSessionAsync(app, Intake())));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(PlanCategory.Commercial)]
    public async Task Dry_run_and_the_pipeline_agree_on_which_claims_and_lines_get_no_fee_schedule(PlanCategory? subCategory)
    {
        await using var app = TestHost.CreateWithFileStore();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // The theory runs once with Acme having no sub-category and once with Commercial; both
            // runs must give the same agreement between the dry run and the pipeline.
            var acme = AddPayer(db, "Acme", PayerEntityType.Insurance, subCategory);
            AddPlan(db, acme, "Choice", PlanCategory.Commercial, oon: true);
            AddPlan(db, AddPayer(db, "Metro Auto", PayerEntityType.Insurance, PlanCategory.MVA), "Auto", PlanCategory.MVA);
            AddRule(db, PlanCategory.Commercial, ProviderParticipation.OutOfNetwork);
            var local = AddSchedule(db);
            (local.ScheduleCode, local.GeoType, local.GeoCode) = ("LOC-NY", FeeScheduleGeoType.Locality, "36061");
            // The schedule is changed into an NY locality schedule 36061 with two lines. The zip
            // mapping below ties zip 10001, which Intake writes on every row, to that locality for
            // 2024.
            AddLines(db, local, "99213", "99214:26");
            db.ZipGeoMappings.Add(new ZipGeoMapping { Id = Guid.NewGuid(), FsCategory = ZipGeoFsCategory.Mpfs, State = "NY", Zip = "10001", GeoCode = "36061", Year = 2024, Active = true });
            await db.SaveChangesAsync();
        }
        var id = await NewSessionAsync(app, Intake(
                new Line("A1", Cpt: "99213", Modifier: "25"), new Line("A1", Cpt: "99999"), new Line("A1", Cpt: "99214", Modifier: "25"),
                new Line("A2", State: "TX"),                         // rule, but no schedule for TX
                new Line("A3", Payer: "Metro Auto", Plan: "Auto"),   // no MVA rule
                new Line("A4", Dos: "2023-05-10")),                  // rule, but no schedule for 2023
            s =>
            {
                // Keys are lower-case provider|payer|plan and values are network statuses. These,
                // together with the four acknowledged stages, let the pipeline run until it waits
                // to continue categorization.
                s.ProviderParticipationStatusMapJson = """{"dr a|acme|choice":"OON","dr a|metro auto|auto":"IN"}""";
                foreach (var stage in new[] { Stage.ConflictResolution, Stage.PayerValidation, Stage.PlanValidation, Stage.ProviderParticipation })
                    StageAcknowledgmentHelper.Acknowledge(s, stage);
            });

        // The dry run is taken before the pipeline, so its groups reflect the seeded data alone.
        var groups = Groups((await DryRunAsync(app, id))!);
        using (var run = app.Services.TenantScope(Org))   // the categorization run prices the claims and logs the skips
            Assert.Equal("AwaitingContinueCategorization", (await run.ServiceProvider.GetRequiredService<IArAnalysisPipelineService>().RunAsync(id, CancellationToken.None)).Message);

        (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var skips = await db.ArMerSkipLogs.Where(l => l.ArAnalysisSessionId == id).ToListAsync();
            // Claim-level skips are claims with no applicable schedule; the CPT reason gives the
            // claim and line pairs that are missing from a schedule.
            var noSchedule = string.Join(",", skips.Where(s => s.Impact == ArMerSkipImpact.Claim).Select(s => s.ClientClaimId).Order());
            var noLine = string.Join(",", skips.Where(s => s.Reason == ArMerSkipReason.CptNotInFeeSchedule).Select(s => $"{s.ClientClaimId}:{s.CptHcpcs}").Order());
            Assert.Equal(("A2,A3,A4", "A1:99214,A1:99999"), (noSchedule, noLine));
            // The dry run is expected to report missing-schedule claims (A2, A4) under
            // NO_APPLICABILITY_RULE together with the claim that has no rule (A3).
            Assert.Equal((noSchedule, noLine), (groups["NO_APPLICABILITY_RULE"].Claims, groups["FEE_SCHEDULE_LINE_MISMATCH"].Claims));
        }
    }

    [Theory]
    [InlineData("Acme Health", "Choice", "99213", null, null)]                      // alias, OON, line found
    [InlineData("Acme", "Choice", "99214", "26", null)]                              // the modifier's own row
    [InlineData("Acme", "Basic", "99213", null, "MER_NOT_APPLICABLE")]               // Commercial without OON benefits: IN
    [InlineData("Acme", "Net", "99213", null, "MER_NOT_APPLICABLE")]                 // participation record says IN
    [InlineData("Acme", "Gold", "99213", null, null)]                                // Medicare: not priced, not reported
    [InlineData("Law Firm", "", "99213", null, "MER_NOT_APPLICABLE")]                // non-insurance payer
    [InlineData("Acme", "Other", "99213", null, null)]                               // unknown plan taken by the unclassified plan (OON)
    public async Task Claim_categorization_and_line_lookup_decide_the_fee_schedule_group(string payer, string plan, string cpt, string? modifier, string? expected)
    {
        await using var app = TestHost.CreateWithFileStore();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // The alias list ends with a separator and a space; the first case expects "Acme
            // Health" to resolve to Acme anyway.
            var acme = AddPayer(db, "Acme", PayerEntityType.Insurance, PlanCategory.Commercial, aliases: "Acme Health, ");
            AddPlan(db, acme, "Choice", PlanCategory.Commercial, oon: true);
            AddPlan(db, acme, "Basic", PlanCategory.Commercial);
            AddPlan(db, acme, "Gold", PlanCategory.Medicare);
            // The last case expects the unknown plan "Other" to fall back to this plan, giving no
            // PLAN_NOT_FOUND.
            AddPlan(db, acme, "Unclassified", PlanCategory.Commercial, oon: true).IsUnclassified = true;
            var net = AddPlan(db, acme, "Net", PlanCategory.Commercial, oon: true, participationApplicable: true);
            var provider = new EntityProvider { Id = Guid.NewGuid(), OrganizationId = Org, ProviderName = "Dr A", IsActive = true };
            // "Dr A" is the rendering provider that Intake writes, so this in-network record
            // applies to every claim on Net.
            db.AddRange(provider, new RenderingProviderPlanParticipation { Id = Guid.NewGuid(), EntityProviderId = provider.Id, PlanId = net.Id, PayerId = acme.Id, ParticipationStatus = ParticipationStatus.InNetwork, IsActive = true });
            AddPayer(db, "Law Firm", PayerEntityType.Attorney);
            AddRule(db, PlanCategory.Commercial, ProviderParticipation.OutOfNetwork);
            AddSchedule(db, "99213", "99214:26");
            await db.SaveChangesAsync();
        }

        var result = await DryRunAsync(app, await NewSessionAsync(app, Intake(new Line("C1", payer, plan, cpt, modifier))));

        // The participation note is dropped because only the fee-schedule outcome is compared.
        var found = result!.IssueGroups.Select(g => g.Category).Where(c => c is not "PROVIDER_PARTICIPATION_PENDING").ToArray();
        Assert.Equal(expected == null ? Array.Empty<string>() : new[] { expected }, found);
    }

    [Fact]
    public async Task Excluded_and_case_variant_claim_ids_and_the_allowed_amount_tolerance_shape_the_result()
    {
        await using var app = TestHost.CreateWithFileStore();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            AddPayer(db, "Law Firm", PayerEntityType.Attorney);
            await db.SaveChangesAsync();
        }
        // Expected: "ab1" and "AB1" count as one claim, "x2" excludes X2 regardless of case, and
        // the row with an empty id is not counted, so TotalClaims is 1 and the unknown payer
        // raises no blocker. The amounts give 80+19.99=99.99, within 0.02 of 100, but
        // 80+19.97=99.97 is off by 0.03, so only AB1:99214 mismatches.
        var id = await NewSessionAsync(app, Intake(
                new Line("ab1", "Law Firm", "", Allowed: "100.00", Paid: "80.00", PatientResp: "19.99"),       // within 0.02
                new Line("AB1", "Law Firm", "", Cpt: "99214", Allowed: "100.00", Paid: "80.00", PatientResp: "19.97"),
                new Line("X2", "Nobody Health", ""),
                new Line("", "Nobody Health", "")),
            s => s.ExcludedClaimIdsJson = """["x2"]""");

        var result = await DryRunAsync(app, id);

        Assert.Equal((1, false), (result!.TotalClaims, result.HasBlockers));
        var groups = Groups(result);
        Assert.Equal("AB1:99214", groups["ALLOWED_AMOUNT_MISMATCH"].Claims);
        Assert.Equal("ab1", groups["MER_NOT_APPLICABLE"].Claims);
        Assert.Equal(2, groups.Count);
    }
}
