/*
 * Builds a refresh bar: a horizontal row holding a button whose Command binds to RefreshNowCommand
 * and a text block bound to RefreshResult, both resolved from the inherited DataContext, plus a
 * hint line below. Setting Hint triggers the property's change callback, which runs UpdateHint to
 * fill and show or hide that line.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorvaLin.Drive.Config.Controls;

/// <summary>
///„Jetzt aktualisieren" plus Ergebniszeile plus optionalem Hinweis,
/// gebunden an <c>RefreshNowCommand</c>/<c>RefreshResult</c> des DataContext.
/// </summary>
public sealed class RefreshNowBar : StackPanel
{
    private readonly TextBlock _hint;

    public RefreshNowBar()
    {
        _hint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // No Source is given for either binding, so both resolve against whatever DataContext the
        // bar inherits once it is placed in a view.
        Margin = new Thickness(0, 12, 0, 12);
        MaxWidth = 900;
        HorizontalAlignment = HorizontalAlignment.Left;

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var button = new Button
        {
            Content = "Jetzt aktualisieren",
            Padding = new Thickness(14, 6, 14, 6),
            ToolTip = "Fragt die Quelle sofort neu ab (höchstens einmal je 30 Sekunden je " +
                      "Laufwerk). Weggefallene Einträge werden erst nach zwei " +
                      "erfolgreichen Durchläufen entfernt.",
        };
        button.SetBinding(Button.CommandProperty, new System.Windows.Data.Binding("RefreshNowCommand"));
        var result = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 700,
        };
        result.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("RefreshResult"));
        row.Children.Add(button);
        row.Children.Add(result);
        Children.Add(row);
        Children.Add(_hint);
    }

    public static readonly DependencyProperty HintProperty =
        DependencyProperty.Register(nameof(Hint), typeof(string), typeof(RefreshNowBar),
            new PropertyMetadata(null, static (d, _) => ((RefreshNowBar)d).UpdateHint()));

    /// <summary>Hinweiszeile; null/leer → ausgeblendet.</summary>
    public string? Hint
    {
        get => (string?)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    private void UpdateHint()
    {
        _hint.Text = Hint ?? "";
        // An empty string collapses the line like null, but whitespace such as " " still shows it.
        _hint.Visibility = string.IsNullOrEmpty(Hint) ? Visibility.Collapsed : Visibility.Visible;
    }
}
