using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace WelriNex.Tests;

// Settings, the company profile and the backups: each opened from the Settings rail button and
// its rows, as a person would.
[Collection("server")]
public class AdminTests
{
    // The button of a settings row, found by the row's title.
    static Button RowButton(MainWindow w, string title) =>
        Ui.Find<DockPanel>(w, d => d.Children.OfType<StackPanel>().Any(s => s.Children.OfType<TextBlock>().Any(t => t.Text == title)))
            .Children.OfType<Button>().First();

    static TextBox Box(ILogical root, string text) => Ui.Find<TextBox>(root, t => t.Text == text);

    // The open sheet (the settings page under it has boxes and a Save of its own); none open, an empty panel.
    static ILogical Sheet(MainWindow w) => w.GetLogicalDescendants().OfType<Grid>().FirstOrDefault(g => g.Tag as string == "modal-sheet") ?? new Grid();

    static async Task<MainWindow> Settings()
    {
        var w = await Ui.Office();
        // A click while the dashboard is still loading can be overtaken by it; a person clicks again.
        for (int i = 0; i < 3 && !Ui.Shows(w, "Company info, branding and logo"); i++)
        {
            Ui.Click(Ui.Rail(w, "Settings"));
            try { await Ui.Until(() => Ui.Shows(w, "Company info, branding and logo"), "the settings page", 5000); }
            catch (Xunit.Sdk.XunitException) when (i < 2) { }
        }
        return w;
    }

