/*
 * Checks a remote version feed for a newer build and reports the result on the UI thread.
 * UpdateCheck fetches and parses the JSON into an UpdateCheckContext, whose ApplyUpdate runs
 * through the dispatcher. Any failure sets _updateKnown to false on the UI thread instead.
 * _updateBusy prevents overlapping checks.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private async Task UpdateCheck()
        {
            // A check already in progress makes this call return at once; the flag is cleared in
            // finally even on failure.
            if (_updateBusy) return;
            _updateBusy = true;
            try
            {
                string json;
                var context = new UpdateCheckContext { Owner = this };
                using var http = new HttpClient { Timeout = System.TimeSpan.FromSeconds(12) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/" + LocalBuild());
                // An environment variable can override the feed address. The appended Unix-seconds
                // value makes each request URL distinct, so caches do not return an old copy.
                json = await http.GetStringAsync((System.Environment.GetEnvironmentVariable("WELRINEX_UPDATE_FEED") is { Length: > 0 } feed ? feed : "https://welrinex.example/windows-version.json") + "?t=" + new System.DateTimeOffset(System.DateTime.UtcNow).ToUnixTimeSeconds());
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                var r = doc.RootElement;
                context.channel = ReadStr(r, "channel");
                string ver = ReadStr(r, "version");
                // A "version" that compares newer than "channel" replaces it, prefixed with
                // "alpha-" unless it already starts with that, case-insensitively. For example,
                // version "2.4" becomes "alpha-2.4".
                if (ver.Length > 0 && CompareVer(ver, context.channel) > 0) context.channel = ver.StartsWith("alpha-", System.StringComparison.OrdinalIgnoreCase) ? ver : "alpha-" + ver;
                context.url = ReadStr(r, "url");
                context.built = ReadStr(r, "built");
                context.notes = ReadStr(r, "notes");
                context.log = ReadChangelog(r, context.channel, context.built, context.notes);
                context.bytes = 0;
                if (r.TryGetProperty("bytes", out var bEl) && bEl.TryGetInt64(out var bv)) context.bytes = bv;
                // Marked newer only when the remote channel is ahead of the local one and
                // SafeUpdateUrl accepts the download url.
                context.newer = CompareVer(context.channel, LocalChannel()) > 0 && SafeUpdateUrl(context.url);
                await Dispatcher.UIThread.InvokeAsync(new Action(context.ApplyUpdate));
            }
            catch { await Dispatcher.UIThread.InvokeAsync(() => { _updateKnown = false; }); }
            finally { _updateBusy = false; }
        }

        /// <summary>
        /// Re-renders the email monitor only while it is the current screen; otherwise does
        /// nothing.
        /// </summary>
        private async Task RefreshEmailMonitorIfShown()
        {
            if (_screen == "emailmon") await RenderEmailMonitor();
        }
    }
}
