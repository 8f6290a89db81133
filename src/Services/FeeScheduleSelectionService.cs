using MeldaLix.Application.Common.Interfaces;
using MeldaLix.Domain.Entities;
using MeldaLix.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace MeldaLix.Infrastructure.Services;

/// <summary>
/// The one fee-schedule resolution: applicability rule → fee schedule → line. The dry run asks it
/// through IFeeScheduleSelectionService; the MER calculation uses ResolveAsync and FindLineAsync,
/// so both see the same rule, schedule and line.
/// </summary>
public class FeeScheduleSelectionService : IFeeScheduleSelectionService
{
    private readonly IApplicationDbContext _context;

    public FeeScheduleSelectionService(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>The matched rule and schedule; SkipReason says which step found nothing.</summary>
    public record FeeScheduleResolution(FeeScheduleApplicabilityRule? Rule, FeeSchedule? Schedule, ArMerSkipReason? SkipReason);

    /// <summary>A schedule line for a CPT; UnitFee is its fee times the adopting schedule's multiplier when it was adopted.</summary>
    public record FeeScheduleLineMatch(FeeScheduleLine Line, decimal Factor, bool ModifierMatched)
    {
        public decimal UnitFee => Line.FeeAmount * Factor;
    }

    public async Task<FeeScheduleSelectionResult?> ResolveFeeScheduleAsync(FeeScheduleSelectionRequest request, CancellationToken cancellationToken)
    {
        var resolution = await ResolveAsync(request, cancellationToken);
        return resolution.Rule == null || resolution.Schedule == null
            ? null
            : new FeeScheduleSelectionResult(resolution.Schedule.Id, resolution.Schedule.ScheduleCode, resolution.Rule.MultiplierPct);
    }

    public async Task<CptFeeResult> GetCptFeeAsync(
        Guid feeScheduleId,
        string cptCode,
        string? modifier,
        string? zip,
        decimal units,
        CancellationToken cancellationToken,
        decimal? ruleMultiplierPct = null)
    {
        var schedule = await _context.FeeSchedules.AsNoTracking().FirstOrDefaultAsync(f => f.Id == feeScheduleId, cancellationToken);
        var match = schedule == null ? null : await FindLineAsync(schedule, cptCode, modifier, zip, cancellationToken);
        return match == null
            ? new CptFeeResult(false, 0m)
            : new CptFeeResult(true, match.UnitFee * units * (ruleMultiplierPct ?? 1m));
    }

    /// <summary>
    /// The active rule with the lowest SortOrder whose dimensions equal the request's (a blank rule
    /// dimension matches anything), then the active schedule of the rule's category for the
    /// request's billing type, year, quarter and geography: a locality schedule reached through the
    /// ZIP's mapping first, then the state's schedule, then a national one.
    /// </summary>
    public async Task<FeeScheduleResolution> ResolveAsync(FeeScheduleSelectionRequest request, CancellationToken cancellationToken)
    {
        var participation = Enum.TryParse<ProviderParticipation>(request.ProviderParticipation, true, out var p) ? p : ProviderParticipation.NotApplicable;
        var rules = await _context.FeeScheduleApplicabilityRules.AsNoTracking().Where(r => r.IsActive).ToListAsync(cancellationToken);
        var rule = rules
            .Where(r => EntityTypeMatches(r.ResponsiblePayerEntityType, request.ResponsiblePayerEntityType)
                && (r.ResponsiblePlanType == null || r.ResponsiblePlanType == request.ResponsiblePlanType)
                && (string.IsNullOrWhiteSpace(r.PrimaryPayerEntityType) || string.Equals(r.PrimaryPayerEntityType.Trim(), request.PrimaryPayerEntityType, StringComparison.OrdinalIgnoreCase))
                && (r.PrimaryPlanType == null || r.PrimaryPlanType == request.PrimaryPlanType)
                && r.ProviderParticipation == participation
                && TextMatches(r.State, request.ServiceState)
                && TextMatches(r.PlaceOfService, request.PlaceOfService)
                && TextMatches(r.Modifier, request.Modifier)
                && IsEffective(r.EffectiveStartDate, r.EffectiveEndDate, request.ServiceDate))
            .OrderBy(r => r.SortOrder)
            .FirstOrDefault();
        if (rule == null)
            return new FeeScheduleResolution(null, null, ArMerSkipReason.NoMatchingApplicabilityRule);

        var categories = GetCategories(rule.FeeScheduleApplied);
        var billingType = Enum.TryParse<BillingType>(request.BillingType, true, out var b) ? b : BillingType.Professional;
        var candidates = (await _context.FeeSchedules.AsNoTracking()
                .Where(f => f.Status == FeeScheduleStatus.Active && categories.Contains(f.Category))
                .ToListAsync(cancellationToken))
            .Where(f => (f.BillingType == billingType || f.BillingType == BillingType.Global)
                && (request.Year == null || f.Years.Contains(request.Year.Value))
                && (request.Quarter == null || f.Quarters.Count == 0 || f.Quarters.Contains(request.Quarter.Value)))
            .ToList();

        var zip5 = NormalizeZip(request.ServiceZip, 5);
        var mappings = zip5 == null || !candidates.Any(f => f.GeoType is FeeScheduleGeoType.Locality or FeeScheduleGeoType.Area)
            ? new List<ZipGeoMapping>()
            : await _context.ZipGeoMappings.AsNoTracking()
                .Where(m => m.Active && m.Zip == zip5 && (request.Year == null || m.Year == request.Year)
                    && (m.Quarter == null || request.Quarter == null || m.Quarter == request.Quarter))
                .ToListAsync(cancellationToken);

        var schedule = candidates
            .Select(f => (Schedule: f, Rank: GeographyRank(f, request.ServiceState, mappings)))
            .Where(x => x.Rank >= 0)
            .OrderBy(x => x.Rank).ThenByDescending(x => x.Schedule.CreatedAt).ThenBy(x => x.Schedule.ScheduleCode)
            .Select(x => x.Schedule)
            .FirstOrDefault();
        if (schedule == null)
        {
            // Schedules of the category exist for the period, but none covers the claim's place.
            var reason = candidates.Count > 0 ? ArMerSkipReason.PrimaryFeeScheduleInactiveForState : ArMerSkipReason.ApplicabilityRuleMissingMerFsAssignment;
            return new FeeScheduleResolution(rule, null, reason);
        }
        return new FeeScheduleResolution(rule, schedule, null);
    }

    /// <summary>
    /// The schedule's line for the CPT: with the modifier first, then without one; a line for the
    /// ZIP (full or 3-digit prefix) before a line for any ZIP. A CPT missing from an adopting
    /// schedule is taken from the adopted schedule times the adopting schedule's multiplier.
    /// </summary>
    public async Task<FeeScheduleLineMatch?> FindLineAsync(FeeSchedule schedule, string cptCode, string? modifier, string? zip, CancellationToken cancellationToken)
    {
        var cpt = cptCode.Trim();
        var lines = await _context.FeeScheduleLines.AsNoTracking()
            .Where(l => l.FeeScheduleId == schedule.Id && l.CptHcpcs == cpt)
            .ToListAsync(cancellationToken);
        var zip5 = NormalizeZip(zip, 5);
        var zip3 = NormalizeZip(zip, 3);
        var mod = string.IsNullOrWhiteSpace(modifier) ? null : modifier.Trim();
        var line = lines
            .Where(l => string.IsNullOrWhiteSpace(l.Zip) || l.Zip.Trim() == zip5 || l.Zip.Trim() == zip3)
            .Where(l => string.IsNullOrWhiteSpace(l.Modifier) || (mod != null && string.Equals(l.Modifier.Trim(), mod, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(l => string.IsNullOrWhiteSpace(l.Modifier) ? 1 : 0)
            .ThenBy(l => string.IsNullOrWhiteSpace(l.Zip) ? 1 : 0)
            .FirstOrDefault();
        if (line != null)
            return new FeeScheduleLineMatch(line, 1m, !string.IsNullOrWhiteSpace(line.Modifier));

        if (schedule.AdoptFeeScheduleId is { } adoptedId && adoptedId != schedule.Id)
        {
            var adopted = await _context.FeeSchedules.AsNoTracking().FirstOrDefaultAsync(f => f.Id == adoptedId, cancellationToken);
            var adoptedMatch = adopted == null ? null : await FindLineAsync(adopted, cpt, mod, zip, cancellationToken);
            if (adoptedMatch != null)
                return adoptedMatch with { Factor = adoptedMatch.Factor * schedule.MultiplierPct };
        }
        return null;
    }

    private static bool EntityTypeMatches(string ruleType, string requestType) =>
        string.IsNullOrWhiteSpace(ruleType)
        || string.Equals(ruleType.Trim(), requestType, StringComparison.OrdinalIgnoreCase)
        // The seeded insurance rules carry the plan kind ("Commercial", "Medicare") as their
        // listing type rather than the entity type, so a plan-category name is an insurance rule.
        || (string.Equals(requestType, nameof(PayerEntityType.Insurance), StringComparison.OrdinalIgnoreCase)
            && !Enum.TryParse<PayerEntityType>(ruleType.Trim(), true, out _)
            && Enum.TryParse<PlanCategory>(ruleType.Trim(), true, out _));

    private static bool TextMatches(string? ruleValue, string? requestValue) =>
        string.IsNullOrWhiteSpace(ruleValue) || string.Equals(ruleValue.Trim(), requestValue?.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static bool IsEffective(DateTime? start, DateTime? end, DateTime? date) =>
        date == null || ((start == null || start.Value.Date <= date.Value.Date) && (end == null || date.Value.Date <= end.Value.Date));

    /// <summary>EzLocal and the Medicare variants price from the Medicare-type schedule (seeded as Rcm).</summary>
    private static FeeScheduleCategory[] GetCategories(ApplicabilityFeeScheduleApplied applied) => applied switch
    {
        ApplicabilityFeeScheduleApplied.Ucr => new[] { FeeScheduleCategory.Ucr },
        ApplicabilityFeeScheduleApplied.Mva => new[] { FeeScheduleCategory.Mva },
        ApplicabilityFeeScheduleApplied.Wc => new[] { FeeScheduleCategory.Wc },
        _ => new[] { FeeScheduleCategory.Medicare, FeeScheduleCategory.Rcm }
    };

    /// <summary>0 locality (the template's Area) reached through the ZIP's mapping, 1 the state's schedule, 2 national, -1 not applicable.</summary>
    private static int GeographyRank(FeeSchedule schedule, string state, List<ZipGeoMapping> mappings)
    {
        var stateMatches = string.IsNullOrWhiteSpace(schedule.State) || string.Equals(schedule.State.Trim(), state?.Trim(), StringComparison.OrdinalIgnoreCase);
        if (!stateMatches) return -1;
        if (schedule.GeoType is FeeScheduleGeoType.Locality or FeeScheduleGeoType.Area)
        {
            var fsCategory = schedule.Category == FeeScheduleCategory.Wc ? ZipGeoFsCategory.WcNy : ZipGeoFsCategory.Mpfs;
            return mappings.Any(m => m.FsCategory == fsCategory && !string.IsNullOrWhiteSpace(m.GeoCode)
                && string.Equals(m.GeoCode.Trim(), schedule.GeoCode?.Trim(), StringComparison.OrdinalIgnoreCase)) ? 0 : -1;
        }
        return string.IsNullOrWhiteSpace(schedule.State) ? 2 : 1;
    }

    private static string? NormalizeZip(string? zip, int length)
    {
        var z = zip?.Trim();
        return string.IsNullOrEmpty(z) ? null : z.Length > length ? z[..length] : z;
    }
}
