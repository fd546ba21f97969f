// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// Keeps the application's theme, switches the merged ThemesDictionary between its light and dark
// brush set and tells subscribers; no other theming.
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Wpf.Ui.Markup;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}

public delegate void ThemeChangedEvent(ApplicationTheme currentApplicationTheme, Color systemAccent);

public static class ApplicationThemeManager
{
    private static ApplicationTheme _theme = ApplicationTheme.Light;

    public static event ThemeChangedEvent? Changed;

    public static ApplicationTheme GetAppTheme() => _theme;

    public static void Apply(ApplicationTheme theme, WindowBackdropType backdrop = WindowBackdropType.Mica)
    {
        _theme = theme;
        if (Application.Current is { } app)
        {
            foreach (var dictionary in app.Resources.MergedDictionaries.OfType<ThemesDictionary>())
            {
                dictionary.Theme = theme;
            }
        }

        Changed?.Invoke(theme, SystemParameters.WindowGlassColor);
    }

    public static void ApplySystemTheme() => Apply(GetSystemTheme());

    /// <summary>Windows' app mode (Settings › Personalisation › Colours).</summary>
    internal static ApplicationTheme GetSystemTheme() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is 0 ? ApplicationTheme.Dark : ApplicationTheme.Light;
}
