/*
 * Builds small Avalonia form pieces and formats a few display strings. The pieces include
 * captioned inputs, buttons, chips, a stepper, labelled toggles and a scrolling section panel; the
 * strings cover clock times, durations, names, addresses and send results. Each builder returns a
 * new control with its styling set inline and leaves placement to the caller; several attach click
 * or pointer closures that capture the control or value they were built for. The cold-call
 * handlers keep the search, type and town filters in shared fields and repaint after each change.
 * The read helpers give a saved override precedence over the client's JSON.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// The field label above its input.
    internal static Control CaptionedControl(string text, Control input)
    {
        var b = new StackPanel { Spacing = 2 };
        // The caption is upper-cased with the invariant culture, so the same label looks the same
        // under every system culture.
        b.Children.Add(new TextBlock { Text = text.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#6B7280") });
        b.Children.Add(input);
        return b;
    }

    /// <summary>
    /// over holds saved values by field name and Source is the client's JSON; an override only
    /// counts when its runtime type matches what the reader expects.
    /// </summary>
    private struct ClientSaveContext { public Dictionary<string, object> over; public JsonElement Source; }

    /// A saved value wins over the client's; without either, the fallback.
    private static bool ReadFlag(string key, [Optional, DefaultParameterValue(true)] bool fallback, ref ClientSaveContext c)
    {
        // A saved entry of the wrong type, such as the string "true", is ignored and the client
        // JSON is consulted instead of failing.
        if (c.over.TryGetValue(key, out var v) && v is bool b) return b;
        // Whether the key is present decides the branch, not its value; fallback defaults to true
        // through the Optional and DefaultParameterValue attributes, so callers may omit it even
        // though a ref parameter follows.
        return c.Source.TryGetProperty(key, out _) ? JsonFields.B(c.Source, key) : fallback;
    }

    /// The same precedence, for text: a saved value wins over the client's.
    private static string ReadText(string key, string fromClient, ref ClientSaveContext c)
        => c.over.TryGetValue(key, out var v) && v is string s ? s : fromClient;

    /// One button; the caller supplies layout.
    internal static Button MakeButton(string text, string bg, string fg, string border, bool fill) => new()
    {
        Content = new TextBlock { Text = text, Foreground = BrushOf(fg), FontWeight = FontWeight.ExtraBold, FontSize = 12 },
        Background = BrushOf(bg),
        BorderBrush = BrushOf(border),
        BorderThickness = new(fill ? 0 : 1.5),
        CornerRadius = new(10),
        Padding = new(12, 8),
        Cursor = new(StandardCursorType.Hand),
        Margin = new(0, 0, 8, 0),
    };

    /// The one look of a text input (as BillBox draws it), for boxes built elsewhere.
    internal static void StyleBox(TextBox box)
    {
        // Overwrites any background, border, padding or height already set, so per-box tweaks
        // belong after this call.
        box.MinHeight = 32; box.Background = Brushes.White; box.Foreground = BrushOf("#111827");
        box.BorderBrush = BrushOf("#334155"); box.BorderThickness = new(1.5);
        box.CornerRadius = new(8); box.Padding = new(8, 4);
    }

    /// One text input; the caller supplies layout.
    internal static TextBox MakeTextBox(string text, string watermark)
    {
        var box = new TextBox
        {
            Text = text,
            Watermark = watermark,
        };
        // Styling goes through StyleBox after construction so these boxes match ones styled
        // elsewhere.
        StyleBox(box);
        return box;
    }

    /// A compact outlined action button.
    internal static Button MakeTagButton(string text, string ink, string edge) => new()
    {
        Content = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(ink) },
        Background = Brushes.White,
        BorderBrush = BrushOf(edge),
        BorderThickness = new(1),
        CornerRadius = new(7),
        Padding = new(6, 2),
        Margin = new(4, 0, 0, 0),
        Cursor = new(StandardCursorType.Hand),
    };

    /// The label above its input, with a gap below.
    internal static Control CaptionedControlWithGap(string text, Control input)
    {
        var b = new StackPanel { Spacing = 2, Margin = new(0, 0, 0, 6) };
        b.Children.Add(new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#64748B") });
        b.Children.Add(input);
        return b;
    }

    // Closure state for the bullet list filled by AddBullet.
    private struct BulletBox { public StackPanel info; }

    /// <summary>
    /// The struct arrives by ref but only its panel reference is read; each bullet wraps so long
    /// text stays inside the panel width.
    /// </summary>
    private static void AddBullet(string text, ref BulletBox a)
        => a.info.Children.Add(new TextBlock { Text = "•  " + text, FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });

    private Task OpenSalesScreen() => OpenScreen("sales", null, null);

    private Task ShowColdCallsOnLoad() => RenderColdCall(true);

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // A null Text counts as empty, and a repaint happens only when the query really changes,
        // so repeated change events with the same text cost nothing.
        string q = _ccSearch.Text ?? "";
        if (q == _ccQuery) return;
        _ccQuery = q;
        PaintColdRows();
    }

    private void OnTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While _ccLock is set, selection changes leave the filter and the view untouched.
        if (_ccLock) return;
        int i = _ccTypeBox.SelectedIndex;
        // Index 0, and any index outside the key list including -1 for no selection, becomes an
        // empty filter; index 2 with five keys picks _ccTypeKeys[2]. Categories repaint before
        // rows.
        _categoryFilter = i > 0 && i < _ccTypeKeys.Count ? _ccTypeKeys[i] : "";
        PaintColdCats();
        PaintColdRows();
    }

    private void OnTownSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ccLock) return;
        int i = _ccTownBox.SelectedIndex;
        // Same index mapping as the type filter, but only the rows are repainted.
        _ccTown = i > 0 && i < _ccTownKeys.Count ? _ccTownKeys[i] : "";
        PaintColdRows();
    }

    private Task ShowColdCallsAgain() => RenderColdCall(true);

    /// Puts a typed number into the box and, when it parses, the slider; blank or zero leaves both alone.
    internal static void SetNumericInput((StackPanel, TextBox, Slider) n, string value)
    {
        string s = (value ?? "").Trim();
        // Only these exact spellings count as zero; "00" or "0.000" would pass on and set the
        // slider.
        if (s.Length == 0 || s == "0" || s == "0.0" || s == "0.00") return;
        // Parsing uses NumberStyles.Any with the invariant culture, so "1,234.5" reads as 1234.5;
        // the value is clamped into the slider's range, e.g. 150 on a 0–100 slider sets 100.
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
            n.Item3.Value = Math.Clamp(d, n.Item3.Minimum, n.Item3.Maximum);
        // The box shows the trimmed text as typed, even when it failed to parse or was clamped.
        n.Item2.Text = s;
    }

    /// A checkbox in a row that tints on hover.
    internal static Border CheckBoxRow(CheckBox box)
    {
        // A transparent background rather than none makes the whole row respond to the pointer,
        // not just the checkbox.
        var row = new Border { Background = Brushes.Transparent, CornerRadius = new(8), Padding = new(4, 2), Child = box };
        row.PointerEntered += (_, _) => row.Background = BrushOf("#F5F3FF");
        row.PointerExited += (_, _) => row.Background = Brushes.Transparent;
        return row;
    }

    /// Minutes of the day as a 12-hour clock, e.g. "9:05a".
    internal static string FormatClockTime(int mins)
    {
        // The double modulo wraps negatives and values past a day: -5 becomes 1435, shown as
        // "11:55p", and 1500 becomes 60, shown as "1:00a".
        int m = (mins % 1440 + 1440) % 1440;
        int hour = m / 60, minute = m % 60;
        string suffix = hour >= 12 ? "p" : "a";
        int h12 = hour % 12;
        // Hours 0 and 12 both print as 12, giving "12:00a" at midnight and "12:00p" at noon.
        if (h12 == 0) h12 = 12;
        return h12.ToString(CultureInfo.InvariantCulture) + ":" + minute.ToString("00", CultureInfo.InvariantCulture) + suffix;
    }

    /// One chip per value; the selected ones are filled.
    internal static Control BuildChipList(IEnumerable<string> values, Func<string, bool> selected, Action<string> pick)
    {
        var wrap = new WrapPanel();
        foreach (var value in values)
        {
            // Selection is read once while the chip is built; a click only calls pick, so the
            // colors change only when the caller rebuilds the list.
            bool on = selected(value);
            string held = value;
            var chip = new Button();
            chip.Classes.Add("quiet");
            chip.Content = new TextBlock
            {
                Text = held,
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Foreground = on ? Brushes.White : BrushOf("#0F172A"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            chip.Background = on ? BrushOf("#7C3AED") : Brushes.White;
            chip.BorderBrush = on ? BrushOf("#6D28D9") : BrushOf("#DDD6FE");
            chip.BorderThickness = new(1.5);
            chip.CornerRadius = new(12);
            chip.MinWidth = 44;
            chip.MinHeight = 40;
            chip.Margin = new(3);
            chip.Padding = new(6, 0);
            chip.HorizontalContentAlignment = HorizontalAlignment.Center;
            chip.VerticalContentAlignment = VerticalAlignment.Center;
            chip.Click += (_, _) => pick(held);
            wrap.Children.Add(chip);
        }
        return wrap;
    }

    internal static Control BuildStepper(string title, Func<int> read, Action<int> write)
    {
        // Every field is assigned before the first Rebuild, and the host panel it fills is the
        // control handed back.
        var stepper = new StepperState();
        stepper.read = read;
        stepper.title = title;
        stepper.write = write;
        stepper.host = new StackPanel { Spacing = 2 };
        stepper.Rebuild();
        return stepper.host;
    }

    // Closure state for the header grid filled by AddHeaderCell.
    private struct HeaderRow { public Grid heads; }

    private static void AddHeaderCell(string text, int col, TextAlignment align, ref HeaderRow a)
    {
        var t = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, TextAlignment = align };
        // The grid's columns come from the caller; this only places the cell in column col.
        Grid.SetColumn(t, col); a.heads.Children.Add(t);
    }

    /// <summary>
    /// Unlike FormatClockTime, this does not wrap at a day: 125 gives "02:05" and 1500 gives
    /// "25:00".
    /// </summary>
    internal static string FormatDuration(int mins)
        => (mins / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (mins % 60).ToString("00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Starts on, with empty on and off text so only the switch shows; MinWidth 0 lets it sit tight
    /// beside its label.
    /// </summary>
    internal static ToggleSwitch CreateToggle() => new()
    {
        IsChecked = true,
        OnContent = "",
        OffContent = "",
        MinWidth = 0,
        Margin = new(0, 0, 12, 0),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// Switch beside its label; clicking the label toggles the switch too.
    internal static Grid ToggleRow(ToggleSwitch sw, string title, string sub)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new(0, 4) };
        row.Children.Add(sw);
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Cursor = new(StandardCursorType.Hand) };
        words.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
        words.Children.Add(new TextBlock { Text = sub, FontSize = 13, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(words, 1); row.Children.Add(words);
        // Pressing the label flips the switch unless it is disabled; marking the event handled
        // keeps the press from reaching parent handlers, and a null state counts as off, so it
        // becomes on.
        words.PointerPressed += (_, e) =>
        {
            if (!sw.IsEnabled) return;
            e.Handled = true;
            sw.IsChecked = !(sw.IsChecked ?? false);
        };
        return row;
    }

    internal static Button MakePrimaryButton(string label, string bg) => new()
    {
        Content = label,
        Background = BrushOf(bg),
        Foreground = Brushes.White,
        FontWeight = FontWeight.Bold,
        FontSize = 15,
        Padding = new(22, 10),
        CornerRadius = new(10),
        BorderThickness = new(0),
        Cursor = new(StandardCursorType.Hand),
    };

    /// Describes the send result stored under key: "Sent ..." or "Not sent ...".
    internal static string DescribeSendResult(JsonElement root, string key)
    {
        // The result is "Sent" only when key holds an object whose ok is true. Otherwise the error
        // comes from that object, then from the root, then the words "Could not send". For
        // example, {"x":{"ok":true,"to":"desk","note":"cc"}} gives "Sent desk (cc)".
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(key, out var d) && d.ValueKind == JsonValueKind.Object)
        {
            // ok must be the JSON literal true; the string "true" or the number 1 counts as not
            // sent.
            if (d.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var to = JsonFields.S(d, "to").Trim(); var note = JsonFields.S(d, "note").Trim();
                var text = "Sent" + (to.Length > 0 ? " " + to : "");
                return note.Length > 0 ? $"{text} ({note})" : text;
            }
            var error = NormalizeError(JsonFields.S(d, "error"));
            // An empty error inside the object falls back to the root-level error field.
            if (error.Length == 0) error = NormalizeError(JsonFields.S(root, "error"));
            return "Not sent " + (error.Length > 0 ? error : "Could not send");
        }
        // A root that is not an object, or a missing or non-object entry, only looks for a
        // root-level error.
        var err = root.ValueKind == JsonValueKind.Object ? NormalizeError(JsonFields.S(root, "error")) : "";
        return "Not sent " + (err.Length > 0 ? err : "Could not send");
    }

    /// "auth" becomes readable text; everything else is kept as it is.
    internal static string NormalizeError(string raw)
    {
        var s = (raw ?? "").Trim();
        // The match ignores case after trimming, so " AUTH " becomes "Sign in required".
        return s.Equals("auth", StringComparison.OrdinalIgnoreCase) ? "Sign in required" : s;
    }

    internal static TextBlock ResultText(string title, string text) => new()
    {
        Text = title + ": " + text,
        FontSize = 14,
        FontWeight = FontWeight.SemiBold,
        Foreground = BrushOf(text.StartsWith("Sent", StringComparison.Ordinal) ? "#047857" : "#B91C1C"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// The amber Pause/Resume button; each click flips the state and the label.
    internal static Button MakePauseToggle(Func<bool> get, Action<bool> set)
    {
        var b = new Button
        {
            Content = "Pause",
            Background = BrushOf("#fef3c7"),
            Foreground = BrushOf("#78350f"),
            BorderBrush = BrushOf("#fcd34d"),
            BorderThickness = new(1),
            CornerRadius = new(6),
            Padding = new(8, 2),
            Margin = new(4, 0, 0, 0),
            FontSize = 10,
            FontWeight = FontWeight.Black,
            Cursor = new(StandardCursorType.Hand),
        };
        // The new state is the negation of get() at click time, so the label follows the shared
        // flag even if something else changed it between clicks; "Resume" shows while the flag is
        // true.
        b.Click += (_, _) => { bool on = !get(); set(on); b.Content = on ? "Resume" : "Pause"; };
        return b;
    }

    internal static Control BuildSectionPanel(string title, string ink, Control extra, StackPanel rows, double height)
    {
        // The title takes the star column and extra the Auto column on the right; extra is given
        // its column and alignment here and becomes a child of this bar.
        var bar = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(0, 0, 0, 4) };
        bar.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf(ink), VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(extra, 1); extra.HorizontalAlignment = HorizontalAlignment.Right; bar.Children.Add(extra);
        var window = new Border
        {
            Background = Brushes.Black,
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new(2),
            CornerRadius = new(16),
            Padding = new(10),
            Child = new StackPanel { Children =
            {
                bar,
                new Border
                {
                    Background = BrushOf("#050505"),
                    BorderBrush = BrushOf("#222222"),
                    BorderThickness = new(2),
                    CornerRadius = new(10),
                    Height = height,
                    Child = new ScrollViewer { Content = rows, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
                },
            } },
        };
        return window;
    }

    internal static void ShowLog(StackPanel host, string text)
    {
        // Any rows already in host are replaced by this single monospace line.
        host.Children.Clear();
        host.Children.Add(new TextBlock { Text = text, FontFamily = Mono, FontSize = 12, Foreground = BrushOf("#4ade80"), Margin = new(8, 6) });
    }

    private void OnRecentQuotesClicked(object sender, RoutedEventArgs e) => OpenRecentQuotes();

    /// The person's name, or first and last name joined.
    internal static string PersonName(JsonElement p)
    {
        string name = JsonFields.S(p, "name");
        // Used only when name is empty; Trim drops the joining space when one part is missing, and
        // both missing gives "".
        if (name.Length == 0) name = (JsonFields.S(p, "first_name") + " " + JsonFields.S(p, "last_name")).Trim();
        return name;
    }

    /// Address, city, state and zip, skipping blanks.
    internal static string PersonAddress(JsonElement p)
        => string.Join(", ", new[] { JsonFields.S(p, "address"), JsonFields.S(p, "city"), JsonFields.S(p, "state"), JsonFields.S(p, "zip") }.Where(s => s.Length > 0));
}
