/*
 * Seeds a completed analysis session with four hand-built claims and their service lines into a
 * test host's database, then reads it back through the report services. The tests check that the
 * report model, the Excel workbooks and the PDF reproduce sums that can be worked out by hand from
 * the seed. The seeding helper also writes the session's stored JSON summaries in the shape the
 * checks expect. Each test gets its own host from `SeedAsync` and must dispose it.
 */
using System.Diagnostics;
using System.Text.Json;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaLix.Tests;

public class ArReportTests
{
    /// <summary>
    /// Fixed upload time stored on the seeded session, so every run sees the same session record.
    /// </summary>
    private static readonly DateTimeOffset UploadedAt = new(2025, 6, 30, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds one service line with a single unit; the three underpayment amounts default to zero,
    /// and the out-of-network one to null, which the report totals count as 0.
    /// </summary>
    private static ArAnalysisClaimLineDetail Line(string cpt, decimal billed, decimal paid, NoPayDenialCategory cat,
        decimal underFs = 0, decimal underAllowed = 0, decimal? underOon = null) => new()
    {
        Id = Guid.NewGuid(), CptHcpcs = cpt, Units = 1, BilledAmount = billed, PaidAmount = paid, NoPayDenialCategory = cat,
        CptUnderpaymentFs = underFs, CptUnderpaymentAllowed = underAllowed, CptUnderpaymentOon = underOon,
    };

    /// <summary>
    /// Builds a claim whose derived fields follow from its inputs: the id is "C-100" plus the row
    /// (row 1 gives C-1001), allowed is paid plus underpayment, and the fee is underpayment × fee
    /// percent (2000 × 0.20 = 400). The line count is taken from the lines passed in, and one
    /// balance fills both patient fields.
    /// </summary>
    private static ArAnalysisClaimDetail Claim(int row, string dos, decimal billed, decimal paid, decimal under,
        string entity, string planCat, string? sub, string service, string tier, decimal feePct, decimal? balance,
        NoPayDenialCategory cat, params ArAnalysisClaimLineDetail[] lines) => new()
    {
        Id = Guid.NewGuid(), ClientClaimId = $"C-100{row}", SourceRowIndex = row, ServiceLineCount = lines.Length,
        DateOfService = dos, PayerName = entity + " Payer", RenderingProviderName = "Dr. Reyes",
        TotalBilledAmount = billed, TotalInsurancePayment = paid, ClaimUnderpayment = under, ClaimMerAllowed = paid + under,
        PayerEntityType = entity, PlanCategory = planCat, CommercialSubCategory = sub, ServiceType = service,
        PriorityTier = tier, ContingencyFeePct = feePct, ContingencyFeeAmount = under * feePct,
        TotalPatientResponsibility = balance, TotalPatientBalance = balance, NoPayDenialCategory = cat, LineDetails = lines,
    };

    /// <summary>A completed session with four claims (one per age tier; C-1003 older than three years) stored as the pipeline stores them.</summary>
    private static async Task<(WebApplication App, Guid SessionId, List<ArAnalysisClaimDetail> Claims)> SeedAsync(
        ArAnalysisSessionStatus status = ArAnalysisSessionStatus.Completed, params ArAnalysisClaimDetail[]? claims)
    {
        // A null or empty `claims` argument falls back to the four default claims, so callers can
        // pass only a status. Passing any claims replaces the whole default set.
        claims = claims is { Length: > 0 } ? claims : new[]
        {
            Claim(1, "2025-02-01", 10000, 6000, 2000, "Commercial", "PPO", "Commercial IN", "Procedure", "Low", 0.20m, 5200, NoPayDenialCategory.Paid,
                Line("99213", 4000, 2400, NoPayDenialCategory.Paid, 500, 800, 100), Line("20610", 6000, 3600, NoPayDenialCategory.Paid, 900, 1200)),
            Claim(2, "2024-01-15", 20000, 0, 15000, "Medicare", "Medicare", null, "Surgery", "Mid", 0.30m, 1000, NoPayDenialCategory.FullOutstanding,
                Line("27447", 20000, 0, NoPayDenialCategory.FullOutstanding, 14000, 15000, 2000)),
            Claim(3, "2021-03-01", 5000, 1000, 500, "Commercial", "PPO", "Commercial OON", "Consultation", "Low", 0.50m, 999, NoPayDenialCategory.FullyDenied,
                Line("99204", 5000, 1000, NoPayDenialCategory.FullyDenied, 300, 500)),
            Claim(4, "2023-01-10", 3000, 3000, 0, "Medicaid", "Medicaid", null, "Procedure", "Low", 0m, null, NoPayDenialCategory.Mixed,
                Line("99214", 1000, 1000, NoPayDenialCategory.Paid), Line("J1100", 2000, 2000, NoPayDenialCategory.PatientResponsibility)),
        };
        // The host is returned to the caller undisposed and is owned by the caller; only the
        // database scope below is closed here.
        var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var org = new Organization { Id = Guid.NewGuid(), Name = "Oak Clinic Group", IsActive = true };
            var user = new User { Id = Guid.NewGuid(), UserName = "analyst.jane", Email = "jane@oak.example", OrganizationId = org.Id };
            var sessionId = Guid.NewGuid();
            // Claims and their lines need the session and organization ids before saving, or they
            // would not be found when the report queries the session.
            foreach (var c in claims)
            {
                c.ArAnalysisSessionId = sessionId;
                c.OrganizationId = org.Id;
                foreach (var l in c.LineDetails) l.OrganizationId = org.Id;
            }
            // The JSON shapes are those ArAnalysisPipelineService.RunAsync writes.
            var layers = new (int Layer, Func<ArAnalysisClaimDetail, string?> Key)[]
                { (1, c => c.PayerEntityType), (2, c => c.PlanCategory), (3, c => c.CommercialSubCategory), (4, c => c.ServiceType) };
            // For each of the four layers, groups the claims by that layer's field, skipping
            // nulls, and records the count with the layer number as `priority`. The default set
            // gives 3 payer types, 3 plan categories, 2 sub-categories and 3 service types, 11
            // entries in all.
            var breakdown = layers.SelectMany(l => claims.Where(c => l.Key(c) != null).GroupBy(l.Key)
                .Select(g => new { Category = g.Key, resultCount = g.Count(), priority = l.Layer }));
            // Each band is (label, fee fraction, claim index). The index picks whose fee fills
            // that band's amount, so "2-3 Years" takes claims[3] (C-1004, fee 0) and "> 3 Years"
            // takes claims[2] (C-1003, fee 250).
            var bands = new[] { ("< 1 Year", 0.20m, 0), ("1-2 Years", 0.30m, 1), ("2-3 Years", 0.40m, 3), ("> 3 Years", 0.50m, 2) };
            db.Organizations.Add(org);
            db.Users.Add(user);
            // `MaxPotentialRecovery` 5150 equals the default fees 400 + 4500 + 250 + 0.
            // `HistoricalCollectionRatePct` 60 is the stored rate that the full export's adjusted
            // revenue uses.
            db.ARAnalysisSessions.Add(new ARAnalysisSession
            {
                Id = sessionId, OrganizationId = org.Id, SessionName = "Spring Review 2025", PracticeName = "Oak Clinic",
                SourceType = "IntakeTemplate", UploadedByUserId = user.Id, UploadedAt = UploadedAt, SessionStatus = status,
                TotalRowCount = 6, ClaimsPassedCount = claims.Length, HistoricalCollectionRatePct = 60m, MaxPotentialRecovery = 5150m,
                ClaimCategoryBreakdownJson = JsonSerializer.Serialize(breakdown),
                UnderpaymentByPriorityJson = JsonSerializer.Serialize(new[] { "High", "Mid", "Low" }
                    .Select(t => new { tier = t, amount = claims.Where(c => c.PriorityTier == t).Sum(c => c.ClaimUnderpayment) })),
                ContingencyFeeScheduleJson = JsonSerializer.Serialize(bands
                    .Select(b => new { bucket = b.Item1, percent = b.Item2 * 100m, amount = claims.Length > b.Item3 ? claims[b.Item3].ContingencyFeeAmount : 0 })),
            });
            // Lines are saved through the claims' `LineDetails`, so only the claims are added
            // explicitly.
            db.ArAnalysisClaimDetails.AddRange(claims);
            await db.SaveChangesAsync();
            return (app, sessionId, claims.ToList());
        }
    }

