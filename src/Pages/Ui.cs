/*
 * Builds the shared controls: Ui makes styled labels, buttons, entries, rows, columns, choice rows
 * and cards from the theme colours, and Overlay is a hidden full-page layer whose centred card
 * Show fills and reveals. ConfirmView, PromptView and ProSheet are overlays that refill the card
 * on each Open and call the caller back when the user answers; SettingsView changes the language
 * through a callback. Buttons take an id that becomes their AutomationId.
 */
using Calvefen.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Calvefen.Pages;

/// <summary>Builders for the labels, buttons and boxes every page uses.</summary>
public static class Ui
{
    /// <summary>
    /// Uses the Segoe MDL2 Assets icon font, so glyph strings are characters of that font.
    /// </summary>
    public static Label Glyph(string glyph, double size, Color color) => new()
    {
        Text = glyph, FontFamily = "Segoe MDL2 Assets", FontSize = size, TextColor = color,
        HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center
    };

    public static Label Text(string text, double size, Color color, FontAttributes attributes = FontAttributes.None) => new()
    {
        Text = text, FontSize = size, TextColor = color, FontAttributes = attributes, LineBreakMode = LineBreakMode.WordWrap
    };

    /// <summary>A button; id becomes its AutomationId, accent marks a page's main action.</summary>
    public static Button Button(string text, Action onTap, string? id = null, bool accent = false)
    {
        var b = new Button
        {
            Text = text, AutomationId = id, FontSize = 14, CornerRadius = 8, Padding = new Thickness(14, 6),
            BackgroundColor = accent ? Theme.Accent : Theme.Surface3, TextColor = accent ? Theme.OnAccent : Theme.Text
        };
        b.Clicked += (_, _) => onTap();
        return b;
    }

    /// <summary>
    /// MinimumWidthRequest keeps the entry at least 200 wide even when empty.
    /// </summary>
    public static Entry Entry(string placeholder, string? id = null, string text = "") => new()
    {
        Placeholder = placeholder, AutomationId = id, Text = text, TextColor = Theme.Text,
        PlaceholderColor = Theme.TextDim, BackgroundColor = Theme.Surface, MinimumWidthRequest = 200
    };

    public static HorizontalStackLayout Row(params View[] views)
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        foreach (var v in views) row.Add(v);
        return row;
    }

    public static VerticalStackLayout Column(params View[] views)
    {
        var column = new VerticalStackLayout { Spacing = 10 };
        foreach (var v in views) column.Add(v);
        return column;
    }

    /// <summary>A row of buttons, one per choice; the chosen one is drawn in the accent colour.</summary>
    public static HorizontalStackLayout Choice<T>(IEnumerable<(T Value, string Text)> choices, T initial, Action<T> onPick)
    {
        var row = Row();
        foreach (var (value, text) in choices)
        {
            // The button's own action does nothing; the handler added below recolours and reports.
            // Only the choice equal to initial, by Equals, starts in the accent colour.
            var b = Button(text, () => { }, null, Equals(value, initial));
            b.Clicked += (_, _) =>
            {
                // Every button in the row returns to the neutral background except the tapped one.
                foreach (var other in row.Children.OfType<Button>()) other.BackgroundColor = other == b ? Theme.Accent : Theme.Surface3;
                onPick(value);
            };
            row.Add(b);
        }
        return row;
    }

    /// <summary>Choice over an enum's values, named by L.T(prefix + value).</summary>
    public static HorizontalStackLayout Choice<T>(string prefix, T initial, Action<T> onPick) where T : struct, Enum =>
        Choice(Enum.GetValues<T>().Select(v => (v, L.T(prefix + v))), initial, onPick);

    public static Border Card(View content) => new()
    {
        Content = content, Padding = new Thickness(16), BackgroundColor = Theme.Surface, Stroke = new SolidColorBrush(Theme.Stroke),
        StrokeShape = new RoundRectangle { CornerRadius = 12 }
    };
}

/// <summary>A dimmed layer over the page with a card in its middle; Show fills and opens it, Close hides it.</summary>
public class Overlay : Grid
{
    protected readonly VerticalStackLayout Body = new() { Spacing = 12 };

    public Overlay()
    {
        IsVisible = false;
        // Translucent black over the whole page; the overlay starts hidden until Show.
        BackgroundColor = Color.FromArgb("#B3000000");
        var card = Ui.Card(new ScrollView { Content = Body });
        (card.WidthRequest, card.Padding, card.HorizontalOptions, card.VerticalOptions) = (460, new Thickness(22), LayoutOptions.Center, LayoutOptions.Center);
        Add(card);
    }

