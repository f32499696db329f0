using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WelriNexServer;
using Xunit;

namespace WelriNex.Tests;

// Billing: the invoice desk and editor, taking a payment, the payment log, the collections board
// and the gift cards desk, each opened from the rail or the More menu as a person would.
[Collection("server")]
public class BillingTests
{
    static Button Rail(ILogical root, string label) => Ui.Find<Button>(root, b => ToolTip.GetTip(b) as string == label);

    static JsonObject Invoice(StandIn server, long id) => server.Store.Find("invoices", id)!;

    // Signed in, with the dashboard's own load finished, so it cannot paint over the next screen.
    static async Task<MainWindow> Office()
    {
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "UNPAID") && Ui.Shows(w, "Your executive overview for " + DateTime.Today.ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)), "the dashboard");
        return w;
    }

    static async Task<MainWindow> OpenInvoice(StandIn server, string tile)
    {
        var w = await Office();
        Ui.Click(Rail(w, "Accounting"));
        await Ui.Wait(w, () => Ui.Shows(w, "Select an invoice, or open one from an appointment."), "the invoice list");
        Ui.Click(Ui.Btn(w, tile));
        await Ui.Wait(w, () => Ui.Shows(w, "Invoice actions"), "the invoice editor");
        return w;
    }

    static async Task OpenPay(MainWindow w)
    {
        Ui.Click(Ui.Btn(w, "Pay"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Mark paid"), "the take-payment window");
    }

    static async Task OpenFromMore(MainWindow w, string item)
    {
        // The tab row with More shows on the drawer screens, the calendar among them.
        Ui.Click(Rail(w, "Appointments"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "More"), "the More tab");
        Ui.Click(Ui.Btn(w, "More"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is TextBlock t && t.Text == item), "the More menu");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock t && t.Text == item));
    }

    [AvaloniaFact]
    public async Task InvoiceEditorSavesANewLinePickedFromTheServiceSuggestions()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "+ Add line item"));
        // A new line opens the services list; typing narrows it.
        IEnumerable<string?> Picks() => w.GetLogicalDescendants().OfType<Border>().Where(b => b.IsEffectivelyVisible && b.Child is TextBlock && b.Parent is StackPanel { Parent: Border }).Select(b => ((TextBlock)b.Child!).Text);
        await Ui.Wait(w, () => Picks().Contains("Standard Clean") && Picks().Contains("Deep Clean"), "the service suggestions");
        var search = w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.Watermark as string == "Search a service");
        Assert.True(search.Focus());
        search.Text = "deep";
        await Ui.Wait(w, () => Picks().SequenceEqual(["Deep Clean"]), "the list narrowed to the typed service");
        Ui.Press(Ui.Find<Border>(w, b => b.IsEffectivelyVisible && b.Child is TextBlock { Text: "Deep Clean" }));
        w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.Watermark as string == "Price").Text = "45";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => (double?)Invoice(server, 3)["total"] == 365, "the saved total");
        Assert.Equal(["Move-out Clean", "Deep Clean"], Invoice(server, 3)["items"]!.AsArray().Select(i => (string?)i!["description"]));
        w.Close();
    }

    [AvaloniaFact]
    public async Task TakingCashPaysTheInvoiceAndShowsInThePaymentLog()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        await OpenPay(w);
        Ui.Click(Ui.Btn(w, "Record payment"));
        await Ui.Wait(w, () => (string?)Invoice(server, 3)["status"] == "paid", "the invoice paid");
        var paid = server.Store.Rows("payments").Last();
        Assert.Equal("3 cash 320", $"{paid["invoice_id"]} {paid["method"]} {paid["amount"]}");

        await OpenFromMore(w, "Payment log");
        await Ui.Wait(w, () => Ui.Shows(w, "Each payment, newest first. Tap one to open the invoice."), "the payment log");
        Assert.True(Ui.Shows(w, "INV-1003") && Ui.Shows(w, "1 payment  -  $320.00"));
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData(false, "Card payment failed: Payment did not complete (requires_payment_method)", "partial")]
    [InlineData(true, "", "paid")]
    public async Task ASavedCardIsChargedOnlyWhenTheProcessorApproves(bool approve, string message, string status)
    {
        using var server = new StandIn();
        Actions.Processor.Approve = approve;
        try
        {
            var w = await OpenInvoice(server, "INV-1004  ·  Noah Davis");
            await OpenPay(w);
            Ui.Click(Ui.Btn(w, "Card"));
            Ui.Find<RadioButton>(w, r => r.Content is string s && s.Contains("4242")).IsChecked = true;
            Ui.Click(Ui.Btn(w, "Charge Credit Card"));
            await Ui.Wait(w, () => approve ? (string?)Invoice(server, 4)["status"] == "paid" : Ui.Shows(w, message), "the charge's outcome");
            Assert.Equal(status, (string?)Invoice(server, 4)["status"]);
            w.Close();
        }
        finally { Actions.Processor.Approve = false; }
    }

    [AvaloniaFact]
    public async Task ACheckAndMarkPaidSettleTheInvoiceThePaidChipReopensItAndTheClientSheetMarksAnotherPaid()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1004  ·  Noah Davis");
        await OpenPay(w);
        // The card on file is listed, and can be taken off.
        Ui.Click(Ui.Btn(w, "Card"));
        Ui.Click(Ui.Find<Button>(w, b => b.Content is "×" && b.Parent is Grid g && g.Children.OfType<RadioButton>().Any(r => r.Content is "VISA  xxxx-xxxx-xxxx-4242  08/2028")));
        Ui.Click(Ui.Btn(w, "Remove"));
        await Ui.Wait(w, () => server.Store.Find("cards", 1) == null && !Ui.Shows(w, "VISA  xxxx-xxxx-xxxx-4242  08/2028"), "the card off the list");

        Ui.Click(Ui.Btn(w, "Check"));
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Amount").Text = "60";
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Check number").Text = "1042";
        Ui.Click(Ui.Btn(w, "Record payment"));
        await Ui.Wait(w, () => (double?)Invoice(server, 4)["paid"] == 100, "the check recorded");
        Assert.Equal("check 60 1042", $"{server.Store.Rows("payments").Last()["method"]} {server.Store.Rows("payments").Last()["amount"]} {server.Store.Rows("payments").Last()["check_number"]}");

        await OpenPay(w);
        Ui.Click(Ui.Btn(w, "Mark paid"));
        var modal = Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text == "PAYMENT METHOD"));
        Ui.Click(Ui.Btn(modal, "Submit payment"));
        await Ui.Wait(w, () => Ui.Shows(modal, "Select a payment method."), "the method asked for");
        Ui.Click(Ui.Btn(modal, "Other"));
        Ui.Click(Ui.Btn(modal, "Submit payment"));
        await Ui.Wait(w, () => (string?)Invoice(server, 4)["status"] == "paid", "the rest marked paid");
        // The paid chip takes the payments off again.
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "Paid. Click to remove the payment."), "the paid invoice");
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Paid. Click to remove the payment."));
        await Ui.Answer(w, "Yes, remove payment");
        await Ui.Wait(w, () => (string?)Invoice(server, 4)["status"] == "unpaid" && Ui.Shows(w, "Payment removed."), "the invoice unpaid");

        // The client sheet's Invoices tab marks a balance paid as well.
        Ui.Click(Ui.Rail(w, "Clients"));
        await Ui.Wait(w, () => Ui.Shows(w, "Showing 1"), "the clients board");
        Ui.Click(Ui.Find<Button>(w, b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Noah Davis")));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Invoices"), "the client sheet");
        Ui.Click(Ui.Btn(w, "Invoices"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Mark paid"), "the client's invoices");
        Ui.Click(Ui.Find<Button>(w, b => Ui.Says(b, "Mark paid") && b.Parent is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text == "INV-1003")));
        await Ui.Wait(w, () => (string?)Invoice(server, 3)["status"] == "paid" && Ui.Shows(w, "Invoice marked paid."), "the invoice paid from the sheet");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A card already taken off file from another desk: its remove is refused, and the pay panel says why.
    [AvaloniaFact]
    public async Task RemovingACardNoLongerOnFileSaysWhy()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1004  ·  Noah Davis");
        await OpenPay(w);
        Ui.Click(Ui.Btn(w, "Card"));
        server.Store.Delete("cards", 1);
        Ui.Click(Ui.Find<Button>(w, b => b.Content is "×" && b.Parent is Grid g && g.Children.OfType<RadioButton>().Any(r => r.Content is "VISA  xxxx-xxxx-xxxx-4242  08/2028")));
        Ui.Click(Ui.Btn(w, "Remove"));
        await Ui.Wait(w, () => Ui.Shows(w, "That card is not on file."), "the refusal on the pay panel");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CollectionsBoardFiltersSortsAndWorksEachRowFromItsMenu()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Ui.Rail(w, "Collections"));
        await Ui.Wait(w, () => Ui.Shows(w, "Outstanding") && Ui.Shows(w, "$420.00") && Ui.Shows(w, "Showing 2"), "the aging board with two open invoices");
        IEnumerable<string?> Rows() => w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible && t.Text is "INV-1003" or "INV-1004").Select(t => t.Text);
        Button Tile(string title) => Ui.Find<Button>(w, b => b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == title));
        async Task Menu(string number, string item)
        {
            Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Actions" && b.Parent is ILogical row && row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == number)));
            await Ui.Wait(w, () => Ui.HasBtn(w, item), "the row menu");
            Ui.Click(Ui.Btn(w, item));
        }

        // Aging buckets, search, sort.
        Ui.Click(Tile("CURRENT"));
        await Ui.Wait(w, () => Ui.Shows(w, "Showing 0 of 2  ·  Current") && !Rows().Any(), "the current bucket, empty");
        Ui.Click(Tile("1–30 DAYS"));
        await Ui.Wait(w, () => Rows().Count() == 2, "both in 1–30 days");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Search name, last name, phone, address…").Text = "1004";
        await Ui.Wait(w, () => Rows().SequenceEqual(["INV-1004"]), "the search");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Search name, last name, phone, address…").Text = "";
        var sort = Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.ItemCount == 4);
        sort.SelectedIndex = 1;
        await Ui.Wait(w, () => Rows().SequenceEqual(["INV-1003", "INV-1004"]), "largest balance first");
        sort.SelectedIndex = 0;
        await Ui.Wait(w, () => Rows().SequenceEqual(["INV-1004", "INV-1003"]), "oldest first");

        // A reminder from a template; an address that is not one is refused.
        await Menu("INV-1003", "Email");
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Subject" && t.Text == "A friendly reminder: invoice INV-1003"), "the friendly template");
        Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.Contains("final")).SelectedItem = "final";
        var to = Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Email");
        to.Text = "noah@";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Wait(w, () => Ui.Shows(w, "Enter a valid email address."), "the refusal");
        to.Text = "noah@example.test";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Wait(w, () => Ui.Shows(w, "Collection email sent."), "the reminder sent");
        Assert.Equal("final Final notice: invoice INV-1003", $"{server.Store.Rows("invoice_sends").Last()["template"]} {server.Store.Rows("invoice_sends").Last()["subject"]}");

        // A note, then archive one and force the other paid.
        await Ui.Wait(w, () => Rows().Count() == 2, "the board again");
        await Menu("INV-1003", "Add note");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Note for the next person who calls").Text = "Pays Friday";
        Ui.Click(Ui.Btn(w, "Save note"));
        await Ui.Wait(w, () => (string?)Invoice(server, 3)["coll_note"] == "Pays Friday", "the note kept");
        await Ui.Wait(w, () => Rows().Count() == 2, "the board again");
        await Menu("INV-1004", "Archive invoice");
        await Ui.Answer(w, "Archive");
        await Ui.Wait(w, () => Rows().SequenceEqual(["INV-1003"]) && (bool?)Invoice(server, 4)["archived"] == true, "one left");
        await Menu("INV-1003", "Force mark paid");
        await Ui.Answer(w, "Force mark paid");
        await Ui.Wait(w, () => (string?)Invoice(server, 3)["status"] == "paid" && Ui.Shows(w, "Showing 0"), "none left");

        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Wait(w, () => w.OwnedWindows.Any(p => Ui.Shows(p, "Sparkle Home Cleaning  ·  Past due") && Ui.Shows(p, "Nothing to print.")), "the printed list");
        w.Close();
    }

    [AvaloniaFact]
    public async Task AJobCompletedWithoutBillingIsInvoicedFromCollections()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Complete & Bill"), "the appointment's menu");
        Ui.Click(Ui.Btn(w, "Complete & Bill"));
        await Ui.Wait(w, () => Ui.Shows(w, "Mark the appointment completed. No invoice is created yet."), "the Complete & Bill card");
        w.UpdateLayout();
        Ui.Press(Ui.Find<Border>(w, b => b.Child is Grid g && g.Children.OfType<StackPanel>().Any(p => p.Children.OfType<TextBlock>().FirstOrDefault()?.Text == "Complete")));
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => server.Store.Rows("appointments").Count(a => (string?)a["status"] == "Completed") == 5, "the job completed");
        var job = server.Store.Rows("appointments").Single(a => (string?)a["status"] == "Completed" && a["invoice_id"] is null);

        Ui.Click(Rail(w, "Collections"));
        await Ui.Wait(w, () => Ui.Shows(w, "Showing 3"), "the unbilled job on the board");
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Actions" && b.Parent is ILogical row && !row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith("INV-") == true)));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Generate invoice") && !Ui.HasBtn(w, "Open invoice"), "the unbilled row's menu");
        Ui.Click(Ui.Btn(w, "Generate invoice"));
        await Ui.Wait(w, () => job["invoice_id"] is not null && Ui.Shows(w, (string)Invoice(server, (long)job["invoice_id"]!)["number"]!), "the new invoice, open");
        Assert.Equal((double?)job["price"], (double?)Invoice(server, (long)job["invoice_id"]!)["total"]);
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task GiftCardsDeskCountsSearchesRevokesAndOpensACardsCustomer()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Rail(w, "Extras"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Gift cards"), "the Extras menu");
        Ui.Click(Ui.Btn(w, "Gift cards"));
        await Ui.Wait(w, () => Ui.Shows(w, "GIFT-7Q2M") && Ui.Shows(w, "Face value"), "the gift card ledger");
        string Kpis() => string.Join(" ", w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.FontSize == 16 && t.Parent is StackPanel { Parent: Border { Parent: StackPanel } }).Select(t => t.Text));
        Assert.Equal("3 $225 2 1", Kpis());
        IEnumerable<string?> Codes() => w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.Text?.StartsWith("GIFT-") == true).Select(t => t.Text);
        Button Bar(string label) => Ui.Find<Button>(w, b => b.Content is string s && s == label && b.Parent is Grid);

        // The search matches a payer's name; Clear brings the ledger back.
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Type a name, email, or address…").Text = "sophia";
        Ui.Click(Bar("Search"));
        await Ui.Wait(w, () => Codes().SequenceEqual(["GIFT-1A9Z"]), "the search");
        Ui.Click(Bar("Clear"));
        await Ui.Wait(w, () => Codes().Count() == 3, "the whole ledger");

        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock { Text: "×" }));
        await Ui.Answer(w, "OK");
        await Ui.Wait(w, () => (string?)server.Store.Find("gift_cards", 1)!["status"] == "Revoked" && Kpis() == "2 $125 1 1", "the card revoked");
        // The prompt says cards already bought are not changed: no credit is taken off the customer.
        Assert.DoesNotContain(server.Store.Rows("credits"), c => (long?)c["client_id"] == 1);

        // Picking a card opens its drawer, and from there its customer.
        Ui.Click(Ui.Find<Button>(w, b => b.Content is Grid g && g.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "GIFT-3K8P")));
        await Ui.Wait(w, () => Ui.Shows(w, "Gift card GIFT-3K8P") && Ui.HasBtn(w, "Open customer"), "the card's drawer");
        Ui.Click(Ui.Btn(w, "Open customer"));
        await Ui.Wait(w, () => Ui.Shows(w, "Edit customer — Liam Brown"), "the customer's sheet");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Check", "320.00", "Check number is required for check payments.")]
    [InlineData("Cash", "0", "Enter an amount above zero.")]
    public async Task APaymentThatCannotBeRecordedSaysWhyAndLeavesTheInvoiceUnpaid(string method, string amount, string message)
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        await OpenPay(w);
        Ui.Click(Ui.Btn(w, method));
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Amount").Text = amount;
        Ui.Click(Ui.Btn(w, "Record payment"));
        await Ui.Wait(w, () => Ui.Shows(w, message), "the reason");
        Assert.Equal("unpaid", (string?)Invoice(server, 3)["status"]);
        Assert.DoesNotContain(server.Store.Rows("payments"), p => (long?)p["invoice_id"] == 3);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AnInvoiceDateThatIsNotADateIsRefusedOnSave()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Invoice date").Text = "next Tuesday";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "The invoice date is not a date (yyyy-MM-dd)."), "the refusal in the save note");
        Assert.Equal(server.Store.Find("invoices", 3)!["date"]!.ToString(), DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"));
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData(true, "noah@example.test", "Email sent to noah@example.test.")]
    [InlineData(false, "noah@", "Enter a valid email address.")]
    public async Task SendingTheInvoiceByTextAndEmailGoesToThePhoneAndTheAddressTyped(bool text, string to, string result)
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "Email"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Continue"), "the send card");
        Ui.Find<CheckBox>(w, c => c.Content is "Text message").IsChecked = text;
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Send with pay link"), "the email card");
        Assert.Equal(text, Ui.Shows(w, "Text sent to"));
        Assert.Equal(text ? 1 : 0, server.Store.Rows("invoice_sends").Count(x => (string?)x["channel"] == "sms" && (string?)x["to"] == "512-555-0203"));
        Ui.Find<TextBox>(w, t => t.Watermark as string == "To").Text = to;
        Ui.Click(Ui.Btn(w, "Send with pay link"));
        await Ui.Wait(w, () => Ui.Shows(w, result), "the send result");
        Assert.Equal(result.StartsWith("Email sent") ? 1 : 0, server.Store.Rows("invoice_sends").Count(x => (string?)x["to"] == to));
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CompleteAndBillCompletesTheJobAndOpensItsNewInvoiceForPayment()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Complete & Bill"), "the appointment's menu");
        Ui.Click(Ui.Btn(w, "Complete & Bill"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Continue"), "the Complete & Bill card");
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => Ui.Shows(w, "Invoice actions") && Ui.HasBtn(w, "Mark paid"), "the new invoice with the payment window");
        var job = server.Store.Find("appointments", 1)!;
        var inv = server.Store.Find("invoices", (long)job["invoice_id"]!)!;
        Assert.Equal(("Completed", 140.0, 1L), ((string?)job["status"], (double?)inv["total"], (long?)inv["client_id"]));
        Assert.True(Ui.Shows(w, (string)inv["number"]!));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task CreditIssuedOnTheInvoiceCanBeAppliedToItsBalance()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "Issue credit"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is "Issue credit"), "the credit card");
        w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.IsEffectivelyVisible && t.Watermark as string == "Amount").Text = "25";
        Ui.Click(Ui.Find<Button>(w, b => b.Content is "Issue credit"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Apply credit"), "the invoice offering the new credit");
        Ui.Click(Ui.Btn(w, "Apply credit"));
        await Ui.Wait(w, () => (string?)Invoice(server, 3)["status"] == "partial", "the credit applied");
        Assert.Equal((25.0, 0.0), ((double?)Invoice(server, 3)["paid"], server.Store.Rows("credits").Where(c => (long?)c["client_id"] == 3).Sum(c => (double)c["amount"]!)));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PrintFetchesTheInvoicePdfAndShowsThePreview()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Wait(w, () => Ui.Shows(w, "Print preview") && Ui.Shows(w, "Move-out Clean    $320.00") && Ui.Shows(w, "Amount due  $320.00"), "the print preview");
        Assert.StartsWith("%PDF-", File.ReadAllText(Path.Combine(Path.GetTempPath(), "print-INV-1003.pdf")));
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A button under one invoice's row on the dashboard's invoice cards.
    static Button RowBtn(MainWindow w, string number, string label) => Ui.Find<Button>(w, b => Ui.Says(b, label)
        && b.Parent?.Parent is ILogical row && row.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text?.StartsWith(number + "  ·") == true));

    [AvaloniaTheory]
    [InlineData("INV-1003", "void", "INV-1003 voided.", "void", "$100")]
    [InlineData("INV-1003", "delete", "That did not match. Type void to confirm.", "unpaid", "$420")]
    [InlineData("INV-1004", "VOID", "This invoice has payments. Refund or remove them before voiding.", "partial", "$420")]
    public async Task VoidingAnInvoiceFromTheDashboardTakesTheWordVoidAndNoPayments(string number, string typed, string message, string status, string unpaid)
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(RowBtn(w, number, "Void"));
        await Ui.Wait(w, () => w.OwnedWindows.Count > 0, "the question window");
        Ui.Find<TextBox>(w.OwnedWindows[^1], _ => true).Text = typed;
        Ui.Click(Ui.Btn(w.OwnedWindows[^1], "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, message), "the outcome");
        Assert.Equal(status, (string?)server.Store.Rows("invoices").Single(i => (string?)i["number"] == number)["status"]);
        // A void asked for lands on the invoices list, drawn from the store's invoices.
        if (typed != "delete") await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "INV-1001"), "the invoices list");
        // The dashboard's Unpaid card counts what is still owed: a void invoice is off the books.
        Ui.Click(Ui.Rail(w, "Dashboard"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<StackPanel>().Any(p => p.Children.OfType<TextBlock>().Any(t => t.Text == "UNPAID") && Ui.Shows(p, unpaid)), "the Unpaid card");
        w.Close();
    }

    // The refund wizard from the menu of the dashboard's job some days back (its only job that day).
    static async Task<MainWindow> OpenRefund(int daysBack, string paid)
    {
        var w = await Office();
        for (int d = 1; d <= daysBack; d++)
        {
            Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock { Text: "‹" } && b.Parent is StackPanel p && p.Children.OfType<CheckBox>().Any()));
            var day = DateTime.Today.AddDays(-d).ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
            await Ui.Wait(w, () => Ui.Shows(w, day), "the day before");
        }
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Issue Refund"), "the appointment's menu");
        Ui.Click(Ui.Btn(w, "Issue Refund"));
        await Ui.Wait(w, () => Ui.Shows(w, paid), "the refund wizard");
        return w;
    }

    [AvaloniaFact]
    public async Task ARefundToAccountCreditIsCappedAtWhatWasPaidAndSendsItsNotice()
    {
        using var server = new StandIn();
        // INV-1004 ($40 paid of $140) is the job four days back.
        var w = await OpenRefund(4, "Paid $40.00   ·   Total $140.00");
        var amount = w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.IsEffectivelyVisible && t.Watermark as string == "Amount");
        amount.Text = "50";
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Apply")));
        await Ui.Wait(w, () => Ui.Shows(w, "Refund cannot exceed paid amount ($40.00)."), "the cap");
        amount.Text = "25";
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Apply")));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Send notice"), "the credit notice");
        Ui.Click(Ui.Btn(w, "Send notice"));
        await Ui.Wait(w, () => server.Store.Rows("invoice_sends").Any(x => (string?)x["to"] == "noah@example.test" && ((string?)x["subject"])!.StartsWith("Account credit")), "the notice sent");
        var refund = server.Store.Rows("payments").Last();
        Assert.Equal("4 credit -25 15", $"{refund["invoice_id"]} {refund["method"]} {refund["amount"]} {Invoice(server, 4)["paid"]}");
        Assert.Equal(25.0, server.Store.Rows("credits").Where(c => (long?)c["client_id"] == 3).Sum(c => (double)c["amount"]!));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ACardRefundIsCappedAtTheCardChargeAndEmailsItsReceipt()
    {
        using var server = new StandIn();
        // INV-1003, the job two days back, was paid with Noah's card on file.
        server.Store.Insert("payments", new JsonObject { ["invoice_id"] = 3, ["client_id"] = 3, ["method"] = "card", ["amount"] = 320, ["brand"] = "VISA", ["last4"] = "4242" });
        var w = await OpenRefund(2, "Card refundable $320.00");
        var amount = w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.IsEffectivelyVisible && t.Watermark as string == "Amount");
        amount.Text = "400";
        Ui.Click(Ui.Btn(w, "CC Refund  ·  VISA ••4242"));
        await Ui.Wait(w, () => Ui.Shows(w, "$320.00 max left to put back on the card."), "the cap");
        amount.Text = "100";
        Ui.Click(Ui.Btn(w, "CC Refund  ·  VISA ••4242"));
        await Ui.Wait(w, () => Ui.Shows(w, "Refunded $100.00") && Ui.HasBtn(w, "Email receipt"), "the refund's receipt page");
        Ui.Click(Ui.Btn(w, "Email receipt"));
        await Ui.Wait(w, () => Ui.Shows(w, "Receipt sent to noah@example.test"), "the receipt sent");
        Assert.Equal((220.0, "Refund receipt INV-1003"), ((double?)Invoice(server, 3)["paid"], (string?)server.Store.Rows("invoice_sends").Last()["subject"]));
        w.Close();
    }

    // The desk's Email Receipt card (reached by nothing yet) sends the subject and message it holds.
    [AvaloniaFact]
    public async Task TheEmailReceiptCardSendsItsSubjectAndMessage()
    {
        using var server = new StandIn();
        var w = await Office();
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        // The sale on the desk is Noah's.
        typeof(MainWindow).GetField("_data", flags)!.SetValue(w, System.Text.Json.JsonDocument.Parse("""{"clients":[{"id":3,"email":"noah@example.test","name":"Noah Davis"}]}""").RootElement);
        typeof(MainWindow).GetField("_ticketClient", flags)!.SetValue(w, 3);
        typeof(MainWindow).GetMethod("EmailReceipt", flags)!.Invoke(w, [3, new StackPanel(), new TextBlock()]);
        Ui.Box(w, "Subject").Text = "Your receipt, with thanks";
        Ui.Click(Ui.Btn(w, "Send Receipt"));
        await Ui.Wait(w, () => server.Store.Rows("invoice_sends").Any(x => (string?)x["to"] == "noah@example.test"), "the receipt sent");
        var sent = server.Store.Rows("invoice_sends").Last();
        Assert.StartsWith("Hi Noah Davis,\n\nThank you for your payment of", (string?)sent["body"]);
        Assert.Equal("Your receipt, with thanks", (string?)sent["subject"]);
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheEditRefundCardSendsTheAmountAndNoteTyped()
    {
        using var server = new StandIn();
        var w = await Office();
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        await (Task)typeof(MainWindow).GetMethod("EditRefund", flags)!.Invoke(w, [default(System.Text.Json.JsonElement), 4, new StackPanel(), 0, "", new TextBlock()])!;
        Ui.Box(w, "Original amount refunded").Text = "10";
        Ui.Box(w, "Note (optional)").Text = "moved to credit";
        Ui.Click(Ui.Btn(w, "Save Refund"));
        await Ui.Wait(w, () => (string?)server.Store.Rows("payments").Last()["method"] == "credit", "the refund recorded");
        Assert.Equal("-10 moved to credit", $"{server.Store.Rows("payments").Last()["amount"]} {server.Store.Rows("payments").Last()["notes"]}");
        w.Close();
    }

    [AvaloniaFact]
    public async Task ARefundByCheckSendsTheCheckNumberTyped()
    {
        using var server = new StandIn();
        var w = await OpenRefund(4, "Paid $40.00   ·   Total $140.00");
        Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.OfType<ComboBoxItem>().Any(i => i.Content is "Refund by check")).SelectedIndex = 1;
        w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.IsEffectivelyVisible && t.Watermark as string == "Amount").Text = "25";
        Ui.Box(w, "Check number").Text = "2201";
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Apply")));
        await Ui.Wait(w, () => (string?)server.Store.Rows("payments").Last()["method"] == "check_refund", "the refund recorded");
        Assert.Equal("check_refund -25 check #2201", $"{server.Store.Rows("payments").Last()["method"]} {server.Store.Rows("payments").Last()["amount"]} {server.Store.Rows("payments").Last()["notes"]}");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PrintAfterASaveShowsTheInvoiceAsSaved()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.Watermark as string == "Price").Text = "300";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => (double?)Invoice(server, 3)["total"] == 300 && Ui.Shows(w, "Saved"), "the save");
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Wait(w, () => Ui.Shows(w, "Print preview") && Ui.Shows(w, "Move-out Clean    $300.00") && Ui.Shows(w, "Amount due  $300.00"), "the preview of the saved invoice");
        Ui.Click(Ui.Find<Button>(w, b => Ui.Says(b, "Close") && b.Parent is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text == "Print preview")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheDashboardCardsPrintFetchesTheInvoicePdf()
    {
        using var server = new StandIn();
        var pdf = Path.Combine(Path.GetTempPath(), "invoice-INV-1003.pdf");
        Ui.Fresh(pdf);
        var w = await Office();
        Ui.Click(RowBtn(w, "INV-1003", "Print"));
        await Ui.Wait(w, () => File.Exists(pdf), "the invoice's PDF");
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf));
        w.Close();
    }

    [AvaloniaFact]
    public async Task InvOnAVisitWithNoInvoiceYetOpensItsNewInvoice()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "No invoice yet"));
        await Ui.Wait(w, () => Ui.Shows(w, "Invoice actions") && server.Store.Find("invoices", 5) != null, "the visit's invoice");
        var inv = server.Store.Find("invoices", 5)!;
        await Ui.Wait(w, () => Ui.Shows(w, (string)inv["number"]!), "its number on the desk");
        Assert.Equal(inv["id"]!.ToString(), server.Store.Find("appointments", (long)inv["appointment_id"]!)!["invoice_id"]!.ToString());
        w.Close();
    }

    // A visit is paid when its invoice is: Emma's PAY reads PAID once her new invoice is paid in cash.
    [AvaloniaFact]
    public async Task PayingAVisitsInvoiceInFullMarksTheVisitPaid()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "No invoice yet"));
        await Ui.Wait(w, () => Ui.Shows(w, "Invoice actions") && server.Store.Find("invoices", 5) != null, "the visit's invoice");
        await OpenPay(w);
        Ui.Click(Ui.Btn(w, "Record payment"));
        await Ui.Wait(w, () => (string?)Invoice(server, 5)["status"] == "paid", "the invoice paid");
        Ui.Click(Rail(w, "Dashboard"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "Invoice paid"), "the visit's PAID");
        w.Close();
    }

    [AvaloniaFact]
    public async Task RevokingACardFromItsPanelShowsItRevoked()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Rail(w, "Extras"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Gift cards"), "the Extras menu");
        Ui.Click(Ui.Btn(w, "Gift cards"));
        await Ui.Wait(w, () => Ui.Shows(w, "GIFT-3K8P"), "the gift card ledger");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is Grid g && g.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "GIFT-3K8P")));
        await Ui.Wait(w, () => Ui.Shows(w, "Gift card GIFT-3K8P") && Ui.HasBtn(w, "Revoke"), "the card's panel");
        Ui.Click(Ui.Btn(w, "Revoke"));
        await Ui.Answer(w, "OK");
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Grid>().Any(g => g.Children.OfType<TextBlock>().Select(t => t.Text).SequenceEqual(["Status", "Revoked"])), "the panel showing the revoke");
        Ui.Tap(w, Ui.Find<Button>(w, b => b.IsEffectivelyVisible && b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AnElectronicCheckOpensTheProcessorsPageOnTheServersOwnAddress()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        await OpenPay(w);
        Ui.Click(Ui.Btn(w, "Electronic check (ACH)"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Start"), "the electronic check question");
        Assert.StartsWith(server.Store.BaseUrl + "pay/ach?invoice=3", await Ui.BrowserAddress(() => Ui.Click(Ui.Btn(w, "Start")), "the processor's page opened"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }
}
