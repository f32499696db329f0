/*
 * Builds two pages of the main window into the shared _host panel: a live SQL monitor dashboard
 * and a staff board. The SQL monitor keeps all its controls and buffers in one DashboardState and
 * lays them out as a header, CPU and SQL meters, a company list, a live-query well and a query
 * log. It takes one full snapshot, then starts two DispatcherTimers: a light poll every 2.5 s and
 * a full poll every 6 s. Both pages capture _navToken before awaiting and stop without touching
 * _host if it changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Text.Json;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the monitor and then its refresh loop. The order matters: every control is
        /// created and placed into _host before the first PollSqlAsync, so that snapshot has
        /// targets to fill. The timers start only after that first poll returns and the token still
        /// matches.
        /// </summary>
        async Task RenderSqlMonitor()
        {
            if (_host == null) return;
            Mark("sqlmon");
            // Each timer tick and the check after the first poll compare this captured value with
            // _navToken, to notice that the user has moved to another page.
            var token = _navToken;
            var st = new DashboardState { Owner = this, token = token };
            // The _sqlLiteTimer and _sqlSnapTimer fields are reassigned further down, so any
            // timers left from an earlier render are stopped now, while they can still be reached.
            _sqlLiteTimer?.Stop(); _sqlSnapTimer?.Stop();
            st.filter = ""; st.paused = false;
            st.logRows = new List<JsonElement>();
            st.seen = new HashSet<string>();
            st.lastHot = new Dictionary<string, DateTime>();
            st.qIndex = _sqlQIndex;
            // A default JsonElement has ValueKind Undefined, so Redraw does nothing until last
            // holds an object.
            st.last = default;
            st.Timestamp = new TextBlock { Text = "—", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748b") };
            st.counts = new TextBlock { Text = "", FontSize = 11, Foreground = BrushOf("#64748b") };
            st.cpuPctText = new TextBlock { Text = "—", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a") };
            st.cpuLoad = new TextBlock { Text = "—", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };
            st.cpuCores = new TextBlock { Text = "—", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };
            st.sqlPctText = new TextBlock { Text = "—", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a") };
            st.sqlRun = new TextBlock { Text = "—", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };
            st.SqlQueriesPerSecond = new TextBlock { Text = "—", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };
            st.sqlConn = new TextBlock { Text = "—", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };
            // Each mask is a black strip aligned right over its spectrum track, hiding the part
            // above the current percentage.
            st.cpuMask = new Border { Background = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right };
            st.sqlMask = new Border { Background = Brushes.Black, HorizontalAlignment = HorizontalAlignment.Right };
            st.cpuTrack = Spectrum(st.cpuMask);
            st.sqlTrack = Spectrum(st.sqlMask);
            st.cpuPct = 0; st.sqlPct = 0;
            // On resize the mask width becomes track width minus the percentage share. For
            // example, width 400 and cpuPct 25 give a mask of 300, leaving the left 100 of the
            // gradient visible. Math.Max keeps the width at zero when the percentage exceeds 100.
            st.cpuTrack.SizeChanged += (_, __) => { var ww = st.cpuTrack.Bounds.Width; st.cpuMask.Width = Math.Max(0, ww - ww * (st.cpuPct / 100.0)); };
            st.sqlTrack.SizeChanged += (_, __) => { var ww = st.sqlTrack.Bounds.Width; st.sqlMask.Width = Math.Max(0, ww - ww * (st.sqlPct / 100.0)); };
            st.tenants = new StackPanel();
            st.live = new StackPanel();
            st.log = new StackPanel();
            st.liveTitle = new TextBlock { Text = "Live queries", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#34d399"), VerticalAlignment = VerticalAlignment.Center };
            st.liveMeta = new TextBlock { FontSize = 10, Foreground = BrushOf("#10b981") };
            st.pauseBtn = new Button { Content = "Pause", Background = BrushOf("#fef3c7"), Foreground = BrushOf("#78350f"), BorderBrush = BrushOf("#fcd34d"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2), FontSize = 10, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand) };
            // Pause only flips the flag. The lite timer checks it, but the 6 s snapshot timer does
            // not, so full polls continue while paused.
            st.pauseBtn.Click += (_, __) => { st.paused = !st.paused; st.pauseBtn.Content = st.paused ? "Resume" : "Pause"; };
            var clearBtn = new Button { Content = "Clear", Background = BrushOf("#1e293b"), Foreground = Brushes.White, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2), Margin = new Thickness(4, 0, 0, 0), FontSize = 10, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand) };
            // Empties the buffered log rows, the seen keys and the hot timestamps, then repaints
            // from the last snapshot against the emptied buffers.
            clearBtn.Click += (_, __) => { st.logRows.Clear(); st.seen.Clear(); st.lastHot.Clear(); st.Redraw(); };
            // The click lambda reads st.bakBtn, which is assigned once MiniBtn returns. It runs
            // only on click, so the field is set by then.
            st.bakBtn = null;
            st.bakBtn = MiniBtn("Backup", "#065f46", "#34d399", BrushOf("#d1fae5"), async () =>
            {
                try
                {
                    st.bakBtn!.IsEnabled = false;
                    // RunPayroll with act "select" yields a count. A value of 0 or more labels the
                    // button with it and starts RunFullBackup without awaiting it. A negative
                    // value shows "Set drive" and opens ManageBackups.
                    int r = await _api.RunPayroll(act: "select");
                    st.bakBtn.Content = r >= 0 ? r.ToString() + " companies" : "Set drive";
                    if (r >= 0) _ = st.RunFullBackup();
                    if (r < 0) await ManageBackups();
                }
                catch (Exception ex)
                {
                    // Maps the exception text to a short hint on the button. The first matching
                    // phrase wins, and "Re-auth" is the fallback.
                    st.bakBtn!.Content = ex.Message.Contains("ELECTRON_RUN_AS_NODE") ? "Restart MIDAS" : ex.Message.Contains("403") ? "Sign out / in" : ex.Message.Contains("not published") ? "Sync site" : "Re-auth";
                }
                finally { st.bakBtn!.IsEnabled = true; _ = Task.Delay(3000).ContinueWith(_ => Dispatcher.UIThread.Post(() => { if (st.bakBtn?.Content?.ToString() != null && st.bakBtn.Content.ToString() != "Backup") st.bakBtn!.Content = "Backup"; })); }
            });
            // Header tool row: update time, counts, then the backup, email monitor and system
            // monitor buttons.
            var headTools = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { new TextBlock { Text = "Updated ", FontSize = 11, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center }, st.Timestamp, new TextBlock { Text = " · ", FontSize = 11, Foreground = BrushOf("#64748b"), VerticalAlignment = VerticalAlignment.Center }, st.counts, st.bakBtn, MiniBtn("Email monitor", "#0369a1", "#075985", Brushes.White, () => st.OpenEmailMonitor()), MiniBtn("Sysmon", "#1e293b", "#0f172a", Brushes.White, () => st.OpenSystemMonitor()) } };
            Grid.SetColumn(headTools, 1);
            // headTools was placed in column 1 just above, so the title block takes the star
            // column and the tools stay at their natural width.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8), Children = { new StackPanel { Children = { new TextBlock { Text = "SQL monitor", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a"), TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = "Who is running what, per company. Click any line for caller, module, and output.", FontSize = 11, Foreground = BrushOf("#64748b"), TextWrapping = TextWrapping.Wrap } } }, headTools } };
            var allBtn = new Button { Content = "All", Background = BrushOf("#065f46"), Foreground = BrushOf("#d1fae5"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2), FontSize = 10, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand) };
            // "All" clears the company filter and repaints the stored snapshot unfiltered.
            allBtn.Click += (_, __) => { st.filter = ""; st.Redraw(); };
            var liveHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4), Children = { st.liveTitle, InCol(st.liveMeta, 1) } };
            // The live-query list scrolls only vertically inside a fixed 352-high box, so the page
            // layout below does not shift as rows change.
            var liveWell = new Border { Background = Brushes.Black, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(10), Margin = new Thickness(0, 0, 0, 12), Child = new StackPanel { Children = { liveHead, new Border { Height = 352, Background = BrushOf("#050505"), BorderBrush = BrushOf("#222222"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Child = new ScrollViewer { Content = st.live, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } } } } };
            var logTools = new StackPanel { Orientation = Orientation.Horizontal, Children = { st.pauseBtn, clearBtn } };
            var tenantsHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4), Children = { new TextBlock { Text = "Companies", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#34d399"), VerticalAlignment = VerticalAlignment.Center }, InCol(allBtn, 1) } };
            var left = new Border { Background = Brushes.Black, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(10), Child = new StackPanel { Children = { tenantsHead, new Border { MaxHeight = 576, Background = BrushOf("#050505"), BorderBrush = BrushOf("#222222"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10), Child = new ScrollViewer { Content = st.tenants, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } } } } };
            var logHost = new StackPanel { Children = { liveWell, MakeSection("Query log", logTools, st.log, 352) } };
            // Columns: the 320-wide company list, a 12-wide gap and the log area. logHost is
            // Children[1] and is moved to column 2 on the next line, leaving column 1 empty as the
            // gap.
            var mon = new Grid { ColumnDefinitions = new ColumnDefinitions("320,12,*"), Children = { left, logHost } };
            mon.Children[1].SetValue(Grid.ColumnProperty, 2);
            // Page order from top to bottom: header, CPU caption and track, SQL caption and track,
            // then the two-column monitor.
            var monWell = new Border { Background = BrushOf("#f0ecf9"), Padding = new Thickness(12), Child = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = new StackPanel { Children = { head, MeterCaption("CPU load", st.cpuPctText, "% · load ", st.cpuLoad, " · ", st.cpuCores, " cores", null, ""), st.cpuTrack, MeterCaption("SQL load", st.sqlPctText, "% · ", st.sqlRun, " running · ", st.SqlQueriesPerSecond, " q/s · ", st.sqlConn, " connected"), st.sqlTrack, mon } } } };
            _host.Children.Clear();
            _host.Children.Add(monWell);
            // The first full poll is awaited so the page is filled before any timer exists. If
            // navigation happened during it, no timers are created.
            await st.PollSqlAsync(true);
            if (token != _navToken) return;
            _sqlLiteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
            // The lite tick stops its own timer once _host is gone or the token is stale, and
            // skips its work while paused. Exceptions are swallowed, so one failed poll leaves the
            // timer running for the next tick.
            _sqlLiteTimer.Tick += async (_, __) => { if (_host == null || token != _navToken) { _sqlLiteTimer?.Stop(); return; } if (st.paused) return; try { await st.DrawLite(); } catch { } };
            _sqlSnapTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            // The full snapshot every 6 s follows the same stale-page and exception rules as the
            // lite tick, but ignores pause.
            _sqlSnapTimer.Tick += async (_, __) => { if (_host == null || token != _navToken) { _sqlSnapTimer?.Stop(); return; } try { await st.PollSqlAsync(true); } catch { } };
            _sqlLiteTimer.Start(); _sqlSnapTimer.Start();
        }
        private sealed partial class DashboardState
        {
            // Paints the last full snapshot again, after the log was cleared or the company filter
            // changed.
            internal void Redraw()
            {
                // Re-applies only when a snapshot object has been kept. Before the first poll
                // stores one, this is a no-op.
                if (last.ValueKind == JsonValueKind.Object) ApplyUpdate(last, false);
            }

            // The quick refresh between full snapshots.
            internal Task DrawLite() => PollSqlAsync(false);
        }

        /// <summary>
        /// Shows a busy page, fetches the staff list, and replaces _host with cards. A failure is
        /// reported only if this page is still current.
        /// </summary>
        async Task RenderStaffBoard()
        {
            if (_host == null) return;
            Mark("staff"); var token = _navToken; ShowBusyPage("staff");
            JsonElement r;
            try
            {
                r = await _api.Call("staff", new Dictionary<string, object?> { ["op"] = "list" });
            }
            catch (Exception ex) { if (token == _navToken) ShowFail("Staff", ex); return; }
            // Rechecks after the await, since the user may have navigated away or _host may be
            // gone by the time the list arrives.
            if (token != _navToken || _host == null) return;
            var grid = new WrapPanel();
            // An empty or missing "staff" list gives a single placeholder line instead of cards.
            var rows = JsonFields.List(r, "staff");
            if (rows.Count == 0) grid.Children.Add(new TextBlock { Text = "No staff yet. Add someone to start.", Foreground = BrushOf("#64748B"), Margin = new Thickness(8) });
            // Each row is cloned so the card keeps an element that stays valid independently of
            // the JsonDocument backing r.
            foreach (var s in rows) { var c = s.Clone(); grid.Children.Add(StaffCard(c)); }
            // "Add staff" opens the editor with a default, Undefined JsonElement rather than an
            // existing row.
            var tools = ToolRow(DeskGhost("Forms", OpenStaffForms), DeskGhost("Payroll", () => OpenScreen("payroll")), DeskBtn("Add staff", "#7C3AED", () => { OpenStaffEditor(default); return Task.CompletedTask; }));
            _host.Children.Clear();
            _host.Children.Add(DeskShell("Staff / Service Providers", "Employee basics — pay type, contacts, and secure ID storage.", tools, new ScrollViewer { Content = grid }));
        }
    }
}
