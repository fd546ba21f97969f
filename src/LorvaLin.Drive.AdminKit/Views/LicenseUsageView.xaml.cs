/*
 * Code-behind for a WPF view that counts distinct sign-ins to the drive app over a chosen period
 * and compares the count with the licensed seats. The constructor fills the notice texts and opens
 * the local history store unless the UI is silent. It then loads policy and saved settings into
 * the boxes and leaves the tool locked until OnLoaded has the current account confirm the notice.
 * Run and File pick a usage source (Graph or Log Analytics through delegated tokens, or a
 * downloaded portal file) and hand it, with a request built from the boxes, to a runner whose
 * result is shown, can be saved as a report and is published for a readiness check. The
 * cancellation source _cts is the busy flag: it is set only while RunAsync runs, and UpdateButtons
 * keys the buttons on it.
 */
#nullable enable
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.Sqlite;
using LorvaLin.Drive.AdminKit.LicenseUsage;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Licensing;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace LorvaLin.Drive.AdminKit.Views;

public partial class LicenseUsageView : IBusy
{
    /// <summary>
    /// Null in silent mode or when opening the store failed; every action that runs a query or
    /// writes history returns early or stays disabled while it is null.
    /// </summary>
    private readonly LicenseUsageStore? _store;
    private LicenseUsageResult? _result;
    /// <summary>
    /// Read at the start of each run; it supplies the seat count when SeatsBox holds no number, and
    /// it goes into the saved report.
    /// </summary>
    private LicenseState? _license;
    /// <summary>
    /// Path of the last saved report; reset to null by every successful run.
    /// </summary>
    private string? _saved;
    /// <summary>
    /// Non-null only while RunAsync is running; IsBusy, the Cancel button and the lock on the run
    /// buttons all follow it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stays false until the current account confirms the notice, either now or earlier according
    /// to the store; in silent mode it is set to true without asking.
    /// </summary>
    private bool _noticeConfirmed;
    /// <summary>
    /// Read once at construction; Set reads Ui.LicenseUsage directly rather than this field.
    /// </summary>
    private readonly LicenseUsageSettings _settings = Ui.LicenseUsage;

