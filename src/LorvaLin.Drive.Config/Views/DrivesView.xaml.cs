using System.Windows.Controls;

using LorvaLin.Drive.Config.ViewModels;

namespace LorvaLin.Drive.Config.Views;

public partial class DrivesView
{
    /// <summary>
    /// Letter selection changes are forwarded to a DrivesPage; any other data context is ignored.
    /// </summary>
    public DrivesView() => InitializeComponent();

    /// <summary>Nach einem Wechsel des Laufwerksbuchstabens die Angaben dazu auf der Seite aktualisieren.</summary>
    private void Letter_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        (DataContext as DrivesPage)?.UpdateLetterInfo();
}
