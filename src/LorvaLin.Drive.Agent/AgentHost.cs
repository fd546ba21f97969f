/*
 * Reads the license state, applies or lifts a block on new changes, and turns the state into log
 * entries, operations events and notices. Changes are reported at once, and an unchanged state is
 * repeated at most once every 24 hours. ApplyEditionLimits turns the planned drives into mount
 * jobs, using EditionDrives.Plan and the stored choice of edition drives. It keeps the result in
 * _editionPlan, which EntriesFor and EditionNoteFor read later. SetEditionWritable rewrites the
 * choice file and starts RestartAsync in the background. _licenseReportedKey and
 * _editionReportedKey stop the same state from being reported twice.
 */
using System.Security;
using System.Text.Json;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Write;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.SharePoint;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;

namespace LorvaLin.Drive.Agent;

/// <summary>
/// Der Dienstkern: lädt die Konfiguration, hält die Anmeldung offen, hängt pro Laufwerk ein virtuelles
/// Verzeichnis ein, überwacht und startet alles neu, wenn sich die Konfiguration ändert.
/// </summary>
internal sealed partial class AgentHost : IDisposable
{
    /// <summary>Meldet den Lizenzzustand einmal beim Start; später, wenn er sich ändert, und spätestens nach 24 Stunden erneut.</summary>
    private void ReportLicense(Guid? corr)
    {
        // The write block is applied before the early return below, so the lock follows the
        // license on every call, even when nothing is reported.
        var state = SafeLicense();
        ApplyLicenseWriteBlock(state, corr);
        // A pending license error is logged once and then cleared, so the next call does not
        // repeat it unless it is set again.
        if (_licenseError is not null)
        {
            _log?.Warn(LogCategory.AgentLifecycle, "Lizenz", _licenseError, correlationId: corr);
            _licenseError = null;
        }
        // Status, key problem, subject key and ignored entries form the report key; a change in
        // any of them, for example Trial to TrialGrace, counts as a change.
        var key = $"{state.Status}|{state.KeyProblem}|{state.Subject?.Key}|{string.Join(",", state.Ignored)}";
        var changed = key != _licenseReportedKey;
        // The reminder is due once more than 24 hours have passed since the last report.
        var reminder = DateTime.UtcNow - _licenseReminderUtc > TimeSpan.FromHours(24);
        // With no change and no reminder due, nothing at all is logged or notified.
        if (!changed && !reminder) return;
        // Both markers are reset on every report, so the 24 hours always count from the last
        // report, even one caused by a change.
        _licenseReportedKey = key;
        _licenseReminderUtc = DateTime.UtcNow;

        // Whether new drives are allowed picks Info or Warn here and decides whether the blocking
        // section below runs.
        var offers = LicensePermissions.AllowsNewDrives(state.Status);
        var message = $"Benutzerlizenz: {state.StatusText}. {state.Message}"
            + (state.Seats is { } seats ? $" Lizenzierte Named User: {seats}." : "");
        if (offers) _log?.Info(LogCategory.AgentLifecycle, "Lizenz", message, correlationId: corr);
        else _log?.Warn(LogCategory.AgentLifecycle, "Lizenz", message, correlationId: corr);
        // Ignored license entries are reported only on a change, not on a reminder.
        if (changed && state.Ignored.Count > 0)
            _log?.Info(LogCategory.AgentLifecycle, "Lizenz",
                "Die Lizenz enthält Angaben, die diese Version nicht kennt; sie werden ignoriert: " + string.Join(", ", state.Ignored) + ".", correlationId: corr);
        if (changed)
            Ops.Write(OperationsEvent.LicenseStatus, offers ? LogSeverity.Info : LogSeverity.Warning,
                $"{state.Status} ({state.StatusText}). {state.Message}", count: state.DaysLeft);

        // The registry settings supply the request URL and whether the Express offer is shown.
        var settings = EditionSettings.Read(_registry);
        var now = DateTimeOffset.UtcNow;
        // A non-null name means a limited edition applies; it changes the events and the notice
        // text below.
        var limitedEdition = EditionDrives.LimitedEditionName(state, now);
        if (limitedEdition is not null && changed && offers)
            Ops.Write(OperationsEvent.EditionActive, LogSeverity.Info,
                $"{limitedEdition}: {EditionDrives.LimitsText(state, now)}", count: state.DaysLeft);
        // A limited edition with an invalid license gets its own warning event, only on a change.
        if (limitedEdition is not null && changed && state.Status == LicenseStatus.Invalid)
            Ops.Write(OperationsEvent.EditionFallbackBlocked, LogSeverity.Warning,
                $"{limitedEdition}: {state.Message}", count: state.DaysLeft);

        // Warns about days for grace, expired trial, exceeded seats, or a trial with at most 7
        // days left; DaysLeft 7 qualifies, 8 does not.
        var days = state.Status is LicenseStatus.TrialGrace or LicenseStatus.TrialExpired or LicenseStatus.Exceeded
                   || (state.Status == LicenseStatus.Trial && state.DaysLeft <= 7);
        if (days)
        {
            // This notice is added on every report, reminders included; without an edition the
            // offer text and URL are appended only when OfferText returns one, while with an
            // edition the renewal URL is always added.
            Ops.Write(limitedEdition is not null ? OperationsEvent.EditionActive : OperationsEvent.LicenseExpiring,
                LogSeverity.Warning, (limitedEdition is not null ? limitedEdition + ", " : "") + state.StatusText + ": " + state.Message, count: state.DaysLeft);
            _notices.Add(NoticeKind.License,
                state.Status == LicenseStatus.Trial
                    ? "LorvaLin.Drive – Testzeitraum endet bald"
                    : state.Status == LicenseStatus.TrialExpired ? "LorvaLin.Drive – Testzeitraum abgelaufen"
                    : limitedEdition is not null ? "LorvaLin.Drive " + limitedEdition + " – Lizenz" : "LorvaLin.Drive – Lizenz",
                limitedEdition is null
                    ? state.Message + (OfferText(state, settings) is { } due ? $" {due} {settings.RequestUrl}" : "")
                    : state.Message + " Verlängern: " + settings.RequestUrl,
                correlation: corr);
        }

        // The event is written only on a change, but the notice is repeated on every report while
        // new drives are not allowed.
        if (!offers)
        {
            var permissions = LicensePermissions.For(state);
            if (changed)
                Ops.Write(OperationsEvent.LicenseBlocksNewDrives, LogSeverity.Warning,
                    $"{state.Status} ({state.StatusText}).{(permissions.NewChanges ? "" : " Neue Änderungen sind gesperrt, Lesen und Hochladen ungesendeter Inhalte nicht.")}");
            var due = OfferText(state, settings) is { } d ? " " + d + " " + settings.RequestUrl : "";
            // If changes are still allowed, the notice also carries the state message; otherwise
            // the "abgelaufen" title is used without it.
            if (permissions.NewChanges)
                _notices.Add(NoticeKind.License, "LorvaLin.Drive – Lizenz",
                    permissions.Notice + " " + state.Message + due, correlation: corr);
            else
                _notices.Add(NoticeKind.License, "LorvaLin.Drive – Lizenz abgelaufen", permissions.Notice + due, correlation: corr);
        }

        // The operations event gets the anonymized key problem, while the log and the notice get
        // the full text.
        if (state.KeyProblem is not null && changed)
        {
            Ops.Write(OperationsEvent.LicenseKeyProblem, LogSeverity.Warning, Anonymize(state.KeyProblem));
            _log?.Warn(LogCategory.AgentLifecycle, "Lizenz", state.KeyProblem, correlationId: corr);
            _notices.Add(NoticeKind.License, "LorvaLin.Drive – Lizenzschlüssel", state.KeyProblem, correlation: corr);
        }
    }

