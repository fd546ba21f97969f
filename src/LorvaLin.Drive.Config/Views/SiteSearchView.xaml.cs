/*
 * Code-behind whose constructor does nothing but run InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.Config.Views;

public partial class SiteSearchView
{
    public SiteSearchView() => InitializeComponent();
}
