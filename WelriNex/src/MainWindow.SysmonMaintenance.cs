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
        internal void OnSmsTimerTick(object a, EventArgs b)
        {
            // The token changes when the user navigates away. A tick from an old screen stops the
            // timer instead of pulling.
            if (token == Owner._navToken)
            {
                Owner.Guard(RefreshMonitorAsync);
            }
            else
            {
                Owner._smsTimer?.Stop();
            }
        }

        internal async Task CheckGatewayAsync()
        {
            msg.Text = "Checking…";
            msg.Foreground = MainWindow.BrushOf("#475569");
            JsonElement d = await Owner._api.CallSlow("smsmon", new Dictionary<string, object> { ["op"] = "heartbeat" });
            // The heartbeat goes through the slow call, so the user may have left by now. Drop the
            // result in that case.
            if (token != Owner._navToken)
            {
                return;
            }

            if (JsonFields.B(d, "ok"))
            {
                msg.Text = "Gateway accepted · " + ((JsonFields.S(d, "state").Length > 0) ? JsonFields.S(d, "state") : "sent");
                msg.Foreground = MainWindow.BrushOf("#047857");
                // Reload the log right away so the heartbeat message shows up without waiting for
                // the next timer tick.
                await RefreshMonitorAsync();
            }
            else
            {
                msg.Text = ((JsonFields.S(d, "error").Length > 0) ? JsonFields.S(d, "error") : "Gateway check failed");
                msg.Foreground = MainWindow.BrushOf("#be123c");
            }
        }

        internal async Task RefreshMonitorAsync()
        {
            // Skips the pull when the user has left this screen, or when another pull is still
            // running. Exchange sets the flag to 1 and returns the old value, so only one caller
            // at a time gets past this check.
            if (token != Owner._navToken || Interlocked.Exchange(ref Owner._smsPulling, 1) == 1)
            {
                return;
            }

            try
            {
                JsonElement res = await Owner._api.Call("smsmon", new Dictionary<string, object> { ["op"] = "list" });
                // The screen may have changed while the call was running. Stop here so the log of
                // a page that is gone is not touched.
                if (token != Owner._navToken)
                {
                    return;
                }

                List<JsonElement> rows = JsonFields.List(res, "rows");
                meta.Text = "· " + rows.Count + " · pull 10s";
                heart.RenderTransform = new ScaleTransform(1.25, 1.25);
                heart.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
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
                // Clears the flag even when the call throws or we return early after navigating
                // away. Otherwise every later tick would see 1 and never pull again.
                Interlocked.Exchange(ref Owner._smsPulling, 0);
            }
        }
    }

    private sealed class SmsRowContext
    {
        public string id;

        public MainWindow Owner;

        public Func<Task> Action;

        internal void OnOpenSmsClicked(object a, RoutedEventArgs b)
        {
            // An empty id or "0" means the row has nothing to open, so the click does nothing.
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
            // The delegate is created once and stored, so the button gets the same action every
            // time the card is opened.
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
            // Keeps the method awaitable for callers that expect a Task. Nothing here actually
            // waits.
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

        internal void ApplySystemInfo(JsonElement m)
        {
            ts.Text = JsonFields.S(m, "ts");
            double num = JsonFields.D(m, "cpu_cores");
            // The core count is at least 1, because it is used as a divisor below and in FillLoad.
            if (num < 1.0)
            {
                num = 1.0;
            }

            if (m.TryGetProperty("load", out var value) && value.ValueKind == JsonValueKind.Object)
            {
                double num2 = JsonFields.D(value, "1");
                double num3 = JsonFields.D(value, "5");
                double num4 = JsonFields.D(value, "15");
                loadText.Text = num2.ToString("0.00") + " / " + num3.ToString("0.00") + " / " + num4.ToString("0.00") + " · " + num.ToString("0") + " cores";
                MainWindow.FillLoad(Load1Text, Load1Bar, num2, num);
                MainWindow.FillLoad(Load5Text, Load5Bar, num3, num);
                MainWindow.FillLoad(Load15Text, Load15Bar, num4, num);
                double num5 = num2 / num;
                // The 1-minute load is divided by the core count. Below 0.7 is comfortable, below
                // 1.2 is working hard, below 2.0 is sustained pressure, and anything higher is
                // overloaded. For example, a load of 6.0 on 4 cores gives 1.5, which is sustained
                // pressure.
                string text = ((!(num5 < 0.7)) ? ((num5 < 1.2) ? "Right now: working hard but usually OK." : ((!(num5 < 2.0)) ? "Right now: overloaded — expect lag; investigate processes." : "Right now: sustained pressure — watch for slow pages.")) : "Right now: comfortable headroom.");
                hint.Text = text + " Load = avg runnable processes over 1 / 5 / 15 minutes. Bars are scaled to your " + num.ToString("0") + " CPU cores (full bar ≈ 2× cores).";
            }
            else
            {
                loadText.Text = "waiting for collector…";
            }

            if (m.TryGetProperty("notes", out var value2) && value2.ValueKind == JsonValueKind.Array && value2.GetArrayLength() > 0)
            {
                notes.IsVisible = true;
                notes.Text = string.Join("\n", value2.EnumerateArray().Select((JsonElement x) => "• " + x.GetString()));
            }

            if (m.TryGetProperty("mem", out var value3) && value3.ValueKind == JsonValueKind.Object)
            {
                // The swap part is added only when the server reports some swap.
                string text2 = ((!(JsonFields.D(value3, "swap_total") > 0.0)) ? "" : (" · swap " + MainWindow.FmtBytes(JsonFields.D(value3, "swap_used")) + "/" + MainWindow.FmtBytes(JsonFields.D(value3, "swap_total"))));
                memText.Text = MainWindow.FmtBytes(JsonFields.D(value3, "used")) + " / " + MainWindow.FmtBytes(JsonFields.D(value3, "total")) + " (" + JsonFields.D(value3, "pct").ToString("0.0") + "%)" + text2;
                MainWindow.SetMeter(memBar, JsonFields.D(value3, "pct"));
            }

            if (m.TryGetProperty("disk", out var value4) && value4.ValueKind == JsonValueKind.Object)
            {
                diskText.Text = MainWindow.FmtBytes(JsonFields.D(value4, "used")) + " / " + MainWindow.FmtBytes(JsonFields.D(value4, "total")) + " (" + JsonFields.D(value4, "pct").ToString("0.0") + "%) free " + MainWindow.FmtBytes(JsonFields.D(value4, "free"));
                MainWindow.SetMeter(diskBar, JsonFields.D(value4, "pct"));
            }

            if (m.TryGetProperty("php_mem", out var value5) && value5.ValueKind == JsonValueKind.Object)
            {
                string text3 = ((!(JsonFields.D(m, "uptime_sec") > 0.0)) ? "" : (" · up " + MainWindow.FmtUptime(JsonFields.D(m, "uptime_sec"))));
                phpText.Text = MainWindow.FmtBytes(JsonFields.D(value5, "usage")) + " peak " + MainWindow.FmtBytes(JsonFields.D(value5, "peak")) + " · lim " + JsonFields.S(value5, "limit") + text3;
            }

            // The tiles are rebuilt on every refresh. Their history is kept in _coreHist, which
            // outlives the tiles.
            cores.Children.Clear();
            if (m.TryGetProperty("cores", out var value6) && value6.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in value6.EnumerateArray())
                {
                    // A core id may come as a string or as a number. The integer is used when the
                    // string form is empty.
                    string text4 = JsonFields.S(item, "id");
                    if (text4.Length == 0)
                    {
                        text4 = JsonFields.I(item, "id").ToString();
                    }

                    if (!Owner._coreHist.TryGetValue(text4, out var value7))
                    {
                        Owner._coreHist[text4] = value7 = new List<double>();
                    }

                    value7.Add(JsonFields.D(item, "pct"));
                    // Each core keeps at most 40 samples. Once a 41st sample is added, the oldest
                    // is dropped.
                    if (value7.Count > 40)
                    {
                        value7.RemoveAt(0);
                    }

                    cores.Children.Add(MainWindow.CoreTile(text4, JsonFields.D(item, "pct"), value7));
                }
            }

            procBody.Children.Clear();
            // The header is added again after the clear and carries the sort callback. If no
            // process data comes back, the header is all that remains.
            procBody.Children.Add(Owner.ProcHead(SetProcessSort));
            if (!m.TryGetProperty("processes", out var value8) || value8.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            if (value8.TryGetProperty("net", out var value9) && value9.ValueKind == JsonValueKind.Object)
            {
                netLine.Text = "Net ↓ " + MainWindow.FmtRate(JsonFields.D(value9, "rx")) + "  ↑ " + MainWindow.FmtRate(JsonFields.D(value9, "tx"));
            }

            List<JsonElement> list = JsonFields.List(value8, "rows");
            // Shows the server's note, if there is one, in place of an empty table.
            if (list.Count == 0)
            {
                procBody.Children.Add(new TextBlock
                {
                    Text = ((JsonFields.S(value8, "note").Length <= 0) ? "No process data" : JsonFields.S(value8, "note")),
                    Margin = new Thickness(8.0),
                    Foreground = MainWindow.BrushOf("#94a3b8"),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            int num6 = 0;
            foreach (JsonElement item2 in list)
            {
                // Odd-numbered rows get the alternate shading.
                procBody.Children.Add(Owner.ProcRow(item2, num6 % 2 == 1));
                num6++;
            }
        }

        internal void SetProcessSort(string sort)
        {
            Owner._sysSort = sort;
            // Changing the sort fetches again right away, so the table is reordered without
            // waiting for the timer.
            Owner.Guard(RefreshSystemInfo);
        }

        internal void OnRefreshTick(object a, EventArgs b)
        {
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
            ServerInfoUpdate update = new ServerInfoUpdate();
            update.Owner = this;
            update.info = await Owner._api.Call("sysmon", new Dictionary<string, object> { ["op"] = "info" });
            if (token != Owner._navToken)
            {
                return;
            }

            // The fetched info is applied to the controls on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(update.ShowServerInfo);
        }
    }
}
