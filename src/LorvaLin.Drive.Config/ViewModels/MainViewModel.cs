/*
 * Loads the machine and user configuration layers and the effective configuration, builds a fixed
 * set of page view models from them, and polls the agent every five seconds to keep the overview
 * board, licence page and restart banner current. Edits made on the pages are turned back into
 * JSON by BuildJson, which only layers changed values on top of what was read. That JSON is
 * checked by Validate and written by SaveAsync, which then reloads everything and asks the agent
 * to reload. Load replaces every page instance, so anything holding an old page after a reload no
 * longer sees the live state. Demo mode freezes agent data and system drive letters for screenshot
 * and test runs.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows.Input;
using System.Windows.Threading;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using ELNERIA.Transfer;
using LorvaLin.Drive.Policy;
using LorvaLin.Drive.Ipc;
using Microsoft.Win32;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Central view model of the settings window. It owns the page instances, the agent status snapshot
/// and the paths for saving, exporting and importing.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Registry reader handed to the configuration loader, the licence page and every simulation.
    /// The constructor parameter lets tests supply their own.
    /// </summary>
    private readonly IRegistryReader _registry;
    private PageViewModel? _selected;
    /// <summary>
    /// Runs on the UI dispatcher, so each tick's refresh touches bound properties on the UI thread.
    /// It is stopped only by UseDemo.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private string _status = "";
    private string _banner = "";
    private bool _agentRunning;
    /// <summary>
    /// Latest status reported by the agent. Null means the agent did not answer. The overview,
    /// licence block, letter lists and restart all read this snapshot rather than querying again.
    /// </summary>
    private AgentStatus? _agent;
    /// <summary>
    /// Licence status text from the previous poll. RefreshAgentAsync compares against it so the
    /// licence page is rebuilt only on a change or while it is visible.
    /// </summary>
    private string? _lastLicenseStatus;
    /// <summary>
    /// Cached remote-check client, rebuilt by Checks whenever client ID, tenant ID or login method
    /// change. _checksKey holds the combination it was built for.
    /// </summary>
    private RemoteChecks? _checks;

    /// <summary>Handle of the parent.</summary>
    public Func<IntPtr> WindowHandle { get; set; } = () => IntPtr.Zero;

    /// <summary>
    /// The order matters here. Commands are created first, then Load builds the pages and
    /// Effective. The timer and the first status query start only afterwards, because
    /// RefreshAgentAsync and UpdateOverview read License, Overview and Effective.
    /// </summary>
    public MainViewModel(LocalConfigStore store, IRegistryReader? registry = null)
    {
        _registry = registry ?? new WindowsRegistryReader();
        Store = store;
        // Evaluated once. When false, BuildPages marks every machine setting read-only and the
        // overview and connection texts point the user to an administrator.
        CanEditMachine = AgentClient.IsElevated();
        IsSharedHost = SharedHostCheck();
        SaveCommand = new AsyncCommand(SaveAsync);
        // Reload discards unsaved edits simply by rebuilding all pages from the stored files.
        ReloadCommand = new RelayCommand(() => { Load(); Status = "Konfiguration neu eingelesen; nicht gespeicherte Änderungen wurden verworfen."; });
        ExportRegCommand = new RelayCommand(ExportReg);
        ExportJsonCommand = new RelayCommand(ExportJson);
        ExportGpoListCommand = new RelayCommand(ExportGpoList);
        // Restart is offered only while the agent answers, and Start only while it does not. Both
        // predicates read AgentRunning, which each poll updates.
        RestartAgentCommand = new AsyncCommand(RestartAgentAsync, () => AgentRunning);
        ImportJsonCommand = new RelayCommand(ImportJson);
        StartAgentCommand = new RelayCommand(StartAgent, () => !AgentRunning);
        HelpCommand = new RelayCommand(() => System.Windows.MessageBox.Show(HelpText,
            "LorvaLin.Drive Einstellungen – Hilfe", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information));

        Load();
        // The first status request fires without waiting, so the window appears before the agent
        // answers. Until the answer arrives, the overview shows the agent as not running.
        _timer.Tick += async (_, _) => await RefreshAgentAsync();
        _timer.Start();
        _ = RefreshAgentAsync();
    }
    /// <summary>
    /// Replaceable for tests. It is read once in the constructor to set IsSharedHost.
    /// </summary>
    internal static Func<bool> SharedHostCheck { get; set; } = () => LoginMethodRules.IsSharedHost;

    public LocalConfigStore Store { get; }
    /// <summary>OS-reported cache-root verdicts; replaceable for tests.</summary>
    internal static LorvaLin.Drive.Core.Storage.ICacheRootProbe CacheRootProbe { get; set; } = new LorvaLin.Drive.Core.Storage.WindowsCacheRootProbe();
    public bool CanEditMachine { get; }
    /// <summary>Whether this machine is a shared session host.</summary>
    public bool IsSharedHost { get; }

    public PageViewModel? SelectedPage
    {
        get => _selected;
        set => SetProperty(ref _selected, value);
    }

    public ICommand SaveCommand { get; }
    public ICommand ReloadCommand { get; }
    public ICommand ExportRegCommand { get; }
    public ICommand ExportJsonCommand { get; }
    public ICommand ExportGpoListCommand { get; }
    public ICommand RestartAgentCommand { get; }
    private string _restartBanner = "";
    /// <summary>
    /// The setter also raises HasRestartBanner, because that flag is derived from the text length
    /// and has no setter of its own.
    /// </summary>
    public string RestartBanner { get => _restartBanner; private set { SetProperty(ref _restartBanner, value); OnPropertyChanged(nameof(HasRestartBanner)); } }
    public bool HasRestartBanner => RestartBanner.Length > 0;
    public ICommand ImportJsonCommand { get; }
    public ICommand StartAgentCommand { get; }
    public ICommand HelpCommand { get; }

    public ObservableCollection<PageViewModel> Pages { get; } = [];

    public string Status { get => _status; set => SetProperty(ref _status, value); }
    public string Banner { get => _banner; private set { SetProperty(ref _banner, value); OnPropertyChanged(nameof(HasBanner)); } }
    public bool HasBanner => Banner.Length > 0;
    public bool AgentRunning { get => _agentRunning; private set => SetProperty(ref _agentRunning, value); }

    /// <summary>JSON as it was read from the machine layer; everything else is left alone.</summary>
    public JsonObject MachineJson { get; private set; } = new();
    public JsonObject UserJson { get; private set; } = new();
    /// <summary>
    /// Set by Load, which the constructor calls, so it is never actually null once construction has
    /// finished.
    /// </summary>
    public AgentConfiguration Effective { get; private set; } = null!;

    /// <summary>
    /// Checks the effective machine values, not the unsaved text on the connection page.
    /// HasConnection checks the page fields instead.
    /// </summary>
    public bool ConnectionComplete => ConnectionRules.IsComplete(Effective.Machine);
    /// <summary>True when nothing is configured and nothing has been touched yet.</summary>
    public bool IsFirstRun => MachineJson.Count == 0 && UserJson.Count == 0
        && Effective.Drives.Count == 0 && !Effective.Teams.Enabled && !Effective.OneDrive.Enabled
        && !Effective.SiteSearch.Enabled && Effective.Lists.Count == 0;

    /// <summary>
    /// Each page property is replaced by BuildPages on every Load; the null! initialisers only
    /// cover the time before the first build.
    /// </summary>
    public OverviewPage Overview { get; private set; } = null!;
    public ConnectionPage Connection { get; private set; } = null!;
    public LicensePage License { get; private set; } = null!;
    /// <summary>The licensing block from the agent; null while the agent is not running.</summary>
    public LicenseDto? AgentLicense => _agent?.License;
    public DrivesPage DrivesPage { get; private set; } = null!;
    public TeamsPage Teams { get; private set; } = null!;
    public SiteSearchPage SiteSearch { get; private set; } = null!;
    public ListsPage Lists { get; private set; } = null!;
    public OneDrivePage OneDrive { get; private set; } = null!;
    public CatalogPage Refresh { get; private set; } = null!;
    public CatalogPage Write { get; private set; } = null!;
    public CatalogPage Transfer { get; private set; } = null!;
    public CatalogPage Storage { get; private set; } = null!;
    public CatalogPage TerminalServer { get; private set; } = null!;
    public StuckUploadsPage Stuck { get; private set; } = null!;
    public LogPage Log { get; private set; } = null!;

    /// <summary>
    /// Runs the same validation, write and agent reload as the save command.
    /// </summary>
    public Task SaveNowAsync() => SaveAsync();

    // ------------------------------------------------------------- loading

    public void Load()
    {
        // Remembers the position of the selected page rather than the page itself, because the
        // rebuilt pages are new objects. If the fourth page was selected, index 3 is restored
        // after the rebuild. With no selection, or a page no longer in the list (IndexOf gives
        // -1), the clamp lands on the first page.
        var was = SelectedPage is null ? 0 : Pages.IndexOf(SelectedPage);
        var before = new List<string>();
        // A machine file that cannot be parsed is treated as empty so the window still opens. The
        // message is kept for the overview warnings.
        try { MachineJson = Store.ReadMachine(); }
        catch (InvalidDataException e)
        {
            MachineJson = new();
            before.Add(e.Message + " Beim Speichern wird die Datei neu geschrieben (die bisherige wird gesichert).");
        }
        // Same handling for the user layer, but without the note about rewriting, which only the
        // machine path gets.
        try { UserJson = Store.ReadUser(); }
        catch (InvalidDataException e)
        {
            UserJson = new();
            before.Add(e.Message);
        }

        // The effective configuration comes from the loader with registry access, independently of
        // the two raw layers. Policy and installation values are therefore included even when a
        // file failed to parse.
        Effective = Store.Loader(_registry).Load();
        BuildPages(Effective);

        // File read errors are listed first, followed by the loader's own warnings.
        Overview.Warnings.Clear();
        foreach (var w in before.Concat(Effective.Warnings))
            Overview.Warnings.Add(w);

        // The banner needs the new pages, because it reads the IsLocked state of their settings.
        // The overview needs the new Effective and pages as well.
        Banner = BuildBanner();
        UpdateOverview();
        // With fifteen pages the clamp range is 0 to 14, so a remembered index always maps to an
        // existing page.
        SelectedPage = Pages[Math.Clamp(was, 0, Pages.Count - 1)];
    }

    internal DemoEnvironment? Demo { get; private set; }
    /// <summary>What a screenshot/test run reports instead of the running system.</summary>
    internal sealed record DemoEnvironment(string WindowsAccount, IReadOnlyDictionary<string, string> SystemLetters);
    /// <summary>Sets an environment that does not come from the running system (screenshots, tests).
    /// Never called in a normal run.</summary>
    internal void UseDemo(AgentStatus? agent, DemoEnvironment demo)
    {
        _timer.Stop();                             // no background refresh waiting
        // Once Demo is set, RefreshAgentAsync discards what it fetches. The overview also uses the
        // demo account and demo drive letters instead of querying Windows.
        Demo = demo;
        _agent = agent;
        AgentRunning = agent is not null;
        // Unlike the periodic refresh, this always rebuilds the licence page, since the demo agent
        // replaces whatever was shown before.
        License.Refresh(agent?.License);
        _lastLicenseStatus = agent?.License?.Status;
        RestartBanner = agent?.RestartPending is { Count: > 0 } p
            ? "Wird nach Neustart des Agenten wirksam: " + string.Join(", ", p) + "."
            : "";
        UpdateOverview();
    }

    /// <summary>
    /// One poll of the agent. It updates the snapshot, the running flag, the licence page, the
    /// restart banner and then the overview.
    /// </summary>
    private async Task RefreshAgentAsync()
    {
        var agent = await AgentClient.GetStatusAsync(true);
        // The check comes after the await, so a request already in flight when UseDemo was called
        // cannot overwrite the demo state.
        if (Demo is not null) return;
        _agent = agent;
        AgentRunning = _agent is not null;
        // Rebuilding the licence page is skipped unless it is on screen or the reported status
        // text changed. An agent that stops, for example, turns the status into null and so
        // triggers one refresh.
        if (License is not null && (ReferenceEquals(SelectedPage, License) || _agent?.License?.Status != _lastLicenseStatus))
            License.Refresh(_agent?.License);
        _lastLicenseStatus = _agent?.License?.Status;
        // With pending items such as "Übertragung" and "Cache", the banner reads "Wird nach
        // Neustart des Agenten wirksam: Übertragung, Cache." An empty or missing list clears it.
        RestartBanner = _agent?.RestartPending is { Count: > 0 } pending
            ? "Wird nach Neustart des Agenten wirksam: " + string.Join(", ", pending) + "."
            : "";
        UpdateOverview();
    }

    public void StartAsAdministrator()
    {
        // The outcome is shown on the connection page, where the elevation button lives. On
        // failure, the writer's error text is shown as is.
        var (started, error) = MachineConfigWriter.StartElevatedApp();
        Connection.Message = started
            ? "Die Einstellungen sind als Administrator in einem zweiten Fenster geöffnet. Nach dem Speichern dort hier „Verwerfen“ wählen (liest die Konfiguration neu ein)."
            : error;
    }

    public void StartAgent()
    {
        Status = AgentClient.StartAgent()
            ? "Agent wird gestartet …"
            : "Der Agent (LorvaLin.Drive.Agent.exe) wurde nicht gefunden. Ist LorvaLin.Drive installiert?";
        // Gives the agent four seconds to start, then polls once. The continuation runs off the UI
        // thread, so the refresh is marshalled back through the application dispatcher.
        Task.Delay(4000).ContinueWith(_ => System.Windows.Application.Current.Dispatcher.Invoke(() => RefreshAgentAsync()));
    }

    /// <summary>
    /// Translates loader source labels into the origin column text. A bare "Richtlinie" depends on
    /// the section: OriginText("Richtlinie", false) gives "Richtlinie Computer". An empty source
    /// reads as "Standard", and any unknown label is shown unchanged.
    /// </summary>
    internal static string OriginText(string source, bool userSection) => source switch
    {
        "Richtlinie (Benutzer)" => "Richtlinie Benutzer",
        "Richtlinie (Computer)" => "Richtlinie Computer",
        "Richtlinie" => userSection ? "Richtlinie Benutzer" : "Richtlinie Computer",
        "Installation" => "Installation",
        "Benutzerkonfiguration" => "lokal (Benutzer)",
        "config.json" => "lokal (Computer)",
        "Standard" or "" => "Standard",
        _ => source
    };

    // ------------------------------------------------------------- pages

    private void BuildPages(AgentConfiguration c)
    {
        // Every Load discards the old page objects and creates new ones from the effective
        // configuration. Edits held only in the old pages are lost here.
        Pages.Clear();
        Overview = new OverviewPage(this);
        Connection = new ConnectionPage(this, c.Machine);
        License = new LicensePage(this, _registry);
        DrivesPage = new DrivesPage(this, c);
        Teams = new TeamsPage(this, c.Teams);
        SiteSearch = new SiteSearchPage(this, c.SiteSearch);
        Lists = new ListsPage(this, c.Lists);
        OneDrive = new OneDrivePage(this, c.OneDrive);
        // The description added to every computer-wide catalog page depends on whether the window
        // runs elevated.
        var forAll = CanEditMachine
            ? "Computerbezogene Einstellungen für alle Benutzer dieses Rechners (als Administrator geöffnet)."
            : "Computerbezogene Einstellungen für alle Benutzer dieses Rechners. Nur lesbar; ändern kann sie ein Administrator (Seite „Verbindung“ › „Als Administrator bearbeiten …“).";
        Refresh = new CatalogPage(this, "Aktualisierung der Zuordnungen", "\uE72C",
            "Wie oft und wann Teams-Automatik, Website-Suche und SharePoint-Listen neu ermittelt werden. " + forAll, c.Machine);
        Write = new CatalogPage(this, "Schreiben", "\uE70F", forAll, c.Machine);
        Transfer = new CatalogPage(this, "Übertragung", "\uE898",
            "Parallelität, Blockgröße und Bandbreite der Übertragung zu SharePoint. " + forAll, c.Machine);
        Storage = new CatalogPage(this, "Speicher und Cache", "\uE74E",
            "Ablage, Read-Cache, Platzgrenzen, Bremse und Massenkopie. Ort der ungesendeten Inhalte: Seite „Terminalserver“. " + forAll, c.Machine);
        TerminalServer = new CatalogPage(this, "Terminalserver", "\uE7F4",
            "Abmeldung, Ablage ungesendeter Inhalte im Profil (FSLogix) und Überlauf auf den Host. Gilt auch auf Arbeitsplatzrechnern. " + forAll, c.Machine);
        Log = new LogPage(this, c.Machine);
        Stuck = new StuckUploadsPage(this, c.Machine);

        // The order of this array is the navigation order and the index space that Load restores
        // the selection against.
        foreach (var p in new PageViewModel[] { Overview, Connection, License, DrivesPage, Teams, SiteSearch, Lists, OneDrive,
                     Refresh, Write, Transfer, Storage, TerminalServer, Stuck, Log })
            Pages.Add(p);

        // A standard user may read the machine settings but not change them.
        if (!CanEditMachine)
            foreach (var s in MachineSettings)
                s.MakeReadOnly();
    }

    /// <summary>
    /// The seven computer-wide pages whose fields feed validation, BuildJson, Apply and the
    /// restart-needed check.
    /// </summary>
    public IEnumerable<CatalogPage> CatalogPages =>
        [Refresh, Write, Transfer, Storage, TerminalServer, Stuck, Log];

    public IEnumerable<CatalogField> CatalogFields =>
        CatalogPages.SelectMany(p => p.Fields);

    /// <summary>
    /// Defines what counts as the machine layer. BuildJson writes only these settings to the
    /// machine JSON, and BuildPages locks exactly these for standard users.
    /// </summary>
    private IEnumerable<ISetting> MachineSettings =>
        Connection.Settings.Concat(CatalogFields.Select(f => f.Setting));

    /// <summary>Additional check for a setting; null when none applies.</summary>
    public static Func<object, string?>? ExtraCheck(SettingDefinition d) => d.Key switch
    {
        "BandwidthWindows" => v => { TimeWindow.ParseList(v as string, out var bad); return bad.Count == 0 ? null : string.Join(" ", bad); },
        "CacheRoot" => v => string.IsNullOrWhiteSpace(v as string)
            ? null
            : LorvaLin.Drive.Core.Storage.CacheRootCheck.SaveError(LorvaLin.Drive.Core.Storage.CacheRootCheck.Check(v as string, CacheRootProbe, false)),
        _ => null
    };

    /// <summary>
    /// Static help text shown by HelpCommand. It describes the precedence of policy, installation
    /// values, local files and defaults.
    /// </summary>
    public static string HelpText => "Diese App ist für Tests, Pilotbetrieb und Testversionen gedacht. Im Produktivbetrieb wird LorvaLin.Drive per Gruppenrichtlinie (oder Intune) konfiguriert.\n\nVorrang (höchster zuerst):\n1. Gruppenrichtlinie (HKLM\\SOFTWARE\\Policies\\dorsaria\\LorvaLin.Drive bzw. HKCU\\…). Bei Teams-Automatik, Website-Suche und OneDrive gilt: Computerrichtlinie als Standard, Benutzerrichtlinie überschreibt sie je Einstellung. Laufwerkszuordnungen und SharePoint-Listen gibt es nur als Benutzerrichtlinie; ist dort mindestens ein Platz aktiv, gelten nur die Richtlinien-Plätze.\n2. Bei der Installation hinterlegte Werte (HKLM\\SOFTWARE\\dorsaria\\LorvaLin.Drive).\n3. Lokale Konfiguration: computerbezogene Einstellungen in %ProgramData%\\LorvaLin.Drive\\config.json (nur als Administrator änderbar: Seite „Verbindung“ › „Als Administrator bearbeiten …“), benutzerbezogene Einstellungen (Laufwerke, Teams-Automatik, Website-Suche, SharePoint-Listen, OneDrive) in %APPDATA%\\LorvaLin.Drive\\config.json (ohne Administratorrechte; je Abschnitt vor config.json).\n4. Standardwerte.\n\nPer Richtlinie bzw. bei der Installation gesetzte Werte sind gesperrt und mit „Von der Organisation festgelegt“ gekennzeichnet. Die App schreibt nie in Richtlinien-Schlüssel. „Auf Standard zurücksetzen“ entfernt den Wert aus der lokalen Konfiguration; dann gilt der Standardwert. Fast alle Einstellungen wirken sofort nach „Speichern und übernehmen“; einige (z. B. Übertragung, Cache-Stammverzeichnis) erst nach einem Neustart des Agents – dafür gibt es „Agent neu starten“. Nur per Gruppenrichtlinie: „Not-Aus erlauben“. Vor jedem Speichern wird die bisherige Datei gesichert (config.json.<Datum-Uhrzeit>.bak, höchstens 5).\n\n„Als .reg exportieren“ übersetzt den aktuellen Stand in Richtlinienwerte, die den mitgelieferten ADMX-Vorlagen entsprechen; die Datei wird nicht angewendet. „GPO-Werte als Liste“ nennt dieselben Werte als Richtlinien mit Pfad im Gruppenrichtlinien-Editor.";

    /// <summary>
    /// Builds the grey banner that lists locked settings per area, using short labels. An empty
    /// result hides the banner through HasBanner.
    /// </summary>
    private string BuildBanner()
    {
        var parts = new List<string>();
        void Area(string name, IEnumerable<ISetting> settings)
        {
            // Only settings marked IsLocked are listed. For example, two locked connection
            // settings become "Verbindung: Client-ID, Tenant-ID".
            var locked = settings.Where(s => s.IsLocked).ToList();
            if (locked.Count > 0) parts.Add(name + ": " + string.Join(", ", locked.Select(s => ShortLabel(s.Label))));
        }
        Area(Connection.Title, Connection.Settings);
        // Drives and SharePoint lists are policy-managed as whole sets, so they get one fixed line
        // instead of a per-setting list.
        if (DrivesPage.IsPolicyManaged) parts.Add("Laufwerke: alle Laufwerksplätze (Benutzerrichtlinie)");
        Area("Teams-Automatik", Teams.Settings);
        Area("Website-Suche", SiteSearch.Settings);
        if (Lists.IsPolicyManaged) parts.Add("SharePoint-Listen: alle Listenplätze (Benutzerrichtlinie)");
        Area("OneDrive", OneDrive.Settings);
        foreach (var p in CatalogPages) Area(p.Title, p.Settings);
        return parts.Count == 0
            ? ""
            : "Von der Organisation festgelegt (Gruppenrichtlinie bzw. Installation, gesperrt): " + string.Join(" · ", parts) + ".";
    }

    private static string ShortLabel(string label)
    {
        // Cuts the label at the first " (". For example, "Ruhezeit (Sekunden)" becomes "Ruhezeit".
        // A label that starts with " (" gives index 0 and is kept whole.
        var i = label.IndexOf(" (", StringComparison.Ordinal);
        return i > 0 ? label[..i] : label;
    }

    private void UpdateOverview()
    {
        // Pages may not exist yet when a status answer arrives, so the board update is skipped
        // until BuildPages has run.
        if (Overview is null) return;
        var agent = _agent;
        var m = Effective.Machine;
        // A key with no recorded source is shown as coming from the defaults.
        string Origin(string key) => OriginText(m.Sources.GetValueOrDefault(key, "Standard"), false);
        // Only values fixed by computer policy or installation count as fixed here. Labels such as
        // "Richtlinie (Benutzer)" do not match this pattern.
        bool IsFixed(string key) => m.Sources.GetValueOrDefault(key) is "Richtlinie" or "Installation";
        // The agent line shows red when there is no answer and a fixed RGB colour when the state
        // is Running. Any other reported state shows goldenrod.
        Overview.AgentMissing = agent is null;
        Overview.AgentText = agent is null
            ? "Agent läuft nicht – die Seite zeigt nur die Konfiguration."
            : $"Agent läuft (Version {agent.Version}, {StateText(agent.State)}){(string.IsNullOrEmpty(agent.Message) ? "" : " – " + agent.Message)}";
        Overview.AgentBrush = agent is null
            ? System.Windows.Media.Brushes.IndianRed
            : agent.State == AgentState.Running ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 176, 60)) : System.Windows.Media.Brushes.Goldenrod;
        // In demo mode the configured account replaces the real Windows account. The Microsoft 365
        // account comes only from the agent.
        Overview.UserText = "Windows: " + (Demo?.WindowsAccount
                ?? (Environment.UserDomainName + @"\" + Environment.UserName))
            + (agent?.Upn is null ? " · Microsoft 365: (nicht angemeldet bzw. Agent läuft nicht)" : " · Microsoft 365: " + agent.Upn);
        Overview.VersionText = "Einstellungen " + ProductInfo.Version + (agent is not null ? " · Agent " + agent.Version : "");

        // Header lines appear in a fixed order: missing connection, write lock, fixed values, the
        // shared-host warning, and finally tenant and client IDs.
        var header = new List<string>();
        if (!ConnectionRules.IsComplete(m))
            header.Add(CanEditMachine
                ? "Verbindung fehlt: Client-ID und Tenant-ID auf der Seite „Verbindung“ eintragen."
                : "Verbindung fehlt. Die Verbindung zu Microsoft 365 richtet Ihre IT einmalig für diesen Computer ein. Bitte wenden Sie sich an Ihre IT.");
        if (!m.AllowWrite) header.Add("Schreiben gesperrt: alle Laufwerke nur lesbar (" + Origin("AllowWrite") + ").");
        if (IsFixed("LoginMethod"))
            header.Add($"Anmeldemethode: {LoginMethodText.DisplayName(m.LoginMethod)} ({Origin("LoginMethod")}).");
        if (LoginMethodRules.WamOnSharedHost(m.LoginMethod, LoginMethodRules.IsSharedHost))
            header.Add($"{ConnectionPage.WamWarningText} (Anmeldemethode {LoginMethodText.DisplayName(m.LoginMethod)}, {Origin("LoginMethod")}).");
        if (IsFixed("ResourceProfile"))
            header.Add($"Ressourcenprofil: {ResourceProfileValues.DisplayName(m.ResourceProfile)} ({Origin("ResourceProfile")}).");
        if (IsFixed("UploadQuietSeconds"))
            header.Add($"Ruhezeit vor dem Hochladen: {m.UploadQuietSeconds} s ({Origin("UploadQuietSeconds")}).");
        if (IsFixed("VersioningMode") && m.VersioningMode == VersioningMode.ReadOnly)
            header.Add("Bibliotheken ohne Versionierung: nur lesen (" + Origin("VersioningMode") + ").");
        if (IsFixed("PerfCountersEnabled") && !m.PerfCountersEnabled)
            header.Add("Leistungsindikatoren ausgeschaltet (" + Origin("PerfCountersEnabled") + ").");

        header.Add($"Tenant-ID: {m.TenantId ?? "(fehlt)"} ({Origin("TenantId")}) · Client-ID: {m.ClientId ?? "(fehlt)"} ({Origin("ClientId")})");
        // The bound collection is refilled only when the lines differ. A five-second poll with no
        // change therefore leaves the list and its display untouched.
        if (!header.SequenceEqual(Overview.Header))
        {
            Overview.Header.Clear();
            foreach (var h in header) Overview.Header.Add(h);
        }

        // The board shows every configured mapping, whether or not the agent has picked it up.
        var drives = new List<OverviewDrive>();
        var conflicts = new List<string>();
        // The plan lists every drive that the effective configuration would create, together with
        // the reason it would be blocked.
        var plan = DriveLetterRules.Plan(Effective);
        // Demo letters are copied into a case-insensitive dictionary so the lookup below behaves
        // like the real enumeration.
        var systemLetters = Demo is not null
            ? new Dictionary<string, string>(Demo.SystemLetters, StringComparer.OrdinalIgnoreCase)
            : LettersInUseBySystemDetailed();

        foreach (var p in plan)
        {
            // Matches a planned drive to the agent's report by letter, ignoring case, and by kind.
            // Without the kind check, a letter reused by another kind would pick up the wrong live
            // state.
            var live = agent?.Drives.FirstOrDefault(d => string.Equals(d.Letter, p.Letter, StringComparison.OrdinalIgnoreCase)
                                                         && KindMatches(d.Kind, p.Kind));
            var mounted = live?.IsMounted == true;
            string state;
            var isConflict = false;
            // Precedence: a planned block wins, then a missing agent, a missing live entry, an
            // agent error, and finally the mounted flag. An error counts as a conflict just like a
            // block.
            if (p.BlockedReason is not null) { state = "Konflikt"; isConflict = true; }
            else if (agent is null) state = "–";
            else if (live is null) state = "nicht eingebunden";
            else if (live.IsError) { state = "Fehler"; isConflict = true; }
            else state = mounted ? "eingebunden" : "nicht eingebunden";
            // A letter that Windows already uses makes an unmounted drive a conflict. For example,
            // planned E: with E: being a network drive gives state "Konflikt" and one conflict
            // line. A mounted drive is not checked.
            if (!mounted && p.BlockedReason is null && systemLetters.TryGetValue(p.Letter, out var used))
            {
                conflicts.Add($"{p.Letter}: ({p.Kind} „{p.Name}“) ist in Windows bereits belegt ({used}); das Laufwerk kann nicht eingebunden werden.");
                state = "Konflikt"; isConflict = true;
            }
            if (p.BlockedReason is not null) conflicts.Add(p.BlockedReason);

            // The computer-wide write lock overrides the per-drive mode.
            var mode = !m.AllowWrite ? "Nur lesen (Richtlinie)"
                : p.AccessMode == AccessMode.ReadOnly ? "Nur lesen" : "Lesen/Schreiben";
            // A read-only licence reports the live volume as read-only even in a read-write mapping.
            if (m.AllowWrite && live?.EditionNote is not null) mode = "Nur lesen (" + (agent?.License?.LimitedEdition ?? "Edition") + ")";
            // The agent's performance rows carry the colon ("E:"), while plan letters do not, so
            // one is appended before comparing.
            var perfRow = agent?.Performance?.Drives.FirstOrDefault(d =>
                string.Equals(d.Letter, p.Letter + ":", StringComparison.OrdinalIgnoreCase));
            // Figures appear only for mounted drives. For example, down 1.234, up 0.5 and an open
            // wait of 42.6 format as "↓1.2 ↑0.5 MB/s · 43 ms", with the decimal separator of the
            // current culture.
            var perfText = perfRow is not null && mounted
                ? $"↓{perfRow.DownMBps60:0.0} ↑{perfRow.UpMBps60:0.0} MB/s"
                + (perfRow.AvgOpenWaitMs is { } w ? $" · {w:0} ms" : "")
                : "";
            // The tooltip detail adds the cache hit ratio and, only when items are waiting, the
            // write backlog.
            var detail = perfRow is null || !mounted ? null
                : $"Leistung (Ø 60 s): Download {perfRow.DownMBps60:0.##} MB/s, Upload {perfRow.UpMBps60:0.##} MB/s"
                  + (perfRow.AvgOpenWaitMs is { } ww ? $", Wartezeit beim Öffnen {ww:0} ms" : "")
                  + (perfRow.ReadCacheHitRatio is { } h ? $", Cache-Trefferquote {h:0} %" : "")
                  + (perfRow.BacklogItems > 0 ? $", Schreibstau {perfRow.BacklogItems} ({perfRow.BacklogMB} MB, älteste {perfRow.OldestBacklogSec} s)" : "");
            // Names the page that edits this kind of drive, so the row can navigate there. Any
            // kind not listed, which here means the OneDrive drive, maps to the OneDrive page.
            var sourcePage = p.Kind switch
            {
                "Bibliothek" => (PageViewModel)DrivesPage,
                "Teams-Automatik" => Teams,
                "Website-Suche" => SiteSearch,
                "SharePoint-Liste" => Lists,
                _ => OneDrive
            };
            // Empty parts are dropped, so the tooltip holds only lines that actually have content.
            var tooltip = string.Join(Environment.NewLine, new[] { p.Target, live?.Message, p.BlockedReason, live?.EditionNote, detail }
                .Where(s => !string.IsNullOrEmpty(s)));
            // A display name reported by the agent wins. Otherwise the OneDrive row shows a fixed
            // name and all other rows show the planned name.
            var displayName = live?.DisplayName is { Length: > 0 } dn ? dn
                : p.Kind == "OneDrive" ? "OneDrive" : p.Name;
            // Backlog column: "–" without an agent, empty when the agent does not report this
            // drive, otherwise the pending upload count.
            drives.Add(new OverviewDrive(p.Letter + ":", displayName, p.Kind, mode, OriginText(p.Source, true), state,
                live is null ? (agent is null ? "–" : "") : live.PendingUploads == 0 ? "0" : live.PendingUploads.ToString(),
                perfText,
                p.Target, tooltip, sourcePage, isConflict));
        }

        // Mounted drives are grouped by web URL, ignoring case and a trailing slash. For example,
        // ".../Docs/" on E: and ".../docs" on F: give one hint naming "E: und F:".
        foreach (var g in (agent?.Drives ?? []).Where(d => d.IsMounted && !string.IsNullOrEmpty(d.WebUrl))
                     .GroupBy(d => d.WebUrl.TrimEnd('/'), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            conflicts.Add($"Hinweis: Dieselbe Bibliothek ist unter {string.Join(" und ", g.Select(d => d.Letter + ":"))} eingebunden ({g.Key}); erlaubt, beide nutzen dasselbe Journal und denselben Cache.");
        // The same duplicate check runs on the configured drives, so unmounted duplicates are
        // reported too.
        foreach (var g in Effective.Drives.GroupBy(d => d.Url.TrimEnd('/'), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            conflicts.Add($"Hinweis: Dieselbe Adresse ist mehreren Buchstaben zugeordnet ({string.Join(", ", g.Select(d => d.Letter + ":"))}); erlaubt, beide nutzen dasselbe Journal und denselben Cache.");

        // Collective drives report failed entries one by one; summarise them here.
        foreach (var ws in (agent?.Drives ?? []).Where(d => d.Kind is "Website-Suche" or "SharePoint-Liste"))
        {
            // Only failed entries that are not channels are counted for collective drives.
            var failed = ws.Teams.Count(t => !t.IsChannel && t.State == "Fehler");
            if (failed > 0)
                conflicts.Add($"Hinweis: {ws.Letter}: ({ws.Kind}) – {failed} Eintrag/Einträge nicht eingebunden (Grund im Statusfenster unter „Sammellaufwerke“ bzw. in der Vorschau der Seite „{(ws.Kind == "SharePoint-Liste" ? "SharePoint-Liste" : "Website-Suche")}“).");
        }

        // A limited edition is explained on the drives page.
        if (DrivesPage is not null)
        {
            var ed = agent?.License?.LimitedEdition;
            DrivesPage.EditionInfo = ed is null ? ""
                : string.Join(Environment.NewLine, new[] { $"{ed}: {agent!.License!.EditionSummary}." }
                    .Concat(agent.License.EditionDrives.Where(d => d.Reason is not null).Select(d => $"{d.Letter}: „{d.Name}“ in {ed} {d.State}. {d.Reason}")));
        }
        foreach (var d in (agent?.License?.EditionDrives ?? []).Where(d => d.State == "NichtEingebunden"))
            conflicts.Add($"Hinweis: {d.Letter}: „{d.Name}“ wird nicht eingebunden. {d.Reason}");

        // Same change-only refill as the header, so the list is not rebuilt on every poll.
        if (!conflicts.SequenceEqual(Overview.Conflicts))
        {
            Overview.Conflicts.Clear();
            foreach (var c in conflicts) Overview.Conflicts.Add(c);
        }
        // Rows are compared without their page reference, so only visible content decides whether
        // the board is rebuilt.
        if (drives.Select(r => r with { Page = null })
            .SequenceEqual(Overview.Drives.Select(r => r with { Page = null })))
            return;
        // The selection is carried over by drive letter. If that letter disappeared, nothing is
        // selected.
        var selected = Overview.Selected?.Letter;
        Overview.Drives.Clear();
        foreach (var d in drives) Overview.Drives.Add(d);
        Overview.Selected = Overview.Drives.FirstOrDefault(r => r.Letter == selected);
    }

    /// <summary>
    /// A planned "Bibliothek" is reported by the agent as "Zuordnung". All other kinds must match
    /// exactly.
    /// </summary>
    private static bool KindMatches(string agentKind, string plannedKind) =>
        plannedKind == "Bibliothek" ? agentKind == "Zuordnung" : agentKind == plannedKind;

    /// <summary>Drive letters already used by Windows itself (network, USB, CD, fixed).</summary>
    private static Dictionary<string, string> LettersInUseBySystemDetailed()
    {
        // Keys are the first character of each root, so "C:\" gives "C". The case-insensitive
        // comparer lets plan letters match in any case.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // If an IOException interrupts the enumeration, the dictionary holds whatever was
            // collected up to that point, possibly nothing.
            foreach (var d in DriveInfo.GetDrives())
                result[d.Name.Substring(0, 1)] = d.DriveType switch
                {
                    DriveType.Network => "Netzlaufwerk",
                    DriveType.Removable => "Wechseldatenträger, z. B. USB",
                    DriveType.CDRom => "CD/DVD",
                    DriveType.Fixed => "lokales Laufwerk",
                    _ => "belegt"
                };
        }
        catch (IOException)
        {
            // Enumeration is best effort.
        }
        return result;
    }

    /// <summary>Opens the section page of the mapping in this row.</summary>
    public void EditFromOverview(OverviewDrive row)
    {
        // Rows without a page cannot navigate and are ignored.
        if (row.Page is null) return;
        SelectedPage = row.Page;
        // On the drives page, the row whose letter plus colon matches the board letter is also
        // selected. Other pages are only opened.
        if (row.Page is DrivesPage drives)
            drives.Selected = drives.Drives.FirstOrDefault(d =>
                string.Equals(d.Letter + ":", row.Letter, StringComparison.OrdinalIgnoreCase));
        Status = $"{row.Letter} {row.Name}: wird auf der Seite „{row.Page.Title}“ bearbeitet.";
    }

    /// <summary>Builds the text report from the overview into the clipboard so it can be sent;
    /// the account is left out on request.</summary>
    public void CopyOverviewReport(bool includeAccount)
    {
        // The report mirrors the board: versions, then header, drive table, conflicts and
        // configuration warnings, in that order.
        var report = new System.Text.StringBuilder();
        report.AppendLine($"LorvaLin.Drive – Übersicht vom {DateTime.Now:dd.MM.yyyy HH:mm}");
        report.AppendLine("Einstellungen " + ProductInfo.Version
            + (_agent is not null ? $", Agent {_agent.Version} ({StateText(_agent.State)})" : ", Agent läuft nicht"));
        report.AppendLine($"Rechner: {Environment.MachineName}, Windows {Environment.OSVersion.Version}");
        if (includeAccount)
            report.AppendLine($"Windows-Konto: {Environment.UserDomainName}\\{Environment.UserName}; Microsoft 365: {_agent?.Upn ?? "(nicht angemeldet)"}");
        report.AppendLine();
        foreach (var h in Overview.Header) report.AppendLine(h);
        report.AppendLine();
        report.AppendLine("Buchstabe | Name | Art | Modus | Herkunft | Status | Rückstand | Leistung | Ziel");
        foreach (var d in Overview.Drives)
            report.AppendLine($"{d.Letter} | {d.Name} | {d.Kind} | {d.Mode} | {d.Origin} | {d.State} | {d.Backlog} | {d.Performance} | {d.Target}");
        if (Overview.Conflicts.Count > 0)
        {
            report.AppendLine();
            report.AppendLine("Konflikte und Hinweise:");
            foreach (var c in Overview.Conflicts) report.AppendLine("- " + c);
        }
        if (Overview.Warnings.Count > 0)
        {
            report.AppendLine();
            report.AppendLine("Hinweise zur Konfiguration:");
            foreach (var w in Overview.Warnings) report.AppendLine("- " + w);
        }
        var text = report.ToString();
        // Even without the account line, the Microsoft 365 account name could appear inside agent
        // messages. Every occurrence, matched case-insensitively, is replaced with a placeholder.
        if (!includeAccount)
        {
            var upn = _agent?.Upn;
            if (upn is { Length: > 0 }) text = text.Replace(upn, "<Anmeldename>", StringComparison.OrdinalIgnoreCase);
        }
        try
        {
            // The clipboard can be held by another process. That failure is reported in the status
            // line instead of propagating.
            System.Windows.Clipboard.SetText(text);
            Status = "Bericht in die Zwischenablage kopiert" + (includeAccount ? " (mit Anmeldenamen)." : " (ohne Anmeldenamen).");
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            Status = "Die Zwischenablage ist gerade belegt; bitte erneut versuchen.";
        }
    }

    /// Starts the performance monitor, puts the counter path for all LorvaLin.Drive
    /// indicators into the clipboard and points the user at the steps instead of
    /// inventing indicator names here.
    public void OpenPerformanceMonitor()
    {
        // A busy clipboard only loses the pasted path; the monitor still starts.
        try { System.Windows.Clipboard.SetText(@"\LorvaLin.Drive(*)\*"); }
        catch (System.Runtime.InteropServices.COMException) { /* clipboard busy */ }
        try
        {
            // Shell execution lets Windows resolve the program and start it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("perfmon.exe", "/sys") { UseShellExecute = true });
            Status = "Leistungsmonitor gestartet. Indikatoren hinzufügen (grünes Plus) › Strg+V fügt den Pfad der Kategorie „LorvaLin.Drive“ ein.";
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Status = "Der Leistungsmonitor konnte nicht gestartet werden: " + e.Message;
        }
    }

    /// <summary>
    /// Any state not listed, including future values, is shown as "Fehler".
    /// </summary>
    private static string StateText(AgentState s) => s switch
    {
        AgentState.Running => "aktiv",
        AgentState.Starting => "startet",
        AgentState.LoginRequired => "Anmeldung erforderlich",
        AgentState.Stopping => "wird beendet",
        _ => "Fehler"
    };

    /// Drive letters of all volumes Windows reports.
    public HashSet<string> LettersInUseBySystem()
    {
        // Demo letters replace the real volumes. Elsewhere, letters are uppercased from each root,
        // and an IOException yields an empty set.
        if (Demo is not null) return Demo.SystemLetters.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            return DriveInfo.GetDrives()
                .Select(d => d.Name.Substring(0, 1).ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return [];
        }
    }

    public HashSet<string> OwnLetters()
    {
        // Union of letters the agent reports and letters the effective configuration assigns.
        // Automatic drives count only when switched on; list letters count always.
        var letters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in _agent?.Drives ?? []) letters.Add(d.Letter);
        foreach (var d in Effective.Drives) letters.Add(d.Letter);
        if (Effective.Teams.Enabled) letters.Add(Effective.Teams.Letter);
        if (Effective.OneDrive.Enabled) letters.Add(Effective.OneDrive.Letter);
        if (Effective.SiteSearch.Enabled) letters.Add(Effective.SiteSearch.Letter);
        foreach (var l in Effective.Lists) letters.Add(l.Letter);
        return letters;
    }

    /// What already claims a letter, either configured or planned.
    public List<(string Letter, string Owner)> LetterOwners(ListInstance? exceptList = null)
    {
        // Collects (letter, owner text) pairs from the page contents, so unsaved edits are
        // included where a page is editable. Locked pages contribute the effective policy values
        // instead.
        var result = new List<(string, string)>();
        // The drive page tracks its own uniqueness while it is editable; the shared
        // settings hold these letters only once it is saved again.
        if (DrivesPage.IsEditable)
            result.AddRange(DrivesPage.Drives.Select(d => (NormalizeLetter(d.Letter), $"Laufwerk {NormalizeLetter(d.Letter)}: ({(d.DisplayName.Length > 0 ? d.DisplayName : d.Url)})")));
        else
            result.AddRange(Effective.Drives.Select(d => (d.Letter, "Laufwerk " + d.Letter + ": (Richtlinie)")));
        // A master switch switched off does not claim its letter.
        if (Teams.Enabled.Value) result.Add((NormalizeLetter(Teams.Letter.Value), "Teams-Automatik"));
        // OneDrive and Website-Suche claim their letters only when their switches are on, just
        // like Teams above.
        if (OneDrive.Enabled.Value) result.Add((NormalizeLetter(OneDrive.Letter.Value), "OneDrive-Laufwerk"));
        if (SiteSearch.Enabled.Value) result.Add((NormalizeLetter(SiteSearch.Letter.Value), "Website-Suche"));
        // exceptList keeps the list being edited from clashing with itself.
        if (Lists.IsEditable)
            result.AddRange(Lists.Instances.Where(l => !ReferenceEquals(l, exceptList)).Select(l => (NormalizeLetter(l.Letter), "SharePoint-Liste „" + l.Label + "“")));
        else
            result.AddRange(Effective.Lists.Select(l => (l.Letter, "SharePoint-Liste „" + l.Label + "“ (Richtlinie)")));
        // Duplicate letters are kept on purpose. Validate groups them to report each clash with
        // all of its owners.
        return result;
    }

    /// <summary>
    /// " e: " becomes "E". Every page letter goes through this before letters are compared.
    /// </summary>
    internal static string NormalizeLetter(string v) => v.Trim().TrimEnd(':').ToUpperInvariant();

    /// <summary>
    /// Letters only, compared case-insensitively, for pickers that need to know what is taken.
    /// </summary>
    public HashSet<string> PlannedLetters() =>
        LetterOwners().Select(o => o.Letter).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// Who plans this letter, leaving out the list being edited.
    public string PlannedLetterOwner(string letter, ListInstance? editing) =>
        LetterOwners(editing).FirstOrDefault(o => string.Equals(o.Letter, letter, StringComparison.OrdinalIgnoreCase)).Owner;

    /// Checks against Microsoft 365 need a client ID and a tenant ID.
    public bool HasConnection(out string why)
    {
        // Checks the values typed on the connection page. The message depends on whether the user
        // could fix them there or needs IT.
        why = !ConnectionRules.IsComplete(Connection.ClientId.Value, Connection.TenantId.Value)
            ? (Connection.ClientId.IsEditable || Connection.TenantId.IsEditable
                ? "Für Prüfungen gegen Microsoft 365 braucht es eine gültige Client-ID und Tenant-ID (Seite „Verbindung“)."
                : "Prüfungen gegen Microsoft 365 sind erst möglich, wenn die Verbindung eingerichtet ist. Die Verbindung zu Microsoft 365 richtet Ihre IT einmalig für diesen Computer ein. Bitte wenden Sie sich an Ihre IT.")
            : "";
        return why.Length == 0;
    }

    public RemoteChecks Checks()
    {
        // Built from the untrimmed page values. Changing any of the three fields, including
        // whitespace, therefore creates a fresh client on the next call.
        var key = Connection.ClientId.Value + "|" + Connection.TenantId.Value + "|" + Connection.LoginMethod.Value;
        // One instance per client ID, tenant ID and login method.
        if (_checks is null || _checksKey != key)
        {
            // The login method is clamped to 0–3, so an out-of-range value of 7 is used as 3.
            _checks = new RemoteChecks(Connection.ClientId.Value.Trim(), Connection.TenantId.Value.Trim(), WindowHandle,
                (LoginMethod)Math.Clamp(Connection.LoginMethod.Value, 0, 3));
            // A fallback to the browser is also reported to the agent.
            _checks.Fallback += fallback =>
            {
                // Subscribed once per client instance. Each browser fallback updates the
                // connection page and reports the event to the agent without waiting.
                Connection.Message = "Die Windows-Anmeldung (WAM) ist in dieser Sitzung nicht verfügbar; die Anmeldung läuft im Browser …";
                _ = LorvaLin.Drive.Config.Services.AgentClient.ReportLoginAsync(fallback.Text);
            };
            _checksKey = key;
        }
        return _checks;
    }
    private string _checksKey = "";

    // ------------------------------------------------------------- building the file

    /// Sets what was edited on top of the underlying layer; untouched values stay absent
    /// and keep following their origin (policy, installation or default).
    public (JsonObject Machine, JsonObject User, bool MachineEdited, bool UserEdited) BuildJson()
    {
        // Everything that is new or edited per user: unknown entries of the layer,
        // the drives section and all user-level settings.
        var user = (JsonObject)UserJson.DeepClone();
        // Only editable settings that the user changed enter the machine edits, keyed by setting
        // key. All untouched keys stay absent, so they keep following policy, installation or
        // default.
        var edited = MachineSettings.Where(s => s.IsEditable && s.Changed)
            .ToDictionary(s => s.Key, EditedValue);
        // The edits are applied to the machine JSON as it was read. The sources tell the catalog
        // where each current value came from.
        var machineJson = SettingCatalog.ApplyEdits(MachineJson, Effective.Machine.Sources, edited);
        // The machine file counts as edited as soon as one setting changed, even if the resulting
        // JSON turns out the same.
        var machineEdited = edited.Count > 0;

        var userEdited = false;
        // These three sections are written to the user layer, even though their base may come from
        // the machine file.
        foreach (var (name, page) in new (string Json, PageViewModel Page)[]
                 { ("TeamsAutomatik", Teams), ("WebsiteSuche", SiteSearch), ("OneDrive", OneDrive) })
        {
            var changed = page.Settings.Where(s => s.IsEditable && s.Changed).ToList();
            if (changed.Count == 0) continue;
            // Start from whatever this section held in either layer, so unknown keys are kept.
            var current = new JsonObject();
            // A section already in the user file wins; otherwise the machine layer's section is
            // the starting point. A deep clone keeps the machine JSON unchanged.
            var existing = user[name] ?? machineJson[name];
            if (existing?.DeepClone() is JsonObject obj) current = obj;
            // A null JSON value removes the key, so a reset setting falls back to its origin.
            foreach (var s in changed) Set(current, s.Key, s.ToJson());
            user[name] = current;
            userEdited = true;
        }

        // Drives and lists are replaced as whole arrays, and only when their pages may be edited
        // and report changes.
        if (DrivesPage.IsEditable && DrivesPage.Changed)
        {
            user["Drives"] = DrivesPage.ToJson();
            userEdited = true;
        }
        if (Lists.IsEditable && Lists.Changed)
        {
            user["SharePointListen"] = Lists.ToJson();
            userEdited = true;
        }

        return (machineJson, user, machineEdited, userEdited);
    }

    /// <summary>Value of an entry for serialization; null removes the key.</summary>
    private static object? EditedValue(ISetting s) => s switch
    {
        Setting<string> t => t.Value,
        Setting<bool> b => b.Value,
        Setting<int> n => n.Value,
        _ => null
    };

    /// <summary>
    /// Removing rather than storing null keeps the key absent, which is how untouched values are
    /// represented.
    /// </summary>
    private static void Set(JsonObject o, string key, JsonNode? value)
    {
        if (value is null) o.Remove(key);
        else o[key] = value;
    }

    // ------------------------------------------------------------- validation & simulation

    public (AgentConfiguration? Settings, List<string> Errors) Simulate()
    {
        // Nothing is built while errors remain, so callers get either a configuration or the error
        // list, never both.
        var errors = Validate();
        if (errors.Count > 0) return (null, errors);

        var (machine, user, _, _) = BuildJson();
        // The simulation merges the built layers with the registry, so policy values still
        // override the edited files.
        return (LocalConfigStore.Simulate(machine, user, _registry), errors);
    }

    /// Does not stop at the first error: all problems are reported at once.
    public List<string> Validate()
    {
        var errors = new List<string>();
        // The client ID must parse as a GUID; the tenant ID only has to be non-blank.
        if (Connection.ClientId.IsEditable && !Guid.TryParse(Connection.ClientId.Value, out _))
            errors.Add(@"Verbindung: Die Client-ID muss eine GUID sein (z. B. 11111111-2222-3333-4444-555555555555).");
        if (Connection.TenantId.IsEditable && string.IsNullOrWhiteSpace(Connection.TenantId.Value))
            errors.Add("Verbindung: Die Tenant-ID fehlt.");

        // Per-field ranges and related numbers; numeric values stay text while the user types,
        // and a wrong entry is kept rather than replaced by the default.
        foreach (var f in CatalogFields) { f.Validate(); if (f.HasError) errors.Add(f.Def.Page + ": " + f.Error); }
        var fields = CatalogFields.ToDictionary(f => f.Def.Key, f => f);
        // The relation rules look fields up by key. Unknown keys yield null.
        errors.AddRange(SettingCatalog.CheckRelations(k => fields.TryGetValue(k, out var f) ? f.Value : null)
            .Select(e => "Speicher und Cache: " + e));

        if (DrivesPage.IsEditable)
        {
            // Rows are numbered from 1, so the first row produces messages for row 1. The mode is
            // fixed to read-write because only letter, URL and name are checked here.
            var index = 0;
            foreach (var row in DrivesPage.Drives)
            {
                index++;
                var rowErrors = new List<string>();
                var probe = ConfigurationLoader.Validate(index, row.Letter, row.Url, row.DisplayName, AccessMode.ReadWrite, "Laufwerke", rowErrors);
                // The loader's wording says a mapping is skipped; in the editor it is rephrased as
                // a request to correct it.
                if (probe is null) errors.AddRange(rowErrors.Select(e => e.Replace("Zuordnung wird übersprungen", "bitte korrigieren", StringComparison.Ordinal)));
            }
        }

        if (Teams.Enabled.Value)
        {
            CheckNumber(Teams.RefreshMinutes, "Teams-Automatik", 5, 1440);
            // "e:" becomes "E" before checking it against the allowed letters.
            if (!PageViewModel.AllLetters.Contains(Teams.Letter.Value.Trim().TrimEnd(':').ToUpperInvariant()))
                errors.Add("Teams-Automatik: Laufwerksbuchstabe D bis Z wählen.");
            foreach (var (pattern, name) in new[] { (Teams.IncludePattern, "Einschluss-Muster"), (Teams.ExcludePattern, "Ausschluss-Muster") })
            {
                // Locked or empty patterns are not compiled. The 200 ms timeout only limits
                // matching, not this construction.
                if (pattern.IsLocked || string.IsNullOrWhiteSpace(pattern.Value)) continue;
                try { _ = new System.Text.RegularExpressions.Regex(pattern.Value, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromMilliseconds(200)); }
                catch (ArgumentException e) { errors.Add($"Teams-Automatik: {name} ist kein gültiger regulärer Ausdruck ({e.Message})."); }
            }
            // IDs may be separated by line breaks, semicolons or commas. Blank parts are dropped
            // and each part is trimmed before the GUID check.
            foreach (var id in Teams.ExcludedGroupIds.Value.Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!Guid.TryParse(id, out _)) errors.Add($"Teams-Automatik: „{id}“ ist keine Gruppen-ID (GUID).");
        }
        if (OneDrive.Enabled.Value && !PageViewModel.AllLetters.Contains(OneDrive.Letter.Value.Trim().TrimEnd(':').ToUpperInvariant()))
            errors.Add("OneDrive: Laufwerksbuchstabe D bis Z wählen.");
        if (SiteSearch.Enabled.Value)
        {
            CheckNumber(SiteSearch.RefreshMinutes, "Website-Suche", 5, 1440);
            CheckNumber(SiteSearch.MaxSites, "Website-Suche", 1, 1000);
            if (!PageViewModel.AllLetters.Contains(SiteSearch.Letter.Value.Trim().TrimEnd(':').ToUpperInvariant()))
                errors.Add("Website-Suche: Laufwerksbuchstabe D bis Z wählen.");
            // A value of 0 means no site type is selected.
            if (!SiteSearch.SiteTypes.IsLocked && SiteSearch.SiteTypes.Value == 0)
                errors.Add("Website-Suche: mindestens einen Websitetyp wählen.");
        }
        if (Lists.IsEditable)
        {
            var index = 0;
            foreach (var row in Lists.Instances)
            {
                var rowErrors = new List<string>();
                // The pre-increment numbers list rows from 1, matching the drive rows above.
                if (row.ToSettings(++index, rowErrors) is null)
                    errors.AddRange(rowErrors.Select(e => e.Replace("die Liste wird nicht eingebunden", "bitte korrigieren", StringComparison.Ordinal)));
            }
        }

        // Each drive letter may be claimed only once.
        foreach (var g in LetterOwners().GroupBy(l => l.Letter, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            errors.Add($"Doppelter Laufwerksbuchstabe {g.Key}: {string.Join(", ", g.Select(x => x.Owner))}.");
        return errors;

        // Locked values are skipped. Otherwise the trimmed text must be an integer within the
        // given range: " 30 " passes a 5–1440 check, while "4" fails it.
        void CheckNumber(Setting<string> s, string page, int min, int max)
        {
            if (s.IsLocked) return;
            if (!int.TryParse(s.Value.Trim(), out var n) || n < min || n > max)
                errors.Add($"{page}: „{ShortLabel(s.Label)}“ muss eine Zahl von {min} bis {max} sein.");
        }
    }

    // ------------------------------------------------------------- save

    private async Task SaveAsync()
    {
        // Nothing is written while any error remains. Every message is shown as a bullet in the
        // status line.
        var errors = Validate();
        if (errors.Count > 0)
        {
            Status = "Nicht gespeichert – bitte korrigieren:\n• " + string.Join("\n• ", errors);
            return;
        }

        var (machine, user, machineEdited, userEdited) = BuildJson();
        if (!machineEdited && !userEdited)
        {
            Status = "Keine Änderungen zu speichern.";
            return;
        }

        // Collected before writing, because the Load after saving rebuilds the fields and their
        // changed flags would be gone.
        var needsRestart = CatalogFields
            .Where(f => f.NeedsRestart && f.Setting.IsEditable && f.Setting.Changed)
            .Select(f => f.Def.Label).ToList();

        var written = new List<string>();
        if (userEdited)
        {
            // The user file is written first. If that fails, the method stops before touching the
            // machine file.
            try
            {
                Store.WriteUser(user);
                written.Add("Benutzerkonfiguration gespeichert (" + Store.UserPath + ")");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Status = "Benutzerkonfiguration konnte nicht gespeichert werden: " + e.Message;
                return;
            }
        }
        if (machineEdited)
        {
            Status = "Computerbezogene Einstellungen werden gespeichert …";
            // The machine write runs on a pool thread, since it may involve an elevated path. Only
            // the Saved result counts as success.
            var (result, detail) = await Task.Run(() => MachineConfigWriter.Write(Store, machine));
            if (result != MachineConfigWriter.Result.Saved)
            {
                // The file on disk is back to what it was; the open settings are not.
                Load();
                Status = string.Join(". ", written.Append("Computerbezogene Einstellungen NICHT gespeichert: " + detail)) + ".";
                return;
            }
            written.Add("Computerbezogene Einstellungen gespeichert (" + Store.MachinePath + ")");
        }
        // Reloading after a successful write resets all changed flags and shows what is now on
        // disk.
        Load();

        // A failed reload request is reported as an agent that is not running; the settings then
        // apply at its next start.
        if (!await AgentClient.ReloadAsync())
        {
            Status = string.Join(". ", written) + ". Der Agent läuft nicht; die Einstellungen gelten beim nächsten Start. Mit „Agent starten“ sofort starten.";
            await RefreshAgentAsync();
            return;
        }
        Status = string.Join(". ", written) + ". Agent lädt die Konfiguration neu …";
        // A few seconds are needed to unmount and to restore mappings; ask once more.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8));
        await RefreshAgentAsync();
        // Only failed or unmounted drives append their message. A drive in any other state shows
        // just its state.
        var states = _agent?.Drives.Select(d => d.Letter + ": " + d.State
            + (d.State is "Fehler" or "Nicht eingebunden" && d.Message.Length > 0 ? " (" + d.Message + ")" : "")) ?? [];
        Status = string.Join(". ", written) + ". Agent hat neu geladen. Laufwerke: "
            + string.Join(", ", states) + "."
            + (needsRestart.Count > 0
                ? " Wird nach Neustart des Agenten wirksam: " + string.Join(", ", needsRestart)
                  + " (Schaltfläche „Agent neu starten“)."
                : "");
    }

    private void ExportReg()
    {
        // Exports the simulated result, so policy values and defaults appear as they would take
        // effect.
        var (config, errors) = Simulate();
        if (config is null) { Status = "Export nicht möglich – bitte zuerst korrigieren:\n• " + string.Join("\n• ", errors); return; }

        var dialog = new SaveFileDialog
        {
            Title = "Als .reg exportieren",
            Filter = "Registrierungsdatei (*.reg)|*.reg",
            FileName = $"LorvaLin.Drive-Richtlinien-{DateTime.Now:yyyyMMdd}.reg"
        };
        if (dialog.ShowDialog() != true) return;
        ExportRegTo(dialog.FileName, config);
    }

    /// <summary>Path-taking variant for the screenshot runs.</summary>
    public void ExportRegTo(string path, AgentConfiguration config)
    {
        var warnings = new List<string>();
        try
        {
            // Written as UTF-16 with a byte order mark, the encoding that registry export files
            // use.
            System.IO.File.WriteAllText(path, RegExport.ToRegFile(config, warnings), System.Text.Encoding.Unicode);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Status = "Export nicht möglich: " + e.Message;
            return;
        }
        Status = "Richtlinienwerte exportiert nach " + path + " (HKLM- und HKCU-Teil getrennt, nicht angewendet)."
                 + (warnings.Count > 0 ? " Hinweise: " + string.Join(" ", warnings) : "");
    }

    /// <summary>Written as UTF-8 with BOM so names with German umlauts round-trip.</summary>
    private void ExportGpoList()
    {
        var (config, errors) = Simulate();
        if (config is null) { Status = "Export nicht möglich – bitte zuerst korrigieren:\n• " + string.Join("\n• ", errors); return; }
        var dialog = new SaveFileDialog
        {
            Title = "GPO-Werte als Liste exportieren",
            Filter = "Text (*.txt)|*.txt",
            FileName = $"LorvaLin.Drive-GPO-Werte-{DateTime.Now:yyyyMMdd}.txt"
        };
        if (dialog.ShowDialog() != true) return;
        // Only the computer-wide values are listed; drives and sources are covered by the .reg
        // export.
        System.IO.File.WriteAllText(dialog.FileName, SettingCatalog.GpoList(config.Machine), new System.Text.UTF8Encoding(true));
        Status = "Liste der Gruppenrichtlinien-Werte (computerbezogen) gespeichert: " + dialog.FileName
                 + ". Laufwerke und Quellen: „Als .reg exportieren“.";
    }

    /// <summary>User-initiated restart: yes/no prompt, then stop and start. Pending uploads are
    /// kept.</summary>
    private async Task RestartAgentAsync()
    {
        // Nothing happens unless the user answers yes.
        var answer = System.Windows.MessageBox.Show(
            "Der Agent wird beendet und neu gestartet. Die Laufwerke sind dabei kurz getrennt. "
            + "Bitte vorher alle Dateien auf LorvaLin-Laufwerken speichern und schließen.\n\n"
            + "Noch nicht hochgeladene Änderungen bleiben erhalten und werden nach dem Start hochgeladen.\n\n"
            + "Jetzt neu starten?",
            "LorvaLin.Drive – Agent neu starten",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
        if (answer != System.Windows.MessageBoxResult.Yes) return;

        Status = "Agent wird beendet …";
        // The last known process ID is passed when there is one. The returned text becomes the
        // status line unchanged.
        var result = await LorvaLin.Drive.Config.Services.AgentClient.RestartAgentAsync(_agent?.ProcessId);
        Status = result;
        // The agent needs a moment to start again before the next status poll can show it running.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
        await RefreshAgentAsync();
    }

    /// <summary>Movable deployment copy: all local settings except secrets and policy values.</summary>
    private void ExportJson()
    {
        // The export is built from the current page contents, so unsaved edits are included.
        var (machine, user, _, _) = BuildJson();
        var dialog = new SaveFileDialog
        {
            Title = "Konfiguration exportieren",
            Filter = "JSON (*.json)|*.json",
            FileName = $"LorvaLin.Drive-Konfiguration-{DateTime.Now:yyyyMMdd}.json"
        };
        if (dialog.ShowDialog() != true) return;
        System.IO.File.WriteAllText(dialog.FileName,
            LocalConfigStore.Serialize(ConfigExchange.Export(machine, user)));
        Status = "Lokale Konfiguration (ohne Geheimnisse, ohne Richtlinienwerte) exportiert nach " + dialog.FileName + ".";
    }

    private void ImportJson()
    {
        var dialog = new OpenFileDialog { Title = "Konfiguration importieren", Filter = "JSON (*.json)|*.json" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            // The imported layers are merged with the registry first, so the pages receive the
            // values policy would leave in effect.
            var (machine, user) = ConfigExchange.Import(System.IO.File.ReadAllText(dialog.FileName));
            var simulated = LocalConfigStore.Simulate(machine, user, _registry);
            Apply(simulated);
            Status = "Importiert aus " + dialog.FileName + ". Noch nicht gespeichert – bitte prüfen und „Speichern und übernehmen“ wählen. Per Richtlinie gesperrte Felder wurden nicht geändert.";
        }
        catch (Exception e) when (e is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            Status = "Import nicht möglich: " + e.Message;
        }
    }

    private void Apply(AgentConfiguration c)
    {
        // Temporary pages built from the imported configuration serve only as value sources. The
        // live pages keep their locks.
        var target = new PageViewModel[] { new ConnectionPage(this, c.Machine), new TeamsPage(this, c.Teams), new SiteSearchPage(this, c.SiteSearch), new OneDrivePage(this, c.OneDrive) };
        var current = new PageViewModel[] { Connection, Teams, SiteSearch, OneDrive };
        // Computer-wide catalog first, then the pages.
        foreach (var field in CatalogFields) field.SetFrom(c.Machine);
        for (var p = 0; p < target.Length; p++)
        {
            // Settings are matched by key. A key missing from the source leaves the target
            // unchanged, and locked targets are skipped.
            var src = target[p].Settings.ToDictionary(s => s.Key);
            foreach (var dst in current[p].Settings.Where(t => t.IsEditable))
            {
                if (!src.TryGetValue(dst.Key, out var from)) continue;
                CopyValue(from, dst);
            }
        }

        // Drives and lists are replaced wholesale, and only when their pages are editable. Access
        // mode 1 stands for read-only and 0 for read-write.
        if (DrivesPage.IsEditable)
        {
            DrivesPage.Drives.Clear();
            foreach (var d in c.Drives) DrivesPage.Drives.Add(new DriveItem { Letter = d.Letter, Url = d.Url, DisplayName = d.DisplayName ?? "", AccessMode = d.ReadOnly ? 1 : 0 });
        }
        if (Lists.IsEditable)
        {
            Lists.Instances.Clear();
            foreach (var l in c.Lists) Lists.Instances.Add(ListInstance.From(l));
        }
    }

    /// <summary>
    /// Copies only between settings of the same value type; any other pairing is left as it is.
    /// </summary>
    private static void CopyValue(ISetting from, ISetting to)
    {
        switch (from)
        {
            case Setting<string> s when to is Setting<string> d: d.Value = s.Value; break;
            case Setting<bool> s when to is Setting<bool> d: d.Value = s.Value; break;
            case Setting<int> s when to is Setting<int> d: d.Value = s.Value; break;
        }
    }

    public async Task CreateDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Diagnosepaket erstellen",
            Filter = "ZIP-Archiv (*.zip)|*.zip",
            FileName = $"LorvaLin.Drive-Diagnose-{Environment.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        if (dialog.ShowDialog() != true) return;
        await CreateDiagnosticsToAsync(dialog.FileName);
    }

    /// <summary>Path-taking variant for the screenshot and test runs.</summary>
    public async Task CreateDiagnosticsToAsync(string path)
    {
        // Set before the work starts, so the log page shows progress while the package is built.
        Log.Message = "Diagnosepaket wird erstellt …";
        try
        {
            // Das Paket des Admin-Kits für diesen Benutzer; es entsteht im Zielordner und erhält den gewählten Namen.
            var steps = new List<string>();
            // The cache root may contain environment variables, which are expanded first. The
            // package is created next to the chosen file and receives the user's SID.
            var zip = await Task.Run(() => LorvaLin.Drive.AdminKit.DiagnosticPackage.Create(
                LorvaLin.Drive.AdminKit.DiagnosticSources.ForThisMachine(Environment.ExpandEnvironmentVariables(Effective.Machine.CacheRoot),
                    System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value),
                Path.GetDirectoryName(Path.GetFullPath(path))!, steps.Add));
            // Moves the generated archive to the chosen name, replacing an existing file there.
            File.Move(zip, path, overwrite: true);
            var summary = "Inhalt: " + string.Join(", ", steps);
            Log.Message = "Diagnosepaket erstellt: " + path + "\n" + summary;
        }
        catch (Exception e)
        {
            // Any failure ends up as text on the log page instead of propagating.
            Log.Message = "Diagnosepaket nicht erstellt: " + e.Message;
        }
    }
}