    /// <summary>
    /// Sperrt neue Änderungen, solange die Lizenz sie nicht erlaubt, und meldet jeden Wechsel der Sperre.
    /// </summary>
    private void ApplyLicenseWriteBlock(LicenseState s, Guid? corr)
    {
        // Without services nothing is stored, so the block is applied on a later call once
        // services exist.
        if (_services is null) return;
        var reason = LicensePermissions.For(s).NewChanges
            ? null
            : "Lizenz abgelaufen – Dateien können gelesen, aber nicht geändert werden. Bitte wenden Sie sich an Ihre IT.";
        // Comparing with the current value means the log line below is written only when the block
        // switches on or off.
        if (reason == _services.LicenseWriteBlock) return;
        _services.LicenseWriteBlock = reason;
        if (reason is not null) _log?.Warn(LogCategory.AgentLifecycle, "Lizenz", "Neue Änderungen sind gesperrt (" + s.StatusText + "). Die Laufwerke bleiben eingebunden und lesbar; bereits gespeicherte Änderungen werden weiter hochgeladen.", correlationId: corr);
        else _log?.Info(LogCategory.AgentLifecycle, "Lizenz", "Neue Änderungen sind wieder erlaubt (" + s.StatusText + ").", correlationId: corr);
    }

    /// <summary>Welche Einträge aus noch nicht hochgeladenen Sammelaufträgen ein eingebundenes Laufwerk noch zeigt.</summary>
    private CollectionEntryFilter? EntriesFor(string configKey)
    {
        // Without a layout there is no filter; the entry store is created once and then reused.
        if (_layout is null) return null;
        _collectionEntries ??= new CollectionEntryStore(Path.Combine(_layout.ProfileRoot, "sammel-eintraege.txt"));
        // The drive identity is matched against the edition plan without regard to case.
        var identity = LorvaLin.Drive.Core.Licensing.LicensedDrives.Identity(configKey);
        // Both delegates are evaluated when called, so they read the _editionPlan and license that
        // are current then; the withheld text falls back to "dieser Edition" when no edition name
        // is known.
        return new CollectionEntryFilter(_collectionEntries, identity,
            WithheldReason: () => _editionPlan.Any(p => p.Reason == EditionDriveReason.Automatic
                    && string.Equals(p.Drive.Identity, identity, StringComparison.OrdinalIgnoreCase))
                ? EditionDrives.EntriesWithheldText(EditionDrives.LimitedEditionName(SafeLicense(), DateTimeOffset.UtcNow) ?? "dieser Edition")
                : null,
            MayRemember: () => !_readOnly && _editionPlan.Count == 0 && LicensePermissions.For(SafeLicense()).NewDrives);
    }

