using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LorvaLin.Drive.Screenshots;

/// <summary>
/// Nimmt Fenster und Elemente als PNG auf (gemeinsame Quelle der drei WPF-Programme) und
/// schreibt je Foto eine Zeile „Datei, Bildunterschrift, Zustand“ in die Indexdatei (TSV).
/// </summary>
internal sealed class ScreenshotKit
{
    /// <summary>Schlichte Nachbildung des Desktophintergrunds unter Benachrichtigungen, Menüs und Dialogen.</summary>
    private static readonly Brush Desktop = new LinearGradientBrush(Color.FromRgb(0x1b, 0x3d, 0x6e), Color.FromRgb(0x6a, 0x9c, 0xd4), 45);

    private readonly string _folder;
    private readonly string _indexFile;

    public ScreenshotKit(string folder, string indexFile)
    {
        _folder = folder;
        _indexFile = Path.Combine(folder, indexFile);
        Directory.CreateDirectory(folder);
    }

    /// <summary>Ein geöffnetes Fenster in seiner aktuellen Größe.</summary>
    public void Window(Window window, string file, string caption, string state)
    {
        window.UpdateLayout();
        Pump(2);
        Save(Render(window, window.ActualWidth, window.ActualHeight, Brushes.White), file, caption, state);
    }

    /// <summary>Ein Element (Benachrichtigung, Menü) auf einem Ausschnitt des Desktops.</summary>
    public void OnDesktop(FrameworkElement element, string file, string caption, string state, Placement placement)
    {
        var desktop = new Border
        {
            Background = Desktop,
            Padding = placement == Placement.BottomRight ? new Thickness(120, 80, 16, 16) : new Thickness(48),
            Child = element,
        };
        desktop.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Save(Render(desktop, desktop.DesiredSize.Width, desktop.DesiredSize.Height, Desktop), file, caption, state);
    }

    /// <summary>Ein Dialogfenster in der Größe, die es auf dem Bildschirm hat (NaN: eigene Höhe), mittig auf dem Desktop; das Fenster wird danach geschlossen.</summary>
    public void DialogOnDesktop(Window window, string file, string caption, string state, double widthOnScreen, double heightOnScreen)
    {
        window.Width = widthOnScreen;
        if (!double.IsNaN(heightOnScreen)) window.Height = heightOnScreen;
        window.UpdateLayout();
        Pump(2);
        var image = Render(window, window.ActualWidth, window.ActualHeight, Brushes.White);
        window.Close();
        OnDesktop(new Image { Source = image, Width = image.PixelWidth, Height = image.PixelHeight, Stretch = Stretch.None }, file, caption, state, Placement.Center);
    }

    /// <summary>Lässt die Oberfläche Bindungen, Layout und Darstellung nachholen.</summary>
    public static void Pump(int rounds)
    {
        for (var i = 0; i < rounds; i++)
        {
            var frame = new DispatcherFrame();
            _ = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Func<bool>)(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
    }

    /// <summary>Zeichnet das Element auf den Hintergrund; ein Element ohne Fenster wird dazu erst angeordnet.</summary>
    public static BitmapSource Render(FrameworkElement element, double width, double height, Brush background)
    {
        if (PresentationSource.FromVisual(element) is null && VisualTreeHelper.GetParent(element) is null)
        {
            element.Measure(new Size(width, height));
            element.Arrange(new Rect(0, 0, width, height));
            element.UpdateLayout();
        }
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
        var backdrop = new DrawingVisual();
        using (var dc = backdrop.RenderOpen()) dc.DrawRectangle(background, null, new Rect(0, 0, width, height));
        bitmap.Render(backdrop);
        bitmap.Render(element);
        bitmap.Freeze();
        return bitmap;
    }

    private void Save(BitmapSource image, string file, string caption, string state)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var stream = File.Create(Path.Combine(_folder, file)))
            encoder.Save(stream);
        File.AppendAllText(_indexFile, $"{file}\t{caption}\t{state}{Environment.NewLine}");
    }
}
