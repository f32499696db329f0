/*
 * Builds the calendar's weather overlays, the drag-to-move behaviour of appointment cards and the
 * month grid. Daily forecasts come from Api.Weather in FillCalWx and are written into each
 * CalWxSlot's Viewbox. Hourly data is cached in _calWxHours by LoadCalWxHours and shown in a
 * single shared popup that PaintCalWx rebuilds. Every async step compares its captured generation
 * with _calWxGen after awaiting, so results for a calendar view that has since been replaced are
 * dropped. Dragging a card only moves it visually; on release it computes a target day and time,
 * shows a drop ghost in week view and hands off to OpenAdjust.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Creates the shared weather popup once and reuses it afterwards. It is not
        /// light-dismissed and not hit-testable, so it never takes pointer input from the cell
        /// beneath it, and it is closed only by code outside this method.
        /// </summary>
        void EnsureCalWxPop()
        {
            if (_calWxPop is not null) return;
            _calWxTip = new StackPanel { Spacing = 1, MaxWidth = 260 };
            _calWxPop = new Popup
            {
                Placement = PlacementMode.Bottom,
                IsLightDismissEnabled = false,
                IsHitTestVisible = false,
                Child = new Border
                {
                    Background = BrushOf("#0F172A"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 8),
                    MaxWidth = 280,
                    BoxShadow = BoxShadows.Parse("0 10 28 0 #590F172A"),
                    Child = _calWxTip,
                },
            };
            // Adding the popup to Root puts it in the visual tree, which it needs in order to
            // open.
            Root.Children.Add(_calWxPop);
        }

        /// <summary>
        /// Requires a slot that FillCalWx has filled (Ready) and that has a host control to anchor
        /// to. It paints whatever data is already cached first, then starts the hourly fetch, which
        /// repaints this slot when it lands because _calWxOpen is set here.
        /// </summary>
        void ShowCalWx(CalWxSlot slot)
        {
            if (!slot.Ready || slot.Host is null) return;
            EnsureCalWxPop();
            PaintCalWx(slot);
            _calWxOpen = slot;
            _calWxPop!.PlacementTarget = slot.Host;
            _calWxPop.Placement = PlacementMode.Bottom;
            _calWxPop.IsOpen = true;
            // Fire-and-forget, tagged with the current generation so a late reply for an old view
            // is ignored.
            _ = LoadCalWxHours(slot, _calWxGen);
        }

        /// <summary>
        /// Rebuilds the popup content from scratch for one slot, so it can be called repeatedly as
        /// daily and then hourly data arrive. The daily element supplies the header and summary,
        /// and the cached hourly day, if any, adds a narrative and time rows.
        /// </summary>
        void PaintCalWx(CalWxSlot slot)
        {
            if (_calWxTip is null) return;
            var d = slot.Day;
            var line = WxLine(d);
            _calWxTip.Children.Clear();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The glyph uses the day's icon code and falls back to its label text when the icon is
            // empty.
            head.Children.Add(new WxGlyph
            {
                Kind = JsonFields.S(d, "icon").Length > 0 ? JsonFields.S(d, "icon") : JsonFields.S(d, "label"),
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var lab = JsonFields.S(d, "label");
            if (lab.Length == 0) lab = "Forecast";
            head.Children.Add(new TextBlock
            {
                Text = lab,
                FontSize = 13,
                FontWeight = FontWeight.ExtraBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            });
            _calWxTip.Children.Add(head);
            // The date line is shown only when the slot's Ymd parses, so the popup still renders
            // for a malformed key.
            if (DateTime.TryParse(slot.Ymd, out var present))
                _calWxTip.Children.Add(new TextBlock
                {
                    Text = present.ToString("dddd, MMM d"),
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = BrushOf("#CBD5E1"),
                });
            _calWxTip.Children.Add(new TextBlock
            {
                Text = line,
                FontSize = 12,
                FontWeight = FontWeight.ExtraBold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 4, 0, 0),
            });
            var n = JsonFields.S(d, "narrative");
            // When an hourly narrative exists and is non-empty, it replaces the daily one.
            if (_calWxHours.TryGetValue(slot.Ymd, out var hourlyDay))
            {
                var hourlyNarrative = JsonFields.S(hourlyDay, "narrative");
                if (hourlyNarrative.Length > 0) n = hourlyNarrative;
            }
            if (n.Length > 0)
                _calWxTip.Children.Add(new TextBlock
                {
                    Text = n,
                    FontSize = 12,
                    FontWeight = FontWeight.Medium,
                    Foreground = BrushOf("#E2E8F0"),
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 252,
                    Margin = new Thickness(0, 2, 0, 0),
                });
            // Without cached hours the popup stops after the daily summary; LoadCalWxHours
            // repaints it once they arrive.
            if (!_calWxHours.TryGetValue(slot.Ymd, out var ne))
                return;
            var hourStack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var h in JsonFields.List(ne, "hours"))
            {
                var hr = WxClock(h);
                // Only five sample hours are listed, so a full day of hourly entries shows as at
                // most five rows (more only if the data repeats those hours).
                if (hr is not (7 or 10 or 13 or 16 or 19)) continue;
                // Three columns: a fixed 52px label column, a 44px temperature column, and the
                // rest for precipitation.
                var hl = new Grid { ColumnDefinitions = new ColumnDefinitions("52,44,*") };
                var hm = JsonFields.S(h, "label");
                hl.Children.Add(new TextBlock { Text = hm, FontSize = 11,
                    FontWeight = FontWeight.Bold, Foreground = Brushes.White });
                var ht = new TextBlock { Text = $"{JsonFields.I(h, "temp")}°", FontSize = 11,
                    FontWeight = FontWeight.Bold, Foreground = Brushes.White };
                Grid.SetColumn(ht, 1);
                hl.Children.Add(ht);
                var hp = new TextBlock { Text = $"Prec {JsonFields.I(h, "rain")}%", FontSize = 11,
                    FontWeight = FontWeight.Bold, Foreground = Brushes.White };
                Grid.SetColumn(hp, 2);
                hl.Children.Add(hp);
                hourStack.Children.Add(hl);
            }
            // The hour block is left out entirely when none of the listed hours matched.
            if (hourStack.Children.Count > 0) _calWxTip.Children.Add(hourStack);
        }

        /// <summary>
        /// Fetches the daily forecast for start..end once and spreads it over the visible slots.
        /// gen is the generation the caller captured; each await is followed by a comparison with
        /// _calWxGen so a newer view's data is never overwritten.
        /// </summary>
        async Task FillCalWx(int gen, string start, string end,
            List<CalWxSlot> slots)
        {
            try
            {
                var wx = await Api.Weather(start, end);
                if (gen != _calWxGen) return;
                // Forecast days are indexed by date string, ignoring case; if the service repeats
                // a date, the later entry wins.
                var by = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
                foreach (var day in JsonFields.List(wx, "forecast"))
                {
                    var date = JsonFields.S(day, "date");
                    if (date.Length > 0) by[date] = day;
                }
                foreach (var s in slots)
                {
                    if (gen != _calWxGen) return;
                    // Slot keys are normalised with WxDayKey, so a slot carrying a time suffix
                    // still matches a plain date from the forecast.
                    if (!by.TryGetValue(WxDayKey(s.Ymd), out var d)) continue;
                    // Slots whose host does not hold a Viewbox keep their placeholder and stay not
                    // Ready, so ShowCalWx ignores them.
                    var box = s.Host!.Child as Viewbox;
                    if (box is null) continue;
                    var t = new TextBlock { Text = $"{JsonFields.I(d, "hi")}°", FontSize = 18,
                        FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
                    WakeWx(box, t);
                    // Day is stored before Ready is set, so any later reader that sees Ready also
                    // has the day's data.
                    s.Day = d;
                    s.Ready = true;
                }
                // Repaints an already open popup so it picks up the data just loaded.
                if (_calWxOpen is { Ready: true } o && _calWxTip is not null && gen == _calWxGen)
                    PaintCalWx(o);
                // Hourly Drill-in: only the first three slots, ≤100ms decoupled.
                int n = 0;
                foreach (var s in slots)
                {
                    // The mode is rechecked on every pass, so switching away from week view
                    // mid-loop stops further hourly fetches.
                    if (_calMode != "week") break;
                    if (n++ >= 3) break;
                    _ = LoadCalWxHours(s, _calWxGen);
                    // Spacing the fetches 100ms apart keeps the three hourly requests from going
                    // out together.
                    await Task.Delay(100);
                }
            }
            catch
            {
                // Open-Meteo down: leave placeholders.
            }
        }

        /// <summary>
        /// Cuts a value that starts in yyyy-MM-dd form down to those ten characters, for example
        /// dropping a trailing T and time. Anything else is returned trimmed, and null becomes an
        /// empty string.
        /// </summary>
        static string WxDayKey(string raw)
        {
            var s = (raw ?? "").Trim();
            // The check needs at least ten characters with dashes at indexes 4 and 7, so a short
            // or differently shaped key is left unchanged.
            return s.Length >= 10 && s[4] == '-' && s[7] == '-' ? s[..10] : s;
        }

        /// <summary>
        /// Swaps the Viewbox content for the new temperature text. Clearing the child first and
        /// invalidating measure, arrange and visual makes the Viewbox lay out and rescale for the
        /// new text right away.
        /// </summary>
        static void WakeWx(Viewbox box, TextBlock bit)
        {
            if (box is null) return;
            box.Child = null;
            box.Child = bit;
            box.InvalidateMeasure();
            box.InvalidateArrange();
            box.InvalidateVisual();
        }

        /// <summary>
        /// Loads hourly data for one day at most once per key; a day already in _calWxHours is not
        /// fetched again.
        /// </summary>
        async Task LoadCalWxHours(CalWxSlot slot, int gen)
        {
            if (_calWxHours.ContainsKey(slot.Ymd)) return;
            try
            {
                var wx = await Api.WeatherHours(slot.Ymd, slot.Ymd);
                if (gen != _calWxGen) return;
                foreach (var day in JsonFields.List(wx, "days"))
                {
                    var date = JsonFields.S(day, "date");
                    // Days are cached by their own date field, so one reply can fill more than the
                    // requested day.
                    if (date.Length > 0) _calWxHours[date] = day;
                }
                // Repaints whichever slot is open, which may be a different one from the slot that
                // triggered the fetch.
                if (_calWxOpen is { Ready: true } o && _calWxTip is not null && gen == _calWxGen)
                    PaintCalWx(o);
            }
            catch
            {
                // Open-Meteo down — daily legend stays; no cache poisoning.
            }
        }

        /// <summary>
        /// Removes the one drop ghost, if present, and forgets its canvas, so at most one ghost
        /// exists at a time.
        /// </summary>
        void ClearDropGhost()
        {
            if (_dropGhost is not null && _dropHost is not null)
                _dropHost.Children.Remove(_dropGhost);
            _dropGhost = null;
            _dropHost = null;
        }

        /// <summary>
        /// Draws a faded, non-interactive copy of the card at the proposed drop slot on the target
        /// day's canvas. Any previous ghost is removed first.
        /// </summary>
        void PlaceDropGhost(Canvas host, Border card, JsonElement job,
            double top, double height, string start, string end)
        {
            ClearDropGhost();
            // Width fallback chain: laid-out width, then the declared Width, then 120. A card that
            // has not been measured yet (width 0) with no declared Width ends up 120 wide.
            var w = card.Bounds.Width;
            if (w < 20 || double.IsNaN(w)) w = card.Width;
            if (double.IsNaN(w) || w < 20) w = 120;
            var left = Canvas.GetLeft(card);
            if (double.IsNaN(left) || left < 0) left = 3;
            var hostW = host.Bounds.Width;
            // If the card's left offset would push the ghost past a narrower target column, the
            // ghost returns to the 3px inset. The check is skipped while the host is 40px or less,
            // since it is likely not laid out yet.
            if (hostW > 40 && left + w > hostW - 2) left = 3;
            var name = JsonFields.S(job, "name");
            var ghost = new Border
            {
                Width = w,
                Height = Math.Max(52, height),
                Opacity = 0.48,
                Background = BrushOf("#E2E8F0"),
                BorderBrush = BrushOf("#94A3B8"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(5),
                IsHitTestVisible = false,
                ZIndex = 20,
                Child = new TextBlock
                {
                    Text = (name.Length > 0 ? name : "Appointment") + "\n" + start + " – " + end,
                    Margin = new Thickness(8, 6, 6, 4),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#64748B"),
                    TextWrapping = TextWrapping.Wrap,
                    IsHitTestVisible = false,
                },
            };
            Canvas.SetLeft(ghost, left);
            // The top is clamped at 0 so a drop above the visible start hour still shows inside
            // the canvas.
            Canvas.SetTop(ghost, Math.Max(0, top));
            host.Children.Add(ghost);
            _dropGhost = ghost;
            _dropHost = host;
        }

        // Drag = lift & move. Hold the card, slide it (incl across days), drop
        // to move. Right-click offers a new appointment at that time.
        void AttachDrag(Border card, JsonElement job, string ymd, int index,
            Canvas canvas, List<string> dates, List<Canvas> canvases, int viewStart)
        {
            // Per-card drag state lives in these closure locals, shared by the pointer handlers
            // below.
            bool drag = false;
            var moved = false;
            Point origin = default;
            // The card is moved only through this transform during a drag; its Canvas position is
            // never changed here.
            var trans = new Avalonia.Media.TranslateTransform();
            card.RenderTransform = trans;
            card.PointerEntered += (_, _) =>
            {
                if (drag) return;
                card.ZIndex = 40;
            };
            card.PointerExited += (_, _) =>
            {
                if (drag) return;
                card.ZIndex = 1;
            };
            // A cloned element stays valid on its own after the document the original job came
            // from is disposed, so the handlers can use it later.
            var snap = job.Clone();
            card.PointerPressed += (_, e) =>
            {
                // A right-click turns the pointer's Y position into a start hour, snapped, and
                // offers a two-hour appointment. The end is capped at a quarter hour before
                // CalEnd.
                if (e.GetCurrentPoint(card).Properties.IsRightButtonPressed)
                {
                    e.Handled = true;
                    var ghostY = e.GetPosition(canvas).Y;
                    // If calPixelsPerHour is 8 or less, CalSlot is used as the pixels-per-hour
                    // scale.
                    var px = calPixelsPerHour > 8 ? calPixelsPerHour : CalSlot;
                    var start = SnapHour(viewStart + ghostY / px);
                    var end = Math.Min(CalEnd - 0.25, start + 2);
                    OfferNewAppt(canvas, ymd, HourLabel(start), HourLabel(end));
                    return;
                }
                drag = true;
                moved = false;
                origin = e.GetPosition(canvas);
                // Capturing the pointer keeps move and release events coming to this card even
                // when the pointer leaves it.
                e.Pointer.Capture(card);
                e.Handled = true;
            };
            card.PointerMoved += (_, e) =>
            {
                if (!drag) return;
                var p = e.GetPosition(canvas);
                trans.X = p.X - origin.X;
                trans.Y = p.Y - origin.Y;
                // A drag only counts once the combined X and Y offset passes 8px; smaller jitter
                // on release is treated as a click.
                if (Math.Abs(trans.X) + Math.Abs(trans.Y) > 8)
                {
                    moved = true;
                    card.Cursor = new Cursor(StandardCursorType.SizeAll);
                }
                e.Handled = true;
            };
            card.PointerReleased += (_, e) =>
            {
                // The transform is read before it is reset, because the drop maths needs the final
                // offset.
                if (!drag) return;
                var dx = trans.X;
                var dy = trans.Y;
                e.Pointer.Capture(null);
                trans.X = 0;
                trans.Y = 0;
                drag = false;
                card.Cursor = new Cursor(StandardCursorType.Arrow);
                e.Handled = true;

                if (!moved)
                {
                    // A press and release without real movement opens the appointment instead of
                    // moving it.
                    OpenAppt(snap, ymd);
                    return;
                }
                // Move = open the very same adjust form, prefilled with the
                // card's own date, start and length — the operator can nudge it
                // and hit Adjust to save the move (no extra confirm layer).
                var w = canvas.Bounds.Width;
                // The canvas width is the column width; it falls back to 140 when the canvas is
                // not laid out. Example: w 140 and dx 220 give 1.57, which rounds to a shift of 2
                // columns.
                if (w < 30) w = 140;
                var colShift = (int)Math.Round(dx / w);
                var ci = index + colShift;
                // The target column is kept inside the visible dates, so a drag past either edge
                // lands on the first or last day.
                if (ci < 0) ci = 0;
                var lastCol = dates.Count - 1;
                if (ci > lastCol) ci = lastCol;
                var baseStart = ParseHour(Hm(snap, "start_hm", "time"));
                var baseEnd = ParseHour(Hm(snap, "end_hm", "end"));
                // A missing or inverted end is given a 1.5-hour length so the move keeps a
                // duration.
                if (baseEnd <= baseStart) baseEnd = baseStart + 1.5;
                // Vertical pixels become hours at no less than 24px per hour. Example: at 48px per
                // hour, dy 72 moves the start by 1.5 hours before snapping.
                var newStart = SnapHour(baseStart + dy / Math.Max(24, calPixelsPerHour));
                // The original length is kept, so only the position changes.
                var newEnd = SnapHour(newStart + (baseEnd - baseStart));
                if (newEnd <= newStart) newEnd = Math.Min(23.75, newStart + 0.5);

                var targetYmd = dates[ci];
                // The ghost is placed only in week view, where each date has its own canvas. It
                // uses a minimum height of 86px.
                if (_calMode == "week" && ci < canvases.Count)
                {
                    var hostH = Math.Max(24, calPixelsPerHour);
                    var ghostTop = (newStart - viewStart) * hostH;
                    var ghostH = Math.Max(86, (newEnd - newStart) * hostH);
                    PlaceDropGhost(canvases[ci], card, snap,
                        ghostTop, ghostH, HourLabel(newStart), HourLabel(newEnd));
                }
                OpenAdjust(snap, targetYmd, HourLabel(newStart), HourLabel(newEnd));
            };
            // Losing capture, for example to another control, cancels the drag and puts the card
            // back without opening anything.
            card.PointerCaptureLost += (_, _) =>
            {
                drag = false;
                card.Cursor = new Cursor(StandardCursorType.Arrow);
                trans.X = 0;
                trans.Y = 0;
            };
        }

        // Month:
        //   <5      → calendar-date pill + cards
        //   5..9    → calendar-date pill + pills
        //   ≥10     → calendar-date pill + dense pills
        // Day number sits in the top-right.
        Control MonthBoard(List<JsonElement> days)
        {
            // An empty list produces a placeholder instead of a grid.
            if (days.Count == 0) return Empty("No days.");
            // The first day's weekday becomes the number of blank leading cells, counting from
            // Sunday as 0.
            DateTime.TryParse(JsonFields.S(days[0], "date"), out var first);
            int pad = (int)first.DayOfWeek;
            var cols = new ColumnDefinitions("*,*,*,*,*,*,*");
            // Example: a first day on Wednesday (pad 3) with 31 days needs ceil(34/7) = 5 rows.
            int rows = (int)Math.Ceiling((pad + days.Count) / 7.0);
            var counts = new int[days.Count];
            var rowH = new int[rows];
            // Each week row takes the height of its busiest day, counting only jobs that pass
            // CalHit.
            for (var i = 0; i < days.Count; i++)
            {
                counts[i] = JsonFields.List(days[i], "jobs").Count(CalHit);
                var h = MonthRowHeight(counts[i]);
                var r = (pad + i) / 7;
                if (h > rowH[r]) rowH[r] = h;
            }
            // The first row, 28px, holds the weekday headers; the job rows follow it.
            var rowDef = "28";
            for (var r = 0; r < rows; r++) rowDef += "," + rowH[r];
            // No clip: a row taller than the window/viewport must expose its
            // product squares through the enclosing ScrollViewer (else a busy
            // day scrolls its day-number but never reveals the jobs below).
            var g = new Grid { ColumnDefinitions = cols, RowDefinitions = new RowDefinitions(rowDef), ClipToBounds = false };
            var names = new[] { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
            for (var c = 0; c < 7; c++)
            {
                // Each header gets the tone of the matching weekday in the current real week, not
                // of a day in the shown month.
                var tone = DayTone(DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek + c));
                var hdr = new Border { Background = BrushOf(tone.select), BorderBrush = BrushOf("#334155"),
                    BorderThickness = new Thickness(1), Child = new TextBlock { Text = names[c],
                        FontWeight = FontWeight.Bold, FontSize = 11,
                        Foreground = BrushOf("#052E16"),                              // green header text
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                Grid.SetColumn(hdr, c);
                g.Children.Add(hdr);
            }
            for (var i = 0; i < days.Count; i++)
            {
                var d = days[i];
                var ds = JsonFields.S(d, "date");
                DateTime.TryParse(ds, out var dt);
                var tone = DayTone(dt);
                var jobs = JsonFields.List(d, "jobs").Where(CalHit).ToList();
                var cell = MonthCell(jobs, ds, JsonFields.S(d, "dom"), tone.hover, ds == _today);
                var pos = pad + i;
                Grid.SetColumn(cell, pos % 7);
                // Row 1 + pos/7 skips the header row; column pos % 7 keeps the weekday alignment
                // set by pad.
                Grid.SetRow(cell, 1 + pos / 7);
                g.Children.Add(cell);
            }
            var scroll = new ScrollViewer { Content = g, Background = Brushes.White };
            return scroll;
        }

        // Row height grows with the day's job count.
        static int MonthRowHeight(int n) =>
            n <= 0   ? 56 :
            n < 5    ? 236 + (n - 1) * 40 :
            n <= 9   ? Math.Max(132, CalEnd + n * 20) :
                        Math.Max(132, CalEnd + ((n + 1) / 2) * 17);

        /// <summary>
        /// Builds one month cell: a canvas for job visuals, a day-number pill on top, and a border
        /// that opens the day when pressed. body is the background color for the cell.
        /// </summary>
        Border MonthCell(List<JsonElement> jobs, string ymd, string dom, string body, bool today)
        {
            var cellGrid = new Grid { ClipToBounds = false };
            // The canvas does not clip, so job visuals taller than the cell stay visible, matching
            // the unclipped grid in MonthBoard.
            var catalog = new Canvas { ClipToBounds = false,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch };
            cellGrid.Children.Add(catalog);
            // The pill ignores hit tests, so a press on it reaches the cell and opens the day.
            var pill = new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 3, 0), Padding = new Thickness(5, 0), MinWidth = 18, Height = 16,
                CornerRadius = new CornerRadius(8), Background = today ? BrushOf("#6D28D9") : BrushOf("#F8FAFC"),
                BorderBrush = today ? BrushOf("#6D28D9") : BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                IsHitTestVisible = false, ZIndex = 40,
                Child = new TextBlock { Text = dom, FontSize = 11, FontWeight = FontWeight.Black,
                    Foreground = today ? Brushes.White : BrushOf("#111827"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            cellGrid.Children.Add(pill);   // drawn LAST → always above the icons
            var cell = new Border { Background = BrushOf(body), BorderBrush = today ? BrushOf("#6D28D9") : BrushOf("#94A3B8"),
                BorderThickness = new Thickness(today ? 2 : 1), ClipToBounds = false,
                Child = cellGrid, Cursor = new Cursor(StandardCursorType.Hand) };
            // The press handler is a small object that holds this window and the day's key, so
            // each cell opens its own date.
            cell.PointerPressed += new DayOpener { Owner = this, openDay = ymd }.OnDayPressed;
            // A day without jobs keeps only the pill and the click handler.
            if (jobs.Count == 0) return cell;

            // <5 jobs get cards; busier days get pills, dense above 9.
            if (jobs.Count < 5)
                PlaceMonthCards(catalog, cell, jobs, ymd);
            else
                PlaceMonthPills(catalog, cell, jobs, ymd, jobs.Count > 9);

            return cell;
        }
    }
}
