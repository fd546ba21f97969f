// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// Shows the title as a line of text; the window's own caption buttons stay in use.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TitleBar : TextBlock
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
            new PropertyMetadata(null, (d, e) => ((TitleBar)d).Text = (string?)e.NewValue ?? ""));

    public TitleBar()
    {
        Padding = new Thickness(12, 8, 12, 8);
    }

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}
