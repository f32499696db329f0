/*
 * Keeps the state of one rendered dispatch board for a day: its jobs, cleaners and the controls
 * the builder made, and a navigation token that stops stale handlers once a newer render replaces
 * the board. Day navigation, whether by the shift buttons or the date picker, sets Owner._listDate
 * and renders the whole dispatch again. RefreshAsync sorts the mapped jobs by start time, asks
 * FetchDspOsrm for a road route when there are two or more stops, and otherwise keeps appointment
 * order. It then fills the legs pane, the map pins and the print payload stored on Owner. A watch
 * tick re-renders when the server's day hash changes, and ChipDragHandler turns a press and a
 * short drag on a chip into a text drag-drop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class BoardState
    {
        /// <summary>
        /// Window whose shared fields (_navToken, _listDate, _dspRouted, _dspPrint, _dspSteps) this
        /// board reads and writes.
        /// </summary>
        public MainWindow Owner;
        /// <summary>
        /// Handlers act only while this equals Owner._navToken, so a board replaced by a newer
        /// render stops touching shared state.
        /// </summary>
        public int token;
        public string day;
        public List<JsonElement> jobs;
        public List<JsonElement> cleaners;
        public Border prog;
        public Border progFill;
        public TextBlock progLbl;
        public WrapPanel chips;
        public StackPanel jobsHost;
        public StackPanel legs;
        public DispatchMap map;
        public ComboBox depart;
        public WrapPanel bar;
        public CalendarDatePicker picked;
        /// <summary>
        /// Set once a picked date starts a render, so later picker events on this board do nothing;
        /// nothing here clears it.
        /// </summary>
        public bool dateLock;

        // The strip is 280 wide (set by the builder), so 40 percent fills 112.
        internal void SetProgress(bool on, int pct, string label)
        {
            prog.IsVisible = on; progLbl.IsVisible = on; progLbl.Text = label;
            // Clamped to 0–100, so pct 8 gives 22.4 and pct 150 gives the full 280.
            progFill.Width = Math.Max(0, prog.Width * Math.Clamp(pct, 0, 100) / 100.0);
        }

        // Depart change — rebuild an open map with the new clock, like clicking Map again.
        internal async void OnDepartChanged(object sender, SelectionChangedEventArgs e)
        {
            // The box's own handler (DspDepartBox) has already set the departure. This rebuilds only
            // when a route is already drawn and this board is still the current one.
            if (Owner._dspRouted && token == Owner._navToken) await Owner.Guard(RefreshAsync);
        }

        internal void AddChip(Control c)
        {
            // Right and bottom gaps space the chips when the wrap panel breaks lines.
            c.Margin = new Thickness(0, 0, 8, 8);
            bar.Children.Add(c);
        }

        /// <summary>
        /// Renders the whole dispatch view for the earlier day, not just this board.
        /// </summary>
        internal async Task ShiftDayBackAsync() { Owner._listDate = Shift(day, -1); await Owner.RenderDispatch(); }

        // Walk the board from the displayed day.
        internal async void OnDatePicked(object sender, SelectionChangedEventArgs e) { if (!dateLock && picked.SelectedDate is DateTime d) { string ds = d.ToString("yyyy-MM-dd"); if (ds != day) { dateLock = true; Owner._listDate = ds; await Owner.Guard(RenderBoard); } } }

        internal Task RenderBoard() => Owner.RenderDispatch();

        internal async Task ShiftDayForwardAsync() { Owner._listDate = Shift(day, 1); await Owner.RenderDispatch(); }

        internal Task PrintRoute()
        {
            // PrintRouteSheet runs synchronously; the completed task lets it stand where a
            // Task-returning action is expected.
            Owner.PrintRouteSheet(day);
            return Task.CompletedTask;
        }

        internal Task EmailRoute() => Owner.ShowEmailSheet(cleaners, day);

        // Dispatch checks the shared day quietly while it is open — a changed
        // hash rebuilds it in place.
        internal async void OnDispatchWatchTick(object sender, EventArgs e)
        {
            // The watch belongs to an earlier navigation, so it stops itself instead of
            // re-rendering another view.
            if (Owner._dspWatchToken != Owner._navToken) { Owner.StopDispatchWatch(); return; }
            try
            {
                var head = await Owner._api.Call("dispatch", new Dictionary<string, object>
                    { ["op"] = "day", ["date"] = day });
                string h = JsonFields.S(head, "hash");
                // An empty hash is ignored, and the token is checked again because navigation can
                // change during the awaited call.
                if (h.Length > 0 && h != Owner._dspHash && Owner._dspWatchToken == Owner._navToken)
                    await Owner.RenderDispatch();
            }
            catch { /* quiet, retry next beat */ }
        }

        // Clear the list first, route the day's stops, then report the route in this pane.
        internal async Task RefreshAsync()
        {
            // Ordinal comparison of start_time strings, so "9:00" would sort after "13:30"; only
            // jobs passing DspCoord take part.
            var ordered = System.Linq.Enumerable.Where(jobs, j => DspCoord(j))
                .OrderBy(j => JsonFields.S(j, "start_time"), StringComparer.Ordinal).ToList();
            if (ordered.Count == 0) {
                legs.Children.Clear();
                legs.Children.Add(new TextBlock { Text = "No mapped job addresses yet.",
                    FontSize = 14, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
                // Clearing the print payload and the routed flag means printing and depart changes
                // see no route.
                Owner._dspPrint = new JsonElement(); Owner._dspRouted = false; return;
            }
            SetProgress(true, 8, "Building routes…");
            legs.Children.Clear();
            legs.Children.Add(new TextBlock { Text = "Building route…", FontSize = 14, Foreground = BrushOf("#64748B") });
            int departMin = Owner.DspDepartMinutes();
            List<(string name, int minutes)> leg = new(); List<string> navSteps = new();
            double miles = 0; int driveMin = 0; string routeNote = "";
            List<(double lat, double lng)> path;
            try
            {
                // A single stop needs no routing; its path is just its own coordinate.
                if (ordered.Count >= 2)
                {
                    SetProgress(true, 40, "Routing 1 of 1…");
                    var shortest = await Owner.FetchDspOsrm(ordered);
                    path = shortest.Path; miles = shortest.Miles; driveMin = shortest.DriveMin;
                    leg = shortest.Legs; navSteps = shortest.Steps;
                    // An empty path counts as failure so it drops into the appointment-order
                    // fallback.
                    if (path.Count == 0) throw new InvalidOperationException("no route");
                }
                else path = new() { (JsonFields.D(ordered[0], "lat"), JsonFields.D(ordered[0], "lng")) };
            }
            catch
            {
                // Never shuffle stops when road times are unavailable.
                path = ordered.Select(j => (JsonFields.D(j, "lat"), JsonFields.D(j, "lng"))).ToList();
                // When the fetch itself throws, leg stays empty, so no drive time is added between
                // stops below.
                routeNote = "Road times were unavailable, so the stops stay in appointment order.";
            }
            int t = departMin; var routePins = new List<DispatchPin>();
            var nav = new List<Dictionary<string, object>>();
            legs.Children.Clear();
            legs.Children.Add(ordered.Count >= 2
                ? new TextBlock { Text = "Day route", FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") }
                : new TextBlock { Text = "One stop — depart " + DspClock(departMin),
                    FontSize = 14, Foreground = BrushOf("#475569") });
            if (ordered.Count >= 2)
                legs.Children.Add(new TextBlock { Text = $"Depart {DspClock(departMin)} · drive {Math.Max(driveMin, routeNote.Length > 0 ? 0 : 1)} min · {miles.ToString("0.0", CultureInfo.InvariantCulture)} mi",
                    FontSize = 11, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
            if (routeNote.Length > 0)
                legs.Children.Add(new TextBlock { Text = routeNote,
                    FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#92400E"), TextWrapping = TextWrapping.Wrap });
            for (int k = 0; k < ordered.Count; k++)
            {
                // t is the running clock in minutes: arrival is t and departure adds the job's
                // service minutes.
                var j = ordered[k]; int svc = DspJobMinutes(j), arrive = t, depart = t + svc;
                string arriveLabel = DspClock(arrive);
                routePins.Add(new DispatchPin(JsonFields.D(j, "lat"), JsonFields.D(j, "lng"),
                    (k + 1).ToString(CultureInfo.InvariantCulture), ordered.Count >= 2 ? arriveLabel : "", "#111111"));
                nav.Add(new Dictionary<string, object> { ["n"] = k + 1, ["name"] = JsonFields.S(j, "name"),
                    ["addr"] = JsonFields.S(j, "addr"),
                    ["arrive"] = arriveLabel, ["leave"] = DspClock(depart) });
                if (ordered.Count >= 2)
                {
                    var row = new Border { BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 4),
                        Margin = new Thickness(0, 0, 0, 4) };
                    var stack = new StackPanel();
                    stack.Children.Add(new TextBlock { Text = $"{k + 1}. {(JsonFields.S(j, "name").Length > 0 ? JsonFields.S(j, "name") : "Stop")}",
                        FontSize = 13, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
                    stack.Children.Add(new TextBlock { Text = $"Arrive {arriveLabel} · leave {DspClock(depart)} · {JsonFields.S(j, "addr")}",
                        FontSize = 11, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
                    row.Child = stack; legs.Children.Add(row);
                }
                // Leg k is the drive from stop k to stop k+1; e.g. depart 570 with a 20-minute leg
                // makes the next arrival 590, and missing legs add 0.
                int mv = k < leg.Count ? leg[k].minutes : 0; t = depart + mv;
            }
            Owner._dspSteps = navSteps;
            // Marks the board as routed so OnDepartChanged rebuilds it on a new departure time.
            Owner._dspRouted = true;
            map.ShowRoute(path, routePins);
            // Print payload: the departure clock and one route named "Day route" holding the
            // per-stop name, address, arrive and leave entries.
            Owner._dspPrint = JsonSerializer.SerializeToElement(new Dictionary<string, object>
            {
                ["depart"] = DspClock(departMin),
                ["routes"] = new[] { new Dictionary<string, object> { ["team"] = "Day route", ["stops"] = nav } },
            });
            SetProgress(true, 100, "Done");
            // Short pause keeps "Done" visible; the strip hides only if this board is still
            // current.
            await Task.Delay(240);
            if (token == Owner._navToken) SetProgress(false, 0, "");
        }
    }

    // Press and drag a job chip, then drop it where it should go.
    private sealed partial class ChipDragHandler
    {
        /// <summary>
        /// True from a press until release or the start of a drag.
        /// </summary>
        public bool armed;
        public Point press;
        public Border chip;
        public int ChipId;

        internal void OnChipPressed(object sender, PointerPressedEventArgs e)
        {
            // Capturing the pointer keeps move events on the chip even when the pointer leaves it.
            armed = true; press = e.GetPosition(chip); e.Pointer.Capture(chip);
        }

        internal async void OnChipMoved(object sender, PointerEventArgs e)
        {
            if (!armed || !e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
            var now = e.GetPosition(chip);
            // Moves under 6 units (x plus y distance) count as a click, e.g. 3 across and 2 down
            // makes 5 and starts no drag.
            if (Math.Abs(now.X - press.X) + Math.Abs(now.Y - press.Y) < 6) return;
            // Disarming and releasing capture first keeps later move events from starting a second
            // drag.
            armed = false; e.Pointer.Capture(null);
            var data = new DataObject();
            // The drag carries only the chip's id, as invariant text.
            data.Set(DataFormats.Text, ChipId.ToString(CultureInfo.InvariantCulture));
            chip.Opacity = 0.55;
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
            // The chip returns to full opacity once DoDragDrop returns.
            chip.Opacity = 1;
        }

        /// <summary>
        /// A release without a drag just disarms the chip.
        /// </summary>
        internal void OnChipReleased(object sender, PointerReleasedEventArgs e) { armed = false; }
    }
}
