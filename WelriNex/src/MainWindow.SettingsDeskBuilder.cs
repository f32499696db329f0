/*
 * Builds the settings desk: a search box, a no-match notice and six folding groups of cards, all
 * appended to _settingsPage, which is then returned as one control. Each Group call wraps its
 * cards in a collapsible box, appends it to the page and records its search keys and open/close
 * actions in a shared list. The search box's TextChanged handler walks that list to hide, show,
 * unfold or fold groups. Cards hand off to OpenSettingsPage, OpenScreen or OpenBackupDesk. Small
 * nested classes hold the state behind invoice, report and website-desk buttons and make their
 * server calls through _api.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    // The settings desk's data and the page BuildSettingsDesk fills; Orange is its Save colour.
    private JsonElement _deskData;
    /// <summary>
    /// Nothing here creates this panel, so it must already exist before BuildSettingsDesk runs,
    /// because Group and the search setup add children to it directly.
    /// </summary>
    private StackPanel _settingsPage;
    private const string Orange = "#EA580C";

    // Everything in Settings, regrouped the way an owner thinks about it.
    Control BuildSettingsDesk()
    {
        var data = _deskData;
        var name = new TextBox { Text = _companyName };
        var phone = new TextBox { Text = JsonFields.S(data, "phone"), Watermark = "Phone" };
        var email = new TextBox { Text = JsonFields.S(data, "email"), Watermark = "Email" };
        var address = new TextBox { Text = JsonFields.S(data, "address"), Watermark = "Street address" };
        var city = new TextBox { Text = JsonFields.S(data, "city"), Watermark = "City" };
        var state = new TextBox { Text = JsonFields.S(data, "state"), Watermark = "State" };
        var zip = new TextBox { Text = JsonFields.S(data, "zip"), Watermark = "Zip code" };
        var site = new TextBox { Text = JsonFields.S(data, "website"), Watermark = "Your website" };
        var zone = new TextBox { Text = JsonFields.S(data, "timezone"), Watermark = "America/New_York" };

        string First(string key) { var rec = DeskRecs(data).FirstOrDefault(r => JsonFields.S(r, "name") == key); return rec.ValueKind == JsonValueKind.Object ? JsonFields.S(rec, "note") : ""; }
        TextBox T(string key) => new TextBox { Text = First(key), Watermark = key };

        var save = DeskBtn("Save", Orange, async () =>
        {
            await _api.Call("settings_save", new Dictionary<string, object?> {
                ["name"]=name.Text, ["phone"]=phone.Text, ["email"]=email.Text, ["address"]=address.Text,
                ["city"]=city.Text, ["state"]=state.Text, ["zip"]=zip.Text, ["website"]=site.Text, ["timezone"]=zone.Text });
            _companyName = name.Text?.Trim() ?? _companyName;
            Toast("Settings saved."); await ShowScreen("settings");
        });

        // ─── each group as a tappable card ───
        Control Card(string title, string blurb, string button, Func<Task> go)
        {
            // Left alignment keeps the button at its own width inside the card's vertical stack
            // instead of stretching across the card.
            var open = DeskBtn(button, "#6D28D9", go); open.HorizontalAlignment = HorizontalAlignment.Left;
            // The fixed 240 width lets the cards in a group's WrapPanel line up in even columns
            // and wrap as the window narrows. The right and bottom margins of 8 are the gaps
            // between neighbouring cards.
            var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 8, 8), Width = 240 };
            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = blurb, FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(open);
            card.Child = body;
            return card;
        }

        // This is the list the search handler reads. Keys is the group's keyword string with its
        // title appended, Box is the whole bordered group, and Open and Close unfold or fold it.
        var groups = new List<(string Keys, Control Box, Action Open, Action Close)>();

        // A group is a single tappable column that FOLDS OPEN — tap its header to
        // reveal the action cards, tap again to fold it away. Each opens its own page.
        void Group(string keys, string title, params Control[] cards)
        {
            // the cards fold open/closed behind the header
            bool open = false;
            // The body starts hidden, so every group begins folded. Its WrapPanel flows the
            // fixed-width cards into rows.
            var body = new WrapPanel { IsVisible = false, Margin = new Thickness(8, 0, 8, 8) };
            foreach (var c in cards) body.Children.Add(c);

            var hint = new TextBlock { Text = "Tap to expand", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#7C3AED"), VerticalAlignment = VerticalAlignment.Center };
            var chev = new TextBlock { Text = "▾", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 2, 0) };
            // Apply is the one place fold state changes. It keeps the flag, the body's visibility,
            // the hint (hidden while open) and the chevron direction in step. Header taps and the
            // search handler both go through it.
            void Apply(bool on) { open = on; body.IsVisible = on; hint.IsVisible = !on; chev.Text = on ? "▴" : "▾"; }
            var head = new Button { Background = Brushes.White, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, 8), Cursor = new Cursor(StandardCursorType.Hand) };
            // The columns "*,Auto,Auto" give the title and badge the remaining width and size the
            // hint and chevron to their content at the right edge. The badge counts cards, so one
            // card reads "1 item" and seven read "7 items".
            head.Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Children = {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = {
                    new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center },
                    new Border { Background = BrushOf("#F5F3FF"), CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 2), Child = new TextBlock { Text = $"{cards.Length}" + (cards.Length == 1 ? " item" : " items"), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6") } } } },
                hint, chev } };
            // These calls place the hint and chevron. Without them both would sit in column 0 on
            // top of the title.
            Grid.SetColumn(hint, 1); Grid.SetColumn(chev, 2);
            // The toggle reads the captured open flag, so a group unfolded by search folds on the
            // next header tap.
            head.Click += (_, _) => Apply(!open);

            // ClipToBounds keeps the white header and card area inside the 14-radius rounded
            // corners.
            var box = new Border { Margin = new Thickness(0, 0, 0, 8), Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14), ClipToBounds = true,
                Child = new StackPanel { Children = { head, body } } };
            // Appending the title means a word found only in a title still matches. For example,
            // "values" finds "Job app values" even though it is missing from that group's
            // keywords.
            groups.Add((keys + " " + title, box, () => Apply(true), () => Apply(false)));
            // Groups are appended in call order and land below the search box and notice, which
            // are added before any Group call.
            _settingsPage.Children.Add(box);
        }

        // search — type to narrow the desk to just the groups that match
        var search = new TextBox { Watermark = "Search  the desk …", FontSize = 12 };
        // The notice starts hidden and is shown only by the search handler when no group matches.
        var empty = new TextBlock { Text = "Nothing matches that search.", FontSize = 11, Foreground = BrushOf("#6B7280"), Margin = new Thickness(8, 0, 0, 10), IsVisible = false };
        // The query is trimmed and matched as a case-insensitive substring of each group's keys.
        // For example, "seat" shows and unfolds the first three groups, whose keys hold "seat
        // slot", and hides the other three. "sms" leaves only Messaging & Email.
        search.TextChanged += (_, _) =>
        {
            var q = search.Text?.Trim() ?? "";
            bool any = false;
            foreach (var g in groups)
            {
                // Matching is by plain substring, so "time" hits "timezone", and a phrase such as
                // "online booking" matches only where those words sit side by side in the keys.
                bool hit = q.Length == 0 || g.Keys.Contains(q, StringComparison.OrdinalIgnoreCase);
                g.Box.IsVisible = hit;
                // Clearing the query shows every group and folds each one, undoing unfolds left by
                // earlier searches or taps. Groups hidden by a search keep whatever fold state
                // they had.
                if (hit) { any = true; if (q.Length == 0) g.Close(); else g.Open(); }
            }
            // The notice follows the any flag alone, so with an empty groups list even a blank
            // query would show it.
            empty.IsVisible = !any;
        };
        // Search box first, then the notice, so both stay above every group added afterwards.
        _settingsPage.Children.Add(search);
        _settingsPage.Children.Add(empty);

        // company + opening the shop
        Group("company business info address timezone notification words email phone offer online booking provider colors theme accent seat slot status estate website portal payment squarespace",
            "Company & booking",
            Card("Business info", "Name, phone, emails, address, timezone, notification words.", "Open", () => OpenSettingsPage("company")),
            Card("Payment methods", "What you accept — shown to clients and on statements.", "Open", () => OpenSettingsPage("pay_methods")),
            Card("Colors everywhere", "Status, provider, theme accent, your company colors.", "Open", () => OpenSettingsPage("status_colors")),
            Card("Provider colors", "The colour each provider shows on the schedule.", "Open", () => OpenSettingsPage("provider_colors")),
            Card("Policy documents", "Place a policy letter in your library and mark it in force.", "Open", () => OpenSettingsPage("cancel_policy")),
            Card("Estimate letter", "Deposits and types of estimate, signed online.", "Open", () => OpenSettingsPage("estimate_templates")));

        // Several keywords here (website, portal, payment, squarespace, booking, offer, seat,
        // slot) also appear in the first group, so those searches unfold both. The "Bookings" and
        // "Booking management" cards both open the bookings screen.
        Group("website offer book booking portal payment squarespace seat slot website site",
            "Website & booking page",
            Card("Website", "Build your site, custom address, and publish.", "Open", () => OpenSettingsPage("website")),
            Card("Site builder", "Themes, photos and pages for your website.", "Open", () => OpenScreen("website")),
            Card("Buttons", "Message, Book and Review buttons.", "Open", () => OpenSettingsPage("processors")),
            Card("Payment web booking", "QBO/AR balance moved into WelriNex; homeowner portal.", "Books", () => OpenScreen("books")),
            Card("Bookings", "Webs requests and manually-entered jobs awaiting action.", "Open", () => OpenScreen("bookings")),
            Card("Booking management", "All live jobs, past invoices and the relationship around each visit.", "Open", () => OpenScreen("bookings")));

        // jobs & schedules
        Group("jobs scheduling estimate commercial rates account address balance recurring weekly monthly home store seat slot",
            "Jobs & scheduling",
            Card("Commercial rates", "Tiers, repeat-customer escalators, early/late-cancel, dispatcher.", "Open", () => OpenSettingsPage("commercial_rates")),
            Card("Appointment standards", "Hours, gaps, locks, booking sources, immutable-hours annual retest and floating recertification date.", "Open", () => OpenSettingsPage("job_duration")),
            Card("Thank-you email", "What homeowners receive after requesting a job.", "Edit", () => OpenSettingsPage("email_templates", "booking-thank-you")),
            Card("Booking confirmation", "What customers see after booking, with credit-card lines.", "Edit", () => OpenSettingsPage("email_templates", "booking-confirmed")),
            Card("Online booking portal", "Entrance view, payment option, email alerts and claim rule.", "Open", () => OpenSettingsPage("portal")),
            Card("Client website link", "Portal title and the HTML snippet/button for your own site.", "Open", () => OpenSettingsPage("portal")),
            Card("Letter headings", "Name, contact and pay lines above generated letters.", "Open", () => OpenSettingsPage("company_docs")));

        // The "Job statuses" card opens the same status_colors page as "Colors everywhere" in the
        // first group.
        Group("status colors tech app progress checklists reviews running late arriving job site",
            "Job app values",
            Card("Job statuses", "The brief name and colour of each status.", "Open", () => OpenSettingsPage("status_colors")),
            Card("Estimate Types", "Different estimate offers and wording/templates.", "Open", () => OpenSettingsPage("service_types")),
            Card("Checklists", "Services, items, and conditions — what appears in each running job.", "Open", () => OpenScreen("checklists")),
            Card("Reviews", "Customer reviews, ratings, and response status.", "Open", () => OpenScreen("reviews")),
            Card("Review link", "Where \"Review via WelriNex\" sends clients.", "Open", () => OpenSettingsPage("review_links")),
            Card("Review request", "The message, Review button and 24-hour email/SMS send.", "Open", () => OpenSettingsPage("review_request")),
            Card("Referrals", "Friend links and the thank-you message after a booking.", "Open", () => OpenSettingsPage("referrals")));

        // "Email templates" opens email_templates with no second argument. The thank-you and
        // confirmation cards in Jobs & scheduling pass a template key to the same page.
        Group("messaging contacts deadline communications email sms settings",
            "Messaging & Email",
            Card("Comms wording", "Confirmation, appointment and write-up emails/texts.", "Open", () => OpenSettingsPage("comms")),
            Card("Email templates", "Confirmation, receipt and warranty — per site and type.", "Open", () => OpenSettingsPage("email_templates")),
            Card("SMS templates", "Text wording.", "Open", () => OpenSettingsPage("sms_templates")),
            Card("WelriNex mailbox", "Send and receive customer and owner email.", "Open", () => OpenScreen("mail")));

        // The Backup card goes through OpenBackupDesk rather than a page key, and its button reads
        // "Restore" instead of "Open".
        Group("staff users inventory warehouse checklist dispatch dispatcher deadline",
            "Staff, jobs & settings",
            Card("Job utility", "Save or reopen restorable job step-values and quote templates.", "Open", () => OpenScreen("dispatch")),
            Card("Full job workspace", "Condition, estimate, pay card, presentation, tags and completion in one place.", "Open", () => OpenScreen("workorders")),
            Card("Staff", "Invite, check in/out, route, pay.", "Open", () => OpenScreen("staff")),
            Card("Users & roles", "Permission to any level.", "Open", () => OpenSettingsPage("users")),
            Card("Backup & restore", "Full absolute validation or guarded new Data Vault; never merges.", "Restore", () => OpenBackupDesk()));

        // This returns the same panel every group was added to, so the caller places the whole
        // desk at once.
        return _settingsPage;
    }

    private sealed partial class GiftRevokeContext
    {
        /// <summary>
        /// This fetches the invoice for id through invoice_open and hands the result to
        /// PaintInvoice with false. It reaches the window through Context.Owner.
        /// </summary>
        internal async Task OpenInvoiceAsync()
        {
            var invoice = await Context.Owner._api.Call("invoice_open", new Dictionary<string, object?> { ["id"] = id });
            Context.Owner.PaintInvoice(invoice, false);
        }
    }

    /// <summary>
    /// Carries an invoice id and desk context so a button's Click can open that invoice.
    /// </summary>
    private sealed class InvoiceOpenHandler
    {
        public int openId;
        public DeskContext Context = null!;
        public Func<Task>? OpenCommand;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            // Ids of zero or below make the click do nothing. The ??= builds the delegate to
            // OpenInvoiceAsync on the first click and reuses it on later clicks, passing it to
            // Guard.
            if (openId > 0) Context.Owner.Guard(OpenCommand ??= OpenInvoiceAsync);
        }

        internal async Task OpenInvoiceAsync()
        {
            // The call sends openId as "id" to invoice_open, and the returned result is painted
            // with false as the second argument.
            var invoice = await Context.Owner._api.Call("invoice_open", new Dictionary<string, object?> { ["id"] = openId });
            Context.Owner.PaintInvoice(invoice, false);
        }
    }

    /// <summary>
    /// Binds a report key to a click handler, which opens that report on the window.
    /// </summary>
    private sealed class ReportOpenHandler
    {
        public string snap = "";
        public MainWindow Window = null!;
        public Func<Task>? OpenReportTask;

        /// <summary>
        /// This is async void because it is an event handler. It awaits Guard, so any code added
        /// after this line runs only once the report task finishes.
        /// </summary>
        internal async void OnOpenReportClick(object? sender, RoutedEventArgs e)
        {
            await Window.Guard(OpenReportTask ??= RunOpenReport);
        }

        /// <summary>
        /// The current snap value is read when the task runs, not when the handler is built.
        /// </summary>
        internal Task RunOpenReport() => Window.OpenReport(snap);
    }

    /// <summary>
    /// Holds the website desk's controls so the save and extras-loading actions can read them after
    /// the desk is built.
    /// </summary>
    private sealed class WebsiteDeskState
    {
        public MainWindow Window = null!;
        public CheckBox on = null!;
        public TextBox text = null!;
        public TextBox href = null!;
        public TextBox reviews = null!;
        public StackPanel extras = null!;

        internal async Task SaveWebsiteSettingsAsync()
        {
            // IsChecked is a nullable bool, so both unchecked and indeterminate send false. Null
            // text fields are sent as empty strings, never null.
            await Window._api.Call("settings_save", new Dictionary<string, object?> {
                ["offer_on"] = on.IsChecked.GetValueOrDefault(),
                ["offer_text"] = text.Text ?? "",
                ["offer_href"] = href.Text ?? "",
                ["reviews_url"] = reviews.Text ?? "" });
            // The toast comes first, then the website screen is shown again so it redraws from the
            // freshly saved settings.
            Window.Toast("Website settings saved.");
            await Window.ShowScreen("website");
        }

        /// <summary>
        /// This passes the extras panel to LoadWebsiteExtras, which fills it.
        /// </summary>
        internal Task LoadExtrasAsync() => Window.LoadWebsiteExtras(extras);
    }
}
