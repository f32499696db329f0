using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;

namespace WelriNex;

/// Dispatch page: layout and interaction for one day's jobs, cleaners and routes.
public partial class MainWindow : Window
{
    async Task RenderDispatch()
    {
        var state = new BoardState { Owner = this };
        if (_host == null) return;
        StopDispatchWatch();
        Mark("dispatch");
        // Captured before the await and compared after it, so a load that finishes after the user
        // has navigated elsewhere is dropped instead of overwriting the newer page.
        state.token = _navToken;
        ShowBusyPage("dispatch");                    // busy card for the load wait

        state.day = _listDate.Length > 0 ? _listDate : _today;
        JsonElement dm;
        try
        {
            dm = await _api.CallSlow("dispatch",
                new Dictionary<string, object?> { ["op"] = "day", ["date"] = state.day });
        }
        catch (Exception ex)
        {
            // Errors from a load the user has already left are swallowed rather than shown over
            // another page.
            if (state.token == _navToken) ShowFail("Dispatch", ex);
            return;
        }
        if (state.token != _navToken || _host == null) return;

        // The date from the server wins when it is non-empty; otherwise the requested day is kept.
        state.day = JsonFields.S(dm, "date").Length > 0 ? JsonFields.S(dm, "date") : state.day;
        _listDate = state.day;
        _dspHash = JsonFields.S(dm, "hash");
        // The cached route, steps and print data belong to the previous day, so they are reset
        // before anything reads them.
        _dspRouted = false;
        _dspSteps = new();
        _dspPrint = default;

        // Each element is cloned so it stays usable independently of the parsed response. A
        // missing or non-array field yields an empty list.
        state.jobs = dm.TryGetProperty("jobs", out var jp) && jp.ValueKind == JsonValueKind.Array
            ? jp.EnumerateArray().Select(x => x.Clone()).ToList() : new();
        state.cleaners = dm.TryGetProperty("cleaners", out var cp) && cp.ValueKind == JsonValueKind.Array
            ? cp.EnumerateArray().Select(x => x.Clone()).ToList() : new();

        // ---- thin progress strip inside the builder ----
        state.prog = new Border
        {
            Height = 14, CornerRadius = new CornerRadius(6),
            Background = BrushOf("#E2E8F0"),
            BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
            ClipToBounds = true, IsVisible = false,
            Margin = new Thickness(0, 0, 0, 8)
        };
        state.progFill = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Left, Background = BrushOf("#7C3AED") };
        state.prog.Child = state.progFill;
        state.progLbl = new TextBlock { Text = "Building…", FontSize = 12, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#334155"), IsVisible = false, Margin = new Thickness(8, 0, 0, 0) };

        var hint = new TextBlock { Text = "Drag a cleaner onto a job to assign them. When done assigning, click Build routes.",
            FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#5B21B6"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

        state.chips = new WrapPanel { Orientation = Orientation.Horizontal };
        state.jobsHost = new StackPanel { Spacing = 8 };
        state.legs = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
        state.map = new DispatchMap { ClipToBounds = true };
        _dspMapView = state.map;

        state.RenderJobs(true);

        // depart box first so chips can drag-reassign onto it
        state.depart = DspDepartBox();
        state.depart.SelectionChanged += state.OnDepartChanged;

        // ---- builder bar: date nav + Build + Print + Email ----
        state.bar = new WrapPanel { Orientation = Orientation.Horizontal };
        state.AddChip(new TextBlock { Text = "Dispatch", FontSize = 20, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center });

        state.AddChip(DspSquare("‹", state.ShiftDayBackAsync));
        // If the day string cannot be parsed, the picker falls back to today. The handler is
        // attached after SelectedDate is set, so this initial value does not trigger OnDatePicked.
        state.picked = new CalendarDatePicker { SelectedDate = DateTime.TryParse(state.day, out var pd) ? pd : DateTime.Today, Width = 158, Watermark = "" };
        state.dateLock = false;
        state.picked.SelectedDateChanged += state.OnDatePicked;
        state.AddChip(state.picked);
        state.AddChip(DspSquare("›", state.ShiftDayForwardAsync));

        var departRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        departRow.Children.Add(new TextBlock { Text = "DEPART", FontSize = 10, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center });
        departRow.Children.Add(state.depart);
        state.AddChip(departRow);

        state.AddChip(DspAction("Build routes", "#6D28D9", "#4C1D95", Brushes.White, state.RefreshAsync));
        state.AddChip(DspAction("Print", "#FFFFFF", "#1E293B", BrushOf("#0F172A"), state.PrintRoute));
        state.AddChip(DspAction("Email route", "#047857", "#064E3B", Brushes.White, state.EmailRoute));

        // ---- map column: header, map card, legend ----
        var mapCol = new StackPanel();
        mapCol.Children.Add(new TextBlock { Text = "ROUTE MAP", FontSize = 12, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 4) });
        // The height is the larger of 460 and 70% of the window. For example, a 900-high window
        // gives 630.
        var mapCard = new Border { Height = Math.Max(460, Bounds.Height * 0.7), MinHeight = 420, Background = Brushes.White,
            BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Child = state.map
        };
        mapCol.Children.Add(mapCard);
        mapCol.Children.Add(state.legs);

        var jobsCol = new DockPanel { LastChildFill = true };
        var jobsHdr = new TextBlock { Text = "JOBS", FontSize = 12, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(jobsHdr, Dock.Top);
        jobsCol.Children.Add(jobsHdr);
        // This is capped at the map card's height, so a long job list scrolls instead of
        // stretching past the map.
        jobsCol.Children.Add(new ScrollViewer { Content = state.jobsHost, MaxHeight = mapCard.Height, VerticalAlignment = VerticalAlignment.Top });
        // Two equal columns with a 16-pixel gutter. jobsCol stays in column 0 by default.
        var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        mainGrid.Children.Add(jobsCol);
        Grid.SetColumn(mapCol, 2);
        mainGrid.Children.Add(mapCol);

        var route = new StackPanel();
        var progRow = new StackPanel { Orientation = Orientation.Horizontal };
        progRow.Children.Add(state.prog);
        state.prog.Width = 280;
        progRow.Children.Add(state.progLbl);
        route.Children.Add(state.bar);
        route.Children.Add(progRow);
        // The board's status line (MainWindow.ColdScriptDispatchBoard.cs) tells the route e-mail step; it leaves the last page first.
        (status.Parent as Panel)?.Children.Remove(status);
        status.Text = "";
        route.Children.Add(status);
        route.Children.Add(hint);
        route.Children.Add(state.chips);
        route.Children.Add(mainGrid);

        // The busy card is replaced only after a successful load.
        _host.Children.Clear();
        _host.Children.Add(new Border { Background = BrushOf("#F8FAFC"), Padding = new Thickness(4, 4, 4, 12), Child = new ScrollViewer { Content = route } });

        // stale-cache watcher
        _dspWatchToken = state.token;
        _dspWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _dspWatch.Tick += state.OnDispatchWatchTick;
        _dspWatch.Start();
    }

    Button DspSquare(string text, Func<Task> act)
    {
        var b = new Button { Content = text, Width = 36, Height = 36, FontSize = 18, FontWeight = FontWeight.Black,
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
            Foreground = BrushOf("#0F172A"), CornerRadius = new CornerRadius(8) };
        b.Click += async (_, _) => await Guard(act);
        return b;
    }

    Button DspAction(string label, string bg, string edge, IBrush fg, Func<Task> act)
    {
        var b = new Button { Content = label, Height = 36, Padding = new Thickness(14, 0), FontSize = 13, FontWeight = FontWeight.Black,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = BrushOf(bg), BorderBrush = BrushOf(edge), BorderThickness = new Thickness(2),
            Foreground = fg, CornerRadius = new CornerRadius(8) };
        b.Click += async (_, _) => await Guard(act);
        return b;
    }

    private sealed partial class BoardState
    {
        // Cleaner chips to drag, one drop card per job, and the job pins on the map.
        internal void RenderJobs(bool pins)
        {
            chips.Children.Clear();
            foreach (var c in cleaners)
            {
                var chip = new Border { Background = BrushOf("#EDE9FE"), BorderBrush = BrushOf("#5B21B6"), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 4), Margin = new Thickness(0, 0, 6, 6),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new TextBlock { Text = DspShort(c), FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95") } };
                var drag = new ChipDragHandler { chip = chip, ChipId = JsonFields.I(c, "provider_id") };
                chip.PointerPressed += drag.OnChipPressed;
                chip.PointerMoved += drag.OnChipMoved;
                chip.PointerReleased += drag.OnChipReleased;
                chips.Children.Add(chip);
            }

            jobsHost.Children.Clear();
            if (jobs.Count == 0)
                jobsHost.Children.Add(new TextBlock { Text = "No jobs on this day.", FontSize = 14, Foreground = BrushOf("#64748B") });
            foreach (var j in jobs)
            {
                int id = JsonFields.I(j, "id");
                var team = DspTeam(j).Select(cid => cleaners.FirstOrDefault(x => JsonFields.I(x, "provider_id") == cid))
                    .Where(x => x.ValueKind == JsonValueKind.Object).Select(DspShort).ToList();
                var card = new StackPanel { Spacing = 2 };
                card.Children.Add(new TextBlock { Text = JsonFields.S(j, "name").Length > 0 ? JsonFields.S(j, "name") : "Job",
                    FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = DspSliceTime(JsonFields.S(j, "start_time")) + " · " + JsonFields.S(j, "addr"),
                    FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = team.Count > 0 ? string.Join(", ", team) : "Drop a cleaner here",
                    FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf(team.Count > 0 ? "#5B21B6" : "#94A3B8") });
                var box = new Border { Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8), Child = card };
                DragDrop.SetAllowDrop(box, true);
                box.AddHandler(DragDrop.DropEvent, async (object? _, DragEventArgs e) =>
                {
                    if (!int.TryParse(e.Data.Get(DataFormats.Text) as string, out int pid) || pid <= 0) return;
                    await Owner.Guard(() => Owner.SetJobProvider(jobs, id, pid, false, () => RenderJobs(false)));
                });
                jobsHost.Children.Add(box);
            }
            if (pins) map.ShowStops(DspPins(jobs, ""));
        }
    }
}
