/*
 * Builds several desk screens for reviews, staff, help, payment log and reports, plus their tool
 * rows, all from JSON screen data. Server calls go through _api: Call for screen and helpdesk
 * actions, PostApp for the app host's own routes. A failed call yields a default JsonElement, and
 * callers test its ValueKind before drawing anything. Row picks are kept in _deskPick, and SetDesk
 * redraws the current data with that pick. Reloads go through LoadAppPage, which reopens
 * _deskScreen, so a desk shows fresh data after a send or a paging change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The desk helpers these tools share with RenderMoreDesk (MainWindow.DeskShellBookings.cs).
    // Picks a row and draws the desk again from the same data.
    void SetDesk(JsonElement data, int pick)
    {
        // The pick is stored before the redraw because RenderMoreDesk and DeskAt read _deskPick to
        // choose the highlighted row and the detail record.
        _deskPick = pick;
        RenderMoreDesk(data);
    }

    // One desk screen's data, through the same "screen" action ShowScreen uses; a failed call
    // gives an Undefined value, which the callers test for.
    async Task<(bool ok, JsonElement value)> LoadDesk(string screen)
    {
        // A default JsonElement has ValueKind Undefined, the lowest enum value. That is why
        // callers can test for failure with "< Object" or for success with ">= Object".
        try { return (true, await _api.Call("screen", new Dictionary<string, object> { ["screen"] = screen })); }
        catch (Exception ex) { Toast(ex.Message); return (false, default); }
    }

    // The last reload of the desk on screen.
    Task? DeskTask;

    /// <summary>
    /// Reloads whichever desk screen is current. Other state, such as _payTake, stays set, so the
    /// reloaded desk uses it.
    /// </summary>
    Task LoadAppPage() => OpenScreen(_deskScreen);

    void ShowCustom(JsonElement data) => RenderScreen(data);

    // The reviews desk's send, on the app host's own route (desktop_api only sends one client's
    // request at a time, review op=send_one).
    async Task<(bool ok, int sent, string error)> SendReviews(bool all)
    {
        try
        {
            var r = await _api.PostApp("send_reviews", new Dictionary<string, object?> { ["all"] = all });
            // The reply's "sent" count and "error" text are read with JsonFields. A thrown call
            // gives ok false, zero sent and the exception message as the error.
            return (true, JsonFields.I(r, "sent"), JsonFields.S(r, "error"));
        }
        catch (Exception ex) { return (false, 0, ex.Message); }
    }

    // The staff desk's save, on the app host's own route (the desk has no form to send as
    // staff_save); the reply is the desk drawn again.
    async Task<(bool ok, JsonElement value)> SaveStaff()
    {
        try { return (true, await _api.PostApp("save_staff", new Dictionary<string, object?>())); }
        catch (Exception ex) { Toast(ex.Message); return (false, default); }
    }

    // Support chat: the help screen, whose desk (BeginHelp) holds the chat.
    Task<(bool ok, JsonElement value)> SupportThread() => LoadDesk("help");

    // My tickets open in their own window (helpdesk op=my_tickets, as the help window does), so no
    // screen comes back to draw.
    async Task<(bool ok, JsonElement value)> SupportTickets()
    {
        // The result is always (true, default) on success, so its ValueKind is Undefined. A caller
        // that tests for ">= Object" draws nothing more, and the tickets window is the only
        // visible result.
        try { OpenTickets(await _api.Call("helpdesk", new Dictionary<string, object?> { ["op"] = "my_tickets" })); return (true, default); }
        catch (Exception ex) { Toast(ex.Message); return (false, default); }
    }

    /// <summary>
    /// Wraps plain text in a wrapping monospace TextBlock at size 12 and hands it to the Control
    /// overload, with a default width of 480.
    /// </summary>
    void ShowCard(string title, string text, double width = 480, bool top = false) =>
        ShowCard(title, new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontFamily = Mono, FontSize = 12 }, width, top);

    Control ReviewTools(JsonElement data)
    {
        return ToolRow(
            DeskBtn("Send selected", "#6D28D9", async () =>
            {
                // The toast is chosen in a fixed order: a positive count wins, then any error
                // text, then the hint about invoice dates. The desk reloads only when the call
                // itself did not throw.
                var ok = await SendReviews(false);
                if (ok.sent > 0) Toast("Sent " + ok.sent.ToString());
                else if (ok.error.Length > 0) Toast(ok.error);
                else Toast("Nothing eligible - check each invoice's date.");
                if (ok.ok) await LoadAppPage();
            }),
            DeskGhost("Manage review URLs", async () =>
            {
                var defaultText = JsonFields.S(data, "defaultText");
                // The checkbox and message box start from the desk data's "sendMulti" and
                // "defaultText" fields.
                var chk = new CheckBox { Content = "Send to multi-location invoices too", IsChecked = JsonFields.B(data, "sendMulti") };
                var msg = new TextBox { Text = defaultText, AcceptsReturn = true, Height = 80, Watermark = "Default review message" };
                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(new TextBlock { Text = "Pick a location in the list, then add URLs for it.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
                body.Children.Add(chk);
                body.Children.Add(msg);
                body.Children.Add(DeskBtn("Save", "#059669", async () =>
                {
                    // Shows the chosen setting as a text card; nothing is posted from this button.
                    // JsonEncodedText.Encode escapes quotes and control characters, so the message
                    // stays a valid quoted string inside the card text.
                    ShowCard("Review message", "{ action: \"save_app_setting\", send_multi: \"" +
                        (chk.IsChecked == true ? "on" : "off") + "\", message: \"" + JsonEncodedText.Encode(msg.Text ?? "") + "\" }", 420, false);
                }));
                ShowCard("Reviews", body, 420);
            })
        );
    }

    Control StaffTools(JsonElement data)
    {
        // Users who fail OfficeAdmin get an empty panel where the tool row would be.
        if (!OfficeAdmin())
        {
            return new StackPanel();
        }
        return ToolRow(DeskBtn("Save staff", "#059669", async () =>
        {
            var d = await SaveStaff();
            // The check is true only for Undefined, the failed-call default. Any reply that parsed
            // counts as saved, and the reply is drawn as the desk with the first row picked.
            if (d.value.ValueKind < JsonValueKind.Object) { Toast("Could not save staff."); return; }
            Toast("Saved");
            SetDesk(d.value, 0);
        }));
    }

    void OpenStaff(JsonElement rec)
    {
        // Anything but a JSON object, including Undefined from a missing row, stops here with a
        // prompt.
        if (rec.ValueKind != JsonValueKind.Object) { Toast("Select a staff member."); return; }
        var name = new TextBox { Text = JsonFields.S(rec, "name"), Watermark = "Name" };
        var email = new TextBox { Text = JsonFields.S(rec, "email"), Watermark = "Email" };
        var role = new TextBox { Text = JsonFields.S(rec, "status"), Watermark = "Role" };
        var active = new CheckBox { Content = "Active", IsChecked = JsonFields.B(rec, "active") };
        // The id is read once when the card opens. The save text always uses this id with whatever
        // the fields hold at the moment of the click.
        var id = JsonFields.I(rec, "id");
        var save = DeskBtn("Save", "#059669", async () =>
        {
            // The "status" field feeds the Role box, and the checkbox maps to "on" or "off".
            ShowCard("Save staff", "{ action: \"save_staff\", id: " + id + ", name: \"" + JsonEncodedText.Encode(name.Text ?? "") +
                "\", email: \"" + JsonEncodedText.Encode(email.Text ?? "") + "\", role: \"" + JsonEncodedText.Encode(role.Text ?? "") +
                "\", active_on: \"" + (active.IsChecked == true ? "on" : "off") + "\" }", 420);
        });
        var title = JsonFields.S(rec, "name");
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(name); body.Children.Add(email); body.Children.Add(role); body.Children.Add(active); body.Children.Add(save);
        ShowCard(title, body, 420, false);
    }

    Control SplitDesk(JsonElement data, string title, string sub, Control tools)
    {
        var panel = new StackPanel { Spacing = 6 };
        // DeskAt resolves the current pick against this data. If nothing is picked or the index
        // does not resolve to an object, the pane shows "Nothing selected".
        var rec = DeskAt(data, _deskPick);
        if (rec.ValueKind == JsonValueKind.Object)
        {
            foreach (var cell in JsonFields.Strings(rec, "cells"))
                panel.Children.Add(new TextBlock { Text = cell, FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The email, phone and note lines are added only when non-empty, so absent fields
            // leave no blank rows. The phone number is formatted through Phone.
            if (JsonFields.S(rec, "email").Length > 0) panel.Children.Add(DeskField("Email", JsonFields.S(rec, "email")));
            if (JsonFields.S(rec, "phone").Length > 0) panel.Children.Add(DeskField("Phone", Phone(JsonFields.S(rec, "phone"))));
            if (JsonFields.S(rec, "note").Length > 0) panel.Children.Add(DeskField("Note", JsonFields.S(rec, "note")));
            if (JsonFields.S(data, "screen") == "giftcards")
                panel.Children.Add(new TextBlock
                {
                    Text = "Revoke removes the card and its customer credit.",
                    FontSize = 12, Foreground = BrushOf("#BE123C"),
                    TextWrapping = TextWrapping.Wrap
                });
            // The staff desk's Open button reloads the staff screen and opens the record at the
            // same _deskPick index in the fresh data, not the record currently drawn.
            if (JsonFields.S(data, "screen") == "staff")
                panel.Children.Add(DeskBtn("Open", "#6D28D9", async () =>
                {
                    var d = await LoadDesk("staff");
                    if (d.value.ValueKind >= JsonValueKind.Object) OpenStaff(DeskAt(d.value, _deskPick));
                    else Toast("Could not load staff.");
                }));
        }
        else panel.Children.Add(new TextBlock { Text = "Nothing selected", Foreground = BrushOf("#64748B") });
        // Three columns: the table fills the free width, a 12-pixel gap, then a fixed 320-pixel
        // detail pane. The table stays in column 0 by default.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,320") };
        // Clicking row i stores i as the pick and redraws from this same data without a server
        // call.
        grid.Children.Add(DeskCard(DeskTable(data, i => { SetDesk(data, i); })));
        var detail = DetailPane(title, panel);
        Grid.SetColumn(detail, 2);
        grid.Children.Add(detail);
        return DeskShell(title, sub, tools, grid);
    }

    Control HelpDesk(JsonElement data)
    {
        var tools = ToolRow(
            DeskGhost("Articles", async () =>
            {
                // Articles and Support chat each load a screen and replace the view only when the
                // load returned something other than Undefined.
                var d = await LoadDesk("agent_help");
                if (d.value.ValueKind >= JsonValueKind.Object) ShowCustom(d.value);
            }),
            DeskBtn("Support chat", "#6D28D9", async () =>
            {
                var d = await SupportThread();
                if (d.value.ValueKind >= JsonValueKind.Object) ShowCustom(d.value);
            }),
            DeskGhost("My tickets", async () =>
            {
                var d = await SupportTickets();
                if (d.value.ValueKind >= JsonValueKind.Object) ShowCustom(d.value);
            })
        );
        // The help desk reuses the split layout, so a row pick shows that article's cells and
        // fields in the detail pane.
        return SplitDesk(data, "Help & Support", "Published articles.", tools);
    }

    Control PayLogDesk(JsonElement data)
    {
        var tools = ToolRow(
            DeskGhost("Show more", async () =>
            {
                // The page size grows by 200 per click up to 1000. For example, at 800 a click
                // makes it 1000 and reloads, and the next click only reports "Showing the most
                // recent 1000 payments". The reload task is kept in DeskTask rather than awaited.
                if (_payTake < 1000)
                {
                    _payTake += 200;
                    DeskTask = LoadAppPage();
                }
                else
                {
                    Toast("Showing the most recent " + _payTake.ToString() + " payments.");
                }
            })
        );
        var recs = DeskRecs(data);
        // Without records, or when the first record has no "day_label", the plain table is drawn,
        // and its row clicks do nothing.
        if (recs.Count == 0 || JsonFields.S(recs[0], "day_label").Length == 0)
            return DeskShell("Payment log", "Collected payments, newest first.", tools,
                DeskCard(DeskTable(data, _ => { })));
        var col = new StackPanel { Spacing = 0 };
        var curDay = "";
        var row = 0;
        double daySum = 0;
        var dayCount = 0;
        TextBlock? dayMeta = null;
        // Writes the finished day's count and total into that day's header. It runs at each day
        // change and once after the loop for the last day. One payment of 25 shows "1 payment  -
        // " followed by Money(25).
        void EndDay()
        {
            if (dayMeta != null)
                dayMeta.Text = dayCount.ToString() + (dayCount == 1 ? " payment" : " payments") + "  -  " + Money(daySum);
        }
        foreach (var rec in recs)
        {
            var day = JsonFields.S(rec, "day");
            // Records are grouped by comparing each "day" with the previous one. Only adjacent
            // equal days share a header, and a day that reappears later starts a new header.
            // Leading records with an empty day match the starting "" and get no header.
            if (!string.Equals(day, curDay, StringComparison.Ordinal))
            {
                EndDay();
                curDay = day;
                daySum = 0;
                dayCount = 0;
                // Row numbering restarts for each day, so every day's first row is unstriped and
                // the stripes alternate from there.
                row = 0;
                dayMeta = new TextBlock
                {
                    FontSize = 12, FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#4338CA"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                var daybar = new Border
                {
                    Background = BrushOf("#EEF2FF"),
                    BorderBrush = BrushOf("#4F46E5"),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8),
                    Margin = new Thickness(0, col.Children.Count == 0 ? 0 : 14, 0, 6),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock { Text = JsonFields.S(rec, "day_label"), FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf("#312E81"), VerticalAlignment = VerticalAlignment.Center },
                            dayMeta
                        }
                    }
                };
                Grid.SetColumn(dayMeta, 1);
                col.Children.Add(daybar);
            }
            // The total and count are built from the same records drawn under the header, and
            // EndDay writes them once the day closes.
            daySum += JsonFields.D(rec, "amount");
            dayCount++;
            var stripe = row % 2 == 1;
            row++;
            var id = JsonFields.I(rec, "id");
            var method = JsonFields.S(rec, "method");
            var chipBg = "#E2E8F0";
            var chipFg = "#334155";
            var lm = method.ToLowerInvariant();
            // Chip colour tests run in order and the first match wins. "Credit card" contains
            // "card", so it takes the card colours. "Store credit" falls through to the credit
            // colours. Unmatched methods keep the grey default.
            if (lm.StartsWith("cash")) { chipBg = "#D1FAE5"; chipFg = "#065F46"; }
            else if (lm.StartsWith("check")) { chipBg = "#CCFBF1"; chipFg = "#0F766E"; }
            else if (lm.Contains("visa") || lm.Contains("master") || lm.Contains("amex") || lm.Contains("express") || lm.Contains("discover") || lm.Contains("card")) { chipBg = "#DBEAFE"; chipFg = "#1E3A8A"; }
            else if (lm.Contains("credit")) { chipBg = "#FEF3C7"; chipFg = "#92400E"; }
            var client = new TextBlock
            {
                Text = JsonFields.S(rec, "name"), FontSize = 16, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap
            };
            var time = new TextBlock
            {
                Text = JsonFields.S(rec, "time"), FontSize = 12, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center
            };
            var pill = new Border
            {
                Background = BrushOf(chipBg), CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 3), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = method.Length > 0 ? method : "Payment",
                    FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf(chipFg)
                }
            };
            var invoice = new TextBlock
            {
                Text = JsonFields.S(rec, "number"), FontSize = 12,
                Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            var amount = new TextBlock
            {
                Text = Money(JsonFields.D(rec, "amount")), Foreground = BrushOf("#0F172A"), FontSize = 16,
                FontWeight = FontWeight.Black, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(12, 0, 4, 0)
            };
            // Each row is a fixed 78-pixel time column, a middle column with the client name over
            // the method chip and invoice number, and the amount sized to its content on the
            // right.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("78,*,Auto") };
            line.Children.Add(time);
            var middle = new StackPanel { Spacing = 3 };
            middle.Children.Add(client);
            var meta = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            meta.Children.Add(pill);
            meta.Children.Add(invoice);
            middle.Children.Add(meta);
            Grid.SetColumn(middle, 1);
            line.Children.Add(middle);
            Grid.SetColumn(amount, 2);
            line.Children.Add(amount);
            var btn = new Button
            {
                Background = BrushOf(stripe ? "#F8FAFC" : "#FFFFFF"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(10), BorderBrush = BrushOf("#E2E8F0"),
                BorderThickness = new Thickness(1), Content = line
            };
            btn.Classes.Add("flat");
            var openId = id;
            // A click opens the invoice by the record's "id".
            btn.Click += async (_, __) => await OpenInvoice(openId);
            col.Children.Add(btn);
        }
        EndDay();
        // Turning off horizontal scrolling constrains the rows to the pane width, so long names
        // wrap and invoice numbers trim with an ellipsis.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = col
        };
        return DeskShell("Payment log", "Each payment, newest first. Tap one to open the invoice.", tools, DeskCard(scroll));
    }

    Control ReportsDesk(JsonElement data)
    {
        var wrap = new WrapPanel();
        foreach (var r in DeskRecs(data))
        {
            // The record's "name" is both the card label and the key passed to OpenReport.
            var snap = JsonFields.S(r, "name");
            var card = new Button
            {
                Width = 180, Height = 84, Margin = new Thickness(0, 0, 8, 8),
                Background = Brushes.White, BorderBrush = BrushOf("#1E293B"),
                BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = snap, FontWeight = FontWeight.Bold, FontSize = 14,
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center
                }
            };
            card.Click += async (_, __) => await OpenReport(snap);
            wrap.Children.Add(card);
        }
        // Each KPI reads as its label and value, such as "Sales 10", and the entries are joined
        // with four spaces to form the desk's subtitle. No tool row is passed.
        var sum = string.Join("    ", JsonFields.List(data, "kpis").Select(k => JsonFields.S(k, "label") + " " + JsonFields.S(k, "value")));
        return DeskShell("Reports", sum, null, new ScrollViewer { Content = wrap });
    }
}
