using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private static Button ClBtn(string text, string bg, string fg, string edge)
    {
        return new Button { Content = text, Background = BrushOf(bg), Foreground = BrushOf(fg), BorderBrush = BrushOf(edge), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), FontSize = 12, FontWeight = FontWeight.Black, Cursor = new Cursor(StandardCursorType.Hand) };
    }

    private static TextBox ClField(string watermark)
    {
        return new TextBox { Watermark = watermark, MinHeight = 32, Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
    }

    // A one-line question; null when cancelled. A number question labels the box as an amount.
    private Task<string> Ask(string title, string seed = "", bool number = false) => ClAskText(title, number ? "Amount" : "", seed);

    private async Task<string> ClAskText(string title, string label, string seed)
    {
        var win = new Window { Title = title, Width = 380, Height = 168, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var box = ClField("");
        box.Text = seed;
        box.SelectAll();
        var done = new TaskCompletionSource<string>();
        // The IsCompleted check is needed because a button click calls win.Close(), which raises
        // Closed and calls finish a second time. Without it, the second SetResult would throw, and
        // the first result would not be the one kept.
        void finish(string r) { if (!done.Task.IsCompleted) { done.SetResult(r); } win.Close(); }
        var ok = ClBtn("Save", "#4C1D95", "White", "#4C1D95");
        ok.Click += (_s, _e) => finish(box.Text);
        var cancel = ClBtn("Cancel", "White", "#DC2626", "#FCA5A5");
        cancel.Click += (_s, _e) => finish(null);
        // Closing from the title bar ends as a cancel, so callers must handle a null result as
        // well as an empty string.
        win.Closed += (_s, _e) => finish(null);
        win.Content = new Border
        {
            Background = BrushOf("#F5F3FF"), CornerRadius = new CornerRadius(16), Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") },
                    new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#5B21B6") },
                    box,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { ok, cancel } },
                },
            },
        };
        await ClModal(win);
        // By the time ClModal returns, Closed has already run finish, so this await only picks up
        // the result that was stored.
        return await done.Task;
    }

    // Shows a window modal and waits here until it closes.
    private async Task ClModal(Window win)
    {
        // The finally re-enables and refocuses the owner even if ShowDialog throws, so the main
        // window can't be left disabled.
        this.IsEnabled = false;
        try { await win.ShowDialog<bool?>(this); }
        finally { this.IsEnabled = true; this.Activate(); }
    }

    private async Task<bool> ClConfirm(string text)
    {
        var win = new Window { Title = "Confirm", Width = 380, Height = 168, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var done = new TaskCompletionSource<bool>();
        // Same double-call guard as ClAskText. Closing the window counts as No.
        void finish(bool r) { if (!done.Task.IsCompleted) { done.SetResult(r); } win.Close(); }
        var yes = ClBtn("Yes", "#4C1D95", "White", "#4C1D95");
        yes.Click += (_s, _e) => finish(true);
        var no = ClBtn("No", "White", "#DC2626", "#FCA5A5");
        no.Click += (_s, _e) => finish(false);
        win.Closed += (_s, _e) => finish(false);
        win.Content = new Border
        {
            Background = BrushOf("#F5F3FF"), CornerRadius = new CornerRadius(16), Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#5B21B6"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { yes, no } },
                },
            },
        };
        await ClModal(win);
        return await done.Task;
    }

    private Control ClientDocsPane(int clientId)
    {
        // This is a generation counter. Each upload bumps it, so a paint still awaiting from an
        // earlier run sees a mismatch and stops instead of drawing over newer tiles.
        var paintGen = 0;
        TextBlock msg = new() { FontSize = 12, FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 6, 0, 0) };
        TextBlock prog = new() { FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"), IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        Border barIn = new() { Height = 6, Background = BrushOf("#6D28D9"), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        Border bar = new() { Height = 6, CornerRadius = new CornerRadius(99), Background = BrushOf("#DDD6FE"), ClipToBounds = true, IsVisible = false, Child = barIn, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch };
        WrapPanel grid = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        Button add = new() { Content = "Add files", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 13, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 8), MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand) };
        // The pane's upload and repaint live on AttachmentPanelHandler (MainWindow.ChecklistDropAndDocs.cs): client_docs upload,
        // one file at a time with the progress bar, then a repaint.
        var docs = new AttachmentPanelHandler { Owner = this, bar = bar, barIn = barIn, grid = grid, clientId = clientId, msg = msg, add = add, prog = prog, paintGen = paintGen };
        add.Click += docs.OnAddClicked;
        // Posting lets the pane be returned and attached before the first paint.
        Dispatcher.UIThread.Post(new Action(async () => await docs.RefreshDocuments()));
        var body = new StackPanel
        {
            Spacing = 0,
            Children =
            {
                new TextBlock { Text = "Customer Docs & Images", FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") },
                new TextBlock { Text = "This area is for customer supplied media and documents — where customers prefer things left, how things should be set up, and their special documents and checklists. In addition, you can store things here that will carry over to every appointment. Photos, video, PDF, and spreadsheets only.", FontSize = 12, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 10) },
                add, prog, bar, msg, grid,
            },
        };
        Border card = new() { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), Padding = new Thickness(12), Margin = new Thickness(0, 14, 0, 2), Child = body };
        return card;
    }

    /// <summary>
    /// Each unreadable file is logged and reported in its own dialog, and the loop goes on. The
    /// result keeps picker order and holds only files that were read.
    /// </summary>
    private async Task<List<(string Name, byte[] Raw)>> PickCustomerMedia(string title)
    {
        var files = await ClPickFiles(title);
        var result = new List<(string, byte[])>();
        foreach (var f in files)
        {
            try
            {
                var raw = await File.ReadAllBytesAsync(f.Path);
                result.Add((f.Name, raw));
            }
            catch (Exception ex)
            {
                ErrLog.Write("ClientDocs/read", ex);
                await ClConfirm("Couldn't read " + f.Name + ": " + ex.Message);
            }
        }
        return result;
    }

    private static string MediaFileName(string name, byte[] raw)
    {
        // Both slash kinds are normalised so the path-stripping step below works for either one. A
        // null or blank name becomes "photo".
        name = (name ?? "").Replace('\\', '/').Trim();
        var slash = name.LastIndexOf('/');
        if (slash >= 0) { name = name[(slash + 1)..]; }
        if (name.Length == 0) { name = "photo"; }
        var ext = "";
        var dot = name.LastIndexOf('.');
        // Requiring dot > 0 means a leading-dot name has no extension, and a trailing dot also
        // gives none. For example, "Kitchen.JPG" matches "jpg" and is kept with its original case.
        if (dot > 0 && dot < name.Length - 1) { ext = name[(dot + 1)..].ToLowerInvariant(); }
        switch (ext)
        {
            case "jpg":
            case "png":
            case "pdf":
            case "ppt":
            case "gif":
            case "mp4":
            case "mov":
            case "m4v":
            case "txt":
            case "csv":
            case "rtf":
            case "doc":
            case "xls":
            case "ods":
            case "odt":
            case "jpeg":
            case "webp":
            case "webm":
            case "avif":
            case "heic":
            case "heif":
            case "docx":
            case "xlsx":
            case "pptx":
                return name.Length <= 160 ? name : name[..160];
        }
        // With an unknown or missing extension, the content decides. For example, "IMG_0001" with
        // PNG bytes becomes "IMG_0001.png". Content that matches no signature falls back to jpg.
        var sniff = SniffMediaExt(raw);
        var stem = dot > 0 ? name[..dot] : name;
        if (stem.Length == 0) { stem = sniff is "mp4" or "mov" or "webm" ? "video" : "photo"; }
        if (sniff.Length == 0) { sniff = "jpg"; }
        var fixedName = stem + "." + sniff;
        return fixedName.Length <= 160 ? fixedName : fixedName[..160];
    }

    /// <summary>
    /// Each test checks the array length before indexing, so short or empty input returns "" rather
    /// than throwing. Tests run in order, and the first match wins.
    /// </summary>
    private static string SniffMediaExt(byte[] raw)
    {
        if (raw.Length >= 3 && raw[0] == 0xFF && raw[1] == 0xD8 && raw[2] == 0xFF) { return "jpg"; }
        if (raw.Length >= 8 && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47) { return "png"; }
        if (raw.Length >= 6 && raw[0] == 0x47 && raw[1] == 0x49 && raw[2] == 0x46) { return "gif"; }
        if (raw.Length >= 12 && raw[0] == 0x52 && raw[1] == 0x49 && raw[2] == 0x46 && raw[3] == 0x46
            && raw[8] == 0x57 && raw[9] == 0x45 && raw[10] == 0x42 && raw[11] == 0x50) { return "webp"; }
        if (raw.Length >= 5 && raw[0] == 0x25 && raw[1] == 0x50 && raw[2] == 0x44 && raw[3] == 0x46) { return "pdf"; }
        // The last test reads a four-byte brand at offset 8 as ASCII. It checks the hei/mif1/msf1
        // brands first, then avif/avis, then anything starting with qt. Every other brand counts
        // as mp4.
        if (raw.Length >= 12 && raw[4] == 0x66 && raw[5] == 0x74 && raw[6] == 0x79 && raw[7] == 0x70)
        {
            var brand = Encoding.ASCII.GetString(raw, 8, 4).ToLowerInvariant();
            if (brand.StartsWith("hei") || brand == "mif1" || brand == "msf1") { return "heic"; }
            if (brand == "avif" || brand == "avis") { return "avif"; }
            if (brand.StartsWith("qt")) { return "mov"; }
            return "mp4";
        }
        return "";
    }

    private static bool DocIsHeic(string name)
    {
        // Lowercasing first lets the ordinal suffix test match any case, for example "IMG.HEIC".
        var lower = name.ToLowerInvariant();
        return lower.EndsWith(".heic", StringComparison.Ordinal) || lower.EndsWith(".heif", StringComparison.Ordinal);
    }

    private static string DocExt(string name)
    {
        var ext = "FILE";
        var dot = name.LastIndexOf('.');
        // For example, "report.xlsx" gives "XLSX" and "archive.backup" is cut to "BACKU". A name
        // with no dot or a trailing dot gives "FILE".
        if (dot >= 0 && dot < name.Length - 1) { ext = name[(dot + 1)..].ToUpperInvariant(); }
        if (ext.Length > 5) { ext = ext[..5]; }
        return ext;
    }

    // Videos get a dark play face, images an empty frame to paint into; anything else shows
    // its uppercased extension.
    private static Border DocThumbFace(JsonElement item)
    {
        var kind = JsonFields.S(item, "kind");
        if (kind == "video")
        {
            Border v = new() { Width = 96, Height = 84, CornerRadius = new CornerRadius(10), Background = BrushOf("#1E1B4B"), ClipToBounds = true };
            v.Child = new TextBlock { Text = "▶", FontSize = 22, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return v;
        }
        // HEIC/HEIF images are excluded here, so they get the extension face instead of an image
        // frame.
        if (kind == "image" && !DocIsHeic(JsonFields.S(item, "name")))
        {
            return new Border { Width = 96, Height = 84, CornerRadius = new CornerRadius(10), Background = BrushOf("#E5E7EB"), ClipToBounds = true };
        }
        return new Border
        {
            Width = 96, Height = 84, CornerRadius = new CornerRadius(10), Background = Brushes.White,
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = DocExt(JsonFields.S(item, "name")), FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center },
        };
    }

    private Control CustomerPhotosSection(string clientId, int apptId)
    {
        TextBlock count = new() { FontSize = 10, FontWeight = FontWeight.Medium, Foreground = BrushOf("#6B7280"), VerticalAlignment = VerticalAlignment.Center };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children =
            {
                CameraGlyph(12),
                new TextBlock { Text = "Customer Photos & Docs", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95"), VerticalAlignment = VerticalAlignment.Center },
            },
        });
        Grid.SetColumn(count, 1);
        head.Children.Add(count);
        var strip = CustomerMediaStrip(clientId, apptId, count);
        var body = new StackPanel { Spacing = 4, Children = { head, strip } };
        return new Border { BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6), Background = Brushes.White, Child = body };
    }

    private Control CustomerMediaStrip(string clientId, int apptId, TextBlock countLabel = null)
    {
        var gallery = new DocumentGallery { Owner = this, clientId = clientId, apptId = apptId };
        // When no label is passed, a detached TextBlock still gives the gallery somewhere to write
        // the count.
        gallery.count = countLabel ?? new TextBlock { FontSize = 10, Foreground = BrushOf("#6B7280") };
        // The view has four equal columns, one per visible item.
        gallery.view = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        gallery.items = new List<JsonElement>();
        gallery.start = 0;
        gallery.prev = new Button { Content = "‹", Width = 42, Height = 72, FontSize = 30, FontWeight = FontWeight.Bold, Background = BrushOf("#EDE9FE"), Foreground = BrushOf("#5B21B6"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        gallery.next = new Button { Content = "›", Width = 42, Height = 72, FontSize = 30, FontWeight = FontWeight.Bold, Background = BrushOf("#EDE9FE"), Foreground = BrushOf("#5B21B6"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        gallery.prev.Click += gallery.OnPrevClick;
        gallery.next.Click += gallery.OnNextClick;
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Children.Add(gallery.prev);
        Grid.SetColumn(gallery.view, 1);
        row.Children.Add(gallery.view);
        Grid.SetColumn(gallery.next, 2);
        row.Children.Add(gallery.next);
        // Both arrows start hidden.
        gallery.prev.IsVisible = false;
        gallery.next.IsVisible = false;
        gallery.view.Children.Add(new TextBlock { Text = "Loading customer photos…", FontSize = 12, Foreground = BrushOf("#64748B"), Margin = new Thickness(2, 8) });
        // Loading is posted so it runs after the returned row is placed. Until then the
        // placeholder text shows.
        Dispatcher.UIThread.Post(gallery.LoadDocuments);
        return row;
    }

    // One line of a caught error for the log and the pane's message.
    private static class ErrLog
    {
        public static void Write(string where, Exception ex) => System.Diagnostics.Debug.WriteLine(where + ": " + ex);
        public static string LineOf(Exception ex) => (ex.Message ?? "").Split('\n')[0].Trim();
    }

    // Files picked in the system picker, each with its local path and name.
    private async Task<List<(string Path, string Name)>> ClPickFiles(string title)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { Title = title, AllowMultiple = true });
        return files.Select(f => (Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(f) ?? "", f.Name)).Where(f => f.Item1.Length > 0).ToList();
    }

    private sealed partial class DocumentGallery
    {
        // The client's files (with the job's when there is one), four to a row.
        internal async void LoadDocuments()
        {
            try
            {
                var j = await Owner._api.Call("client_docs", new Dictionary<string, object?>
                    { ["op"] = apptId > 0 ? "gallery" : "list", ["client_id"] = clientId, ["appointment_id"] = apptId });
                items = JsonFields.List(j, "items").Select(x => x.Clone()).ToList();
            }
            catch (Exception ex)
            {
                view.Children.Clear();
                view.Children.Add(new TextBlock { Text = ex.Message, FontSize = 12, Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap });
                return;
            }
            start = 0;
            ShowPage();
        }

        internal void OnPrevClick(object? sender, RoutedEventArgs e) { start = Math.Max(0, start - 4); ShowPage(); }

        internal void OnNextClick(object? sender, RoutedEventArgs e) { if (start + 4 < items.Count) start += 4; ShowPage(); }

        // A tile opens the full viewer (GalleryOpenAsync, MainWindow.GalleryViewer.cs) on that file.
        private void ShowPage()
        {
            view.Children.Clear();
            count.Text = items.Count == 1 ? "1 file" : items.Count + " files";
            prev.IsVisible = start > 0;
            next.IsVisible = start + 4 < items.Count;
            if (items.Count == 0)
            {
                view.Children.Add(new TextBlock { Text = "No customer photos yet.", FontSize = 12, Foreground = BrushOf("#64748B"), Margin = new Thickness(2, 8) });
                return;
            }
            for (int k = 0; k < 4 && start + k < items.Count; k++)
            {
                int idx = start + k;
                var item = items[idx];
                var face = DocThumbFace(item);
                var tile = new Button { Content = face, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Margin = new Thickness(2), Cursor = new Cursor(StandardCursorType.Hand) };
                tile.Click += async (_, _) => await Owner.GalleryOpenAsync(apptId, clientId, items, apptId > 0, idx);
                Grid.SetColumn(tile, k);
                view.Children.Add(tile);
                if (JsonFields.S(item, "kind") == "image" && !DocIsHeic(JsonFields.S(item, "name"))) _ = Owner.FillDocImage(face, item, true);
            }
        }
        public MainWindow Owner;
        public string clientId;
        public int apptId;
        public TextBlock count;
        public Grid view;
        public List<JsonElement> items;
        public int start;
        public Button prev;
        public Button next;
    }
}
