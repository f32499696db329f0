/*
 * Four MainWindow flows built on dialogs and server calls. The first shows a modal row of coloured
 * buttons and returns the id of the one pressed. The second turns a lead into a booking: it reuses
 * a linked client, offers matching customers, or converts the lead. The third exports the books
 * for the shown date range to a saved file or a PDF. The fourth applies one type to every picked
 * customer and then refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task<string> AskChoice(string title, string message,
                                         params (string id, string label, string color)[] options)
    {
        // Both a button and the Closing handler try to complete this source, and only the first
        // TrySetResult counts.
        var picked = new TaskCompletionSource<string>();
        Window win = new() {
            Title = title, Width = 520, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false,
            Background = Brushes.White,
        };
        WrapPanel flow = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (oid, olabel, ocolor) in options)
        {
            // A per-iteration local, so each button's handler returns its own option id.
            string id = oid;
            Button b = new() {
                Content = new TextBlock { Text = olabel, Foreground = Brushes.White, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap },
                Background = BrushOf(ocolor), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8), Margin = new Thickness(8, 8, 0, 0), Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The result is set before Close, so the empty string from Closing is then ignored.
            ArmPress(b, () => { picked.TrySetResult(id); win.Close(); });
            flow.Children.Add(b);
        }
        // Closing by any other means completes with "", which callers must read as no choice.
        win.Closing += (_, _) => picked.TrySetResult("");
        win.Content = new StackPanel {
            Margin = new Thickness(16), Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155"), FontSize = 13 },
                flow,
            },
        };
        await PopDialog(win);
        // The returned id is whichever of the button or Closing completed the source first.
        return await picked.Task;
    }


    private async Task OfferLead(System.Text.Json.JsonElement lead, bool assess)
    {
        var lid = JsonFields.I(lead, "id");
        JsonElement m = await _api.Call("lead_match", new() { ["id"] = lid });
        // Uses the server's lead when it sends an object, otherwise the passed one. Clone keeps
        // the element usable after its parent document is gone.
        var full = m.TryGetProperty("lead", out var l) && l.ValueKind == System.Text.Json.JsonValueKind.Object ? l.Clone() : lead.Clone();
        string cid = JsonFields.S(m, "client_id");
        // A client id that is non-empty and not "0" means the lead is already linked, so booking
        // opens at once without a prompt.
        if (cid.Length > 0 && cid != "0") { OpenBooked(full, cid, assess); return; }
        var matches = JsonFields.List(m, "matches");
        // No candidate customers, so the lead is converted with won false, and booking opens on
        // the new client id from the reply.
        if (matches.Count == 0) { JsonElement nc = await _api.Call("lead_convert", new() { ["id"] = lid, ["won"] = false }); OpenBooked(full, JsonFields.S(nc, "client_id"), assess); return; }
        StackPanel sp = new() { Spacing = 6, Width = 420 };
        sp.Children.Add(new TextBlock {
            Text = (assess ? "Schedule assessment" : "Schedule cleaning") + " for " + JsonFields.S(full, "name"),
            FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        sp.Children.Add(new TextBlock { Text = "This lead matches a customer already on file. Use that record, or make a new one.",
            TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") });
        foreach (JsonElement mm in matches)
        {
            // Cloned and captured per match, so each button books its own customer after the loop
            // has moved on.
            var cm = mm.Clone(); string matchId = JsonFields.S(cm, "id");
            Button b = new() { Content = new TextBlock { Text = JsonFields.S(cm, "name") + "   ·   " + JsonFields.S(cm, "why") + "   ·   " + JsonFields.S(cm, "phone"), TextWrapping = TextWrapping.Wrap }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6) };
            // Choosing a match books against that existing customer and does not convert the lead.
            b.Click += (_, _) => { ClosePop(); OpenBooked(full, matchId, assess); };
            sp.Children.Add(b);
        }
        Button nw = new() { Content = "Add as new customer", Classes = { "solid" }, HorizontalAlignment = HorizontalAlignment.Left };
        // Same conversion as the no-match path, but it runs only on request and closes the sheet
        // before booking.
        nw.Click += async (_, _) => { JsonElement nc = await _api.Call("lead_convert", new() { ["id"] = lid, ["won"] = false }); ClosePop(); OpenBooked(full, JsonFields.S(nc, "client_id"), assess); };
        sp.Children.Add(nw);
        ShowSheet(sp, 460, true);
    }

    private async Task ExportBooks(string fmt)
    {
        // The server builds the export for the _booksShownFrom to _booksShownTo range, so the file
        // matches what is on screen.
        JsonElement r = await _api.Call("books", new() { ["op"] = "export", ["fmt"] = fmt, ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
        if (fmt == "csv" || fmt == "iif")
        {
            // For example, fmt "iif" gives the extension iif and the default name books.iif unless
            // the reply supplies a filename.
            string ext = fmt == "iif" ? "iif" : "csv";
            var f = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions {
                Title = fmt == "iif" ? "Save QuickBooks IIF" : "Save profit and loss",
                SuggestedFileName = JsonFields.S(r, "filename").Length > 0 ? JsonFields.S(r, "filename") : "books." + ext, DefaultExtension = ext });
            // A null result means the picker was cancelled, so nothing is written and no toast
            // appears.
            if (f is null) return;
            await using var s = await f.OpenWriteAsync();
            await using var w = new StreamWriter(s);
            await w.WriteAsync(fmt == "iif" ? JsonFields.S(r, "iif") : JsonFields.S(r, "csv"));
            Toast(fmt == "iif" ? "QuickBooks file saved." : "Spreadsheet saved.");
            return;
        }
        // Any fmt other than csv or iif is handled as a PDF decoded from the reply's base64 field.
        await OpenServerPdf(JsonFields.S(r, "pdf_base64"), JsonFields.S(r, "filename").Length > 0 ? JsonFields.S(r, "filename") : "books.pdf");
    }

    private async Task BulkUpdateClients(string type)
    {
        // An empty selection stops here, before any server call.
        if (_clientPicked.Count == 0) { Toast("Select at least one customer."); return; }
        await _api.Call("client_bulk", new() { ["ids"] = _clientPicked.ToArray(), ["type"] = type });
        Toast("Updated " + _clientPicked.Count + " customers.");
        // Reloads the rows so they show the updated types.
        await FillClientRows();
    }
}
