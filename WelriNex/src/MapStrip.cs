/*
 * Builds a small map view and a few drawing helpers. RadarThumb reads a coordinate and a radar
 * frame from a JSON payload. It lays out a 3×3 grid of 256-pixel Web Mercator tiles at zoom 6,
 * with a street base layer under a translucent radar layer and a pin on top. It then pans that
 * grid so the pin sits at the control's center, re-panning after arrange and on resize. MapStage
 * and ClickPlate adjust sizing and hit testing, EnvelopeMark draws an envelope as vector geometry,
 * and ReportSeries holds one sparkline line's data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;





/// <summary>
/// Gives Panel containing children full available area (not collapsed to child min size).
/// </summary>
internal sealed class MapStage : Panel
{
	/// <summary>
	/// Reads the first child, while setting replaces every child with the value, leaving the panel
	/// empty when the value is null.
	/// </summary>
	public Control? Child
	{
		get => Children.Count > 0 ? Children[0] : null;
		set
		{
			Children.Clear();
			if (value != null)
				Children.Add(value);
		}
	}

	/// <summary>
	/// Claims the whole finite available size, using 0 for an infinite dimension. Children with an
	/// explicit size above 1 keep it, and others are measured against the panel size, floored at 1
	/// so they still get a positive size.
	/// </summary>
	protected override Size MeasureOverride(Size available)
	{
		double w = double.IsInfinity(available.Width) ? 0 : Math.Max(0, available.Width);
		double h = double.IsInfinity(available.Height) ? 0 : Math.Max(0, available.Height);
		foreach (var c in Children)
		{
			double cw = c.Width > 1 ? c.Width : Math.Max(w, 1);
			double ch = c.Height > 1 ? c.Height : Math.Max(h, 1);
			c.Measure(new Size(cw, ch));
		}
		return new Size(w, h);
	}

	/// <summary>
	/// Places each child at the origin, using its explicit size above 1 or else stretching it to
	/// the final size.
	/// </summary>
	protected override Size ArrangeOverride(Size final)
	{
		foreach (var c in Children)
		{
			double cw = c.Width > 1 ? c.Width : final.Width;
			double ch = c.Height > 1 ? c.Height : final.Height;
			c.Arrange(new Rect(0, 0, cw, ch));
		}
		return final;
	}
}

/// <summary>
/// Small radar panel for Home / report pages, centered on a ZIP's forecast office.
/// </summary>
public sealed class RadarThumb : Border
{
	readonly Canvas _world = new Canvas();
	readonly TranslateTransform _pan = new TranslateTransform();
	/// <summary>
	/// _ox and _oy are the tile indices of the grid's top-left cell, and _ready gates Center until
	/// tiles exist.
	/// </summary>
	double _lat, _lon;
	int _ox, _oy;
	bool _ready;
	/// <summary>
	/// At zoom 6 the world is 64 tiles per axis, and Radius 1 gives a 3×3 grid that is 768 pixels
	/// square.
	/// </summary>
	const int Zoom = 6, Tile = 256, Radius = 1;

	public RadarThumb()
	{
		HorizontalAlignment = HorizontalAlignment.Stretch;
		VerticalAlignment = VerticalAlignment.Stretch;
		ClipToBounds = true;
		IsHitTestVisible = false;
		Background = BrushOf("#CBD5E1");
		Child = _world;
		_world.IsHitTestVisible = false;
		_world.RenderTransform = _pan;
		// The pan depends on Bounds, so a resize must re-center the pin.
		SizeChanged += (_, _) => Center();
	}

	/// <summary>
	/// Radar lat/lon come first, and top-level lat/lon replace them when they fail the Office range
	/// check, as a missing pair of 0,0 does. With a five-digit ZIP, a background lookup may
	/// override them, and tiles paint only if the final pair passes Office.
	/// </summary>
	public void Load(JsonElement data)
	{
		var rd = data.TryGetProperty("radar", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
		_lat = rd.ValueKind == JsonValueKind.Object ? Num(rd, "lat") : 0;
		_lon = rd.ValueKind == JsonValueKind.Object ? Num(rd, "lon") : 0;
		if (!Office(_lat, _lon)) { _lat = Num(data, "lat"); _lon = Num(data, "lon"); }
		// Office (not requested ZIP) anchors the map so map+echo never drift apart.
		var zip = ZipGeo.Zip5(ZipGeo.Office);
		if (zip.Length != 5) zip = ZipGeo.Zip5(Str(data, "zip"));
		if (zip.Length == 5)
		{
			// Clone yields an element that stays valid after the source document is gone, since
			// the lambda runs later.
			var snap = data.Clone();
			_ = Task.Run(async () =>
			{
				var hit = await ZipGeo.Lookup(zip);
				// Fields and canvas children belong to the UI thread, so the update is marshalled
				// there.
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					if (hit != null) { _lat = hit.Value.Item1; _lon = hit.Value.Item2; }
					if (Office(_lat, _lon)) PaintTiles(snap);
				});
			});
			// Returning here keeps tiles from being painted twice, once with the pre-lookup
			// coordinate.
			return;
		}
		if (Office(_lat, _lon)) PaintTiles(data);
	}

	protected override Size MeasureOverride(Size available)
	{
		double w = double.IsInfinity(available.Width) ? 0 : available.Width;
		double h = double.IsInfinity(available.Height) ? 0 : available.Height;
		return new Size(Math.Max(0, w), Math.Max(0, h));
	}

	protected override Size ArrangeOverride(Size final)
	{
		// Before painting, _world is given the full 768-pixel grid size, and recentering follows
		// because Bounds may have changed.
		double w = _world.Width > 1 ? _world.Width : Tile * (2 * Radius + 1);
		double h = _world.Height > 1 ? _world.Height : Tile * (2 * Radius + 1);
		_world.Arrange(new Rect(0, 0, w, h));
		Center();
		return final;
	}

	void PaintTiles(JsonElement data)
	{
		var rd = data.TryGetProperty("radar", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
		string host = "https://tilecache.rainviewer.com", path = "";
		if (rd.ValueKind == JsonValueKind.Object)
		{
			var frames = ListOf(rd, "frame_meta");
			var last = frames.Count > 0 ? frames[^1] : default;
			path = Str(last, "path");
			// API host can differ from tile cache host — split so tile URLs parse.
			var url = Str(last, "url");
			if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out var u))
				host = u.GetLeftPart(UriPartial.Authority);
		}
		var (tx, ty) = TileAt(_lon, _lat, Zoom);
		// For a center tile of (12, 25), the grid covers x 11–13 and y 24–26.
		_ox = tx - Radius; _oy = ty - Radius;
		int side = 2 * Radius + 1;
		_world.Width = side * Tile; _world.Height = side * Tile;
		_world.Children.Clear();
		for (int dy = 0; dy < side; dy++)
		for (int dx = 0; dx < side; dx++)
		{
			int xt = _ox + dx, yt = _oy + dy;
			var baseImg = new Image { Width = Tile, Height = Tile, Stretch = Stretch.Fill };
			// The echo image is added after the base image, so it draws above it at 0.78 opacity.
			var echoImg = new Image { Width = Tile, Height = Tile, Stretch = Stretch.Fill, Opacity = 0.78 };
			Canvas.SetLeft(baseImg, dx * Tile); Canvas.SetTop(baseImg, dy * Tile);
			Canvas.SetLeft(echoImg, dx * Tile); Canvas.SetTop(echoImg, dy * Tile);
			_world.Children.Add(baseImg);
			_world.Children.Add(echoImg);
			// WELRINEX_TILES, with its trailing slash trimmed, replaces the default base server
			// when non-empty, and base URLs order z/y/x while radar URLs order z/x/y. Radar is
			// requested only when a frame path exists, otherwise only the base map shows.
			_ = Put(baseImg, $"{(Environment.GetEnvironmentVariable("WELRINEX_TILES") is { Length: > 0 } t ? t.TrimEnd('/') : "https://server.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer/tile")}/{Zoom}/{yt}/{xt}");
			if (path.Length > 0)
				_ = Put(echoImg, $"{host}{path}/256/{Zoom}/{xt}/{yt}/2/1_1.png");
		}
		var (fx, fy) = TileFrac(_lon, _lat, Zoom);
		var pin = new Ellipse { Width = 8, Height = 8, Fill = BrushOf("#7C3AED"), Stroke = Brushes.White, StrokeThickness = 1.5, IsHitTestVisible = false };
		// The pin's pixel offset is its fractional tile position minus the grid origin, times 256,
		// minus 4 to center the 8-pixel dot. With fx 12.5 and _ox 11, Left is 1.5×256−4 = 380.
		Canvas.SetLeft(pin, (fx - _ox) * Tile - 4);
		Canvas.SetTop(pin, (fy - _oy) * Tile - 4);
		_world.Children.Add(pin);
		_ready = true;
		Center();
	}

	/// <summary>
	/// Shifts the world so the coordinate's pixel lands at the control's center. With a width of
	/// 300 and a pin pixel x of 384, _pan.X is 150−384 = −234.
	/// </summary>
	void Center()
	{
		if (!_ready || Bounds.Width < 8 || Bounds.Height < 8) return;
		var (fx, fy) = TileFrac(_lon, _lat, Zoom);
		_pan.X = Bounds.Width / 2 - (fx - _ox) * Tile;
		_pan.Y = Bounds.Height / 2 - (fy - _oy) * Tile;
	}

	/// <summary>
	/// Accepts latitude 18–72 with longitude at or below −66 or at or above 172, and rejects 0,0.
	/// </summary>
	static bool Office(double lat, double lon) => lat >= 18 && lat <= 72 && (lon <= -66 || lon >= 172);
	/// <summary>
	/// Callers do not await this, and an exception or null bitmap just leaves that tile blank.
	/// </summary>
	static async Task Put(Image img, string url)
	{
		try { var bm = await MainWindow.FetchPicture(url); if (bm != null) img.Source = bm; }
		catch { }
	}
	/// <summary>
	/// Floors the fractional tile coordinate and clamps it to 0..n−1, which is 0..63 at zoom 6.
	/// </summary>
	static (int, int) TileAt(double lon, double lat, int z) { var (x, y) = TileFrac(lon, lat, z); int n = 1 << z; int xt = (int)Math.Floor(x), yt = (int)Math.Floor(y); if (xt < 0) xt = 0; if (yt < 0) yt = 0; if (xt >= n) xt = n - 1; if (yt >= n) yt = n - 1; return (xt, yt); }
	/// <summary>
	/// Uses the Web Mercator tile formula, so lon 0 and lat 0 at zoom 6 give x = 180/360×64 = 32
	/// and y = (1−ln 1/π)/2×64 = 32.
	/// </summary>
	static (double, double) TileFrac(double lon, double lat, int z)
	{
		int n = 1 << z;
		double x = (lon + 180.0) / 360.0 * n;
		double lr = lat * Math.PI / 180.0;
		double y = (1 - Math.Log(Math.Tan(lr) + 1 / Math.Cos(lr)) / Math.PI) / 2 * n;
		return (x, y);
	}
	/// <summary>
	/// Returns "" for a non-object, a missing property or null, raw text for strings, and JSON text
	/// for other kinds.
	/// </summary>
	static string Str(JsonElement e, string name) => e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined ? "" : v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
	/// <summary>
	/// Accepts JSON numbers or invariant-culture numeric strings, and gives 0 for anything else.
	/// </summary>
	static double Num(JsonElement e, string name) { if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0; if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d; return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0; }
	static List<JsonElement> ListOf(JsonElement e, string name) { var list = new List<JsonElement>(); if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array) foreach (var it in a.EnumerateArray()) list.Add(it); return list; }
	/// <summary>
	/// Falls back to gray when the hex string fails to parse.
	/// </summary>
	static IBrush BrushOf(string hex) { try { return new SolidColorBrush(Avalonia.Media.Color.Parse(hex)); } catch { return Brushes.Gray; } }
}

/// <summary>
/// One full-size stack (positioned by parent) that passes clicks through except on visible
/// pixels — a child Border still hit-tests its whole rect, so per-child transparency is not
/// click-through.
/// </summary>
internal sealed class ClickPlate : Border, Avalonia.Rendering.ICustomHitTest
{
	/// <summary>
	/// Reports a hit for any point within 0..width by 0..height, and none when either dimension is
	/// zero.
	/// </summary>
	public bool HitTest(Avalonia.Point p)
	{
		double w = Bounds.Width, h = Bounds.Height;
		return w > 0 && h > 0 && p.X >= 0 && p.Y >= 0 && p.X <= w && p.Y <= h;
	}
}

/// <summary>
/// The office's own envelope mark: a violet closed envelope (flap triangle + body) drawn as
/// geometry.
/// </summary>
internal sealed class EnvelopeMark : Control
{
	/// <summary>
	/// Skips drawing below 8 pixels, then draws a body from 28% to 94% of the height with radius-3
	/// corners. A filled closed flap runs from the 32% edges down to a 72% center point. An
	/// unfilled seam rises from the 90% corners to a 55% center point.
	/// </summary>
	public override void Render(DrawingContext context)
	{
		double w = Bounds.Width, h = Bounds.Height;
		if (w < 8 || h < 8) return;
		var body = new Rect(1.5, h * 0.28, w - 3, h * 0.66);
		context.DrawRectangle(Brushes.White, new Pen(BrushOf("#6D28D9"), 1.4), body, 3, 0);
		// Flap closes at the peak (a closed envelope, not an open V).
		var flap = new StreamGeometry();
		using (var g = flap.Open())
		{
			g.BeginFigure(new Avalonia.Point(2, h * 0.32), true);
			g.LineTo(new Avalonia.Point(w / 2, h * 0.72));
			g.LineTo(new Avalonia.Point(w - 2, h * 0.32));
			g.EndFigure(true);
		}
		context.DrawGeometry(new SolidColorBrush(Avalonia.Media.Color.Parse("#EDE9FE")), new Pen(BrushOf("#5B21B6"), 1.3), flap);
		// Lacquer seam where body meets flap.
		var seam = new StreamGeometry();
		using (var g = seam.Open())
		{
			g.BeginFigure(new Avalonia.Point(2, h * 0.9), false);
			g.LineTo(new Avalonia.Point(w / 2, h * 0.55));
			g.LineTo(new Avalonia.Point(w - 2, h * 0.9));
		}
		context.DrawGeometry(null, new Pen(BrushOf("#A78BFA"), 1.2), seam);
	}

	/// <summary>
	/// Unlike RadarThumb.BrushOf, this has no fallback when parsing fails.
	/// </summary>
	static IBrush BrushOf(string hex) => new SolidColorBrush(Avalonia.Media.Color.Parse(hex));
}

/// <summary>One line on the sparkline (blank gaps allowed inside Data).</summary>
internal sealed class ReportSeries
{
	public string Label = "";
	public System.Nullable<double>[] Data = System.Array.Empty<System.Nullable<double>>();
	public Avalonia.Media.Color Color = Avalonia.Media.Color.Parse("#7C3AED");
	public bool Dash;
	public bool FillUnder;
	/// <summary>
	/// The default fill is the same violet as Color with alpha 0x33, about 20% opacity.
	/// </summary>
	public Avalonia.Media.Color Fill = Avalonia.Media.Color.Parse("#337C3AED");
	public Avalonia.Media.Color[]? Points;
}
