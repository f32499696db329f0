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
    public async Task InvoiceEditorSavesANewLineAndItsTotal()
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "+ Add line item"));
        var boxes = w.GetLogicalDescendants().OfType<TextBox>().Where(t => t.Watermark as string == "Search a service").ToList();
        boxes[^1].Text = "Window washing";
        w.GetLogicalDescendants().OfType<TextBox>().Last(t => t.Watermark as string == "Price").Text = "45";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => (double?)Invoice(server, 3)["total"] == 365, "the saved total");
        Assert.Equal(["Move-out Clean", "Window washing"], Invoice(server, 3)["items"]!.AsArray().Select(i => (string?)i!["description"]));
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
    public async Task CollectionsBoardForceMarksAnInvoicePaid()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Rail(w, "Collections"));
        await Ui.Wait(w, () => Ui.Shows(w, "Outstanding") && Ui.Shows(w, "$420.00"), "the aging board with two open invoices");
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Actions"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is TextBlock { Text: "Force mark paid" }), "the row menu");
        Ui.Click(Ui.Btn(w, "Force mark paid"));
        await Ui.Answer(w, "Mark paid");
        await Ui.Wait(w, () => server.Store.Rows("invoices").Count(i => (string?)i["status"] == "paid") == 3, "one more invoice paid");
        await Ui.Wait(w, () => Ui.Shows(w, "1 invoice"), "the board reloaded with one open invoice");
        w.Close();
    }

    [AvaloniaFact]
    public async Task GiftCardsDeskRevokesACardAndItsCredit()
    {
        using var server = new StandIn();
        var w = await Office();
        Ui.Click(Rail(w, "Extras"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Gift cards"), "the Extras menu");
        Ui.Click(Ui.Btn(w, "Gift cards"));
        await Ui.Wait(w, () => Ui.Shows(w, "GIFT-7Q2M") && Ui.Shows(w, "Face value"), "the gift card ledger");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock { Text: "×" }));
        await Ui.Answer(w, "OK");
        await Ui.Wait(w, () => (string?)server.Store.Find("gift_cards", 1)!["status"] == "Revoked", "the card revoked");
        Assert.Contains(server.Store.Rows("credits"), c => (long?)c["client_id"] == 1 && (double?)c["amount"] == -100);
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
    [InlineData("noah@example.test", "Email sent to noah@example.test.")]
    [InlineData("noah@", "Enter a valid email address.")]
    public async Task SendingTheInvoiceByEmailGoesToTheAddressTyped(string to, string result)
    {
        using var server = new StandIn();
        var w = await OpenInvoice(server, "INV-1003  ·  Noah Davis");
        Ui.Click(Ui.Btn(w, "Email"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Continue"), "the send card");
        Ui.Find<CheckBox>(w, c => c.Content is "Text message").IsChecked = false;
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Send with pay link"), "the email card");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "To").Text = to;
        Ui.Click(Ui.Btn(w, "Send with pay link"));
        await Ui.Wait(w, () => Ui.Shows(w, result), "the send result");
        Assert.Equal(result.StartsWith("Email sent") ? 1 : 0, server.Store.Rows("invoice_sends").Count(x => (string?)x["to"] == to));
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
        w.Close();
    }
}
