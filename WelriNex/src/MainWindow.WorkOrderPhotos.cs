/*
 * Builds the work-order photo controls in Avalonia: a street/map picture row for an address, photo
 * slots in a full form and a 64px strip form, a worksite photo sheet, and a searchable
 * checklist-item picker sheet. Each builder creates the controls and hands them to a context
 * object (PlaceRowContext, PhotoSlot, MediaHandlers or LibraryContext). That object owns the
 * click, pointer, text and timer handlers and the async loading work passed to Guard. Two small
 * static helpers resolve asset paths to URLs and make a round close button.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
namespace WelriNex;

public partial class MainWindow
{
    /// Both map photos, one row: street view left, map right.
    /// Hidden until the photos arrive — no empty box.
    private Control WoPlaceRow(string address)
    {
        // Addresses shorter than four characters get an empty StackPanel and start no loading, so
        // callers can still place the result in a layout without a null check.
        if (address.Length < 4) return new StackPanel();

        // Puts the image and a dark label badge in one Grid cell, so the badge, added second,
        // draws over the picture's top-left corner. The badge ignores hit testing so it never
        // takes pointer input. The 56px host is slightly taller than the 52px images and clips
        // them to its rounded corners.
        Border Box(Image pic, string label)
        {
            var wrap = new Border { Background = BrushOf("#cc0f172a"), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left,
                                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4), IsHitTestVisible = false };
            wrap.Child = new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeight.Black, Foreground = Brushes.White, Margin = new Thickness(4, 1) };
            var host = new Border { Height = 56, Background = BrushOf("#e5e7eb"), CornerRadius = new CornerRadius(8), ClipToBounds = true };
            var stack = new Grid { };
            stack.Children.Add(pic);
            stack.Children.Add(wrap);
            host.Child = stack;
            return host;
        }

        var street = new Image { Height = 52, Stretch = Stretch.UniformToFill };
        var map = new Image { Height = 52, Stretch = Stretch.UniformToFill };
        // The columns are two equal halves with an 8px gap. The street box stays in the default
        // column 0 and the map box is moved to column 2.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*"), Margin = new Thickness(0, 0, 8, 8) };
        var streetBox = Box(street, "STREET");
        var mapBox = Box(map, "MAP");
        row.Children.Add(streetBox);
        Grid.SetColumn(mapBox, 2);
        row.Children.Add(mapBox);
        // The row starts hidden and is still returned hidden. The context receives the row, both
        // boxes and both images, so any later showing or filling is left to its loader.
        row.IsVisible = false;

        var place = new PlaceRowContext { Owner = this, address = address, street = street, map = map, row = row, streetBox = streetBox, mapBox = mapBox };
        Guard(place.LoadThumbsAsync);
        return row;
    }

    private Control WoPhotoSlot(int id, string side, string caption, string url, TextBlock msg, bool thumb = false)
    {
        var slot = new PhotoSlot { url = url, Owner = this, caption = caption, Id = id, side = side };
        // The image and the placeholder have opposite visibility, keyed on url.Length. A slot with
        // a URL shows the image and the remove button, while an empty slot shows only the camera
        // placeholder.
        var img = new Image { Height = 128, Stretch = Stretch.UniformToFill, IsVisible = url.Length > 0 };
        slot.img = img;
        var placeholder = new TextBlock { Text = "📷", FontSize = 34, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsVisible = url.Length == 0 };

        // Per-thumb remove.
        var remove = new Button { Content = "×", Width = 28, Height = 28, Background = BrushOf("#B91C1C"), Foreground = Brushes.White, FontWeight = FontWeight.Black,
                                  BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Right,
                                  VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 28, 6, 0), IsVisible = url.Length > 0 };
        // Loading starts only when there is a URL, so an empty slot never triggers a fetch.
        if (url.Length > 0)
            Guard(slot.LoadPhotoAsync);

        // This transparent button carries the placeholder and stretches over the whole cell, so a
        // click anywhere on it goes to AddPhotoClick. Image presses go to PhotoPressed and the ×
        // button goes to RemovePhotoClick, and all three are handled by the same PhotoSlot.
        var show = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Content = placeholder };
        show.Click += slot.AddPhotoClick;
        img.PointerPressed += slot.PhotoPressed;
        remove.Click += slot.RemovePhotoClick;

        if (thumb) // the 64px checklist strip with the mini remove
        {
            // NaN clears the fixed 128px height so the stretched image fills the 64×44 tile
            // instead.
            img.Height = double.NaN; img.Width = double.NaN;  // the tile sets the size
            img.HorizontalAlignment = HorizontalAlignment.Stretch; img.VerticalAlignment = VerticalAlignment.Stretch;
            placeholder.Text = "+"; placeholder.FontSize = 16;
            remove.Width = 16; remove.Height = 16; remove.FontSize = 10; remove.Margin = new Thickness(0, 2, 2, 0); remove.CornerRadius = new CornerRadius(8);

            var col = new StackPanel { Width = 64, Spacing = 1, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(new TextBlock { Text = caption, FontSize = 8, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748b"), HorizontalAlignment = HorizontalAlignment.Center });
            // The border colour is chosen once at build time: violet when the slot has a URL and
            // grey when it is empty. Nothing here changes it later.
            var sq = new Border { Width = 64, Height = 44, Background = BrushOf("#f8fafc"), BorderBrush = BrushOf(url.Length > 0 ? "#7C3AED" : "#cbd5e1"),
                                  BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand) };
            var sqStack = new Grid();
            // Child order sets the drawing order: the image is at the bottom, the click button
            // sits over it, and remove is on top so it stays clickable.
            sqStack.Children.Add(img); sqStack.Children.Add(show); sqStack.Children.Add(remove);
            sq.Child = sqStack;
            col.Children.Add(sq);
            return col;
        }

        // In the full form the caption is upper-cased in the Auto first row, and the image, show
        // button and remove button all share row 1, where they overlap.
        var label = new Border { Background = BrushOf("#f1f5f9"), Padding = new Thickness(8, 4), Child = new TextBlock
        {
            Text = caption.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#334155")
        } };
        Grid.SetRow(img, 1); Grid.SetRow(show, 1); Grid.SetRow(remove, 1);
        return new Border
        {
            MinHeight = 132, Background = BrushOf("#f8fafc"), BorderBrush = BrushOf("#94A3B8"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), ClipToBounds = true,
            Child = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { label, img, show, remove } }
        };
    }

    // ---------- My worksite, by appointment ----------
    private void WoWorksite(int apptId, int woId)
    {
        // MediaHandlers gets both ids plus the photo WrapPanel and the status line, so the import
        // click and the initial load work through the same object.
        var media = new MediaHandlers { Owner = this, apptId = apptId, woId = woId };
        var grid = new WrapPanel { MaxWidth = 640 };
        media.grid = grid;
        var hint = new TextBlock { Text = "Same visit as this work order. Up to 30 photos. Tap a photo to open it.", FontSize = 12, Foreground = BrushOf("#64748b"), TextWrapping = TextWrapping.Wrap };
        var status = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        media.status = status;

        var addBtn = new Button { Content = "Add photo", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Black,
                                  BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8), HorizontalAlignment = HorizontalAlignment.Left };
        addBtn.Click += media.OnImportClick;

        // Column: header, hint, button, status, photos — 640px wide.
        var wrap = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch, Width = 640, Margin = new Thickness(4) };
        wrap.Children.Add(new TextBlock { Text = "Worksite photos", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a") });
        wrap.Children.Add(hint);
        wrap.Children.Add(addBtn);
        wrap.Children.Add(status);
        wrap.Children.Add(grid);
        // The sheet is shown before InitializeAsync is handed to Guard, so the panel is already on
        // screen when loading begins.
        ShowSheet(wrap, 700, true);
        Guard(media.InitializeAsync);
    }

    // ---------- Add checklist items (the library picker) ----------
    private void WoLibrary(Action<string, string> add)
    {
        // LibraryContext holds the add callback (two strings per item), the hits panel, the search
        // box and the timer.
        var library = new LibraryContext { Owner = this, add = add };
        var hits = new StackPanel { Spacing = 4 };
        library.hits = hits;
        var q = new TextBox { Watermark = "Search all checklists…", MinHeight = CalSlot, Background = Brushes.White,
                              BorderBrush = BrushOf("#c4b5fd"), BorderThickness = new Thickness(2),
                              CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6) };
        library.SearchBox = q;
        // The 180ms DispatcherTimer runs OnDebounceTickAsync on every tick. Text changes go to
        // OnSearchTextChanged on the same context, and the timer is only started at the end, after
        // the sheet is shown.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
        library.timer = timer;
        timer.Tick += library.OnDebounceTickAsync;
        q.TextChanged += library.OnSearchTextChanged;

        var wrap = new StackPanel { Width = 460, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Stretch, Spacing = 8 };
        wrap.Children.Add(new TextBlock { Text = "Add checklist items", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#4c1d95") });
        wrap.Children.Add(q);
        wrap.Children.Add(new ScrollViewer { Content = hits, MaxHeight = 420 });
        ShowSheet(wrap, 540, true);
        timer.Start();
    }
    private static string WoAsset(string rel)
    {
        // A null or blank path returns "". A value starting with "http" (any case, which includes
        // https) is returned as is. Anything else loses its leading slashes and is appended to
        // MvApi.Base, so "/files/a.jpg" becomes MvApi.Base + "files/a.jpg".
        rel = (rel ?? "").Trim();
        if (rel.Length == 0) return "";
        return rel.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? rel : MvApi.Base + rel.TrimStart('/');
    }
    /// Round white × close button (top-right, column 1). Click invokes the supplied delegate.
    private static Button CloseMark(Action close)
    {
        var b = new Button { Width = 32, Height = 32, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(0),
                             HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                             Background = Brushes.White, BorderBrush = BrushOf("#0f172a"), BorderThickness = new Thickness(1),
                             CornerRadius = new CornerRadius(16), Cursor = new Cursor(StandardCursorType.Hand) };
        // The glyph is a centred TextBlock inside a zero-padding 32px button with a 16 radius,
        // which keeps the × in the middle of the circle.
        b.Content = new TextBlock { Text = "×", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0f172a"),
                                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Setting column 1 only matters when the parent is a Grid, and has no effect in other
        // panels.
        Grid.SetColumn(b, 1);
        b.Click += (_, _) => close();
        return b;
    }
}
