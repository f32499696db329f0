using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace WelriNex.Tests;

// Clients and the customer portal: the clients board, the client record sheet, the portal login
// and the top-bar search, each opened from the rail or the top bar as a person would.
[Collection("server")]
public class ClientsTests
{
    // A button by what it reads: a plain label, a TextBlock label, or a tooltip.
    static Button Btn(Avalonia.LogicalTree.ILogical root, string text) => Ui.Find<Button>(root, b =>
        b.IsVisible && (b.Content is string s && s == text || b.Content is TextBlock t && t.Text == text || ToolTip.GetTip(b) as string == text));

    static Border Chip(MainWindow w, string text, int nth = 0) =>
        w.GetLogicalDescendants().OfType<Border>().Where(b => b.Child is TextBlock t && t.Text == text).ElementAt(nth);

    static void Type(MainWindow w, string watermark, string text) => Ui.Box(w, watermark).Text = text;

    static async Task<MainWindow> Board()
    {
        var w = await Ui.Office();
        // A desktop-sized window, so the list has room below the board's filters.
        w.Width = 1600; w.Height = 1400;
        Ui.Click(Ui.Rail(w, "Clients"));
        await Ui.Until(() => Ui.Shows(w, "Showing 1"), "the clients board");
        return w;
    }

    [AvaloniaFact]
    public async Task ClientsBoardListsTheClients()
    {
        using var server = new StandIn();
        var w = await Board();
        var names = server.Store.Rows("clients").Select(c => (string?)c["name"]).ToList();
        Assert.All(names, n => Assert.True(Ui.Shows(w, n!), n));
        Assert.True(Ui.Shows(w, "Showing 1–4 of 4"));

        // Search: one box over name, email, phone and address.
        Type(w, "Search name, email, phone, or address", "Wilson");
        await Ui.Until(() => Ui.Shows(w, "of 1 ") && !Ui.Shows(w, "Emma Johnson"), "the search result");
        Assert.True(Ui.Shows(w, "Sophia Wilson"));
        Type(w, "Search name, email, phone, or address", "");
        await Ui.Until(() => Ui.Shows(w, "of 4 "), "the whole list again");

        // The status chips: Former is the client marked inactive.
        Ui.Tap(w, Chip(w, "Former"));
        await Ui.Until(() => Ui.Shows(w, "of 1 ") && Ui.Shows(w, "Sophia Wilson"), "the Former filter");
        Ui.Tap(w, Chip(w, "Former"));
        await Ui.Until(() => Ui.Shows(w, "of 4 "), "the filter off");

        // The A-Z bar lists the last names that start with the letter (a W in Liam's email does not count).
        Ui.Tap(w, Chip(w, "W"));
        await Ui.Until(() => Ui.Shows(w, "of 1 ") && Ui.Shows(w, "Sophia Wilson") && !Ui.Shows(w, "Liam Brown"), "the W letter");

        // A new client joins the board as it is saved, and its sheet opens.
        Ui.Click(Btn(w, "＋ New Client"));
        Type(w, "First name", "Zoe");
        Type(w, "Last name", "Williams");
        Ui.Click(Btn(w, "Save client"));
        await Ui.Until(() => Ui.Shows(w, "of 2 ") && Ui.Shows(w, "Zoe Williams") && Ui.Shows(w, "Edit customer — Zoe Williams"), "the new client under W and its sheet");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task TasksMenuSetsTheTypeOfTheSelectedClients()
    {
        using var server = new StandIn();
        var w = await Board();
        // The select-all box, then the rows in the board's order (by name): Emma, Liam, Noah, Sophia.
        List<CheckBox> Picks() => w.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.IsEffectivelyVisible && TopLevel.GetTopLevel(c) != null).ToList();
        await Ui.Until(() => Picks().Count == 5, "the rows' boxes");
        var picks = Picks();
        // A press on a row's box is left to the box: it does not open the client.
        Ui.Press(picks[1]);
        picks[1].IsChecked = true;
        picks[3].IsChecked = true;
        Ui.Click(Btn(w, "Tasks"));
        Ui.Click(Btn(w, "Set selected to Lead"));
        await Ui.Until(() => Ui.Shows(w, "Changed 2 record(s) to Lead."), "the bulk change note");
        Assert.Equal(new[] { "Emma Johnson", "Noah Davis" }, server.Store.Rows("clients").Where(c => (string?)c["type"] == "Lead").Select(c => (string?)c["name"]).Order());
        Assert.False(Ui.Shows(w, "Edit customer"));
        w.Close();
    }

