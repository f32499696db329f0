/*
 * Shows an appointment's documents in a full-window overlay that pages through them one at a time.
 * It builds a dark shade holding a header of buttons and a rounded black stage, then pages through
 * the appointment-sourced entries of _docsItems. Images are decoded and shown on the stage; other
 * kinds get a card with a save action, and videos get a card that opens the file externally. Each
 * open bumps _docsGen, and async loads compare their captured generation and index after every
 * await, so a result arriving for a stale viewer or page is dropped. The file also deletes gallery
 * documents, keeping the page start in range, and opens the appointment gallery.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The documents the viewer pages through; the viewer shows the appointment-sourced ones.
    private List<JsonElement> _docsItems = new();
    // Secondary text on the viewer's dark backdrop.
    private const string MutedHex = "#94A3B8";

    // A hex colour at the given opacity (0–1).
    private static SolidColorBrush BrushRgba(string hex, double alpha) => new(Color.Parse(hex), alpha);

    // Opens the whole file in the system's own viewer, from a fresh temp copy.
    private async Task OpenWholeDoc(int rowId, string source, string name)
    {
        // The final argument is false here; the AVIF retry below is the only call that passes
        // true.
        var bytes = DocBytes(await FetchDoc(rowId, source, false));
        // A random GUID name means each open writes a new file rather than overwriting one in use,
        // and keeping the extension lets the shell choose the handler.
        var tmp = Path.Combine(Path.GetTempPath(), "mv-doc-" + Guid.NewGuid().ToString("N") + Path.GetExtension(name));
        await File.WriteAllBytesAsync(tmp, bytes);
        // UseShellExecute makes the OS open the file with its associated application instead of
        // running it as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp) { UseShellExecute = true });
    }

    private void OpenDocsViewer(int apptId)
    {
        // Any open popup is closed before the overlay appears.
        ClosePop();
        // Only entries whose source is "appointment" are shown; apptId is used only by the Upload
        // button.
        var items = _docsItems.Where(d => JsonFields.S(d, "source") == "appointment").ToList();
        // With nothing to show, a toast is raised and no overlay is built or added.
        if (items.Count == 0) { Toast("No viewable files"); return; }
        _docsGen++;
        int gen = _docsGen;
        // Hit testing is on so clicks land on the shade instead of passing to the window beneath.
        var shade = new Grid { Background = new SolidColorBrush(Color.Parse("#CC04070C")), IsHitTestVisible = true };
        _docsShade = shade;
        // The index is shared by every closure below, so paging, download and ShowIdx all see the
        // same current item.
        int index = 0;
        var title = new TextBlock { FontSize = 14, FontWeight = FontWeight.ExtraBold, VerticalAlignment = VerticalAlignment.Center };
        var counter = new TextBlock { FontSize = 11, Foreground = BrushOf(MutedHex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        var stage = new Grid { Background = new SolidColorBrush(Colors.Black) };
        var frameBorder = new Border { Background = new SolidColorBrush(Colors.Black), ClipToBounds = true, CornerRadius = new CornerRadius(14), Child = stage, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Keeps the frame within the window with a margin; for a 1200×800 root, width is min(980,
        // 1180) = 980 and height is min(920, 752) = 752, and the root size is treated as at least
        // 320 in each direction.
        void SizeFrame()
        {
            double vw = Math.Max(320, Root.Bounds.Width), vh = Math.Max(320, Root.Bounds.Height);
            frameBorder.Width = Math.Min(980, vw - 20);
            frameBorder.Height = Math.Min(920, vh * 0.94);
        }
        // Only a press on the shade itself closes the viewer; presses on the frame or header have
        // another source.
        shade.PointerPressed += (_, e) => { if (e.Source == shade) CloseDocs(); };
        // The star column 1 is an empty spacer that pushes the buttons to the right edge.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto"), Margin = new Thickness(16, 12, 16, 8), VerticalAlignment = VerticalAlignment.Top };
        var left = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(title); left.Children.Add(counter);
        Grid.SetColumn(left, 0); header.Children.Add(left);
        var upload = new Button { Content = "Upload", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = BrushRgba("#FFFFFF", 0.06), BorderBrush = BrushRgba("#FFFFFF", 0.12), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var download = new Button { Content = "Download", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = BrushRgba("#FFFFFF", 0.06), BorderBrush = BrushRgba("#FFFFFF", 0.12), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var prev = new Button { Content = "◀", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = BrushRgba("#FFFFFF", 0.06), BorderBrush = BrushRgba("#FFFFFF", 0.12), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
        var next = new Button { Content = "▶", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = BrushRgba("#FFFFFF", 0.06), BorderBrush = BrushRgba("#FFFFFF", 0.12), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        var close = new Button { Content = "✕", Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(10), Background = BrushRgba("#FFFFFF", 0.06), BorderBrush = BrushRgba("#FFFFFF", 0.12), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(upload, 2); header.Children.Add(upload);
        Grid.SetColumn(download, 3); header.Children.Add(download);
        Grid.SetColumn(prev, 4); header.Children.Add(prev);
        Grid.SetColumn(next, 5); header.Children.Add(next);
        Grid.SetColumn(close, 6); header.Children.Add(close);
        // Shows items[index]: it sets the title and counter, puts up a loading placeholder, then
        // replaces it with an image or a card.
        async Task ShowIdx()
        {
            if (gen != _docsGen) return;
            var it = items[index];
            string nm = JsonFields.S(it, "name"); if (nm.Length == 0) nm = "File";
            title.Text = nm; counter.Text = (index + 1) + " / " + items.Count;
            stage.Children.Clear();
            stage.Children.Add(new TextBlock { Text = "Loading…", Foreground = BrushOf("#CBD5E1"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // The generation and index are captured so later checks can tell whether the user
            // paged away or reopened the viewer while a fetch was running.
            int mine = gen;
            int myIdx = index;
            int rowId = JsonFields.I(it, "row_id");
            // Entries without a source are fetched as "customer".
            string source = JsonFields.S(it, "source"); if (source.Length == 0) source = "customer";
            string kind = JsonFields.S(it, "kind");
            // The save action fetches the file again when the card's button is used, not when the
            // card is painted.
            async Task SaveCurrentDoc()
            {
                var doc = await FetchDoc(rowId, source, false);
                await SaveDoc(JsonFields.S(doc, "name"), DocBytes(doc));
            }
            try
            {
                // Any kind other than image or video gets a plain card with a save action.
                if (kind != "image" && kind != "video")
                {
                    if (mine != _docsGen || index < 0) return;
                    await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => PaintDocCard(stage, nm, SaveCurrentDoc));
                    return;
                }
                // Videos are never fetched here; their card opens the whole file in the system
                // viewer.
                if (kind == "video") { await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => PaintDocCard(stage, nm, () => OpenWholeDoc(rowId, source, nm))); return; }
                var fetched = await FetchDoc(rowId, source, false);
                // After the fetch, a stale generation or index means another page or viewer now
                // owns the stage, so nothing is painted.
                if (mine != _docsGen || myIdx != index) return;
                var bytes = DocBytes(fetched);
                Avalonia.Media.Imaging.Bitmap? bmp = null;
                // Bytes that fail to decode leave bmp null, which falls through to the card below.
                try { bmp = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(bytes)); } catch { bmp = null; }
                // For .avif names only, a second fetch with the flag set to true is tried before
                // giving up.
                if (bmp == null && nm.EndsWith(".avif", StringComparison.OrdinalIgnoreCase))
                    try { bmp = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(DocBytes(await FetchDoc(rowId, source, true)))); } catch { bmp = null; }
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The check repeats on the UI thread because the AVIF retry can await again.
                    if (mine != _docsGen || myIdx != index) return;
                    if (bmp == null) { PaintDocCard(stage, nm, SaveCurrentDoc); return; }
                    var img = new Image { Source = bmp, Stretch = Avalonia.Media.Stretch.Uniform };
                    RenderOptions.SetBitmapInterpolationMode(img, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
                    stage.Children.Clear(); stage.Children.Add(img);
                });
            }
            catch (Exception ex)
            {
                // A failed fetch shows the save card, unless the user has already moved on.
                if (mine != _docsGen || myIdx != index) return;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => PaintDocCard(stage, nm, SaveCurrentDoc));
            }
        }
        upload.Click += async (s, e) => { ClosePop(); await UploadApptMedia(apptId); };
        download.Click += async (s, e) =>
        {
            e.Handled = true;
            try
            {
                // Download uses the item current at click time, re-fetching it before saving; any
                // failure shows its message as a toast.
                var it = items[index];
                string source = JsonFields.S(it, "source"); if (source.Length == 0) source = "customer";
                var doc = await FetchDoc(JsonFields.I(it, "row_id"), source, false);
                await SaveDoc(JsonFields.S(doc, "name"), DocBytes(doc));
            }
            catch (Exception ex) { Toast(ex.Message); }
        };
        // Index wraps in both directions; with 3 items, going back from 0 gives (0 - 1 + 3) % 3 =
        // 2.
        prev.Click += async (s, e) => { e.Handled = true; index = (index - 1 + items.Count) % items.Count; await ShowIdx(); };
        next.Click += async (s, e) => { e.Handled = true; index = (index + 1) % items.Count; await ShowIdx(); };
        close.Click += (s, e) => { e.Handled = true; CloseDocs(); };
        shade.Children.Add(frameBorder);
        shade.Children.Add(header);
        // Resizes only while this shade is still the current viewer.
        shade.SizeChanged += (a, b) => { if (ReferenceEquals(_docsShade, shade)) SizeFrame(); };
        // Escape closes the viewer, and the Left and Right keys page exactly like the arrow
        // buttons.
        shade.KeyDown += async (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { CloseDocs(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.Left) { index = (index - 1 + items.Count) % items.Count; await ShowIdx(); e.Handled = true; }
            else if (e.Key == Avalonia.Input.Key.Right) { index = (index + 1) % items.Count; await ShowIdx(); e.Handled = true; }
        };
        Root.Children.Add(shade);
        SizeFrame();
        // The first item loads without being awaited, so the overlay appears at once with its
        // placeholder.
        _ = ShowIdx();
    }

    /// <summary>
    /// Asks for confirmation, deletes the row on the server, then drops matching non-appointment
    /// entries locally and re-renders; any error becomes a toast.
    /// </summary>
    private async Task DeleteGalleryDoc(List<JsonElement> items, int rowId, Func<int> getStart, Action<int> setStart, Action render)
    {
        if (!await AskDoc("Delete this file from the customer?", "Delete", "Cancel")) return;
        try
        {
            await _api.Call("client_docs", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = rowId });
            items.RemoveAll(x => JsonFields.I(x, "row_id") == rowId && JsonFields.S(x, "source") != "appointment");
            // Keeps the start on the last remaining item; with 5 items and start 4, deleting one
            // leaves 4 items and start 3, and an empty list gives 0.
            if (getStart() >= items.Count) setStart(Math.Max(0, items.Count - 1));
            render();
        }
        catch (Exception ex) { Toast(ex.Message); }
    }

    private async Task OpenApptGallery(string clientId, int apptId)
    {
        // Opens the gallery for this appointment and client, starting at position 0.
        await GalleryOpenAsync(apptId, clientId, null, true, 0);
    }
}
