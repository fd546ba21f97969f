/*
 * Runs a read-only readiness check off the UI thread, built from the options chosen in the form.
 * If requested, it adds a sign-in-based library check for the configured drive mappings. The
 * result is flattened into grid rows and saved as a report, which Report_Click then opens.
 */
using System.Windows;
using System.Windows.Controls;
using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>Bereitschaftsprüfung (read-only), optional mit Prüfung der Bibliotheken nach Anmeldung.</summary>
public partial class ReadinessView : UserControl
{
    /// <summary>
    /// Path of the last saved report. It stays null until a run reaches the save step.
    /// </summary>
    private string? _report;

    public ReadinessView() => InitializeComponent();

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // The start button stays disabled while the check runs and is re-enabled after Ui.Run
        // returns.
        StartButton.IsEnabled = false; ResultText.Text = "Prüfung läuft …";
        await Ui.Run(async () =>
        {
            var env = new WindowsReadinessEnvironment();
            var options = new ReadinessOptions
            {
                HostPersistent = PersistentBox.SelectedIndex switch { 1 => true, 2 => false, _ => (bool?)null },
                TenantMigration = MigrationBox.IsChecked == true
            };
            // The check runs on the thread pool so the window stays responsive.
            var report = await Task.Run(() => ReadinessCheck.Run(env, options));
            if (LoginBox.IsChecked == true)
            {
                var machine = Ui.Machine;
                // The app registration is checked before any interactive sign-in is attempted.
                if (string.IsNullOrWhiteSpace(machine.ClientId) || string.IsNullOrWhiteSpace(machine.TenantId))
                    throw new InvalidOperationException("Für die Prüfung mit Anmeldung fehlt die App-Registrierung (Richtlinie bzw. config.json).");
                var drives = env.Configuration().Drives
                    .Select(d => (d.Label, d.Url)).ToList();
                if (drives.Count == 0)
                    throw new InvalidOperationException("Keine Laufwerkszuordnungen konfiguriert; Bibliotheken lassen sich nicht prüfen.");
                var siteUrl = new Uri(drives[0].Url).GetLeftPart(UriPartial.Authority);
                // The Graph section is inserted at index 0 so it comes first in the report and the
                // grid.
                report.Sections.Insert(0, await GraphReadiness.RunAsync(new AdminAuth(machine.ClientId, machine.TenantId) { Interactive = true },
                    machine.ClientId, siteUrl, drives, CancellationToken.None));
            }
            // Each item becomes one Row carrying its section heading, and a null recommendation
            // becomes an empty string.
            Grid.ItemsSource = report.Sections.SelectMany(s => s.Items.Select(i => new Row(Report.LightText(i.Light),
                s.Heading, i.Title, i.Detail, i.Recommendation ?? ""))).ToList();
            // The report name includes the local time to the second, so repeated runs get distinct
            // names.
            _report = report.Save(Ui.ReportDirectory, $"bereitschaft-{DateTime.Now:yyyyMMdd-HHmmss}");
            ResultText.Text = "Ergebnis: " + Report.LightText(report.Overall);
            // The report button is enabled only once a report has been saved.
            ReportButton.IsEnabled = true;
        }, msg => ResultText.Text = msg);
        StartButton.IsEnabled = true;
    }

    private void Report_Click(object sender, RoutedEventArgs e) => Ui.Open(_report);

    public sealed record Row(string Light, string Section, string Title, string Detail, string Recommendation);
}
