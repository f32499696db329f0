/*
 * Builds the main window's help-desk, website-extras, sales-menu and job-billing screens from JSON
 * payloads that DeskServer fetches through the shared MvApi. Each DeskServer call yields a
 * JsonElement that the UI reads through JsonFields, and it checks a boolean "ok" before going on,
 * so a refusal becomes a message instead of an exception. Two pairs of back fields (invoice and
 * work order) record where the desk was when a document was opened, and the matching Close method
 * reads them to return there. The _bill fields are set by AimInvoice or AimWorkOrder and read and
 * reset once by RenderInvoiceDesk, which hands the payload to PaintInvoice. OpenBillFlow makes
 * sure a job has a client and an invoice before passing the invoice id to its callback.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.InteropServices;


namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// A new DeskServer is built on each call, but every instance wraps the same _api, so it holds
    /// no state of its own between calls.
    /// </summary>
    private DeskServer S() => new(_api);

    /// <summary>
    /// The help desk's, sales menu's and job billing's server calls. Jobs that a desktop_api action
    /// does go there (helpdesk thread/reply, client_quick, invoice_save, appointment_update,
    /// invoice_open); the rest keep their own routes on the app host. A refusal comes back as
    /// {"ok": false, "error": ...}, which is what these callers read.
    /// </summary>
    private sealed class DeskServer(MvApi api)
    {
        /// <summary>
        /// Only MvAuthException becomes an {"ok": false, "error": message} element; any other
        /// exception from the call still reaches the awaiting caller.
        /// </summary>
        async Task<JsonElement> Try(Func<Task<JsonElement>> call)
        {
            try { return await call(); }
            catch (MvAuthException ex) { return JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }); }
        }

        /// <summary>
        /// Action calls go through api.Call with the given key dictionary, and their auth refusals
        /// are turned into result elements by Try.
        /// </summary>
        Task<JsonElement> Act(string action, Dictionary<string, object?> keys) => Try(() => api.Call(action, keys));
        /// <summary>
        /// A route with no keys is posted with an empty dictionary, not null.
        /// </summary>
        Task<JsonElement> Route(string route, Dictionary<string, object?>? keys = null) => Try(() => api.PostApp(route, keys ?? new()));

        public Task<JsonElement> TicketThread(int id) => Act("helpdesk", new() { ["op"] = "thread", ["id"] = id });
        public Task<JsonElement> TicketReply(int id, string text) => Act("helpdesk", new() { ["op"] = "reply", ["ticket_id"] = id, ["message"] = text });
        public Task<JsonElement> WebsiteExtras() => Route("website_extras");
        public Task<JsonElement> Pipeline() => Route("pipeline");
        public Task<JsonElement> Quotes() => Route("quotes");
        public Task<JsonElement> Competitors() => Route("competitors");
        public Task<JsonElement> JobsUi() => Route("jobs_ui");
        public Task<JsonElement> JobBillingInit(int apptId, string price) => Route("job_billing_init", new() { ["appointment_id"] = apptId, ["price"] = price });

        /// <summary>
        /// Splits the typed name at its first space only. For example, "Ana Maria Lopez" gives
        /// first "Ana" and last "Maria Lopez", "Cher" gives last "", and an empty or blank name
        /// gives first "".
        /// </summary>
        public Task<JsonElement> CreateJobClient(int apptId, string name, string email, string phone)
        {
            var parts = name.Trim().Split(' ', 2);
            return Act("client_quick", new() { ["appointment_id"] = apptId, ["first_name"] = parts[0], ["last_name"] = parts.Length > 1 ? parts[1] : "", ["email"] = email, ["phone"] = phone });
        }

        /// <summary>
        /// Builds a one-line invoice with quantity 1. The amount string is passed through unparsed
        /// as the unit price, so the server decides whether it is a valid number.
        /// </summary>
        public Task<JsonElement> CreateJobInvoice(string clientId, string description, string amount, string status) => Act("invoice_save", new()
        {
            ["client_id"] = clientId, ["status"] = status,
            ["items"] = new[] { new Dictionary<string, object?> { ["description"] = description, ["quantity"] = 1, ["unit_price"] = amount } },
        });

        /// <summary>
        /// The anonymous object's properties become the action keys through MvApi.Keys.
        /// </summary>
        public Task<JsonElement> UpdateAppt(object fields) => Act("appointment_update", MvApi.Keys(fields));
        /// <summary>
        /// A workOrderId is sent only from RenderInvoiceDesk when no invoice id is aimed; id 0 with
        /// work order 0 asks for no particular invoice.
        /// </summary>
        public Task<JsonElement> InvoiceUi(int id, int workOrderId = 0) => Act("invoice_open", new() { ["id"] = id, ["work_order_id"] = workOrderId });
    }

    /// <summary>
    /// Draws one button per ticket in a scrolling window. Clicking a button fetches that ticket's
    /// thread and opens it with this list window as its parent to close.
    /// </summary>
    private void OpenTickets(JsonElement list)
    {
        var win = DeskWindow("My tickets", 560, 640);
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 8 };
        var tickets = JsonFields.List(list, "tickets");

        // The window is still shown when the list is empty, with only this line in it.
        if (tickets.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "You have not opened a ticket yet." });
        }

        foreach (var ticket in tickets)
        {
            // Cloned so that the click handler can still read the element after the loop has moved
            // on.
            var snap = ticket.Clone();
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                BorderBrush = BrushOf("#334155"), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(8, 6),
            };
            row.Content = new TextBlock
            {
                Text = JsonFields.S(snap, "ticket_number") + "  ·  " + JsonFields.S(snap, "subject")
                + "\n" + JsonFields.S(snap, "status"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
            row.Click += async (_, _) =>
            {
                // The ticket id is read from the snapshot when the button is clicked, and a
                // missing id gives whatever JsonFields.I returns for absent keys.
                var data = await S().TicketThread(JsonFields.I(snap, "id"));
                OpenTicketThread(data, win);
            };
            panel.Children.Add(row);
        }

        win.Content = new ScrollViewer { Content = panel };
        Pop(win);
    }

    /// <summary>
    /// Shows one ticket's messages oldest-to-newest as the payload orders them, plus a reply box. A
    /// missing "ticket" object gives a default element, so the title, status and id fall back to
    /// JsonFields' empty values.
    /// </summary>
    private void OpenTicketThread(JsonElement data, Window listWin)
    {
        var ticket = data.TryGetProperty("ticket", out var tick) ? tick : new JsonElement();
        var win = DeskWindow(JsonFields.S(ticket, "number") + " " + JsonFields.S(ticket, "subject"), 560, 640);
        var stack = new StackPanel { Spacing = 8 };

        foreach (var msg in JsonFields.List(data, "messages"))
        {
            stack.Children.Add(new TextBlock { Text = JsonFields.S(msg, "sender_name") + "  ·  " + JsonFields.S(msg, "created_at"), FontSize = 11, Foreground = BrushOf("#64748B") });
            stack.Children.Add(new TextBlock { Text = JsonFields.S(msg, "message"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        }

        var reply = new TextBox { AcceptsReturn = true, MinHeight = 70, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Watermark = "Reply" };
        var note = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Blank or whitespace-only replies are refused before any server call. On a refusal the
        // server's error or the generic JobErr text goes into the note below the button.
        var send = DeskBtn("Reply", "#6D28D9", async () =>
        {
            var text = reply.Text ?? "";

            if (text.Trim().Length == 0)
            {
                note.Text = "Write a reply first.";
                return;
            }

            var r = await S().TicketReply(JsonFields.I(ticket, "id"), text);

            if (!JsonFields.B(r, "ok"))
            {
                note.Text = JobErr(r);
                return;
            }

            // After a successful reply the parent window is closed and the thread is refetched.
            // The current thread window becomes the parent of the fresh one, so the next reply
            // closes this window in turn.
            listWin.Close();
            var fresh = await S().TicketThread(JsonFields.I(ticket, "id"));
            OpenTicketThread(fresh, win);
        });

        win.Content = new ScrollViewer { Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = JsonFields.S(ticket, "status"), FontWeight = FontWeight.Bold },
                stack, reply, send, note,
            },
        }};

        Pop(win);
    }

    /// <summary>
    /// Each section appears only when its key holds the expected JSON kind. Empty arrays add no
    /// heading.
    /// </summary>
    // The reason a job call gave for saying no.
    private static string JobErr(JsonElement r)
    {
        // An empty or missing "error" falls back to the generic sentence, so the caller always has
        // something to show.
        var e = JsonFields.S(r, "error");
        return e.Length > 0 ? e : "The server did not accept this.";
    }

    // A client-portal link as the website shows it; it opens that portal page in the browser.
    private Button NavButton(string label, string key, string path, string color)
    {
        // The path's leading slashes are trimmed before it is appended to MvApi.Base, so
        // "/client-portal/tickets" becomes Base followed by "client-portal/tickets".
        var b = DeskBtn(label, color, () => { OpenBrowser(MvApi.Base + path.TrimStart('/')); return Task.CompletedTask; });
        // The key is kept in Tag, and label, path and colour are not stored on the button.
        b.Tag = key;
        return b;
    }

    /// <summary>
    /// Appends the hero, services and branches sections to the given panel in that order.
    /// </summary>
    private async Task LoadWebsiteExtras(StackPanel host)
    {
        // An exception from the fetch or from reading the payload is caught and dropped: sections
        // already added stay, and the rest are skipped without any message.
        try
        {
            var p = await S().WebsiteExtras();

            // The hero's two portal buttons appear only with the hero object; without it no portal
            // links are drawn.
            if (p.TryGetProperty("hero", out var hero) && hero.ValueKind == JsonValueKind.Object)
            {
                host.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(hero, "title"),
                    FontSize = 18,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
                host.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(hero, "body"),
                    Foreground = BrushOf("#475569"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 4, 0, 0),
                });

                var actions = new WrapPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
                actions.Children.Add(NavButton("Manage my ticket", "tickets", "/client-portal/tickets", "#6D28D9"));
                actions.Children.Add(NavButton("My account", "account", "/client-portal", "#3730A3"));
                host.Children.Add(actions);
            }

            // Each service card has a fixed width of 220, and the WrapPanel flows them into as
            // many columns as the host's width allows.
            if (p.TryGetProperty("services", out var services) && services.ValueKind == JsonValueKind.Array && services.GetArrayLength() > 0)
            {
                host.Children.Add(new TextBlock { Text = "Core Care Services", FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 12, 0, 0) });

                var grid = new WrapPanel();

                foreach (var service in services.EnumerateArray())
                {
                    grid.Children.Add(new Border
                    {
                        Background = Brushes.White,
                        BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Avalonia.Thickness(1),
                        CornerRadius = new Avalonia.CornerRadius(8),
                        Padding = new Avalonia.Thickness(10),
                        Margin = new Avalonia.Thickness(0, 0, 8, 0),
                        Width = 220,
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Text = JsonFields.S(service, "name"), FontWeight = FontWeight.Bold, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                                new TextBlock { Text = JsonFields.S(service, "price"), Foreground = BrushOf("#2E1065"), FontSize = 13 },
                                new TextBlock { Text = JsonFields.S(service, "description"), Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 11, Margin = new Avalonia.Thickness(0, 4, 0, 0) },
                            },
                        },
                    });
                }

                host.Children.Add(grid);
            }

            // Each branch adds three separate lines directly to the host: name and phone, then
            // address, then hours.
            if (p.TryGetProperty("branches", out var branches) && branches.ValueKind == JsonValueKind.Array && branches.GetArrayLength() > 0)
            {
                host.Children.Add(new TextBlock { Text = "Branches and Hours", FontSize = 15, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 12, 0, 0) });

                foreach (var branch in branches.EnumerateArray())
                {
                    host.Children.Add(new TextBlock
                    {
                        Text = "• " + JsonFields.S(branch, "name") + " · " + JsonFields.S(branch, "phone"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    });
                    host.Children.Add(new TextBlock
                    {
                        Text = JsonFields.S(branch, "address"),
                        Foreground = BrushOf("#64748B"),
                        FontSize = 11,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    });
                    host.Children.Add(new TextBlock
                    {
                        Text = JsonFields.S(branch, "hours"),
                        FontSize = 11,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    });
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets only title, size, white background and centring on the owner; the caller fills Content
    /// and shows the window through Pop.
    /// </summary>
    private Window DeskWindow(string title, double width, double height)
    {
        var win = new Window { Title = title };
        win.Width = width;
        win.Height = height;
        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        win.Background = Brushes.White;
        return win;
    }

    /// <summary>
    /// Builds a wrapping bar of five sales tiles docked to the top of the given page.
    /// </summary>
    private void SalesQuickActions(JsonElement data, DockPanel page)
    {
        var bar = new WrapPanel { Margin = new Avalonia.Thickness(8, 0, 12, 8) };
        // The tiles and their actions are LeadMenu's (MainWindow.WebsiteOfferCodes.cs, MainWindow.LoginTopBarHandlers.cs), working on
        // the sales screen's own data.
        var menu = new LeadMenu { Window = this, data = data };

        bar.Children.Add(menu.CreateMenuButton("Add Lead", "New pipeline entry", "#6D28D9", menu.OpenNewLeadAction));
        bar.Children.Add(menu.CreateMenuButton("Site Visit", "On-site assessment", "#047857", menu.OpenLeadPickerAction));
        bar.Children.Add(menu.CreateMenuButton("Create Estimate", "Professional quote", "#B45309", menu.ShowFreshEstimate));
        bar.Children.Add(menu.CreateMenuButton("Follow Up", "Needs attention", "#0369A1", menu.ShowFollowUps));
        bar.Children.Add(menu.CreateMenuButton("Competitor Research", "Local market scan", "#3730A3", menu.ShowCompetition));

        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
    }

    // Pick a lead to plan the visit against.
    private void OpenLeadPicker(JsonElement data, bool assess)
    {
        // The assess flag changes only the title here; the rest of its effect is in the row
        // handler.
        var win = DeskWindow(assess ? "Schedule assessment" : "Pick a lead", 420, 520);
        var list = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 6 };
        var any = false;

        // Walks every stage's "leads" array, so one lead row is drawn per lead in board order,
        // labelled with its stage name.
        foreach (var stage in JsonFields.List(data, "pipeline"))
        foreach (var lead in JsonFields.List(stage, "leads"))
        {
            any = true;
            var snap = lead.Clone();

            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(8),
            };
            row.Content = new TextBlock { Text = JsonFields.S(snap, "name") + "  ·  " + JsonFields.S(stage, "stage"), Margin = new Avalonia.Thickness(4) };
            // The assess flag is passed through, so the same picker serves both "Schedule
            // assessment" and a plain lead pick. LeadRowState (MainWindow.LoginTopBarHandlers.cs) closes the picker and
            // starts BeginSchedule for the lead.
            row.Click += new LeadRowState { snap = snap, context = new LeadPickerState { owner = this, win = win, assess = assess } }.HandleClick;
            list.Children.Add(row);
        }

        if (!any)
        {
            list.Children.Add(new TextBlock { Text = "No leads on the board." });
        }

        win.Content = new ScrollViewer { Content = list };
        Pop(win);
    }

    /// <summary>
    /// Lists only leads whose stage name is exactly "Contacted", "Site Visit" or "Quote Sent"; the
    /// match is case-sensitive, and every other stage is skipped.
    /// </summary>
    private void OpenFollowUps(JsonElement data)
    {
        var win = DeskWindow("Follow up", 440, 520);
        var list = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 6 };
        var any = false;

        foreach (var stage in JsonFields.List(data, "pipeline"))
        {
            var name = JsonFields.S(stage, "stage");

            if (name is not ("Contacted" or "Site Visit" or "Quote Sent")) continue;

            foreach (var lead in JsonFields.List(stage, "leads"))
            {
                any = true;
                var snap = lead.Clone();

                var row = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8),
                };
                row.Content = new TextBlock { Text = JsonFields.S(snap, "name") + "  ·  " + name, Margin = new Avalonia.Thickness(4) };
                // The window closes before the lead opens, so only one of the two stays on screen.
                row.Click += (_, _) => { win.Close(); OpenLead(snap); };
                list.Children.Add(row);
            }
        }

        if (!any)
        {
            list.Children.Add(new TextBlock { Text = "Nobody in Contacted, Site Visit, or Quote Sent needs a follow-up." });
        }

        win.Content = new ScrollViewer { Content = list };
        Pop(win);
    }

    // Put the desk back where the appointment lived instead of on the invoice list.
    private void ArmInvoiceBack(string kind, int id = 0, string tab = "")
    {
        // Records what the invoice was opened from. A kind of "client" with an id above zero sends
        // CloseInvoice back to that client's sheet; any other kind returns to the recorded screen.
        _invBackKind = kind;
        _invBackId = id;
        _invBackTab = tab;
        // When no screen name is current, the dashboard is recorded.
        _invBackScreen = _screen.Length > 0 ? _screen : "dashboard";
    }

    /// <summary>
    /// Reads the recorded return point and clears only the kind, so a second close without
    /// re-arming goes to the recorded screen. For example, arming ("client", 42, "") returns to
    /// client 42 on the "Invoices" tab.
    /// </summary>
    private void CloseInvoice()
    {
        var k = _invBackKind;
        var id = _invBackId;
        var t = _invBackTab.Length > 0 ? _invBackTab : "Invoices";
        var s = _invBackScreen.Length > 0 ? _invBackScreen : "dashboard";
        _invBackKind = "";

        // The jobs payload is fetched first so that Show can reuse it when it belongs to the
        // target screen.
        Guard(async () => Show(s, await S().JobsUi(), k, id, t));
    }

    // Back to where the invoice or work order was opened: the client's sheet on its tab, or the
    // screen, drawn from the jobs payload when it is that screen's, else loaded again.
    private async Task Show(string screen, JsonElement ui, string kind, int id, string tab)
    {
        // The client case wins even when the payload matches the screen, and the payload is unused
        // then.
        if (kind == "client" && id > 0) { await OpenClientEditor(id, tab); return; }
        // Drawing the fetched payload directly avoids a second load when the jobs payload already
        // is that screen.
        if (JsonFields.S(ui, "screen") == screen) { RenderScreen(ui); return; }
        await OpenScreen(screen);
    }

    /// <summary>
    /// Same as ArmInvoiceBack for work orders, but with an empty current screen falling back to
    /// "appointments".
    /// </summary>
    private void ArmWorkBack(string kind, int id = 0, string tab = "")
    {
        _woBackKind = kind;
        _woBackId = id;
        _woBackTab = tab;
        _woBackScreen = _screen.Length > 0 ? _screen : "appointments";
    }

    /// <summary>
    /// Defaults to the "Work orders" tab and the "appointments" screen, and clears only the kind,
    /// as CloseInvoice does.
    /// </summary>
    private void CloseWorkOrder()
    {
        var k = _woBackKind;
        var id = _woBackId;
        var t = _woBackTab.Length > 0 ? _woBackTab : "Work orders";
        var s = _woBackScreen.Length > 0 ? _woBackScreen : "appointments";
        _woBackKind = "";

        Guard(async () => Show(s, await S().JobsUi(), k, id, t));
    }

    private void AimInvoice(JsonElement job, bool pay)
    {
        // Sets the ids that the next RenderInvoiceDesk opens. The work order id is cleared so that
        // the invoice id decides, and pay asks for the payment part to open.
        _billAppt = JsonFields.I(job, "id");
        _billInvoice = JsonFields.I(job, "invoice_id");
        _billWo = 0;
        _billPay = pay;
    }

    private void AimWorkOrder(JsonElement job)
    {
        // Sets only appointment, work order and pay; the invoice id stays as it was.
        _billAppt = JsonFields.I(job, "id");
        _billWo = JsonFields.I(job, "work_order_id");
        _billPay = false;
    }

    /// <summary>
    /// Makes sure the job has a client and a linked invoice, then calls after with the invoice id.
    /// Any refusal shows a toast and returns without calling after, and a declined prompt returns
    /// silently.
    /// </summary>
    private async Task OpenBillFlow(
        JsonElement job,
        int apptId,
        string clientId,
        string name,
        string statusNow,
        string priceText,
        string email,
        string phone,
        Action<string> after
    )
    {
        // An empty id or "client-0" counts as no client.
        if (clientId.Length == 0 || clientId == "client-0")
        {
            // A null reply is treated like any answer other than "create", which ends the flow.
            var answer = await Ask("This job has no client") ?? "";

            if (answer != "create")
            {
                return;
            }

            // The first word of the name becomes the first name and the rest the last name, as in
            // CreateJobClient.
            var created = await S().CreateJobClient(apptId, name, email, phone);

            if (!JsonFields.B(created, "ok"))
            {
                Toast(JobErr(created));
                return;
            }

            clientId = JsonFields.S(created, "client_id");

            // Even an "ok" reply is rejected when it carries no usable client id.
            if (clientId.Length == 0 || clientId == "client-0")
            {
                Toast("Could not save a client for this job.");
                return;
            }
        }

        // The price text is sent as typed; the reply either holds an existing invoice object or a
        // suggested amount for a new one.
        var got = await S().JobBillingInit(apptId, priceText);

        if (!JsonFields.B(got, "ok"))
        {
            Toast(JobErr(got));
            return;
        }

        string invoiceId;

        // An existing invoice skips creation and appointment linking entirely.
        if (got.TryGetProperty("invoice", out var existing) && existing.ValueKind == JsonValueKind.Object)
        {
            invoiceId = JsonFields.S(existing, "id");

            if (invoiceId.Length == 0 || invoiceId == "invoice-0")
            {
                Toast("Could not open the billing record for this appointment.");
                return;
            }
        }
        else
        {
            // The server's suggestion prefills the prompt, and null means the user cancelled.
            var inv = await Ask("Ticket amount", JsonFields.S(got, "suggestion"), true);

            if (inv == null)
            {
                return;
            }

            // The line description depends only on whether a price was typed. A job whose status
            // is "Requested" gets a draft invoice, and any other status gets a pending one.
            var made = await S().CreateJobInvoice(
                clientId,
                priceText.Length > 0 ? "Appointment price" : "Professional cleaning visit",
                inv,
                statusNow == "Requested" ? "draft" : "pending");

            if (!JsonFields.B(made, "ok"))
            {
                Toast(JobErr(made));
                return;
            }

            invoiceId = JsonFields.S(made, "invoice_id");

            if (invoiceId.Length == 0 || invoiceId == "invoice-0")
            {
                Toast("Could not bill this job.");
                return;
            }

            // Links the new invoice to the appointment. If this fails the invoice already exists
            // but the flow stops before after runs.
            var linked = await S().UpdateAppt(new
            {
                id = apptId,
                invoice_id = invoiceId,
            });

            if (!JsonFields.B(linked, "ok"))
            {
                Toast(JobErr(linked));
                return;
            }
        }

        var target = invoiceId;

        after(target);
    }

    // ---------------- invoice + jobs ----------------

    private async Task RenderInvoiceDesk()
    {
        // Without a host panel there is nowhere to draw, so nothing is fetched.
        if (_host == null)
        {
            return;
        }

        try
        {
            // An aimed invoice id takes precedence; otherwise the invoice is looked up by work
            // order, and with both at zero the call asks for id 0.
            var data = _billInvoice > 0
                ? await S().InvoiceUi(_billInvoice) : await S().InvoiceUi(0, _billWo);
            // The pay flag is read before the reset, and all three _bill values are cleared once
            // the payload arrives, so the next call starts from zero unless it is aimed again.
            var openPay = _billPay;
            _billInvoice = 0; _billWo = 0; _billPay = false;
            PaintInvoice(data, openPay);
        }
        catch (Exception ex)
        {
            // Any load failure is reported under the "Invoices" heading instead of reaching the
            // caller.
            ShowFail("Invoices", ex);
        }
    }

    private void PaintInvoice(JsonElement data, bool openPay)
    {
        if (_host == null)
        {
            return;
        }

        // A missing or non-object "invoice" leaves the default element, whose kind is Undefined,
        // which selects the list view below.
        var invoice = data.TryGetProperty("invoice", out var inv) && inv.ValueKind == JsonValueKind.Object ? inv : default;

        if (data.TryGetProperty("company", out var co) && co.ValueKind == JsonValueKind.Object)
        {
            // Cloned so that the company details outlive this payload for later use by the editor.
            _billCompany = co.Clone();
        }

        // Read before the branch, though only the list view uses it.
        var recent = JsonFields.List(data, "recent");

        // No invoice selected: the working list on the left.
        if (invoice.ValueKind != JsonValueKind.Object)
        {
            // The list takes a fixed 280-pixel column and the placeholder fills the rest.
            var page = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*"), Background = Brushes.White };
            var left = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(8, 8, 6, 8) };
            left.Children.Add(new TextBlock { Text = "Invoices", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });

            if (recent.Count == 0)
            {
                left.Children.Add(new TextBlock { Text = "No invoices yet.", Foreground = BrushOf("#64748B") });
            }

            foreach (var row in recent)
            {
                var rid = JsonFields.I(row, "id");
                // The amount due is shown only above 0.009, so a remainder under a cent, such as
                // 0.005, is hidden while 0.01 shows.
                var due = JsonFields.D(row, "due");

                var tile = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#F6D98A"), BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(8, 6),
                };
                var lines = new StackPanel { Spacing = 0 };
                lines.Children.Add(new TextBlock { Text = JsonFields.S(row, "number") + "  ·  " + JsonFields.S(row, "name"), FontWeight = FontWeight.Bold, FontSize = 12, Foreground = BrushOf("#111827") });
                lines.Children.Add(new TextBlock { Text = JobWhen(row), FontSize = 11, Foreground = BrushOf("#92400E") });
                lines.Children.Add(new TextBlock { Text = JsonFields.S(row, "status") + "   " + Money(JsonFields.D(row, "total")) + (due > 0.009 ? "   due " + Money(due) : ""), FontSize = 11, Foreground = BrushOf("#475569") });
                tile.Content = lines;
                // The id is captured per tile. A click loads that invoice and paints it with the
                // payment part closed.
                tile.Click += (_, _) => Guard(async () => PaintInvoice(await S().InvoiceUi(rid), false));
                left.Children.Add(tile);
            }

            page.Children.Add(new ScrollViewer { Content = left, Background = BrushOf("#F8FAFC") });
            var pick = new TextBlock
            {
                Text = "Select an invoice, or open one from an appointment.",
                FontSize = 16,
                Foreground = BrushOf("#64748B"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(16),
            };
            Grid.SetColumn(pick, 1);
            page.Children.Add(pick);
            // The host is cleared before the new page is added, so only one desk view is ever
            // shown at once.
            _host.Children.Clear();
            _host.Children.Add(page);
            return;
        }

        // The editor is capped at 980 wide and centred, and horizontal scrolling is off so that it
        // wraps to the window's width.
        var surface = new Border { Background = BrushOf("#F5F3FF") };
        surface.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new Border { MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Center, Child = InvoiceEditor(invoice, openPay) },
        };
        _host.Children.Clear();
        _host.Children.Add(surface);
    }
}
