using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Eine Zeile der Laufwerksübersicht: Konfiguration und der Zustand beim Agenten.</summary>
public sealed record OverviewDrive(string Letter, string Name, string Kind, string Mode, string Origin, string State,
    string Backlog, string Performance, string Target, string ToolTip, PageViewModel? Page, bool IsConflict);

/// <summary>
/// Übersicht: Agent, Konto und Version, die wichtigsten Vorgaben, alle geplanten Laufwerke mit ihrem Zustand,
/// Konflikte und Hinweise. Gefüllt von <see cref="MainViewModel"/>.
/// </summary>
public sealed class OverviewPage : PageViewModel
{
    private OverviewDrive? _selected;
    private bool _agentMissing;
    private string _agentText = "";
    private string _userText = "";
    private string _versionText = "";
    private Brush _agentBrush = Brushes.Gray;

    public OverviewPage(MainViewModel main) : base(main, "Übersicht", "\uE80F")
    {
        EditCommand = new RelayCommand(() => Main.EditFromOverview(Selected!), () => Selected?.Page is not null);
        CopyReportCommand = new RelayCommand(() => Main.CopyOverviewReport(false));
        CopyReportWithAccountCommand = new RelayCommand(() => Main.CopyOverviewReport(true));
        PerformanceMonitorCommand = new RelayCommand(Main.OpenPerformanceMonitor);
    }

    public ObservableCollection<string> Warnings { get; } = [];
    public ObservableCollection<string> Header { get; } = [];
    public ObservableCollection<string> Conflicts { get; } = [];
    public ObservableCollection<OverviewDrive> Drives { get; } = [];

    public OverviewDrive? Selected { get => _selected; set => SetProperty(ref _selected, value); }

    public bool AgentMissing { get => _agentMissing; set => SetProperty(ref _agentMissing, value); }
    public string AgentText { get => _agentText; set => SetProperty(ref _agentText, value); }
    public string UserText { get => _userText; set => SetProperty(ref _userText, value); }
    public string VersionText { get => _versionText; set => SetProperty(ref _versionText, value); }
    public Brush AgentBrush { get => _agentBrush; set => SetProperty(ref _agentBrush, value); }

    /// <summary>Öffnet die Seite, auf der das gewählte Laufwerk eingerichtet ist.</summary>
    public ICommand EditCommand { get; }
    public ICommand CopyReportCommand { get; }
    public ICommand CopyReportWithAccountCommand { get; }
    public ICommand PerformanceMonitorCommand { get; }
}
