/*
 * Window for the wizard that registers itself with AppTheme.Watch and binds the given model as its
 * data context. It closes when the model raises Completed or when Close_Click fires.
 */
using System.Windows;

using LorvaLin.Drive.Config.ViewModels;

namespace LorvaLin.Drive.Config;

public partial class WizardWindow
{
    public WizardWindow(WizardViewModel model)
    {
        InitializeComponent();
        AppTheme.Watch(this);
        DataContext = model;
        // Nach dem Abschluss einfach schließen.
        model.Completed += () => Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
