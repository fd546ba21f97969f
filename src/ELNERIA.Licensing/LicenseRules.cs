using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing;

/// <summary>
/// Zeitabhängige Regeln (Spec §3.1).
/// </summary>
public static class LicenseRules
{
    /// <summary>Hinweisfrist vor Ablauf (kompiliert).</summary>
    public const int DefaultNoticeDays = 30;

    /// <summary>Grace nach Lizenzende (kompiliert).</summary>
    public const int DefaultGraceDays = 14;

    /// <summary>Trial-Hinweisfrist (31-Tage-Regel).</summary>
    public const int TrialNoticeDays = 7;

    /// <summary>Ein Datum gilt ab 00:00 des Folgetags (UTC) als abgelaufen (Spec §7.1).</summary>
    public static DateTimeOffset EndOfDayUtc(DateOnly date) =>
        new DateTimeOffset(date.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

    public static bool IsDateReached(DateOnly? until, DateTimeOffset now) =>
        until is { } u && now >= EndOfDayUtc(u);

    /// <summary>Optionsauswertung (Spec §5.3): nach dem Optionsende ⇒ KEIN Feature und KEIN Fallback.</summary>
    public static LicenseOption? FindActiveOption(LicensePayload payload, string optionCode, DateTimeOffset now) =>
        payload.Options.FirstOrDefault(o =>
            string.Equals(o.Code, optionCode, StringComparison.OrdinalIgnoreCase) && !IsDateReached(o.Until, now));

    /// <summary>Uhr-Toleranz (Spec §7.1).</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(48);
}
