/*
 * Builds parts of the main window's weather and reports dashboard: a clickable radar tile that
 * opens a full radar board in a floating window, the radar and satellite picture URLs and
 * downloads behind it, cached place pictures, wind and week text, and a strip of up to seven
 * report buttons. Radar data arrives as one JsonElement, which RadarTile, RadarThumbUrl,
 * BasemapFor and OpenRadar each read on their own. Picture loading goes from a URL through
 * FetchPicture or PlaceThumb to PlaceBmp. Any download or decode failure ends as a null bitmap,
 * never an exception. OpenRadar depends on StopRadar running first so that only one board plays at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the 108-pixel radar tile by stacking four layers in one Grid cell: the map, the
        /// RADAR badge, the weather column in the bottom-right corner, and the transparent
        /// ClickPlate on top. Every layer except the plate has hit testing turned off, so presses
        /// inside the tile land on the plate.
        /// </summary>
        Control RadarTile(JsonElement data)
        {
            // Each text line below is added only when it is non-empty. For example, a missing
            // current_wind gives an empty wind, and the tile shows no wind row.
            string temp = JsonFields.S(data, "current_temp"), label = JsonFields.S(data, "current_label"), wind = WindLine(data);
            var map = new RadarThumb { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
            map.Load(data);
            var wx = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3), IsHitTestVisible = false };
            wx.Children.Add(new WxGlyph { Kind = SkyKind(label), Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Right });
            if (temp.Length > 0) wx.Children.Add(Halo(temp + "°", 16, "#0F172A", FontWeight.Black, true));
            if (label.Length > 0) wx.Children.Add(new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right });
            if (wind.Length > 0) wx.Children.Add(new TextBlock { Text = wind, FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Right });
            var plate = new ClickPlate { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            var tile = new Border { Height = 108, Margin = new Thickness(2, 0, 0, 0), Background = BrushOf("#E7E5E4"),
                BorderBrush = BrushOf("#0284C7"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand), Child = new Grid { Children = {
                    map, new Border { Background = BrushOf("#F8FAFC"), Opacity = 0.9, Padding = new Thickness(3, 1), HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4), CornerRadius = new CornerRadius(4), IsHitTestVisible = false, Child = new TextBlock { Text = "RADAR", FontSize = 8, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") } },
                    wx,
                    plate } } };
            var platePtr = plate;
            // Only a left press opens the radar. Marking the event handled keeps it from bubbling
            // up to the tile's own handler, which would otherwise call OpenRadar a second time for
            // the same click.
            platePtr.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(platePtr).Properties.IsLeftButtonPressed) return; e.Handled = true; OpenRadar(data, tile); };
            // Catches left presses that reach the Border without first being handled by the plate.
            tile.PointerPressed += (_, e) => { if (e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) OpenRadar(data, tile); };
            ToolTip.SetTip(tile, "Open radar");
            return tile;
        }

        // A fresh client per download.
        static HttpClient CreateWebPictures()
        {
            // Pooled connections are recycled after five minutes, and at most eight run per
            // server. Any request that takes longer than 20 seconds fails and ends up in the
            // caller's catch.
            var client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5), MaxConnectionsPerServer = 8 })
                { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/1.77");
            return client;
        }
        /// <summary>
        /// Returns null rather than throwing when the status is not a success, when the body is
        /// shorter than 40 bytes, when the bytes do not form a bitmap, or when the request itself
        /// fails.
        /// </summary>
        public static async Task<Bitmap> FetchPicture(string url)
        {
            try
            {
                byte[] data;
                // The client and response are disposed before decoding, so only the byte array
                // outlives the request.
                using (var http = CreateWebPictures())
                using (var response = await http.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    data = await response.Content.ReadAsByteArrayAsync();
                }
                if (data.Length < 40) return null;
                return PlaceBmp(data);
            }
            catch { return null; }
        }

        // Rendered place pictures by address, for this run.
        static readonly Dictionary<string, (Bitmap bmp, Bitmap client)> PlaceBmpCache = new();
        // Per-screen "show on the dashboard" flags; a KPI click turns its screen's flag off.
        private readonly Dictionary<string, bool> _showDashboard = new();

        /// <summary>
        /// Looks in three places in order: the in-memory cache, then the .b64 file on disk, then
        /// the place-photo service. A miss stays uncached in memory, so the next call tries the
        /// disk and the network again. In the shown code the second tuple item is always null.
        /// </summary>
        public async Task<(Bitmap bmp, Bitmap client)> PlaceThumb(string address)
        {
            // Rendered bitmaps stay in memory; the downloaded base64 picture is cached on disk.
            var key = address ?? "";
            if (PlaceBmpCache.TryGetValue(key, out var cached)) return cached;
            var dir = PlaceDir();
            // The file name is the eight-hex-digit hash of the address, so each address maps to
            // one fixed path.
            var file = System.IO.Path.Combine(dir, PlaceHash(key) + ".b64");
            Bitmap got = null;
            var saved = ReadPic(file);
            // The disk file holds the service's base64 text, not image bytes, so it is read as
            // ASCII and decoded before rendering. Any step that fails leaves got null and falls
            // through to a download.
            if (saved != null) got = PlaceBmp(DecodePic(Encoding.ASCII.GetString(saved)));
            if (got == null)
            {
                try
                {
                    using var http = CreateWebPictures();
                    using var res = await http.GetAsync("https://place-photos.example/place-photo?address=" + Uri.EscapeDataString(key));
                    if (res.IsSuccessStatusCode)
                    {
                        var bytes = await res.Content.ReadAsByteArrayAsync();
                        got = PlaceBmp(DecodePic(Encoding.ASCII.GetString(bytes)));
                        // The raw response is saved only after it has rendered, so a bad body is
                        // never cached on disk. Writing is not guarded by its own try, so a write
                        // failure is swallowed by the outer catch, and got is still kept.
                        if (got != null) System.IO.File.WriteAllBytes(file, bytes);
                    }
                }
                catch { }
            }
            if (got != null) PlaceBmpCache[key] = (got, null);
            return (got, null);
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-16 code units of the key. It starts from the FNV offset
        /// basis, XORs in each char and multiplies by the FNV prime, with unchecked uint
        /// wraparound. The result is formatted as lowercase hex padded to eight digits.
        /// </summary>
        static string PlaceHash(string key)
        {
            uint h = 2166136261;
            foreach (var c in key) h = (h ^ c) * 16777619;
            return h.ToString("x8");
        }
        /// <summary>
        /// The folder sits under the user's local application data. If creating it fails, the path
        /// is still returned and later reads and writes fail inside their own catches.
        /// </summary>
        static string PlaceDir()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriNex", "place");
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
        /// <summary>
        /// Returns null for a missing file, a read error, or a file of 40 bytes or fewer. Short
        /// files are treated as unusable.
        /// </summary>
        static byte[] ReadPic(string path)
        {
            try { if (!System.IO.File.Exists(path)) return null; var b = System.IO.File.ReadAllBytes(path); return b.Length > 40 ? b : null; }
            catch { return null; }
        }
        /// <summary>
        /// Text shorter than 40 characters, or text that is not valid base64, gives null.
        /// </summary>
        static byte[] DecodePic(string raw)
        {
            if (raw.Length < 40) return null;
            try { return Convert.FromBase64String(raw); } catch { return null; }
        }
        /// <summary>
        /// This is the single decode point for every picture path. Null, short, or non-image bytes
        /// give null instead of an exception.
        /// </summary>
        static Bitmap PlaceBmp(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 40) return null;
            try { return new Bitmap(new System.IO.MemoryStream(bytes)); } catch { return null; }
        }

        // Base map under, radar glow above.
        async Task LoadRadarImages(Image map, string basemap, Image radar, string thumb)
        {
            // The base map and the radar overlay load one after the other, each in its own try, so
            // a failure in one does not stop the other. The map Source is assigned whatever
            // FetchPicture returns, including null.
            try
            {
                if (basemap.Length > 0) map.Source = await FetchPicture(basemap);
            }
            catch { }
            try
            {
                var bmp = await FetchPicture(thumb);
                // The overlay is changed only when a bitmap arrives. It is drawn at 0.55 opacity
                // so the base map shows through.
                if (bmp != null) { radar.Source = bmp; radar.Opacity = 0.55; }
            }
            catch { }
        }

        /// <summary>
        /// Stops and clears the frame timer and halts playback on the current board. OpenRadar
        /// calls this before building a new board, so an older one does not keep animating.
        /// </summary>
        void StopRadar()
        {
            if (_radarTimer != null) { _radarTimer.Stop(); _radarTimer = null; }
            _radarBoard?.StopPlay();
        }

        // Newest radar frame tile over the place, else the bundled thumb.
        static string RadarThumbUrl(JsonElement data)
        {
            // Returns an empty string when there is no radar object at all.
            var radar = data.TryGetProperty("radar", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
            if (radar.ValueKind != JsonValueKind.Object) return "";
            var frames = JsonFields.List(radar, "frame_meta");
            // The last entry in frame_meta is taken as the newest frame.
            var last = frames.Count > 0 ? frames[frames.Count - 1] : default;
            var framePath = JsonFields.S(last, "path");
            // The tile comes from the same host as the newest frame.
            var tileHost = "https://tilecache.rainviewer.com";
            var url = JsonFields.S(last, "url");
            // The host is replaced only when the frame url is an absolute http or https URI,
            // keeping just its scheme, host and port. Otherwise the fixed tile host above is used.
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out var baseUri)) tileHost = baseUri.GetLeftPart(UriPartial.Authority);
            var lat = JsonFields.D(data, "lat"); var lon = JsonFields.D(data, "lon");
            // A latitude within 0.01 of zero counts as missing, so the radar object's own
            // coordinates are tried next.
            if (Math.Abs(lat) < 0.01) { lat = JsonFields.D(radar, "lat"); lon = JsonFields.D(radar, "lon"); }
            // Without a frame path or a usable latitude, the bundled thumb URL inside the radar
            // object is returned instead.
            if (framePath.Length == 0 || Math.Abs(lat) < 0.01) return JsonFields.S(radar, "thumb");
            // Uses zoom 6, a 64 by 64 tile grid, so one tile covers about 5.6 degrees of
            // longitude.
            var (tx, ty) = RadarTileOf(lon, lat, 6);
            return tileHost + framePath + "/256/6/" + tx + "/" + ty + "/4/1_1.png";
        }
        static string BasemapFor(JsonElement data, int zoom)
        {
            // Resolves coordinates the same way RadarThumbUrl does. It returns an empty string
            // when none are usable, and LoadRadarImages then skips the base map.
            var lat = JsonFields.D(data, "lat"); var lon = JsonFields.D(data, "lon");
            if (Math.Abs(lat) < 0.01 && data.TryGetProperty("radar", out var r)) { lat = JsonFields.D(r, "lat"); lon = JsonFields.D(r, "lon"); }
            if (Math.Abs(lat) < 0.01) return "";
            // Satellite tiles take y before x.
            var (x, y) = RadarTileOf(lon, lat, zoom);
            // WELRINEX_TILES points the map pictures at another host (a stand-in here), as for the dispatch map.
            return (Environment.GetEnvironmentVariable("WELRINEX_TILES") is { Length: > 0 } t ? t.TrimEnd('/') : "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile") + "/" + zoom + "/" + y + "/" + x;
        }
        /// <summary>
        /// Standard Web Mercator tile indexing. For example, lon 0 and lat 0 at z 6 give n = 64, x
        /// = 180/360 × 64 = 32, and y = (1 − ln(tan 0 + 1/cos 0)/π)/2 × 64 = (1 − 0)/2 × 64 = 32.
        /// </summary>
        static (int x, int y) RadarTileOf(double lon, double lat, int z)
        {
            var n = 1 << z;
            var x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
            var lr = lat * Math.PI / 180.0;
            var y = (int)Math.Floor((1 - Math.Log(Math.Tan(lr) + 1 / Math.Cos(lr)) / Math.PI) / 2 * n);
            // Clamping keeps the indices inside 0 to n−1. This covers lon 180 and latitudes beyond
            // the Mercator limit, where the raw formula would step outside the grid.
            return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
        }

        // The big board opens in its own window, centred over the dashboard.
        void OpenRadar(JsonElement data, Control anchor = null)
        {
            // The previous board is stopped before the window and board are replaced.
            StopRadar();
            var w = EnsureWin("radar", "Radar", "#0F172A", "#FDE68A", 920, 640, 0, null);
            Reveal(w, anchor);
            CenterFloat(w);
            // The posted re-centre runs at Loaded priority, after layout has run. It is skipped if
            // the window has been minimised or hidden in the meantime.
            Dispatcher.UIThread.Post(() =>
            {
                // Re-centre once the layout has settled.
                if (_floatWins.TryGetValue("radar", out var rw) && !rw.Min && ((Visual)rw.Chrome).IsVisible) CenterFloat(rw);
            }, DispatcherPriority.Loaded);
            var board = new RadarBoard();
            _radarBoard = board;
            // Clone gives the board a JsonElement that stays valid after the source document is
            // disposed. A failed Load is swallowed so the window still shows the board.
            try { board.Load(data.Clone()); } catch { }
            w.BodyHost.Child = board;
        }

        /// <summary>
        /// Prefers the icon field and falls back to the label when the icon is empty.
        /// </summary>
        static string SkyKind(JsonElement d) { var i = JsonFields.S(d, "icon"); return i.Length > 0 ? i : JsonFields.S(d, "label"); }
        static string SkyKind(string label) => label;

        // ---------- Weather calendar: months -> week -> day detail -----------
        static string WeekLabel(List<JsonElement> days)
        {
            // An empty list, or either end date failing to parse, gives the generic "This week"
            // label.
            if (days.Count == 0) return "This week";
            DateTime.TryParse(JsonFields.S(days[0], "date"), out var a); DateTime.TryParse(JsonFields.S(days[days.Count - 1], "date"), out var b);
            if (a == default || b == default) return "This week";
            // For example, two dates in the same year give "Mar 3 – Mar 9". Dates spanning two
            // years show the year only on the first date: "Dec 29, 2025 – Jan 4".
            return a.Year == b.Year ? string.Concat(a.ToString("MMM d"), " – ", b.ToString("MMM d")) : string.Concat(a.ToString("MMM d, yyyy"), " – ", b.ToString("MMM d"));
        }

        /// <summary>
        /// Returns an empty string when current_wind is absent or null. A non-number wind value
        /// still produces a line, with speed 0.
        /// </summary>
        static string WindLine(JsonElement data)
        {
            if (!data.TryGetProperty("current_wind", out var w) || w.ValueKind == JsonValueKind.Null || w.ValueKind == JsonValueKind.Undefined) return "";
            int speed = w.ValueKind == JsonValueKind.Number ? (int)Math.Round(w.GetDouble()) : 0;
            string dir = "";
            if (data.TryGetProperty("current_dir", out var d) && d.ValueKind == JsonValueKind.Number)
            {
                int mod = (int)Math.Round(d.GetDouble());
                // A negative bearing gives no direction. Otherwise the bearing is wrapped into
                // 0–359 and rounded to the nearest of eight 45-degree sectors, with index 8
                // wrapping back to N. For example, 100 gives 100/45 ≈ 2.22, rounded to 2, which is
                // E. With a speed of 12.6 the line reads "13 mph E".
                if (mod >= 0) { var dirs = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }; dir = " " + dirs[(int)Math.Round(((mod % 360) + 360) % 360 / 45.0) % 8]; }
            }
            return string.Concat(speed.ToString(), " mph", dir);
        }

        /// <summary>
        /// A vertical two-stop gradient, colour a at the top and colour b at the bottom.
        /// </summary>
        static LinearGradientBrush Grad(string a, string b)
        {
            var g = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
            g.GradientStops.Add(new GradientStop(Color.Parse(a), 0));
            g.GradientStops.Add(new GradientStop(Color.Parse(b), 1));
            return g;
        }

        /// <summary>
        /// Lays out up to seven KPI buttons in seven equal columns; entries past the seventh are
        /// dropped. The strip is framed under a "Reports" section heading.
        /// </summary>
        Control KpiStrip(List<JsonElement> kpis)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
            for (int j = 0; j < kpis.Count && j < 7; j++)
            {
                var k = kpis[j];
                // Any tone other than the five listed, including a missing one, falls back to the
                // amber colour set.
                var (bg, fg, rim) = JsonFields.S(k, "tone") switch
                {
                    "emerald" => ("#ECFDF5", "#065F46", "#059669"),
                    "sky" => ("#F0F9FF", "#075985", "#0284C7"),
                    "rose" => ("#FFF1F2", "#9F1239", "#E11D48"),
                    "teal" => ("#F0FDFA", "#115E59", "#0D9488"),
                    "violet" => ("#F5F3FF", "#5B21B6", "#7C3AED"),
                    _ => ("#FFFBEB", "#92400E", "#D97706")
                };
                string scr = JsonFields.S(k, "screen"), which = JsonFields.S(k, "key");
                // The quality KPI always shows the fixed "QUALITY REVIEWS" heading, whatever its
                // label field says.
                string up = which == "quality" ? "QUALITY" : JsonFields.S(k, "label").ToUpperInvariant();
                if (which == "quality") up = "QUALITY REVIEWS";
                // Big word on top; value underneath.
                var stack = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
                stack.Children.Add(new TextBlock { Text = up, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf(fg),
                    TextWrapping = TextWrapping.NoWrap, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center });
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
                // One star is drawn per array entry. An entry of 50 or more is drawn gold,
                // anything lower or non-numeric is drawn grey.
                if (k.TryGetProperty("stars", out var stars) && stars.ValueKind == JsonValueKind.Array && stars.GetArrayLength() > 0)
                {
                    var starRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                    foreach (var s in stars.EnumerateArray())
                    {
                        var v = s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
                        starRow.Children.Add(new TextBlock { Text = "\u2605", FontSize = 11, Foreground = BrushOf(v >= 50 ? "#E6A800" : "#CBD5E1") });
                    }
                    line.Children.Add(starRow);
                }
                line.Children.Add(new TextBlock { Text = JsonFields.S(k, "value"), FontSize = 15, FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                // The whole KPI cell is a button to its detailed list.
                line.Children.Add(new TextBlock { Text = "see more", FontSize = 9, Foreground = BrushOf(fg),
                    Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2,0,0,0) });
                stack.Children.Add(line);
                var cell = new Button { Classes = { "flat" }, Background = BrushOf(bg), BorderBrush = BrushOf(rim), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 8), HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, Content = stack };
                cell.Margin = new Thickness(j == 0 ? 0 : 6, 0, 0, 0);
                var dest = scr; var kpiKey = which;
                var kpi = new KpiTarget { which = kpiKey, dest = dest, Window = this };
                // The screen's dashboard flag is cleared before the report handler runs, and only
                // when the KPI names a screen. dest and kpiKey are copied per iteration, so each
                // button keeps its own target.
                cell.Click += (s, e) => { if (dest.Length > 0) _showDashboard[dest] = false; kpi.OnReportClicked(s, e); };
                Grid.SetColumn(cell, j);
                grid.Children.Add(cell);
            }
            var frame = new Border { Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(8) };
            var wrap = new StackPanel { Spacing = 6 };
            wrap.Children.Add(Section(59865, "#7C3AED", "Reports"));
            wrap.Children.Add(grid);
            frame.Child = wrap;
            return frame;
        }

        // Quickview tool buttons (+Quote / Dispatch / Invoice ...).
        static Button QvTool(int icon, string label)
        {
            var c = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            c.Children.Add(new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 12, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            c.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            // Only labels starting with "Dispatch" get the dark slate background; every other tool
            // button is violet.
            return new Button { Classes = { "ink" }, Content = c, Background = label.StartsWith("Dispatch") ? BrushOf("#1E293B") : BrushOf("#7C3AED"),
                BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3), Cursor = new Cursor(StandardCursorType.Hand) };
        }
    }
}