    protected void Show(params View[] views)
    {
        // Each Show replaces whatever the previous one put in the card.
        Body.Clear();
        foreach (var v in views) Body.Add(v);
        IsVisible = true;
    }

    /// <summary>
    /// Virtual so PromptView can report cancelling.
    /// </summary>
    public virtual void Close() => IsVisible = false;
}

/// <summary>Asks yes or no.</summary>
public sealed class ConfirmView : Overlay
{
    /// <summary>
    /// Yes closes before calling onYes, so onYes may open another overlay, or this one again,
    /// without it being hidden afterwards.
    /// </summary>
    public void Open(string message, string yesText, Action onYes) => Show(Ui.Text(message, 16, Theme.Text),
        Ui.Row(Ui.Button(L.T("CANCEL"), Close, "ConfirmNo"), Ui.Button(yesText, () => { Close(); onYes(); }, "ConfirmYes", true)));
}

/// <summary>A one-line text box; closing it without OK raises Cancelled.</summary>
public sealed class PromptView : Overlay
{
    public event Action? Cancelled;

    public void Open(string title, Action<string> onOk, bool secret = false, string initial = "")
    {
        var entry = Ui.Entry(title, "PromptEntry", initial);
        entry.IsPassword = secret;
        // OK hides the overlay directly, not through Close, so Cancelled is not raised; Enter in
        // the entry does the same, and a null text is passed on as empty.
        void Ok()
        {
            IsVisible = false;
            onOk(entry.Text ?? "");
        }
        entry.Completed += (_, _) => Ok();
        Show(Ui.Text(title, 16, Theme.Text), entry,
            Ui.Row(Ui.Button(L.T("CANCEL"), Close, "PromptCancel"), Ui.Button(L.T("OK"), Ok, "PromptOk", true)));
    }

    public override void Close()
    {
        // Only a visible prompt raises Cancelled, so closing twice reports once.
        if (!IsVisible) return;
        base.Close();
        Cancelled?.Invoke();
    }
}

/// <summary>Settings: the language, switched at once (the page is rebuilt in it).</summary>
public sealed class SettingsView : ScrollView
{
    public SettingsView(IHost host, Action<string> setLanguage)
    {
        // The current language starts selected; picking it again does nothing.
        Content = new VerticalStackLayout
        {
            Spacing = 14, Padding = new Thickness(32),
            Children =
            {
                Ui.Text(L.T("NAV_SETTINGS"), 26, Theme.Text, FontAttributes.Bold),
                Ui.Text(L.T("LANGUAGE"), 15, Theme.TextDim),
                Ui.Choice(L.Languages.Select(c => (c, L.T("LANG_" + c))), L.Code, c => { if (c != L.Code) setLanguage(c); })
            }
        };
    }
}

/// <summary>The Pro sheet: why it opened, the three offers bought through the Store, and what Pro lifts.</summary>
public sealed class ProSheet : Overlay
{
    public void Open(ProRequest request)
    {
        // Shows the active state at once when Pro is already owned.
        var status = Ui.Text(ProManager.IsPro ? L.T("PRO_STATE_ACTIVE_SHORT") : "", 14, Theme.Accent);
        // Each offer buys through ProManager; the message is shown either way, and only a success
        // closes the sheet and resumes the waiting run, if any.
        Button Offer(string key, string storeId) => Ui.Button(L.T(key), async () =>
        {
            var (ok, message) = await ProManager.PurchaseAsync(storeId);
            status.Text = message;
            if (!ok) return;
            Close();
            request.Resume?.Invoke();
        }, key, true);
        // Without a reason the general pitch is shown; the limits text takes the six free-tier
        // limits in this order.
        Show(Ui.Text(L.T("PRO_TITLE"), 22, Theme.Text, FontAttributes.Bold), Ui.Text(request.Reason ?? L.T("PRO_PITCH"), 15, Theme.Text),
            Ui.Text(L.F("PRO_LIFTS", Limits.FreeMergeFiles, Limits.FreeImages, Limits.FreeExportPages, Limits.FreeExportDpi, Limits.FreeOcrPages, Limits.FreeSavedSignatures), 13, Theme.TextDim),
            Offer("PRO_MONTH", ProAddOn.StoreId), Offer("PRO_YEAR", ProYearlyAddOn.StoreId), Offer("PRO_LIFE", LifetimeAddOn.StoreId),
            status, Ui.Button(L.T("CLOSE"), Close, "ProClose"));
    }
}
