/*
 * Builds two forms of the server information page inside the window's `_host` panel.
 * `RenderSysmonBoard` builds every control of the live board up front and hands them to a
 * `MaintenanceActions` object. It puts the page into `_host`, then starts a two-second
 * `DispatcherTimer` whose ticks go to that object's refresh handler. `RenderSysmonLive` instead
 * makes one "sysmon" API call and shows a fixed list of key/value lines, with a Refresh button
 * that runs the method again. Both methods return at once when `_host` is null and call
 * `Mark("sysmon")` first, and the board resets the shared `_sysTimer` and `_coreHist` fields on
 * every render.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    internal async Task RenderSysmonBoard()
    {
        if (_host == null) return;
        Mark("sysmon");
        // The navigation token is read before any await, so `actions` keeps the value from the
        // moment this board was built.
        var token = _navToken;
        // Stops any timer left by an earlier render before a new one is made; otherwise the old
        // timer would keep firing into the old board's `actions` alongside the new one. On the
        // first render the field is null and nothing happens.
        _sysTimer?.Stop();
        // The shared history is emptied so the new board starts with nothing from a previous
        // render.
        _coreHist.Clear();
        var sysTs = new TextBlock { Text = "", FontSize = 10, Foreground = BrushOf("#94a3b8") };
        var sysStressMsg = new TextBlock { FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#be123c"), VerticalAlignment = VerticalAlignment.Center };
        var loadText = new TextBlock { Text = "—", FontFamily = Mono, FontSize = 14, FontWeight = FontWeight.Black };
        var Load1Text = new TextBlock { Text = "—", FontSize = 9, Foreground = BrushOf("#64748b") };
        var Load5Text = new TextBlock { Text = "—", FontSize = 9, Foreground = BrushOf("#64748b") };
        var Load15Text = new TextBlock { Text = "—", FontSize = 9, Foreground = BrushOf("#64748b") };
        // Each load window gets its own meter; the same instance is both given to `actions` and
        // placed in its `MeterRow` below, so updates from `actions` show in the visible row.
        var Load1Bar = MeterHost();
        var Load5Bar = MeterHost();
        var Load15Bar = MeterHost();
        var hint = new TextBlock { Text = "Load = average runnable processes. Compared to CPU cores (bar = load ÷ cores). Under ~1.0 per core = fine · ~1–2× cores = busy · over 2× cores = overloaded.", FontSize = 9, Foreground = BrushOf("#64748b"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var memText = new TextBlock { Text = "—", FontFamily = Mono, FontSize = 14, FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap };
        var memBar = MeterHost();
        var diskText = new TextBlock { Text = "—", FontFamily = Mono, FontSize = 14, FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap };
        var diskBar = MeterHost();
        var phpText = new TextBlock { Text = "—", FontFamily = Mono, FontSize = 14, FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap };
        var notes = new TextBlock { FontSize = 10, Foreground = BrushOf("#b45309"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var netLine = new TextBlock { Text = "Net —", FontFamily = Mono, FontSize = 10, Foreground = BrushOf("#64748b") };
        var cores = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var procBody = new StackPanel();
        var infoHost = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // The board's live state and its actions are held by MaintenanceActions (MainWindow.SysmonMaintenance.cs, MainWindow.SysmonBackupHandlers.cs).
        var actions = new MaintenanceActions
        {
            Owner = this, token = token, ts = sysTs, stressMsg = sysStressMsg, loadText = loadText,
            Load1Text = Load1Text, Load1Bar = Load1Bar, Load5Text = Load5Text, Load5Bar = Load5Bar,
            Load15Text = Load15Text, Load15Bar = Load15Bar, hint = hint, memText = memText, memBar = memBar,
            diskText = diskText, diskBar = diskBar, phpText = phpText, notes = notes, netLine = netLine,
            cores = cores, procBody = procBody, infoHost = infoHost,
        };
        var stressBtn = MiniBtn("STRESS 5s", "#be123c", "#881337", Brushes.White, async () =>
        {
            await actions.RunStress();
        });
        Button? bakBtn = null;
        bakBtn = MiniBtn("Backup", "#065f46", "#34d399", BrushOf("#d1fae5"), async () => await actions.OpenBackupPopup());
        // Stored on `actions` after creation, so the object that runs the backup popup holds a
        // reference to this button.
        actions.bakBtn = bakBtn;
        var btnRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        btnRow.Children.Add(bakBtn);
        // These two handlers are `MainWindow` methods passed in directly rather than routed
        // through `actions` like the other buttons.
        btnRow.Children.Add(MiniBtn("Restore zip", "#92400e", "#f59e0b", BrushOf("#fef3c7"), OpenBackupDesk));
        btnRow.Children.Add(MiniBtn("Restore latest quick", "#b45309", "#fbbf24", BrushOf("#fffbeb"), ConfirmRestoreQuick));
        btnRow.Children.Add(MiniBtn("SQL mon", "#6d28d9", "#5b21b6", Brushes.White, async () =>
        {
            await actions.OpenSqlMonitor();
        }));
        btnRow.Children.Add(MiniBtn("Email mon", "#0369a1", "#075985", Brushes.White, async () => { await actions.OpenEmailMonitor(); }));
        btnRow.Children.Add(MiniBtn("SMS Monitor", "#ca8a04", "#854d0e", Brushes.Black, async () => { await actions.OpenSms(); }));
        btnRow.Children.Add(LinkBtn("Settings", async () => { await actions.OpenSettings(); }));
        var loadCard = CreateLabeledSection("System load (1 / 5 / 15 min)", new StackPanel
        {
            Children =
            {
                loadText,
                MeterRow("1 min", Load1Text, Load1Bar),
                MeterRow("5 min", Load5Text, Load5Bar),
                MeterRow("15 min", Load15Text, Load15Bar),
                hint
            }
        });
        var monCard = new StackPanel();
        var liveRow = new WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = "Live · every 2s · ", FontSize = 10, Foreground = BrushOf("#94a3b8"), VerticalAlignment = VerticalAlignment.Center },
                sysTs,
                stressBtn,
                sysStressMsg
            }
        };
        // Puts the live row in the Auto-width second column, so it sits to the right of the
        // "Performance monitor" label, which stays in column 0 by default.
        Grid.SetColumn(liveRow, 1);
        monCard.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                SiLabel("Performance monitor"),
                liveRow
            }
        });
        monCard.Children.Add(new WrapPanel
        {
            Children =
            {
                loadCard,
                CreateLabeledSection("Memory", new StackPanel { Children = { memText, memBar } }),
                CreateLabeledSection("Disk (app path)", new StackPanel { Children = { diskText, diskBar } }),
                CreateLabeledSection("PHP memory", phpText)
            }
        });
        var statusRow = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // These chips are a fixed legend; the thresholds in their text are not used by any code in
        // this method.
        statusRow.Children.Add(Chip("Healthy", "load under ~0.7× cores. Server has spare capacity.", "#d1fae5", "#065f46"));
        statusRow.Children.Add(Chip("Busy", "about 1× cores. Fine for short spikes; watch if 15-min stays high.", "#fef3c7", "#92400e"));
        statusRow.Children.Add(Chip("Overloaded", "over ~2× cores. Pages slow; check cron, backups, runaway PHP.", "#ffe4e6", "#9f1239"));
        monCard.Children.Add(statusRow);
        var monBorder = SiCard(monCard);
        var sys = new StackPanel();
        // Places the network line in the right-hand Auto column, opposite the "CPU cores (live)"
        // label.
        Grid.SetColumn(netLine, 1);
        sys.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                SiLabel("CPU cores (live)"),
                netLine
            }
        });
        sys.Children.Add(cores);
        sys.Children.Add(notes);
        sys.Children.Add(procBody);
        sys.Children.Add(new TextBlock { Text = "Rates are since the last 2s sample. Disk is process I/O. Socks ≈ open network sockets. Sort is always high → low.", FontSize = 10, Foreground = BrushOf("#94a3b8"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
        var sysBorder = SiCard(sys);
        var shell = new Border { Background = BrushOf("#f0ecf9"), Padding = new Thickness(12) };
        var sv = new ScrollViewer();
        var pageStack = new StackPanel { Spacing = 10 };
        var titleGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = "Server Information", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a") },
                        new TextBlock { Text = "Super Admin only · Live host diagnostics", FontSize = 11, Foreground = BrushOf("#64748b") }
                    }
                }
            }
        };
        titleGrid.Children.Add(btnRow);
        // The button row goes in column 1 to the right of the title stack, which stays in column
        // 0.
        Grid.SetColumn(btnRow, 1);
        pageStack.Children.Add(titleGrid);
        pageStack.Children.Add(monBorder);
        pageStack.Children.Add(sysBorder);
        pageStack.Children.Add(infoHost);
        sv.Content = pageStack;
        shell.Child = sv;
        // Clearing first means the board replaces whatever page the host showed before, rather
        // than stacking under it.
        _host.Children.Clear();
        _host.Children.Add(shell);
        // This placeholder stays until the first refresh writes real load figures.
        loadText.Text = "Loading…";
        // The timer is created only after the page is attached. Each tick goes to
        // `actions.OnRefreshTick`, matching the "every 2s" label in the live row.
        _sysTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _sysTimer.Tick += actions.OnRefreshTick;
        _sysTimer.Start();
        // The first refresh is awaited here, so the board fills at once instead of waiting two
        // seconds for the first tick. `FetchSystemInfo` is then started through `Guard` and its
        // task discarded, so this method returns without waiting for it.
        await actions.RefreshSystemInfo();
        _ = Guard(actions.FetchSystemInfo);
    }

    /// <summary>
    /// The live view fetches once per call; each refresh rebuilds the page from a new API response.
    /// </summary>
    internal async Task RenderSysmonLive()
    {
        if (_host == null) return;
        Mark("sysmon");
        System.Text.Json.JsonElement js;
        try
        {
            js = await _api.Call("sysmon");
        }
        catch (Exception ex) { ShowFail("System mon", ex); return; }
        // Checked again because the host may have become null while the API call was awaited.
        if (_host == null) return;
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = JoinKeyValue("PHP", JsonFields.S(js, "php")), FontSize = 14, FontWeight = FontWeight.SemiBold });
        body.Children.Add(new TextBlock { Text = JoinKeyValue("Server time", JsonFields.S(js, "time")), FontSize = 14 });
        body.Children.Add(new TextBlock { Text = JoinKeyValue("Database", JsonFields.S(js, "db")), FontSize = 14 });
        // The two fields are joined as text; for example, disk_free "12" and disk_total "50" give
        // "12 GB of 50 GB".
        body.Children.Add(new TextBlock { Text = JoinKeyValue("Disk free", JsonFields.S(js, "disk_free") + " GB of " + JsonFields.S(js, "disk_total") + " GB"), FontSize = 14 });
        body.Children.Add(new TextBlock { Text = JoinKeyValue("Unread mail", JsonFields.S(js, "mail_unread")), FontSize = 14 });
        body.Children.Add(new TextBlock { Text = JoinKeyValue("Texts today", JsonFields.S(js, "sms_day")), FontSize = 14 });
        body.Children.Add(new TextBlock { Text = "Process lists and stress tests stay on the web System mon page. This view is the office health the desktop API can see.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        _host.Children.Clear();
        // The Refresh button is given this method itself, so pressing it repeats the API call and
        // rebuilds the whole page.
        _host.Children.Add(DeskShell("Server Information", "System mon", DeskGhost("Refresh", RenderSysmonLive), DeskCard(new Border { Padding = new Thickness(12), Child = body })));
    }
}
