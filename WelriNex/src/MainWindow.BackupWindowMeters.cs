using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;


// ── Backup ─────────────────────────────────────────────────────────────────
// A dedicated window that shows the current step, a percentage and a live log,
// reports "done", "error" or "stopped", and offers a Download button once the
// zip exists.
public partial class MainWindow : Window
{
    private Window EnsureBakWindow(string title)
    {
        // Only one backup window exists. A later call reuses it and just swaps the title, through
        // the title TextBlock kept in Tag.
        if (_bakWin is not null)
        {
            if (_bakWin.Tag is TextBlock t) t.Text = title;
            return _bakWin;
        }

        var titleTb = new TextBlock
        {
            Text = title, Foreground = BrushOf("#4ade80"), FontWeight = FontWeight.Black,
            FontSize = 13, FontFamily = Mono
        };
        _bakCur = new TextBlock
        {
            Text = "Ready.", Foreground = BrushOf("#bbf7d0"),
            FontFamily = Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap
        };
        _bakFill = new Border { Height = 10, Background = BrushOf("#16a34a"), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _bakPct  = new TextBlock { Text = "0%", Foreground = BrushOf("#4ade80"), FontFamily = Mono, FontSize = 11 };
        _bakLog  = new StackPanel { Spacing = 1 };
        _bakDone = new StackPanel { Spacing = 4 };

        var stop = new Button
        {
            Content = "Stop", Background = BrushOf("#450a0a"), Foreground = BrushOf("#fecaca"),
            BorderBrush = BrushOf("#f87171"), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 3)
        };
        var xButton = new Button
        {
            Content = "×", Background = BrushOf("#052e16"), Foreground = BrushOf("#86efac"),
            BorderBrush = BrushOf("#22c55e"), BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 2)
        };
        stop.Click += async (_, _) => StopBackup();

        // The title fills the stretching first column, which keeps Stop and × pressed to the right
        // edge.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(titleTb);
        Grid.SetColumn(stop, 1); Grid.SetColumn(xButton, 2);
        stop.Margin = new Thickness(0,0,6,0);
        top.Children.Add(stop);
        top.Children.Add(xButton);

