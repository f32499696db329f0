/*
 * Builds the recurring-jobs desk in the main window: a searchable list of recurring clients and a
 * per-client schedule page with checkboxes and bulk actions. Clicking a client row runs
 * OpenRecurClient, which shows a loading page, asks the server's "appt_recur" call for that
 * client's schedule and passes the result to PaintRecurSchedule. Every page replaces the contents
 * of _host through ShowRecurPage, and nothing is painted while _host is null. The schedule's
 * picks, boxes, note and action buttons sit on a RecurScheduleState object that the page's
 * handlers capture. Back links lead from a schedule to OpenRecurDesk and from the desk to the
 * office report named by _officeTarget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Monday that starts the week <paramref name="shift"/> whole weeks away
    /// from today.
    /// </summary>
    private static string BudgetMonday(int shift)
    {
        // Moves whole weeks from today first, so shift -1 lands somewhere in last week and the
        // Monday is then found from that day.
        var d = DateTime.Today.AddDays(shift * 7);
        // DayOfWeek counts Sunday as 0, so adding 6 mod 7 turns it into days since Monday: Sunday
        // gives (0+6)%7 = 6 and steps back six days, while Wednesday gives (3+6)%7 = 2.
        var back = ((int)d.DayOfWeek + 6) % 7;                       // Monday=0 … Sunday=6
        return d.AddDays(-back).ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Labels a seven-day span from the given day to six days later, so a Monday yields Monday
    /// through Sunday, with the year only on the end date; text that won't parse is shown as it
    /// came.
    /// </summary>
    private static string BudgetWeekLabel(string iso)
    {
        return DateTime.TryParse(iso, out var d)
            ? "Week of " + d.ToString("MMM d") + " – " + d.AddDays(6).ToString("MMM d, yyyy")
            : "Week of " + iso;
    }

    private static bool IsRecurReport(string slug)
    {
        // Null becomes empty, and case and outer spaces are ignored, so " Recurring " matches
        // while an empty slug matches nothing.
        var s = (slug ?? "").Trim().ToLowerInvariant();
        return s == "recurring-vs-onetime" || s == "recurring" || s == "recutting" || s.Contains("recut");
    }

    private async Task OpenRecurDesk()
    {
        // A fresh desk starts with no series purpose before the jobs list is loaded.
        Work.SeriesPurpose = "";
        await RecurringJobs();
    }

    /// <summary>
    /// Paints the finder.
    /// </summary>
    private void PaintRecurClients(JsonElement data)
    {
        // Without a host there is nowhere to paint, so no controls are built.
        if (_host == null) return;
        var items = JsonFields.List(data, "clients");
        var col = new StackPanel { Spacing = 12, Margin = new Thickness(4, 2, 4, 18) };

        var back = ReportLink("‹  All reports", "#6D28D9");
        back.Click += async (_, _) =>
        {
            // The saved report rows are dropped before the report is run again for the remembered
            // target.
            _office = new List<JsonElement>();
            await RunOfficeReport(_officeTarget);
        };
        col.Children.Add(back);
        col.Children.Add(new TextBlock { Text = "Recurring jobs", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        col.Children.Add(new TextBlock
        {
            Text = "Find a recurring client, open the schedule, then cancel, change, or delete the visits you select. Use this when a season changes and several dates have to move together.",
            FontSize = 13, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap,
        });
        // The count wording is singular only for exactly one client; the search handler below
        // rewrites this text.
        var count = new TextBlock
        {
            Text = items.Count + (items.Count == 1 ? " recurring client" : " recurring clients"),
            FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"),
        };
        var find = new TextBox { Watermark = "Find a client, phone, or city", Height = CalSlot, FontSize = 14 };
        col.Children.Add(find);
        col.Children.Add(count);
        var list = new StackPanel { Spacing = 8 };
        if (items.Count == 0)
            list.Children.Add(new TextBlock { Text = "No upcoming recurring visits.", FontSize = 14, Foreground = BrushOf("#6B7280"), Margin = new Thickness(0, 12, 0, 0) });
        foreach (var c in items)
        {
            var id = JsonFields.S(c, "client_id");
            var nm = JsonFields.S(c, "name"); if (nm.Length == 0) nm = "Client " + id;
            // FreqLabel's placeholder text means no usable frequency, so the row says just
            // "Recurring".
            var fl = FreqLabel(JsonFields.S(c, "frequency")); if (fl == "Select frequency") fl = "Recurring";
            var also = JsonFields.S(c, "also");
            var flLine = also.Length > 0 ? fl + "  ·  also " + also : fl;
            var next = JsonFields.S(c, "next"); var upc = JsonFields.I(c, "upcoming");
            var service = JsonFields.S(c, "service");
            // Empty city or phone parts are dropped; when both are empty the string is empty and
            // that line is hidden.
            var where = string.Join("  ·  ", new[] { JsonFields.S(c, "city"), JsonFields.S(c, "phone") }.Where(s => s.Length > 0));
            // The lowercased name, phone, city, service and frequency line are kept in the row's
            // Tag as the text the search box matches against.
            var hay = (nm + " " + JsonFields.S(c, "phone") + " " + JsonFields.S(c, "city") + " " + service + " " + flLine).ToLowerInvariant();
            var row = new Button
            {
                Classes = { "flat" },
                Background = Brushes.White, BorderBrush = BrushOf("#E9D5FF"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(14, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand), Tag = hay,
            };
            var stack = new StackPanel { Spacing = 2 };
            stack.Children.Add(new TextBlock { Text = nm, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
            stack.Children.Add(new TextBlock { Text = flLine, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#6D28D9") });
            stack.Children.Add(new TextBlock
            {
                Text = upc + " upcoming" + (next.Length > 0 ? "  ·  next " + Pretty(next) : "") + (service.Length > 0 ? "  ·  " + service : ""),
                FontSize = 12, Foreground = BrushOf("#374151"), TextWrapping = TextWrapping.Wrap,
            });
            stack.Children.Add(new TextBlock { Text = where, FontSize = 12, Foreground = BrushOf("#6B7280"), IsVisible = where.Length > 0 });
            row.Content = stack;
            // Each row captures its own client id, so a click opens that client's schedule.
            row.Click += async (_, _) => await OpenRecurClient(id);
            list.Children.Add(row);
        }
        find.TextChanged += (_, _) =>
        {
            // The query is trimmed and lowercased to match the lowercased Tag text; an empty query
            // shows every row.
            var q = (find.Text ?? "").Trim().ToLowerInvariant();
            var shown = 0;
            foreach (var child in list.Children.OfType<Button>())
            {
                // Substring match on the Tag, so "oak" finds a row whose city contains "Oakdale".
                var hit = q.Length == 0 || (child.Tag as string ?? "").Contains(q);
                child.IsVisible = hit;
                if (hit) shown++;
            }
            // Say so when the list has been narrowed to nothing — otherwise a
            // bad search and a broken list look exactly the same.
            count.Text = q.Length == 0 ? items.Count + (items.Count == 1 ? " recurring client" : " recurring clients")
                       : string.Format("{0} of {1} match \"{2}\"", shown, items.Count, find.Text.Trim());
        };
        col.Children.Add(list);
        ShowRecurPage(col);
    }

    /// <summary>
    /// Opens one client's upcoming visits with checkboxes.
    /// </summary>
    private async Task OpenRecurClient(string clientId)
    {
        // The id is stored as it was passed, before trimming.
        _recurLastId = clientId;
        var loading = new StackPanel { Spacing = 8 };
        loading.Children.Add(new TextBlock { Text = "Loading", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        loading.Children.Add(new TextBlock { Text = "Opening this client's recurring schedule.", FontSize = 14, Foreground = BrushOf("#6B7280") });
        // The loading page replaces the desk at once, so the old list isn't clickable while the
        // call runs.
        ShowRecurPage(new Border { Padding = new Thickness(4, 8), Child = loading });
        // The id is sent trimmed, and a null id goes as an empty string.
        var data = await _api.Call("appt_recur", new() { ["op"] = "schedule", ["client_id"] = Work.NormalizeId(clientId) });
        PaintRecurSchedule(data);
    }

    private void PaintRecurSchedule(JsonElement data)
    {
        if (_host == null) return;
        var name = JsonFields.S(data, "name"); if (name.Length == 0) name = "This client";
        // The schedule's picks, boxes, note and bulk actions live on its closure.
        var rs = new RecurScheduleState { OwnerWindow = this, clientId = JsonFields.S(data, "client_id"), name = name };
        var fl = FreqLabel(JsonFields.S(data, "frequency")); if (fl == "Select frequency") fl = "Recurring";
        var items = JsonFields.List(data, "items");
        // Each paint starts with an empty selection and box list, so picks never carry over from
        // an earlier schedule.
        rs.picked = new HashSet<string>();
        rs.boxes = new List<CheckBox>();
        var p = new StackPanel { Spacing = 12, Margin = new Thickness(4, 2, 4, 18) };

        var back = ReportLink("‹  Recurring clients", "#6D28D9");
        back.Click += async (_, _) => await OpenRecurDesk();
        p.Children.Add(back);

        p.Children.Add(new TextBlock { Text = name, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
        // Empty phone or city parts are left out; the upcoming count is always present, even as "0
        // upcoming".
        var meta = string.Join("  ·  ", new[] { fl, JsonFields.S(data, "phone"), JsonFields.S(data, "city"), items.Count + " upcoming" }.Where(s => s.Length > 0));
        p.Children.Add(new TextBlock { Text = meta, FontSize = 13, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = "Check the visits to change. Cancel keeps them on the calendar as Cancelled. Delete removes them. Edit can shift the dates, change the time, or set a price on every checked visit.", FontSize = 13, Foreground = BrushOf("#374151"), TextWrapping = TextWrapping.Wrap });
        var all = new CheckBox { Content = "Select all upcoming", Foreground = BrushOf("#111827"), FontWeight = FontWeight.SemiBold };
        rs.all = all;
        // Select all copies its state onto each box that differs, and each box's own handler then
        // updates the picked set; unchecking it clears every pick.
        all.IsCheckedChanged += (_, _) => { foreach (var b in rs.boxes) if (b.IsChecked != all.IsChecked) b.IsChecked = all.IsChecked; };
        p.Children.Add(all);
        rs.note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };

        rs.tools = new WrapPanel { Orientation = Orientation.Horizontal };
        rs.MakeActionButton("Cancel selected", "#DC2626", "#FFFFFF", rs.CancelVisitsAsync);
        rs.MakeActionButton("Edit selected", "#7C3AED", "#FFFFFF", rs.EditVisitsAsync);
        // The delete action is added only when OfficeAdmin() is true; cancel and edit are always
        // offered.
        if (OfficeAdmin())
            rs.MakeActionButton("Delete selected", "#FFFFFF", "#BE123C", rs.DeleteVisitsAsync);
        p.Children.Add(rs.tools);
        p.Children.Add(rs.note);

        if (items.Count == 0)
            p.Children.Add(new TextBlock { Text = "No upcoming visits for this client.", FontSize = 14, Foreground = BrushOf("#6B7280") });

        foreach (var c in items)
        {
            var rid = JsonFields.S(c, "id");
            var dayt = Pretty(JsonFields.S(c, "date"));
            var st = JsonFields.S(c, "start");
            // An end time, when present, is joined to the start with an en dash, such as
            // "9:00–11:00".
            var et = JsonFields.S(c, "end"); if (et.Length > 0) st += "–" + et;
            var price = JsonFields.D(c, "price");
            // The price shows only when above zero, and blank service or status parts are skipped.
            var info = string.Join("   ", new[] { st, JsonFields.S(c, "service"), price > 0 ? Money(price) : "", JsonFields.S(c, "status") }.Where(s => s.Length > 0));
            var box = new CheckBox();
            box.Content = new StackPanel
            {
                Spacing = 1,
                Children =
                {
                    new TextBlock { Text = dayt, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                    new TextBlock { Text = info, FontSize = 12, Foreground = BrushOf("#4B5563"), TextWrapping = TextWrapping.Wrap },
                },
            };
            box.Foreground = BrushOf("#111827");
            // Picked holds the ids of the checked boxes; these are the visits the bulk actions act
            // on.
            box.IsCheckedChanged += (_, _) => { if (box.IsChecked == true) rs.picked.Add(rid); else rs.picked.Remove(rid); };
            rs.boxes.Add(box);
            p.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8), Child = box });
        }
        ShowRecurPage(p);
    }

    // The id last opened on the recurring desk, as it was passed in.
    private string _recurLastId;
    // The report rows and the report the desk's back link returns to; no target means the catalogue.
    private List<JsonElement> _office;
    private string _officeTarget;

    // The recurring desk's shared state: what the series was opened for (a fresh desk clears it)
    // and the client id as the server expects it (no surrounding spaces).
    private static class Work
    {
        /// <summary>
        /// Static, so this value is shared by every MainWindow in the process and lasts until
        /// OpenRecurDesk clears it.
        /// </summary>
        public static string SeriesPurpose = "";

        /// <summary>
        /// Null becomes empty, and outer spaces are removed before the id goes to the server.
        /// </summary>
        public static string NormalizeId(string id) => (id ?? "").Trim();
    }

    /// <summary>
    /// A null slug is passed on as an empty string.
    /// </summary>
    private Task RunOfficeReport(string slug) => OpenWebReport(slug ?? "");

    // The desk's pages replace the main area and scroll inside it.
    private void ShowRecurPage(Control page)
    {
        if (_host == null) return;
        // The previous page is removed first, so only one desk page is ever shown in the host.
        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer { Content = page });
    }
}