    /// <summary>
    /// Resolves the service from a new database scope, separate from the one the seed used, so the
    /// report reads what was saved rather than tracked entities.
    /// </summary>
    private static T Service<T>(WebApplication app) where T : notnull =>
        app.Services.OpenDb().Scope.ServiceProvider.GetRequiredService<T>();

    [Fact]
    public async Task Report_model_totals_categories_priority_and_aging_are_sums_over_the_stored_details()
    {
        var (app, id, claims) = await SeedAsync();
        // Disposes the host at the end of the test, since `SeedAsync` hands ownership over.
        await using var host = app;
        var lines = claims.SelectMany(c => c.LineDetails).ToList();

        var r = await Service<IArAnalysisReportService>(app).GetReportAsync(id, default);

        Assert.Equal("analyst.jane", r.AnalysisSummary.UploadedBy);
        // Total billed is 10000 + 20000 + 5000 + 3000 = 38000.
        Assert.Equal(claims.Sum(c => c.TotalBilledAmount), r.TotalBilledAmount);
        Assert.Equal(claims.Sum(c => c.TotalInsurancePayment), r.TotalPaidAmount);
        Assert.Equal(claims.Sum(c => c.ClaimUnderpayment), r.TotalClaimUnderpayment);
        Assert.Equal(lines.Sum(l => l.CptUnderpaymentFs), r.TotalUnderpaymentFs);
        Assert.Equal(lines.Sum(l => l.CptUnderpaymentAllowed), r.TotalUnderpaymentAllowed);
        // Only the first line has an out-of-network amount (100); the null values elsewhere add
        // nothing.
        Assert.Equal(lines.Sum(l => l.CptUnderpaymentOon ?? 0), r.TotalUnderpaymentOon);
        // Max recovery service revenue is the sum of the claim fees, 400 + 4500 + 250 + 0 = 5150.
        Assert.Equal(claims.Sum(c => c.ContingencyFeeAmount), r.MaxRecoveryServiceRevenue);

        // Category breakdown: counts from the stored JSON, amounts from the claims of that layer's field.
        Assert.Equal(new[] { 1, 1, 1, 2, 2, 2, 3, 3, 4, 4, 4 }, r.ClaimCategorisationBreakdown.Select(b => b.Layer).OrderBy(x => x));
        // The layer list must hold one entry per distinct non-null value per layer, 11 in all.
        // Commercial covers C-1001 and C-1003: billed 10000 + 5000 = 15000, underpayment 2000 +
        // 500 = 2500, and a share of 15000 out of 38000 billed.
        var commercial = r.ClaimCategorisationBreakdown.Single(b => b.Layer == 1 && b.Category == "Commercial");
        Assert.Equal((2, 15000m, 2500m, 15000m / 38000m * 100m), (commercial.Count, commercial.BilledAmount, commercial.UnderpaymentAmount, commercial.PctOfPortfolio));
        // Procedure is the service type of C-1001 and C-1004, so billed is 10000 + 3000.
        var procedure = r.ClaimCategorisationBreakdown.Single(b => b.Layer == 4 && b.Category == "Procedure");
        // In the priority rows checked next, Mid is only C-1002 (15000 underpaid, 20000 billed).
        // Low is the other three claims (2000 + 500 + 0 underpaid, 10000 + 5000 + 3000 billed).
        // High has no claims, yet it is still listed with zeros.
        Assert.Equal((2, 13000m), (procedure.Count, procedure.BilledAmount));

        // Priority: amounts from the stored JSON, claims and billed recounted by PriorityTier.
        Assert.Equal(new[] { ("High", 0m, 0, 0m), ("Mid", 15000m, 1, 20000m), ("Low", 2500m, 3, 18000m) },
            r.UnderpaymentByPriority!.Select(p => (p.Priority, p.Amount, p.ClaimCount, p.BilledAmount)));

        // Aging and contingency: one claim per tier (C-1001 < 1y, C-1002 1-2y, C-1004 2-3y, C-1003 > 3y).
        Assert.Equal(new[] { 1, 1, 1, 1 }, r.ArAgingBuckets!.Select(b => b.ClaimCount));
        // Aging order is < 1y, 1-2y, 2-3y, > 3y, so the underpayments come from C-1001, C-1002,
        // C-1004 and C-1003 in that order.
        Assert.Equal(new[] { 2000m, 15000m, 0m, 500m }, r.ArAgingBuckets!.Select(b => b.UnderpaymentAmount));
        // Each bucket's max recovery is that claim's fee: 2000 × 20%, 15000 × 30%, 0 × 40% and 500
        // × 50%.
        Assert.Equal(new[] { 400m, 4500m, 0m, 250m }, r.ArAgingBuckets!.Select(b => b.MaxRecoveryAmount));
        // Fee percentages come out on a 0-100 scale, matching the `percent` written into the
        // stored schedule.
        Assert.Equal(new[] { ("< 1 Year", 20m, 400m, 2000m), ("1-2 Years", 30m, 4500m, 15000m), ("2-3 Years", 40m, 0m, 0m), ("> 3 Years", 50m, 250m, 500m) },
            r.ContingencyFeeByAge.Select(c => (c.AgeBand, c.FeePct, c.Amount, c.UnderpaymentAmount)));
        Assert.Equal(new[] { "< 1 Year", "1-2 Years", "2-3 Years", "> 3 Years" }, r.PriorEstimation!.ContingencyFees.Select(t => t.Label));

        // Recovery rate leaves out C-1003 (older than three years): 9,000 paid over 33,000 billed.
        var rate = 9000m / 33000m;
        // The rate is recomputed from claims rather than read from the stored 60%: (6000 + 0 +
        // 3000) paid over (10000 + 20000 + 3000) billed, about 27.3%.
        Assert.Equal(rate * 100m, r.RecoveryProjectionSummary.HistoricalCollectionRatePct);
        // Risk-adjusted recovery applies that rate to the full 17500 underpayment, including the
        // excluded claim's 500.
        Assert.Equal(17500m * rate, r.RecoveryProjectionSummary.RiskAdjustedRecovery);

        // Patient balance tiers: High >= 5,000, Mid >= 1,000, Low below; shares on a 0-100 scale.
        var p = r.PatientArSummary!;
        // C-1004 has a null balance and falls in no tier. The shares are therefore taken over 5200
        // + 1000 + 999 = 7199.
        Assert.Equal(new[] { ("High", 1, 5200m), ("Mid", 1, 1000m), ("Low", 1, 999m) },
            p.BalancePriorityDistribution.Select(b => (b.Tier, b.ClaimCount, b.OpenBalanceAmount)));
        // High's share is 5200 / 7199 × 100, about 72.2.
        Assert.Equal(5200m / 7199m * 100m, p.BalancePriorityDistribution[0].PortfolioPercent);

        // Denial summary from the lines' own categories: distinct claims, lines, billed.
        var d = r.NoPayDenialSummary!;
        // Lines tagged fully outstanding count as unpaid: only the 20000 line of C-1002.
        Assert.Equal((1, 1, 20000m), (d.UnpaidClaimCount, d.UnpaidLineCount, d.UnpaidClaimAmount));
        // Fully denied lines count as denied and adjusted off: the 5000 line of C-1003.
        Assert.Equal((1, 1, 5000m), (d.DeniedAdjustedOffClaimCount, d.DeniedAdjustedOffLineCount, d.DeniedAdjustedOffClaimAmount));
        // The patient-responsibility line (2000) of C-1004 counts as denied to the patient.
        Assert.Equal((1, 1, 2000m), (d.DeniedPRClaimCount, d.DeniedPRLineCount, d.DeniedPRClaimAmount));
        // Paid lines count as partially paid: two on C-1001 and one on C-1004, so 2 claims and 3
        // lines.
        Assert.Equal((2, 3), (d.PartiallyPaidClaimCount, d.PartiallyPaidLineCount));
        // Mixed stays empty even though C-1004 is tagged Mixed at claim level, because the summary
        // reads only the line categories.
        Assert.Equal((0, 0m), (d.MixedClaimCount, d.MixedClaimAmount));
    }