    public LicenseUsageView()
    {
        InitializeComponent();
        NoticeTitle.Text = "Mitbestimmungspflichtig – vor dem Einsatz klären!";
        NoticeText.Text = "Dieses Werkzeug wertet Anmeldedaten von Mitarbeiterinnen und Mitarbeitern aus den Entra-Anmeldeprotokollen aus. Auch wenn im Standard nur eine Anzahl angezeigt wird, ist es eine technische Einrichtung, die objektiv geeignet ist, Verhalten oder Leistung zu überwachen (§ 87 Abs. 1 Nr. 6 BetrVG; im öffentlichen Dienst entsprechende Regelungen des Personalvertretungsrechts). Setze es erst ein, wenn Betriebsrat oder Personalrat beteiligt und der Datenschutzbeauftragte eingebunden ist. Hinweis, keine Rechtsberatung.";
        DisclaimerText.Text = "Diese Zahl ist ein Orientierungswert und eine Untergrenze. Erfasst werden nur Benutzer, die sich im gewählten Zeitraum an LorvaLin.Drive angemeldet haben. Named User, die in dieser Zeit abwesend waren, etwa wegen Urlaub, Elternzeit, Krankheit oder Projektpause, fehlen in der Zählung. Die Auswertung ersetzt keine saubere Verwaltung der Named User. Maßgeblich für die Lizenzierung sind alle Personen, die LorvaLin.Drive gemäß den Lizenzbedingungen nutzen dürfen.";
        PeriodHint.Text = "Längere Zeiträume erfassen mehr Benutzer mit langen Abwesenheiten, aber nie alle. Für eine lückenlose Zählung das Werkzeug mindestens alle 30 Tage laufen lassen, am besten als geplante Aufgabe.";
        LicenseBox.Text = LicenseText();
        if (!Ui.Silent)
        {
            try { _store = new LicenseUsageStore(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SqliteException or System.Security.Cryptography.CryptographicException)
            {
                // Only access, I/O, SQLite and cryptography errors are caught and shown together
                // with the store path; any other exception leaves the constructor.
                StoreText.Text = $"Historie nicht zugänglich ({LicenseUsageStore.DefaultPath}): {ex.Message} Bitte „Als Administrator neu starten“.";
                StoreText.Visibility = Visibility.Visible;
            }
        }
        // Runs after the store attempt because the fallback values come from _store.
        LoadSettings();
        if (!_settings.Enabled)
        {
            DisabledText.Text = "Durch Richtlinie deaktiviert. Die Richtlinie „Werkzeug Lizenznutzung“ ist deaktiviert.";
            DisabledText.Visibility = Visibility.Visible;
        }
        // _noticeConfirmed is still false here, so the run buttons start disabled until OnLoaded
        // decides.
        UpdateButtons();
        Loaded += OnLoaded;
    }

    public bool IsBusy => _cts != null;
    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Builds a new service on each call with trial persistence off; callers dispose it after one
    /// query.
    /// </summary>
    private static DriveLicenseService Service() => new(new DriveLicenseOptions
    {
        PersistTrial = false,
        ConfiguredTenant = () => Ui.Machine.TenantId,
    });

    private static string LicenseText()
    {
        // Any failure except out-of-memory becomes a readable line in the license box instead of
        // stopping the view.
        try { using var service = Service(); return service.DiagnosticsSection(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return "Lizenzprüfung nicht möglich: " + ex.Message; }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing keeps the notice dialog from showing again if the view raises Loaded a
        // second time.
        Loaded -= OnLoaded;
        // In silent mode the notice counts as confirmed; without a store, or with the tool
        // disabled, it stays unconfirmed and the buttons stay locked.
        if (Ui.Silent || _store is null || !_settings.Enabled) { _noticeConfirmed = Ui.Silent; UpdateButtons(); return; }
        var account = LicenseUsageStore.CurrentAccount;
        // Confirmation is kept per account in the store, so an account sees the dialog only until
        // it has confirmed once.
        _noticeConfirmed = _store.HasConfirmedNotice(account);
        // Accepting is logged and unlocks the tool; declining leaves it locked for the life of
        // this view instance.
        if (!_noticeConfirmed && LicenseUsageDialogs.ConfirmNotice(Window.GetWindow(this)))
        {
            _store.Log(account, "Hinweis zur Mitbestimmung bestätigt", "Dialog beim ersten Start");
            _noticeConfirmed = true;
        }
        if (!_noticeConfirmed)
            ResultText.Text = "Ohne Bestätigung des Hinweises bleibt das Werkzeug gesperrt. Zum erneuten Anzeigen zur Übersicht zurück und die Kachel neu öffnen.";
        UpdateButtons();
    }

    private void LoadSettings()
    {
        var machine = Ui.Machine;
        // Each field prefers the policy value, then the value saved in the store; the tenant also
        // falls back to the machine tenant. The third argument is the policy name that locks the
        // box, which for the workspace differs from its store key.
        Set(AdminClientBox, _settings.ClientId ?? _store?.Setting("AdminKitClientId"),
            "AdminKitClientId");
        Set(AdminTenantBox, _settings.TenantId ?? _store?.Setting("AdminKitTenantId") ?? machine.TenantId,
            "AdminKitTenantId");
        Set(WorkspaceBox, _settings.WorkspaceId ?? _store?.Setting("WorkspaceId"),
            "LicenseUsageWorkspaceId");
        // Not policy-locked; it falls back to the machine's client ID, and Settings_Click saves
        // null when the box equals that default, so a later policy change still takes effect.
        DriveAppBox.Text = _store?.Setting("DriveAppId") ?? machine.ClientId ?? "";
        DriveAppBox.ToolTip = $"Standard: Client-ID aus der Richtlinie „App-Registrierung“ von LorvaLin.Drive ({machine.ClientId ?? "nicht gesetzt"}). Manuell änderbar.";
        SeatsBox.Text = _store?.Setting("Seats") ?? "";
        // The presets come first and "frei" last, so an index equal to PresetDays.Count means a
        // free value. With presets 30 and 90 and a default of 60, IndexOf gives -1, index 2
        // ("frei") is selected, and DaysBox shows 60 and stays editable.
        PeriodBox.ItemsSource = LicenseUsageSettings.PresetDays.Select(d => $"{d} Tage").Append("frei").ToList();
        var days = _settings.DefaultPeriodDays;
        var preset = LicenseUsageSettings.PresetDays.ToList().IndexOf(days);
        PeriodBox.SelectedIndex = preset >= 0 ? preset : LicenseUsageSettings.PresetDays.Count;
        DaysBox.Text = days.ToString(CultureInfo.InvariantCulture);
        DaysBox.IsEnabled = preset < 0;
        // Die Namensanzeige gibt es nur, wenn die Richtlinie sie zulässt. Ohne die
        // Berechtigung gibt es keine Schaltfläche.
        if (_settings.NamesAllowed)
        {
            NamesButton.Visibility = Visibility.Visible;
            NamesHint.Text = "Nur nach zweifacher Bestätigung; Namen werden nie gespeichert, jede Anzeige wird ohne Namen protokolliert.";
        }
        else
        {
            NamesButton.Visibility = Visibility.Collapsed;
            NamesHint.Text = _settings.NamesDisabledByPolicy
                ? "Durch Richtlinie deaktiviert."
                : "Durch Richtlinie deaktiviert (Standard): Die Richtlinie „Lizenznutzung: Namensanzeige zulassen“ ist nicht gesetzt.";
        }
        // The source sentence follows the same GUID test as OnlineSource: a GUID in the workspace
        // box means Log Analytics, otherwise Graph.
        var policy = new System.Collections.Generic.List<string>();
        if (_settings.Locked.Count > 0) policy.Add("Durch Richtlinie festgelegte Werte sind gesperrt.");
        policy.Add($"Aufbewahrung der Historie: {_settings.RetentionMonths} Monate{(_settings.IsLocked("LicenseUsageRetentionMonths") ? " (Richtlinie)" : " (Standard)")}.");
        policy.Add(LicenseUsageSettings.IsGuid(WorkspaceBox.Text)
            ? "Quelle: Log Analytics."
            : "Quelle: Microsoft Graph (reicht 30 Tage zurück; längere Zeiträume aus der eigenen Historie).");
        PolicyText.Text = string.Join(" ", policy);
    }

    /// <summary>
    /// Only ever disables a box; a later call never re-enables it.
    /// </summary>
    private static void Set(Wpf.Ui.Controls.TextBox box, string? value, string policyValue)
    {
        box.Text = value ?? "";
        // Steuert die Richtlinie das Feld, ist es gesperrt.
        if (Ui.LicenseUsage.IsLocked(policyValue))
        {
            box.IsEnabled = false;
            box.ToolTip = "Durch Richtlinie festgelegt";
        }
    }

    private void Period_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Guards against the handler running before DaysBox is assigned.
        if (DaysBox is null) return;
        // A preset index copies its days into DaysBox and locks the box; "frei" or no selection
        // unlocks it and keeps the previous value.
        if (PeriodBox.SelectedIndex >= 0 && PeriodBox.SelectedIndex < LicenseUsageSettings.PresetDays.Count)
        {
            DaysBox.Text = LicenseUsageSettings.PresetDays[PeriodBox.SelectedIndex].ToString(CultureInfo.InvariantCulture);
            DaysBox.IsEnabled = false;
        }
        else DaysBox.IsEnabled = true;
    }

    /// <summary>
    /// Checks run in order and stop at the first problem, so only one message appears. Empty ID
    /// fields pass here and are caught later by OnlineSource; days must lie in 1 to 365; seats may
    /// be empty but otherwise must be a non-negative integer.
    /// </summary>
    private bool Validate(out string problem)
    {
        problem = "";
        if (!string.IsNullOrWhiteSpace(AdminClientBox.Text) && !LicenseUsageSettings.IsGuid(AdminClientBox.Text))
            problem = "Die Client-ID des Admin-Kits ist keine GUID.";
        else if (!string.IsNullOrWhiteSpace(DriveAppBox.Text) && !LicenseUsageSettings.IsGuid(DriveAppBox.Text))
            problem = "Die Client-ID von LorvaLin.Drive ist keine GUID.";
        else if (!string.IsNullOrWhiteSpace(WorkspaceBox.Text) && !LicenseUsageSettings.IsGuid(WorkspaceBox.Text))
            problem = "Die Workspace-ID ist keine GUID.";
        else if (LicenseUsageSettings.SameAsDriveApp(AdminClientBox.Text, DriveAppBox.Text, Ui.Machine.ClientId))
            problem = "Die Client-ID des Admin-Kits ist dieselbe wie die von LorvaLin.Drive. Die App-Registrierung von " +
                      "LorvaLin.Drive darf keine Berechtigungen für die Anmeldeprotokolle bekommen; bitte eine eigene " +
                      "Registrierung für das Admin-Kit anlegen.";
        else if (!int.TryParse(DaysBox.Text, out var days) || days is < 1 or > 365)
            problem = "Zeitraum: 1 bis 365 Tage.";
        else if (!string.IsNullOrWhiteSpace(SeatsBox.Text) && (!int.TryParse(SeatsBox.Text, out var seats) || seats < 0))
            problem = "Lizenzierte Named User: eine ganze Zahl.";
        // True only when no branch set a message.
        return problem.Length == 0;
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled without a store; this guard returns silently.
        if (_store is null) return;
        if (!Validate(out var problem)) { ResultText.Text = problem; return; }
        // Locked fields are not written, so policy values are not copied into the local store.
        if (!_settings.IsLocked("AdminKitClientId")) _store.SetSetting("AdminKitClientId", AdminClientBox.Text);
        if (!_settings.IsLocked("AdminKitTenantId")) _store.SetSetting("AdminKitTenantId", AdminTenantBox.Text);
        if (!_settings.IsLocked("LicenseUsageWorkspaceId")) _store.SetSetting("WorkspaceId", WorkspaceBox.Text);
        _store.SetSetting("DriveAppId", DriveAppBox.Text == (Ui.Machine.ClientId ?? "") ? null : DriveAppBox.Text);
        // Saved as typed; validation allows an empty value.
        _store.SetSetting("Seats", SeatsBox.Text);
        _store.Log(LicenseUsageStore.CurrentAccount, "Einstellung geändert", "Einstellungen der Oberfläche gespeichert");
        ResultText.Text = "Einstellungen gespeichert (gelten auch für die geplante Aufgabe auf diesem Computer).";
        // Reloading shows the stored values and refreshes the source sentence in PolicyText.
        LoadSettings();
    }

    private void UpdateButtons()
    {
        // Der Hinweis zur Mitbestimmung muss bestätigt sein, bevor das Werkzeug nutzbar
        // ist.
        var enabled = _settings.Enabled && _noticeConfirmed && _store is not null && _cts is null;
        // Run, file and settings need the tool enabled by policy, the notice confirmed, an open
        // store and no run in progress.
        RunButton.IsEnabled = FileButton.IsEnabled = SettingsButton.IsEnabled = enabled;
        NamesButton.IsEnabled = enabled && _settings.NamesAllowed;
        CancelButton.IsEnabled = _cts is not null;
        // A result from an earlier run stays savable after a later run fails.
        SaveButton.IsEnabled = _result is not null && _cts is null;
    }

    /// <summary>
    /// Relies on Validate having passed, because int.Parse throws on a non-number. Empty seats fall
    /// back to the license's seat count; an empty tenant falls back to the machine tenant.
    /// </summary>
    private LicenseUsageRequest Request() => new()
    {
        DriveAppId = DriveAppBox.Text.Trim(),
        Days = int.Parse(DaysBox.Text, CultureInfo.InvariantCulture),
        Seats = int.TryParse(SeatsBox.Text, out var seats) ? seats : _license?.Seats,
        TenantId = string.IsNullOrWhiteSpace(AdminTenantBox.Text) ? Ui.Machine.TenantId : AdminTenantBox.Text.Trim(),
        Account = LicenseUsageStore.CurrentAccount,
    };

    /// <summary>
    /// Writes a message and returns null when client or tenant is missing, which is where the empty
    /// IDs that Validate let through are stopped.
    /// </summary>
    private IUsageSource? OnlineSource()
    {
        if (!LicenseUsageSettings.IsGuid(AdminClientBox.Text) || string.IsNullOrWhiteSpace(AdminTenantBox.Text))
        {
            ResultText.Text = "Die App-Registrierung des Admin-Kits ist nicht eingestellt (Client-ID und Tenant-ID). Sie ist " +
                              "eine eigene Registrierung, nicht die von LorvaLin.Drive; Anleitung im Admin-Kit-Handbuch, " +
                              "Abschnitt „Lizenznutzung“.";
            return null;
        }
        var tokens = new DelegatedTokenProvider(AdminClientBox.Text.Trim(), AdminTenantBox.Text.Trim(), true);
        return LicenseUsageSettings.IsGuid(WorkspaceBox.Text)
            ? new LogAnalyticsUsageSource(tokens, WorkspaceBox.Text.Trim())
            : new GraphUsageSource(tokens);
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate(out var problem)) { ResultText.Text = problem; return; }
        // A null source means OnlineSource has already written the message.
        if (OnlineSource() is { } source) await RunAsync(source, "interaktiv (delegiert)");
    }

