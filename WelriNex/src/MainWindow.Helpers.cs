/*
 * Builds styled Avalonia controls for the estimate and hero areas, shows a modal notice overlay
 * with a fade and spring animation, converts intro text between a small HTML subset and plain
 * text, and manages a floating layer on Root. IntroPlain and BuildIntro are a pair: IntroPlain
 * turns HTML into plain text plus (Start, Len, Tag) bold/italic/underline ranges, and BuildIntro
 * turns that text and those ranges back into paragraph HTML. The float helpers share _floats and
 * _floatWins: EnsureFloats attaches the layer, HideFloats hides all chrome and detaches it, and
 * SyncFloatLayer lets the layer take input only while some chrome is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Win32;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// With border true the button gets a 2px lavender edge; otherwise the border brush equals the
    /// background and its thickness is 0, so no edge shows.
    /// </summary>
    static Button EstBtn(string text, string bg, string fg, bool border)
    {
        var b = new Button { Content = text, Background = BrushOf(bg), Foreground = BrushOf(fg),
            FontWeight = FontWeight.Bold, FontSize = 12, BorderBrush = BrushOf(border ? "#C4B5FD" : bg),
            BorderThickness = new Thickness(border ? 2 : 0), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 6, 6), Cursor = new Cursor(StandardCursorType.Hand) };
        return b;
    }

    /// <summary>
    /// Translucent white fill (alpha 50), no border, white text and caret, stretched to the full
    /// width of its container.
    /// </summary>
    static TextBox HeroBox(string text) => new()
    {
        Text = text, Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
        Foreground = Brushes.White, CaretBrush = Brushes.White, BorderThickness = new Thickness(0),
        FontWeight = FontWeight.Bold, MinHeight = 28, Padding = new Thickness(6, 2),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    // caption above a box inside a chip
    static Border Chip(string label, Control box, int col = 0)
    {
        var p = new StackPanel { Spacing = 2 };
        p.Children.Add(new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeight.Black,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        p.Children.Add(box);
        // Every chip except the one in column 0 gets a 6px left margin, so chips in side-by-side
        // columns are spaced without a leading gap.
        var chip = new Border { Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6), Margin = new Thickness(col == 0 ? 0 : 6, 0, 0, 0), Child = p };
        // Sets only the Grid.Column attached value; it has an effect only once the chip is placed
        // in a Grid.
        Grid.SetColumn(chip, col);
        return chip;
    }

    /// <summary>
    /// A corner radius of 99 is far above the pill's height, so both ends come out fully rounded.
    /// </summary>
    static Border Badge() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        Background = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0)),
        BorderBrush = BrushOf("#FDE68A"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(99), Padding = new Thickness(8, 3),
        Child = new TextBlock { Text = "PROFESSIONAL ESTIMATE", FontSize = 10, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#FDE68A") }
    };

    /// <summary>
    /// Draws a small grey caption above the given body inside a bordered lavender card.
    /// </summary>
    static Border InfoCard(string label, Control body)
    {
        var b = new Border { Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#C4B5FD"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10) };
        var s = new StackPanel { Spacing = 6 };
        s.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#64748B") });
        s.Children.Add(body);
        b.Child = s;
        return b;
    }

    // leading label beside a control
    static StackPanel EstLabeled(string label, Control box)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
            Foreground = BrushOf("#334155") };
        p.Children.Add(l);
        p.Children.Add(box);
        return p;
    }

    /// <summary>
    /// The returned task finishes when the entrance animation settles, not when the user presses
    /// Got it; the overlay stays on Root until that click removes it.
    /// </summary>
    async Task Notice(string title, string message)
    {
        var card = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(26, 22, 26, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new ScaleTransform(0.92, 0.92),
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            Child = new StackPanel
            {
                Width = 420,
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 24, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95"), TextWrapping = TextWrapping.Wrap },
                    new SelectableTextBlock { Text = IntroPlain(message, new List<(int, int, string)>()), FontSize = 16, Foreground = BrushOf("#334155"), LineHeight = 22, TextWrapping = TextWrapping.Wrap },
                    new Button { Content = "Got it", HorizontalAlignment = HorizontalAlignment.Center,
                        Background = BrushOf("#7C3AED"), Foreground = Brushes.White, FontWeight = FontWeight.Bold,
                        BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 7), Margin = new Thickness(0, 8, 0, 0),
                        Cursor = new Cursor(StandardCursorType.Hand) }
                }
            }
        };
        // A dark translucent backdrop at ZIndex 50 holds the card and starts fully transparent;
        // the loop below fades it in.
        var ov = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(150, 5, 7, 20)),
            Opacity = 0, ZIndex = 50, Child = card
        };
        // Got it takes the notice down.
        ((Button)((StackPanel)card.Child).Children[2]).Click += (_, _) => Root.Children.Remove(ov);
        Root.Children.Add(ov);

        // Animation lengths in milliseconds: the backdrop fades in over 220 and the scale spring
        // runs over 400.
        const int fadeIn = 220, spring = 400;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Stopwatch ticks per millisecond, so (now - t0) / tQ is the elapsed time in ms.
        double tQ = System.Diagnostics.Stopwatch.Frequency / 1000.0;
        var outerR = new Rect(0, 0, Bounds.Width, Bounds.Height);
        // Both rectangles are taken once, from the bounds the window and card have at this moment.
        var innerR = new Rect(card.Bounds.Width / 2, card.Bounds.Height / 2, card.Bounds.Width, card.Bounds.Height);
        int phase = 0;
        card.PointerMoved += (_, e) =>
        {
            var p = e.GetPosition(card);
            // Phase 1 when the pointer is inside innerR, 2 when its window-space point is inside
            // outerR, otherwise 0; a failed TranslatePoint falls back to (0,0).
            phase = innerR.Contains(p) ? 1 : outerR.Contains(card.TranslatePoint(p, this) ?? default) ? 2 : 0;
        };
        card.PointerExited += (_, _) => phase = 0;

        for (;;)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            double fade = Math.Min(1.0, (now - t0) / tQ / fadeIn);
            double pop = Math.Min(1.0, (now - t0) / tQ / spring);
            // A damped cosine around 1.0: pop 0 gives 1.08, pop 0.5 gives about 0.997, and pop 1
            // gives about 1.0002.
            double s = 0.92 + 0.08 * (1 + Math.Exp(-6.28 * pop) * Math.Cos(6.28 * pop));
            ov.Opacity = fade;
            card.RenderTransform = new ScaleTransform(s, s);
            // While hovered and near full size, x is stretched and y squeezed by the same amount,
            // at most mag × 0.007 (1.4% or 5.6%) and decaying with exp(-5·pop).
            if (phase != 0 && s > 0.96)
            {
                double mag = phase == 1 ? 2.0 : 8.0;
                card.RenderTransform = new ScaleTransform(s * (1 + Math.Exp(-5 * Math.Min(pop, 1)) * Math.Cos(2 * Math.PI * 0.3 * pop) * mag * 0.007),
                    s * (1 - Math.Exp(-5 * Math.Min(pop, 1)) * Math.Cos(2 * Math.PI * 0.3 * pop) * mag * 0.007));
            }
            // Both conditions must hold at once; fade is complete by 220 ms, and s first reaches 1
            // again once the cosine turns positive near pop 0.75, about 300 ms.
            if (fade >= 1 && s >= 1) break;
            await Task.Delay(8);
        }
    }

    // ─── Intro rich text (bold/italic/underline) stored as simple sanitized HTML ──

    static string IntroPlain(string html, List<(int Start, int Len, string Tag)> marks)
    {
        // Clearing first means the caller's list holds only the ranges from this call, including
        // the empty case returned next.
        marks.Clear();
        if (string.IsNullOrWhiteSpace(html)) return "";
        string s = html.Replace("\r", "");
        // Closing block tags and br tags become newlines before the scan, so paragraphs survive as
        // line breaks.
        s = Regex.Replace(s, @"</\s*(p|div|li|h[1-6])\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<\s*br\s*/?\s*>", "\n", RegexOptions.IgnoreCase);
        var sb = new System.Text.StringBuilder();
        // Only one tag is tracked at a time: an open tag met while another is open is ignored and
        // gets no range.
        int i = 0; string? openTag = null; int openFrom = 0;
        while (i < s.Length)
        {
            if (s[i] == '<')
            {
                // An unterminated '<' ends parsing, and the rest of the input is dropped.
                int end = s.IndexOf('>', i); if (end < 0) break;
                string tag = s.Substring(i + 1, end - i - 1).Trim().ToLowerInvariant();
                bool close = tag.StartsWith('/');
                string name = close ? tag.TrimStart('/') : tag.Split(' ')[0];
                // strong and b map to b, em and i map to i, u stays u; every other tag name
                // becomes empty and is dropped without output.
                name = name == "strong" || name == "b" ? "b" : name == "em" || name == "i" ? "i" : name == "u" ? "u" : "";
                if (name.Length > 0)
                {
                    // A matching close records the range in output coordinates; empty ranges are
                    // skipped, and a tag that is never closed leaves no range.
                    if (!close && openTag is null) { openTag = name; openFrom = sb.Length; }
                    else if (close && openTag == name) { if (sb.Length > openFrom) marks.Add((openFrom, sb.Length - openFrom, name)); openTag = null; }
                }
                i = end + 1; continue;
            }
            int next = s.IndexOf('<', i); if (next < 0) next = s.Length;
            // Entities are decoded before appending, so ranges count decoded characters:
            // "<b>a&amp;b</b>" gives "a&b" with (0, 3, "b").
            sb.Append(WebUtility.HtmlDecode(s.Substring(i, next - i)));
            i = next;
        }
        // Trimming can remove leading characters, so every range start moves left by that count,
        // floored at 0: "\n<b>hi</b>" gives (1, 2) and then (0, 2).
        string plain = sb.ToString().Trim();
        if (plain.Length != sb.Length)
        {
            int lead = sb.ToString().IndexOf(plain, StringComparison.Ordinal);
            if (lead > 0) for (int m = 0; m < marks.Count; m++) marks[m] = (Math.Max(0, marks[m].Start - lead), marks[m].Len, marks[m].Tag);
        }
        return plain;
    }

    static string BuildIntro(string text, List<(int Start, int Len, string Tag)> marks)
    {
        // Null text is treated as empty.
        text = (text ?? "").Replace("\r", "");
        if (marks.Count == 0) return PlainToHtml(text);
        // One tag slot per character; where ranges overlap, the later range wins.
        string[] fmt = new string[text.Length];
        foreach (var m in marks)
        {
            int from = Math.Clamp(m.Start, 0, text.Length);
            int to = Math.Clamp(m.Start + m.Len, 0, text.Length);
            for (int k = from; k < to; k++) fmt[k] = m.Tag;
        }
        var sb = new System.Text.StringBuilder();
        int p0 = 0;
        // Each '\n'-separated line becomes its own <p>; the <= test lets a final empty line be
        // visited before the break.
        while (p0 <= text.Length)
        {
            int p1 = p0 >= text.Length ? text.Length : text.IndexOf('\n', p0);
            if (p1 < 0) p1 = text.Length;
            // Only spaces are trimmed, and a line that is empty after trimming yields no
            // paragraph.
            int from = p0, to = p1;
            while (from < to && text[from] == ' ') from++;
            while (to > from && text[to - 1] == ' ') to--;
            if (from < to)
            {
                sb.Append("<p>");
                // Neighbouring characters with the same tag form one run, and k2 == to flushes the
                // last run: "ab cd" with (3, 2, "b") gives "<p>ab <b>cd</b></p>".
                int run = from; string? tag = fmt[from];
                for (int k2 = from + 1; k2 <= to; k2++)
                {
                    string? t = k2 < to ? fmt[k2] : null;
                    if (k2 == to || t != tag)
                    {
                        string chunk = WebUtility.HtmlEncode(text.Substring(run, k2 - run));
                        if (!string.IsNullOrEmpty(tag)) sb.Append('<').Append(tag).Append('>').Append(chunk).Append("</").Append(tag).Append('>');
                        else sb.Append(chunk);
                        tag = t; run = k2;
                    }
                }
                sb.Append("</p>");
            }
            if (p1 >= text.Length) break;
            p0 = p1 + 1;
        }
        // If every line was blank, falls back to PlainToHtml, which returns "" for such text.
        return sb.Length > 0 ? sb.ToString() : PlainToHtml(text);
    }

    static string HtmlToPlain(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Block ends and br become newlines, then all remaining tags are removed.
        string s = Regex.Replace(html, @"</p\s*>|<br\s*/?>|</div\s*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<[^>]+>", "");
        s = WebUtility.HtmlDecode(s).Replace("\r", "");
        // Non-empty trimmed lines are joined by a blank line: "<p>A</p><p>B</p>" gives "A\n\nB".
        return string.Join("\n\n", s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    static string PlainToHtml(string text)
    {
        // Each non-empty trimmed line becomes an HTML-encoded <p>; empty or null input gives "".
        return string.Concat((text ?? "").Replace("\r", "").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0)
            .Select(l => "<p>" + WebUtility.HtmlEncode(l) + "</p>"));
    }

    void EnsureFloats()
    {
        // Created on first use and kept for reuse; it takes no input until SyncFloatLayer finds a
        // visible window.
        _floats ??= new FloatLayer { ZIndex = 70, IsHitTestVisible = false, Background = null };
        // If the layer sits in another panel, it is removed there first, since a control can have
        // only one parent.
        if (!ReferenceEquals(_floats.Parent, Root))
        {
            if (_floats.Parent is Panel op) op.Children.Remove(_floats);
            Root.Children.Add(_floats);
        }
        // Z order, visibility and opacity are reset on every call, so the layer shows again
        // whatever state it was left in.
        _floats.ZIndex = 70; _floats.IsVisible = true; _floats.Opacity = 1;
    }

    void HideFloats()
    {
        // Hides the chrome of every float window and detaches the layer, but keeps _floats for the
        // next EnsureFloats.
        foreach (var fw in _floatWins.Values) fw.Chrome.IsVisible = false;
        if (_floats?.Parent is Panel p) p.Children.Remove(_floats!);
        SyncFloatLayer();
    }

    void SyncFloatLayer()
    {
        if (_floats is null) return;
        bool any = false;
        // The layer takes input only while at least one float window's chrome is visible, so an
        // empty layer does not block clicks underneath.
        foreach (var fw in _floatWins.Values) if (fw.Chrome.IsVisible) any = true;
        _floats.IsHitTestVisible = any;
    }

    /// <summary>
    /// Sets the standard arrow cursor on the given control.
    /// </summary>
    static void Arrow(Control c) => c.Cursor = new Cursor(StandardCursorType.Arrow);
}
