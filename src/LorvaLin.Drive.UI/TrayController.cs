using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using H.NotifyIcon;
using LorvaLin.Drive.Ipc;
using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.UI;

/// <summary>
/// Das Infobereichssymbol: verfolgt den Status des Agenten über die Pipe, zeigt Zustand, Tooltip
/// und Hinweise und öffnet Status-, Protokoll- und Anmeldefenster.
/// </summary>
internal sealed partial class TrayController : IDisposable
{
    private const string NotRunning = "Hintergrunddienst läuft nicht";

    private readonly App _app;
    private readonly CancellationTokenSource _cts = new();
    private TaskbarIcon? _icon;
    private TrayIconGuard? _guard;
    private AgentStatus? _status;
    private long _lastNotice;
    private StatusWindow? _statusWindow;
    private LogWindow? _logWindow;
    private LoginWindow? _loginWindow;

    public TrayController(App app)
    {
        _app = app;
    }

    public void Start()
    {
        _icon = new TaskbarIcon
        {
            IconSource = TrayIcons.For(OverallState.Loading),
            ToolTipText = Product + "Verbindung zum Hintergrunddienst wird hergestellt …",
            NoLeftClickDelay = true,
        };
        // Das Menü entsteht erst beim Öffnen, damit es den neuesten Status zeigt.
        _icon.PreviewTrayContextMenuOpen += (_, _) => _icon.ContextMenu = BuildMenu(_status);
        _icon.TrayLeftMouseUp += (_, _) => ShowStatus();
        _icon.TrayBalloonTipClicked += (_, _) =>
        {
            if (_status?.State == AgentState.LoginRequired) ShowLogin();
            else ShowStatus();
        };
        _icon.ForceCreate(enablesEfficiencyMode: false);
        _guard = new TrayIconGuard(_icon);
        _ = WatchAsync();
    }

    /// <summary>Abonniert den Status des Agenten; ist er nicht erreichbar, neuer Versuch nach 3 s.</summary>
    private async Task WatchAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                await PipeSubscription.RunAsync(response =>
                    _ = _app.Dispatcher.BeginInvoke(() => { if (!_cts.IsCancellationRequested) Show(response.Status); }), _cts.Token);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
            catch (Exception)
            {
                // Agent nicht erreichbar: als „läuft nicht“ zeigen und erneut versuchen.
            }

            if (_cts.IsCancellationRequested) return;
            Show(null);
            try { await Task.Delay(3000, _cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Null, wenn der Agent nicht läuft.</summary>
    private void Show(AgentStatus? status)
    {
        if (_icon is null) return;
        _status = status;
        _icon.IconSource = TrayIcons.For(status is null ? OverallState.Error : IconState(status));
        _icon.ToolTipText = status is null ? Product + NotRunning : ToolTipFor(status);
        // Ein neu gestarteter Agent zählt seine Hinweise wieder ab 1.
        if (status is not null && status.Notices.Select(n => n.Id).DefaultIfEmpty().Max() < _lastNotice) _lastNotice = 0;
        foreach (var notice in (status?.Notices ?? []).Where(n => n.Id > _lastNotice).OrderBy(n => n.Id))
        {
            _lastNotice = notice.Id;
            _icon.ShowNotification(notice.Title, notice.Message);
        }
    }

    /// <summary>Das Kontextmenü zu einem Status, für die Dokumentation ohne Symbol.</summary>
    public ContextMenu DemoMenu(AgentStatus? status) => BuildMenu(status);

    private ContextMenu BuildMenu(AgentStatus? s)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = s is null ? NotRunning : ToolTipFor(s).Replace(Product, "", StringComparison.Ordinal), IsEnabled = false });
        if (s?.License is { } license)
        {
            if (license.LimitedEdition is not null)
                menu.Items.Add(new MenuItem { Header = $"Edition {license.LimitedEdition}: {license.EditionSummary}", IsEnabled = false });
            else if (license.Status is not ("Valid" or "Pilot"))
                menu.Items.Add(new MenuItem { Header = "Lizenz: " + license.StatusText + (license.DaysLeft is int days and > 0 ? $", noch {days} Tage" : ""), IsEnabled = false });
            if (license is { OfferText: { } offer, RequestUrl: { } url })
                menu.Items.Add(Item(offer, () => Open(url)));
        }

