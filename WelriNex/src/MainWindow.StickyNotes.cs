/*
 * Shows the reminder sticky notes as a row of small tilted tiles, with a hover card for the whole
 * note, a "+N" menu for notes that don't fit, and an editor dialog that saves a note.
 * PaintStickies reads the note list in `_stickies` and the room available, then builds each tile
 * from StickyFace, which turns a note's stored HTML into plain, styled text through StickyPlain
 * and StickyHas. Hovering a tile calls ShowStickyFly and starts a StickyWiggle timer; pressing a
 * tile, a menu row or the "+" button goes through OpenStickyEditor with the note, or with null for
 * a new one. EditSticky builds a form whose handlers update locals that are read only after
 * AskYesNo returns true, then posts them as "sticky_save" and refreshes. PaintStickies keeps its
 * state in `_stickyBusy`, `_stickyW` and `_stickyShown` between calls, and the hover card is the
 * single shared `_fly` popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;

namespace WelriNex;

public partial class MainWindow
{
    // Stickies: render as many as fit the row, then collapse the rest behind
    // a "+N" chip that opens a list of them all.

    /// <summary>Rebuild the row to fit the actual width.</summary>
    private void PaintStickies()
    {
        // A call that arrives while a rebuild is still running returns at once, because
        // `_stickyBusy` stays true from before the children are cleared until the finally block.
        if (_reminders == null || _stickyBusy) return;   // re-entrancy fence
        // Width falls back in order: the slot's inner width (bounds minus padding) once it is laid
        // out wider than 40, else `_stickyCeiling` if above 40, else the scroller's width.
        double asc = (_remScroller?.Bounds.Width ?? 0);
        double w = asc;
        if (_stickySlot != null && _stickySlot.Bounds.Width > 40)
        {
            var pad = _stickySlot.Padding;
            w = _stickySlot.Bounds.Width - pad.Left - pad.Right;
        }
        else if (_stickyCeiling > 40) w = _stickyCeiling;
        // Below 80 px the row is left as it is rather than cleared.
        if (w < 80) return;
        // Skip when neither the width nor the number of notes changed.
        if (Math.Abs(w - _stickyW) < 8 && _reminders.Children.Count > 0 && _stickyShown == _stickies.Count) return;
        // The stored width lets a later call skip the rebuild when the width moves by less than 8
        // px.
        _stickyW = w;
        _stickyBusy = true;
        try
        {
            _reminders.Children.Clear();
            var list = _stickies;
            // Each tile takes a 40 px step, after reserving room for the trailing "+" button; at
            // least one tile is always allowed.
            int fit = Math.Max(1, (int)Math.Floor((w - CalSlot - 4) / 40));
            int shown = Math.Min(list.Count, fit);
            // With 10 notes and room for 6, shown first becomes 6; because notes are left over it
            // drops to 5, so the chip stands for the other 5. With 4 notes and room for 6, all 4
            // show and no chip is made.
            if (list.Count > shown) shown = Math.Max(1, Math.Min(list.Count, fit - 1));   // room for the "+N" chip
            for (int i = 0; i < shown; i++)
            {
                var note = list[i];
                string color = JsonFields.S(note, "color");
                // A note with no colour takes a palette colour by its position, so the same
                // position always gets the same fallback.
                if (color.Length == 0) color = StickyColors[i % StickyColors.Length];

                // The face is laid out large (font 42, width 130) and then shrunk by 0.27, so the
                // text spans about 35 px; the canvas crops whatever overflows the tile.
                var face = StickyFace(note, 42, 130, true);
                face.MaxHeight = 140;
                face.LineHeight = face.FontSize + 4;
                face.Padding = new Thickness(6, 4, 4, 0);
                // Hit testing is off on the face and canvas so pointer events land on the tile
                // border that owns the handlers.
                face.IsHitTestVisible = false;
                face.RenderTransform = new ScaleTransform(0.27, 0.27);
                // Scaling from the top-left corner keeps the shrunk text anchored at the tile's
                // top-left.
                face.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
                var clip = new Canvas { Width = CalSlot, Height = CalSlot, ClipToBounds = true, IsHitTestVisible = false };
                clip.Children.Add(face);

                // `i % 5 - 2` runs from -2 to 2, giving tilts of -6, -3, 0, 3 and 6 degrees that
                // repeat every five tiles; tile 7 gets 0.
                double tilt = (i % 5 - 2) * 3.0;
                var scale = new ScaleTransform(1, 1);
                var spin = new RotateTransform(tilt);
                var lift = new TranslateTransform();
                // The group holds the same transform instances that StickyWiggle animates, applied
                // as scale, then rotation, then lift. The bottom-centre origin makes the tile grow
                // upward from its base.
                var group = new TransformGroup();
                group.Children.Add(scale);
                group.Children.Add(spin);
                group.Children.Add(lift);
                var mini = new Border
                {
                    Width = CalSlot, Height = CalSlot,
                    Margin = new Thickness(0, -2, 0, 2),
                    Background = SafeBrush(color),
                    BorderBrush = BrushOf("#CBD5E1"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    ClipToBounds = true,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    BoxShadow = BoxShadows.Parse("0 1 2 0 #33000000"),
                    RenderTransform = group,
                    RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                    Child = clip,
                };

                var captured = note;
                // Each tile has its own running animation. A new hover stops the previous timer
                // first, so two timers never write to the same transforms.
                DispatcherTimer? motion = null;
                mini.PointerEntered += (_, _) =>
                {
                    ShowStickyFly(mini, captured);
                    motion?.Stop();
                    motion = StickyWiggle(scale, spin, lift, tilt, true);
                };
                mini.PointerExited += (_, _) =>
                {
                    if (_fly != null) _fly.IsOpen = false;
                    motion?.Stop();
                    motion = StickyWiggle(scale, spin, lift, tilt, false);
                };
                mini.PointerPressed += (_, pe) =>
                {
                    // Marking the press handled keeps it from reaching the row's parents; the
                    // hover card is closed before the editor opens.
                    pe.Handled = true;
                    if (_fly != null) _fly.IsOpen = false;
                    OpenStickyEditor(captured);
                };
                _reminders.Children.Add(mini);
            }

            if (list.Count > shown)
            {
                int more = list.Count - shown;
                var moreBtn = new Button
                {
                    Width = 28, Height = CalSlot,
                    Background = BrushOf("#E6FFFFFF"), BorderBrush = BrushOf("#E2E8F0"),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, -2, 0, 0),
                    Content = new TextBlock
                    {
                        Text = more > 99 ? "99" : "+" + more, FontSize = 9, FontWeight = FontWeight.Bold,
                        Foreground = BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center,
                    },
                };
                moreBtn.Classes.Add("flat");
                // The overflow notes are copied when the row is painted, so the menu lists the
                // notes as they were at that paint.
                var rest = list.Skip(shown).ToList();
                moreBtn.Click += (_, _) =>
                {
                    var listing = new StackPanel { Width = 260, Spacing = 1 };
                    foreach (var e in rest)
                    {
                        var item = e;
                        // Content is preferred over preview. Text longer than 80 characters is cut
                        // to 77 plus an ellipsis, so a 100-character note shows 78 characters.
                        string text = StickyPlain(JsonFields.S(e, "content").Length > 0 ? JsonFields.S(e, "content") : JsonFields.S(e, "preview"));
                        if (text.Length > 80) text = text.Substring(0, 77) + "…";
                        var rowFace = StickyFace(e, 12, 230, false);
                        // StickyFace supplies the note's font, colour and style; its full text is
                        // then replaced with the shortened one.
                        rowFace.Text = text.Length == 0 ? "(empty note)" : text;
                        var row = new Button
                        {
                            Background = SafeBrush(JsonFields.S(e, "color").Length > 0 ? JsonFields.S(e, "color") : "#fefce8"),
                            Content = rowFace,
                        };
                        row.Classes.Add("menu");
                        row.Click += (_, _) =>
                        {
                            // The "+N" menu is closed before the editor opens for the chosen note.
                            ClosePop();
                            OpenStickyEditor(item);
                        };
                        listing.Children.Add(row);
                    }
                    ShowMenu(moreBtn, listing, PlacementMode.Bottom);
                };
                _reminders.Children.Add(moreBtn);
            }

            // The "+" button gets only scale and lift; it is animated with no rotation and a rest
            // angle of 0.
            var plusScale = new ScaleTransform(1, 1);
            var plusLift = new TranslateTransform();
            var plusGroup = new TransformGroup();
            plusGroup.Children.Add(plusScale);
            plusGroup.Children.Add(plusLift);
            var plus = new Button
            {
                Width = CalSlot, Height = CalSlot,
                Background = BrushOf("#E6FFFFFF"), BorderBrush = BrushOf("#F8FAFC"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, -2, 0, 0),
                RenderTransform = plusGroup,
                RenderTransformOrigin = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                Content = new TextBlock
                {
                    Text = "+", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };
            plus.Classes.Add("flat");
            ToolTip.SetTip(plus, "Click to add reminder");
            // A null note asks the editor for a new reminder.
            plus.Click += (_, _) => OpenStickyEditor(null);
            DispatcherTimer? plusMotion = null;
            plus.PointerEntered += (_, _) =>
            {
                plusMotion?.Stop();
                plusMotion = StickyWiggle(plusScale, null, plusLift, 0, true);
            };
            plus.PointerExited += (_, _) =>
            {
                plusMotion?.Stop();
                plusMotion = StickyWiggle(plusScale, null, plusLift, 0, false);
            };
            _reminders.Children.Add(plus);
            // The total note count is stored, not the number of tiles, because the skip check
            // compares it with `_stickies.Count`.
            _stickyShown = list.Count;
        }
        finally { _stickyBusy = false; }
    }

    /// Hover bounce of a sticky tile: grows and wobbles in, settles back out.
    private static DispatcherTimer StickyWiggle(ScaleTransform scale, RotateTransform? spin, TranslateTransform lift, double rest, bool over)
    {
        (double At, double Scale, double Angle)[] frames = over
            ? new[] { (0.0, 1.0, rest), (0.25, 1.22, -6.0), (0.5, 1.3, 5.0), (0.75, 1.25, -3.0), (1.0, 1.28, 0.0) }
            : new[] { (0.0, scale.ScaleX, spin?.Angle ?? 0), (1.0, 1.0, rest) };
        // Hovering in plays five keyframes over 550 ms: scale 1 → 1.22 → 1.3 → 1.25 → 1.28 while
        // the angle swings from the tile's tilt through -6, 5 and -3 to 0. Hovering out eases over
        // 180 ms from the scale and angle current at the call back to 1 and the tile's own tilt.
        var start = DateTime.UtcNow;
        double ms = over ? 550 : 180;
        // Ticks every 16 ms (about 60 per second); the caller keeps the returned timer so it can
        // stop it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) =>
        {
            double t = Math.Clamp((DateTime.UtcNow - start).TotalMilliseconds / ms, 0, 1);
            var from = frames[0];
            var to = frames[^1];
            // Picks the first keyframe at or after t and the one before it. At t = 0.6 on hover-in
            // that is 0.5 to 0.75, so f = 0.4, scale = 1.3 − 0.05 × 0.4 = 1.28 and angle = 5 − 8 ×
            // 0.4 = 1.8.
            for (int k = 1; k < frames.Length; k++)
            {
                if (t <= frames[k].At) { from = frames[k - 1]; to = frames[k]; break; }
            }
            // The span has a floor so two keyframes at the same time cannot divide by zero.
            double span = Math.Max(0.001, to.At - from.At);
            double f = (t - from.At) / span;
            double s = from.Scale + (to.Scale - from.Scale) * f;
            double a = from.Angle + (to.Angle - from.Angle) * f;
            scale.ScaleX = s;
            scale.ScaleY = s;
            if (spin != null) spin.Angle = a;
            // Hover-in raises the tile 5 px within the first quarter of the run; hover-out lowers
            // it linearly from 5 px to 0.
            lift.Y = over ? -5 * Math.Min(1, t / 0.25) : -5 * (1 - t);
            if (t >= 1)
            {
                timer.Stop();
                if (over) lift.Y = -5;
            }
        };
        timer.Start();
        return timer;
    }

    /// Hover card below a sticky tile, showing the whole note.
    private void ShowStickyFly(Control anchor, JsonElement note)
    {
        // Without the shared popup nothing is shown.
        if (_fly == null) return;
        string color = JsonFields.S(note, "color");
        if (color.Length == 0) color = "#fefce8";
        string text = StickyPlain(JsonFields.S(note, "content").Length > 0 ? JsonFields.S(note, "content") : JsonFields.S(note, "preview"));
        var body = new StackPanel { Spacing = 4, Width = 230 };
        if (JsonFields.B(note, "is_nag"))
            body.Children.Add(new TextBlock { Text = "Pinned to the bell", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
        var face = StickyFace(note, 14, 210, false);
        face.Text = text.Length == 0 ? "Empty note" : text;
        face.MaxHeight = 140;
        body.Children.Add(face);
        body.Children.Add(new TextBlock { Text = "Click to edit", FontSize = 10, Foreground = BrushOf("#6B7280") });

        _fly.PlacementTarget = anchor;
        _fly.Placement = PlacementMode.Bottom;
        _fly.HorizontalOffset = 0;
        _fly.VerticalOffset = 0;
        if (_topBar != null)
        {
            // The anchor's bottom-left is mapped into top-bar coordinates so the card can clear
            // the bar, not just the tile. With a 48 px bar and a tile bottom at y = 40, the offset
            // is max(6, 48 − 40 + 6) = 14, putting the card 6 px below the bar.
            var below = anchor.TranslatePoint(new Point(0, anchor.Bounds.Height), _topBar);
            double barHeight = _topBar.Bounds.Height;
            if (below.HasValue && barHeight > 8)
                _fly.VerticalOffset = Math.Max(6, barHeight - below.Value.Y + 6);
        }
        _fly.Child = new Border
        {
            Background = SafeBrush(color), BorderBrush = BrushOf("#CBD5E1"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            BoxShadow = BoxShadows.Parse("0 12 24 0 #33000000"),
            Child = body,
        };
        _fly.IsOpen = true;
    }

    /// <summary>
    /// Builds a meter header: the label in upper case fills the star column, and the right-hand
    /// Auto column holds a horizontal run of pct, mid, a, mid2 and b, then end, c and tail, each of
    /// these last three only when given.
    /// </summary>
    private static StackPanel MeterCaption(string label, TextBlock pct,
        string mid, TextBlock a, string mid2, TextBlock b,
        string end, TextBlock? c = null, string tail = "")
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(pct);
        line.Children.Add(new TextBlock { Text = mid, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(a);
        line.Children.Add(new TextBlock { Text = mid2, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center });
        line.Children.Add(b);
        if (end.Length > 0) line.Children.Add(new TextBlock { Text = end, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center });
        if (c != null) line.Children.Add(c);
        if (tail.Length > 0) line.Children.Add(new TextBlock { Text = tail, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center });

        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(line, 1);
        header.Children.Add(line);
        wrap.Children.Add(header);
        return wrap;
    }

    /// <summary>
    /// Turns stored HTML into plain text: `&lt;br&gt;` and closing div, p, li and heading tags
    /// become line breaks, all other tags are dropped, entities are decoded and the result is
    /// trimmed. "&lt;p&gt;Buy &amp;amp; milk&lt;/p&gt;&lt;br&gt;" becomes "Buy &amp; milk".
    /// </summary>
    private static string StickyPlain(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        var plain = Regex.Replace(html, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
        plain = Regex.Replace(plain, @"</(div|p|li|h[1-6])>", "\n", RegexOptions.IgnoreCase);
        plain = Regex.Replace(plain, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(plain).Trim();
    }

    /// <summary>
    /// Matches only an opening tag whose name is one of the given alternatives and is followed by
    /// whitespace, "&gt;" or "/". So "b" does not match `&lt;br&gt;` or `&lt;body&gt;`, and closing
    /// tags never match.
    /// </summary>
    private static bool StickyHas(string html, string tags) =>
        Regex.IsMatch(html ?? "", $@"<\s*({tags})(\s|>|/)", RegexOptions.IgnoreCase);

    /// The sticky rendered as written: its font, colour, bold/italic/underline
    /// and alignment, wrapped so nothing is clipped.
    private static TextBlock StickyFace(JsonElement note, double size, double maxWidth, bool chip)
    {
        // Content is preferred and preview is the fallback. Bold, italic and underline apply to
        // the whole face if the matching tag appears anywhere in it.
        string html = JsonFields.S(note, "content");
        if (html.Length == 0) html = JsonFields.S(note, "preview");
        bool bold = StickyHas(html, "b|strong");
        bool italic = StickyHas(html, "i|em");
        bool under = StickyHas(html, "u");
        string color = JsonFields.S(note, "text_color"); if (color.Length == 0) color = "#3f2e1e";
        string align = JsonFields.S(note, "text_align");
        var talign = align switch { "center" => TextAlignment.Center,
                                    "right" => TextAlignment.Right,
                                    _ => TextAlignment.Left };
        // Only the first family in a comma-separated list is used, with surrounding quotes
        // removed; "'Inter', sans-serif" gives Inter.
        string fam = JsonFields.S(note, "font_family"); if (fam.Length == 0) fam = "Georgia";
        double fs = size;
        // The first run of digits is read, so "18px" gives 18; with no digits the passed size
        // stays. A chip scales its size by the note's size clamped to 14–28 over 22, so 42 × 18 /
        // 22 ≈ 34.4. A full face uses the note's size clamped to 12–22 and ignores the passed
        // size.
        if (int.TryParse(Regex.Match(JsonFields.S(note, "font_size"), @"\d+").Value, out int pf))
            fs = chip ? size * (Math.Clamp(pf, 14, 28) / 22.0)   // chips scale with the note's font size
                      : Math.Clamp(pf, 12, 22);
        return new TextBlock
        {
            Text = StickyPlain(html),
            Width = maxWidth > 0 ? maxWidth : double.NaN,
            FontFamily = new FontFamily(fam.Split(',')[0].Trim().Trim('\'', '"')),
            FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            TextDecorations = under ? TextDecorations.Underline : null,
            FontSize = fs,
            Foreground = SafeBrush(color),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = talign,
        };
    }

    private void OpenStickyEditor(JsonElement? note)
    {
        // The tiles, the overflow menu rows and the "+" button all route here, with null meaning a
        // new note; the call runs inside Guard.
        Guard(() => PopStickyNote(note));
    }

    private async Task EditSticky(JsonElement? note)
    {
        // Values come from the note when editing; a new note starts yellow, at 14 px, left aligned
        // and not pinned. Any alignment other than center or right becomes left.
        bool editing = note.HasValue;
        string id = editing ? JsonFields.S(note!.Value, "id") : "";
        string content = editing ? JsonFields.S(note!.Value, "content") : "";
        bool isNag = editing && JsonFields.B(note!.Value, "is_nag");
        string color = editing ? JsonFields.S(note!.Value, "color") : "#FEF08A";
        bool bold = editing && JsonFields.B(note!.Value, "is_bold");
        bool italic = editing && JsonFields.B(note!.Value, "is_italic");
        bool under = editing && JsonFields.B(note!.Value, "is_underline");
        int size = editing ? (int)JsonFields.N(note!.Value, "font_size", 14) : 14;
        string fontMode = editing ? JsonFields.S(note!.Value, "font") : "";
        string align = editing ? JsonFields.S(note!.Value, "text_align") : "left";
        if (align != "center" && align != "right") align = "left";

        // The handlers below change these locals (colour, font, alignment, size mode and the style
        // flags), and the save reads them after the dialog closes.
        var box = new TextBox
        {
            Text = content, Width = 280, Height = 150,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            Background = BrushOf("#fefce8"), BorderBrush = BrushOf("#fde047"),
        };
        ApplyStickyLook(box, bold, italic, under, align);
        var nag = new CheckBox { Content = "Pin to the bell (is_nag)", IsChecked = isNag,
                                 Foreground = BrushOf("#6D28D9") };
        // Colour swatches.
        var colors = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var hex in StickyColors)
        {
            // Swatches are matched without regard to case; a stored colour outside the palette
            // leaves no swatch highlighted.
            bool on = string.Equals(hex, color, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = SafeBrush(hex),
                BorderBrush = BrushOf(on ? "#4C1D95" : "#B6BBC4"), BorderThickness = new Thickness(on ? 3 : 1), Tag = hex,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            swatch.PointerPressed += (_, pe) =>
            {
                pe.Handled = true;
                // A click restyles every swatch by comparing its Tag with the picked hex, then
                // records the colour and tints the text box.
                foreach (var ch in colors.Children)
                    if (ch is Border b) { bool match = string.Equals(b.Tag as string, hex, StringComparison.OrdinalIgnoreCase);
                        b.BorderBrush = BrushOf(match ? "#4C1D95" : "#B6BBC4"); b.BorderThickness = new Thickness(match ? 3 : 1); }
                color = hex;
                box.Background = swatch.Background;
            };
            colors.Children.Add(swatch);
        }
        // True means linked mode, where the slider is refitted to the slot width; "SET MANUALLY"
        // sets it false.
        bool sizeUnplaced = true;
        const int SM = 12, LG = 22;

        // Fonts.
        var fonts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        string[] fontNames = { "Serif", "Sans", "Mono", "Clean" };
        for (int i = 0; i < 4; i++)
        {
            int fi = i;
            var fb = new Border
            {
                Background = BrushOf("#F1F5F9"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Height = 28,
                Padding = new Thickness(10, 0), Cursor = new Cursor(StandardCursorType.Hand),
            };
            fb.Child = new TextBlock { Text = fontNames[i], FontSize = 12, Foreground = BrushOf("#1E293B"),
                FontFamily = new FontFamily(FontKey(fi)) };
            fb.PointerPressed += (_, pe) => { pe.Handled = true;
                // The font is saved as the lower-cased button name, such as "mono".
                fontMode = fontNames[fi].ToLowerInvariant();
                box.FontFamily = new FontFamily(FontKey(fi)); };
            fonts.Children.Add(fb);
        }
        // Size slider 12–22px; "SET MANUALLY" pins the chosen size, "CAL 16" restores the linked size.
        var slider = new Slider { Minimum = 12, Maximum = 22, TickFrequency = 1, IsSnapToTickEnabled = true,
                                  Value = Math.Clamp(size, 12, 22), Width = 200 };
        var sizeCaption = new TextBlock { Text = $"Size {size}px", FontSize = 11, Foreground = BrushOf("#64748B") };
        // Only changes to Value update the caption, which names the current mode, and the text box
        // font size.
        slider.PropertyChanged += (_, ev) => { if (ev.Property != Slider.ValueProperty) return;
            int v = (int)Math.Round(slider.Value);
            sizeCaption.Text = $"Size {v}px{(sizeUnplaced ? " (linked zoom)" : " (placed — auto-resize off)")}";
            box.FontSize = sizeUnplaced ? 22.0 * (v / 22.0) : v; };
        // refSize holds the size that the refit handler last settled on, starting from the
        // slider's opening value.
        int refSize = (int)Math.Round(slider.Value);
        // In linked mode, with the slot at least 80 px wide, SizeFitting is applied to refSize.
        // Only when that gives a different size does the slider move to it and refSize take the
        // new value. Setting the same value again raises no further change.
        slider.ValueChanged += (_, _) =>
        {
            if (!sizeUnplaced) return;
            double wNow = _stickySlot?.Bounds.Width ?? 0;
            if (wNow < 80) return;
            int want = SizeFitting(wNow, refSize, LG, SM);
            if (want != refSize) { slider.Value = want; refSize = (int)Math.Round(slider.Value); }
        };
        var manual = new Button { Content = "SET MANUALLY", FontSize = 10, Height = 22, Padding = new Thickness(8, 0) };
        manual.Classes.Add("flat");
        var dna = new Button { Content = "CAL 16", FontSize = 10, Height = 22, Padding = new Thickness(8, 0) };
        dna.Classes.Add("flat");
        manual.Click += (_, _) => { sizeUnplaced = false; sizeCaption.Text = $"Size {(int)slider.Value}px (placed — auto-resize off)"; };
        // "CAL 16" returns to linked mode and resets to 16; moving the slider here also runs the
        // refit handler, which may then change the value.
        dna.Click += (_, _) => { sizeUnplaced = true; slider.Value = 16; box.FontSize = 16; sizeCaption.Text = "Size 16px (linked zoom)"; };
        // The middle Auto column stays empty; the slider fills the first column and the two
        // buttons sit in the third.
        var sizeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        sizeRow.Children.Add(slider);
        var mBtn = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0, 0, 0) };
        mBtn.Children.Add(manual); mBtn.Children.Add(dna);
        Grid.SetColumn(mBtn, 2); sizeRow.Children.Add(mBtn);

        // Alignment: left / center / right.
        var aligns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each alignment button keeps its key in Tag so a click can find and highlight the
        // selected one.
        foreach (var key in new[] { "left", "center", "right" })
        {
            bool on = key == align;
            var ab = new Button
            {
                Content = key == "left" ? "LEFT" : key == "center" ? "CTR" : "RIGHT",
                FontSize = 10, Height = 22, Padding = new Thickness(8, 0),
                Background = BrushOf(on ? "#EDE9FE" : "#F3F4F6"), Tag = key,
            };
            ab.Click += (_, _) =>
            {
                align = key; ApplyStickyLook(box, bold, italic, under, key);
                // After a click the selected button turns a deeper violet than the initial
                // highlight, and the others turn grey.
                foreach (var ch in aligns.Children) if (ch is Button b && b.Tag is string s)
                    b.Background = BrushOf(s == align ? "#c4b5fd" : "#F3F4F6");
            };
            aligns.Children.Add(ab);
        }

        // Bold / Italic / Underline toggles.
        var composition = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Each toggle reads and writes one of the editor's bold, italic or underline locals
        // through the closures it is given, then reapplies the whole look using all three flags.
        void wkToggle(string glyph, Func<bool> get, Action<bool> set)
        {
            bool on = get();
            var tb = new Button { Content = glyph, FontSize = 15, Height = 26, Padding = new Thickness(8, 0),
                Background = BrushOf(on ? "#EDE9FE" : "#F3F4F6") };
            tb.Click += (_, _) => { set(!get()); ApplyStickyLook(box, bold, italic, under, align);
                tb.Background = BrushOf(get() ? "#EDE9FE" : "#F3F4F6"); };
            composition.Children.Add(tb);
        }
        wkToggle("B", () => bold, v => bold = v);
        wkToggle("I", () => italic, v => italic = v);
        wkToggle("U", () => under, v => under = v);

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new TextBlock { Text = "Pinned to desk", FontWeight = FontWeight.Bold });
        panel.Children.Add(box);
        panel.Children.Add(nag);
        panel.Children.Add(new TextBlock { Text = "Highlight color \u2014 right pick, right info", FontSize = 11, Foreground = BrushOf("#64748b") });
        panel.Children.Add(colors);
        panel.Children.Add(new TextBlock { Text = "Font", FontSize = 11, Foreground = BrushOf("#64748b") });
        panel.Children.Add(fonts);
        panel.Children.Add(sizeCaption);
        panel.Children.Add(sizeRow);
        panel.Children.Add(new TextBlock { Text = "Composition", FontSize = 11, Foreground = BrushOf("#64748b") });
        panel.Children.Add(composition);
        panel.Children.Add(new TextBlock { Text = "Alignment", FontSize = 11, Foreground = BrushOf("#64748b") });
        panel.Children.Add(aligns);

        // Nothing is saved unless the dialog returns true.
        bool save = await AskYesNo(editing ? "Edit reminder" : "New reminder", panel);
        if (!save) return;
        // The content is trimmed, and the font size is the slider's snapped whole value.
        var body = new Dictionary<string, object?>
        {
            ["content"] = box.Text?.Trim() ?? "", ["is_nag"] = nag.IsChecked == true,
            ["color"] = color,
            ["is_bold"] = bold, ["is_italic"] = italic, ["is_underline"] = under,
            ["font_size"] = (int)slider.Value, ["font"] = fontMode, ["text_align"] = align,
        };
        // Only an edited note's body carries its id.
        if (editing) body["id"] = id;
        // A refusal throws (Guard shows it), so the list reloads only after a successful save.
        await _api.Call("sticky_save", body);
        // The chrome is reloaded after the save so the row shows the saved note.
        await RefreshChrome();
    }

    // A dialog around a ready-made form: true on Save, false on Cancel or when the window is closed.
    private async Task<bool> AskYesNo(string title, Control body)
    {
        // TrySetResult lets only the first outcome count: Save sets true, and the Closing event
        // raised by win.Close() then tries false, which is ignored.
        var picked = new TaskCompletionSource<bool>();
        Window win = new()
        {
            Title = title, Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Brushes.White,
        };
        var save = new Button { Classes = { "solid" }, Content = "Save" };
        var cancel = new Button { Content = "Cancel" };
        ArmPress(save, () => { picked.TrySetResult(true); win.Close(); });
        ArmPress(cancel, () => { picked.TrySetResult(false); win.Close(); });
        // Closing the window any other way completes the result as false.
        win.Closing += (_, _) => picked.TrySetResult(false);
        win.Content = new StackPanel
        {
            Margin = new Thickness(16), Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") },
                body,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } },
            },
        };
        await PopDialog(win);
        // The answer is read from the completion source, not from the dialog call.
        return await picked.Task;
    }

    private static void ApplyStickyLook(TextBox box, bool bold, bool italic, bool under, string align)
    {
        // Alignment uses the same strings as StickyFace, and any unknown value falls back to left.
        box.FontWeight = bold ? FontWeight.Bold : FontWeight.Normal;
        box.FontStyle = italic ? FontStyle.Italic : FontStyle.Normal;
        box.TextAlignment = align switch { "center" => TextAlignment.Center,
                                           "right" => TextAlignment.Right,
                                           _ => TextAlignment.Left };
    }

    // The linked size: the wanted size, capped in step with the slot. The sticky row's full room
    // (_stickyCeiling) allows the largest size, a narrower slot proportionally less, never below the
    // smallest. The cap reads only the width, so refitting an already fitted size returns it unchanged.
    private int SizeFitting(double width, int wanted, int largest, int smallest)
    {
        // The room is never less than the width, so the cap is at most `largest`. With a ceiling
        // of 600 and a width of 300 the cap is floor(22 × 0.5) = 11, and the clamp raises the
        // result to the smallest, 12. At 450 the cap is 16, so a wanted 18 becomes 16.
        double room = Math.Max(_stickyCeiling, width);
        int cap = (int)Math.Floor(largest * width / room);
        return Math.Clamp(Math.Min(wanted, cap), smallest, largest);
    }

    /// <summary>
    /// Each value is a family list with a generic fallback; index 0 and any index outside 1 to 3
    /// give Georgia.
    /// </summary>
    private static string FontKey(int index) => index switch
    {
        1 => "Segoe UI, sans-serif",
        2 => "Courier New, monospace",
        3 => "Inter, sans-serif",
        _ => "Georgia, serif",
    };
}
