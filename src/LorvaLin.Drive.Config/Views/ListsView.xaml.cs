/*
 * Code-behind that only loads the markup layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace LorvaLin.Drive.Config.Views;

public partial class ListsView
{
    public ListsView() => InitializeComponent();
}
