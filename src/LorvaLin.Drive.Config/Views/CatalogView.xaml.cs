/*
 * Code-behind for this view; construction just runs InitializeComponent, nothing else.
 */
using System.Windows.Controls;

using LorvaLin.Drive.Policy;

namespace LorvaLin.Drive.Config.Views;

public partial class CatalogView
{
    public CatalogView() => InitializeComponent();
}
