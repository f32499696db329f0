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
        Control RadarTile(JsonElement data)
        {
            string temp = J.S(data, "current_temp"), label = J.S(data, "current_label"), wind = WindLine(data);
            // The map, the badge and the weather stack are not hit-testable, so presses fall
            // through to the plate or the tile.
            var map = new RadarThumb { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
            map.Load(data);
            var wx = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3), IsHitTestVisible = false };
            wx.Children.Add(new WxGlyph { Kind = SkyKind(label), Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Right });
            if (temp.Length > 0) wx.Children.Add(Halo(temp + "°", 16, "#0F172A", FontWeight.Black, true));
            if (label.Length > 0) wx.Children.Add(new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Right, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right });
            if (wind.Length > 0) wx.Children.Add(new TextBlock { Text = wind, FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Right });
            // A transparent brush, unlike no background, makes the plate hit-testable over its
            // whole area, so it receives presses on top of the map.
            var plate = new ClickPlate { Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand) };
            var tile = new Border { Height = 108, Margin = new Thickness(2, 0, 0, 0), Background = BrushOf("#E7E5E4"),
                BorderBrush = BrushOf("#0284C7"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand), Child = new Grid { Children = {
                    map, new Border { Background = BrushOf("#F8FAFC"), Opacity = 0.9, Padding = new Thickness(3, 1), HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4), CornerRadius = new CornerRadius(4), IsHitTestVisible = false, Child = new TextBlock { Text = "RADAR", FontSize = 8, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") } },
                    wx,
                    plate } } };
            var platePtr = plate;
            // Marking the press handled stops it bubbling up to the tile, whose own handler would
            // otherwise open the radar a second time. Only the left button opens it.
            platePtr.PointerPressed += (_, e) => { if (!e.GetCurrentPoint(platePtr).Properties.IsLeftButtonPressed) return; e.Handled = true; OpenRadar(data, tile); };
            // Catches left presses that reach the tile without passing through the plate.
            tile.PointerPressed += (_, e) => { if (e.GetCurrentPoint(tile).Properties.IsLeftButtonPressed) OpenRadar(data, tile); };
            ToolTip.SetTip(tile, "Open radar");
            return tile;
        }

        // A fresh client per download.
        static HttpClient CreateWebPictures()
        {
            // Each caller disposes this client after one request. The 20-second timeout ends in an
            // exception that both callers turn into a null picture.
            var client = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5), MaxConnectionsPerServer = 8 })
                { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNex/1.77");
            return client;
        }
        public static async Task<Bitmap> FetchPicture(string url)
        {
            try
            {
                byte[] data;
                using (var http = CreateWebPictures())
                using (var response = await http.GetAsync(url))
                {
                    if (!response.IsSuccessStatusCode) return null;
                    data = await response.Content.ReadAsByteArrayAsync();
                }
                // Bodies under 40 bytes are treated as no picture, the same floor PlaceBmp
                // applies.
                if (data.Length < 40) return null;
                return PlaceBmp(data);
            }
            catch { return null; }
        }

        // Rendered place pictures by address, for this run.
        static readonly Dictionary<string, (Bitmap bmp, Bitmap client)> PlaceBmpCache = new();
        // Per-screen "show on the dashboard" flags; a KPI click turns its screen's flag off.
        private readonly Dictionary<string, bool> _showDashboard = new();

        public async Task<(Bitmap bmp, Bitmap client)> PlaceThumb(string address)
        {
            // Rendered bitmaps stay in memory; the downloaded base64 picture is cached on disk.
            var key = address ?? "";
            if (PlaceBmpCache.TryGetValue(key, out var cached)) return cached;
            var dir = PlaceDir();
            // The file name is a hash of the address as eight hex digits; two addresses with the
            // same hash share one cache file.
            var file = System.IO.Path.Combine(dir, PlaceHash(key) + ".b64");
            Bitmap got = null;
            var saved = ReadPic(file);
            // The cache file holds base64 text; an unreadable, short or corrupt file yields null
            // here and falls through to a fresh download.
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
                        // The raw base64 body is written, not the decoded image, and only after it
                        // rendered, so the disk never holds a body that failed to decode. If the
                        // write throws, got is already set and the picture still shows this time.
                        if (got != null) System.IO.File.WriteAllBytes(file, bytes);
                    }
                }
                catch { }
            }
            // Only successes are cached in memory, so a missing picture is tried again on disk and
            // over the network on every call. The second tuple item is always null.
            if (got != null) PlaceBmpCache[key] = (got, null);
            return (got, null);
        }

        static string PlaceHash(string key)
        {
            uint h = 2166136261;
            // This is 32-bit FNV-1a over UTF-16 chars, not UTF-8 bytes, so non-ASCII addresses
            // hash differently from byte-wise FNV-1a. The multiply wraps modulo 2^32 in the
            // default unchecked context.
            foreach (var c in key) h = (h ^ c) * 16777619;
            return h.ToString("x8");
        }
        static string PlaceDir()
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriNex", "place");
            // A failed create is ignored; the later read and write then fail inside their own
            // catch blocks.
            try { System.IO.Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
        static byte[] ReadPic(string path)
        {
            // A missing or unreadable file, or one of 40 bytes or fewer, counts as no cached file.
            // Exactly 40 bytes is rejected here, while DecodePic and PlaceBmp accept 40.
            try { if (!System.IO.File.Exists(path)) return null; var b = System.IO.File.ReadAllBytes(path); return b.Length > 40 ? b : null; }
            catch { return null; }
        }
        static byte[] DecodePic(string raw)
        {
            if (raw.Length < 40) return null;
            try { return Convert.FromBase64String(raw); } catch { return null; }
        }
        static Bitmap PlaceBmp(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 40) return null;
            // Anything the decoder rejects gives null rather than an exception.
            try { return new Bitmap(new System.IO.MemoryStream(bytes)); } catch { return null; }
        }

        // Base map under, radar glow above.
        async Task LoadRadarImages(Image map, string basemap, Image radar, string thumb)
        {
            try
            {
                // Separate try blocks keep a failed base map from stopping the radar overlay. A
                // failed fetch sets Source to null.
                if (basemap.Length > 0) map.Source = await FetchPicture(basemap);
            }
            catch { }
            try
            {
                var bmp = await Pictures.RenderMapBitmap(thumb, 256);
                // The overlay is partly transparent so the base map shows through; it stays
                // untouched when rendering fails.
                if (bmp != null) { radar.Source = bmp; radar.Opacity = 0.55; }
            }
            catch { }
        }

        void StopRadar()
        {
            // Cleared after stopping so a repeated call leaves the timer alone.
            if (_radarTimer != null) { _radarTimer.Stop(); _radarTimer = null; }
            _radarBoard?.StopPlay();
        }

        // Newest radar frame tile over the place, else the bundled thumb.
        static string RadarThumbUrl(JsonElement data)
        {
            // A missing or non-object "radar" leaves a default element, which fails the next check
            // and yields an empty URL.
            var radar = data.TryGetProperty("radar", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
            if (radar.ValueKind != JsonValueKind.Object) return "";
            var frames = J.List(radar, "frame_meta");
            var last = frames.Count > 0 ? frames[frames.Count - 1] : default;
            var framePath = J.S(last, "path");
            // The tile comes from the same host as the newest frame.
            var base0 = "https://tilecache.rainviewer.com";
            var url = J.S(last, "url");
            // Only an absolute http(s) URL overrides the host. GetLeftPart(Authority) keeps the
            // scheme, host and port and drops the path.
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out var baseUri)) base0 = baseUri.GetLeftPart(UriPartial.Authority);
            var lat = J.D(data, "lat"); var lon = J.D(data, "lon");
            // A latitude within 0.01 of zero counts as missing and the radar block's coordinates
            // are used instead, so places right on the equator fall back too.
            if (Math.Abs(lat) < 0.01) { lat = J.D(radar, "lat"); lon = J.D(radar, "lon"); }
            if (framePath.Length == 0 || Math.Abs(lat) < 0.01) return J.S(radar, "thumb");
            var (tx, ty) = RadarTileOf(lon, lat, 6);
            // The zoom in the path must stay 6 to match the tile indices computed just above.
            return base0 + framePath + "/256/6/" + tx + "/" + ty + "/4/1_1.png";
        }
        static string BasemapFor(JsonElement data, int zoom)
        {
            var lat = J.D(data, "lat"); var lon = J.D(data, "lon");
            if (Math.Abs(lat) < 0.01 && data.TryGetProperty("radar", out var r)) { lat = J.D(r, "lat"); lon = J.D(r, "lon"); }
            // No usable latitude from either source gives an empty URL, which LoadRadarImages
            // skips.
            if (Math.Abs(lat) < 0.01) return "";
            // Satellite tiles take y before x.
            var (x, y) = RadarTileOf(lon, lat, zoom);
            return "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/" + zoom + "/" + y + "/" + x;
        }
        static (int x, int y) RadarTileOf(double lon, double lat, int z)
        {
            var n = 1 << z;
            var x = (int)Math.Floor((lon + 180.0) / 360.0 * n);
            var lr = lat * Math.PI / 180.0;
            // Web Mercator tile index. At zoom 6 (n = 64), lon 0 and lat 0 give x = 32, y = 32;
            // lon -90 gives x = 16.
            var y = (int)Math.Floor((1 - Math.Log(Math.Tan(lr) + 1 / Math.Cos(lr)) / Math.PI) / 2 * n);
            // Clamping keeps indices in 0..n-1; lon 180 would otherwise give x = n.
            return (Math.Clamp(x, 0, n - 1), Math.Clamp(y, 0, n - 1));
        }

        // The big board opens in its own window, centred over the dashboard.
        void OpenRadar(JsonElement data, Control anchor = null)
        {
            // Stops the previous timer and board playback before a new board replaces it.
            StopRadar();
            var w = EnsureWin("radar", "Radar", "#0F172A", "#FDE68A", 920, 640, 0, null);
            Reveal(w, anchor);
            CenterFloat(w);
            // Skipped if the window was minimised or hidden before the posted call runs.
            Dispatcher.UIThread.Post(() =>
            {
                // Re-centre once the layout has settled.
                if (_floatWins.TryGetValue("radar", out var rw) && !rw.Min && ((Visual)rw.Chrome).IsVisible) CenterFloat(rw);
            }, DispatcherPriority.Loaded);
            var board = new RadarBoard();
            // Kept so the next StopRadar can halt this board's playback.
            _radarBoard = board;
            // Clone gives the board an element that does not depend on the caller's JsonDocument
            // staying undisposed. A failed load still leaves an empty board in the window.
            try { board.Load(data.Clone()); } catch { }
            w.BodyHost.Child = board;
        }

        static string SkyKind(JsonElement d) { var i = J.S(d, "icon"); return i.Length > 0 ? i : J.S(d, "label"); }
        static string SkyKind(string label) => label;

        // The weather boards' ink and rain red (BoardFrame stripes, frame borders).
        static IBrush Ink() => BrushOf("#0F172A");
        static IBrush R() => BrushOf("#DC2626");

        // ---------- Weather calendar: months -> week -> day detail -----------
        async Task OpenWeatherDay(string date)
        {
            var disc = await Worker.GetDiscovery();
            JsonElement day = default; bool found = false;
            void Scan()
            {
                foreach (var c in J.List(disc, "calendars"))
                {
                    if (J.S(c, "service") != "weather" || !J.Has(c, "payload")) continue;
                    var ev = J.List(J.P(c, "payload"), "events");
                    if (ev.Count == 0) continue;
                    var rec = Discover.WeatherRecord(J.S(c, "calendar"), ev);
                    // Every weather calendar is scanned, but only the first day matching the date
                    // is kept.
                    foreach (var d in J.List(rec, "daily"))
                        if (J.S(d, "date") == date && !found) { day = d; found = true; }
                }
            }
            Scan();
            var fake = false;
            if (!found)
            {
                // No data: a clearly labelled placeholder day.
                day = J.Parse("{\"date\":\"" + date + "\",\"high\":67,\"low\":52,\"precip_mm\":0,\"precip_mainly\":\"no precipitation\",\"precip_chance\":0,\"kind\":\"blue\",\"label\":\"Example — no weather data\",\"wind\":8,\"wind_dir\":\"SW\",\"dayType\":\"A\"}");
                fake = true;
            }
            var panel = STack();
            // An unparseable date is shown as given.
            string datePretty = DateTime.TryParse(date, out var pd) ? pd.ToString("dddd, MMMM d, yyyy") : date;
            panel.Children.Add(BoardFrame(891030, new IBrush[] { Ink(), Brushes.White, BrushOf("#06B6D4"), R(), Ink() }, 22, "Weather on " + datePretty + " (All Camera Count).", true));
            if (fake) panel.Children.Add(Muted("(Example — no weather data is available yet for this day.)"));
            int hi = J.Int(day, "high"), lo = J.Int(day, "low");
            double px = J.D(day, "precip_mm");
            string kind = J.S(day, "kind"),
                   first = J.S(day, "kind_first");
            // For the "iwet" and "wetter" kinds the label comes from kind_first when that is
            // present.
            string label = (kind == "iwet" || kind == "wetter") && first.Length > 0 ? first : J.S(day, "label"),
                   skyCol = kind == "cloudy" ? "#475569" : kind == "rain" ? "#0284C7" : "#0891B2";
            // Day code sits under the temperatures.
            string dayCode = DayNames.Norm(J.S(day, "day_raw"), J.S(day, "dayType"));
            // These four codes draw dark on any kind but blue or yellow; otherwise the code draws
            // in a light colour.
            bool wetCode = kind != "blue" && kind != "yellow" && (dayCode == "N" || dayCode == "C" || dayCode == "B" || dayCode == "Y");
            // Big picture: chance + temps | sky | wind.
            var pic = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Background = (IBrush)Brushes.White };
            int ch = J.Int(day, "precip_chance");
            var left = STack(); left.VerticalAlignment = VerticalAlignment.Center;
            // A zero or missing chance prints a blank instead of "0%".
            left.Children.Add(Halo((ch > 0 ? ch + "%" : " ") + "\nprecipitation chance", 12, "#0F172A", FontWeight.Bold));
            var temps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 6, 0, 0) };
            temps.Children.Add(Halo(hi + "° / " + lo + "°", 30, "#0F172A", FontWeight.Black));
            if (dayCode.Length > 0) temps.Children.Add(Halo(dayCode, 40, wetCode ? "#0F172A" : "#06B6D4", FontWeight.Black));
            left.Children.Add(temps);
            // Millimetres to inches at 0.0393701 per mm: 12.7 mm gives 0.5. The "0.##" format
            // drops trailing zeros, so 25.4 mm shows "1".
            if (px > 0) left.Children.Add(Halo(Math.Round(px * 0.0393701, 2).ToString("0.##") + " inches\nrain " + J.S(day, "precip_mainly").ToUpperInvariant(), 12, "#0F172A", FontWeight.Bold));
            var mid = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            mid.Children.Add(new WxGlyph { Kind = SkyKind(label), Width = 72, Height = 72, HorizontalAlignment = HorizontalAlignment.Center });
            mid.Children.Add(Halo(label.ToUpperInvariant(), 18, skyCol, FontWeight.ExtraBlack));
            var right = STack(); right.VerticalAlignment = VerticalAlignment.Center; right.HorizontalAlignment = HorizontalAlignment.Right;
            int wind = J.Int(day, "wind");
            if (wind > 0)
            {
                right.Children.Add(Halo("WIND\n" + wind + " mph\n" + J.S(day, "wind_dir"), 12, "#0F172A", FontWeight.Bold));
                // The day code is drawn a second time here, only when there is wind.
                if (dayCode.Length > 0) right.Children.Add(Halo(dayCode, 40, wetCode ? "#0F172A" : "#BAE6FD", FontWeight.Black));
            }
            pic.Children.Add(left); Grid.SetColumn(mid, 1); pic.Children.Add(mid); Grid.SetColumn(right, 2); pic.Children.Add(right);
            panel.Children.Add(new Border { Background = (IBrush)Brushes.White, BorderBrush = Ink(), BorderThickness = new Avalonia.Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Avalonia.Thickness(12), Child = pic });
            // When it rained, inside daylight hours (hhmm values).
            double t1 = J.D(day, "wet_start"), t2 = J.D(day, "wet_end");
            // Wetness is judged from the label, not the kind, so any label outside these three
            // opens the rain section.
            bool wet = label != "Blue" && label != "Dry" && label != "Sunshine";
            if (wet && t1 >= 0)
            {
                double t9 = J.D(day, "daylight_start"), t0 = J.D(day, "daylight_end");
                panel.Children.Add(BoardFrame(899960, new IBrush[] { R(), Ink(), BrushOf("#FDE68A") }, 14, "When it rained (time of day)"));
                // Converts hhmm to hh:mm: 1430 gives "14:30" and 905 gives "09:05"; negative
                // values show "?".
                string NW(double x) => (x >= 0 ? $"{(int)x / 100:D2}:{(int)x % 100:D2}" : "?");
                var col = STack();
                // Both ends must be above zero, so a value of 0 (midnight) hides the line.
                if (t9 > 0 && t0 > 0) col.Children.Add(Watermark("Daylight period was " + NW(t9) + " to " + NW(t0), "#0284C7"));
                if (t1 > 0 && t2 > 0) col.Children.Add(new TextBlock { Text = label + " weather was between " + NW(t1) + " and " + NW(t2), FontSize = 14, FontWeight = FontWeight.ExtraBlack, Foreground = BrushOf("#991B1B"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
                panel.Children.Add(new Border { Background = BrushOf("#FFF7ED"), BorderBrush = Ink(), BorderThickness = new Avalonia.Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Avalonia.Thickness(8), Child = col });
            }
            var why = J.S(day, "why"), arrow = J.S(day, "arrow");
            if (why.Length > 0 || arrow.Length > 0)
            {
                var k = STack();
                if (why.Length > 0) k.Children.Add(new TextBlock { Text = why, FontSize = 14, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#7C2D12"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                if (arrow.Length > 0) k.Children.Add(new TextBlock { Text = arrow + " changed to:", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#475569"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 4, 0, 0) });
                panel.Children.Add(new Border { Background = BrushOf("#FFEDD5"), BorderBrush = Ink(), BorderThickness = new Avalonia.Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Avalonia.Thickness(10), Child = k });
            }
            var ref_ = J.S(day, "ref_pic");
            if (ref_.Length > 0)
            {
                panel.Children.Add(BoardFrame(891030, new IBrush[] { Ink(), Brushes.White, BrushOf("#06B6D4"), R(), Ink() }, 14, "Weather at the Full Sized Picture:"));
                var pic2 = new Image { Width = 220, Height = 160, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
                panel.Children.Add(new Border { Background = (IBrush)Brushes.White, BorderBrush = Ink(), BorderThickness = new Avalonia.Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Avalonia.Thickness(8), Child = pic2 });
                BindWeb(ref_, pic2);
                panel.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children =
                {
                    BoardButton("Open Full Picture", "#0284C7", () => LaunchWeb(ref_)),
                    new Border { Margin=new Avalonia.Thickness(4,6,0,0), Background=(IBrush)Brushes.White, BorderBrush=Ink(), BorderThickness=new Avalonia.Thickness(1.5), CornerRadius=new CornerRadius(8), Padding=new Avalonia.Thickness(6,4), Child=new TextBlock{ Text="(to leave gallery)", FontSize=11, FontWeight=FontWeight.Bold, Foreground=BrushOf("#0F172A"), HorizontalAlignment=HorizontalAlignment.Center } },
                } });
            }
            await Show(panel, "Weather: " + date);
        }

        // One month, day by day (calendar frame).
        async Task OpenWeatherMonth(string ym)
        {
            var fake = false;
            var disc = await Worker.GetDiscovery();
            JsonElement writeup = default; bool have = false;
            // The first weather calendar whose name contains ym as a substring is used.
            foreach (var c in J.List(disc, "calendars"))
                if (J.S(c, "service") == "weather" && J.Has(c, "payload") && J.S(c, "calendar").Contains(ym)) { writeup = Discover.WeatherRecord(J.S(c, "calendar"), J.List(J.P(c, "payload"), "events")); have = true; break; }
            if (!have) { writeup = J.P(J.Parse(SampleData.WeatherJson), "record"); fake = true; }
            var days = J.List(writeup, "daily");
            // A calendar found with no daily rows also falls back to the sample month, flagged as
            // an example.
            if (days.Count == 0) { writeup = J.P(J.Parse(SampleData.WeatherJson), "record"); days = J.List(writeup, "daily"); fake = true; }
            var panel = STack();
            panel.Children.Add(BoardFrame(891030, new IBrush[] { Ink(), Brushes.White, BrushOf("#06B6D4"), R(), Ink() }, 22, "Weather for " + ym + " (All Camera Count)"));
            if (fake) panel.Children.Add(Muted("(Example — no weather data is available yet for this month.)"));
            var grid = new StackPanel { Spacing = 8 };
            IBrush[] band = { R(), Ink(), Brushes.White, BrushOf("#C084FC"), B() };
            foreach (var row in J.List(writeup, "weeks"))
            {
                var days2 = J.List(row, "days");
                grid.Children.Add(BoardFrame(899960, band, 14, string.Concat(WeekLabel(days2), ":")));
                var tiles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                foreach (var d in days2) tiles.Children.Add(WeatherTile(d));
                var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = tiles };
                grid.Children.Add(new Border { Background = (IBrush)Brushes.White, BorderBrush = Ink(), BorderThickness = new Avalonia.Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Avalonia.Thickness(6), Child = scroll });
            }
            panel.Children.Add(grid);
            await Show(panel, ym);
        }

        static string WeekLabel(List<JsonElement> days)
        {
            if (days.Count == 0) return "This week";
            DateTime.TryParse(J.S(days[0], "date"), out var a); DateTime.TryParse(J.S(days[days.Count - 1], "date"), out var b);
            // An unparseable first or last date gives the generic label.
            if (a == default || b == default) return "This week";
            // The first date carries its year only when the week spans two years.
            return a.Year == b.Year ? string.Concat(a.ToString("MMM d"), " – ", b.ToString("MMM d")) : string.Concat(a.ToString("MMM d, yyyy"), " – ", b.ToString("MMM d"));
        }

        static string WindLine(JsonElement data)
        {
            // Missing or null wind gives an empty line, which the tile omits; a non-number value
            // prints as "0 mph".
            if (!data.TryGetProperty("current_wind", out var w) || w.ValueKind == JsonValueKind.Null || w.ValueKind == JsonValueKind.Undefined) return "";
            int speed = w.ValueKind == JsonValueKind.Number ? (int)Math.Round(w.GetDouble()) : 0;
            string dir = "";
            if (data.TryGetProperty("current_dir", out var d) && d.ValueKind == JsonValueKind.Number)
            {
                int mod = d.GetInt32();
                // The sector index is direction / 45, rounded, mod 8: 350° gives 7.78 → 8 → 0 →
                // "N", and 200° gives 4.44 → 4 → "S". Math.Round sends halves to even, so 22.5°
                // gives "N" and 67.5° gives "E". Negative directions get no suffix.
                if (mod >= 0) { var dirs = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" }; dir = " " + dirs[(int)Math.Round(((mod % 360) + 360) % 360 / 45.0) % 8]; }
            }
            return string.Concat(speed.ToString(), " mph", dir);
        }

        static LinearGradientBrush Grad(string a, string b)
        {
            var g = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute), EndPoint = new RelativePoint(0, 1, RelativeUnit.Absolute) };
            g.GradientStops.Add(new GradientStop(Color.Parse(a), 0));
            g.GradientStops.Add(new GradientStop(Color.Parse(b), 1));
            return g;
        }

        Control KpiStrip(List<JsonElement> kpis)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
            // At most seven cells, one per column; extra figures are dropped.
            for (int j = 0; j < kpis.Count && j < 7; j++)
            {
                var k = kpis[j];
                // An unknown or missing tone falls back to the amber colours.
                var (bg, fg, rim) = J.S(k, "tone") switch
                {
                    "emerald" => ("#ECFDF5", "#065F46", "#059669"),
                    "sky" => ("#F0F9FF", "#075985", "#0284C7"),
                    "rose" => ("#FFF1F2", "#9F1239", "#E11D48"),
                    "teal" => ("#F0FDFA", "#115E59", "#0D9488"),
                    "violet" => ("#F5F3FF", "#5B21B6", "#7C3AED"),
                    _ => ("#FFFBEB", "#92400E", "#D97706")
                };
                string scr = J.S(k, "screen"), which = J.S(k, "key");
                string up = which == "quality" ? "QUALITY" : J.S(k, "label").ToUpperInvariant();
                // The "quality" figure always shows this title, whatever its label.
                if (which == "quality") up = "QUALITY REVIEWS";
                // Big word on top; value underneath.
                var stack = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
                stack.Children.Add(new TextBlock { Text = up, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf(fg),
                    TextWrapping = TextWrapping.NoWrap, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center });
                var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
                if (k.TryGetProperty("stars", out var stars) && stars.ValueKind == JsonValueKind.Array && stars.GetArrayLength() > 0)
                {
                    var starRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                    foreach (var s in stars.EnumerateArray())
                    {
                        var v = s.ValueKind == JsonValueKind.Number ? s.GetInt32() : 0;
                        // A star is filled for values of 50 or more and grey otherwise; a
                        // non-number counts as 0.
                        starRow.Children.Add(new TextBlock { Text = "\u2605", FontSize = 11, Foreground = BrushOf(v >= 50 ? "#E6A800" : "#CBD5E1") });
                    }
                    line.Children.Add(starRow);
                }
                line.Children.Add(new TextBlock { Text = J.S(k, "value"), FontSize = 15, FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
                // The whole KPI cell is a button to its detailed list.
                line.Children.Add(new TextBlock { Text = "see more", FontSize = 9, Foreground = BrushOf(fg),
                    Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2,0,0,0) });
                stack.Children.Add(line);
                var cell = new Button { Classes = { "flat" }, Background = BrushOf(bg), BorderBrush = BrushOf(rim), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 8), HorizontalContentAlignment = HorizontalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, Content = stack };
                // A left margin on every cell but the first puts gaps only between cells.
                cell.Margin = new Thickness(j == 0 ? 0 : 6, 0, 0, 0);
                var dest = scr; var which2 = which;
                var kpi = new KpiTarget { which = which2, dest = dest, Window = this };
                // Turns off the dashboard flag for the figure's screen, if it names one, then
                // starts the detail view without awaiting it.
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
            // Labels starting with "Dispatch" get dark slate; all others get violet.
            return new Button { Classes = { "ink" }, Content = c, Background = label.StartsWith("Dispatch") ? BrushOf("#1E293B") : BrushOf("#7C3AED"),
                BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3), Cursor = new Cursor(StandardCursorType.Hand) };
        }
    }
}
