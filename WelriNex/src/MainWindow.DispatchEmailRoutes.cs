/*
 * Builds the "Email route" sheet, where the dispatcher taps or drags cleaners into a notify box
 * and types extra addresses, and then passes the chosen cleaners and addresses to DspEmail. The
 * notify list is shared by every handler in the sheet. A drop adds the cleaner held in
 * _dragCapture, not anything read from the drag data. The file also asks an OSRM server for a
 * driving route over a list of stops and turns the reply into a path, leg minutes, step text and
 * totals. A small helper eases a scale and a shift over five frames.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // A cleaner's name on a pill in the cleaner's colour (slate when the cleaner has none).
        private static Border DspChip(string label, string color) => new()
        {
            Background = BrushOf(color.Length > 0 ? color : "#334155"), CornerRadius = new CornerRadius(99),
            Padding = new Thickness(10, 4), Margin = new Thickness(0, 0, 6, 6),
            Child = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
        };

        /// <summary>
        /// Returns once the sheet is shown; sending happens later, when Send runs OnSendClicked.
        /// </summary>
        private async Task ShowEmailSheet(List<JsonElement> cleaners, string day)
        {
            // Each entry is a (name, id) pair. Tapped or dropped cleaners carry their id, while
            // typed entries carry an empty id, and that empty id is how Send tells the two apart.
            // A name is added only if no entry already has it.
            var notify = new List<(string name, string id)>();
            var box = new WrapPanel { Orientation = Orientation.Horizontal };
            var input = new TextBox { Watermark = "Drop a cleaner here, or type an email", MinHeight = 32, MinWidth = 180, Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0) };
            var notifyHost = new Border { MinHeight = 42, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(6), Background = Brushes.White,
                Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { box, input } }
            };

            var chipsPanel = new WrapPanel();
            foreach (var c in cleaners) {
                var snap = c;
                var chip = DspChip(DspShort(snap), JsonFields.S(snap, "color"));
                chip.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
                // A left press captures the pointer to this chip, so the pointer events that
                // follow go to it.
                chip.PointerPressed += (_, e) => { var pt = e.GetCurrentPoint(chip); if (pt.Properties.IsLeftButtonPressed) pt.Pointer.Capture(chip); };
                // Duplicates are found by short name, so a second cleaner with the same short name
                // as one already in the box cannot be added.
                chip.Tapped += (_, _) => { var n = DspShort(snap); if (!notify.Any((p) => p.name == n)) { notify.Add((n, JsonFields.S(snap, "id"))); RebuildNotifyBox(); } };
                chipsPanel.Children.Add(chip);
            }

            DragDrop.SetAllowDrop(notifyHost, true);
            notifyHost.AddHandler(DragDrop.DragOverEvent, (object? _, DragEventArgs e) =>
            {
                // Only drags carrying the cleaner format get the Move effect. Handling the event
                // here, and on leave and drop, keeps it from bubbling further.
                if (e.Data.Contains(DragPayloadFormat))
                    e.DragEffects = DragDropEffects.Move;
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            notifyHost.AddHandler(DragDrop.DragLeaveEvent, (object? _, DragEventArgs e) => e.Handled = true, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            notifyHost.AddHandler(DragDrop.DropEvent, (object? _, DragEventArgs e) =>
            {
                if (e.Data.Contains(DragPayloadFormat))
                {
                    // The cleaner comes from _dragCapture, not from the drag data. An empty name
                    // is skipped.
                    var n = DspShort(_dragCapture);
                    if (!string.IsNullOrEmpty(n) && !notify.Any((p) => p.name == n)) { notify.Add((n, JsonFields.S(_dragCapture, "id"))); RebuildNotifyBox(); }
                }
                e.Handled = true;
            }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // Enter turns the typed text into entries right away.
            input.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; AddTokenFromInput(); } };

            var send = new Button { Content = "Send", Background = BrushOf("#047857"), BorderBrush = BrushOf("#064E3B"), BorderThickness = new Thickness(2) };
            var cancel = new Button { Content = "Cancel", Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6) };
            cancel.Classes.Add("quiet");
            cancel.Click += (_, _) => CloseSheet();
            send.Classes.Add("solid");
            send.Click += OnSendClicked;

            var sheet = new StackPanel {
                Spacing = 8, Width = 460,
                Children = {
                    new TextBlock { Text = "Email route", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") },
                    new TextBlock { Text = "Drag or tap a cleaner into the notify box. Type any extra email if needed.", FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap },
                    chipsPanel,
                    new TextBlock { Text = "NOTIFY / EMAIL", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B") },
                    notifyHost,
                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { cancel, send } }
                }
            };
            ShowSheet(sheet, 520, true);
            await Task.CompletedTask;

            // Redraws every entry from notify. Pressing an entry removes it by name, which removes
            // just that one because names are unique.
            void RebuildNotifyBox()
            {
                box.Children.Clear();
                void addChip(string n)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Background = BrushOf("#1E293B"), Margin = new Thickness(2) };
                    row.Children.Add(new TextBlock { Text = n + " ✕", Foreground = Brushes.White, Margin = new Thickness(8,3) });
                    row.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
                    row.PointerPressed += (_, _) => { notify.RemoveAll((p) => p.name == n); RebuildNotifyBox(); };
                    box.Children.Add(row);
                }
                foreach (var (name, _) in notify) addChip(name);
            }

            // Send: the route emails of the cleaners in the box, as the board's Email route
            // (DspEmail); typed addresses join the recipients.
            async void OnSendClicked(object? sender, RoutedEventArgs e)
            {
                // Text still in the box counts as if Enter had been pressed, so an address typed
                // but not confirmed is still sent.
                AddTokenFromInput();
                var ids = notify.Where((p) => p.id.Length > 0).Select((p) => p.id).ToHashSet();
                var extra = notify.Where((p) => p.id.Length == 0 && p.name.Contains('@')).Select((p) => p.name).ToList();
                // The sheet closes before sending, and errors from DspEmail are handled by Guard.
                CloseSheet();
                // Cleaners are picked by id in the order of the original list, not the order they
                // were added.
                await Guard(() => DspEmail(day, cleaners.Where((c) => ids.Contains(JsonFields.S(c, "id"))).ToList(), extra));
            }

            void AddTokenFromInput()
            {
                // Only commas at the end of the trimmed text are removed here. Empty pieces from
                // the split below are dropped as well.
                var raw = (input.Text ?? "").Trim().TrimEnd(',');
                if (raw.Length == 0) return;
                var parts = Regex.Split(raw, @"[,;\r\n]+").Where((p) => p.Trim().Length > 0).ToList();
                if (parts.Count == 0) return;
                foreach (var p in parts)
                {
                    var email = p.Trim();
                    if (email.Length > 0 && !notify.Any((n) => n.name == email)) notify.Add((email, ""));
                }
                input.Text = "";
                RebuildNotifyBox();
            }
        }

        const string DragPayloadFormat = "welrinex/cleaner";
        JsonElement _dragCapture = default;

        // ---- routed email + point-to-point navigation ----

        // The road router; the setting WELRINEX_OSRM points it elsewhere (runs and tests: the stand-in).
        static string OSRM_PUBLIC_ROUTER => Environment.GetEnvironmentVariable("WELRINEX_OSRM") is { Length: > 0 } r ? r.TrimEnd('/') : "https://router.project-osrm.org";

        /// <summary>
        /// Yields each positive whole-number id in cleaner_ids and skips non-numbers and zero. It
        /// falls back to provider_id only when cleaner_ids is empty, not when every entry in it was
        /// skipped. For [0, "7"] it yields nothing.
        /// </summary>
        static IEnumerable<int> JobCleanerIds(JsonElement job)
        {
            foreach (var c in JsonFields.List(job, "cleaner_ids"))
            {
                var id = c.ValueKind == JsonValueKind.Number && c.TryGetInt32(out var n) ? n : 0;
                if (id > 0) yield return id;
            }
            if (!JsonFields.List(job, "cleaner_ids").Any() && JsonFields.I(job, "provider_id") > 0)
                yield return JsonFields.I(job, "provider_id");
        }

        /// <summary>One OSRM route: the road path, per-leg minutes, turn steps, and the totals.</summary>
        private sealed record DspOsrmResult(List<(double lat, double lng)>? Path = null, List<(string name, int min)>? Legs = null,
            List<string>? Steps = null, double Miles = 0, int Minutes = 0)
        {
            public int DriveMin => Minutes;
        }

        async Task<DspOsrmResult> FetchDspOsrm(List<JsonElement> stops)
        {
            // OSRM takes lng,lat pairs joined by ';'. The invariant culture keeps '.' as the
            // decimal mark in any locale, so (40.7128, -74.006) becomes "-74.006000,40.712800".
            var chain = string.Join(";", stops.Select((s) => JsonFields.D(s,"lng").ToString("0.000000", CultureInfo.InvariantCulture) + "," + JsonFields.D(s,"lat").ToString("0.000000", CultureInfo.InvariantCulture)));
            // The full geometry as GeoJSON plus steps gives the path and the turn text read below.
            var url = OSRM_PUBLIC_ROUTER + "/route/v1/driving/" + chain + "?overview=full&geometries=geojson&steps=true&annotations=false";
            // GetStringAsync throws on a non-success status, and the 25-second timeout also ends
            // in an exception; this method catches neither.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNexDispatch/1.67");
            var body = await http.GetStringAsync(url);
            using var jd = JsonDocument.Parse(body);
            // A reply with no routes throws here.
            var first = jd.RootElement.GetProperty("routes")[0];
            var coords = new List<(double lat, double lng)>();
            // GeoJSON points are [lng, lat], so each one is flipped to (lat, lng).
            foreach (var pt in first.GetProperty("geometry").GetProperty("coordinates").EnumerateArray()) coords.Add((pt[1].GetDouble(), pt[0].GetDouble()));
            var legDurations = new List<(string name, int min)>();
            var instructions = new List<string>();
            if (first.TryGetProperty("legs", out var legs)) {
                int ln = 0;
                foreach (var leg in legs.EnumerateArray()) {
                    ln++;
                    // Seconds are rounded to the nearest minute, so a 29-second leg counts as 0
                    // minutes.
                    int legMin = leg.TryGetProperty("duration", out var ld) ? (int)Math.Round(ld.GetDouble()/60.0) : 0;
                    legDurations.Add(("", legMin));
                    if (leg.TryGetProperty("steps", out var stepsArr)) {
                        // Each leg with steps opens with a header such as "Stop 1 → 2".
                        instructions.Add(("Stop " + ln + " → " + (ln+1)));
                        foreach (var st in stepsArr.EnumerateArray()) {
                            var man = st.TryGetProperty("maneuver", out var mv) ? mv : default(JsonElement);
                            var type = man.ValueKind == JsonValueKind.Object ? JsonFields.S(man,"type") : "continue";
                            var mod = man.ValueKind == JsonValueKind.Object ? JsonFields.S(man,"modifier") : "";
                            // "turn" with modifier "left" gives "turn left", and "new_name"
                            // becomes "new name". Depart and arrive drop their modifier.
                            string txt = type.Replace('_', ' ');
                            if (mod.Length > 0) txt += " " + mod;
                            if (type == "depart") txt = "Depart";
                            if (type == "arrive") txt = "Arrive";
                            var distM = st.TryGetProperty("distance", out var dd) ? dd.GetDouble() : 0;
                            var mi = distM / 1609.34;
                            // From 0.1 mile up, distance is shown in miles with one decimal, so
                            // 805 m gives "0.5 mi". Below that it is shown in yards, at least 1,
                            // so 50 m gives "55 yd".
                            var dist = mi >= 0.1 ? mi.ToString("0.0", CultureInfo.InvariantCulture) + " mi" : Math.Max(1, (int)Math.Round(mi*1760)).ToString(CultureInfo.InvariantCulture) + " yd";
                            // Steps with a missing or empty road name read "the road".
                            var road = st.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String && (nm.GetString() ?? "").Length > 0 ? nm.GetString() : "the road";
                            instructions.Add(txt + " on " + road + " · " + dist);
                        }
                    }
                }
            }
            // The total is rounded to a tenth of a mile.
            var miles = first.TryGetProperty("distance", out var distanceProp) ? Math.Round(distanceProp.GetDouble()/1609.34, 1) : 0;
            // A route with a duration always shows at least 1 minute. With no duration it shows 0.
            var mins = first.TryGetProperty("duration", out var dur) ? Math.Max(1, (int)Math.Round(dur.GetDouble()/60)) : 0;
            // This check runs only after the whole reply is parsed, so a route with no points
            // still fails.
            if (coords.Count == 0) throw new InvalidOperationException("empty path");
            return new DspOsrmResult(coords, legDurations, instructions, miles, mins);
        }

        /// <summary>
        /// Moves the scale and the shift toward their targets in five frames about 14 ms apart, on
        /// a cubic ease-out: t is 0.488, 0.784, 0.936, 0.992 and then 1, so the last frame lands
        /// exactly on the targets. Both scale axes start from ScaleX.
        /// </summary>
        static async Task EaseTransform(ScaleTransform scale, TranslateTransform lift, int token, Func<int> gen, double toS, double toX, double toY)
        {
            double fromS = scale.ScaleX, fromX = lift.X, fromY = lift.Y;
            for (int step = 1; step <= 5; step++)
            {
                // If gen() no longer returns this token, the animation stops and leaves the values
                // where they are.
                if (token != gen()) return;
                double t = 1 - Math.Pow(1 - step / 5.0, 3);
                scale.ScaleX = scale.ScaleY = fromS + (toS - fromS) * t;
                lift.X = fromX + (toX - fromX) * t;
                lift.Y = fromY + (toY - fromY) * t;
                await Task.Delay(14);
            }
        }
    }
}
