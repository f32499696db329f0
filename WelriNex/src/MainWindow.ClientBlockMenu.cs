/*
 * Builds the pieces of a customer list entry from a JSON customer record: a clickable card with an
 * avatar, contact lines and an optional map pin, a wrap of action pills, and a small "More" menu.
 * ClientBlock and RowActions read the record through JsonFields, and every pill is made by ClAct,
 * whose click handler swallows the event and turns exceptions into toasts. The More pill calls
 * OpenClientMenu, which places a menu under its anchor and passes it to ShowFloat. ShowFloat and
 * ClearFloatLayer share the _overlay panel with the sheet code and coordinate through the
 * _floatLayer, _sheetOn and _clientSheet flags.
 */
using System;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Returns a Grid whose single cell holds the card button and, when any address part exists, a
    /// pin button laid on top at the bottom right. The open callback runs on a card click; the pin
    /// runs its own address lookup instead.
    /// </summary>
    private Control ClientBlock(JsonElement rec, Action open)
    {
        var first = JsonFields.S(rec, "first");
        var last = JsonFields.S(rec, "last");
        var name = JsonFields.S(rec, "name");
        // The name falls back to first and last joined and trimmed, so first "Ana" with an empty
        // last gives "Ana", and two empty parts give an empty name.
        if (name.Length == 0)
            name = (first + " " + last).Trim();
        var phone = JsonFields.S(rec, "phone");
        var email = JsonFields.S(rec, "email");
        // Initials take the first character of each part, so "ana" and "lee" give "AL"; a record
        // with neither part shows "CL".
        var initials = ((first.Length > 0 ? first[0].ToString() : "")
            + (last.Length > 0 ? last[0].ToString() : "")).ToUpperInvariant();
        if (initials.Length == 0) initials = "CL";
        // The displayed address uses only street and city, while the map query also adds state and
        // zip. A record with only a zip therefore shows no address line but still gets a pin.
        var addr = string.Join(", ", new[] { JsonFields.S(rec, "address"), JsonFields.S(rec, "city") }.Where(s => s.Length > 0));
        var mapQuery = string.Join(", ", new[]
        {
            JsonFields.S(rec, "address"), JsonFields.S(rec, "city"), JsonFields.S(rec, "state"), JsonFields.S(rec, "zip"),
        }.Where(s => s.Length > 0));

        const FontWeight W5 = FontWeight.Medium, W7 = FontWeight.Bold;
        const string Ink = "#1F2937", Sub = "#6B7280", Muted = "#475569";

        var body = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The name column is star-sized so a long name trims with an ellipsis, while the Auto
        // column keeps the phone at full width on the right.
        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        nameRow.Children.Add(new TextBlock
        {
            Text = name, FontWeight = W5, FontSize = 14, Foreground = BrushOf(Ink),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        if (phone.Length > 0)
        {
            var phoneLine = new TextBlock
            {
                Text = phone, FontSize = 11, FontWeight = W7, Foreground = BrushOf("#334155"),
                Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(phoneLine, 1);
            nameRow.Children.Add(phoneLine);
        }
        body.Children.Add(nameRow);
        if (email.Length > 0)
            body.Children.Add(new TextBlock
                { Text = email, FontSize = 12, Foreground = BrushOf(Sub), TextTrimming = TextTrimming.CharacterEllipsis,
                  Margin = new Thickness(0, 2, 0, 0) });
        if (addr.Length > 0)
            body.Children.Add(new TextBlock
                { Text = addr, FontSize = 12, Foreground = BrushOf(Muted), TextWrapping = TextWrapping.Wrap,
                  Margin = new Thickness(0, 2, mapQuery.Length > 0 ? 26 : 0, 0) });    // clears the pin

        var avatar = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#7C3AED"), 0),
                    new GradientStop(Color.Parse("#C026D3"), 1),
                },
            },
            Child = new TextBlock
            {
                Text = initials, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold,
                FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The avatar column is Auto (28 plus a 10 right margin) and the text body takes the
        // remaining width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Children.Add(avatar);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);

        var openButton = new Button
        {
            Classes = { "quiet" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand),
            Content = row,
        };
        openButton.Click += (_, _) => open();

        // The pin is a sibling laid over openButton rather than inside it, so pressing it does not also
        // open the customer.
        var host = new Grid();
        host.Children.Add(openButton);
        // The pin is only built when at least one of address, city, state or zip is non-empty; its
        // bottom-right alignment inside the host cell is why the address line reserves right
        // margin.
        if (mapQuery.Length > 0)
        {
            var title = name;
            var pin = new Button
            {
                Classes = { "quiet" }, Width = 22, Height = 22, Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 0, 1),
                Background = BrushOf("#FEF2F2"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "⌖", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#DC2626"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            ToolTip.SetTip(pin, "View map");
            // Guard shows why no map opens ("Could not find that address.").
            pin.Click += (_, _) => _ = Guard(() => OpenAddressAsync(mapQuery, title));
            host.Children.Add(pin);
        }
        return host;
    }
    /// <summary>
    /// Call is enabled only with a phone, Email and Review only when the email contains '@', and
    /// Quote and More always. A dimmed pill still clicks, and its action re-checks the same
    /// condition and toasts instead of acting. The greeting name falls back to "Customer".
    /// </summary>
    private Panel RowActions(JsonElement rec)
    {
        var cid = JsonFields.I(rec, "id");
        var name = JsonFields.S(rec, "name");
        if (name.Length == 0) name = (JsonFields.S(rec, "first") + " " + JsonFields.S(rec, "last")).Trim();
        var phone = JsonFields.S(rec, "phone");
        var email = JsonFields.S(rec, "email");
        var dear = name.Length > 0 ? name : "Customer";

        var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(ClAct("Call", 0xE717, "#D1FAE5", "#065F46", "#047857", phone.Length > 0,
            () => { if (phone.Length == 0) Toast("No phone on file for this customer"); else Dial(phone); }));
        bar.Children.Add(ClAct("Email", 0xE715, "#F0F9FF", "#0369A1", "#0284C7", email.Contains('@'),
            () => { if (!email.Contains('@')) Toast("No email on file for this customer."); else OpenCompose(email, "Message from " + _companyName, $"Dear {dear},\n\n"); }));
        // JsonElement.Clone gives an element that no longer depends on the source JsonDocument, so
        // the Review and Quote lambdas can still read it after that document is disposed.
        var snap = rec.Clone();
        bar.Children.Add(ClAct("Review", 0xE734, "#F5F3FF", "#5B21B6", "#7C3AED", email.Contains('@'),
            () => { if (!email.Contains('@')) Toast("No email on file for this customer."); else Guard(() => RequestReview(snap)); }));
        bar.Children.Add(ClAct("Quote", 0xE8A5, "#FFF7ED", "#9A3412", "#C2410C", true,
            () => Guard(() => OpenEstimateForClient(snap))));
        // The button is declared first so the lambda can pass itself as the menu anchor; the
        // lambda only runs on click, after the assignment.
        Button? more = null;
        more = ClAct("", 0xE10C, "#FFFFFF", "#0F172A", "#94A3B8", true, () => OpenClientMenu(more!, cid, name));
        ToolTip.SetTip(more, "More");
        bar.Children.Add(more);
        return bar;
    }
    /// <summary>
    /// When on is false the pill keeps its handler but is drawn greyed: gray ink, white fill, gray
    /// border and 0.4 opacity. An empty text gives an icon-only pill, as used for More.
    /// </summary>
    private Button ClAct(string text, int icon, string bg, string ink, string border, bool on, Action go)
    {
        var fg = BrushOf(on ? ink : "#6B7280");
        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        inner.Children.Add(new TextBlock
        {
            Text = Ico(icon), FontFamily = IconFont, FontSize = 12, Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        });
        if (text.Length > 0)
            inner.Children.Add(new TextBlock
                { Text = text, FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = fg,
                  VerticalAlignment = VerticalAlignment.Center });
        var b = new Button
        {
            Classes = { "quiet" }, Content = inner,
            Background = BrushOf(on ? bg : "#FFFFFF"), Opacity = on ? 1 : 0.4,
            BorderBrush = BrushOf(on ? border : "#94A3B8"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 5),
            Margin = new Thickness(0, 0, 6, 6), MinHeight = PillH,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand),
        };
        b.Click += (_, e) =>
        {
            e.Handled = true;                       // the row's view handler must not also fire
            // Any exception from the action becomes a toast; for example Dial throwing "No phone
            // on file." shows that message rather than escaping the event.
            try { go(); } catch (Exception ex) { Toast(ex.Message); }
        };
        return b;
    }
    /// <summary>
    /// Walks from the source up through its visual parents and reports whether it or any ancestor
    /// is a Button, TextBox or ComboBox. A null source, or one that is not a Visual, gives false.
    /// </summary>
    private static bool InChrome(object? src)
    {
        for (var v = src as Visual; v != null; v = v.GetVisualParent())
            if (v is Button or TextBox or ComboBox)
                return true;
        return false;
    }
    private void OpenListedClient(int id)
    {
        if (_fly != null) _fly.IsOpen = false;
        _hoverSeq++;
        // Ids below 1 count as missing, so no editor opens for them.
        if (id < 1) { Toast("This customer has no id on file."); return; }
        Guard(() => OpenClientEditor(id, ""));
    }
    /// <summary>
    /// Without an overlay panel the layer is shown as a 720-wide sheet instead. Otherwise any open
    /// client sheet and popup are closed, the sheet flag is cleared and the overlay is rebuilt from
    /// scratch with no dim background of its own.
    /// </summary>
    private void ShowFloat(Control layer, int topInset, bool shade)
    {
        if (_overlay is null) { ShowSheet(layer, 720, false); return; }
        if (_clientSheet) CloseClientSheet();
        if (_pop is not null) { _pop.IsOpen = false; _pop.Child = null; }
        _sheetOn = false;
        _floatLayer = true;
        _overlay.Background = null;
        _overlay.Children.Clear();

        // The stage has a fixed top row of topInset pixels (negative values clamp to 0) and a star
        // row below, so a topInset of 48 gives "48,*".
        var stage = new Grid { RowDefinitions = new RowDefinitions(Math.Max(0, topInset) + ",*") };
        stage.Children.Add(new Border { IsHitTestVisible = false });   // keep the top bar clickable
        var dim = new Grid();
        var backdrop = new Border
        {
            Background = shade
                ? new SolidColorBrush(Color.Parse("#73334255"), 1)
                : Brushes.Transparent,
        };
        // Pressing anywhere on the backdrop outside the layer dismisses it; the layer is added
        // after the backdrop, so it draws on top and gets its own presses.
        backdrop.PointerPressed += (_, e) => { ClearFloatLayer(); e.Handled = true; };
        dim.Children.Add(backdrop);
        dim.Children.Add(layer);
        Grid.SetRow(dim, 1);
        stage.Children.Add(dim);
        _overlay.Children.Add(stage);
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
    }
    /// <summary>
    /// Does nothing unless a float layer is showing.
    /// </summary>
    private void ClearFloatLayer()
    {
        if (!_floatLayer || _overlay is null) return;
        _floatLayer = false;
        // If a sheet is still using the overlay, only the flag is cleared and the overlay stays
        // up. Otherwise it is hidden, emptied and given back the dim background that ShowFloat
        // removed.
        if (_clientSheet || _sheetOn) return;
        _overlay.IsVisible = false;
        _overlay.IsHitTestVisible = true;
        _overlay.Children.Clear();
        _overlay.Background = new SolidColorBrush(Color.Parse("#66000000"), 1);
    }
    // One row of the customer "More" menu; the menu closes before the row's action runs.
    private Button MenuItem(string text, string color, Action act)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = text, Foreground = BrushOf(color), FontWeight = FontWeight.SemiBold, FontSize = 13 },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(10, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        b.Click += (_, _) => { if (_fly != null) _fly.IsOpen = false; act(); };
        return b;
    }

    /// <summary>
    /// Any open flyout is closed first. The menu always offers Open customer, and it offers Delete
    /// only when OfficeAdmin() is true.
    /// </summary>
    private void OpenClientMenu(Control anchor, int id, string name)
    {
        if (_fly != null) _fly.IsOpen = false;
        var stack = new StackPanel { MinWidth = 220, Spacing = 2 };
        stack.Children.Add(MenuItem("Open customer", "#0F172A", () =>
        {
            if (id < 1) { Toast("This customer has no id on file."); return; }
            Guard(() => OpenClientEditor(id, ""));
        }));
        if (OfficeAdmin())
            stack.Children.Add(MenuItem("Delete customer…", "#BE123C",
                () => OpenDelete(id, name)));
        var menu = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5),
            Padding = new Thickness(6), MinWidth = 220, CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            BoxShadow = BoxShadows.Parse("0 12 32 0 #380F172A"), Child = stack,
        };
        // The point 6 pixels below the anchor's bottom edge, in window coordinates; TranslatePoint
        // returns null when no transform exists, and the fallbacks 12 and BarH + 8 then apply.
        var pos = anchor.TranslatePoint(new Point(0, anchor.Bounds.Height + 6), this);
        // The menu's left edge sits 230 pixels left of the anchor's right edge, never below 8. An
        // anchor at x 500 and 40 wide gives 310, and in a 500-wide window the next line pulls it
        // back to 252.
        var x = Math.Max(8, pos.HasValue ? pos.Value.X + anchor.Bounds.Width - 230 : 12);
        // BarH is subtracted because ShowFloat's top row already shifts the layer down by BarH, so
        // the menu still lands just under the anchor. The result is never below 4.
        var y = Math.Max(4, (pos.HasValue ? pos.Value.Y : BarH + 8) - BarH);
        if (x > Bounds.Width - 248) x = Math.Max(8, Bounds.Width - 248);
        menu.Margin = new Thickness(x, y, 0, 0);
        ShowFloat(menu, (int)BarH, false);
    }
    /// <summary>
    /// Text is capped at 140 pixels and trimmed with an ellipsis, so long labels keep the pill
    /// compact.
    /// </summary>
    private static Border Pill(string text, string bg, string ink) => new()
    {
        Background = BrushOf(bg), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(ink),
            MaxWidth = 140, TextTrimming = TextTrimming.CharacterEllipsis,
        },
    };
    /// <summary>
    /// Shows month abbreviation and day with no year. Unparseable text, or a year before 1971,
    /// gives an em dash.
    /// </summary>
    private static string ShortDate(string raw) =>
        DateTime.TryParse(raw, out var d) && d.Year >= 1971 ? d.ToString("MMM d") : "—";
    /// <summary>
    /// Keeps only the digits, so "(555) 010-2030" becomes ten digits and gets a leading 1,
    /// producing "tel:+15550102030". Longer digit strings are used as they are. Fewer than ten
    /// throw, which ClAct turns into a toast.
    /// </summary>
    private static void Dial(string phone)
    {
        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "1" + digits;
        if (digits.Length < 10) throw new InvalidOperationException("No phone on file.");
        OpenBrowser("tel:+" + digits);
    }
}
