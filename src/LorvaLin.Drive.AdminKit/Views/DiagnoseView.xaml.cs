/*
 * Builds a diagnostic package for this machine on a worker thread, streaming progress lines into
 * LogBox, then lets the user open the folder holding the resulting file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.AdminKit.Views
{
    public partial class DiagnoseView : UserControl
    {
        string? _zip;

        public DiagnoseView() => InitializeComponent();

        async void Start_Click(object sender, RoutedEventArgs e)
        {
            StartButton.IsEnabled = false;
            ResultText.Text = "Wird erstellt …";
            var sid = string.IsNullOrWhiteSpace(SidBox.Text) ? null : SidBox.Text.Trim();
            // Empty, non-numeric, zero or negative input falls back to 7 days.
            int days = int.TryParse(DaysBox.Text, out var d) && d > 0 ? d : 7;

            await Ui.Run(async () =>
            {
                // Die Paketerstellung ist synchron — vom UI-Thread nehmen.
                _zip = await Task.Run(() =>
                {
                    // The with-expression copies the source set and replaces only Days.
                    var sources = DiagnosticSources.ForThisMachine(AdminOps.CacheRoot(), sid) with { Days = days };
                    return DiagnosticPackage.Create(sources, Ui.ReportDirectory,
                        s => Dispatcher.BeginInvoke(() => LogBox.AppendText(s + " …\n")));
                });
                ResultText.Text = "Fertig: " + _zip + ". Vor dem Versand bitte INHALT.md ansehen.";
                OpenButton.IsEnabled = true;
            }, msg => ResultText.Text = msg);

            StartButton.IsEnabled = true;
        }

        /// <summary>
        /// Opens the package's folder, or passes null before any package exists.
        /// </summary>
        void Open_Click(object sender, RoutedEventArgs e) => Ui.Open(_zip == null ? null : Path.GetDirectoryName(_zip));
    }
}
