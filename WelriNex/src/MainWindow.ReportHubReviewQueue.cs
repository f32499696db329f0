/*
 * Builds the report hub and review screens of the main window as Avalonia controls created in
 * code, and keeps the review launcher's focus and queue state. Report navigation stores a day
 * offset in _reportDay and reloads through Guard(LoadReports). Hub cards send three review slugs
 * to the in-app reviews page and every other slug to OpenWebReport. ArmReviewFocus and
 * ArmReviewCycle set the shared _rev* fields, and ClearReviewFilter resets them. A review queue is
 * saved as JSON in a per-tenant file under application data. BeginReviews returns the page frame
 * at once and paints the fetched queue later, only if the screen has not changed in the meantime.
 */
using System.Threading.Tasks;
using System.Text.Json;
using System.Linq;
using System.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Builds the day-window bar. _reportDay counts days back from the latest window, so with
    /// _reportDay = 45 the Prior button targets 75, Next targets 15 and Latest targets 0. At 0
    /// there is no Latest button and Next is shown disabled.
    /// </summary>
    Control ReportDayBar(JsonElement data)
    {
        var all = JsonFields.List(data, "kpis");
        // The label comes from the first KPI's "value", with "30 days" used only when the kpis
        // list is empty.
        string span = all.Count > 0 ? JsonFields.S(all[0], "value") : "30 days";
        Button DayBtn(string text, int offset, bool enabled)
        {
            var b = new Button { Classes = { "flat" }, Content = text, IsEnabled = enabled,
                Background = enabled ? BrushOf("#ECFDF5") : BrushOf("#F9FAFB"),
                BorderBrush = enabled ? BrushOf("#6EE7B7") : BrushOf("#F3F4F6"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 6), Margin = new Thickness(0, 0, 8, 8), FontSize = 12,
                FontWeight = FontWeight.Bold, Foreground = enabled ? BrushOf("#065F46") : BrushOf("#D1D5DB") };
            // Only enabled buttons get a handler; it stores the new offset before reloading so
            // that LoadReports sees it.
            if (enabled) b.Click += async (_, _) => { _reportDay = offset; await Guard(LoadReports); };
            return b;
        }
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        wrap.Children.Add(DayBtn("‹  Prior 30 days", _reportDay + 30, true));
        if (_reportDay > 0)
        {
            var latest = new Button { Classes = { "flat" }, Content = "Latest",
                Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 8, 8),
                FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#4B5563") };
            latest.Click += async (_, _) => { _reportDay = 0; await Guard(LoadReports); };
            wrap.Children.Add(latest);
            // Clamped at 0 so stepping forward from an offset such as 20 lands on the latest
            // window instead of going negative.
            wrap.Children.Add(DayBtn("Next 30 days  ›", Math.Max(0, _reportDay - 30), true));
        }
        else wrap.Children.Add(DayBtn("Next 30 days  ›", 0, false));
        var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#A7F3D0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 10) };
        var sp = new StackPanel { Spacing = 8 };
        sp.Children.Add(new TextBlock { Text = "Daily window    " + span, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#065F46") });
        sp.Children.Add(wrap);
        card.Child = sp;
        return card;
    }

    /// <summary>
    /// Renders rows as equal-width grid columns. For "daily-revenue" only, a month header is
    /// inserted whenever a row's first cell starts a different month: rows "Mar 30", "Mar 31", "Apr
    /// 1" get a March header before the first and an April header before the third.
    /// </summary>
    static Control ReportTable(string slug, List<string[]> rows)
    {
        var body = new StackPanel();
        string month = "";
        foreach (var row in rows)
        {
            string first = row.Length > 0 ? row[0] : "";
            if (slug == "daily-revenue")
            {
                string m = ReportMonth(first);
                // A row whose label matches no month keeps the current header and does not reset
                // it, so a later row of the same month adds no duplicate header.
                if (m.Length > 0 && m != month)
                {
                    month = m;
                    body.Children.Add(new Border
                    {
                        Background = BrushOf("#ECFDF5"), BorderBrush = BrushOf("#A7F3D0"), BorderThickness = new Thickness(0, 1),
                        Padding = new Thickness(16, 8),
                        Child = new TextBlock { Text = m, FontSize = 12, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#064E3B") }
                    });
                }
            }
            // The column count is at least 1, so an empty row still gets a valid grid, just with
            // no cells.
            var grid = new Grid { ColumnDefinitions = Star(Math.Max(1, row.Length)) };
            for (int i = 0; i < row.Length; i++)
            {
                var cell = new TextBlock { Text = row[i], Margin = new Thickness(16, 8), FontSize = 13, Foreground = BrushOf("#374151"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
            }
            body.Children.Add(new Border { BorderBrush = BrushOf("#F9FAFB"), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid });
        }
        var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), ClipToBounds = true };
        var outer = new StackPanel();
        outer.Children.Add(new Border { BorderBrush = BrushOf("#F3F4F6"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 8), Child = new TextBlock { Text = "Details", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#374151") } });
        outer.Children.Add(body);
        card.Child = outer;
        return card;
    }

    /// <summary>
    /// Swaps the whole host content for the page; it does nothing until _host exists. Horizontal
    /// scrolling is disabled so wide content wraps to the window width instead of scrolling
    /// sideways.
    /// </summary>
    void ShowReportPage(Control page)
    {
        if (_host is null) return;
        _host.Children.Clear();
        var scroll = new ScrollViewer { Background = BrushOf("#F0ECF9"), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = page, Padding = new Thickness(12, 10, 16, 16), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        _host.Children.Add(scroll);
    }

    Control ReportHubCard(JsonElement rec)
    {
        // An unknown or empty color falls through ReportTone's default to the violet tone.
        var (bg, br, tit, ico) = ReportTone(JsonFields.S(rec, "color"));
        string slug = JsonFields.S(rec, "slug");
        var card = new Button
        {
            Classes = { "flat" }, Width = 250, MinHeight = 84, Margin = new Thickness(0, 0, 10, 10),
            Background = BrushOf(bg), BorderBrush = BrushOf(br), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(12),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Cursor = new Cursor(StandardCursorType.Hand)
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var iconBubble = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Background = Brushes.White, BoxShadow = BoxShadows.Parse("0 1 2 0 #14000000") };
        iconBubble.Child = new TextBlock { Text = Ico(0xE9D2), FontFamily = IconFont, FontSize = 16, Foreground = BrushOf(ico), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(iconBubble);
        var text = new StackPanel { Spacing = 2, Width = MiniW };
        text.Children.Add(new TextBlock { Text = JsonFields.S(rec, "title"), FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf(tit), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = JsonFields.S(rec, "blurb"), FontSize = 11, Foreground = BrushOf("#4B5563"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        row.Children.Add(text);
        card.Content = row;
        card.Click += async (_, _) =>
        {
            // These three slugs open the in-app reviews list; every other slug is opened as a web
            // report.
            if (slug is "review-20-off" or "reviews-scan" or "reviews-one-off") await ShowAllReviews();
            else await OpenWebReport(slug);
        };
        return card;
    }

    /// <summary>
    /// The two dividers sit in the star columns on either side of the Auto middle column, so they
    /// stretch evenly around the category label.
    /// </summary>
    static Control ReportCatRule(string cat)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
        grid.Children.Add(MakeDivider(0));
        grid.Children.Add(MakeBadge(cat));
        grid.Children.Add(MakeDivider(2));
        return grid;
    }

    Button ReportBack(Func<Task> go)
    {
        var b = new Button { Classes = { "quiet" }, Content = "‹ Back", Background = BrushOf("#EEF2FF"), Foreground = BrushOf("#312E81"), BorderBrush = BrushOf("#A5B4FC"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 1), MinHeight = PillH, Height = 28, FontSize = 12, FontWeight = FontWeight.Bold, Margin = new Thickness(8, 2, 0, 2), VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
        // The caller supplies the navigation step, so one back button works for any page.
        b.Click += async (_, _) => await go();
        return b;
    }

    static Button ReportLink(string text, string color)
    {
        return new Button { Classes = { "flat" }, Content = text, Background = Brushes.Transparent, Foreground = BrushOf(color), FontSize = 12, FontWeight = FontWeight.SemiBold, Padding = new Thickness(0, 0, 0, 2), HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand) };
    }

    /// <summary>
    /// A chip only carries styling: on selects the filled purple look, and tiny shrinks the padding
    /// and font. No click handler is attached here.
    /// </summary>
    static Button ReportChip(string text, bool on, bool tiny)
    {
        var b = new Button { Classes = { "flat" }, Content = text, Background = on ? BrushOf("#7C3AED") : Brushes.White, Foreground = on ? Brushes.White : BrushOf("#4B5563"), BorderBrush = on ? BrushOf("#7C3AED") : BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(tiny ? 8 : 10, tiny ? 3 : 5), FontSize = tiny ? 10 : 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 6, 6), Cursor = new Cursor(StandardCursorType.Hand) };
        return b;
    }

    /// <summary>
    /// Matches the label's leading characters against three-letter month abbreviations, ordinal and
    /// case-sensitive. "Mar 30" gives "March", while "mar 30" or "Total" give "", which ReportTable
    /// treats as no month.
    /// </summary>
    static string ReportMonth(string label)
    {
        string[] m = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
        string[] n = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };
        for (int i = 0; i < m.Length; i++) if (label.StartsWith(m[i], StringComparison.Ordinal)) return n[i];
        return "";
    }

    // Hub-card tones per accent: soft background, pale border, dark title and icon.
    static (string bg, string br, string title, string icon) ReportTone(string color)
    {
        return color switch
        {
            "emerald" => ("#ECFDF5", "#6EE7B7", "#065F46", "#059669"),
            "sky" => ("#F0F9FF", "#7DD3FC", "#075985", "#0284C7"),
            "violet" => ("#F5F3FF", "#C4B5FD", "#5B21B6", "#7C3AED"),
            "fuchsia" => ("#FDF4FF", "#F0ABFC", "#86198F", "#C026D3"),
            "indigo" => ("#EEF2FF", "#A5B4FC", "#3730A3", "#4F46E5"),
            "amber" => ("#FFFBEB", "#FCD34D", "#92400E", "#D97706"),
            "rose" => ("#FFF1F2", "#FDA4AF", "#9F1239", "#E11D48"),
            "teal" => ("#F0FDFA", "#5EEAD4", "#115E59", "#0D9488"),
            "red" => ("#FEF2F2", "#FCA5A5", "#991B1B", "#DC2626"),
            "orange" => ("#FFF7ED", "#FDBA74", "#9A3412", "#EA580C"),
            "pink" => ("#FDF2F8", "#F9A8D4", "#9D174D", "#DB2777"),
            _ => ("#F5F3FF", "#C4B5FD", "#5B21B6", "#7C3AED")
        };
    }

    // Review One-Off: focus the review launcher on one client, outside cycle mode.
    void ArmReviewFocus(string clientId, string name)
    {
        _revOnly = (clientId ?? "").Trim();
        _revName = (name ?? "").Trim();
        // Leaving cycle mode also empties the site picks, so a previous cycle's sites do not carry
        // into a one-off focus.
        _revCycle = false;
        _revCycleSites = new List<int>();
    }

    // Cycle mode: focus one client and only the picked sites.
    void ArmReviewCycle(string clientId, IEnumerable<int> sites, string tpl = "review-20-off")
    {
        _revOnly = (clientId ?? "").Trim();
        _revName = "";
        _revCycle = true;
        // Drops non-positive and repeated ids, so sites {3, 0, 3, 7} become [3, 7]. A null
        // sequence becomes an empty list.
        _revCycleSites = (sites ?? Array.Empty<int>()).Where(id => id > 0).Distinct().ToList();
        // A blank template falls back to "review-20-off".
        _revCycleTpl = string.IsNullOrWhiteSpace(tpl) ? "review-20-off" : tpl;
    }

    // Review queue persistence: an active client queue + current index survives a restart, per
    // tenant, so relaunching the desktop resumes the queue instead of starting over.
    string RevQueueFile()
    {
        // Keeps only the letters and digits of the tenant, so "acme-east" gives
        // "review-queue-acmeeast.json". A null tenant, or one with nothing left after filtering,
        // uses "office".
        string safe = new string(((_api.Tenant ?? "office")).Where(char.IsLetterOrDigit).ToArray());
        if (safe.Length == 0) safe = "office";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelriNex", $"review-queue-{safe}.json");
    }

    RevQueue RevQueueLoad()
    {
        try
        {
            // A missing or malformed file yields null through the catch. A queue is also rejected
            // when it has no ids or its index is past the end: with three ids, I = 3 returns null.
            var q = JsonSerializer.Deserialize<RevQueue>(File.ReadAllText(RevQueueFile()));
            return q is not null && q.Ids.Count > 0 && q.I < q.Ids.Count ? q : null;
        }
        catch { return null; }
    }

    void RevQueueSave(RevQueue q)
    {
        try
        {
            // The folder is created before writing because it may not exist on first use. Any
            // write failure is swallowed, so a queue that fails to save is simply not resumed
            // later.
            string f = RevQueueFile();
            Directory.CreateDirectory(Path.GetDirectoryName(f)!);
            File.WriteAllText(f, JsonSerializer.Serialize(q));
        }
        catch { }
    }

    void RevQueueClear()
    {
        // Clears the in-memory queue first, so it is gone even if deleting the file fails.
        _revQ = null;
        try { File.Delete(RevQueueFile()); } catch { }
    }

    // Clears the client focus and the search text.
    void ClearReviewFilter()
    {
        _revOnly = "";
        _revName = "";
        _revQuery = "";
        _revCycle = false;
        // Stopping the debounce timer keeps a pending search reload from firing after the filter
        // is cleared.
        _revSearchTimer?.Stop();
        // _revQuiet is raised only while the box is emptied, marking that text change as
        // programmatic rather than typed.
        if (_revSearch is not null) { _revQuiet = true; _revSearch.Text = ""; _revQuiet = false; }
    }

    async Task ShowAllReviews()
    {
        if (_host is null) return;
        // Reports are loaded on demand. If _reportsSub is still null afterwards, the current page
        // is left in place.
        if (_reportsSub is null) await LoadReports();
        if (_reportsSub is null) return;
        ShowReportPage(BeginReviews());
    }

    // The queue as sent, when it is one; ApplyReviewsPage paints it the way ReloadReviews does.
    static JsonElement? RenderReviewsQueue(JsonElement data) => data.ValueKind == JsonValueKind.Object ? data.Clone() : null;

    /// <summary>
    /// A null queue, meaning the response was not a JSON object, paints nothing. The second
    /// argument is true until the site list has been built, so the first paint also builds it.
    /// </summary>
    void ApplyReviewsPage(JsonElement? queue)
    {
        if (queue is { } q) PaintReviewLists(q, !_revSitesBuilt);
    }

    // Timing notes for the reviews page, for a developer watching the debug output.
    static void RevLog(string line) => System.Diagnostics.Debug.WriteLine("reviews: " + line);

    Control BeginReviews()
    {
        // Resetting these before the fetch makes the coming paint rebuild the site list from
        // scratch.
        _revSitesBuilt = false;
        _revSitePicks.Clear();
        // The timer is created once and reused across visits. Each tick stops it, so a burst of
        // typing within 250 ms leads to a single ReloadReviews.
        if (_revSearchTimer is null)
        {
            _revSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _revSearchTimer.Tick += (_, _) => { _revSearchTimer.Stop(); Guard(ReloadReviews); };
        }
        var scroll = BuildReviewsChrome();
        // Captures the current screen token. If the user navigates away while the queue is being
        // fetched, the result is dropped instead of painting a page that is no longer shown.
        var token = _deskScreen;
        // Guard is not awaited, so the frame is returned and shown at once and the lists fill in
        // when the request completes.
        Guard(async () =>
        {
            var data = await _api.ReviewsQueueAsync();
            if (_deskScreen != token) return;
            var w = new Stopwatch(); w.Start();
            var queue = RenderReviewsQueue(data);
            // The row-definition time is logged only when the response is an object, but the
            // page-apply time is always logged.
            if (queue is not null) RevLog($"row defs: {w.ElapsedMilliseconds} ms");
            w.Restart();
            ApplyReviewsPage(queue);
            RevLog($"page apply: {w.ElapsedMilliseconds} ms");
        });
        return scroll;
    }
}
