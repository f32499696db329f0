/*
 * Loads and draws two pages in the main window's host panel: Cold Call and Clients. RenderColdCall
 * asks the API for "cold_call_list" for the current _ccView. It then either repaints the existing
 * Cold Call controls or has BuildColdPage create them, and EnsureCcTimer repeats that load every
 * 30 seconds. ReloadClientsDataAsync fetches the customer list, rebuilds the Clients layout and
 * hands the data to ApplyClientData. Both loaders capture _navToken before awaiting and drop their
 * result if it changed meanwhile, so a late reply never draws over a page the user has since
 * opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Win32;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task RenderColdCall(bool quiet = false)
    {
        // _ccBusy makes overlapping loads return at once, so a timer tick or status change
        // arriving mid-load is dropped, not queued.
        if (_host == null || _ccBusy) return;
        _ccBusy = true;
        var tok = _navToken;
        // True when the Cold Call page is already on screen: errors then toast instead of
        // replacing the page, and no busy overlay is shown.
        var preservingChrome = _ccRoot != null && _host.Children.Contains(_ccRoot);
        try
        {
            if (!quiet && !preservingChrome) ShowBusyPage("Cold Call");
            JsonElement result;
            try
            {
                result = await _api.Call("cold_call_list", new Dictionary<string, object?>
                {
                    ["view"] = _ccView
                });
            }
            catch (Exception ex)
            {
                // After navigating away, a failed request is ignored silently rather than toasting
                // or replacing the newer page.
                if (tok != _navToken || _host == null) return;
                if (preservingChrome) Toast(ex.Message);
                else ShowFail("Cold Call", ex);
                return;
            }
            // The success path also requires the screen to still be "coldcall", not just an
            // unchanged token.
            if (tok != _navToken || _host == null || _screen != "coldcall") return;
            _ccPayload = result;
            // Checked again after the await because the host's children may have changed while the
            // request ran.
            if (_ccRoot != null && _host.Children.Contains(_ccRoot))
                PaintColdChrome();
            else
                BuildColdPage();
            // The refresh timer is only started after a successful load.
            EnsureCcTimer();
            if (_status != null) _status.Text = WithStatus("Cold Call");
        }
        finally
        {
            // Runs on every exit, including the early returns, so a failed or abandoned load
            // cannot leave later loads blocked.
            _ccBusy = false;
        }
    }

    // The Cold Call page: progress, status chips, category tiles, filters and the lead rows.
    // The pieces are kept in the _cc fields so later loads only repaint them (PaintColdChrome).
    private void BuildColdPage()
    {
        if (_host == null) return;
        _ccLeft = new TextBlock { FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center };
        _ccShown = new TextBlock { FontSize = 12, Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        _ccBarFill = new Border { Background = BrushOf("#7C3AED"), CornerRadius = new CornerRadius(6) };
        _ccBar = new Grid { Height = 10, Background = BrushOf("#E2E8F0"), ClipToBounds = true, Margin = new Thickness(0, 6, 0, 8) };
        _ccBar.Children.Add(_ccBarFill);
        _ccChips = new WrapPanel { Orientation = Orientation.Horizontal };
        _ccCats = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };

        _ccSearch = new TextBox { Text = _ccQuery, Watermark = "Search name, town, phone, notes…", MinWidth = 240, MinHeight = 34 };
        // Typing only refilters the rows already in _ccPayload; no server call is made.
        _ccSearch.TextChanged += (_, _) => { _ccQuery = _ccSearch.Text ?? ""; PaintColdRows(); };
        _ccTypeBox = new ComboBox { MinWidth = 180, MinHeight = 34 };
        _ccTypeBox.SelectionChanged += (_, _) =>
        {
            // The index maps into _ccTypeKeys, which parallels the box items; out-of-range
            // indexes, -1 for no selection and changes made while _ccLock is set are ignored.
            if (_ccLock || _ccTypeBox.SelectedIndex < 0 || _ccTypeBox.SelectedIndex >= _ccTypeKeys.Count) return;
            _categoryFilter = _ccTypeKeys[_ccTypeBox.SelectedIndex];
            PaintColdCats();
            PaintColdRows();
        };
        _ccTownBox = new ComboBox { MinWidth = 160, MinHeight = 34 };
        _ccTownBox.SelectionChanged += (_, _) =>
        {
            if (_ccLock || _ccTownBox.SelectedIndex < 0 || _ccTownBox.SelectedIndex >= _ccTownKeys.Count) return;
            _ccTown = _ccTownKeys[_ccTownBox.SelectedIndex];
            PaintColdRows();
        };
        // The status picks which leads the server sends, so it loads the list again.
        _ccStatusBox = new ComboBox { MinWidth = 220, MinHeight = 34 };
        _ccStatusBox.SelectionChanged += async (_, _) =>
        {
            if (_ccLock || _ccStatusBox.SelectedIndex < 0 || _ccStatusBox.SelectedIndex >= _ccStatusKeys.Count) return;
            // _ccView is updated even if the reload below is skipped because a load is running, so
            // the next load uses the new status.
            _ccView = _ccStatusKeys[_ccStatusBox.SelectedIndex];
            await Guard(() => RenderColdCall(true));
        };
        var filters = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var c in new Control[] { _ccSearch, _ccTypeBox, _ccTownBox, _ccStatusBox })
        {
            c.Margin = new Thickness(0, 0, 8, 6);
            filters.Children.Add(c);
        }

        _ccRows = new StackPanel();
        _ccEmpty = new TextBlock { Text = "No leads match.", FontSize = 14, Foreground = BrushOf("#64748B"), Margin = new Thickness(8), IsVisible = false };
        var table = new StackPanel();
        // The table heading is white text, so it sits on a dark strip; phones get cards instead.
        if (!ColdPhone()) table.Children.Add(new Border { Background = BrushOf("#4C1D95"), Padding = new Thickness(0, 8), CornerRadius = new CornerRadius(8, 8, 0, 0), Child = ColdHeadRow() });
        table.Children.Add(_ccRows);
        table.Children.Add(_ccEmpty);

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = "Cold Call", FontSize = 22, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B"), Margin = new Thickness(0, 0, 16, 0) });
        head.Children.Add(_ccLeft);
        head.Children.Add(_ccShown);
        var page = new StackPanel { Margin = new Thickness(12) };
        page.Children.Add(head);
        page.Children.Add(_ccBar);
        page.Children.Add(_ccChips);
        page.Children.Add(_ccCats);
        page.Children.Add(filters);
        page.Children.Add(table);
        // Horizontal scrolling is disabled so the wrap panels wrap to the window width instead of
        // growing sideways.
        _ccRoot = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // Replaces whatever page the host held with the new Cold Call tree.
        _host.Children.Clear();
        _host.Children.Add(_ccRoot);
        // Fills the freshly created controls from the payload just stored.
        PaintColdChrome();
    }

    // While the Cold Call page is showing, the list is pulled again every 30 seconds so other
    // callers' progress shows up; the timer stops itself once the page is left.
    private void EnsureCcTimer()
    {
        // Only one timer exists at a time; repeated successful loads reuse it.
        if (_ccTimer != null) return;
        _ccTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _ccTimer.Tick += async (_, _) =>
        {
            // Leaving the page is detected lazily on the next tick, which stops and clears the
            // timer so a later visit creates a fresh one.
            if (_screen != "coldcall" || _host == null || _ccRoot == null || !_host.Children.Contains(_ccRoot))
            {
                _ccTimer?.Stop();
                _ccTimer = null;
                return;
            }
            // Called directly rather than through Guard; if a load is already running it returns
            // at once.
            await RenderColdCall(true);
        };
        _ccTimer.Start();
    }
    private async Task ReloadClientsDataAsync()
    {
        if (_host == null) return;
        Mark("clients");
        ShowBusyPage("clients");
        var tok = _navToken;
        // Stays default (ValueKind Undefined) when the fetch fails, which later selects the "Could
        // not load clients." message.
        JsonElement bundle = default;
        // Each call bumps the counter, so only the newest call draws: with calls numbered 5 and 6,
        // call 5 finishing last sees _clientSeq 6 and returns.
        var seq = ++_clientSeq;
        try
        {
            bundle = await FetchCustomerListQuery();
        }
        catch (Exception ex)
        {
            // A fetch error only toasts; the page is still built with empty data.
            Toast(ex.Message);
        }
        if (seq != _clientSeq || tok != _navToken || _host == null) return;
        try
        {
            var page = new StackPanel { Spacing = 8 };
            page.Children.Add(ClientHead());
            // Portal mode shows just a search box. Otherwise KPIs, a legend built from the
            // possibly empty bundle, search and pager are shown.
            if (_clientPortal)
            {
                page.Children.Add(ClientSearchBox("Search portal name, email, or phone"));
                _clientList = new StackPanel { Spacing = 4 };
            }
            else
            {
                page.Children.Add(KpiRow());
                page.Children.Add(FilterLegend(bundle));
                page.Children.Add(SearchRow());
                page.Children.Add(PagerBar());
                _clientList = new StackPanel { Spacing = 0 };
            }
            var listScroll = new ScrollViewer
            {
                Content = _clientList,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };
            // Rounds the scroll viewer's clip to match the card corners; sizes under 8 pixels are
            // skipped while layout has not settled.
            listScroll.SizeChanged += (_, _) =>
            {
                var sz = listScroll.Bounds.Size;
                if (sz.Width < 8 || sz.Height < 8) return;
                listScroll.Clip = new Avalonia.Media.RectangleGeometry(new Avalonia.Rect(sz))
                {
                    RadiusX = 10,
                    RadiusY = 10
                };
            };
            var listCard = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Avalonia.Media.Brushes.White,
                BorderBrush = BrushOf("#7c3aed"),
                BorderThickness = new Avalonia.Thickness(1.5),
                Padding = new Avalonia.Thickness(_clientPortal ? 8 : 1, _clientPortal ? 6 : 1, _clientPortal ? 18 : 1, _clientPortal ? 6 : 1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                Margin = new Avalonia.Thickness(0, 2, 0, 0),
                ClipToBounds = true,
                Child = listScroll
            };
            // The Auto row holds the header and the star row gives the list the remaining height,
            // so the list scrolls inside its card rather than the whole page scrolling.
            var listStack = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(page, 0);
            Grid.SetRow(listCard, 1);
            listStack.Children.Add(page);
            listStack.Children.Add(listCard);
            _host.Children.Clear();
            var full = Card(listStack, "#FFFFFF");
            // Card's corners, shadow, border and margin are removed so the page fills the host
            // edge to edge.
            full.CornerRadius = new CornerRadius(0);
            full.BoxShadow = default;
            full.BorderThickness = new Avalonia.Thickness(0);
            full.ClipToBounds = true;
            full.Margin = new Avalonia.Thickness(0);
            _host.Background = Avalonia.Media.Brushes.White;
            _host.ClipToBounds = true;
            _host.Children.Add(full);
            if (_status != null) _status.Text = WithStatus("Clients");
            // Only an object bundle is applied; anything else, including the default left by a
            // failed fetch, shows the empty message instead.
            if (bundle.ValueKind == JsonValueKind.Object)
                ApplyClientData(bundle);
            else if (_clientList != null)
                _clientList.Children.Add(Empty("Could not load clients."));
        }
        catch (Exception ex)
        {
            // An error while building or applying data replaces the page with the failure view.
            ShowFail("Clients", ex);
        }
    }
}
