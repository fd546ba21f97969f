/*
 * Decides the runtime state of an already verified license. Evaluate first requires the payload's
 * product and binding to match the device, then derives the expiry, grace and notice windows,
 * checks for a wound-back clock, and finally checks maintenance coverage of the build.
 * MatchBinding and the two normalizers turn binding values and device context into comparable
 * strings, and the matched string becomes the result's BindingKey.
 */
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

public static class LicenseEvaluator
{
    /// <summary>Gleicht den Vertrag mit Produktcode und Bindung des Geräts ab, bevor sein Ablaufzeitpunkt gilt.</summary>
    public static EvaluationResult Evaluate(EvaluationInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var payload = input.Payload;

        // Vertrag und Gerät gehören zusammen – bevor ein Ablaufzeitpunkt überhaupt gilt.
        if (!string.Equals(payload.Product, input.ProductCode, StringComparison.OrdinalIgnoreCase))
            return new EvaluationResult { State = LicenseState.WrongProduct };
        // Null means no binding value matched; the empty string returned for BindingType.None
        // still counts as a match.
        var bindingKey = MatchBinding(payload.Binding, input.Binding);
        if (bindingKey is null)
            return new EvaluationResult { State = LicenseState.WrongBinding };

        // Without Until the license never runs out, so RunsOutAt, GraceEndsAt and DaysLeft stay
        // null and only the clock and build checks can change the state.
        DateTimeOffset? runsOutAt = payload.Until is { } u ? LicenseRules.EndOfDayUtc(u) : null;
        // Trials get no grace days; other models take the payload value or the default, with
        // negative values clamped to zero.
        var graceDays = payload.Model is LicenseModel.Trial
            ? 0
            : Math.Max(0, payload.GraceDays ?? input.DefaultGraceDays);
        // The trial fallback is capped at seven days, so a default of 30 gives 7, but an explicit
        // payload NoticeDays still wins.
        var noticeFallback = payload.Model is LicenseModel.Trial
            ? Math.Min(7, input.DefaultNoticeDays)
            : input.DefaultNoticeDays;
        var noticeDays = Math.Max(0, payload.NoticeDays ?? noticeFallback);

        DateTimeOffset? graceEndsAt = runsOutAt?.AddDays(graceDays);
        // Floor rounds toward negative infinity, so 2.5 days left gives 2, and half a day past the
        // end gives -1.
        int? daysLeft = runsOutAt is { } end ? (int)Math.Floor((end - input.Now).TotalDays) : null;
        var result = new EvaluationResult
        {
            State = LicenseState.Valid,
            BindingKey = bindingKey,
            RunsOutAt = runsOutAt,
            GraceEndsAt = graceEndsAt,
            DaysLeft = daysLeft,
        };

        // Der juengste gespeicherte Zeitstempel schlaegt jede aeltere lokale Uhr.
        if (input.LatestSeen is { } latest && latest - input.Now > LicenseRules.ClockTolerance)
            return result with { State = LicenseState.ClockTampered };
        // Traced with 14 grace and 30 notice days: Notice starts 30 days before the end, Grace at
        // the end, and Expired 14 days after it; Expired returns at once, while the other states
        // can still be replaced below.
        var state = LicenseState.Valid;
        if (runsOutAt is { } end2)
        {
            if (input.Now >= graceEndsAt) return result with { State = LicenseState.Expired };
            if (input.Now >= end2) state = LicenseState.Grace;
            else if (input.Now >= end2.AddDays(-noticeDays)) state = LicenseState.Notice;
        }

        // A build made on or after the end of the covered day overrides Valid, Notice and Grace;
        // Expired and ClockTampered have already returned.
        if (input.BuildDate is { } build && payload.EffectiveMaintenance is { } coveredUntil
            && build >= LicenseRules.EndOfDayUtc(coveredUntil))
            state = LicenseState.BuildNotCovered;
        return result with { State = state };
    }

    // Einzelposten werden mit klaren Regeln zugeordnet. Nie einen Text zu einem
    // konstanten Bereich verketten: sonst könnte ein Domainname einen
    // Mandantenschlüssel vortäuschen.
    public static string? MatchBinding(LicenseBinding binding, BindingContext context)
    {
        // Returns the normalized binding value that matched, which becomes the binding key, or
        // null if nothing matches or the type is unknown.
        switch (binding.Type)
        {
            case BindingType.None:
                return "";
            case BindingType.Tenant:
                {
                    var tenant = NormalizeTenant(context.TenantId);
                    // Both sides pass through NormalizeTenant, so any accepted GUID spelling
                    // matches, and a blank context tenant never matches.
                    return tenant is not null && binding.Values.Select(NormalizeTenant).FirstOrDefault(v => v == tenant) is { } matchedTenant
                        ? matchedTenant : null;
                }
            case BindingType.Domain:
                {
                    // Empty device domains are dropped so that an empty binding value cannot
                    // match; the first binding value, in binding order, that the device has wins.
                    var domains = context.Domains.Select(NormalizeDomain).Where(d => d.Length > 0).ToHashSet();
                    return binding.Values.Select(NormalizeDomain).FirstOrDefault(domains.Contains) is { } domain
                        ? domain : null;
                }
            case BindingType.Machine:
                {
                    var machine = context.MachineHash?.Trim().ToLowerInvariant();
                    if (string.IsNullOrEmpty(machine)) return null;
                    return binding.Values.Select(v => v.Trim().ToLowerInvariant()).FirstOrDefault(v => v == machine) is { } matchedMachine
                        ? matchedMachine : null;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// A parsable GUID comes back in the lowercase hyphenated "D" form, so braced or upper-case
    /// input equals the plain form; other text is only trimmed and lowercased.
    /// </summary>
    public static string? NormalizeTenant(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Guid.TryParse(value.Trim(), out var guid)) return value.Trim().ToLowerInvariant();
        return guid.ToString("D");
    }

    /// <summary>
    /// Case and one trailing dot are ignored, so a fully qualified name ending in a dot matches the
    /// same name without it.
    /// </summary>
    public static string NormalizeDomain(string? value)
        => (value ?? "").Trim().TrimEnd('.').ToLowerInvariant();
}
