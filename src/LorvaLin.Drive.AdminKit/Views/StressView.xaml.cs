/*
 * Starts the external stress-test executable with a settings profile and streams its output into a
 * log box. It shows the resulting traffic-light rating and can open the HTML report. The _cts
 * field marks a run in progress, so IsBusy and Cancel let the host query and stop it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>Stresstest mit Profilen über das externe Stresstest-Programm; Ampel und Bericht.</summary>
public partial class StressView : UserControl, IBusy
{
    /// <summary>
    /// Non-null only while a run is in progress, so IsBusy reads it directly.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Kept after the run ends so Report_Click can still reach its HTML report.
    /// </summary>
    private StressRun? _run;

    public StressView()
    {
        InitializeComponent();
        ProfileBox.ItemsSource = StressSettings.Profiles;
        ProfileBox.SelectedItem = "gemischt";
    }

    public bool IsBusy => _cts != null;

    /// <summary>
    /// Does nothing when no run is active.
    /// </summary>
    public void Cancel() => _cts?.Cancel();

    /// <summary>
    /// BeginInvoke moves each line onto the UI thread, since output can arrive from other threads.
    /// </summary>
    private void Log(string line) => Dispatcher.BeginInvoke(() =>
    {
        LogBox.AppendText(line + "\n");
        // Both limits must be exceeded before trimming. Then only the last 200000 characters are
        // kept; with 250000 characters, the first 50000 are dropped.
        if (LogBox.LineCount > 5000 && LogBox.Text.Length > 200000)
            LogBox.Text = LogBox.Text[^200000..];
        LogBox.ScrollToEnd();
    });

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Without the executable beside the admin kit, nothing is started.
        if (!File.Exists(StressRun.ExePath))
        { Ui.Error("LorvaLin.Drive.Stresstest.exe liegt nicht im Ordner des Admin-Kits."); return; }
        var settings = new StressSettings
        {
            Profile = (string)ProfileBox.SelectedItem,
            Duration = DurationBox.Text.Trim(),
            Drive = DriveBox.Text.Trim(),
            TargetUrl = TargetBox.Text.Trim(),
            DryRunFolder = DryRunBox.Text.Trim(),
            Word = WordBox.IsChecked == true,
            Disruptions = DisruptionBox.IsChecked == true,
            Extra = ExtraBox.Text.Trim(),
            ReportDirectory = Path.Combine(Ui.ReportDirectory, "Stresstest", DateTime.Now.ToString("yyyyMMdd-HHmmss"))
        };
        // Either a dry-run folder or both drive and target URL must be given.
        if (string.IsNullOrWhiteSpace(settings.DryRunFolder) && (string.IsNullOrWhiteSpace(settings.Drive) || string.IsNullOrWhiteSpace(settings.TargetUrl)))
        { Ui.Error("Für einen echten Lauf Laufwerk und Zielordner angeben – oder einen Ordner für den Trockenlauf."); return; }
        // In silent mode the test-VM confirmation is skipped and the run proceeds.
        if ((settings.Word || settings.Disruptions) && !Ui.Silent && !Ui.Confirm(
            "Word-Automation und Störungen (Firewall-Regeln, Agent beenden) nur auf einer Test-VM verwenden. Fortfahren?"))
        { return; }

        // From this point IsBusy is true.
        _cts = new CancellationTokenSource();
        _run = new StressRun();
        StartButton.IsEnabled = false; CancelButton.IsEnabled = true; ReportButton.IsEnabled = false;
        ResultText.Text = "Läuft …";
        // Arguments containing spaces are wrapped in quotes in the log, e.g. Test Ordner appears
        // as "Test Ordner".
        Log("ctd-admin stresstest " + string.Join(' ', settings.Arguments().Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
        await Ui.Run(async () =>
        {
            var code = await _run.RunAsync(settings, Log, _cts.Token);
            ResultText.Text = $"Ampel: {_run.Ampel ?? "–"} (Exit-Code {code})";
            // The report button is enabled only if the run left an HTML report path.
            ReportButton.IsEnabled = _run.ReportHtml != null;
        }, msg => ResultText.Text = msg + " Mit --fortsetzen lässt sich die Gegenprobe nachholen.");
        // Disposing and clearing the source ends the busy state, so Cancel becomes a no-op again.
        _cts.Dispose(); _cts = null;
        StartButton.IsEnabled = true; CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
    /// <summary>
    /// Before any run, Open receives null.
    /// </summary>
    private void Report_Click(object sender, RoutedEventArgs e) => Ui.Open(_run?.ReportHtml);
}
