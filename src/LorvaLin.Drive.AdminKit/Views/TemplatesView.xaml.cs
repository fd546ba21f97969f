/*
 * Backs a WPF panel with two tasks: exporting policy templates (ADMX/ADML) to a chosen folder, and
 * converting a product package into an Intune package. Both target boxes are prefilled under
 * Ui.ReportDirectory. Each Open button opens the folder typed in its own box. The packaging run
 * disables its button, passes the form values to IntunePackage.RunAsync inside Ui.Run, and streams
 * each output line into a log.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>
/// Exportiert die Richtlinien-Vorlagen (ADMX/ADML) in einen Zielordner und erstellt
/// aus dem LorvaLin.Drive-Paket ein Intune-Paket.
/// </summary>
public partial class TemplatesView : UserControl
{
    public TemplatesView()
    {
        InitializeComponent();
        TargetBox.Text = Path.Combine(Ui.ReportDirectory, "Vorlagen");
        IntuneTargetBox.Text = Path.Combine(Ui.ReportDirectory, "Intune-Paket");
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Takes the first PolicyDefinitions folder that exists, checking the one beside the
            // executable before the one under Program Files. If neither exists, admx is null when
            // passed to Templates.Export.
            string? admx = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "PolicyDefinitions"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             "LorvaLin.Drive", "PolicyDefinitions")
            }.FirstOrDefault(Directory.Exists);

            // Only the relative paths of the written files are listed. The Open button is enabled
            // only once an export returns without throwing.
            Written.ItemsSource = Templates.Export(TargetBox.Text.Trim(), admx).Select(t => t.RelativePath).ToList();
            OpenButton.IsEnabled = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Ui.Error(ex.Message);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e) => Ui.Open(TargetBox.Text.Trim());

    // Konvertiert das LorvaLin.Drive-Paket in ein fertiges Microsoft Win32 App Package (.intunewin).
    private async void Intune_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding quotes are stripped so a pasted quoted path still resolves. Either a ZIP
        // file or a folder passes the check.
        string package = PackageBox.Text.Trim().Trim('"');
        if (package.Length == 0 || (!File.Exists(package) && !Directory.Exists(package)))
        {
            Ui.Error("Bitte das LorvaLin.Drive-Paket angeben (ZIP oder entpackter Ordner mit install.cmd).");
            return;
        }

        IntuneButton.IsEnabled = false;
        IntuneLog.Clear();

        await Ui.Run(async () =>
        {
            // An empty tool box becomes null. Unsigned is set only when IsChecked is true, so an
            // unchecked or indeterminate box counts as false.
            var request = new IntunePackage.Request(
                package,
                IntuneTargetBox.Text.Trim(),
                ToolBox.Text.Trim().Trim('"') is { Length: > 0 } tool ? tool : null,
                UnsignedBox.IsChecked == true);

            // Dispatcher.Invoke puts each reported line on the control's UI thread before it is
            // appended to the log.
            int exitCode = await IntunePackage.RunAsync(request, line => Dispatcher.Invoke(
                () => IntuneLog.AppendText(line + Environment.NewLine)));

            // Exit code 0 means success. Any other value is reported in the log and leaves the
            // Intune Open button disabled.
            IntuneLog.AppendText(exitCode == 0
                ? "Fertig." + Environment.NewLine
                : $"Abgebrochen (Exit-Code {exitCode}), siehe Meldungen oben." + Environment.NewLine);
            IntuneOpenButton.IsEnabled = exitCode == 0;
        });

        IntuneButton.IsEnabled = true;
    }

    private void IntuneOpen_Click(object sender, RoutedEventArgs e) => Ui.Open(IntuneTargetBox.Text.Trim());
}
