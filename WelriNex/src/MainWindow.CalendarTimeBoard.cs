/*
 * Builds the scrolling calendar time board for a list of day JSON objects. It lays out a grid with
 * an hour gutter and one column per day, and each column shows shaded hour rows under a canvas of
 * booking cards. The hour range comes from the jobs on the shown days. A BallBounceScope carries
 * the view range, header height, hour rows, per-column layout actions and tracks, and the scroller
 * and ball layer, which its event handlers read after the board is attached. In week or span mode,
 * the headers hold weather slots that a generation-tagged async fetch fills. Small helpers turn
 * forecast values into rounded integers, format a weather line, read an hour from a timestamp,
 * shift a date string and close the weather popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Returns an outer grid holding the scroller and the ball layer. The board's size and the lane
    /// placement of cards are fixed here, while the scope's handlers do the later per-frame and
    /// per-resize work.
    /// </summary>
    Control TimeBoard(List<JsonElement> days)
    {
        // Pad off-hours (gray rows above/below the day's work), sized from
        // the shown days only, clamped to a sane day (7:00–21:00 default).
        var scope = new BallBounceScope { HostWindow = this };
        // These defaults stay in force when no job on the shown days passes CalHit.
        scope.viewStart = 7; scope.viewEnd = 21;
        // minH starts above any real hour so the first job lowers it, and maxH starts at zero so
        // the first job raises it.
        double minH = 99, maxH = 0; bool any = false;
        foreach (var d in days)
            foreach (var j in JsonFields.List(d, "jobs"))
            {
                if (!CalHit(j)) continue;
                double s = ParseHour(Hm(j, "start_hm", "time"));
                double e = ParseHour(Hm(j, "end_hm", "end"));
                // A job whose end is not after its start is treated as 1.5 hours long, so 9.0 to
                // 9.0 becomes 9.0 to 10.5.
                if (e <= s) e = s + 1.5;
                minH = Math.Min(minH, s);
                maxH = Math.Max(maxH, e);
                any = true;
            }
        if (any)
        {
            // The view opens on the whole hour at or before the earliest start, kept between 0 and
            // 22.
            scope.viewStart = Math.Clamp((int)Math.Floor(minH), 0, 22);
            // The view ends one hour past the later of the latest end and start+4, and spans at
            // least four hours unless CalEnd caps it. For example, minH 8.5 and maxH 10 give
            // max(10, 12.5)=12.5, ceiling 13, plus 1 gives 14, with the start at 8.
            scope.viewEnd = Math.Clamp((int)Math.Ceiling(Math.Max(maxH, minH + 4)) + 1, Math.Min(scope.viewStart + 4, CalEnd), CalEnd);
        }

        // Stacked modes get a 52px header to fit the day name above the weather numbers; the
        // single-day header is 32px.
        bool stacked = _calMode is "week" or "span";   // every day as a column
        scope.headPx = stacked ? 52 : 32;
        int count = Math.Max(1, days.Count);

        // Inner board straight in the scroller.
        string cols = "64"; for (int i = 0; i < count; i++) cols += ",*";
        // The minimum width allows 160px per day, so narrow windows do not squeeze the columns
        // below that.
        scope.board = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse(cols),
            RowDefinitions = RowDefinitions.Parse($"{scope.headPx},*"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinWidth = 64 + count * 160,
            MinHeight = scope.headPx + CalGrid,
        };

        // Whole-grid ground.
        scope.board.Children.Add(new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1, 1, 1.5, 1) });

        // Time gutter: one row per hour in view.
        scope.hourRows = new List<Border>();
        var times = new StackPanel();
        // The loop makes one gutter row per hour from viewStart up to but not including viewEnd,
        // so 7 to 21 gives 14 rows.
        for (int h = scope.viewStart; h < scope.viewEnd; h++)
        {
            var row = new Border
            {
                Height = CalSlot,
                BorderBrush = BrushOf("#334155"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new TextBlock
                {
                    Text = new DateTime(1, 1, 1, h % 24, 0, 0).ToString("h tt"),
                    FontSize = 10, Foreground = BrushOf("#111827"),
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(4, 6, 2, 0),
                },
            };
            // The rows are stored on the scope, which its event handlers share.
            scope.hourRows.Add(row);
            times.Children.Add(row);
        }
        var gutter = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1, 0, 1.5, 0), Child = times };
        Grid.SetRow(gutter, 1);
        scope.board.Children.Add(gutter);

        // Day heads + slot canvases + slot bookings.
        var ymds = new List<string>();
        var canvases = new List<Canvas>();
        scope.fits = new List<Action<double>>();
        scope.tracks = new List<DayTrack>();
        var wxSlots = new List<CalWxSlot>();          // week headers catch forecasts
        // Single-element arrays let every holder of the array reference see a later write to the
        // slot height or first-paint value.
        scope.slotNow = new[] { CalSlot };
        scope.firstPaint = new[] { double.MaxValue };
        for (int i = 0; i < count; i++)
        {
            var column = new DayColumn { Parent = scope };
            var d = days[i];
            var ymd = JsonFields.S(d, "date");
            ymds.Add(ymd);
            // If the date fails to parse, dt stays default(DateTime) and DayTone still receives
            // it.
            DateTime.TryParse(ymd, out var dt);
            var (dayBg, _) = DayTone(dt);
            // Today is detected by exact string equality with _today, so the two date strings must
            // be formatted the same way.
            bool isToday = ymd == _today;
            var head = new Border
            {
                Background = BrushOf(dayBg),
                BorderBrush = isToday ? BrushOf("#6D28D9") : BrushOf("#334155"),
                BorderThickness = new Thickness(isToday ? 2 : 1), Margin = new Thickness(1, 0, 0, 0),
            };
            column.head = head;
            // Day view gets one centred label, while stacked views get the weather header built
            // below.
            if (!stacked)
                head.Child = new TextBlock
                {
                    Text = JsonFields.S(d, "label").ToUpperInvariant() + " " + JsonFields.S(d, "dom"),
                    FontWeight = FontWeight.Bold, FontSize = 12,
                    Foreground = BrushOf("#052E16"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
            else
            {
                // Week view: day name and a weather glyph, then high, low and
                // rain chance, each number in its own column.
                var wx = new CalWxHandlers { Column = column };
                // Each slot is collected into wxSlots, which is handed to the forecast fetch at
                // the end of the method.
                var slot = new CalWxSlot { Ymd = ymd, Host = head };
                wxSlots.Add(slot);
                var wxName = new TextBlock
                {
                    Text = JsonFields.S(d, "label").ToUpperInvariant() + " " + JsonFields.S(d, "dom"),
                    FontWeight = FontWeight.Bold, FontSize = 12,
                    Foreground = BrushOf("#052E16"), VerticalAlignment = VerticalAlignment.Center,
                };
                // The glyph starts hidden.
                var soon = new WxGlyph
                {
                    Width = 14, Height = 14, Margin = new Thickness(4, 0, 0, 0),
                    IsVisible = false, VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = true,
                };

                var wxTitle = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 0,
                };
                wxTitle.Children.Add(wxName);
                wxTitle.Children.Add(soon);
                TextBlock num() => new()
                {
                    FontSize = 11, FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                };
                // With DownOnly, the Viewbox shrinks a number to fit its 16px height and column
                // but never enlarges it.
                Viewbox nfit(TextBlock w) => new()
                {
                    Height = 16, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Stretch, Child = w,
                };

                var hiW = num(); var loW = num(); var rainW = num();
                var nums = new Grid
                {
                    ColumnDefinitions = ColumnDefinitions.Parse("*,*,*"),
                    Margin = new Thickness(4, 1, 4, 0),
                };
                var hiF = nfit(hiW); var loF = nfit(loW); var rainF = nfit(rainW);
                nums.Children.Add(hiF);
                Grid.SetColumn(loF, 1); nums.Children.Add(loF);
                Grid.SetColumn(rainF, 2); nums.Children.Add(rainF);

                // Title atop the numbers.
                var headStack = new StackPanel
                {
                    Spacing = 1, VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                headStack.Children.Add(wxTitle);
                headStack.Children.Add(nums);
                head.Child = headStack;
                // The slot keeps references to the glyph, the three number blocks, their viewboxes
                // and their grid so later forecast code can write into them.
                slot.Glyph = soon; slot.Hi = hiW; slot.Lo = loW; slot.Rain = rainW;
                slot.HiFit = hiF; slot.LoFit = loF; slot.RainFit = rainF; slot.Fit = nums;
                wx.slot = slot;
                // Hovering the header and pressing the glyph or the numbers all go to the
                // CalWxHandlers instance bound to this column.
                head.PointerEntered += wx.OnSlotPointerEnter;
                head.PointerExited += wx.OnSlotPointerLeave;
                soon.PointerPressed += wx.OnSlotPressed;
                nums.PointerPressed += wx.OnSlotPressed;
            }
            // The offset by one skips the gutter column.
            Grid.SetColumn(head, i + 1);
            scope.board.Children.Add(head);

            // The slot body: hour rows under a canvas of bookings.
            var cv = new Canvas { Background = Brushes.Transparent, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            column.canvas = cv;
            canvases.Add(cv);
            // Holds each placed card's start, end and lane; the lane search below checks for
            // overlaps against it.
            var mine = new List<(double s, double e, int lane, Border card)>();
            var lineRows = new List<Border>();
            var lines = new StackPanel { IsHitTestVisible = false };
            for (int h = scope.viewStart; h < scope.viewEnd; h++)
            {
                // Even and odd hours alternate between two shades.
                var line = new Border { Height = CalSlot, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(0, 0, 0, 1), Background = BrushOf(h % 2 == 0 ? "#F8FAFC" : "#F1F5F9") };
                lineRows.Add(line);
                lines.Children.Add(line);
            }
            foreach (var j in JsonFields.List(d, "jobs"))
            {
                if (!CalHit(j)) continue;
                double s = ParseHour(Hm(j, "start_hm", "time"));
                double e = ParseHour(Hm(j, "end_hm", "end"));
                if (e <= s) e = s + 1.5;

                // Each card takes the lowest lane from 0 to 5 with no overlapping card in it. Jobs
                // at 9–11 and 10–12 land in lanes 0 and 1. Because the comparisons are strict,
                // 9–10 and 10–11 share lane 0. If all six lanes are busy, the loop reaches 6 and
                // the card is clamped into lane 5.
                int lane = 0; while (lane < 6 && mine.Exists(b => b.lane == lane && s < b.e && e > b.s)) lane++;
                if (lane > 5) lane = 5;

                var f = WeekCard(j, ymd);
                // Only the height is set here; this method assigns no canvas position to the card.
                f.Height = FitHeight(s, e, FitTop(s));
                cv.Children.Add(f);
                mine.Add((s, e, lane, f));
                // The ymds and canvases lists are passed by reference and keep growing as later
                // columns are built, so they hold every column once the loop finishes.
                AttachDrag(f, j, ymd, i, cv, ymds, canvases, scope.viewStart);
            }

            // Today: a short mark at the current hour.
            Border? nowMark = null;
            double nowHour = 0;
            // The now mark appears only on today's column and only when the current time is inside
            // the view; 14:30 gives 14.5.
            if (ymd == _today)
            {
                var now = DateTime.Now;
                nowHour = now.Hour + now.Minute / 60.0;
                if (nowHour >= scope.viewStart && nowHour < scope.viewEnd)
                {
                    nowMark = new Border
                    {
                        Height = 2, Width = 8, BorderThickness = new Thickness(0),
                        Background = BrushOf("#64748B"), IsHitTestVisible = false,
                        HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    cv.Children.Add(nowMark);
                }
            }

            // Right-click opens no context menu here.
            column.dayYmd = ymd;
            cv.PointerPressed += column.OnCanvasPressed;
            // Marking ContextRequested as handled suppresses the context menu on the canvas.
            cv.ContextRequested += (_, e) => e.Handled = true;

            // Column ground: hour rows under the bookings canvas.
            var slotBg = new Grid { Background = BrushOf("#F8FAFC"), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            slotBg.Children.Add(lines);
            // The canvas is added after the lines so cards draw above them. The lines are not
            // hit-testable, so presses reach the transparent canvas.
            slotBg.Children.Add(cv);
            var every = new Border { BorderBrush = BrushOf("#64748B"), BorderThickness = new Thickness(0, 0, 1, 0), Child = slotBg, ClipToBounds = true };
            Grid.SetColumn(every, i + 1); Grid.SetRow(every, 1);
            scope.board.Children.Add(every);

            // Each column's outer border is recorded as a DayTrack on the scope.
            var track = new DayTrack { Wrap = every }; scope.tracks.Add(track);
            column.mine = mine;
            column.mineLines = lineRows;
            column.mineNow = nowMark;
            column.mineHour = nowHour;
            column.mineTrack = track;
            // Each column's layout method is collected so the scope can call it with a value.
            scope.fits.Add(column.LayoutMyAppointments);
        }

        // Flash the column of the marked day, fading out over five seconds.
        if (_flashYmd.Length > 0)
        {
            // The pending flash date is copied and cleared, so the flash fires on one build only.
            var flashYmd = _flashYmd;
            _flashYmd = "";
            for (int i = 0; i < ymds.Count; i++)
            {
                if (ymds[i] != flashYmd) continue;
                // The veil spans both the header row and the body row at ZIndex 8, and ignores
                // input so the column stays usable.
                var veil = new Border { Background = BrushOf("#EF4444"), Opacity = 0.62, IsHitTestVisible = false, ZIndex = 8 };
                Grid.SetColumn(veil, i + 1); Grid.SetRow(veil, 0); Grid.SetRowSpan(veil, 2);
                scope.board.Children.Add(veil);
                var started = DateTime.UtcNow;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
                timer.Tick += (_, _) =>
                {
                    // t is the fraction of five seconds elapsed, so at 2.5 s the opacity is
                    // 0.62×0.5=0.31. Once t reaches 1, the veil is hidden and the 50 ms timer
                    // stops.
                    double t = (DateTime.UtcNow - started).TotalSeconds / 5.0;
                    if (t >= 1) { veil.Opacity = 0; veil.IsVisible = false; timer.Stop(); return; }
                    veil.Opacity = 0.62 * (1 - t);
                };
                timer.Start();
            }
        }

        // The board scrolls on its own.
        scope.scroller = new ScrollViewer
        {
            Content = scope.board,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        // The balls live on their own layer, stacked over the scroller rather
        // than inside it.
        scope.balls = new BallLayer { ZIndex = 40 };
        // The scroller and ball layer share one grid cell, so scrolling the board does not move
        // the ball layer.
        var everything = new Grid();
        everything.Children.Add(scope.scroller);
        everything.Children.Add(scope.balls);

        // Scope state is reset before any handler that reads it is wired up.
        scope.scrolledDown = false;
        scope.homeSet = false;
        scope.seeded = false;
        scope.home = 0; scope.frame = 0;
        // The animation timer ticks every 42 ms; its handler runs OnAnimationFrame on the scope.
        scope.bounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(42) };
        scope.bounce.Tick += scope.OnAnimationFrame;
        // Attach and detach handlers hang on the outer grid, while size and scroll handlers hang
        // on the scroller.
        everything.AttachedToVisualTree += scope.OnBounceAttached;
        everything.DetachedFromVisualTree += scope.OnBounceDetached;
        scope.scroller.ScrollChanged += scope.OnScrollChanged;

        scope.appliedW = 0; scope.appliedH = 0;
        scope.scroller.SizeChanged += scope.OnBoardSizeChanged;
        scope.scroller.AttachedToVisualTree += scope.OnBoardAttached;

        // Week headers: the newest forecast fetch wins.
        if (stacked && ymds.Count > 0)
        {
            // The counter is bumped and the new value goes with the request, which covers the
            // range from the first to the last shown date.
            int gen = ++_calWxGen;
            // The returned task is discarded, so the board is returned without waiting for the
            // forecast.
            _ = FillCalWxAsync(ymds[0], ymds[ymds.Count - 1], gen, wxSlots);
        }
        return everything;
    }

    /// <summary>
    /// Reads a named forecast value as a rounded integer and returns false for a non-object day, a
    /// missing or null field, or an unreadable value. Numbers and numeric strings both work, so
    /// "55%" and " 55 " give 55. Math.Round uses banker's rounding, so 2.5 gives 2.
    /// </summary>
    static bool WxRound(JsonElement day, string name, out int n)
    {
        n = 0;
        if (day.ValueKind != JsonValueKind.Object
            || !day.TryGetProperty(name, out JsonElement v)
            || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return false;
        // Already a number.
        if (v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out double d) && !double.IsNaN(d) && !double.IsInfinity(d))
        { n = (int)Math.Round(d); return true; }
        // Any kind other than a number or a string, such as a boolean or an array, counts as no
        // reading.
        if (v.ValueKind != JsonValueKind.String) return false;

        // Numeric text, padded or with a trailing "%"; a blank or a dash
        // means no reading.
        string s = (v.GetString() ?? "").Trim();
        // Only one trailing percent sign is stripped, and the text is trimmed again after it.
        if (s.EndsWith('%')) s = s[..^1].Trim();
        if (s.Length == 0 || s == "—" || s == "-" || s == "–") return false;
        // NumberStyles.Any with the invariant culture also accepts signs, thousands separators and
        // exponents.
        if (!double.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double f)
            || double.IsNaN(f)) return false;
        n = (int)Math.Round(f);
        return true;
    }

    /// <summary>
    /// Returns an empty string unless all of hi, lo and rain read. Hi 71, lo 55 and rain 20 give "H
    /// 71°      L 55°      Prec 20%".
    /// </summary>
    static string WxLine(JsonElement day)
    {
        if (!WxRound(day, "hi", out int hi) || !WxRound(day, "lo", out int lo)
            || !WxRound(day, "rain", out int pr)) return "";
        return $"H {hi}°" + "      " + $"L {lo}°" + "      " + $"Prec {pr}%";
    }

    // The hour after the 'T' of a timestamp, or -1 for a shape this
    // doesn't know.
    static int WxClock(JsonElement hour)
    {
        // A value ending "T09:30" gives 9. At least two characters must follow the 'T', and they
        // must parse as an integer.
        string t = JsonFields.S(hour, "time");
        int i = t.IndexOf('T');
        if (i >= 0 && i + 3 <= t.Length
            && int.TryParse(t.AsSpan(i + 1, 2), out int h)) return h;
        return -1;
    }

    /// <summary>
    /// Shifts a parsed date by a number of days, carrying across month and year ends, and reformats
    /// it as yyyy-MM-dd. Unparseable input gives an empty string.
    /// </summary>
    static string AddYmd(string ymd, int days)
    {
        return DateTime.TryParse(ymd, out var dt)
            ? dt.AddDays(days).ToString("yyyy-MM-dd") : "";
    }

    void HideCalWx()
    {
        // The open marker is cleared before the popup is closed, and the popup is only touched if
        // it already exists.
        _calWxOpen = null;
        if (_calWxPop != null) _calWxPop.IsOpen = false;
    }
}