    [Fact]
    public async Task Unknown_or_unfinished_session_gives_null_or_the_exception_each_entry_point_declares()
    {
        // The session exists but is only awaiting input, so it serves as the unfinished case for
        // the full export.
        var (app, id, _) = await SeedAsync(ArAnalysisSessionStatus.AwaitingInput);
        await using var host = app;
        var reports = Service<IArAnalysisReportService>(app);
        var unknown = Guid.NewGuid();

        // For an id with no session, the two lookups that return null report it as null, while the
        // three below throw.
        Assert.Null(await reports.GetArAnalysisReportAsync(unknown));
        Assert.Null(await reports.GenerateReportAsync(unknown));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => reports.GetReportAsync(unknown, default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => Service<IArAnalysisPdfReportService>(app).ExportFullReportPdfAsync(unknown));
        await Assert.ThrowsAsync<InvalidOperationException>(() => reports.ExportFullReportAsync(unknown, default));
        // An existing session that is not completed is refused by the full export with the same
        // exception as an unknown one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reports.ExportFullReportAsync(id, default));
    }

    /// <summary>
    /// Finds the first cell in column A whose text equals the label and reads the cell `offset`
    /// columns to its right. `First` throws if the label is missing, and a repeated label yields
    /// its first row.
    /// </summary>
    private static decimal ValueRightOf(IXLWorksheet sheet, string label, int offset = 1) =>
        sheet.Column(1).CellsUsed().First(c => c.GetString() == label).CellRight(offset).GetValue<decimal>();

