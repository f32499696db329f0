/*
 * Collects MainWindow's shell handlers and control builders. Timer, resize and menu events forward
 * to other window methods, and the screen openers call OpenScreen, ShowScreen or ShowWeatherMonth
 * with a fixed key, offset or date. Static factories build styled Avalonia controls, and a few
 * helpers format text, blend color channels, map status names to colors and size tray buttons.
 * Several helpers take a small struct by ref, so one context carries a target grid, panel or list
 * across repeated calls, and counters such as a slot index advance for the caller.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>Move one floating panel aside into the tray.</summary>
    private void ParkMinimizedWindow(string id, ref ParkedWindowsState a)
    {
        FloatWin w;
        // Any one failed check returns without touching the list: an unknown id, Min false, a
        // hidden Chrome, or a panel already in the list, so a second call never adds a duplicate.
        if (!_floatWins.TryGetValue(id, out w)) return;
        if (!w.Min) return;
        if (!w.Chrome.IsVisible) return;
        if (a.parked.Contains(w)) return;
        a.parked.Add(w);
    }

    /// <summary>How wide one tray button wants to be.</summary>
    private static double PillWidth(FloatWin w)
    {
        // Sizes by the Pill text when it is non-empty, else by FullTitle.
        string n = w.Pill.Length > 0 ? w.Pill : w.FullTitle;
        // Estimates 6.6 units per character plus 42 of padding, then clamps to 84..156; e.g. 10
        // characters give 66+42=108, 5 give 75 and are raised to 84, and 20 give 174 and are cut
        // to 156.
        return Math.Clamp(n.Length * 6.6 + 42, 84, 156);
    }

    /// <summary>Click the mute pill and it flips, remembers, and the notes
    /// reopen with the new choice in force.</summary>
    private void ToggleMute(object? a, RoutedEventArgs b)
    {
        // The preference is copied and saved before OpenNotes runs, so the saved value already
        // matches the flag the notes read.
        MvAudio.Muted = !MvAudio.Muted;
        _prefs.AudioMuted = MvAudio.Muted;
        _prefs.Save();
        OpenNotes(null);
    }

    private async void RefreshClick(object? a, RoutedEventArgs b)
    {
        await CheckUpdateNow();
    }

    private void ShowAboutFromMenu(object? a, RoutedEventArgs b)
    {
        ClosePop();
        ShowAbout();
    }

    private void ShowChangelogFromMenu(object? a, RoutedEventArgs b)
    {
        ClosePop();
        ShowChangelog();
    }

    private void ResetUpdateKnown()
    {
        _updateKnown = false;
    }

    private void ShowInvalidDownload()
    {
        ShowDownloadFailed("The file from the server is not a WelriNex program.");
    }

    internal static string FormatKeyValue(string k, string v)
    {
        // Unlike JoinKeyValue, an empty value yields an empty string rather than a key with
        // trailing spaces.
        if (v.Length != 0) return k + "    " + v;
        return "";
    }

    private Task OpenDispatchList()
    {
        return OpenScreen("dispatch", null, _listDate);
    }

    private Task RenderWeekTwo()
    {
        return RenderWeek(2);
    }

    internal static Viewbox WrapInViewbox(TextBlock text)
    {
        // DownOnly lets the text shrink to fit the 16-unit height and the available width, but it
        // is never scaled up.
        return new Viewbox
        {
            Height = 16,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = text
        };
    }

    internal static byte BlendChannel(byte a, byte b, double t)
    {
        // For t between 0 and 1 the result stays between a and b; e.g. a=0, b=200, t=0.25 gives
        // 50. Math.Round rounds halves to even by default, so 0.5 becomes 0.
        return (byte)Math.Round(a + (b - a) * t);
    }

    internal static void SetTextWithCaret(TextBox box, string text, int caret)
    {
        // The text is set first, so the clamped caret is measured against the new length; e.g.
        // caret 50 on a 10-character text lands at 10, and -3 lands at 0.
        box.Text = text;
        int pos = Math.Clamp(caret, 0, text.Length);
        box.SelectionStart = pos;
        box.SelectionEnd = pos;
        box.CaretIndex = pos;
    }

    private void OnClockTick(object? a, EventArgs b)
    {
        UpdateClock();
    }

    private void OnProbeTick(object? a, EventArgs b)
    {
        ProbeUpdate();
    }

    private void OnSizeChanged(object? a, SizeChangedEventArgs b)
    {
        // Every size change re-runs ParkMinis against the new window size.
        ParkMinis();
    }

    private Task ShiftWeatherBack()
    {
        // Moves the weather view by seven days in either direction; ShiftWeatherForward passes +7.
        return ShiftWeather(-7);
    }

    private Task ShiftWeatherForward()
    {
        return ShiftWeather(7);
    }

    private Task OpenCurrentWeatherMonth()
    {
        // The current instant is converted into Zone() before formatting. Near a month boundary,
        // UTC can already be in the next month while the zone is still in the previous one, so the
        // "yyyy-MM" key must come from the zoned time.
        return ShowWeatherMonth(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).ToString("yyyy-MM"));
    }

    private Task OpenDashboardDispatch()
    {
        return OpenScreen("dispatch", null, _dashDate);
    }

    private Task OpenAppointments()
    {
        return OpenScreen("appointments", null, _dashDate);
    }

    internal static Color StatusColor(string name)
    {
        // A string switch matches exactly and is case-sensitive. Both spellings of cancelled share
        // one color, and any other name, including a different case, falls to the default.
        switch (name)
        {
            case "Active":
                return Color.Parse("#7C3AED");
            case "Completed":
                return Color.Parse("#10B981");
            case "Hold":
                return Color.Parse("#F59E0B");
            case "Cancelled":
            case "Canceled":
                return Color.Parse("#EF4444");
            default:
                return Color.Parse("#94A3B8");
        }
    }

    internal static Button CreateChevronButton(bool right)
    {
        var button = new Button
        {
            Width = 22,
            Height = 20,
            Padding = new Thickness(0),
            Background = BrushOf("#B45309"),
            BorderBrush = BrushOf("#7C2D12"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // right true shows "›" and false shows "‹".
        button.Content = new TextBlock
        {
            Text = right ? "›" : "‹",
            FontSize = 16,
            FontWeight = FontWeight.Black,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return button;
    }

    internal static Control CreateColoredTitle(string title, string color)
    {
        return new TextBlock
        {
            Text = title,
            FontSize = 10,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(color),
            Margin = new Thickness(0, 0, 0, 4)
        };
    }

    private Task OpenDashboard()
    {
        return OpenScreen("dashboard", null, null);
    }

    // Closure state for the SMS detail rows: the reply's row and the label/value grid.
    private struct JsonRowContext { public JsonElement row; public Grid grid; }
    private struct ParkedWindowsState { public List<FloatWin> parked; }
    /// <summary>
    /// These contexts are structs passed by ref. Updates such as HostGridContext.Slot therefore
    /// reach the caller's copy, whereas a by-value copy would lose them between calls.
    /// </summary>
    private struct HostGridContext { public Grid host; public JsonElement info; public int Slot; }
    private struct GridContext { public Grid grid; }
    private struct LineContext { public Grid line; }

    private static string LookupState(string key, string fallback, ref JsonRowContext a)
    {
        if (a.row.TryGetProperty("states", out JsonElement states) && states.ValueKind == JsonValueKind.Object
            && states.TryGetProperty(key, out JsonElement value))
        {
            // A non-string or empty state value is treated as absent, so the fallback is used.
            string when = value.ValueKind != JsonValueKind.String ? "" : value.GetString() ?? "";
            if (when.Length > 0) return SmsWhen(when);
        }
        // With no usable state and an empty fallback, the row shows an em dash.
        if (fallback.Length <= 0) return "—";
        return SmsWhen(fallback);
    }

    private static void AddLabelValueRow(string k, string v, ref JsonRowContext a)
    {
        // The index is read before the definition is added, so it equals the new row's index. The
        // label stays in the default column 0 and the value goes to column 1.
        int row = a.grid.RowDefinitions.Count;
        a.grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var label = new TextBlock
        {
            Text = k,
            Foreground = BrushOf("#f8fafc"),
            FontSize = 13,
            Margin = new Thickness(0, 3)
        };
        var value = new TextBlock
        {
            Text = v,
            Foreground = Brushes.White,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(10, 3, 0, 3)
        };
        Grid.SetRow(label, row);
        Grid.SetRow(value, row);
        Grid.SetColumn(value, 1);
        a.grid.Children.Add(label);
        a.grid.Children.Add(value);
    }

    internal static Control CreateLabeledSection(string label, Control body)
    {
        var border = new Border
        {
            Background = BrushOf("#f8fafc"),
            BorderBrush = BrushOf("#e2e8f0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Margin = new Thickness(4)
        };
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(SiLabel(label));
        stack.Children.Add(body);
        border.Child = stack;
        return border;
    }

    private static void AddHostCell(Control c, bool span, ref HostGridContext a)
    {
        // Slot counts half-row cells, two per row. A spanning cell that would start in column 1 is
        // bumped to the next row; e.g. at slot 1 it moves to slot 2, leaving column 1 of row 0
        // empty.
        if (span && a.Slot % 2 == 1) a.Slot++;
        int row = a.Slot / 2;
        int col = span ? 0 : a.Slot % 2;
        // Rows are added until the target row exists, so the grid grows only as far as the cells
        // placed into it.
        while (a.host.RowDefinitions.Count <= row)
            a.host.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        if (span) Grid.SetColumnSpan(c, 2);
        // Each column 0 cell gets 6 units of right margin and each column 1 cell gets 6 on its
        // left. Spanning cells get neither, and every cell gets 8 below.
        c.Margin = new Thickness(col == 0 ? 0 : 6, 0, span || col == 1 ? 0 : 6, 8);
        a.host.Children.Add(c);
        // A span takes both slots; e.g. slots 0 and 1 fill row 0, then a span at slot 2 fills row
        // 1 and moves Slot to 4.
        a.Slot += span ? 2 : 1;
    }

    private static string ReadInfoField(string k, ref HostGridContext a)
    {
        return JsonFields.S(a.info, k);
    }

    private static void AddGridText(string text, int col, bool right, string? color, bool bold, ref GridContext a)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontFamily = right ? Mono : FontFamily.Default,
            Foreground = BrushOf(color ?? "#0f172a"),
            FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
            HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(6, 4)
        };
        Grid.SetColumn(block, col);
        a.grid.Children.Add(block);
    }

    private static void AddLineCell(Control c, int col, ref LineContext a)
    {
        // Only TextBlocks are centred vertically; other controls keep their own alignment.
        if (c is TextBlock text) text.VerticalAlignment = VerticalAlignment.Center;
        c.Margin = new Thickness(4, 6);
        Grid.SetColumn(c, col);
        a.line.Children.Add(c);
    }

    private Task ShowHelp()
    {
        return ShowScreen("help");
    }

    internal static Control CreateOutlinedCard(string title, string blurb, Control inner)
    {
        var border = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#1E293B"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold });
        stack.Children.Add(new TextBlock { Text = blurb, FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(inner);
        border.Child = stack;
        return border;
    }

    internal static string JoinKeyValue(string k, string v)
    {
        return k + "    " + v;
    }

    // The report hub being built: the catalog rows, the categories already drawn, and the page.
    private struct PageBuildState
    {
        public System.Collections.Generic.List<JsonElement> items;
        public System.Collections.Generic.HashSet<string> seen;
        public StackPanel page;
    }

    private void AddReportCategory(string cat, ref PageBuildState a)
    {
        // Matching is an exact ordinal comparison on the "category" field.
        var rows = a.items.Where(r => string.Equals(JsonFields.S(r, "category"), cat, StringComparison.Ordinal)).ToList();
        // A category with no rows adds nothing to the page and is not recorded in seen.
        if (rows.Count == 0) return;
        // The category is recorded in seen, then its header rule and a wrap of cards, one per
        // matching row, are appended to the page in that order.
        a.seen.Add(cat);
        a.page.Children.Add(ReportCatRule(cat));
        var wrap = new WrapPanel();
        foreach (JsonElement row in rows)
            wrap.Children.Add(ReportHubCard(row));
        a.page.Children.Add(wrap);
    }

    private Button CreateSnapButton(string text, int offset, bool enabled)
    {
        var button = new Button
        {
            Content = text,
            IsEnabled = enabled,
            Background = enabled ? BrushOf("#ECFDF5") : BrushOf("#F9FAFB"),
            BorderBrush = enabled ? BrushOf("#6EE7B7") : BrushOf("#F3F4F6"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 8, 8),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = enabled ? BrushOf("#065F46") : BrushOf("#D1D5DB")
        };
        button.Classes.Add("flat");
        // Disabled buttons get the muted colors and no Click handler. Enabled ones get a
        // DailyRevenueContext that holds this window and the offset for its handler.
        if (enabled)
        {
            var ctx = new DailyRevenueContext { Window = this, snap = offset };
            button.Click += ctx.OnDailyRevenueClicked;
        }
        return button;
    }
}
