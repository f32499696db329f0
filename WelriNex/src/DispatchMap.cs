using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using SkiaSharp;
using Microsoft.Win32;

namespace WelriNex
{
    /// <summary>A numbered stop on the dispatch map; Time, when set, widens the pin to show it.</summary>
    sealed record DispatchPin(double Lat, double Lng, string Num, string Time, string Color);

    /// <summary>
    /// Pan-and-zoom street map: a square grid of 256px tiles on a Canvas, shifted by one
    /// TranslateTransform, with route lines, arrows and stop pins drawn on the same Canvas so they
    /// move with the tiles.
    /// </summary>
    sealed class DispatchMap : UserControl
    {
        const int Tile = 256;
        Border _view;
        Canvas _world;
        TranslateTransform _shift = new();
        int _zoom = 11;
        double _lat = 45.40, _lon = -84.60;
        int _originX, _originY, _radius = 3;
        int _gen;                       // stale tile loads must not overwrite newer paint
        bool _drag;
        bool _pinned;                   // user panned/zoomed — stop auto-fitting
        Point _down;
        double _panX, _panY;
        List<(double lat, double lng)> _path = new();
        List<(List<(double lat, double lng)> pts, string color)> _routes = new();
        List<DispatchPin> _pins = new();
        List<(double lat, double lng)> _fitPts = new();
        bool _awaitFit;

        public DispatchMap()
        {
            ClipToBounds = true;
            var world = new Canvas { RenderTransform = _shift, Background = BrushOf("#E7E5E4"), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            _world = world;
            _view = new Border { ClipToBounds = true, Background = BrushOf("#E7E5E4"), Child = world,
                Cursor = new Cursor(StandardCursorType.Hand) };
            _view.PointerWheelChanged += OnWheel;
            _view.PointerPressed += OnDown;
            _view.PointerMoved += OnMove;
            _view.PointerReleased += OnUp;
            // the map lands before the card is laid out, so the first pan found it
            // 640×480 and blanked the rest of the page — resnap once it knows its size
            _view.SizeChanged += (_, _) =>
            {
                // A pending or automatic fit takes priority over a plain reload, but only while
                // the user has not panned or zoomed.
                if (_awaitFit || (!_pinned && _fitPts.Count > 0)) Fit(_fitPts);
                else Reload();
            };
            var plus = ZoomBtn("+", 1); var minus = ZoomBtn("−", -1);
            var zoom = new StackPanel { Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 10, 0), Spacing = 0, Children = { plus, minus } };

            Content = new Grid { Children = { _view, zoom } };
        }

        // just the stops, the map fit around them all
        public void ShowStops(List<DispatchPin> pins)
        {
            _path = new(); _routes = new() { };
            _pins = pins; _pinned = false;
            _fitPts = pins.Select(p => (p.Lat, p.Lng)).ToList();
            Fit(_fitPts);
        }

        // one storm route, on its own
        public void ShowRoute(List<(double lat, double lng)> path, List<DispatchPin> pins)
        {
            _path = path;
            _routes = path.Count > 1 ? new() { (path, "#B91C1C") } : new();
            _pins = pins; _pinned = false;
            // A route of any length decides the fit; the pins are used only when the path is
            // empty.
            _fitPts = path.Count > 0 ? path : pins.Select(p => (p.Lat, p.Lng)).ToList();
            Fit(_fitPts);
        }

        // every crew's route at once, each in its own colour, fit across them all
        public void ShowRoutes(List<(List<(double lat, double lng)> pts, string color)> routes, List<DispatchPin> pins)
        {
            _routes = routes.Where(r => r.pts.Count > 1).ToList();
            _path = _routes.Count > 0 ? _routes[0].pts : new();
            _pins = pins; _pinned = false;
            _fitPts = new();
            // Points within 0.01° of zero on either axis are left out of the fit, so an unset 0,0
            // coordinate cannot stretch the view across the globe. Routes with a single point
            // still count here, although they are not drawn.
            foreach (var r in routes) foreach (var p in r.pts)
                if (Math.Abs(p.lat) > 0.01 && Math.Abs(p.lng) > 0.01) _fitPts.Add(p);
            foreach (var p in pins) if (Math.Abs(p.Lat) > 0.01 && Math.Abs(p.Lng) > 0.01) _fitPts.Add((p.Lat, p.Lng));
            Fit(_fitPts);
        }

