/*
 * Main settings window bound to a MainViewModel, which it hands a delegate for reading the window
 * handle via the dispatcher, and whose export button opens a context menu.
 */
using System.Windows;
using System.Windows.Controls;
using LorvaLin.Drive.Config.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace LorvaLin.Drive.Config;

public partial class MainWindow : FluentWindow
{
    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        // Follows system theme changes only when no theme is forced.
        AppTheme.Watch(this);
        DataContext = model;
        // Liefert das Fensterhandle, auch aus anderen Threads.
        model.WindowHandle = () => Dispatcher.Invoke(() =>
            new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        ExportButton.ContextMenu.PlacementTarget = ExportButton;
        // A context menu sits outside the window's visual tree, so it gets the window's
        // DataContext explicitly for its bindings.
        ExportButton.ContextMenu.DataContext     = DataContext;
        ExportButton.ContextMenu.IsOpen          = true;
    }
}
