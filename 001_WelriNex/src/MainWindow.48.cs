using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json;
using System.Net;

namespace WelriNex;

public partial class MainWindow : Window
{
    // MvApi's client and the server's address (the WELRINEX_API setting), for the pages that build
    // their own requests: the job site's logged_in pages and the books journal.
    private HttpClient Http => _api.Http;
    private static string Site => Api.BaseUrl;
    private static string BooksApi => Api.BaseUrl + "/api/books";

    // Opens a job page over the main area under a Back bar with its title. Back puts back what the
    // page covered, then runs onBack (the caller's redraw of the card or list).
    Task Push(Control page, string title, Action? onBack = null)
    {
        if (_host == null) return Task.CompletedTask;
        var covered = _host.Children.ToList();
        var back = new Button { Content = "← Back", Cursor = new Cursor(StandardCursorType.Hand) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(12, 8) };
        bar.Children.Add(back);
        bar.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
        var shell = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        shell.Children.Add(bar);
        shell.Children.Add(new ScrollViewer { Content = page });
        back.Click += (_, _) =>
        {
            _host.Children.Clear();
            foreach (var c in covered) _host.Children.Add(c);
            onBack?.Invoke();
        };
        _host.Children.Clear();
        _host.Children.Add(shell);
        return Task.CompletedTask;
    }

