/*
 * Builds and paints the appointments calendar screen. Week data comes from the in-memory cache, a
 * pending load, or a direct "appt_week" call, depending on the cache argument and the quiet flag.
 * The header, mode buttons, search, filter row and the board for the current mode are then rebuilt
 * into _host. A navigation token captured at the start is rechecked after every await, so a render
 * the user has navigated away from is dropped. Button and search handlers hang off one
 * ApiRequestState, which carries the anchor date, data, days and search controls for this render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Tick repaint of whatever window is up. Skips when navigation has moved past it.
    private async Task<bool> RenderAppointments(int cache)
    {
        // The quiet flag is read and cleared in one step, so it affects only this render; the next
        // call is loud unless something sets it again.
        var quiet = _liveQuiet; _liveQuiet = false;
        if (_host is null) return false;
        Mark("appointments");
        // Token and view key are taken before any await so later checks can tell whether
        // navigation or the calendar view changed meanwhile.
        var tok = _navToken;
        var viewKey = CalendarViewKey();
        try
        {
            var state = new ApiRequestState();
            state.Owner = this;
            // Anchors on _listDate, falling back to _today when it is null or empty.
            state.anchor = string.IsNullOrEmpty(_listDate) ? _today : _listDate;
            // List and map views fetch week data, so "map" becomes "week" while "month" or "day"
            // pass through unchanged.
            var wMode = (_calMode == "list" || _calMode == "map") ? "week" : _calMode;
            var wKey = WeekCacheKey(state.anchor, wMode);
            var revalidate = false;
            // Cache 2 paints from memory only, cache 1 paints from memory and revalidates
            // afterwards, and any nonzero value waits on a key already in _weekTasks. A quiet
            // render skips all three branches and always reaches the direct API call below.
            if (!quiet && cache == 2 && _weekMem.TryGetValue(wKey, out state.data))
            {
                // Ready in memory — paint now.
            }
            else if (!quiet && cache == 1 && _weekMem.TryGetValue(wKey, out state.data))
            {
                // Stale on screen: paint now and revalidate quietly.
                revalidate = true;
            }
            else if (!quiet && cache != 0 && _weekTasks.ContainsKey(wKey))
            {
                // Reached only when no memory hit applied but a task for this key is already
                // registered.
                state.data = await LoadWeek(state.anchor, wMode);
            }
            else
            {
                // Quiet renders keep the current screen instead of swapping in the busy page.
                if (!quiet) ShowBusyPage("appointments");
                if (!quiet && cache == 1) state.data = await LoadWeek(state.anchor, wMode);
                else
                {
                    // Reached when quiet, when cache is 0, or when cache is 2 with neither a
                    // memory entry nor a pending task; the result is stored under wKey for later
                    // cache hits.
                    state.data = await _api.Call("appt_week", new Dictionary<string, object?> { ["date"] = state.anchor, ["mode"] = wMode, ["span"] = 3 });
                    RememberWeek(wKey, state.data);
                }
            }
            // Navigation happened while awaiting, so this result is discarded.
            if (tok != _navToken || _host is null) return false;
            // A quiet pass also gives up if the calendar view changed while it was fetching.
            if (quiet && viewKey != CalendarViewKey()) return false;
            var fp = CalendarFingerprint(state.data);
            // On the first paint _calFp is empty, so a quiet pass can only skip once a fingerprint
            // has been recorded for the same view.
            if (quiet && _calFp.Length > 0 && fp == _calFp && viewKey == _calFpKey) return false; // unchanged — no jank
            // Recorded before painting on loud renders too, so the next quiet pass compares
            // against what is about to be shown.
            _calFp = fp; _calFpKey = viewKey;
            await EnsureLegend();
            // EnsureLegend awaits, so the navigation check is repeated.
            if (tok != _navToken || _host is null) return false;
            state.days = JsonFields.List(state.data, "days");

            // LastChildFill lets the board, added after the docked top panel, take the remaining
            // space.
            var root = new DockPanel { LastChildFill = true, Background = Brushes.White };
            var prev = CalNav("‹", false);
            prev.Click += state.OnPrevWeekClicked;
            var next = CalNav("›", false);
            next.Click += state.OnNextWeekClicked;
            var today = CalNav("Today", true);
            today.Click += (_, _) => DashCalGo();
            var newAppt = ModeLook("New appt", true);
            newAppt.Click += state.OnAskApptFirstClick;
            // One of three new-appointment entry points, alongside the "New appt" button and the
            // floating button, each wired to its own handler on state.
            var plus = new Button
            {
                Width = 40, Height = 40, Padding = new Thickness(0), Margin = new Thickness(2, 2, 6, 2),
                CornerRadius = new CornerRadius(20), Background = BrushOf("#1D4ED8"), BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2.5), Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = "+", FontSize = PillH, FontWeight = FontWeight.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            ToolTip.SetTip(plus, "New appointment");
            plus.Click += state.OnAskApptSecondClick;
            var dispatch = ModeLook("Dispatch", false);
            dispatch.Click += (_, _) => ShowListDispatch();

            var navRow = new StackPanel { Orientation = Orientation.Horizontal };
            navRow.Children.Add(prev);
            navRow.Children.Add(today);
            navRow.Children.Add(next);
            var title = new TextBlock
            {
                Text = CalTitle(state.data), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.Bold, FontSize = 16, Foreground = BrushOf("#111827"),
            };
            var modes = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 2) };
            modes.Children.Add(plus);
            modes.Children.Add(ViewBtn("day", "DAY"));
            modes.Children.Add(ViewBtn("span", "3-DAY"));
            modes.Children.Add(ViewBtn("week", "WEEK"));
            modes.Children.Add(ViewBtn("month", "MONTH"));
            modes.Children.Add(ViewBtn("list", "LIST"));
            modes.Children.Add(newAppt);
            modes.Children.Add(dispatch);

            state.search = new TextBox
            {
                Text = _calQuery, Watermark = "Search appts", Width = 220, Height = 32, Margin = new Thickness(6, 2, 0, 2),
                Foreground = BrushOf("#111827"), Background = Brushes.White, CaretBrush = BrushOf("#111827"),
                BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 0, PillH, 0),
            };
            // Visible only when a query is already present; ZIndex 2 keeps it above the text box
            // that shares its grid cell.
            state.clearFind = new Button
            {
                Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#DC2626"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) },
                Width = 22, Height = 22, Padding = new Thickness(0), Margin = new Thickness(0, 0, 3, 0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand), IsVisible = _calQuery.Length > 0, ZIndex = 2,
            };
            ToolTip.SetTip(state.clearFind, "Clear search");
            // The grid overlays the text box and the clear button in one cell. The box's fixed
            // width and margin are reset so it stretches to the grid's 220 width, and its right
            // padding of PillH keeps text clear of the × button.
            var searchBox = new Grid { Width = 220, Height = 32, Margin = new Thickness(6, 2, 0, 2) };
            searchBox.Children.Add(state.search);
            searchBox.Children.Add(state.clearFind);
            state.search.Margin = new Thickness(0);
            state.search.Width = double.NaN;
            state.search.HorizontalAlignment = HorizontalAlignment.Stretch;
            state.hits = new StackPanel { Spacing = 0 };
            // Starts hidden; MaxHeight 240 with the ScrollViewer makes long hit lists scroll
            // instead of pushing the board down.
            state.hitWrap = new Border
            {
                IsVisible = false, Background = Brushes.White, BorderBrush = BrushOf("#0F172A"),
                BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), MaxHeight = 240,
                Margin = new Thickness(0, 4, 0, 6), Child = new ScrollViewer { Content = state.hits },
            };
            state.search.TextChanged += state.OnSearchTextChanged;
            state.clearFind.Click += state.OnClearSearchClick;
            state.hide = new CheckBox
            {
                Content = "Hide Cancelled/Held", IsChecked = _hideCalCxl, Foreground = BrushOf("#111827"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
            };
            state.hide.IsCheckedChanged += state.OnHideCancelledClick;
            var print = ModeLook("Print", false);
            print.Click += state.OnPrintApptClick;
            // The label names the view the toggle switches to, and it is styled active while the
            // map is showing.
            var mapToggle = ModeLook(_calMode == "map" ? "Calendar" : "Provider map", _calMode == "map");
            mapToggle.Click += (_, _) => DashCalToggle();
            modes.Children.Add(print);
            modes.Children.Add(mapToggle);
            var strip = ProviderStrip(state.days);
            modes.Children.Add(searchBox);

            // The title sits in the star middle column between the nav buttons; the third Auto
            // column is left empty.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(2, 10, 2, 6) };
            header.Children.Add(navRow);
            Grid.SetColumn(title, 1);
            header.Children.Add(title);
            var filters = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 6) };
            filters.Children.Add(state.hide);
            Grid.SetColumn(strip, 1);
            filters.Children.Add(strip);
            var top = new StackPanel();
            top.Children.Add(header);
            top.Children.Add(modes);
            top.Children.Add(filters);
            top.Children.Add(state.hitWrap);
            DockPanel.SetDock(top, Dock.Top);
            root.Children.Add(top);

            HideCalWx();
            // Day, 3-day and week, and any other mode value, fall through to TimeBoard.
            if (_calMode == "month") root.Children.Add(MonthBoard(state.days));
            else if (_calMode == "list") root.Children.Add(Agenda(state.days));
            else if (_calMode == "map") root.Children.Add(ProviderMap(state.days));
            else root.Children.Add(TimeBoard(state.days));

            // Drop targets belong to the board being replaced, so they are cleared before the host
            // is emptied.
            _dropGhost = null;
            _dropHost = null;
            // The host is cleared only after the whole tree is built, so an exception during
            // building leaves the previous screen in place.
            _host.Children.Clear();
            var layer = new Grid();
            layer.Children.Add(root);
            // Floating button pinned bottom-right with ZIndex 30 so it stays above the board.
            var fab = new Button
            {
                Width = 56, Height = 56, Padding = new Thickness(0), Margin = new Thickness(0, 0, 16, 16),
                CornerRadius = new CornerRadius(28), Background = BrushOf("#1D4ED8"), BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2.5), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Cursor = new Cursor(StandardCursorType.Hand), ZIndex = 30,
                Content = new TextBlock { Text = "+", FontSize = 32, FontWeight = FontWeight.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            ToolTip.SetTip(fab, "New appointment");
            fab.Click += state.OnAskApptThirdClick;
            layer.Children.Add(fab);
            _host.Children.Add(layer);

            if (_status is not null) _status.Text = WithStatus(CalTitle(state.data));
            // Only a cache-1 memory hit sets revalidate. The token, fingerprint and view key are
            // passed so the background refresh can judge whether it still applies.
            if (revalidate) RevalidateWeek(wKey, state.anchor, wMode, tok, fp, viewKey);
            // Neighbouring weeks are prefetched only on loud renders.
            if (!quiet) WarmWeeks(state.data, wMode);
            return true;
        }
        catch (MvAuthException) { throw; }
        catch (Exception ex)
        {
            // Authentication errors are rethrown above, but other quiet-pass failures are
            // swallowed so a background tick never shows an error.
            if (quiet) return false;
            // The failure page appears only if the user has not navigated elsewhere since the
            // render began.
            if (tok == _navToken) ShowFail("Appointments", ex);
            return false;
        }
    }
}
