/*
 * Runs the settings bulk import, the fee schedule line import and the ZIP geo mapping import end
 * to end against a test host, and checks what each one returns and stores. Every workbook is built
 * by filling rows under the header row of the template that the service under test returns itself,
 * so the columns always match what the importer reads. Each import runs inside a tenant scope for
 * an organization. The results are read back through a separate database scope.
 * Organization-scoped kinds look up earlier rows by name, so OrgHostAsync imports entities,
 * payers, plans and providers in that order before the kinds that refer to them.
 */
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Enums;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using T = MeldaLix.Domain.Enums.SettingsImportType;

namespace MeldaLix.Tests;

/// <summary>Settings bulk imports, fee schedule lines and ZIP geo mappings, through the registered services.</summary>
public class SettingsImportTests
{
    /// <summary>
    /// Default organization for every helper, fixed once for the class, so imports and scope
    /// queries in one test share a tenant unless a test passes another id.
    /// </summary>
    private static readonly Guid Org = Guid.NewGuid();

    // ── helpers ──────────────────────────────────────────────────────────────

    /// <summary>Writes rows ("a|b|c;d|e|f", "" = empty cell, or sparse "0=a|13=b") under the header row of a template.</summary>
    private static MemoryStream Sheet(byte[] template, string rows)
    {
        // Opens a workbook from the template bytes so its header row stays in row 1 of the first
        // worksheet. The using disposes the workbook once it has been saved to the new stream.
        using var wb = new XLWorkbook(new MemoryStream(template));
        var ws = wb.Worksheet(1);
        // Data starts at row 2 because row 1 holds the headers; this is why importer errors name
        // the first data row "Row 2".
        var r = 2;
        foreach (var row in rows.Split(';'))
        {
            // Rows are split on ';' first and cells on '|', so no value can contain either
            // character. A row that starts with digits and '=' is sparse and is expanded by Cells,
            // e.g. "0=a|2=b" becomes "a||b".
            var cells = (Regex.IsMatch(row, @"^\d+=") ? Cells(row) : row).Split('|');
            for (var c = 0; c < cells.Length; c++)
                if (cells[c] != "") ws.Cell(r, c + 1).Value = cells[c];
            r++;
        }
        // The new stream is not disposed here; the importer receives it.
        var ms = new MemoryStream();
        wb.SaveAs(ms);
        // Rewound so the importer reads the saved workbook from its first byte.
        ms.Position = 0;
        return ms;
    }

    /// <summary>"3=x|5=y" → "|||x||y".</summary>
    private static string Cells(string sparse)
    {
        // Splits each part on its first '=' only, so a value may itself contain '='. A repeated
        // index makes ToDictionary throw, and a non-numeric index makes int.Parse throw.
        var map = sparse.Split('|').Select(p => p.Split('=', 2)).ToDictionary(p => int.Parse(p[0]), p => p[1]);
        // Fills every index from 0 to the highest given with the value or an empty cell. For
        // "3=x|5=y" the maximum is 5, giving "", "", "", "x", "", "y", which joins to "|||x||y".
        return string.Join('|', Enumerable.Range(0, map.Keys.Max() + 1).Select(i => map.GetValueOrDefault(i, "")));
    }

    /// <summary>
    /// Counts only used cells in row 1 of the first worksheet, so the list length is the number of
    /// header columns, provided the header row has no gaps.
    /// </summary>
    private static List<string> Headers(byte[] template)
    {
        using var wb = new XLWorkbook(new MemoryStream(template));
        return wb.Worksheet(1).Row(1).CellsUsed().Select(c => c.GetString()).ToList();
    }

    /// <summary>Runs in a request-like scope whose tenant is the organization.</summary>
    private static async Task<TR> InScope<TS, TR>(WebApplication app, Func<TS, Task<TR>> f, Guid? org = null) where TS : notnull
    {
        // The scope is disposed as soon as f's task completes, so f must finish all its work with
        // the service before it returns.
        using var scope = app.Services.TenantScope(org ?? Org);
        return await f(scope.ServiceProvider.GetRequiredService<TS>());
    }

    /// <summary>
    /// The same org value selects the tenant scope and is passed to ImportAsync. The template comes
    /// from the same service instance that then imports the filled copy.
    /// </summary>
    private static Task<BulkImportResult> Import(WebApplication app, T kind, string rows, Guid? org = null) =>
        InScope<ISettingsBulkImportService, BulkImportResult>(app,
            s => s.ImportAsync(kind, org ?? Org, Sheet(s.GetTemplate(kind), rows), "import.xlsx"), org);

    /// <summary>
    /// Shows every importer error in the failure message, so a failed setup import explains itself.
    /// </summary>
    private static async Task Ok(WebApplication app, T kind, string rows, int count)
    {
        var r = await Import(app, kind, rows);
        Assert.True(r.Success, string.Join("\n", r.Errors));
        Assert.Equal(count, r.ImportedCount);
    }

    /// <summary>An entity, an Insurance payer with an alias, a plan and an MD provider of Org.</summary>
    private static async Task<WebApplication> OrgHostAsync()
    {
        // Order matters: plans name the payer "Acme Health", and providers name the entity "Acme
        // Medical PC", so both must already be stored.
        var app = TestHost.Create();
        await Ok(app, T.Entities, "Acme Medical PC|Acme|1111111111|11-1111111|Medical Practice|Family Medicine, GeneralSurgery|||Ann Lee|Manager|ann@acme.example|555-0100", 1);
        // The alias cell "AH, Acme" gives two aliases, which later rows use in place of the payer
        // name.
        await Ok(app, T.Payers, "Acme Health|AH, Acme|Insurance", 1);
        // Plan state is given as lower-case "ny"; another test expects it to be stored as "NY".
        await Ok(app, T.Plans, "Acme Health|Acme PPO|ny||APP|Commercial|PPO||Self Funded|Yes|25|80|20|500|4000|90|180|365", 1);
        await Ok(app, T.EntityProviders, "Acme Medical PC|Dr. Ann Lee|1234567890|MD|Family Medicine", 1);
        return app;
    }

