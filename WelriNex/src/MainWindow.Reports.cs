using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Opens a report by slug (empty for the catalog). Recurring-client reports go to their own
    /// desk; anything else is fetched from the server and painted unless a newer navigation won.
    /// </summary>
    private async Task OpenWebReport(string slug = "", string? range = null, int? dayOffset = null)
    {
        // Every call takes a fresh token. The checks after the await compare against it, so only
        // the newest navigation may paint or report an error.
        var token = ++_navToken;
        if (_pop != null) _pop.IsOpen = false;
        if (IsRecurReport(slug))
        {
            await OpenRecurDesk();
            return;
        }
        _reportSlug = slug ?? "";
        if (range != null) _reportRange = range;
        if (dayOffset.HasValue) _reportDay = Math.Max(0, dayOffset.Value);
        Mark("reports");
        ShowBusyPage(_reportSlug.Length == 0 ? "reports" : "report");
        try
        {
            var result = await _api.Call("report", new Dictionary<string, object>
            {
                ["slug"] = _reportSlug,
                ["range"] = _reportRange,
                ["day_offset"] = _reportDay,
            }, default);
            // A newer navigation has started, or there is no host to paint into. Drop this result
            // silently.
            if (token != _navToken || _host == null) return;
            // The server may change the slug, range or day. Keep the current slug when the reply
            // has none.
            _reportSlug = JsonFields.S(result, "slug").Length > 0 ? JsonFields.S(result, "slug") : _reportSlug;
            if (JsonFields.S(result, "range").Length > 0) _reportRange = JsonFields.S(result, "range");
            _reportDay = JsonFields.I(result, "day_offset");
            if (result.TryGetProperty("catalog", out _)) PaintReportCatalog(result);
            else PaintReportDetail(result);
        }
        catch (Exception e)
        {
            // Errors from an outdated navigation are ignored for the same reason as stale results.
            if (token != _navToken) return;
            // Go to sign-in only when a token was actually held. A 401 with no token falls through
            // to the generic failure.
            if (e is MvAuthException auth && auth.Status == 401 && !string.IsNullOrEmpty(_api.Token))
            {
                _api.Token = "";
                StopTimers();
                BuildLogin("Sign in required.");
                return;
            }
            ShowFail("Report", e);
        }
    }

    // The report hub: the catalog's cards under their categories, in the order the server lists
    // them (AddReportCategory, MainWindow.ShellEventHandlers.cs).
    private void PaintReportCatalog(JsonElement result)
    {
        _reportsSub = result.Clone();
        var a = new PageBuildState { items = JsonFields.List(result, "catalog"), seen = new HashSet<string>(), page = new Avalonia.Controls.StackPanel { Spacing = 8 } };
        a.page.Children.Add(new Avalonia.Controls.TextBlock { Text = "Reports", FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = BrushOf("#0F172A") });
        foreach (var item in a.items)
        {
            var cat = JsonFields.S(item, "category");
            if (!a.seen.Contains(cat)) AddReportCategory(cat, ref a);
        }
        ShowReportPage(a.page);
    }

    // One report: back to the hub, its title, the day window for daily revenue, then its table.
    private void PaintReportDetail(JsonElement result)
    {
        _reportsSub = result.Clone();
        var page = new Avalonia.Controls.StackPanel { Spacing = 10 };
        var head = new Avalonia.Controls.StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(ReportBack(() => OpenWebReport("")));
        var title = JsonFields.S(result, "title");
        head.Children.Add(new Avalonia.Controls.TextBlock { Text = title.Length > 0 ? title : _reportSlug, FontSize = 18, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = BrushOf("#0F172A"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        page.Children.Add(head);
        if (_reportSlug == "daily-revenue") page.Children.Add(ReportDayBar(result));
        // The report's chart data (labels, datasets) drawn by ReportChart.
        if (result.TryGetProperty("chart", out var chart) && chart.ValueKind == JsonValueKind.Object)
            page.Children.Add(new Avalonia.Controls.Border { Height = 260, Background = Avalonia.Media.Brushes.White, CornerRadius = new Avalonia.CornerRadius(16), Padding = new Avalonia.Thickness(8), Child = ReportChart.From(chart) });
        var rows = new List<string[]>();
        foreach (var r in JsonFields.List(result, "rows"))
            rows.Add(r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.ToString()).ToArray() : new[] { r.ToString() });
        page.Children.Add(ReportTable(_reportSlug, rows));
        ShowReportPage(page);
    }

    // The last report reply painted; BeginReviews' launcher waits for one.
    private JsonElement? _reportsSub;

    // Draws the shown report again, e.g. after the day window moved.
    private Task LoadReports() => OpenWebReport(_reportSlug ?? "");
}
