using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>Open a screen by name — menu buttons and notification taps.</summary>
    private async Task RunNav(string name)
    {
        int nav = _navToken;                 // a newer tap must win over this render
        if (name == "more") { Mark("more"); RenderMore(); return; }
        if (name == "mail") { await RenderMail(); return; }
        // Marked first: RenderWeek repaints the desktop calendar only while it is the screen.
        if (name == "appointments") { Mark("appointments"); await RenderWeek(0); return; }
        if (name == "clients") { await RenderClientsBoard(); return; }
        if (name == "books") { await RenderBooks(); return; }
        if (name == "accounting") {
            // OpenInvoiceDeskAsync also loads an aimed visit that has no invoice yet (INV, PAY).
            if (_banner == "budget") await ShowWeeklyBudget(); else await OpenInvoiceDeskAsync(); return; }
        if (name == "estimates") {
            // A fresh Estimates visit is the standard desk: a retained estimate/client from a
            // prior job must never leak in.
            _estId = 0; _estClient = 0; _estClientName = ""; _estEditing = false;
            _estHasPendingLead = false;
            _estHasSeedClient = false;
            _estBackScreen = "";               // an Estimates visit isn't a detail return
            await RenderEstimateDesk(); return; }
        if (name == "giftcards") { await RenderGiftDesk(); return; }
        if (name == "quality") { await RenderQuality(); return; }
        // Every Reports visit starts from range "6" and day 0, whatever was chosen last time.
        if (name == "reports") { _reportRange = "6"; _reportDay = 0; await OpenWebReport(); return; }
        if (name == "staff") { await RenderStaffBoard(); return; }
        if (name == "assigned") { await ShowAssignedSchedulePage(); return; }
        if (name == "competition")
        {
            // Competition research is built locally and never waits on the server.
            if (nav != _navToken || _host == null) return;
            Mark("competition");
            using var cData = JsonDocument.Parse("{\"screen\":\"competition\"}");
            Control cDesk = CompetitionDesk(cData.RootElement);
            if (nav != _navToken || _host == null) return;
            _host.Children.Clear(); _host.Children.Add(cDesk);
            if (_status != null) _status.Text = WithStatus("Competition research");
            return;
        }
        if (name == "checklists") { await RenderChecklistBoard(); return; }
        if (name == "collections") { await RenderCollectionsAsync(); return; }
        if (name == "dispatch") { await RenderDispatch(); return; }
        // Sales shows its busy page and then falls through to the server call below instead of
        // returning.
        if (name == "sales") ShowBusyPage("sales");
        var args = new Dictionary<string, object> { ["screen"] = name };
        if (_query.Length > 0) args["q"] = _query;
        if (name == "clients" && _clientLetter.Length > 0) args["letter"] = _clientLetter;
        if (name == "sales" && _salesArchived) args["archived"] = 1;
        if (name == "payments") args["take"] = _payTake;
        if (name is "appointments" or "dispatch" or "reports")
        { var d = string.IsNullOrEmpty(_listDate) ? _today : _listDate; if (d.Length > 0) args["date"] = d; }
        var data = await _api.Call("screen", args);
        // A stale response is dropped without rendering once a newer tap has moved the token on.
        if (nav == _navToken)
        {
            if (_host == null) return;       // the window was torn down mid-call
            try { RenderScreen(data); }
            catch (Exception ex) { ShowFail(name, ex); } // renderers can throw on odd payloads
        }
    }

    private async Task BackupNow(string mode, TextBlock status, int gen, Func<Task> reload)
    {
        var result = await _api.Call("backup_run", new Dictionary<string, object> { ["mode"] = mode });
        // When "already" is set, the running backup is still watched.
        status.Text = JsonFields.B(result, "already") ? "A backup is already running." : "Backup started.";
        await WatchBackup(gen, status, reload);
    }

    private async Task SyncBank()
    {
        var result = await _api.Call("books_save", new Dictionary<string, object> { ["op"] = "sync" });
        // The server's note wins, and the fixed text is used only when it is empty.
        _booksFlash = JsonFields.S(result, "note").Length > 0 ? JsonFields.S(result, "note") : "Bank sync is queued.";
        await RenderBooks();
    }

    /// <summary>Thumbnails in Messages: cached per message, and the in-flight task is stored so
    /// any number of cells sharing one photo await ONE request.</summary>
    private async Task<byte[]?> SmsPhotoBytes(int threadId, int messageId)
    {
        // One key per message within a thread, e.g. thread 12, message 345 gives "12:345".
        string key = threadId + ":" + messageId;
        if (_smsPhotos.TryGetValue(key, out var hit)) return hit;
        if (_smsPhotoLoads.TryGetValue(key, out var inflight)) return await inflight;
        var load = FetchSmsPhoto(threadId, messageId, key);
        // The task is stored before it is awaited, so a second cell asking for the same photo
        // while this one is loading awaits it rather than sending another request.
        _smsPhotoLoads[key] = load;
        // The in-flight entry is removed even when the load throws, so a failed photo can be
        // requested again later.
        try { return await load; }
        finally { _smsPhotoLoads.Remove(key); }
    }

    // The photo bytes as a bitmap; null when there are none or they are not a readable image.
    private static Bitmap? SmsBitmap(byte[]? bytes)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try { return new Bitmap(new MemoryStream(bytes)); } catch { return null; }
    }

    /// <summary>A bordered tile with a photo, from a data: URI or a fetched picture URL.</summary>
    private static async Task<Control> PhotoTile(string src)
    {
        var img = new Avalonia.Controls.Image { MaxHeight = 110, MaxWidth = 150, Stretch = Stretch.Uniform };
        // Any decode or fetch failure is swallowed, so the caller still gets a bordered tile, just
        // without a picture.
        try
        {
            if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // The payload starts after the first comma. A comma at index 0 or no comma at all
                // leaves the image empty.
                int i = src.IndexOf(',');
                if (i > 0)
                {
                    using var s = new MemoryStream(Convert.FromBase64String(src[(i + 1)..]));
                    img.Source = new Bitmap(s);
                }
            }
            else
            {
                var bmp = await FetchPicture(src);
                if (bmp != null) img.Source = bmp;
            }
        }
        catch { }
        // clip + dark ground + amber hairline
        return new Border { BorderBrush = BrushOf("#fbbf24"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 8), Background = BrushOf("#111827"), ClipToBounds = true,
            Child = img };
    }
}
