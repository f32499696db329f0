/*
 * Builds the dashboard card for one appointment from its JSON object and hands its parts to a
 * DashAppointmentCard closure, whose handlers serve the action buttons and the MORE menu and which
 * relays out the actions when the card is resized or attached. Colours come from cancelled, then
 * completed, then the status text. The clock, text, watermark gap and price, provider and status
 * column sit in a three-column grid. The status badge opens PickQuickStatus, a menu with one
 * StatusOption per status. ReadableInk picks a legible letter colour, and WmMark draws the service
 * word faintly, scaled to fit.
 */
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
    // MvApi's client, for the update download (MainWindow_About.cs).
    private HttpClient Http => _api.Http;

    Control JobRow(JsonElement job)
    {
        // A cloned JsonElement stays usable after the JsonDocument behind job is disposed, so
        // closures that outlive the redraw get snap.
        JsonElement snap = job.Clone();
        bool cancelled = JsonFields.B(job, "cancelled");
        bool completed = JsonFields.B(job, "completed");
        string status = JsonFields.S(job, "status");
        // Cancelled wins over completed, so a job flagged both is shown red; neither gives the
        // violet active tint.
        string rowColor = cancelled ? "#FEF2F2" : completed ? "#ECFDF5" : "#F5F3FF";
        // The first letter of the status, uppercased, becomes the badge letter ("bump" gives B);
        // an empty status falls back to A.
        string badgeLetter = status.Length > 0 ? status.Substring(0, 1).ToUpperInvariant() : "A";
        string badgeColor = cancelled ? "#E11D48" : completed ? "#059669" : "#7C3AED";
        // These two checks run in order, so a status containing both "Hold" and "Stand" ends as S.
        if (status.Contains("Hold", StringComparison.OrdinalIgnoreCase)) { badgeLetter = "H"; badgeColor = "#D97706"; }
        if (status.Contains("Stand", StringComparison.OrdinalIgnoreCase)) { badgeLetter = "S"; badgeColor = "#0369A1"; }

        string name = JsonFields.S(job, "name");
        string time = JsonFields.S(job, "time");
        string end = JsonFields.S(job, "end");
        // Only non-empty parts are joined: address "1 Main", city "", state "TX", zip "75001"
        // gives "1 Main, TX, 75001".
        string address = string.Join(", ", new[] { JsonFields.S(job, "address"), JsonFields.S(job, "city"), JsonFields.S(job, "state"), JsonFields.S(job, "zip") }.Where(s => s.Length > 0));
        // An empty id and the id "0" both mean no invoice; the work order test below uses the same
        // rule.
        bool hasInvoice = JsonFields.S(job, "invoice_id").Length > 0 && JsonFields.S(job, "invoice_id") != "0";
        bool paid = JsonFields.B(job, "paid");
        bool hasWorkOrder = JsonFields.S(job, "work_order_id").Length > 0 && JsonFields.S(job, "work_order_id") != "0";

        string email = JsonFields.S(job, "email");
        string phone = JsonFields.S(job, "phone");

        // Declared here and assigned only near the end, once the body is built, and then passed to
        // the row closure.
        Border card = null!;
        var text = new StackPanel { Spacing = 1, Cursor = new Cursor(StandardCursorType.Hand) };
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Inlines!.Add(new Run(name) { FontWeight = FontWeight.Bold, FontSize = 16, Foreground = BrushOf("#0F172A") });
        var service = JsonFields.S(job, "service");
        // The service follows the bold name in the same wrap, three spaces apart and smaller.
        if (service.Length > 0) title.Inlines.Add(new Run("   " + service) { FontSize = 12, Foreground = BrushOf("#475569") });
        if (cancelled) title.TextDecorations = TextDecorations.Strikethrough;
        var when = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Icon glyph from IconFont drawn before the title.
        when.Children.Add(new TextBlock { Text = Ico(0xE77B), FontFamily = IconFont, FontSize = 16, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center });
        when.Children.Add(title);
        text.Children.Add(when);
        // The address stays on one line and is cut with an ellipsis rather than pushing the card
        // taller.
        text.Children.Add(new TextBlock { Text = address, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis });

        // contact block: phone and email in their own aligned columns.
        var contact = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 1, 8, 0) };
        // With no column set, the phone link takes column 0.
        if (phone.Length > 0)
        {
            var pb = LinkText(phone); pb.HorizontalAlignment = HorizontalAlignment.Left;
            // The copy is started without awaiting it, so the notice appears at once.
            pb.Click += (_, _) => { _ = Clipboard?.SetTextAsync(phone); Notice("Phone number copied."); };
            contact.Children.Add(pb);
        }
        if (email.Length > 0)
        {
            var eb = LinkText(email); eb.HorizontalAlignment = HorizontalAlignment.Left;
            eb.Click += (_, _) => { _ = Clipboard?.SetTextAsync(email); Notice("Email copied."); };
            var er = MailRow(eb, "#1D4ED8");
            // Beside a phone the email takes column 1 alone; without one it starts at column 0 and
            // spans both columns.
            Grid.SetColumn(er, phone.Length > 0 ? 1 : 0);
            Grid.SetColumnSpan(er, phone.Length > 0 ? 1 : 2);
            contact.Children.Add(er);
        }
        else
        {
            // With no email on file, a red underlined prompt takes the email's place, placed by
            // the same column rules.
            var add = new Button { Background = Brushes.Transparent, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = "Click here to add Email", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#DC2626"), TextDecorations = TextDecorations.Underline } };
            // Asks for the address and saves it on the client (client_email), as the card closure's OnAskEmailClicked does.
            add.Click += (_, _) => AskEmail(snap, name);
            var ar = MailRow(add, "#DC2626");
            Grid.SetColumn(ar, phone.Length > 0 ? 1 : 0);
            Grid.SetColumnSpan(ar, phone.Length > 0 ? 1 : 2);
            contact.Children.Add(ar);
        }
        if (contact.Children.Count > 0) text.Children.Add(contact);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var actionLabels = new List<TextBlock>();
        // The card's builders and its relayout live on the DashAppointmentCard closure, which holds this row's state.
        var row = new DashAppointmentCard { Owner = this, snap = snap, job = job, name = name, time = time, end = end, phone = phone, email = email, status = status, actions = actions, actionLabels = actionLabels, text = text };
        // Each action is the closure's desktop_api handler: pressing the text or APPT opens the appointment editor.
        text.PointerPressed += row.OnCardPressed;
        // Each button takes an icon glyph, a short label, a tooltip, background and text colours,
        // a flag that is true when the item already exists, and its handler.
        actions.Children.Add(row.BuildActionButton(0xE70F, "APPT", "Edit appointment", "#EDE9FE", "#5B21B6", false, row.OpenAppointmentEditor));
        // The glyph, tooltip and fill change with hasInvoice; the handler stays the same.
        actions.Children.Add(row.BuildActionButton(hasInvoice ? 0xE890 : 0xE710, "INV", hasInvoice ? "Invoice on file" : "No invoice yet", hasInvoice ? "#ECFDF5" : "#F8FAFC", "#0F172A", hasInvoice, row.OnInvoiceClicked));
        actions.Children.Add(row.BuildActionButton(0xE734, "REV", "Review request", "#FFFBEB", "#92400E", false, row.OnReviewClicked));
        actions.Children.Add(row.BuildActionButton(0xE8A5, "W.O.", hasWorkOrder ? "Work order attached" : "No work order yet", hasWorkOrder ? "#ECFDF5" : "#F8FAFC", "#0F172A", hasWorkOrder, row.OnWorkOrderClicked));
        // A paid job shows PAID in green; otherwise PAY in orange.
        actions.Children.Add(row.BuildActionButton(0xE8C7, paid ? "PAID" : "PAY", paid ? "Invoice paid" : "Not paid yet", paid ? "#D1FAE5" : "#FFF7ED", paid ? "#047857" : "#9A3412", paid, row.OnInvoicePaidClicked));
        // The address is escaped for the query, so "1 Main, TX" becomes "1%20Main%2C%20TX".
        string maps = "https://www.google.com/maps/dir/?api=1&destination=" + Uri.EscapeDataString(address);
        // An icon-only button. Its handler runs only on click, after row.maps is set just below.
        actions.Children.Add(row.BuildActionButton(0xE707, "", "Map this address", "#EFF6FF", "#1D4ED8", false, row.OpenMapsLink));

        var menuStack = new StackPanel { MinWidth = 220, Spacing = 6 };
        // Assigned before any menu entry is added below.
        row.menuStack = menuStack; row.maps = maps;
        // Gets the cloned snapshot rather than the live element.
        row.AddMenuButton("Customer Media", () => { OpenCustomerMedia(snap); return Task.CompletedTask; });
        row.AddMenuButton("Export W.O. PDF", row.PrintAppointmentPdf);
        // Opens a new message prefilled with a greeting that uses the customer's name.
        row.AddMenuButton("Email Customer", () => { OpenCompose(email, "Your appointment", "Hi " + name + ",\n\n", 0); return Task.CompletedTask; });
        row.AddMenuButton("1-Day T/O", row.FlagAppointmentAsync);
        // The label order is paid first, then an existing invoice, then neither. The bill flow is
        // the same in all three cases.
        row.AddMenuButton(paid ? "Modify Invoice" : hasInvoice ? "Edit and Bill" : "Complete & Bill", row.OpenBillFlowAsync);
        row.AddMenuButton("Issue Refund", row.OpenRefund);
        row.AddMenuButton("Edit recurring services", row.OpenRecurring);
        // The delete entry is added only for office admins.
        if (OfficeAdmin()) row.AddMenuButton("Delete Appointment", async () =>
        {
            // A billed and locked job gets a stronger warning with no detail line. Any other job
            // gets the trash wording. Anything but an explicit true cancels the delete.
            if (JsonFields.B(job, "billed_locked"))
            {
                if (await ConfirmAsync(JsonFields.S(job, "name") + " is already billed. Delete it permanently?", "") != true) return;
            }
            else if (await ConfirmAsync("Move " + JsonFields.S(job, "name") + "?", "This appointment will be moved to trash. A supervisor can restore it later.") != true) return;
            // appt_delete, then the dashboard redraws without the card.
            await row.DeleteAppointmentAsync();
        });

        // MORE drops the card's menu above; its last entry opens the appointment's action tiles.
        row.AddMenuButton("More actions", () => { row.OpenMenu(); return Task.CompletedTask; });
        // Declared before assignment so the lambda can pass the button itself to ShowMenu as the
        // anchor; it runs only on click, after the assignment.
        Button more = null!;
        more = row.BuildActionButton(0xE70D, "MORE", "More actions", "#E0F2FE", "#075985", false, () =>
        {
            // The menu keeps its one panel across openings: the last popup's frame lets go of it first.
            if (menuStack.Parent is Border old) old.Child = null;
            ShowMenu(more, menuStack, PlacementMode.Bottom);
        });
        actions.Children.Add(more);

        // A turnover job widens the clock column from 46 to 68. The clock panel is two pixels
        // narrower than its column.
        bool turnover = JsonFields.B(job, "turnover");
        int clockW = turnover ? 68 : 46;
        var clock = new StackPanel { Width = turnover ? 66 : 44, Spacing = -1, VerticalAlignment = VerticalAlignment.Center };
        // Stored on the closure before any chip is added.
        row.clock = clock; row.clockW = clockW;
        row.AddStatusChip(time, turnover);
        // With an end time, a dash and a second chip follow the start; the second chip is never
        // given the turnover flag.
        if (end.Length > 0) { clock.Children.Add(new TextBlock { Text = "–", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#475569"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, -1, 0, -1) }); row.AddStatusChip(end, false); }
        // Fixed clock width, then the stretching middle, then the side column sized to its
        // content; a turnover job gives "68,*,Auto".
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions($"{clockW},*,Auto"), MinHeight = 52, Margin = new Thickness(8, 0, 0, 0) };
        body.Children.Add(clock);
        var middle = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), HorizontalAlignment = HorizontalAlignment.Stretch };
        text.HorizontalAlignment = HorizontalAlignment.Stretch;
        middle.Children.Add(text);
        // The gap ignores pointer input, so it never takes clicks.
        var gap = new Grid { Width = 64, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch, IsHitTestVisible = false };
        string watermark = WmKind(service);
        if (watermark.Length > 0) gap.Children.Add(new WmMark { Kind = watermark, Center = true, Width = 60, Height = 44, Opacity = 0.62, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        var stamp = ApptMark(job, service, status, cancelled, completed);
        // The stamp text is added only when ApptMark returns a value; its mark, colour and opacity
        // come from the tuple.
        if (stamp is (var mark, var stampColor, var markOpacity)) gap.Children.Add(new TextBlock { Text = mark, FontSize = 30, FontWeight = FontWeight.Black, Foreground = BrushOf(stampColor), Opacity = markOpacity, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, IsHitTestVisible = false });
        Grid.SetColumn(gap, 1);
        middle.Children.Add(gap);
        Grid.SetColumn(middle, 1);
        body.Children.Add(middle);

        // A price of zero or less leaves the text empty instead of showing a zero amount.
        var price = new TextBlock { Text = JsonFields.D(job, "price") > 0 ? Money(JsonFields.D(job, "price")) : "", FontWeight = FontWeight.Bold, FontSize = 12, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Right };
        string providerColor = JsonFields.S(job, "color"); if (providerColor.Length == 0) providerColor = "#94A3B8";
        // An empty provider or "Unassigned" in any casing reads "Unassigned". The lighter grey
        // replaces the default only when the job gave no colour, so provider "" with colour
        // "#123456" keeps that colour.
        string providerName = JsonFields.S(job, "provider"); if (providerName.Length == 0 || providerName.Equals("Unassigned", StringComparison.OrdinalIgnoreCase)) { providerName = "Unassigned"; if (JsonFields.S(job, "color").Length == 0) providerColor = "#E2E8F0"; }
        // The name is capped at 128 wide with an ellipsis; the tooltip below carries the full
        // name.
        var providerPill = new Border { Background = BrushOf(providerColor), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = providerName, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf(ReadableInk(providerColor)), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 128 } };
        ToolTip.SetTip(providerPill, providerName);
        // A completed job always reads Finished; otherwise the status, or Active when it is empty.
        // Status "Hold" gives "H  Hold".
        string statusName = completed ? "Finished" : status.Length > 0 ? status : "Active";
        var badge = new Button { Background = BrushOf(badgeColor), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 1), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = $"{badgeLetter}  {statusName}", FontSize = 9, Foreground = Brushes.White, FontWeight = FontWeight.Bold } };
        ToolTip.SetTip(badge, "Change status");
        // The menu is built from the status the row was drawn with.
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
        // The border takes the badge colour, so cancelled, completed, hold and standby cards are
        // outlined to match their badge.
        card = new Border { Background = BrushOf(rowColor), BorderBrush = BrushOf(badgeColor), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(0, 4, 6, 4), Margin = new Thickness(0, 0, 2, 0), ClipToBounds = true };
        var cardBody = new Grid { ColumnDefinitions = new ColumnDefinitions("6,*") };
        // A 6-wide stripe in the provider colour runs down the card's left edge.
        cardBody.Children.Add(new Border { Background = BrushOf(providerColor) });
        Grid.SetColumn(body, 1); cardBody.Children.Add(body);
        card.Child = cardBody;
        row.card = card; row.gap = gap; row.stamp = stamp; row.badge = badge;
        // The action layout is redone whenever the card changes size and each time it enters the
        // visual tree.
        card.SizeChanged += (_, _) => row.RelayoutActions();
        card.AttachedToVisualTree += (_, _) => row.RelayoutActions();
        return card;
    }

    // A one-line notice from a row action goes to the footer.
    void Notice(string message) => Toast(message);

    /// <summary>
    /// The work is synchronous and the menu is shown before returning. A missing or non-positive id
    /// shows nothing; a blank current status counts as Active.
    /// </summary>
    Task PickQuickStatus(Control anchor, JsonElement job, string current)
    {
        int id = JsonFields.I(job, "id"); if (id < 1) return Task.CompletedTask;
        string now = current.Trim(); if (now.Length == 0) now = "Active";
        // Each option is (key sent to the server, shorter label shown, colour).
        var options = new[]
        {
            ("Active", "Active", "#7C3AED"), ("Completed", "Finished", "#059669"),
            ("Hold", "Hold", "#D97706"), ("Cancelled", "Cancel", "#DC2626"),
            ("Stand by", "Standby", "#0284C7"), ("Locked Out", "Locked", "#9F1239"),
            ("Bump", "Bump", "#6D28D9")
        };
        // One context holds the current status and id for all seven options.
        var context = new StatusContext { Owner = this, now = now, id = id };
        var list = new StackPanel { MinWidth = 220, Spacing = 2 };
        list.Children.Add(new TextBlock { Text = "Appointment status", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(8, 4, 8, 2) });
        foreach (var (key, label, color) in options)
        {
            // Matching ignores case. Completed also matches Done and Finished, so a current
            // "finished" marks the Completed row.
            bool same = now.Equals(key, StringComparison.OrdinalIgnoreCase) || (key == "Completed" && (now.Equals("Done", StringComparison.OrdinalIgnoreCase) || now.Equals("Finished", StringComparison.OrdinalIgnoreCase)));
            // The current option is filled with its colour and gets white text and a solid dot;
            // the others are white with an outline and a hollow dot.
            var row = new Button
            {
                Background = same ? BrushOf(color) : Brushes.White,
                BorderBrush = BrushOf(color), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = (same ? "●  " : "○  ") + label, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = same ? Brushes.White : BrushOf("#0F172A") }
            };
            // The option's closure closes the menu, confirms, sends the option key (not the shorter
            // label) as appt_status and redraws the dashboard.
            row.Click += new StatusOption { same = same, key = key, label = label, color = color, Context = context }.OnOptionClick;
            list.Children.Add(row);
        }
        ShowMenu(anchor, list, PlacementMode.Bottom);
        return Task.CompletedTask;
    }

    // The watermark kind is the service's first word ("Deep Clean" gives DEEP); no service, no mark.
    static string WmKind(string service) => service.Trim().Split(' ', 2)[0];

    // Pick black or white letters, whichever reads better on the given color.
    static string ReadableInk(string hex)
    {
        // Converts an 8-bit channel to linear light by the sRGB rule: a low linear segment below
        // 0.03928, a 2.4 power curve above it.
        static double Channel(byte v) { double c = v / 255d; return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4); }
        // Weights the linear channels into relative luminance; above 0.42, dark ink. White gives
        // 1.0 and dark ink; pure blue gives 0.0722 and white. A colour string that fails to parse
        // gets dark ink.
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
        // Nothing is drawn without a kind or when either side is under 8.
        if (Kind.Length == 0 || Bounds.Width < 8 || Bounds.Height < 8) return;
        // The font starts at 45% of the height; a 44-high mark gives 19.8.
        var text = new FormattedText(Kind.ToUpperInvariant(), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Black), Bounds.Height * 0.45, Brushes.SlateGray);
        // Scales the size by width over text width: at 19.8, a 90-wide word in 60 of space becomes
        // 13.2.
        if (text.Width > Bounds.Width) text.SetFontSize(Bounds.Height * 0.45 * Bounds.Width / text.Width);
        // Always centred vertically; horizontally centred only when Center is set, else drawn from
        // the left edge.
        dc.DrawText(text, new Point(Center ? (Bounds.Width - text.Width) / 2 : 0, (Bounds.Height - text.Height) / 2));
    }
}