    [Fact]
    public async Task Excel_report_sheets_hold_the_session_figures()
    {
        var (app, id, claims) = await SeedAsync();
        await using var host = app;

        // Builds the eight-sheet workbook from the completed session; the null-forgiving use below
        // relies on a non-null result for a known id.
        var file = await Service<IArAnalysisReportService>(app).GenerateReportAsync(id);

        Assert.Equal($"AR-Analysis-Report-{id:N}.xlsx", file!.FileName);
        using var wb = new XLWorkbook(file.Content);
        Assert.Equal(new[] { "Summary", "Claim Details", "CPT Line Details", "Patient AR", "AR Aging", "Denial Classification", "Recovery Tier Breakdown", "Calculation Diagnostics" },
            wb.Worksheets.Select(w => w.Name));
        var summary = wb.Worksheet("Summary");
        Assert.Equal(38000m, ValueRightOf(summary, "Total Billed Amount"));
        // The Summary's maximum recovery is the total claim underpayment, 2000 + 15000 + 500 + 0.
        Assert.Equal(17500m, ValueRightOf(summary, "Maximum Recovery"));
        Assert.Equal(claims.SelectMany(c => c.LineDetails).Sum(l => l.CptUnderpaymentFs), ValueRightOf(summary, "Total Underpayment at FS"));
        // The Commercial row carries the count one column right and the billed amount two columns
        // right.
        Assert.Equal((2m, 15000m), (ValueRightOf(summary, "Commercial"), ValueRightOf(summary, "Commercial", 2)));
        // The Mid priority row carries its claim count one column right and its amount three
        // columns right.
        Assert.Equal((1m, 15000m), (ValueRightOf(summary, "Mid"), ValueRightOf(summary, "Mid", 3)));
        Assert.Equal(new[] { "C-1001", "C-1002", "C-1003", "C-1004" },
            wb.Worksheet("Claim Details").Column(1).CellsUsed().Skip(1).Select(c => c.GetString()));
        // Six lines over the four claims, less one header cell.
        Assert.Equal(6, wb.Worksheet("CPT Line Details").Column(1).CellsUsed().Count() - 1);
        // The sheet stores the High share as a fraction (0.722…), not on the 0-100 scale of the
        // model, and compares to 10 decimal places.
        Assert.Equal(5200m / 7199m, ValueRightOf(wb.Worksheet("Patient AR"), "High", 3), 10);
        // Rows 2 to 5 of column D are the aging underpayments in band order, below a header row.
        Assert.Equal(new[] { 2000m, 15000m, 0m, 500m }, Enumerable.Range(2, 4).Select(r => wb.Worksheet("AR Aging").Cell(r, 4).GetValue<decimal>()));
    }

