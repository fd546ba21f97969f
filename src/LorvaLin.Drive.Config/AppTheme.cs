using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace LorvaLin.Drive.Config;

/// <summary>
/// Hell-/Dunkel-Unterstützung: die eigenen Pinsel werden bei jedem
/// Themenwechsel neu gesetzt.
/// </summary>
internal static class AppTheme
{
    /// <summary>Vom Selbsttest: ein gewähltes Thema festhalten und nicht dem
    /// Betriebssystem folgen, sonst ließen sich die Agentik-Seiten nicht in
    /// beiden Fassungen rendern.</summary>
    public static ApplicationTheme? Forced { get; set; }

    /// <summary>Meldet sich für Themenwechsel an, wendet das gewählte oder das
    /// System-Thema an und setzt die Pinsel.</summary>
    public static void Initialize()
    {
        // Subscribed before applying, so the brushes follow both the initial apply and every later
        // switch.
        ApplicationThemeManager.Changed += static (theme, _) => SetBrushes(theme);

        if (Forced is { } theme)
        {
            ApplicationThemeManager.Apply(theme, Wpf.Ui.Controls.WindowBackdropType.Mica);
        }
        else
        {
            ApplicationThemeManager.ApplySystemTheme();
        }

        // Set directly as well, so the brushes exist even when applying raises no Changed event.
        SetBrushes(ApplicationThemeManager.GetAppTheme());
    }

    /// <summary>Führt ein Fenster in den systemweiten Wechsel. Ein Fenster mit
    /// gewähltem Thema bleibt, wie es ist.</summary>
    public static void Watch(Window window)
    {
        // With a forced theme no watcher is attached, so an OS theme change cannot override it.
        if (Forced is null)
        {
            SystemThemeWatcher.Watch(window, Wpf.Ui.Controls.WindowBackdropType.Mica);
        }
    }

    public static bool IsDark => ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;

    private static void SetBrushes(ApplicationTheme theme)
    {
        bool dark = theme == ApplicationTheme.Dark;
        // Each switch replaces the resource entries with new brushes instead of changing the old
        // ones.
        var resources = Application.Current.Resources;
        resources["WarningTextBrush"] = Frozen(dark
            ? Color.FromRgb(0xFC, 0xC8, 0x6B)
            : Color.FromRgb(0x9D, 0x5D, 0x00));
        resources["ErrorTextBrush"] = Frozen(dark
            ? Color.FromRgb(0xFF, 0x99, 0xA4)
            : Color.FromRgb(0xC4, 0x2B, 0x1C));
        resources["BannerBackgroundBrush"] = Frozen(dark
            ? Color.FromRgb(0x43, 0x35, 0x19)
            : Color.FromRgb(0xFF, 0xF4, 0xCE));
        resources["BannerTextBrush"] = Frozen(dark
            ? Color.FromRgb(0xFC, 0xE1, 0x00)
            : Color.FromRgb(0x5C, 0x44, 0x00));
        resources["SnapshotBackgroundBrush"] = Frozen(dark
            ? Color.FromRgb(0x20, 0x20, 0x20)
            : Colors.White);
    }

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes are immutable and can be used from any thread.
        brush.Freeze();

        return brush;
    }
}
