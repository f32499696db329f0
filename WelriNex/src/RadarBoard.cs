/*
 * Shows a pannable, zoomable square grid of 256-pixel map tiles, with a translucent rain-radar
 * image stacked on each tile, centered on a point found from a five-digit ZIP. Load reads the
 * frame list and the ZIP from JSON and looks up the ZIP on a worker task. It then calls Reload,
 * which rebuilds the grid around _lat/_lon and starts throttled downloads, and Center shifts the
 * pan transform so that point sits mid-view. Dragging only moves the transform until release; then
 * RememberCenter turns the view middle back into coordinates and Reload rebuilds. Playback swaps
 * only overlay images, and generation counters let newer work discard older downloads.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

// Interactive radar view: pan and pinch like a map, translucent rain overlay
public sealed class RadarBoard : UserControl
{
    /// <summary>
    /// Holds every tile image, every overlay and the pin; panning moves this canvas through _pan
    /// instead of repositioning its children.
    /// </summary>
    private readonly Canvas _world = new() { Background = BrushOf("#16324A") };
    private readonly TranslateTransform _pan = new();
    private readonly Border _view;
    private readonly TextBlock _caption;
    private readonly TextBlock _zoomLabel;
    private readonly Button _play;
    private DispatcherTimer? _timer;
    /// <summary>
    /// Frames in the order received; path feeds the rain URLs, while url only supplies _host.
    /// </summary>
    private readonly List<(string path, string url)> _frames = new();
    private int _frame;
    private int _zoom = 7;
    /// <summary>
    /// Tiles on each side of the center tile, so the grid is 2*_radius+1 cells square.
    /// </summary>
    private int _radius = 3;
    /// <summary>
    /// Each reload, repaint or play start reads or bumps one of these counters, and pending
    /// downloads or loops holding an older value stop or drop their result.
    /// </summary>
    private int _mapGen;
    private int _rainGen;
    private int _playGen;
    private Task _paintTask = Task.CompletedTask;
    /// <summary>
    /// Static, so at most six map and rain downloads together run at once across all instances.
    /// </summary>
    private static readonly SemaphoreSlim RainGate = new(6);
    private double _lat, _lon;
    private string _place = "";
    private string _host = "https://tilecache.rainviewer.com";
    private string _path = "";
    private int _originX, _originY;             // tile index of the top left tile
    private const int Tile = 256;
    private bool _drag;
    private bool _satellite = true;
    private Point _dragStart;
    private double _panX, _panY;
    private readonly Dictionary<IPointer, Point> _fingers = new();
    private double _pinchDist;
    private bool _pinching;
    private double _pinLat, _pinLon;            // the company ZIP location, kept even while dragging
    private bool _pinned;

    public RadarBoard()
    {
        // With the transform on the world canvas, setting _pan.X/Y scrolls all tiles and the pin
        // in one step.
        _world.RenderTransform = _pan;
        var scene = new Border { Background = BrushOf("#CBD5E1"), ClipToBounds = true, Child = new MapStage { Child = _world }, Cursor = new Cursor(StandardCursorType.SizeAll) };
        _view = scene;
        _view.PointerPressed += OnDown;
        _view.PointerMoved += OnMove;
        _view.PointerReleased += OnUp;
        _view.PointerWheelChanged += OnWheel;
        _view.PointerCaptureLost += delegate { _drag = false; };
        // A larger view may need more cells than the grid holds, so it rebuilds; otherwise it only
        // re-centers. Coordinates outside the Office bounds, including the 0,0 reset, make it do
        // nothing.
        _view.SizeChanged += delegate
        {
            if (!Office(_lat, _lon)) return;
            if (NeededRadius() > _radius) Reload(true);
            else Center();
        };
        var hint = new TextBlock { Text = "Drag to pan  ·  pinch to zoom", Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        _caption = hint;
        _zoomLabel = new TextBlock { Text = "Zoom 7", Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        _play = Btn("Play", "#FACC15");
        _play.Click += delegate { TogglePlay(); };
        var plus = Btn("+", "#FFFFFF");
        var minus = Btn("−", "#FFFFFF");
        plus.Click += delegate { ZoomAround(+1); };
        minus.Click += delegate { ZoomAround(-1); };
        var mapBtn = Btn("Streets", "#FFFFFF");
        // Rebuilds without recentering, so the current pan stays; the button text names the layer
        // the next click switches to.
        mapBtn.Click += delegate { _satellite = !_satellite; mapBtn.Content = Label(_satellite ? "Streets" : "Satellite"); Reload(recenter: false); };
        var home = Btn("Pin", "#FDE68A");
        // Returns to the looked-up ZIP point only after a successful lookup has set _pinned.
        home.Click += delegate { if (!_pinned) return; _lat = _pinLat; _lon = _pinLon; Reload(true); };
        var legend = new TextBlock { Text = "Green light rain   ·   Yellow moderate   ·   Red heavy", FontSize = 11, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _caption, new Panel { Width = 12 }, minus, _zoomLabel, plus, home, mapBtn, _play, legend } };
        legend.Margin = new Thickness(10, 0, 0, 0);
        var controls = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 6), Child = bar };
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(controls, Dock.Bottom);
        dock.Children.Add(controls);
        dock.Children.Add(_view);
        var frame = new Border { Background = BrushOf("#CBD5E1"), Padding = new Thickness(7) };
        var document = new Border { Background = Brushes.White, BorderBrush = Brushes.White, BorderThickness = new Thickness(3), CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = dock };
        frame.Child = document;
        Content = frame;
    }

    /// <summary>
    /// Each frame_meta entry with a path or url is kept, and an absolute http url replaces _host
    /// with its scheme and authority, so the last such url wins. The current frame starts at the
    /// last entry, or 0 when the list is empty. Playback is enabled only with two or more frames.
    /// </summary>
    public void Load(JsonElement data)
    {
        var radar = data.TryGetProperty("radar", out var rr) && rr.ValueKind == JsonValueKind.Object ? rr : (JsonElement?)null;
        _place = Str(data, "place");
        // Zeroed coordinates fail Office, so resizes and reloads do nothing until the lookup
        // succeeds.
        _lat = 0; _lon = 0;
        _frames.Clear();
        if (radar is { } rad)
        {
            foreach (var item in ListOf(rad, "frame_meta"))
            {
                var p = Str(item, "path");
                var u = Str(item, "url");
                if (p.Length == 0 && u.Length == 0) continue;
                if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(u, UriKind.Absolute, out var pu))
                    _host = pu.GetLeftPart(UriPartial.Authority);
                _frames.Add((p, u));
            }
        }
        _frame = Math.Max(0, _frames.Count - 1);
        _path = _frames.Count > 0 ? _frames[_frame].path : "";
        _zoom = 7;
        _play.IsEnabled = _frames.Count > 1;
        // The radar location comes from the company ZIP code, not from the device location
        var zip = ZipGeo.Zip5(ZipGeo.Office);
        // Falls back to the payload's zip when the first source gives no five-digit value.
        if (zip.Length != 5) zip = ZipGeo.Zip5(Str(data, "zip"));
        if (zip.Length != 5) { _lat = 0; _lon = 0; _caption.Text = "Set the company ZIP in settings so radar can center."; return; }
        _caption.Text = "Centering on ZIP " + zip + "…";
        // The lookup runs off the UI thread; its result is applied back on the UI thread, where
        // all fields and controls are touched.
        _ = Task.Run(async () =>
        {
            var hit = await ZipGeo.Lookup(zip);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (hit is not (var lat, var lon, var name)) { _caption.Text = "Could not center radar on ZIP " + zip + "."; return; }
                _lat = lat; _lon = lon;
                _place = name + "  " + zip;
                // Storing the pin enables the Pin button, the marker and pin-centered wheel zoom.
                _pinLat = lat; _pinLon = lon; _pinned = true;
                _zoom = 7;
                Reload(true);
            });
        });
    }

    // Radar center: precise center stored by the server, else the storm map location, else reset
    private void PickCenter(JsonElement data, JsonElement radar)
    {
        _lat = 0; _lon = 0;
        if (radar.ValueKind == JsonValueKind.Object) { _lat = Num(radar, "lat"); _lon = Num(radar, "lon"); }
        if (!Office(_lat, _lon)) { _lat = Num(data, "lat"); _lon = Num(data, "lon"); }
        if (!Office(_lat, _lon) && radar.ValueKind == JsonValueKind.Object && radar.TryGetProperty("tile", out var t))
        {
            var z = (int)Num(radar, "zoom"); if (z < 5 || z > 7) z = 6;
            var fx = Num(t, "x") + 0.5; var fy = Num(t, "y") + 0.5;
            var n = 1 << z;
            if (n > 1 && fx > 1 && fy > 1)
            {
                _lon = fx / n * 360.0 - 180.0;
                var ang = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * fy / n)));
                _lat = ang * 180.0 / Math.PI;
            }
        }
    }

    /// <summary>
    /// True only for latitude 18 to 72 with longitude at or below -66 or at or above 172;
    /// centering, reloads and button zoom all return early when it fails.
    /// </summary>
    private static bool Office(double lat, double lon) => lat >= 18 && lat <= 72 && (lon <= -66 || lon >= 172);

    /// <summary>
    /// Bumping _playGen makes a running RunPlay loop exit after its current wait; when nothing is
    /// playing this only resets the label.
    /// </summary>
    public void StopPlay()
    {
        _playGen++;
        _timer?.Stop();
        _timer = null;
        _play.Content = Label("Play");
    }

    // Start or stop playing the radar loop
    private void TogglePlay()
    {
        if (_frames.Count < 2) return;
        // Play state is read from the button label, so the label text must stay exactly "Pause"
        // while playing.
        if (_play.Content is TextBlock tb && tb.Text == "Pause") { StopPlay(); return; }
        _play.Content = Label("Pause");
        // RunPlay keeps the current generation, and the next StopPlay invalidates it.
        _ = RunPlay(_playGen);
    }

    /// <summary>
    /// Each pass advances one frame, wrapping from last to first, then waits for both that frame's
    /// overlay downloads and at least 680 ms. Slow downloads therefore lengthen a frame instead of
    /// piling up requests. Failures in the wait are swallowed so the loop keeps going.
    /// </summary>
    private async Task RunPlay(int gen)
    {
        while (gen == _playGen)
        {
            _frame = (_frame + 1) % _frames.Count;
            _path = _frames[_frame].path;
            PaintRadarOnly();
            _caption.Text = $"Frame {_frame + 1} of {_frames.Count}   ·   drag to pan";
            var paint = _paintTask;
            try { await Task.WhenAll(paint, Task.Delay(680)); } catch { }
        }
    }

    private void SetZoom(int z)
    {
        // Zoom stays within 3 to 12, and an unchanged level skips the rebuild.
        z = Math.Clamp(z, 3, 12);
        if (z == _zoom) return;
        _zoom = z;
        // While a pin exists, zooming recenters on it.
        if (_pinned) { _lat = _pinLat; _lon = _pinLon; }
        _zoomLabel.Text = "Zoom " + _zoom;
        Reload(recenter: true);
    }

    // Mouse wheel zoom keeps focus on the zip
    private void OnWheel(object? s, PointerWheelEventArgs e)
    {
        // Each wheel event moves one level whatever the delta's size.
        SetZoom(_zoom + (e.Delta.Y > 0 ? 1 : -1));
        e.Handled = true;
    }

    // Plus and minus zoom around the middle of the current view
    private void ZoomAround(int delta)
    {
        if (!Office(_lat, _lon)) return;
        RememberCenter();
        var keep = _pinned;
        _pinned = false;
        SetZoom(_zoom + delta);
        _pinned = keep;
    }

    private void OnDown(object? s, PointerPressedEventArgs e)
    {
        var p = e.GetPosition(_view);
        _fingers[e.Pointer] = p;
        // A second pointer cancels the drag and starts a pinch, remembering the initial finger
        // distance.
        if (_fingers.Count >= 2) { _drag = false; _pinching = true; _pinchDist = FingerSpan(); e.Handled = true; return; }
        _drag = true;
        _dragStart = p;
        // The pan at press time is the base that later moves add their offset to.
        _panX = _pan.X;
        _panY = _pan.Y;
        // Capture keeps move and release events coming when the pointer leaves the view.
        e.Pointer.Capture(_view);
        e.Handled = true;
    }

    private void OnMove(object? s, PointerEventArgs e)
    {
        if (_fingers.ContainsKey(e.Pointer)) _fingers[e.Pointer] = e.GetPosition(_view);
        if (_pinching && _fingers.Count >= 2)
        {
            var span = FingerSpan();
            // Spans of 12 px or less are ignored. Each step resets the base span: from 100 px, 116
            // px zooms in and the next step needs about 135 px; 86 px or less zooms out.
            if (_pinchDist > 12 && span > 12)
            {
                var ratio = span / _pinchDist;
                if (ratio >= 1.16) { _pinchDist = span; ZoomAround(+1); }
                else if (ratio <= 0.86) { _pinchDist = span; ZoomAround(-1); }
            }
            e.Handled = true;
            return;
        }
        if (!_drag) return;
        var p = e.GetPosition(_view);
        // During a drag only the transform moves; tiles are rebuilt at release.
        _pan.X = _panX + (p.X - _dragStart.X);
        _pan.Y = _panY + (p.Y - _dragStart.Y);
        e.Handled = true;
    }

    private void OnUp(object? s, PointerReleasedEventArgs e)
    {
        _fingers.Remove(e.Pointer);
        if (_fingers.Count < 2) _pinching = false;
        // While other pointers remain down, the gesture is not over.
        if (_fingers.Count > 0) { e.Handled = true; return; }
        if (!_drag) { e.Pointer.Capture(null); return; }
        _drag = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        // Movement under 16 px in total (|dx|+|dy|) counts as a tap and keeps the current grid.
        if (Math.Abs(_pan.X - _panX) + Math.Abs(_pan.Y - _panY) < 16) return;
        RememberCenter();
        Reload(recenter: true);
    }

    // Distance between the two fingers that are down
    private double FingerSpan()
    {
        if (_fingers.Count < 2) return 0;
        Point a = default, b = default;
        int n = 0;
        // Uses the first two pointers in enumeration order.
        foreach (var p in _fingers.Values) { if (n == 0) a = p; else if (n == 1) b = p; n++; }
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // Keeps the place the user looked at when the map scrolls
    private void RememberCenter()
    {
        var w = _view.Bounds.Width; var h = _view.Bounds.Height;
        if (w < 20 || h < 20) return;
        var mx = _originX + (w / 2 - _pan.X) / Tile;
        var my = _originY + (h / 2 - _pan.Y) / Tile;
        var n = 1 << _zoom;
        _lon = mx / n * 360.0 - 180.0;
        var ang = Math.Atan(Math.Sinh(Math.PI * (1 - 2.0 * my / n)));
        _lat = ang * 180.0 / Math.PI;
    }

    /// <summary>
    /// Counts the cells that cover the longer side plus two and rounds up to an odd count. A 920 by
    /// 560 view gives ceil(3.59)+2 = 6, then 7, so radius 3; a 1920-wide view gives 8+2 = 10, then
    /// 11, so radius 5. The result is kept within 3 to 8.
    /// </summary>
    private int NeededRadius()
    {
        var w = _view.Bounds.Width > 40 ? _view.Bounds.Width : 920;
        var h = _view.Bounds.Height > 40 ? _view.Bounds.Height : 560;
        var tiles = (int)Math.Ceiling(Math.Max(w, h) / Tile) + 2;
        if (tiles % 2 == 0) tiles++;
        return Math.Clamp(tiles / 2, 3, 8);
    }

    // Fetch local satellite tiles and the radar overlay around the current center
    private void Reload(bool recenter)
    {
        if (!Office(_lat, _lon)) return;
        _radius = NeededRadius();
        // Example: lon -90 at zoom 7 gives (90/360)*128 = column 32.
        var (cx, cy) = TileAt(_lon, _lat, _zoom);
        _originX = cx - _radius;
        _originY = cy - _radius;
        var span = _radius * 2 + 1;
        // Radius 3 gives 7 cells, so a 1792 px square canvas.
        _world.Width = span * Tile;
        _world.Height = span * Tile;
        _world.Children.Clear();
        var mapGen = ++_mapGen;
        var rainGen = ++_rainGen;
        for (var row = 0; row < span; row++)
        {
            for (var col = 0; col < span; col++)
            {
                var x = _originX + col;
                var y = _originY + row;
                var img = new Image { Width = Tile, Height = Tile, Stretch = Stretch.Fill };
                var overlay = new Image { Width = Tile, Height = Tile, Stretch = Stretch.Fill, Opacity = 0.78 };
                Canvas.SetLeft(img, col * Tile); Canvas.SetTop(img, row * Tile);
                Canvas.SetLeft(overlay, col * Tile); Canvas.SetTop(overlay, row * Tile);
                _world.Children.Add(img);
                _world.Children.Add(overlay);
                _ = PutMap(img, x, y, mapGen);
                // Without a frame path no rain downloads start, and overlays stay empty.
                if (_path.Length > 0) _ = PutRain(overlay, x, y, rainGen);
            }
        }
        // A red pin marks the exact ZIP center over the map
        if (_pinned)
        {
            var pin = TileFrac(_pinLon, _pinLat, _zoom);
            var marker = new Canvas { Width = 36, Height = 48, IsHitTestVisible = false, ZIndex = 50 };
            marker.Children.Add(new Ellipse { Width = 12, Height = 5, Fill = BrushOf("#40000000"), IsHitTestVisible = false });
            Canvas.SetLeft(marker.Children[0], 12); Canvas.SetTop(marker.Children[0], 43);
            marker.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M18,45 C18,45 3,28.5 3,16.5 A15,15 0 1 1 33,16.5 C33,28.5 18,45 18,45 Z"),
                Fill = BrushOf("#E53935"), Stroke = Brushes.White, StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round, IsHitTestVisible = false
            });
            marker.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = Brushes.White, IsHitTestVisible = false });
            Canvas.SetLeft(marker.Children[^1], 12); Canvas.SetTop(marker.Children[^1], 10.5);
            // The pin path's tip is at (18,45) in the marker, so these offsets put the tip on the
            // ZIP point.
            Canvas.SetLeft(marker, (pin.fx - _originX) * Tile - 18);
            Canvas.SetTop(marker, (pin.fy - _originY) * Tile - 45);
            _world.Children.Add(marker);
        }
        _zoomLabel.Text = "Zoom " + _zoom;
        var place = _place.Length > 0 ? _place + "   ·   " : "";
        _caption.Text = _frames.Count > 0
            ? place + $"Frame {_frame + 1} of {_frames.Count}   ·   drag to pan"
            : place + "Radar is not available.";
        // Center needs real bounds; posting it again at Loaded and Background priority covers a
        // view that had none yet.
        if (recenter) { Center(); Dispatcher.UIThread.Post(Center, DispatcherPriority.Loaded); Dispatcher.UIThread.Post(Center, DispatcherPriority.Background); }
    }

    // Redraws only the rain layer (playback), to keep current tiles and avoid flicker
    private void PaintRadarOnly()
    {
        var rainGen = ++_rainGen;
        var span = _radius * 2 + 1;
        var i = 0;
        var jobs = new List<Task>();
        foreach (var child in _world.Children)
        {
            if (child is not Image img) continue;
            var idx = i / 2;
            var overlay = (i % 2) == 1;
            i++;
            if (!overlay || _path.Length == 0) continue;
            var col = idx % span;
            var row = idx / span;
            if (!TileOnScreen(col, row)) continue;   // off screen frames do not steal slots from the visible ones
            jobs.Add(PutRain(img, _originX + col, _originY + row, rainGen));
        }
        _paintTask = jobs.Count == 0 ? Task.CompletedTask : Task.WhenAll(jobs);
    }

    private bool TileOnScreen(int dx, int dy)
    {
        var w = _view.Bounds.Width;
        var h = _view.Bounds.Height;
        if (w < 20 || h < 20) return true;
        var left = dx * Tile + _pan.X;
        var top = dy * Tile + _pan.Y;
        const double m = 16;
        return left + Tile > -m && top + Tile > -m && left < w + m && top < h + m;
    }

    // Download one satellite tile and show it once decoded
    private async Task PutMap(Image img, int x, int y, int gen)
    {
        var n = 1 << _zoom;
        if (x < 0 || y < 0 || x >= n || y >= n) return;
        await RainGate.WaitAsync();
        try
        {
            if (gen != _mapGen) return;
            Bitmap? bmp = null;
            for (var attempt = 0; attempt < 3 && bmp is null; attempt++)
            {
                if (gen != _mapGen) return;
                try { bmp = await MainWindow.FetchPicture(ImageryAt(_zoom, x, y)); }
                catch
                {
                    bmp = null;
                    if (attempt < 2) await Task.Delay(160 * (attempt + 1));
                }
            }
            if (bmp is null || gen != _mapGen) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (gen == _mapGen) img.Source = bmp;
            });
        }
        finally { RainGate.Release(); }
    }

    // Shared limit so tile downloads do not overwhelm the server and drop connections
    private async Task PutRain(Image img, int x, int y, int gen)
    {
        await RainGate.WaitAsync();
        try
        {
            if (gen != _rainGen || _path.Length == 0) return;
            var bmp = await MainWindow.FetchPicture(Rain(x, y));
            if (bmp is null || gen != _rainGen) return;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (gen == _rainGen) img.Source = bmp;
            });
        }
        catch { }
        finally { RainGate.Release(); }
    }

    private void Center()
    {
        var w = _view.Bounds.Width;
        var h = _view.Bounds.Height;
        if (w < 20 || h < 20) return;
        var (fx, fy) = TileFrac(_lon, _lat, _zoom);
        var cx = (fx - _originX) * Tile;
        var cy = (fy - _originY) * Tile;
        _pan.X = w / 2 - cx;
        _pan.Y = h / 2 - cy;
    }

    private string Imagery(int x, int y) => ImageryAt(_zoom, x, y);

    private string ImageryAt(int z, int x, int y)
    {
        // WELRINEX_TILES points the map pictures at another host (a stand-in here), as for the dispatch map.
        if (Environment.GetEnvironmentVariable("WELRINEX_TILES") is { Length: > 0 } t) return t.TrimEnd('/') + "/" + z + "/" + y + "/" + x;
        var layer = _satellite ? "World_Imagery" : "World_Street_Map";
        return "https://server.arcgisonline.com/ArcGIS/rest/services/" + layer + "/MapServer/tile/" + z + "/" + y + "/" + x;
    }

    /// <summary>
    /// Built from the current _host, _path and _zoom at call time, so a frame or zoom change
    /// between scheduling and fetching alters the URL.
    /// </summary>
    private string Rain(int x, int y) => _host + _path + "/256/" + _zoom + "/" + x + "/" + y + "/2/1_1.png";

    private static (int x, int y) TileAt(double lon, double lat, int z)
    {
        var n = 1 << z;
        var tx = (int)Math.Floor((lon + 180.0) / 360.0 * n);
        var rad = lat * Math.PI / 180.0;
        // Values outside the world range are clamped into it, so a center near the edge still maps
        // to a valid cell.
        var ty = (int)Math.Floor((1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * n);
        return (ClampTile(tx, n), ClampTile(ty, n));
    }

    /// <summary>
    /// Same projection as TileAt without flooring or clamping, giving the sub-tile position used
    /// for the pin and centering.
    /// </summary>
    private static (double fx, double fy) TileFrac(double lon, double lat, int z)
    {
        var n = 1 << z;
        var fx = (lon + 180.0) / 360.0 * n;
        var rad = lat * Math.PI / 180.0;
        var fy = (1.0 - Math.Log(Math.Tan(rad) + 1.0 / Math.Cos(rad)) / Math.PI) / 2.0 * n;
        return (fx, fy);
    }

    private static int ClampTile(int v, int n) => v < 0 ? 0 : (v >= n ? n - 1 : v);

    private static Button Btn(string text, string bg) => new()
    {
        Content = Label(text),
        Background = BrushOf(bg),
        BorderBrush = BrushOf("#0F172A"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 4),
        MinWidth = 36,
        Cursor = new Cursor(StandardCursorType.Arrow)
    };

    private static TextBlock Label(string t) => new() { Text = t, Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold };

    private static IBrush BrushOf(string hex)
    {
        // An unparsable color falls back to gray.
        try { return new SolidColorBrush(Color.Parse(hex)); } catch { return Brushes.Gray; }
    }

    private static string Str(JsonElement e, string name)
    {
        // A missing, null or undefined property gives ""; a non-string value comes back as its raw
        // JSON text.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return "";
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return "";
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }

    private static double Num(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0;
        // Accepts a JSON number or a string parsed with the invariant culture; anything else gives
        // 0.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : 0;
    }

    private static List<JsonElement> ListOf(JsonElement e, string name)
    {
        // Missing or non-array properties give an empty list.
        var list = new List<JsonElement>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var it in v.EnumerateArray()) list.Add(it);
        return list;
    }
}
