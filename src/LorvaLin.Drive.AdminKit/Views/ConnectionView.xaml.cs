/*
 * Runs a connection test against a SharePoint site from the admin UI. It checks the site URL and
 * app registration IDs, probes the network path, and measures through a Graph target with
 * ConnectionCheck. It can also repeat short measurements every 15 minutes for a chosen number of
 * hours, then builds and saves a verdict report and can save a baseline. _cts is created when a
 * run starts and cleared afterwards; IsBusy and both cancel paths rely on it, and its token
 * reaches every awaited step.
 */
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.AdminKit.Views
{
    public partial class ConnectionView : UserControl, IBusy
    {
        /// <summary>
        /// Non-null only while Start_Click is running; cancelling it stops the probe, the
        /// measurements and the 15-minute waits.
        /// </summary>
        CancellationTokenSource? _cts;
        /// <summary>
        /// Report path from the last successful run, opened by Report_Click; null until then.
        /// </summary>
        string? _report;

        public ConnectionView()
        {
            InitializeComponent();
            ClientBox.Text = Ui.Machine.ClientId ?? "";
            TenantBox.Text = Ui.Machine.TenantId ?? "";
        }

        public bool IsBusy => _cts != null;
        public void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Dispatcher.Invoke puts the append on the UI thread, so Log can be handed to
        /// ConnectionCheck as its Progress callback.
        /// </summary>
        void Log(string line) => Dispatcher.Invoke(() =>
        {
            LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {line}\n");
            LogBox.ScrollToEnd();
        });

        async void Start_Click(object sender, RoutedEventArgs e)
        {
            if (!Uri.TryCreate(SiteBox.Text.Trim(), UriKind.Absolute, out var site)
                || !site.Host.EndsWith(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
            { Ui.Error("Bitte die URL einer SharePoint-Website angeben, z. B. https://musterfirma.sharepoint.com/sites/Test."); return; }
            if (string.IsNullOrWhiteSpace(ClientBox.Text) || string.IsNullOrWhiteSpace(TenantBox.Text))
            { Ui.Error("Client-ID und Tenant-ID der App-Registrierung angeben."); return; }

            // Each item's Tag must hold an integer string, parsed culture-independently.
            int rounds = int.Parse((string)((ComboBoxItem)RoundsBox.SelectedItem).Tag, CultureInfo.InvariantCulture);
            _cts = new CancellationTokenSource();
            StartButton.IsEnabled = false; CancelButton.IsEnabled = true; ResultText.Text = "Läuft …";
            var ct = _cts.Token;

            await Ui.Run(async () =>
            {
                var auth = new AdminAuth(ClientBox.Text.Trim(), TenantBox.Text.Trim()) { Interactive = true };

                Log("Netzweg wird geprüft …");
                var net = await NetworkProbe.RunAsync(site.Host, ct);

                using var target = new GraphConnectionTarget(auth, site, TenantBox.Text.Trim());
                var check = new ConnectionCheck(target) { Progress = Log };
                // By the argument order of the named call below, this is 100 small files and a 20
                // MB large file per round.
                var m = await check.MeasureAsync(rounds, 100, 20, ct);

                // Tagesmessung: alle 15 Minuten eine Kurzmessung für die angegebene Stundenzahl.
                List<(DateTime When, ConnectionMetrics M)>? day = null;
                // Only runs with the box ticked and a positive whole number of hours; otherwise
                // day stays null.
                if (DayBox.IsChecked == true && int.TryParse(DayHoursBox.Text, out var hours) && hours > 0)
                {
                    day = [(DateTime.Now, m)];
                    var until = DateTime.Now.AddHours(hours);
                    // With hours = 1 starting at 10:00, checks pass at 10:00, 10:15, 10:30 and
                    // 10:45, giving four short runs. Measurement time shifts later checks and can
                    // drop the last.
                    while (DateTime.Now.AddMinutes(15) <= until && !ct.IsCancellationRequested)
                    {
                        Log($"Nächste Kurzmessung um {DateTime.Now.AddMinutes(15):HH:mm}.");
                        // Cancelling during the wait leaves the loop instead of failing, so a
                        // report is still built from the measurements so far.
                        try { await Task.Delay(TimeSpan.FromMinutes(15), ct); } catch (OperationCanceledException) { break; }
                        // A new target is disposed after each short run, while auth is reused.
                        using var shortTarget = new GraphConnectionTarget(auth, site, TenantBox.Text.Trim());
                        day.Add((DateTime.Now, await new ConnectionCheck(shortTarget).MeasureAsync(1, smallFiles: 20, largeMB: 5, ct)));
                    }
                }

                Baseline? compare = string.IsNullOrWhiteSpace(CompareBox.Text) ? null : Baseline.Load(CompareBox.Text.Trim());
                var report = ConnectionVerdict.Build(site.AbsoluteUri, m, net, compare, day);

                // Ausgangsmessung speichern (für künftige Vergleiche).
                if (BaselineBox.IsChecked == true)
                {
                    // The location falls back to the machine name when the field is empty.
                    var b = new Baseline(string.IsNullOrWhiteSpace(LocationBox.Text) ? Environment.MachineName : LocationBox.Text.Trim(),
                        DateTime.UtcNow, Environment.MachineName, m.AsCounters());
                    var file = b.Save(Ui.ReportDirectory);
                    Log($"Ausgangsmessung gespeichert: {file}");
                }

                _report = report.Save(Ui.ReportDirectory, $"verbindung-{DateTime.Now:yyyyMMdd-HHmmss}");
                ResultText.Text = $"Ergebnis: {Report.LightText(report.Overall)} – " +
                                  $"Word-Datei (5 MB) speichern etwa {ConnectionVerdict.SaveSeconds(m, 5):N1} s, " +
                                  $"1.000 kleine Dateien etwa {ConnectionVerdict.SmallFilesMinutes(m, 1000):N0} min.";
                ReportButton.IsEnabled = true;
                Log($"Bericht: {_report}");
            }, msg => ResultText.Text = "Abgebrochen: " + msg);

            // Clearing _cts makes IsBusy false again once Ui.Run has returned.
            _cts.Dispose(); _cts = null;
            StartButton.IsEnabled = true; CancelButton.IsEnabled = false;
        }

        void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
        void Report_Click(object sender, RoutedEventArgs e) => Ui.Open(_report);
    }
}