    /// <summary>Die Datei mit den gewählten Laufwerken der Edition; null, solange kein Speicherort bekannt ist.</summary>
    private string? EditionChoiceFile => _layout is null ? null : Path.Combine(_layout.ProfileRoot, "edition-beschreibbar.txt");

    /// <summary>Ob eine Einstellung aus einer Richtlinie oder aus der Installation stammt.</summary>
    private static bool IsCentral(string source) => ConfigurationLoader.IsPolicy(source) || source == "Installation";

    /// <summary>
    /// Entscheidet, welche Laufwerke der Edition ein- und ob sie beschreibbar sind, meldet je Laufwerk einmal
    /// und gibt die Aufträge für die Einbindungsrunde zurück; bei einer Edition ohne Laufwerksgrenze:
    /// nur die normalen.
    /// </summary>
    private List<(string Key, Func<IMountSession> Create)> ApplyEditionLimits(List<DesiredDrive> planned, Guid? corr)
    {
        var state = SafeLicense();
        var now = DateTimeOffset.UtcNow;
        // Without a drive limit the plan and the reported key are cleared, so a later restriction
        // is reported anew, and the planned jobs pass through unchanged.
        if (!EditionDrives.Restricted(state, now))
        {
            _editionPlan = Array.Empty<EditionDriveDecision>();
            _editionReportedKey = null;
            return planned.Select(p => (p.Key, p.Create)).ToList();
        }
        // A shared host comes from the operating system rule or from the test variable set to "1".
        var shared = LoginMethodRules.IsSharedHostOperatingSystem || Environment.GetEnvironmentVariable("LORVALIN_TEST_SHARED_HOST") == "1";
        // The plan is built from the drives in planned order, and the loop below reads plan[idx]
        // as the decision for planned[idx].
        var plan = EditionDrives.Plan(planned.Select(p => p.Drive).ToList(), state, now, shared, LicensedDrives(), EditionChoice());
        _editionPlan = plan;
        ReportEditionPlan(state, plan, corr);
        var build = new List<(string, Func<IMountSession>)>();
        for (var idx = 0; idx < planned.Count; idx++)
        {
            // Unchanged keeps the normal job, ReadOnly uses the read-only key and creator, and
            // NotMounted adds nothing; with three drives and the second NotMounted, two jobs
            // remain.
            if (plan[idx].Mount == EditionMount.Unchanged) build.Add((planned[idx].Key, planned[idx].Create));
            else if (plan[idx].Mount == EditionMount.ReadOnly) build.Add((planned[idx].ReadOnlyKey, planned[idx].CreateReadOnly));
        }
        return build;
    }

