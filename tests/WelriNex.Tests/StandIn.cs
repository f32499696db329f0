using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WelriNexServer;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(WelriNex.Tests.TestApp))]

namespace WelriNex.Tests;

/// <summary>The app under Avalonia.Headless: its own App, no display.</summary>
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

/// <summary>Tests that point the process-wide WELRINEX_API setting at a server run one at a time.</summary>
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection { }

/// <summary>The stand-in server from stubs/, in this process on a free port, with a fresh store
/// from its seed; WELRINEX_API points at it until disposed.</summary>
public sealed class StandIn : IDisposable
{
    readonly HttpListener _listener;
    public Store Store { get; }

    public StandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var server = new Server(Store);
        _listener = server.Start(port);
        _ = server.Serve(_listener);
        Environment.SetEnvironmentVariable("WELRINEX_API", $"http://127.0.0.1:{port}/");
        // The dashboard's radar and map strip look the office ZIP up off the UI thread and then post
        // to it; answered here, the lookup ends within the test. Left on an outside geocoder it could
        // land while the next test's headless session is being set up, and break that test.
        Environment.SetEnvironmentVariable("WELRINEX_GEOCODER", $"http://127.0.0.1:{port}/geo");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELRINEX_API", null);
        Environment.SetEnvironmentVariable("WELRINEX_GEOCODER", null);
        _listener.Close();
    }
}

/// <summary>Driving a window as a person would: find a control by what it shows, type, click, wait.</summary>
public static class Ui
{
    /// <summary>Runs act under a user culture built from the invariant one (so it needs no culture
    /// data) and changed by set; the culture before is put back.</summary>
    public static void InCulture(Action<System.Globalization.NumberFormatInfo> set, Action act)
    {
        var was = System.Globalization.CultureInfo.CurrentCulture;
        var culture = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
        set(culture.NumberFormat);
        System.Globalization.CultureInfo.CurrentCulture = culture;
        try { act(); }
        finally { System.Globalization.CultureInfo.CurrentCulture = was; }
    }

    /// <summary>A decimal comma and a dot between thousands, as de-DE writes numbers.</summary>
    public static void DecimalComma(System.Globalization.NumberFormatInfo n) { n.NumberDecimalSeparator = ","; n.NumberGroupSeparator = "."; }

    /// <summary>A file a test waits for: its folder made, an old copy gone (a fresh machine has neither).</summary>
    public static void Fresh(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Delete(path);
    }

    public static T Find<T>(ILogical root, Func<T, bool> match) where T : class, ILogical =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(match)
        ?? throw new Xunit.Sdk.XunitException($"No {typeof(T).Name} found on screen.");

    public static bool Shows(ILogical root, string text) =>
        root.GetLogicalDescendants().Any(c => c switch
        {
            Avalonia.Controls.TextBlock t => t.Text?.Contains(text) == true,
            Avalonia.Controls.ContentControl cc => cc.Content is string s && s.Contains(text),
            _ => false,
        });

    public static void Click(Avalonia.Controls.Button b) =>
        b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    public static Avalonia.Controls.Button Button(ILogical root, string text) =>
        Find<Avalonia.Controls.Button>(root, b => b.Content is string s && s == text);

    /// <summary>Opens the main window and signs in with the given password, as a person would.</summary>
    public static MainWindow SignIn(string password = "clean-2026")
    {
        PlainFonts();
        var w = new MainWindow();
        w.Show();
        Find<Avalonia.Controls.TextBox>(w, t => t.Watermark as string == "Company code").Text = "sparkle";
        Find<Avalonia.Controls.TextBox>(w, t => t.Watermark as string == "Username").Text = "office";
        Find<Avalonia.Controls.TextBox>(w, t => t.Watermark as string == "Password").Text = password;
        Click(Button(w, "Sign in"));
        return w;
    }

    /// <summary>Signs in and waits for the office (the dashboard) to show.</summary>
    public static async Task<MainWindow> Office()
    {
        var w = SignIn();
        // The dashboard's first paint lands after the shell; a screen opened before it is painted over.
        await Until(() => Shows(w, "Log out") && Shows(w, "Your executive overview"), "the office after sign-in");
        return w;
    }

