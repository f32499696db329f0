using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex
{/// <summary>
 /// A small street map with a pin, for a job's site. It is handed
 /// coordinates that are already on record, so there is nothing to wait for.
 /// </summary>
 internal sealed class ClientMap: UserControl
{
	private readonly Canvas _world;
	private readonly Border _view;
	private readonly TranslateTransform _pan;
	private readonly TextBlock _caption;
	private readonly double _siteLat, _siteLon;
	private double _lat, _lon;
	private int _zoom;
	/// <summary>
	/// The board always spans 2 * Radius + 1 tiles each way starting here, so a board-pixel
	/// position is (tile fraction − origin) × Tile.
	/// </summary>
	private int _originX, _originY;          // tile index of the board's top-left
	private bool _drag;
	private Point _dragStart;
	/// <summary>
	/// Pan offsets at drag start; moves are applied relative to these, not accumulated.
	/// </summary>
	private double _panX, _panY;
	private const int Tile = 256;            // px, each tile's true size
	private const int Radius = 1;             // one tile either side of centre
	public ClientMap(double lat, double lon, string label)
	{
		_world = new Canvas { Background = BrushOf("#E7E5E4") };
		_pan   = new TranslateTransform();
		_zoom  = 16;
		_lat   = lat;
		_lon   = lon;
		_siteLat = lat;
		_siteLon = lon;
		_world.RenderTransform = _pan;
		_view = new Border
		{
			Background = BrushOf("#E7E5E4"),
			ClipToBounds = true,
			Child  = _world,
			Cursor = new Cursor(StandardCursorType.SizeAll)
		};

		// Drag to pan, scroll to zoom.
		_view.PointerPressed += (_, e) =>
		{
			_drag = true;
			_dragStart = e.GetPosition(_view);
			_panX = _pan.X;
			_panY = _pan.Y;
			// Capturing keeps move and release events flowing even when the pointer leaves the
			// panel mid-drag.
			e.Pointer.Capture(_view);
		};
		_view.PointerMoved += (_, e) =>
		{
			if(!_drag) return;
			Point p = e.GetPosition(_view);
			_pan.X = _panX + (p.X - _dragStart.X);
			_pan.Y = _panY + (p.Y - _dragStart.Y);
		};
		_view.PointerReleased += (_, e) =>
		{
			if(!_drag) return;
			_drag = false;
			e.Pointer.Capture(null);
			// The board has no limit, so a drag may have carried it past the
			// edge of the tiles that are loaded.  Re-centre and fetch again.
			var moved = Math.Abs(_pan.X - _panX) + Math.Abs(_pan.Y - _panY);
			// Under 12 px of total movement the board is left as dragged and nothing is refetched.
			if(moved < 12) return;   // a click, not a drag
			// The view centre must be turned back into a place before Reload moves the origin, or
			// the drag would be lost.
			Remember();
			Reload(recenter: true);
		};
		_view.PointerWheelChanged += (_, e) =>
		{
			// Zoom keeps the current view centre rather than snapping back to the site.
			Remember();
			SetZoom(_zoom + (e.Delta.Y > 0 ? 1 : -1));
			e.Handled = true;
		};
		// Re-centring on resize keeps the remembered point in the middle, since pan is measured
		// from the panel's top-left.
		_view.SizeChanged += (_, __) => Center();

		_caption = new TextBlock
		{
			Text = label,
			Foreground = BrushOf("#0F172A"),
			FontSize   = 12,
			FontWeight = FontWeight.SemiBold,
			TextTrimming = TextTrimming.CharacterEllipsis,
			VerticalAlignment = VerticalAlignment.Center
		};
		Button zoomIn  = Mini("+");
		Button zoomOut = Mini("−");
		zoomIn.Click  += (_, __) => { Remember(); SetZoom(_zoom + 1); };
		zoomOut.Click += (_, __) => { Remember(); SetZoom(_zoom - 1); };

		Border strip = new Border
		{
			Background = BrushOf("#F8FAFC"),
			BorderBrush = BrushOf("#0F172A"),
			BorderThickness = new Thickness(0, 1.5, 0, 0),
			Padding = new Thickness(8, 6),
			Child = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Children = { _caption, zoomOut, zoomIn }
			}
		};
		var root = new DockPanel { LastChildFill = true, Children = { strip, _view } };
		DockPanel.SetDock(strip, Dock.Bottom);
		Content = root;
		Reload();
	}

	private void SetZoom(int z)
	{
		// Zoom is held to 12 through 18; a request outside that, or equal to the current level,
		// does nothing.
		z = Math.Clamp(z, 12, 18);
		if(z == _zoom) return;
		_zoom = z;
		Reload();
	}

	private void Reload(bool recenter = true)
	{
		(int tx, int ty) = TileOf(_lon, _lat, _zoom);
		_originX = tx - Radius;
		_originY = ty - Radius;
		const int span = 2 * Radius + 1;
		_world.Width  = span * Tile;
		_world.Height = span * Tile;
		_world.Children.Clear();

		for(int r = 0; r < span; r++)
		for(int c = 0; c < span; c++)
		{
			var img = new Avalonia.Controls.Image
			{
				Width = Tile, Height = Tile,
				Stretch = Stretch.Fill
			};
			Canvas.SetLeft(img, c * Tile);
			Canvas.SetTop(img, r * Tile);
			_world.Children.Add(img);
			string url = TileBase + "/"
			           + _zoom + "/" + (_originY + r) + "/" + (_originX + c);
			// Tiles load without waiting; each fills in whenever its fetch finishes.
			_ = Put(img, url);
		}
		PlacePin();
		// Posted so it runs after layout, when the panel has a real size to centre in.
		if(recenter) Dispatcher.UIThread.Post(Center);
	}

	// A pin at the site's true position.
	private void PlacePin()
	{
		(double fx, double fy) = TileFrac(_siteLon, _siteLat, _zoom);
		// The pin always uses the site position, so it stays on the site while the view is panned
		// away.
		double px = (fx - _originX) * Tile;
		double py = (fy - _originY) * Tile;

		// The pin's tip (the point of the stem) is what sits on the location.
		var pin = new Canvas { Width = 36, Height = 48, IsHitTestVisible = false };
		var stem = new Border
		{
			Width = 4, Height = 16, Background = BrushOf("#B91C1C"),
			CornerRadius = new CornerRadius(1), IsHitTestVisible = false
		};
		Canvas.SetLeft(stem, 16);
		Canvas.SetTop(stem, 20);
		var head = new Border
		{
			Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
			Background = BrushOf("#DC2626"), BorderBrush = Brushes.White,
			BorderThickness = new Thickness(2), IsHitTestVisible = false,
			Child = new Border
			{
				Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
				Background = Brushes.White,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment   = VerticalAlignment.Center,
				IsHitTestVisible = false
			}
		};
		Canvas.SetLeft(head, 5);
		Canvas.SetTop(head, 2);
		pin.Children.Add(stem);
		pin.Children.Add(head);
		// The canvas is offset so the stem's tip, at (18, 36) inside it, lands on the point.
		Canvas.SetLeft(pin, px - 18);
		Canvas.SetTop(pin, py - 36);
		_world.Children.Add(pin);

		// A name tag under the pin.
		string tag = _caption.Text ?? "";
		// Long names are cut to 39 characters plus an ellipsis, 40 in all.
		if(tag.Length > 42) tag = tag.Substring(0, 39) + "…";
		if(tag.Length > 0)
		{
			var badge = new Border
			{
				Background = Brushes.White, BorderBrush = BrushOf("#334155"),
				BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
				Padding = new Thickness(8, 3), IsHitTestVisible = false,
				Child = new TextBlock
				{
					Text = tag, FontSize = 12, FontWeight = FontWeight.Bold,
					Foreground = BrushOf("#0F172A")
				}
			};
			Canvas.SetLeft(badge, px - 70);
			Canvas.SetTop(badge, py - 64);
			_world.Children.Add(badge);
		}
	}

	// Position the board so the remembered point sits at the middle of the panel.
	private void Center()
	{
		double vw = _view.Bounds.Width, vh = _view.Bounds.Height;
		// Before layout the panel has no usable size; the posted call after Reload or SizeChanged
		// repeats this later.
		if(vw < 20 || vh < 20) return;
		(double fx, double fy) = TileFrac(_lon, _lat, _zoom);
		_pan.X = vw / 2 - (fx - _originX) * Tile;
		_pan.Y = vh / 2 - (fy - _originY) * Tile;
	}
	// Turn where the board is now pointing back into a real place, so that a
	// drag or a scroll is remembered once the board is rebuilt around it.
	private void Remember()
	{
		double vw = _view.Bounds.Width, vh = _view.Bounds.Height;
		// Without a usable size the stored place is kept unchanged.
		if(vw < 20 || vh < 20) return;
		double fx = _originX + (vw / 2 - _pan.X) / Tile;
		double fy = _originY + (vh / 2 - _pan.Y) / Tile;
		int n = 1 << _zoom;
		_lon = fx / n * 360 - 180;
		// Inverse of TileFrac: at zoom 16 (n = 65536), fy = 32768 gives latitude 0.
		_lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * fy / n))) * 180 / Math.PI;
	}

	// The street tiles; WELRINEX_TILES points them elsewhere, as for the dispatch map (DispatchMap.cs).
	private static string TileBase => Environment.GetEnvironmentVariable("WELRINEX_TILES") is { Length: > 0 } t ? t.TrimEnd('/')
		: "https://server.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer/tile";

	private static async Task Put(Avalonia.Controls.Image img, string url)
	{
		try
		{
			Bitmap? bmp = await MainWindow.FetchPicture(url);
			// A failed or empty fetch leaves the tile blank and shows the board's grey background.
			if(bmp != null) img.Source = bmp;
		}
		catch { }
	}

	private static (int, int) TileOf(double lon, double lat, int z)
	{
		(double fx, double fy) = TileFrac(lon, lat, z);
		int n = 1 << z;
		int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
		// Clamping keeps the centre tile inside 0..n−1, though neighbours at Radius may still fall
		// outside it.
		if(x < 0) x = 0;
		if(y < 0) y = 0;
		if(x >= n) x = n - 1;
		if(y >= n) y = n - 1;
		return (x, y);
	}

	private static (double, double) TileFrac(double lon, double lat, int z)
	{
		int n = 1 << z;
		double x = (lon + 180) / 360 * n;
		double r = lat * Math.PI / 180;
		// Web Mercator y; it grows without bound toward the poles, which is why TileOf clamps.
		double y = (1 - Math.Log(Math.Tan(r) + 1 / Math.Cos(r)) / Math.PI) / 2 * n;
		return (x, y);
	}

	private static Button Mini(string text) => new Button
	{
		Content = new TextBlock
		{
			Text = text,
			Foreground = BrushOf("#0F172A"),
			FontWeight = FontWeight.Bold
		},
		Background = Brushes.White,
		BorderBrush = BrushOf("#0F172A"),
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(8),
		Padding = new Thickness(8, 2),
		Cursor = new Cursor(StandardCursorType.Arrow)
	};

	private static IBrush BrushOf(string hex)
	{
		try { return new SolidColorBrush(Color.Parse(hex)); }
		catch { return Brushes.Gray; }
	}
}
}