        if (s is { Drives.Count: > 0 })
        {
            menu.Items.Add(new Separator());
            foreach (var drive in s.Drives)
            {
                var item = Item($"{drive.Letter}: {drive.DisplayName}" + (drive.AccessMode == "LesenSchreiben" ? "" : " (nur lesen)"), () => OpenExplorer(drive.Letter + @":\"));
                item.IsEnabled = drive.IsMounted;
                menu.Items.Add(item);
            }
        }

        menu.Items.Add(new Separator());
        if (s is not null && (s.State == AgentState.LoginRequired || string.IsNullOrEmpty(s.Upn)))
            menu.Items.Add(Item("Anmelden …", ShowLogin));
        menu.Items.Add(Item("Status …", ShowStatus));
        menu.Items.Add(Item("Protokoll …", ShowLog));
        var flush = Item("Jetzt hochladen", () => _ = FlushUploadsAsync());
        flush.IsEnabled = s is { PendingUploadCount: > 0 };
        menu.Items.Add(flush);
        var reload = Item("Konfiguration neu laden", () => _ = ReloadAsync());
        reload.IsEnabled = s is not null;
        menu.Items.Add(reload);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Beenden", () => _ = ExitAsync()));
        return menu;
    }

    private static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    public void ShowStatus()
    {
        if (_statusWindow is null)
        {
            _statusWindow = new StatusWindow(this);
            _statusWindow.Closed += (_, _) => _statusWindow = null;
            _statusWindow.Show();
        }
        Bring(_statusWindow);
    }

    public void ShowLog()
    {
        if (_logWindow is null)
        {
            _logWindow = new LogWindow(() => _status?.LogDatabase ?? LogWindow.FallbackDatabasePath());
            _logWindow.Closed += (_, _) => _logWindow = null;
            _logWindow.Show();
        }
        Bring(_logWindow);
    }

    public void ShowLogFor(Guid correlationId)
    {
        ShowLog();
        _logWindow!.FilterByCorrelation(correlationId);
    }

    /// <summary>Interaktive Anmeldung mit der Verbindung aus der Konfiguration; danach soll der Agent sofort neu versuchen.</summary>
    public void ShowLogin()
    {
        if (_loginWindow is null)
        {
            var machine = new ConfigurationLoader(new WindowsRegistryReader(), null, null).Load().Machine;
            var window = new LoginWindow(machine.ClientId, machine.TenantId, machine.LoginMethod);
            window.Closed += (_, _) =>
            {
                _loginWindow = null;
                if (window.Succeeded) _ = SendAsync(AgentCommand.LoginCompleted);
            };
            _loginWindow = window;
            window.Show();
        }
        Bring(_loginWindow);
    }

    public Task FlushUploadsAsync() => CommandAsync(AgentCommand.FlushUploads, "Hochladen");

    public Task ReloadAsync() => CommandAsync(AgentCommand.ReloadConfiguration, "Neu laden der Konfiguration");

    private static async Task CommandAsync(AgentCommand command, string what)
    {
        var response = await SendAsync(command);
        if (response is not { Ok: true })
            MessageBox.Show($"{what} nicht möglich: {response?.Error ?? "Der Hintergrunddienst ist nicht erreichbar."}",
                "LorvaLin.Drive", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Meldet dem Agenten das gewollte Ende und beendet das Programm.</summary>
    private async Task ExitAsync()
    {
        await SendAsync(AgentCommand.UiExit);
        _app.Shutdown();
    }

    private static async Task<AgentResponse?> SendAsync(AgentCommand command)
    {
        try
        {
            return await PipeClient.SendAsync(command, TimeSpan.FromSeconds(10));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void Bring(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public static void OpenExplorer(string path) => Open("explorer.exe", "\"" + path + "\"");

    private static void Open(string file, string? arguments = null)
    {
        try
        {
            Process.Start(new ProcessStartInfo(file, arguments ?? "") { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _guard?.Dispose();
        _icon?.Dispose();
    }
}