    private async void File_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate(out var problem)) { ResultText.Text = problem; return; }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Download der Anmeldeprotokolle (Entra-Portal)",
            Filter = "Anmeldeprotokolle (*.csv;*.json)|*.csv;*.json",
        };
        // Cancelling the file dialog does nothing.
        if (dialog.ShowDialog() == true)
            await RunAsync(new PortalFileUsageSource(dialog.FileName), "Datei");
    }

    private async Task RunAsync(IUsageSource source, string mode)
    {
        if (_store is null) return;
        // Setting _cts before UpdateButtons locks the run buttons and enables Cancel for the whole
        // run.
        _cts = new CancellationTokenSource();
        UpdateButtons();
        Progress.Visibility = Visibility.Visible;
        ResultText.Text = "Wird ermittelt …";
        try
        {
            // Messages passed to the second delegate end up in ResultText.
            await Ui.Run(async () =>
            {
                // I/O, access or invalid-state errors leave _license null, so Request uses only
                // SeatsBox and the report carries no license data.
                try { using var service = Service(); _license = service.Current(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { _license = null; }
                // Each report updates the status line and appends a timestamped line to the log.
                var progress = new Progress<UsageProgress>(p =>
                {
                    ResultText.Text = p.Message;
                    LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {p.Message}\n");
                });
                // Request() reads the boxes at this moment, after the calling handler validated
                // them.
                var run = await new LicenseUsageRunner(_store, _settings).RunAsync(source, Request(), mode, progress, _cts.Token);
                // On failure the previous _result stays displayed and savable.
                if (!run.Ok)
                {
                    ResultText.Text = run.Error ?? "Unbekannter Fehler.";
                    LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {run.Error}\n");
                    Ui.Error(run.Error ?? "Unbekannter Fehler.");
                    return;
                }
                // The new result has not been saved yet.
                _saved = null;
                ShowResult(run.Result!);
                // Für den Bereitschaftscheck, nicht für die Anzeige; ohne Administratorrechte
                // kann das Ergebnis nicht gespeichert werden.
                if (!LicenseUsageRunner.Publish(run.Result!, AdminOps.Log))
                    LogBox.AppendText("Ergebnis nicht für den Bereitschaftscheck gespeichert (Administratorrechte nötig).\n");
            }, msg => ResultText.Text = msg);
        }
        finally
        {
            // The finally block also runs on cancellation or exceptions, so the busy state is
            // cleared and the buttons are restored.
            _cts.Dispose();
            _cts = null;
            Progress.Visibility = Visibility.Collapsed;
            UpdateButtons();
        }
    }

    internal void ShowResult(LicenseUsageResult r)
    {
        // Storing the result lets UpdateButtons enable Save.
        _result = r;
        HeadlineText.Text = r.Headline;
        ComparisonText.Text = (r.Seats is { } s ? $"Lizenzierte Named User: {s}. " : "") + r.ComparisonText;
        // Red only when usage is above the seats; otherwise the theme brush, or black when that
        // resource is missing.
        ComparisonText.Foreground = r.Comparison == SeatComparison.Above
            ? new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28))
            : (System.Windows.Media.Brush)FindResourceOrDefault("TextFillColorPrimaryBrush");
        DetailsText.Text = $"Quelle: {r.Source}; Modus: {r.Mode}. Zeitraum: {r.FromUtc.ToLocalTime():dd.MM.yyyy} bis {r.QueriedAtUtc.ToLocalTime():dd.MM.yyyy}. Abgefragt: {r.QueriedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}.";
        CoverageText.Text = r.CoverageHints.Count == 0 ? "" : string.Join(" ", r.CoverageHints);
        // Zero records read produces a hint that the drive app's client ID is counted, not the
        // admin kit's; otherwise the status line is cleared.
        ResultText.Text = r.RecordsRead == 0
            ? "Keine erfolgreichen Anmeldungen dieser App im Zeitraum gefunden. Stimmt die Client-ID? Gezählt wird die " +
              "Client-ID von LorvaLin.Drive (Richtlinie „App-Registrierung“), nicht die des Admin-Kits."
            : "";
        UpdateButtons();
    }

    private object FindResourceOrDefault(string key) =>
        TryFindResource(key) ?? System.Windows.Media.Brushes.Black;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_result is null) return;
        try
        {
            // The report uses the license state read at run time, or none if that read failed; the
            // file name carries the local time to the second.
            _saved = LicenseUsageReport.Build(_result, _license).Save(Ui.ReportDirectory, $"auswertung-lizenznutzung-{DateTime.Now:yyyyMMdd-HHmmss}");
            ResultText.Text = "Auswertung gespeichert: " + _saved;
            Ui.Open(_saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Ui.Error(ex.Message); }
    }

    /// <summary>
    /// Only signals the token; RunAsync's finally block resets the state once the runner returns.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private async void Names_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here although the button is hidden when names are not allowed.
        if (_store is null || !_settings.NamesAllowed) return;
        if (!Validate(out var problem)) { ResultText.Text = problem; return; }
        var source = OnlineSource();
        if (source is null) return;
        var owner = Window.GetWindow(this);
        var runner = new LicenseUsageRunner(_store, _settings);
        var account = LicenseUsageStore.CurrentAccount;
        NamesResult? names = null;
        var failed = false;
        // No cancellation token and no _cts: the Cancel button does not reach this query, and
        // IsBusy stays false while it runs.
        await Ui.Run(async () =>
        {
            // Both confirmation dialogs are handed to the runner as delegates; a null result with
            // no error means a confirmation was declined before anything was queried.
            names = await runner.ShowNamesAsync(source, Request(),
                () => LicenseUsageDialogs.ConfirmNamesFirst(owner),
                () => LicenseUsageDialogs.ConfirmNamesSecond(owner), CancellationToken.None);
        }, msg => { failed = true; ResultText.Text = msg; });
        // failed separates an error already shown from a declined confirmation.
        if (names is null)
        {
            if (!failed) ResultText.Text = "Namensanzeige abgebrochen; es wurde nichts abgefragt.";
            return;
        }
        LicenseUsageDialogs.ShowNames(owner, names, runner, account);
        // Nach dem Schließen des Dialogs die Namen nicht länger halten.
        names = null;
    }
}