    // Noah's delete from his row menu, through the preview and the typed D, up to "Delete permanently".
    static async Task<MainWindow> DeleteConfirmed()
    {
        var w = await Board();
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Where(b => ToolTip.GetTip(b) as string == "More").ElementAt(2));
        Ui.Click(Btn(w, "Delete customer…"));
        await Ui.Until(() => Ui.Shows(w, "will be archived"), "the delete preview");
        Ui.Click(Btn(w, "Continue"));
        Assert.False(Btn(w, "Continue").IsVisible && Ui.Find<Button>(w, b => b.Content is TextBlock t && t.Text == "Delete permanently").IsVisible);
        Type(w, "D", "D");
        Ui.Click(Btn(w, "Continue"));
        return w;
    }

    [AvaloniaFact]
    public async Task RowMenuDeletesAClientAfterItsPreview()
    {
        using var server = new StandIn();
        var w = await DeleteConfirmed();
        Ui.Click(Btn(w, "Delete permanently"));
        await Ui.Until(() => Ui.Shows(w, "Showing 1–3 of 3"), "the board without the deleted client");
        Assert.DoesNotContain(server.Store.Rows("clients"), c => (string?)c["name"] == "Noah Davis");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A delete the server refuses (the client was taken off from another desk meanwhile) is told as not done.
    [AvaloniaFact]
    public async Task ARefusedDeleteSaysTheClientWasNotDeleted()
    {
        using var server = new StandIn();
        var w = await DeleteConfirmed();
        server.Store.Delete("clients", WelriNexServer.Store.Id(server.Store.Rows("clients").Single(c => (string?)c["name"] == "Noah Davis")));
        Ui.Click(Btn(w, "Delete permanently"));
        await Ui.Wait(w, () => Ui.Shows(w, "Could not delete customer"), "the delete told as not done");
        w.Close();
    }

    static async Task<MainWindow> Sheet(string name)
    {
        var w = await Board();
        // The client's name on its row is a button that opens the sheet.
        Ui.Click(Ui.Find<Button>(w, b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == name)));
        await Ui.Until(() => Ui.Shows(w, "Edit customer — " + name), "the client sheet");
        return w;
    }

    // The open client sheet (title, tabs, pane, Save), to look for its buttons only.
    static DockPanel SheetOf(MainWindow w) =>
        Ui.Find<TextBlock>(w, t => t.Text?.StartsWith("Edit customer") == true).GetLogicalAncestors().OfType<DockPanel>().First();

    [AvaloniaFact]
    public async Task ClientSheetOpensFromTheBoardWithEveryTab()
    {
        using var server = new StandIn();
        server.Store.Rows("settings_pages").Single(p => (string?)p["page"] == "review_links")["rows"]!.AsArray()
            .Add(new System.Text.Json.Nodes.JsonObject { ["id"] = 2, ["name"] = "Yelp", ["url"] = "https://yelp.test/sparkle", ["active"] = true });
        var w = await Sheet("Emma Johnson");
        // Each tab shows what the stand-in keeps for Emma: an invoice, a visit, a work order, the review links, a gift card, her portal login.
        foreach (var (tab, text) in new[] { ("Invoices", "INV-1001"), ("Marketing", "Save marketing"), ("Appointments", "Standard Clean"),
            ("Work orders", "WO-1001"), ("Reviews", "Yelp"), ("Pay/Cred/Gift", "GIFT-7Q2M"), ("Estimates", "No estimates yet"),
            ("Notify", "emma@example.test"), ("Portal", "Send welcome email"), ("Details", "Lake cabin") })
        {
            Ui.Click(Btn(SheetOf(w), tab));
            await Ui.Until(() => Ui.Shows(SheetOf(w), text), tab);
        }
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }
    static TextBox Box(Avalonia.LogicalTree.ILogical root, string watermark, bool empty = false) =>
        Ui.Find<TextBox>(root, t => t.IsEffectivelyVisible && t.Watermark as string == watermark && (!empty || string.IsNullOrEmpty(t.Text)));

    [AvaloniaFact]
    public async Task ClientSheetSavesTheDetailsAPhoneAndAProperty()
    {
        using var server = new StandIn();
        var w = await Sheet("Liam Brown");
        var liam = server.Store.Find("clients", 2)!;
        Box(SheetOf(w), "Last name").Text = "Brown-Hale";
        Box(SheetOf(w), "City").Text = "Pflugerville";
        Ui.Click(Ui.Btn(SheetOf(w), "Save"));
        await Ui.Wait(w, () => (string?)liam["last"] == "Brown-Hale" && Ui.Shows(w, "Customer saved."), "the details save");
        Assert.Equal("Pflugerville", (string?)liam["city"]);

        Box(SheetOf(w), "Phone", empty: true).Text = "512-555-0299";
        Ui.Click(Ui.Btn(SheetOf(w), "Add phone"));
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "512-555-0299"), "the added phone");
        Assert.Contains(liam["phones"]!.AsArray(), p => (string?)p!["phone"] == "512-555-0299");

        Ui.Click(Ui.Btn(SheetOf(w), "+ Add property"));
        var dialog = Ui.Find<TextBlock>(w, t => t.Text == "Add a property").GetLogicalAncestors().OfType<Border>().First();
        Box(dialog, "Cabin 2, Unit B, Lake house…").Text = "Guest house";
        Box(dialog, "Street address").Text = "50 Pine Rd";
        Ui.Click(Ui.Btn(dialog, "Save"));
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "50 Pine Rd"), "the added property");
        Assert.Contains(liam["properties"]!.AsArray(), p => (string?)p!["label"] == "Guest house");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ClientSheetListsAnExtraPhoneWithItsType()
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "512-555-0291  ·  Work"), "Emma's work phone with its type");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A void invoice is owed nothing: Noah's balance is INV-1004's $100 alone.
    [AvaloniaFact]
    public async Task ClientSheetBalanceLeavesOutAVoidInvoice()
    {
        using var server = new StandIn();
        server.Store.Find("invoices", 3)!["status"] = "void";
        var w = await Sheet("Noah Davis");
        await Ui.Wait(w, () => Ui.Shows(w, "Acct balance: $100.00"), "Noah's balance");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ClientSheetSavesMarketingNotificationsAndCredit()
    {
        using var server = new StandIn();
        var w = await Sheet("Noah Davis");
        var noah = server.Store.Find("clients", 3)!;
        // His estimate is listed by number on its tab.
        Ui.Click(Ui.Btn(SheetOf(w), "Estimates"));
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "EST-1001"), "the estimate's number");
        Ui.Click(Ui.Btn(SheetOf(w), "Marketing"));
        Box(SheetOf(w), "How they found you").Text = "Saw the van";
        Ui.Click(Ui.Btn(SheetOf(w), "Save marketing"));
        await Ui.Wait(w, () => (string?)noah["marketing_notes"] == "Saw the van", "the marketing save");

        Ui.Click(Ui.Btn(SheetOf(w), "Notify"));
        var mail = Ui.Find<CheckBox>(SheetOf(w), c => c.Content as string == "Email notifications");
        mail.IsChecked = false;
        Ui.Click(mail);
        await Ui.Wait(w, () => noah["notify_email"]?.GetValue<bool>() == false, "email notifications off");

        Ui.Click(Ui.Btn(SheetOf(w), "Pay/Cred/Gift"));
        Box(SheetOf(w), "Amount").Text = "25";
        Ui.Click(Ui.Btn(SheetOf(w), "Add credit"));
        await Ui.Wait(w, () => Ui.Shows(w, "Credit saved."), "the credit");
        Assert.Contains(server.Store.Rows("credits"), c => (long?)c["client_id"] == 3 && (double?)c["amount"] == 25);
        // Typed with a decimal comma, in a culture that writes one, the amount is 12.50, not 1250.
        // The sheet closes and opens again as it is read, so the wait looks over the whole window.
        await Ui.Wait(w, () => Ui.Shows(w, "Credit available: $25.00"), "the sheet read again with the first credit");
        Ui.Click(Ui.Btn(SheetOf(w), "Pay/Cred/Gift"));
        Ui.InCulture(Ui.DecimalComma, () =>
        {
            Box(SheetOf(w), "Amount").Text = "12,50";
            Ui.Click(Ui.Btn(SheetOf(w), "Add credit"));
        });
        await Ui.Wait(w, () => server.Store.Rows("credits").Count(c => (long?)c["client_id"] == 3) == 2, "the second credit");
        Assert.Contains(server.Store.Rows("credits"), c => (double?)c["amount"] == 12.5);
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ClientSheetTabsSavedInTurnKeepWhatTheOtherSaved()
    {
        using var server = new StandIn();
        var w = await Sheet("Noah Davis");
        var noah = server.Store.Find("clients", 3)!;
        var sheet = SheetOf(w);
        Ui.Click(Ui.Btn(sheet, "Marketing"));
        Ui.Find<ComboBox>(sheet, c => c.IsEffectivelyVisible && c.SelectedItem as string == "Commercial").SelectedItem = "Residential";
        Box(sheet, "How they found you").Text = "Met at home show";
        Ui.Click(Ui.Btn(sheet, "Save marketing"));
        await Ui.Wait(w, () => (string?)noah["marketing_notes"] == "Met at home show" && SheetOf(w) != sheet, "the sheet read again after the marketing save");
        Ui.Click(Ui.Btn(SheetOf(w), "Details"));
        sheet = SheetOf(w);
        Ui.Click(Ui.Btn(sheet, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Customer saved.") && SheetOf(w) != sheet, "the details save and the sheet read again");
        Assert.Equal(("Residential", "Met at home show"), ((string?)noah["type"], (string?)noah["marketing_notes"]));
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task NotifyTabOpensTheChoicesPerNotification()
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        Ui.Click(Ui.Btn(SheetOf(w), "Notify"));
        Ui.Click(Ui.Btn(SheetOf(w), "Click to customize"));
        await Ui.Wait(w, () => w.OwnedWindows.Any(o => Ui.Shows(o, "Rate your clean")), "the customer's notifications window");
        w.OwnedWindows[^1].Close();
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // An empty field: the credit amount is checked by the pane, a phone number and the name by the server.
    [AvaloniaTheory]
    [InlineData("Pay/Cred/Gift", "Add credit", "Enter a credit amount.", "credits", "")]
    [InlineData("Details", "Add phone", "Enter a phone number.", "clients", "")]
    [InlineData("Details", "Save", "Enter the client's first or last name.", "clients", "First name|Last name")]
    public async Task ClientSheetRefusesAnEmptyField(string tab, string button, string message, string table, string emptied)
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        var before = server.Store.Rows(table).Sum(r => r.ToJsonString().Length);
        Ui.Click(Ui.Btn(SheetOf(w), tab));
        foreach (var box in emptied.Split('|', StringSplitOptions.RemoveEmptyEntries)) Box(SheetOf(w), box).Text = "";
        Ui.Click(Ui.Btn(SheetOf(w), button));
        await Ui.Wait(w, () => Ui.Shows(w, message), message);
        Assert.Equal(before, server.Store.Rows(table).Sum(r => r.ToJsonString().Length));
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }
    static async Task<MainWindow> PortalTab(string name, string button)
    {
        var w = await Sheet(name);
        Ui.Click(Ui.Btn(SheetOf(w), "Portal"));
        await Ui.Wait(w, () => Ui.HasBtn(SheetOf(w), button), "the portal tab");
        return w;
    }

    [AvaloniaFact]
    public async Task PortalTabCreatesALoginAndSendsTheWelcome()
    {
        using var server = new StandIn();
        var w = await PortalTab("Noah Davis", "Add customer to the portal");
        Ui.Click(Ui.Btn(SheetOf(w), "Add customer to the portal"));
        Ui.Click(Ui.Btn(SheetOf(w), "Next"));
        Box(SheetOf(w), "Min 8 characters").Text = "Elm-street-7";
        Ui.Click(Ui.Btn(SheetOf(w), "Next"));
        Ui.Click(Ui.Btn(SheetOf(w), "Create portal account"));
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "Portal account created"), "the new login");
        Ui.Click(Ui.Btn(SheetOf(w), "Send welcome email"));
        await Ui.Answer(w, "OK");
        var login = Assert.Single(server.Store.Rows("portal_logins"), p => (string?)p["email"] == "noah@example.test");
        Assert.Equal("3", (string?)login["client_id"]);
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["to"] == "noah@example.test" && ((string?)m["body"])!.Contains("Elm-street-7"));
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PortalTabChangesTheLoginThenRemovesIt()
    {
        using var server = new StandIn();
        var w = await PortalTab("Emma Johnson", "Deactivate");
        var emma = server.Store.Find("portal_logins", 1)!;
        Box(SheetOf(w), "Min 8 characters").Text = "Maple-row-42";
        Ui.Click(Ui.Btn(SheetOf(w), "Save password"));
        await Ui.Wait(w, () => (string?)emma["password"] == "Maple-row-42", "the new password");
        Ui.Click(Ui.Btn(SheetOf(w), "Email reset link"));
        await Ui.Answer(w, "OK");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["to"] == "emma@example.test" && ((string?)m["body"])!.Contains("reset?token="));
        Ui.Click(Ui.Btn(SheetOf(w), "Deactivate"));
        await Ui.Wait(w, () => emma["active"]?.GetValue<bool>() == false && Ui.HasBtn(SheetOf(w), "Reactivate"), "the login switched off");
        Ui.Click(Ui.Btn(SheetOf(w), "Remove portal login"));
        await Ui.Answer(w, "Remove portal login");
        await Ui.Wait(w, () => Ui.HasBtn(SheetOf(w), "Add customer to the portal"), "the login removed");
        Assert.DoesNotContain(server.Store.Rows("portal_logins"), p => (string?)p["email"] == "emma@example.test");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PortalTabKeepsTheLoginAfterTheClientsEmailChanged()
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        var sheet = SheetOf(w);
        Box(sheet, "Email").Text = "emma.j@example.test";
        Ui.Click(Ui.Btn(sheet, "Save"));
        await Ui.Wait(w, () => SheetOf(w) != sheet, "the sheet read again after the save");
        Ui.Click(Ui.Btn(SheetOf(w), "Portal"));
        await Ui.Wait(w, () => Ui.HasBtn(SheetOf(w), "Deactivate") && Ui.Shows(SheetOf(w), "Username emma@example.test"), "Emma's portal login");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PortalDeactivateTurnsTheStatusLine()
    {
        using var server = new StandIn();
        var w = await PortalTab("Emma Johnson", "Deactivate");
        Ui.Click(Ui.Btn(SheetOf(w), "Deactivate"));
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "Deactivated · last login"), "the status line");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("noah", null, "Type the customer's email address.")]
    [InlineData("noah@example.test", "short", "Password must be at least 8 characters.")]
    public async Task PortalWizardChecksTheEmailAndPassword(string email, string? password, string message)
    {
        using var server = new StandIn();
        var w = await PortalTab("Noah Davis", "Add customer to the portal");
        Ui.Click(Ui.Btn(SheetOf(w), "Add customer to the portal"));
        Box(SheetOf(w), "name@email.com").Text = email;
        Ui.Click(Ui.Btn(SheetOf(w), "Next"));
        if (password != null)
        {
            Box(SheetOf(w), "Min 8 characters").Text = password;
            Ui.Click(Ui.Btn(SheetOf(w), "Next"));
        }
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), message), message);
        Assert.Equal(3, server.Store.Rows("portal_logins").Count());
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }
    [AvaloniaFact]
    public async Task NewAppointmentFromTheSheetShowsTheAddressAndAddsANewClient()
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        Ui.Click(Ui.Btn(SheetOf(w), "Appointments"));
        Ui.Click(Ui.Btn(SheetOf(w), "+ New Appointment"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Add new client"), "the appointment editor");
        // The pictures of Emma's address (place_thumb), each in its labelled box.
        bool Pic(string label) => Ui.Find<TextBlock>(w, t => t.Text == label).GetLogicalAncestors().OfType<Border>().ElementAt(1)
            .GetLogicalDescendants().OfType<Image>().Any(i => i.Source != null);
        await Ui.Wait(w, () => Pic("STREET") && Pic("MAP"), "the address pictures");
        Ui.Click(Ui.Btn(w, "Add new client"));
        var add = (StackPanel)Ui.Btn(w, "Save client").GetLogicalParent()!;
        Box(add, "First name").Text = "Ava";
        Box(add, "Last name").Text = "Moore";
        Box(add, "Phone").Text = "512-555-0210";
        Ui.Click(Ui.Btn(add, "Save client"));
        await Ui.Wait(w, () => Ui.Shows(w, "Client saved."), "the new client");
        Assert.Contains(server.Store.Rows("clients"), c => (string?)c["name"] == "Ava Moore" && (string?)c["phone"] == "512-555-0210");
        w.Close();
    }

    [AvaloniaFact]
    public async Task BoardPinOpensTheClientsMap()
    {
        using var server = new StandIn();
        // The geocoder (StandIn) and the map tiles are the stand-in's, as the settings point them.
        Environment.SetEnvironmentVariable("WELRINEX_TILES", Environment.GetEnvironmentVariable("WELRINEX_API") + "tiles");
        try
        {
            var w = await Board();
            Ui.Click(w.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "View map"));
            await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson · 12 OAK AVE, AUSTIN, TX, 78702"), "the map of Emma's address");
            Assert.True(Ui.HasBtn(w, "Open in Maps"));
            w.Close();
        }
        finally { Environment.SetEnvironmentVariable("WELRINEX_TILES", null); }
    }

    [AvaloniaFact]
    public async Task BoardPinSaysWhenTheAddressIsNotFound()
    {
        using var server = new StandIn();
        // The stand-in's geocoder finds an address among the clients that carry lat/lng: none here.
        foreach (var c in server.Store.Rows("clients")) c.Remove("lat");
        var w = await Board();
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) as string == "View map"));
        await Ui.Wait(w, () => Ui.Shows(w, "Could not find that address."), "the geocoder's answer");
        w.Close();
    }

    [AvaloniaFact]
    public async Task BoardHoverCardShowsTheClientsType()
    {
        using var server = new StandIn();
        var w = await Board();
        // The pointer comes onto Emma's row: the row's stripe (the Border round her name's button) is entered.
        TextBlock? name = null;
        await Ui.Wait(w, () => (name = w.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "Emma Johnson" && TopLevel.GetTopLevel(t) == w)) != null, "Emma's row");
        var stripe = name!.FindAncestorOfType<Button>()!.GetVisualAncestors().OfType<Border>().First();
        var pointer = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), Avalonia.Input.PointerType.Mouse, true);
        stripe.RaiseEvent(new Avalonia.Input.PointerEventArgs(Avalonia.Input.InputElement.PointerEnteredEvent, stripe, pointer, w, new Point(1, 1), 0,
            new Avalonia.Input.PointerPointProperties(), Avalonia.Input.KeyModifiers.None));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == "Click the row to open the profile")?.Parent is StackPanel card
            && card.Children.OfType<TextBlock>().Any(t => t.Text == "Residential"), "Emma's hover card with her type");
        w.Close();
    }
    [AvaloniaFact]
    public async Task ClientFilesOpenInTheViewerAndDelete()
    {
        using var server = new StandIn();
        var w = await Sheet("Emma Johnson");
        await Ui.Wait(w, () => Ui.Shows(SheetOf(w), "Front door.png"), "Emma's files");
        Ui.Click(Ui.Find<Button>(SheetOf(w), b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Entry instructions.txt")));
        await Ui.Wait(w, () => Ui.Shows(w, "1 / 2"), "the viewer");
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "›" && b.IsVisible));
        // The viewer (its counter's grid) shows the picture itself.
        await Ui.Wait(w, () => Ui.Shows(w, "2 / 2") && Ui.Find<TextBlock>(w, t => t.Text == "2 / 2").GetLogicalAncestors().OfType<Grid>().ElementAt(1)
            .GetLogicalDescendants().OfType<Image>().Any(i => i.Source != null), "the picture");
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "×" && b.Width == 40));
        // The × on a file's tile deletes it, after a question.
        Ui.Click(Ui.Find<Button>(SheetOf(w), b => b.Content as string == "×" && b.Width == 28));
        Ui.Click(Ui.Button(w, "Delete"));
        await Ui.Wait(w, () => server.Store.Rows("client_docs").Select(d => (string?)d["name"]).SequenceEqual(new[] { "Front door.png" }), "the file gone");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }
    // The Portal board's Manage sheet for a login (Olivia's: the third by email).
    static async Task<MainWindow> ManageLogin()
    {
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Portal"));
        await Ui.Wait(w, () => Ui.Shows(w, "olivia@example.test"), "the portal logins");
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Where(b => Ui.Says(b, "Manage")).ElementAt(2));
        return w;
    }

    [AvaloniaFact]
    public async Task PortalBoardManageSavesALoginsEmail()
    {
        using var server = new StandIn();
        var w = await ManageLogin();
        Box(w, "Email").Text = "olivia.green@example.test";
        Ui.Click(Ui.Btn(w, "Save email"));
        await Ui.Wait(w, () => Ui.Shows(w, "Portal email saved."), "the saved email");
        Assert.Equal("olivia.green@example.test", (string?)server.Store.Find("portal_logins", 3)!["email"]);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Save email", "Enter a valid email address.")]
    [InlineData("Delete", "Type D to confirm the delete.")]
    public async Task PortalBoardManageRefusesAMistake(string button, string message)
    {
        using var server = new StandIn();
        var w = await ManageLogin();
        Box(w, "Email").Text = "olivia";
        Ui.Click(Ui.Btn(w, button));
        await Ui.Wait(w, () => Ui.Shows(w, message), message);
        Assert.Equal("olivia@example.test", (string?)server.Store.Find("portal_logins", 3)?["email"]);
        w.Close();
    }

    // The client record's "Request a review" card (reached by nothing yet): Open review page hands the
    // browser the business's review link.
    [AvaloniaFact]
    public async Task TheReviewRequestCardOpensTheReviewLink()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        var client = System.Text.Json.JsonDocument.Parse("""{"id":1,"first":"Emma","email":"emma@example.test","job_count":4}""").RootElement;
        typeof(MainWindow).GetMethod("ReviewRequest", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, [client]);
        Assert.Equal("https://g.page/r/sparkle-review", await Ui.BrowserAddress(() => Ui.Click(Ui.Btn(w, "Open review page")), "the review page opened"));
        w.Close();
    }
}
