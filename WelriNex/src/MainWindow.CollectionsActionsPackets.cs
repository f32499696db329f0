using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

// ════════════════════════════════════════════════════════════
//  Collections — the past-due invoice queue.
//
//  Each row has a burger with Generate Invoice / Open Invoice, call,
//  email, note, take-payment, force-mark-paid, and archive.
// ════════════════════════════════════════════════════════════
public partial class MainWindow
{
    // ── COLLECTIONS ───────────────────────────────────────────
    private Control NoInvoiceRow(CollLine line)
    {
        var snap = line.Row;
        // Odd rows get the tinted background, so neighbouring rows alternate.
        var alt = (line.Index & 1) == 1;
        var apptId = JsonFields.I(snap, "appointment_id");
        var name = line.Name.Length > 0 ? line.Name : "—";
        var service = JsonFields.S(snap, "service");
        var When = Pretty(JsonFields.S(snap, "date"));

        var when = When;
        // Join date and service with a dot only when both exist; otherwise show whichever one is
        // present.
        if (service.Length > 0) when = when.Length > 0 ? when + "  ·  " + service : service;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = BrushOf("#0F172A"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        right.Children.Add(new TextBlock
        {
            Text = Money(JsonFields.D(snap, "due")),
            FontWeight = FontWeight.Black,
            FontSize = 14,
            Foreground = BrushOf("#BE123C"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The bucket comes from the row data first, then from the line, then defaults to
        // "current", so the chip always has a value.
        var bucket = JsonFields.S(snap, "bucket"); if (bucket.Length == 0) bucket = line.Bucket.Length > 0 ? line.Bucket : "current";
        right.Children.Add(BucketChip(bucket, JsonFields.S(snap, "aging")));
        Grid.SetColumn(right, 1);
        header.Children.Add(right);

        var body = new WrapPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(new TextBlock
        {
            Text = "No Invoice on file. ", FontSize = 12,
            Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center,
        });
        var gen = new Button
        {
            Classes = { "quiet" }, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0), MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new TextBlock
            {
                Text = "click here to generate.", FontSize = 12, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#6D28D9"), TextDecorations = TextDecorations.Underline,
            },
        };
        gen.Click += async (_, _) =>
        {
            // An appointment id of zero or less means there is nothing to generate from. The link
            // stays visible but only tells the desk, and the server is never called.
            if (apptId <= 0) { Toast("That row has no linked appointment, yet."); return; }
            await GenerateCollectionInvoice(apptId);
        };
        body.Children.Add(gen);

        var textCol = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        textCol.Children.Add(header);
        textCol.Children.Add(new TextBlock
        {
            Text = when, FontSize = 11, Foreground = BrushOf("#64748B"),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        });
        textCol.Children.Add(body);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        grid.Children.Add(textCol);
        // burger menu — call, edit note, archive
        var burger = new Button
        {
            Width = 28, Height = 28, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand), Content = BurgerGlyph(),
        };
        ToolTip.SetTip(burger, "Actions");
        // The menu is built from this row's data as it was when the row was drawn.
        burger.Click += (_, _) => OpenCollectionMenu(burger, snap);
        Grid.SetColumn(burger, 1);
        grid.Children.Add(burger);

        return new Border
        {
            Background = BrushOf(alt ? "#E8EEF9" : "#FFFFFF"),
            // a rule between rows, no box around any one line
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 6, 8, 6),
            Child = grid,
        };
    }

    // The desk's calls are made only when signed in; the token is the client's own.
    Task<string?> EnsureTokenAsync() => Task.FromResult(string.IsNullOrEmpty(_api.Token) ? null : _api.Token);

    async Task GenerateCollectionInvoice(int appointmentId)
    {
        try
        {
            var token = await EnsureTokenAsync();
            // A missing token becomes an exception. The catch below shows it as "Couldn't
            // generate: NO_TOKEN".
            if (token == null) throw new Exception("NO_TOKEN");
            var created = await _api.GenerateCollectionInvoiceAsync(token, appointmentId);
            if (created.TryGetProperty("message", out var m))
                Toast(m.GetString() ?? "Done.");
            // Set the screen before repainting so the refreshed list lands on collections, not on
            // whatever screen was showing.
            _deskScreen = "collections";
            ReloadAndRepaint();
            // open the new unpaid invoice, ready to take payment
            var invoiceId = JsonFields.I(created, "invoice_id");
            // Open the new invoice ready to take payment. If the reply has no positive invoice_id,
            // only the list refresh happens.
            if (invoiceId > 0) await OpenCollectionInvoice(invoiceId, true);
        }
        catch (Exception ex) { Toast("Couldn't generate: " + ex.Message); }
    }

    async Task OpenCollectionInvoice(int id, bool pay)
    {
        try
        {
            var token = await EnsureTokenAsync();
            if (token == null) throw new Exception("NO_TOKEN");
            var r = await _api.BillingInvoiceAsync(token, id);
            // The billing view is built through RunOnUi because it creates controls.
            RunOnUi(() => PaintInvoice(r, pay));
        }
        catch (Exception ex) { Toast("Couldn't open that invoice: " + ex.Message); }
    }

    void OpenCollectionMenu(Control anchor, JsonElement snap)
    {
        var note = JsonFields.S(snap, "note");
        // The row's menu state and its desktop_api handlers (collections log/paid_toggle, invoice_pay archive).
        var row = new CollectionMenuContext { Owner = this, snap = snap, InvoiceId = JsonFields.I(snap, "id"), phone = JsonFields.S(snap, "phone"), AmountDue = JsonFields.D(snap, "due"), menu = new StackPanel { MinWidth = 230, Spacing = 1 } };

        // The no_invoice flag counts whether it arrives as the number 1 or as JSON true.
        bool ni = JsonFields.I(snap, "no_invoice") == 1 || JsonFields.B(snap, "no_invoice");
        if (ni)
            row.AddMenuItem("Generate invoice", "#1D4ED8", row.GenerateInvoiceFromSnapshot);
        else
            row.AddMenuItem("Open invoice", "#0F172A", row.OpenInvoice);
        if (row.phone.Length > 0)
            row.AddMenuItem("Call", "#0F172A", row.CallClient);
        // Email, note, payment, mark paid and archive all work on an invoice id. A row with no
        // invoice only gets generate and call.
        if (!ni)
        {
            row.AddMenuItem("Email", "#0F172A", row.MailClient);
            row.AddMenuItem(note.Length > 0 ? "Edit note" : "Add note", note.Length > 0 ? "#B45309" : "#0F172A", row.EditNote);
            row.AddMenuItem("Take payment", "#0F172A", row.OpenPaymentView);
            row.AddMenuItem("Force mark paid", "#065F46", row.MarkPaid);
            row.AddMenuItem("Archive invoice", "#9F1239", row.Archive);
        }
        ShowMenu(anchor, row.menu, PlacementMode.BottomEdgeAlignedRight);
    }

    // ── Print Collections — the aging list ─────
    void PrintCollections(IReadOnlyList<JsonElement> rows)
    {
        // Sum the due amounts for the header total before any rows are drawn.
        double due = 0; foreach (var r in rows) due += JsonFields.D(r, "due");
        var sheet = new StackPanel { Spacing = 0 };
        sheet.Children.Add(new TextBlock { Text = _companyName + "  ·  Past due", FontSize = 16, FontWeight = FontWeight.Black });
        sheet.Children.Add(new TextBlock
        {
            Text = DateTime.Now.ToString("MMM d, yyyy") + "   ·   " + rows.Count + " invoice" + (rows.Count == 1 ? "" : "s") + "   ·   " + Money(due) + " due",
            FontSize = 11, Margin = new Thickness(0, 0, 0, 8),
        });
        // An empty list still prints the header, showing 0 invoices and a zero total, followed by
        // this line.
        if (rows.Count == 0) sheet.Children.Add(new TextBlock { Text = "Nothing to print.", Margin = new Thickness(0, 12, 0, 0) });
        int i = 0;
        foreach (var r in rows)
        {
            i++;
            var name = JsonFields.S(r, "name"); if (name.Length == 0) name = "No name";
            var phone = JsonFields.S(r, "phone");
            var days = JsonFields.I(r, "days");
            // For example, 12 gives "12 days past due", 0 gives "Due today" and -3 gives "Due in 3
            // days".
            string late = days > 0 ? days + " days past due" : days == 0 ? "Due today" : "Due in " + Math.Abs(days) + " days";
            // Only the non-empty parts are joined. With no zip this gives "12 Oak St, Dayton, OH".
            // If every part is empty, fall back to service_address, then to "No address".
            var addr = string.Join(", ", new[] { JsonFields.S(r, "address"), JsonFields.S(r, "city"), JsonFields.S(r, "state"), JsonFields.S(r, "zip") }.Where(s => s.Length > 0));
            if (addr.Length == 0) addr = JsonFields.S(r, "service_address");
            if (addr.Length == 0) addr = "No address";

            // The name and money columns have fixed widths, and the address column takes the rest
            // of the page width.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("190,*,90"), Margin = new Thickness(0, 4) };
            var who = new StackPanel();
            who.Children.Add(new TextBlock { Text = i + ". " + name, FontWeight = FontWeight.Bold, FontSize = 12 });
            who.Children.Add(new TextBlock { Text = phone.Length > 0 ? phone : "No phone", FontSize = 11, FontWeight = FontWeight.Bold });
            who.Children.Add(new TextBlock { Text = JsonFields.S(r, "email"), FontSize = 10, Foreground = BrushOf("#334155") });
            line.Children.Add(who);
            var placeCol = new StackPanel();
            placeCol.Children.Add(new TextBlock { Text = addr, FontSize = 11, TextWrapping = TextWrapping.Wrap });
            // With no invoice number, fall back to the id, for example "#57".
            var numPlace = JsonFields.S(r, "number"); if (numPlace.Length == 0) numPlace = "#" + JsonFields.I(r, "id");
            placeCol.Children.Add(new TextBlock { Text = "Inv " + numPlace + "  ·  " + Pretty(JsonFields.S(r, "date")) + "  ·  Due " + Pretty(JsonFields.S(r, "due_date")) + "  ·  Svc " + Pretty(JsonFields.S(r, "service_date")), FontSize = 10 });
            placeCol.Children.Add(new TextBlock { Text = "Total " + Money(JsonFields.D(r, "total")) + "  ·  Paid " + Money(JsonFields.D(r, "paid")) + "  ·  " + JsonFields.S(r, "status"), FontSize = 10 });
            Grid.SetColumn(placeCol, 1); line.Children.Add(placeCol);
            var money = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            money.Children.Add(new TextBlock { Text = Money(JsonFields.D(r, "due")), FontWeight = FontWeight.Black, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right });
            money.Children.Add(new TextBlock { Text = late, FontSize = 10, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right });
            money.Children.Add(new TextBlock { Text = JsonFields.S(r, "aging"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Foreground = BrushOf("#444444") });
            Grid.SetColumn(money, 2); line.Children.Add(money);
            sheet.Children.Add(new Border { BorderBrush = BrushOf("#C8C8C8"), BorderThickness = new Thickness(0, 0, 0, .5), Child = line, Padding = new Thickness(0, 2) });
        }
        PrintSheet("Collections", sheet);
    }

    async Task OpenCollectionMail(JsonElement row)
    {
        await OpenPaymailer(row);
    }

    // A reminder email about the row's open balance, from the collections templates (collections op=meta, op=send).
    Task OpenPaymailer(JsonElement row) => ComposeCollectionEmail(row);

    // Reloads the desk screen now showing, so the list reflects the change.
    void ReloadAndRepaint() => _ = Guard(() => ShowScreen(_deskScreen));

    // Without a token the packets come from the MvApi packet list instead.
    void RenderPackets() => _ = ReloadPackets();

    Task EditCollectionNote(JsonElement row)
    {
        var box = new TextBox { Text = JsonFields.S(row, "note"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, Watermark = "Note for the next person who calls" };
        // The note card's save (NoteEditContext, MainWindow.LeadSaveCalendarToolbar.cs): collections op=note, then the board again.
        var save = DeskBtn("Save note", "#059669", new NoteEditContext { Owner = this, row = row, box = box }.SaveNoteAsync);
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(box); body.Children.Add(save);
        ShowCard("Note", body, 420, false);
        // The card only opens here. Saving happens later from its button, so the method completes
        // at once.
        return Task.CompletedTask;
    }

    // ════════════════════════════════════════════════════════
    //  PACKETS — what the office sends, loaded from the server.
    // ════════════════════════════════════════════════════════
    Control BeginPackets()
    {
        // Remember which desk screen asked for packets. If the desk has moved on by the time the
        // token arrives, the result is dropped so it doesn't replace the newer screen. The check
        // runs only after the token wait.
        var tokenSnap = _deskScreen;
        _ = Guard(async () =>
        {
            var token = await EnsureTokenAsync();
            if (_deskScreen != tokenSnap) return;
            if (token != null)
            {
                var r = await _api.PacketsAsync(token);
                RunOnUi(() => PaintPackets(r));
                return;
            }
            // With no token the server is never asked, and packets are rendered from whatever is
            // already held.
            RunOnUi(RenderPackets);
        });
        Control body = new TextBlock { Text = "Loading packets…", Margin = new Thickness(12), Foreground = BrushOf("#64748B") };
        // Return the loading placeholder at once. The background load replaces it when packets
        // arrive.
        return DeskShell("Marketing", "Packets the office sends.", null, body);
    }

    Control PacketThumb(JsonElement snap)
    {
        var box = new Border
        {
            Height = 124, CornerRadius = new CornerRadius(8), ClipToBounds = true,
            Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#E9D5FF"), BorderThickness = new Thickness(1),
        };
        var thumb = JsonFields.S(snap, "thumb");
        // Only a thumb longer than 40 characters is treated as base64 image data. Bad base64 or an
        // unreadable image falls through the catch to the page sketch.
        if (thumb.Length > 40)
        {
            try
            {
                box.Background = Brushes.White;
                box.Child = new Image
                {
                    Source = new Bitmap(new MemoryStream(Convert.FromBase64String(thumb))),
                    Height = 124, Stretch = Stretch.Uniform,
                };
                return box;
            }
            catch { }
        }
        // no image saved → a page sketch
        var ghost = new StackPanel { Margin = new Thickness(12, 14), Spacing = 7 };
        ghost.Children.Add(new Border { Height = 8, Width = 84, CornerRadius = new CornerRadius(2), Background = BrushOf("#DDD6FE"), HorizontalAlignment = HorizontalAlignment.Left });
        ghost.Children.Add(new Border { Height = 6, CornerRadius = new CornerRadius(2), Background = BrushOf("#E9D5FF") });
        ghost.Children.Add(new Border { Height = 6, CornerRadius = new CornerRadius(2), Background = BrushOf("#E9D5FF") });
        ghost.Children.Add(new Border { Height = 6, Width = 120, CornerRadius = new CornerRadius(2), Background = BrushOf("#EDE9FE"), HorizontalAlignment = HorizontalAlignment.Left });
        // has_file true shows "Preview" over the sketch; otherwise it shows "Empty packet".
        ghost.Children.Add(new TextBlock { Text = JsonFields.B(snap, "has_file") ? "Preview" : "Empty packet", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(0, 6, 0, 0) });
        box.Child = ghost;
        return box;
    }
}
