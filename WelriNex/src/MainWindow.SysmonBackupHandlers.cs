/*
 * Nested helpers of MainWindow that run the system-monitor stress test and metrics refresh, open
 * the backup popup, and handle backup stop, download and restore buttons, plus a booking status
 * check. Most helpers hold an Owner reference and the one value their callback needs, so their
 * methods can be passed as handlers or delegates. Async results are compared with Owner._navToken
 * before and after each await and again on the UI thread, so replies that arrive after navigation
 * are dropped. Metrics pulls share the _sysPulling flag, so only one runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class MaintenanceActions
    {
        /// <summary>
        /// Starts five concurrent five-second stress calls, one "full" and four "cpu". It shortens
        /// the system timer to 700 ms while they run and sets it back to 2 s on both the success
        /// and the failure path.
        /// </summary>
        internal async Task RunStress()
        {
            Owner.ClosePop();
            stressMsg.Text = "Stressing for 5s… watch the bars";
            if (Owner._sysTimer != null) Owner._sysTimer.Interval = TimeSpan.FromMilliseconds(700);

            var tasks = new List<Task<JsonElement>>
            {
                Owner._api.CallSlow("sysmon", new Dictionary<string, object?> { ["op"] = "stress", ["mode"] = "full", ["seconds"] = 5, ["level"] = 1 }),
            };
            for (var i = 0; i < 4; i++)
                tasks.Add(Owner._api.CallSlow("sysmon", new Dictionary<string, object?> { ["op"] = "stress", ["mode"] = "cpu", ["seconds"] = 5, ["level"] = 1 }));
            var started = DateTime.UtcNow;

            JsonElement[] results;
            // WhenAll throws if any call fails. In that case only the error text is shown and no
            // partial results are reported.
            try { results = await Task.WhenAll(tasks); }
            catch (Exception e)
            {
                stressMsg.Text = e.Message;
                if (Owner._sysTimer != null) Owner._sysTimer.Interval = TimeSpan.FromSeconds(2);
                return;
            }

            // Counts the replies whose "ok" field is true.
            var ok = results.Count(x => JsonFields.B(x, "ok"));
            // If no reply has mode "full", this is a default JsonElement whose kind is Undefined,
            // so extra stays empty. For example, ram_bytes 209715200 / 1048576 shows as "RAM
            // 200MB".
            var full = results.FirstOrDefault(x => JsonFields.S(x, "mode") == "full");
            var extra = full.ValueKind != JsonValueKind.Object
                ? ""
                : $" · RAM {Math.Round(JsonFields.D(full, "ram_bytes") / 1048576d)}MB · disk {Math.Round(JsonFields.D(full, "disk_bytes") / 1048576d)}MB";
            // The elapsed time is measured from after all calls were issued. The text reads, for
            // example, "Done — 5/5 workers · 5.2s".
            stressMsg.Text = $"Done — {ok}/{tasks.Count} workers · {(DateTime.UtcNow - started).TotalSeconds:0.0}s{extra}";
            if (Owner._sysTimer != null) Owner._sysTimer.Interval = TimeSpan.FromSeconds(2);
            // Pulls fresh metrics so the bars show the state after the stress test.
            await RefreshSystemInfo();
        }

        internal async Task OpenBackupPopup()
        {
            var sp = new StackPanel();
            sp.Children.Add(Owner.BakOpt("Quick", OpenQuickBackup));
            sp.Children.Add(Owner.BakOpt("Full", OpenFullBackup));
            Owner.OpenPopup(sp, PlacementMode.Bottom, bakBtn);
            // Completes synchronously and only keeps the Task-returning signature.
            await Task.CompletedTask;
        }

        internal async Task RefreshSystemInfo()
        {
            if (token != Owner._navToken) return;
            // Exchange returns the previous value. A 1 means another pull is in progress, so this
            // call returns at once without waiting. The stale-token return above happens before
            // the try, so it never clears the flag.
            if (Interlocked.Exchange(ref Owner._sysPulling, 1) == 1) return;
            try
            {
                try
                {
                    var update = new MetricsUpdate { Owner = this };
                    update.data = await Owner._api.CallSlow("sysmon", new Dictionary<string, object?> { ["op"] = "metrics", ["sort"] = Owner._sysSort });
                    // Navigation may have changed during the await, so the token is checked again
                    // before dispatching.
                    if (token != Owner._navToken) return;
                    // The update is queued to the UI thread, and ApplyData checks the token once
                    // more because navigation can happen while it waits.
                    await Dispatcher.UIThread.InvokeAsync(update.ApplyData);
                }
                catch (Exception e)
                {
                    var error = new ErrorMessageUpdate { Owner = this };
                    if (token != Owner._navToken) return;
                    // An empty exception message falls back to a fixed text.
                    error.msg = e.Message.Length > 0 ? e.Message : "Could not read the server.";
                    await Dispatcher.UIThread.InvokeAsync(error.ShowMessage);
                }
            }
            finally
            {
                // Clears the flag on every exit from the try, including the early stale-token
                // returns.
                Interlocked.Exchange(ref Owner._sysPulling, 0);
            }
        }
    }

    private sealed class MetricsUpdate
    {
        public JsonElement data;
        public MaintenanceActions Owner;

        internal void ApplyData()
        {
            if (Owner.token != Owner.Owner._navToken) return;
            Owner.ApplySystemInfo(data);
        }
    }

    private sealed class ErrorMessageUpdate
    {
        public string msg;
        public MaintenanceActions Owner;

        internal void ShowMessage()
        {
            if (Owner.token != Owner.Owner._navToken) return;
            Owner.loadText.Text = msg;
            Owner.notes.IsVisible = true;
            Owner.notes.Text = msg;
        }
    }

    private sealed class ServerInfoUpdate
    {
        public JsonElement info;
        public MaintenanceActions Owner;

        /// <summary>
        /// A reply with an "info" property is painted into infoHost. Otherwise its "error" text is
        /// shown, or a fixed text if that is empty.
        /// </summary>
        internal void ShowServerInfo()
        {
            if (Owner.token != Owner.Owner._navToken) return;
            if (info.TryGetProperty("info", out var details))
            {
                Owner.Owner.PaintInfo(Owner.infoHost, details);
                return;
            }
            Owner.notes.IsVisible = true;
            Owner.notes.Text = JsonFields.S(info, "error").Length > 0 ? JsonFields.S(info, "error") : "Server details did not come back.";
        }
    }

    private sealed class BackupButtonHandler
    {
        public MainWindow Owner;
        public Window win;

        internal void OnBackupClick(object? sender, RoutedEventArgs e)
        {
            Owner._bakToken++;
            // The Task from Guard is discarded, so the click handler returns before the stop call
            // finishes.
            _ = Owner.Guard(BackupAsync);
        }

        internal async Task BackupAsync()
        {
            var r = await Owner._api.Call("backup_stop", null);
            Owner.PaintBackup(r);
        }

        internal void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Owner._bakToken++;
            win.Hide();
        }

        internal void OnWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            // Cancelling the close keeps the window alive so it is only hidden and can be shown
            // again.
            e.Cancel = true;
            Owner._bakToken++;
            win.Hide();
        }
    }

    private sealed class BackupDownloadHandler
    {
        public MainWindow Owner;
        public string zip;

        internal async Task DownloadAsync()
        {
            var r = await Owner._api.Call("backup_download", new Dictionary<string, object?> { ["file"] = zip });
            var u = JsonFields.S(r, "url");
            // An empty url throws instead of opening a browser.
            if (u.Length == 0) throw new InvalidOperationException("No download link.");
            OpenWeb(u);
        }
    }

    private sealed class BackupEntry
    {
        public string file;
        public MainWindow Owner;

        internal async Task StartDownload()
        {
            var r = await Owner._api.Call("backup_download", new Dictionary<string, object?> { ["file"] = file });
            var u = JsonFields.S(r, "url");
            if (u.Length == 0) throw new InvalidOperationException("No download link.");
            OpenWeb(u);
        }

        internal async Task ConfirmAndRestore()
        {
            await Owner.ConfirmRestore(file);
        }
    }

    private sealed class ButtonAction
    {
        public MainWindow Owner;
        public Func<Task> work;

        /// <summary>
        /// Written as async void because it is an event handler. The work itself runs through
        /// Owner.Guard.
        /// </summary>
        internal async void OnGuardedClick(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(work);
        }
    }

    private sealed class GhostButtonAction
    {
        public MainWindow Owner;
        public Func<Task> work;

        internal async void OnGuardedAction(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(work);
        }
    }

    private sealed partial class BookingStatusFilter
    {
        public MainWindow Owner;
        public JsonElement data;
        public ComboBox statusPick;

        internal bool IsMatchingStatus(JsonElement r)
        {
            // A missing status counts as "pending". Statuses are lowercased, but _bookStatus is
            // compared as it is.
            var status = JsonFields.S(r, "status").ToLowerInvariant();
            if (status.Length == 0) status = "pending";
            if (Owner._bookStatus == "all") return true;
            // "rejected" also matches declined entries. For example, "Declined" lowercases to
            // "declined", which contains "declin".
            if (Owner._bookStatus == "rejected") return status.Contains("reject") || status.Contains("declin");
            // Any other filter matches by substring, so a blank status with the filter "pending"
            // matches.
            return status.Contains(Owner._bookStatus);
        }
    }
}
