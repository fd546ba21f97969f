/*
 * Code-behind for this view; construction only calls InitializeComponent.
 */
using System.Windows.Controls;

using LorvaLin.Drive.Config.ViewModels;

namespace LorvaLin.Drive.Config.Views;

public partial class StuckUploadsView
{
    public StuckUploadsView() => InitializeComponent();
}
