/*
 * Maps each OverallState to a tray image from the application's tray-*.ico resources, and loads
 * each state's image at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorvaLin.Drive.Ipc;
namespace LorvaLin.Drive.UI;
internal static class TrayIcons
{
    // Cache pro verwendetem Zustand, damit die .ico-Dateien nicht bei jedem
    // Refresh neu geladen und dekodiert werden.
    private static readonly Dictionary<OverallState, ImageSource> Cache = [];
    public static ImageSource For(OverallState state)
    {
        if (Cache.TryGetValue(state, out var cached)) return cached;
        // Every state not listed, for example an error state, uses the error icon.
        var name = state switch
        {
            OverallState.Synchronized => "ok",
            OverallState.Loading => "loading",
            OverallState.NoConnection => "offline",
            _ => "error"
        };
        var frame = BitmapFrame.Create(
            new Uri($"pack://application:,,,/Assets/tray-{name}.ico", UriKind.Absolute),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Freezing makes the cached image immutable and shareable across threads.
        frame.Freeze();
        Cache[state] = frame;
        return frame;
    }
}
