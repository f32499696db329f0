/*
 * Downloads a new WelriNex executable while a progress sheet shows percent, speed and time left,
 * then checks the file, moves it into place and offers a restart. The field _updateCts holds the
 * running download's cancellation source, so the sheet's Cancel button and other code can stop it.
 * Progress is read on the download path and posted to the UI thread at a limited rate. The second
 * method sends a cleaner change for an appointment to the server, takes the board's new hash,
 * patches the cached job list and repaints it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Data;
using Avalonia.Interactivity;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow
{
    // An error message on one line, for the one-line failure notice.
    private static string Flat(string text) =>
        string.Join(" ", (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Streams the download into a ".part" file beside the staging path. A failure or cancel
    /// deletes that file, so the final path only ever receives a complete file that has passed the
    /// executable check.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadUpdate()
    {
        _updateCts = new System.Threading.CancellationTokenSource();
        // The local copy lets the finally block clear _updateCts only if it still points to this
        // download, so a newer download's source is not wiped.
        var cts = _updateCts;
        var pct = new Avalonia.Controls.TextBlock { Text = "0%", FontSize = 32, FontWeight = Avalonia.Media.FontWeight.Black,
                                                    Foreground = BrushOf("#6D28D9"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var detail = new Avalonia.Controls.TextBlock { Text = "Starting…", FontSize = 13, Foreground = BrushOf("#475569") };
        var track = new Avalonia.Controls.Border { Height = 18, CornerRadius = new Avalonia.CornerRadius(9), Background = BrushOf("#EDE9FE"), ClipToBounds = true };
        var fill = new Avalonia.Controls.Border { Width = 0, Height = 18, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, CornerRadius = new Avalonia.CornerRadius(9),
                                                  Background = new Avalonia.Media.LinearGradientBrush { StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                                                      EndPoint = new Avalonia.RelativePoint(1, 0, Avalonia.RelativeUnit.Relative),
                                                      GradientStops = new Avalonia.Media.GradientStops { new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#7C3AED"), 0), new Avalonia.Media.GradientStop(Avalonia.Media.Color.Parse("#A78BFA"), 1) } } };
        track.Child = fill;
        var cancel = new Avalonia.Controls.Button { Classes = { "quiet" }, Content = new Avalonia.Controls.TextBlock { Text = "Cancel", Foreground = BrushOf("#111827"), FontWeight = Avalonia.Media.FontWeight.SemiBold },
            Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(12, 6),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        // Cancelling makes the pending read or write throw OperationCanceledException, which
        // deletes the part file and closes quietly with no error notice.
        cancel.Click += (_, _) => cts.Cancel();
        ShowSheet(new Avalonia.Controls.StackPanel
        {
            Spacing = 8, Width = 460,
            Children =
            {
                new Avalonia.Controls.TextBlock { Text = "Downloading WelriNex", FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = BrushOf("#6D28D9") },
                new Avalonia.Controls.TextBlock { Text = _updateChannel + (_updateBuilt.Length > 0 ? "   ·   built " + _updateBuilt : ""),
                                       FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"), Children = { track, AtCol(pct, 1) } },
                detail, cancel,
            },
        }, 520, true);

        var finalPath = UpdateStagePath();
        var partial = finalPath + ".part";
        try
        {
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(8) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/" + LocalBuild());
            // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks
            // below instead of being held in memory.
            using var resp = await http.GetAsync(_updateUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cts.Token);
            resp.EnsureSuccessStatusCode();
            // The size falls back to the advertised _updateBytes when the server sends no
            // Content-Length. A total of 0 means unknown, and the sheet then shows a byte count
            // instead of a percent.
            var total = resp.Content.Headers.ContentLength ?? (_updateBytes > 0 ? _updateBytes : 0);
            await using (var net = await resp.Content.ReadAsStreamAsync(cts.Token))
            await using (var fs = new System.IO.FileStream(partial, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
            {
                var buffer = new byte[81920];
                long got = 0; int read;
                var clock = System.Diagnostics.Stopwatch.StartNew();
                long shown = 0;
                while ((read = await net.ReadAsync(buffer, cts.Token)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, read), cts.Token);
                    got += read;
                    // Progress is posted at most once per 80 ms of the stopwatch; chunks arriving
                    // in between are written without a UI update.
                    if (clock.ElapsedMilliseconds - shown < 80) continue;   // ~12 repaints a second
                    shown = clock.ElapsedMilliseconds;
                    {
                        // These are snapshots, so the posted lambda shows the values from when it
                        // was queued even though got keeps growing.
                        var snap = got;
                        // The 0.25 s floor keeps the first readings sane: 1 MB in 0.1 s reports 4
                        // MB/s, not 10 MB/s.
                        var rate = (double)snap / Math.Max(0.25, clock.Elapsed.TotalSeconds);
                        var t = total;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        {
                            // With t = 10 MB and snap = 2.5 MB, frac is 0.25. The sheet shows
                            // "25%", the fill takes a quarter of the track width, and at 1 MB/s it
                            // shows 7.5 s left.
                            var frac = t > 0 ? Math.Min(1.0, (double)snap / t) : 0;
                            pct.Text = t > 0 ? ((int)(frac * 100) + "%") : FmtBytes(snap);
                            fill.Width = Math.Max(0, track.Bounds.Width) * frac;
                            detail.Text = (t > 0 ? FmtBytes(snap) + " of " + FmtBytes(t) : FmtBytes(snap))
                                          + (rate > 0 ? "   " + FmtBytes((long)rate) + "/s" : "")
                                          + (t > 0 && rate > 0 ? "   " + FmtDuration((long)((t - snap) / rate)) + " left" : "");
                        });
                    }
                }
                await fs.FlushAsync(cts.Token);
                // Allows 2048 bytes of slack against the expected size. With a 1,000,000-byte
                // total, 997,000 bytes throws, while 998,500 passes.
                if (total > 0 && got + 2048 < total) throw new System.IO.IOException("The download stopped early.");
                var rateDone = (double)got / Math.Max(0.25, clock.Elapsed.TotalSeconds);
                var totalDone = total > 0 ? total : got;
                // Land on 100% before the confirmation appears, so the fill actually
                // finishes instead of jumping straight from the last streamed chunk to gone.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    fill.Width = Math.Max(0, track.Bounds.Width);
                    pct.Text = "100%";
                    detail.Text = FmtBytes(got) + (rateDone > 0 ? "   " + FmtBytes((long)rateDone) + "/s" : "");
                });
            }
        }
        catch (OperationCanceledException)
        {
            TryDelete(partial);
            return;
        }
        catch (Exception ex)
        {
            TryDelete(partial);
            // If the download was already cancelled, other exceptions are also swallowed, so a
            // cancel never ends in a failure notice.
            if (!cts.IsCancellationRequested)
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowDownloadFailed(Flat(ex.Message)));
            return;
        }
        finally { if (_updateCts == cts) _updateCts = null; }

        // A cancel can land after the last read finished without throwing, so the token is checked
        // again before the file is used.
        if (cts.IsCancellationRequested) { TryDelete(partial); return; }
        // The content is checked before anything replaces the staged file. A non-executable
        // response, such as an error page, is discarded.
        if (!LooksLikeExe(partial))
        {
            TryDelete(partial);
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowDownloadFailed("The file from the server is not a WelriNex program."));
            return;
        }
        try
        {
            // File.Move without overwrite fails when the target exists, so an older staged update
            // is removed first.
            if (System.IO.File.Exists(finalPath)) System.IO.File.Delete(finalPath);
            System.IO.File.Move(partial, finalPath);
        }
        catch (Exception ex)
        {
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowDownloadFailed("Could not save the update: " + Flat(ex.Message)));
            return;
        }
        // The restart offer gets the final path so it can launch the new file.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => ShowRestart(finalPath));
    }

    /// <summary>Adds or removes one cleaner on an appointment through the server, then updates
    /// the matching job card in the list so it shows the new team until the next load.</summary>
    private async System.Threading.Tasks.Task SetJobProvider(
        System.Collections.Generic.List<System.Text.Json.JsonElement> jobs, int appointmentId,
        int providerId, bool remove, Action paint)
    {
        // The assign call runs first. The day read and local patch below run only after it
        // completes.
        await _api.Call("dispatch", new System.Collections.Generic.Dictionary<string, object?> {
            ["op"] = "assign", ["appointment_id"] = appointmentId, ["provider_id"] = providerId,
            ["remove"] = remove });
        // The write moves the day's hash: the board takes the new one, so its watch does not read
        // its own change as another session's and reload, dropping the route already built.
        _dspHash = JsonFields.S(await _api.Call("dispatch", new System.Collections.Generic.Dictionary<string, object?> {
            ["op"] = "day", ["date"] = _listDate }), "hash");
        // Only the first job with a matching id is patched. If none matches, the list is unchanged
        // but still repainted.
        for (int i = 0; i < jobs.Count; i++)
        {
            if (JsonFields.I(jobs[i], "id") != appointmentId) continue;
            var team = DspTeam(jobs[i]).ToList();
            // Removing drops every copy of the id. Adding skips an id already on the team, so a
            // repeated add leaves the team as it was.
            if (remove) team.RemoveAll(x => x == providerId);
            else if (!team.Contains(providerId)) team.Add(providerId);
            // JsonElement is read-only, so the list slot is replaced with the element built by
            // DspWithTeam.
            jobs[i] = DspWithTeam(jobs[i], team);
            break;
        }
        paint();
    }
}
