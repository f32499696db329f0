/*
 * Starts the desktop app with one instance per Windows user. Main sets up crash logging, clears a
 * leftover updater, stores any welrinex: link, may relaunch under the stable exe name, and then
 * claims a named mutex. A launch that loses the mutex signals the running copy's named wake event,
 * falls back to focusing its window by title, and exits. The winner starts a wake-listener thread,
 * registers the welrinex: scheme and runs the Avalonia lifetime. Wakes that arrive before
 * MarkUiReady are latched under WakeGate; later ones are posted to the UI thread, where
 * RaiseOpenWindow brings the window forward and consumes the stored link.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelriNex;

internal static partial class Program
{
    /// <summary>
    /// Every handler appends to this file in the user's temp folder, with a "----" line between
    /// entries, so earlier crashes are kept.
    /// </summary>
    static readonly string CrashPath = Path.Combine(Path.GetTempPath(), "welrinex-crash.txt");

    // Wake line from a second launch, and a latch so the window is only raised once MainWindow
    // is published — never a handle seen mid-construction.
    static System.Threading.EventWaitHandle? _wake;
    // Held for the life of the process: one window per user (ClaimThisUser).
    static Mutex? _one;
    /// <summary>
    /// Marked volatile because the finally block in Main sets it on the main thread, while the wake
    /// thread reads it after each WaitOne returns.
    /// </summary>
    static volatile bool _leave;
    /// <summary>
    /// Both flags are only touched under WakeGate, so a wake cannot slip in between MarkUiReady
    /// setting _uiReady and clearing _pendingRaise.
    /// </summary>
    static bool _uiReady, _pendingRaise;
    static readonly object WakeGate = new();

    [STAThread]
    public static void Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject?.ToString());
        TaskScheduler.UnobservedTaskException += (_, e) => WriteCrash(e.Exception.ToString());
        SweepUpdater();

        // Runs before the relaunch and mutex checks, so the link is on disk even when this process
        // exits early.
        RememberSignupUrl(args);
        // True means a copy under the stable name was started with the same arguments, so this
        // process ends without claiming the mutex.
        if (AdoptStableName(args)) return;
        TreeGuard.Install();

        // With MW_TREE_TEST=1, TreeGuard's self-test runs after Install, prints tree-ok and exits
        // before any instance check or window.
        if (Environment.GetEnvironmentVariable("MW_TREE_TEST") == "1")
        {
            TreeGuard.SelfTest();
            Console.WriteLine("tree-ok");
            return;
        }

        // One window per Windows user, whatever executable did the launching.
        if (!ClaimThisUser())
        {
            PingOpenWindow();
            return;
        }

        try
        {
            // The wake event is created before the UI starts, so a second launch during start-up
            // can already find it; that wake waits in _pendingRaise until MarkUiReady.
            ListenForAnotherLaunch();
            RegisterAppLink();
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            WriteCrash(ex.ToString());
            TellUser(ex);
        }
        finally
        {
            // _leave is set before signalling, so the wake thread returns from WaitOne, sees
            // _leave and exits instead of posting to a finished dispatcher.
            _leave = true;
            try { _wake?.Set(); } catch { }
            _wake?.Dispose();
            // ReleaseMutex throws unless the calling thread owns the mutex, which is why it is
            // wrapped; ownership was taken on this same thread in ClaimThisUser.
            try { _one?.ReleaseMutex(); _one?.Dispose(); } catch { }
        }
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();

    internal static void WriteCrash(string? text)
    {
        // Null text is logged as "unknown". Write failures are swallowed, so a crash handler can
        // never throw from here.
        try { File.AppendAllText(CrashPath, (text ?? "unknown") + Environment.NewLine + "----" + Environment.NewLine, Encoding.UTF8); }
        catch { }
    }

    // Nudge a waiting updater.
    internal static void TellUpdaterReady()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            // TryOpenExisting fails when no process has created this event, and the method then
            // returns without doing anything.
            if (!EventWaitHandle.TryOpenExisting("Local\\WelriNex.UpdateReady", out var ev)) return;
            try { ev.Set(); }
            finally { ev.Dispose(); }
        }
        catch { }
    }

    internal static void MarkUiReady()
    {
        bool raise;
        // The pending flag is read and cleared in the same lock that sets _uiReady. Several early
        // wakes therefore collapse into one raise.
        lock (WakeGate) { _uiReady = true; raise = _pendingRaise; _pendingRaise = false; }
        if (!raise) return;
        try { Dispatcher.UIThread.Post(RaiseOpenWindow); } catch { }
    }

    static void NoteWake() // worker thread
    {
        // Before MarkUiReady, a wake only sets the latch, because posting now could find
        // MainWindow unset or half built.
        lock (WakeGate) { if (!_uiReady) { _pendingRaise = true; return; } }
        try { Dispatcher.UIThread.Post(RaiseOpenWindow); } catch { }
    }

    static void TellUser(Exception ex)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) { Console.Error.WriteLine(ex); return; }
            // Example: "IOException", a blank line, the message, a blank line, then the crash file
            // path.
            var msg = ex.GetType().Name + "\n\n" + ex.Message + "\n\nSaved to " + CrashPath;
            Native.MessageBox(IntPtr.Zero, msg, "WelriNex", 0x10u);
        }
        catch { }
    }

    /// <summary>
    /// Each dispatcher exception is logged and then marked handled, so UI-thread errors go to the
    /// crash file and the app keeps running.
    /// </summary>
    internal static void HookUi() =>
        Dispatcher.UIThread.UnhandledException += (_, e) => { WriteCrash(e.Exception.ToString()); e.Handled = true; };

    // When started under another file name, run from the stable name instead; a newer build
    // under the other name replaces the stable copy first.
    // Adopting is never required: if any of this doesn't work, we just carry on in this process.
    static bool AdoptStableName(string[] args)
    {
        try
        {
            // WelriNex.exe is the Windows build's name; elsewhere the program runs on as it was started.
            if (!OperatingSystem.IsWindows()) return false;
            var cur = Environment.ProcessPath;
            if (string.IsNullOrEmpty(cur) || !File.Exists(cur)) return false;
            // The comparison ignores case, so welrinex.EXE also counts as already running under
            // the stable name.
            if (string.Equals(Path.GetFileName(cur), "WelriNex.exe", StringComparison.OrdinalIgnoreCase)) return false;
            var dir = Path.GetDirectoryName(cur);
            if (string.IsNullOrEmpty(dir)) return false;
            var stable = Path.Combine(dir, "WelriNex.exe");
            if (File.Exists(stable))
            {
                // Catch up to a newer copy that landed under another name.
                var a = FileVersionInfo.GetVersionInfo(cur);
                var b = FileVersionInfo.GetVersionInfo(stable);
                if (((int)a.FileMajorPart, (int)a.FileMinorPart, (int)a.FileBuildPart, (int)a.FilePrivatePart)
                    .CompareTo(((int)b.FileMajorPart, (int)b.FileMinorPart, (int)b.FileBuildPart, (int)b.FilePrivatePart)) > 0)
                    File.Copy(cur, stable, overwrite: true);
            }
            else
            {
                File.Copy(cur, stable, overwrite: true);
            }
            // The arguments are rejoined with JoinArgs, so values containing spaces or quotes
            // reach the stable copy as single arguments.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = stable,
                UseShellExecute = true,
                WorkingDirectory = dir,
                Arguments = JoinArgs(args),
            };
            System.Diagnostics.Process.Start(psi);
            // Returning true makes Main exit. If Copy or Start throws, the catch returns false and
            // this process carries on as the instance.
            return true;
        }
        catch { return false; }
    }

    static void SweepUpdater()
    {
        try
        {
            var cur = Environment.ProcessPath;
            var dir = string.IsNullOrEmpty(cur) ? null : Path.GetDirectoryName(cur);
            if (string.IsNullOrEmpty(dir)) return;
            var upd = Path.Combine(dir, "mw_updater.exe");
            if (!File.Exists(upd)) return;
            new Thread(() =>
            {
                // It tries up to 40 times, 500 ms apart, which is about 20 seconds. The first
                // successful delete ends the loop, and if every try fails the file is left in
                // place.
                for (int i = 0; i < 40; i++)
                {
                    try { File.Delete(upd); break; }
                    catch { Thread.Sleep(500); }
                }
            }) { IsBackground = true, Name = "welrinex-updater-sweep" }.Start();
        }
        catch { }
    }

    // One key for this Windows user — any exe, one shared window.
    static string UserKey()
    {
        var raw = Environment.UserDomainName + "-" + Environment.UserName;
        // Only letters, digits and '-' are kept so the key can be appended to the Local\ object
        // names. For example, domain HOME and user a.user give HOME-auser.
        var sb = new string(raw.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
        // A name with nothing left after filtering falls back to "user", so all such accounts
        // share one key.
        return sb.Length > 0 ? sb : "user";
    }

    static string WakeName() => @"Local\WelriNex.Wake." + UserKey();

    static bool ClaimThisUser()
    {
        try
        {
            // first is true only when this call created the mutex. Otherwise another process holds
            // it, and this handle owns nothing.
            _one = new Mutex(true, @"Local\WelriNex.OneWindow." + UserKey(), out var first);
            if (first) return true;
            try { _one!.Dispose(); } catch { }
            _one = null;
            return false;
        }
        catch (AbandonedMutexException e) { _one = e.Mutex; return true; }
        catch { return true; } // ignore failure -> start anyway, rather than exit silently
    }

    static void PingOpenWindow()
    {
        // Eight tries, 80 ms apart, cover a running copy that holds the mutex but has not yet
        // created the wake event.
        for (int i = 0; i < 8; i++)
        {
            try
            {
                using var h = EventWaitHandle.OpenExisting(WakeName());
                h.Set();
                break;
            }
            catch { Thread.Sleep(80); }
        }
        // This runs even after a successful Set, since the running copy may still be starting and
        // its wake only latched.
        try { FocusOpenWindow(); } catch { }
    }

    static void ListenForAnotherLaunch()
    {
        if (!OperatingSystem.IsWindows()) return;
        // With AutoReset, each Set releases one WaitOne, so repeated launches give repeated wakes.
        // Sets that arrive while the thread is not waiting collapse into one.
        _wake = new EventWaitHandle(false, EventResetMode.AutoReset, WakeName());
        new Thread(() =>
        {
            while (_wake.WaitOne())
            {
                if (_leave) return;
                NoteWake();
            }
        }) { IsBackground = true, Name = "welrinex-wake" }.Start();
    }

    static string SignupUrlPath() =>
        Path.Combine(Path.GetTempPath(), "welrinex-signup-" + UserKey() + ".url");

    // Keep the callback link before anything else.
    // Windows may start a second process instead of waking this one — the URL is handed to the running copy.
    static void RememberSignupUrl(string[] args)
    {
        // Only the first welrinex: argument is kept. A later launch overwrites the file, so the
        // newest link wins.
        var link = args.FirstOrDefault(a => a.StartsWith("welrinex:", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrWhiteSpace(link)) return;
        try { File.WriteAllText(SignupUrlPath(), link.Trim()); }
        catch { }
    }

    internal static void TakeSignupUrl()
    {
        try
        {
            var path = SignupUrlPath();
            if (!File.Exists(path)) return;
            var link = File.ReadAllText(path).Trim();
            // The file is deleted before Accept, so each link is handed over once even if Accept
            // throws.
            try { File.Delete(path); } catch { }
            if (link.StartsWith("welrinex:", StringComparison.OrdinalIgnoreCase))
                SignupReturn.Accept(link);
        }
        catch { }
    }

    /// <summary>
    /// An argument with a space or quote is wrapped in quotes, with inner quotes escaped. For
    /// example, a b becomes "a b", and say "hi" becomes "say \"hi\"".
    /// </summary>
    static string JoinArgs(string[] args) => string.Join(" ", args.Select(a =>
        a.Contains(' ') || a.Contains('"') ? "\"" + a.Replace("\"", "\\\"") + "\"" : a));

    static void RegisterAppLink()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe)) return;
            // Keys under HKCU\Software\Classes register the scheme for this user only. The empty
            // URL Protocol value marks it as a URL handler, and the quoted %1 passes the whole
            // link as one argument. The keys are rewritten on every start, so they point at the
            // current exe path.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\welrinex");
            k?.SetValue("", "URL:WelriNex");
            k?.SetValue("URL Protocol", "");
            using var cmd = k?.CreateSubKey(@"shell\open\command");
            cmd?.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        catch { }
    }

    static void RaiseOpenWindow()
    {
        // Nothing happens when there is no desktop lifetime or MainWindow is not yet a MainWindow.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime d || d.MainWindow is not MainWindow w)
            return;
        w.BringForward();
        // Each raise also collects a stored link, which is how a welrinex: link from a second
        // launch reaches this process.
        TakeSignupUrl();
    }

    // Last resort if the running copy has not answered yet: find its window by title and bring it forward.
    static void FocusOpenWindow()
    {
        if (!OperatingSystem.IsWindows()) return;
        var me = Environment.ProcessId;
        // EnumWindows stops as soon as the callback returns false, so only the first matching
        // window is restored and focused.
        Native.EnumWindows((h, _) =>
        {
            Native.GetWindowThreadProcessId(h, out var pid);
            // Skips this process's own windows and hidden ones; only a visible window whose title
            // starts with WelriNex qualifies.
            if (pid == me || !Native.IsWindowVisible(h)) return true;
            var sb = new StringBuilder(512);
            // Windows with an empty title are skipped; titles are read into a 512-character
            // buffer.
            if (Native.GetWindowText(h, sb, sb.Capacity) < 1) return true;
            if (!sb.ToString().StartsWith("WelriNex", StringComparison.OrdinalIgnoreCase)) return true;
            // 9 restores a minimized window before SetForegroundWindow brings it to the front.
            Native.ShowWindow(h, 9);
            Native.SetForegroundWindow(h);
            return false;
        }, IntPtr.Zero);
    }

    static class Native
    {
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumProc lpEnumFunc, nint lParam);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(nint hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(nint hWnd, int nCmdShow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern int MessageBox(nint hWnd, string text, string caption, uint type);
        [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(nint hWnd);
        internal delegate bool EnumProc(nint hWnd, nint lParam);
    }
}
