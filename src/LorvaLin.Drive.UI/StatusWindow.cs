/*
 * Shows the background agent's state in a tabbed window and keeps it current from pushes received
 * over a subscription. When the window loads, SubscribeLoopAsync starts. Each pushed status is
 * posted to the window's dispatcher, where Refresh passes it to RefreshActivity,
 * RefreshPerformance and RefreshDrives; RefreshDrives also calls RefreshCollections. Every grid
 * goes through Update, which swaps items only when the rows differ. The cache tab instead asks for
 * 1000-row pages on demand through LoadCacheAsync and appends them in ShowCachePage. Closing the
 * window, or calling ShowDemo, cancels the shared token, which ends the loop and makes any
 * callbacks still queued skip Refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorvaLin.Drive.Core;
using LorvaLin.Drive.Ipc;

namespace LorvaLin.Drive.UI;

/// <summary>Status, transfers, mounts, notices and settings with their sources.</summary>
public partial class StatusWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// These two static brushes colour result and state cells in the operations, Teams and
    /// collections grids; every row reuses the same two instances.
    /// </summary>
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(196, 43, 28));
    private static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(15, 123, 15));

    /// <summary>
    /// Target of the login, log, flush and reload buttons; the window only forwards those actions
    /// to it.
    /// </summary>
    private readonly TrayController _tray;
    /// <summary>
    /// Cancelled on Closed and in ShowDemo; the subscription loop, its retry delay and any queued
    /// dispatcher callbacks all check this token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Taken from the latest status; Backup_Click opens it and Refresh enables the button only
    /// while the folder exists.
    /// </summary>
    private string? _backupDirectory;
    /// <summary>
    /// Kept so DrawChart can redraw on a resize without waiting for the next push; null hides the
    /// performance tab.
    /// </summary>
    private PerformanceDto? _perf;

    /// <summary>
    /// CopyTeams_Click uses this to build folder paths; it stays "T" until a status reports a
    /// Teams-Automatik drive.
    /// </summary>
    private string _driveLetterForTeams = "T";

    /// <summary>
    /// Each list holds the rows last given to its grid, so Update can compare the next push against
    /// them; records compare by member values.
    /// </summary>
    private List<DriveRow> _driveRows = [];
    private List<SettingRow> _settingRows = [];
    private List<NoticeRow> _noticeRows = [];
    private List<TeamRow> _teamRows = [];
    /// <summary>
    /// The raw Teams entries from the last push, kept unindented so the CSV export works from them
    /// rather than from the display rows.
    /// </summary>
    private List<TeamEntryDto> _teamEntries = [];
    private List<TeamRow> _collectionRows = [];
    private List<TransferRow> _transferRows = [];
    private List<OperationRow> _operationRows = [];
    private List<BacklogRow> _backlogRows = [];
    private List<PerfDriveRow> _perfDriveRows = [];
    private List<SlowRow> _slowRows = [];

    internal StatusWindow(TrayController tray)
    {
        _tray = tray;
        InitializeComponent();
        // The preview box appears only when the product runs globally read-only.
        PreviewText.Text = $"Version {ProductInfo.Version}.";
        PreviewBox.Visibility = ProductInfo.GlobalReadOnly ? Visibility.Visible : Visibility.Collapsed;
        // The subscription starts only once the window is loaded; the task is discarded and ends
        // through _cts.
        Loaded += (_, _) => _ = SubscribeLoopAsync();
        Closed += (_, _) => _cts.Cancel();
        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event, so selection changes inside grids on a tab also
            // bubble up here; the source check keeps only real tab switches. The cache list loads
            // lazily the first time its tab opens, and again on a later visit if nothing has been
            // loaded.
            if (ReferenceEquals(e.Source, Tabs) && Tabs.SelectedItem == CacheTab && _cacheLoaded == 0)
            {
                _ = LoadCacheAsync(reset: true);
            }
        };
        // Grey dot and "connecting" text remain until the first push, or until the first failed
        // attempt shows the not-running state.
        StateDot.Background = Brushes.Gray;
        StateText.Text = "Verbindung zum Hintergrunddienst wird hergestellt …";
    }

    /// <summary>True once the agent delivered status; demo runs draw the window before any agent process exists.</summary>
    internal bool HasData { get; private set; }

    /// <summary>Writes every tab as a PNG into the folder.</summary>
    internal void SnapshotTabs(string folder)
    {
        // Numbering starts at 1 and gives a stable order in the file names.
        var index = 0;
        foreach (TabItem tab in Tabs.Items)
        {
            // Each tab is selected in turn and layout is forced, so its content exists before
            // capture; the last tab is still selected when the method returns.
            Tabs.SelectedItem = tab;
            UpdateLayout();
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); // let bindings and DataGrids render
            // The bitmap is sized to the window at 96 dpi; the casts drop fractional pixels.
            var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);

            // White backdrop under the window so transparent areas do not come out black.
            var backdrop = new DrawingVisual();
            using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, ActualWidth, ActualHeight));
            bitmap.Render(backdrop);

            bitmap.Render(this);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The file name uses the first word of the header, so a tab titled "Meldungen (3)" as
            // the second tab becomes "status-2-Meldungen.png".
            using var stream = File.Create(Path.Combine(folder, $"status-{++index}-{tab.Header.ToString()!.Split(' ')[0]}.png"));
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// These two kinds are collection drives; RefreshCollections lists them on their own tab, and
    /// RefreshDrives shows their folders instead of a URL.
    /// </summary>
    private static bool IsCollection(string kind) => kind is "Website-Suche" or "SharePoint-Liste";

    /// <summary>
    /// Uses binary steps and current-culture separators; for example 5,000,000 bytes is at least
    /// 1,048,576 but below 1 GiB, so it shows as "4.8 MB".
    /// </summary>
    internal static string Bytes(long b) => b >= 1024L * 1024 * 1024 ? $"{b / 1073741824.0:N1} GB" : b >= 1024 * 1024 ? $"{b / 1048576.0:N1} MB" : b >= 1024 ? $"{b / 1024.0:N0} KB" : $"{b:N0} B";

    /// <summary>
    /// Zero or negative rates show a dash; fractional bytes are cut off by the cast.
    /// </summary>
    private static string Rate(double bytesPerSecond) => bytesPerSecond > 0 ? $"{Bytes((long)bytesPerSecond)}/s" : "–";

    /// <summary>
    /// The wording fits after "seit"; for example 90 minutes is under one day, so it shows as "1.5
    /// Stunden" (with a culture separator).
    /// </summary>
    private static string Age(DateTime utc) => (DateTime.UtcNow - utc) switch { var d when d.TotalMinutes < 1 => "weniger als 1 Minute", var d when d.TotalHours < 1 => $"{d.TotalMinutes:0} Minuten", var d when d.TotalDays < 1 => $"{d.TotalHours:0.#} Stunden", var d => $"{d.TotalDays:0.#} Tagen" };

    /// <summary>
    /// Maps the agent's source labels to display text; any unknown label is shown unchanged.
    /// </summary>
    internal static string SourceText(string source) => source switch
    {
        "Richtlinie" => "per Richtlinie",
        "Richtlinie (Computer)" => "per Richtlinie (Computer)",
        "Richtlinie (Benutzer)" => "per Richtlinie (Benutzer)",
        "Installation" => "Installation",
        "config.json" => "config.json",
        "Benutzerkonfiguration" => "Benutzerkonfiguration",
        "Standard" => "Standardwert",
        "Umgebungsvariable" => "Umgebungsvariable",
        _ => source,
    };

    /// <summary>
    /// Maps notice kinds to German labels; any kind not listed shows as "Hinweis".
    /// </summary>
    internal static string KindText(string kind) => kind switch
    {
        "Conflict" => "Konflikt",
        "Backup" => "Gesichert",
        "FileDatabase" => "Access-Datenbank",
        "UploadProblem" => "Upload verzögert",
        "TargetChange" => "Zielwechsel",
        "OneDrive" => "OneDrive",
        "License" => "Lizenz",
        _ => "Hinweis",
    };

    /// <summary>Replaces the grid's items only when the rows changed, so selection and scroll position survive unchanged pushes.</summary>
    private static void Update<T>(DataGrid grid, ref List<T> current, List<T> next)
    {
        // When the new rows equal the old ones item by item, the grid keeps its existing list
        // instance, so selection and scroll position are left as they are.
        if (current.SequenceEqual(next)) return;
        current = next;
        grid.ItemsSource = next;
    }

    public sealed record DriveRow(string LetterText, string DisplayName, string Kind, string Access, string State, string Message, string Target, string Source, string Letter, bool IsMounted);

    public sealed record SettingRow(string Group, string Name, string Value, string SourceText, FontWeight Weight);

    public sealed record NoticeRow(string Time, string Kind, string Message, string? Path);

    public sealed record TeamRow(string Name, string Kind, string State, string Folder, string Reason, string GroupId, FontWeight Weight, Brush StateBrush, string? Path);

    public sealed record TransferRow(string Path, string Drive, string Direction, string SizeText, double Percent, string PercentText, string RateText);

    public sealed record OperationRow(string Time, string Path, string Operation, string Result, string Version, string Duration, Guid? CorrelationId, Brush ResultBrush);

    public sealed record BacklogRow(string Path, string Drive, string Operation, string Reason, string SizeText, int Attempts, string Since, string? Error);

    public sealed record UsageRow(string Drive, double Percent, string Text);

    private sealed record PerfDriveRow(string Letter, string Down, string Up, string OpenWait, string Backlog, string Hit);

    private sealed record SlowRow(string Time, string Operation, string Duration, string Steps, string Detail);

    /// <summary>
    /// Rows requested per call; the More button fetches the next block at the current offset.
    /// </summary>
    private const int CachePageSize = 1000;
    /// <summary>
    /// Sort key and direction sent to the agent; the default is the last-used column, newest first.
    /// </summary>
    private string _cacheSort = "last";
    private bool _cacheDescending = true;
    /// <summary>
    /// Grows page by page; ShowCachePage reassigns it as the grid source after each append.
    /// </summary>
    private readonly List<CacheRow> _cacheRows = [];
    /// <summary>
    /// While a request is in flight, further calls return at once, so a sort or search click during
    /// a load is dropped, not queued.
    /// </summary>
    private bool _cacheLoading;
    /// <summary>
    /// Number of rows already loaded, used as the offset of the next page.
    /// </summary>
    private int _cacheLoaded;

    public sealed record CacheRow(string Name, string Drive, string SizeText, string LastUsed, string State);

    private async Task LoadCacheAsync(bool reset)
    {
        if (_cacheLoading) return;
        _cacheLoading = true;
        try
        {
            // A reset starts again at offset 0; a "more" call keeps the rows and continues after
            // them.
            if (reset) { _cacheLoaded = 0; _cacheRows.Clear(); }
            // A blank filter is sent as null; any other filter text is trimmed first.
            var query = new CacheQueryDto(
                string.IsNullOrWhiteSpace(CacheFilter.Text) ? null : CacheFilter.Text.Trim(),
                _cacheSort, _cacheDescending, _cacheLoaded, CachePageSize);
            // Waits up to 20 seconds for the agent to answer.
            var response = await PipeClient.SendAsync(new AgentRequest(AgentCommand.GetCache) { Cache = query }, TimeSpan.FromSeconds(20));
            // A response with no cache page is treated as an unreachable agent, and only the
            // status line changes.
            if (response.Cache is not { } page)
            {
                CachePageText.Text = "Der Agent ist nicht erreichbar.";
                return;
            }
            ShowCachePage(page);
        }
        catch (Exception ex)
        {
            CachePageText.Text = "Cache-Liste nicht abrufbar: " + ex.Message;
        }
        finally
        {
            // The flag is cleared even after an exception, so later clicks can load again.
            _cacheLoading = false;
        }
    }

    private void ShowCachePage(CachePageDto page)
    {
        // Protected entries get a suffix on their state; times are shown in local time.
        _cacheRows.AddRange(page.Entries.Select(e => new CacheRow(e.Name, e.Drive, Bytes(e.Size), e.LastAccessUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"), e.State + (e.Protected ? " (geschützt)" : ""))));
        // The offset follows the real row count, so a short page does not skip entries.
        _cacheLoaded = _cacheRows.Count;
        // The same list instance is set again, so the source is cleared first to make the grid
        // read the new rows.
        CacheEntries.ItemsSource = null; // reassign so the grid re-reads the grown list
        CacheEntries.ItemsSource = _cacheRows;

        // A quota of zero gives 0 % and avoids dividing by zero; for example 3 GB used of 10 GB
        // gives 30 %.
        var percent = page.QuotaBytes > 0 ? 100.0 * page.TotalBytes / page.QuotaBytes : 0;
        CacheTotalText.Text = $"Read-Cache: {Bytes(page.TotalBytes)} von {Bytes(page.QuotaBytes)} ({percent:0} %), {page.TotalFiles:N0} Dateien";
        // The bar stops at 100 while the text can show more than 100 % when the cache is over
        // quota.
        CacheTotalBar.Value = Math.Min(100, percent);
        CacheInfoText.Text = $"Ablage: {page.CacheDirectory} · freier Platz auf dem Datenträger: {Bytes(page.VolumeFreeBytes)} · Ressourcenprofil {page.Profile}";
        // Each drive's bar is scaled against the overall quota, not against the cache total, so
        // the bars show each drive's share of the allowed space.
        CachePerDrive.ItemsSource = page.PerDrive.Select(d => new UsageRow(d.Drive, page.QuotaBytes > 0 ? Math.Min(100.0, 100.0 * d.Bytes / page.QuotaBytes) : 0, $"{Bytes(d.Bytes)} · {d.Files:N0} Dateien")).ToList();
        // The filter note appears only when the filtered count differs from the total.
        CachePageText.Text = $"{_cacheLoaded:N0} von {page.MatchingFiles:N0} Einträgen geladen" +
            (page.MatchingFiles != page.TotalFiles ? $" (Filter, insgesamt {page.TotalFiles:N0})" : "") + ".";
        // More stays enabled until every matching entry is loaded.
        CacheMoreButton.IsEnabled = _cacheLoaded < page.MatchingFiles;
    }

    internal void ShowDemo(AgentStatus status, CachePageDto cache)
    {
        // The token is cancelled first, so no running subscription can overwrite the demo data.
        _cts.Cancel();
        Refresh(status);
        // Clearing the rows makes ShowCachePage start from an empty list rather than appending.
        _cacheRows.Clear();
        ShowCachePage(cache);
    }

    private void CacheEntries_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the DataGrid sorting only its loaded rows; the agent
        // sorts the full list and sends the first page again.
        e.Handled = true;
        var member = e.Column.SortMemberPath;
        if (string.IsNullOrEmpty(member)) return;
        // Clicking the current column flips its direction; a new column starts ascending only for
        // "name", otherwise descending. For example, the first click on size sorts biggest first,
        // and a second click sorts smallest first.
        _cacheDescending = _cacheSort == member ? !_cacheDescending : member != "name"; // names start A–Z, everything else newest/biggest first
        _cacheSort = member;
        // Every column arrow is cleared, so only the active sort column shows a direction.
        foreach (var column in CacheEntries.Columns) column.SortDirection = null;
        e.Column.SortDirection = _cacheDescending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        _ = LoadCacheAsync(reset: true);
    }

    private void CacheSearch_Click(object sender, RoutedEventArgs e) => _ = LoadCacheAsync(reset: true);

    private void CacheFilter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _ = LoadCacheAsync(reset: true);
    }

    private void CacheMore_Click(object sender, RoutedEventArgs e) => _ = LoadCacheAsync(reset: false);

    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Any answer other than OK stops here without sending anything.
        if (System.Windows.MessageBox.Show(this, "Alle zwischengespeicherten Fassungen entfernen? Geöffnete Dateien und noch nicht hochgeladene Änderungen bleiben unberührt; entfernte Dateien werden beim nächsten Öffnen erneut aus SharePoint geladen.",
                "Lesecache leeren", System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK) return;
        try
        {
            // Clearing can take a while, so the timeout is two minutes; an error text from the
            // agent replaces the success message.
            var response = await PipeClient.SendAsync(AgentCommand.ClearReadCache, TimeSpan.FromMinutes(2));
            CachePageText.Text = response.Error ?? "Read-Cache geleert.";
        }
        catch (Exception ex)
        {
            CachePageText.Text = "Leeren nicht möglich: " + ex.Message;
        }
        // The list reloads whatever the outcome, so it shows what actually remains.
        await LoadCacheAsync(reset: true);
    }

    /// <summary>Fills the cache tab with synthetic rows, measures building and 50 scroll steps, and saves a PNG of the result.</summary>
    internal string CacheSelfTest(int count, string folder)
    {
        Tabs.SelectedItem = CacheTab;
        // The synthetic rows put every third entry on "S:", cycle sizes through 0 to 4999 KB, and
        // move the time one minute further back per row.
        var rows = Enumerable.Range(0, count)
            .Select(i => new CacheRow($"Datei {i:000000}.docx", i % 3 == 0 ? "S:" : "T:\\Vertrieb", Bytes(1024L * (i % 5000)), DateTime.Now.AddMinutes(-i).ToString("dd.MM.yyyy HH:mm"), "zwischengespeichert"))
            .ToList();
        var timer = System.Diagnostics.Stopwatch.StartNew();
        // The build time covers assigning the rows and the forced layout pass.
        CacheEntries.ItemsSource = rows;
        UpdateLayout();
        var build = timer.ElapsedMilliseconds;
        var scroll = FindScrollViewer(CacheEntries);
        timer.Restart();
        // Fifty steps from top to bottom: step 49 gives ScrollableHeight × 49 / 49, the very end.
        // Without a ScrollViewer the loop does not run and the sweep time stays near zero.
        for (var step = 0; step < 50 && scroll is not null; step++)
        {
            scroll.ScrollToVerticalOffset(scroll.ScrollableHeight * step / 49);
            UpdateLayout();
        }
        var sweep = timer.ElapsedMilliseconds;
        // Counts the row containers that actually exist, which under virtualization is far below
        // the number of items.
        var containerRows = CountRows(CacheEntries);

        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(folder, "cache-selbsttest.png")))
            encoder.Save(stream);
        return $"{count:N0} Einträge: Aufbau {build} ms, 50 Bildlaufschritte bis zum Ende {sweep} ms ({sweep / 50.0:N1} ms je Schritt), erzeugte Zeilen {containerRows} (Virtualisierung).";
    }

    /// <summary>
    /// Depth-first search of the visual tree; returns the first ScrollViewer found in child order,
    /// or null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(System.Windows.DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var found = FindScrollViewer(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Counts every DataGridRow in the subtree by recursing through all children.
    /// </summary>
    private static int CountRows(System.Windows.DependencyObject d)
    {
        var n = d is DataGridRow ? 1 : 0;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++) n += CountRows(System.Windows.Media.VisualTreeHelper.GetChild(d, i));
        return n;
    }

    /// <summary>
    /// Each pass runs one subscription until it ends or fails, then shows the agent as not running
    /// and waits three seconds before reconnecting. Only cancellation of _cts ends the loop.
    /// </summary>
    private async Task SubscribeLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                // Refresh touches WPF controls, so each push is posted to the window's dispatcher
                // instead of being handled where it arrives.
                await PipeSubscription.RunAsync(response =>
                    // Ignore pushes that arrive after the window was closed.
                    _ = Dispatcher.BeginInvoke(() => { if (!_cts.IsCancellationRequested) Refresh(response.Status); }), _cts.Token);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
            catch (Exception)
            {
                // Agent unreachable: show it as not running and retry.
            }

            // A cancellation during the subscription returns without drawing the not-running state
            // over the closed window or the demo.
            if (_cts.IsCancellationRequested) return;
            // The check is repeated inside the callback, because the window can close while the
            // call waits in the queue.
            await Dispatcher.InvokeAsync(() => { if (!_cts.IsCancellationRequested) Refresh(null); });
            // The retry delay can be cancelled, so closing the window ends the loop at once.
            try { await Task.Delay(3000, _cts.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Null when the agent is not running. Reads only — no mounting or authentication.</summary>
    internal void Refresh(AgentStatus? s)
    {
        // Once set, HasData stays true even when a later refresh reports the agent as down.
        HasData |= s is not null;
        // In the not-running branch, the grids and figures keep their last values; only the header
        // texts, warnings and login button change.
        if (s is null)
        {
            StateDot.Background = Brushes.IndianRed;
            StateText.Text = "Der Hintergrunddienst läuft nicht";
            InfoText.Text = "Der Dienst wird automatisch neu gestartet. Noch nicht hochgeladene Änderungen bleiben im Journal und werden danach übertragen.";
            WarningsText.Text = "";
            LoginButton.Visibility = Visibility.Collapsed;
            return;
        }
        // For every state except Synchronized, the text comes from the tray tooltip with its
        // product prefix removed.
        var state = TrayController.IconState(s);
        (StateDot.Background, StateText.Text) = state switch
        {
            OverallState.Synchronized => (new SolidColorBrush(Color.FromRgb(16, 176, 60)), "Synchron"),
            OverallState.Loading => (new SolidColorBrush(Color.FromRgb(242, 183, 5)), TrayController.ToolTipFor(s).Replace("LorvaLin.Drive – ", "", StringComparison.Ordinal)),
            OverallState.NoConnection => (Brushes.Gray, TrayController.ToolTipFor(s).Replace("LorvaLin.Drive – ", "", StringComparison.Ordinal)),
            _ => (Brushes.IndianRed, TrayController.ToolTipFor(s).Replace("LorvaLin.Drive – ", "", StringComparison.Ordinal)),
        };

        // The agent's message, if any, comes first; the sign-in and process line always follows
        // it.
        var details = new List<string>();
        if (!string.IsNullOrEmpty(s.Message)) details.Add(s.Message);
        details.Add((string.IsNullOrEmpty(s.Upn) ? "Nicht angemeldet." : "Angemeldet als " + s.Upn) +
                    $" · Agent {s.Version} seit {s.StartedUtc.ToLocalTime():g} (PID {s.ProcessId})");
        InfoText.Text = string.Join(Environment.NewLine, details);
        RefreshActivity(s);
        RefreshPerformance(s.Performance);
        RefreshDrives(s);

        // Rows from any policy source are bold; the prefix match covers all three policy labels.
        Update(Settings, ref _settingRows, s.Settings.Select(x => new SettingRow(x.Group, x.Name, x.Value, SourceText(x.Source),
            x.Source.StartsWith("Richtlinie", StringComparison.Ordinal) ? FontWeights.SemiBold : FontWeights.Normal)).ToList());

        // Notices come first and backups follow; grouping by message keeps the first row for each
        // message, so a notice wins over a backup with the same text.
        var notices = s.Notices.Select(n => new NoticeRow(n.TimeUtc.ToLocalTime().ToString("dd.MM. HH:mm:ss"), KindText(n.Kind), n.Message, n.Path))
            .Concat(s.Backups.Select(b => new NoticeRow(b.TimeUtc.ToLocalTime().ToString("dd.MM. HH:mm:ss"), "Gesichert", $"{b.OriginalPath} › {b.BackupPath} ({b.Reason})", b.BackupPath)))
            .GroupBy(n => n.Message).Select(g => g.First()).ToList();
        Update(Notices, ref _noticeRows, notices);
        // The count in the header is taken after duplicates are removed.
        NoticesTab.Header = notices.Count > 0 ? $"Meldungen ({notices.Count})" : "Meldungen";

        _backupDirectory = s.BackupDirectory;
        // The button depends on the folder existing on this machine at the time of the push.
        BackupButton.IsEnabled = _backupDirectory is not null && Directory.Exists(_backupDirectory);

        // Drive hints come first, then the agent's warnings; the license and edition lines are
        // inserted at index 0, so when both apply the edition line ends up on top.
        var warnings = s.Drives.Where(d => d.Hint is not null).Select(d => $"{d.Letter}: {d.Hint}")
            .Concat(s.Warnings).ToList();
        // A license warning appears when the status is neither Valid nor Pilot, or whenever a key
        // problem is reported.
        if (s.License is { Status: not ("Valid" or "Pilot") } or { KeyProblem: not null })
            warnings.Insert(0, $"Lizenz: {s.License.StatusText} – {s.License.Message}" + (s.License.KeyProblem is not null ? " " + s.License.KeyProblem : ""));
        if (s.License?.LimitedEdition is not null)
        {
            warnings.Insert(0, $"Edition: {s.License.LimitedEdition} – {s.License.EditionSummary}. {s.License.SupportNote}");
            // Edition notes per drive and edition drives that are not mounted are added at the end
            // of the list.
            warnings.AddRange(s.Drives.Where(d => d.EditionNote is not null).Select(d => $"{d.Letter}: {d.EditionNote}"));
            warnings.AddRange(s.License.EditionDrives.Where(d => d.State == "NichtEingebunden").Select(d => $"{d.Letter}: nicht eingebunden. {d.Reason}"));
        }
        WarningsText.Text = warnings.Count > 0 ? "Hinweise:\n• " + string.Join("\n• ", warnings) : "";

        // The login button appears only while the agent reports that sign-in is needed.
        LoginButton.Visibility = s.State == AgentState.LoginRequired ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Upload volume, transfers with percentages and rates, the recent operations, and the upload backlog.</summary>
    private void RefreshActivity(AgentStatus s)
    {
        var activity = s.Activity;
        // Without activity data, the activity figures and grids keep their previous values.
        if (activity is null) return;

        // All rates here are five-minute totals divided by 300 seconds; for example 150 MB moved
        // in five minutes gives 0.5 MB/s.
        const double window = 300;
        UpFigure.Text = $"{Bytes(activity.UploadedBytes5Min)} · {activity.UploadedFiles5Min} Datei(en)";
        DownFigure.Text = $"{Bytes(activity.DownloadedBytes5Min)} · {activity.DownloadedFiles5Min} Datei(en)";
        RateFigure.Text = Rate((activity.UploadedBytes5Min + activity.DownloadedBytes5Min) / window);
        BacklogFigure.Text = s.PendingUploadCount == 0 ? "nichts" : $"{s.PendingUploadCount} · {Bytes(s.PendingBytes)}";

        var transfers = activity.Transfers.Select(t =>
        {
            // An unknown size of zero shows 0 %; progress is capped at 100 %.
            var percent = t.Size > 0 ? Math.Min(100, 100.0 * t.Done / t.Size) : 0;
            return new TransferRow(t.Path, t.Drive, t.Direction, Bytes(t.Size), percent,
                $"{percent:0} %", Rate(t.BytesPerSecond));
        }).ToList();
        Update(Transfers, ref _transferRows, transfers);
        TransfersHeader.Text = activity.Transfers.Count == 0
            ? "Aktuelle Übertragungen: keine"
            : $"Aktuelle Übertragungen ({activity.Transfers.Count})";

        // Durations of 1000 ms or more are shown in seconds; for example 2500 ms becomes "2.5 s",
        // and a missing duration stays blank.
        var operations = activity.Recent.Select(o => new OperationRow(
            o.TimeUtc.ToLocalTime().ToString("HH:mm:ss"), o.Path, o.Operation, o.Result, o.Version ?? "",
            o.DurationMs is null ? "" : o.DurationMs >= 1000 ? $"{o.DurationMs / 1000.0:0.0} s" : $"{o.DurationMs} ms",
            o.CorrelationId, o.IsError ? ErrorBrush : OkBrush)).ToList();
        Update(Recent, ref _operationRows, operations);

        var backlog = activity.Backlog.Select(b => new BacklogRow(b.Path, b.Drive, b.Operation, b.Reason,
            b.Bytes > 0 ? Bytes(b.Bytes) : "", b.Attempts, b.SinceUtc.ToLocalTime().ToString("dd.MM. HH:mm"), b.Error)).ToList();
        Update(Backlog, ref _backlogRows, backlog);
        BacklogTab.Header = s.PendingUploadCount > 0 ? $"Schreib-Rückstau ({s.PendingUploadCount})" : "Schreib-Rückstau";
        // Flushing makes sense only while uploads are pending.
        FlushButton.IsEnabled = s.PendingUploadCount > 0;
        if (s.PendingUploadCount == 0)
        {
            BacklogText.Text = "Alle Änderungen sind in SharePoint angekommen.";
        }
        else
        {
            // The estimate uses only the upload rate of the last five minutes; for example 30 MB
            // uploaded gives about 105 KB/s, so 60 MB pending takes 600 s, shown as "etwa 10
            // Minuten" after rounding up.
            var rate = activity.UploadedBytes5Min / window;
            TimeSpan? eta = rate > 0 && s.PendingBytes > 0 ? TimeSpan.FromSeconds(s.PendingBytes / rate) : null;
            var estimate = eta is { } t
                ? (t.TotalMinutes < 1 ? "unter 1 Minute" : $"etwa {Math.Ceiling(t.TotalMinutes):0} Minuten")
                : (s.PendingWaitingForConnection > 0 ? "unbekannt (keine Verbindung)" : "unbekannt (noch kein Durchsatz gemessen)");
            BacklogText.Text = $"{s.PendingUploadCount} ausstehende Änderung(en), {Bytes(s.PendingBytes)}; " +
                               $"älteste wartet seit {(s.OldestPendingUtc is { } oldest ? Age(oldest) : "–")}; geschätzte Restzeit: {estimate}. " +
                               "Die Änderungen sind lokal gesichert und gehen auch bei Abmeldung oder Neustart nicht verloren.";
        }
    }

    /// <summary>Live throughput figures, the throttling state, the per-letter breakdown and the slow operations.</summary>
    private void RefreshPerformance(PerformanceDto? p)
    {
        // The value is stored before the null check, so a later DrawChart call sees null and draws
        // nothing.
        _perf = p;
        PerformanceTab.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible;
        if (p is null) return;

        PerfDown.Text = Mbps(p.DownMBps);
        PerfDownLabel.Text = "Download (Ø 60 s: " + Mbps(p.DownMBps60) + ")";
        PerfUp.Text = Mbps(p.UpMBps);
        PerfUpLabel.Text = "Upload (Ø 60 s: " + Mbps(p.UpMBps60) + ")";
        PerfOpenWait.Text = Ms(p.AvgOpenWaitMs);
        PerfThrottle.Text = p.Throttling ? $"ja ({p.ThrottledPerMinute:0.#}/min)" : "nein";
        PerfBacklog.Text = p.BacklogItems == 0 ? "leer" : $"{p.BacklogItems} · {p.BacklogMB} MB · älteste {Duration(p.OldestBacklogSec)}";
        PerfHit.Text = Pct(p.ReadCacheHitRatio);
        PerfLatency.Text = Ms(p.AvgGraphLatencyMs);
        // When step timing is off, lock wait and commit time show "aus" instead of a number.
        PerfLockWait.Text = p.StepTiming ? Ms2(p.AvgLockWaitMs) : "aus";
        // The tooltip lists up to the first eight lock holders as delivered, and shows journal
        // time only for holders that have some.
        PerfLockWait.ToolTip = p.LockHolds.Count == 0 ? null
            : "Haltezeit der Sperren seit dem Start (Halter: Anzahl, Ø, p99, Journal):\n" + string.Join("\n", p.LockHolds.Take(8)
                .Select(h => $"{h.Holder}: {h.Count:N0}×, Ø {Ms2(h.MeanMs)}, p99 {Ms2(h.P99Ms)}" + (h.JournalMs > 0 ? ", Journal " + Ms(h.JournalMs) + " gesamt" : "")));
        PerfCommit.Text = p.StepTiming ? Ms2(p.AvgSqliteCommitMs) : "aus";
        ThrottleBox.Visibility = p.Throttling ? Visibility.Visible : Visibility.Collapsed;
        ThrottleText.Text = "Microsoft drosselt gerade. LorvaLin.Drive wartet die von Microsoft vorgegebene Zeit ab und überträgt dann weiter. Das ist kein Fehler; Änderungen bleiben bis dahin lokal gesichert.";
        PerformanceTab.Header = p.Throttling ? "Leistung (Drosselung)" : "Leistung";

        Update(PerfDrives, ref _perfDriveRows, p.Drives.Select(d => new PerfDriveRow(d.Letter, Mbps(d.DownMBps60), Mbps(d.UpMBps60), Ms(d.AvgOpenWaitMs),
            d.BacklogItems == 0 ? "leer" : $"{d.BacklogItems} · {d.BacklogMB} MB · {Duration(d.OldestBacklogSec)}", Pct(d.ReadCacheHitRatio))).ToList());

        // Operations without a drive show the operation name alone; a negative size is left out of
        // the detail text.
        Update(PerfSlow, ref _slowRows, p.SlowOperations.Select(o => new SlowRow(
            o.TimeUtc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.CurrentCulture),
            o.Drive.Length > 0 ? $"{o.Operation} ({o.Drive})" : o.Operation,
            Ms(o.TotalMs), o.Steps,
            $"Korrelations-ID {o.CorrelationId}" + (o.Size >= 0 ? " · Größe " + Bytes(o.Size) : "") + (o.Path is null ? "" : " · " + o.Path))).ToList());
        // A threshold of zero or less means the slow log is switched off by policy.
        SlowText.Text = p.SlowLogThresholdMs <= 0
            ? "Das Protokoll langsamer Vorgänge ist per Richtlinie ausgeschaltet."
            : $"Dateisystem-Aufrufe ab {p.SlowLogThresholdMs} ms mit Aufteilung auf die gemessenen Schritte (letzte Stunde: {p.SlowOperationsLastHour}" +
              (p.SlowOperationsSuppressed > 0 ? $"; {p.SlowOperationsSuppressed} seit dem Start nur gezählt, höchstens 20 Protokolleinträge je Minute" : "") +
              "). Die Korrelations-ID im Tooltip findet den Eintrag im Protokoll." +
              (p.StepTiming ? "" : " Schrittzeiten sind per Richtlinie ausgeschaltet; es erscheint nur die Gesamtdauer.");

        PerfCounterText.Text = $"Windows-Leistungsindikatoren: {p.CounterState} · Instanzen dieser Sitzung: „{p.InstancePrefix}“ und „{p.InstancePrefix} <Laufwerk>:“, alle Sitzungen: „_Total“.";

        // The chart is redrawn after every performance update, not only on resize.
        DrawChart();
    }

    /// <summary>
    /// At 10 or more the value shows as whole MB/s, from 0.1 with one decimal, and below that as
    /// KB/s (for example 0.05 becomes "51 KB/s"); zero or negative shows "0 MB/s".
    /// </summary>
    private static string Mbps(double v) => v >= 10 ? $"{v:0} MB/s" : v >= 0.1 ? $"{v:0.0} MB/s" : v > 0 ? $"{v * 1024:0} KB/s" : "0 MB/s";

    /// <summary>
    /// Null shows a dash; 1000 ms or more switches to seconds with one decimal.
    /// </summary>
    private static string Ms(double? v) => v is not { } m ? "–" : m >= 1000 ? $"{m / 1000:0.0} s" : $"{m:0} ms";

    /// <summary>
    /// Values below 100 ms keep up to two decimals, for example 0.347 becomes "0.35 ms"; larger
    /// values use Ms.
    /// </summary>
    private static string Ms2(double? v) => v is not { } m ? "–" : m >= 100 ? Ms(m) : $"{m:0.##} ms";

    private static string Pct(double? v) => v is not { } p ? "–" : $"{p:0} %";

    /// <summary>
    /// Whole units only; for example 3725 s becomes "1 h 2 min", and the leftover seconds are
    /// dropped.
    /// </summary>
    private static string Duration(int seconds) => seconds >= 3600 ? $"{seconds / 3600} h {seconds % 3600 / 60} min"
        : seconds >= 60 ? $"{seconds / 60} min" : $"{seconds} s";

    /// <summary>
    /// Point coordinates are absolute pixels, so every size change needs a redraw.
    /// </summary>
    private void Chart_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

    private void DrawChart()
    {
        var p = _perf;
        if (p is null || Chart.ActualWidth <= 0 || Chart.ActualHeight <= 0) return;
        // Number of sample slots in five minutes; for example a 5-second step gives 60 slots, and
        // a step of 0 is treated as 1, giving 300.
        var points = 300 / Math.Max(1, p.HistoryStepSeconds);
        // The scale never drops below 0.5 MB/s, so light traffic does not fill the chart; empty
        // histories also use 0.5.
        var max = Math.Max(0.5, (p.HistoryDown.Concat(p.HistoryUp)).DefaultIfEmpty(0).Max());
        ChartScale.Text = "oben: " + Mbps(max);
        ChartDown.Points = Line(p.HistoryDown, points, max);
        ChartUp.Points = Line(p.HistoryUp, points, max);
    }

    /// <summary>Maps the samples onto the chart; the newest sample sits at the right edge.</summary>
    private PointCollection Line(IReadOnlyList<double> values, int points, double max)
    {
        var width = Chart.ActualWidth;
        var height = Chart.ActualHeight - 4;
        var result = new PointCollection();
        // Slot index of the oldest sample; with fewer samples than slots the line starts right of
        // the left edge, and with more it starts to the left of it.
        var first = points - values.Count;
        for (var i = 0; i < values.Count; i++)
        {
            // The newest sample gets x = width × (points − 1) / (points − 1), the right edge. A
            // value of 0 sits at the bottom (2 + height), max sits 2 px below the top.
            result.Add(new Point(width * (first + i) / Math.Max(1, points - 1), 2 + height - height * values[i] / max));
        }
        return result;
    }

    /// <summary>Copies the counter path to the clipboard and opens the Performance Monitor.</summary>
    private void Perfmon_Click(object sender, RoutedEventArgs e)
    {
        // A busy clipboard throws a COMException, which is ignored so that Performance Monitor
        // still opens.
        try { System.Windows.Clipboard.SetText(@"\LorvaLin.Drive(*)\*"); } catch (COMException) { }
        try
        {
            // Starts perfmon.exe with "/sys" through the shell; a start failure shows a warning
            // box instead.
            Process.Start(new ProcessStartInfo("perfmon.exe", "/sys") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            System.Windows.MessageBox.Show(this, "Der Leistungsmonitor konnte nicht gestartet werden: " + ex.Message, "LorvaLin.Drive", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Turns each drive into a row. The target column lists team folders for Teams drives, up to 20
    /// folders plus a total for collection drives, and otherwise the web URL, falling back to the
    /// plain URL.
    /// </summary>
    private void RefreshDrives(AgentStatus s)
    {
        var drives = s.Drives.Select(d => new DriveRow(
            d.Letter + ":",
            d.DisplayName,
            d.Kind == "Zuordnung" ? "manuell" : d.Kind == "Teams-Automatik" ? "Teams" : d.Kind,
            d.AccessMode == "LesenSchreiben" ? "Lesen/Schreiben" : "Nur lesen",
            d.State,
            d.Message + (d.PendingUploads > 0 ? $" · {d.PendingUploads} Upload(s) ausstehend" : "") +
                (d.VersioningEnabled == false ? " · Versionierung ausgeschaltet!" : "") + (d.Hint is null ? "" : " · Achtung: " + d.Hint),
            d.Kind == "Teams-Automatik" ? (d.Folders.Count == 0 ? "Teams-Automatik (keine Teams)" : "Teams-Automatik: " + string.Join(", ", d.Folders))
                : (IsCollection(d.Kind) ? d.Kind + ": " + (d.Folders.Count == 0 ? "keine Ordner" : string.Join(", ", d.Folders.Take(20)) + (d.Folders.Count > 20 ? $" … ({d.Folders.Count})" : "")) : d.WebUrl ?? d.Url),
            SourceText(d.Source), d.Letter, d.IsMounted)).ToList();
        Update(Drives, ref _driveRows, drives);

        // Collections are refreshed here too, so one push updates both drive-based tabs.
        RefreshCollections(s);

        // Only the first Teams-Automatik drive feeds the Teams tab; without one the tab is hidden
        // and the rest is skipped.
        var teamsDrive = s.Drives.FirstOrDefault(d => d.Kind == "Teams-Automatik");
        TeamsTab.Visibility = teamsDrive is null ? Visibility.Collapsed : Visibility.Visible;
        if (teamsDrive is null) return;
        _driveLetterForTeams = teamsDrive.Letter;
        _teamEntries = teamsDrive.Teams.ToList();
        var entries = _teamEntries;
        var teamsOnly = entries.Where(t => !t.IsChannel).ToList();
        // Both "Fehler" and "Doppelt" count as not mounted, and either one puts an error count in
        // the tab header.
        var failed = teamsOnly.Count(t => t.State == "Fehler") + teamsOnly.Count(t => t.State == "Doppelt");
        // Read-only archived teams count as shown; only channels whose kind is not "Kanäle" enter
        // the private or shared channel count.
        TeamsText.Text = (teamsOnly.Count > 0
            ? $"{teamsOnly.Count} Teams gefunden: {teamsOnly.Count(t => t.State == "Angezeigt") + teamsOnly.Count(t => t.State == "Angezeigt (schreibgeschützt)")} angezeigt" +
              (teamsOnly.Count(t => t.State == "Angezeigt (schreibgeschützt)") > 0 ? $" (davon {teamsOnly.Count(t => t.State == "Angezeigt (schreibgeschützt)")} archiviert, schreibgeschützt)" : "") +
              $", {teamsOnly.Count(t => t.State == "Gefiltert")} gefiltert, {teamsOnly.Count(t => t.State == "Ausgeblendet")} archiviert ausgeblendet, {failed} nicht eingebunden" +
              $"; {entries.Where(c => c.IsChannel && c.Kind != "Kanäle").Count(c => c.State.StartsWith("Angezeigt", StringComparison.Ordinal))} von {entries.Where(c => c.IsChannel && c.Kind != "Kanäle").Count()} privaten bzw. freigegebenen Kanälen angezeigt." +
              (teamsDrive.LastSyncUtc is { } synced ? $" Stand: {synced.ToLocalTime():HH:mm:ss}." : "")
            : "Noch keine Teams gelesen.");
        if (teamsDrive.Hint is { } hint) TeamsText.Text += Environment.NewLine + "Achtung: " + hint;
        TeamsTab.Header = failed > 0 ? $"Teams-Übersicht ({failed} Fehler)" : "Teams-Übersicht";
        Update(Teams, ref _teamRows, entries.Select(e =>
        {
            // Channels are indented under their team, and only teams are bold.
            var name = e.IsChannel ? "    " + e.Name : e.Name;
            var folder = e.Folder is null ? "" : teamsDrive.Letter + ":\\" + e.Folder;
            var weight = e.IsChannel ? FontWeights.Normal : FontWeights.SemiBold;
            var failedState = e.State is "Fehler" or "Doppelt";
            var brush = failedState ? ErrorBrush : e.State.StartsWith("Angezeigt", StringComparison.Ordinal) ? OkBrush : Brushes.Gray;
            // Channels get no group ID; the path is set only for a mounted drive with a folder, so
            // double-clicking other rows does nothing.
            return new TeamRow(name, e.Kind, e.State, folder, e.Reason, e.IsChannel ? "" : e.GroupId, weight, brush,
                (e.Folder is not null && teamsDrive.IsMounted) ? teamsDrive.Letter + ":\\" + e.Folder : null);
        }).ToList());
    }

    /// <summary>
    /// Builds one bold header row per collection drive, followed by its entries indented by four
    /// spaces, or eight for channels.
    /// </summary>
    private void RefreshCollections(AgentStatus s)
    {
        var collections = s.Drives.Where(d => IsCollection(d.Kind)).ToList();
        CollectionsTab.Visibility = collections.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (collections.Count == 0) return;

        var rows = new List<TeamRow>();
        var lines = new List<string>();
        var failed = 0;
        foreach (var drive in collections)
        {
            // The summary counts ignore channels; anything neither shown nor failed counts as
            // hidden.
            var entries = drive.Teams.Where(e => !e.IsChannel).ToList();
            var good = entries.Count(e => e.State == "Angezeigt");
            var bad = entries.Count(e => e.State == "Fehler");
            // Only "Fehler" counts as a failure here, unlike the Teams tab, which also counts
            // "Doppelt".
            failed += bad;
            lines.Add($"{drive.Letter}: {drive.Kind} – {entries.Count} gefunden, {good} angezeigt, {entries.Count - good - bad} ausgeblendet, {bad} Fehler");
            rows.Add(new TeamRow($"{drive.Letter}: {drive.DisplayName}", drive.Kind, drive.State,
                drive.IsMounted ? drive.Letter + ":\\" : "", drive.Hint ?? drive.Message, "", FontWeights.Bold, Brushes.Gray,
                drive.IsMounted ? drive.Letter + ":\\" : null));
            foreach (var entry in drive.Teams)
            {
                rows.Add(new TeamRow((entry.IsChannel ? "        " : "    ") + entry.Name, entry.Kind, entry.State, entry.Folder is null ? "" : drive.Letter + ":\\" + entry.Folder,
                    entry.Reason, entry.GroupId, entry.IsChannel ? FontWeights.Normal : FontWeights.SemiBold,
                    entry.State == "Fehler" ? ErrorBrush : entry.State == "Angezeigt" ? OkBrush : Brushes.Gray,
                    (entry.Folder is not null && drive.IsMounted) ? drive.Letter + ":\\" + entry.Folder : null));
            }
        }
        CollectionsText.Text = string.Join(Environment.NewLine, lines);
        CollectionsTab.Header = failed > 0 ? $"Sammellaufwerke ({failed} Fehler)" : "Sammellaufwerke";
        Update(Collections, ref _collectionRows, rows);
    }

    private void Collections_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Rows without a path, such as unmounted entries, are ignored.
        if (Collections.SelectedItem is TeamRow { Path: { } path })
            TrayController.OpenExplorer(path);
    }

    /// <summary>
    /// Quotes every field and doubles inner quotes, so semicolons and quotes inside values stay in
    /// one cell; null becomes an empty field.
    /// </summary>
    private static string Cell(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>Copies the collections grid to the clipboard as semicolon-separated CSV.</summary>
    private void CopyCollections_Click(object sender, RoutedEventArgs e)
    {
        // Names are trimmed so the indentation used in the grid does not reach the CSV.
        var csv = new StringBuilder("Website bzw. Eintrag;Art;Status;Ordner;Grund bzw. Herkunft;Schlüssel\r\n");
        foreach (var r in _collectionRows)
            csv.Append(string.Join(";", Cell(r.Name.Trim()), Cell(r.Kind), Cell(r.State), Cell(r.Folder), Cell(r.Reason), Cell(r.GroupId))).Append("\r\n");
        // A busy clipboard throws COMException; the copy then fails silently.
        try { System.Windows.Clipboard.SetText(csv.ToString()); } catch (COMException) { }
    }

    private void Teams_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Teams.SelectedItem is TeamRow { Path: { } path })
            TrayController.OpenExplorer(path);
    }

    private void CopyTeams_Click(object sender, RoutedEventArgs e)
    {
        // Exports the raw entries, with folder paths built from the stored drive letter whether or
        // not the drive is mounted.
        var csv = new StringBuilder("Team bzw. Kanal;Art;Status;Ordner;Grund;Gruppen-ID\r\n");
        foreach (var t in _teamEntries)
        {
            csv.Append(string.Join(";",
                Cell(t.Name), Cell(t.Kind), Cell(t.State),
                Cell(t.Folder is null ? null : _driveLetterForTeams + ":\\" + t.Folder),
                Cell(t.Reason), Cell(t.GroupId))).Append("\r\n");
        }
        try { System.Windows.Clipboard.SetText(csv.ToString()); }
        catch (COMException) { }
    }

    private void Notices_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // For an existing file, Explorer opens its containing folder; any other path is passed on
        // as it is.
        if (Notices.SelectedItem is NoticeRow { Path: { } path })
            TrayController.OpenExplorer(File.Exists(path) ? Path.GetDirectoryName(path)! : path);
    }

    private void Login_Click(object sender, RoutedEventArgs e) => _tray.ShowLogin();

    private void Log_Click(object sender, RoutedEventArgs e) => _tray.ShowLog();

    private async void Flush_Click(object sender, RoutedEventArgs e) => await _tray.FlushUploadsAsync();

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens until a status has reported a backup folder.
        if (_backupDirectory is not null) TrayController.OpenExplorer(_backupDirectory);
    }

    private async void Reload_Click(object sender, RoutedEventArgs e) => await _tray.ReloadAsync();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Recent_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only operations with a correlation ID open the log filtered to that ID.
        if (Recent.SelectedItem is OperationRow { CorrelationId: { } id })
            _tray.ShowLogFor(id);
    }

    private void ShowInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected row the user is told to pick one, and nothing is started.
        if (Backlog.SelectedItem is not BacklogRow selected)
        {
            System.Windows.MessageBox.Show(this, "Bitte zuerst eine Zeile auswählen.", "LorvaLin.Drive", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            // An existing file is highlighted with /select; an existing folder opens directly;
            // otherwise the parent folder of the path opens.
            var argument = File.Exists(selected.Path)
                ? $"/select,\"{selected.Path}\""
                : "\"" + (Directory.Exists(selected.Path) ? selected.Path : Path.GetDirectoryName(selected.Path)!) + "\"";
            // Any start failure is swallowed, so the click simply has no effect.
            Process.Start(new ProcessStartInfo("explorer.exe", argument) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    private void Drives_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only mounted drives open in Explorer; double-clicks on other rows are ignored.
        if (Drives.SelectedItem is DriveRow { IsMounted: true } row) TrayController.OpenExplorer(row.Letter + @":\");
    }
}
