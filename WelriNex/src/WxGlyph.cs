/*
 * Draws a small weather icon whose picture depends on the free-text Kind property. Render fits a
 * 32-unit square design grid into the control's bounds, centred, and passes a point-mapping
 * function to the drawing helpers. Family reduces the condition text to one of eight families by
 * keyword, and the switch combines helpers for each family. Every helper paints a wide white halo
 * stroke first and then the coloured shape on top, so each family shares the same look.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WelriNex
{
    public sealed class WxGlyph : Control
    {
        /// <summary>
        /// Holds the raw condition text; the default "cloud" falls through Family to the plain
        /// cloud glyph.
        /// </summary>
        public static readonly StyledProperty<string> KindProperty =
            AvaloniaProperty.Register<WxGlyph, string>(nameof(Kind), "cloud");

        public string Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        static WxGlyph()
        {
            // Registering Kind here makes any change to it invalidate the visual, so Render runs
            // again without an explicit redraw call.
            AffectsRender<WxGlyph>(KindProperty);
        }

        public override void Render(DrawingContext dc)
        {
            // The glyph stays square, so only the shorter side counts; below 8 pixels nothing is
            // drawn at all.
            double size = Math.Min(Bounds.Width, Bounds.Height);
            if (size < 8) return;
            // k is pixels per design unit. For bounds 64×48, size is 48 and k is 1.5, ox is 8 and
            // oy is 0, so p(16,16) maps to (32,24), the centre of the control.
            double k = size / 32.0;
            double ox = (Bounds.Width - size) / 2.0;
            double oy = (Bounds.Height - size) / 2.0;
            Point p(double x, double y) => new Point(ox + x * k, oy + y * k);

            switch (Family(Kind))
            {
                case "sun":    DrawSun(dc, p, k, 16, 16, 1.15); break;
                // The cloud is drawn second at scale 0.68, shifted down and right, so it covers
                // the lower right part of the smaller sun.
                case "partly": DrawSun(dc, p, k, 10, 10.5, 1.05); DrawCloud(dc, p, k, 5.5, 7, 0.68); break;
                case "fog":    DrawFog(dc, p, k); break;
                case "snow":   DrawCloud(dc, p, k, 0, 0, 1); DrawSnow(dc, p, k); break;
                case "drizzle":DrawCloud(dc, p, k, 0, 0, 1); DrawRain(dc, p, k, 3, 0.75); break;
                // Rain and storm lift the cloud one unit so it leaves room for the drops or bolt
                // below it.
                case "rain":   DrawCloud(dc, p, k, 0, -1, 1); DrawRain(dc, p, k, 4, 1.0); break;
                case "storm":  DrawCloud(dc, p, k, 0, -1, 1); DrawBolt(dc, p, k); break;
                default:       DrawCloud(dc, p, k, 0, 0, 1); break;
            }
        }

        // Map any condition text to one of eight glyph families.
        // Order matters: check the most specific words first.
        private static string Family(string raw)
        {
            // A null Kind becomes empty text and ends up as "cloud". Because && binds tighter than
            // ||, the partly test matches "cloud-sun", "partly", or any text holding both "cloud"
            // and "sun". "thunder rain" returns storm, not rain, since storm is tested first.
            string s = (raw ?? "").ToLowerInvariant();
            if (s.Contains("bolt") || s.Contains("thunder") || s.Contains("storm")) return "storm";
            if (s.Contains("snow") || s.Contains("flurr") || s.Contains("ice") || s.Contains("flake")) return "snow";
            if (s.Contains("drizzle")) return "drizzle";
            if (s.Contains("rain") || s.Contains("shower")) return "rain";
            if (s.Contains("fog") || s.Contains("smog") || s.Contains("mist") || s.Contains("haze")) return "fog";
            if ((s.Contains("cloud-sun") || s.Contains("partly") || s.Contains("cloud") && s.Contains("sun"))) return "partly";
            if (s.Contains("sun") || s.Contains("clear")) return "sun";
            return "cloud";
        }

        // -- drawing primitives ---------------------------------------------

        private static void DrawSun(DrawingContext dc, Func<double,double,Point> p, double k, double cx, double cy, double s)
        {
            var ray = new SolidColorBrush(Color.Parse("#F97316"));
            var fill = new SolidColorBrush(Color.Parse("#FBBF24"));
            var core = new SolidColorBrush(Color.Parse("#FEF3C7"));
            var glow = new SolidColorBrush(Color.Parse("#66FDE68A"));
            // white halo ring keeps the glyph legible over any background
            var haloPen = new Pen(Brushes.White, Math.Max(3.4, 3.4 * k), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            // The halo rays run from 5.4 to 10.2 units, which is wider than the coloured rays' 6.1
            // to 9.4 span. This leaves a white margin at both ends of each ray. Coordinates pass
            // through p, so only s scales them here.
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4.0;
                dc.DrawLine(haloPen, p(cx + Math.Cos(a) * 5.4 * s, cy + Math.Sin(a) * 5.4 * s),
                                     p(cx + Math.Cos(a) * 10.2 * s, cy + Math.Sin(a) * 10.2 * s));
            }
            dc.DrawEllipse(Brushes.White, haloPen, p(cx, cy), 6.4 * k * s, 6.4 * k * s);
            // Ellipse radii are in pixels, so k is applied explicitly. The semi-transparent glow
            // sits over the white halo disk and the inner part of each halo ray.
            dc.DrawEllipse(glow, null, p(cx, cy), 9.2 * k * s, 9.2 * k * s);
            // colour pass
            var rayPen = new Pen(ray, Math.Max(1.6, 2.1 * k), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4.0;
                dc.DrawLine(rayPen, p(cx + Math.Cos(a) * 6.1 * s, cy + Math.Sin(a) * 6.1 * s),
                                    p(cx + Math.Cos(a) * 9.4 * s, cy + Math.Sin(a) * 9.4 * s));
            }
            dc.DrawEllipse(fill, new Pen(ray, Math.Max(1.0, 1.2 * k), null, PenLineCap.Flat, PenLineJoin.Miter, 10), p(cx, cy), 5.1 * k * s, 5.1 * k * s);
            dc.DrawEllipse(core, null, p(cx, cy), 2.5 * k * s, 2.5 * k * s);
        }

        // Cloud: overlapping puffs with a white halo.
        private static void DrawCloud(DrawingContext dc, Func<double,double,Point> p, double k, double dx, double dy, double s)
        {
            var puff = new SolidColorBrush(Color.Parse("#E0F2FE"));
            double hw = Math.Max(3.4, 3.1 * k);
            var ringPen = new Pen(new SolidColorBrush(Color.Parse("#0369A1")), Math.Max(1.2, 1.5 * k), null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            var haloPen = new Pen(Brushes.White, hw, null, PenLineCap.Round, PenLineJoin.Miter, 10);
            // C scales a point around the grid point (16,15) by s and then shifts it by (dx,dy).
            // With the partly values s=0.68, dx=5.5 and dy=7, C(12,16) becomes p(18.78, 22.68).
            Point C(double x, double y) => p(16 + dx + (x - 16) * s, 15 + dy + (y - 15) * s);
            void Blob(double x, double y, double rx, double ry)
            {
                // The extra 0.4 pixel on each radius stays constant and does not scale with the
                // glyph.
                dc.DrawEllipse(Brushes.White, haloPen, C(x, y), rx * k * s + 0.4, ry * k * s + 0.4);
            }
            // All three halo blobs are drawn before any coloured puff, so no white outline crosses
            // a neighbouring puff.
            Blob(12, 16, 5.4, 4.3);
            Blob(17.2, 13.4, 6.6, 5.3);
            Blob(22.2, 16.2, 4.6, 3.7);
            dc.DrawEllipse(puff, ringPen, C(12, 16), 5.4 * k * s, 4.3 * k * s);
            dc.DrawEllipse(puff, ringPen, C(17.2, 13.4), 6.6 * k * s, 5.3 * k * s);
            dc.DrawEllipse(puff, ringPen, C(22.2, 16.2), 4.6 * k * s, 3.7 * k * s);
            // This flat, unoutlined ellipse paints puff colour across the lower band where the
            // three rings overlap.
            dc.DrawEllipse(puff, null, C(17, 17.2), 8 * k * s, 2.6 * k * s);
        }

        private static void DrawRain(DrawingContext dc, Func<double,double,Point> p, double k, int n, double weight)
        {
            var haloPen = new Pen(Brushes.White, Math.Max(3.6, 4 * k * weight), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            var dropPen = new Pen(new SolidColorBrush(Color.Parse("#2563EB")), Math.Max(1.4, 1.8 * k * weight), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            for (int i = 0; i < n; i++)
            {
                // Drops start at x=11 and are 3.2 units apart. With n=4 they fall at 11, 14.2,
                // 17.4 and 20.6; drizzle uses three drops with weight 0.75 for thinner strokes.
                double x = 11.0 + i * 3.2;
                // Each drop is a slanted line. The halo line starts higher and ends lower than the
                // blue line so that it shows around both ends.
                dc.DrawLine(haloPen, p(x, 22.4), p(x - 1.4, 28.0));
                dc.DrawLine(dropPen, p(x, 23.0), p(x - 1.2, 27.2));
            }
        }

        private static void DrawSnow(DrawingContext dc, Func<double,double,Point> p, double k)
        {
            var flake = new Pen(Brushes.White, Math.Max(3.4, 3.4 * k), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            var flakeC = new Pen(new SolidColorBrush(Color.Parse("#38BDF8")), Math.Max(1.2, 1.4 * k), null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            // Three flakes each get a vertical stroke and two diagonals. The blue strokes are
            // shorter and narrower than the white ones so that the white shows around them.
            foreach (double x in new double[] { 11, 16, 21 })
            {
                dc.DrawLine(flake, p(x, 22.6), p(x, 28.6));
                dc.DrawLine(flake, p(x - 2.1, 24.2), p(x + 2.1, 26.8));
                dc.DrawLine(flake, p(x + 2.1, 24.2), p(x - 2.1, 26.8));
                dc.DrawLine(flakeC, p(x, 23.5), p(x, 28.0));
                dc.DrawLine(flakeC, p(x - 1.6, 24.6), p(x + 1.6, 26.4));
                dc.DrawLine(flakeC, p(x + 1.6, 24.6), p(x - 1.6, 26.4));
            }
        }

        private static void DrawBolt(DrawingContext dc, Func<double,double,Point> p, double k)
        {
            var geom = new StreamGeometry();
            using (var c = geom.Open())
            {
                // The figure is built through p, so the geometry is already in pixels.
                // EndFigure(true) closes the outline back to the start point.
                c.BeginFigure(p(16.2, 13.0), true);
                c.LineTo(p(12.4, 18.2));
                c.LineTo(p(15.2, 18.2));
                c.LineTo(p(13.4, 23.4));
                c.LineTo(p(19.2, 16.6));
                c.LineTo(p(16.2, 16.6));
                c.EndFigure(true);
            }
            // The same geometry is drawn twice. First a wide white round-joined stroke forms the
            // halo, then the yellow fill with a thin dark outline goes on top.
            dc.DrawGeometry(Brushes.White, new Pen(Brushes.White, Math.Max(3.4, 3.2 * k), null, PenLineCap.Round, PenLineJoin.Round, 10), geom);
            dc.DrawGeometry(new SolidColorBrush(Color.Parse("#FACC15")),
                            new Pen(new SolidColorBrush(Color.Parse("#7C2D12")), Math.Max(1.0, 1.1 * k), null, PenLineCap.Flat, PenLineJoin.Miter, 10), geom);
        }

        private static void DrawFog(DrawingContext dc, Func<double,double,Point> p, double k)
        {
            var hw = new Pen(Brushes.White, Math.Max(3.6, 4 * k), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            var bar = new Pen(new SolidColorBrush(Color.Parse("#334155")), Math.Max(1.8, 2.2 * k), null, PenLineCap.Round, PenLineJoin.Miter, 10);
            // Both passes use the same endpoints. Round caps make the wider white pen stick out
            // past each end of the dark bars.
            dc.DrawLine(hw, p(6, 10.0), p(22, 10.0));
            dc.DrawLine(hw, p(8, 14.5), p(23, 14.5));
            dc.DrawLine(hw, p(6, 19.0), p(20, 19.0));
            dc.DrawLine(bar, p(6, 10.0), p(22, 10.0));
            dc.DrawLine(bar, p(8, 14.5), p(23, 14.5));
            dc.DrawLine(bar, p(6, 19.0), p(20, 19.0));
        }
    }
}
