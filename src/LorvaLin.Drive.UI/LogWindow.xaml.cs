/*
 * Reads the log database, with filters, into a grid. Each search builds a LogFilter from the
 * filter controls and queries the path that the delegate returns at that moment. It keeps the
 * result in _current and turns it into Row records for display. Selecting a row shows every
 * non-empty field of its entry, and double-clicking narrows the log to that entry's correlation
 * ID. Export writes the last query result, not a fresh query.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Logging;
using LorvaLin.Drive.Policy;
using Microsoft.Win32;

namespace LorvaLin.Drive.UI;

/// <summary>
/// Protokollfenster: filtert und sucht im SQLite-Protokoll, exportiert und
/// verknüpft verwandte Einträge über die Korrelations-ID.
/// </summary>
public partial class LogWindow
{
    /// <summary>
    /// Called again on every search, so the path is resolved per query and not fixed when the
    /// window is created.
    /// </summary>
    private readonly Func<string> _databasePath;
    /// <summary>
    /// Holds the last successful query result, so export writes exactly these entries even if the
    /// filter controls have changed since that search.
    /// </summary>
    private List<LogEntry> _current = new();

    public LogWindow(Func<string> databasePath)
    {
        _databasePath = databasePath;
        InitializeComponent();

        // The leading "Alle" entry carries null, which leaves the category unfiltered, and index 0
        // selects it.
        CategoryFilter.ItemsSource = new[] { new Option<LogCategory?>("Alle", null) }
            .Concat(Enum.GetValues<LogCategory>().Select(c => new Option<LogCategory?>(LogQuery.CategoryName(c), c)))
            .ToList();
        CategoryFilter.SelectedIndex = 0;
        // This list has no "all" entry, so index 1 picks the second enum value as the default
        // minimum severity, while index 0 is the lowest one.
        SeverityFilter.ItemsSource = Enum.GetValues<LogSeverity>()
            .Select(s => new Option<LogSeverity?>(LogQuery.SeverityName(s), s)).ToList();
        SeverityFilter.SelectedIndex = 1;
        FromDate.SelectedDate = DateTime.Today.AddDays(-1);
        // The first search waits for Loaded, so it runs once the window has been loaded.
        Loaded += (_, _) => Search();
    }

    /// <summary>Der im Fuß angezeigte Pfad; ohne Angabe wird der Datenbankpfad gezeigt.</summary>
    internal string? ShownPath { get; init; }

    /// <summary>Der Protokollpfad, wie er sich aus der Konfiguration ergibt.</summary>
    public static string FallbackDatabasePath()
    {
        // Loads the configuration anew on each call and builds the log database path for the
        // current user's SID.
        var configuration = new ConfigurationLoader(new WindowsRegistryReader(), null, null).Load();
        return new UserPaths(configuration.Machine.CacheRoot, configuration.Machine.BackupRoot, UserPaths.CurrentSid()).LogDatabase;
    }

    public void FilterByCorrelation(Guid id)
    {
        // Reset clears the path, category and end-date filters, and the next lines then override
        // its start date and severity.
        Reset();
        // eine ID ist anders als Datum, Pfad und Schwere genau ein Vorgang; jeder andere Filter
        // versteckt nur Treffer, die ohnehin nichts mit ihm zu tun haben
        FromDate.SelectedDate = null;
        SeverityFilter.SelectedIndex = 0;
        CorrelationFilter.Text = id.ToString("D");
        Search();
    }

    private void Search()
    {
        Guid? correlation = null;
        // An empty or whitespace-only text means no correlation filter, while an invalid GUID
        // stops the search and leaves the grid and _current unchanged.
        if (!string.IsNullOrWhiteSpace(CorrelationFilter.Text))
        {
            if (!Guid.TryParse(CorrelationFilter.Text.Trim(), out var parsed))
            {
                Footer.Text = "Die Korrelations-ID ist keine gültige GUID.";
                return;
            }
            correlation = parsed;
        }
        var filter = new LogFilter
        {
            FromUtc = FromDate.SelectedDate?.ToUniversalTime(),
            ToUtc = ToDate.SelectedDate?.AddDays(1).ToUniversalTime(),
            PathContains = PathFilter.Text,
            Category = (CategoryFilter.SelectedItem as Option<LogCategory?>)?.Value,
            MinSeverity = (SeverityFilter.SelectedItem as Option<LogSeverity?>)?.Value,
            CorrelationId = correlation,
            Limit = 5000,
        };
        try
        {
            var database = _databasePath();
            _current = LogQuery.Query(database, filter);
            // The timestamp is shown in local time, and the message column falls back to ErrorText
            // and then to an empty string.
            Entries.ItemsSource = _current.Select(e => new Row(
                e.TimestampUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss.fff", CultureInfo.CurrentCulture),
                LogQuery.SeverityName(e.Severity), LogQuery.CategoryName(e.Category), e.Operation,
                e.Result ?? "", e.LocalPath ?? "", e.ProcessName ?? "", e.Message ?? e.ErrorText ?? "", e)).ToList();
            // The footer shows ShownPath when it is set and otherwise the queried database path.
            Footer.Text = $"{_current.Count:N0} Einträge{(_current.Count >= filter.Limit ? " (Anzeige begrenzt, Filter verfeinern)" : "")} · {ShownPath ?? database} · Doppelklick zeigt alle Einträge desselben Vorgangs.";
        }
        catch (Exception exception)
        {
            // On failure only the footer changes, and both the grid and _current keep the previous
            // result.
            Footer.Text = "Protokoll konnte nicht gelesen werden: " + exception.Message;
        }
    }

    private void Reset()
    {
        FromDate.SelectedDate = DateTime.Today.AddDays(-1);
        ToDate.SelectedDate = null;
        PathFilter.Text = "";
        CategoryFilter.SelectedIndex = 0;
        SeverityFilter.SelectedIndex = 1;
        CorrelationFilter.Text = "";
    }

    private void Search_Click(object sender, RoutedEventArgs e) => Search();

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        Reset();
        Search();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV-Datei (*.csv)|*.csv",
            FileName = $"LorvaLin.Drive-Protokoll-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };
        // Cancelling the dialog returns without writing anything.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            LogQuery.ExportCsv(_current, dialog.FileName);
            Footer.Text = $"{_current.Count:N0} Einträge exportiert nach {dialog.FileName}.";
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Export fehlgeschlagen: " + exception.Message, "LorvaLin.Drive", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Entries_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Rows whose entry has no correlation ID do nothing on double-click.
        if (Entries.SelectedItem is Row { Entry.CorrelationId: { } id })
            FilterByCorrelation(id);
    }

    private void Entries_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // With no row selected, the details are cleared.
        if (Entries.SelectedItem is not Row { Entry: { } entry })
        {
            Details.Text = "";
            return;
        }
        var sb = new StringBuilder();
        Add("Zeit (UTC)", entry.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
        Add("Korrelations-ID", entry.CorrelationId);
        Add("Windows-Benutzer", entry.WindowsUser);
        Add("UPN", entry.Upn);
        Add("Sitzung", entry.SessionId);
        Add("Rechner", entry.MachineName);
        Add("Version", entry.AgentVersion);
        Add("Laufwerk", entry.DriveLetter);
        Add("Ziel-URL", entry.TargetUrl);
        Add("Drive-ID", entry.DriveId);
        Add("Item-ID", entry.ItemId);
        Add("Lokaler Pfad", entry.LocalPath);
        Add("Prozess", entry.ProcessName is null ? null : $"{entry.ProcessName} (PID {entry.ProcessId})");
        Add("eTag vorher", entry.ETagBefore);
        Add("eTag nachher", entry.ETagAfter);
        Add("Version nach Upload", entry.VersionAfter);
        Add("Speichermuster", entry.SavePattern);
        Add("Dauer (ms)", entry.DurationMs);
        Add("Fehlercode", entry.ErrorCode);
        Add("Fehlertext", entry.ErrorText);
        Add("Meldung", entry.Message);
        Details.Text = sb.ToString();

        // Skips null values and values whose text is empty, so absent fields add no line; a null
        // ProcessName drops the process line even when ProcessId is set.
        void Add(string name, object? value)
        {
            if (value is not null && value.ToString() != "")
                sb.Append(name).Append(": ").Append(value).AppendLine();
        }
    }

    /// <summary>
    /// Pairs the shown text with the filter value, where a null value means no filter.
    /// </summary>
    private sealed record Option<T>(string Text, T Value);

    /// <summary>
    /// Flat strings for the grid columns, with the LogEntry kept for the details view and for
    /// correlation lookup.
    /// </summary>
    public sealed record Row(string Time, string Severity, string Category, string Operation, string Result,
        string Path, string Process, string Message, LogEntry Entry);
}