    /// <summary>Die gewählten Laufwerke der Edition; fehlt die Datei oder ist sie nicht lesbar, zählt die Reihenfolge der Anlage.</summary>
    private List<string> EditionChoice()
    {
        // IO and access errors give an empty list, which leaves the creation order in force.
        try
        {
            var file = EditionChoiceFile;
            // Lines are trimmed and blank ones dropped, keeping the file's order; a missing file
            // gives an empty list.
            return file is not null && File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList() : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>
    /// Stores up to three chosen drives, one per line, and deletes the file when the choice is
    /// empty.
    /// </summary>
    private AgentResponse SetEditionWritable(string text)
    {
        // Saving is refused in a read-only session or while no profile location is known.
        if (_readOnly || EditionChoiceFile is null) return new(false, "Die Auswahl kann nur in der Sitzung gespeichert werden, in der LorvaLin.Drive schreibt.");
        // Null counts as empty; trimming also removes '\r', so "A\r\n\r\nB" gives ["A","B"], and
        // Take(3) drops any fourth line.
        var selected = (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(3).ToList();
        try
        {
            // Deleting a file that does not exist does not throw, so clearing twice is harmless.
            if (selected.Count == 0) File.Delete(EditionChoiceFile);
            else File.WriteAllLines(EditionChoiceFile, selected);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, "Die Auswahl konnte nicht gespeichert werden: " + ex.Message);
        }
        _log?.Info(LogCategory.AgentLifecycle, "Lizenz", selected.Count == 0
            ? "Laufwerke der Edition: Auswahl gelöscht, es gilt die Reihenfolge der Anlage."
            : $"Laufwerke der Edition ausgewählt ({selected.Count}).");
        // The restart runs in the background, so success is returned before it finishes and before
        // the new choice is in force.
        _ = Task.Run(() => RestartAsync("Auswahl der Laufwerke der Edition", updateEmbeddedCredentials: false));
        return new(true);
    }

    /// <summary>Meldet die eingeschränkten Laufwerke, sobald sich die Einschränkung ändert, im Ereignisprotokoll und in der Nachrichtenzentrale.</summary>
    private void ReportEditionPlan(LicenseState state, IReadOnlyList<EditionDriveDecision> plan, Guid? corr)
    {
        // Only decisions that limit a drive are kept; letter, mount and reason form the key that
        // stops a repeat report.
        var limited = plan.Where(p => p.Mount != EditionMount.Unchanged).ToList();
        var key = string.Join(";", limited.Select(p => $"{p.Drive.Letter}|{p.Mount}|{p.Reason}"));
        if (key == _editionReportedKey) return;
        _editionReportedKey = key;
        // When the limits disappear the key is reset but nothing is announced, so a later limit is
        // reported again.
        if (limited.Count == 0) return;
        var name = EditionDrives.LimitedEditionName(state, DateTimeOffset.UtcNow);
        foreach (var p in limited)
            _log?.Info(LogCategory.AgentLifecycle, "Lizenz", $"Laufwerk {p.Drive.Letter}: {(p.Mount == EditionMount.NotMounted ? "nicht eingebunden" : "nur lesend")}. {p.ReasonText}", correlationId: corr);
        var body = string.Join(", ", limited.Select(p => $"{p.Drive.Letter}: {(p.Mount == EditionMount.NotMounted ? "nicht eingebunden" : "nur lesend")} ({EditionDrives.ReasonName(p.Reason)})"));
        // The event count is the number of limited drives.
        Ops.Write(OperationsEvent.EditionDriveRestricted, LogSeverity.Warning, $"{name}: {body}. {EditionDrives.Summary(plan)}.", limited.Count);
        _notices.Add(NoticeKind.License, "LorvaLin.Drive " + name,
            EditionDrives.Summary(plan) + ". Nur lesend bzw. nicht eingebunden: " + body
            + ". Ungesendete Änderungen werden weiter hochgeladen.", correlation: corr);
    }

    /// <summary>Der Hinweis in der Laufwerksliste, wenn die Edition dieses Laufwerk nur lesend einbindet.</summary>
    private string? EditionNoteFor(string configKey)
    {
        // An empty plan means no edition limit, so no note.
        if (_editionPlan.Count == 0) return null;
        var id = LorvaLin.Drive.Core.Licensing.LicensedDrives.Identity(configKey);
        var decision = _editionPlan.FirstOrDefault(x => string.Equals(x.Drive.Identity, id, StringComparison.OrdinalIgnoreCase));
        // Only read-only drives get a note; drives that are not mounted get none.
        return decision?.Mount == EditionMount.ReadOnly ? "Nur lesend: " + decision.ReasonText : null;
    }

    /// <summary>Der zweite Hinweis in der Benachrichtigung, wenn die Express-Lizenz angeboten wird.</summary>
    private static string? OfferText(LicenseState s, EditionSettings settings)
        => settings.OfferEnabled && s.Status is LicenseStatus.Expired or LicenseStatus.TrialExpired
            ? "Testzeitraum beendet. Mit der kostenlosen Express-Lizenz arbeiten Sie mit bis zu 3 Laufwerken weiter. Express-Lizenz anfordern …"
            : null;

    /// <summary>
    /// Maps a decision to its display text: an unchanged drive is "beschreibbar" when Writable is
    /// set, otherwise "wie konfiguriert".
    /// </summary>
    private static string EditionState(EditionDriveDecision p) => p.Mount switch
    {
        EditionMount.ReadOnly => "nur lesend",
        EditionMount.NotMounted => "nicht eingebunden",
        _ => p.Writable ? "beschreibbar" : "wie konfiguriert",
    };
}
