/*
 * Exercises the claim MER pricing service end to end: each test seeds reference rows through the
 * scoped database context, asks the service to price a list of CPT lines for one claim, and checks
 * the per-line and claim totals. The seeded data chains a Commercial out-of-network applicability
 * rule to a NY locality schedule, reached through a ZIP mapping, plus modifier, bundling and
 * add-on rows. Skips that the service records are read only after FlushSkipsAsync flushes
 * diagnostics for the session id the claim context carries. The selection test checks that the fee
 * lookup service and the calculation agree on schedule and fee.
 */
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using MeldaLix.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaLix.Tests;

public class MerCalculationTests
{
    /// <summary>
    /// Date of service for the selection request; it falls in 2024, the only year the schedules and
    /// the ZIP mapping carry.
    /// </summary>
    private static readonly DateTime Dos = new(2024, 5, 10);

    /// <summary>A Commercial OON rule (seed-style listing type) → an NY locality schedule reached through ZIP 10001, with a statewide decoy.</summary>
    private static async Task SeedReferenceAsync(ApplicationDbContext db)
    {
        // Only out-of-network Commercial claims match this rule, so in-network Commercial claims
        // find no rule; its 1.10 multiplier scales every fee taken from the resolved schedule.
        db.FeeScheduleApplicabilityRules.Add(new FeeScheduleApplicabilityRule
        {
            Id = Guid.NewGuid(), SortOrder = 1, RuleSetName = "OON", DisplayName = "OON", ResponsiblePayerEntityType = "Commercial",
            ResponsiblePlanType = PlanCategory.Commercial, ProviderParticipation = ProviderParticipation.OutOfNetwork,
            FeeScheduleApplied = ApplicabilityFeeScheduleApplied.Medicare, MultiplierPct = 1.10m, IsActive = true
        });
        // Both schedules are NY, active and valid only for 2024, so a 2023 date of service or a TX
        // claim finds no schedule.
        FeeSchedule Schedule(string code, FeeScheduleGeoType geo, string geoCode) => new()
        {
            Id = Guid.NewGuid(), ScheduleCode = code, Category = FeeScheduleCategory.Rcm, State = "NY", GeoType = geo, GeoCode = geoCode,
            BillingType = BillingType.Global, Years = new() { 2024 }, CalculationModel = CalculationModel.Direct, MultiplierPct = 1m, Status = FeeScheduleStatus.Active
        };
        var local = Schedule("LOC-NY", FeeScheduleGeoType.Locality, "36061");
        // The statewide schedule prices 99213 at 999, but the expected 88 and 44 for 99213 show
        // that the locality schedule reached through the ZIP wins.
        var state = Schedule("STATE-NY", FeeScheduleGeoType.Statewide, "36");
        db.FeeSchedules.AddRange(local, state);
        // Only 99214 carries percentile fees, so only it gets 50th and 95th figures; no line has a
        // 60th, so that result stays null.
        db.FeeScheduleLines.AddRange(
            new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = local.Id, CptHcpcs = "99214", FeeAmount = 100m, Fee50th = 90m, Fee95th = 150m },
            new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = local.Id, CptHcpcs = "99213", FeeAmount = 80m },
            new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = local.Id, CptHcpcs = "99292", FeeAmount = 20m },
            new FeeScheduleLine { Id = Guid.NewGuid(), FeeScheduleId = state.Id, CptHcpcs = "99213", FeeAmount = 999m });
        // ZIP 10001 maps to locality 36061, the GeoCode of LOC-NY, and this is how the claim's ZIP
        // reaches the locality schedule.
        db.ZipGeoMappings.Add(new ZipGeoMapping { Id = Guid.NewGuid(), FsCategory = ZipGeoFsCategory.Mpfs, State = "NY", Zip = "10001", GeoCode = "36061", Year = 2024, Active = true });
        // Modifier 50 multiplies the fee by 1.5; modifier 25 has no row, and the first test
        // expects it to price as 1.00 and to be logged as an unknown modifier.
        db.FinancialModifiers.Add(new FinancialModifier { Id = Guid.NewGuid(), ModifierCode = "50", Factor = 1.5m, IsActive = true });
        // Both rules halve the secondary code when 99214 is on the claim, yet 99292 is flagged as
        // an add-on below and the first test expects it unreduced.
        db.BundlingReductionRules.AddRange(
            new BundlingReductionRule { Id = Guid.NewGuid(), PrimaryCptCode = "99214", SecondaryCptCode = "99213", ReductionFactor = 0.5m, RuleType = BundlingReductionRuleType.Reduce, IsActive = true },
            new BundlingReductionRule { Id = Guid.NewGuid(), PrimaryCptCode = "99214", SecondaryCptCode = "99292", ReductionFactor = 0.5m, RuleType = BundlingReductionRuleType.Reduce, IsActive = true });
        db.CptHcpcsCodes.AddRange(
            new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99213", IsActive = true },
            new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99214", IsActive = true },
            new CptHcpcsCode { Id = Guid.NewGuid(), Code = "99292", IsAddOn = true, IsActive = true });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Builds the claim context with ZIP 10001 and client claim id C1, which the skip rows carry.
    /// The 0.50 value halves the allowed amount into the OON plan-benefits figure, e.g. 330 becomes
    /// 165. The boolean after the null is true only for in-network Commercial claims.
    /// </summary>
    private static ArMerClaimContext Claim(Guid sessionId, string planCategory = "Commercial", bool isOon = true, string state = "NY", int year = 2024) =>
        new(planCategory, isOon, 0.50m, state, "10001", "11", Guid.NewGuid(), new DateTime(year, 5, 10), null, !isOon && planCategory == "Commercial", sessionId, null, "C1");

    /// <summary>
    /// Begins a diagnostics session under the claim's session id, flushes it and reads back the
    /// skip rows stored for that id, so the assertions see only this test's skips.
    /// </summary>
    private static async Task<List<ArMerSkipLog>> FlushSkipsAsync(IServiceProvider sp, ApplicationDbContext db, Guid sessionId)
    {
        var diagnostics = sp.GetRequiredService<IArCalculationDiagnostics>();
        diagnostics.BeginSession(sessionId, Guid.NewGuid());
        await diagnostics.FlushAsync(CancellationToken.None);
        return await db.ArMerSkipLogs.Where(l => l.ArAnalysisSessionId == sessionId).ToListAsync();
    }

    [Fact]
    public async Task Prices_claim_from_rule_locality_schedule_lines_multipliers_modifiers_and_bundling()
    {
        await using var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            await SeedReferenceAsync(db);
            var sessionId = Guid.NewGuid();
            var mer = scope.ServiceProvider.GetRequiredService<IArMerCalculationService>();

            // Trace for 99214: fee 100 × 2 units × 1.10 rule × 1.5 for modifier 50 = 330; billed
            // is 500, so allowed stays 330.
            var result = await mer.CalculateMerForClaimAsync(new List<ArMerCptLineInput>
            {
                new("99214", "50", 2m, 500m, 100m),  // 100 × 2 × 1.10 rule × 1.5 modifier 50 = 330
                new("99213", "25", 1m, 40m, 10m),    // modifier-less line: 80 × 1.10 × 0.5 bundled with 99214 = 44; 25 unknown → 1.00
                new("99292", null, 1m, 30m, 0m),     // add-on: exempt from the 0.5 bundling → 22
                new("99999", null, 1m, 10m, 0m),     // not in the schedule → 0
            }, Claim(sessionId), CancellationToken.None);

            Assert.NotNull(result);
            Assert.Equal(new[] { 330m, 44m, 22m, 0m }, result!.LineResults.Select(l => l.CptMerFs));
            // Allowed is the lesser of the fee and the billed amount: 99213 has a fee of 44 but
            // was billed 40.
            Assert.Equal(new[] { 330m, 40m, 22m, 0m }, result.LineResults.Select(l => l.CptMerAllowed));   // capped at billed
            // The plan-benefits figure is allowed × 0.50 from the claim context, and the OON
            // underpayment below subtracts paid: 165 − 100 = 65, 20 − 10 = 10, 11 − 0 = 11.
            Assert.Equal(new decimal?[] { 165m, 20m, 11m, 0m }, result.LineResults.Select(l => l.CptMerOonPlanBenefitsAdjusted));
            Assert.Equal(new decimal?[] { 65m, 10m, 11m, 0m }, result.LineResults.Select(l => l.CptUnderpaymentOon));
            // The unpriced 99999 gets no schedule code.
            Assert.Equal(new[] { "LOC-NY", "LOC-NY", "LOC-NY", null }, result.LineResults.Select(l => l.FeeScheduleCode));
            var first = result.LineResults[0];
            // Fee and allowed underpayments are both 330 − 100; percentiles apply the same
            // factors, 90 × 2 × 1.10 × 1.5 = 297 and 150 × 2 × 1.10 × 1.5 = 495.
            Assert.Equal((230m, 230m, 297m, 495m, (decimal?)null), (first.CptUnderpaymentFs, first.CptUnderpaymentAllowed, first.CptMerFs50th, first.CptMerFs95th, first.CptMerFs60th));
            // Claim figures sum the lines: 330 + 44 + 22 = 396, 330 + 40 + 22 = 392, 165 + 20 + 11
            // = 196, 65 + 10 + 11 = 86.
            Assert.Equal((396m, 392m, 196m, 86m), (result.ClaimMerFs, result.ClaimMerAllowed, result.ClaimMerOonPlanBenefitsAdjusted, result.ClaimUnderpayment));
            Assert.True(result.IsUnderbilled);
            // The underbilled amount is the fee above billed on 99213, 44 − 40 = 4, which equals
            // the claim fee minus the claim allowed.
            Assert.Equal(4m, result.UnderbilledAmount);

            var skips = await FlushSkipsAsync(scope.ServiceProvider, db, sessionId);
            // Exactly two line-level skips are expected, the code missing from the schedule and
            // the unknown modifier 25; the add-on and bundling steps log nothing.
            Assert.Equal(2, skips.Count);
            Assert.Contains(skips, s => s is { Reason: ArMerSkipReason.CptNotInFeeSchedule, Impact: ArMerSkipImpact.CptLine, CptHcpcs: "99999", ClientClaimId: "C1", ProviderParticipation: "OutOfNetwork" });
            Assert.Contains(skips, s => s is { Reason: ArMerSkipReason.UnknownFinancialModifier, Impact: ArMerSkipImpact.Modifier, CptHcpcs: "99213" });
        }
    }

    [Fact]
    public async Task Selection_service_resolves_the_schedule_and_fee_the_MER_calculation_uses()
    {
        await using var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            await SeedReferenceAsync(db);
            var selection = scope.ServiceProvider.GetRequiredService<IFeeScheduleSelectionService>();
            var mer = scope.ServiceProvider.GetRequiredService<IArMerCalculationService>();

            // The request the dry run builds for a Commercial OON claim.
            var resolved = await selection.ResolveFeeScheduleAsync(new FeeScheduleSelectionRequest(
                "Insurance", PlanCategory.Commercial, null, null, "OutOfNetwork", "NY", "Professional", "10001", 2024, 2, null, null, Dos, "C1"), CancellationToken.None);
            Assert.NotNull(resolved);
            // The rule's multiplier comes back with the resolved schedule and is passed on to each
            // fee lookup.
            Assert.Equal(("LOC-NY", (decimal?)1.10m), (resolved!.ScheduleCode, resolved.RuleMultiplierPct));

            // 99213 costs 80 on the locality schedule, × 1.10 = 88; modifier 25 leaves it
            // unchanged.
            var fee = await selection.GetCptFeeAsync(resolved.FeeScheduleId, "99213", "25", "10001", 1m, CancellationToken.None, resolved.RuleMultiplierPct);
            var missing = await selection.GetCptFeeAsync(resolved.FeeScheduleId, "99999", null, "10001", 1m, CancellationToken.None, resolved.RuleMultiplierPct);
            var result = await mer.CalculateMerForClaimAsync(new List<ArMerCptLineInput> { new("99213", null, 1m, 500m, 0m) }, Claim(Guid.NewGuid()), CancellationToken.None);

            Assert.Equal((true, 88m), (fee.Found, fee.Fee));
            Assert.False(missing.Found);
            // The MER line for 99213, with no bundling partner on the claim, shows the same
            // schedule code and the same 88 fee as the direct lookup.
            Assert.Equal((resolved.ScheduleCode, fee.Fee), (result!.LineResults[0].FeeScheduleCode, result.LineResults[0].CptMerFs));
        }
    }

    /// <summary>
    /// Each case fails at a different stage: the rule match, the schedule for the year, then the
    /// schedule for the state.
    /// </summary>
    [Theory]
    [InlineData("Commercial", false, "NY", 2024, ArMerSkipReason.NoMatchingApplicabilityRule)]        // Commercial IN: no rule
    [InlineData("Commercial", true, "NY", 2023, ArMerSkipReason.ApplicabilityRuleMissingMerFsAssignment)] // no schedule for the year
    [InlineData("Commercial", true, "TX", 2024, ArMerSkipReason.PrimaryFeeScheduleInactiveForState)]  // schedules exist, not for TX
    public async Task Claim_without_rule_or_schedule_gets_no_MER_and_a_claim_skip(string planCategory, bool isOon, string state, int year, ArMerSkipReason reason)
    {
        await using var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            await SeedReferenceAsync(db);
            var sessionId = Guid.NewGuid();
            var mer = scope.ServiceProvider.GetRequiredService<IArMerCalculationService>();

            var result = await mer.CalculateMerForClaimAsync(new List<ArMerCptLineInput> { new("99213", null, 1m, 100m, 0m) },
                Claim(sessionId, planCategory, isOon, state, year), CancellationToken.None);

            // With no rule or schedule there is no result at all, and a single claim-level skip is
            // logged instead of line skips.
            Assert.Null(result);
            var skip = Assert.Single(await FlushSkipsAsync(scope.ServiceProvider, db, sessionId));
            Assert.Equal((reason, ArMerSkipImpact.Claim, "C1"), (skip.Reason, skip.Impact, skip.ClientClaimId));
        }
    }

    [Fact]
    public async Task Mode_2_prices_from_the_sessions_custom_lines_without_a_rule()
    {
        await using var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // The session's mode makes its custom lines the price source; no rule or reference
            // data is seeded, and the claim is a non-Commercial in-network one.
            var session = new ARAnalysisSession { Id = Guid.NewGuid(), OrganizationId = Guid.NewGuid(), FsApplicationMode = FeeScheduleApplicationMode.CustomClientFeeSchedule };
            db.ARAnalysisSessions.Add(session);
            db.ArSessionCustomFeeScheduleLines.Add(new ArSessionCustomFeeScheduleLine { Id = Guid.NewGuid(), ArAnalysisSessionId = session.Id, Scope = CustomFeeScheduleScope.AllClaims, Cpt = "99213", Fee = 60m });
            await db.SaveChangesAsync();
            var mer = scope.ServiceProvider.GetRequiredService<IArMerCalculationService>();

            var result = await mer.CalculateMerForClaimAsync(new List<ArMerCptLineInput>
            {
                new("99213", null, 2m, 200m, 50m),
                new("97110", null, 1m, 80m, 0m),
            }, Claim(session.Id, "MVA", isOon: false), CancellationToken.None);

            // 99213 is priced from the custom fee, 60 × 2 units = 120, with no multiplier; 97110
            // has no custom line and gets 0.
            Assert.Equal(new[] { 120m, 0m }, result!.LineResults.Select(l => l.CptMerFs));
            // The OON plan-benefits figure stays null for an in-network claim.
            Assert.Null(result.ClaimMerOonPlanBenefitsAdjusted);
            Assert.Equal(70m, result.ClaimUnderpayment); // allowed 120 − paid 50
            var skip = Assert.Single(await FlushSkipsAsync(scope.ServiceProvider, db, session.Id));
            Assert.Equal((ArMerSkipReason.Mode2CptNotInCustomFeeSchedule, ArMerSkipImpact.CptLine, "97110"), (skip.Reason, skip.Impact, skip.CptHcpcs));
        }
    }
}
