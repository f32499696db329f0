/*
 * Drives two monitor screens inside the main window: an SMS panel that pulls the "smsmon" list on
 * a timer and can send a gateway heartbeat, and a maintenance panel that turns a "sysmon" info
 * payload into load, memory, disk, per-core and process views. Each panel keeps the navigation
 * token it was built with and compares it to Owner._navToken after every await, so work that
 * finishes after the user has left is dropped and its timer is stopped. Per-core usage history
 * lives in Owner._coreHist and survives refreshes. The chosen process sort is stored in
 * Owner._sysSort before a re-fetch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class SmsPanelState
    {
        /// <summary>
        /// While the captured token still matches, each tick starts a refresh through Guard. Once
        /// navigation has moved on, the timer stops itself instead of polling for a screen that is
        /// no longer shown.
        /// </summary>
        internal void OnSmsTimerTick(object a, EventArgs b)
        {
            if (token == Owner._navToken)
            {
                Owner.Guard(RefreshMonitorAsync);
            }
            else
            {
                Owner._smsTimer?.Stop();
            }
        }

        /// <summary>
        /// Sends a heartbeat op through the slow API call and reports the result in msg. On success
        /// it also reloads the list so any resulting text shows up.
        /// </summary>
        internal async Task CheckGatewayAsync()
        {
            msg.Text = "Checking…";
            msg.Foreground = MainWindow.BrushOf("#475569");
            JsonElement d = await Owner._api.CallSlow("smsmon", new Dictionary<string, object> { ["op"] = "heartbeat" });
            // The call may return after the user has navigated away, and writing to the old
            // panel's controls then serves no purpose, so the method stops here.
            if (token != Owner._navToken)
            {
                return;
            }

            if (JsonFields.B(d, "ok"))
            {
                // Uses the server's state string when it is nonempty, otherwise "sent"; for
                // example, a state of "queued" gives "Gateway accepted · queued".
                msg.Text = "Gateway accepted · " + ((JsonFields.S(d, "state").Length > 0) ? JsonFields.S(d, "state") : "sent");
                msg.Foreground = MainWindow.BrushOf("#047857");
                await RefreshMonitorAsync();
            }
            else
            {
                // Falls back to a generic message when the response carries no error text.
                msg.Text = ((JsonFields.S(d, "error").Length > 0) ? JsonFields.S(d, "error") : "Gateway check failed");
                msg.Foreground = MainWindow.BrushOf("#be123c");
            }
        }

        internal async Task RefreshMonitorAsync()
        {
            // If the token is stale, short-circuit evaluation skips the exchange, so the flag is
            // not touched. Otherwise Interlocked.Exchange sets _smsPulling to 1 and returns the
            // old value; an old value of 1 means a pull is already running. Only the caller that
            // moved the flag from 0 to 1 reaches the finally block that resets it.
            if (token != Owner._navToken || Interlocked.Exchange(ref Owner._smsPulling, 1) == 1)
            {
                return;
            }

            try
            {
                JsonElement res = await Owner._api.Call("smsmon", new Dictionary<string, object> { ["op"] = "list" });
                // Checked again after the await because the user may have navigated during the
                // call. The finally block still clears the flag.
                if (token != Owner._navToken)
                {
                    return;
                }

                // Each row becomes one log entry built by Owner.SmsRow.
                List<JsonElement> rows = JsonFields.List(res, "rows");
                meta.Text = "· " + rows.Count + " · pull 10s";
                // On every successful pull the heart icon is scaled to 1.25 around its centre.
                heart.RenderTransform = new ScaleTransform(1.25, 1.25);
                heart.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
                // The log is rebuilt from scratch on each pull, so it shows only the latest list.
                log.Children.Clear();
                if (rows.Count == 0)
                {
                    log.Children.Add(new TextBlock
                    {
                        Text = "No texts yet.",
                        Foreground = MainWindow.BrushOf("#d1fae5"),
                        FontFamily = MainWindow.Mono,
                        FontSize = 12.0,
                        Margin = new Thickness(8.0, 6.0)
                    });
                }
                else
                {
                    foreach (JsonElement row in rows)
                    {
                        log.Children.Add(Owner.SmsRow(row));
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref Owner._smsPulling, 0);
            }
        }
    }

    /// <summary>
    /// Holds what one SMS row's click handler needs: the message id and the owning window.
    /// </summary>
    private sealed class SmsRowContext
    {
        public string id;

        public MainWindow Owner;

        public Func<Task> Action;

        internal void OnOpenSmsClicked(object a, RoutedEventArgs b)
        {
            // An empty id or "0" counts as no message, and the click is ignored.
            if (id.Length != 0 && !(id == "0"))
            {
                Owner.Guard(RunOpenSmsDetail);
            }
        }

        internal Task RunOpenSmsDetail()
        {
            return Owner.OpenSmsDetail(id);
        }
    }

    private sealed partial class MaintenanceActions
    {
        public MainWindow Owner;

        public TextBlock stressMsg;

        public Button bakBtn;

        public TextBlock ts;

        public TextBlock loadText;

        public TextBlock Load1Text;

        public Border Load1Bar;

        public TextBlock Load5Text;

        public Border Load5Bar;

        public TextBlock Load15Text;

        public Border Load15Bar;

        public TextBlock hint;

        public TextBlock notes;

        public TextBlock memText;

        public Border memBar;

        public TextBlock diskText;

        public Border diskBar;

        public TextBlock phpText;

        public WrapPanel cores;

        public StackPanel procBody;

        public TextBlock netLine;

        public int token;

        public Grid infoHost;

        public Func<Task> StressAction;

        public Func<Task> ProcessAction;

        public Func<Task> BackupAction;

        internal async Task ShowStressCard()
        {
            // StressAction caches the handler: the first call stores RunStress, and later calls
            // reuse that same delegate.
            Button content = Owner.DeskBtn("Run 5 seconds", "#be123c", StressAction ?? (StressAction = RunStress));
            Owner.ShowCard("Stress test", new StackPanel
            {
                Spacing = 8.0,
                Children =
                {
                    new TextBlock
                    {
                        Text = "CPU plus a little RAM and disk for 5 seconds. Same test as the website.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    content
                }
            }, 480.0);
            await Task.CompletedTask;
        }

        internal Task OpenQuickBackup()
        {
            return Owner.StartBackupAsync("quick");
        }

        internal Task OpenFullBackup()
        {
            return Owner.StartBackupAsync("full");
        }

        internal Task OpenSqlMonitor()
        {
            return Owner.Navigate("sqlmon");
        }

        internal Task OpenEmailMonitor()
        {
            return Owner.Navigate("emailmon");
        }

        internal Task OpenSms()
        {
            return Owner.Navigate("sms");
        }

        internal Task OpenSettings()
        {
            return Owner.OpenScreen("settings");
        }

        /// <summary>
        /// Copies a sysmon info payload into the panel. A section is applied only when it is
        /// present with the expected JSON kind. A missing load section shows a waiting message,
        /// while missing mem, disk or php_mem sections leave their controls as they were. The core
        /// tiles and process table are always cleared first.
        /// </summary>
        internal void ApplySystemInfo(JsonElement m)
        {
            ts.Text = JsonFields.S(m, "ts");
            double coreCount = JsonFields.D(m, "cpu_cores");
            // Clamped to at least 1 so the per-core division below cannot divide by zero when
            // cpu_cores is missing or 0.
            if (coreCount < 1.0)
            {
                coreCount = 1.0;
            }

            if (m.TryGetProperty("load", out var load) && load.ValueKind == JsonValueKind.Object)
            {
                double load1 = JsonFields.D(load, "1");
                double load5 = JsonFields.D(load, "5");
                double load15 = JsonFields.D(load, "15");
                loadText.Text = load1.ToString("0.00") + " / " + load5.ToString("0.00") + " / " + load15.ToString("0.00") + " · " + coreCount.ToString("0") + " cores";
                MainWindow.FillLoad(Load1Text, Load1Bar, load1, coreCount);
                MainWindow.FillLoad(Load5Text, Load5Bar, load5, coreCount);
                MainWindow.FillLoad(Load15Text, Load15Bar, load15, coreCount);
                double loadPerCore = load1 / coreCount;
                // Verdict from the 1-minute load per core: below 0.7 is comfortable, below 1.2 is
                // working hard, below 2.0 is sustained pressure, and anything higher is
                // overloaded. For example, load1 6.0 on 4 cores gives 1.5, which is sustained
                // pressure.
                string loadVerdict = ((!(loadPerCore < 0.7)) ? ((loadPerCore < 1.2) ? "Right now: working hard but usually OK." : ((!(loadPerCore < 2.0)) ? "Right now: overloaded — expect lag; investigate processes." : "Right now: sustained pressure — watch for slow pages.")) : "Right now: comfortable headroom.");
                hint.Text = loadVerdict + " Load = avg runnable processes over 1 / 5 / 15 minutes. Bars are scaled to your " + coreCount.ToString("0") + " CPU cores (full bar ≈ 2× cores).";
            }
            else
            {
                loadText.Text = "waiting for collector…";
            }

            if (m.TryGetProperty("notes", out var noteItems) && noteItems.ValueKind == JsonValueKind.Array && noteItems.GetArrayLength() > 0)
            {
                notes.IsVisible = true;
                // Each note string becomes its own bullet line.
                notes.Text = string.Join("\n", noteItems.EnumerateArray().Select((JsonElement x) => "• " + x.GetString()));
            }

            if (m.TryGetProperty("mem", out var mem) && mem.ValueKind == JsonValueKind.Object)
            {
                // The swap figures are added only when swap_total is positive.
                string swapPart = ((!(JsonFields.D(mem, "swap_total") > 0.0)) ? "" : (" · swap " + MainWindow.FmtBytes(JsonFields.D(mem, "swap_used")) + "/" + MainWindow.FmtBytes(JsonFields.D(mem, "swap_total"))));
                memText.Text = MainWindow.FmtBytes(JsonFields.D(mem, "used")) + " / " + MainWindow.FmtBytes(JsonFields.D(mem, "total")) + " (" + JsonFields.D(mem, "pct").ToString("0.0") + "%)" + swapPart;
                MainWindow.SetMeter(memBar, JsonFields.D(mem, "pct"));
            }

            if (m.TryGetProperty("disk", out var disk) && disk.ValueKind == JsonValueKind.Object)
            {
                diskText.Text = MainWindow.FmtBytes(JsonFields.D(disk, "used")) + " / " + MainWindow.FmtBytes(JsonFields.D(disk, "total")) + " (" + JsonFields.D(disk, "pct").ToString("0.0") + "%) free " + MainWindow.FmtBytes(JsonFields.D(disk, "free"));
                MainWindow.SetMeter(diskBar, JsonFields.D(disk, "pct"));
            }

            if (m.TryGetProperty("php_mem", out var phpMem) && phpMem.ValueKind == JsonValueKind.Object)
            {
                // Uptime is added only when it is positive. The PHP limit is shown as the raw
                // string from the payload.
                string uptimePart = ((!(JsonFields.D(m, "uptime_sec") > 0.0)) ? "" : (" · up " + MainWindow.FmtUptime(JsonFields.D(m, "uptime_sec"))));
                phpText.Text = MainWindow.FmtBytes(JsonFields.D(phpMem, "usage")) + " peak " + MainWindow.FmtBytes(JsonFields.D(phpMem, "peak")) + " · lim " + JsonFields.S(phpMem, "limit") + uptimePart;
            }

            cores.Children.Clear();
            if (m.TryGetProperty("cores", out var coreArray) && coreArray.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement core in coreArray.EnumerateArray())
                {
                    string coreId = JsonFields.S(core, "id");
                    // The id may arrive in either form; when the string read is empty, the integer
                    // read is used instead, so 3 becomes "3".
                    if (coreId.Length == 0)
                    {
                        coreId = JsonFields.I(core, "id").ToString();
                    }

                    // History is keyed by core id in Owner._coreHist and persists across
                    // refreshes, which lets each tile draw a trend.
                    if (!Owner._coreHist.TryGetValue(coreId, out var history))
                    {
                        Owner._coreHist[coreId] = history = new List<double>();
                    }

                    history.Add(JsonFields.D(core, "pct"));
                    // Keeps a sliding window of at most 40 samples: adding the 41st drops the
                    // oldest.
                    if (history.Count > 40)
                    {
                        history.RemoveAt(0);
                    }

                    cores.Children.Add(MainWindow.CoreTile(coreId, JsonFields.D(core, "pct"), history));
                }
            }

            procBody.Children.Clear();
            // The header receives SetProcessSort as its callback, so picking a column stores the
            // sort and fetches again.
            procBody.Children.Add(Owner.ProcHead(SetProcessSort));
            if (!m.TryGetProperty("processes", out var processes) || processes.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (processes.TryGetProperty("net", out var net) && net.ValueKind == JsonValueKind.Object)
            {
                netLine.Text = "Net ↓ " + MainWindow.FmtRate(JsonFields.D(net, "rx")) + "  ↑ " + MainWindow.FmtRate(JsonFields.D(net, "tx"));
            }

            List<JsonElement> rows = JsonFields.List(processes, "rows");
            if (rows.Count == 0)
            {
                procBody.Children.Add(new TextBlock
                {
                    Text = ((JsonFields.S(processes, "note").Length <= 0) ? "No process data" : JsonFields.S(processes, "note")),
                    Margin = new Thickness(8.0),
                    Foreground = MainWindow.BrushOf("#94a3b8"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            int rowIndex = 0;
            foreach (JsonElement row in rows)
            {
                // The second argument is true on odd indexes (1, 3, 5…) and false on even ones, so
                // it alternates row by row.
                procBody.Children.Add(Owner.ProcRow(row, rowIndex % 2 == 1));
                rowIndex++;
            }
        }

        internal void SetProcessSort(string sort)
        {
            // The sort is stored on the window before the refresh so the next fetch can read it.
            Owner._sysSort = sort;
            Owner.Guard(RefreshSystemInfo);
        }

        internal void OnRefreshTick(object a, EventArgs b)
        {
            // Follows the same pattern as the SMS timer: refresh while the token matches,
            // otherwise stop the system timer.
            if (token == Owner._navToken)
            {
                RefreshSystemInfo();
            }
            else
            {
                Owner._sysTimer?.Stop();
            }
        }

        internal async Task FetchSystemInfo()
        {
            // The update object carries the payload and this panel to the UI-thread step.
            ServerInfoUpdate update = new ServerInfoUpdate();
            update.Owner = this;
            update.info = await Owner._api.Call("sysmon", new Dictionary<string, object> { ["op"] = "info" });
            // Results that arrive after navigation are dropped, which avoids filling controls that
            // belong to a screen that has been left.
            if (token != Owner._navToken)
            {
                return;
            }

            // Showing the result goes through Dispatcher.UIThread, so the controls are updated on
            // the UI thread whichever thread the continuation ran on.
            await Dispatcher.UIThread.InvokeAsync(update.ShowServerInfo);
        }
    }
}