    [Fact]
    public async Task Full_export_is_a_named_workbook_of_the_session()
    {
        var (app, id, _) = await SeedAsync();
        await using var host = app;

        // The full export holds only the two sheets checked below and names the file after the
        // session name with spaces replaced by underscores.
        var file = await Service<IArAnalysisReportService>(app).ExportFullReportAsync(id, default);

        Assert.Equal($"AR_Analysis_Report_Spring_Review_2025_{id:N}.xlsx", file.FileName);
        using var wb = new XLWorkbook(file.Content);
        Assert.Equal(new[] { "Denial Classification", "Recovery Tier Breakdown" }, wb.Worksheets.Select(w => w.Name));
        var denial = wb.Worksheet("Denial Classification");
        // For Unpaid, the claim count is one column right, the amount two right and the line count
        // five right.
        Assert.Equal((1m, 20000m, 1m), (ValueRightOf(denial, "Unpaid"), ValueRightOf(denial, "Unpaid", 2), ValueRightOf(denial, "Unpaid", 5)));
        // The partially paid line count (3) sits five columns right of the label.
        Assert.Equal((1m, 3m), (ValueRightOf(denial, "Partially Paid"), ValueRightOf(denial, "Partially Paid", 5)));
        var tiers = wb.Worksheet("Recovery Tier Breakdown");
        // Rows 4 to 7 of column C hold one claim per tier, and row 8 holds their total of 4.
        Assert.Equal(new[] { 1m, 1m, 1m, 1m, 4m }, Enumerable.Range(4, 5).Select(r => tiers.Cell(r, 3).GetValue<decimal>()));
        // Max revenue per tier is underpayment × tier fee (20/30/40/50%); adjusted revenue × 60% HCR.
        Assert.Equal((17500m, 400m + 4500m + 250m, (400m + 4500m + 250m) * 0.6m), (ValueRightOf(tiers, "Total", 3), ValueRightOf(tiers, "Total", 4), ValueRightOf(tiers, "Total", 5)));
    }

