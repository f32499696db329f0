/*
 * Shows a customer's files as a grid of tiles, picks local files for upload, loads street and
 * aerial pictures for an address, and runs appointment map and note actions against the backend.
 * The file list comes from the backend and is drawn one tile per file. Each tile opens the gallery
 * at its own position, and most tiles carry a delete button. Image thumbnails load in the
 * background after the tiles are placed. Deleting asks first, then redraws the same grid from a
 * fresh list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Puts a file's picture into its tile face; a file that will not load leaves the face as drawn.
    private async Task FillDocImage(Border face, JsonElement item, bool thumb)
    {
        try
        {
            // Prefers "row_id" and falls back to "id" only when row_id reads as 0.
            int id = JsonFields.I(item, "row_id");
            if (id == 0) id = JsonFields.I(item, "id");
            // An empty or missing "source" is sent as "customer".
            var bytes = DocBytes(await FetchDoc(id, JsonFields.S(item, "source") is { Length: > 0 } src ? src : "customer", thumb));
            // Empty bytes leave the face as DocThumbFace drew it.
            if (bytes.Length == 0) return;
            face.Child = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(bytes)), Stretch = Stretch.UniformToFill };
        }
        catch { }
    }

    private async Task DeleteClientDoc(int id, int clientId, TextBlock msg, WrapPanel grid)
    {
        // Declining the prompt ends here, with nothing sent.
        if (!await AskDoc("Delete this file from the customer?", "Delete", "Cancel")) return;
        try
        {
            await _api.Call("client_docs", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = id });
            // Redraws from a fresh server list, so the grid matches what the backend still holds;
            // an error here shows in msg like a failed delete.
            await RenderClientDocs(clientId, msg, grid);
        }
        catch (Exception ex) { msg.Text = ex.Message; msg.IsVisible = true; }
    }

    /// <summary>
    /// The optional current check runs after the list call returns. If it returns false, the grid
    /// is left untouched, so a reply that arrives after the caller has moved on is dropped. Without
    /// a check, the reply always renders.
    /// </summary>
    private async Task RenderClientDocs(int clientId, TextBlock msg, WrapPanel grid, Func<bool>? current = null)
    {
        var d = await _api.Call("client_docs", new() { ["op"] = "list", ["client_id"] = clientId.ToString(CultureInfo.InvariantCulture) });
        if (current != null && !current()) return;
        var items = JsonFields.List(d, "items");
        grid.Children.Clear();
        if (items.Count == 0)
        {
            grid.Children.Add(new TextBlock { Text = "No files yet. Add setup photos, videos, or documents.", FontSize = 12, Foreground = BrushOf("#6B7280"), Margin = new Thickness(0, 8, 0, 0) });
            return;
        }
        for (int j = 0; j < items.Count; j++)
        {
            // Cloning keeps the element usable by the click handlers after its parent JSON
            // document is gone.
            var snap = items[j].Clone();
            // The handlers need a per-tile copy because C# shares j across closures. Without it,
            // every tile of three would open the gallery at 3.
            int idx = j;
            // Thumbnail tile.
            var t = new Grid { Width = 96, Margin = new Thickness(0, 0, 8, 8) };
            var inner = new StackPanel { Spacing = 4 };
            var face = DocThumbFace(snap);
            inner.Children.Add(face);
            inner.Children.Add(new TextBlock { Text = JsonFields.S(snap, "name").Length > 0 ? JsonFields.S(snap, "name") : "File", FontSize = 11, Foreground = BrushOf("#334155"), TextTrimming = TextTrimming.CharacterEllipsis });
            var open = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand), Content = inner };
            // Each tile holds its own cloned copy of the whole list, so the gallery can step
            // through every file starting at idx.
            var held = items.Select(x => x.Clone()).ToList();
            open.Click += (_, _) => _ = GalleryOpenAsync(0, clientId.ToString(CultureInfo.InvariantCulture), held, false, idx);
            t.Children.Add(open);
            // Files that came from an appointment get no delete button.
            bool isAppt = JsonFields.S(snap, "source") == "appointment";
            if (!isAppt)
            {
                // Delete control for manual files only.
                var del = new Button { Content = "\u00d7", Width = 28, Height = 28, Background = Brushes.White, Foreground = BrushOf("#B91C1C"), FontWeight = FontWeight.Black, FontSize = 16, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 4, 0), Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand), ZIndex = 2 };
                del.Click += async (_, _) => await DeleteClientDoc(JsonFields.I(snap, "id", 0), clientId, msg, grid);
                t.Children.Add(del);
            }
            grid.Children.Add(t);
            // Thumbnails load only for non-HEIC images that don't come from an appointment. The
            // call is not awaited, so the tiles show before their pictures arrive.
            if (JsonFields.S(snap, "kind") == "image" && !DocIsHeic(JsonFields.S(snap, "name")) && JsonFields.S(snap, "source") != "appointment") _ = FillDocImage(face, snap, true);
        }
    }

    private async Task ApptGenMaps(string op, string? ymd)
    {
        // ymd may be null and is passed through as the date.
        var d = await _api.Call("wo_day", new() { ["op"] = op, ["date"] = ymd });
        CloseApptMenu();
        if (op == "generate") Toast($"{JsonFields.I(d, "created")} new, {JsonFields.I(d, "updated")} updated");
        else Toast($"{JsonFields.I(d, "jobs")} appointment(s) and {JsonFields.I(d, "work_orders")} work order(s) marked completed.");
        // Refreshes whichever screen is showing so the new counts appear.
        if (_screen == "dashboard") await ShowDashboard(_dashDate);
        else await RenderWeek(0);
    }

    private async Task<List<(string name, byte[] data)>> PickUploadFiles(string title)
    {
        var res = new List<(string, byte[])>();
        // A failure to activate the window is ignored. Yielding lets the UI loop run once before
        // the picker opens.
        try { Activate(); } catch { }
        await Task.Yield();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Photos, video, PDF, and spreadsheets")
            {
                Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.gif", "*.webp", "*.avif", "*.heic", "*.heif", "*.mp4", "*.mov", "*.webm", "*.m4v", "*.pdf", "*.txt", "*.csv", "*.rtf", "*.doc", "*.docx", "*.xls", "*.xlsx", "*.ods", "*.odt", "*.ppt", "*.pptx" },
                MimeTypes = new[] { "image/*", "image/avif", "video/*", "application/pdf", "text/plain", "text/csv" }
            }},
        });
        foreach (var f in files)
        {
            byte[] bytes = Array.Empty<byte>();
            // Reads each file at most twice. If the first read gives zero bytes, it waits 40 ms
            // and reopens; a file that is still empty is left out of the result.
            for (int a = 0; a < 2 && bytes.Length == 0; a++)
            {
                await using var s = await f.OpenReadAsync();
                using var mem = new MemoryStream();
                var buf = new byte[65536]; int r;
                while ((r = s.Read(buf, 0, buf.Length)) > 0) mem.Write(buf, 0, r);
                bytes = mem.ToArray();
                if (bytes.Length == 0) await Task.Delay(40);
            }
            // The stored name comes from MediaFileName, which is given the bytes as well as the
            // picked name.
            if (bytes.Length > 0) res.Add((MediaFileName(f.Name, bytes), bytes));
        }
        return res;
    }

    // ---------- Per-place thumb (Street + Aerial). ----------
    // One backend call returns both images.
    private async Task<(Bitmap? street, Bitmap? map)> LoadPlaceThumb(string address)
    {
        // Trims, lowercases and collapses whitespace runs (the null separator splits on any
        // whitespace). For example, "  12 Main   St " becomes "12 main st", so spacing and case
        // variants share one cache entry.
        string key = string.Join(" ", (address ?? "").Trim().ToLowerInvariant().Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // An empty address returns no pictures and makes no backend call.
        if (key.Length == 0) return (null, null);
        lock (PictureLock) if (PlaceMem.TryGetValue(key, out var hit)) return (PlaceBmp(hit.street), PlaceBmp(hit.map));
        string dir = PlaceDir(); string h = PlaceHash(key);
        string sp = Path.Combine(dir, h + "-s.jpg"), mp = Path.Combine(dir, h + "-m.jpg");
        // Disk files are named by the key's hash with -s and -m suffixes. If either file exists,
        // both are read and the backend is skipped.
        if (File.Exists(sp) || File.Exists(mp))
        {
            var disk = (ReadPic(sp), ReadPic(mp));
            lock (PictureLock) PlaceMem[key] = disk;
            return (PlaceBmp(disk.Item1), PlaceBmp(disk.Item2));
        }
        var d = await _api.Call("place_thumb", new() { ["addr"] = address });
        byte[]? street = DecodePic(JsonFields.S(d, "street")), map = DecodePic(JsonFields.S(d, "map"));
        // A missing picture is written as an empty file, so the next load takes the disk branch
        // instead of calling the backend again. Write failures are ignored.
        try { Directory.CreateDirectory(dir); File.WriteAllBytes(sp, street ?? Array.Empty<byte>()); File.WriteAllBytes(mp, map ?? Array.Empty<byte>()); } catch { }
        // The memory cache keeps raw bytes; PlaceBmp builds new bitmaps on every call.
        lock (PictureLock) PlaceMem[key] = (street, map);
        return (PlaceBmp(street), PlaceBmp(map));
    }

    private async Task RebuildApptNote(int apptId, string? notes, bool print)
    {
        // The notes are saved before the rebuild so the rebuilt note uses them. A null is sent as
        // an empty string, and apptId goes out under "client_id".
        await _api.Call("appointment_update", new() { ["client_id"] = apptId.ToString(CultureInfo.InvariantCulture), ["notes"] = notes ?? "" });
        var r = await _api.Call("appt_rebuild", new() { ["client_id"] = apptId.ToString(CultureInfo.InvariantCulture) });
        // On failure the backend's "msg" is shown, with a fixed fallback text.
        if (JsonFields.B(r, "ok"))
        {
            Toast("Appointment note regenerated with the latest notes.");
        } else Toast(JsonFields.S(r, "msg", "Could not rebuild the appointment note."));
    }
}
