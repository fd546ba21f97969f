/*
 * Runs a three-step first-run wizard that edits the same connection, drive and Teams values held
 * by MainViewModel. NextAsync moves Step from 0 to 1 to 2 and validates the current step first:
 * step 0 checks the connection only when the user can edit it, step 1 checks the chosen drive or
 * Teams letter, and step 2 saves. FinishAsync applies the choice to MainViewModel, validates the
 * whole configuration, removes an added drive again if there are problems, then saves and decides
 * from the status text whether the wizard is finished. Once it is finished, the next press raises
 * Completed.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Assistent für den ersten Start: drei Schritte.
/// 1. Begrüßung + Verbindung zu Microsoft 365 (Client-ID, Tenant-ID);
/// 2. die erste Zuordnung: ein Laufwerk, die Teams-Automatik oder „später“;
/// 3. Zusammenfassung und „Speichern und übernehmen“.
/// Die Eingaben stammen aus <see cref="MainViewModel"/> -- der Assistent bearbeitet dieselben Werte wie
/// die Seiten.
/// </summary>
public sealed class WizardViewModel : ObservableObject
{
    readonly MainViewModel _main;
    /// <summary>
    /// The current step, 0 to 2, is changed only through Step so that the properties depending on
    /// it are notified.
    /// </summary>
    int _step;
    /// <summary>
    /// Selects what step 1 creates: 0 a drive, 1 the Teams-Automatik, 2 nothing for now.
    /// </summary>
    int _choice;
    string? _teamsLetter;
    /// <summary>
    /// _busy disables Next and Check while a check or save runs; _finished is set after a
    /// successful save and makes the last button close the wizard.
    /// </summary>
    bool _busy, _finished;
    string _message = "";

    public WizardViewModel(MainViewModel main)
    {
        _main = main;
        // Letters already used by drives, Teams and OneDrive are collected, and the new drive gets
        // the last letter in SelectableLetters that is not among them, or S if none is free; e.g.
        // if the list ends with Y, Z and Z is used, Y is proposed.
        var used = main.DrivesPage.Drives.Select(d => d.Letter)
            .Concat([main.Teams.Letter.Value!, main.OneDrive.Letter.Value!])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Drive = new DriveItem
        {
            Letter = main.DrivesPage.SelectableLetters.Reverse().FirstOrDefault(l => !used.Contains(l)) ?? "S",
        };
        // The configured Teams letter is normalised, e.g. " t: " becomes "T"; if none is
        // configured, T is proposed.
        _teamsLetter = string.IsNullOrWhiteSpace(main.Teams.Letter.Value)
            ? "T" : main.Teams.Letter.Value!.Trim().TrimEnd(':').ToUpperInvariant();
        NextCommand = new AsyncCommand(NextAsync, () => !_busy);
        // Back is not offered on the first step, while busy, or once saving has finished.
        BackCommand = new RelayCommand(() => { Message = ""; Step--; }, () => Step > 0 && !_busy && !_finished);
        CheckCommand = new AsyncCommand(CheckAsync, () => !_busy);
    }

    public MainViewModel Main => _main;
    public DriveItem Drive { get; }
    public IReadOnlyList<string> Letters => _main.DrivesPage.SelectableLetters;

    public int Step
    {
        get => _step;
        private set
        {
            // Only a real change notifies the step flags, button texts and Summary that depend on
            // Step.
            if (!SetProperty(ref _step, value)) return;
            foreach (var p in new[] { nameof(IsConnectionStep), nameof(IsTargetStep), nameof(IsDoneStep),
                                      nameof(StepText), nameof(NextText), nameof(Summary) })
                OnPropertyChanged(p);
        }
    }
    public bool IsConnectionStep => Step == 0;
    public bool IsTargetStep => Step == 1;
    public bool IsDoneStep => Step == 2;
    public string StepText => $"Schritt {Step + 1} von 3";

    public bool ConnectionEditable => _main.Connection.ClientId.IsEditable || _main.Connection.TenantId.IsEditable;
    /// <summary>
    /// Checked against the client and tenant values as they are currently edited, whereas the other
    /// members here ask MainViewModel.ConnectionComplete.
    /// </summary>
    bool ConnectionComplete => ConnectionRules.IsComplete(_main.Connection.ClientId.Value, _main.Connection.TenantId.Value);
    public bool ConnectionMissingForUser => !ConnectionEditable && !_main.ConnectionComplete;
    public bool CanTestLogin => ConnectionEditable || _main.ConnectionComplete;
    public string ConnectionIntro
    {
        get
        {
            // The sentence about all users is added only in the branches where the user cannot
            // edit; the editable branch always adds its own sentence.
            var shared = _main.IsSharedHost ? " Die Verbindung gilt für alle Benutzer dieses Computers." : "";
            if (ConnectionEditable)
                return (_main.ConnectionComplete
                        ? "Die Verbindung zu Microsoft 365 ist eingerichtet. Als Administrator können Sie sie hier ändern."
                        : "Willkommen! Noch ist nichts eingerichtet. LorvaLin.Drive meldet sich über eine " +
                          "App-Registrierung Ihres Unternehmens an. Client-ID und Tenant-ID stehen in der " +
                          "App-Registrierung (BERECHTIGUNGEN.md).") +
                       " Die Verbindung ist computerbezogen und gilt für alle Benutzer dieses Computers.";
            if (!_main.ConnectionComplete)
                return "Willkommen! Die Verbindung zu Microsoft 365 richtet Ihre IT einmalig für diesen " +
                       "Computer ein. Bitte wenden Sie sich an Ihre IT." + shared +
                       " Ihre Einstellungen (Laufwerke, Teams-Automatik, OneDrive) können Sie trotzdem " +
                       "speichern; sie werden wirksam, sobald die Verbindung eingerichtet ist.";
            return "Willkommen! Die Verbindung zu Microsoft 365 ist für diesen Computer eingerichtet (" +
                   ConnectionRules.SourceText(_main.Effective.Machine) + "). Weiter mit „Weiter“." + shared;
        }
    }
    /// <summary>
    /// On the last step the button reads "Speichern und übernehmen" until the save succeeds, and
    /// "Fertig" afterwards.
    /// </summary>
    public string NextText => Step switch { 2 when _finished => "Fertig", 2 => "Speichern und übernehmen", _ => "Weiter" };

    public int Choice
    {
        get => _choice;
        set
        {
            // Changing the choice clears any validation message left over from the previous
            // choice.
            if (!SetProperty(ref _choice, value)) return;
            Message = "";
            foreach (var p in new[] { nameof(ChoiceDrive), nameof(ChoiceTeams), nameof(ChoiceLater) })
                OnPropertyChanged(p);
        }
    }
    /// <summary>
    /// These are bindings for radio buttons: setting one to true selects it, and false is ignored
    /// so that unchecking the old button does not reset Choice.
    /// </summary>
    public bool ChoiceDrive { get => Choice == 0; set { if (value) Choice = 0; } }
    public bool ChoiceTeams { get => Choice == 1; set { if (value) Choice = 1; } }
    public bool ChoiceLater { get => Choice == 2; set { if (value) Choice = 2; } }

    public bool TeamsEditable => _main.Teams.Enabled.IsEditable && _main.Teams.Letter.IsEditable;
    public string? TeamsLetter { get => _teamsLetter; set => SetProperty(ref _teamsLetter, value); }
    public IReadOnlyList<string> AllLetters => PageViewModel.AllLetters;

    public string Message { get => _message; set => SetProperty(ref _message, value); }
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand CheckCommand { get; }
    public event Action? Completed;

    public string Summary
    {
        get
        {
            var c = _main.Connection;
            var conn = new List<string> { ConnectionComplete
                ? "Verbindung: Client-ID " + c.ClientId.Value!.Trim() + ", Tenant " + c.TenantId.Value!.Trim() +
                  (c.ClientId.Changed || c.TenantId.Changed ? " (computerbezogen, gilt für alle Benutzer " +
                   "dieses Computers)" : " (eingerichtet)")
                : "Verbindung: fehlt. Die Verbindung zu Microsoft 365 richtet Ihre IT einmalig für diesen Computer ein. " +
                  "Bitte wenden Sie sich an Ihre IT. Die Laufwerke erscheinen, sobald sie eingerichtet ist." };
            conn.Add(Choice switch
            {
                0 => $"Laufwerk {Drive.Letter}: „{(Drive.DisplayName.Length > 0 ? Drive.DisplayName : "(Name aus der Bibliothek)")}“ › {Drive.Url.Trim()} ({Drive.AccessText})",
                1 => "Teams-Automatik: alle Teams des Benutzers als Laufwerk " + TeamsLetter + ":",
                _ => "Laufwerke: später auf der Seite \u201eLaufwerke\u201c bzw. \u201eTeams-Automatik\u201c einrichten",
            });
            conn.Add("Benutzerbezogene Einstellungen werden in Ihrer Benutzerkonfiguration gespeichert; der " +
                     "Agent übernimmt sie ohne Neuanmeldung.");
            return string.Join("\n", conn);
        }
    }

    internal async Task NextAsync()
    {
        Message = "";
        switch (Step)
        {
            case 0:
                // The connection is checked only if this user can edit it; a user who cannot may
                // go on without it, because user settings can still be saved.
                if (ConnectionEditable && !_main.HasConnection(out var connectionError))
                { Message = connectionError; return; }
                Step = 1;
                return;
            case 1:
                if (Choice == 0 && !ValidDrive(out var driveError)) { Message = driveError; return; }
                // A null TeamsLetter is not in AllLetters, so an empty selection is rejected as
                // well.
                if (Choice == 1 && !PageViewModel.AllLetters.Contains(TeamsLetter))
                { Message = "Bitte einen Laufwerksbuchstaben D bis Z wählen."; return; }
                Step = 2;
                return;
            default:
                // After a successful save, the same button closes the wizard through Completed.
                if (_finished) { Completed?.Invoke(); return; }
                await FinishAsync();
                return;
        }
    }

    bool ValidDrive(out string error)
    {
        var problems = new List<string>();
        // Reuses the loader's validation with slot 1 and read-write access, then removes the slot
        // prefix from its messages and replaces "Zuordnung wird übersprungen" with "bitte
        // korrigieren" so they read as instructions in the wizard.
        var mapping = ConfigurationLoader.Validate(1, Drive.Letter, Drive.Url,
            Drive.DisplayName, AccessMode.ReadWrite, "Assistent", problems);
        if (mapping is null)
        { error = string.Join(" ", problems).Replace("Laufwerksplatz 1 (Assistent): ", "", StringComparison.Ordinal).Replace("Zuordnung wird übersprungen", "bitte korrigieren", StringComparison.Ordinal); return false; }
        error = "";
        return true;
    }

    async Task CheckAsync()
    {
        // The drive is checked first; without a connection the URL cannot be resolved, so the
        // check stops with a note that saving still works.
        if (!ValidDrive(out var error)) { Message = error; return; }
        if (!_main.HasConnection(out var connectionError))
        { Message = connectionError + " Das Laufwerk lässt sich trotzdem speichern."; return; }
        Message = "Wird geprüft …";
        // _busy is set only after the early returns, and finally clears it and requeries the
        // commands so Next and Check become enabled again even after a failure.
        _busy = true;
        try
        {
            var u = await _main.Checks().CheckUrlAsync(Drive.Url, default);
            Message = $"Website: {u.SiteUrl}\nBibliothek: {u.Library} · Ordner: {u.Folder}\nVersionierung: {u.Versioning} · Eigene Schreibrechte: {u.Write}";
            // The display name is filled from the resolved library only when the user left it
            // blank.
            if (string.IsNullOrWhiteSpace(Drive.DisplayName)) Drive.DisplayName = u.Library;
        }
        catch (Exception ex) { Message = "Die URL konnte nicht aufgelöst werden: " + ex.Message; }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }

    async Task FinishAsync()
    {
        // The choice is applied to MainViewModel before Validate so that the whole configuration,
        // including the new drive, is checked; if there are problems, the drive is removed again.
        if (Choice == 0) _main.DrivesPage.Drives.Add(Drive);
        if (Choice == 1) { _main.Teams.Enabled.Value = true; _main.Teams.Letter.Value = TeamsLetter; }
        var problems = _main.Validate();
        if (problems.Count > 0)
        {
            if (Choice == 0) _main.DrivesPage.Drives.Remove(Drive);
            Message = "Bitte korrigieren:\n• " + string.Join("\n• ", problems);
            return;
        }
        _busy = true;
        Message = "Wird gespeichert …";
        try
        {
            await _main.SaveNowAsync();
            Message = _main.Status;
            // Success is read from the status text: it must contain "gespeichert" without "NICHT",
            // or start with "Keine Änderungen" (&& binds tighter than ||). Otherwise the wizard
            // stays on step 2 and the user can try again.
            _finished = _main.Status.Contains("gespeichert", StringComparison.Ordinal)
                        && !_main.Status.Contains("NICHT", StringComparison.Ordinal)
                        || _main.Status.StartsWith("Keine Änderungen", StringComparison.Ordinal);
            // NextText depends on _finished, which has no notifying setter, so the change is
            // announced here by hand.
            OnPropertyChanged(nameof(NextText));
        }
        finally { _busy = false; CommandManager.InvalidateRequerySuggested(); }
    }
}
