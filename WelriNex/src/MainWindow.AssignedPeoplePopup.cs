/*
 * Builds the window's shared modal layer and two dialogs on it: a yes/no confirmation that can be
 * awaited, and a searchable list of people. The layer is one grid, created on first use, holding a
 * backdrop slot and a centred card slot. Each dialog clears and refills both slots and then shows
 * the layer, so only one dialog shows at a time. The small static helpers (tinted panel, label,
 * light button, titled column, gap, centred row, backdrop fill) share one palette of ink, mute and
 * shadow. Closing goes through ClosePop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    // The glass popups' panel: the child inside padding left, top, right, bottom on a tint; a
    // shade darker than the #EFEDF2 card it sits on.
    static IBrush GlassDark => BrushOf("#E4E0EA");

    /// <summary>
    /// Padding is given per side because the dialogs use uneven insets; ClipToBounds keeps the
    /// child inside the rounded corners (radius 22 unless given).
    /// </summary>
    static Border Glass(double left, double top, double right, double bottom, IBrush tint, Control child, double radius = 22) => new()
    {
        Padding = new Thickness(left, top, right, bottom), Background = tint, CornerRadius = new CornerRadius(radius),
        ClipToBounds = true, Child = child,
    };

    // Text and shadow of the glass popups.
    static IBrush GlassInk => BrushOf("#1E1B2E");
    /// <summary>
    /// Lighter grey for secondary text, such as the list dialog's subtitle.
    /// </summary>
    static IBrush GlassMute => BrushOf("#6B6578");
    /// <summary>
    /// Alpha 70 of 255 gives a soft black shadow 12 px below the card, blurred over 36 px.
    /// </summary>
    static readonly IEffect GlassShadow = new DropShadowEffect { OffsetX = 0, OffsetY = 12, BlurRadius = 36, Color = Color.FromArgb(70, 0, 0, 0) };

    // The glass popup layer over the whole window, made on first use: a backdrop (PopBg) under a
    // centred card slot (PopCard). ClosePop hides it.
    Grid? _glassPop;
    /// <summary>
    /// Created lazily and added to Root once; later reads return the same grid.
    /// </summary>
    Grid Popup
    {
        get
        {
            // The cached grid is reused, so the two children below are added only once.
            if (_glassPop != null) return _glassPop;
            // Hidden until a dialog fills it; ZIndex 500 lifts it over Root's other children.
            _glassPop = new Grid { IsVisible = false, ZIndex = 500 };
            // Child order is fixed: index 0 is the backdrop slot and index 1 is the card slot.
            // PopBg and PopCard cast by these indexes, so reordering these Adds would break both.
            _glassPop.Children.Add(new Grid());
            _glassPop.Children.Add(new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Root.Children.Add(_glassPop);
            return _glassPop;
        }
    }
    Grid PopBg => (Grid)Popup.Children[0];
    Grid PopCard => (Grid)Popup.Children[1];

    static TextBlock Lbl(string text, double size, bool bold, IBrush ink) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal, Foreground = ink,
    };

    // A secondary (light) glass button.
    static Button Sec(string text) => new()
    {
        Content = text, Background = BrushOf("#F7F5FA"), Foreground = GlassInk, BorderBrush = BrushOf("#D4CEDB"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 8),
        FontWeight = FontWeight.SemiBold,
    };

    // A titled column: the heading, then the given controls top to bottom.
    static StackPanel Col(string title, params Control[] items)
    {
        var col = new StackPanel { Spacing = 4 };
        col.Children.Add(Lbl(title, 17, true, GlassInk));
        foreach (var c in items) col.Children.Add(c);
        return col;
    }

    // A small vertical gap between lines.
    static Control Newline() => new Border { Height = 6 };

    // Controls side by side, centred; their own margins space them.
    static StackPanel Row(params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var c in items) row.Children.Add(c);
        return row;
    }

    // A filled area over the whole layer, its top and bottom corners rounded like the window's.
    static Border Box(double top, double bottom, IBrush fill) => new()
    {
        Background = fill, CornerRadius = new CornerRadius(top, bottom),
        HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
    };

    /// <summary>
    /// Shows the question and returns a task that completes only when Yes (true) or No (false) is
    /// clicked.
    /// </summary>
    private async Task<bool> ConfirmYesNo(string question)
    {
        // The completion source links the button clicks to the awaiting caller.
        var tcs = new TaskCompletionSource<bool>();
        PopBg.Children.Clear();
        // Half-opaque black (alpha 128) dims the window behind the card.
        PopBg.Children.Add(Box(8, 8, new SolidColorBrush(Color.FromArgb(128, 0, 0, 0))));
        // The 140 px left margin on Yes and the 140 px right margin on No push the two buttons to
        // opposite sides of the centred row.
        var yes = Sec("Yes"); yes.Margin = new Thickness(140, 20, 0, 0);
        // The popup closes before the result is set. TrySetResult lets a second click pass without
        // an exception, since only the first result counts.
        yes.Click += (_, _) => { ClosePop(); tcs.TrySetResult(true); };
        var no = Sec("No"); no.Margin = new Thickness(0, 20, 140, 0);
        no.Click += (_, _) => { ClosePop(); tcs.TrySetResult(false); };
        var ask = Lbl(question, 14, true, GlassInk);
        ask.TextWrapping = TextWrapping.Wrap;
        ask.Margin = new Thickness(0, 0, 0, 12);
        // The large bottom padding (108) leaves room under the buttons inside the card.
        var card = Glass(20, 56, 20, 108, GlassDark,
            Col("Confirm",
                ask,
                Row(no, yes)));
        PopCard.Children.Clear();
        PopCard.Children.Add(card);
        Popup.IsVisible = true;
        return await tcs.Task;
    }

    /// <summary>
    /// Lists people by name, filtered live by the search box. A click on a row passes that row's
    /// tuple to onPick. Item2 is the field that is searched.
    /// </summary>
    private void BuildAssignedPeoplePop(string title, string staffIso, string[] cols, List<(int, string, string, string, string)> people,
        Func<(int, string, string, string, string), Task> onPick)
    {
        PopBg.Children.Clear();
        PopBg.Children.Add(Box(8, 8, new SolidColorBrush(Color.FromArgb(128, 0, 0, 0))));
        // The header shows the title and the full count of people, not the number left after
        // filtering.
        var hdr = Glass(20, 56, 20, 16, GlassDark, Col(($"{title} · {people.Count} active"), Newline(), Lbl("Unassigned or others assigned to", 12, false, GlassMute)));
        var search = new TextBox { Watermark = "Search staff", FontSize = 14, Margin = new Thickness(20, 12, 20, 8) };
        var list = new StackPanel { Spacing = 8 };
        // Rebuilds the whole list on each change of the search text.
        void Draw()
        {
            // A null search text counts as empty, and the query is trimmed, so a query of only
            // spaces shows everyone.
            var q = (search.Text ?? "").Trim();
            list.Children.Clear();
            // Counts the rows shown. It picks the stripe colour, which cycles through
            // AssignedStripes with modulo, and it tells whether anything matched.
            int stripe = 0;
            foreach (var p in people)
            {
                // Case-insensitive substring match: "ann" keeps "Joanna".
                if (q.Length > 0 && p.Item2.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Each loop pass gets its own p, so each row's callback picks its own person.
                list.Children.Add(AssignedRow(p, AssignedStripes[stripe++ % AssignedStripes.Length], () => onPick(p)));
            }
            // With nothing shown, the message tells an empty list apart from a search with no
            // match.
            if (stripe == 0)
                list.Children.Add(new TextBlock { Text = people.Count == 0 ? "No active staff." : "No one matches.", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0) });
        }
        search.TextChanged += (_, _) => Draw();
        Draw();
        // Lists taller than 384 px scroll inside the 500 px high card.
        var listScroll = new ScrollViewer { MaxHeight = 384, Content = list };
        listScroll.SizeChanged += (_, _) =>
        {
            var sz = listScroll.Bounds.Size;
            // Sizes under 8 px, such as before the first layout, get no clip.
            if (sz.Width < 8 || sz.Height < 8) return;
            // Clips the scroller to a 10 px rounded rectangle at its own size, recomputed on each
            // resize.
            listScroll.Clip = new RectangleGeometry(new Rect(sz)) { RadiusX = 10, RadiusY = 10 };
        };
        var card = new Border
        {
            Width = 392, MaxHeight = 500,
            Background = BrushOf("#EFEDF2"),
            BorderBrush = BrushOf("#D4CEDB"), BorderThickness = new Thickness(0.4),
            CornerRadius = new CornerRadius(22), ClipToBounds = true, Effect = GlassShadow,
            Child = new StackPanel
            {
                Spacing = 0,
                Children = {
                    hdr,
                    search,
                    new Border { Padding = new Thickness(20, 0, 20, 16), CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = listScroll }}
            }
        };
        PopCard.Children.Clear();
        PopCard.Children.Add(card);
        Popup.IsVisible = true;
    }
}