    Control JobRow(JsonElement job)
    {
        // Clone gives an element that stays valid after the parsed document is disposed. The
        // rebuild callbacks below use this snapshot to redraw the card later.
        JsonElement snap = job.Clone();
        bool cancelled = JsonFields.B(job, "cancelled");
        bool completed = JsonFields.B(job, "completed");
        string status = JsonFields.S(job, "status");
        // Cancelled takes priority over completed for the row fill. Everything else gets the
        // default fill.
        string rowColor = cancelled ? "#FEF2F2" : completed ? "#ECFDF5" : "#F5F3FF";
        // The badge letter is the first letter of the status, uppercased. It is "A" when the
        // status is empty, to match the "Active" label used for the badge text.
        string badgeLetter = status.Length > 0 ? status.Substring(0, 1).ToUpperInvariant() : "A";
        string badgeColor = cancelled ? "#E11D48" : completed ? "#059669" : "#7C3AED";
        // These overrides change only the badge letter and colour, not the row fill. "Stand" is
        // tested last, so a status containing both words ends up as S.
        if (status.Contains("Hold", StringComparison.OrdinalIgnoreCase)) { badgeLetter = "H"; badgeColor = "#D97706"; }
        if (status.Contains("Stand", StringComparison.OrdinalIgnoreCase)) { badgeLetter = "S"; badgeColor = "#0369A1"; }

        string name = JsonFields.S(job, "name");
        string time = JsonFields.S(job, "time");
        string end = JsonFields.S(job, "end");
        // Empty parts are dropped so the joined address never has stray separators like ", , ".
        string address = string.Join(", ", new[] { JsonFields.S(job, "address"), JsonFields.S(job, "city"), JsonFields.S(job, "state"), JsonFields.S(job, "zip") }.Where(s => s.Length > 0));
        // An invoice id of "0" counts as no invoice, the same as an empty one.
        bool hasInvoice = JsonFields.S(job, "invoice_id").Length > 0 && JsonFields.S(job, "invoice_id") != "0";
        bool paid = JsonFields.B(job, "paid");
        bool hasWorkOrder = JsonFields.S(job, "work_order_id").Length > 0 && JsonFields.S(job, "work_order_id") != "0";

        string email = JsonFields.S(job, "email");
        string phone = JsonFields.S(job, "phone");

        // Declared before the lambdas that capture it and assigned near the end. The handlers read
        // it only when clicked, after the card exists.
        Border card = null!;
        var text = new StackPanel { Spacing = 1, Cursor = new Cursor(StandardCursorType.Hand) };
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Inlines!.Add(new Run(name) { FontWeight = FontWeight.Bold, FontSize = 16, Foreground = BrushOf("#0F172A") });
        var service = JsonFields.S(job, "service");
        if (service.Length > 0) title.Inlines.Add(new Run("   " + service) { FontSize = 12, Foreground = BrushOf("#475569") });
        if (cancelled) title.TextDecorations = TextDecorations.Strikethrough;
        var when = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        when.Children.Add(new TextBlock { Text = Ico(0xE77B), FontFamily = IconFont, FontSize = 16, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center });
        when.Children.Add(title);
        text.Children.Add(when);
        text.Children.Add(new TextBlock { Text = address, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis });

        // contact block: phone and email in their own aligned columns.
        var contact = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 1, 8, 0) };
        if (phone.Length > 0)
        {
            var pb = LinkText(phone); pb.HorizontalAlignment = HorizontalAlignment.Left;
            pb.Click += (_, _) => { _ = Clipboard?.SetTextAsync(phone); Notice("Phone number copied."); };
            contact.Children.Add(pb);
        }
        if (email.Length > 0)
        {
            var eb = LinkText(email); eb.HorizontalAlignment = HorizontalAlignment.Left;
            eb.Click += (_, _) => { _ = Clipboard?.SetTextAsync(email); Notice("Email copied."); };
            var er = MailRow(eb, "#1D4ED8");
            // The phone sits in column 0 by default. The email takes column 1 next to it, or spans
            // both columns when there is no phone.
            Grid.SetColumn(er, phone.Length > 0 ? 1 : 0);
            Grid.SetColumnSpan(er, phone.Length > 0 ? 1 : 2);
            contact.Children.Add(er);
        }
        else
        {
            var add = new Button { Background = Brushes.Transparent, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = "Click here to add Email", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#DC2626"), TextDecorations = TextDecorations.Underline } };
            // The pattern rejects both null and empty input. A typed address is only copied to the
            // clipboard.
            add.Click += async (_, _) => { if (await TextPrompt("Add a customer email address", "someone@example.com") is { Length: > 0 } typed) { _ = Clipboard?.SetTextAsync(typed); Notice("Email copied."); } };
            var ar = MailRow(add, "#DC2626");
            // Uses the same column rule as the email row, so the prompt lines up in the same
            // place.
            Grid.SetColumn(ar, phone.Length > 0 ? 1 : 0);
            Grid.SetColumnSpan(ar, phone.Length > 0 ? 1 : 2);
            contact.Children.Add(ar);
        }
        if (contact.Children.Count > 0) text.Children.Add(contact);
        // On return, the list is reloaded only when the current page is a ListView.
        text.PointerPressed += (_, _) => { _ = Push(DetailPage(job), "Appointment Details", () => { if (Current() is ListView v) _ = Populate(v, false); }); };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var actionLabels = new List<TextBlock>();
        // The card's builders and its relayout live on the AppointmentCard2 closure, which holds this row's state.
        var row = new AppointmentCard2 { Owner = this, snap = snap, job = job, name = name, time = time, end = end, phone = phone, email = email, status = status, actions = actions, actionLabels = actionLabels, text = text };
        // Closing the edit page swaps this card for one rebuilt from the snapshot.
        actions.Children.Add(row.BuildActionButton(0xE70F, "APPT", "Edit appointment", "#EDE9FE", "#5B21B6", false, () => { _ = Push(EditPage(job), ApptTitle(job), () => Swap(card, JobRow(snap), JobId(snap))); }));
        actions.Children.Add(row.BuildActionButton(hasInvoice ? 0xE890 : 0xE710, "INV", hasInvoice ? "Invoice on file" : "No invoice yet", hasInvoice ? "#ECFDF5" : "#F8FAFC", "#0F172A", hasInvoice, () =>
        {
            string invUrl = JsonFields.S(job, "invoice_url");
            // A stored invoice link opens in the browser. Without an invoice, or without a link,
            // the invoice page opens in the app.
            if (hasInvoice && invUrl.Length > 0) OpenWeb(ResolveHref(invUrl, Site));
            else _ = Push(InvoicePage(job, username), ApptTitle(job), () => Swap(card, JobRow(snap), JobId(snap)));
        }));
        actions.Children.Add(row.BuildActionButton(0xE734, "REV", "Review request", "#FFFBEB", "#92400E", false, async () =>
        {
            int jobId = JsonFields.I(job, "id");
            // Ids below 1 are never sent to the server.
            if (jobId < 1) return;
            string link = await Http.GetStringAsync($"{Site}/logged_in/provider_appointments.php?get_stats=1&extra=review_link&job_id={jobId}");
            // A reply of one character or less, or "0", means the appointment has no review link.
            // Any other reply is treated as the link itself.
            if (link.Length <= 1 || link.Equals("0", StringComparison.OrdinalIgnoreCase)) { Notice("This appointment does not have a review link yet."); return; }
            _ = Clipboard?.SetTextAsync(link); Notice("Review request link copied.");
        }));
        actions.Children.Add(row.BuildActionButton(0xE8A5, "W.O.", hasWorkOrder ? "Work order attached" : "No work order yet", hasWorkOrder ? "#ECFDF5" : "#F8FAFC", "#0F172A", hasWorkOrder, async () =>
        {
            int jobId = JsonFields.I(job, "id");
            string wo = JsonFields.S(job, "work_order_id");
            // An existing work order is opened directly, and no new one is created.
            if (hasWorkOrder)
            {
                if (wo.Length > 0 && wo != "0") OpenWeb($"{Site}/logged_in/provider_work_orders.php?id={Uri.EscapeDataString(wo)}&display=Edit");
                return;
            }
            // No work order yet - create a blank one for this appointment, then open it.
            string new_id = await Http.GetStringAsync($"{Site}/logged_in/provider_appointments.php?recurring=&need_work=1&job_number={jobId}&new_work_order=1");
            // The reply is trimmed first, so a padded "0" still counts as a failure.
            new_id = new_id.Trim();
            if (new_id.Length == 0 || new_id == "0") { Notice("A work order could not be created for this appointment."); return; }
            OpenWeb($"{Site}/logged_in/provider_work_orders.php?id={Uri.EscapeDataString(new_id)}&display=Edit");
        }));
        actions.Children.Add(row.BuildActionButton(0xE8C7, paid ? "PAID" : "PAY", paid ? "Invoice paid" : "Not paid yet", paid ? "#D1FAE5" : "#FFF7ED", paid ? "#047857" : "#9A3412", paid, () => { _ = Push(PaymentPage(job, username), ApptTitle(job), () => Swap(card, JobRow(snap), JobId(snap))); }));
        string maps = "https://www.google.com/maps/dir/?api=1&destination=" + Uri.EscapeDataString(address);
        actions.Children.Add(row.BuildActionButton(0xE707, "", "Map this address", "#EFF6FF", "#1D4ED8", false, () => Launch(maps)));

        var menuStack = new StackPanel { MinWidth = 220, Spacing = 6 };
        row.menuStack = menuStack; row.maps = maps;
        // 31 is the length of "customer_media_library.php?tab=". The five characters after that
        // marker are parsed as the company number. If parsing fails or the number is 0 or less,
        // the plain appointments page opens instead.
        row.AddMenuButton("Customer Media", async () => { string z = await Http.GetStringAsync($"{Site}/logged_in/resources/customer_management_tool_jobs.php?select_job_number={JsonFields.I(job, "id")}"); int tab = z.IndexOf("customer_media_library.php?tab=", StringComparison.OrdinalIgnoreCase); OpenWeb(tab >= 0 && int.TryParse(z.Substring(tab + 31, 5), out int c) && c > 0 ? $"{Site}/logged_in/customer_appointments.php?company={c}&tab=3" : $"{Site}/logged_in/provider_appointments.php"); });
        row.AddMenuButton("Export W.O. PDF", () => { OpenWeb($"{Site}/logged_in/work_order_pdf_exporter.php?workOrderId={JsonFields.S(job, "id")}"); return Task.CompletedTask; });
        row.AddMenuButton("Email Customer", () => _ = Push(EmailPage(job), ApptTitle(job), () => Swap(card, JobRow(snap), JobId(snap))));
        row.AddMenuButton("1-Day T/O", () => { OpenWeb($"{Site}/logged_in/provider_appointments.php?turnover=1&editable=1&job_number={JsonFields.I(job, "id")}"); return Task.CompletedTask; });
        // The label order is paid first, then an existing invoice, then neither. The URL is the
        // same in all three cases.
        row.AddMenuButton(paid ? "Modify Invoice" : hasInvoice ? "Edit and Bill" : "Complete & Bill", () => { OpenWeb($"{Site}/logged_in/invoice.php?from_job=1&id={JsonFields.I(job, "id")}"); return Task.CompletedTask; });
        row.AddMenuButton("Issue Refund", async () =>
        {
            int jobId = JsonFields.I(job, "id");
            if (jobId < 1) return;
            string page = await Http.GetStringAsync($"{Site}/logged_in/import_appointments_tool.php?edit_job=1&job_number={jobId}");
            // A refund is offered only when the edit page contains the quick_refund=1 marker.
            if (page.IndexOf("quick_refund=1", StringComparison.OrdinalIgnoreCase) < 0) { Notice("This appointment does not have a payment to refund yet."); return; }
            if (await ConfirmAsync($"Process a refund for {JsonFields.S(job, "name")}?", "") != true) return;
            string r = await Http.GetStringAsync($"{Site}/logged_in/import_appointments_tool.php?quick_refund=1&job_id={jobId}");
            // Success is recognised only by these phrases in the reply.
            bool ok = r.Contains("Refund Successful") || r.Contains("successfully Refunded") || r.Contains("full or partial refund");
            int i = r.Replace("*hide_refund*", "").IndexOf('*');
            // Both branches strip the hide_refund marker, the br tags and the script snippet, so
            // the notice shows plain text.
            string message = (ok ? System.Net.WebUtility.HtmlDecode(i >= 0 ? r.Substring(i + 1) : "The refund was processed.") : System.Net.WebUtility.HtmlDecode(ExtractMessage(r, "The refund did not complete.")).Replace("*hide_refund*", "").Trim()).Replace("<br>", " ").Replace("<br />", " ").Replace("<script>$('#hide_refund').remove();</script>", "").Trim();
            Notice(message);
            // The card is rebuilt only after a successful refund.
            if (ok) Swap(card, JobRow(snap), jobId);
        });
        row.AddMenuButton("Edit recurring services", () => { OpenWeb($"{Site}/logged_in/recurring_appointments.php?job_id={JsonFields.I(job, "id")}"); return Task.CompletedTask; });
        // Deleting is available only to office admins.
        if (OfficeAdmin()) row.AddMenuButton("Delete Appointment", async () =>
        {
            // Billed appointments ask for permanent deletion. All others get the move-to-trash
            // wording.
            if (JsonFields.B(job, "billed_locked"))
            {
                if (await ConfirmAsync(JsonFields.S(job, "name") + " is already billed. Delete it permanently?", "") != true) return;
            }
            else if (await ConfirmAsync("Move " + JsonFields.S(job, "name") + "?", "This appointment will be moved to trash. A supervisor can restore it later.") != true) return;
            // The card leaves the list before the server call is awaited.
            Remove(card, JobId(job), JsonFields.S(job, "name"));
            await Deletion(JobId(job), "provider_appointments.php");
        });

        var more = row.BuildActionButton(0xE70D, "MORE", "More actions", "#E0F2FE", "#075985", false, () => row.AddMenuButton("Edit Appointment", () => _ = Push(DetailPage(job), $"Edit Appointment - {JsonFields.S(job, "time")}" + (JsonFields.S(job, "end").Length > 0 ? $"-{JsonFields.S(job, "end")}" : ""), () => Swap(card, JobRow(snap), JsonFields.I(snap, "id")))));
        actions.Children.Add(more);

        bool turnover = JsonFields.B(job, "turnover");
        // The column is 2 px wider than the clock panel in both modes: 68 versus 66, and 46 versus
        // 44.
        int clockW = turnover ? 68 : 46;
        var clock = new StackPanel { Width = turnover ? 66 : 44, Spacing = -1, VerticalAlignment = VerticalAlignment.Center };
        row.clock = clock; row.clockW = clockW;
        row.AddStatusChip(time, turnover);
        if (end.Length > 0) { clock.Children.Add(new TextBlock { Text = "–", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#475569"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, -1, 0, -1) }); row.AddStatusChip(end, false); }
        // The columns are clock, text, and an auto-sized side with the price, badges and buttons.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions($"{clockW},*,Auto"), MinHeight = 52, Margin = new Thickness(8, 0, 0, 0) };
        body.Children.Add(clock);
        var middle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), HorizontalAlignment = HorizontalAlignment.Stretch };
        text.HorizontalAlignment = HorizontalAlignment.Stretch;
        middle.Children.Add(text);
        // Not hit-testable, so the watermark and stamp in this column never take pointer input.
        var gap = new Grid { Width = 64, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
        string watermark = WmKind(service);
        if (watermark.Length > 0) gap.Children.Add(new WmMark { Kind = watermark, Center = true, Width = 60, Height = 44, Opacity = 0.62, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var stamp = ApptMark(job, service, status, cancelled, completed);
        // The stamp is added only when ApptMark returns a value, which is deconstructed into text,
        // colour and opacity.
        if (stamp is (var mark, var stampColor, var markOpacity)) gap.Children.Add(new TextBlock { Text = mark, FontSize = 30, FontWeight = FontWeight.Black, Foreground = BrushOf(stampColor), Opacity = markOpacity, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, IsHitTestVisible = false });
        Grid.SetColumn(gap, 1);
        middle.Children.Add(gap);
        Grid.SetColumn(middle, 1);
        body.Children.Add(middle);

        // A price of 0 or less shows nothing.
        var price = new TextBlock { Text = JsonFields.D(job, "price") > 0 ? Money(JsonFields.D(job, "price")) : "", FontWeight = FontWeight.Bold, FontSize = 12, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Right };
        string providerColor = JsonFields.S(job, "color"); if (providerColor.Length == 0) providerColor = "#94A3B8";
        // "Unassigned" becomes light grey only when the job gives no colour of its own.
        string providerName = JsonFields.S(job, "provider"); if (providerName.Length == 0 || providerName.Equals("Unassigned", StringComparison.OrdinalIgnoreCase)) { providerName = "Unassigned"; if (JsonFields.S(job, "color").Length == 0) providerColor = "#E2E8F0"; }
        var providerPill = new Border { Background = BrushOf(providerColor), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = providerName, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf(ReadableInk(providerColor)), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 128 } };
        ToolTip.SetTip(providerPill, providerName);
        // Completed jobs always read "Finished", whatever the status text says.
        string statusName = completed ? "Finished" : status.Length > 0 ? status : "Active";
        var badge = new Button { Background = BrushOf(badgeColor), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = $"{badgeLetter}  {statusName}", FontSize = 9, Foreground = Brushes.White, FontWeight = FontWeight.Bold } };
        ToolTip.SetTip(badge, "Change status");
        badge.Click += async (_, _) => await PickQuickStatus(badge, job, status);
        var priceBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        priceBox.Children.Add(price);
        priceBox.Children.Add(providerPill);
        priceBox.Children.Add(badge);
        var side = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        side.Children.Add(priceBox);
        side.Children.Add(actions);
        Grid.SetColumn(side, 2);
        body.Children.Add(side);
        // The border uses the badge colour, so the Hold and Standby overrides also recolour the
        // border.
        card = new Border { Background = BrushOf(rowColor), BorderBrush = BrushOf(badgeColor), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 4, 6, 4), Margin = new Thickness(0, 0, 2, 0), ClipToBounds = true };
        // The 6 px first column is the provider colour strip.
        var cardBody = new Grid { ColumnDefinitions = new ColumnDefinitions("6,*") };
        cardBody.Children.Add(new Border { Background = BrushOf(providerColor) });
        Grid.SetColumn(body, 1); cardBody.Children.Add(body);
        card.Child = cardBody;
        // Both triggers are needed: resizing after a layout change, and the first measure once the
        // card is on screen.
        row.card = card; row.gap = gap; row.stamp = stamp; row.badge = badge;
        card.SizeChanged += (_, _) => row.RelayoutActions();
        card.AttachedToVisualTree += (_, _) => row.RelayoutActions();
        return card;
    }

    // A one-line notice from a row action goes to the footer.
    void Notice(string message) => Toast(message);

    Task PickQuickStatus(Control anchor, JsonElement job, string current)
    {
        // No menu opens for ids below 1.
        int id = JsonFields.I(job, "id"); if (id < 1) return Task.CompletedTask;
        // An empty status counts as "Active", so that row shows as selected.
        string now = current.Trim(); if (now.Length == 0) now = "Active";
        var options = new[]
        {
            ("Active", "Active", "#7C3AED"), ("Completed", "Finished", "#059669"),
            ("Hold", "Hold", "#D97706"), ("Cancelled", "Cancel", "#DC2626"),
            ("Stand by", "Standby", "#0284C7"), ("Locked Out", "Locked", "#9F1239"),
            ("Bump", "Bump", "#6D28D9")
        };
        var list = new StackPanel { MinWidth = 220, Spacing = 2 };
        list.Children.Add(new TextBlock { Text = "Appointment status", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(8, 4, 8, 2) });
        foreach (var (key, label, color) in options)
        {
            // The server may report a completed job as "Done" or "Finished". Both still mark the
            // Completed row.
            bool same = now.Equals(key, StringComparison.OrdinalIgnoreCase) || (key == "Completed" && (now.Equals("Done", StringComparison.OrdinalIgnoreCase) || now.Equals("Finished", StringComparison.OrdinalIgnoreCase)));
            var row = new Button
            {
                Background = same ? BrushOf(color) : Brushes.White,
                BorderBrush = BrushOf(color), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = (same ? "●  " : "○  ") + label, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = same ? Brushes.White : BrushOf("#0F172A") }
            };
            row.Click += async (_, _) =>
            {
                // The form sends the option key, not the shorter display label.
                var r = new System.Net.Http.FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("quick_status", key),
                    new KeyValuePair<string, string>("job_id", id.ToString())
                });
                string reply = (await (await Http.PostAsync($"{Site}/logged_in/icons.php", r)).Content.ReadAsStringAsync()).Trim();
                // The menu closes before the reply is checked, whether or not the change
                // succeeded.
                Dismiss();
                // Only a reply of "OK", in any letter case, counts as success. Anything else is
                // shown to the user as the error text.
                if (reply.Equals("OK", StringComparison.OrdinalIgnoreCase)) { if (Current() is ListView v) _ = Populate(v, false); }
                else Notice(reply.Length > 0 ? reply : "The status could not be changed.");
            };
            list.Children.Add(row);
        }
        ShowMenu(anchor, list, PlacementMode.Bottom);
        return Task.CompletedTask;
    }

    // Pick black or white letters, whichever reads better on the given color.
    static string ReadableInk(string hex)
    {
        // This converts an sRGB channel to linear light. For example, 124/255 = 0.486 becomes
        // about 0.201.
        static double Channel(byte v) { double c = v / 255d; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        // #7C3AED gives a luminance of about 0.13, so it gets white text. #E2E8F0 gives about
        // 0.80, so it gets dark text. A colour that cannot be parsed falls back to dark text.
        try { var c = Color.Parse(hex); double luminance = 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B); return luminance > 0.42 ? "#0F172A" : "#FFFFFF"; }
        catch { return "#0F172A"; }
    }
}

// The service watermark in an appointment row's gap column: the kind in faint capitals, centred
// or at the left, shrunk to the width when it is long.
internal sealed class WmMark : Control
{
    public string Kind { get; set; } = "";
    public bool Center { get; set; }

    public override void Render(DrawingContext dc)
    {
        if (Kind.Length == 0 || Bounds.Width < 8 || Bounds.Height < 8) return;
        var text = new FormattedText(Kind.ToUpperInvariant(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Black), Bounds.Height * 0.45, Brushes.SlateGray);
        if (text.Width > Bounds.Width) text.SetFontSize(Bounds.Height * 0.45 * Bounds.Width / text.Width);
        dc.DrawText(text, new Point(Center ? (Bounds.Width - text.Width) / 2 : 0, (Bounds.Height - text.Height) / 2));
    }
}
