using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Globalization;
using static WelriNex.App;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>Opens an invoice for viewing or payment. The DTO is bigger than
    /// the list row, so this shows its own full page instead of reusing the
    /// client detail drill in.</summary>
    Control InvoiceEditor(JsonElement inv, bool openPay = false)
    {
        // The editor object holds all per-invoice state and handlers for this page, and Owner ties
        // it back to this window.
        var editor = new InvoiceCommands { Owner = this, inv = inv };
        editor.id = JsonFields.I(inv, "id");
        editor.client = inv.TryGetProperty("client", out var c) ? c : default;
        editor.name = JsonFields.S(editor.client, "name");
        // Empty parts are dropped before joining, so a client with no state or zip gives "12 Oak
        // St, Springfield" rather than trailing commas.
        var addr = string.Join(", ", new[]{ JsonFields.S(editor.client,"address"), JsonFields.S(editor.client,"city"),
            JsonFields.S(editor.client,"state"), JsonFields.S(editor.client,"zip") }.Where(s => s.Length > 0));
        var status = JsonFields.S(inv, "status");
        // Compared ignoring case, so "paid", "Paid" and "PAID" all lock the invoice.
        editor.paid = status.Equals("Paid", StringComparison.OrdinalIgnoreCase);

        // Lines. Each line reads as wide fields in fixed columns, with the
        // caption written once above them.
        editor.items = new StackPanel { Spacing = 4 };
        // The row list has to exist before the first AddLineItem call below.
        editor.rows = new();

        // The numbers strip is filled in further down. Declared empty here
        // because it is hooked as the edit handler, which is attached before
        // the strip itself is built.
        editor.paintTotals = () => { };

        // Stays empty until there is a save state to report.
        editor.saveHint = new TextBlock { FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#047857"), VerticalAlignment = VerticalAlignment.Center };
        // A corner radius of 999 is far above any height the pill reaches, so both ends stay fully
        // round. It stays hidden until there is a save state to show.
        editor.savePill = new Border { CornerRadius = new CornerRadius(999), Padding = new Thickness(9, 2), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsVisible = false };

        editor.saver = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        // The common services bank travels with the invoice and is fetched
        // once per session, so line typing never waits on a round trip.
        editor.commonServices = JsonFields.Strings(inv, "common_services");
        // The catalog is fetched only while it is empty, so reopening invoices in the same session
        // does not fetch it again.
        if (_serviceCatalog.Count == 0) _ = LoadServiceCatalog();
        foreach (var li in JsonFields.List(inv, "items"))
            editor.AddLineItem(JsonFields.S(li, "description"),
                JsonFields.D(li, "quantity").ToString(CultureInfo.InvariantCulture),
                JsonFields.D(li, "unit_price").ToString(CultureInfo.InvariantCulture));
        // An invoice with no line items still gets one row, so the table is never empty. It takes
        // quantity 1 and the invoice total as its price, so a total of 120 shows as 1 × 120. The
        // description is "Service" unless there are notes, in which case it is left blank.
        if (editor.rows.Count == 0) editor.AddLineItem(JsonFields.S(inv, "notes").Length > 0 ? "" : "Service",
            "1", JsonFields.D(inv, "total").ToString(CultureInfo.InvariantCulture));

        editor.invDate = BillBox(JsonFields.S(inv, "invoice_date"), "Invoice date");
        editor.dueDate = BillBox(JsonFields.S(inv, "due_date"), "Due date");
        editor.svcDate = BillBox(JsonFields.S(inv, "service_date"), "Service date");
        editor.tax = BillBox(JsonFields.D(inv, "tax_rate").ToString(CultureInfo.InvariantCulture), "Tax %");
        editor.tax.Width = 80;
        editor.notes = new TextBox { Text = JsonFields.S(inv, "notes"),
            Watermark = "Payment instructions, thank you note…", AcceptsReturn = true,
            MinHeight = 192, FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Background = Brushes.White, Foreground = BrushOf("#111827"),
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8), IsReadOnly = editor.paid, Tag = "lift-notes" };
        editor.svcAddr = new TextBox { Text = JsonFields.S(inv, "service_address"),
            Watermark = "Job address", AcceptsReturn = true, MinHeight = 48,
            TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent,
            Foreground = BrushOf("#111827"), BorderThickness = new Thickness(0), IsReadOnly = editor.paid };
        // The card-fee rate cannot be changed once the invoice is paid.
        editor.ccPick = new ComboBox { MinHeight = 28, Width = 72, IsEnabled = !editor.paid };
        // Steps of 0.5 from 0.0 to 5.0 give eleven choices, "0.0" through "5.0". The 5.0001 bound
        // keeps the final 5.0 in the list even if the running sum lands a hair above it.
        for (var v = 0.0; v <= 5.0001; v += 0.5)
            editor.ccPick.Items.Add(v.ToString("0.0", CultureInfo.InvariantCulture));
        // Formatted with the same "0.0" pattern as the list entries so the string can match an
        // item. A stored 3.5 becomes "3.5" and is selected.
        var ccStart = JsonFields.D(inv, "cc_rate").ToString("0.0", CultureInfo.InvariantCulture);
        editor.ccPick.SelectedItem = ccStart;
        // A rate that is not one of the listed strings leaves nothing selected, so the picker
        // falls back to the first entry, "0.0". A stored 7 gives "7.0", which is not in the list,
        // so 0.0 is shown.
        if (editor.ccPick.SelectedIndex < 0) editor.ccPick.SelectedIndex = 0;
        // A paid invoice is read-only throughout. The notes, job address and card-fee picker were
        // already locked when they were created, and these four boxes are locked here.
        if (editor.paid)
        {
            editor.invDate.IsReadOnly = true;
            editor.dueDate.IsReadOnly = true;
            editor.svcDate.IsReadOnly = true;
            editor.tax.IsReadOnly = true;
        }

        // Built now but hidden. It sits at the foot of the card in payHost and is drawn only when
        // a payment is being taken.
        var wallet = PayPanel(inv);
        wallet.IsVisible = false;
        // The Pay command opens with the take payment wallet already drawn.
        // Posted to the dispatcher so the wallet builds after the page is in
        // place; running it inline could draw it before the page exists.
        if (openPay && !editor.paid) Dispatcher.UIThread.Post(editor.OpenPayWizard, DispatcherPriority.Background);

    // Fires once editing goes quiet.
    editor.saver.Tick += editor.OnSaveTickAsync;
    // Every box already holds its loaded text by this point, so subscribing only now keeps those
    // first assignments from firing change events on a freshly opened invoice.
    editor.notes.TextChanged += editor.OnInvoiceTextChanged;
    // A date or service address changed: arm the invoice autosave.
    editor.invDate.TextChanged += editor.OnClientTextChanged;
    editor.dueDate.TextChanged += editor.OnDueTextChanged;
    editor.svcDate.TextChanged += editor.OnNoteTextChanged;
    editor.svcAddr.TextChanged += editor.OnTitleTextChanged;
    editor.tax.TextChanged += editor.OnTotalsInputChanged;
    // The starting rate was chosen above before this handler existed, so opening an invoice raises
    // no selection change of its own.
    editor.ccPick.SelectionChanged += editor.OnSelectionChangedRefresh;

    // Company
    editor.coName = editor.GetCompanySetting("name", _companyName);
    // Each part prefers the company setting and falls back to the app-wide value, and empty parts
    // are dropped so the join has no stray separators.
    var coLines = new[]
    {
        editor.GetCompanySetting("address", _companyAddress), editor.GetCompanySetting("city", ""),
        editor.GetCompanySetting("state", ""), editor.GetCompanySetting("zip", _companyZip)
    }.Where(s => s.Length > 0);
    var coAddr = string.Join(", ", coLines);
    // Used only when every address part is empty. If the fallback is empty as well, the address
    // line below is left out.
    if (coAddr.Length == 0) coAddr = _companyCity;
    var coPhone = editor.GetCompanySetting("phone", _companyPhone);
    editor.coEmail = editor.GetCompanySetting("email", _companyEmail);

    editor.creditBal = JsonFields.D(inv, "credit");
    editor.dueAmt = JsonFields.D(inv, "due");
    editor.paidAmt = JsonFields.D(inv, "amount_paid");
    // Amounts at or below 0.009 count as zero, here and in the checks below, so a leftover
    // fraction of a cent never counts as a payment or a balance.
    editor.partial = !editor.paid && editor.paidAmt > 0.009;
    bool voided = status.Equals("Void", StringComparison.OrdinalIgnoreCase);
    // Void reads as terminal everywhere else, so the client side gate has to
    // agree or a voided invoice still offers a Pay button.
    editor.canPay = editor.dueAmt > 0.009 && !editor.paid && !voided;
    // Applying credit also needs a client id on the invoice, so the credit has an account to come
    // from.
    bool canCredit = editor.creditBal > 0.009 && editor.canPay
        && JsonFields.S(inv, "client_id").Length > 0;
    bool hasCredit = editor.creditBal > 0.009;

    // Top commands as one row. Each command keeps its own solid color.
    var backTab = editor.MakeButton("Back", "#1D4ED8", "#FFFFFF", "#1E3A8A", editor.CloseInvoiceAsync, true, 0xF053);
    // These four settings override the colors and label that MakeButton applied, so Back reads as
    // a plain white button.
    backTab.Background = BrushOf("#FFFFFF");
    backTab.Foreground = BrushOf("#1E293B");
    backTab.BorderBrush = BrushOf("#CBD5E1");
    backTab.Content = GlyphLabel(0xF053, "Back", "#1E293B");
    var applyTab = editor.MakeButton("Apply credit", "#059669", "#FFFFFF", "#047857", editor.ApplyCreditAsync,
        canCredit, 0xF4C0);
    // Hidden as well as disabled, so an invoice with no usable credit shows no Apply button at
    // all.
    applyTab.IsVisible = canCredit;
    ToolTip.SetTip(applyTab, "Uses account credit the customer already has, up to the amount due. It does not take a new payment.");
    var issueTab = editor.MakeButton("Issue credit", "#7C3AED", "#FFFFFF", "#6D28D9", editor.RecalculateAsync, true, 0xF067);
    var staffTab = editor.MakeButton("Assign staff", "#5B21B6", "#FFFFFF", "#4C1D95", editor.AssignStaffAsync, true, 0xF234);
    ToolTip.SetTip(staffTab, "Choose who is on this job. Apply saves the team. Cancel leaves it unchanged.");
    TextBlock statusLine = new()
    {
        Text = editor.PaymentStatusText(), FontSize = 12, FontWeight = FontWeight.Bold,
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };
    var dueChipLabel = statusLine;
    Button dueChip = new()
    {
        Classes = { "quiet" },
        Background = BrushOf(editor.PaymentStatusColor()),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 0),
        MinHeight = CalSlot,
        Height = CalSlot,
        Margin = new Thickness(2, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        BorderThickness = new Thickness(0),
        Cursor = new Cursor(editor.paid ? StandardCursorType.Hand : StandardCursorType.Arrow),
        IsHitTestVisible = editor.paid,
        Content = dueChipLabel,
    };
    ToolTip.SetTip(dueChip, editor.paid ? "Paid. Click to remove the payment." :
        editor.partial ? "A payment is recorded. A balance is still due." : "No payment recorded yet.");
    // Only a paid invoice wires a click, and IsHitTestVisible is false otherwise, so the chip does
    // nothing when clicked on an unpaid invoice.
    if (editor.paid) dueChip.Click += editor.OnGuardedClick;
    // Amount due for the summary bar.
    editor.dueHead = new TextBlock
    {
        Text = Money(editor.dueAmt), FontSize = 18, FontWeight = FontWeight.Black,
        Foreground = BrushOf("#C2410C"),
        VerticalAlignment = VerticalAlignment.Center,
    };
    // Takes its space only when there is a balance to show, so a fully paid
    // invoice is unchanged.
    StackPanel dueBox = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 10, 0), IsVisible = editor.dueAmt > 0.009,
        Children =
        {
            new TextBlock { Text = "AMOUNT DUE", FontSize = 10, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#9A3412"), VerticalAlignment = VerticalAlignment.Center },
            editor.dueHead,
        },
    };
    editor.dueBlock = dueBox;

    var histTab = editor.MakeButton("Pmt History", "#FFFFFF", "#0F766E", "#99F6E4", editor.RefreshInvoiceAsync, true, 0xF1DA); ToolTip.SetTip(histTab, "Payment history");
    var printTab = editor.MakeButton("Print", "#FFFFFF", "#5B21B6", "#C4B5FD", editor.MarkAsPaidAsync, true, 0xF02F);
    var pdfTab = editor.MakeButton("PDF", "#FFFFFF", "#B91C1C", "#FECACA", editor.MarkAsUnpaidAsync, true, 0xF1C1);
    var emailTab = editor.MakeButton("Email", "#FFFFFF", "#0369A1", "#BAE6FD", editor.PromptPaymentAsync, true, 0xF0E0);
    var availLabel = new TextBlock { Text = "ACCT CREDIT AVAIL", FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf(!hasCredit ? "#64748B" : "#047857"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
    var availNum = new TextBlock { Text = Money(editor.creditBal), FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf(!hasCredit ? "#334155" : "#064E3B"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
    var availChipInner = new StackPanel { Spacing = 0, Margin = new Thickness(14, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { availLabel, availNum } };
    var availChip = availChipInner;
    Control ctrlRow;
    // Bounds.Width is 0 until the window has been laid out, so a page built before the first
    // layout always gets the wide layout. The choice is made once, when the page is built.
    // Resizing the window afterwards does not switch between the two layouts.
    if (Bounds.Width > 0 && Bounds.Width < 920)
    {
        // Stacked layout for a narrow window. The WrapPanel handles all the
        // wraps, so the visual order is pinned by the children list.
        WrapPanel stackInner = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        // The WrapPanel places children strictly in list order, so this array alone decides the
        // narrow order.
        foreach (var ctl in new Control[]{ staffTab, backTab, applyTab, issueTab, histTab, printTab, pdfTab, emailTab, dueChip, availChip, editor.dueBlock })
            stackInner.Children.Add(ctl);
        ctrlRow = stackInner;
    }
    else
    {
        // Two halves in a full width Grid so the left (assign, back, apply,
        // issue) hugs the left edge and the right (history, print, pdf, email,
        // status, credit, amount due) hugs the right edge.
        WrapPanel left = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(staffTab);
        left.Children.Add(backTab);
        left.Children.Add(applyTab);
        left.Children.Add(issueTab);
        var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(histTab);
        right.Children.Add(printTab);
        right.Children.Add(pdfTab);
        right.Children.Add(emailTab);
        right.Children.Add(dueChip);
        right.Children.Add(availChip);
        right.Children.Add(editor.dueBlock);
        // The right half takes only the width its content needs and the left half takes everything
        // else. On a tight fit the left side wraps first.
        Grid fullGrid = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = 44 };
        fullGrid.Children.Add(left);
        Grid.SetColumn(right, 1);
        fullGrid.Children.Add(right);
        ctrlRow = fullGrid;
    }
    // A tray that holds the command row, green while the account has credit.
    var controlBand = new Border
    {
        Background = BrushOf(hasCredit ? "#ECFDF5" : "#FFFFFF"),
        BorderBrush = BrushOf(hasCredit ? "#6EE7B7" : "#E2E8F0"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 6),
        Margin = new Thickness(0, 0, 0, 8),
        Child = ctrlRow,
    };

    // Action buttons stay colored because each one means something.
    var actionRow = new WrapPanel { Orientation = Orientation.Horizontal };
    actionRow.Children.Add(editor.CreateActionButton("Pay", "#059669", editor.PayInvoiceAsync, editor.canPay, 0xF788));
    actionRow.Children.Add(editor.CreateActionButton("Edit", "#7C3AED", editor.EditAsync, true, 0xF044));
    // A paid invoice offers Archive in this slot, and any other invoice offers Delete. The two are
    // never shown together.
    actionRow.Children.Add(editor.paid
        ? editor.CreateActionButton("Archive", "#D97706", editor.ArchiveAsync, true, 0xF187)
        : editor.CreateActionButton("Delete", "#E11D48", editor.DeleteAsync, true, 0xF1F8));
    // Disabled on a paid invoice, matching the read-only fields.
    actionRow.Children.Add(editor.CreateActionButton("Save", "#059669", editor.SaveInvoiceAsync, !editor.paid, 0xF0C7));
    actionRow.Children.Add(editor.CreateActionButton("Email", "#0284C7", editor.EmailAsync, true, 0xF1D8));

    editor.savePill.Child = editor.saveHint;
    var pillInner = new StackPanel
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new TextBlock { Text = "\uF543", FontFamily = FaSolid, FontWeight = FontWeight.Black,
                FontSize = 13, Foreground = BrushOf("#B45309"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0) },
            new TextBlock { Text = "Invoice actions", FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#78350F"),
                VerticalAlignment = VerticalAlignment.Center },
            editor.savePill,
        },
    };
    var pillCard = new Border
    {
        Background = BrushOf("#FFFBEB"),
        BorderBrush = BrushOf("#FCD34D"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(16),
        Padding = new Thickness(10, 8),
        Margin = new Thickness(0, 0, 0, 8),
        Child = new StackPanel { Spacing = 6, Children =
        {
            pillInner,
            new TextBlock { Text = "Skip any step. Changes save automatically.", FontSize = 11, Foreground =
                BrushOf("#92400E"), TextWrapping = TextWrapping.Wrap },
            actionRow,
        } },
    };

    // ── TOP ROW: orange INVOICE badge + invoice # on the left, white
    // rounded logo + company info on the right.
    StackPanel badge = new()
    {
        Spacing = 4,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Border
            {
                Background = BrushOf("#FDE68A"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 2), HorizontalAlignment =
                    HorizontalAlignment.Left,
                Child = new TextBlock { Text = "INVOICE FOR SERVICES", FontSize = 10,
                    FontWeight = FontWeight.Black, Foreground = BrushOf("#78350F") }
            },
            new TextBlock { Text = JsonFields.S(inv, "number"), FontSize = PillH,
                FontWeight = FontWeight.Black, Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap }
        }
    };
    StackPanel iso = new() { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Right };
    iso.Children.Add(new TextBlock { Text = editor.coName, FontSize = 16,
        FontWeight = FontWeight.Bold, Foreground = Brushes.White,
        TextAlignment = Avalonia.Media.TextAlignment.Right });
    if (coAddr.Length > 0)
        iso.Children.Add(new TextBlock { Text = coAddr, FontSize = 11,
            Foreground = BrushOf("#EDE9FE"), TextWrapping = TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Right });
    // Phone and email share one line, and an empty one is dropped along with its separator.
    var chips = string.Join("   ·   ", new[]{ coPhone, editor.coEmail }.Where(s => s.Length > 0));
    // A small labelled box around one of the date fields.
    Border Chip(string label, Control content) => new Border
    {
        Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 4), Margin = new Thickness(4, 0, 0, 0),
        Child = new StackPanel { Spacing = 2, Children =
        {
            new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9,
                FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") },
            content,
        } },
    };
    if (chips.Length > 0)
        iso.Children.Add(new TextBlock { Text = chips, FontSize = 11,
            Foreground = BrushOf("#FDE68A"), TextWrapping = TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Right });
    StackPanel logoInner = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 10,
        HorizontalAlignment = HorizontalAlignment.Right,
    };
    // Logo first so it sits on the left, then the company text on the
    // right.
    var logoBox = new Border
    {
        Width = 58, Height = 58,
        Background = Brushes.White, CornerRadius = new CornerRadius(10),
        Padding = new Thickness(4),
    };
    // With no tenant logo, the company's initials fill the same 58 px box, so the header keeps its
    // shape either way.
    if (_tenantLogo != null)
        logoBox.Child = new Image
        {
            Source = _tenantLogo, Width = 50, Height = 50,
            Stretch = Avalonia.Media.Stretch.Uniform,
        };
    else
        logoBox.Child = new TextBlock
        {
            Text = Initials(editor.coName), FontWeight = FontWeight.Bold,
            FontSize = 16, Foreground = BrushOf("#5B21B6"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    logoInner.Children.Add(logoBox);
    logoInner.Children.Add(iso);
    // Two equal columns, so the badge and the company block each get half of the banner.
    Grid headRow = new() { ColumnDefinitions = new ColumnDefinitions("*,*") };
    headRow.Children.Add(badge);
    Grid.SetColumn(logoInner, 1);
    headRow.Children.Add(logoInner);
    // The "PAYMENTS ACCEPTED" caption is shown only when at least one method was added here, so a
    // list with no methods leaves no orphan heading.
    WrapPanel payMethodsRow = new() { Orientation = Orientation.Horizontal };
    foreach (var m in JsonFields.List(inv, "pay_methods"))
        payMethodsRow.Children.Add(PayMark(JsonFields.S(m, "key"), JsonFields.S(m, "color"), JsonFields.S(m, "label")));
    // Accepted payment options live in their own tray under a divider,
    // separate from the invoice badge and company logo.
    Border hero = new()
    {
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#5B21B6"), 0),
                new GradientStop(Color.Parse("#7C3AED"), 0.55),
                new GradientStop(Color.Parse("#A21CAF"), 1),
            },
        },
        // Symmetric padding. The banner's own HorizontalAlignment is
        // Stretch, so it already spans the full card width and only its
        // child gets right-aligned.
        Padding = new Thickness(16, 12),
        Child = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                headRow,
                new Border { Height = 1, Background = BrushOf("#66FFFFFF") },
                new TextBlock { Text = "PAYMENTS ACCEPTED", FontSize = 8,
                    FontWeight = FontWeight.Black, Foreground = BrushOf("#FDE68A"),
                    IsVisible = payMethodsRow.Children.Count > 0 },
                payMethodsRow,
            }
        }
    };

    // bill to + service address
    // Date chips: invoice, due, service. Read only once the invoice is paid.
    StackPanel dateRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 0) };
    dateRow.Children.Add(Chip("Invoice", editor.invDate));
    dateRow.Children.Add(Chip("Due", editor.dueDate));
    dateRow.Children.Add(Chip("Service", editor.svcDate));
    StackPanel billTo = new() { Spacing = 1 };
    billTo.Children.Add(new TextBlock { Text = "BILL TO", FontSize = 10,
        FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
    // Falls back to "Customer" so the bill-to block never has an empty name line.
    billTo.Children.Add(new TextBlock { Text = editor.name.Length > 0 ? editor.name : "Customer",
        FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
        TextWrapping = TextWrapping.Wrap });
    if (addr.Length > 0) billTo.Children.Add(new TextBlock { Text = addr, FontSize = 13,
        Foreground = BrushOf("#1E293B"), TextWrapping = TextWrapping.Wrap });
    if (JsonFields.S(editor.client, "phone").Length > 0) billTo.Children.Add(new TextBlock
    { Text = PrettyPhone(JsonFields.S(editor.client, "phone")), FontSize = 13, Foreground = BrushOf("#1E293B") });
    if (JsonFields.S(editor.client, "email").Length > 0) billTo.Children.Add(new TextBlock
    { Text = JsonFields.S(editor.client, "email"), FontSize = 13, Foreground = BrushOf("#1E293B"),
        TextWrapping = TextWrapping.Wrap });

    StackPanel locBox = new() { Spacing = 2 };
    locBox.Children.Add(new TextBlock { Text = "SERVICE LOCATION", FontSize = 10,
        FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
    locBox.Children.Add(new Border { Background = BrushOf("#F8FAFC"), CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 2), Child = editor.svcAddr });

    Grid addrRow = new()
    {
        Margin = new Thickness(16, 10, 16, 4),
        ColumnDefinitions = new ColumnDefinitions("*,*"),
    };
    addrRow.Children.Add(billTo);
    Grid.SetColumn(locBox, 1);
    addrRow.Children.Add(locBox);

    // line items
    editor.tableHead = new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,10,70,10,90,10,90,28"),
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#6D28D9"), 0),
                new GradientStop(Color.Parse("#C026D3"), 1),
            },
        },
        Margin = new Thickness(16, 8, 16, 0),
    };
    // Captions go in columns 0, 2, 4 and 6. Columns 1, 3 and 5 are 10 px gutters, and the trailing
    // 28 px column has no caption. Line rows must use the same column set to line up under these
    // captions.
    editor.AddHeaderCell("Description / Service", 0, Avalonia.Media.TextAlignment.Left);
    editor.AddHeaderCell("Qty", 2, Avalonia.Media.TextAlignment.Center);
    editor.AddHeaderCell("Unit Price", 4, Avalonia.Media.TextAlignment.Right);
    editor.AddHeaderCell("Amount", 6, Avalonia.Media.TextAlignment.Right);

    editor.items.Margin = new Thickness(16, 4, 16, 0);

    Button addLine = new() { Content = "+ Add line item", Background = Brushes.Transparent,
        BorderThickness = new Thickness(0), Padding = new Thickness(16, 6, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Bold,
        IsVisible = !editor.paid };
    addLine.Click += editor.OnAddPaymentClicked;

    // totals: subtotal, tax, cc processing and total stacked, with the
    // AMOUNT DUE box at the bottom. Tax and CC processing rates sit in-line
    // with each total.
    editor.totals = new StackPanel { Spacing = 6 };
    editor.subAmt = editor.AddTotalRow("Subtotal", Money(JsonFields.D(inv, "subtotal")), false);
    // Replaces the 80 set when the box was made. The totals column is only 300 wide, so the rate
    // box stays narrow.
    editor.tax.Width = 64; editor.tax.MinWidth = 64;
    editor.tax.TextAlignment = Avalonia.Media.TextAlignment.Right;
    editor.ccPick.Width = 72; editor.ccPick.HorizontalAlignment = HorizontalAlignment.Right;
    editor.totals.Children.Add(CreateAmountRow("Tax", editor.tax, "%", Money(JsonFields.D(inv, "tax_amount")), out editor.taxAmt));
    editor.totals.Children.Add(CreateAmountRow("CC processing", editor.ccPick, "", Money(JsonFields.D(inv, "cc_amount")), out editor.ccAmt));
    editor.totalAmt = editor.AddTotalRow("Total", Money(JsonFields.D(inv, "total")), true);
    if (editor.BuildPaymentsList().Children.Count > 0) editor.totals.Children.Add(editor.BuildPaymentsList());
    // Added only when at least a cent has been paid. The returned row is not kept, because nothing
    // repaints it later.
    if (editor.paidAmt > 0.009) editor.AddTotalRow("Total paid", Money(editor.paidAmt), false);
    TextBlock dueLeft = new()
    {
        Text = "AMOUNT DUE", FontWeight = FontWeight.Black,
        Foreground = BrushOf("#5B21B6"),
        VerticalAlignment = VerticalAlignment.Center,
    };
    editor.dueValue = new TextBlock
    {
        Text = Money(editor.dueAmt), FontSize = 20, FontWeight = FontWeight.Black,
        Foreground = BrushOf("#4C1D95"),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
    };
    // Label and value on one line, the value at the other end.
    Grid dueLine = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
    dueLine.Children.Add(dueLeft);
    Grid.SetColumn(editor.dueValue, 1);
    // Keeps at least 16 px between the label and a long amount.
    editor.dueValue.Margin = new Thickness(16, 0, 0, 0);
    dueLine.Children.Add(editor.dueValue);
    editor.totals.Children.Add(new Border
    {
        Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.Parse("#EDE9FE"), 0),
                new GradientStop(Color.Parse("#FCE7F3"), 1),
            },
        },
        BorderBrush = BrushOf("#D8B4FE"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8),
        Child = dueLine,
    });
    // Called whenever the edit boxes change so the totals stay in sync with
    // what the save will write.
    editor.paintTotals = editor.RecalculateTotals;
    // Run once now so the strip is painted before any edit arrives.
    editor.paintTotals();
    // Mockup: notes on the left column, subtotal etc on the right column
    Grid notesTotals = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,300"),
        Margin = new Thickness(16, 12, 16, 4),
    };
    StackPanel notesCol = new() { Spacing = 4, Margin = new Thickness(0, 0, 12, 0) };
    notesCol.Children.Add(new TextBlock { Text = "NOTES", FontSize = 10,
        FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
    notesCol.Children.Add(editor.notes);
    Grid.SetColumn(editor.totals, 1);
    notesTotals.Children.Add(notesCol);
    notesTotals.Children.Add(editor.totals);

    // The wallet is the same one PayPanel builds.
    Border payHost = new() { Padding = new Thickness(12, 0, 12, 12), Child = wallet };

    // Payment activity gets its own green card so the desk can spot it fast.
    StackPanel activity = new() { Spacing = 4, Children =
    {
        new TextBlock { Text = "Payment Activity", FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#065F46") },
        new TextBlock { Text = "Every credit and payment recorded on this invoice",
            FontSize = 11, Foreground = BrushOf("#047857") },
        editor.BuildPaymentsList(),
    } };
    // Shown only when the invoice has payments.
    Border activityCard = new()
    {
        IsVisible = JsonFields.List(inv, "payments").Count > 0,
        Background = BrushOf("#ECFDF5"), BorderBrush = BrushOf("#6EE7B7"),
        BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16),
        Padding = new Thickness(12),
        Margin = new Thickness(16, 8, 16, 0),
        Child = activity,
    };

    // footer
    TextBlock thanks = new()
    {
        Text = "Thank you! We appreciate your business.", FontWeight = FontWeight.SemiBold,
        Foreground = BrushOf("#6D28D9"), HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(16, 12, 16, 2),
    };
    TextBlock foot = new()
    {
        Text = "Your invoice can be paid in the email link you received or in your customer portal.",
        FontSize = 11, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(16, 0, 16, 8),
        TextAlignment = Avalonia.Media.TextAlignment.Center,
    };
    // An empty policy shows a pointer to company settings instead of a blank box.
    string cancelShort = JsonFields.S(inv, "cancel_short");
    Border policy = new()
    {
        Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#F59E0B"), BorderThickness = new Thickness(1),
        Margin = new Thickness(12, 4, 12, 12), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 8),
        Child = new StackPanel { Spacing = 2, Children =
        {
            new TextBlock { Text = "Short cancellation policy", FontWeight = FontWeight.Bold, Foreground = BrushOf("#92400E") },
            new TextBlock { Text = cancelShort.Length > 0 ? cancelShort : "Cancellation terms are set in company settings.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#78350F") },
        } },
    };
    // Only on a paid invoice, for an office admin.
    Button voidLink = new()
    {
        Content = "Mark unpaid",
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Foreground = BrushOf("#B91C1C"),
        FontSize = 12,
        HorizontalAlignment = HorizontalAlignment.Center,
        IsVisible = editor.paid && OfficeAdmin(),
        Margin = new Thickness(0, 4, 0, 8),
    };
    // The link is visible only for a paid invoice viewed by an office admin.
    voidLink.Click += editor.OnActionClicked;

    // One card: header, dates, details.
    var card = new Border
    {
        Background = Brushes.White, BorderBrush = BrushOf("#7C3AED"),
        CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(2),
        ClipToBounds = true, BoxShadow = BoxShadows.Parse("0 18 30 0 #337C3AED"),
        Child = new StackPanel { Children =
        {
            hero, dateRow, addrRow, editor.tableHead, editor.items, addLine,
            notesTotals, activityCard, thanks, foot, policy, voidLink, payHost,
        } }
    };
    // Order on the page, top to bottom: command band, action card, invoice card.
    var page = new StackPanel { Margin = new Thickness(12, 8, 16, 16), Spacing = 0, Children =
    {
        controlBand, pillCard, card,
    } };
    // One-shot flag: it is cleared before the refresh is posted, so a single request produces
    // exactly one refresh. The refresh is posted so it runs after this page has been returned and
    // placed.
    if (_billNotify)
    {
        _billNotify = false;
        Dispatcher.UIThread.Post(editor.Refresh, DispatcherPriority.Background);
    }
    // With horizontal scrolling disabled, content is measured to the viewport width, so the
    // WrapPanels wrap instead of running off to the right.
    return new ScrollViewer
    {
        Background = BrushOf("#F5F3FF"),
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Content = page
    };
    }

    // The editor's buttons and autosave timer, each forwarded to the command (MainWindow.InvoiceCommands.cs) that does what
    // the button's label says.
    private sealed partial class InvoiceCommands
    {
        internal Task PayInvoiceAsync() => OpenPaymentAsync();          // Pay
        internal Task EditAsync() => FocusFirstRowAsync();        // Edit
        internal Task ArchiveAsync() => ArchiveInvoiceAsync();        // Archive (paid)
        internal Task DeleteAsync() => ConfirmArchiveAsync();      // Delete (asks, then archives)
        internal Task SaveInvoiceAsync() => SaveUnlessPaidAsync();          // Save
        internal Task EmailAsync() => OpenEmailDialogAsync();               // Email
        internal Task PromptPaymentAsync() => PaymentPromptAsync();       // Email tab
        private Task LoadPaymentsAsync() => RefreshAsync(true);           // save and repaint

        internal async void OnSaveTickAsync(object? sender, System.EventArgs e) => await SaveUnlessPaidAsync();

        // "Yes, archive" on the delete card.
        internal async void OnArchiveConfirmed(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(ArchiveAndClosePopAsync);

        // "Mark unpaid": asks, then removes the payment.
        internal async void OnActionClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(GuardedActionAsync);
    }
}
