using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Xunit;

namespace WelriNex.Tests;

// Dispatch, work orders, checklists and marketing packets, each opened from the office as a person
// would. The road router is the stand-in's (WELRINEX_OSRM points at its /osrm).
[Collection("server")]
public class DispatchTests
{
    /// <summary>Points the app's road router (or the given address) and map tiles at the stand-in until disposed.</summary>
    sealed class Router : IDisposable
    {
        public Router(string? at = null)
        {
            Environment.SetEnvironmentVariable("WELRINEX_OSRM", at ?? Environment.GetEnvironmentVariable("WELRINEX_API") + "osrm");
            Environment.SetEnvironmentVariable("WELRINEX_TILES", Environment.GetEnvironmentVariable("WELRINEX_API") + "tiles");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WELRINEX_OSRM", null);
            Environment.SetEnvironmentVariable("WELRINEX_TILES", null);
        }
    }

    static async Task<MainWindow> Board(StandIn server)
    {
        var w = await Ui.Office();
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => Ui.Shows(b, "Dispatch")), "the dashboard's Dispatch button");
        Ui.Click(Ui.Btn(w, "Dispatch"));
        await Ui.Until(() => Ui.Shows(w, "12 Oak Ave, Austin, TX") && Ui.Shows(w, "7 Elm St, Round Rock, TX") && Ui.Shows(w, "Ana S."), "today's jobs and cleaners on the board");
        return w;
    }

    // A work order's row on the list, while the list shows it.
    static Control? WorkOrderRow(MainWindow w, string number) =>
        w.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == number)?.GetLogicalAncestors().OfType<Border>().First();

    static List<long> Team(StandIn server, long id) =>
        server.Store.Find("appointments", id)!["team"]!.AsArray().Select(x => (long)x!).ToList();

    [AvaloniaFact]
    public async Task DispatchBuildsTheRouteAndADroppedCleanerJoinsTheJob()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Build routes"));
        await Ui.Until(() => Ui.Shows(w, "Day route"), "the day's route");
        // 8:00 depart; Emma's 2½-hour clean, then about 5.6 km at town speed to Liam.
        Assert.True(Ui.Shows(w, "Arrive 8:00 am · leave 10:30 am"));
        Assert.True(Ui.Shows(w, "Arrive 10:38 am"));
        Assert.False(Ui.Shows(w, "Road times were unavailable"));
        // The map fits the stops: every pin lands inside its view.
        var map = (Control)w.GetLogicalDescendants().First(c => c.GetType().Name == "DispatchMap");
        await Ui.Until(() => map.GetLogicalDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().ToList() is { Count: > 0 } pins && pins.All(p =>
            p.TranslatePoint(new Avalonia.Point(18, 18), map) is { } at && at.X > 0 && at.Y > 0 && at.X < map.Bounds.Width && at.Y < map.Bounds.Height), "the stops' pins in the map");

        var card = Ui.Find<Border>(w, b => DragDrop.GetAllowDrop(b) && Ui.Shows(b, "Emma Johnson"));
        var data = new DataObject();
        data.Set(DataFormats.Text, "3");
        card.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, card, new Avalonia.Point(1, 1), KeyModifiers.None));
        await Ui.Until(() => Team(server, 1).SequenceEqual([1L, 3L]), "Ana added to Emma's job");
        await Ui.Until(() => Ui.Shows(w, "Maria L., Ana S."), "the card showing the new team");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchDayArrowsWalkToTheNextDaysJobs()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Until(() => Ui.Shows(w, "No jobs on this day."), "tomorrow's only job is cancelled");
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Until(() => Ui.Shows(w, "12 Oak Ave, Austin, TX") && !Ui.Shows(w, "7 Elm St"), "the day after's job");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchKeepsAppointmentOrderWhenTheRouterIsDown()
    {
        using var server = new StandIn();
        using var router = new Router("http://127.0.0.1:9/osrm");
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Build routes"));
        await Ui.Until(() => Ui.Shows(w, "Road times were unavailable, so the stops stay in appointment order."), "the router's failure note", 30000);
        Assert.True(Ui.Shows(w, "Arrive 10:30 am"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchPrintsTheBuiltRouteSheet()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Build routes"));
        await Ui.Until(() => Ui.Shows(w, "Day route"), "the day's route");
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Until(() => w.OwnedWindows.Any(o => o.Title == "Print route"), "the route's print preview");
        var preview = w.OwnedWindows.First(o => o.Title == "Print route");
        Assert.True(Ui.Shows(preview, "7 Elm St, Round Rock"));
        // The preview's Print renders the page and hands it to the system's print handler; this machine
        // has none for it, and the footer says so (error 1155: no program for that file and verb).
        Ui.Click(Ui.Btn(preview, "Print"));
        await Ui.Until(() => !preview.IsVisible && Ui.Shows(w, "1155"), "the page handed to the printer");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchPrintAsksForARouteFirst()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Until(() => Ui.Shows(w, "Build routes first."), "the refusal to print without a route");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Maria L.", "Opening provider-link emails")]
    [InlineData("", "No workload for the selected day")]
    public async Task EmailRouteMailsThePickedCleanersRoute(string cleaner, string shown)
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Email route"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Send"), "the Email route sheet");
        var sheet = Ui.Find<TextBlock>(w, t => t.Text?.StartsWith("Drag or tap a cleaner") == true).GetLogicalParent<StackPanel>()!;
        if (cleaner.Length > 0)
        {
            var chip = Ui.Find<Border>(sheet, b => b.Child is TextBlock t && t.Text == cleaner);
            var move = new PointerEventArgs(InputElement.PointerMovedEvent, chip, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), w, new Avalonia.Point(1, 1), 0,
                new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.Other), KeyModifiers.None);
            chip.RaiseEvent(new TappedEventArgs(Gestures.TappedEvent, move));
            await Ui.Wait(w, () => Ui.Shows(sheet, cleaner + " ✕"), "the cleaner in the notify box");
        }
        Ui.Click(Ui.Btn(sheet, "Send"));
        // The route mail opens in the computer's mail program (a mailto: link); there is none here.
        await Ui.Wait(w, () => Ui.Shows(w, shown), "the route e-mail step");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task PhoneDispatchBoardAddsTheProviderChosenForAJob()
    {
        using var server = new StandIn();
        // Emma's visit (appointment 1) has Maria.
        var w = await PhoneBoard();
        var job = Ui.Find<TextBlock>(w, t => t.Text?.StartsWith("#1 - Appt 1 ") == true).GetLogicalAncestors().OfType<StackPanel>().ElementAt(1);
        // The board's team for the job, as it holds it (the stand-in does not answer the board's own save).
        List<int> Team() => ((List<System.Text.Json.JsonElement>)typeof(MainWindow).GetField("_dspJobs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!)
            .First(j => j.GetProperty("appointment_id").GetInt32() == 1).GetProperty("cleaner_ids").EnumerateArray().Select(x => x.GetInt32()).ToList();
        var pick = Ui.Find<ComboBox>(job, _ => true);
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().First(i => i.Tag is 3);
        await Ui.Wait(w, () => Team().SequenceEqual([1, 3]), "Ana added to Emma's job by the picker");
        Ui.Press(Ui.Find<Border>(job, b => b.Child is TextBlock { Text: "x" }));
        await Ui.Wait(w, () => Team().SequenceEqual([1]), "Ana taken off by the x");
        Ui.Press(Ui.Find<Border>(job, b => b.Child is Border { Child: TextBlock { Text: "+" } }));
        await Ui.Wait(w, () => Team().SequenceEqual([1, 3]), "Ana added again by the +");
        ClosePhoneBoard(w);
    }

    [AvaloniaFact]
    public async Task PhoneDispatchBoardMailsTheRouteFromTheChosenDepartureAndOpensTheMap()
    {
        using var server = new StandIn();
        var w = await PhoneBoard();
        var depart = Ui.Find<ComboBox>(w, c => c.Items.OfType<ComboBoxItem>().Any(i => i.Tag is "9:30 AM"));
        depart.SelectedItem = depart.Items.OfType<ComboBoxItem>().First(i => i.Tag is "9:30 AM");
        // Maria's route mail (Emma's visit), leaving at the time picked on the board.
        var mail = await Ui.BrowserAddress(() => Ui.Click(Ui.Btn(w, "Send Provider Route Email")), "the provider route e-mail");
        Assert.Contains("maria", mail);
        Assert.Contains(Uri.EscapeDataString("departing 9:30 AM"), mail);
        Ui.Click(Ui.Btn(w, "View Map"));
        await Ui.Wait(w, () => Ui.Shows(w, "ROUTE MAP") && Ui.Shows(w, "Emma Johnson"), "the day's route map");
        ClosePhoneBoard(w);
    }

    // The phone dispatch board (RenderDispatchBoard) on today's jobs. Nothing in the app opens it.
    static async Task<MainWindow> PhoneBoard()
    {
        var w = await Ui.Office();
        await (Task)typeof(MainWindow).GetMethod("RenderDispatchBoard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, null)!;
        return w;
    }

    // The board reloads itself every minute; stopped here, it cannot tick into a later test.
    static void ClosePhoneBoard(MainWindow w)
    {
        typeof(MainWindow).GetMethod("StopDispatchWatch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(w, null);
        w.Close();
    }

    // A window the office opened over itself, found by what it shows.
    static Window Dialog(MainWindow w, string text) =>
        w.OwnedWindows.LastOrDefault(d => Ui.Shows(d, text) || d.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == text))
        ?? throw new Xunit.Sdk.XunitException("No window shows " + text);

    static async Task Menu(MainWindow w, string opener, string item)
    {
        // The dashboard finishes loading first, so it does not paint over the screen opened here.
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => Ui.Shows(b, "Dispatch")), "the dashboard");
        Ui.Click(opener == "Extras" ? Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Extras") : Ui.Btn(w, opener));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Classes.Contains("menu") && b.Content is TextBlock t && t.Text == item), "the menu item " + item);
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().First(b => b.Classes.Contains("menu") && b.Content is TextBlock t && t.Text == item));
    }

    static string Field(StandIn server, string table, long id, string key) => server.Store.Find(table, id)?[key]?.ToString() ?? "";

    [AvaloniaFact]
    public async Task AWorkOrderAtTheClientsSecondPropertyShowsThatAddress()
    {
        using var server = new StandIn();
        // The visit of Emma's WO-1001 is booked at her Lake cabin.
        server.Store.Find("appointments", 4)!["property_id"] = 2;
        var w = await Ui.Office();
        await Menu(w, "More", "Work orders");
        await Ui.Until(() => Ui.Shows(w, "WO-1001"), "the work orders list");
        Ui.Press(Ui.Find<TextBlock>(w, t => t.Text == "WO-1001").GetLogicalAncestors().OfType<Border>().First());
        await Ui.Wait(w, () => Ui.Shows(w, "88 Shore Dr, Lago Vista"), "the work order at the cabin");
        w.Close();
    }

    [AvaloniaFact]
    public async Task WorkOrderOpensFromTheListAndSavesItsNotes()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "More", "Work orders");
        await Ui.Until(() => Ui.Shows(w, "WO-1001") && w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "WO-1002"), "the work orders list");
        await Ui.PressUntil(w, () => WorkOrderRow(w, "WO-1002"), () => Ui.Shows(w, "Noah Davis") && Ui.Shows(w, "7 Elm St, Round Rock, TX, 78664"), "the work order editor");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Job notes").Text = "Bring the ladder.";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => Field(server, "work_orders", 2, "notes") == "Bring the ladder.", "the notes saved");
        Assert.Equal("Oven needs a second pass.", Field(server, "work_orders", 2, "provider_notes"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task WorkOrderBackDrawsTheListFromTheJobsPayload()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "More", "Work orders");
        await Ui.Until(() => Ui.Shows(w, "WO-1002"), "the work orders list");
        await Ui.PressUntil(w, () => WorkOrderRow(w, "WO-1002"), () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Job notes"), "the work order editor");
        int reads = server.Store.Calls.Count(c => (string?)c["module"] == "screen");
        Ui.Click(Ui.Btn(w, "Back"));
        await Ui.Until(() => Ui.Shows(w, "WO-1001") && !w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Job notes"), "the work orders list again");
        // Drawn from the app host's jobs payload (jobs_ui), not read again.
        Assert.Equal(reads, server.Store.Calls.Count(c => (string?)c["module"] == "screen"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ChecklistBoardMakesANewListAndRefusesATakenName()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Checklists");
        await Ui.Until(() => Ui.Shows(w, "Standard clean   Custom") && Ui.Shows(w, "Move-out   Custom"), "the checklist board");
        foreach (var name in new[] { "Office clean", "Move-out" })
        {
            Ui.Click(Ui.Button(w, "New blank"));
            await Ui.Until(() => w.OwnedWindows.Any(d => Ui.Shows(d, "Checklist name")), "the name dialog");
            var d = Dialog(w, "Checklist name");
            Ui.Find<TextBox>(d, _ => true).Text = name;
            Ui.Click(Ui.Button(d, "Save"));
            await Ui.Until(() => !w.OwnedWindows.Contains(d), "the dialog closed");
            // The new list opens in the editor with a section to drop library items into.
            if (name != "Office clean") continue;
            await Ui.Until(() => Ui.Shows(w, "General  ·  0") && Ui.Shows(w, "Drop items here."), "the new list's drop zone");
            Ui.Click(Ui.Button(w, "Close"));
            await Ui.Until(() => Ui.Shows(w, "Office clean   Custom"), "the board with the new list");
        }
        await Ui.Until(() => Ui.Shows(w, "A checklist named Move-out already exists."), "the refusal of a taken name");
        Assert.Single(server.Store.Rows("checklists"), t => (string?)t["name"] == "Office clean");
        Assert.Single(server.Store.Rows("checklists"), t => (string?)t["name"] == "Move-out");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ChecklistDuplicateCopiesEveryItem()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Checklists");
        await Ui.Until(() => Ui.Shows(w, "Move-out   Custom"), "the checklist board");
        var card = Ui.Find<TextBlock>(w, t => t.Text == "Move-out   Custom").GetLogicalAncestors().OfType<Grid>().First();
        Ui.Click(Ui.Button(card, "Duplicate"));
        await Ui.Until(() => server.Store.Rows("checklists").Any(t => (string?)t["name"] == "Move-out (copy)"), "the copy saved");
        Assert.Equal(5, server.Store.Rows("checklists").First(t => (string?)t["name"] == "Move-out (copy)")["items"]!.AsArray().Count);
        await Ui.Until(() => Ui.Shows(w, "Copied 5 items."), "the notice");
        w.Close();
    }

    [AvaloniaFact]
    public async Task PacketAddedByNameShowsOnTheMarketingScreen()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Marketing");
        await Ui.Until(() => Ui.Shows(w, "Welcome guide") && Ui.Shows(w, "Price sheet"), "the packets");
        Ui.Click(Ui.Btn(w, "Add packet"));
        await Ui.Until(() => w.OwnedWindows.Any(d => Ui.Shows(d, "Add")), "the add dialog");
        var d = Dialog(w, "Packet name");
        Ui.Click(Ui.Btn(d, "Add"));
        await Ui.Until(() => Ui.Shows(d, "The packet needs a name."), "the refusal of an empty name");
        Ui.Find<TextBox>(d, t => t.Watermark as string == "Packet name").Text = "Gift card flyer";
        Ui.Click(Ui.Btn(d, "Add"));
        await Ui.Until(() => Ui.Shows(w, "Gift card flyer"), "the new packet on the screen");
        Assert.Contains(server.Store.Rows("packets"), p => (string?)p["title"] == "Gift card flyer" && (string?)p["slot"] == "p3");
        w.Close();
    }

    [AvaloniaFact]
    public async Task PacketSendMailsTheClientAndRefusesABadAddress()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Marketing");
        await Ui.Until(() => Ui.Shows(w, "Welcome guide"), "the packets");
        var card = Ui.Find<TextBlock>(w, t => t.Text == "Welcome guide").GetLogicalAncestors().OfType<Border>().First(b => b.Width == 220);
        Ui.Click(Ui.Btn(card, "Send"));
        await Ui.Until(() => w.OwnedWindows.Any(x => x.GetLogicalDescendants().OfType<CheckBox>().Any()), "the send window with its packets");
        var d = Dialog(w, "Email");
        var to = Ui.Find<TextBox>(d, t => t.Watermark as string == "Email");
        to.Text = "emma";
        Ui.Click(Ui.Btn(d, "Send attached"));
        await Ui.Until(() => Ui.Shows(d, "Enter a valid email address."), "the refusal of a bad address");
        to.Text = "emma@example.test";
        Ui.Click(Ui.Btn(d, "Send attached"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["to"] == "emma@example.test" && ((string?)m["body"])!.Contains("welcome.pdf")), "the mail kept");
        Assert.Single(server.Store.Rows("packet_sends"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PacketFileIsUploadedAndEveryPacketPrinted()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Marketing");
        await Ui.Until(() => Ui.Shows(w, "Price sheet"), "the packets");
        // The editor's Upload picker hands the picked file's path to RunJsonAsync (packet-upload).
        var file = Path.Combine(Path.GetTempPath(), "prices.pdf");
        File.WriteAllText(file, "%PDF-1.4 prices");
        var run = typeof(MainWindow).GetMethod("RunJsonAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await (Task)run.Invoke(w, [null, new[] { "--json", "project", "packet-upload", "--slot", "p2", file, "--welcome", "false" }])!;
        Assert.Equal("prices.pdf", Field(server, "packets", 2, "file_name"));

        var print = Path.Combine(Path.GetTempPath(), "print-packets.pdf");
        File.Delete(print);
        Ui.Click(Ui.Btn(w, "Print all packets"));
        await Ui.Wait(w, () => File.Exists(print), "the packets' print file");
        Assert.Contains("Welcome guide: welcome.pdf", File.ReadAllText(print));
        Assert.Contains("Price sheet: prices.pdf", File.ReadAllText(print));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PacketFileIsRemovedAndPrintingNoFilesSaysWhy()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Marketing");
        await Ui.Until(() => Ui.Shows(w, "Welcome guide"), "the packets");
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text == "Welcome guide").GetLogicalAncestors().OfType<Border>().First(b => b.Width == 220), "Edit"));
        await Ui.Until(() => w.OwnedWindows.Any(d => d.Title == "Edit packet"), "the packet editor");
        var d = w.OwnedWindows.First(x => x.Title == "Edit packet");
        Ui.Click(Ui.Btn(d, "Remove file"));
        await Ui.Wait(d, () => Ui.Shows(d, "File removed."), "the file removed");
        Assert.Equal("", Field(server, "packets", 1, "file_name"));
        d.Close();
        await Ui.Wait(w, () => !Ui.Shows(w, "welcome.pdf"), "the card without its file");
        Ui.Click(Ui.Btn(w, "Print all packets"));
        await Ui.Wait(w, () => Ui.Shows(w, "No packet has a file yet."), "the refusal to print no files");
        w.Close();
    }

    [AvaloniaFact]
    public async Task WorkOrderChecklistPickLoadsTheTemplateAndSaves()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "More", "Work orders");
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "WO-1002"), "the work orders list");
        await Ui.PressUntil(w, () => WorkOrderRow(w, "WO-1002"), () => w.GetLogicalDescendants().OfType<ComboBox>().Any(c => c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Standard clean")), "the work order editor");
        var pick = Ui.Find<ComboBox>(w, c => c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Standard clean"));
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().First(i => i.Content as string == "Standard clean");
        await Ui.Until(() => Ui.Shows(w, "Checklist updated."), "the checklist loaded");
        var wo = server.Store.Find("work_orders", 2)!;
        Assert.Equal("1", wo["checklist_id"]!.ToString());
        Assert.Equal(8, wo["checklist"]!.AsArray().Count);
        Assert.Contains(wo["checklist"]!.AsArray(), i => (string?)i!["key"] == "Bathrooms|Scrub toilets");
        w.Close();
    }

    [AvaloniaFact]
    public async Task WorkOrderTakesLibraryItemsMakesItsPdfAndDropsItsPhotos()
    {
        using var server = new StandIn();
        // A page photo and a worksite photo sent from the phone for WO-1002 (visit 8); the pickers
        // that add them cannot be driven headless.
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
        lock (server.Store)
        {
            server.Store.Find("work_orders", 2)!["photo_front_base64"] = png;
            server.Store.Insert("appt_media", new() { ["appointment_id"] = 8, ["work_order_id"] = 2, ["media_type"] = "photo", ["filename"] = "oven.png", ["data_base64"] = png });
        }
        var w = await Ui.Office();
        await Menu(w, "More", "Work orders");
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "WO-1002"), "the work orders list");
        await Ui.PressUntil(w, () => WorkOrderRow(w, "WO-1002"), () => Ui.HasBtn(w, "Add items"), "the work order editor");

        Ui.Click(Ui.Btn(w, "Add items"));
        await Ui.Wait(w, () => Ui.Shows(w, "Scrub toilets"), "the checklist library");
        Ui.Click(Ui.Button(Ui.Find<TextBlock>(w, t => t.Text == "Scrub toilets").GetLogicalAncestors().OfType<Grid>().First(), "Add"));
        await Ui.Wait(w, () => server.Store.Find("work_orders", 2)!["checklist"]!.AsArray().Any(i => (string?)i!["key"] == "Bathrooms|Scrub toilets"), "the library item on the order");

        var pdf = Path.Combine(Path.GetTempPath(), "WelriNexPdf", "work-order-WO-1002.pdf");
        Ui.Fresh(pdf);
        Ui.Click(Ui.Btn(w, "PDF"));
        await Ui.Wait(w, () => File.Exists(pdf), "the work order PDF");
        Assert.Contains("Scrub toilets", File.ReadAllText(pdf));

        Ui.Click(Ui.Find<Button>(Ui.Find<TextBlock>(w, t => t.Text == "Page 1").GetLogicalParent<StackPanel>()!, b => b.Content as string == "×"));
        await Ui.Wait(w, () => Field(server, "work_orders", 2, "photo_front_base64") == "", "the page photo taken off");

        Ui.Click(Ui.Btn(w, "Site photos"));
        StackPanel Sheet() => Ui.Find<TextBlock>(w, t => t.Text == "Worksite photos").GetLogicalParent<StackPanel>()!;
        await Ui.Wait(w, () => Ui.Shows(w, "Worksite photos") && Ui.HasBtn(Sheet(), "×"), "the worksite photos");
        Ui.Click(Ui.Btn(Sheet(), "×"));
        await Ui.Wait(w, () => Ui.Shows(w, "No worksite photos yet.") && !server.Store.Rows("appt_media").Any(), "the worksite photo deleted");
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task DaysWorkOrdersAreMadeForEveryVisitThenMarkedDone()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Until(() => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        var day = Ui.Find<TextBlock>(w, t => t.Text?.Contains("12 Oak Ave") == true).GetLogicalAncestors().OfType<Border>()
            .First(b => b.GetLogicalDescendants().OfType<Button>().Any(x => ToolTip.GetTip(x) as string == "More actions"));
        Ui.Click(Ui.Find<Button>(day, b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is string s ? s == "More actions" : b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "More actions")), "the card's menu");
        Ui.Click(Ui.Btn(w, "More actions"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Day's work orders"), "the action tiles");
        Ui.Click(Ui.Btn(w, "Day's work orders"));
        await Ui.Until(() => Ui.Shows(w, "3 new · 0 updated"), "the day's work orders made");
        Assert.All(new long[] { 1, 2, 3 }, id => Assert.NotEqual("", Field(server, "appointments", id, "work_order_id")));
        Ui.Click(Ui.Btn(w, "Mark every job done"));
        await Ui.Until(() => Ui.Shows(w, "3 appointments and 3 work orders marked completed."), "the day marked done");
        Assert.Equal("Completed", Field(server, "appointments", 2, "status"));
        Assert.Equal("done", Field(server, "work_orders", long.Parse(Field(server, "appointments", 2, "work_order_id")), "status"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task ChecklistEditorAddsAnItemToASectionAndALineToTheLibrary()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Checklists");
        await Ui.Until(() => Ui.Shows(w, "Move-out   Custom"), "the checklist board");
        Ui.Click(Ui.Button(Ui.Find<TextBlock>(w, t => t.Text == "Move-out   Custom").GetLogicalAncestors().OfType<Grid>().First(), "Edit"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Add item to this list"), "the checklist editor");
        TextBox Box(string mark) => Ui.Find<TextBox>(w, t => t.Watermark as string == mark);
        Box("Add item to this list").Text = "Light switches";
        Box("Section").Text = "Whole home";
        Ui.Click(Ui.Button(w, "Add item"));
        await Ui.Until(() => server.Store.Find("checklists", 2)!["items"]!.AsArray().Any(i => (string?)i!["label"] == "Light switches" && (string?)i["section"] == "Whole home"), "the item saved in its section");
        Box("New custom item").Text = "Polish chrome";
        Ui.Click(Ui.Button(w, "Add"));
        await Ui.Until(() => server.Store.Rows("checklist_library").Any(i => (string?)i["label"] == "Polish chrome"), "the library line saved");
        // Closing the editor draws the board again with the new count.
        Ui.Click(Ui.Button(w, "Close"));
        await Ui.Until(() => Ui.Shows(w, "6 items"), "the board's new item count");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ChecklistIsRenamedPrintedAndArchived()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Menu(w, "Extras", "Checklists");
        await Ui.Until(() => Ui.Shows(w, "Move-out   Custom"), "the checklist board");
        Grid Card(string name) => Ui.Find<TextBlock>(w, t => t.Text == name + "   Custom").GetLogicalAncestors().OfType<Grid>().First();
        foreach (var name in new[] { "Standard clean", "Move-out deep" })
        {
            Ui.Click(Ui.Button(Card("Move-out"), "Rename"));
            await Ui.Wait(w, () => Ui.Shows(w, "Edit checklist"), "the name card");
            Ui.Find<TextBox>(w, t => t.Watermark as string == "Checklist name").Text = name;
            Ui.Click(Ui.Btn(w, "Save"));
            if (name == "Standard clean") await Ui.Wait(w, () => Ui.Shows(w, "A checklist named Standard clean already exists."), "the refusal of a taken name");
        }
        await Ui.Wait(w, () => Ui.Shows(w, "Move-out deep   Custom"), "the renamed list on the board");
        Assert.Equal("Move-out deep", Field(server, "checklists", 2, "name"));

        var html = Path.Combine(Path.GetTempPath(), "checklist-2-print.html");
        var pdf = Path.Combine(Path.GetTempPath(), "WelriNexPdf", "checklist-2.pdf");
        File.Delete(html); Ui.Fresh(pdf);
        Ui.Click(Ui.Button(Card("Move-out deep"), "Print"));
        Ui.Click(Ui.Button(Card("Move-out deep"), "PDF"));
        await Ui.Wait(w, () => File.Exists(html) && File.Exists(pdf), "the print page and the PDF");
        Assert.Contains("<h1>Move-out deep</h1>", File.ReadAllText(html));
        Assert.StartsWith("%PDF-", File.ReadAllText(pdf));

        Ui.Click(Ui.Button(Card("Move-out deep"), "Archive"));
        await Ui.Answer(w, "Yes");
        await Ui.Wait(w, () => Field(server, "checklists", 2, "archived") == "true" && !Ui.Shows(w, "Move-out deep"), "the list archived");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchWatchRebuildsWhenTheDayChangesElsewhere()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Assert.False(Ui.Shows(w, "Ana S., Maria L."));
        // Another office user adds Maria to Noah's job; the board's 20-second watch sees the new hash.
        lock (server.Store) { server.Store.Find("appointments", 3)!["team"] = new System.Text.Json.Nodes.JsonArray(3, 1); server.Store.Wrote("appointments"); }
        await Ui.Until(() => Ui.Shows(w, "Ana S., Maria L."), "the board rebuilt", 30000);
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchRouteSheetTakesTheMapAsTheBoardDrawsIt()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Build routes"));
        await Ui.Until(() => Ui.Shows(w, "Day route"), "the day's route");
        var map = (Control)w.GetLogicalDescendants().First(c => c.GetType().Name == "DispatchMap");
        List<Avalonia.Point?> Pins() => map.GetLogicalDescendants().OfType<Avalonia.Controls.Shapes.Ellipse>().Select(p => p.TranslatePoint(new Avalonia.Point(18, 18), map)).ToList();
        await Ui.Until(() => Pins().Count == 3, "the stops' pins in the map");
        var drawn = Pins();
        // The page is taken as Print is pressed: the pins must stand where the board drew them then.
        Ui.Click(Ui.Btn(w, "Print"));
        Assert.Equal(drawn, Pins());
        await Ui.Until(() => w.OwnedWindows.Any(o => o.Title == "Print route"), "the route's print preview");
        w.OwnedWindows.First(o => o.Title == "Print route").Close();
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task DispatchKeepsTheBuiltRouteAfterADroppedCleaner()
    {
        using var server = new StandIn();
        using var router = new Router();
        var w = await Board(server);
        Ui.Click(Ui.Btn(w, "Build routes"));
        await Ui.Until(() => Ui.Shows(w, "Day route"), "the day's route");
        var card = Ui.Find<Border>(w, b => DragDrop.GetAllowDrop(b) && Ui.Shows(b, "Noah Davis"));
        var data = new DataObject();
        data.Set(DataFormats.Text, "1");
        card.RaiseEvent(new DragEventArgs(DragDrop.DropEvent, data, card, new Avalonia.Point(1, 1), KeyModifiers.None));
        await Ui.Until(() => Ui.Shows(w, "Ana S., Maria L."), "Maria added to Noah's job");
        // The board's own write is no other session's: its 20-second watch leaves the route be.
        var beat = DateTime.UtcNow.AddSeconds(22);
        await Ui.Until(() => DateTime.UtcNow > beat || !Ui.Shows(w, "Day route"), "the watch's beat", 30000);
        Assert.True(Ui.Shows(w, "Day route"));
        w.Close();
    }
}
