/*
 * Turns chart data parsed from JSON into a custom Avalonia control that draws a bar, line, pie or
 * doughnut chart and shows a hover tip. The static From method fills the labels, series, colours
 * and period breaks, and Render picks a drawing routine from the chart kind. The bar and line
 * routines share the y-axis, x-axis and legend helpers, and each one records a hit rectangle for
 * every data point. OnPointerMoved searches those rectangles to find which value to show in the
 * tip. Every drawing pass rebuilds the hit data, so the tip always matches the last frame drawn.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;

namespace WelriNex;

/// <summary>The native chart behind the report panels: the labels, datasets, and colours of a report's chart data,
/// drawn with Avalonia shapes and with a hover tip.</summary>
internal sealed class ReportChart : Control
{
    public string Kind { get; set; } = "bar";
    public string Unit { get; set; } = "money";
    public string[] Labels { get; set; } = [];
    public ReportSeries[] Series { get; set; } = [];
    /// <summary>
    /// Each break starts a tinted band at its index, and the band runs until the next break's
    /// index.
    /// </summary>
    public (int index, string label)[] Breaks { get; set; } = [];
    private readonly ChartTip _tip = new();
    /// <summary>
    /// _hit and _hitSeries are parallel arrays. Entry k holds a point's hover rectangle and its
    /// key, which is the series index times 100000 plus the point index.
    /// </summary>
    private Rect[] _hit = [];
    private int[] _hitSeries = [];

    /// <summary>
    /// Empty or missing chartType and unit fall back to "bar" and "money". Datasets without a
    /// usable data array get an empty Data array.
    /// </summary>
    public static ReportChart From(JsonElement data)
    {
        var labels = JsonFields.Strings(data, "labels").ToArray();
        var series = new List<ReportSeries>();
        foreach (var ds in JsonFields.List(data, "datasets"))
        {
            var s = new ReportSeries { Label = JsonFields.S(ds, "label"), Data = Nums(ds), Dash = ds.TryGetProperty("borderDash", out var bd) && bd.ValueKind == JsonValueKind.Array && bd.GetArrayLength() > 0, FillUnder = JsonFields.B(ds, "fill") };
            var border = CssColor(JsonFields.S(ds, "borderColor"), default);
            // A missing backgroundColor leaves an Undefined element, so it falls through to the
            // single-colour branch with the translucent default fill.
            var bg = ds.TryGetProperty("backgroundColor", out var bgEl) ? bgEl : default;
            if (bg.ValueKind == JsonValueKind.Array) // pies/doughnuts: one colour per slice
            {
                var pts = new List<Color>();
                foreach (var b in bg.EnumerateArray()) pts.Add(CssColor(b.ValueKind == JsonValueKind.String ? b.GetString() ?? "" : b.ToString(), Color.Parse("#94A3B8")));
                s.Points = pts.ToArray();
                s.Color = pts.Count > 0 ? pts[0] : Color.Parse("#7C3AED");
                s.Fill = s.Color;
            }
            else
            {
                var fill = CssColor(bg.ValueKind == JsonValueKind.String ? bg.GetString() ?? "" : "", Color.Parse("#337C3AED"));
                s.Fill = fill;
                // With no visible border colour, the series colour is the fill with its alpha
                // forced to 255.
                s.Color = border.A == 0 ? Opaque(fill) : border;
            }
            series.Add(s);
        }
        var breaks = new List<(int, string)>();
        // Each break is an object with an index and a label, and they are used in the order given.
        foreach (var b in JsonFields.List(data, "monthBreaks")) breaks.Add((JsonFields.I(b, "index"), JsonFields.S(b, "label")));
        return new ReportChart
        {
            Kind = JsonFields.S(data, "chartType").Length == 0 ? "bar" : JsonFields.S(data, "chartType"),
            Unit = JsonFields.S(data, "unit").Length == 0 ? "money" : JsonFields.S(data, "unit"),
            Labels = labels, Series = series.ToArray(), Breaks = breaks.ToArray(),
        };
    }

    public override void Render(DrawingContext ctx)
    {
        // Any kind other than doughnut, pie or line is drawn as bars.
        if (Kind == "doughnut" || Kind == "pie") { DrawDoughnut(ctx); return; }
        if (Kind == "line") { DrawLines(ctx); return; }
        DrawBars(ctx);
    }

    private void DrawBars(DrawingContext ctx)
    {
        var w = Bounds.Width; var h = Bounds.Height;
        // The slot count is the larger of the label count and the longest series, so extra data
        // points still get a slot even without a label.
        int n = Math.Max(Labels.Length, Series.Select(s => s.Data.Length).DefaultIfEmpty(0).Max());
        if (w < 30 || h < 30 || n == 0 || Series.Length == 0) return;
        // max starts at 1 and counts only positive values, so all-zero or negative data never
        // divides by zero.
        double max = 1; foreach (var s in Series) foreach (var v in s.Data) if (v is double d && d > 0) max = Math.Max(max, d);
        const double left = 46, top = 22, rightPad = 8, bottomPad = 52;
        double plotW = Math.Max(1, w - left - rightPad), plotH = Math.Max(1, h - top - bottomPad);
        DrawY(ctx, max, left, top, plotW, plotH, w - rightPad);
        double slot = plotW / n;
        int seriesCount = Math.Max(1, Series.Length);
        // Each series gets 72% of the slot, clamped to between 3 and 22 pixels. For example, a
        // 60-pixel slot shared by 2 series gives 21.6 pixels per bar.
        double barW = Math.Min(22, Math.Max(3, slot * 0.72 / seriesCount));
        var hits = new List<Rect>(); var hitS = new List<int>();
        // The bands are drawn before the bars so that the bars paint on top of them.
        if (Breaks.Length > 0) DrawBreaks(ctx, n, left, top, slot, plotH);
        for (int i = 0; i < n; i++)
        {
            double center = left + slot * i + slot / 2;
            // The group width is the bars plus a 1-pixel gap between neighbours, and it is centred
            // on the slot.
            double group = barW * seriesCount + (seriesCount - 1);
            double x0 = center - group / 2;
            for (int si = 0; si < Series.Length; si++)
            {
                double v = i < Series[si].Data.Length ? Series[si].Data[i] ?? 0 : 0;
                // Negative values are drawn with zero height.
                double bh = plotH * (Math.Max(0, v) / max);
                // Any positive value gets at least 1 pixel of height so that tiny values stay
                // visible.
                var rect = new Rect(x0 + si * (barW + 1), top + plotH - bh, barW, Math.Max(v > 0 ? 1 : 0, bh));
                // A per-point colour list, as used for slice colours, overrides the series colour
                // bar by bar.
                var col = Series[si].Points is { } pts && i < pts.Length ? pts[i] : Series[si].Color;
                if (rect.Height > 0) ctx.FillRectangle(new SolidColorBrush(col), rect, 3);
                // A hit entry is recorded even when the bar has no height, so hit indices stay in
                // step with series and slot.
                hits.Add(rect); hitS.Add(si * 100000 + i);
            }
        }
        _hit = hits.ToArray(); _hitSeries = hitS.ToArray();
        DrawX(ctx, n, left, slot, top + plotH, w, centerSlot: true);
        DrawLegend(ctx, left, h - 16);
    }

    private void DrawLines(Avalonia.Media.DrawingContext ctx)
    {
        var w = Bounds.Width; var h = Bounds.Height;
        int n = Math.Max(Labels.Length, Series.Select(s => s.Data.Length).DefaultIfEmpty(0).Max());
        if (w < 30 || h < 30 || n == 0 || Series.Length == 0) return;
        double max = 1; foreach (var s in Series) foreach (var v in s.Data) if (v is double d) max = Math.Max(max, d);
        const double left = 46, top = 16, rightPad = 8, bottomPad = 52;
        double plotW = Math.Max(1, w - left - rightPad), plotH = Math.Max(1, h - top - bottomPad);
        // A single point is centred. Otherwise points are spread from the left edge to the right
        // edge, with n - 1 gaps between them.
        double X(int i) => left + (n == 1 ? plotW / 2 : plotW * i / (n - 1));
        double Y(double v) => top + plotH - plotH * (v / max);
        DrawY(ctx, max, left, top, plotW, plotH, w - rightPad);
        var hits = new List<Rect>(); var hitS = new List<int>();
        foreach (var s in Series)
        {
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                bool started = false;
                for (int i = 0; i < s.Data.Length && i < n; i++)
                {
                    // A null value ends the current figure, so the line shows a gap there and
                    // starts again at the next non-null point.
                    if (s.Data[i] is null) { started = false; continue; }
                    var p = new Avalonia.Point(X(i), Y(s.Data[i]!.Value));
                    if (!started) { g.BeginFigure(p, false); started = true; } else g.LineTo(p);
                }
            }
            // Series marked Dash in From are stroked with a 6-on, 4-off pattern.
            var pen = new Avalonia.Media.Pen(new SolidColorBrush(s.Color), 2) { LineJoin = Avalonia.Media.PenLineJoin.Round, DashStyle = s.Dash ? new DashStyle(new double[] { 6, 4 }, 0) : null };
            ctx.DrawGeometry(null!, pen, geo);
            for (int i = 0; i < s.Data.Length && i < n; i++)
            {
                if (s.Data[i] is not { } v) continue;
                var p = new Avalonia.Point(X(i), Y(v));
                ctx.DrawEllipse(new SolidColorBrush(s.Color), null, p, 3, 3);
                // Each dot gets a 16×16 hover square centred on it, which is easier to hit than
                // the 3-pixel marker.
                hits.Add(new Rect(p.X - 8, p.Y - 8, 16, 16)); hitS.Add(Array.IndexOf(Series, s) * 100000 + i);
            }
        }
        _hit = hits.ToArray(); _hitSeries = hitS.ToArray();
        // For lines the label spacing passed on is the distance between points, and the labels are
        // not shifted to a slot centre.
        DrawX(ctx, n, left, n == 1 ? plotW : plotW / Math.Max(1, n - 1), top + plotH, w, centerSlot: false);
        DrawLegend(ctx, left, h - 16);
    }

    private void DrawDoughnut(DrawingContext ctx)
    {
        var w = Bounds.Width; var h = Bounds.Height;
        var s0 = Series.Length > 0 ? Series[0] : null;
        // Only the first series is drawn, and only for indices that have both a label and a value.
        int n = Math.Min(Labels.Length, s0?.Data.Length ?? 0);
        if (w < 30 || h < 30 || s0 is null || n == 0) return;
        double total = 0; for (int i = 0; i < n; i++) total += Math.Max(0, s0.Data[i] ?? 0);
        double legendW = Math.Min(180, w * 0.38);
        // The radius leaves room for a legend column of up to 180 pixels or 38% of the width, with
        // a floor of a 40-pixel diameter.
        double r = Math.Max(40, Math.Min(h - 16, w - legendW - 16)) / 2;
        var c = new Avalonia.Point(12 + r, h / 2);
        // Slices start at 12 o'clock (−π/2) and move clockwise.
        double a0 = -Math.PI / 2;
        for (int i = 0; i < n; i++)
        {
            double v = Math.Max(0, s0.Data[i] ?? 0);
            // A zero total makes every sweep 0, so nothing is filled.
            double sweep = total <= 0 ? 0 : v / total * Math.PI * 2;
            var col = s0.Points is { } pts && i < pts.Length ? pts[i] : Palette(i);
            // Slivers under 0.001 radians are skipped, but the angle still advances past them so
            // later slices stay in place.
            if (sweep > 0.001) Slice(ctx, c, r, a0, a0 + sweep, col);
            a0 += sweep;
        }
        // The white disk's radius matches Slice's inner radius of 0.58, so it covers the ring's
        // hole.
        ctx.DrawEllipse(Avalonia.Media.Brushes.White, null, c, r * 0.58, r * 0.58);
        // The legend rows are 18 pixels apart, so starting 9 pixels per row above centre keeps the
        // block vertically centred.
        double ly = Math.Max(8, c.Y - n * 9);
        double lx = c.X + r + 14;
        for (int i = 0; i < n; i++)
        {
            var col = s0.Points is { } pts && i < pts.Length ? pts[i] : Palette(i);
            ctx.FillRectangle(new SolidColorBrush(col), new Rect(lx, ly + 2, 10, 10), 2);
            var t = Ft(Labels[i], 12, Color.Parse("#374151"));
            ctx.DrawText(t, new Avalonia.Point(lx + 16, ly));
            ly += 18;
        }
        // The doughnut records no hit areas, so hovering over it never shows a tip.
        _hit = []; _hitSeries = [];
    }

    private static void Slice(DrawingContext ctx, Avalonia.Point c, double radius, double a0, double a1, Color color)
    {
        // At returns the point at angle a on a circle of radius r around the centre.
        Avalonia.Point At(double a, double r) => new(c.X + Math.Cos(a) * r, c.Y + Math.Sin(a) * r);
        if (a1 - a0 >= Math.PI * 2 - 0.0001) a1 = a0 + Math.PI * 2 - 0.0001; // a full ring: an arc back to its own start point draws nothing
        double inner = radius * 0.58, sweep = a1 - a0;
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(At(a0, radius), true);
            // The large-arc flag is set when the slice is wider than π, so the arc takes the long
            // way round. The outer arc runs clockwise and the inner arc comes back
            // counter-clockwise.
            g.ArcTo(At(a1, radius), new Avalonia.Size(radius, radius), 0, sweep > Math.PI, Avalonia.Media.SweepDirection.Clockwise);
            g.LineTo(At(a1, inner));
            g.ArcTo(At(a0, inner), new Avalonia.Size(inner, inner), 0, sweep > Math.PI, Avalonia.Media.SweepDirection.CounterClockwise);
            g.EndFigure(true);
        }
        ctx.DrawGeometry(new SolidColorBrush(color), null, geo);
    }

    private void DrawBreaks(DrawingContext ctx, int n, double left, double top, double slot, double plotH)
    {
        for (int b = 0; b < Breaks.Length; b++)
        {
            // Example: breaks at indices 0 and 4 with n = 10 cover slots 0–3 and 4–9.
            int a = Breaks[b].index, end = (b + 1 < Breaks.Length ? Breaks[b + 1].index : n) - 1;
            if (end < a) continue;
            double x0 = left + slot * a, x1 = left + slot * (end + 1);
            var fill = b % 2 == 0 ? Color.Parse("#090F172A") : Color.Parse("#1210B981");
            ctx.FillRectangle(new SolidColorBrush(fill), new Rect(x0, top, Math.Max(0, x1 - x0), plotH), 0);
            // The first band has no divider line, and every later band has a line at its left
            // edge.
            if (b > 0) ctx.DrawLine(new Avalonia.Media.Pen(new SolidColorBrush(Color.Parse("#047857")), 2), new Avalonia.Point(x0, top), new Avalonia.Point(x0, top + plotH));
            var t = Ft(Breaks[b].label, 11, Color.Parse("#064E3B"));
            // The label is centred over its band, 16 pixels above the plot, and is kept from
            // starting left of the plot.
            ctx.DrawText(t, new Avalonia.Point(Math.Max(left, (x0 + x1) / 2 - t.Width / 2), top - 16));
        }
    }

    private void DrawY(DrawingContext ctx, double max, double left, double top, double plotW, double plotH, double right)
    {
        // Four grid lines split the plot into thirds, labelled top to bottom as max, 2/3 max, 1/3
        // max and 0.
        for (int i = 0; i <= 3; i++)
        {
            double y = top + plotH * i / 3;
            ctx.DrawLine(new Avalonia.Media.Pen(new SolidColorBrush(Color.Parse("#F3F4F6"))), new Avalonia.Point(left, y), new Avalonia.Point(right, y));
            double v = max * (1 - i / 3.0);
            var t = Ft(Fmt(v), 10, Color.Parse("#94A3B8"));
            ctx.DrawText(t, new Avalonia.Point(Math.Max(0, left - t.Width - 4), y - 7));
        }
    }

    private void DrawX(DrawingContext ctx, int n, double left, double slot, double y, double w, bool centerSlot)
    {
        // For more than 8 points only every step-th label is drawn. For example, 20 labels give a
        // step of 3, so 7 labels are shown.
        int step = n <= 8 ? 1 : (int)Math.Ceiling(n / 8.0);
        for (int i = 0; i < Labels.Length; i += step)
        {
            double cx = centerSlot ? left + slot * i + slot / 2 : left + slot * i;
            var t = Ft(Labels[i], 10, Color.Parse("#64748B"));
            // Each label is centred on its x position, but clamped so that it stays inside the
            // control's width.
            ctx.DrawText(t, new Avalonia.Point(Math.Clamp(cx - t.Width / 2, 0, Math.Max(0, w - t.Width)), y + 4));
        }
    }

    private void DrawLegend(DrawingContext ctx, double x, double y)
    {
        foreach (var s in Series)
        {
            if (s.Dash) ctx.DrawLine(new Avalonia.Media.Pen(new SolidColorBrush(s.Color), 2) { DashStyle = new DashStyle(new double[] { 5, 3 }, 0) }, new Avalonia.Point(x, y), new Avalonia.Point(x + 14, y));
            else ctx.FillRectangle(new SolidColorBrush(s.Color), new Rect(x, y - 4, 12, 8), 2);
            var t = Ft(s.Label.Length == 0 ? "Value" : s.Label, 11, Color.Parse("#4C1D95"));
            ctx.DrawText(t, new Avalonia.Point(x + 16, y - 8));
            // The next legend item starts after the swatch, the label text and an 8-pixel gap.
            x += 22 + t.Width + 8;
        }
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        for (int i = 0; i < _hit.Length; i++)
            if (_hit[i].Contains(p) || (_hit[i].Width <= 1 && Math.Abs(_hit[i].X - p.X) < 10 && p.Y >= _hit[i].Y - 8))
            {
                // The key packed in DrawBars or DrawLines is split again here. For example, 200007
                // gives series 2, point 7.
                int key = _hitSeries[i]; int si = key / 100000, idx = key % 100000;
                if (si < 0 || si >= Series.Length) return;
                var v = idx < Series[si].Data.Length ? Series[si].Data[idx] : null;
                string label = idx < Labels.Length ? Labels[idx] : "";
                // The tip uses the exact format. A null value shows a dash.
                _tip.Show(this, label, [$"{Series[si].Label}  {(v is double d ? Fmt(d, exact: true) : "—")}"]);
                return;
            }
        _tip.Hide();
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e) => _tip.Hide();

    /// <summary>
    /// Axis labels are compact: with the money unit, 12500 becomes "$12.5k". Exact tip values use
    /// the current culture's currency format with no decimals.
    /// </summary>
    private string Fmt(double v, bool exact = false)
    {
        if (Unit == "percent") return v.ToString(exact ? "0.0" : "0.#", CultureInfo.CurrentCulture) + "%";
        if (Unit == "count") return Math.Round(v).ToString("N0", CultureInfo.CurrentCulture);
        if (!exact && Math.Abs(v) >= 1000) return "$" + (v / 1000).ToString("0.#", CultureInfo.CurrentCulture) + "k";
        if (!exact) return "$" + Math.Round(v).ToString("N0", CultureInfo.CurrentCulture);
        return v.ToString("C0", CultureInfo.CurrentCulture);
    }

    private static double?[] Nums(System.Text.Json.JsonElement ds)
    {
        var list = new List<double?>();
        // A missing or non-array data property gives an empty series.
        if (!ds.TryGetProperty("data", out var arr) || arr.ValueKind != JsonValueKind.Array) return [];
        foreach (var x in arr.EnumerateArray())
        {
            if (x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var v)) list.Add(v);
            else if (x.ValueKind == JsonValueKind.String && double.TryParse(x.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var u)) list.Add(u);
            else list.Add(null);
        }
        return list.ToArray();
    }

    /// <summary>CSS colours ("#7C3AED", "rgba(124, 58, 237, 0.2)") → Avalonia colour, or the fallback.</summary>
    private static Color CssColor(string raw, Color fallback)
    {
        raw = (raw ?? "").Trim();
        if (raw.Length == 0) return fallback;
        if (raw.StartsWith('#'))
        {
            try { return Color.Parse(raw); } catch { return fallback; }
        }
        if (raw.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            int open = raw.IndexOf('('), close = raw.IndexOf(')');
            if (open < 0 || close < open) return fallback;
            var parts = raw.Substring(open + 1, close - open - 1).Split(',');
            if (parts.Length < 3) return fallback;
            if (!int.TryParse(parts[0].Trim(), out int r) || !int.TryParse(parts[1].Trim(), out int g) || !int.TryParse(parts[2].Trim(), out int bl)) return fallback;
            // Alpha is read as a fraction from 0 to 1 and scaled to a byte. For example, 0.2 gives
            // 51. If a fourth part is present but cannot be parsed, TryParse leaves a at 0.
            double a = 1; if (parts.Length > 3) double.TryParse(parts[3].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out a);
            return Color.FromArgb((byte)Math.Clamp(a * 255, 0, 255), (byte)Math.Clamp(r, 0, 255), (byte)Math.Clamp(g, 0, 255), (byte)Math.Clamp(bl, 0, 255));
        }
        return fallback;
    }

    private static Color Opaque(Color c) => Color.FromArgb(255, c.R, c.G, c.B);

    private static Color Palette(int i)
    {
        string[] p = ["#10B981", "#0EA5E9", "#8B5CF6", "#F59E0B", "#F43F5E", "#14B8A6", "#6366F1", "#F97316"];
        // The eight colours repeat, so slice 9 gets the second colour.
        return Color.Parse(p[i % p.Length]);
    }

    /// <summary>
    /// Every chart text uses semi-bold Inter in the current culture, laid out left to right.
    /// </summary>
    private static FormattedText Ft(string text, double size, Color color) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Inter", weight: FontWeight.SemiBold), size, new SolidColorBrush(color));
}