    [Fact]
    public async Task Pdf_text_shows_the_claim_ids_and_totals()
    {
        var (app, id, _) = await SeedAsync();
        await using var host = app;

        // The PDF is written to a temporary file so the external text extractor can read it.
        var file = await Service<IArAnalysisPdfReportService>(app).ExportFullReportPdfAsync(id);

        Assert.Equal($"AR-Analysis-Report-{id:N}.pdf", file!.FileName);
        var path = Path.Combine(Directory.CreateTempSubdirectory("ar-pdf-").FullName, "report.pdf");
        await using (var fs = File.Create(path)) await file.Content.CopyToAsync(fs);
        // Runs `pdftotext` with "-" so the text goes to standard output, which is captured here.
        // The tool must be on the PATH, or `Process.Start` throws.
        using var proc = Process.Start(new ProcessStartInfo("pdftotext", $"\"{path}\" -") { RedirectStandardOutput = true })!;
        var text = await proc.StandardOutput.ReadToEndAsync();
        await proc.WaitForExitAsync();

        // A non-zero exit code means the extraction failed, so the text checks below would be
        // meaningless.
        Assert.Equal(0, proc.ExitCode);
        // The amounts checked are 38000 total billed, C-1001's 10000, 17500 underpayment, 5150
        // stored maximum recovery, and the 72.2% High patient share.
        foreach (var expected in new[] { "Spring Review 2025", "C-1001", "C-1002", "C-1003", "C-1004",
                     "$38,000.00", "$10,000.00", "$17,500.00", "$5,150.00", "72.2%" })
            Assert.Contains(expected, text);
    }

    /// <summary>
    /// Cases give the aging index of the probe's date and whether that date drops the probe from
    /// the recovery rate. The last two dated cases straddle the three-year line. An unparseable
    /// date lands in the oldest bucket but stays in the rate.
    /// </summary>
    [Theory]
    [InlineData("2025-01-10", 0, false)]
    [InlineData("2024-01-10", 1, false)]
    [InlineData("2022-09-01", 2, false)]
    [InlineData("2022-03-01", 3, true)]
    [InlineData("not a date", 3, false)]
    public async Task Date_of_service_sets_the_aging_tier_and_whether_the_claim_leaves_the_recovery_rate(string dos, int tier, bool excluded)
    {
        // The anchor always sits in the first bucket with 100 underpaid and 500 of 1000 paid, so
        // the rate has a fixed baseline.
        var anchor = Claim(1, "2025-05-01", 1000, 500, 100, "Commercial", "PPO", null, "Consultation", "Low", 0.2m, null, NoPayDenialCategory.Paid);
        // The probe adds 300 underpaid and 100 of 1000 paid. Included, the rate is 600 / 2000 =
        // 30%; left out, only the anchor's 500 / 1000 = 50% remains.
        var probe = Claim(2, dos, 1000, 100, 300, "Commercial", "PPO", null, "Consultation", "Low", 0.2m, null, NoPayDenialCategory.Paid);
        // Passing two claims replaces the default four, so only anchor and probe are seeded.
        var (app, id, _) = await SeedAsync(ArAnalysisSessionStatus.Completed, anchor, probe);
        await using var host = app;

        var r = (await Service<IArAnalysisReportService>(app).GetArAnalysisReportAsync(id))!;

        var buckets = r.ArAgingBuckets!;
        // The probe's bucket holds its 300, plus the anchor's 100 when both share the first
        // bucket.
        Assert.Equal(300m + (tier == 0 ? 100m : 0m), buckets[tier].UnderpaymentAmount);
        Assert.Equal(excluded ? 50m : 30m, r.RecoveryProjectionSummary.HistoricalCollectionRatePct);
    }
}