        var win = new Window
        {
            Width = 860, Height = 640, Title = "Backup",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = BrushOf("#111827"),
            Content = new Border
            {
                Background = Brushes.Black, BorderBrush = BrushOf("#22c55e"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
                Child = new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        top, _bakCur,
                        new Border { Height = 10, Background = BrushOf("#052e16"), BorderBrush = BrushOf("#166534"),
                                     BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                                     ClipToBounds = true, Child = _bakFill },
                        _bakPct,
                        _bakDone,
                        new Border { Background = BrushOf("#020617"), Padding = new Thickness(8),
                                     Child = new ScrollViewer { Content = _bakLog, Height = 360 } }
                    }
                }
            },
            Tag = titleTb
        };
        xButton.Click += async (_, _) => { StopBackup(); win.Close(); };
        // Any close of this window also stops the backup, including a close by the title bar. The
        // × button therefore reaches StopBackup both directly and through this handler.
        // A closed window cannot be shown again, so the next backup makes a new one.
        win.Closing += (_, _) => { StopBackup(); _bakWin = null; Status("Backup window closed — the backup was stopped."); };
        _bakWin = win;
        return win;
    }

    // Stops the export: the poll loop ends on the token bump, and backup_stop's reply paints the final state.
    private void StopBackup()
    {
        _bakToken++;
        _ = Guard(async () => PaintBackup(await _api.Call("backup_stop", null)));
    }

    // A note on the footer's one status chip.
    private void Status(string text) => Foot("status", text);

    private void PaintBackup(System.Text.Json.JsonElement s)
    {
        // Updates that arrive before the window's controls exist are ignored.
        if (_bakCur is null || _bakLog is null || _bakDone is null) return;

        // The core's own step name; the state when there is none.
        var phase = JsonFields.S(s, "current");
        // The state is only a fallback here. A step name that is empty in both leaves the previous
        // text on screen.
        if (phase.Length == 0) phase = JsonFields.S(s, "state");
        if (phase.Length > 0) _bakCur.Text = phase;

        var pct = JsonFields.D(s, "pct");
        // When the fractional reading of "pct" gives zero or less but the integer reading is
        // positive, the integer value is used instead.
        if (pct <= 0 && JsonFields.I(s, "pct") > 0) pct = JsonFields.I(s, "pct");
        SetBakBar(pct);

        if (s.TryGetProperty("log", out var log) && log.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            var lines = log.EnumerateArray().ToList();
            // Once the log has been trimmed, `_bakSeen` points past its end; start over.
            if (lines.Count < _bakSeen) { _bakSeen = 0; _bakLog.Children.Clear(); }
            for (var i = _bakSeen; i < lines.Count; i++)
            {
                var l = lines[i];
                _bakLog.Children.Add(new TextBlock
                {
                    Text = $"[{JsonFields.S(l, "t")}] {JsonFields.S(l, "m")}",
                    Foreground = BrushOf("#86efac"), FontFamily = Mono, FontSize = 11, TextWrapping = TextWrapping.Wrap
                });
            }
            _bakSeen = lines.Count;
        }

        var st = JsonFields.S(s, "state");
        // The result area is rebuilt from scratch on every update, so the Download button is
        // created again on each paint while the state stays "done".
        _bakDone.Children.Clear();
        if (st == "done")
        {
            var zip = JsonFields.S(s, "zip");
            _bakDone.Children.Add(new TextBlock
            {
                Text = $"Ready · {(JsonFields.S(s,"mb").Length > 0 ? JsonFields.S(s,"mb") : "?")} MB",
                Foreground = BrushOf("#86efac"), FontFamily = Mono
            });
            if (zip.Length > 0)
                _bakDone.Children.Add(DeskBtn($"Download {zip}", "#166534", async () =>
                {
                    var info = await _api.Call("backup_download", new Dictionary<string, object?> { ["file"] = zip });
                    var url = JsonFields.S(info, "url");
                    // No sidecar here to fall back on: an empty link is reported, as the backup list's Download does (MainWindow.SysmonBackupHandlers.cs).
                    if (url.Length == 0) throw new InvalidOperationException("No download link.");
                    OpenBrowser(url);
                }));
        }
        else if (st == "error") _bakDone.Children.Add(new TextBlock
        { Text = "Backup failed. Check the log.", Foreground = BrushOf("#fca5a5"), FontFamily = Mono });
        else if (st == "stopped") _bakDone.Children.Add(new TextBlock
        { Text = "Stopped. Partial files were deleted.", Foreground = BrushOf("#fde68a"), FontFamily = Mono });
    }

    private void SetBakBar(double pct)
    {
        if (_bakFill is null || _bakPct is null) return;
        pct = Math.Clamp(pct, 0, 100);
        _bakPct.Text = $"{pct:0}%";
        // At 100% the fill is 780 units wide, so 50% gives 390. The clamp above keeps it inside
        // the track and turns values below 0 into 0%.
        _bakFill.Width = 780 * (pct / 100.0);
    }

    private static Task OpenWeb(string url) { OpenBrowser(url); return Task.CompletedTask; }

    // One row of a popup menu: closes the popup, then runs the work guarded.
    private Button BakOpt(string label, Func<Task> work)
    {
        var btn = new Button
        {
            // Dark ink: the menu opens on the light popup card (OpenPopup).
            Content = label, Background = Brushes.Transparent, Foreground = BrushOf("#065F46"),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(0), Padding = new Thickness(10, 8),
            FontWeight = FontWeight.Black, FontSize = 12
        };
        // The popup closes before the work starts, so it is gone even while the work is still
        // running.
        btn.Click += (_, _) => { ClosePop(); Guard(work); };
        return btn;
    }

    private static TextBlock SiLabel(string text) =>
        new TextBlock { Text = text.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b") };

    private static Border SiCard(Control child) =>
        new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#6b7280"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 8), Child = child
        };

    private static Control Chip(string title, string body, string bg, string fg) =>
        new Border
        {
            Background = BrushOf(bg), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6),
            Margin = new Thickness(0, 0, 6, 6), MaxWidth = 280,
            Child = new TextBlock
            {
                Text = title + " — " + body, FontSize = 10, FontWeight = FontWeight.Bold,
                Foreground = BrushOf(fg), TextWrapping = TextWrapping.Wrap
            }
        };

    // A thin track whose child border is the filled part; see SetMeter.
    private static Border MeterHost() =>
        new Border
        {
            Height = 9, Background = BrushOf("#e2e8f0"), CornerRadius = new CornerRadius(9),
            ClipToBounds = true, Margin = new Thickness(0, 2, 0, 2),
            Child = new Border
            {
                Height = 9, Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
                Background = BrushOf("#7c3aed"), CornerRadius = new CornerRadius(9)
            }
        };

    private static void SetMeter(Border host, double pct)
    {
        pct = Math.Clamp(pct, 0, 100);
        if (host.Child is Border fill)
        {
            // The fill never drops below 4 units, so an idle meter still shows a sliver. At 100%
            // it is 220 units, so 80% gives 176.
            fill.Width = Math.Max(4, 220 * (pct / 100.0));
            // At 90% or more the colour is red, from 75% it is amber, and below that purple.
            fill.Background = BrushOf(pct >= 90 ? "#dc2626" : pct >= 75 ? "#d97706" : "#7c3aed");
        }
    }

    // Load average against the core count: 2 per core fills the meter.
    private static void FillLoad(TextBlock label, Border host, double val, double cores)
    {
        // With no cores known, the load per core counts as 0, which shows as "ok". A load of 2 per
        // core fills the meter (×50). For example, a load of 3.0 on 4 cores is 0.75 per core, a
        // 37.5% meter and "busy".
        var perCore = cores <= 0 ? 0 : val / cores;
        SetMeter(host, Math.Min(100, perCore * 50));
        var level = perCore < 0.7 ? "ok" : perCore < 1.2 ? "busy" : perCore < 2 ? "high" : "critical";
        label.Text = $"{val:0.00} ({Math.Round(perCore * 100)}% of cores · {level})";
    }

    private static StackPanel MeterRow(string name, TextBlock value, Border bar)
    {
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new TextBlock { Text = name, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748b") });
        Grid.SetColumn(value, 1);
        head.Children.Add(value);
        var row = new StackPanel();
        row.Children.Add(head);
        row.Children.Add(bar);
        return row;
    }

    // One CPU core: its current percentage and a small history graph.
    private static Control CoreTile(string id, double pct, List<double> hist)
    {
        var line = new Avalonia.Controls.Shapes.Polyline { Stroke = BrushOf("#38bdf8"), StrokeThickness = 1.5 };
        const double width = 150;
        var height = CalSlot;
        for (var i = 0; i < hist.Count; i++)
        {
            // Points are spread evenly across the 150-unit width. A single sample sits at x = 0,
            // and an empty history draws no line.
            var x = hist.Count == 1 ? 0 : (double)i / (hist.Count - 1) * width;
            // The y axis is flipped so 0% sits at the bottom of the chart and 100% at the top.
            var y = height - Math.Clamp(hist[i], 0, 100) / 100 * height;
            line.Points.Add(new Point(x, y));
        }
        var chart = new Canvas { Width = width, Height = height, Background = BrushOf("#020617") };
        chart.Children.Add(line);

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new TextBlock { Text = $"CPU {id}", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#cbd5e1") });
        head.Children.Add(InCol(new TextBlock { Text = $"{pct:0}%", FontSize = 12, FontWeight = FontWeight.Black, Foreground = Brushes.White }, 1));

        return new Border
        {
            Width = 168, Margin = new Thickness(0, 8, 8, 0), Background = BrushOf("#0f172a"),
            BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 4),
            Child = new StackPanel { Children = { head, chart } }
        };
    }

    private static Control InCol(Control c, int col)
    {
        // The control itself is returned so the column can be set inline inside a Children
        // initializer.
        Grid.SetColumn(c, col);
        return c;
    }

    // A titled list of label/value rows; an empty value shows as a dash.
    private static Control Facts(string title, IEnumerable<(string, string)> rows)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(SiLabel(title));
        foreach (var (label, value) in rows)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
            row.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = BrushOf("#64748b") });
            var valueTb = new TextBlock
            {
                Text = value.Length > 0 ? value : "—", FontSize = 12, FontFamily = Mono,
                TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(valueTb, 1);
            row.Children.Add(valueTb);
            panel.Children.Add(row);
        }
        return panel;
    }

    private static Control Facts(string title, params (string, string)[] rows) => Facts(title, (IEnumerable<(string, string)>)rows);

    private Button MiniBtn(string label, string bg, string border, IBrush fg, Func<Task> work)
    {
        var btn = new Button
        {
            Content = label, Background = BrushOf(bg), Foreground = fg, BorderBrush = BrushOf(border),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4),
            Margin = new Thickness(0, 0, 6, 6), MinHeight = 0, FontSize = 10, FontWeight = FontWeight.SemiBold
        };
        btn.Click += (_, _) => { Guard(work); };
        return btn;
    }

    private Button LinkBtn(string label, Func<Task> work)
    {
        var btn = new Button
        {
            Content = label, Background = Brushes.Transparent, Foreground = BrushOf("#6d28d9"),
            BorderThickness = new Thickness(0), Padding = new Thickness(6, 4),
            Margin = new Thickness(0, 0, 6, 6), FontSize = 11, FontWeight = FontWeight.SemiBold
        };
        btn.Click += (_, _) => { Guard(work); };
        return btn;
    }

    private static string FmtBytes(double b)
    {
        // The steps are 1024-based, so 1536 shows as "1.5 KB". All three thresholds fit in an int,
        // and the GB branch divides as a double.
        if (b < 1024) return $"{Math.Round(b)} B";
        if (b < 1024 * 1024) return $"{b / 1024:0.0} KB";
        if (b < 1024 * 1024 * 1024) return $"{b / (1024 * 1024):0.0} MB";
        return $"{b / (1024.0 * 1024 * 1024):0.00} GB";
    }

    private static string FmtRate(double n)
    {
        if (n < 1024) return $"{Math.Round(n)} B/s";
        if (n < 1024 * 1024) return $"{n / 1024:0.0} KB/s";
        // MB/s is the largest unit, so 3 GiB/s reads "3072.00 MB/s".
        return $"{n / (1024 * 1024):0.00} MB/s";
    }

    private static string FmtUptime(double sec)
    {
        // Fractional seconds and leftover seconds are dropped, so anything under a minute shows
        // "0m". For example, 90061 s gives "1d 1h 1m".
        var total = (int)sec;
        var days  = total / 86400;
        var hours = total % 86400 / 3600;
        // Taking the rest of the hour gives the minutes past the hour, not total minutes.
        var mins  = total % 3600 / 60;
        if (days > 0) return $"{days}d {hours}h {mins}m";
        if (hours > 0) return $"{hours}h {mins}m";
        return $"{mins}m";
    }

    // Screens that live under the "More" menu rather than the main rail.
    private static bool MoreScreen(string name) => name is
        "bookings" or "payments" or "settings" or "checklists" or "workorders" or "collections" or
        "competition" or "estimates" or "giftcards" or "marketing" or "help" or "reports" or
        "reviews" or "website" or "payroll" or "sms" or "staff" or "budget";
}
