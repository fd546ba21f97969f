// Stand-in for WPF-UI (Wpf.Ui; not served by NuGet here), written from this project's callers.
// A plain WPF text box that draws its PlaceholderText (in an adorner) while it is empty.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TextBox),
            new PropertyMetadata(null, (d, _) => ((TextBox)d).UpdatePlaceholder()));

    private AdornerLayer? _layer;
    private Placeholder? _placeholder;

    public TextBox()
    {
        IsVisibleChanged += (_, _) => UpdatePlaceholder();
    }

    public string? PlaceholderText
    {
        get => (string?)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        UpdatePlaceholder();
    }

    private void UpdatePlaceholder()
    {
        bool show = IsVisible && !string.IsNullOrEmpty(PlaceholderText) && string.IsNullOrEmpty(Text);
        if (show && _placeholder is null && AdornerLayer.GetAdornerLayer(this) is { } layer)
        {
            _layer = layer;
            _placeholder = new Placeholder(this);
            layer.Add(_placeholder);
        }
        else if (!show && _placeholder is not null)
        {
            _layer?.Remove(_placeholder);
            _placeholder = null;
        }
        else
        {
            _placeholder?.InvalidateVisual();
        }
    }

    private sealed class Placeholder : Adorner
    {
        public Placeholder(TextBox box) : base(box) => IsHitTestVisible = false;

        protected override void OnRender(DrawingContext drawingContext)
        {
            var box = (TextBox)AdornedElement;
            var text = new FormattedText(box.PlaceholderText ?? "", CultureInfo.CurrentUICulture, box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                box.TryFindResource("TextFillColorSecondaryBrush") as Brush ?? Brushes.Gray,
                VisualTreeHelper.GetDpi(box).PixelsPerDip)
            {
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis,
                MaxTextWidth = Math.Max(1, box.ActualWidth - box.Padding.Left - box.Padding.Right - 8),
            };
            drawingContext.DrawText(text, new Point(box.BorderThickness.Left + box.Padding.Left + 3,
                box.BorderThickness.Top + box.Padding.Top + 1));
        }
    }
}
