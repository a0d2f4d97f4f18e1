using Microsoft.Maui.Controls.Shapes;
using Calvefen.Services;

namespace Calvefen;

/// <summary>
/// One nav-rail entry: a glyph + label row with a tap zone, whose look is driven from the active page.
/// The label drops out when the rail narrows to icon-only; the tap target is a near-transparent Button laid over
/// the Border, and gets a stable AutomationId plus accessible name for UIA.
/// </summary>
internal sealed class RailItem
{
    private readonly Border _view;
    private readonly Button _hit;
    private readonly Label _icon, _text;
    private readonly Grid _grid, _host;

    public RailItem(string id, string glyph, string text, Action onTap)
    {
        _icon = Pages.Ui.Glyph(glyph, 16, Theme.TextDim);
        _icon.WidthRequest = 22;
        _text = new Label { Text = text, FontSize = 14, TextColor = Theme.TextDim, VerticalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.TailTruncation };
        _grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 12,
            Padding = new Thickness(12, 0),
            HeightRequest = 40,
        };
        _grid.Add(_icon, 0, 0);
        _grid.Add(_text, 1, 0);
        _view = new Border { Content = _grid, StrokeThickness = 0, StrokeShape = new RoundRectangle { CornerRadius = 10 }, BackgroundColor = Colors.Transparent };
        // Transparent hit target over the look; it carries the AutomationId (a Button has the best-known UIA shape).
        _hit = new Button { AutomationId = id, BackgroundColor = Colors.Transparent, BorderWidth = 0, CornerRadius = 10, Text = "", Opacity = 0.01 };
        // Description and tooltip go on the button, not the label, because the button is what UIA
        // exposes.
        SemanticProperties.SetDescription(_hit, text);
        ToolTipProperties.SetText(_hit, text);
        _hit.Clicked += (_, _) => onTap();
        _host = new Grid();
        // _hit is added after _view so it sits on top in z-order and receives every tap over the
        // row.
        _host.Add(_view);
        _host.Add(_hit);
    }

    public View View => _host;

    /// <summary>
    /// Only colors and weight change, so the row height stays 40 and the rail does not shift on
    /// selection.
    /// </summary>
    public void SetActive(bool active)
    {
        _view.BackgroundColor = active ? Theme.Surface3 : Colors.Transparent;
        _icon.TextColor = active ? Theme.Accent : Theme.TextDim;
        _text.TextColor = active ? Theme.Text : Theme.TextDim;
        _text.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
    }

    /// <summary>Icon-only when narrow: hide the label, center the glyph, and let it span both columns.</summary>
    public void SetWide(bool wide)
    {
        _text.IsVisible = wide;
        // Padding drops to zero when narrow so the 22-wide glyph centers in the rail instead of
        // being pushed right.
        _grid.Padding = wide ? new Thickness(12, 0) : new Thickness(0);
        _icon.HorizontalOptions = wide ? LayoutOptions.Start : LayoutOptions.Center;
        // Spanning both columns lets the centered glyph use the full row width once the label
        // column is hidden.
        Grid.SetColumnSpan(_icon, wide ? 1 : 2);
    }

    /// <summary>The label can change (e.g. "Open PDF" ↔ the file name) - keep name and tooltip current.</summary>
    public void SetText(string text)
    {
        _text.Text = text;
        SemanticProperties.SetDescription(_hit, text);
        ToolTipProperties.SetText(_hit, text);
    }
}
