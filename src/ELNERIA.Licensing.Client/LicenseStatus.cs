/*
 * Wraps the outcome of one license evaluation for callers and the UI. The constructor takes a
 * LicenseService and fixes the state, payload, evaluation and run count. The properties derive
 * capability flags, quotas and option lookups from that data. Option checks use the service's
 * current time when a service is present, otherwise the evaluation time. Run booking goes back
 * through LicenseService.ConsumeRun and updates the main-license RunsUsed in place. The display
 * methods turn the same data into localized messages, about-box text and a diagnostics block
 * through Messages.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using ELNERIA.Licensing.Client.Storage;
using ELNERIA.Licensing.Model;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// Das Gesamtergebnis einer Lizenzprüfung für Code und UI.
/// </summary>
public sealed class LicenseStatus
{
    /// <summary>
    /// Used for booking runs and for reading the current time; when null, TryConsume refuses and
    /// option checks fall back to _evaluatedAt.
    /// </summary>
    private readonly LicenseService? _service;
    private readonly DateTimeOffset _evaluatedAt;

    internal LicenseStatus(LicenseService service, string productCode, LicenseState state, InvalidReason reason,
        LicensePayload? payload, StoredKey? source, bool isLegacy, EvaluationResult? evaluation, int runsUsed,
        DateTimeOffset evaluatedAt, DateTimeOffset? buildDate, string? machineHash)
    {
        _service = service;
        ProductCode = productCode;
        State = state;
        InvalidReason = reason;
        Payload = payload;
        // Only the storage area of the located key is kept; the key text itself is not stored on
        // the status.
        Source = source?.Scope;
        IsLegacy = isLegacy;
        Evaluation = evaluation;
        RunsUsed = runsUsed;
        _evaluatedAt = evaluatedAt;
        BuildDate = buildDate;
        MachineHash = machineHash;
    }

    public string ProductCode { get; }

    public LicenseState State { get; }

    /// <summary>Der Grund eines ungültigen Zustands.</summary>
    public InvalidReason InvalidReason { get; }

    /// <summary>Die maßgeblichen Lizenz-Nutzdaten, falls vorhanden.</summary>
    public LicensePayload? Payload { get; }

    /// <summary>Der Speicherbereich, in dem der Schlüssel gefunden wurde.</summary>
    public LicenseScope? Source { get; }

    public bool IsLegacy { get; }

    /// <summary>Das Bewertungsergebnis; intern.</summary>
    internal EvaluationResult? Evaluation { get; }

    public DateTimeOffset? BuildDate { get; }

    /// <summary>
    /// Die Maschinenprüfsumme; im Diagnoseabschnitt gekürzt angezeigt.
    /// </summary>
    internal string? MachineHash { get; }

    /// <summary>Falsch nur bei <see cref="LicenseState.Invalid"/>.</summary>
    public bool CanRun => State is not LicenseState.Invalid;

    /// <summary>Ob ein neuer Lauf begonnen werden kann: aktiver Zustand und Kontingent nicht erschöpft.</summary>
    public bool CanStartNew => IsActiveState && !QuotaExhausted;

    /// <summary>
    /// Without a run limit (RunsTotal null) this is always false; with Runs 10 it becomes true once
    /// RunsUsed reaches 10.
    /// </summary>
    public bool QuotaExhausted => RunsTotal is { } total && RunsUsed >= total;

    /// <summary><see cref="LicenseState.Valid"/>, <see cref="LicenseState.Notice"/> oder <see cref="LicenseState.Grace"/>.</summary>
    private bool IsActiveState => State is LicenseState.Valid or LicenseState.Notice or LicenseState.Grace;

    public string? Edition => Payload?.Edition;
    public LicenseModel? Model => Payload?.Model;
    public string? Customer => Payload?.Customer;
    public string? CustomerNumber => Payload?.CustomerNumber;
    public Guid? LicenseId => Payload?.LicenseId;
    public int? Revision => Payload?.Revision;
    public int? Seats => Payload?.Seats;

    public DateOnly? ValidUntil => Payload?.Until;

    /// <summary>Das maßgebliche Wartungsende.</summary>
    public DateOnly? MaintenanceUntil => Payload?.EffectiveMaintenance;

    /// <summary>Laufkontingent der Hauptlizenz; <c>null</c> = unbegrenzt.</summary>
    public int? RunsTotal => Payload?.Runs;

    /// <summary>Die bereits gezählten Läufe.</summary>
    public int RunsUsed { get; private set; }

    /// <summary>
    /// Clamped at zero so an overbooked count never shows as negative: a total of 10 with 12 used
    /// gives 0, and an unlimited quota gives null.
    /// </summary>
    public int? RunsRemaining => RunsTotal is { } total ? Math.Max(0, total - RunsUsed) : null;

    /// <summary>
    /// Der letzte tolerierte Tag der Toleranzfrist (<c>GraceEndsAt</c> ist exklusiv).
    /// </summary>
    public DateOnly? GraceUntil => Evaluation?.GraceEndsAt is { } end ? DateOnly.FromDateTime(end.UtcDateTime).AddDays(-1) : null;

    /// <summary>
    /// Options count only while the license is in an active state; the lookup date is the service's
    /// current time when available, so an option can expire while this object is still in use.
    /// </summary>
    public bool Has(string optionCode) => IsActiveState
                                          && LicenseRules.FindActiveOption(Payload, optionCode, _service?.Now ?? _evaluatedAt) is not null;

    /// <summary>
    /// Returns 0 rather than null when the option is not active; for an active option it passes on
    /// its Quantity, which may itself be null.
    /// </summary>
    public int? OptionQuantity(string optionCode) => Has(optionCode) ? LicenseRules.FindActiveOption(Payload, optionCode, _service?.Now ?? _evaluatedAt)!.Quantity : 0;

    /// <summary>Die Obergrenze des Zusatz-Codes; <c>null</c> ohne Lizenz oder wenn der Code nicht aktiv ist.</summary>
    public int? OptionCap(string optionCode) => Payload is null ? null : LicenseRules.FindActiveOption(Payload, optionCode, _service?.Now ?? _evaluatedAt)?.Cap;

    /// <summary>
    /// Bucht einen Lauf der Hauptlizenz.
    /// </summary>
    /// <param name="runNumber">Der zugewiesene Lauf; 0, wenn nichts gebucht wurde.</param>
    /// <returns><c>true</c>, wenn das Kontingent dieses Laufs gereicht hat; sonst <c>false</c>.</returns>
    /// <param name="runId">Optionale Kennung des Laufs.</param>
    public bool TryConsumeRun(out int runNumber, string? runId = null) => TryConsume(optionCode: null, RunsTotal, out runNumber, runId);

    /// <summary>Bucht einen Lauf eines Zusatz-Codes; 0/<c>false</c> bei unbekanntem Code.</summary>
    public bool TryConsumeOptionRun(string optionCode, out int runNumber, string? runId = null)
    {
        // Set first so that every early return yields run number 0.
        runNumber = 0;
        if (!Has(optionCode))
        {
            return false; // unbekannter Code
        }

        // Looked up again after Has so that the option's own code and its Runs limit, not the main
        // RunsTotal, become the quota for this booking.
        var option = LicenseRules.FindActiveOption(Payload, optionCode, _service?.Now ?? _evaluatedAt);
        return TryConsume(option.Code, option.Runs, out runNumber, runId);
    }

    private bool TryConsume(string? optionCode, int? total, out int runNumber, string? runId)
    {
        runNumber = 0;
        // ConsumeRun needs the service, the payload and the binding key, and only active states
        // may book; Invalid, Expired and the other states return false before storage is touched.
        if (_service is null || Payload is null || Evaluation is null || !IsActiveState)
        {
            return false; // nur aktive Zustände verbrauchen Läufe
        }

        // A null result means nothing was booked; otherwise the service reports whether the run
        // was granted, the number it assigned and the count now used.
        var consumption = _service.ConsumeRun(Payload, Evaluation.BindingKey, optionCode, total, runId);
        if (consumption is null)
        {
            return false;
        }

        var (granted, number, used) = consumption.Value;
        // The run number is passed out even when the quota refused the run.
        runNumber = number;
        if (optionCode is null)
        {
            // RunsUsed is refreshed from the service's count even for refused runs, so
            // QuotaExhausted and the messages reflect the latest booked total.
            RunsUsed = used; // nur das Kontingent der Hauptlizenz wird hier geführt
        }

        if (!granted)
        {
            return false; // Kontingent voll
        }

        return true;
    }

    // ---- UI-Anzeige ------------------------------

    /// <summary>Die Meldung in der aktuellen UI-Kultur (Deutsch oder Englisch).</summary>
    public string Message => GetMessage(CultureInfo.CurrentUICulture);

    public string MessageDe => GetMessage(Messages.German);
    public string MessageEn => GetMessage(Messages.English);

    public string GetMessage(CultureInfo culture)
    {
        // Resolved once so that the state text and the quota suffix use the same language.
        var c = Messages.Resolve(culture);
        // An Invalid state whose reason is None falls back to the EmbeddedIntegrityViolation
        // wording; WrongBinding picks a wording per binding type and uses the generic one when
        // there is no payload.
        var msg = State switch
        {
            LicenseState.Valid => ValidUntil is { } until ? Messages.FormatIn(c, "State_Valid_Until", until) : Messages.Get("State_Valid", c),
            LicenseState.Notice => Messages.FormatIn(c, "State_Notice", ValidUntil),
            LicenseState.Grace => Messages.FormatIn(c, "State_Grace", ValidUntil, GraceUntil),
            LicenseState.Expired => Messages.FormatIn(c, "State_Expired", ValidUntil),
            LicenseState.BuildNotCovered => Messages.FormatIn(c, "State_BuildNotCovered", MaintenanceUntil),
            LicenseState.ClockTampered => Messages.Get("State_ClockTampered", c),
            LicenseState.WrongBinding => Messages.Get(Payload?.Binding.Type switch
            {
                BindingType.Tenant => "State_WrongBinding_Tenant",
                BindingType.Domain => "State_WrongBinding_Domain",
                BindingType.Machine => "State_WrongBinding_Machine",
                _ => "State_WrongBinding",
            }, c),
            LicenseState.WrongProduct => Messages.FormatIn(c, "State_WrongProduct", Payload?.Product),
            LicenseState.Missing => Messages.Get("State_Missing", c),
            _ /* Invalid */ => Messages.Get("Invalid_" + (InvalidReason == InvalidReason.None ? InvalidReason.EmbeddedIntegrityViolation : InvalidReason), c),
        };

        // Kein Kontingent-Hinweis außerhalb der aktiven Zustände: dort bucht TryConsumeRun ohnehin nichts.
        if (IsActiveState && RunsTotal is { } total)
        {
            // Appended after the state text; for example, 3 used of 10 formats Quota_Remaining
            // with 7 and 10, while 10 used of 10 formats Quota_Exhausted with 10.
            msg += " " + (QuotaExhausted
                ? Messages.FormatIn(c, "Quota_Exhausted", total)
                : Messages.FormatIn(c, "Quota_Remaining", RunsRemaining, total));
        }

        return msg;
    }

    /// <summary>Der Anzeigename des Zustands.</summary>
    public string GetStateName(CultureInfo? culture = null) => Messages.Get($"StateName_{State}", culture);

    /// <summary>
    /// Resource keys are built from the enum member name, so a new or renamed LicenseModel member
    /// needs a matching resource entry, or Messages.Get returns the key text itself.
    /// </summary>
    public static string GetModelName(LicenseModel model, CultureInfo? culture = null) => Messages.Get($"Model_{model}", culture);

    /// <summary>
    /// About-Kastentext: Kunde, Modell, Seats, Lizenznummer/Revision, Meldung.
    /// </summary>
    public string GetAboutText(CultureInfo? culture = null)
    {
        var c = Messages.Resolve(culture);
        // Without usable license data, only the unlicensed heading and the state message are
        // shown.
        if (Payload is null || State is LicenseState.Invalid or LicenseState.Missing)
        {
            return Messages.Get("About_Unlicensed", c) + " " + GetMessage(c);
        }

        var sb = new StringBuilder();
        // A dash stands in for a missing customer name.
        sb.Append(Messages.FormatIn(c, "About_LicensedTo", Customer ?? "–"));
        if (CustomerNumber is not null)
        {
            sb.Append($" ({CustomerNumber})");
        }

        sb.AppendLine();
        sb.Append(GetModelName(Payload!.Model, c));
        if (Edition is not null)
        {
            sb.Append(", ").Append(Edition);
        }

        if (Seats is { } seats)
        {
            sb.Append(", ").Append(seats.ToString(c)).Append(' ').Append(Messages.Get("Label_Seats", c));
        }

        // The license id uses the hyphenated "D" format; a missing revision adds nothing after its
        // label.
        sb.Append(" · ").Append(Messages.Get("Label_LicenseId", c)).Append(' ').Append(LicenseId?.ToString("D")).Append(", ").Append(Messages.Get("Label_Revision", c)).Append(' ').Append(Revision);
        sb.AppendLine();
        sb.Append(GetMessage(c));
        return sb.ToString();
    }

    /// <summary>
    /// Ein Diagnoseabschnitt, den Hosts an ihre Diagnoseausgabe anhängen können.
    /// </summary>
    public string GetDiagnosticsSection(CultureInfo? culture = null)
    {
        var c = Messages.Resolve(culture);
        var sb = new StringBuilder();
        // The bracketed heading is fixed text and is not localized.
        sb.AppendLine("[ELNERIA.Licensing]");

        // Each line is a localized label, a colon and the value; null values print as a dash.
        void Line(string label, object? value) => sb.Append(Messages.Get(label, c)).Append(": ").AppendLine(value?.ToString() ?? "–");
        // Dates use the yyyy-MM-dd form in every language; a missing date prints the named
        // resource wording instead, such as unlimited validity.
        string FormatDateOrEmpty(DateOnly? date, string empty) => date is null ? Messages.Get(empty, c) : date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        Line("Label_Product", ProductCode);
        // The invalid reason is added in parentheses only for the Invalid state.
        Line("Label_Status", $"{State}{(State == LicenseState.Invalid ? $" ({InvalidReason})" : "")} – {GetMessage(c)}");
        if (Payload is not null)
        {
            Line("Label_LicenseId", Payload.LicenseId.ToString("D"));
            Line("Label_Revision", Payload.Revision);
            // Legacy keys get an extra localized marker after the key id.
            Line("Label_Kid", Payload.Kid + (IsLegacy ? Messages.Get("Value_Legacy", c) : ""));
            Line("Label_Model", $"{Payload.Model}{(Edition is null ? "" : " / " + Edition)}");
            Line("Label_Customer", Customer is null ? null : Customer + (CustomerNumber is null ? "" : " (" + CustomerNumber + ")"));
            // Only the binding type and the number of its values are listed, not the values
            // themselves.
            Line("Label_Binding", $"{Payload.Binding.Type} ({Payload.Binding.Values.Count})");
            Line("Label_Seats", Seats?.ToString(c) ?? Messages.Get("Value_Unlimited", c));
            Line("Label_ValidUntil", FormatDateOrEmpty(ValidUntil, "Value_Unlimited"));
            Line("Label_MaintenanceUntil", FormatDateOrEmpty(MaintenanceUntil, "Value_AlwaysCovered"));
            Line("Label_Runs", RunsTotal is { } total ? Messages.FormatIn(c, "Value_RunsUsed", RunsUsed, total) : Messages.FormatIn(c, "Value_RunsUsedUnlimited", RunsUsed));
            Line("Label_Options", Payload.Options.Count == 0
                ? Messages.Get("Value_None", c)
                : string.Join(", ", Payload.Options.Select(o => DescribeOption(o, c))));
        }

        Line("Label_Source", Source is { } scope ? Messages.Get("Scope_" + scope, c) : null);
        Line("Label_Build", BuildDate?.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        // Hashes longer than 12 characters are cut to their first 12 plus an ellipsis; a hash of
        // 12 or fewer characters is shown whole, and null shows as a dash.
        Line("Label_Machine", MachineHash is { Length: > 12 } m ? m[..12] + "…" : MachineHash);
        return sb.ToString();
    }

    /// <summary>Ein Zusatz-Code samt Menge und Ablaufdatum.</summary>
    public string DescribeOption(LicenseOption option, CultureInfo? culture = null)
    {
        var c = Messages.Resolve(culture);
        // For example, an option with quantity 5 reads as its code followed by "×5"; without a
        // quantity, only the code is shown.
        var s = option.Quantity is { } quantity ? $"{option.Code} ×{quantity}" : option.Code;
        if (option.Until is not { } until)
        {
            return s;
        }

        // The option counts as expired once its date is reached by the service's current time, or
        // by the evaluation time when there is no service; both wordings get the date formatted
        // for the language by FormatIn.
        return LicenseRules.IsDateReached(until, _service?.Now ?? _evaluatedAt) ? Messages.FormatIn(c, "Value_OptionExpired", s, until) : Messages.FormatIn(c, "Value_OptionUntil", s, until);
    }

    /// <summary>
    /// Uses the German message whatever the current UI culture.
    /// </summary>
    public override string ToString() => $"{State}: {MessageDe}";
}
