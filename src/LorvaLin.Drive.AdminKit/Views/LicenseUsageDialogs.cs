using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using LorvaLin.Drive.AdminKit.LicenseUsage;

namespace LorvaLin.Drive.AdminKit.Views;

/// <summary>
/// Die Dialoge der Lizenznutzung: Hinweis zur Mitbestimmung, die zwei Bestätigungen vor der
/// Namensanzeige und die Namensliste (nur im Fenster, Export nach eigener Bestätigung).
/// </summary>
internal static class LicenseUsageDialogs
{
    /// <summary>Hinweis zur Mitbestimmung; „Ja“ bestätigt ihn.</summary>
    public static bool ConfirmNotice(Window? owner) =>
        Ask(owner, string.Join("\n\n", LicenseUsageNotice.HeaderLines()) + "\n\nHinweis gelesen und Einsatz geklärt?");

    /// <summary>Erste Bestätigung vor der Namensanzeige.</summary>
    public static bool ConfirmNamesFirst(Window? owner) =>
        Ask(owner, LicenseUsageNotice.NamesFirstConfirmation + "\n\nFortfahren?");

    /// <summary>Zweite Bestätigung: das Wort NAMEN eintippen und den Zweck wählen. Abbrechen liefert null.</summary>
    public static NamesConfirmation? ConfirmNamesSecond(Window? owner)
    {
        var word = new Wpf.Ui.Controls.TextBox { PlaceholderText = LicenseUsageNotice.NamesTypeWord, Margin = new Thickness(0, 0, 0, 8) };
        var purpose = new ComboBox { ItemsSource = LicenseUsageNotice.NamesPurposes, Margin = new Thickness(0, 0, 0, 8) };
        var other = new Wpf.Ui.Controls.TextBox { PlaceholderText = "Zweck beschreiben", Margin = new Thickness(0, 0, 0, 8) };
        var problem = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)) };
        var ok = new Button { Content = "Namen anzeigen", IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        NamesConfirmation? result = null;
        var dialog = Dialog(owner, "Namen anzeigen – zweite Bestätigung", ok, "Abbrechen",
            Label($"Zum Bestätigen das Wort {LicenseUsageNotice.NamesTypeWord} eintippen:"), word,
            Label("Zweck der Anzeige:"), purpose,
            Label($"Beschreibung (bei „{LicenseUsageNotice.PurposeOther}“ Pflicht):"), other, problem);
        ok.Click += (_, _) =>
        {
            var confirmation = new NamesConfirmation(word.Text, purpose.SelectedItem as string ?? "", other.Text);
            problem.Text = confirmation.Problem() ?? "";
            if (problem.Text.Length > 0) return;
            result = confirmation;
            dialog.DialogResult = true;
        };
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>Zeigt die Namen; gespeichert wird nichts, außer der Benutzer exportiert nach Bestätigung.</summary>
    public static void ShowNames(Window? owner, NamesResult names, LicenseUsageRunner runner, string account)
    {
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, ItemsSource = names.Users, Height = 360, Margin = new Thickness(0, 0, 0, 8) };
        grid.Columns.Add(new DataGridTextColumn { Header = "Benutzer (UPN)", Binding = new Binding(nameof(NamedUser.UserPrincipalName)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Letzte Anmeldung (UTC)", Binding = new Binding(nameof(NamedUser.LastSignInUtc)) { StringFormat = "dd.MM.yyyy HH:mm" } });
        var export = new Button { Content = "Exportieren …", Margin = new Thickness(0, 0, 8, 0) };
        var dialog = Dialog(owner, "Namen der aktiven Benutzer", export, "Schließen",
            Label($"{names.Users.Count} Benutzer. Zeitraum: {names.FromUtc.ToLocalTime():dd.MM.yyyy} bis {names.ToUtc.ToLocalTime():dd.MM.yyyy}; Quelle: {names.Source}; Zweck: {names.Purpose}."),
            Label(LicenseUsageNotice.NamesListHint), grid);
        export.Click += (_, _) =>
        {
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Namensliste exportieren",
                Filter = "CSV-Datei (*.csv)|*.csv",
                FileName = $"namen-lizenznutzung-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
            };
            if (save.ShowDialog(dialog) != true) return;
            try
            {
                if (runner.ExportNames(names, save.FileName, account, () => Ask(dialog, LicenseUsageNotice.NamesExportConfirmation)))
                    Ui.Info("Namensliste gespeichert: " + save.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Ui.Error(ex.Message); }
        };
        dialog.ShowDialog();
    }

    private static bool Ask(Window? owner, string message) => (owner is null
        ? MessageBox.Show(message, Ui.Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
        : MessageBox.Show(owner, message, Ui.Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No))
        == MessageBoxResult.Yes;

    private static TextBlock Label(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };

    /// <summary>Ein kleines Fenster mit dem Inhalt untereinander, unten die Aktion und die Schaltfläche zum Abbrechen.</summary>
    private static Window Dialog(Window? owner, string title, Button action, string cancel, params UIElement[] content)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var element in content) panel.Children.Add(element);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(action);
        buttons.Children.Add(new Button { Content = cancel, IsCancel = true });
        panel.Children.Add(buttons);
        return new Window
        {
            Title = Ui.Caption + " · " + title,
            Owner = owner,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Content = panel,
        };
    }
}
