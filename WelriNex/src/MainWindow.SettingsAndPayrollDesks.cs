using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Every setting in one searchable page.
    /// </summary>
    private Control SettingsDesk(JsonElement r)
    {
        TextBox name = Tb(r, "Company"), phone = Tb(r, "Phone"),
            email = Tb(r, "Email"), address = Tb(r, "Address"),
            city = Tb(r, "City"), state = Tb(r, "State"),
            zip = Tb(r, "ZIP"), site = Tb(r, "Website"),
            zone = Tb(r, "Timezone");
        var box = new StackPanel { Spacing = 6 };
        foreach (var tb in new[] { name, phone, email, address, city, state, zip, site, zone })
            box.Children.Add(tb);
        // All nine fields are sent on every save, changed or not, so a field left blank is saved
        // blank.
        var save = DeskBtn("Save", "#059669", async () =>
        {
            var b = JsonFields.NewBody();
            b["name"] = name.Text;
            b["phone"] = phone.Text;
            b["email"] = email.Text;
            b["address"] = address.Text;
            b["city"] = city.Text;
            b["state"] = state.Text;
            b["zip"] = zip.Text;
            b["website_url"] = site.Text;
            b["timezone"] = zone.Text;
            var j = await Api.Post("save_company_profile", b);
            // "ok" decides both the wording and the success flag. A failure shows the server's
            // notice, or "Save failed" if there is none.
            ToastMessage(JsonFields.B(j, "ok") ? "Company saved" : JsonFields.S(j, "notice", "Save failed"),
                JsonFields.B(j, "ok"));
        });
        // Only office admins see Save. The fields stay editable for everyone, but nobody else can
        // send them.
        save.IsVisible = OfficeAdmin();
        box.Children.Add(save);

        var search = new TextBox
        {
            Watermark = "Logo, payments, portal, reviews, email…",
            MinHeight = 34
        };
        var page = new StackPanel();
        var groups = new System.Collections.Generic.List<
            (string Text, Control Old, Action Open, Action PhoneOnly)>();
        // Every group is added with null for the PhoneOnly action.
        void T(string text, string old, Control[] c)
        {
            Group(text, old, c, null);
        }
        // One group: its heading over its rows, placed on the page and listed for the search.
        void Group(string keys, string heading, Control[] rows, Action phoneOnly)
        {
            var box = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(0, 0, 0, 12) };
            box.Children.Add(new TextBlock { Text = heading, FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827"), Margin = new Avalonia.Thickness(0, 0, 0, 4) });
            foreach (var c in rows) box.Children.Add(c);
            groups.Add((keys + " " + heading, box, null, phoneOnly));
            page.Children.Add(box);
        }
        // The first string holds only search keywords. The second is the group heading.
        T("company branding logo payments accepted status colors provider " +
          "cancellation policy estimate templates", "Company & Branding", new[]
        {
            PlainRow("Company info, branding and logo",
                "Address, phone, email, website, socials.", "Edit",
                () => EditCompany()),
            PlainRow("Payments accepted", "Cards, cash, and check.", "Edit",
                () => ColorTick("co_payments", "Payments accepted",
                    "Used on invoices and the portal.")),
            PlainRow("Appointment status colors",
                "Active, Done, Hold, Cancel, Assessment.", "Edit",
                () => ColorTick("cal_status", "Status colors",
                    "These carry over to all screens, printouts, and phone.")),
            PlainRow("Provider colors", "Team color codes on the calendar.", "Manage",
                () => RunDeskHub("look")),
            PlainRow("Cancellation policy", "Short and full text on invoices and the booking form.", "Edit",
                () => CancelPolicy()),
            PlainRow("Estimate messages", "Default estimate templates.", "Edit",
                () => _ = Guard(() => OpenSettingsPage("estimate_templates")))
        });
        T("website offer gallery rebuild reviews", "Website", new[]
        {
            PlainRow("Website", "Offer bar and Google reviews link.", "Edit", () => EditWebsite()),
            PlainRow("Gallery and rebuild", "Photos and the public site.", "Open",
                () => Desk(Mode.Website))
        });
        T("payments card processing stripe", "Payments", new[]
        {
            PlainRow("Card processing", "Publishable keys stay masked. Secrets are never shown.", "Manage",
                () => RunDeskHub("hub:pay"))
        });
        T("banking books bank", "Banking", new[]
        {
            PlainRow("Business bank & books", "Cash, categories, and the weekly books.", "Open",
                () => OpenBankDesk())
        });
        T("booking forms requests commercial rates job duration thank-you confirmed email",
            "Booking Forms", new[]
        {
            PlainRow("Manage forms", "Links for web, Facebook, and Instagram.", "Open",
                () => RunDeskHub("look")),
            PlainRow("Booking requests", "Approve or decline incoming bookings.", "Open",
                () => Desk(Mode.Bookings)),
            PlainRow("Commercial $/sqft", "Office and restaurant rate bands.", "Edit",
                () => OpenCommercialRates()),
            PlainRow("Job duration table", "Clock time by size.", "Edit",
                () => EditDurationTable()),
            PlainRow("Booking thank-you email", "Sent after a booking request.", "Edit",
                () => EditBookingEmail(false)),
            PlainRow("Booking confirmed email", "Sent when a booking is confirmed.", "Edit",
                () => EditBookingEmail(true))
        });
        T("portal users link lost logins", "Portal", new[]
        {
            PlainRow("Portal users", "Customer logins, on or off.", "Open",
                () => RunDeskHub("portals")),
            PlainRow("Link lost portal users", "Match a login to a customer.", "Open",
                () => Desk(Mode.Lost))
        });
        T("compliance documents ein company docs", "Compliance & documents", new[]
        {
            PlainRow("Company documents", "EIN and uploaded files.", "Manage",
                () => Open("owner-setup"))
        });
        T("look themes colors status provider", "Look & themes", new[]
        {
            PlainRow("Status and provider colors",
                "The colors on the calendar and the appointment status bar.", "Edit",
                () => Open("ui-settings"))
        });
        T("sales marketing service types checklists reviews referral", "Sales & Marketing", new[]
        {
            PlainRow("Service types", "What you sell.", "Edit",
                () => Open("service-templates")),
            PlainRow("Checklists", "Sections and items.", "Open", () => Desk(Mode.Checklists)),
            PlainRow("Reviews", "Queue and hidden reviews.", "Open", () => Desk(Mode.Reviews)),
            PlainRow("Review links", "Google, Yelp, and the other sites.", "Manage",
                () => RunDeskHub("marketing-manage")),
            PlainRow("Send a review request", "Pick sites, then write the email.", "Send",
                () => RunDeskHub("marketing-send")),
            PlainRow("Referral sources", "Where new customers come from.", "Edit",
                () => RunDeskHub("marketing-sources"))
        });
        T("messages delivery communications email templates sms text hub", "Messages & delivery", new[]
        {
            PlainRow("Communications", "Which emails and texts actually send.", "Open",
                () => RunDeskHub("comms")),
            PlainRow("Email templates", "Saved replies, including booking mail.", "Edit",
                () => RunDeskHub("hub:templates")),
            PlainRow("SMS templates", "Text message wording.", "Edit",
                () => RunDeskHub("hub:sms")),
            PlainRow("Email hub", "The office mailbox.", "Open", () => Desk(Mode.Email))
        });
        T("operations dispatch work orders staff users", "Operations & Data", new[]
        {
            PlainRow("Dispatch", "Routes for the day.", "Open", () => Desk(Mode.Dispatch)),
            PlainRow("Work orders", "Printed jobs.", "Open", () => Desk(Mode.WorkOrders)),
            PlainRow("Staff", "People, pay, and colors.", "Open", () => Desk(Mode.Employees)),
            PlainRow("Users", "Who can sign in. Passwords are write-only.", "Manage",
                () => Open("users"))
        });
        T("system backup restore maintenance", "System & Maintenance", new[]
        {
            PlainRow("Backup & restore", _canBackup ? "Encrypted archives. Owner only."
                    : "Only the owner can manage backups.", "Open", () => Open("backup-restore"))
        });
        var empty = new TextBlock { Text = "No setting matches.", Foreground = BrushOf("#64748B"),
            IsVisible = false, Margin = new Avalonia.Thickness(8, 4) };
        page.Children.Add(empty);

        search.TextChanged += (_, _) =>
        {
            // Trim first, so a query of only spaces counts as empty and shows everything.
            var q = (search.Text ?? "").Trim().ToLowerInvariant();
            foreach (var g in groups)
            {
                // The match is a lowercase substring test on the group's keyword string. An empty
                // query shows every group. For example, typing "Stripe" becomes "stripe" and
                // matches the Payments group.
                bool hit = q.Length == 0 || g.Text.ToLowerInvariant().Contains(q);
                if (g.Old != null)
                    g.Old.IsVisible = hit;
            }
            bool any = false;
            foreach (var g in groups)
                if (q.Length == 0 || g.Text.ToLowerInvariant().Contains(q))
                    any = true;
            // The "No setting matches." line appears only while something is typed and the second
            // loop found no match.
            empty.IsVisible = q.Length > 0 && !any;
        };
        var head = new StackPanel { Spacing = 8 };
        head.Children.Add(box);
        head.Children.Add(new TextBlock { Text = "Search for a setting",
            FontSize = 11, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#5B21B6") });
        head.Children.Add(search);
        head.Children.Add(page);
        return DeskShell("Settings", "Company · branding · operations", null,
            new ScrollViewer { Content = head });
    }

    /// One settings entry: its title and a short line on the left, its button on the right.
    private Control PlainRow(string title, string sub, string button, Action open)
    {
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = sub, FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        var go = DeskGhost(button, () => { open(); return Task.CompletedTask; });
        go.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel { Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(go, Dock.Right);
        row.Children.Add(go);
        row.Children.Add(text);
        return row;
    }

    /// Website offer and link, saved together.
    private Control WebsiteDesk(JsonElement r)
    {
        var offerOn = new CheckBox { Content = "Offer is on", IsChecked = JsonFields.B(r, "offer_on") };
        var offerText = new TextBox { Text = JsonFields.S(r, "offer_text"), Watermark = "Offer text",
            AcceptsReturn = true, MinHeight = 60 };
        var offerHref = new TextBox { Text = JsonFields.S(r, "offer_href"), Watermark = "Offer link" };
        var reviewsBox = new TextBox { Text = JsonFields.S(r, "reviews_url"), Watermark = "Google reviews URL" };
        var save = DeskBtn("Save", "#059669", async () =>
        {
            var b = JsonFields.NewBody();
            // The flag goes out as the text "true" or "false". Unchecked and indeterminate (null)
            // both send "false".
            b["offer_on"] = offerOn.IsChecked == true ? "true" : "false";
            b["offer_text"] = offerText.Text;
            b["offer_href"] = offerHref.Text;
            b["reviews_url"] = reviewsBox.Text;
            var j = await Api.Post("save_website_settings", b);
            ToastMessage(JsonFields.B(j, "ok") ? "Saved" : JsonFields.S(j, "notice", "Save failed"),
                JsonFields.B(j, "ok"));
            // The screen is re-rendered only after a successful save, so a failed save leaves the
            // typed values in place.
            if (JsonFields.B(j, "ok")) await ShowScreen("website");
        });
        // Same rule as the company page: only office admins get Save.
        save.IsVisible = OfficeAdmin();
        var extras = new StackPanel { Spacing = 6 };

        var main = new StackPanel { Spacing = 8 };
        main.Children.Add(offerOn);
        main.Children.Add(offerText);
        main.Children.Add(offerHref);
        main.Children.Add(reviewsBox);
        main.Children.Add(save);
        main.Children.Add(extras);
        Guard(new WebsiteDeskState { Window = this, on = offerOn, text = offerText, href = offerHref, reviews = reviewsBox, extras = extras }.LoadExtrasAsync);
        // The gallery, offer codes and rebuild (MainWindow.WebsiteSiteTab.cs) below the offer bar, as the subtitle says.
        var site = new StackPanel { Spacing = 6 };
        main.Children.Add(site);
        Guard(() => SiteAsync(site));
        return DeskShell("Website", "Offer bar, gallery, offer codes, and the public site.", null,
            DeskCard(new ScrollViewer { Content = new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(12), Child = main } }));
    }

    private Control SmsDesk(JsonElement r)
    {
        var smsState = new TextBlock { FontSize = 12, Foreground = BrushOf("#334155"),
            TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
        var toolbar = ToolRow(DeskBtn("Check SMS gateway", "#059669", async () =>
        {
            var re = await Api.Post("refresh_sms_gateway_status", JsonFields.NewBody());
            // A failed call shows the server's notice. Only a successful call reports whether the
            // gateway is running.
            smsState.Text = JsonFields.B(re, "ok")
                ? (JsonFields.B(re, "running") ? "Gateway is on and contactable."
                    : "The gateway is not running.")
                : JsonFields.S(re, "notice", "Could not check the gateway.");
            await ShowScreen("sms");
        }));
        var rows = new StackPanel { Spacing = 6 };
        foreach (var m in DeskRecs(r))
        {
            string phone = JsonFields.S(m, "phone");
            var card = new Avalonia.Controls.Border
            {
                Background = Avalonia.Media.Brushes.White,
                BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Avalonia.Thickness(1),
                CornerRadius = new Avalonia.CornerRadius(10),
                Padding = new Avalonia.Thickness(10, 8),
                Margin = new Avalonia.Thickness(0, 0, 0, 6),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = phone + "    " + JsonFields.S(m, "when"),
                            FontSize = 11, Foreground = BrushOf("#64748B") },
                        new TextBlock { Text = JsonFields.S(m, "note"), FontSize = 14,
                            TextWrapping = TextWrapping.Wrap }
                    }
                }
            };
            // These copies are taken for each card, so clicking a card shows that message and not
            // the last one in the loop.
            string snapNote = JsonFields.S(m, "note"), snapPhone = phone, snapWhen = JsonFields.S(m, "when");
            card.PointerPressed += (_, _) => ShowCard("SMS from " + snapPhone,
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = snapNote, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = snapWhen, FontSize = 11,
                            Foreground = BrushOf("#64748B") }
                    }
                }, 380);
            rows.Children.Add(card);
        }
        // The placeholder is shown only when there are no records, so an empty list still shows
        // something.
        if (DeskRecs(r).Count == 0)
            rows.Children.Add(new TextBlock { Text = "No texts yet.", Foreground = BrushOf("#64748B") });
        var main = new StackPanel { Spacing = 6 };
        main.Children.Add(smsState);
        main.Children.Add(rows);
        return DeskShell("SMS monitor", "Inbound texts. Check the gateway, or open a message.", toolbar,
            new ScrollViewer { Content = main });
    }

    /// A week of pay.
    private Control PayrollDesk(JsonElement r)
    {
        var fromBox = new TextBox { Watermark = "From", Text = JsonFields.S(r, "week_from"), Width = 120 };
        var toBox = new TextBox { Watermark = "To", Text = JsonFields.S(r, "week_to"), Width = 120 };
        var run = DeskBtn("Run payroll", "#6D28D9", async () =>
        {
            var b = JsonFields.NewBody();
            b["week_from"] = fromBox.Text;
            b["week_to"] = toBox.Text;
            var j = await Api.Post("run_payroll", b);
            // On failure, return before the toast and before a report opens, so no empty report
            // card is shown.
            if (!JsonFields.B(j, "ok"))
            {
                ToastMessage(JsonFields.S(j, "notice", "Could not calculate pay"), false);
                return;
            }
            ToastMessage("Report ready", true);
            // The desk lists the new run; the run itself opens by the id returned in the response, on
            // the run sheet (MainWindow.PayrollSheet.cs).
            await OpenScreen("payroll");
            await PayrollSheet(JsonFields.I(j, "id"));
        });
        // Only office admins can start a run. Anyone can still open existing reports from the
        // table.
        run.IsVisible = OfficeAdmin();
        var toolbar = ToolRow(DeskGhost("How payroll works", async () =>
        {
            var h = await Api.Post("payroll_help", JsonFields.NewBody());
            ShowExplain("How payroll works", JsonFields.S(h, "title", "How payroll works"),
                JsonFields.S(h, "body", ""), JsonFields.S(h, "details", ""));
        }), fromBox, toBox, run);
        string hint = JsonFields.S(r, "hint");
        var main = new StackPanel { Spacing = 4 };
        if (hint.Length > 0)
            main.Children.Add(new TextBlock { Text = hint, FontSize = 12,
                Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        var tbl = DeskTable(r, idx =>
        {
            int id = JsonFields.I(DeskAt(r, idx), "run_id", "id");
            // An id of zero or below means the row has no run, and the click is ignored. The open
            // is not awaited, so the table stays responsive.
            if (id > 0) _ = Guard(() => PayrollSheet(id));
        });
        main.Children.Add(tbl);
        return DeskShell("Payroll", "Pay is calculated from visits on the schedule. The week runs Saturday through Friday.",
            toolbar, new ScrollViewer { Content = main });
    }

    /// <summary>
    /// A payroll report as its own card.
    /// </summary>
    private async System.Threading.Tasks.Task OpenPayrollRun(int id)
    {
        var b = JsonFields.NewBody();
        b["id"] = id.ToString();
        b["ingredients"] = "1";
        var r = await Api.Post("payroll_get", b);
        if (!JsonFields.B(r, "ok"))
        {
            ToastMessage(JsonFields.S(r, "notice", "Could not open that report"), false);
            return;
        }
        var view = new Avalonia.Controls.StackPanel { Spacing = 8 };
        view.Children.Add(new TextBlock { Text = JsonFields.S(r, "title"), FontWeight = FontWeight.Bold,
            FontSize = 16, Foreground = BrushOf("#0F172A") });
        view.Children.Add(new TextBlock { Text = "Based on " + JsonFields.S(r, "basis"),
            FontSize = 11, Foreground = BrushOf("#64748B") });
        // A null click action makes the report's table read-only.
        view.Children.Add(DeskTable(r, null));
        // Print and Save as PDF both use the same server PDF fields and differ only in the print
        // flag.
        view.Children.Add(ToolRow(DeskBtn("Print this report", Blue,
            async () => await DeliverPdf(JsonFields.S(r, "pdf_data"), JsonFields.S(r, "pdf_filename"), true, "Payroll")),
            DeskBtn("Save as PDF", Green,
            async () => await DeliverPdf(JsonFields.S(r, "pdf_data"), JsonFields.S(r, "pdf_filename"), false, "Payroll"))));
        ShowCard(JsonFields.S(r, "title", "Payroll"), view, 640);
    }

    /// <summary>Writes a server PDF to a temp file and opens it.</summary>
    private async System.Threading.Tasks.Task OpenServerPdf(string b64, string name)
    {
        // A null or empty payload shows a toast, and no file is written.
        if (string.IsNullOrEmpty(b64))
        {
            ToastMessage("That form has no printable pages.", false);
            return;
        }
        try
        {
            // Bad base64 throws here, and the catch below turns it into the "could not open"
            // toast.
            byte[] data = Convert.FromBase64String(b64);
            // A blank or whitespace-only name falls back to "form.pdf".
            string file = string.IsNullOrWhiteSpace(name) ? "form.pdf" : name;
            var dir = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "WelriNexPdf");
            // CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir,
                System.Text.RegularExpressions.Regex.Replace(file, "[^A-Za-z0-9._-]", "_"));
            // A file with the same cleaned name is overwritten, so opening the same report again
            // replaces the earlier copy.
            await System.IO.File.WriteAllBytesAsync(path, data);
            OpenLocalFile(path, "application/pdf");
        }
        catch
        {
            ToastMessage("The operating system could not open the PDF.", false);
        }
    }

    /// <summary>Opens a file with the system's default handler.</summary>
    private static void OpenLocalFile(string path, string mime)
    {
        // UseShellExecute must be true so Windows opens the file with the app set for its type.
        // With false, the default in .NET Core and later, Process.Start would try to run the PDF
        // as a program and throw.
        var startInfo = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true };
        System.Diagnostics.Process.Start(startInfo);
    }

    // Prints or opens a server PDF: receipts, payroll, reports.
    private async System.Threading.Tasks.Task DeliverPdf(string b64, string file, bool print, string job, string? note = null)
    {
        // A null or empty payload stops here with a toast, before any decode or save.
        if (string.IsNullOrEmpty(b64))
        {
            ToastMessage("This report does not have a printable version yet.", false);
            return;
        }
        // The print flag picks between the printer picker card and opening the file directly.
        if (print)
            ShowPdfPrint(SavePdf(Convert.FromBase64String(b64), file), job, note);
        else
            OpenLocalFile(SavePdf(Convert.FromBase64String(b64), file), "application/pdf");
    }

    private void ShowPdfPrint(string path, string job, string? note = null)
    {
        var printers = PdfPrinters();
        var pick = new ComboBox { MinHeight = 36, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var name in printers)
            pick.Items.Add(name);
        // The first printer found is selected in advance, so Print works without opening the list.
        if (pick.ItemCount > 0) pick.SelectedIndex = 0;
        var go = new Button { Content = "Print", HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        go.Classes.Add("solid");
        go.Click += (_, _) =>
        {
            // With no printer listed, nothing is selected and null is passed as the printer. The
            // card's text tells the user the Windows print dialog is used then.
            Api.OpenPath(LocalFromUrl(path), pick.SelectedItem is string p ? p : null);
        };
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock { Text = job, FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#0F172A") });
        body.Children.Add(new TextBlock {
            Text = note ?? "Same file as PDF. Page 1 is the job. Page 2 is the checklist.",
            FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock {
            Text = printers.Count == 0 ? "No printers were found. Print will use the Windows print dialog." : "Printer",
            FontSize = 12, Foreground = BrushOf("#475569") });
        // A zero-height block takes the picker's place when there are no printers, so the Print
        // button stays last.
        body.Children.Add(printers.Count > 0 ? (Control)pick : new TextBlock { Text = "", Height = 0 });
        body.Children.Add(go);
        ShowCard("Print", body, 460);
    }

    private static System.Collections.Generic.List<string> PdfPrinters()
    {
        var names = new System.Collections.Generic.List<string>();
        try
        {
            // Windows only. The value names under the user's Devices key are the printer names.
            // Any registry error is swallowed, and the list stays empty.
            using var user = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                "Software\\Microsoft\\Windows NT\\CurrentVersion\\Devices");
            if (user != null)
                foreach (var n in user.GetValueNames())
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n);
        }
        catch { }
        // The machine-wide Printers key is read only when the per-user key gave no names, so the
        // two lists are never merged.
        if (names.Count == 0)
        {
            try
            {
                using var all = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers");
                if (all != null) names.AddRange(all.GetSubKeyNames());
            }
            catch { }
        }
        return names;
    }

    private Control WorkDesk(JsonElement r)
        => DeskShell("Work orders", "Open a row for the printed work order.", null,
            DeskCard(DeskTable(r, idx =>
            {
                int id = JsonFields.I(DeskAt(r, idx), "id");
                // Ids below 1 are ignored, so a row without an id does nothing.
                if (id < 1) return;
                // The id is stored before the back target is set and the render runs.
                _billWo = id;
                ArmWorkBack("screen");
                Guard(RenderWorkOrderDesk);
            })));

    private Control BudgetDesk(JsonElement r)
    {
        var box = new StackPanel { Spacing = 4 };
        box.Children.Add(new TextBlock { Text = "Money in and out", FontWeight = FontWeight.Bold, FontSize = 14 });
        foreach (var row in JsonFields.List(r, "weeks"))
        {
            double into = JsonFields.D(row, "in");
            double outOf = JsonFields.D(row, "out");
            // There are three fixed 120-pixel columns: the week label, money in, and money out.
            var line = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("120,120,120"), Margin = new Avalonia.Thickness(0, 2) };
            line.Children.Add(new TextBlock { Text = JsonFields.S(row, "label"), FontWeight = FontWeight.SemiBold, [Avalonia.Controls.Grid.ColumnProperty] = 0 });
            // Column 1 holds collected payments in. Column 2 holds approved payroll out, as the
            // subtitle says.
            line.Children.Add(InCell(Money0(into), 1));
            line.Children.Add(InCell(Money0(outOf), 2));
            box.Children.Add(line);
        }
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(DeskCard(new Avalonia.Controls.Border { Padding = new Avalonia.Thickness(12), Child = box }));
        // The detail table is added only when there are records. Its click action does nothing.
        if (DeskRecs(r).Count > 0)
            body.Children.Add(DeskCard(DeskTable(r, _ => { })));
        return DeskShell("Weekly Budget", "Collected payments in, approved payroll out.", null,
            new ScrollViewer { Content = body });
    }

    // The settings rows' targets, mapped onto this app's settings pages and screens — the same ones
    // BuildSettingsDesk's cards (MainWindow.SettingsDeskBuilder.cs) open.
    private enum Mode { Website, Bookings, Lost, Checklists, Reviews, Email, Dispatch, WorkOrders, Employees }

    private void Desk(Mode mode) => _ = Guard(() => mode switch
    {
        Mode.Lost => OpenSettingsPage("portal"),
        Mode.Website => OpenScreen("website"),
        Mode.Bookings => OpenScreen("bookings"),
        Mode.Checklists => OpenScreen("checklists"),
        Mode.Reviews => OpenScreen("reviews"),
        Mode.Email => OpenScreen("mail"),
        Mode.Dispatch => OpenScreen("dispatch"),
        Mode.WorkOrders => OpenScreen("workorders"),
        _ => OpenScreen("staff"),
    });

    private void RunDeskHub(string hub) => _ = Guard(() => OpenSettingsPage(hub switch
    {
        "look" => "provider_colors",
        // The card processor's page is saved and cleared as "processors" (MainWindow.PortalDocsStripeSaves.cs), so it opens there.
        "hub:pay" => "processors",
        "portals" => "portal",
        "comms" => "comms",
        "hub:templates" => "email_templates",
        "hub:sms" => "sms_templates",
        "marketing-manage" => "review_links",
        "marketing-send" => "review_request",
        "marketing-sources" => "referrals",
        _ => hub,
    }));

    private void Open(string page) => _ = Guard(() => page switch
    {
        "backup-restore" => OpenBackupDesk(),
        // The documents page saves under company_docs (MainWindow.PortalDocsStripeSaves.cs), so it opens there.
        "owner-setup" => OpenSettingsPage("company_docs"),
        "ui-settings" => OpenSettingsPage("status_colors"),
        "service-templates" => OpenSettingsPage("service_types"),
        _ => OpenSettingsPage(page),
    });

    private void ColorTick(string key, string title, string blurb) =>
        _ = Guard(() => OpenSettingsPage(key switch { "co_payments" => "pay_methods", "cal_status" => "status_colors", _ => key }));

    private void EditCompany() => _ = Guard(() => OpenSettingsPage("company"));
    private void CancelPolicy() => _ = Guard(() => OpenSettingsPage("cancel_policy"));
    private void EditWebsite() => _ = Guard(() => OpenSettingsPage("website"));
    private void OpenBankDesk() => _ = Guard(() => OpenScreen("books"));
    private void OpenCommercialRates() => _ = Guard(() => OpenSettingsPage("commercial_rates"));
    private void EditDurationTable() => _ = Guard(() => OpenSettingsPage("job_duration"));
    private void EditBookingEmail(bool confirmed) =>
        _ = Guard(() => OpenSettingsPage("email_templates", confirmed ? "booking-confirmed" : "booking-thank-you"));

    // The "Print" and "Save as PDF" button colours of the payroll report.
    private const string Blue = "#2563EB";
    private const string Green = "#059669";

    // A labelled box filled from the desk record of the same name (its note holds the value).
    private TextBox Tb(JsonElement r, string label)
    {
        var rec = DeskRecs(r).FirstOrDefault(x => JsonFields.S(x, "name") == label);
        return new TextBox { Text = rec.ValueKind == JsonValueKind.Object ? JsonFields.S(rec, "note") : "", Watermark = label };
    }

    private void ToastMessage(string text, bool ok) => Toast(text, !ok);

    // The server's explanation of a desk, in a card: its title, body and details.
    private void ShowExplain(string caption, string title, string body, string details)
    {
        var view = new StackPanel { Spacing = 8 };
        view.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
        if (body.Length > 0) view.Children.Add(new TextBlock { Text = body, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        if (details.Length > 0) view.Children.Add(new TextBlock { Text = details, FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        ShowCard(caption, view, 520);
    }

    // Writes a server PDF under %TEMP%\WelriNexPdf, as OpenServerPdf does, and returns its path.
    private static string SavePdf(byte[] data, string name)
    {
        string file = string.IsNullOrWhiteSpace(name) ? "form.pdf" : name;
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelriNexPdf");
        System.IO.Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, System.Text.RegularExpressions.Regex.Replace(file, "[^A-Za-z0-9._-]", "_"));
        System.IO.File.WriteAllBytes(path, data);
        return path;
    }

    // A file:// address as a plain local path; anything else is returned as it is.
    private static string LocalFromUrl(string path) =>
        Uri.TryCreate(path, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath : path;

    private static TextBlock InCell(string text, int col)
    {
        var t = new TextBlock { Text = text, FontWeight = FontWeight.SemiBold };
        // Without SetColumn, the cell would sit in column 0 on top of the week label.
        Avalonia.Controls.Grid.SetColumn(t, col);
        return t;
    }
}
