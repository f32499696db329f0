/*
 * Builds the clickable appointment tiles for calendar cells from JSON job records and animates
 * them on hover. PlaceMonthCards and PlaceMonthPills turn a day's jobs into tiles through
 * MonthApptFace and add them to the cell's canvas. They hand layout to a CardStack or
 * MonthPillsContext object, which re-runs on every canvas resize, then wire pointer handlers onto
 * each tile. Each handler bumps a per-tile generation counter and awaits EaseMonth, which moves
 * only that tile's own scale and translate and stops once a newer event supersedes it. The
 * remaining static helpers pick weekday tones, clamp blocks to the time grid, and snap, format or
 * parse fractional clock hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System.Text.Json;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds one 96-unit square card per job in list order, then layers, lays out and arms
        /// them. An empty list adds nothing and leaves a stack with n = 0.
        /// </summary>
        void PlaceMonthCards(Canvas canvas, Border cell, List<JsonElement> jobs, string ymd)
        {
            int n = jobs.Count;
            var cards = new List<Border>(n);
            for (int i = 0; i < n; i++)
            {
                var card = MonthApptFace(jobs[i], ymd, true, 96);
                card.ZIndex = i + 1; // later in the day rests above earlier ones
                cards.Add(card);
                canvas.Children.Add(card);
            }
            // The layout and the hovered index live on the CardStack closure.
            var stack = new CardStack { canvas = canvas, cell = cell, cards = cards, n = n, hot = -1 };
            // Every resize re-runs the layout so positions follow the cell, and the direct call
            // below places the cards before any resize has fired.
            canvas.SizeChanged += (_, __) => stack.LayoutCards();
            stack.LayoutCards();

            for (int i = 0; i < n; i++)
            {
                // Copies the loop variable so each closure keeps its own index; capturing i
                // directly would leave every handler seeing n after the loop ends.
                int index = i;
                var card = cards[index];
                var scale = new ScaleTransform(1, 1);
                var lift = new TranslateTransform();
                // Scale is applied before the lift. With the origin at the top-left corner, a card
                // grows right and down, and the negative lift then pulls it up and left.
                card.RenderTransform = new TransformGroup { Children = { scale, lift } };
                card.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
                int gen = 0; // each entry supersedes the last so a quick pass-through can't leave the hovered card fat
                // Captured once, before any hover has changed the shadow.
                BoxShadows restShadow = card.BoxShadow;

                card.PointerEntered += async (_, __) =>
                {
                    // Lift this card above the others once instead of bumping every card's z-order on every hover.
                    if (stack.hot != index)
                    {
                        // A hot index of -1 means no card is raised yet. Otherwise the previous
                        // card drops back to its list-order z-index of index + 1.
                        if (stack.hot >= 0)
                        {
                            cards[stack.hot].ZIndex = stack.hot + 1;
                            cards[stack.hot].BoxShadow = restShadow;
                        }
                        stack.hot = index;
                        // Cards rest at z-indexes 1 to n, so this value places the hovered card
                        // above every one of them.
                        card.ZIndex = int.MaxValue - 1;
                        card.BoxShadow = BoxShadows.Parse("0 14 28 0 #66000000");
                    }
                    // Bumping gen cancels any ease still running on this card. For example, enter
                    // takes token 1 and exit takes token 2; the enter loop then sees gen() = 2 and
                    // stops, and only the exit ease reaches its targets.
                    int token = ++gen;
                    // Grows the card to 122 percent and shifts it 4 left and 8 up. Exiting only
                    // shrinks it back, so it keeps its raised z-order and shadow until another
                    // card is entered.
                    await EaseMonth(token, () => gen, scale, lift, 1.22, -4, -8);
                };
                card.PointerExited += async (_, __) =>
                {
                    int token = ++gen;
                    await EaseMonth(token, () => gen, scale, lift, 1, 0, 0);
                };
            }
        }

        // Compact month marks: one readable line per item with a soft hover shadow.
        void PlaceMonthPills(Canvas canvas, Border cell, List<JsonElement> jobs, string ymd, bool two)
        {
            // Pills are 15 high when two is set and 18 otherwise, which also makes MonthApptFace
            // pick font size 9 or 10.
            var pills = new List<Border>();
            foreach (var job in jobs)
            {
                var pill = MonthApptFace(job, ymd, false, two ? 15 : 18);
                pills.Add(pill);
                canvas.Children.Add(pill);
            }

            // The layout and the hovered index live on the MonthPillsContext closure.
            var ctx = new MonthPillsContext { canvas = canvas, cell = cell, pills = pills, two = two, hot = -1 };
            // Resizes re-run the pill layout through the context's handler, and the direct call
            // places the pills once now.
            canvas.SizeChanged += ctx.OnCanvasSizeChanged;
            ctx.LayoutPills();

            for (int i = 0; i < pills.Count; i++)
            {
                int index = i;
                var pill = pills[index];
                var scale = new ScaleTransform(1, 1);
                var lift = new TranslateTransform();
                pill.RenderTransform = new TransformGroup { Children = { scale, lift } };
                // With the origin at the middle of the left edge, a pill grows to the right and
                // equally up and down before the lift moves it.
                pill.RenderTransformOrigin = new RelativePoint(0, 0.5, RelativeUnit.Relative);
                int gen = 0;
                BoxShadows restShadow = pill.BoxShadow;

                pill.PointerEntered += async (_, __) =>
                {
                    // Pills get no z-index at creation. Once a pill has been hot and another is
                    // entered, it gets index + 1, which keeps later pills above earlier ones.
                    if (ctx.hot != index)
                    {
                        if (ctx.hot >= 0)
                        {
                            pills[ctx.hot].ZIndex = ctx.hot + 1;
                            pills[ctx.hot].BoxShadow = restShadow;
                        }
                        ctx.hot = index;
                        pill.ZIndex = int.MaxValue - 1;
                        pill.BoxShadow = BoxShadows.Parse("0 5 12 0 #3A000000");
                    }
                    int token = ++gen;
                    await EaseMonth(token, () => gen, scale, lift, 1.20, -4, -8);
                };
                pill.PointerExited += async (_, __) =>
                {
                    int token = ++gen;
                    await EaseMonth(token, () => gen, scale, lift, 1, 0, 0);
                };
            }
        }

        /// <summary>
        /// Colours a job by a fixed precedence: cancelled, completed, hold, assessment, then the
        /// job's own color, then a default violet. For example, a job flagged both cancelled and
        /// completed gets the red accent, the C mark and a pale red background. With square set it
        /// builds a size-by-size card showing time, name and service; otherwise it builds a
        /// one-line pill size units high.
        /// </summary>
        Border MonthApptFace(JsonElement job, string ymd, bool square, double size)
        {
            // The clone is what the press handler passes to OpenAppt, so it stays valid after any
            // JsonDocument behind the list is disposed.
            var p = job.Clone();
            var cancelled = JsonFields.B(job, "cancelled");
            var completed = JsonFields.B(job, "completed");
            var hold = JsonFields.S(job, "status").Equals("Hold", StringComparison.OrdinalIgnoreCase);
            var service = JsonFields.S(job, "service");
            var jobStatus = JsonFields.S(job, "status");
            // The service test is a case-insensitive substring match, so a service such as
            // "Reassessment" also counts as an assessment.
            var assessment = JsonFields.B(job, "assessment")
                || service.Contains("assess", StringComparison.OrdinalIgnoreCase)
                || jobStatus.Equals("Assessment", StringComparison.OrdinalIgnoreCase)
                || jobStatus.Equals("Estimate", StringComparison.OrdinalIgnoreCase);
            var accent = cancelled ? "#EF4444"
                : completed ? "#10B981"
                : hold ? "#F59E0B"
                : assessment ? "#1D4ED8"
                : JsonFields.S(job, "color").Length > 0 ? JsonFields.S(job, "color") : "#7C3AED";
            var name = JsonFields.S(job, "name");
            if (name.Length == 0) name = "Appointment";
            var time = JsonFields.S(job, "time");
            // Used as the pill label and as the tile's Tag. For example, "9:00" and "Smith" give
            // "9:00  Smith" with two spaces; with no time, just the name.
            var text = (time.Length > 0 ? time + "  " : "") + name;
            var ink = BrushOf("#111827");

            Control inner;
            if (square)
            {
                var body = new StackPanel { Margin = new Thickness(5, 3, 3, 2) };
                if (time.Length > 0) body.Children.Add(new TextBlock
                {
                    Text = time, FontSize = 12, FontWeight = FontWeight.Black,
                    Foreground = BrushOf(accent), TextTrimming = TextTrimming.CharacterEllipsis
                });
                body.Children.Add(new TextBlock
                {
                    Text = name, FontSize = 14, FontWeight = FontWeight.Bold,
                    Foreground = ink, TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 3,
                    TextDecorations = cancelled ? TextDecorations.Strikethrough : null
                });
                if (service.Length > 0) body.Children.Add(new TextBlock
                {
                    Text = service, FontSize = 11, Foreground = BrushOf("#475569"),
                    TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2
                });

                // Follows the same precedence as the accent colour, so a job with none of these
                // states gets no corner mark.
                var markText = cancelled ? "C" : completed ? "✓" : hold ? "H" : assessment ? "A" : "";
                var face = new Grid();
                face.Children.Add(body);
                if (markText.Length > 0) face.Children.Add(new TextBlock
                {
                    Text = markText, FontSize = 12, FontWeight = FontWeight.Black,
                    Foreground = BrushOf(accent), Opacity = 0.9,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 3, 1), IsHitTestVisible = false
                });
                // Puts a five-unit accent strip in column 0; the face is moved to column 1 below,
                // and the grid reads that column at layout time.
                var accented = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("5,*") };
                accented.Children.Add(new Border { Background = BrushOf(accent) });
                accented.Children.Add(face);
                inner = accented;
                Grid.SetColumn(face, 1);
            }
            else
            {
                // A size below 16 means the two-row 15-unit pills, which get 9-point text; 18-unit
                // pills get 10.
                var label = new TextBlock
                {
                    Text = text, FontSize = size < 16 ? 9 : 10, FontWeight = FontWeight.SemiBold,
                    Foreground = ink, VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextDecorations = cancelled ? TextDecorations.Strikethrough : null,
                    Margin = new Thickness(4, 0, 3, 0)
                };
                var face = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("4,*") };
                face.Children.Add(new Border { Background = BrushOf(accent), CornerRadius = new CornerRadius(2), Margin = new Thickness(1) });
                Grid.SetColumn(label, 1);
                face.Children.Add(label);
                inner = face;
            }

            // A NaN width leaves the pill's width to the layout. A hold job falls through to the
            // white background, even though its border and strip are amber.
            var mark = new Border
            {
                Width = square ? size : double.NaN,
                Height = square ? size : size,
                Background = cancelled ? BrushOf("#FEF2F2")
                    : completed ? BrushOf("#ECFDF5")
                    : assessment ? BrushOf("#EFF6FF")
                    : (IBrush)Brushes.White,
                BorderBrush = BrushOf(accent),
                BorderThickness = new Thickness(square ? 1.5 : 1),
                CornerRadius = new CornerRadius(square ? 10 : 8),
                BoxShadow = BoxShadows.Parse(square ? "0 3 7 0 #40000000" : "0 1 2 0 #2E000000"),
                ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand),
                Tag = text, Child = inner
            };
            // Marking the press handled keeps ancestors such as the day cell from also acting on
            // it.
            mark.PointerPressed += (_, e) => { e.Handled = true; OpenAppt(p, ymd); };
            return mark;
        }

        // Every tile carries its own transform so no neighbouring tile ever moves.
        void ArmMonthPop(Border card, Border cell, int restZ, double restW, double restH,
            double hotW, double hotH, double hotScale)
        {
            var scale = new ScaleTransform(1, 1);
            var lift = new TranslateTransform();
            card.RenderTransform = new TransformGroup { Children = { scale, lift } };
            card.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
            BoxShadows restShadow = card.BoxShadow;
            int gen = 0;
            card.PointerEntered += async (_, __) =>
            {
                card.ZIndex = int.MaxValue - 1;
                card.BoxShadow = BoxShadows.Parse("0 14 28 0 #66000000");
                var token = ++gen;
                await EaseMonth(token, () => gen, scale, lift, 1.22, -4, -8);
            };
            card.PointerExited += async (_, __) =>
            {
                var token = ++gen;
                await EaseMonth(token, () => gen, scale, lift, 1, 0, 0);
                // If the pointer re-entered during the shrink, gen has moved on, so the card must
                // stay on top with its hover shadow.
                if (token != gen) return;
                card.ZIndex = restZ;
                card.BoxShadow = restShadow;
            };
        }

        // A week/day/provider board card: accent strip, time span, name and service, coloured the way
        // MonthApptFace colours a job. The board sizes it and wires its presses.
        Border WeekCard(JsonElement job, string ymd)
        {
            // Its precedence is only cancelled, completed, the job's color, then violet. Hold and
            // assessment jobs are not tinted here.
            var cancelled = JsonFields.B(job, "cancelled");
            var completed = JsonFields.B(job, "completed");
            var accent = cancelled ? "#EF4444" : completed ? "#10B981"
                : JsonFields.S(job, "color").Length > 0 ? JsonFields.S(job, "color") : "#7C3AED";
            var name = JsonFields.S(job, "name");
            if (name.Length == 0) name = "Appointment";
            var time = JsonFields.S(job, "time");
            var end = JsonFields.S(job, "end");
            var service = JsonFields.S(job, "service");
            var body = new StackPanel { Margin = new Thickness(5, 3, 3, 2) };
            // The time line shows "start – end" when an end is present, otherwise only the start.
            if (time.Length > 0) body.Children.Add(new TextBlock
            {
                Text = end.Length > 0 ? time + " – " + end : time, FontSize = 11, FontWeight = FontWeight.Black,
                Foreground = BrushOf(accent), TextTrimming = TextTrimming.CharacterEllipsis
            });
            body.Children.Add(new TextBlock
            {
                Text = name, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"),
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2,
                TextDecorations = cancelled ? TextDecorations.Strikethrough : null
            });
            if (service.Length > 0) body.Children.Add(new TextBlock
            {
                Text = service, FontSize = 10, Foreground = BrushOf("#475569"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            var face = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("5,*") };
            face.Children.Add(new Border { Background = BrushOf(accent) });
            Grid.SetColumn(body, 1);
            face.Children.Add(body);
            return new Border
            {
                Background = cancelled ? BrushOf("#FEF2F2") : completed ? BrushOf("#ECFDF5") : (IBrush)Brushes.White,
                BorderBrush = BrushOf(accent), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand), Child = face
            };
        }

        /// <summary>
        /// k = 0 gives a and k = 1 gives b; for example, Lerp(1, 1.22, 0.5) = 1.11.
        /// </summary>
        static double Lerp(double a, double b, double k) => a + (b - a) * k;

        // The animation owns only scale and translate, never row height, grid columns, or neighboring bounds.
        static async Task EaseMonth(int token, Func<int> gen, ScaleTransform scale, TranslateTransform lift,
            double toS, double toX, double toY)
        {
            // Eight frames 12 ms apart take roughly 100 ms. Starting values are read from the
            // transforms, so an interrupted ease resumes from wherever the last one stopped.
            const int frames = 8;
            double fromS = scale.ScaleX, fromX = lift.X, fromY = lift.Y;
            // The token is rechecked before every frame, so a superseded ease stops after at most
            // one more step.
            for (int i = 1; i <= frames && token == gen(); i++)
            {
                // Cubic ease-out.
                double k = i / (double)frames; k = 1 - Math.Pow(1 - k, 3);
                scale.ScaleX = scale.ScaleY = Lerp(fromS, toS, k);
                lift.X = Lerp(fromX, toX, k);
                lift.Y = Lerp(fromY, toY, k);
                await Task.Delay(12);
            }
            // Only the current ease snaps to its exact targets, clearing any rounding remainder; a
            // superseded one leaves the values where it stopped.
            if (token != gen()) return;
            scale.ScaleX = scale.ScaleY = toS; lift.X = toX; lift.Y = toY;
        }

        /// <summary>
        /// Returns a select tone and a hover tone for each weekday; Saturday takes the default arm.
        /// </summary>
        static (string select, string hover) DayTone(DateTime dt) => dt.DayOfWeek switch
        {
            DayOfWeek.Sunday => ("#C5DDFF", "#FFE4E6"),
            DayOfWeek.Monday => ("#A8D7F6", "#E0F2FE"),
            DayOfWeek.Tuesday => ("#8FD4E4", "#CCFBF1"),
            DayOfWeek.Wednesday => ("#7EDCC8", "#DCFCE7"),
            DayOfWeek.Thursday => ("#72D9A6", "#F3EEFC"),
            DayOfWeek.Friday => ("#4ECF7A", "#FFEDD5"),
            _ => ("#22C55E", "#F3E8FF")
        };

        /// <summary>
        /// Reads the raw field first and falls back to the pretty field only when the raw one is
        /// empty.
        /// </summary>
        static string Hm(JsonElement job, string raw, string pretty)
        {
            var value = JsonFields.S(job, raw);
            return value.Length > 0 ? value : JsonFields.S(job, pretty);
        }

        /// <summary>
        /// Start is in fractional hours and the grid begins at hour 7, so each hour past 7 moves
        /// the block CalSlot units down. The result is clamped to 0 to 584, so a 6:30 start maps to
        /// 0.
        /// </summary>
        static double FitTop(double start)
        {
            var top = (start - 7) * CalSlot;
            const double maxTop = 612 - 28;
            return top < 0 ? 0 : top > maxTop ? maxTop : top;
        }
        /// <summary>
        /// The block is given at least 84 units, but never more than the room left below top; that
        /// room is floored at 22 so a block near the bottom still shows. For example, with 50 units
        /// of room, 84 becomes 50.
        /// </summary>
        static double FitHeight(double start, double end, double top)
        {
            var avail = CalGrid - top; if (avail < 22) avail = 22;
            var wanted = (end - start) * CalSlot; if (wanted < 84) wanted = 84;
            return wanted > avail ? avail : wanted;
        }

        // Clock helpers: 15-minute cadence in fractional hours.
        static double SnapHour(double h)
        {
            // Rounds to the nearest quarter hour and clamps to 5:00 through 23:45. For example,
            // 9.1 gives 36.4 quarters, which rounds to 36 and returns 9.0, while 4.8 returns 5.
            var v = Math.Round(h * 4) / 4;
            return v < 5 ? 5 : v > 23.75 ? 23.75 : v;
        }
        static string HourLabel(double h)
        {
            // The clamp keeps 24 or more from rolling into the next day. For example, 13.25
            // becomes 795 minutes, which formats as 1:15 PM under a culture that uses AM/PM, and
            // 23.99 becomes 1439 minutes, or 11:59 PM.
            var t = DateTime.Today.AddMinutes((int)Math.Round(Math.Clamp(h, 0, 23.99) * 60));
            return t.ToString("h:mm tt");
        }
        static double ParseHour(string raw)
        {
            // Parsing uses the current culture and keeps only hours and minutes, so "2:30 PM"
            // gives 14.5. Blank or unparsable input gives 8.
            if (!string.IsNullOrWhiteSpace(raw) && DateTime.TryParse(raw, out var dt)) return dt.Hour + dt.Minute / 60.0;
            return 8;
        }
    }
}
