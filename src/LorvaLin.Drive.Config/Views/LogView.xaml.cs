/*
 * Code-behind with no logic beyond the InitializeComponent call in its constructor.
 */
using System.Windows.Controls;

namespace LorvaLin.Drive.Config.Views;

public partial class LogView
{
    public LogView() => InitializeComponent();
}
