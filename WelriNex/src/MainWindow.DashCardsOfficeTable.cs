using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---- Book scheduling / request cards ----

    private Control BookCard(string title, int icon, string color,
        System.Collections.Generic.List<JsonElement> rows, string screen, bool approved)
    {
        var head = HeaderButton(title, null, icon, color, screen);
        var stack = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
        if (rows.Count == 0)
        {
            stack.Children.Add(Empty(approved ? "No approved bookings yet" : "No pending requests"));
        }
        foreach (var row in rows)
        {
            // Clone detaches the element from its parent JsonDocument, so the click lambdas below
            // can still read it after that document is disposed.
            var snap = row.Clone();
            var name = JsonFields.S(snap, "name");
            // Empty parts are dropped before joining, so no leading, trailing or doubled
            // separators appear.
            var meta = string.Join("  ·  ",
                new[] { JsonFields.S(snap, "service"), JsonFields.S(snap, "when"), Phone(JsonFields.S(snap, "phone")) }.Where(s => s.Length > 0));

            var bar = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            Control bookingRow;
            if (!approved)
            {
                void AddLink(string label, Func<Task> go) => bar.Children.Add(DashLink(label, go));
                AddLink("Approve", () => DecideBooking(snap, approve: true));
                AddLink("Decline", () => DecideBooking(snap, approve: false));
                AddLink("Email", () => MailBooking(snap));
                AddLink("Call", () => Task.Run(() => DialPhone(JsonFields.S(snap, "phone"), name)));
                AddLink("Assessment", () => Task.Run(() => OpenBookingVisit(snap, assess: true)));
            }
            else
            {
                var appt = JsonFields.I(snap, "appointment_id");
                var cid = JsonFields.S(snap, "client_id");
                // The Appointment link is added only for a positive appointment id.
                if (appt > 0)
                {
                    bar.Children.Add(DashLink("Appointment", () => Task.Run(() =>
                        OpenEditorSafe($"{Base}/?api=appointments&id={appt}"))));
                }
                // client_id is read as a string; a non-numeric, zero or negative value gives no
                // Customer link.
                if (int.TryParse(cid, out var c) && c > 0)
                {
                    bar.Children.Add(DashLink("Customer", () => Task.Run(() =>
                        OpenCustomerRecordSafe(c))));
                }
                var senderEmail = JsonFields.S(snap, "email");
                if (senderEmail.Length > 0)
                {
                    bar.Children.Add(DashLink("Email", () => MailBooking(snap)));
                }
                var senderPhone = new string(JsonFields.S(snap, "phone").Where(char.IsDigit).ToArray());
                // The Call link appears only when the phone has at least 7 digits, matching the
                // threshold DialPhone uses.
                if (senderPhone.Length >= 7)
                {
                    bar.Children.Add(DashLink("Call", () => Task.Run(() => DialPhone(JsonFields.S(snap, "phone"), name))));
                }
            }
            // Approved cards always show "Approved"; pending cards show whatever status the server
            // sent.
            var tag = approved ? "Approved" : JsonFields.S(snap, "status");
            bookingRow = InvoiceRow(name, meta, tag, "",
                approved ? "#047857" : "#0369A1", bar);
            stack.Children.Add(bookingRow);
        }
        var container = new StackPanel();
        container.Children.Add(head);
        container.Children.Add(stack);
        return Card(container, approved ? "#ECFDF5" : "#FFFFFF");
    }

    /// <summary>Brand-blue text link for a card's action row.</summary>
    private Button DashLink(string label, Func<Task> go)
    {
        var btn = new Button
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#1D4ED8"),
            },
            Classes = { "link" },
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#1D4ED8"),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(0, 1, 10, 0),
            MinHeight = 0,
            MinWidth = 0,
            Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The click awaits the action, so the link stays live and can be clicked again while a
        // task is still running.
        btn.Click += async (_, _) => await go();
        return btn;
    }

    private Task MailBooking(JsonElement snap)
    {
        var email = JsonFields.S(snap, "email");
        var name = JsonFields.S(snap, "name");
        var first = JsonFields.S(snap, "first");
        // The greeting falls back to the full name when the request has no first name.
        if (first.Length == 0) first = name;
        // With no email the user gets a toast and no compose window opens.
        if (email.Length == 0)
        {
            Toast("No email on this request.");
            return Task.CompletedTask;
        }
        OpenCompose(email,
            $"Your booking with {_companyName}",
            $"Hi {first},\n\n", 0);
        return Task.CompletedTask;
    }

    private void DialPhone(string phone, string name)
    {
        var d = new string(phone.Where(char.IsDigit).ToArray());
        // An 11-digit number with a leading 1 loses the country code, so "+1 (555) 123-4567"
        // becomes "15551234567" and then "5551234567".
        if (d.Length == 11 && d[0] == '1') d = d[1..];
        // Fewer than 7 digits counts as no phone at all; BookCard uses the same 7-digit threshold
        // when deciding whether to show a Call link.
        if (d.Length < 7)
        {
            Toast("No phone on this request.");
            return;
        }
        try { OpenBrowser($"tel:{d}"); }
        catch { Toast($"Windows could not open a dialer for {(name.Length > 0 ? name : phone)}"); }
    }

    private async Task DecideBooking(JsonElement snap, bool approve)
    {
        var id = JsonFields.I(snap, "id");
        var res = await ApiJson(approve ? "book_approve" : "book_decline", "POST",
            new System.Collections.Generic.Dictionary<string, object?> { ["id"] = id });
        // A non-empty "error" field in the response takes priority over the success message.
        Toast(JsonFields.S(res, "error").Length > 0 ? JsonFields.S(res, "error") : (approve ? "Request approved." : "Request declined."));
        // The screen is reloaded only on success, so after a failure the card stays in place and
        // can be tried again.
        if (JsonFields.S(res, "error").Length == 0) await ShowScreen("book");
    }

    private void OpenBookingVisit(JsonElement snap, bool assess)
    {
        var date = JsonFields.S(snap, "date");
        // An unparseable request date falls back to _today, and to the local date in yyyy-MM-dd
        // format when _today is empty.
        if (!DateTime.TryParse(date, out _)) date = _today.Length > 0 ? _today.Length > 0 ? _today : DateTime.Today.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd");
        var start = JsonFields.S(snap, "time");
        if (start.Length == 0) start = "9:00 AM";
        var end = "11:00 AM";
        // The end time is two hours after the parsed start, so "1:30 PM" gives "3:30 PM". If the
        // start can't be parsed, the end stays 11:00 AM, two hours after the 9:00 AM default.
        if (DateTime.TryParse(start, out var st)) end = st.AddHours(2).ToString("h:mm tt");
        var service = JsonFields.S(snap, "service");
        // The editor gets an item built from the request with id 0, not a record loaded from the
        // server.
        var item = JsonSerializer.SerializeToElement(new System.Collections.Generic.Dictionary<string, object?>
        {
            ["id"] = 0,
            ["client_id"] = JsonFields.S(snap, "client_id"),
            ["name"] = JsonFields.S(snap, "name"),
            ["first"] = JsonFields.S(snap, "first"),
            ["last"] = JsonFields.S(snap, "last"),
            ["phone"] = JsonFields.S(snap, "phone"),
            ["email"] = JsonFields.S(snap, "email"),
            ["address"] = JsonFields.S(snap, "address"),
            ["city"] = JsonFields.S(snap, "city"),
            ["state"] = JsonFields.S(snap, "state"),
            ["zip"] = JsonFields.S(snap, "zip"),
            ["service"] = assess ? "Assessment" : (service.Length > 0 ? service : "Cleaning"),
            ["notes"] = JsonFields.S(snap, "notes"),
            ["price"] = JsonFields.D(snap, "price"),
            ["assessment"] = assess,
            ["status"] = "Scheduled",
        });
        OpenEditor(item, date, start, end);
    }

    // The typed answer, or null when the prompt is dismissed (ClAskText, MainWindow.CustomerMediaDocs.cs).
    private Task<string> ConfirmVoid(string title, string message) => ClAskText(title, message + " Type void to confirm.", "");

    // These two run on a pool thread (Task.Run): the browser start needs no UI thread, while the
    // record and any failure notice are posted to it.
    private void OpenEditorSafe(string url)
    {
        try { OpenBrowser(url); }
        catch (Exception ex) { Avalonia.Threading.Dispatcher.UIThread.Post(() => Toast(ex.Message, true)); }
    }

    private void OpenCustomerRecordSafe(int id) => Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = Guard(() => OpenClientEditor(id, "")));

    private async Task VoidDashInvoice(int id, string name, string number)
    {
        var label = number.Length > 0 ? number : $"#{id}";
        var typed = await ConfirmVoid(
            "Void that sent invoice?",
            $"{label} went to {name} and has already been sent. Voiding removes it from your books for good and cannot be undone.");
        // A null result means the dialog was dismissed, so the method returns with no message and
        // no API call.
        if (typed is not { } entered) return;
        // Only "void" in any letter case goes on; any other text aborts before the invoice is
        // touched.
        if (!entered.Equals("void", StringComparison.OrdinalIgnoreCase))
        {
            Toast("That did not match. Type void to confirm.", true);
            return;
        }
        var res = await ApiJson("invoice_void", "POST", new() { ["id"] = id });
        if (JsonFields.S(res, "error").Length > 0) Toast(JsonFields.S(res, "error"), true); else Toast($"{label} voided.");
        // Invoices are reloaded after both success and error, so the list shows the server's
        // current state.
        await ShowScreen("invoices");
    }

    private async Task PrintDashInvoice(int id, string number)
    {
        const string printPath = "/api/index.php?api=invoice_print";
        // The temp file is named by invoice number, or by id when there is no number, so printing
        // the same invoice again overwrites the earlier file.
        var target = Path.Combine(Path.GetTempPath(), $"invoice-{(number.Length > 0 ? number : id.ToString())}.pdf");
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Base + printPath + "&id=" + id);
            if (Token.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + Token);
            // With ResponseHeadersRead the status is checked before the body is downloaded, so a
            // failed response is rejected without reading its content.
            using var res = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) { Toast("Could not load the invoice.", true); return; }
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // An empty body is treated as a failure, so no zero-byte PDF is written or printed.
            if (bytes.Length == 0) { Toast("No invoice was returned.", true); return; }
            File.WriteAllBytes(target, bytes);
        }
        catch (Exception ex)
        {
            Toast("Could not load the invoice: " + ex.Message, true);
            return;
        }
        // Process start runs on the thread pool so launching the shell or opener does not block
        // the UI thread.
        var sent = await Task.Run(() =>
        {
            if (OperatingSystem.IsWindows())
            {
                // On Windows the "print" verb goes through the shell file association for PDFs.
                var pi = new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true, Verb = "print" };
                try { System.Diagnostics.Process.Start(pi); return true; }
                catch { return false; }
            }
            try
            {
                using var p = System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open",
                        ArgumentList = { target },
                        UseShellExecute = false,
                    });
                // True only means a process was started; it does not confirm that anything was
                // printed.
                return p != null;
            }
            catch { return false; }
        });
        Toast(sent ? "Print sent." : "Could not print.");
    }

    // ---- Reusable cards ----

    /// <summary>
    /// Section header button that opens the matching screen.
    /// </summary>
    private Control HeaderButton(string title, string? pill, int icon, string color, string screen)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(new TextBlock
        {
            Text = Ico(icon),
            FontFamily = IconFont,
            FontSize = 13,
            Foreground = BrushOf(color),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Foreground = BrushOf("#1E1B4B"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The pill is drawn only for non-empty text; BookCard passes null, so its headers never
        // show one.
        if (!string.IsNullOrEmpty(pill))
        {
            row.Children.Add(new Border
            {
                Background = BrushOf("#FEF3C7"),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 1),
                Child = new TextBlock
                {
                    Text = pill,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#92400E"),
                },
            });
        }
        var btn = new Button
        {
            Classes = { "flat" },
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = row,
            Foreground = BrushOf("#111827"),
        };
        btn.Click += async (_, _) => await ShowScreen(screen);
        return btn;
    }

    private static Border InvoiceRow(
        string name,
        string sub,
        string right,
        string under,
        string rightColor,
        Avalonia.Controls.Control? links = null)
    {
        // The right column sizes to its content and the left takes the remaining width, where long
        // text is trimmed with an ellipsis.
        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        var left = new StackPanel
        {
            Spacing = 0,
            Children =
            {
                new TextBlock
                {
                    Text = name,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    Foreground = BrushOf("#1F2937"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                },
                new TextBlock
                {
                    Text = sub,
                    FontSize = 10,
                    Foreground = BrushOf("#6B7280"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                },
            },
        };
        body.Children.Add(left);
        var rightBlock = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new TextBlock
                {
                    Text = right,
                    FontWeight = FontWeight.Bold,
                    FontSize = 12,
                    Foreground = BrushOf(rightColor),
                    HorizontalAlignment = HorizontalAlignment.Right,
                },
            },
        };
        // The grey line under the right-hand value is added only when text is given.
        if (under.Length > 0)
        {
            rightBlock.Children.Add(new TextBlock
            {
                Text = under,
                FontSize = 10,
                Foreground = BrushOf("#9CA3AF"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
        }
        Grid.SetColumn(rightBlock, 1);
        body.Children.Add(rightBlock);
        Avalonia.Controls.Control container = body;
        // The action links go under the row only when supplied; otherwise the grid alone is the
        // border's child.
        if (links != null)
        {
            var both = new StackPanel { Spacing = 0 };
            both.Children.Add(body);
            both.Children.Add(links);
            container = both;
        }
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#1E293B"),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(6, 5),
            CornerRadius = new CornerRadius(8),
            Child = container,
        };
        return card;
    }

    private static TextBlock Empty(string t) => new()
    {
        Text = t,
        FontSize = 12,
        Foreground = BrushOf("#9CA3AF"),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 16),
    };

    private static Border Card(Control child, string bg = "#FFFFFF")
    {
        var card = new Border
        {
            Background = BrushOf(bg),
            BorderBrush = BrushOf("#4C1D95"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            BoxShadow = BoxShadows.Parse("0 10 22 0 #1A1E1B4B"),
            Child = child,
        };
        return card;
    }

    private static string Shift(string ymd, int days)
    {
        // An unparseable input counts from today, so Shift never throws; month and year rollover
        // comes from AddDays.
        if (!DateTime.TryParse(ymd, out var d)) d = DateTime.Today;
        return d.AddDays(days).ToString("yyyy-MM-dd");
    }

    private static string Pretty(string ymd)
    {
        // Text that can't be parsed is returned unchanged rather than reformatted.
        if (!DateTime.TryParse(ymd, out var d)) return ymd;
        return d.ToString("MMM d, yyyy");
    }

    private StackPanel Lines(params (string, string)[] pairs)
    {
        var stack = new StackPanel { Spacing = 2 };
        foreach (var (k, v) in pairs)
        {
            // A blank value skips its label too, so no heading is left without a value.
            if (string.IsNullOrWhiteSpace(v)) continue;
            stack.Children.Add(new TextBlock { Text = k, FontSize = 10, Foreground = BrushOf("#6B7280") });
            stack.Children.Add(new TextBlock
            {
                Text = v,
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });
        }
        return stack;
    }

    private async Task ShowScreen(string name)
    {
        // The board's search and archived view ride on the screen call (RunNav sends them); the
        // estimates desk (estimate op=list, the editor) and the quality board (quality_board) are RunNav's too.
        if (name is "sales" or "estimates" or "quality") { await RunNav(name); return; }
        // The checklist library board loads its own templates (checklist op=list).
        if (name == "checklists") { await RenderChecklistBoard(); return; }
        var data = await ApiJson(name, "GET");
        RenderScreen(data);
    }

    // The server these cards open pages on, its token and its client (MvApi's, at the WELRINEX_API base).
    private static string Base => Api.BaseUrl;
    private static string BaseUrl => Api.BaseUrl;
    private string Token => _api.Token;
    private HttpClient Client => _api.Http;

    // The old api/index.php?api=NAME calls. A job that a desktop_api action does goes there (a plain
    // screen name is a screen load); the rest keep their route on the same host. A refusal comes back
    // as {"error": message}, the shape these callers read.
    private async Task<JsonElement> ApiJson(string name, string method = "GET", System.Collections.Generic.Dictionary<string, object?>? body = null)
    {
        var keys = body == null ? new System.Collections.Generic.Dictionary<string, object?>() : new(body);
        try
        {
            switch (name)
            {
                case "book_approve" or "book_decline":
                    keys["op"] = name == "book_approve" ? "approve" : "decline";
                    return await _api.Call("booking_decide", keys);
                case "invoice_void":
                    return await _api.Call("invoice_void", keys);
                case "list-staff":
                    keys["op"] = "list";
                    return await _api.Call("staff", keys);
                case "save-staff":
                    return await _api.Call("staff_save", keys);
            }
            if (method == "GET" && name.All(char.IsLetter) && name is not ("services" or "areas" or "terms"))
                return await _api.Call("screen", new() { ["screen"] = name });
            return method == "GET" ? await _api.GetApp("api/index.php?api=" + name) : await _api.PostApp("api/index.php?api=" + name, keys);
        }
        catch (MvAuthException e) { return JsonSerializer.SerializeToElement(new { error = e.Message }); }
    }

    private Task<JsonElement> ApiJson(string name, System.Text.Json.Nodes.JsonObject body) => ApiJson(name, "POST", MvApi.Keys(body));

    private void RenderScreen(JsonElement data)
    {
        // With no host panel there is nowhere to render, so the data is discarded.
        if (_host == null) return;
        var screen = JsonFields.S(data, "screen");
        if (screen == "sales") { RenderSales(data); return; }
        if (screen == "clients") { RenderClientsBoard(); return; }
        if (screen == "dispatch") { _ = RenderDispatch(); return; }
        // The calendar loads its own week (appt_week); 0 asks for a fresh read.
        if (screen == "appointments") { _ = RenderAppointments(0); return; }
        // Collections and gift cards load their own boards (collections list, gift list).
        if (screen == "collections") { _ = RenderCollectionsAsync(); return; }
        if (screen == "giftcards") { _ = RenderGiftDesk(); return; }
        // The staff board and the assigned roster load their own list (staff op=list), the books their tab (books).
        if (screen is "staff" or "assigned" or "books") { _ = RunNav(screen); return; }
        // The More menu's Weekly Budget is accounting with the "budget" banner (budget_doc).
        if (screen == "accounting" && _banner == "budget") { _ = ShowWeeklyBudget(); return; }
        // MoreScreen is checked before the literal "more", so any screen it accepts goes to
        // RenderMoreDesk. Unknown names end up in RenderOffice.
        if (MoreScreen(screen)) { RenderMoreDesk(data); return; }
        if (screen == "more") { RenderMore(); return; }
        RenderOffice(data);
    }

    private static bool ReadBool(JsonElement e, string name) => JsonFields.B(e, name);

    private Control Table(string screen, List<string> cols, List<string[]> rows)
    {
        var stack = new StackPanel { Spacing = 0 };
        if (cols.Count > 0) stack.Children.Add(TableHeader(cols));
        // The header is still shown above the empty-state message when there are no rows.
        if (rows.Count == 0)
        {
            stack.Children.Add(Empty("Nothing to show."));
            return stack;
        }
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            var grid = new Grid
            {
                ColumnDefinitions = Star(Math.Max(cols.Count, row.Length)),
                Margin = new Thickness(0),
            };
            // Same width as the grid's columns, so every column gets a cell, even an empty one.
            var n = Math.Max(cols.Count, row.Length);
            for (var c = 0; c < n; c++)
            {
                var cell = new TextBlock
                {
                    Text = c < row.Length ? row[c] : "",
                    FontSize = 12,
                    Foreground = BrushOf("#111827"),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0),
                };
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            // Even rows are white and odd rows light grey, giving alternating stripes.
            var bg = i % 2 == 0 ? (IBrush?)Brushes.White : BrushOf("#F8FAFC");
            var rec = new Border
            {
                Background = bg,
                Padding = new Thickness(0, 7),
                Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand),
                Child = grid,
            };
            // Each click handler captures its own row and screen, so a click opens the row that
            // was clicked.
            var snap = row;
            var scr = screen;
            rec.PointerPressed += async (_, _) => await OpenRow(scr, cols, snap);
            stack.Children.Add(rec);
        }
        return stack;
    }

    /// <summary>Open a record in its editor; fall back to the browser.</summary>
    private async Task OpenRow(string screen, List<string> cols, string[] row)
    {
        // Some screens share a table ("audit" and "stafflogs" both map to stafflogs). Unmapped
        // screens open the web page for the screen name.
        string? table = screen switch
        {
            "customers" => "clients",
            "apprequests" => "bookingdrafts",
            "invoices" => "invoices",
            "appointments" => "appointments",
            "estimates" => "estimates",
            "wow" => "wowblasts",
            "gianttasks" => "taskers",
            "areas" => "areas",
            "products" => "products",
            "leadsources" => "leadsources",
            "services" => "services",
            "taxes" => "taxrates",
            "roles" => "roles",
            "terms" => "paymentterms",
            "surveys" => "surveys",
            "views" => "savedviews",
            "stafflogs" => "stafflogs",
            "staff" => "users",
            "audit" => "stafflogs",
            "company" => "settings",
            _ => null,
        };
        if (table == null)
        {
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/" + screen));
            return;
        }

        // For customers the first column must be an integer client id; it opens the customer
        // record directly without a fetch.
        if (table == "clients" && row.Length > 0 && int.TryParse(row[0], out var cid))
        {
            await Task.Run(() => OpenCustomerRecordSafe(cid));
            return;
        }

        if (table == "taskers" && row.Length > 0 && int.TryParse(row[0], out var tid))
        {
            var item = await ApiJson($"tasker_get&id={tid}");
            // A truthy "error" or a non-object reply falls back to the browser page for that
            // tasker.
            if (JsonFields.B(item, "error") || JsonFields.O(item) != JsonValueKind.Object)
                await Task.Run(() => OpenEditorSafe(BaseUrl + "/operations/taskers.php#t" + tid));
            else
                OpenEditor(item, JsonFields.S(item, "date"));
            return;
        }

        // Services are matched by name: the first cell is compared to each entry's "service"
        // field, and the first match wins.
        if (table == "services" && row.Length > 0)
        {
            var sid = row[0];
            var list = await ApiJson("services", "GET");
            if (JsonFields.O(list, "services") is { } svs && svs.ValueKind == JsonValueKind.Array)
                foreach (var s in svs.EnumerateArray())
                    if (JsonFields.S(s, "service") == sid) { OpenEditor(s); return; }
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/services"));
            return;
        }

        // Areas are matched by the zip in the first cell; with no match the areas web page opens.
        if (table == "areas" && row.Length > 0)
        {
            var zip = row[0];
            var list = await ApiJson("areas", "GET");
            if (JsonFields.O(list, "areas") is { } ars && ars.ValueKind == JsonValueKind.Array)
                foreach (var a in ars.EnumerateArray())
                    if (JsonFields.S(a, "zip") == zip) { OpenEditor(a); return; }
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/areas"));
            return;
        }

        // Payment terms need an integer id in the first cell; it is compared against each term's
        // "id".
        if (table == "paymentterms" && row.Length > 0 && int.TryParse(row[0], out var tmId))
        {
            var list = await ApiJson("terms", "GET");
            if (JsonFields.O(list, "terms") is { } tms && tms.ValueKind == JsonValueKind.Array)
                foreach (var t in tms.EnumerateArray())
                    if (JsonFields.I(t, "id") == tmId) { OpenEditor(t); return; }
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/admin/invoice_terms.php"));
            return;
        }

        if (table == "surveys" && row.Length > 0 && int.TryParse(row[0], out var svId))
        {
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/service_survey/results?id=" + svId));
            return;
        }

        // The remaining tables need an integer id in the first column; without one the screen's
        // web page opens.
        if (row.Length == 0 || !int.TryParse(row[0], out var id))
        {
            await Task.Run(() => OpenEditorSafe(BaseUrl + "/" + screen));
            return;
        }

        var record = await ApiJson($"get&table={table}&id={id}");
        // A truthy "error" or a non-object reply opens the record on the web instead of in the
        // desktop editor.
        if (JsonFields.B(record, "error") || JsonFields.O(record) != JsonValueKind.Object)
            await Task.Run(() => OpenEditorSafe($"{BaseUrl}/?api={table + "&id=" + id}"));
        else
            OpenEditor(record);
    }

    private static ColumnDefinitions Star(int n)
    {
        var def = new ColumnDefinitions();
        // At least one star column is created, even when n is zero.
        for (var i = 0; i < Math.Max(1, n); i++) def.Add(new ColumnDefinition(GridLength.Star));
        return def;
    }

    private static Border TableHeader(List<string> cols)
    {
        var grid = new Grid
        {
            ColumnDefinitions = Star(cols.Count),
            Background = BrushOf("#F1F5F9"),
        };
        for (var i = 0; i < cols.Count; i++)
        {
            var h = new TextBlock
            {
                Text = cols[i].ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#475569"),
                Margin = new Thickness(8, 6),
            };
            Grid.SetColumn(h, i);
            grid.Children.Add(h);
        }
        return new Border { Child = grid, CornerRadius = new CornerRadius(6, 6, 0, 0) };
    }

    private void RenderSysmon()
    {
        if (_host == null) return;
        Mark("sysmon");
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = "System monitor", FontSize = 22, FontWeight = FontWeight.Bold });
        stack.Children.Add(new TextBlock
        {
            Text = "Host metrics stay on the web System mon page. This desktop app only talks to the staff JSON API and does not open a shell or read the VPS.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 13,
            Foreground = BrushOf("#374151"),
        });
        var back = new Button
        {
            Classes = { "solid" },
            Content = "Back to dashboard",
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        back.Click += async (_, _) => await ShowScreen("dashboard");
        stack.Children.Add(back);
        // Clearing first makes this card the only content in the host.
        _host.Children.Clear();
        _host.Children.Add(Card(stack));
    }
}
