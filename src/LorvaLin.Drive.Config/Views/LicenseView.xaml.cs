/*
 * Code-behind for this view; its constructor only runs InitializeComponent.
 */
using System.Windows.Controls;

namespace LorvaLin.Drive.Config.Views;

public partial class LicenseView
{
    public LicenseView() => InitializeComponent();
}
