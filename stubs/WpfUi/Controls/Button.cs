// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// A plain WPF button; Appearance="Primary" paints it with the theme's accent brushes.
using System.Windows;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Secondary,
    Primary,
}

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Button),
            new PropertyMetadata(ControlAppearance.Secondary, OnAppearanceChanged));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private static void OnAppearanceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (Button)d;
        if ((ControlAppearance)e.NewValue == ControlAppearance.Primary)
        {
            ThemesDictionary.Use(button, BackgroundProperty, "AccentFillColorDefaultBrush");
            ThemesDictionary.Use(button, ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
        }
        else if ((ControlAppearance)e.OldValue == ControlAppearance.Primary)
        {
            button.ClearValue(BackgroundProperty);
            button.ClearValue(ForegroundProperty);
        }
    }
}
