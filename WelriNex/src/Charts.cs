/*
 * Draws three chart controls in code from plain array properties: a smoothed line chart with a
 * dashed projection, a grouped two-bar chart and a doughnut. Each Render call lays out from the
 * current Bounds, paints the data, and records the geometry it drew: line points, bar rectangles,
 * or slice angles with centre and radius. The pointer handlers hit-test against that recorded
 * geometry, so hovering works only after a render, and each control fills its own ChartTip with
 * text built from the same arrays. The line and doughnut charts store a hovered index and call
 * InvalidateVisual so the next render enlarges that item. Setting the array properties does not
 * trigger a redraw by itself.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace WelriNex;

// Natively drawn charts: a monthly line chart, a two-series bar chart, and a doughnut.

/// <summary>Line chart: the prior year and this year as filled lines, plus a dashed projection.</summary>
public class LineChart : Control
{
    // Legend names for the two solid lines.
    public string PriorName { get; set; } = "Prior";
    public string ActualName { get; set; } = "This year";
    /// <summary>
    /// Index i of every array refers to the same month slot. The slot count is the longest of these
    /// four arrays, so a shorter series simply stops before the right edge.
    /// </summary>
    public string[] Labels { get; set; } = Array.Empty<string>();
    public double[] Prior { get; set; } = Array.Empty<double>();
    public double[] Actual { get; set; } = Array.Empty<double>();
    // The projected series, drawn as a dashed line.
    public double[] Projected { get; set; } = Array.Empty<double>();

    // Hit points recorded every render: the line series a hover snaps to.
    private Point[] _priorPts = Array.Empty<Point>();
    private Point[] _actualPts = Array.Empty<Point>();
    private Point[] _projPts = Array.Empty<Point>();
    /// <summary>
    /// _hot is the index of the hovered point within the series named by _hotSet (0 prior, 1 this
    /// year, 2 projected). A value of -1 in both means nothing is hovered.
    /// </summary>
    private int _hot = -1;
    private int _hotSet = -1; // which line the hovered point belongs to
    private readonly ChartTip _tip = new();

    public override void Render(DrawingContext ctx)
    {
        // Bounds is 0 before layout — guard so the first paint draws nothing.
        double w = Bounds.Width, h = Bounds.Height;
        // Returning early also leaves the hit-point arrays from the previous render in place.
        if (w < 20 || h < 20) return;
        int n = Math.Max(Labels.Length, Math.Max(Prior.Length,
            Math.Max(Actual.Length, Projected.Length)));
        if (n == 0) return;

        // max starts at 1 so an empty or all-zero data set never divides by zero. Only the first n
        // values of each series are considered.
        double max = 1;
        void Peek(double[] data)
        { for (int i = 0; i < n && i < data.Length; i++) max = Math.Max(max, data[i]); }
        Peek(Prior); Peek(Actual); Peek(Projected);
        // The 1.08 factor is divided back out wherever max is used below, so gridline labels and
        // point heights both scale to the plain peak. With a peak of 5000, the top gridline reads
        // $5k and the highest point touches it.
        max *= 1.08;

        const double left = 36, top = 8, right = 6;   // room for the y labels
        const double labelH = 36;
        double plotW = Math.Max(1, w - left - right);
        // labelH reserves the strip under the plot for the month labels and the legend.
        double plotH = Math.Max(1, h - top - labelH);
        // Gridlines and their labels
        for (int g = 0; g <= 3; g++)
        {
            // Four lines, g = 0..3, run from the top of the plot down to its baseline. Each label
            // is the value at that height, so a peak of 5000 gives $5k, $3.3k, $1.7k and $0.
            double gy = top + plotH * g / 3.0;
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#F3E8FF")), 1), new Point(left, gy), new Point(w - right, gy));
            var gl = Ft(MoneyShort(max / 1.08 * (1 - g / 3.0)), 9, Color.Parse("#94A3B8"));
            ctx.DrawText(gl, new Point(0, gy - 6));
        }

        // Points are rebuilt on every render so that hover hit-testing in OnPointerMoved matches
        // what was last drawn.
        _priorPts = Points(Prior, n, max / 1.08, left, top, plotW, plotH);
        _actualPts = Points(Actual, n, max / 1.08, left, top, plotW, plotH);
        _projPts = Points(Projected, n, max / 1.08, left, top, plotW, plotH);

        // Closes the smoothed line down to the baseline and back, giving a filled area. Fewer than
        // two points have no area and are skipped.
        static void FillUnder(DrawingContext c, Point[] pts, double baseY, Color col)
        {
            if (pts.Length < 2) return;
            var g = new StreamGeometry();
            using (var sg = g.Open())
            {
                sg.BeginFigure(pts[0], true);
                Curve(sg, pts);
                sg.LineTo(new Point(pts[^1].X, baseY));
                sg.LineTo(new Point(pts[0].X, baseY));
                sg.EndFigure(true);
            }
            c.DrawGeometry(new SolidColorBrush(col, 1), null, g);
        }
        double baseY = top + plotH;
        // Only the prior and current-year series get a fill, and the projection stays a bare
        // dashed line. Fills go first so the curves are drawn on top of them.
        FillUnder(ctx, _priorPts, baseY, Color.Parse("#380E7490"));   // ~22% teal
        FillUnder(ctx, _actualPts, baseY, Color.Parse("#386D28D9"));  // ~22% violet

        static void DrawCurve(DrawingContext c, Point[] pts, Color col, bool dash, int hot)
        {
            if (pts.Length == 0) return;
            // Projected lines are thinner at 1.5 px with a 5-on, 3-off dash. Round caps are what
            // let the one-point case below render as a visible dot.
            var pen = new Pen(new SolidColorBrush(col, 1), dash ? 1.5 : 2)
            {
                DashStyle = dash
                    ? new DashStyle(new double[] { 5, 3 }, 0)
                    : null,
                LineCap = PenLineCap.Round
            };
            if (pts.Length == 1)
            {
                c.DrawLine(pen, pts[0], pts[0]);  // one month: a dot, not a NaN ride
            }
            else
            {
                var g = new StreamGeometry();
                using (var sg = g.Open()) { sg.BeginFigure(pts[0], false); Curve(sg, pts); sg.EndFigure(false); }
                c.DrawGeometry(null, pen, g);
            }
            // Node dots on every point so each month reads as a measurement.
            for (int i = 0; i < pts.Length; i++)
            {
                // The hovered point grows from radius 5 to 7. hot is -1 unless this series owns
                // the hover, so at most one dot is enlarged.
                int r = i == hot ? 7 : 5;
                c.DrawEllipse(new SolidColorBrush(col, 1), new Pen(Brushes.White, 2), pts[i], r, r);
            }
        }
        DrawCurve(ctx, _priorPts, Color.Parse("#0E7490"), false, _hotSet == 0 ? _hot : -1);
        DrawCurve(ctx, _actualPts, Color.Parse("#6D28D9"), false, _hotSet == 1 ? _hot : -1);
        DrawCurve(ctx, _projPts, Color.Parse("#F59E0B"), true, _hotSet == 2 ? _hot : -1);  // dashed amber

        // Labels are thinned when there are more than eight. For n = 12 the stride is ceil(12/6) =
        // 2, so slots 0, 2, 4, 6, 8 and 10 get text.
        int stride = n <= 8 ? 1 : (int)Math.Ceiling(n / 6.0);
        for (int i = 0; i < Labels.Length; i++)
        {
            // x uses the same formula as Points so each label sits under its data point. The clamp
            // keeps the first and last labels inside the control.
            double x = left + (n == 1 ? plotW / 2 : plotW * i / (n - 1.0));
            var lbl = Ft(Labels[i], 9, Color.Parse("#64748B"));
            ctx.DrawText(lbl, new Point(Math.Clamp(x - lbl.Width / 2, 0, Math.Max(0, w - lbl.Width)),
                                        top + plotH + 4));
            // Together with the loop's own i++, this advances i by the full stride.
            i += stride - 1;
        }
        DrawLegend(ctx, w, h);
    }

    private void DrawLegend(DrawingContext ctx, double w, double h)
    {
        // Each tuple is a name, a colour and whether the swatch is dashed; the colours match those
        // passed to DrawCurve.
        var items = new[]
        {
            (PriorName, Color.Parse("#0E7490"), false),     // teal
            (ActualName, Color.Parse("#6D28D9"), false),    // violet
            ("Projected", Color.Parse("#F59E0B"), true)     // dashed amber
        };
        double x = left();
        double y = h - 12;
        foreach (var (name, col, dash) in items)
        {
            var pen = new Pen(new SolidColorBrush(col, 1), 2)
            {
                DashStyle = dash ? new DashStyle(new double[] { 5, 3 }, 0) : null
            };
            ctx.DrawLine(pen, new Point(x, y), new Point(x + 12, y));
            var t = Ft(name, 9, Color.Parse("#4C1D95"));
            ctx.DrawText(t, new Point(x + 15, y - 6));
            x += 15 + t.Width + 10;
            // Once the running x passes 20 px from the right edge, the remaining items are
            // dropped, so a narrow control shows only as many entries as fit.
            if (x > w - 20) break;
        }
        double left() => 36;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        int best = -1;
        int bestSet = -1;
        // bestD starts at the threshold, so a point is chosen only when its score is strictly
        // below 22.
        double bestD = 22; // px; beyond this no point is "hovered"
        void Near(Point[] pts, int set)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                // Vertical distance counts for only 35%, so the cursor mainly snaps by column: a
                // point 10 px to the side and 20 px below scores 10 + 7 = 17 and is hovered. Ties
                // keep the series searched first, since only a strictly smaller score replaces the
                // best.
                double d = Math.Abs(pts[i].X - p.X) + Math.Abs(pts[i].Y - p.Y) * 0.35;
                if (d < bestD) { bestD = d; best = i; bestSet = set; }
            }
        }
        Near(_priorPts, 0); Near(_actualPts, 1); Near(_projPts, 2);
        // If the same point is still under the cursor, this returns early, avoiding a redraw and
        // tooltip refresh on every pixel of movement.
        if (best == _hot && bestSet == _hotSet) return;
        _hot = best; _hotSet = bestSet;
        // The redraw lets Render enlarge the newly hovered dot and shrink the old one.
        InvalidateVisual();
        if (best < 0) { _tip.Hide(); return; }

        string label = best < Labels.Length ? Labels[best] : "";
        // The tooltip heading pairs the full month name with a year read from the label. For the
        // prior series, that year is one earlier.
        int year = PointYear(label, bestSet);
        string head = MonthName(label) + " " + year;
        string[] body = TipLines(bestSet, best, year);
        _tip.Show(this, head, body);
    }

    private string[] TipLines(int set, int i, int year)
    {
        // A missing value reads as 0 rather than throwing when a series is shorter than the slot
        // count.
        double At(double[] data) => i < data.Length ? data[i] : 0;
        switch (set)
        {
            case 0:
                return new[] { "$" + Math.Round(At(Prior)).ToString("N0") + " completed", year + " job revenue" };
            case 1:
            {
                // Before the month is over, a completed total is where it stands TODAY.
                string month = i < Labels.Length ? Labels[i] : "";
                DateTime t = DateTime.Now;
                // The point counts as the still-open month only when three things hold. It must be
                // the last Actual value, its year must be this year, and its expanded month name
                // must start with today's full month name in the current culture.
                bool current = i == Actual.Length - 1 && year == t.Year
                    && MonthName(month).StartsWith(t.ToString("MMMM"), StringComparison.Ordinal);
                string verb = current ? " completed so far in " + MonthName(month) + " " + year + "."
                                      : " completed";
                return new[] { "$" + Math.Round(At(Actual)).ToString("N0") + verb,
                               current ? "This amount will grow as you complete more jobs."
                                       : year + " job revenue" };
            }
            default:
            {
                // Projected point: how much of the projection had been met.
                double actual = At(Actual);
                double proj = At(Projected);
                // miss is never negative, and pct is rounded to one decimal. For example,
                // projected 10000 and completed 8250 give a miss of 1750 and 82.5%; a zero
                // projection gives 0%.
                double miss = Math.Max(0, proj - actual);
                double pct = proj > 0 ? Math.Round(actual / proj * 1000) / 10.0 : 0;
                string missLine = miss > 0 ? "Missed $" + Math.Round(miss).ToString("N0") + " vs completed"
                                           : "No miss — completed met the projection";
                return new[] { "$" + Math.Round(proj).ToString("N0") + " projected for " + year, missLine, pct.ToString("0.#") + "% completion rate" };
            }
        }
    }

    private static int PointYear(string label, int set)
    {
        int current = DateTime.Now.Year;
        // The year is the last token of the label (e.g. "Jun 25", "May 2026").
        var tok = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a numeric last token counts, and a label without one keeps the current year.
        // Two-digit years are read as 20xx, so "Jun 25" yields 2025.
        if (tok.Length > 0 && int.TryParse(tok[^1], out int y))
        {
            if (y < 100) y += 2000;
            current = y;
        }
        // Prior-year points report the year before the label's year.
        return set == 0 ? current - 1 : current;
    }

    private static string MonthName(string label)
    {
        // Only the first three characters are matched, so "June" and "Jun 25" both expand to June.
        // An unmatched label comes back as its first three characters, and an empty one as "this
        // month".
        string m = label.Length >= 3 ? label[..3] : label;
        return m switch
        {
            "Jan" => "January", "Feb" => "February", "Mar" => "March", "Apr" => "April",
            "May" => "May", "Jun" => "June", "Jul" => "July", "Aug" => "August",
            "Sep" => "September", "Oct" => "October", "Nov" => "November", "Dec" => "December",
            _ => m.Length == 0 ? "this month" : m
        };
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        // Clearing both indices removes the enlarged dot on the next render.
        _hot = -1;
        _hotSet = -1;
        _tip.Hide();
        InvalidateVisual();
    }

    /// <summary>
    /// Takes the offered width, or 260 when the width is unbounded, never below 40, with a fixed
    /// height of 160.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new Size(Math.Max(40, double.IsInfinity(available.Width) ? 260 : available.Width), 160);

    private static Point[] Points(double[] data, int n, double max, double left,
        double top, double plotW, double plotH)
    {
        var list = new System.Collections.Generic.List<Point>();
        // Guards the division below. A value equal to max lands on the top edge of the plot and
        // zero lands on the baseline; with plotH 100 and max 5000, a value of 2500 sits 50 px
        // above the baseline.
        if (max < 1) max = 1;
        // Points come out only for indices present in data, so a short series yields fewer points,
        // placed at the same x positions as the full slots.
        for (int i = 0; i < n && i < data.Length; i++)
        {
            double x = left + (n == 1 ? plotW / 2 : plotW * i / (n - 1.0));
            double y = top + plotH - plotH * (data[i] / max);
            list.Add(new Point(x, y));
        }
        return list.ToArray();
    }

    private static void Curve(StreamGeometryContext g, Point[] p)
    {
        // Smooth cubic through every point: each control point follows the
        // neighbours' slope, scaled by the segment lengths.
        for (int i = 0; i < p.Length - 1; i++)
        {
            // At either end the missing neighbour is replaced by the endpoint itself, so the
            // tangent there points straight at the adjacent point.
            var p0 = i == 0 ? p[i] : p[i - 1];
            var p1 = p[i];
            var p2 = p[i + 1];
            var p3 = i + 2 < p.Length ? p[i + 2] : p2;
            var d1 = Dist(p1, p0); var d2 = Dist(p2, p1); var d3 = Dist(p3, p2);
            // Each tangent follows the chord from the previous to the next point, scaled by 0.35
            // times this segment's share of the neighbouring lengths. On the first segment d1 is
            // 0, so k2 is 0.35 and c1 lies 35% of the way toward p2. Zero-length pairs give 0
            // instead of dividing by zero.
            double k2 = d1 + d2 == 0 ? 0 : 0.35 * d2 / (d1 + d2);
            double k3 = d2 + d3 == 0 ? 0 : 0.35 * d2 / (d2 + d3);
            var c1 = new Point(p1.X + k2 * (p2.X - p0.X), p1.Y + k2 * (p2.Y - p0.Y));
            var c2 = new Point(p2.X - k3 * (p3.X - p1.X), p2.Y - k3 * (p3.Y - p1.Y));
            g.CubicBezierTo(c1, c2, p2);
        }
    }

    private static double Dist(Point a, Point b)
    { double dx = a.X - b.X, dy = a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

    /// <summary>
    /// Values of 1000 or more print in thousands with at most one decimal, so 1500 gives $1.5k.
    /// Smaller values print as whole dollars.
    /// </summary>
    private static string MoneyShort(double v) =>
        v >= 1000 ? "$" + (v / 1000).ToString("0.#") + "k" : "$" + Math.Round(v).ToString("0");

    /// <summary>
    /// Shared text factory for this chart: semi-bold Inter at the given size, formatted with the
    /// current culture.
    /// </summary>
    private static FormattedText Ft(string text, double size, Color color) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold), size, new SolidColorBrush(color, 1));
}

/// <summary>Grouped bars: completed (solid) next to booked.</summary>
public class BarChart : Control
{
    public string[] Labels { get; set; } = Array.Empty<string>();
    public double[] A { get; set; } = Array.Empty<double>(); // completed
    public double[] B { get; set; } = Array.Empty<double>(); // booked

    /// <summary>
    /// Bar rectangles are recorded on each render for hover hit-testing. Slots with no value keep a
    /// default zero-size Rect, which Hit rejects by its zero width.
    /// </summary>
    private Rect[] _a = Array.Empty<Rect>();
    private Rect[] _b = Array.Empty<Rect>();
    private readonly ChartTip _tip = new();

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        int n = Math.Max(Labels.Length, Math.Max(A.Length, B.Length));
        if (w < 20 || h < 20 || n == 0) return;   // layout not measured yet

        // The scale peak is taken across both series and is at least 1. Unlike LineChart there is
        // no headroom, so the tallest bar reaches the top gridline.
        double max = 1;
        for (int i = 0; i < n; i++)
        {
            if (i < A.Length) max = Math.Max(max, A[i]);
            if (i < B.Length) max = Math.Max(max, B[i]);
        }

        const double left = 28, top = 6, right = 6;
        double plotW = Math.Max(1, w - left - right);
        // The 34 px under the plot hold the month labels and the legend.
        double plotH = Math.Max(1, h - top - 34);

        // Gridlines: the full 0..3 ladder across the plot.
        for (int g = 0; g <= 3; g++)
        {
            // Unlike the line chart, these gridlines carry no value labels.
            double gy = top + plotH * g / 3.0;
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#E0F2FE"), 1), 1), new Point(left, gy), new Point(w - right, gy));
        }

        // Each month gets an equal slot, and each bar is 32% of the slot, clamped to 4..18 px. For
        // example, plotW 240 with n 12 gives a 20 px slot and 6.4 px bars.
        double step = plotW / n;
        double bw = Math.Min(18, Math.Max(4, step * 0.32));
        _a = new Rect[n];
        _b = new Rect[n];

        for (int i = 0; i < n; i++)
        {
            double center = left + step * i + step / 2;
            // Completed sits just left of the slot centre and booked just right, leaving a 2 px
            // gap between the pair.
            if (i < A.Length) _a[i] = Fill(ctx, A[i], max, center - bw - 1, top, plotH, bw, Color.Parse("#0EA5E9"));
            if (i < B.Length) _b[i] = Fill(ctx, B[i], max, center + 1, top, plotH, bw, Color.Parse("#A78BFA"));
        }

        // Month labels under the bars: every month up to eight, otherwise
        // thinned to about six labels so they don't overlap.
        int stride = n <= 8 ? 1 : (int)Math.Ceiling(n / 6.0);
        for (int i = 0; i < Labels.Length; i += stride)
        {
            double center = left + step * i + step / 2;
            var lbl = Ft(Labels[i], 9, Color.Parse("#64748B"));
            ctx.DrawText(lbl, new Point(Math.Clamp(center - lbl.Width / 2, 0, Math.Max(0, w - lbl.Width)),
                top + plotH + 3));
        }

        // The legend — a grouped bar chart is unreadable without one: this is
        // what makes the two bars mean something. Sits below the month ticks,
        // clear of the plot.
        double lx = left, ly = h - 11;
        // lx advances past each swatch and its text so the two keys sit side by side.
        void Key(string name, Color color)
        {
            ctx.FillRectangle(new SolidColorBrush(color, 1), new Rect(lx, ly - 3, 10, 6), 2);
            var t = Ft(name, 9, Color.Parse("#4C1D95"));
            ctx.DrawText(t, new Point(lx + 13, ly - 6));
            lx += 13 + t.Width + 10;
        }
        Key("Completed", Color.Parse("#0EA5E9"));
        Key("Booked", Color.Parse("#A78BFA"));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        // Slots are walked in order and completed is tested before booked, so the first bar
        // matched within the 2 px slop wins. The tooltip shows that bar's value rounded to a whole
        // number.
        for (int i = 0; i < _a.Length; i++)     // completed
        {
            if (Hit(_a[i], p) && i < A.Length)
            {
                string month = i < Labels.Length ? Labels[i] : "";
                _tip.Show(this, month, new[] { ((int)Math.Round(A[i])).ToString() + " completed",
                                               "Jobs marked completed" });
                return;
            }
            if (Hit(_b[i], p) && i < B.Length)  // booked
            {
                string month = i < Labels.Length ? Labels[i] : "";
                _tip.Show(this, month, new[] { ((int)Math.Round(B[i])).ToString() + " booked",
                                               "On the calendar, not canceled" });
                return;
            }
        }
        // Moving off every bar hides the tooltip. This chart has no hover highlight, so nothing is
        // redrawn.
        _tip.Hide();
    }

    protected override void OnPointerExited(PointerEventArgs e) => _tip.Hide();

    /// <summary>
    /// Width 0 marks an empty slot. Otherwise the rectangle is grown by 2 px on every side so thin
    /// bars are easier to hover.
    /// </summary>
    private static bool Hit(Rect r, Point p) =>
        r.Width > 0 && p.X >= r.X - 2 && p.X <= r.X + r.Width + 2 && p.Y >= r.Y - 2 && p.Y <= r.Y + r.Height + 2;

    /// <summary>
    /// Uses the same sizing rule as LineChart, with a height of 160.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new Size(Math.Max(40, double.IsInfinity(available.Width) ? 260 : available.Width), 160);

    private static Rect Fill(DrawingContext ctx, double v, double max, double x, double top,
        double plotH, double barW, Color color)
    {
        // Bar height is proportional to v over max. The drawn height is at least 1 px, so a zero
        // value still shows a sliver and gets a hoverable rectangle.
        double barH = plotH * (v / Math.Max(1, max));
        var rect = new Rect(x, top + plotH - barH, barW, Math.Max(1, barH));
        ctx.FillRectangle(new SolidColorBrush(color, 1), rect, 4);
        return rect;
    }

    private static FormattedText Ft(string text, double size, Color color) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold), size, new SolidColorBrush(color, 1));
}

/// <summary>Doughnut chart with a legend and a tooltip per slice.</summary>
public class DoughnutChart : Control
{
    public string[] Labels { get; set; } = Array.Empty<string>();
    public double[] Values { get; set; } = Array.Empty<double>();
    /// <summary>
    /// Colors is matched to slices by index; slices beyond its length fall back to a slate grey,
    /// both in the ring and in the legend.
    /// </summary>
    public Color[] Colors { get; set; } = Array.Empty<Color>();

    private readonly ChartTip _tip = new();
    private int _hot = -1;
    // Hit-test geometry recorded on each render: slice angle ranges and centre.
    private Point _center;
    private double _radius;
    /// <summary>
    /// _arcs holds each slice's start and end angle in radians. Angles start at -π/2 (the top) and
    /// increase clockwise on screen, so the last slice ends at 3π/2.
    /// </summary>
    private (double a0, double a1)[] _arcs = Array.Empty<(double, double)>();

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        // Only indices present in both Labels and Values are charted. Negative values count as
        // zero in the total and in their own sweep.
        int n = Math.Min(Labels.Length, Values.Length);
        if (w < 20 || h < 20 || n == 0) return;
        double total = 0;
        for (int i = 0; i < n; i++) total += Math.Max(0, Values[i]);

        double legendW = Math.Min(118, w * 0.42);
        // The ring's diameter is limited by the height and by the width left after the legend, but
        // is never under 36 px. The ring's left edge sits 8 px in.
        double stageW = Math.Max(36, Math.Min(h - 8, w - legendW - 8));
        double r = stageW / 2;
        _radius = r;
        _center = new Point(8 + r, h / 2);
        _arcs = new (double a0, double a1)[n];

        // With nothing to show, a plain grey outline ring is drawn, and _arcs keeps its default
        // (0, 0) entries.
        if (total <= 0)
        {
            ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Color.Parse("#E2E8F0"), 1), 10),
                _center, r * 0.72, r * 0.72);
        }
        else
        {
            double start = -Math.PI / 2;
            for (int i = 0; i < n; i++)
            {
                // Sweep is the slice's share of a full turn, so values 3 and 5 give 3/8·2π and
                // 5/8·2π.
                double sweep = Math.Max(0, Values[i]) / total * Math.PI * 2;
                _arcs[i] = (start, start + sweep);
                var col = i < Colors.Length ? Colors[i] : Color.Parse("#94A3B8");
                // Angles are still recorded for slivers of 1e-3 rad or less, but those slivers are
                // not drawn.
                if (sweep > 1e-3) Slice(ctx, start, start + sweep, col, i == _hot);
                start += sweep;
            }
            // A white disc at 0.58 r paints over the centre, the same radius as the slices' inner
            // edge.
            ctx.DrawEllipse(Brushes.White, null, _center, r * 0.58, r * 0.58);
        }

        // Legend
        double ly = Math.Max(6, _center.Y - n * 9);
        double lx = _center.X + r + 10;
        for (int i = 0; i < n; i++)
        {
            var col = i < Colors.Length ? Colors[i] : Color.Parse("#94A3B8");
            ctx.FillRectangle(new SolidColorBrush(col, 1), new Rect(lx, ly + 1, 8, 8), 2);
            var lbl = new FormattedText(Labels[i], System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold), 9,
                new SolidColorBrush(Color.Parse("#374151"), 1));
            ctx.DrawText(lbl, new Point(lx + 12, ly));
            ly += 16;
        }
    }

    private void Slice(DrawingContext ctx, double a0, double a1, Color color, bool hot)
    {
        // The hovered wedge swells 4% outward — enough to read as the one
        // under the cursor without redrawing the neighbours.
        double r = _radius * (hot ? 1.04 : 1);
        double inner = _radius * 0.58;
        double sweep = a1 - a0;
        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            var p0 = At(a0, r);
            sg.BeginFigure(p0, true);
            // Sweeps within 0.01 rad of a full turn take the two-semicircle path.
            if (sweep >= Math.PI * 2 - 0.01)
            {
                // A lone category is the whole circle, and one 360-degree arc
                // command draws nothing — so a complete ring is two semicircles.
                sg.ArcTo(At(a0 + Math.PI, r), new Size(r, r), 0, true, SweepDirection.Clockwise);
                sg.ArcTo(p0, new Size(r, r), 0, true, SweepDirection.Clockwise);
                sg.LineTo(At(a0, inner));
                sg.ArcTo(At(a0 + Math.PI, inner), new Size(inner, inner), 0, true, SweepDirection.CounterClockwise);
                sg.ArcTo(At(a0, inner), new Size(inner, inner), 0, true, SweepDirection.CounterClockwise);
            }
            else
            {
                // Draws the outer arc clockwise to a1, a straight line in to the inner radius,
                // then the inner arc counterclockwise back to a0. The large-arc flag is set when
                // the sweep exceeds a half turn.
                sg.ArcTo(At(a1, r), new Size(r, r), 0, sweep > Math.PI, SweepDirection.Clockwise);
                sg.LineTo(At(a1, inner));
                sg.ArcTo(At(a0, inner), new Size(inner, inner), 0, sweep > Math.PI,
                    SweepDirection.CounterClockwise);
            }
            sg.EndFigure(true);
        }
        ctx.DrawGeometry(new SolidColorBrush(color, 1), null, g);
    }

    /// <summary>
    /// Converts an angle in radians and a radius into a point around the recorded centre. Because y
    /// points down, increasing angles run clockwise.
    /// </summary>
    private Point At(double a, double r) =>
        new Point(_center.X + Math.Cos(a) * r, _center.Y + Math.Sin(a) * r);

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        double dx = p.X - _center.X, dy = p.Y - _center.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        // hit stays -1 outside the band. The outer limit of 1.06 r still covers a hovered slice
        // swollen to 1.04 r.
        int hit = -1;
        // Inside the ring band only — not the hole, not past the outer edge.
        if (d <= _radius * 1.06 && d >= _radius * 0.5)
        {
            // Atan2 returns values in [-π, π]. After the shift below, theta lies in [-π/2, 3π/2],
            // the same range the recorded arcs cover.
            double theta = Math.Atan2(dy, dx);
            if (theta < -Math.PI / 2) theta += Math.PI * 2; // arcs start at the top
            for (int i = 0; i < _arcs.Length; i++)
            {
                var (a0, a1) = _arcs[i];
                // Compare in the arcs' own (possibly >2π) range.
                double t = theta;
                bool inSlice =
                    (t + Math.PI * 2 >= a0 && t + Math.PI * 2 <= a1) ||
                    (t >= a0 && t <= a1);
                if (inSlice) { hit = i; break; }
            }
        }
        // An unchanged hover returns early; otherwise the redraw swells the new slice and restores
        // the old one.
        if (hit == _hot) return;
        _hot = hit;
        InvalidateVisual();
        if (hit < 0) { _tip.Hide(); return; }
        double total = Values.Sum();
        double v = hit < Values.Length ? Values[hit] : 0;
        // The percentage is taken against the sum of all Values and rounded to a whole number with
        // Math.Round's default to-even rule. For example, 3 of 8 is 37.5 and shows as 38%.
        int pct = total > 0 ? (int)Math.Round(v / total * 100) : 0;
        string label = hit < Labels.Length ? Labels[hit] : "";
        _tip.Show(this, label, new[] { ((int)Math.Round(v)).ToString() + " (" + pct + "%)" });
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _hot = -1;
        _tip.Hide();
        InvalidateVisual();
    }

    /// <summary>
    /// Uses the same width rule as the other charts, but a height of 150.
    /// </summary>
    protected override Size MeasureOverride(Size available) =>
        new Size(Math.Max(40, double.IsInfinity(available.Width) ? 260 : available.Width), 150);
}
