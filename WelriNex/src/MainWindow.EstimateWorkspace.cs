/*
 * Builds the estimate editor screen inside the main window. PaintEstimate fills an
 * EstimateEditorState from the estimate, client, lead, company, template and service JSON, builds
 * the header, billing, message, line-item and totals controls, and swaps them into the host panel.
 * When est is a JSON object it is a saved estimate and supplies the number, dates, status, tax,
 * intro and lines; otherwise defaults come from nextNumber, today's date, the default template and
 * the service the client or lead asked for. The state object holds the controls, the line list and
 * the flags holdIntro and suppressTpl, and the event handlers read and update them. Toolbar
 * actions such as save, delete, email, print and PDF run through methods on that same state
 * object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ===== Estimates workspace =====
        void PaintEstimate(JsonElement est, string nextNumber, JsonElement client, JsonElement lead, JsonElement company, JsonElement tpls, JsonElement services, List<string> popular)
    {
            // Without a host panel nothing is built, not even the editor state.
            if (_host == null) return;
            var ed = new EstimateEditorState { Owner = this };
            ed.popular = popular;
            // A non-object est means a new estimate, so id stays 0; that zero later gates the
            // default template and hides the Delete button.
            ed.id = est.ValueKind == JsonValueKind.Object ? JsonFields.I(est, "id") : 0;
            // The estimate's client_id wins when it is non-empty; otherwise a positive _estClient
            // is used as text, else empty. Example: no client_id and _estClient 42 gives "42".
            ed.clientId = est.ValueKind == JsonValueKind.Object && JsonFields.S(est, "client_id").Length > 0 ? JsonFields.S(est, "client_id") : (_estClient > 0 ? _estClient.ToString() : "");
            ed.leadId = est.ValueKind == JsonValueKind.Object ? JsonFields.I(est, "lead_id") : 0;
            // The lead's id is taken only when the estimate has no positive lead_id, a lead object
            // was passed, and the estimate carries no client_id. An estimate already tied to a
            // client therefore never picks up the lead.
            if (ed.leadId < 1 && lead.ValueKind == JsonValueKind.Object && !(est.ValueKind == JsonValueKind.Object && JsonFields.S(est, "client_id").Length > 0)) ed.leadId = JsonFields.I(lead, "id");

            // catalog services
            ed.catalog = new List<(string id, string name, double price)>();
            // A missing or non-array services value leaves the catalog empty. Each entry keeps the
            // id, name and price as JsonFields reads them.
            if (services.ValueKind == JsonValueKind.Array)
                foreach (JsonElement s in services.EnumerateArray()) ed.catalog.Add((JsonFields.S(s, "id"), JsonFields.S(s, "name"), JsonFields.D(s, "price")));

            // resolve who is being billed
            string nm = _estClientName, phone = "", email = "", addr = "";
            // A client with a non-empty name is preferred over the lead. When neither has a name,
            // the name stays _estClientName and phone, email and address stay empty.
            if (client.ValueKind == JsonValueKind.Object && PersonName(client).Length > 0)
            { nm = PersonName(client); phone = JsonFields.S(client, "phone"); email = JsonFields.S(client, "email"); addr = PersonAddress(client); }
            else if (lead.ValueKind == JsonValueKind.Object && PersonName(lead).Length > 0)
            { nm = PersonName(lead); phone = JsonFields.S(lead, "phone"); email = JsonFields.S(lead, "email"); addr = PersonAddress(lead); }
            // The job address prefers the estimate's service_address and falls back to the billed
            // person's address when that is empty.
            string jobAddr = est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "service_address") : "";
            if (jobAddr.Length == 0) jobAddr = addr;

            ed.whoEmail = email;
            // An empty name shows a prompt instead. The address, phone and email lines below start
            // hidden when their text is empty.
            ed.billName = new TextBlock { Text = nm.Length > 0 ? nm : "Select a customer", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap };
            ed.billAddr = new TextBlock { Text = addr, FontSize = 13, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap, IsVisible = addr.Length > 0 };
            ed.billPhone = new TextBlock { Text = phone, FontSize = 13, Foreground = BrushOf("#334155"), IsVisible = phone.Length > 0 };
            ed.billEmail = new TextBlock { Text = email, FontSize = 13, Foreground = BrushOf("#334155"), IsVisible = email.Length > 0 };

            // ---- header controls ----
            ed.lockWho = false;
            // The search box starts with the resolved name; typing in it drives the customer and
            // lead search wired further down.
            ed.who = BillBox(nm, "Search customers or leads — or add a new lead");
            ed.hits = new StackPanel { Spacing = 0 };
            // A saved estimate shows its stored number, while a new one shows nextNumber.
            ed.number = new TextBlock { Text = est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "estimate_number") : nextNumber, FontSize = PillH, FontWeight = FontWeight.Black, Foreground = Brushes.White };
            // A missing or empty status falls back to Draft.
            ed.statusName = est.ValueKind == JsonValueKind.Object && JsonFields.S(est, "status").Length > 0 ? JsonFields.S(est, "status") : "Draft";
            ed.statusLine = new TextBlock { Text = ed.statusName, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#FDE68A") };
            // For a new estimate the date is today and valid-until is fourteen days later, both in
            // yyyy-MM-dd form.
            ed.date = HeroBox(est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "estimate_date") : DateTime.Today.ToString("yyyy-MM-dd"));
            ed.until = HeroBox(est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "valid_until") : DateTime.Today.AddDays(14).ToString("yyyy-MM-dd"));
            // The invariant culture writes the rate with a '.' decimal point whatever the user's
            // locale. A new estimate starts at "0".
            ed.tax = BillBox(est.ValueKind == JsonValueKind.Object ? JsonFields.D(est, "tax_rate").ToString(CultureInfo.InvariantCulture) : "0", "Tax %"); ed.tax.Width = 80;
            ed.status = new ComboBox { MinHeight = 28, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (string st in new[] { "Draft", "Sent", "Accepted", "Declined" }) ed.status.Items.Add(st);
            // A saved status outside the four built-in ones is appended, so it can still be shown
            // and selected again.
            if (ed.status.Items.Cast<object>().All(i => (i as string) != ed.statusName)) ed.status.Items.Add(ed.statusName);
            ed.status.SelectedItem = ed.status.Items.Cast<object>().FirstOrDefault(i => (i as string) == ed.statusName) ?? ed.statusName;
            // Keeps statusName and the hero status line in step with the combo. A null selection
            // keeps the previous name.
            ed.status.SelectionChanged += (s, e) => { ed.statusName = ed.status.SelectedItem as string ?? ed.statusName; ed.statusLine.Text = ed.statusName; };

            // Internal notes are loaded only from a saved estimate; new ones start empty.
            ed.notes = new TextBox { Text = est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "notes") : "", Watermark = "Not shown on the customer estimate", AcceptsReturn = true, MinHeight = 56, TextWrapping = TextWrapping.Wrap, Background = Brushes.White, Foreground = BrushOf("#111827"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 6) };
            ed.addr = new TextBox { Text = jobAddr, Watermark = "Job address", AcceptsReturn = true, MinHeight = 72, TextWrapping = TextWrapping.Wrap, Background = BrushOf("#FAF5FF"), Foreground = BrushOf("#1E293B"), BorderThickness = new Thickness(0), FontWeight = FontWeight.SemiBold, Padding = new Thickness(0) };

            // ---- intro ----
            string introHtml = est.ValueKind == JsonValueKind.Object ? JsonFields.S(est, "intro_html") : JsonFields.S(tpls, "intro_html");
            // Formatting ranges as start, end and tag over the intro's plain text. They are handed
            // to IntroPlain together with the HTML and later read by RebuildPreview and ApplyMark.
            ed.marks = new List<(int s, int e, string t)>();
            // The intro box holds plain text; the HTML formatting lives only in ed.marks.
            ed.intro = new TextBox { Text = IntroPlain(introHtml, ed.marks), Watermark = "Message to the client", AcceptsReturn = true, MinHeight = 110, TextWrapping = TextWrapping.Wrap, Background = BrushOf("#FAF5FF"), Foreground = BrushOf("#1E1B4B"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 6) };
            ed.preview = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = BrushOf("#1E1B4B"), Margin = new Thickness(2, 4, 0, 0) };
            ed.holdIntro = false;
            // Programmatic text loads set ed.holdIntro so their marks survive. Any typed edit drops
            // all formatting marks.
            ed.intro.TextChanged += (s, e) => { if (!ed.holdIntro) ed.marks.Clear(); ed.RebuildPreview(); };
            // Renders the preview once for the loaded text, since setting Text in the initializer
            // ran before the TextChanged handler was attached.
            ed.RebuildPreview();

            // ---- template picker ----
            ed.tpl = new ComboBox { PlaceholderText = "Message template", MinHeight = 28, MinWidth = 180 };
            ed.tplRows = JsonFields.List(tpls, "templates");
            ed.suppressTpl = true;
            foreach (JsonElement t in ed.tplRows) ed.tpl.Items.Add(JsonFields.S(t, "title"));
            ed.tpl.SelectionChanged += (s, e) =>
            {
                if (ed.suppressTpl) return;
                // SelectedIndex is -1 when the selection is cleared, and the bounds check skips
                // that case.
                int ti = ed.tpl.SelectedIndex;
                if (ti >= 0 && ti < ed.tplRows.Count)
                {
                    // ed.holdIntro keeps the marks just built by IntroPlain from being cleared by
                    // the TextChanged handler.
                    ed.holdIntro = true; ed.marks.Clear(); ed.intro.Text = IntroPlain(JsonFields.S(ed.tplRows[ti], "body_html"), ed.marks); ed.holdIntro = false; ed.RebuildPreview();
                }
            };
            // Only a new estimate whose intro is blank gets a default template. A saved estimate
            // keeps its intro, even an empty one.
            if (ed.id == 0 && string.IsNullOrWhiteSpace(ed.intro.Text))
            {
                string slug = JsonFields.S(tpls, "default_slug");
                // If default_slug matches no template, the first template is used. Example: slug
                // "spring" not found gives -1, then 0 when at least one template exists; an empty
                // list leaves -1 and nothing loads.
                int ti = ed.tplRows.FindIndex(t => JsonFields.S(t, "slug") == slug);
                if (ti < 0 && ed.tplRows.Count > 0) ti = 0;
                if (ti >= 0)
                {
                    // Because suppressTpl is still true, this only shows the title and the handler
                    // does not run. The body is therefore loaded explicitly on the next line,
                    // under holdIntro so the fresh marks survive.
                    ed.tpl.SelectedIndex = ti;
                    ed.holdIntro = true; ed.marks.Clear(); ed.intro.Text = IntroPlain(JsonFields.S(ed.tplRows[ti], "body_html"), ed.marks); ed.holdIntro = false; ed.RebuildPreview();
                }
            }
            ed.suppressTpl = false;

            // ---- contractor block ----
            ed.coName = JsonFields.S(company, "name"); if (ed.coName.Length == 0) ed.coName = JsonFields.S(tpls, "company_name"); if (ed.coName.Length == 0) ed.coName = _companyName;
            // Only non-empty contact fields are kept; they are joined with newlines in the hero's
            // contact line.
            var coLines = new[] { JsonFields.S(company, "address"), JsonFields.S(company, "phone"), JsonFields.S(company, "email"), JsonFields.S(company, "website") }.Where(x => x.Length > 0);

            // line items
            ed.items = new StackPanel { Spacing = 0 };
            // Each line keeps its description, quantity and price boxes plus its amount text.
            // svcOf maps a TextBox to a service id string.
            ed.lines = new List<(TextBox n, TextBox q, TextBox p, TextBlock amt)>();
            ed.svcOf = new Dictionary<TextBox, string>();
            ed.subEl = new TextBlock { FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") };
            ed.taxEl = new TextBlock { FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") };
            ed.totEl = new TextBlock { FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B") };
            // Saved line items are reloaded with numbers turned into invariant text, so "2.5"
            // reads the same in every locale.
            if (est.ValueKind == JsonValueKind.Object)
                foreach (JsonElement li in JsonFields.List(est, "items"))
                    ed.AddLine(JsonFields.S(li, "description"), JsonFields.D(li, "quantity").ToString(CultureInfo.InvariantCulture), JsonFields.D(li, "unit_price").ToString(CultureInfo.InvariantCulture), JsonFields.S(li, "service_id"));
            // A new estimate for a client or lead starts with the service it asked for: the client's
            // service or service_type at est_price or rate, the lead's service or service_name at
            // est_total or total.
            bool forClient = client.ValueKind == JsonValueKind.Object;
            // A service line is seeded only when nothing was loaded, the estimate is new, and a
            // client or lead object exists. The client takes precedence over the lead.
            if (ed.lines.Count == 0 && est.ValueKind != JsonValueKind.Object && (forClient || lead.ValueKind == JsonValueKind.Object))
            {
                var who = forClient ? client : lead;
                // The service name prefers "service" and falls back to service_type for a client
                // or service_name for a lead.
                string svc = HqVal(who, "service").Length > 0 ? HqVal(who, "service") : HqVal(who, forClient ? "service_type" : "service_name");
                // The price uses est_price or est_total when positive, else rate or total.
                // Example: a client with est_price 0 and rate 85 gets a line priced "85".
                decimal pr = HqDec(who, forClient ? "est_price" : "est_total") > 0 ? HqDec(who, forClient ? "est_price" : "est_total") : HqDec(who, forClient ? "rate" : "total");
                ed.AddLine(svc, "1", pr.ToString(CultureInfo.InvariantCulture), "");
            }
            // Guarantees at least one editable row, blank with quantity 1.
            if (ed.lines.Count == 0) ed.AddLine("", "1", "", "");
            // A change to the tax rate recomputes the totals; the call on the next line fills
            // subtotal, tax and total once at load.
            ed.tax.TextChanged += (s, e) => ed.RecalculateTotals();
            ed.RecalculateTotals();

            // ---- who-search wiring ----
            ed.findToken = 0;
            ed.who.TextChanged += ed.OnQueryChanged;

            var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            // The back button runs DesktopEstimateNoteAsync through Guard, and Recent quotes uses
            // OnRecentClick.
            var back = EstBtn("All estimates", "#FFFFFF", "#64748B", true); back.Click += async (s, e) => await Guard(ed.DesktopEstimateNoteAsync); bar.Children.Add(back);
            var recent = EstBtn("Recent quotes", "#F5F3FF", "#5B21B6", true); recent.Click += ed.OnRecentClick; bar.Children.Add(recent);
            // Delete appears only for a saved estimate, one with a positive id.
            if (ed.id > 0) bar.Children.Add(ed.CreateActionButton("Delete", "#FFF1F2", "#BE123C", true, ed.DesktopEstimateDeleteAsync));
            bar.Children.Add(ed.CreateActionButton("Save", "#6D28D9", "#FFFFFF", false, ed.DesktopEstimateSaveAsync));
            bar.Children.Add(ed.CreateActionButton("Email", "#0284C7", "#FFFFFF", false, ed.SendEstimateAsync));
            bar.Children.Add(ed.CreateActionButton("Print", "#FFFFFF", "#0F172A", true, ed.PrintAsync));
            bar.Children.Add(ed.CreateActionButton("PDF", "#F5F3FF", "#5B21B6", true, ed.SaveAsync));
            var clearBtn = new Button
            {
                Content = "Clear / Start fresh", Background = BrushOf("#2E1064"), Foreground = BrushOf("#FDE68A"),
                BorderBrush = BrushOf("#FDE68A"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(99),
                Padding = new Thickness(8, 2), FontSize = 10, FontWeight = FontWeight.Bold, Margin = new Thickness(8, 6, 0, 0), Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Clear / Start fresh runs DesktopEstimateFreshAsync through Guard. The button sits
            // beside the estimate number in the hero.
            clearBtn.Click += async (s, e) => await Guard(ed.DesktopEstimateFreshAsync);

            // ---- hero header ----
            var numCol = new StackPanel { Orientation = Orientation.Horizontal };
            numCol.Children.Add(ed.number); numCol.Children.Add(clearBtn);
            // The company name is split at its first space into at most two parts, shown white
            // then yellow. Example: "Alpha Beta Gamma" gives "Alpha " and "Beta Gamma"; a single
            // word is all white.
            string[] coParts = ed.coName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var brand = new TextBlock { FontSize = 16, FontWeight = FontWeight.Black, TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap };
            if (coParts.Length > 0) brand.Inlines?.Add(new Run(coParts[0] + (coParts.Length > 1 ? " " : "")) { Foreground = Brushes.White });
            if (coParts.Length > 1) brand.Inlines?.Add(new Run(coParts[1]) { Foreground = BrushOf("#FDE68A") });
            var contactLine = new TextBlock { Text = string.Join("\n", coLines), FontSize = 11, Foreground = BrushOf("#FDE68A"), TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap };

            // The hero has rounded top corners only and a diagonal purple-to-pink gradient from
            // the top-left to the bottom-right corner.
            var hero = new Border { CornerRadius = new CornerRadius(16, 16, 0, 0), Padding = new Thickness(18, 14), Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative), GradientStops = { new GradientStop(Color.Parse("#4C1D95"), 0), new GradientStop(Color.Parse("#6D28D9"), 0.28), new GradientStop(Color.Parse("#7C3AED"), 0.55), new GradientStop(Color.Parse("#A21CAF"), 0.82), new GradientStop(Color.Parse("#DB2777"), 1) } } };
            var numStack = new StackPanel { Spacing = 2 };
            numStack.Children.Add(Badge());
            numStack.Children.Add(numCol);
            numStack.Children.Add(ed.statusLine);
            var brandStack = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
            brandStack.Children.Add(brand); brandStack.Children.Add(contactLine);
            var heroRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            heroRow.Children.Add(numStack);
            heroRow.Children.Add(brandStack);

            // The three chips take columns 0, 1 and 2 for date, valid-until and status.
            var statRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
            statRow.Children.Add(Chip("ESTIMATE", ed.date, 0));
            statRow.Children.Add(Chip("VALID UNTIL", ed.until, 1));
            statRow.Children.Add(Chip("STATUS", ed.status, 2));
            var heroCol = new StackPanel { Spacing = 8 };
            heroCol.Children.Add(heroRow);
            heroCol.Children.Add(statRow);
            hero.Child = heroCol;
            Grid.SetColumn(brand.Parent as Control ?? brand, 1);

            // ---- BILL TO / service location ----
            string whoTitle = "PREPARED FOR";
            var whoBody = new StackPanel { Spacing = 4 };
            whoBody.Children.Add(ed.billName); whoBody.Children.Add(ed.billAddr); whoBody.Children.Add(ed.billPhone); whoBody.Children.Add(ed.billEmail); whoBody.Children.Add(ed.who); whoBody.Children.Add(ed.hits);
            // The billing card stacks the name, contact lines, search box and search hits. The job
            // card holds only the address box.
            Border billBox = InfoCard(whoTitle, whoBody), jobBox = InfoCard("SERVICE LOCATION", ed.addr);
            var billJobRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            // The job card goes in the second column, with a left margin to separate the two
            // cards.
            billJobRow.Children.Add(billBox); Grid.SetColumn(jobBox, 1); jobBox.Margin = new Thickness(8, 0, 0, 0); billJobRow.Children.Add(jobBox);

            // ---- intro toolbar (bold/italic/underline) + tpl row ----
            var fmt = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            // Each pair is the button label and the mark tag that ApplyMark receives: b, i or u.
            foreach (var f in new[] { new [] { "B", "b" }, new [] { "I", "i" }, new [] { "U", "u" } })
            {
                // Each iteration captures its own mark, so every button applies its own tag.
                string mark = f[1];
                var btn = new Button { Content = f[0], FontWeight = FontWeight.Bold, FontSize = 12, Padding = new Thickness(8, 2), Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Cursor = new Cursor(StandardCursorType.Hand) };
                if (mark == "i") btn.FontStyle = FontStyle.Italic;
                btn.Click += (s, e) => ed.ApplyMark(mark);
                fmt.Children.Add(btn);
            }
            // The title takes the remaining width, while the template picker and format buttons
            // size to their content.
            var ttl = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
            ttl.Children.Add(new TextBlock { Text = "MESSAGE TO CLIENT", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(ed.tpl, 1); ttl.Children.Add(ed.tpl);
            Grid.SetColumn(fmt, 2); fmt.Margin = new Thickness(6, 0, 0, 0); ttl.Children.Add(fmt);

            // ---- table ----
            var add = new Button { Content = "Add line item", HorizontalAlignment = HorizontalAlignment.Left, Background = Brushes.Transparent, Foreground = BrushOf("#5B21B6"), FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), Padding = new Thickness(8, 6), Cursor = new Cursor(StandardCursorType.Hand) };
            add.Click += (s, e) => ed.AddLine("", "1", "", "");
            // The header columns are description filling the rest, then 70, 90 and 90 pixels; the
            // fifth, 28-pixel column gets no header cell.
            ed.lineHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,70,90,90,28"), Background = BrushOf("#4C1D95") };
            ed.AddHeaderCell("DESCRIPTION", 0); ed.AddHeaderCell("QTY", 1); ed.AddHeaderCell("PRICE", 2); ed.AddHeaderCell("AMOUNT", 3);
            // ClipToBounds keeps the square-cornered header background inside the table's rounded
            // border.
            var tableBox = new Border { BorderBrush = BrushOf("#5B21B6"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), ClipToBounds = true };
            var tableStack = new StackPanel();
            tableStack.Children.Add(ed.lineHead);
            tableStack.Children.Add(new Border { Padding = new Thickness(6, 2, 6, 4), Child = ed.items });
            tableStack.Children.Add(new Border { Background = BrushOf("#F5F3FF"), Child = add });
            tableBox.Child = tableStack;

            // ---- totals + notes ----
            var totals = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 16 };
            totals.Children.Add(EstLabeled("Tax %", ed.tax));
            totals.Children.Add(EstLabeled("Subtotal", ed.subEl)); totals.Children.Add(EstLabeled("Tax", ed.taxEl)); totals.Children.Add(EstLabeled("Estimated total", ed.totEl));

            // The page is laid out top to bottom as action bar, then one card holding the hero and
            // body.
            var stack = new StackPanel { Spacing = 10, Margin = new Thickness(16, 12, 16, 20) };
            stack.Children.Add(bar);
            var kpi = new Border { Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16) };
            var kpiCol = new StackPanel();
            kpiCol.Children.Add(hero);
            var body = new StackPanel { Margin = new Thickness(14, 14, 14, 16), Spacing = 12 };
            body.Children.Add(billJobRow);
            body.Children.Add(ttl);
            body.Children.Add(ed.intro);
            body.Children.Add(ed.preview);
            body.Children.Add(tableBox);
            body.Children.Add(totals);
            body.Children.Add(new TextBlock { Text = "INTERNAL NOTES", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#94A3B8") });
            body.Children.Add(ed.notes);
            kpiCol.Children.Add(body);
            kpi.Child = kpiCol;
            stack.Children.Add(kpi);
            var bg = new Border { Background = BrushOf("#F5F3FF") };
            var sv = new ScrollViewer();
            // Content is capped at 980 pixels wide and centred, while the scroll viewer spans the
            // whole host.
            var inner = new Border { MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Center, Child = stack };
            sv.Content = inner;
            bg.Child = sv;
            // The previous screen is discarded. ed is not stored in a field here; the handlers
            // attached to its controls keep it in use.
            _host.Children.Clear(); _host.Children.Add(bg);
        }
    }
}
