// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// A plain window: the system title bar stays, there is no backdrop effect; background and text
// follow the theme brushes when the app merges a ThemesDictionary.
using System.Windows;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Controls;

/// <summary>Backdrop a window asks for (accepted, without effect).</summary>
public enum WindowBackdropType
{
    Mica,
}

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty =
        DependencyProperty.Register(nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
            new PropertyMetadata(false));

    public FluentWindow()
    {
        ThemesDictionary.Use(this, BackgroundProperty, "ApplicationBackgroundBrush");
        ThemesDictionary.Use(this, ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }
}