        // zoom + centre so a set of places all fits, closer rather than wider
        void Fit(List<(double lat, double lng)> pts)
        {
            double w = _view.Bounds.Width, h = _view.Bounds.Height;
            // Until the view has a real size the fit is deferred; the SizeChanged handler sees
            // _awaitFit and runs it again.
            if (w < 40 || h < 40) { _awaitFit = true; return; }   // not laid out yet — wait for SizeChanged
            _awaitFit = false;
            // With nothing to show, the view falls back to the same default centre and zoom the
            // fields start with.
            if (pts.Count == 0) { _lat = 45.40; _lon = -84.60; _zoom = 11; _pinned = false; Reload(); return; }
            double minLat = pts.Min(p => p.lat), maxLat = pts.Max(p => p.lat);
            double minLng = pts.Min(p => p.lng), maxLng = pts.Max(p => p.lng);
            // Padding scales with the view but stays within 36–150px across and 28–56px down,
            // leaving room for the wide timed pins and the zoom buttons.
            double padX = Math.Min(150, Math.Max(36, w * 0.16)), padY = Math.Min(56, Math.Max(28, h * 0.10));
            int z = 4;                                            // widest the loop reaches
            // Tries zooms from 17 down and keeps the first one whose box fits inside the padded
            // view; if none fits, z ends at 4.
            for (int c = 17; c >= 4; c--)
            {
                // Spans are measured in pixels at candidate zoom c; Y uses max latitude for the
                // top edge because Mercator y grows southward.
                double spanX = Math.Abs(Frac(maxLng, maxLat, c).X - Frac(minLng, minLat, c).X) * Tile;
                double spanY = Math.Abs(Frac(minLng, maxLat, c).Y - Frac(maxLng, minLat, c).Y) * Tile;
                z = c;
                if (spanX <= w - padX * 2 && spanY <= h - padY * 2) break;
            }
            // When every point is within about 0.0008° of the others, the loop would pick the
            // deepest zoom, so a fixed street-level zoom 14 is used.
            if (Math.Abs(maxLat - minLat) < 0.0008 && Math.Abs(maxLng - minLng) < 0.0008) z = 14;  // single place
            _zoom = z;
            _lat = (minLat + maxLat) / 2; _lon = (minLng + maxLng) / 2;
            Reload();
        }

        Button ZoomBtn(string glyph, int dir)
        {
            var b = new Button { Classes = { "quiet" }, Width = 34, Height = 34, Padding = new Thickness(0),
                Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(2),
                // top of the pair rounds on top, bottom on the bottom — a joined 34-square, not two floating chips
                CornerRadius = dir > 0 ? new CornerRadius(6, 6, 0, 0) : new CornerRadius(0, 0, 6, 6),
                Content = new TextBlock { Text = glyph, FontSize = 18, FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center } };
            // Button zoom is held to levels 8–16 (or the fitted level, if it lies outside) and marks
            // the view pinned, so later size changes no longer refit.
            b.Click += (_, _) => { _pinned = true; _zoom = Math.Clamp(_zoom + dir, Math.Min(8, _zoom), Math.Max(16, _zoom)); Reload(); };
            return b;
        }

        void OnWheel(object sender, PointerWheelEventArgs e)
        {
            // Any wheel movement counts as a single zoom level, whatever the size of the delta.
            int step = e.Delta.Y > 0 ? 1 : -1;                    // one tick, one level
            // Held to 8–16 as the buttons are, or to the fitted level if it lies outside.
            int want = Math.Clamp(_zoom + step, Math.Min(8, _zoom), Math.Max(16, _zoom));
            if (want != _zoom) { _pinned = true; _zoom = want; Reload(); }
            e.Handled = true;
        }

