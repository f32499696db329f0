/*
 * Draws one horizontal bar per row and shows a tooltip for the row under the pointer. Render sizes
 * a label column from the widest label, scales each bar against the largest value and records
 * every bar's rectangle in _bars. OnPointerMoved then splits the height into _bars.Length equal
 * rows to find the hovered row, and hands that row's label and value to one shared ChartTip. The
 * data properties are plain setters with no invalidation, so changing them does not by itself
 * redraw the chart.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace WelriNex;

// Compact rows-of-labels bar chart, with per-row tooltips via hit-testing.
public class HBarChart: Control
{
    public string[] Labels { get; set; } = Array.Empty<string>();
    public double[] Values { get; set; } = Array.Empty<double>();
    public Color[] Colors { get; set; } = Array.Empty<Color>();
    public Color Color { get; set; } = Color.Parse("#F59E0B");
    public string CountLabel { get; set; } = "jobs";
    readonly ChartTip _tip = new();
    /// <summary>
    /// This stays empty until a Render draws rows, and while it is empty, pointer moves only hide
    /// the tip.
    /// </summary>
    Rect[] _bars = Array.Empty<Rect>();

    private static FormattedText Ft(string text, double size, Color color) => new(
        text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface("Inter", FontStyle.Normal, FontWeight.SemiBold), size, new SolidColorBrush(color));

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        // The row count is the shorter of Labels and Values, so extra entries in either are
        // ignored.
        int n = Math.Min(Labels.Length, Values.Length);
        if(w < 20 || h < 10 || n == 0) { _bars = Array.Empty<Rect>(); return; }
        // The floor of 1 avoids dividing by zero: with values {0, 0}, maxV is 1 and each bar falls
        // back to the 4 px minimum width.
        double maxV = Math.Max(1, Values.Take(n).Max());
        double rowH = h / n;
        // Size the label column to the actual widest label,
        // bounded so one long string cannot crush the plot, and truncate
        // each label to whatever fits rather than letting it overlap.
        double labelW = 64;
        for(int i = 0; i < n; i++) {
            FormattedText ft = Ft(Labels[i], 12, Color.Parse("#1E293B"));
            labelW = Math.Max(labelW, ft.Width + 10);
        }
        // With w = 300 the column is capped at 138 px, and longer labels are trimmed with an
        // ellipsis below.
        labelW = Math.Min(labelW, Math.Max(88, w * 0.46));
        _bars = new Rect[n];
        // Faint vertical guides behind the bars at thirds.
        for(int g = 0; g <= 3; g++) {
            double x = labelW + (w - labelW) * g / 3.0;
            ctx.DrawLine(new Pen(new SolidColorBrush(Color.Parse("#FEF3C7"))), new Point(x, 2), new Point(x, h - 2));
        }
        for(int i = 0; i < n; i++)
        {
            double y = rowH * i;
            FormattedText label = Ft(Labels[i], 12, Color.Parse("#1E293B"));
            label.MaxTextWidth = Math.Max(40, labelW - 8);
            label.Trimming = TextTrimming.CharacterEllipsis;
            double ty = y + Math.Max(0, (rowH - label.Height) / 2);
            ctx.DrawText(label, new Point(0, ty));
            double barL = labelW;
            // 28 px are kept for the value text; for example, w = 300 and labelW = 100 give 172
            // px, so a value of 5 against a max of 10 draws an 86 px bar.
            double barW = Math.Max(12, w - labelW - 28) * (Values[i] / maxV);
            double barH = Math.Clamp(rowH * 0.52, 12, 22);
            double barY = y + (rowH - barH) / 2;
            // Per-row color when supplied; otherwise uniform.
            Color barColor = i < Colors.Length ? Colors[i] : Color;
            var rect = new Rect(barL, barY, Math.Max(4, barW), barH);
            _bars[i] = rect;
            ctx.FillRectangle(new SolidColorBrush(barColor), rect, 4);
            // Value sits just right of the bar, so a thin bar never buries it.
            FormattedText val = Ft(((int)Values[i]).ToString(), 12, Color.Parse("#334155"));
            ctx.DrawText(val, new Point(barL + barW + 6, ty));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var p = e.GetPosition(this);
        for(int i = 0; i < _bars.Length; i++) {
            // This uses the same equal-height split as Render, so hover rows line up with the
            // drawn rows.
            double rowH = Bounds.Height / Math.Max(1, _bars.Length);
            if(p.Y >= rowH * i && p.Y < rowH * (i + 1)) {
                string label = i < Labels.Length ? Labels[i] : "";
                int value = i < Values.Length ? (int)Values[i] : 0;
                _tip.Show(this, label, new[] { value + " " + CountLabel });
                return;
            }
        }
        _tip.Hide();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        _tip.Hide();
    }

    protected override Size MeasureOverride(Size available)
    {
        int rows = Math.Max(1, Math.Min(Math.Max(Labels.Length, 1), Math.Max(Values.Length, 1)));
        // The height allows 28 px per row, with at least 120 px, and an unbounded width falls back
        // to 260 px.
        int h = Math.Max(120, rows * 28);
        double w = double.IsInfinity(available.Width) ? 260 : available.Width;
        return new Size(Math.Max(40, w), h);
    }
}
