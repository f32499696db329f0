/*
 * Drives a SQL monitor dashboard from two timed polls: a lite poll that refreshes the CPU and SQL
 * gauges, and a full snapshot that also carries tenants and queries. Each result is marshalled to
 * the UI thread and passed to ApplyUpdate. ApplyUpdate sets the header texts and bars and, for
 * full snapshots only, rebuilds the tenant list, the live-query panel and the rolling log. A slug
 * filter shared by these renderers scopes the queries shown: clicking a tenant sets it, Show all
 * clears it, and both re-apply the last stored full snapshot. Polls compare the state's token with
 * the owner's navigation token, so results for a page that has been left are dropped and its
 * timers stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class DashboardState
    {
        /// <summary>
        /// Rebuilds the tenant panel from scratch on every full update, one clickable row per
        /// tenant.
        /// </summary>
        internal void RenderTenants(List<JsonElement> list)
        {
            tenants!.Children.Clear();
            // An empty tenant list leaves only the placeholder line.
            if (list.Count == 0) {
                tenants.Children.Add(Owner.SqlLine("No tenant map yet.", false, ""));
                return;
            }

            foreach (var t in list)
            {
                string slug = JsonFields.S(t, "slug");
                bool active = IsTenantHot(t);
                // The row of the tenant currently used as the filter gets the highlighted
                // background.
                bool isCur = slug == filter;
                var headCell = new StackPanel();
                headCell.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(t, "name"),
                    FontFamily = Mono,
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#4ade80"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                headCell.Children.Add(new TextBlock
                {
                    Text = slug + " · " + (JsonFields.S(t, "db").Length > 0 ? JsonFields.S(t, "db") : "—"),
                    FontFamily = Mono, FontSize = 10,
                    Foreground = BrushOf("#047857"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var counts = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
                counts.Children.Add(new TextBlock
                {
                    Text = GetActiveCount(t) + " live",
                    FontFamily = Mono, FontSize = 12, FontWeight = FontWeight.Black,
                    Foreground = BrushOf(active ? "#f87171" : "#64748b"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                });
                counts.Children.Add(new TextBlock
                {
                    Text = "sleep " + JsonFields.I(t, "sleeping"),
                    FontFamily = Mono, FontSize = 10,
                    Foreground = BrushOf("#065f46"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                });
                Grid.SetColumn(counts, 1);
                var row = new Grid { Margin = new Thickness(8, 7) };
                row.ColumnDefinitions = new ColumnDefinitions("*,Auto");
                row.Children.Add(headCell);
                row.Children.Add(counts);

                var box = new Border
                {
                    Background = BrushOf(isCur ? "#122016" : "#00000000"),
                    BorderBrush = BrushOf("#333333"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = row,
                };
                // Hover compares against the filter at event time, so the highlighted row keeps
                // its colour when the pointer enters or leaves.
                box.PointerEntered += (_, _) =>
                {
                    if (slug != filter)
                    {
                        box.Background = BrushOf("#111111");
                    }
                };
                box.PointerExited += (_, _) =>
                    box.Background = BrushOf(slug == filter ? "#122016" : "#00000000");
                box.PointerPressed += (_, e) =>
                {
                    // Only a left-button press selects a tenant; other buttons fall through
                    // unhandled.
                    if (!e.GetCurrentPoint(box).Properties.IsLeftButtonPressed)
                    {
                        return;
                    }

                    e.Handled = true;
                    filter = slug;
                    // Re-running the full path on the stored snapshot redraws all three panels
                    // under the new filter. The seen set keeps the log from gaining duplicates.
                    ApplyUpdate(last, false);
                };
                tenants!.Children.Add(box);
            }
        }

        internal void RenderLiveQueries(List<JsonElement> queries)
        {
            // Example: with 3 live and 60 idle matching statements, the panel shows the 3 live
            // ones followed by 47 idle ones, capped at 50, and the meta line reads "3 in flight ·
            // 50 shown".
            var scoped = queries.Where(q => filter.Length == 0 || JsonFields.S(q, "slug") == filter).ToList();
            var inFlight = scoped.Where(q => JsonFields.B(q, "live")).ToList();
            var shown = inFlight.Count > 0
                ? inFlight.Concat(scoped.Where(q => !JsonFields.B(q, "live"))).Take(50).ToList()
                : scoped.Take(50).ToList();
            live!.Children.Clear();
            if (shown.Count == 0) {
                live.Children.Add(Owner.SqlLine("No statements in the buffer yet.", false, ""));
            } else {
                foreach (var q in shown) live.Children.Add(CreateSqlLine(q));
            }
            liveTitle!.Text = filter.Length > 0 ? "Live · " + filter : "Live queries";
            liveMeta!.Text = inFlight.Count + " in flight · " + shown.Count + " shown";
        }

        internal bool MatchesFilter(JsonElement q) => filter.Length == 0 || JsonFields.S(q, "slug") == filter;

        internal void UpdateLog(List<JsonElement> queries)
        {
            // Statements that arrive while paused are neither logged nor marked seen. They enter
            // the log only if a later snapshot still contains them.
            if (paused) {
                return;
            }

            foreach (var q in queries)
            {
                // Non-matching statements are skipped before being marked seen, so they can still
                // be logged after the filter is cleared.
                if (filter.Length > 0 && JsonFields.S(q, "slug") != filter) {
                    continue;
                }

                // The deduplication key is id, slug and SQL text together, so the same statement
                // repeated across snapshots is logged once.
                string k = JsonFields.S(q, "id") + "|" + JsonFields.S(q, "slug") + "|" + JsonFields.S(q, "sql");
                if (!seen!.Add(k)) {
                    continue;
                }

                // Inserting at index 0 keeps the newest entries first; within one batch, the last
                // element ends up on top.
                logRows!.Insert(0, q);
            }

            // Trimming only past 220 and cutting back to the newest 180 avoids trimming on every
            // update. For example, 221 rows become 180.
            if (logRows!.Count > 220) {
                logRows = logRows.Take(180).ToList();
            }

            // Rows logged while no filter or another filter was active are filtered again here
            // before drawing.
            var rows = logRows.Where(q => filter.Length == 0 || JsonFields.S(q, "slug") == filter).ToList();
            log!.Children.Clear();
            if (rows.Count == 0) {
                log.Children.Add(Owner.SqlLine("Waiting for statements…", false, ""));
                return;
            }

            foreach (var q in rows) log.Children.Add(CreateSqlLine(q));
        }

        internal bool PassesFilter(JsonElement q) => filter.Length == 0 || JsonFields.S(q, "slug") == filter;

        /// <summary>
        /// fromLite marks a lite poll result, which updates only the timestamp and the gauges.
        /// </summary>
        internal void ApplyUpdate(JsonElement data, bool fromLite)
        {
            if (data.ValueKind != JsonValueKind.Object) {
                return;
            }

            // Only full data is stored, so tenant clicks and Show all always re-render from a
            // complete snapshot.
            if (!fromLite) {
                last = data;
            }

            Timestamp!.Text = JsonFields.S(data, "ts");
            if (!fromLite) {
                // The live, buffered and thread counts come only from full data.
                counts!.Text = JsonFields.I(data, "active_queries") + " live / " + JsonFields.I(data, "recent_queries") + " buffered / " + JsonFields.I(data, "total_threads") + " threads";
            }

            if (data.TryGetProperty("cpu", out var cpu)) {
                cpuPct = JsonFields.D(cpu, "pct");
                cpuPctText!.Text = cpuPct.ToString("0.0");
                // A missing sub-field shows a dash rather than a parsed default.
                cpuLoad!.Text = cpu.TryGetProperty("load", out _) ? JsonFields.D(cpu, "load").ToString("0.##") : "—";
                cpuCores!.Text = cpu.TryGetProperty("cores", out _) ? JsonFields.I(cpu, "cores").ToString() : "—";
                SetBarFill(cpuTrack!, cpuMask!, cpuPct);
            }

            if (data.TryGetProperty("sql", out var sql)) {
                sqlPct = JsonFields.D(sql, "pct");
                sqlPctText!.Text = sqlPct.ToString("0.0");
                sqlRun!.Text = sql.TryGetProperty("running", out _) ? JsonFields.I(sql, "running").ToString() : "—";
                SqlQueriesPerSecond!.Text = sql.TryGetProperty("qps", out _) ? JsonFields.D(sql, "qps").ToString("0.##") : "—";
                sqlConn!.Text = sql.TryGetProperty("connected", out _) ? JsonFields.I(sql, "connected").ToString() : "—";
                SetBarFill(sqlTrack!, sqlMask!, sqlPct);
            }

            // A full-path payload flagged "lite" also stops here, after it has been stored as
            // last.
            if (fromLite || JsonFields.B(data, "lite")) return;

            var queries = JsonFields.List(data, "queries");
            // Tenants are indexed from both the fresh queries and the retained log rows before the
            // tenant list is drawn.
            foreach (var q in queries) IndexTenant(q);
            foreach (var q in logRows!) IndexTenant(q);
            RenderTenants(JsonFields.List(data, "tenants"));
            RenderLiveQueries(queries);
            UpdateLog(queries);
        }

        internal void OnClearLogClicked(object a, RoutedEventArgs b)
        {
            // Clearing seen as well lets statements still present in the next snapshot reappear in
            // the log.
            logRows!.Clear();
            seen!.Clear();
            log!.Children.Clear();
        }

        internal void OnShowAllClicked(object a, RoutedEventArgs b)
        {
            filter = "";
            // Nothing is redrawn until a full snapshot has arrived.
            if (last.ValueKind == JsonValueKind.Object) {
                ApplyUpdate(last, false);
            }
        }

        internal async Task PollSqlAsync(bool full)
        {
            // A stale token means the user navigated away, so the poll does nothing.
            if (token != Owner._navToken)
            {
                return;
            }

            // A poll already in flight is not a reason to pile another request onto the server.
            if (full && Interlocked.Exchange(ref Owner._sqlPulling, 1) == 1)
            {
                // This return sits outside the try, so the finally below never clears a flag owned
                // by the poll still running.
                return;
            }

            try
            {
                try
                {
                    // Full polls use the slow call with op "snap"; lite polls use the normal call
                    // with op "lite".
                    var data = await (full
                        ? Owner._api.CallSlow("sqlmon", new() { ["op"] = "snap" })
                        : Owner._api.Call("sqlmon", new() { ["op"] = "lite" }));
                    // The token is checked again because navigation can happen while the request
                    // is awaited.
                    if (token != Owner._navToken)
                    {
                        return;
                    }

                    await Dispatcher.UIThread.InvokeAsync(() => ApplyUpdate(data, !full));
                }
                catch (Exception ex)
                {
                    // A lite poll failing before any full pull has landed is just a slow first request, not a dead page.
                    if (full && live!.Children.Count == 0)
                    {
                        // The error is shown only when the live panel is empty, so existing data
                        // is never replaced by an error line. An empty message falls back to
                        // generic text.
                        live.Children.Add(Owner.SqlLine(ex.Message.Length > 0 ? ex.Message : "Could not read SQL.", true, ""));
                    }
                }
            }
            finally
            {
                // Only full polls took the flag, so only they release it.
                if (full)
                {
                    Interlocked.Exchange(ref Owner._sqlPulling, 0);
                }
            }
        }

        internal void OnLiteTimerTick(object a, EventArgs b)
        {
            if (token == Owner._navToken) {
                // The poll is fire-and-forget; its own catch handles request and update failures.
                _ = PollSqlAsync(false);
            } else {
                // Once the page is stale the timer stops itself instead of ticking forever.
                Owner._sqlLiteTimer?.Stop();
            }
        }

        internal void OnSnapTimerTick(object a, EventArgs b)
        {
            if (token == Owner._navToken) {
                _ = PollSqlAsync(true);
            } else {
                // Same stale-token shutdown as the lite timer, for the snapshot timer.
                Owner._sqlSnapTimer?.Stop();
            }
        }

        /// <summary>
        /// Each field falls back to an alternative when empty: name to slug, module to verb, and
        /// short SQL to full SQL.
        /// </summary>
        internal Control CreateSqlLine(JsonElement q) => Owner.SqlLine(
    JsonFields.S(q, "at"),
    JsonFields.S(q, "name").Length > 0 ? JsonFields.S(q, "name") : JsonFields.S(q, "slug"),
    JsonFields.S(q, "module").Length > 0 ? JsonFields.S(q, "module") : JsonFields.S(q, "verb"),
    JsonFields.S(q, "sql_short").Length > 0 ? JsonFields.S(q, "sql_short") : JsonFields.S(q, "sql"),
    JsonFields.B(q, "live"),
    JsonFields.S(q, "id"));
    }
}