    /// <summary>Rows stored for a kind, or the distinct values of one column when col is given.</summary>
    private static async Task<int> Stored(WebApplication app, T kind, int? col = null)
    {
        // OpenDb returns the scope together with its context; disposing the scope below also ends
        // the context.
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // col is a zero-based template column and picks the stored property that column maps
            // to. Without col, the whole table is counted. Any pair not listed, including an
            // unmapped column, throws.
            IQueryable<object> q = (kind, col) switch
            {
                (T.Payers, 2) => db.Payers.Select(x => (object)x.EntityType),
                (T.Payers, _) => db.Payers,
                (T.Plans, 5) => db.Plans.Select(x => (object)x.PlanCategory),
                (T.Plans, 6) => db.Plans.Select(x => (object)x.PlanType),
                (T.Plans, 7) => db.Plans.Select(x => (object)x.PlanProduct!),
                (T.Plans, 8) => db.Plans.Select(x => (object)x.PlanFunding!),
                (T.Plans, _) => db.Plans,
                (T.Entities, 4) => db.Entities.Select(x => (object)x.Type),
                (T.Entities, _) => db.Entities,
                (T.EntityProviders, 3) => db.EntityProviders.Select(x => (object)x.Credential),
                (T.EntityProviders, _) => db.EntityProviders,
                (T.EntityLocations, 2) => db.EntityLocations.Select(x => (object)x.LocationType),
                (T.EntityLocations, _) => db.EntityLocations,
                (T.Facilities, _) => db.Facilities,
                (T.RenderingPlanParticipations, _) => db.RenderingProviderPlanParticipations,
                (T.GroupPlanParticipations, _) => db.GroupProviderPlanParticipations,
                (T.CptHcpcsCodes, 3) => db.CptHcpcsCodes.Select(x => (object)x.CodeType),
                (T.CptHcpcsCodes, _) => db.CptHcpcsCodes,
                (T.IcdCodes, _) => db.IcdCodes,
                (T.NdcCodes, _) => db.NdcCodes,
                (T.Modifiers, 2) => db.Modifiers.Select(x => (object)x.ModifierType),
                (T.Modifiers, _) => db.Modifiers,
                (T.FinancialModifiers, _) => db.FinancialModifiers,
                (T.BundlingReductionRules, 4) => db.BundlingReductionRules.Select(x => (object)x.RuleType),
                (T.BundlingReductionRules, _) => db.BundlingReductionRules,
                (T.ProcedureGroupingRules, _) => db.ProcedureGroupingRules,
                (T.ApplicabilityRules, 5) => db.FeeScheduleApplicabilityRules.Select(x => (object)x.ProviderParticipation),
                (T.ApplicabilityRules, 6) => db.FeeScheduleApplicabilityRules.Select(x => (object)x.PayerCategory),
                (T.ApplicabilityRules, 7) => db.FeeScheduleApplicabilityRules.Select(x => (object)x.FeeScheduleApplied),
                (T.ApplicabilityRules, 8) => db.FeeScheduleApplicabilityRules.Select(x => (object)x.MerCalculationScope),
                (T.ApplicabilityRules, _) => db.FeeScheduleApplicabilityRules,
                (T.FeeSchedules, 1) => db.FeeSchedules.Select(x => (object)x.Category),
                (T.FeeSchedules, 3) => db.FeeSchedules.Select(x => (object)x.GeoType),
                (T.FeeSchedules, 6) => db.FeeSchedules.Select(x => (object)x.BillingType),
                (T.FeeSchedules, 9) => db.FeeSchedules.Select(x => (object)x.CalculationModel),
                (T.FeeSchedules, _) => db.FeeSchedules,
                (T.AddOnCodes, _) => db.AddOnCodes,
                _ => throw new ArgumentOutOfRangeException(nameof(kind)),
            };
            // Distinct runs in memory after loading, so for a column query the result is the
            // number of different stored values, not the number of rows.
            return (await q.ToListAsync()).Distinct().Count();
        }
    }

    // ── job 1: templates ─────────────────────────────────────────────────────

    [Fact]
    public async Task Each_template_header_row_spans_exactly_the_columns_its_importer_reads()
    {
        // The organization rows exist so that kinds which refer to them get past lookups. Only the
        // "no data rows" message matters here, so other row errors are allowed.
        await using var app = await OrgHostAsync();
        foreach (var kind in Enum.GetValues<T>())
        {
            // n is the number of header cells in this kind's template.
            var n = Headers(await InScope<ISettingsBulkImportService, byte[]>(app, s => Task.FromResult(s.GetTemplate(kind)))).Count;
            // A cell under the last header is read as a data row; a cell one column further is not.
            var last = await Import(app, kind, Cells($"{n - 1}=x"));
            // With n = 3, "2=x" expands to "||x" and fills column C, the last header. The importer
            // must treat that as a data row, though it may still reject it for other reasons.
            Assert.DoesNotContain("No data rows found in worksheet.", last.Errors);
            // "3=x" fills column D, one past the headers; the test expects the importer to ignore
            // it and report the single "no data rows" error.
            var past = await Import(app, kind, Cells($"{n}=x"));
            Assert.Equal(["No data rows found in worksheet."], past.Errors);
        }
        // Bytes that are not an xlsx package must yield one error starting "Failed to read file"
        // rather than an exception.
        var notAWorkbook = await InScope<ISettingsBulkImportService, BulkImportResult>(app,
            s => s.ImportAsync(T.Payers, Org, new MemoryStream("not a workbook"u8.ToArray()), "x.xlsx"));
        Assert.StartsWith("Failed to read file", Assert.Single(notAWorkbook.Errors));
    }

    /// <summary>Every value a template header lists in brackets imports, each to its own stored value.</summary>
    [Theory]
    [InlineData(T.Payers, 2, "0=Payer {i}|2=x")]
    [InlineData(T.Plans, 5, "0=Acme Health|1=Plan {i}|5=x")]
    [InlineData(T.Plans, 6, "0=AH|1=Plan {i}|5=Medicare|6=x")]
    [InlineData(T.Plans, 7, "0=Acme Health|1=Plan {i}|5=Medicare|7=x")]
    [InlineData(T.Plans, 8, "0=Acme Health|1=Plan {i}|5=Commercial|8=x")]
    [InlineData(T.Entities, 4, "0=Entity {i}|2=N{i}|3=T{i}|4=x|6=Lab|7=Billing office")]
    [InlineData(T.EntityProviders, 3, "0=Acme Medical PC|1=Provider {i}|2=NPI{i}|3=x|4=Family Medicine")]
    [InlineData(T.EntityLocations, 2, "0=Acme Medical PC|1=Location {i}|2=x")]
    [InlineData(T.CptHcpcsCodes, 3, "0=C{i}|1=Code|3=x")]
    [InlineData(T.Modifiers, 2, "0=M{i}|1=Modifier|2=x")]
    [InlineData(T.BundlingReductionRules, 4, "0=99213|1=3641{i}|4=x")]
    [InlineData(T.ApplicabilityRules, 5, "1=Set {i}|2=Rule|5=x|6=Medicare|7=Medicare|8=None")]
    [InlineData(T.ApplicabilityRules, 6, "1=Set {i}|2=Rule|5=NA|6=x|7=Medicare|8=None")]
    [InlineData(T.ApplicabilityRules, 7, "1=Set {i}|2=Rule|5=NA|6=Medicare|7=x|8=None")]
    [InlineData(T.ApplicabilityRules, 8, "1=Set {i}|2=Rule|5=NA|6=Medicare|7=Medicare|8=x")]
    [InlineData(T.FeeSchedules, 1, "0=FS{i}|1=x|3=State|6=Professional|7=2025")]
    [InlineData(T.FeeSchedules, 3, "0=FS{i}|1=Medicare|3=x|6=Professional|7=2025")]
    [InlineData(T.FeeSchedules, 6, "0=FS{i}|1=Medicare|3=State|6=x|7=2025")]
    [InlineData(T.FeeSchedules, 9, "0=FS{i}|1=Medicare|3=State|6=Professional|7=2025|9=x")]
    public async Task Values_listed_in_a_template_header_import_as_distinct_values(T kind, int col, string row)
    {
        // A fresh host keeps Stored from counting rows left by other setups. It gets only the
        // entity and payer that plan, provider and location rows refer to.
        await using var app = TestHost.Create();
        await Ok(app, T.Entities, "Acme Medical PC||1111111111|11-1111111|Medical Practice", 1);
        await Ok(app, T.Payers, "Acme Health|AH|Insurance", 1);
        // Picks the header of the column under test; col is zero-based, like the list index.
        var header = Headers(await InScope<ISettingsBulkImportService, byte[]>(app, s => Task.FromResult(s.GetTemplate(kind))))[col];
        // Takes the text inside the last parenthesised group of the header. For a header such as
        // "Kind (Values: A/B)" the result is "Values: A/B".
        var list = Regex.Match(header, @"\(([^()]*)\)[^(]*$").Groups[1].Value;
        // Keeps the text after the first ':', or the whole text when there is none, since IndexOf
        // gives -1. "N/A" is masked with a control character so the split on '/' does not break
        // it, then restored. So "A/N/A/B" gives A, N/A and B.
        var values = list[(list.IndexOf(':') + 1)..].Replace("N/A", "N\u0001A").Split('/')
            .Select(v => v.Replace("N\u0001A", "N/A").Trim()).ToList();
        // A list of fewer than two values means the regex found no bracketed list; the header is
        // shown in the failure message.
        Assert.True(values.Count >= 2, header);

        // Value number i replaces {i}, so names and keys differ per row, and replaces the "col=x"
        // marker. For FeeSchedules column 1 and i = 1, "0=FS{i}|1=x|..." becomes "0=FS1|1=<that
        // value>|...", which Cells then makes dense.
        var rows = values.Select((v, i) => Cells(row.Replace("{i}", i.ToString()).Replace($"{col}=x", $"{col}={v}")));
        await Ok(app, kind, string.Join(';', rows), values.Count);
        // Equal counts show that no two listed values were stored as the same enum or string.
        Assert.Equal(values.Count, await Stored(app, kind, col));
    }

    // ── job 2: organization-scoped kinds ─────────────────────────────────────

    [Fact]
    public async Task Organization_kinds_import_two_rows_each_and_are_linked()
    {
        // Starts empty, because this test imports the full set of organization rows itself.
        await using var app = TestHost.Create();
        // The specialties cell mixes "Family Medicine" and "GeneralSurgery"; both forms are
        // expected to parse, as checked below.
        await Ok(app, T.Entities, "Acme Medical PC|Acme|1111111111|11-1111111|Medical Practice|Family Medicine, GeneralSurgery|||Ann Lee|Manager|ann@acme.example|555-0100;"
                                + "Bay Imaging LLC||2222222222|22-2222222|Imaging Center", 2);
        // The Attorney row fills the address, phone and email columns, which are stored as child
        // rows of the payer. The Insurance row instead gives aliases.
        await Ok(app, T.Payers, "Acme Health|AH, Acme|Insurance;"
                              + "Smith Law||Attorney|1 Court St||Albany|NY|12207|Office|555-0101|Main|smith@law.example|Billing", 2);
        // The second plan names its payer by the alias "AH", and its plan type "N/A" is expected
        // to become NotApplicable.
        await Ok(app, T.Plans, "Acme Health|Acme PPO|ny||APP|Commercial|PPO||Self Funded|Yes|25|80|20|500|4000|90|180|365;"
                             + "AH|Acme Medicare|NY|||Medicare|N/A|Part B", 2);
        // "bay imaging llc" differs from the stored entity name only in case. The NP row leaves
        // the specialty blank, and the test expects NursePractitioner to be stored.
        await Ok(app, T.EntityProviders, "Acme Medical PC|Dr. Ann Lee|1234567890|MD|Family Medicine;bay imaging llc|Pat Doe|1234567891|NP|", 2);
        // Location type labels "Medical Office" and "Pay-To Address" are expected to map to
        // OfficeBuilding and PayToAddress. "11" is kept as the POS code text.
        await Ok(app, T.EntityLocations, "Acme Medical PC|Main Office|Medical Office|100 Main St, Albany, NY|11;Bay Imaging LLC|Billing|Pay-To Address|PO Box 9", 2);
        // The second facility has a blank type, which is expected to be stored as "General".
        await Ok(app, T.Facilities, "Acme Medical PC|Acme ASC|ASC|1 Surgery Way|24;Bay Imaging LLC|Bay Scan||2 Scan Rd|22", 2);
        // A provider by name or NPI; a blank payer finds the plan by its name alone.
        await Ok(app, T.RenderingPlanParticipations, "Dr. Ann Lee|Acme Health|Acme PPO|In Network|2024-01-01|2024-12-31|Credentialing;"
                                                   + "1234567891||Acme Medicare|Out-of-Network", 2);
        // A blank provider is a plan-level participation.
        await Ok(app, T.GroupPlanParticipations, "Dr. Ann Lee|Acme Health|Acme Medicare|Unknown Not Verified|||Inferred Assumed;|Acme Health|Acme PPO", 2);

        // A separate scope reads back what the import scopes stored.
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Keyed by legal name; a duplicate name would make ToDictionaryAsync throw, which
            // would fail the test.
            var entity = await db.Entities.ToDictionaryAsync(e => e.LegalName);
            Assert.Equal([Specialty.FamilyMedicine, Specialty.GeneralSurgery], entity["Acme Medical PC"].Specialties);
            Assert.Equal(EntityType.ImagingCenter, entity["Bay Imaging LLC"].Type);

            // The three child collections are loaded explicitly so the Attorney payer's single
            // address, phone and email can be read.
            var payers = await db.Payers.Include(p => p.PayerAddresses).Include(p => p.PayerPhones).Include(p => p.PayerEmails).ToDictionaryAsync(p => p.PayerName);
            Assert.Equal(("Albany", "555-0101", "smith@law.example"), (payers["Smith Law"].PayerAddresses.Single().City,
                payers["Smith Law"].PayerPhones.Single().PhoneNumber, payers["Smith Law"].PayerEmails.Single().EmailAddress));

            var plans = await db.Plans.ToDictionaryAsync(p => p.PlanName);
            // Both plans belong to Acme Health, including the one imported under the alias "AH".
            Assert.All(plans.Values, p => Assert.Equal(payers["Acme Health"].Id, p.PayerId));
            var ppo = plans["Acme PPO"];
            // "ny" became "NY", "Yes" became true for OON benefits, 25 became the copay, and the
            // last column, 365, became the timely filing appeal days.
            Assert.Equal(("NY", PlanType.Ppo, PlanFunding.SelfFunded, true, 25m, 365), (ppo.State, ppo.PlanType, ppo.PlanFunding, ppo.OonBenefits, ppo.TypicalCopay, ppo.TimelyFilingAppealDays));
            Assert.Equal((PlanCategory.Medicare, PlanType.NotApplicable, PlanProduct.PartB), (plans["Acme Medicare"].PlanCategory, plans["Acme Medicare"].PlanType, plans["Acme Medicare"].PlanProduct));

            // Each provider is linked to exactly one entity through EntityLinks.
            var providers = await db.EntityProviders.Include(p => p.EntityLinks).ToDictionaryAsync(p => p.ProviderName);
            Assert.Equal(entity["Acme Medical PC"].Id, providers["Dr. Ann Lee"].EntityLinks.Single().EntityId);
            Assert.Equal(entity["Bay Imaging LLC"].Id, providers["Pat Doe"].EntityLinks.Single().EntityId);
            Assert.Equal(Specialty.NursePractitioner, providers["Pat Doe"].PrimarySpecialty);

            // Locations are reached through their link rows, which carry the owning entity id.
            var locations = await db.EntityLocationLinks.Include(l => l.EntityLocation).ToDictionaryAsync(l => l.EntityLocation.LocationName);
            Assert.Equal((entity["Acme Medical PC"].Id, LocationType.OfficeBuilding, "11"), (locations["Main Office"].EntityId, locations["Main Office"].EntityLocation.LocationType, locations["Main Office"].EntityLocation.PosCode));
            Assert.Equal((entity["Bay Imaging LLC"].Id, LocationType.PayToAddress), (locations["Billing"].EntityId, locations["Billing"].EntityLocation.LocationType));

            var facilities = await db.Facilities.ToDictionaryAsync(f => f.Name);
            Assert.Equal((entity["Acme Medical PC"].Id, "ASC"), (facilities["Acme ASC"].EntityId, facilities["Acme ASC"].FacilityType));
            // The blank facility type was stored as "General".
            Assert.Equal((entity["Bay Imaging LLC"].Id, "General"), (facilities["Bay Scan"].EntityId, facilities["Bay Scan"].FacilityType));

            var rendering = await db.RenderingProviderPlanParticipations.ToListAsync();
            // The row that named the provider and the payer keeps its status, its source and its
            // end date.
            Assert.Contains(rendering, r => r.EntityProviderId == providers["Dr. Ann Lee"].Id && r.PlanId == ppo.Id && r.ParticipationStatus == ParticipationStatus.InNetwork
                                            && r.Source == ParticipationSource.Credentialing && r.EffectiveTo == new DateTime(2024, 12, 31));
            // The row found by NPI with a blank payer resolved the plan by name alone. Its blank
            // source is expected to be stored as EntityProvided.
            Assert.Contains(rendering, r => r.EntityProviderId == providers["Pat Doe"].Id && r.PlanId == plans["Acme Medicare"].Id
                                            && r.ParticipationStatus == ParticipationStatus.OutOfNetwork && r.Source == ParticipationSource.EntityProvided);

            var group = await db.GroupProviderPlanParticipations.ToListAsync();
            // A blank effective range is allowed; the status and source labels map to their enum
            // members.
            Assert.Contains(group, g => g.EntityProviderId == providers["Dr. Ann Lee"].Id && g.PlanId == plans["Acme Medicare"].Id
                                        && g.ParticipationStatus == ParticipationStatus.UnknownNotVerified && g.Source == ParticipationSource.InferredAssumed);
            // The row with a blank provider is stored with a null provider id. Its blank status is
            // expected to become InNetwork.
            Assert.Contains(group, g => g.EntityProviderId == null && g.PlanId == ppo.Id && g.ParticipationStatus == ParticipationStatus.InNetwork);

            // Every organization-scoped row carries the default organization id.
            Assert.All(entity.Values.Select(e => e.OrganizationId).Concat(payers.Values.Select(e => e.OrganizationId)).Concat(plans.Values.Select(e => e.OrganizationId))
                .Concat(providers.Values.Select(e => e.OrganizationId)).Concat(locations.Values.Select(e => e.EntityLocation.OrganizationId)).Concat(facilities.Values.Select(e => e.OrganizationId)),
                o => Assert.Equal(Org, o));
        }

        // Pairs already stored are rejected on a second import.
        Assert.StartsWith("Row 2: Participation already exists", Assert.Single((await Import(app, T.RenderingPlanParticipations, "1234567891|Acme Health|Acme Medicare")).Errors));
        // Same pair as the plan-level participation imported earlier, so the second import reports
        // it as the first data row.
        Assert.StartsWith("Row 2: Participation already exists", Assert.Single((await Import(app, T.GroupPlanParticipations, "|Acme Health|Acme PPO")).Errors));

        // Another organization's rows are not found by this organization's import.
        var other = await Import(app, T.Plans, "Acme Health|Other PPO||||Commercial", Guid.NewGuid());
        // Under a new organization id, the payer "Acme Health" is not visible, so the plan row
        // fails its payer lookup.
        Assert.Contains("Payer 'Acme Health' not found", Assert.Single(other.Errors));
        // Nor are its participations listed under another organization.
        Assert.Equal((0, 0), await InScope<IApplicationDbContext, (int, int)>(app, async db =>
            (await db.RenderingProviderPlanParticipations.CountAsync(), await db.GroupProviderPlanParticipations.CountAsync()), Guid.NewGuid()));
    }

    /// <summary>
    /// A payer row whose plans column names an existing plan moves that plan to the new payer.
    /// </summary>
    [Fact]
    public async Task Payer_import_links_named_plans_and_a_non_insurance_payer_turns_them_Other()
    {
        // The host holds exactly one plan, "Acme PPO", under Acme Health.
        await using var app = await OrgHostAsync();
        // Column 13 lists plan names. "acme ppo , " differs in case, has spaces and ends with an
        // empty item, and still imports one payer.
        await Ok(app, T.Payers, Cells("0=Jones Employer|2=Employer|13=acme ppo , "), 1);
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // SingleAsync shows the plan was moved to the new payer, not copied.
            var plan = await db.Plans.Include(p => p.Payer).SingleAsync();
            // Because the new payer is an Employer and not Insurance, the plan's category and type
            // both become Other.
            Assert.Equal(("Jones Employer", PlanCategory.Other, PlanType.Other), (plan.Payer!.PayerName, plan.PlanCategory, plan.PlanType));
        }
    }

    // ── job 3: global kinds ──────────────────────────────────────────────────

    [Theory]
    [InlineData(T.CptHcpcsCodes, "99213|Office visit|Established patient|CPT|No|2024-01-01;G0008|Flu shot admin||HCPCS|Yes")]
    [InlineData(T.IcdCodes, "A01.1|Paratyphoid fever A||Yes;Z00.00|General adult exam|ICD-10|No|2024-01-01")]
    [InlineData(T.NdcCodes, "12345-678-90|Drug A|10|mL|2024-01-01;12345-678-91|Drug B")]
    [InlineData(T.Modifiers, "LT|Left side|Procedure;GA|Waiver of liability on file|Financial")]
    [InlineData(T.FinancialModifiers, "50|1.5;80|0.16")]
    [InlineData(T.BundlingReductionRules, "99213|36415|0|Yes|Bundling|Visit with draw;97110|97140|0.5|No|Reduction|PT pair|2024-01-01")]
    [InlineData(T.ProcedureGroupingRules, "EM|Office visits|99213|1;EM|Office visits|99214|x")]
    [InlineData(T.ApplicabilityRules, "1|Default|Commercial in network|Insurance|Commercial|InNetwork|CommercialIN|UCR|FullMer|NY|11||2024-01-01||1.00;"
                                    + "2|Default|Attorney|Attorney||NA|AttorneyOrEmployerOrOther|MedicareMultiplier|NoPayDenialOnly|||||1.5|Insurance|Commercial")]
    [InlineData(T.FeeSchedules, "MED-NY|Medicare|NY|Area|01|Manhattan|Professional|2025,2024|1,2|RvFactor|1.1;UCR-NY|UCR|NY|Zip|||Facility|2025")]
    [InlineData(T.AddOnCodes, "99292;g2211")]
    public async Task Global_kinds_import_and_a_second_import_updates_them_by_key(T kind, string rows)
    {
        // A fresh host, so the global tables hold only this test's rows.
        await using var app = TestHost.Create();
        await Ok(app, kind, rows, 2);
        Assert.Equal(2, await Stored(app, kind));
        // Upper-casing every cell changes key case and enum labels such as "No" to "NO". The
        // second import must parse them, match the stored keys and update them, leaving two rows.
        await Ok(app, kind, rows.ToUpperInvariant(), 2);
        Assert.Equal(2, await Stored(app, kind));
    }

    [Fact]
    public async Task Global_rows_keep_their_parsed_values_and_defaults()
    {
        // A fresh host with no organization setup, since these global kinds refer to no
        // organization rows.
        await using var app = TestHost.Create();
        // Years are given as "2025,2024,2025", with a repeat and out of order.
        await Ok(app, T.FeeSchedules, "MED-NY|Medicare|NY|Area|01|Manhattan|Professional|2025,2024,2025|1,2|RvFactor|1.1;UCR-NY|UCR|NY|Zip|||Facility|2025", 2);
        // The ICD row leaves version and billable blank to exercise the defaults.
        await Ok(app, T.IcdCodes, "A01.1|Paratyphoid fever A", 1);
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var fs = await db.FeeSchedules.ToDictionaryAsync(f => f.ScheduleCode);
            // Category, geo type and model labels map to enums, and "1.1" parses to the decimal
            // multiplier.
            Assert.Equal((FeeScheduleCategory.Medicare, FeeScheduleGeoType.Area, CalculationModel.RvFactor, 1.1m), (fs["MED-NY"].Category, fs["MED-NY"].GeoType, fs["MED-NY"].CalculationModel, fs["MED-NY"].MultiplierPct));
            // Years come back sorted and without the repeated 2025.
            Assert.Equal([2024, 2025], fs["MED-NY"].Years);
            Assert.Equal([1, 2], fs["MED-NY"].Quarters);
            // A blank calculation model and multiplier take the defaults.
            Assert.Equal((FeeScheduleCategory.Ucr, CalculationModel.Direct, 1.00m, 0), (fs["UCR-NY"].Category, fs["UCR-NY"].CalculationModel, fs["UCR-NY"].MultiplierPct, fs["UCR-NY"].Quarters.Count));
            // A blank version is ICD-10 and a blank billable flag is true.
            var icd = await db.IcdCodes.SingleAsync();
            // Asserted defaults for the blank version and blank billable columns.
            Assert.Equal(("ICD-10", true), (icd.Version, icd.IsBillable));
        }
    }

    /// <summary>
    /// Stored add-on codes that differ only in case or spacing must not stop the import or make it
    /// add another copy.
    /// </summary>
    [Fact]
    public async Task Add_on_import_runs_over_stored_codes_that_differ_only_in_case_or_spacing()
    {
        await using var app = TestHost.Create();
        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Seeds the same code twice, once padded and in lower case, straight into the table
            // without going through the importer.
            db.AddOnCodes.AddRange(new MeldaLix.Domain.Entities.AddOnCode { Id = Guid.NewGuid(), Code = "G2211" }, new MeldaLix.Domain.Entities.AddOnCode { Id = Guid.NewGuid(), Code = " g2211 " });
            await db.SaveChangesAsync();
        }
        // "g2211" matches the seeded codes and "99292" is new; both count as imported.
        await Ok(app, T.AddOnCodes, "g2211;99292", 2);
        // Three rows means the two seeded codes plus 99292, so g2211 added no row.
        Assert.Equal(3, await Stored(app, T.AddOnCodes));
    }

    // ── job 4: a harmless mistake stores nothing ──────────────────────────────

    [Theory]
    [InlineData(T.Payers, "New Payer||Attorney;new payer||Employer", "Row 3: Duplicate payer")]
    [InlineData(T.Payers, "New Payer||Attorney;acme health||Insurance", "Row 3: A payer named 'acme health' already exists")]
    [InlineData(T.Payers, "New Payer||Attorney;0=Blue|2=Insurance|9=555-0100", "Row 3: Address, Phone, and Email are not applicable")]
    [InlineData(T.Payers, "New Payer||Attorney;0=Blue|2=Insurance|13=Acme PPO, Nope", "Row 3: Plan 'Nope' not found")]
    [InlineData(T.Payers, "New Payer||Attorney;Blue||Insurer", "Row 3: Invalid Entity Type 'Insurer'")]
    [InlineData(T.Plans, "Acme|Gold||||Commercial;Nobody|Silver||||Commercial", "Row 3: Payer 'Nobody' not found")]
    [InlineData(T.Plans, "Acme|Gold||||Commercial;AH|acme ppo||||Commercial", "Row 3: Plan 'acme ppo' already exists")]
    [InlineData(T.Plans, "Acme|Gold||||Commercial;Acme|Silver||||WC|||Self Funded", "Row 3: Plan Funding and OON Benefits apply to Commercial plans only")]
    [InlineData(T.Plans, "Acme|Gold||||Commercial;Acme|Silver||||Commercial|||||lots", "Row 3: Typical Copay must be a number")]
    [InlineData(T.Entities, "Bay LLC||2|22|Laboratory;Cay LLC||3||Laboratory", "Row 3: Tax ID is required")]
    [InlineData(T.Entities, "Bay LLC||2|22|Laboratory;Cay LLC||3|33|Other", "Row 3: Other Type Description is required")]
    [InlineData(T.Entities, "Bay LLC||2|22|Laboratory;Cay LLC||3|33|Clinic", "Row 3: Invalid or missing Entity Type 'Clinic'")]
    [InlineData(T.EntityProviders, "Acme Medical PC|Pat Doe|1234567891|NP;Acme Medical PC|Dr. Bo|1234567892|DO", "Row 3: Primary Specialty is required")]
    [InlineData(T.EntityProviders, "Acme Medical PC|Pat Doe|1234567891|NP;Acme Medical PC|Dr. Bo| 1234567890 |NP", "Row 3: A provider with NPI '1234567890' already exists")]
    [InlineData(T.EntityProviders, "Acme Medical PC|Pat Doe|1234567891|NP;Acme Medical PC|Dr. Bo|1234567892|Nurse", "Row 3: Invalid or missing Credential 'Nurse'")]
    [InlineData(T.EntityLocations, "Acme Medical PC|Main;Nope LLC|Side", "Row 3: Entity 'Nope LLC' not found")]
    [InlineData(T.Facilities, "Acme Medical PC|ASC;Acme Medical PC||ASC", "Row 3: Facility Name is required")]
    [InlineData(T.RenderingPlanParticipations, "Dr. Ann Lee||Acme PPO;Dr. Ann Lee||acme ppo", "Row 3: Participation already exists")]
    [InlineData(T.RenderingPlanParticipations, "Dr. Ann Lee||Acme PPO;Dr. Nobody||Acme PPO", "Row 3: Provider 'Dr. Nobody' not found")]
    [InlineData(T.RenderingPlanParticipations, "Dr. Ann Lee||Acme PPO;1234567890|Acme Health|Gold", "Row 3: Plan 'Gold' not found under payer 'Acme Health'")]
    [InlineData(T.RenderingPlanParticipations, "Dr. Ann Lee||Acme PPO|Maybe", "Row 2: Invalid Participation Status 'Maybe'")]
    [InlineData(T.GroupPlanParticipations, "|Acme Health|Acme PPO;|Acme Health|Acme PPO", "Row 3: Participation already exists")]
    [InlineData(T.GroupPlanParticipations, "Dr. Ann Lee||Acme PPO||someday", "Row 2: Invalid Effective From date 'someday'")]
    [InlineData(T.GroupPlanParticipations, "Dr. Ann Lee||Acme PPO|||||;Dr. Ann Lee||", "Row 3: Plan Name is required")]
    [InlineData(T.CptHcpcsCodes, "99213|Visit||CPT;99214|Visit||CPX", "Row 3: Invalid Code Type 'CPX'")]
    // Row 3 updates what row 2 stored: a date that is not a date is an error, not a cleared date.
    [InlineData(T.CptHcpcsCodes, "99213|Visit||CPT|No|2024-01-01;99213|Visit||CPT|No|someday", "Row 3: Invalid Effective From date 'someday'")]
    [InlineData(T.IcdCodes, "A01.1|Fever||||2024-12-31;A01.1|Fever||||someday", "Row 3: Invalid Effective To date 'someday'")]
    [InlineData(T.NdcCodes, "1-2-3|Drug|||2024-01-01;1-2-3|Drug|||someday", "Row 3: Invalid Effective From date 'someday'")]
    [InlineData(T.BundlingReductionRules, "99213|36415||No|Bundling|||2024-12-31;99213|36415||No|Bundling|||someday", "Row 3: Invalid Effective To date 'someday'")]
    [InlineData(T.ProcedureGroupingRules, "EM|Visits|99213||2024-01-01;EM|Visits|99213||someday", "Row 3: Invalid Effective From date 'someday'")]
    [InlineData(T.ApplicabilityRules, "1|Set|Rule||Commercial|InNetwork|Medicare|UCR|None||||2024-01-01;1|Set|Rule||Commercial|InNetwork|Medicare|UCR|None||||someday", "Row 3: Invalid Effective From date 'someday'")]
    [InlineData(T.Modifiers, "LT|Left|Procedure;RT|Right|Physician", "Row 3: Invalid Modifier Type 'Physician'")]
    [InlineData(T.FinancialModifiers, "50|1.5;80|0", "Row 3: Factor is required and must be a number greater than 0")]
    [InlineData(T.BundlingReductionRules, "99213|36415||No|Bundling;97110|97140|half|No|Reduction", "Row 3: Reduction Factor must be a number")]
    [InlineData(T.ProcedureGroupingRules, "EM|Visits|99213;EM||99214", "Row 3: Group Name is required")]
    [InlineData(T.ApplicabilityRules, "1|Set|Rule||Commercial|InNetwork|Medicare|UCR|None;2|Set|Rule||Commercial|InNetwork|Medicaid|UCR|Partial", "Row 3: Invalid MER Calculation Scope 'Partial'")]
    [InlineData(T.ApplicabilityRules, "1|Set|Rule||Commercial|InNetwork|Medicare|UCR|None;2|Set|Rule||Workers|InNetwork|Medicaid|UCR|None", "Row 3: Invalid Responsible Plan Type 'Workers'")]
    [InlineData(T.FeeSchedules, "A|Medicare||State|||Professional|2025;B|Medicare||State|||Professional|", "Row 3: At least one Year is required")]
    [InlineData(T.FeeSchedules, "A|Medicare||State|||Professional|2025;B|Medicare||County|||Professional|2025", "Row 3: Invalid Geo Type 'County'")]
    public async Task A_row_with_a_mistake_returns_its_error_and_the_file_stores_nothing(T kind, string rows, string error)
    {
        // The host already holds "Acme Health" with aliases "AH" and "Acme", "Acme PPO", "Dr. Ann
        // Lee" and NPI 1234567890, which several rows collide with. In most cases the first row is
        // valid, so the count check shows that a good row is not kept when a later row fails. The
        // NPI case pads the value with spaces, so a match must survive trimming.
        await using var app = await OrgHostAsync();
        // Row count before the import, so the check below holds even for tables that setup filled.
        var before = await Stored(app, kind);
        var r = await Import(app, kind, rows);
        Assert.False(r.Success);
        Assert.Equal(0, r.ImportedCount);
        // Exactly one error is reported, and its start names the failing row; data rows begin at
        // "Row 2".
        Assert.StartsWith(error, Assert.Single(r.Errors));
        // Nothing from the file was stored, not even its valid rows.
        Assert.Equal(before, await Stored(app, kind));
    }

    // ── job 5: fee schedule lines ────────────────────────────────────────────

    private static Task<FeeScheduleLineImportResult> ImportLines(WebApplication app, Guid scheduleId, Func<IFeeScheduleImportService, byte[]> template, string rows) =>
        InScope<IFeeScheduleImportService, FeeScheduleLineImportResult>(app, s => s.ImportLinesAsync(scheduleId, Sheet(template(s), rows), "lines.xlsx", default));

    /// <summary>
    /// Creates one schedule of each category the line templates target and maps its code to its id.
    /// </summary>
    private static async Task<Dictionary<string, Guid>> SchedulesAsync(WebApplication app)
    {
        // All four schedules use year 2025 and the Professional billing type; only category and
        // geo type differ.
        await Ok(app, T.FeeSchedules, "MED|Medicare|NY|State|||Professional|2025;UCR|UCR|NY|Zip|||Professional|2025;MVA|MVA|NY|Area|||Professional|2025;WC|WC|NY|State|||Professional|2025", 4);
        var (scope, db) = app.Services.OpenDb();
        using (scope) return await db.FeeSchedules.ToDictionaryAsync(f => f.ScheduleCode, f => f.Id);
    }

    [Fact]
    public async Task Fee_schedule_lines_import_from_the_Medicare_UCR_MVA_and_WC_templates()
    {
        // A fresh host, so the line table starts empty.
        await using var app = TestHost.Create();
        var ids = await SchedulesAsync(app);
        // Reads the header names of the four line templates in one scope, in the order Medicare,
        // UCR, MVA, WC.
        var templates = await InScope<IFeeScheduleImportService, List<string>[]>(app, s => Task.FromResult(new[]
            { s.GetMedicareLinesTemplate(), s.GetUCRLinesTemplate(), s.GetMVALinesTemplate(), s.GetWCLinesTemplate() }.Select(Headers).ToArray()));
        Assert.Equal(["CPT/HCPCS", "Modifier", "Fee Amount", "RV"], templates[0]);
        Assert.Equal(["ZIP", "CPT/HCPCS", "Modifier", "RV", "50th Fee Amount", "60th Fee Amount", "70th Fee Amount", "75th Fee Amount",
                      "80th Fee Amount", "85th Fee Amount", "90th Fee Amount", "95th Fee Amount"], templates[1]);
        // The MVA layout is identical to the Medicare one.
        Assert.Equal(templates[0], templates[2]);
        // The WC layout is the Medicare layout with one more column for PC/TC.
        Assert.Equal([.. templates[0], "PC/TC (P or T)"], templates[3]);

        // A PC/TC cell on a Medicare file is not read; only WC reads it.
        Assert.Equal(2, (await ImportLines(app, ids["MED"], s => s.GetMedicareLinesTemplate(), "99213||95.50|1.2|P;99213|25|100")).ImportedCount);
        // The second UCR row gives only the 50th percentile fee; the later percentile columns stay
        // blank.
        Assert.Equal(2, (await ImportLines(app, ids["UCR"], s => s.GetUCRLinesTemplate(), "10001|99213||1.2|100|110|120|125|130|135|140|150;10002|99213||1.2|90")).ImportedCount);
        // The second MVA row also gives an RV of 0.9.
        Assert.Equal(2, (await ImportLines(app, ids["MVA"], s => s.GetMVALinesTemplate(), "97110||85;97140||70|0.9")).ImportedCount);
        // Lower-case "p" and upper-case "T" must both parse as PC/TC indicators.
        Assert.Equal(2, (await ImportLines(app, ids["WC"], s => s.GetWCLinesTemplate(), "97110|26|40||p;97110|TC|45||T")).ImportedCount);

        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            var lines = await db.FeeScheduleLines.ToListAsync();
            var med = lines.Where(l => l.FeeScheduleId == ids["MED"]).OrderBy(l => l.Modifier).ToList();
            // The blank modifier is stored as null and the ignored "P" as a null indicator.
            Assert.Equal([(null, 95.50m, 1.2m, null), ("25", 100m, null, null)], med.Select(l => (l.Modifier, l.FeeAmount, l.Rv, l.PctcIndicator)));
            var ucr = lines.Where(l => l.FeeScheduleId == ids["UCR"]).OrderBy(l => l.Zip).ToList();
            // The UCR fee amount takes the 50th percentile value: 100 for 10001 and 90 for 10002.
            // Percentiles left blank stay null.
            Assert.Equal([("10001", 100m, 100m, 125m, 150m), ("10002", 90m, 90m, null, null)], ucr.Select(l => (l.Zip, l.FeeAmount, l.Fee50th, l.Fee75th, l.Fee95th)));
            // MVA lines have no ZIP and no percentile fees.
            Assert.Equal(2, lines.Count(l => l.FeeScheduleId == ids["MVA"] && l.Zip == null && l.Fee50th == null));
            // "p" maps to Professional and "T" to the T member.
            Assert.Equal([("26", PctcIndicator.Professional), ("TC", PctcIndicator.T)],
                lines.Where(l => l.FeeScheduleId == ids["WC"]).OrderBy(l => l.Modifier).Select(l => (l.Modifier, l.PctcIndicator)));
        }
    }

    [Fact]
    public async Task Fee_schedule_line_rows_are_checked_and_a_reupload_updates_by_key()
    {
        // A fresh host, so LineCount sees only lines from this test.
        await using var app = TestHost.Create();
        var ids = await SchedulesAsync(app);
        // Template selectors passed to ImportLines, which fills whichever template it is given.
        Func<IFeeScheduleImportService, byte[]> med = s => s.GetMedicareLinesTemplate(), ucr = s => s.GetUCRLinesTemplate();

        // An unknown schedule id fails before any row is read.
        Assert.Equal(["Fee schedule not found."], (await ImportLines(app, Guid.NewGuid(), med, "99213||95")).Errors);
        // "-1" fails as a fee amount, and only the failing row is reported.
        Assert.Equal(["Row 3: Invalid Fee Amount."], (await ImportLines(app, ids["MED"], med, "99213||95;99214||-1")).Errors);
        // Two UCR rows with the same ZIP, code and modifier are rejected together as a duplicate
        // key within the file.
        Assert.Equal(["Row 3: Duplicate CPT/Modifier/ZIP combination. Re-upload with corrected file."],
            (await ImportLines(app, ids["UCR"], ucr, "10001|99213||1|100;10001|99213||1|90")).Errors);
        // A row without a code is skipped; a file with no coded row stores nothing.
        Assert.StartsWith("No valid data rows found", Assert.Single((await ImportLines(app, ids["MED"], med, "|26|95")).Errors));
        // None of the failed imports above stored a line, including their valid first rows.
        Assert.Equal(0, await LineCount(app));

        // Three rows with one lacking a code: that row is skipped, so two are imported.
        Assert.Equal(2, (await ImportLines(app, ids["MED"], med, "99213||95;|26|10;99214||120")).ImportedCount);
        // 99213 is already stored and is updated to 99; 99215 is new. ImportedCount counts this
        // file's rows.
        var again = await ImportLines(app, ids["MED"], med, "99213||99;99215||150");
        Assert.Equal((true, 2), (again.Success, again.ImportedCount));
        var (scope, db) = app.Services.OpenDb();
        // 99214, which is absent from the second file, is kept, so a re-upload does not remove
        // lines.
        using (scope)
            Assert.Equal([("99213", 99m), ("99214", 120m), ("99215", 150m)],
                (await db.FeeScheduleLines.OrderBy(l => l.CptHcpcs).ToListAsync()).Select(l => (l.CptHcpcs, l.FeeAmount)));
    }

    /// <summary>
    /// Counts lines of every schedule in a fresh scope.
    /// </summary>
    private static async Task<int> LineCount(WebApplication app)
    {
        var (scope, db) = app.Services.OpenDb();
        using (scope) return await db.FeeScheduleLines.CountAsync();
    }

    // ── job 6: ZIP geo mappings ──────────────────────────────────────────────

    private static Task<ZipGeoMappingImportResult> ImportZips(WebApplication app, ZipGeoFsCategory category, Func<IZipGeoMappingImportService, byte[]> template, string rows) =>
        InScope<IZipGeoMappingImportService, ZipGeoMappingImportResult>(app, s => s.ImportAsync(category, Sheet(template(s), rows), "zips.xlsx", default));

    [Fact]
    public async Task Zip_geo_mappings_import_from_the_Medicare_MVA_and_WC_layouts()
    {
        // A fresh host, so the mapping table starts empty.
        await using var app = TestHost.Create();
        // Header names in the order Medicare, MVA, WC.
        var headers = await InScope<IZipGeoMappingImportService, List<string>[]>(app, s => Task.FromResult(
            new[] { s.GetMedicareZipGeoTemplate(), s.GetMVAZipGeoTemplate(), s.GetWCZipGeoTemplate() }.Select(Headers).ToArray()));
        Assert.Equal(["State", "ZIP", "GeographyCode", "GeographyName", "Year", "Quarter"], headers[0]);
        // The MVA layout is the first five Medicare headers, without Quarter.
        Assert.Equal(headers[0][..5], headers[1]);
        Assert.Equal(headers[1], headers[2]);
        // The ZIP column is formatted as text, so a spreadsheet keeps a typed ZIP's leading zero.
        Assert.All(await InScope<IZipGeoMappingImportService, string[]>(app, s => Task.FromResult(new[] { s.GetMedicareZipGeoTemplate(), s.GetMVAZipGeoTemplate(), s.GetWCZipGeoTemplate() }
            .Select(t => new XLWorkbook(new MemoryStream(t)).Worksheet(1).Cell(2, 2).Style.NumberFormat.Format).ToArray())), f => Assert.Equal("@", f));

        // "07001" keeps its leading zero because Sheet writes it as text. The blank quarter on the
        // second row is stored as null.
        Assert.Equal(2, (await ImportZips(app, ZipGeoFsCategory.Mpfs, s => s.GetMedicareZipGeoTemplate(), "NY|10001|01|Manhattan|2025|2;NJ|07001|01|North Jersey|2025|")).ImportedCount);
        // WC rows have no quarter column, so their quarter is null.
        Assert.Equal(2, (await ImportZips(app, ZipGeoFsCategory.WcNy, s => s.GetWCZipGeoTemplate(), "NY|10001|36|New York|2025;NY|11201|36|New York|2025")).ImportedCount);
        // The MVA layout has no category of its own; it is the WC layout under the category the caller passes.
        Assert.Equal(1, (await ImportZips(app, ZipGeoFsCategory.WcNy, s => s.GetMVAZipGeoTemplate(), "NY|12207|36|Albany|2025")).ImportedCount);

        var (scope, db) = app.Services.OpenDb();
        using (scope)
        {
            // Ordered by category, then ZIP, to line up with the expected list.
            var rows = await db.ZipGeoMappings.OrderBy(z => z.FsCategory).ThenBy(z => z.Zip).ToListAsync();
            Assert.Equal([(ZipGeoFsCategory.Mpfs, "NJ", "07001", "01", 2025, (int?)null), (ZipGeoFsCategory.Mpfs, "NY", "10001", "01", 2025, 2),
                          (ZipGeoFsCategory.WcNy, "NY", "10001", "36", 2025, null), (ZipGeoFsCategory.WcNy, "NY", "11201", "36", 2025, null),
                          (ZipGeoFsCategory.WcNy, "NY", "12207", "36", 2025, null)],
                rows.Select(z => (z.FsCategory, z.State, z.Zip, z.GeoCode, z.Year, z.Quarter)));
            // Each row gets the Zip mapping type, the Manual source and Active set to true. Its
            // name joins category, state and ZIP, e.g. "Mpfs NY 10001".
            Assert.All(rows, z => Assert.Equal((GeographyMappingType.Zip, GeographyMappingSource.Manual, true, $"{z.FsCategory} {z.State} {z.Zip}"), (z.MappingType, z.Source, z.Active, z.MappingName)));
        }
    }

    [Fact]
    public async Task Zip_geo_rows_are_checked_and_a_reimport_updates_by_key()
    {
        // A fresh host, so ZipRows sees only this test's rows.
        await using var app = TestHost.Create();
        Func<IZipGeoMappingImportService, byte[]> medicare = s => s.GetMedicareZipGeoTemplate();
        // The second row has no ZIP; only that row is reported.
        Assert.Equal(["Row 3: State and ZIP are required."], (await ImportZips(app, ZipGeoFsCategory.Mpfs, medicare, "NY|10001|01||2025;NY||01||2025")).Errors);
        // "NYC" has three characters, one more than a state may hold.
        Assert.StartsWith("Row 2: State must be 2 characters or fewer", Assert.Single((await ImportZips(app, ZipGeoFsCategory.Mpfs, medicare, "NYC|10001|01||2025")).Errors));
        // Two rows share state, ZIP, code and year, so the second is a duplicate even though its
        // name differs.
        Assert.StartsWith("Row 3: Duplicate State/ZIP/GeographyCode/Year",
            Assert.Single((await ImportZips(app, ZipGeoFsCategory.Mpfs, medicare, "NY|10001|01||2025;NY|10001|01|Again|2025")).Errors));
        // None of the three failed files stored a row.
        Assert.Empty(await ZipRows(app));

        // A year that is not a year is the current year; a quarter outside 1-4 is none.
        Assert.True((await ImportZips(app, ZipGeoFsCategory.Mpfs, medicare, "NY|10001|01|Manhattan|soon|7")).Success);
        // The earlier year "soon" was stored as the current UTC year, so this row hits the same
        // key and updates that row.
        var again = await ImportZips(app, ZipGeoFsCategory.Mpfs, medicare, $"NY|10001|01|Midtown|{DateTime.UtcNow.Year}|3");
        Assert.Equal((true, 1), (again.Success, again.ImportedCount));
        var row = Assert.Single(await ZipRows(app));
        // Name and quarter come from the second import; the quarter 7 from the first import was
        // stored as none and is now 3.
        Assert.Equal((DateTime.UtcNow.Year, "Midtown", (int?)3), (row.Year, row.GeoName, row.Quarter));
    }

    /// <summary>
    /// Loads every stored mapping in a fresh scope.
    /// </summary>
    private static async Task<List<MeldaLix.Domain.Entities.ZipGeoMapping>> ZipRows(WebApplication app)
    {
        var (scope, db) = app.Services.OpenDb();
        using (scope) return await db.ZipGeoMappings.ToListAsync();
    }
}
