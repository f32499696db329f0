/*
 * Builds the admin "Our Website" page and several main-window helpers. The page is a gallery of
 * uploaded photos with captions, a list of offer codes and a rebuild button. Every action sends
 * the "site" call on _api with an "op" field and then redraws the whole panel by calling
 * SiteAsync(host) again. Uploads go from the picker through ReadFileSafe and a SkiaSharp thumbnail
 * step to "save_photo". The rest is a shared per-week fetch in LoadWeek, cold-call actions that
 * work on the open cold call held in _ccOpen, and an info dialog with one OK button.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;


namespace WelriNex;

    public partial class MainWindow
    {
        // A picked file's bytes, or null when it cannot be read.
        private static async Task<byte[]?> ReadFileSafe(IStorageFile file)
        {
            // Any exception from opening or copying gives null; the upload handler treats null and
            // a zero-length array alike as unreadable.
            try
            {
                await using var s = await file.OpenReadAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                return ms.ToArray();
            }
            catch { return null; }
        }

        // ---------------------------------------------------------- Admin: Our Website
        private async Task SiteAsync(StackPanel host)
        {
            // The list is fetched before the panel is cleared, so the old content stays visible
            // until the response arrives, and stays put if the call throws.
            var r = await _api.Call("site", new Dictionary<string, object?> { ["op"] = "list" });
            host.Children.Clear();

            host.Children.Add(new TextBlock { Text = "Gallery", FontWeight = FontWeight.Bold, FontSize = 15, Margin = new Thickness(0, 8, 0, 0) });
            host.Children.Add(new TextBlock
            {
                Text = "Until you upload your own, the site shows sample photos. Your uploads replace those samples. Eighteen is the limit.",
                FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap,
            });
            // With no photos a notice is shown, but the empty WrapPanel is still added below it.
            var photos = JsonFields.List(r, "photos");
            if (photos.Count == 0)
                host.Children.Add(new TextBlock { Text = "No photos uploaded yet. The sample set is live.", FontSize = 12, Foreground = BrushOf("#64748B") });

            var pics = new WrapPanel();
            foreach (var p in photos)
            {
                // Cloned so the element can outlive the parsed response and still be read by the
                // button handlers later.
                var snap = p.Clone();
                var img = new Image { Height = 90, Stretch = Stretch.UniformToFill };
                var thumb = JsonFields.S(snap, "thumb");
                // Thumbnails of 40 characters or fewer are skipped; bad base64 or undecodable
                // bytes are swallowed and leave the image blank.
                if (thumb.Length > 40)
                {
                    try { img.Source = new Bitmap(new MemoryStream(Convert.FromBase64String(thumb))); } catch { }
                }
                // Save caption sends this box's current text with the photo's id; both buttons
                // reload the whole page afterwards.
                var cap = new TextBox { Text = JsonFields.S(snap, "caption"), Watermark = "Caption", Width = MiniW };
                var card = new StackPanel { Width = 170, Margin = new Thickness(0, 0, 8, 8), Spacing = 4,
                    Children =
                    {
                        new Border { Height = 96, Background = BrushOf("#E5E7EB"), CornerRadius = new CornerRadius(8),
                            ClipToBounds = true, Child = img },
                        cap,
                        DeskGhost("Save caption", async () => { await _api.Call("site", new Dictionary<string, object?>{ ["op"]="save_photo", ["id"]=JsonFields.I(snap,"id"), ["caption"]=cap.Text }); await SiteAsync(host); }),
                        DeskGhost("Delete", async () => { await _api.Call("site", new Dictionary<string, object?>{ ["op"]="delete_photo", ["id"]=JsonFields.I(snap,"id") }); await SiteAsync(host); }),
                    }
                };
                pics.Children.Add(card);
            }
            host.Children.Add(pics);
            var capNew = new TextBox { Watermark = "Caption", MinHeight = 32 };
            host.Children.Add(ToolRow(capNew, DeskBtn("Upload photo", "#6D28D9", async () =>
            {
                var f = await Pickers.PickImage(this);
                // A cancelled picker ends the handler silently.
                if (f == null) { return; }
                var bytes = await ReadFileSafe(f);
                if (bytes == null || bytes.Length == 0) { Toast("Could not read that file."); return; }
                // The full file always goes up as content_base64; the thumbnail is sent
                // separately.
                var b64 = Convert.ToBase64String(bytes);
                string thumb;
                try
                {
                    using var bmp = SKBitmap.Decode(bytes);
                    // The longer side is scaled to at most 640: 3000x2000 gives ratio 0.2133 and
                    // 640x426. A 500x300 photo gets ratio 1 and keeps its size but is still
                    // re-encoded as JPEG at quality 72.
                    var ratio = Math.Min(1f, 640f / Math.Max(1, Math.Max(bmp.Width, bmp.Height)));
                    using var small = bmp.Resize(new SKImageInfo(Math.Max(1, (int)(bmp.Width * ratio)),
                        Math.Max(1, (int)(bmp.Height * ratio))), SKFilterQuality.Medium);
                    // A failed resize abandons the upload entirely; nothing is sent.
                    if (small == null) { Toast("Could not make the photo smaller."); return; }
                    using var img = SKImage.FromBitmap(small);
                    using var data = img.Encode(SKEncodedImageFormat.Jpeg, 72);
                    thumb = Convert.ToBase64String(data.ToArray());
                }
                catch
                {
                    // Any exception in the thumbnail step, including a failed decode, falls back
                    // to sending the full image as its own thumbnail.
                    thumb = b64;
                }
                // Unlike Save caption, no id is sent here.
                await _api.Call("site", new Dictionary<string, object?>
                {
                    ["op"] = "save_photo", ["caption"] = capNew.Text ?? "",
                    ["file_name"] = f.Name, ["content_base64"] = b64, ["thumbnail_base64"] = thumb,
                });
                // The toast is shown without looking at the response.
                Toast("Photo uploaded.");
                await SiteAsync(host);
            })));

            host.Children.Add(new TextBlock { Text = "Offer codes", FontWeight = FontWeight.Bold, FontSize = 15, Margin = new Thickness(0, 8, 0, 0) });
            // Each row reads like "SPRING  15%  Spring sale  off"; "off" is appended only when
            // active is false.
            foreach (var c in JsonFields.List(r, "codes"))
            {
                var snap = c.Clone();
                host.Children.Add(ToolRow(new TextBlock
                    {
                        Text = $"{JsonFields.S(snap, "code")}  {JsonFields.I(snap, "pct")}%  {JsonFields.S(snap, "label")}" + (JsonFields.B(snap, "active") ? "" : "  off"),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    DeskGhost("Remove", async () => { await _api.Call("site", new Dictionary<string, object?>{ ["op"]="delete_code", ["id"]=JsonFields.I(snap,"id") }); await SiteAsync(host); })));
            }
            var code = new TextBox { Watermark = "CODE", Width = 100, MinHeight = 32 };
            var label = new TextBox { Watermark = "Label", Width = MiniW, MinHeight = 32 };
            // The percentage is sent as raw text, not parsed, and starts at 10; the server's
            // "message" is shown as the toast.
            var pct = new TextBox { Watermark = "%", Width = 60, MinHeight = 32, Text = "10" };
            var active = new CheckBox { Content = "On", IsChecked = true };
            host.Children.Add(ToolRow(code, label, pct, active, DeskBtn("Save code", "#059669", async () =>
            {
                // IsChecked is nullable, so comparing with true sends false for both unchecked and
                // indeterminate.
                var rr = await _api.Call("site", new Dictionary<string, object?>
                {
                    ["op"]="save_code", ["code"]=code.Text, ["label"]=label.Text, ["pct"]=pct.Text, ["active"]=active.IsChecked==true
                });
                Toast(JsonFields.S(rr, "message"));
                await SiteAsync(host);
            })));

            // The log is created before the button so the handler can write to it, but it is
            // placed below the button.
            var log = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#334155") };
            host.Children.Add(DeskBtn("Regenerate website", "#B45309", async () =>
            {
                log.Text = "Rebuilding the site from the data above...";
                var rr = await _api.Call("site", new Dictionary<string, object?> { ["op"] = "rebuild" });
                var msg = JsonFields.S(rr, "message");
                // The detail is appended after two spaces only when it is non-empty.
                log.Text = JsonFields.S(rr, "detail") is { Length: > 0 } detail ? msg + "  " + detail : msg;
                // The toast depends only on the "ok" flag, while the log shows the server's own
                // text.
                Toast(JsonFields.B(rr, "ok") ? "Website updated." : "Could not finish the website.");
            }));
            host.Children.Add(log);
        }

        // One fetch per week key: a cached week is returned at once, a running fetch is shared.
        private async Task<JsonElement> LoadWeek(string anchor, string mode)
        {
            var weekKey = WeekCacheKey(anchor, mode);
            // A memory hit is handed out as a clone and never touches the network.
            if (_weekMem.TryGetValue(weekKey, out var cached))
                return cached.Clone();
            // Callers arriving while a fetch runs await the same task and receive the same
            // element, not separate clones.
            if (_weekTasks.TryGetValue(weekKey, out var running))
                return await running;
            var fetchTask = FetchWeek(weekKey, anchor, mode);
            // Registered before the first await, so a second caller arriving in the meantime finds
            // it instead of starting another fetch.
            _weekTasks[weekKey] = fetchTask;
            try
            {
                return await fetchTask;
            }
            finally
            {
                // Removed only if the entry is still this task, so a newer fetch under the same
                // key is kept. A failure reaches every awaiter, and the key is then free for a
                // retry.
                if (_weekTasks.TryGetValue(weekKey, out var current) && ReferenceEquals(current, fetchTask))
                    _weekTasks.Remove(weekKey);
            }
        }

        // ---------------------------------------------------------- Cold calls
        private async Task MarkColdCalled(string result)
        {
            // Copied locally because _ccOpen can change while the call below is awaited.
            var coldCall = _ccOpen;
            if (coldCall == null) return;
            var note = coldCall.Note.Text?.Trim() ?? "";
            var r = await _api.Call("cold_call_mark_called", new Dictionary<string, object?>
            {
                ["id"] = coldCall.Id, ["result"] = result, ["note"] = note,
            });
            // The note box is cleared only after the call returns.
            coldCall.Note.Text = "";
            var shown = "Called";
            // An empty result keeps "Called"; if several entries share the key, the last one's
            // name wins.
            foreach (var (key, name) in coldCall.ResultMap)
            {
                if (key == result && result.Length > 0) shown = name;
            }
            Toast("Saved: " + shown);
            // The lead is applied only when it is a JSON object; notes are repainted whenever
            // present.
            if (r.TryGetProperty("lead", out var lead) && lead.ValueKind == JsonValueKind.Object)
                ApplyColdLead(coldCall, lead);
            if (r.TryGetProperty("notes", out var notes))
                PaintColdNotes(coldCall, notes);
            await RenderColdCall(true);
        }

        private async Task MoveColdToSales()
        {
            var coldCall = _ccOpen;
            if (coldCall == null) return;
            var note = coldCall.Note.Text?.Trim() ?? "";
            var title = coldCall.Title.Text ?? "this business";
            // The sentence about the unsaved note is added only when there is one.
            var sure = await CcConfirm("Move to a Sales card?",
                "This makes a new Sales card for " + title + " with the phone, website, town, type and all notes, and takes it off this list."
                    + (note.Length > 0 ? " Your unsaved note will be saved first." : ""),
                "Move to Sales", "#047857");
            // Stops if the user declined, or if a different cold call became open while the dialog
            // was up.
            if (!sure || !ReferenceEquals(_ccOpen, coldCall)) return;
            // The note is saved first so it travels with the move.
            if (note.Length > 0)
                await _api.Call("cold_call_note", new Dictionary<string, object?> { ["id"] = coldCall.Id, ["note"] = note });
            var r = await _api.Call("cold_call_move_to_sales", new Dictionary<string, object?> { ["id"] = coldCall.Id });
            coldCall.Status = "moved";
            coldCall.Released = true;
            Toast("Moved to Sales card #" + JsonFields.I(r, "sales_id").ToString() + ".");
            // Errors from closing the window are ignored so the rest of the cleanup still runs.
            try { coldCall.Win.Close(); } catch { }
            // Cleared only if no other cold call was opened in the meantime.
            if (ReferenceEquals(_ccOpen, coldCall)) _ccOpen = null;
            await RenderColdCall(true);
        }

        // A plain notice with one OK button; finishes when the window is closed either way.
        private async Task ShowInfoDialog(string title, string message)
        {
            // TrySetResult is used on both paths because clicking OK also closes the window, which
            // raises Closing again.
            var done = new TaskCompletionSource<bool>();
            var win = new Avalonia.Controls.Window
            {
                Title = title, Width = 380, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
                Background = Brushes.White,
            };
            var ok = EstBtn("OK", "#6D28D9", "#FFFFFF", false);
            ok.Click += (_, _) => { done.TrySetResult(true); win.Close(); };
            win.Closing += (_, _) => { done.TrySetResult(true); };
            win.Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 8,
                Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.Black, FontSize = 18, Foreground = BrushOf("#047857") },
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") },
                    ok,
                }
            };
            Pop(win);
            // Completes whether the user presses OK or closes the window.
            await done.Task;
        }
    }

// File pickers shared by the admin pages.
internal static class Pickers
{
    // One photo from the machine, or null when the picker is cancelled.
    public static async Task<IStorageFile?> PickImage(TopLevel owner)
    {
        // A single pick restricted to the platform's image file types.
        var files = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a photo",
            AllowMultiple = false,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
        });
        // A cancelled picker returns an empty list, which becomes null here.
        return files.Count > 0 ? files[0] : null;
    }
}
