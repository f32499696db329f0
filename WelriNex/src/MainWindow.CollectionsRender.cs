/*
 * Builds the Collections page. It fetches every open invoice in one "collections" list call,
 * builds six aging-bucket tiles and a search, sort and print bar, and lays the page out in a
 * five-row grid. A CollectionsView instance holds the state shared by the page's controls and
 * handlers: the full row list, the filtered view, the tiles and the scroll window. The render is
 * abandoned if _navToken changes while the call is pending. Once the page is in the host, the
 * first filter pass runs and a layout refresh is posted for after the first layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Collections: an aging report of outstanding customer balances. Six
    /// tiles across the top give the portfolio a quick shape; the sheet below
    /// lists every open invoice, and clicking a tile narrows it to that aging
    /// bucket. The legend under the sheet explains the email marks and the
    /// reminder badges.
    /// </summary>
    private async Task RenderCollectionsAsync()
    {
        // The state object is created before the host check, so an early return just drops it.
        var loadState = new CollectionsView { owner = this };
        if (_host == null) return;
        Mark("collections");
        // The token is captured before the await and compared afterwards, so a reply that arrives
        // after the navigation token has moved on is discarded.
        int Step = _navToken;
        ShowBusyPage("collections");

        JsonElement res;
        try
        {
            // Every row in every bucket is requested with no search text. Searching, sorting and
            // tile narrowing then work on this one loaded list.
            var a = new Dictionary<string, object?> { ["op"] = "list", ["q"] = "", ["sort"] = "date", ["bucket"] = "all" };
            res = await _api.Call("collections", a);
        }
        catch (Exception ex) { if (Step == _navToken) ShowFail("Collections", ex); return; }
        // The host is checked again because it may have been cleared while the call was awaited.
        if (Step != _navToken || _host == null) return;

        // The reply may carry a "kpis" block with the bucket totals. Fall back
        // to the bare totals if it is missing.
        loadState.Kpi = default;
        // Only an object counts. Otherwise Kpi stays a default element, whose ValueKind is
        // Undefined, so the check below falls back to the top-level count.
        if (res.TryGetProperty("kpis", out JsonElement kp) && kp.ValueKind == JsonValueKind.Object)
            loadState.Kpi = kp;

        // With a kpis object of {"count": 3}, that 3 is used even if the reply's own count
        // differs. Without one, the reply's count is read.
        int cnt = loadState.Kpi.ValueKind == JsonValueKind.Object ? JsonFields.I(loadState.Kpi, "count") : JsonFields.I(res, "count");

        // The tile list and panel must exist before any tile is added. The click wiring further
        // down walks tileBtns.
        loadState.tileBtns = new List<Avalonia.Controls.Button>();
        loadState.kpis = new WrapPanel();
        // The kpi total is shown when it is positive or the count is nonzero. Only when the count
        // is 0 and the total is not positive does the tile show the reply's "balance". The
        // subtitle uses the singular only for exactly one invoice.
        loadState.AddKpiTile(loadState.BuildKpiTile("all", "Outstanding", Money(loadState.ReadKpi("total") > 0d || cnt > 0 ? loadState.ReadKpi("total") : JsonFields.D(res, "balance")),
                      cnt + (cnt == 1 ? " invoice" : " invoices"), "#FFF1F2", "#9F1239", "#020617"));
        loadState.AddKpiTile(loadState.BuildKpiTile("current", "Current", Money(loadState.ReadKpi("current")), "Not past due", "#ECFDF5", "#065F46", "#020617"));
        loadState.AddKpiTile(loadState.BuildKpiTile("30", "1–30 days", Money(loadState.ReadKpi("d30")), "", "#FFFBEB", "#78350F", "#020617"));
        loadState.AddKpiTile(loadState.BuildKpiTile("60", "31–60 days", Money(loadState.ReadKpi("d60")), "", "#FFF7ED", "#9A3412", "#020617"));
        loadState.AddKpiTile(loadState.BuildKpiTile("90", "61–90 days", Money(loadState.ReadKpi("d90")), "", "#FFF1F2", "#9F1239", "#020617"));
        loadState.AddKpiTile(loadState.BuildKpiTile("90plus", "90+ days", Money(loadState.ReadKpi("d90p")), "", "#FEF2F2", "#991B1B", "#020617"));

        // The box starts with the window's stored query text, not the empty query sent to the
        // server.
        loadState.search = new TextBox
        {
            Text = _query, Watermark = "Search name, last name, phone, address…", MinWidth = 260, Width = 340, Height = CalSlot,
            CornerRadius = new CornerRadius(10), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), Padding = new Thickness(10, 0),
            Margin = new Thickness(0, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center
        };

        loadState.sort = new ComboBox
        {
            MinHeight = CalSlot, MinWidth = 168, Margin = new Thickness(0, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center
        };
        // armSort stays false while the options are added, and is set true only after both change
        // handlers are attached.
        loadState.sortKeys = new List<string>();
        loadState.armSort = false;
        loadState.AddSortOption("aging", "Sort: Aging");
        loadState.AddSortOption("balance", "Sort: Balance");
        loadState.AddSortOption("date", "Sort: Invoice date");
        loadState.AddSortOption("client", "Sort: Client");
        // If adding the options left nothing selected, the first option ("aging") becomes the
        // default, so the order of the AddSortOption calls sets the default.
        if (loadState.sort.SelectedIndex < 0 && loadState.sort.ItemCount > 0) loadState.sort.SelectedIndex = 0;

        // Count of rows under the current filter. It sits on the bar so it
        // stays in view while the sheet underneath scrolls.
        loadState.showing = new TextBlock
        {
            FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#1E293B"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 4, 0, 4)
        };

        loadState.all = new List<CollLine>();
        // Each row is cloned so it no longer depends on the reply's JSON document and outlives it.
        foreach (var r in JsonFields.List(res, "rows")) loadState.all.Add(MakeCollLine(r.Clone()));

        // The view is what the sheet is drawn from: a filtered, sorted slice
        // of all rows. Empty until the first filter pass.
        loadState.view = new List<CollLine>();

        loadState.stack = new StackPanel { Background = Brushes.White, Spacing = 0 };
        // With horizontal scrolling disabled, the rows are laid out to the viewport width. Turning
        // off bring-into-view on focus keeps the sheet from jumping when focus moves inside it.
        loadState.scroller = new ScrollViewer
        {
            Content = loadState.stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.White,
            BringIntoViewOnFocusChange = false,
            MinHeight = MiniW
        };

        // Shown in place of the sheet when the current search and filter match
        // nothing, so an empty screen never looks broken.
        loadState.emptyMsg = new TextBlock
        {
            IsVisible = false, Foreground = BrushOf("#64748B"), FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 28), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
        };

        // The window bounds start at -1 and realizing at false before any scroll or size handler
        // can run.
        loadState.winFirst = -1; loadState.winLast = -1; loadState.realizing = false;
        loadState.search.TextChanged += loadState.OnSearchChanged;
        loadState.sort.SelectionChanged += loadState.OnSortChanged;
        loadState.armSort = true;

        // The tiles narrow the rows to one aging bucket.
        foreach (var b in loadState.tileBtns)
        {
            // A button whose Tag is not a string is treated as the "all" bucket.
            var tile = new BucketTile { owner = loadState, key = b.Tag as string ?? "all" };
            b.Click += tile.OnBucketClicked;
        }

        // The Print button runs the state object's print method.
        var prt = DeskGhost("Print", loadState.PrintCollectionsAsync);
        prt.Margin = new Thickness(0, 4, 14, 4);
        prt.VerticalAlignment = VerticalAlignment.Center;
        var bar = new WrapPanel { Orientation = Orientation.Horizontal };
        bar.Children.Add(loadState.search);
        bar.Children.Add(loadState.sort);
        bar.Children.Add(prt);
        bar.Children.Add(loadState.showing);

        loadState.scroller.ScrollChanged += loadState.OnScrollChanged;
        loadState.scroller.SizeChanged += loadState.OnViewportWidthChanged;
        // Tunnel routing with handledEventsToo lets the state object see wheel events before child
        // controls do, even ones already marked handled.
        loadState.scroller.AddHandler(InputElement.PointerWheelChangedEvent, loadState.OnWheel,
            Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

        // The outer frame does not clip. The inner border clips with a smaller radius (9 inside
        // 12) so the rows stay inside the rounded 2.5-thick frame. The grid stacks the empty
        // message over the scroller.
        loadState.sheet = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#020617"), BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = false,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(9),
                ClipToBounds = true,
                Child = new Grid { Children = { loadState.scroller, loadState.emptyMsg } }
            }
        };

        var formula = new TextBlock
        {
            Text = "Balance = total − paid. Aging uses the due date.  " +
                   "✉ viewed   ✉ sent, not viewed   – no tracked email.   Badge: 1 gentle · 7 · 14 · 30 · C collections.",
            FontSize = 10, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 8, 0, 0)
        };

        // The caption badge shows the company name next to the page title.
        var caption = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#020617"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 0, 8), HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 10,
                Children =
                {
                    new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(10), Background = BrushOf("#FFE4E6"), BorderBrush = BrushOf("#FECDD3"), BorderThickness = new Thickness(1),
                        Child = new TextBlock { Text = "$", FontWeight = FontWeight.Black, FontSize = 16, Foreground = BrushOf("#BE123C"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                    new StackPanel
                    {
                        Spacing = 4, VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = "Collections", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                            new Border { Background = BrushOf("#1E1B4B"), CornerRadius = new CornerRadius(99), Padding = new Thickness(10, 3), HorizontalAlignment = HorizontalAlignment.Left,
                                Child = new TextBlock { Text = "Outstanding balances  ·  " + _companyName, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White } }
                        }
                    }
                }
            }
        };

        // The filter bar sits in its own card, so it stays outside the scrolling sheet.
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#020617"), BorderThickness = new Thickness(2.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 0, 8),
            Child = bar
        };

        var page = new Grid
        {
            // Caption / KPI tiles / filter bar / sheet / note.
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(4, 2, 8, 12),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 0
        };
        // The row indexes must match the grid's row definitions. Only row 3, the sheet, takes the
        // leftover height.
        Grid.SetRow(caption, 0); Grid.SetRow(loadState.kpis, 1); Grid.SetRow(card, 2); Grid.SetRow(loadState.sheet, 3); Grid.SetRow(formula, 4);
        page.Children.Add(caption);
        page.Children.Add(loadState.kpis);
        page.Children.Add(card);
        page.Children.Add(loadState.sheet);
        page.Children.Add(formula);

        // The page's size changes go to the sheet-size handler, and the sheet border's size
        // changes go to the scroller-size handler.
        page.SizeChanged += loadState.OnSheetSizeChanged;
        loadState.sheet.SizeChanged += loadState.OnScrollerSizeChanged;

        try
        {
            // The previous page is replaced only now, after the reply arrived, so the busy page
            // stays up while loading.
            _host.Children.Clear();
            _host.Children.Add(page);
            // The first filter pass runs once the page is attached, filling the view from all
            // rows.
            loadState.ApplyFilter(false);
            // First layout happens after this method returns.
            Dispatcher.UIThread.Post(loadState.RefreshLayout, DispatcherPriority.Loaded);
        }
        catch (Exception ex) { ShowFail("Collections", ex); }
    }
}