        void OnDown(object sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(_view).Properties.IsLeftButtonPressed)
            { _drag = true; _down = e.GetPosition(_view); _panX = _shift.X; _panY = _shift.Y; e.Pointer.Capture(_view); e.Handled = true; }
        }
        void OnMove(object sender, PointerEventArgs e)
        {
            if (!_drag) return;
            var p = e.GetPosition(_view);
            _shift.X = _panX + (p.X - _down.X); _shift.Y = _panY + (p.Y - _down.Y);
            e.Handled = true;
        }
        void OnUp(object sender, PointerReleasedEventArgs e)
        {
            if (!_drag) return;
            _drag = false; e.Pointer.Capture(null); e.Handled = true;
            // Movement under 8px in total is treated as a click: the tiles are kept and the view
            // stays unpinned.
            if (Math.Abs(_shift.X - _panX) + Math.Abs(_shift.Y - _panY) < 8) return;  // a click, not a drag
            _pinned = true;
            Remember();
            Reload();
        }

        // fold the screen position back into a real centre, so the next tile set lands where we stopped
        void Remember()
        {
            double w = _view.Bounds.Width, h = _view.Bounds.Height;
            if (w < 20 || h < 20) return;
            // The screen centre becomes a global tile coordinate, offset by the grid origin and
            // the current shift, then goes through the inverse Web Mercator formulas into
            // longitude and latitude.
            double gx = _originX + ((w / 2 - _shift.X) / Tile), gy = _originY + ((h / 2 - _shift.Y) / Tile);
            int n = 1 << _zoom;
            _lon = gx / n * 360 - 180;
            _lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * gy / n))) * 180 / Math.PI;
        }

        // where on the map a point of the screen is, as coordinates
        (double lat, double lng) LatLngAt(Point at)
        {
            double gx = _originX + ((at.X - _shift.X) / Tile), gy = _originY + ((at.Y - _shift.Y) / Tile);
            int n = 1 << _zoom;
            double lng = gx / n * 360 - 180;
            return (Math.Atan(Math.Sinh(Math.PI * (1 - 2 * gy / n))) * 180 / Math.PI, lng);
        }

        void Reload()
        {
            double w = _view.Bounds.Width > 40 ? _view.Bounds.Width : 640;
            double h = _view.Bounds.Height > 40 ? _view.Bounds.Height : 480;
            // Tiles per side is enough to cover the longer screen edge plus a spare on each side,
            // forced odd so the centre tile has equal neighbours; 1200px wide gives ceil(4.69)+2 =
            // 7 tiles, radius 3.
            int per = (int)Math.Ceiling(Math.Max(w, h) / Tile) + 2; if (per % 2 == 0) per++;
            // The radius is held between 2 and 8, so the grid is never smaller than 5×5 or larger
            // than 17×17 tiles however big the view is.
            _radius = Math.Clamp(per / 2, 2, 8);
            var (cx, cy) = TileAt(_lon, _lat, _zoom);
            _originX = cx - _radius; _originY = cy - _radius;
            int tilesAcross = _radius * 2 + 1;
            _world.Width = tilesAcross * Tile; _world.Height = tilesAcross * Tile;
            _world.Children.Clear();
            // Each reload takes a new generation number; tile loads still pending from an older
            // grid compare against it and drop their bitmap.
            int gen = ++_gen;
            for (int dy = 0; dy < tilesAcross; dy++)
                for (int dx = 0; dx < tilesAcross; dx++)
                {
                    var img = new Image { Width = Tile, Height = Tile, Stretch = Stretch.Fill };
                    Canvas.SetLeft(img, dx * Tile); Canvas.SetTop(img, dy * Tile);
                    _world.Children.Add(img);
                    int x = _originX + dx, y = _originY + dy;
                    _ = Put(img, x, y, gen);
                }
            // then paint the routes and stops over them
            PaintOverlays();

            // The shift is set last, from the fractional tile position of the centre, so the
            // chosen lat/lon lands exactly in the middle of the view and not on a tile corner.
            var centre = Frac(_lon, _lat, _zoom);
            _shift.X = w / 2 - ((centre.X - _originX) * Tile);
            _shift.Y = h / 2 - ((centre.Y - _originY) * Tile);
        }

        // the road, a ring and a number out at every stop — local vector artwork, so it
        // paints the instant instead of waiting on a network image
        void PaintOverlays()
        {
            // each crew's route, in its own colour, one under the other where they share a road
            foreach (var r in _routes)
            {
                if (r.pts.Count < 2) continue;
                var halo = LineOf(r.pts);
                halo.Stroke = BrushOf("#111827"); halo.StrokeThickness = 7; halo.Opacity = 0.28;
                _world.Children.Add(halo);
                var line = LineOf(r.pts);
                line.Stroke = BrushOf(r.color.Length > 0 ? r.color : "#B91C1C");
                line.StrokeThickness = 4; line.StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 4.5, 2.25 };
                _world.Children.Add(line);
                PaintArrows(r.pts);
            }

            foreach (var p in _pins)
            {
                var pt = World(p.Lng, p.Lat);
                // a dispatched crew carries its drive time — lead with the clock, not the job number
                bool timed = p.Time.Length > 0;
                // A timed pin is wider and puts the number circle at the right end, at x=134, with
                // the time badge to its left.
                double width = timed ? 156 : 44, numLeft = timed ? 134 : 22;
                var pin = new Canvas { Width = width, Height = 44, IsHitTestVisible = false };
                if (timed)
                {
                    pin.Children.Add(new Border { Width = 108, Height = 28, CornerRadius = new CornerRadius(8),
                        Background = BrushOf("#1F2937"),
                        Child = new TextBlock { Text = p.Time, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.Black,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
                    Canvas.SetLeft(pin.Children[0], 2); Canvas.SetTop(pin.Children[0], 8);
                }
                pin.Children.Add(new Avalonia.Controls.Shapes.Ellipse { Width = 36, Height = 36, Fill = BrushOf(p.Color.Length > 0 ? p.Color : "#111111"),
                    Stroke = Brushes.White, StrokeThickness = 3 });
                Canvas.SetLeft(pin.Children[pin.Children.Count - 1], numLeft - 18); Canvas.SetTop(pin.Children[pin.Children.Count - 1], 4);
                var num = new TextBlock { Text = p.Num, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.Black,
                    Width = 36, TextAlignment = TextAlignment.Center };
                pin.Children.Add(num);
                Canvas.SetLeft(num, numLeft - 18); Canvas.SetTop(num, 10);
                // The pin is placed so the number circle's centre sits on the stop: numLeft across
                // and 22 down, half of the 44px height.
                Canvas.SetLeft(pin, pt.X - numLeft); Canvas.SetTop(pin, pt.Y - 22);
                _world.Children.Add(pin);
            }
        }

        // direction along the road — a small filled wedge pointing the way the truck drives
        void PaintArrows(List<(double lat, double lng)> path)
        {
            // walk the route and plant an arrow at each spot, every part of the way
            var pts = path.Select(p => World(p.lng, p.lat)).ToList();
            // The first arrow sits 24px along the route, then one every 72px; the distance counter
            // carries across segment joins so spacing stays even at bends.
            double drawn = 0, next = 24;                          // first arrow a little in
            for (int i = 1; i < pts.Count; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, seg = Math.Sqrt(dx * dx + dy * dy);
                // Segments shorter than 1px are skipped so the division for t and the angle are
                // not taken on a near-zero length.
                if (seg < 1) continue;
                while (drawn + seg >= next)
                {
                    double t = (next - drawn) / seg;
                    var at = new Point(a.X + dx * t, a.Y + dy * t);
                    double ang = Math.Atan2(dy, dx);
                    var head = new Avalonia.Controls.Shapes.Polygon { Fill = BrushOf("#111111"),
                        Stroke = Brushes.White, StrokeThickness = 1.2, Points = Arrow(at.X, at.Y, ang) };
                    _world.Children.Add(head);
                    next += 72;
                }
                drawn += seg;
            }
        }

        // a triangle pointing along angle ang, centred on (x,y)
        static Points Arrow(double x, double y, double ang)
        {
            // Tip at +8 and a notched tail at −3 give a swept-back wedge; each point is rotated by
            // ang and then moved to (x,y).
            var spec = new (double px, double py)[] { (8, 0), (-6, 5), (-3, 0), (-6, -5) };
            double cos = Math.Cos(ang), sin = Math.Sin(ang);
            var pts = new Points();
            foreach (var (px, py) in spec) pts.Add(new Point(x + px * cos - py * sin, y + px * sin + py * cos));
            return pts;
        }

        Avalonia.Controls.Shapes.Polyline LineOf(List<(double lat, double lng)> path)
        {
            var line = new Avalonia.Controls.Shapes.Polyline { IsHitTestVisible = false };
            foreach (var p in path) line.Points.Add(World(p.lng, p.lat));
            return line;
        }

        // a coordinate to where it sits on the standing map
        Point World(double lon, double lat)
        {
            var f = Frac(lon, lat, _zoom);
            // Pixel position on the world canvas relative to the grid origin. It is only valid
            // until the next Reload moves the origin, which is why the overlays are rebuilt on
            // every reload.
            return new Point((f.X - _originX) * Tile, (f.Y - _originY) * Tile);
        }

        async Task Put(Image img, int x, int y, int gen)
        {
            try
            {
                int n = 1 << _zoom;
                if (y < 0 || y >= n) return;
                // Column indexes wrap around the antimeridian; rows outside 0..n-1 have no tile
                // and stay blank.
                x = ((x % n) + n) % n;
                var bmp = await MainWindow.FetchPicture(
                    $"{TileBase}/{_zoom}/{y}/{x}");
                // The generation is checked before the UI-thread hop and again inside it, because
                // a reload can run between the two.
                if (bmp is null || gen != _gen) return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (gen != _gen) return;            // a newer view is on screen
                    img.Source = bmp;
                });
            }
            catch { }   // never let a tile break the map
        }

        // The street tiles; the setting WELRINEX_TILES points them elsewhere (runs and tests: the stand-in).
        static string TileBase => Environment.GetEnvironmentVariable("WELRINEX_TILES") is { Length: > 0 } t ? t.TrimEnd('/')
            : "https://server.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer/tile";

        static (int x, int y) TileAt(double lon, double lat, int z)
        {
            var f = Frac(lon, lat, z);
            int n = 1 << z;
            int x = (int)Math.Floor(f.X), y = (int)Math.Floor(f.Y);
            // Clamped so the grid centre tile stays within the 2^z × 2^z tile range even for
            // out-of-range coordinates.
            if (x < 0) x = 0; if (y < 0) y = 0;
            if (x >= n) x = n - 1; if (y >= n) y = n - 1;
            return (x, y);
        }

        static (double X, double Y) Frac(double lon, double lat, int z)
        {
            int n = 1 << z;
            double x = (lon + 180.0) / 360.0 * n;
            // Latitude is clamped to ±85°, near the Web Mercator limit, because the log-tan term
            // goes to infinity at the poles.
            double latR = Math.Clamp(lat, -85, 85) * Math.PI / 180;
            double y = (1 - Math.Log(Math.Tan(latR) + 1 / Math.Cos(latR)) / Math.PI) / 2 * n;
            return (x, y);
        }

        /// <summary>
        /// Colours that fail to parse come back as gray instead of throwing while the map is drawn.
        /// </summary>
        static IBrush BrushOf(string hex) { try { return new SolidColorBrush(Color.Parse(hex)); } catch { return Brushes.Gray; } }
    }
}
