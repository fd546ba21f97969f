// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// The theme brushes the project's XAML and code look up by key, as a light and a dark set.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme;

    public ThemesDictionary() => Fill(ApplicationTheme.Light);

    public ApplicationTheme Theme
    {
        get => _theme;
        set => Fill(value);
    }

    /// <summary>Lets a property follow a theme brush, if the application has one under that key.</summary>
    internal static void Use(FrameworkElement element, DependencyProperty property, string key)
    {
        if (element.TryFindResource(key) is not null)
        {
            element.SetResourceReference(property, key);
        }
    }

    private void Fill(ApplicationTheme theme)
    {
        _theme = theme;
        bool dark = theme == ApplicationTheme.Dark;
        Set("ApplicationBackgroundBrush", dark ? 0x202020 : 0xF3F3F3);
        Set("TextFillColorPrimaryBrush", dark ? 0xFFFFFF : 0x1A1A1A);
        Set("TextFillColorSecondaryBrush", dark ? 0xC5C5C5 : 0x5D5D5D);
        Set("ControlStrokeColorDefaultBrush", dark ? 0x3C3C3C : 0xE0E0E0);
        Set("AccentFillColorDefaultBrush", dark ? 0x60CDFF : 0x005FB8);
        Set("TextOnAccentFillColorPrimaryBrush", dark ? 0x000000 : 0xFFFFFF);
    }

    private void Set(string key, int rgb)
    {
        var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        brush.Freeze();
        this[key] = brush;
    }
}
