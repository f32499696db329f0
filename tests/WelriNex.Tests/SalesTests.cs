using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using WelriNexServer;
using Xunit;

namespace WelriNex.Tests;

// Sales: the lead board (stages, move, search, archived), the new-lead form and the lead sheet,
// the cold-call list and its call window, competition research, and the rules the lead actions rest on (matching a
// customer, refusals shown on screen).
[Collection("server")]
public class SalesTests
{
    // ---------- driving the board ----------

    static async Task<MainWindow> Board(StandIn server)
    {
        var w = await Ui.Office();
        // The dashboard may still be loading after sign-in and draw over the board; a person
        // clicks Sales again then.
        for (int tries = 1; ; tries++)
        {
            Ui.Click(Ui.Find<Button>(w, b => b.Content is StackPanel sp && sp.Children.OfType<TextBlock>().Any(t => t.Text == "Sales")));
            try { await Ui.Until(() => Ui.Shows(w, "Sales pipeline") && Ui.Shows(w, "Grace Miller"), "the sales board", 5000); break; }
            catch (Xunit.Sdk.XunitException) when (tries < 3) { }
        }
        return w;
    }

    /// <summary>A link or button on the card of the named lead.</summary>
    static async Task<Button> OnCard(MainWindow w, string lead, string label)
    {
        // The board reloads after a change; its card comes back a moment later.
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == lead), "the card of " + lead);
        ILogical at = Ui.Find<TextBlock>(w, t => t.Text == lead);
        while (at.LogicalParent is { } up)
        {
            at = up;
            var hit = at.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content is TextBlock t && t.Text == label || b.Content as string == label);
            if (hit != null) return hit;
        }
        throw new Xunit.Sdk.XunitException($"No {label} on the card of {lead}.");
    }

    static string Field(Store s, long id, string key, string table = "leads") => s.Find(table, id)?[key]?.ToString() ?? "";

    /// <summary>A button whose face is an icon and a label (the cold-call page's).</summary>
    /// <summary>The list row (a button) of the named business.</summary>
    static Button Row(ILogical root, string name) =>
        Ui.Find<Button>(root, b => b.Content is Grid && b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name));

    static async Task<Window> Owned(MainWindow w, string title)
    {
        await Ui.Until(() => w.OwnedWindows.Any(x => x.Title == title), "the window " + title);
        return w.OwnedWindows.First(x => x.Title == title);
    }

    /// <summary>The estimates desk, from the More menu.</summary>
    static async Task<MainWindow> Desk(StandIn server)
    {
        var w = await Board(server);
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is TextBlock { Text: "Estimates" }), "the More menu");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock { Text: "Estimates" }));
        await Ui.Wait(w, () => Ui.Shows(w, "EST-1001") && Ui.HasBtn(w, "New estimate"), "the estimates desk");
        return w;
    }

    /// <summary>Picks who the open estimate is for by the bill-to search.</summary>
    static async Task BillTo(MainWindow w, string name)
    {
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save"), "the estimate editor");
        if (name.Length == 0) return;
        Ui.Box(w, "Search customers or leads — or add a new lead").Text = name;
        Func<Button, bool> hit = b => b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text!.StartsWith(name + " ") && t.Text.Contains("   "));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(hit), "the bill-to hits");
        Ui.Click(Ui.Find(w, hit));
        await Ui.Wait(w, () => !Ui.Shows(w, "Select a customer"), "the bill-to picked");
    }

    static async Task<MainWindow> ColdCalls(StandIn server)
    {
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Cold Call"));
        await Ui.Until(() => Ui.Shows(w, "2 of 3 left"), "the cold-call list");
        return w;
    }

    // ---------- the jobs ----------

    [AvaloniaFact]
    public async Task BoardMovesACardSearchesAndShowsTheArchive()
    {
        using var server = new StandIn();
        var w = await Board(server);
        Assert.True(Ui.Shows(w, "Quote Sent") && Ui.Shows(w, "Jack Lewis") && !Ui.Shows(w, "Kara Young"));

        Ui.Click(await OnCard(w, "Grace Miller", "Move"));
        await Ui.Until(() => Ui.Shows(w, "Move card"), "the move sheet");
        Ui.Click(Ui.Button(w, "Site Visit"));
        await Ui.Until(() => Field(server.Store, 1, "stage") == "Site Visit", "the lead moved in the store");

        Ui.Click(Ui.Button(w, "Archived (1)"));
        await Ui.Until(() => Ui.Shows(w, "Kara Young") && !Ui.Shows(w, "Grace Miller"), "the archived leads");
        Ui.Click(Ui.Button(w, "Show pipeline"));
        await Ui.Until(() => Ui.Shows(w, "Grace Miller"), "the pipeline again");

        Ui.Find<TextBox>(w, t => t.Watermark as string == "Search name, phone, or email").Text = "555-0314";
        Ui.Click(Ui.Button(w, "Search"));
        await Ui.Until(() => Ui.Shows(w, "Jack Lewis") && !Ui.Shows(w, "Grace Miller"), "the search result");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task NewLeadIsSavedAndItsSheetSavesStampsAndConverts()
    {
        using var server = new StandIn();
        var w = await Board(server);
        Ui.Click(Ui.Button(w, "Add lead"));
        await Ui.Until(() => Ui.Shows(w, "Save lead"), "the new-lead form");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "First name").Text = "Mia";
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Last name").Text = "Park";
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Phone").Text = "512-555-0400";
        Ui.Click(Ui.Button(w, "Save lead"));
        await Ui.Until(() => Ui.Shows(w, "Mia Park"), "the new lead on the board");
        var lead = server.Store.Rows("leads").Single(l => (string?)l["first"] == "Mia");
        Assert.Equal("New Inquiry", (string?)lead["stage"]);
        long id = Store.Id(lead);

        Ui.Click(await OnCard(w, "Mia Park", "More"));
        await Ui.Until(() => Ui.Shows(w, "Open lead"), "the lead menu");
        Ui.Click(Ui.Button(w, "Open lead"));
        await Ui.Until(() => Ui.Shows(w, "Convert to customer") && Ui.Shows(w, "+Clean"), "the lead sheet");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Estimated value").Text = "275";
        Ui.Find<TextBox>(w, t => t.Watermark as string == "City").Text = "Austin";
        Ui.Click(Ui.Button(w, "Save"));
        await Ui.Until(() => Field(server.Store, id, "value") == "275" && Field(server.Store, id, "city") == "Austin", "the sheet's save in the store");

        Ui.Click(await OnCard(w, "Mia Park", "More"));
        await Ui.Until(() => Ui.Shows(w, "Open lead"), "the lead menu");
        Ui.Click(Ui.Button(w, "Open lead"));
        await Ui.Until(() => Ui.Shows(w, "+Clean"), "the lead sheet again");
        Ui.Click(Ui.Button(w, "+Clean"));
        await Ui.Until(() => Field(server.Store, id, "log").Contains("cleaning"), "the stamp on the lead");
        Ui.Click(Ui.Button(w, "Convert to customer"));
        await Ui.Until(() => Field(server.Store, id, "stage") == "Won", "the lead won");
        var client = server.Store.Find("clients", long.Parse(Field(server.Store, id, "client_id")))!;
        Assert.Equal("Mia Park", (string?)client["name"]);
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ColdCallIsWorkedNotedAndMovedToSales()
    {
        using var server = new StandIn();
        var w = await ColdCalls(server);
        Assert.True(Ui.Shows(w, "Riverside Dental") && !Ui.Shows(w, "Oak Street Realty"));

        Ui.Click(Row(w, "Lakeway Property Group"));
        var call = await Owned(w, "Lakeway Property Group");
        Assert.Equal("Olivia Office", Field(server.Store, 1, "working_by", "cold_leads"));
        Ui.Find<TextBox>(call, t => (t.Watermark as string ?? "").StartsWith("What did they say")).Text = "Spoke to Ann, wants a quote.";
        Ui.Click(Ui.Btn(call, "Talked to them"));
        await Ui.Until(() => Field(server.Store, 1, "status", "cold_leads") == "called", "the call marked");
        Assert.Contains(server.Store.Rows("cold_notes"), n => (string?)n["body"] == "Talked to them: Spoke to Ann, wants a quote.");
        call.Close();
        await Ui.Until(() => Field(server.Store, 1, "working_by", "cold_leads") == "", "the lock released on close");

        Ui.Click(Row(w, "Hill Country Stays"));
        call = await Owned(w, "Hill Country Stays");
        Ui.Click(Ui.Btn(call, "Move to Sales Card"));
        var sure = await Owned(w, "WelriNex");
        Ui.Click(Ui.Button(sure, "Move to Sales"));
        await Ui.Until(() => Field(server.Store, 2, "status", "cold_leads") == "moved", "the business moved");
        var lead = server.Store.Find("leads", long.Parse(Field(server.Store, 2, "moved_to_sales_id", "cold_leads")))!;
        Assert.Equal("Hill Country Stays", (string?)lead["first"]);
        Assert.Equal("New Inquiry", (string?)lead["stage"]);
        await Ui.Until(() => Ui.Shows(w, "0 of 3 left") && !Ui.Shows(w, "Hill Country Stays"), "the list without it");
        w.Close();
    }

    [AvaloniaFact]
    public async Task ADeletedBusinessIsPutBackOnTheList()
    {
        using var server = new StandIn();
        var w = await ColdCalls(server);
        Ui.Find<ComboBox>(w, c => c.Items.Contains("Deleted (can put back)")).SelectedIndex = 4;
        await Ui.Until(() => Ui.Shows(w, "Oak Street Realty"), "the deleted list");
        Ui.Click(Row(w, "Oak Street Realty"));
        var call = await Owned(w, "Oak Street Realty");
        Ui.Click(Ui.Btn(call, "Put back on list"));
        await Ui.Until(() => Field(server.Store, 4, "status", "cold_leads") == "open", "the business back on the list");
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheEstimatesDeskListsTheQuotesOnFile()
    {
        using var server = new StandIn();
        var w = await Desk(server);
        Assert.True(Ui.Shows(w, "Noah Davis"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task AQuoteForALeadStartsFromItsServiceIsSavedAndEmailed()
    {
        using var server = new StandIn();
        var w = await Board(server);
        Ui.Click(await OnCard(w, "Grace Miller", "Quote"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save") && Ui.Shows(w, "EST-1002"), "the estimate editor");
        Assert.Equal("Standard Clean", Ui.Box(w, "Search or type a service…").Text);
        Ui.Box(w, "Price").Text = "180";
        Ui.Box(w, "Tax %").Text = "10";
        await Ui.Wait(w, () => Ui.Shows(w, "$198.00"), "the total with tax");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "EST-1002 is saved."), "the save");
        // Got it takes the notice down.
        Ui.Click(Ui.Btn(w, "Got it"));
        await Ui.Wait(w, () => !Ui.Shows(w, "EST-1002 is saved."), "the notice gone");
        Assert.Equal("1", Field(server.Store, 2, "lead_id", "estimates"));
        Ui.Click(Ui.Btn(w, "Email"));
        var mail = await Owned(w, "Email this estimate");
        Ui.Click(Ui.Btn(mail, "Send"));
        await Ui.Wait(mail, () => Ui.Shows(mail, "Sent to grace@example.test"), "the estimate mailed");
        Assert.Equal("Quote Sent", Field(server.Store, 1, "stage"));
        Assert.Equal("Sent", Field(server.Store, 2, "status", "estimates"));
        // The editor shows Sent too, so saving again keeps it.
        Ui.Click(Ui.Btn(mail, "Done"));
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "EST-1002 is saved."), "the second save");
        Assert.Equal("Sent", Field(server.Store, 2, "status", "estimates"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task AnEstimateIsEmailedToTheAddressTypedInItsDialog()
    {
        using var server = new StandIn();
        var w = await Desk(server);
        Ui.Click(Ui.Btn(w, "New estimate"));
        await BillTo(w, "Henry");
        Ui.Box(w, "Search or type a service…").Text = "Deep Clean";
        Ui.Box(w, "Price").Text = "260";
        Ui.Click(Ui.Btn(w, "Email"));
        var mail = await Owned(w, "Email this estimate");
        Ui.Box(mail, "client@email.com").Text = "henry@clark.test";
        Ui.Click(Ui.Btn(mail, "Send"));
        await Ui.Wait(mail, () => Ui.Shows(mail, "Sent to henry@clark.test"), "the estimate mailed");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["to"] == "henry@clark.test");
        Ui.Click(Ui.Btn(mail, "Done"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task RecentQuotesListsTheLastSixtyDaysAndOpensOne()
    {
        using var server = new StandIn();
        server.Store.Find("estimates", 1)!["estimate_date"] = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd");
        var w = await Desk(server);
        Ui.Click(Ui.Btn(w, "Recent quotes"));
        var recent = await Owned(w, "Recent quotes");
        await Ui.Wait(recent, () => Ui.Shows(recent, "EST-1001 · Noah Davis"), "the recent quotes");
        Ui.Click(Ui.Btn(recent, "Edit"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Delete") && Ui.HasBtn(w, "Save") && Ui.Shows(w, "EST-1001"), "the quote in the editor");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AQuoteFromAClientsRowIsBilledToThatClient()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        w.Width = 1600; w.Height = 1400;
        Ui.Click(Ui.Rail(w, "Clients"));
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown") && Ui.HasBtn(w, "Quote"), "the clients board");
        ILogical row = Ui.Find<TextBlock>(w, t => t.Text == "Liam Brown");
        while (!Ui.HasBtn(row, "Quote")) row = row.LogicalParent!;
        Ui.Click(Ui.Btn(row, "Quote"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save") && Ui.Shows(w, "liam@example.test"), "the estimate for Liam");
        Ui.Box(w, "Search or type a service…").Text = "Deep Clean";
        Ui.Box(w, "Price").Text = "260";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Field(server.Store, 2, "client_id", "estimates") == "2", "the estimate saved for Liam");
        w.Close();
    }

    [AvaloniaFact]
    public async Task ANewEstimateFindsItsCustomerTakesATemplateAndIsDeleted()
    {
        using var server = new StandIn();
        var w = await Desk(server);
        Ui.Click(Ui.Btn(w, "New estimate"));
        await BillTo(w, "Emma");
        Ui.Find<ComboBox>(w, c => c.PlaceholderText == "Message template").SelectedIndex = 1;
        Assert.StartsWith("We start every new home", Ui.Box(w, "Message to the client").Text);
        Ui.Box(w, "Search or type a service…").Text = "Deep Clean";
        Ui.Box(w, "Price").Text = "260";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "EST-1002 is saved."), "the save");
        Assert.Equal("1", Field(server.Store, 2, "client_id", "estimates"));
        Ui.Click(Ui.Btn(w, "All estimates"));
        await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson") && Ui.HasBtn(w, "New estimate"), "the desk with the new quote");
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "×"));
        await Ui.Answer(w, "Delete");
        await Ui.Wait(w, () => server.Store.Find("estimates", 2) == null && !Ui.Shows(w, "Emma Johnson"), "the quote deleted");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("78701", "Bright Nest Cleaning")]
    [InlineData("", "Enter a ZIP or city.")]
    public async Task CompetitionResearchListsTheCompaniesInTheArea(string zip, string shown)
    {
        using var server = new StandIn();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Competitor Research"));
        await Ui.Until(() => Ui.Shows(w, "COMPETITION RESEARCH"), "the research desk");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Company ZIP").Text = zip;
        Ui.Click(Ui.Button(w, "Research"));
        await Ui.Until(() => Ui.Shows(w, shown), "the research result");
        // Georgetown is 28 miles out, past the 20-mile service area.
        Assert.False(Ui.Shows(w, "Georgetown Office Pros"));
        w.Close();
    }

    // ---------- the rules and refusals ----------

    [AvaloniaFact]
    public async Task SchedulingALeadThatMatchesACustomerAsksBeforeMakingANewOne()
    {
        using var server = new StandIn();
        var w = await Board(server);
        int clients = server.Store.Rows("clients").Count();
        Ui.Click(await OnCard(w, "Noah Davis", "Schedule clean"));
        await Ui.Until(() => Ui.Shows(w, "This lead matches a customer already on file."), "the match question");
        Assert.True(Ui.Shows(w, "Same phone"));
        Assert.Equal(clients, server.Store.Rows("clients").Count());
        Ui.Click(Ui.Button(w, "Add as new customer"));
        await Ui.Until(() => server.Store.Rows("clients").Count() == clients + 1, "the new customer");
        Assert.Equal(clients + 1, long.Parse(Field(server.Store, 5, "client_id")));
        Ui.Tap(w, w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Email", "Henry Clark", "This lead has no email address.")]
    [InlineData("Call", "Isla Turner", "No phone number on this lead.")]
    public async Task CardActionsShowWhyTheyCannotRun(string action, string lead, string message)
    {
        using var server = new StandIn();
        var w = await Board(server);
        Ui.Click(await OnCard(w, lead, action));
        await Ui.Until(() => Ui.Shows(w, message), "the card's message");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "Deep Clean", "1", "Save", "Pick the client or lead this estimate is for.")]
    [InlineData("Emma", "", "1", "Save", "Add at least one line.")]
    [InlineData("Emma", "Deep Clean", "0", "Save", "Each line needs a description and a quantity.")]
    [InlineData("Henry", "Deep Clean", "1", "Email", "Enter an email address.")]
    public async Task AnEstimateIsNotSavedOrSentWithoutWhatItNeeds(string who, string line, string qty, string action, string message)
    {
        using var server = new StandIn();
        var w = await Desk(server);
        Ui.Click(Ui.Btn(w, "New estimate"));
        await BillTo(w, who);
        Ui.Box(w, "Search or type a service…").Text = line;
        Ui.Box(w, "Qty").Text = qty;
        Ui.Box(w, "Price").Text = "100";
        Ui.Click(Ui.Btn(w, action));
        // The email dialog shows its own refusal.
        Window on = action == "Email" ? await Owned(w, "Email this estimate") : w;
        if (action == "Email") Ui.Click(Ui.Btn(on, "Send"));
        await Ui.Wait(on, () => Ui.Shows(on, message), "the refusal");
        Assert.Equal(action == "Email" ? 2 : 1, server.Store.Rows("estimates").Count());
        w.Close();
    }

    [AvaloniaFact]
    public async Task ANewLeadWithNoNameIsNotSaved()
    {
        using var server = new StandIn();
        var w = await Board(server);
        int leads = server.Store.Rows("leads").Count();
        Ui.Click(Ui.Button(w, "Add lead"));
        await Ui.Until(() => Ui.Shows(w, "Save lead"), "the new-lead form");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Phone").Text = "512-555-0401";
        Ui.Click(Ui.Button(w, "Save lead"));
        await Ui.Until(() => Ui.Shows(w, "Could not save the lead."), "the form's refusal");
        Assert.Equal(leads, server.Store.Rows("leads").Count());
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }
}
