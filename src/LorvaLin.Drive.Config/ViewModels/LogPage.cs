#nullable enable
using System.Windows.Input;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>
/// Protokoll und Leistungsmessung.
///
/// Jeder Windows-Benutzer hat ein eigenes SQLite-Protokoll. Die computerbezogenen Einstellungen gelten
/// für alle Benutzer dieses Rechners und werden mit Administratorrechten gespeichert.
/// </summary>
public sealed class LogPage : CatalogPage
{
    /// <summary>
    /// Machine settings apply to every user of this computer, so saving them needs administrator
    /// rights.
    /// </summary>
    public LogPage(MainViewModel main, MachineSettings m)
        : base(main, "Protokoll und Leistungsmessung", "\uE9D9",
               "Jeder Benutzer hat ein eigenes SQLite-Protokoll. Computerbezogene Einstellungen für alle " +
               "Benutzer dieses Rechners; Speichern braucht Administratorrechte.", m)
    {
        // A false result from OpenLogViewer is always reported as the tray program being missing.
        OpenLogCommand = new RelayCommand(() =>
            Message = AgentClient.OpenLogViewer()
                ? "Die Protokollansicht wird geöffnet."
                : "Das Tray-Programm (LorvaLin.Drive.UI.exe) wurde nicht gefunden.");
        DiagnosticsCommand = new AsyncCommand(Main.CreateDiagnosticsAsync);
    }

    public ICommand OpenLogCommand { get; }
    public ICommand DiagnosticsCommand { get; }
}
