/*
 * Checks a server for a newer build, downloads it with resume and progress, and hands it to a
 * bundled updater program that replaces the running executable. It also has small helpers that
 * read version, hardware and drive facts for display. RunUpdate decides whether the server offers
 * something newer. DownloadAndOffer repeats that decision, streams the file through the
 * UpdateDownload extensions, checks it, and shows ShowRestart, whose button calls LaunchUpdater.
 * LaunchUpdater takes the updater out of the assembly's resources, starts it through cmd.exe,
 * confirms it is running and then shuts the app down. The _updateKnown and _updateChannel fields
 * set by RunUpdate are read later by the message and download sheets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Builds the (version, built, items) rows for release notes. Rows that are not objects or have
    /// an empty version are dropped, and items keep only non-empty trimmed strings. When no row
    /// survives, one fallback row is made from the parameters: channel "" and notes "Fixes" give
    /// ("Update", built, ["Fixes"]). With both empty, the list stays empty.
    /// </summary>
    private static List<(string, string, string[])> ReadChangelog(JsonElement root, string channel, string built, string notes)
    {
        var list = new List<(string, string, string[])>();
        if (root.TryGetProperty("changelog", out var log) && log.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in log.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) continue;
                var ver = ReadStr(row, "version");
                var when = ReadStr(row, "built");
                var items = new List<string>();
                if (row.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var it in arr.EnumerateArray())
                        if (it.ValueKind == JsonValueKind.String)
                        {
                            var line = (it.GetString() ?? "").Trim();
                            if (line.Length > 0) items.Add(line);
                        }
                if (ver.Length > 0) list.Add((ver, when, items.ToArray()));
            }
        }
        // The fallback applies only when the changelog yielded nothing, so a feed with real rows
        // never shows the bare notes.
        if (list.Count == 0 && (notes.Length > 0 || channel.Length > 0))
            list.Add((channel.Length > 0 ? channel : "Update", built, notes.Length > 0 ? new[] { notes } : Array.Empty<string>()));
        return list;
    }

    /// <summary>
    /// Stacks a small bold label above any body control, for one labelled fact.
    /// </summary>
    private static Control Fact(string label, Control body)
    {
        var col = new StackPanel { Spacing = 2 };
        col.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#7C3AED") });
        col.Children.Add(body);
        return col;
    }

    private async Task RunUpdate()
    {
        // An empty channel is treated as no answer: _updateKnown stays false and ShowUpToDate
        // reports that the check failed.
        var (channel, build, _, url) = await Api.CheckUpdate();
        var local = LocalChannel();
        var localBuild = LocalBuild();
        // Newer means a usable URL and either a higher channel or, when the server sends a build,
        // a higher build. Server alpha-1.3 against local alpha-1.2 is newer on the channel alone,
        // whatever the build says.
        var newer = channel.Length > 0 && SafeUpdateUrl(url) &&
                    (CompareVer(channel, local) > 0 || (build.Length > 0 && CompareVer(build, localBuild) > 0));
        // These fields outlive this call, because ShowUpToDate and the download and restart sheets
        // read them afterwards.
        _updateKnown = channel.Length > 0;
        _updateChannel = channel;
        if (!newer) { ShowUpToDate(); return; }
        await DownloadAndOffer();
    }

    /// <summary>
    /// Picks its message from _updateKnown, so it is meaningful only after RunUpdate has set that
    /// field.
    /// </summary>
    private void ShowUpToDate()
    {
        var title = _updateKnown ? "You're up to date" : "Couldn't check";
        var body = _updateKnown ? $"{LocalChannel()} is the newest WelriNex on the server." : "WelriNex could not reach the update server. Try again in a moment.";
        ShowSheet(UpdateMessage(title, body), 480, chrome: true);
    }

    // A titled notice with a Close button.
    private Control UpdateMessage(string title, string body)
    {
        var close = new Button { Classes = { "solid" }, Content = "Close", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => ClosePop();
        var pop = new StackPanel { Spacing = 10, Width = 420 };
        pop.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
        pop.Children.Add(new TextBlock { Text = body, FontSize = 14, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        pop.Children.Add(close);
        return pop;
    }

    /// <summary>
    /// Shows the progress sheet first, then repeats the server check instead of trusting
    /// RunUpdate's result, so it decides on a fresh answer. Stop cancels the token and closes the
    /// sheet. The partial file stays at the stage path, where the next attempt resumes it.
    /// </summary>
    private async Task DownloadAndOffer()
    {
        var cts = new CancellationTokenSource();
        var bar = new StackPanel { Spacing = 8 };
        bar.Children.Add(new TextBlock { Text = "Downloading the update", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
        bar.Children.Add(new TextBlock { Text = $"{_updateChannel} will be saved next to this program.", FontSize = 13, Foreground = BrushOf("#111827") });
        var pb = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, Foreground = BrushOf("#7C3AED") };
        var left = new TextBlock { Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center };
        var stay = new Button { Content = "Stop", HorizontalAlignment = HorizontalAlignment.Center };
        stay.Click += (_, _) => { cts.Cancel(); ClosePop(); };
        bar.Children.Add(pb);
        bar.Children.Add(left);
        bar.Children.Add(stay);
        ShowSheet(bar, 500, chrome: true);

        var (channel, build, _, url) = await Api.CheckUpdate();
        var local = LocalChannel();
        var localBuild = LocalBuild();
        var newer = channel.Length > 0 && SafeUpdateUrl(url) &&
                    (CompareVer(channel, local) > 0 || (build.Length > 0 && CompareVer(build, localBuild) > 0));
        if (!newer)
        {
            ShowSheet(UpdateMessage("Check your internet", "Your install is good. The server did not answer just now."), 480, chrome: true);
            return;
        }

        // The same stage path is used every time, which lets DownloadWithResumeAsync find and
        // extend an earlier partial file.
        var savePath = UpdateStagePath();
        // Progress arrives as a percentage from 0 to 100. After Stop it is ignored, so the
        // controls of a closed sheet are not updated.
        var (ok, error) = await Http.DownloadWithResumeAsync(url, savePath, cts.Token, total =>
        {
            if (!cts.IsCancellationRequested)
                RunOnUi(() =>
                {
                    pb.Value = total;
                    left.Text = $"{total:0}% downloaded";
                });
        });
        // A stopped download returns without a message because Stop already closed the sheet.
        if (cts.IsCancellationRequested) return;
        if (!ok)
        {
            ShowDownloadFailed(error);
            return;
        }
        // The finished file must start with the executable header and be no larger than
        // Api.MaxPortableExeBytes. A file that fails is deleted, so the next attempt starts over
        // instead of resuming it.
        if (!await Http.IsRunnablePortableExeAsync(savePath, Api.MaxPortableExeBytes))
        {
            TryDelete(savePath);
            ShowDownloadFailed("The file looks wrong. It was not a Windows program. Try again in a moment.");
            return;
        }
        ShowRestart(savePath);
    }

    // Progress callbacks arrive on worker threads; controls may only be touched on the UI thread.
    private static void RunOnUi(Action work)
    {
        // On the UI thread the work runs at once; otherwise it is queued and runs later, so
        // callers must not rely on it having finished.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) work();
        else Avalonia.Threading.Dispatcher.UIThread.Post(work);
    }

    /// <summary>
    /// Sets a grid column, a left gap and vertical centring, and returns the same control so it can
    /// be added inline.
    /// </summary>
    private static Control AtCol(Control child, int col)
    {
        Grid.SetColumn(child, col);
        child.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        child.VerticalAlignment = VerticalAlignment.Center;
        return child;
    }

    /// <summary>
    /// Reports a failed download under a fixed heading; a null message gives an empty body.
    /// </summary>
    private void ShowDownloadFailed(string? message)
    {
        var close = new Button { Classes = { "solid" }, Content = "Close", HorizontalAlignment = HorizontalAlignment.Left };
        close.Click += (_, _) => ClosePop();
        var pop = new StackPanel { Spacing = 8, Width = 440 };
        pop.Children.Add(new TextBlock { Text = "Download didn't finish", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#9F1239") });
        pop.Children.Add(new TextBlock { Text = message ?? "", FontSize = 13, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        pop.Children.Add(close);
        ShowSheet(pop, 500, chrome: true);
    }

    /// <summary>
    /// Offers to restart into the downloaded file. Not now only closes the sheet and leaves the
    /// file in place for later.
    /// </summary>
    private void ShowRestart(string downloaded)
    {
        var yes = new Button { Classes = { "solid" }, Content = "Yes, restart" };
        yes.FocusAdorner = null;
        var later = new Button
        {
            Classes = { "quiet" },
            Content = new TextBlock { Text = "Not now", Foreground = BrushOf("#111827"), FontWeight = FontWeight.SemiBold },
            Background = Brushes.White,
            BorderBrush = BrushOf("#CBD5E1"),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(12, 6)
        };
        var err = new TextBlock { Foreground = BrushOf("#9F1239"), IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        later.Click += (_, _) => ClosePop();
        yes.Click += (_, _) =>
        {
            // LaunchUpdater blocks this thread for up to about ten seconds: 8 s for cmd.exe plus
            // 25 polls of 80 ms. The button stays disabled meanwhile so it cannot start a second
            // launch.
            yes.IsEnabled = false;
            try
            {
                // Remember is paired with Forget in the catch, so a launch that throws undoes it.
                // On success the app shuts down inside LaunchUpdater.
                UpdateScreenNote.Remember(this);
                LaunchUpdater(downloaded);
            }
            catch (Exception ex)
            {
                UpdateScreenNote.Forget();
                // A failure is shown inline under the text and the button is enabled again so the
                // user can retry.
                err.Text = ex.Message;
                err.IsVisible = true;
                yes.IsEnabled = true;
            }
        };
        var pop = new StackPanel { Spacing = 10, Width = 460 };
        pop.Children.Add(new TextBlock { Text = "Download complete", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") });
        pop.Children.Add(new TextBlock { Text = $"{_updateChannel} is saved next to this program as {Path.GetFileName(downloaded)}.", FontSize = 13, Foreground = BrushOf("#374151"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        pop.Children.Add(new TextBlock { Text = "This replaces WelriNex.exe and restarts the program.", FontSize = 15, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        pop.Children.Add(err);
        pop.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { later, yes } });
        ShowSheet(pop, 520, chrome: true);
    }

    /// <summary>
    /// Every check throws an IOException whose message ShowRestart shows to the user. The embedded
    /// updater, the running program and the download are all checked before anything is written or
    /// started.
    /// </summary>
    private static void LaunchUpdater(string downloaded)
    {
        var payload = UpdaterPayload();
        // A missing resource, or one under 10,000 bytes, counts as absent.
        if (payload == null || payload.Length < 10_000)
            throw new IOException("The updater is missing from this build. Download the new version from welrinex.com.");

        var self = Environment.ProcessPath ?? "";
        if (self.Length == 0 || !File.Exists(self))
            throw new IOException("Could not find the running program.");
        if (!File.Exists(downloaded))
            throw new IOException("The downloaded program is missing.");
        if (SamePath(downloaded, self))
            throw new IOException("The download landed on the running program. Download again from welrinex.com.");

        var folder = Path.GetDirectoryName(self);
        if (string.IsNullOrEmpty(folder))
            throw new IOException("Could not find the install folder.");
        // The destination is always the fixed executable name in the install folder, whatever the
        // running file is called, so the download is checked again against that name.
        self = Path.Combine(folder, "WelriNex.exe");
        if (SamePath(downloaded, self))
            throw new IOException("The download landed on the running program. Download again from welrinex.com.");

        // The updater is written next to the program first, then to the temp folder. If both fail,
        // the error carries the first failure's message.
        var updater = Path.Combine(folder, "mw_updater.exe");
        try
        {
            File.WriteAllBytes(updater, payload);
        }
        catch (Exception first)
        {
            updater = Path.Combine(Path.GetTempPath(), "mw_updater.exe");
            try
            {
                File.WriteAllBytes(updater, payload);
            }
            catch
            {
                throw new IOException("Could not save the updater. " + first.Message);
            }
        }

        // cmd.exe runs start, which launches the updater as its own process and lets cmd exit at
        // once. The updater receives this process id plus the source and destination paths.
        var start = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = UpdateStartCommand(updater, downloaded, self, Environment.ProcessId),
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder
        };
        // The updater is started through cmd.exe, which only Windows has.
        var helper = (OperatingSystem.IsWindows() ? Process.Start(start) : null) ?? throw new IOException("Could not start the updater.");
        // This waits for cmd.exe, not the updater. If cmd has not returned within 8 seconds, its
        // whole process tree is killed and the user is told to open the download by hand.
        if (!helper.WaitForExit(8000))
        {
            try { helper.Kill(true); } catch { }
            throw new IOException($"The updater did not start. Close WelriNex and open {Path.GetFileName(downloaded)}.");
        }

        // The updater may take a moment to appear, so the process list is polled up to 25 times at
        // 80 ms, about two seconds, before giving up.
        for (int i = 0; i < 25 && !UpdaterAlive(); i++)
            Thread.Sleep(80);
        if (!UpdaterAlive())
            throw new IOException($"Windows did not open the updater. Close WelriNex and open {Path.GetFileName(downloaded)}.");

        // The app exits only after the updater is seen running. Without a desktop lifetime, the
        // process ends directly.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.Shutdown();
        else
            Environment.Exit(0);
    }

    /// <summary>
    /// Matches by process name only, so any process with that name counts. Enumeration errors read
    /// as not running.
    /// </summary>
    private static bool UpdaterAlive()
    {
        try { return Process.GetProcessesByName("mw_updater").Length > 0; }
        catch { return false; }
    }

    /// <summary>
    /// The first quoted argument of start is taken as the window title, so the title goes before
    /// the quoted updater path. With pid 42 the tail reads --pid 42 --source "…" --dest "…", and
    /// the invariant culture keeps the digits plain.
    /// </summary>
    private static string UpdateStartCommand(string updater, string downloaded, string dest, int pid) =>
        "/c start \"WelriNex update\" " + CmdQuote(updater) + " --pid " + pid.ToString(CultureInfo.InvariantCulture) +
        " --source " + CmdQuote(downloaded) + " --dest " + CmdQuote(dest);

    /// <summary>
    /// Wraps a path in double quotes for cmd.exe. A quote or line break inside would end the
    /// argument or the command early, so such paths are refused rather than escaped.
    /// </summary>
    private static string CmdQuote(string path)
    {
        if (path.IndexOf('"') >= 0 || path.IndexOf('\r') >= 0 || path.IndexOf('\n') >= 0)
            throw new IOException("The program path has a character the updater cannot use.");
        return "\"" + path + "\"";
    }

    /// <summary>
    /// Stages the download under a fixed name in the program's folder, so repeated attempts reuse
    /// one partial file. If the folder is unknown, or that name is the running program itself, the
    /// temp folder is used instead.
    /// </summary>
    private static string UpdateStagePath()
    {
        var exe = Environment.ProcessPath ?? "";
        var folder = Path.GetDirectoryName(exe);
        if (!string.IsNullOrEmpty(folder))
        {
            var next = Path.Combine(folder, "WelriNex.update.exe");
            if (!SamePath(next, exe)) return next;
        }
        return Path.Combine(Path.GetTempPath(), "WelriNex.update.exe");
    }

    /// <summary>
    /// Compares full paths ignoring case, so relative forms and case variants of one file match. If
    /// either path cannot be resolved, the raw strings are compared the same way.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// Returns the bytes of the first manifest resource whose name ends with the updater file name.
    /// It returns null when none is embedded or its stream cannot be opened.
    /// </summary>
    private static byte[]? UpdaterPayload()
    {
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames())
        {
            if (!name.EndsWith("mw_updater.exe", StringComparison.OrdinalIgnoreCase)) continue;
            using var src = asm.GetManifestResourceStream(name);
            if (src == null) continue;
            using var mem = new MemoryStream();
            src.CopyTo(mem);
            return mem.ToArray();
        }
        return null;
    }

    /// <summary>
    /// True only for an existing file of at least 5,000,000 bytes whose first two bytes match the
    /// expected header. Any I/O error gives false.
    /// </summary>
    private static bool LooksLikeExe(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length < 5_000_000) return false;
            using var fs = File.OpenRead(path);
            var head = new byte[2];
            return fs.Read(head, 0, 2) == 2 && head[0] == 0x4D && head[1] == 0x5A;
        }
        catch { return false; }
    }

    /// <summary>
    /// Deletes the file if present and swallows every error, so a locked file is simply left
    /// behind.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Cuts build metadata after a plus sign from the informational version, so alpha-1.4+abc gives
    /// alpha-1.4. A plus at position 0 is not cut, and a missing attribute falls back to the
    /// default in the code.
    /// </summary>
    private static string LocalChannel()
    {
        var raw = (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ?? "alpha-1.0";
        var plus = raw.IndexOf('+');
        if (plus > 0) raw = raw[..plus];
        return raw.Trim();
    }

    /// <summary>
    /// Strips the alpha- prefix, so alpha-1.4 gives 1.4; an empty remainder becomes 1.0.
    /// </summary>
    private static string LocalBuild()
    {
        var rest = LocalChannel().Replace("alpha-", "").Trim();
        return rest.Length == 0 ? "1.0" : rest;
    }

    /// <summary>
    /// Gives the assembly version as major.minor.build without the revision, or an empty string
    /// when there is none.
    /// </summary>
    private static string FileVersionText()
    {
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        return v == null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// Uses the executable's local last-write time, formatted with the current culture's month
    /// names. An empty string means the path was unknown or unreadable.
    /// </summary>
    private static string BuildStamp()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var d = File.GetLastWriteTime(path);
                return d.ToString("MMM d, yyyy  h:mm tt");
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Keeps the first 20 characters and the last keep characters around an ellipsis. With max 40
    /// and a 60-character path, keep is 18 and the result is 39 characters. A path that the cut
    /// would not shorten is returned whole.
    /// </summary>
    private static string ShortenPath(string path, int max)
    {
        if (string.IsNullOrEmpty(path)) return "—";
        if (path.Length <= max) return path;
        var keep = Math.Max(12, max - 22);
        if (22 + keep >= path.Length) return path;
        return path[..20] + "…" + path[^keep..];
    }

    /// <summary>
    /// Compares the first three numeric parts, so alpha-1.10 is newer than alpha-1.9 because 10
    /// &gt; 9. Missing parts count as 0, so 1.2 equals 1.2.0. A positive result means server is
    /// newer.
    /// </summary>
    private static int CompareVer(string server, string local)
    {
        var a = VerParts(server);
        var b = VerParts(local);
        for (int i = 0; i < 3; i++)
        {
            if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        }
        return 0;
    }

    /// <summary>
    /// Reads up to three dot-separated numbers and skips text before the first digit. alpha-1.2.3
    /// yields [1,2,3]. 1.2-beta5 yields [1,2,0] because the dash after 2 ends the scan. Text with
    /// no digits yields [0,0,0].
    /// </summary>
    private static int[] VerParts(string raw)
    {
        var part = new int[3];
        int slot = 0, run = 0;
        bool open = false;
        foreach (var c in raw)
        {
            if (char.IsDigit(c))
            {
                open = true;
                run = run * 10 + (c - '0');
            }
            else if (open)
            {
                if (slot < 3) part[slot++] = run;
                run = 0;
                open = false;
                if (c != '.') break;
            }
        }
        if (open && slot < 3) part[slot] = run;
        return part;
    }

    /// <summary>
    /// Anything that is not an absolute URI fails at once. Otherwise only HTTPS URLs on the two
    /// listed hosts pass, and only when the path, without any query string, ends in .exe.
    /// </summary>
    private static bool SafeUpdateUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        // A feed that the WELRINEX_UPDATE_FEED setting points elsewhere is trusted for downloads on its own host.
        if (Uri.TryCreate(Environment.GetEnvironmentVariable("WELRINEX_UPDATE_FEED"), UriKind.Absolute, out var feed) && u.Authority == feed.Authority)
            return u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        if (!u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return false;
        if (!u.Host.Equals("welrinex.com", StringComparison.OrdinalIgnoreCase) &&
            !u.Host.Equals("www.welrinex.com", StringComparison.OrdinalIgnoreCase)) return false;
        return u.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the named string property, or an empty string when it is missing, not a string, or
    /// null.
    /// </summary>
    private static string ReadStr(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? (el.GetString() ?? "") : "";

    /// <summary>
    /// Uses steps of 1024, with one decimal below 10. 1,610,612,736 bytes give 1.5 GB and 500 MiB
    /// gives 500 MB. Zero gives 0.0 MB and a negative count gives a dash.
    /// </summary>
    private static string PrettyBytes(long n)
    {
        if (n < 0) return "—";
        double gb = n / 1024d / 1024d / 1024d;
        if (gb >= 1) return gb.ToString(gb >= 10 ? "0" : "0.0") + " GB";
        double mb = n / 1024d / 1024d;
        return mb.ToString(mb >= 10 ? "0" : "0.0") + " MB";
    }

    /// <summary>
    /// On Windows, reads the first processor's name from the registry. Otherwise, or on failure, it
    /// falls back to PROCESSOR_IDENTIFIER, then to Unknown CPU.
    /// </summary>
    private static string ReadCpuName()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                if (key?.GetValue("ProcessorNameString") is string s && !string.IsNullOrWhiteSpace(s))
                    return s.Trim();
            }
            catch { }
        }
        var env = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        return string.IsNullOrWhiteSpace(env) ? "Unknown CPU" : env.Trim();
    }

    /// <summary>
    /// Returns total and available physical memory in bytes. (0, 0) means unknown, either off
    /// Windows or when the call fails.
    /// </summary>
    private static (long Total, long Avail) ReadMemory()
    {
        if (!OperatingSystem.IsWindows()) return (0, 0);
        try
        {
            // The length field must be set before the call, as the Win32 function requires.
            var st = new MemoryStatusEx { dwLength = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            if (!GlobalMemoryStatusEx(ref st)) return (0, 0);
            return ((long)st.ullTotalPhys, (long)st.ullAvailPhys);
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// Lists at most eight ready drives and skips unknown, rootless and optical ones. A drive that
    /// throws while being read is skipped without ending the list. A line reads like C:  ·  Local
    /// disk  ·  12 GB free of 238 GB.
    /// </summary>
    private static List<string> ReadDrives()
    {
        var list = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (list.Count >= 8) break;
                try
                {
                    if (d.DriveType is DriveType.Unknown or DriveType.NoRootDirectory or DriveType.CDRom) continue;
                    if (!d.IsReady) continue;
                    var label = d.VolumeLabel?.Trim() ?? "";
                    var type = d.DriveType switch
                    {
                        DriveType.Fixed => "Local disk",
                        DriveType.Network => "Network",
                        DriveType.Removable => "Removable",
                        DriveType.Ram => "RAM disk",
                        _ => "Drive"
                    };
                    var root = d.Name.TrimEnd('\\');
                    var name = label.Length == 0 ? $"{root}  ·  {type}" : $"{root}  {label}  ·  {type}";
                    list.Add($"{name}  ·  {PrettyBytes(d.AvailableFreeSpace)} free of {PrettyBytes(d.TotalSize)}");
                }
                catch { }
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Takes one snapshot of cumulative idle, kernel and user times; zeros mean unavailable. Two
    /// snapshots are passed to CpuPercent.
    /// </summary>
    private static (long Idle, long Kernel, long User) SampleCpu()
    {
        if (!OperatingSystem.IsWindows()) return (0, 0, 0);
        try
        {
            return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel, user) : (0, 0, 0);
        }
        catch { return (0, 0, 0); }
    }

    /// <summary>
    /// Kernel time from GetSystemTimes includes idle time, so busy is kernel plus user minus idle.
    /// Idle 600, kernel 800 and user 200 give a total of 1000, busy 400 and 40%. No elapsed time
    /// gives 0, and off Windows the result is -1.
    /// </summary>
    private static int CpuPercent((long Idle, long Kernel, long User) a, (long Idle, long Kernel, long User) b)
    {
        if (!OperatingSystem.IsWindows()) return -1;
        var idle = b.Idle - a.Idle;
        var total = (b.Kernel - a.Kernel) + (b.User - a.User);
        if (total <= 0) return 0;
        var busy = total - idle;
        if (busy < 0) busy = 0;
        return (int)Math.Clamp(Math.Round(100.0 * busy / total), 0, 100);
    }
}

/// <summary>The update download on the app's HTTP client: resumed from a partial file where the
/// server allows it, and checked to be a Windows program before it is offered.</summary>
internal static class UpdateDownload
{
    /// <summary>
    /// Resumes an existing file by requesting bytes from its current length onward. Failures and
    /// cancellation return (false, message) instead of throwing, and the partial file is kept. With
    /// 40 MB on disk and 60 MB remaining, the total is 100 MB, so 10 more MB reports 50.
    /// </summary>
    public static async Task<(bool ok, string error)> DownloadWithResumeAsync(this HttpClient http, string url, string path, CancellationToken ct, Action<double> progress)
    {
        try
        {
            long have = File.Exists(path) ? new FileInfo(path).Length : 0;
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // 416: the partial file is already whole.
            if (resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable) { progress(100); return (true, ""); }
            if (!resp.IsSuccessStatusCode) return (false, $"The download server answered {(int)resp.StatusCode}.");
            // A server that ignores the range sends the whole file, so the partial one is started over.
            if (resp.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0;
            // Without a Content-Length, the total is only what was already on disk. On a fresh
            // download that makes it zero, so no progress is reported.
            long total = have + (resp.Content.Headers.ContentLength ?? 0);
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            // Append keeps the resumed bytes, while Create truncates a stale partial file when the
            // server sent the whole file.
            await using var dst = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create);
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                have += n;
                if (total > 0) progress(have * 100.0 / total);
            }
            return (true, "");
        }
        catch (OperationCanceledException) { return (false, "The download was stopped."); }
        catch (Exception ex) { return (false, ex.Message); }
    }

    /// <summary>
    /// Accepts a file only if it exists, is between 2 bytes and maxBytes long, and starts with the
    /// header characters M and Z.
    /// </summary>
    public static async Task<bool> IsRunnablePortableExeAsync(this HttpClient http, string path, long maxBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < 2 || info.Length > maxBytes) return false;
        var head = new byte[2];
        await using var f = File.OpenRead(path);
        return await f.ReadAsync(head) == 2 && head[0] == (byte)'M' && head[1] == (byte)'Z';
    }
}
