// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// Listens on a window for Windows' theme change (WM_SETTINGCHANGE "ImmersiveColorSet") and applies
// the system theme when it differs from the application's.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class SystemThemeWatcher
{
    private const int WM_SETTINGCHANGE = 0x001A;

    public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica)
    {
        if (new WindowInteropHelper(window).Handle == IntPtr.Zero)
        {
            window.SourceInitialized += (_, _) => Hook(window);
        }
        else
        {
            Hook(window);
        }
    }

    private static void Hook(Window window) =>
        HwndSource.FromHwnd(new WindowInteropHelper(window).Handle)?.AddHook(
            (IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                if (msg == WM_SETTINGCHANGE && lParam != IntPtr.Zero
                    && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet"
                    && ApplicationThemeManager.GetSystemTheme() is var theme
                    && theme != ApplicationThemeManager.GetAppTheme())
                {
                    ApplicationThemeManager.Apply(theme);
                }

                return IntPtr.Zero;
            });
}
