/*
 * Lays out a scrollable week calendar board and the small interactive pieces on it. LayoutBoard
 * sizes the board at 64 px per hour plus a header band, then posts a LayoutPass that runs every
 * registered fit callback with that slot height, seeds the first scroll offset from the earliest
 * painted appointment, and draws overflow chips. UpdateOverflowChips runs again on every scroll
 * change and compares each track's spans with the viewport to place round chips that scroll the
 * board when pressed. The other classes hold event handlers: click-to-book and lane layout for a
 * day column, a weather pop-up on day headers, a timed veil fade, packet loading, opening a single
 * day, and stacked cards with hover.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Rendering;
using Avalonia.Skia;
using Avalonia.Controls.Templates;
namespace WelriNex;

public partial class MainWindow : Window
{
    // ─── calendar board: overflow chips for appointments outside the viewport ───
    private sealed partial class BallBounceScope
    {
        /// <summary>
        /// Builds one 42 px round chip, with an extra "+n" line only when count exceeds 1, and adds
        /// it to the balls canvas. A press scrolls vertically to dest and keeps the horizontal
        /// offset, then redraws the chips.
        /// </summary>
        internal void AddOverflowChip(string kind, double x, double y, int count, double dest)
        {
            var shift = new TranslateTransform();
            var stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 0
            };
            stack.Children.Add(new TextBlock
            {
                Text = kind == "down" ? "\uE70D" : "\uE70E",
                FontFamily = IconFont,
                FontSize = 16,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            if (count > 1)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = "+" + count.ToString(),
                    FontSize = 9,
                    FontWeight = FontWeight.Black,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, -2, 0, 0)
                });
            }
            var chip = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(21),
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.Parse("#7C3AED"), 0),
                        new GradientStop(Color.Parse("#5B21B6"), 1)
                    }
                },
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(2),
                BoxShadow = BoxShadows.Parse("0 6 16 0 #735B21B6"),
                Cursor = new Cursor(StandardCursorType.Hand),
                RenderTransform = shift,
                Tag = kind,
                Child = stack
            };
            string where = kind == "down" ? "below" : "above";
            ToolTip.SetTip(chip, count > 1
                ? count.ToString() + " more appointments " + where + " — scroll"
                : "More appointments " + where + " — scroll");
            // A negative destination is clamped to the top of the scroll range.
            double go = Math.Max(0, dest);
            chip.PointerPressed += (_, e) =>
            {
                // Marks the press handled so it does not bubble to handlers on parent controls.
                e.Handled = true;
                scroller.Offset = new Vector(scroller.Offset.X, go);
                // After an "up" press, scrolledDown stays true only if the new offset is still
                // more than 28 px below home.
                scrolledDown = kind == "down" || scroller.Offset.Y > home + 28;
                // The redraw is posted rather than called directly, so it runs after the new
                // offset has been applied.
                Dispatcher.UIThread.Post(UpdateOverflowChips, DispatcherPriority.Background);
            };
            // The chip keeps at least 8 px from the left and top of the canvas.
            Canvas.SetLeft(chip, Math.Max(8, x));
            Canvas.SetTop(chip, Math.Max(8, y));
            balls.Children.Add(chip);
        }

        internal void UpdateOverflowChips()
        {
            // Chips are rebuilt from scratch on every call, so balls only ever holds the chips for
            // the current offset.
            balls.Children.Clear();
            double top = scroller.Offset.Y;
            double viewH = scroller.Viewport.Height;
            // A viewport under 40 px or NaN is treated as not laid out yet; the cleared canvas is
            // left empty.
            if (viewH < 40 || double.IsNaN(viewH)) return;
            // The first measurable offset becomes home, and every scrolledDown decision is taken
            // relative to it.
            if (!homeSet)
            {
                home = top;
                homeSet = true;
            }
            // Hysteresis: the flag is set past home+28 and cleared only at or above home+10.
            // Between those two points it keeps its previous value, so with home 0 an offset of 20
            // stays "scrolled" after coming back up from 100.
            if (top > home + 28) scrolledDown = true;
            else if (top <= home + 10) scrolledDown = false;
            double bottom = top + viewH;
            foreach (var track in tracks)
            {
                // Gets the track's origin in balls coordinates; a null result skips the track.
                Point? origin = track.Wrap.TranslatePoint(new Point(0, 0), balls);
                if (!origin.HasValue) continue;
                double w = track.Wrap.Bounds.Width;
                if (w < 24 || double.IsNaN(w)) continue;
                // Subtracting 21 centres the 42 px chip on the track.
                double cx = origin.Value.X + w / 2 - 21;
                var above = new List<double>();
                var below = new List<double>();
                var visible = new List<(double, double)>();
                foreach (var span in track.Spans)
                {
                    // headPx is added to the span values so they can be compared with the scroll
                    // offset.
                    double y0 = headPx + span.Item1;
                    double y1 = headPx + span.Item2;
                    // Classifies each span with a 6 px tolerance. For example, with top 100 and
                    // bottom 500, a span from 80 to 105 counts as above, 495 to 560 as below, and
                    // 300 to 520 as visible.
                    if (y1 <= top + 6) above.Add(y0);
                    else if (y0 >= bottom - 6) below.Add(y0);
                    else visible.Add((y0, y1));
                }
                // Uses the last and first visible spans in list order. A visible span that crosses
                // an edge within 8 px counts as one more hidden item.
                bool cutBelow = visible.Count > 0 && visible[visible.Count - 1].Item2 > bottom - 8;
                bool cutAbove = visible.Count > 0 && visible[0].Item1 < top + 8;
                if (below.Count > 0 || cutBelow)
                {
                    int more = below.Count + (cutBelow ? 1 : 0);
                    // Scrolls to 28 px above the first span below, or above the cut span. For
                    // example, below[0] = 620 gives dest 592.
                    double dest = (below.Count > 0 ? below[0] : visible[visible.Count - 1].Item1) - 28;
                    AddOverflowChip("down", cx, viewH - 54, more, dest);
                }
                // The up chip appears only after the user has scrolled down and while at least one
                // span is still visible.
                if ((above.Count > 0 || cutAbove) && scrolledDown && visible.Count > 0)
                {
                    int more = above.Count + (cutAbove ? 1 : 0);
                    double dest = (above.Count > 0 ? above[above.Count - 1] : visible[0].Item1) - 28;
                    AddOverflowChip("up", cx, CalSlot, more, dest);
                }
            }
        }

        internal void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
        {
            // Closes any open weather pop-up before the chips are redrawn for the new offset.
            HostWindow.HideCalWx();
            UpdateOverflowChips();
        }

        internal void LayoutBoard()
        {
            // The pass holds this layout and the slot height, and runs later on the dispatcher.
            var pass = new LayoutPass { Layout = this };
            double w = scroller.Bounds.Width;
            double h = scroller.Bounds.Height;
            if (w < 80 || h < 120 || double.IsNaN(w) || double.IsNaN(h)) return;
            // A size within 1 px of the last applied size returns early, so repeated size events
            // do not redo the layout.
            if (Math.Abs(w - appliedW) < 1 && Math.Abs(h - appliedH) < 1) return;
            appliedW = w;
            appliedH = h;
            // The span is at least one hour. For example, viewStart 7 and viewEnd 19 give 12 hours
            // and a board height of headPx + 768.
            int hours = Math.Max(1, viewEnd - viewStart);
            // The slot is fixed at 64 px whatever the height. It is published through
            // calPixelsPerHour and slotNow[0], which OnCanvasPressed reads to map clicks back to
            // hours.
            pass.slot = 64;
            HostWindow.calPixelsPerHour = pass.slot;
            slotNow[0] = pass.slot;
            board.Width = w;
            board.Height = headPx + hours * pass.slot;
            board.MinHeight = board.Height;
            foreach (var row in hourRows)
                row.Height = pass.slot;
            // The callbacks are deferred to Loaded priority instead of running inside this size
            // pass.
            Dispatcher.UIThread.Post(pass.RunLayoutCallbacks, DispatcherPriority.Loaded);
        }

        internal void OnBoardSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            LayoutBoard();
        }

        internal void OnBoardAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Posted at Background priority so the scroller has bounds before LayoutBoard checks
            // them.
            Dispatcher.UIThread.Post(LayoutBoard, DispatcherPriority.Background);
        }
    }

    // ─── one day column: click-to-book and the lane layout of its appointments ───
    private sealed class DayColumn
    {
        public Border head;
        public Canvas canvas;
        public string dayYmd;
        public List<Border> mineLines;
        /// <summary>
        /// Items are used as (start hour, end hour, lane index, card): Item1 and Item2 are turned
        /// into pixels and Item3 picks the horizontal lane.
        /// </summary>
        public List<(double, double, int, Border)> mine;
        public DayTrack mineTrack;
        public Border mineNow;
        public double mineHour;
        public BallBounceScope Parent;

        internal void OnCanvasPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only presses directly on the canvas count; presses on appointment cards are ignored.
            if (e.Source != canvas) return;
            var point = e.GetCurrentPoint(canvas);
            // Maps pixel y to an hour, with the slot floored at 8 to avoid dividing by zero. For
            // example, viewStart 7, y 160 and slot 64 give 9.5, which is then snapped by SnapHour.
            double from = SnapHour(Parent.viewStart + point.Position.Y / Math.Max(8, Parent.slotNow[0]));
            // Proposes a two-hour booking, with the end capped at 23.75.
            double to = Math.Min(23.75, from + 2);
            // A right press offers a new appointment at the canvas, a left press asks for one
            // directly, and other buttons do nothing.
            if (point.Properties.IsRightButtonPressed)
            {
                e.Handled = true;
                Parent.HostWindow.OfferNewAppt(canvas, dayYmd, HourLabel(from), HourLabel(to));
                return;
            }
            if (!point.Properties.IsLeftButtonPressed) return;
            Parent.HostWindow.AskAppt(dayYmd, HourLabel(from), HourLabel(to));
        }

        internal void LayoutMyAppointments(double slot)
        {
            foreach (var line in mineLines)
                line.Height = slot;

            double width = canvas.Bounds.Width;
            // An unmeasured, NaN or infinite width, or one narrower than CalSlot, falls back to
            // MiniW.
            if (width < CalSlot || double.IsNaN(width) || double.IsInfinity(width))
                width = MiniW;
            int lanes = 1;
            foreach (var item in mine)
                lanes = Math.Max(lanes, item.Item3 + 1);
            // Lane width is at least 28. For example, width 300 with two lanes gives 146, so cards
            // are 142 wide and placed at 3 + lane × 146.
            double laneW = Math.Max(28, (width - 8) / lanes);
            mineTrack.Spans.Clear();
            // Lane indexes above 7 share the last slot for vertical stacking, while their left
            // position still uses the raw index.
            var laneEnd = new double[8];
            // Items are sorted by start, then lane, so laneEnd holds the bottom of the previous
            // card in each lane.
            foreach (var item in mine.OrderBy(c => c.Item1).ThenBy(c => c.Item3).ToList())
            {
                double top = Math.Max(1, (item.Item1 - Parent.viewStart) * slot);
                int lane = Math.Clamp(item.Item3, 0, laneEnd.Length - 1);
                // Cards in the same lane are pushed below the previous card, because heights are
                // at least 86 px. For example, 9:00–9:30 with slot 64 and viewStart 7 is placed at
                // 128 to 214, so a 10:00 card moves from 192 down to 215.
                if (laneEnd[lane] > 0)
                    top = Math.Max(top, laneEnd[lane] + 1);
                double height = Math.Max(86, (item.Item2 - item.Item1) * slot);
                item.Item4.Width = laneW - 4;
                item.Item4.Height = height;
                Canvas.SetTop(item.Item4, top);
                Canvas.SetLeft(item.Item4, 3 + item.Item3 * laneW);
                laneEnd[lane] = top + height;
                // firstPaint[0] keeps the smallest top seen, which LayoutPass uses once to seed
                // the scroll position.
                if (top < Parent.firstPaint[0])
                    Parent.firstPaint[0] = top;
                // Spans are rebuilt in the same pixels as the cards, and UpdateOverflowChips reads
                // them.
                mineTrack.Spans.Add((top, top + height));
            }
            // The current-time line spans the full width at mineHour.
            if (mineNow != null)
            {
                mineNow.Width = width;
                Canvas.SetTop(mineNow, (mineHour - Parent.viewStart) * slot);
                Canvas.SetLeft(mineNow, 0);
            }
        }
    }

    // ─── weather pop-up on a day header ───
    private sealed class CalWxHandlers
    {
        public CalWxSlot slot;
        public DayColumn Column;

        internal void OnSlotPointerEnter(object? sender, PointerEventArgs e)
        {
            // Hovering shows the pop-up only once the slot is ready.
            if (!slot.Ready) return;
            Column.Parent.HostWindow.ShowCalWx(slot);
        }

        internal void OnSlotPointerLeave(object? sender, PointerEventArgs e)
        {
            // Leaving always clears the click-opened state, but hides the pop-up only if this slot
            // owns it.
            slot.ClickOpen = false;
            if (Column.Parent.HostWindow._calWxOpen == slot)
                Column.Parent.HostWindow.HideCalWx();
        }

        internal void OnSlotPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!slot.Ready || !e.GetCurrentPoint(Column.head).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            var host = Column.Parent.HostWindow;
            // A second left press on a click-opened slot whose pop-up is showing closes it;
            // otherwise the press opens the pop-up and pins it as click-opened.
            if (slot.ClickOpen && host._calWxPop?.IsOpen == true && host._calWxOpen == slot)
            {
                slot.ClickOpen = false;
                host.HideCalWx();
                return;
            }
            slot.ClickOpen = true;
            host.ShowCalWx(slot);
        }
    }

    // fades the veil out over five seconds
    private sealed class VeilFader
    {
        public DateTime started;
        public Border veil;
        public DispatcherTimer timer;

        internal void OnFadeTick(object? sender, EventArgs e)
        {
            // Progress is based on wall-clock time since start, not on the tick count. Opacity
            // falls linearly from 0.62, so at 2.5 s it is 0.31.
            double progress = (DateTime.UtcNow - started).TotalSeconds / 5;
            // Once five seconds have passed, the veil is hidden and the timer is stopped.
            if (progress >= 1)
            {
                veil.Opacity = 0;
                veil.IsVisible = false;
                timer.Stop();
                return;
            }
            veil.Opacity = 0.62 * (1 - progress);
        }
    }

    private sealed class LayoutPass
    {
        public double slot;
        public BallBounceScope Layout;

        internal void RunLayoutCallbacks()
        {
            // Each registered fit callback gets the slot height for this pass.
            foreach (Action<double> fit in Layout.fits)
                fit(slot);
            // Seeds the scroll position only once. It scrolls to 8 px above the earliest painted
            // top, so firstPaint 215 gives 207, or to 0 while firstPaint still holds a value at or
            // above MaxValue/2.
            if (!Layout.seeded)
            {
                Layout.seeded = true;
                double start = Layout.firstPaint[0] < double.MaxValue / 2 ? Math.Max(0, Layout.firstPaint[0] - 8) : 0;
                Layout.scroller.Offset = new Vector(0, start);
            }
            Layout.UpdateOverflowChips();
        }
    }

    private sealed class PacketLoader
    {
        public MainWindow Owner;
        public string token;

        internal async Task LoadPacketsAsync()
        {
            JsonElement result = await Owner._api.Call("packet", new Dictionary<string, object> { ["op"] = "list" });
            // After the await, the result is dropped if the desk screen token changed or the host
            // is gone.
            if (Owner._deskScreen != token || Owner._host == null) return;
            Owner.PaintPackets(result);
        }
    }

    private sealed class DayOpener
    {
        public MainWindow Owner;
        public string openDay;
        public Func<Task> RenderNextWeekHandler;

        internal async void OnDayPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press already handled by an inner control does not switch to day mode.
            if (e.Handled) return;
            Owner._calMode = "day";
            Owner._listDate = openDay;
            // The handler delegate is created on first use, and the render runs through Guard
            // after the mode and date are set.
            await Owner.Guard(RenderNextWeekHandler ??= RenderNextWeekAsync);
        }

        internal async Task RenderNextWeekAsync()
        {
            await Owner.RenderWeek(1);
        }
    }

    // ─── stacked cards in one cell ───
    private sealed class CardStack
    {
        public Canvas canvas;
        public int n;
        public int hot;
        public List<Border> cards;
        public Border cell;

        internal void LayoutCards()
        {
            double w = canvas.Bounds.Width;
            double h = canvas.Bounds.Height;
            if (w < 30 || double.IsNaN(w)) w = 190;
            if (h < 30 || double.IsNaN(h)) h = 190;
            // Leaves 4 px of margin on each side; unmeasured sizes fall back to 190.
            double roomW = Math.Max(48, w - 8);
            double roomH = Math.Max(48, h - 8);
            double side;
            if (n <= 1)
            {
                side = Math.Min(roomW, roomH);
            }
            else
            {
                // Cards are stepped 44 px apart when that leaves a card side of at least 56. For
                // example, a 200×200 canvas with n=3 gives room 192, side 104 and dx 44, so the
                // cards sit at 4, 48 and 92.
                side = Math.Min(roomW, roomH) - (n - 1) * 44;
                if (side < 56)
                {
                    // Otherwise the step shrinks to between 18 and 44. For example, n=5 with room
                    // 192 gives step 38.4 and side 38.4, which is clamped to 48, so dx is 36.
                    double step = Math.Max(18, Math.Min(44, Math.Min(roomW, roomH) / n));
                    side = Math.Min(roomW, roomH) - (n - 1) * step;
                }
                side = Math.Clamp(side, 48, Math.Min(roomW, roomH));
            }
            double dx = n <= 1 ? 0 : (roomW - side) / (n - 1);
            double dy = n <= 1 ? 0 : (roomH - side) / (n - 1);
            for (int i = 0; i < n; i++)
            {
                // The hovered card is skipped so its enlarged size and raised z-order are kept.
                if (i == hot) continue;
                cards[i].Width = side;
                cards[i].Height = side;
                cards[i].ZIndex = i + 1;
                Canvas.SetLeft(cards[i], 4 + i * dx);
                Canvas.SetTop(cards[i], 4 + i * dy);
            }
        }

        internal void OnCardsSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            LayoutCards();
        }
    }

    private sealed partial class CardHover
    {
        public int gen;
        public int index;
        public Border card;
        public ScaleTransform scale;
        public TranslateTransform lift;
        public BoxShadows restShadow;
        public CardStack Stack;
        public Func<int> GenerationSource;
        public Func<int> GenerationReader;

        internal async void OnCardPointerEnter(object? sender, PointerEventArgs e)
        {
            // Incrementing gen gives this hover a new generation number, which is passed to
            // EaseMonth with the generation reader.
            int myGen = ++gen;
            Stack.hot = index;
            Stack.cell.ZIndex = 30;
            card.ZIndex = 90;
            // The card grows 16 px over its current width, with a 48 px minimum base, and its cell
            // is raised above neighbouring cells.
            double size = Math.Max(48, card.Width) + 16;
            card.Width = size;
            card.Height = size;
            card.BoxShadow = BoxShadows.Parse("0 10 18 0 #5C000000");
            GenerationSource ??= GetEnterGeneration;
            await EaseMonth(myGen, GenerationSource, scale, lift, 1.05, -2, -2);
        }

        internal int GetEnterGeneration()
        {
            return gen;
        }

        internal int GetLeaveGeneration()
        {
            return gen;
        }
    }
}