    /// <summary>Runs the UI thread until the condition holds, or fails after the timeout.</summary>
    public static async Task Until(Func<bool> condition, string what, int ms = 15000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new Xunit.Sdk.XunitException("Timed out waiting for: " + what);
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>A rail button: it shows an icon and a label, and the label is also its tooltip.</summary>
    public static Avalonia.Controls.Button Rail(ILogical root, string label) =>
        Find<Avalonia.Controls.Button>(root, b => Avalonia.Controls.ToolTip.GetTip(b) as string == label && b.Classes.Contains("rail"));

    /// <summary>A button on screen (hidden panels hold buttons of the same name) that shows this text:
    /// plain text, or a text beside its icon.</summary>
    public static bool Says(Avalonia.Controls.Button b, string text) => b.IsEffectivelyVisible
        && (b.Content is string s ? s == text : b.Content is ILogical l && l.GetSelfAndLogicalDescendants().OfType<Avalonia.Controls.TextBlock>().Any(t => t.Text == text));

    public static Avalonia.Controls.Button Btn(ILogical root, string text) => Find<Avalonia.Controls.Button>(root, b => Says(b, text));

    /// <summary>A text box on screen by its watermark.</summary>
    public static Avalonia.Controls.TextBox Box(ILogical root, string watermark) =>
        Find<Avalonia.Controls.TextBox>(root, t => t.IsEffectivelyVisible && t.Watermark as string == watermark);

    public static bool HasBtn(ILogical root, string text) => root.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().Any(b => Says(b, text));

    /// <summary>The question the app asks in its own small window, answered by the button's label.</summary>
    public static async Task Answer(Avalonia.Controls.Window w, string label)
    {
        await Wait(w, () => w.OwnedWindows.Count > 0, "the question window");
        var dlg = w.OwnedWindows[^1];
        Click(Btn(dlg, label));
        await Wait(w, () => !w.OwnedWindows.Contains(dlg), "the question window to close");
    }

    /// <summary>The press, with a browser on PATH that notes the address it is handed; that address, once handed.</summary>
    public static async Task<string> BrowserAddress(Action press, string what)
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var seen = Path.Combine(bin, "url");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {seen}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            press();
            await Until(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0, what);
            return File.ReadAllText(seen).Trim();
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    /// <summary>Until, and on a time-out what the window shows, to tell why.</summary>
    public static async Task Wait(ILogical w, Func<bool> condition, string what, int ms = 15000)
    {
        try { await Until(condition, what, ms); }
        catch (Xunit.Sdk.XunitException e)
        {
            throw new Xunit.Sdk.XunitException(e.Message + " — on screen: " + string.Join(" | ", w.GetLogicalDescendants().OfType<Avalonia.Controls.TextBlock>()
                .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Take(80)));
        }
    }

    /// <summary>A list may be drawn again as a reload lands, leaving a row found a moment ago off screen:
    /// until what the row opens shows, each row drawn on screen is pressed once.</summary>
    public static Task PressUntil(ILogical w, Func<Avalonia.Controls.Control?> row, Func<bool> opened, string what)
    {
        Avalonia.Controls.Control? pressed = null;
        return Wait(w, () =>
        {
            if (opened()) return true;
            if (row() is { } r && r != pressed && Avalonia.Controls.TopLevel.GetTopLevel(r) != null) { Press(r); pressed = r; }
            return false;
        }, what);
    }

    /// <summary>A left-button press on a control that is clicked by its PointerPressed (list rows, cards).</summary>
    public static void Press(Avalonia.Controls.Control c)
    {
        var top = Avalonia.Controls.TopLevel.GetTopLevel(c) ?? throw new Xunit.Sdk.XunitException("The control is not on screen.");
        var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), Avalonia.Input.PointerType.Mouse, true);
        var props = new Avalonia.Input.PointerPointProperties(Avalonia.Input.RawInputModifiers.LeftMouseButton, Avalonia.Input.PointerUpdateKind.LeftButtonPressed);
        c.RaiseEvent(new Avalonia.Input.PointerPressedEventArgs(c, pointer, top, new Point(1, 1), 0, props, Avalonia.Input.KeyModifiers.None, 1));
    }

    /// <summary>A left click through the window's own pointer input at the control's middle, hit-tested
    /// as a person's click is: a layer over the window takes it instead.</summary>
    public static void Tap(Avalonia.Controls.Window w, Avalonia.Controls.Control c)
    {
        // Presses are hit-tested on the last drawn frame: draw the current one first.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w) ?? throw new Xunit.Sdk.XunitException("Not on screen.");
        w.MouseDown(p, Avalonia.Input.MouseButton.Left);
        w.MouseUp(p, Avalonia.Input.MouseButton.Left);
    }

    /// <summary>The window still takes a person's clicks after a card or sheet: the rail's Clients,
    /// pressed through the pointer, opens the clients board.</summary>
    public static async Task StillTakesClicks(MainWindow w)
    {
        // The press must reach the rail button itself: the board may already be on screen.
        var rail = Rail(w, "Clients");
        bool reached = false;
        rail.Click += (_, _) => reached = true;
        Tap(w, rail);
        Assert.True(reached, "A layer over the window took the press on the rail.");
        await Wait(w, () => Shows(w, "Showing 1"), "the clients board after a press on the rail");
    }

    /// <summary>Headless drawing cannot make glyphs from the app's own font files (avares://, the icon
    /// font), so a layout pass over them throws (a popup or a window that opens runs one at once);
    /// from this call on, a control given such a font gets the default font instead.</summary>
    public static void PlainFonts()
    {
        if (_plainFonts) return;
        _plainFonts = true;
        Avalonia.Controls.TextBlock.FontFamilyProperty.Changed.AddClassHandler<Avalonia.Controls.TextBlock>((t, e) => { if (t.FontFamily?.Key != null) t.FontFamily = Avalonia.Media.FontFamily.Default; });
        Avalonia.Controls.Primitives.TemplatedControl.FontFamilyProperty.Changed.AddClassHandler<Avalonia.Controls.Primitives.TemplatedControl>((c, e) => { if (c.FontFamily?.Key != null) c.FontFamily = Avalonia.Media.FontFamily.Default; });
    }

    static bool _plainFonts;
}