    static async Task<MainWindow> CompanySheet()
    {
        var w = await Settings();
        Ui.Click(RowButton(w, "Company info, branding and logo"));
        await Ui.Until(() => Ui.Shows(w, "Company profile") && Sheet(w).GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "Sparkle Home Cleaning"), "the company profile sheet");
        return w;
    }

    [AvaloniaFact]
    public async Task CompanyProfileSavesItsFields()
    {
        using var server = new StandIn();
        var w = await CompanySheet();
        Box(Sheet(w), "512-555-0100").Text = "512-555-0199";
        Box(Sheet(w), "Austin").Text = "Round Rock";
        Ui.Click(Ui.Button(w, "Save company"));
        await Ui.Until(() => (string?)server.Store.Company["city"] == "Round Rock", "the saved company");
        Assert.Equal("512-555-0199", (string?)server.Store.Company["phone"]);
        Assert.Equal("Sparkle Home Cleaning", (string?)server.Store.Company["name"]);
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Sparkle Home Cleaning", "", "The company needs a name.")]
    [InlineData("office@sparkle.test", "office at sparkle", "office at sparkle is not an email address.")]
    public async Task CompanyProfileRefusesABadField(string was, string typed, string message)
    {
        using var server = new StandIn();
        var w = await CompanySheet();
        Box(Sheet(w), was).Text = typed;
        Ui.Click(Ui.Button(w, "Save company"));
        await Ui.Until(() => Ui.Shows(w, message), "the refusal");
        Assert.Equal("Sparkle Home Cleaning", (string?)server.Store.Company["name"]);
        Assert.Equal("office@sparkle.test", (string?)server.Store.Company["email"]);
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // The settings search keeps the groups that match and says so when none does.
    [AvaloniaFact]
    public async Task SettingsSearchKeepsTheMatchingGroups()
    {
        using var server = new StandIn();
        var w = await Settings();
        var none = Ui.Find<TextBlock>(w, t => t.Text == "No setting matches.");
        Ui.Box(w, "Logo, payments, portal, reviews, email…").Text = "backup";
        await Ui.Until(() => RowButton(w, "Backup & restore").IsEffectivelyVisible && !RowButton(w, "Company info, branding and logo").IsEffectivelyVisible, "the backup group alone");
        Assert.False(none.IsVisible);
        Ui.Box(w, "Logo, payments, portal, reviews, email…").Text = "zzz";
        await Ui.Until(() => none.IsVisible && !RowButton(w, "Backup & restore").IsEffectivelyVisible, "no group and the note");
        w.Close();
    }

    // The settings page shows the company's boxes, and its Save sends them.
    [AvaloniaFact]
    public async Task SettingsPageSavesTheCompanyFields()
    {
        using var server = new StandIn();
        var w = await Settings();
        await Ui.Wait(w, () => Ui.Box(w, "Company").Text == "Sparkle Home Cleaning", "the company boxes");
        Ui.Box(w, "Phone").Text = "512-555-0199";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => (string?)server.Store.Company["phone"] == "512-555-0199", "the saved company");
        Assert.Equal("Sparkle Home Cleaning", (string?)server.Store.Company["name"]);
        w.Close();
    }

    [AvaloniaFact]
    public async Task FormPageShowsAndSavesItsValues()
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, "Cancellation policy"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "Cancel 24 hours ahead."), "the policy page");
        Box(w, "Cancel 24 hours ahead.").Text = "Cancel 48 hours ahead.";
        Ui.Find<CheckBox>(w, c => c.Content as string == "Print on invoices").IsChecked = false;
        Ui.Click(Ui.Button(Sheet(w), "Save"));
        var values = server.Store.Rows("settings_pages").First(p => (string?)p["page"] == "cancel_policy")["values"]!;
        await Ui.Until(() => (string?)values["short"] == "Cancel 48 hours ahead.", "the saved policy");
        Assert.Equal("0", (string?)values["on_invoices"]);
        w.Close();
    }

    // Each settings row opens its page from the stand-in's store, in the form its editor reads.
    [AvaloniaTheory]
    [InlineData("Payments accepted", "Bank transfer")]
    [InlineData("Appointment status colors", "Booked, coming up")]
    [InlineData("Provider colors", "Maria Lopez")]
    [InlineData("Estimate messages", "Standard estimate")]
    [InlineData("Card processing", "No processor keys yet.")]
    [InlineData("Commercial $/sqft", "0.12")]
    [InlineData("Job duration table", "Example 3 bed / 2 bath / 1,800 sqft estimates 180 minutes right now.")]
    [InlineData("Booking confirmed email", "Your cleaning is booked")]
    [InlineData("Company documents", "Save EIN")]
    [InlineData("Service types", "Standard Clean   ·   150 min")]
    [InlineData("Review links", "On  ·  Google")]
    [InlineData("Referral sources", "Friend or family")]
    [InlineData("Communications", "Appointment confirmation")]
    [InlineData("SMS templates", "On the way")]
    [InlineData("Users", "Olivia Office  ·  admin")]
    public async Task SettingsRowOpensItsPage(string row, string text)
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, row));
        await Ui.Wait(w, () => Ui.Shows(w, text) || Ui.HasBtn(w, text) || w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == text), row);
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A page whose editor saves as a whole is saved under the page it is read from, and opens again as saved.
    [AvaloniaTheory]
    [InlineData("Commercial $/sqft", "commercial_rates", "0.12", "0.15", "Save table", 2)]
    [InlineData("Job duration table", "job_duration", "180", "200", "Save table", 1)]
    [InlineData("Estimate messages", "estimate_templates", "Standard estimate", "Standard quote", "Save templates", 1)]
    [InlineData("Appointment status colors", "status_colors", "#2563EB", "#1D4ED8", "Save colors", 0)]
    public async Task PageIsSavedWhereItIsRead(string row, string page, string was, string typed, string button, int opens)
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, row));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == was), row);
        Box(w, was).Text = typed;
        int calls = server.Store.Calls.Count;
        Ui.Click(Ui.Btn(w, button));
        var record = server.Store.Rows("settings_pages").Single(p => (string?)p["page"] == page);
        // The rates go out a band kind at a time (office, then restaurant), each opening the page again.
        await Ui.Wait(w, () => record.ToJsonString().Contains(typed) && server.Store.Calls.Skip(calls).Count(x => (string?)x["verb"] == "get") == opens, "the saved page");
        await Task.Delay(300);
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == typed) && !w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == was), "the page opened again");
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A page that posted to routes of its own saves where it is read, and opens again with what was typed.
    [AvaloniaTheory]
    [InlineData("Company documents", "company_docs", "EIN", "12-3456789", "Save EIN")]
    [InlineData("Card processing", "processors", "Test publishable key", "pk_test_sparkle", "Save processor")]
    [InlineData("Payments accepted", "pay_methods", "Other methods, separated by commas", "Zelle", "Save payments accepted")]
    public async Task PageKeepsWhatIsTyped(string row, string page, string label, string typed, string button)
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, row));
        await Ui.Wait(w, () => Ui.HasBtn(w, button), row);
        TextBox Labeled() => Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text == label)).Children.OfType<TextBox>().Single();
        var typedIn = Labeled();
        typedIn.Text = typed;
        Ui.Click(Ui.Btn(w, button));
        var record = server.Store.Rows("settings_pages").Single(p => (string?)p["page"] == page);
        await Ui.Wait(w, () => record.ToJsonString().Contains(typed) && Labeled() != typedIn && Labeled().Text == typed, "the page opened again as saved");
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A notification's switch on the Communications page is kept, and shows so when the page opens again.
    [AvaloniaFact]
    public async Task CommsSwitchIsKept()
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, "Communications"));
        await Ui.Wait(w, () => Ui.Shows(w, "Appointment confirmation"), "the communications page");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Text · once").IsChecked = true;
        var item = server.Store.Rows("settings_pages").Single(p => (string?)p["page"] == "comms")["groups"]![0]!["items"]![0]!;
        await Ui.Wait(w, () => (bool?)item["sms_on"] == true, "the kept switch");
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        Ui.Click(RowButton(w, "Communications"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<CheckBox>().Any(c => c.Content as string == "Text · once" && c.IsChecked == true), "the switch on");
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A list page adds what is typed to the list it is read from, and shows it when it opens again.
    [AvaloniaTheory]
    [InlineData("Referral sources", "New name", "Yard sign", "Add", "Yard sign")]
    [InlineData("Review links", "Name", "Yelp", "Add", "On  ·  Yelp")]
    [InlineData("Service types", "Name", "Move-out Clean", "Add service", "Move-out Clean   ·   60 min")]
    [InlineData("Email templates", "Title", "Running late", "Save", "Running late")]
    [InlineData("Users", "Username", "sam", "Save user", "sam  ·  admin")]
    public async Task ListPageAddsToItsList(string row, string label, string typed, string button, string shown)
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, row));
        await Ui.Wait(w, () => Ui.HasBtn(Sheet(w), button), row);
        TextBox Labeled(string text) => Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text == text)).Children.OfType<TextBox>().Single();
        Labeled(label).Text = typed;
        if (row == "Users") Labeled("Password (blank keeps the current one)").Text = "sparkle-2027";
        Ui.Click(Ui.Btn(Sheet(w), button));
        await Ui.Wait(w, () => Ui.Shows(w, shown) || Ui.HasBtn(w, shown), "the page opened again");
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("sheetx")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A portal login's Find customer lists the customers found, and one picked is linked to the login.
    [AvaloniaFact]
    public async Task PortalPageLinksALoginToAFoundCustomer()
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, "Link lost portal users"));
        await Ui.Wait(w, () => Ui.Shows(Sheet(w), "Olivia Green  ·  not linked"), "the portal logins");
        var login = Ui.Find<StackPanel>(Sheet(w), p => p.Children.OfType<TextBlock>().Any(t => t.Text == "Olivia Green  ·  not linked"));
        login.Children.OfType<TextBox>().Single().Text = "Noah";
        Ui.Click(Ui.Btn(login, "Find customer"));
        await Ui.Wait(w, () => Ui.HasBtn(login, "Noah Davis #3"), "the customer found");
        Ui.Click(Ui.Btn(login, "Noah Davis #3"));
        await Ui.Wait(w, () => (string?)server.Store.Find("portal_logins", 3)!["client_id"] == "3", "the linked login");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("https://sparkle.test/spring", null)]
    [InlineData("sparkle spring", "sparkle spring is not a web address.")]
    public async Task WebsitePageSavesTheOfferBar(string link, string? refusal)
    {
        using var server = new StandIn();
        var w = await Settings();
        Ui.Click(RowButton(w, "Website"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<CheckBox>().Any(c => c.Content as string == "Show the offer bar"), "the website page");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Show the offer bar").IsChecked = true;
        Ui.Find<TextBox>(w, t => t.AcceptsReturn).Text = "Spring clean: 20% off";
        Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text == "Offer link")).Children.OfType<TextBox>().Single().Text = link;
        Ui.Click(Ui.Button(Sheet(w), "Save"));
        if (refusal != null)
        {
            await Ui.Until(() => Ui.Shows(w, refusal), "the refusal");
            Assert.Null(server.Store.Company["offer_text"]);
        }
        else
        {
            await Ui.Until(() => (string?)server.Store.Company["offer_text"] == "Spring clean: 20% off", "the saved offer");
            Assert.Equal(link, (string?)server.Store.Company["offer_href"]);
            Assert.True((bool?)server.Store.Company["offer_on"]);
        }
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // Settings -> "Gallery and rebuild" opens the website screen with its gallery and offer codes.
    static async Task<MainWindow> Gallery()
    {
        var w = await Settings();
        Ui.Click(RowButton(w, "Gallery and rebuild"));
        await Ui.Wait(w, () => Ui.Shows(w, "WELCOME10  10%  First visit") && Ui.HasBtn(w, "Save caption") && Ui.Shows(w, "Core Care Services"), "the gallery and the site's preview");
        return w;
    }

    static void TypeCode(MainWindow w, string code, string pct)
    {
        Ui.Find<TextBox>(w, t => t.Watermark as string == "CODE").Text = code;
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Label").Text = "Spring";
        Ui.Find<TextBox>(w, t => t.Watermark as string == "%").Text = pct;
        Ui.Click(Ui.Btn(w, "Save code"));
    }

    [AvaloniaFact]
    public async Task GalleryCaptionsCodesAndRebuild()
    {
        using var server = new StandIn();
        server.Store.Company["offer_text"] = "10% off your first clean";
        var w = await Gallery();
        // The offer bar above the gallery shows the offer on file.
        Assert.Equal("10% off your first clean", Ui.Box(w, "Offer text").Text);
        var card = (StackPanel)Box(w, "Living room").Parent!;
        Box(w, "Living room").Text = "Living room, after";
        Ui.Click(Ui.Btn(card, "Save caption"));
        await Ui.Wait(w, () => (string?)server.Store.Find("site_photos", 2)!["caption"] == "Living room, after", "the saved caption");
        Ui.Click(Ui.Btn((StackPanel)Box(w, "Kitchen after a deep clean").Parent!, "Delete"));
        await Ui.Wait(w, () => server.Store.Find("site_photos", 1) == null && !Ui.Shows(w, "Kitchen after a deep clean"), "the deleted photo");
        TypeCode(w, "spring", "20");
        await Ui.Wait(w, () => Ui.Shows(w, "SPRING  20%  Spring"), "the new code");
        Ui.Click(Ui.Btn(w, "Regenerate website"));
        await Ui.Wait(w, () => Ui.Shows(w, "The website was rebuilt.  1 photo and 2 live offer codes are on it."), "the rebuild");
        Assert.Single(server.Store.Rows("site_builds"));
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "20", "Type the offer code.")]
    [InlineData("SPRING", "twenty", "The percent off is a whole number from 1 to 100.")]
    [InlineData("SPRING", "150", "The percent off is a whole number from 1 to 100.")]
    public async Task OfferCodeRefusesABadField(string code, string pct, string message)
    {
        using var server = new StandIn();
        var w = await Gallery();
        TypeCode(w, code, pct);
        await Ui.Wait(w, () => Ui.Shows(w, message), "the refusal");
        Assert.Single(server.Store.Rows("site_codes"));
        w.Close();
    }

    static async Task<MainWindow> BackupCard()
    {
        var w = await Settings();
        Ui.Click(RowButton(w, "Backup & restore"));
        await Ui.Until(() => Ui.Shows(w, "Backups on this computer") && Ui.Shows(w, "backup-20261208-020000-full.zip"), "the backup card");
        return w;
    }

    [AvaloniaFact]
    public async Task BackUpNowAddsAnArchiveToTheList()
    {
        using var server = new StandIn();
        var w = await BackupCard();
        Assert.True(Ui.Shows(w, "backup-20261201-020000-full.zip"));
        Ui.Click(Ui.Button(w, "Back up now"));
        await Ui.Until(() => Ui.Shows(w, "The backup has started."), "the started backup");
        var name = (string?)server.Store.Rows("backup_runs").Single()["zip"];
        await Ui.Until(() => Ui.Shows(w, name!), "the new archive in the list", 20000);
        Assert.True(Ui.Shows(w, "finished: " + name));
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("RESTORE", "clean-2026", true)]
    [InlineData("restore", "clean-2026", false)]
    [InlineData("RESTORE", "wrong", false)]
    public async Task RestoreTakesTheWordAndThePassword(string word, string password, bool done)
    {
        using var server = new StandIn();
        var w = await BackupCard();
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "Put this one back"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Type RESTORE"), "the restore card");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Type RESTORE").Text = word;
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Your sign-in password").Text = password;
        Ui.Click(Ui.Button(w, "Restore now"));
        await Ui.Until(() => Ui.Shows(w, done ? "Restoring" : "Not done"), "the restore answer");
        Assert.Equal(done ? 1 : 0, server.Store.Rows("backup_restores").Count());
        if (done) Assert.Equal("backup-20261208-020000-full.zip", (string?)server.Store.Rows("backup_restores").Single()["file"]);
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A backup keeps the tables as they were when it ran: a client renamed after it is not in its
    // archive, the archive is the size listed, and putting the backup back brings the old name back.
    [AvaloniaFact]
    public async Task BackupKeepsItsTablesAndRestorePutsThemBack()
    {
        using var server = new StandIn();
        var w = await BackupCard();
        Ui.Click(Ui.Button(w, "Back up now"));
        await Ui.Until(() => server.Store.Rows("backup_runs").Any(), "the started backup");
        var name = (string)server.Store.Rows("backup_runs").Single()["zip"]!;
        await Ui.Until(() => Ui.Shows(w, name + "  ·  "), "the new archive in the list", 20000);
        server.Store.Find("clients", 1)!["name"] = "Emma Renamed";
        var zip = await new HttpClient().GetByteArrayAsync(server.Store.BaseUrl + "backups/" + name);
        Assert.Equal(zip.LongLength, (long)server.Store.Rows("backups").Single(b => (string?)b["name"] == name)["size"]!);
        using (var archive = new System.IO.Compression.ZipArchive(new MemoryStream(zip)))
            Assert.Contains("Emma Johnson", new StreamReader(archive.GetEntry("clients.json")!.Open()).ReadToEnd());
        Ui.Click(Ui.Btn(Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text!.StartsWith(name))), "Put this one back"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Type RESTORE"), "the restore card");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Type RESTORE").Text = "RESTORE";
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Your sign-in password").Text = "clean-2026";
        Ui.Click(Ui.Button(w, "Restore now"));
        await Ui.Until(() => (string?)server.Store.Find("clients", 1)!["name"] == "Emma Johnson", "the client as the backup kept it");
        Ui.Click(Ui.Button(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // Settings -> "Send a review request": Look up reads the page again for the client, and the
    // review email is written to that client with the ticked sites, the active review links.
    [AvaloniaFact]
    public async Task ReviewRequestLooksTheClientUpAndWritesTheEmail()
    {
        using var server = new StandIn();
        var links = server.Store.Rows("settings_pages").Single(p => (string?)p["page"] == "review_links")["rows"]!.AsArray();
        links.Add(new JsonObject { ["id"] = 2, ["name"] = "Yelp", ["url"] = "https://yelp.test/sparkle", ["active"] = true });
        links.Add(new JsonObject { ["id"] = 3, ["name"] = "Houzz", ["url"] = "https://houzz.test/sparkle", ["active"] = false });
        var w = await Settings();
        Ui.Click(RowButton(w, "Send a review request"));
        await Ui.Until(() => Ui.HasBtn(w, "Look up"), "the review request page");
        Ui.Find<StackPanel>(w, p => p.Children.OfType<TextBlock>().Any(t => t.Text == "Customer id")).Children.OfType<TextBox>().Single().Text = "1";
        Ui.Click(Ui.Btn(w, "Look up"));
        await Ui.Until(() => Ui.Shows(w, "Emma Johnson\nemma@example.test"), "the client's card");
        Ui.Click(Ui.Btn(w, "Write the review email"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "emma@example.test"), "the review email");
        var text = Ui.Find<TextBox>(w, t => t.Text?.StartsWith("Hi Emma Johnson,") == true).Text;
        Assert.Contains("Google: https://g.page/r/sparkle-review\nYelp: https://yelp.test/sparkle", text);
        Assert.DoesNotContain("Houzz", text);
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "Send" && b.Classes.Contains("solid")));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["to"] == "emma@example.test" && (string?)m["subject"] == "How did we do?")
            && !w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "emma@example.test"), "the sent review email");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // The periodic update probe names the app's build; the stand-in's newer release lights the pill.
    [AvaloniaFact]
    public async Task UpdatePillShowsWhenTheServerHasANewerBuild()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "available" && t.IsEffectivelyVisible), "the update pill");
        w.Close();
    }
    // The help menu ("?" in the top bar) holds About, Changelog and Check for updates; the update
    // feed is the stand-in's, through the WELRINEX_UPDATE_FEED setting.
    static async Task<MainWindow> HelpMenu(StandIn server, string item)
    {
        if (item != "About") Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", server.Store.BaseUrl + "windows-version.json");
        var w = await Ui.Office();
        // The stand-in has a newer build, so the button's tip may say so once the update probe is back.
        Ui.Click(Ui.Find<Button>(w, b => (ToolTip.GetTip(b) as string)?.StartsWith("Help") == true));
        await Ui.Until(() => Ui.HasBtn(w, item), "the help menu");
        Ui.Click(Ui.Btn(w, item));
        return w;
    }

    static string Staged => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "WelriNex.update.exe");
    static string Updater => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "mw_updater.exe");

    [AvaloniaFact]
    public async Task AboutShowsTheVersionAndThisComputer()
    {
        using var server = new StandIn();
        var w = await HelpMenu(server, "About");
        await Ui.Until(() => Ui.Shows(w, "About WelriNex") && Ui.Shows(w, Environment.ProcessorCount + " processors"), "the about sheet");
        Assert.True(Ui.Shows(w, "DRIVES"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ChangelogListsTheFeedsVersions()
    {
        using var server = new StandIn();
        try
        {
            var w = await HelpMenu(server, "Changelog");
            await Ui.Until(() => Ui.Shows(w, "2 versions"), "the changelog");
            Assert.True(Ui.Shows(w, "Waiting update alpha-1.1.0."));
            Assert.True(Ui.Shows(w, "The changelog lists every version."));
            w.Close();
        }
        finally { Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", null); }
    }

    [AvaloniaFact]
    public async Task CheckForUpdatesDownloadsTheNewBuild()
    {
        using var server = new StandIn();
        File.Delete(Staged);
        try
        {
            var w = await HelpMenu(server, "Check for updates");
            await Ui.Until(() => Ui.Shows(w, "Download complete"), "the downloaded update", 30000);
            var build = File.ReadAllBytes(Staged);
            Assert.Equal(6_200_000, build.Length);
            Assert.Equal("MZ WelriNex 1.1.0", System.Text.Encoding.ASCII.GetString(build, 0, 17));
            // "Yes, restart" writes the updater out; off Windows there is no cmd.exe to start it.
            Ui.Click(Ui.Btn(w, "Yes, restart"));
            await Ui.Wait(w, () => Ui.Shows(w, "Could not start the updater."), "the updater's start");
            Assert.True(new FileInfo(Updater).Length >= 10_000);
            File.SetUnixFileMode(Updater, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var psi = new System.Diagnostics.ProcessStartInfo(Updater, "--pid 0 --source none --dest none") { RedirectStandardError = true };
            using var p = System.Diagnostics.Process.Start(psi)!;
            Assert.Equal("The update file is missing.", p.StandardError.ReadToEnd().Trim());
            w.Close();
        }
        finally { File.Delete(Staged); File.Delete(Updater); Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", null); }
    }

    [AvaloniaTheory]
    [InlineData("not a program", "The file looks wrong.")]
    [InlineData("not published", "You're up to date")]
    public async Task CheckForUpdatesRefusesABadOrOldBuild(string fault, string message)
    {
        using var server = new StandIn();
        var release = server.Store.Rows("releases").Single(r => (string?)r["version"] == "1.1.0");
        if (fault == "not a program") release["header"] = "ZM";
        else server.Store.Delete("releases", WelriNexServer.Store.Id(release));
        try
        {
            var w = await HelpMenu(server, "Check for updates");
            await Ui.Until(() => Ui.Shows(w, message), message, 30000);
            Assert.False(File.Exists(Staged));
            Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
            await Ui.StillTakesClicks(w);
            w.Close();
        }
        finally { File.Delete(Staged); Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", null); }
    }

    // The system monitor (More -> System mon) with its load figures.
    static async Task<MainWindow> Board()
    {
        var w = await Ui.Office();
        Ui.Click(Ui.Btn(w, "More"));
        await Ui.Until(() => Ui.HasBtn(w, "System mon"), "the More menu");
        Ui.Click(Ui.Btn(w, "System mon"));
        await Ui.Until(() => Ui.Shows(w, "Server Information") && Ui.Shows(w, Environment.MachineName), "the system monitor");
        if (File.Exists("/proc/loadavg"))
            await Ui.Until(() => Ui.Shows(w, " · " + Environment.ProcessorCount + " cores"), "the load figures");
        return w;
    }

    // The board's Backup button, then its Quick or Full.
    static async Task<MainWindow> SystemMonitor(string mode)
    {
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Backup"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Quick"), "the backup choices");
        Ui.Click(Ui.Button(w, mode));
        return w;
    }

    // The board's monitor buttons: the SQL monitor lists the calls the stand-in answered (the board's
    // own sysmon among them), the email monitor the office's mail, the SMS monitor the texts.
    [AvaloniaTheory]
    [InlineData("SQL mon", "sysmon")]
    [InlineData("Email mon", "Liam Brown")]
    [InlineData("SMS Monitor", "· 3 · pull 10s")]
    public async Task MonitorShowsTheStandInsRecords(string button, string text)
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, button));
        await Ui.Wait(w, () => Ui.Shows(w, text), button);
        w.Close();
    }

    // A monitor's line opens its record: a SQL monitor line the call it stands for, an email line its message.
    [AvaloniaTheory]
    [InlineData("SQL mon", "sysmon", "sysmon · ")]
    [InlineData("Email mon", "Liam Brown", "Could you send me the receipt for the last deep clean? Thanks, Liam")]
    public async Task MonitorLineOpensItsRecord(string button, string line, string record)
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, button));
        await Ui.Wait(w, () => Ui.Shows(w, line), button);
        Assert.False(Ui.Shows(w, record));
        Ui.Press(Ui.Find<TextBlock>(w, t => t.Text == line));
        await Ui.Wait(w, () => Ui.Shows(w, record) || w.OwnedWindows.Any(o => Ui.Shows(o, record)), "the record");
        foreach (var o in w.OwnedWindows.ToList()) o.Close();
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the email's card closes it
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // After an email's card is closed, a sticky note's editor on the same overlay takes presses.
    [AvaloniaFact]
    public async Task AStickyNoteAfterAnEmailsCardTakesPresses()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Email mon"));
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown"), "the email monitor");
        Ui.Press(Ui.Find<TextBlock>(w, t => t.Text == "Liam Brown"));
        await Ui.Wait(w, () => Ui.Shows(w, "Could you send me the receipt for the last deep clean? Thanks, Liam"), "the email's card");
        Ui.Tap(w, Ui.Rail(w, "Clients"));  // a press beside the card closes it
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Click to add reminder"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save"), "the note editor");
        Ui.Tap(w, Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "The note is empty."), "the editor's own refusal");
        w.Close();
    }

    [AvaloniaFact]
    public async Task SmsGatewayCheckIsLogged()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, "SMS Monitor"));
        await Ui.Wait(w, () => Ui.Shows(w, "· 3 · pull 10s"), "the SMS monitor");
        Ui.Click(Ui.Btn(w, "Check SMS gateway"));
        await Ui.Wait(w, () => Ui.Shows(w, "Gateway accepted · delivered") && Ui.Shows(w, "· 4 · pull 10s"), "the logged check");
        Assert.Single(server.Store.Rows("sms_heartbeats"));
        w.Close();
    }

    static Window? BackupWindow(MainWindow w, string text) => w.OwnedWindows.FirstOrDefault(o => Ui.Shows(o, text));

    [AvaloniaFact]
    public async Task SystemMonitorShowsTheServerAndRunsAQuickBackup()
    {
        using var server = new StandIn();
        var w = await SystemMonitor("Quick");
        await Ui.Until(() => w.OwnedWindows.Any(o => o.GetLogicalDescendants().OfType<Button>().Any(b => (b.Content as string ?? "").StartsWith("Download backup-"))), "the finished quick backup", 20000);
        var run = server.Store.Rows("backup_runs").Single();
        Assert.Equal("quick", (string?)run["mode"]);
        Assert.Contains(server.Store.Rows("backups"), b => (string?)b["name"] == (string?)run["zip"]);
        foreach (var o in w.OwnedWindows.ToList()) o.Close();
        // A second backup opens a window of its own again.
        Ui.Click(Ui.Btn(w, "Backup"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Quick"), "the backup choices");
        Ui.Click(Ui.Button(w, "Quick"));
        await Ui.Until(() => w.OwnedWindows.Any(o => o.IsVisible), "the second backup's window");
        foreach (var o in w.OwnedWindows.ToList()) o.Close();
        w.Close();
    }

    // The SQL monitor's Backup, with no backup drive set, opens the Backup & restore sheet; its quick
    // backup is watched until it is done.
    [AvaloniaFact]
    public async Task BackupSheetWatchesAQuickBackupToTheEnd()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, "SQL mon"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Backup"), "the SQL monitor");
        Ui.Click(Ui.Btn(w, "Backup"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Quick backup"), "the Backup & restore sheet");
        Ui.Click(Ui.Btn(w, "Quick backup"));
        await Ui.Answer(w, "Backup now");
        await Ui.Until(() => Ui.Shows(w, "Quick backup finished: backup-quick-"), "the finished backup on the sheet", 20000);
        w.Close();
    }

    [AvaloniaFact]
    public async Task StoppingABackupLeavesNoArchive()
    {
        using var server = new StandIn();
        var w = await SystemMonitor("Full");
        await Ui.Until(() => BackupWindow(w, "FULL BACKUP") != null && server.Store.Rows("backup_runs").Any(), "the backup window and its run");
        // The run's start is put an hour ahead, so Stop finds it running however slow the machine.
        server.Store.Rows("backup_runs").Single()["started"] = DateTime.UtcNow.AddHours(1).ToString("o");
        Ui.Click(Ui.Button(BackupWindow(w, "FULL BACKUP")!, "Stop"));
        await Ui.Until(() => BackupWindow(w, "Stopped. Partial files were deleted.") != null, "the stopped backup");
        var run = server.Store.Rows("backup_runs").Single();
        Assert.DoesNotContain(server.Store.Rows("backups"), b => (string?)b["name"] == (string?)run["zip"]);
        Assert.Equal(2, server.Store.Rows("backups").Count());
        foreach (var o in w.OwnedWindows.ToList()) o.Close();
        w.Close();
    }

    // Each module of the More menu opens its screen with the stand-in's records.
    [AvaloniaTheory]
    [InlineData("Assigned Schedule", "512-555-0113")]
    [InlineData("Accounting", "INV-1004  ·  Noah Davis")]
    [InlineData("Weekly Budget", "This week")]
    [InlineData("Bookings", "Olivia Green")]
    [InlineData("Checklists", "YOUR CHECKLISTS")]
    [InlineData("Collections", "OUTSTANDING")]
    [InlineData("Competition Research", "ZIP / city")]
    [InlineData("Dispatch", "12 Oak Ave, Austin, TX")]
    [InlineData("Estimates", "EST-1001")]
    [InlineData("Gift Cards", "GIFT-7Q2M")]
    [InlineData("Marketing", "Welcome guide")]
    [InlineData("Payment log", "1 payment  -  $40.00")]
    [InlineData("Reports", "Jobs this month")]
    [InlineData("Reviews", "Yelp")]
    [InlineData("Service quality", "Missed the back porch.")]
    [InlineData("Settings", "Company info, branding and logo")]
    [InlineData("Website", "WELCOME10  10%  First visit")]
    [InlineData("SMS Monitor", "SMS log")]
    [InlineData("Staff", "ana@sparkle.test")]
    [InlineData("Payroll", "No payroll yet.")]
    [InlineData("System mon", "Server Information")]
    [InlineData("Work orders", "WO-1002")]
    public async Task MoreMenuOpensEachModule(string item, string text)
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Btn(w, "More"));
        await Ui.Until(() => Ui.HasBtn(w, item), "the More menu");
        Ui.Click(Ui.Btn(w, item));
        await Ui.Wait(w, () => Ui.Shows(w, text), item);
        w.Close();
    }
}
