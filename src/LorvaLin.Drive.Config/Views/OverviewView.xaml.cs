using System.Windows.Controls;
using System.Windows.Input;

using LorvaLin.Drive.Config.ViewModels;

namespace LorvaLin.Drive.Config.Views;

public partial class OverviewView
{
    public OverviewView() => InitializeComponent();

    /// <summary>Doppelklick in eine Zeile führt den Bearbeiten-Befehl der Seite für den gewählten Eintrag aus.</summary>
    private void DriveGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the data context is an OverviewPage with a selection and editing is
        // currently allowed.
        if (DataContext is OverviewPage { Selected: not null } page && page.EditCommand.CanExecute(null))
            page.EditCommand.Execute(null);
    }
}
