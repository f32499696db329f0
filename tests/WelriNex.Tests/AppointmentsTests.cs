using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace WelriNex.Tests;

// Dashboard, calendar and appointments: the dashboard's day cards, the appointments calendar and
// the appointment editor, each opened from the office as a person would.
[Collection("server")]
public class AppointmentsTests
{
    // The dashboard day card that shows this text (its address line).
    static Border DayCard(MainWindow w, string text) =>
        Ui.Find<TextBlock>(w, t => t.Text?.Contains(text) == true).GetLogicalAncestors().OfType<Border>()
            .First(b => b.GetLogicalDescendants().OfType<Button>().Any(x => ToolTip.GetTip(x) as string == "Change status"));

    // A dialog window the office opened over itself, found by what it shows.
    static Window? Dialog(MainWindow w, string text) => w.OwnedWindows.FirstOrDefault(d => Ui.Shows(d, text) || Ui.HasBtn(d, text));

    static async Task Answer(MainWindow w, string button)
    {
        await Ui.Wait(w, () => Dialog(w, button) != null, "the dialog with " + button);
        Ui.Click(Ui.Btn(Dialog(w, button)!, button));
    }

    static string Status(StandIn server, long id) => (string?)server.Store.Find("appointments", id)!["status"] ?? "";

    [AvaloniaFact]
    public async Task DashboardDayCardChangesTheStatusAfterTheConfirm()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin") && Ui.Shows(w, "48 Pine Rd, Austin"), "today's day cards");
        var card = DayCard(w, "12 Oak Ave");
        Ui.Click(Ui.Find<Button>(card, b => ToolTip.GetTip(b) as string == "Change status"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "○  Finished"), "the status menu");
        Ui.Click(Ui.Btn(w, "○  Finished"));
        await Answer(w, "Yes, Finished");
        await Ui.Wait(w, () => Status(server, 1) == "Completed", "the status saved");
        await Ui.Wait(w, () => Ui.Shows(w, "Appointment is now Finished."), "the notice");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardMoreMenuFlagsTheVisitAsTurnover()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "1-Day T/O"), "the card's menu");
        Ui.Click(Ui.Btn(w, "1-Day T/O"));
        await Ui.Wait(w, () => server.Store.Find("appointments", 3)!["turnover"]?.ToString() == "true", "the flag saved");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardMoreMenuDeletesTheVisitAfterTheConfirm()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Delete Appointment"), "the card's menu");
        Ui.Click(Ui.Btn(w, "Delete Appointment"));
        await Answer(w, "OK");
        await Ui.Wait(w, () => server.Store.Find("appointments", 3) == null, "the visit deleted");
        await Ui.Wait(w, () => !Ui.Shows(w, "7 Elm St, Round Rock"), "the card gone");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardStepsToTomorrowHidesItsCancelledVisitAndComesBack()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        // The appointments card's own day step, beside its "Hide cancelled".
        var hide = Ui.Find<CheckBox>(w, c => c.Content as string == "Hide cancelled");
        Ui.Click(Ui.Btn(hide.GetLogicalAncestors().OfType<Grid>().First(), "›"));
        await Ui.Wait(w, () => Ui.Shows(w, DateTime.Today.AddDays(1).ToString("dddd, MMMM d, yyyy")) && Ui.Shows(w, "301 Cedar Ln"), "tomorrow's cards");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Hide cancelled").IsChecked = true;
        await Ui.Wait(w, () => Ui.Shows(w, "No appointments this day."), "the cancelled visit hidden");
        Ui.Click(Ui.Btn(w, "Today"));
        await Ui.Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today again");
        w.Close();
    }

    static async Task<MainWindow> Calendar()
    {
        var w = await Ui.Office();
        Ui.Click(Ui.Rail(w, "Appointments"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Search appts") && Ui.Shows(w, "Emma Johnson") && Ui.Shows(w, "Noah Davis"), "the week view");
        // The neighbouring weeks load behind the first paint; let them land before a step.
        var settled = DateTime.UtcNow.AddMilliseconds(600);
        await Ui.Until(() => DateTime.UtcNow > settled, "the calendar to settle");
        return w;
    }

    [AvaloniaFact]
    public async Task CalendarStepsWeeksAndComesBackToToday()
    {
        using var server = new StandIn();
        var w = await Calendar();
        // The week's day headers carry the forecast (weather_range).
        await Ui.Wait(w, () => Ui.Shows(w, "Prec "), "the week's weather");
        // Liam Brown comes every two weeks: not next week (whatever today's weekday brings into it),
        // and two weeks on his is the only visit booked.
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Wait(w, () => !Ui.Shows(w, "Liam Brown"), "the next week");
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown") && !Ui.Shows(w, "Emma Johnson"), "the week after");
        Ui.Click(Ui.Btn(w, "Today"));
        await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson") && Ui.Shows(w, "Noah Davis"), "this week again");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarMonthAndDayViews()
    {
        using var server = new StandIn();
        var w = await Calendar();
        Ui.Click(Ui.Btn(w, "MONTH"));
        await Ui.Wait(w, () => Ui.Shows(w, DateTime.Today.ToString("MMMM yyyy")), "the month view");
        Ui.Click(Ui.Btn(w, "DAY"));
        await Ui.Wait(w, () => !Ui.Shows(w, DateTime.Today.ToString("MMMM yyyy")) && Ui.Shows(w, "Emma Johnson"), "the day view");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarSearchListsTheHitsAndSaysWhenNoneMatch()
    {
        using var server = new StandIn();
        var w = await Calendar();
        var box = Ui.Find<TextBox>(w, t => t.Watermark as string == "Search appts");
        box.Text = "Round Rock";
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text?.EndsWith("    Noah Davis") == true) >= 2, "the hits");
        box.Text = "Nobody here";
        await Ui.Wait(w, () => Ui.Shows(w, "No appointments match \"Nobody here\"."), "the empty answer");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarHidesCancelledVisitsAndFiltersByProvider()
    {
        using var server = new StandIn();
        server.Store.Find("appointments", 9)!["date"] = DateTime.Today.ToString("yyyy-MM-dd");
        var w = await Calendar();
        await Ui.Wait(w, () => Ui.Shows(w, "Sophia Wilson"), "the cancelled visit");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Hide Cancelled/Held").IsChecked = true;
        await Ui.Wait(w, () => !Ui.Shows(w, "Sophia Wilson") && Ui.Shows(w, "Emma Johnson"), "the cancelled visit hidden");
        Ui.Click(Ui.Btn(w, "Maria Lopez"));
        await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson") && !Ui.Shows(w, "Liam Brown"), "Maria Lopez's visits only");
        Ui.Click(Ui.Btn(w, "All"));
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown"), "every provider again");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarRepaintsWhenAnotherSessionWrites()
    {
        using var server = new StandIn();
        server.Store.Find("appointments", 9)!["date"] = DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd");
        var w = await Calendar();
        // Another session books Sophia Wilson's visit for today.
        server.Store.Find("appointments", 9)!["date"] = DateTime.Today.ToString("yyyy-MM-dd");
        server.Store.Wrote("appointments");
        Assert.False(Ui.Shows(w, "Sophia Wilson"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sophia Wilson"), "the live repaint", 25000);
        w.Close();
    }

    [AvaloniaFact]
    public async Task EditorFromTheDayCardSavesTheNewPrice()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "12 Oak Ave"), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Ui.Wait(w, () => Ui.Shows(w, "Edit Appointment"), "the editor");
        Ui.Find<TextBox>(w, t => t.Text == "140.00").Text = "175";
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => (double?)server.Store.Find("appointments", 1)!["price"] == 175, "the price saved");
        Assert.Equal("Standard Clean", (string?)server.Store.Find("appointments", 1)!["service"]);
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // ---- The appointment editor (job 3) ----

    [AvaloniaFact]
    public async Task EditorBooksANewVisitForAFoundCustomerAfterAddingAndDeletingAServiceAddress()
    {
        using var server = new StandIn();
        var w = await Calendar();
        Ui.Click(Ui.Btn(w, "New appt"));
        await Ui.Wait(w, () => Ui.Shows(w, "New Appointment"), "the editor");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Search customer — name, phone, city or zip").Text = "Liam";
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown    512-555-0202"), "the customer's hit");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock t && t.Text?.StartsWith("Liam Brown    ") == true));
        await Ui.Wait(w, () => Ui.Shows(w, "48 Pine Rd · Austin, TX, 78703") && Ui.Find<ComboBox>(w, c => c.PlaceholderText == "Which unit").ItemCount == 1, "the customer's address and unit");
        Ui.Click(Ui.Btn(w, "+ Add address"));
        await Ui.Wait(w, () => w.OwnedWindows.Count > 0, "the address dialog");
        var dlg = w.OwnedWindows[^1];
        Ui.Find<TextBox>(dlg, t => t.Watermark as string == "Cabin 2, Unit B, Lake house…").Text = "Lake house";
        Ui.Find<TextBox>(dlg, t => t.Watermark as string == "Street address").Text = "9 Shore Dr";
        Ui.Find<TextBox>(dlg, t => t.Watermark as string == "City").Text = "Marble Falls";
        Ui.Click(Ui.Btn(dlg, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "9 Shore Dr · Marble Falls"), "the new unit applied");
        Assert.Equal(2, server.Store.Find("clients", 2)!["properties"]!.AsArray().Count);
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Delete this service address"));
        await Ui.Answer(w, "Yes, delete it");
        await Ui.Wait(w, () => Ui.Shows(w, "48 Pine Rd · Austin") && server.Store.Find("clients", 2)!["properties"]!.AsArray().Count == 1, "the unit deleted");
        // The service is picked from the suggestions under its box.
        var service = Ui.Find<TextBox>(w, t => t.Watermark as string == "Search service types…");
        service.Focus();
        service.Text = "Deep";
        Button? Hit() => w.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible && b.Content is TextBlock { Text: "Deep Clean" } && TopLevel.GetTopLevel(b) != null);
        await Ui.Wait(w, () => Hit() != null, "the service suggestion");
        Ui.Press(Hit()!);
        await Ui.Wait(w, () => service.Text == "Deep Clean", "the picked service");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => server.Store.Rows("appointments").Count() == 15, "the visit booked");
        var a = server.Store.Rows("appointments").Last();
        Assert.Equal("2", a["client_id"]!.ToString());
        Assert.Equal("Deep Clean", (string?)a["service"]);
        Assert.Equal("3", (string?)a["property_id"]);
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task EditorChangesTheStatusRunsTheChecklistRebuildsTheNoteAndDeletes()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Ui.Wait(w, () => Ui.Shows(w, "Edit Appointment") && Ui.HasBtn(w, "Attach"), "the editor and its checklist");
        Ui.Click(Ui.Btn(w, "Hold"));
        await Ui.Answer(w, "Keep Active");
        Assert.Equal("Active", Status(server, 3));
        Ui.Click(Ui.Btn(w, "Hold"));
        await Ui.Answer(w, "Yes, put on Hold");
        await Ui.Wait(w, () => Status(server, 3) == "Hold", "the status saved");
        Ui.Click(Ui.Btn(w, "Attach"));
        await Ui.Answer(w, "This appointment only");
        await Ui.Wait(w, () => Ui.Shows(w, "Clean sink"), "the checklist's items");
        Ui.Find<CheckBox>(w, c => (c.Content as string)?.StartsWith("Clean sink") == true).IsChecked = true;
        Ui.Click(Ui.Find<CheckBox>(w, c => (c.Content as string)?.StartsWith("Clean sink") == true));
        await Ui.Wait(w, () => server.Store.Find("appointments", 3)!["checklist"]!.ToJsonString().Contains("true"), "the item ticked");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Job notes…").Text = "Dog in the yard";
        Ui.Click(Ui.Btn(w, "Generate and Print W/O"));
        await Ui.Wait(w, () => ((string?)server.Store.Find("appointments", 3)!["note_text"])?.Contains("Dog in the yard") == true, "the note rebuilt");
        Ui.Click(Ui.Btn(w, "Delete Appointment"));
        await Ui.Wait(w, () => server.Store.Find("appointments", 3) == null && !Ui.Shows(w, "7 Elm St, Round Rock"), "the visit deleted");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task NewAppointmentEditorSaysWhatIsMissingAtEachStep()
    {
        using var server = new StandIn();
        var w = await Calendar();
        Ui.Click(Ui.Btn(w, "New appt"));
        await Ui.Wait(w, () => Ui.Shows(w, "New Appointment"), "the editor");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Pick a customer first."), "the customer needed");
        Ui.Click(Ui.Btn(w, "+ Add address"));
        await Ui.Wait(w, () => Ui.Shows(w, "Pick or add the customer first, then add a service address."), "the address needs a customer");
        var find = Ui.Find<TextBox>(w, t => t.Watermark as string == "Search customer — name, phone, city or zip");
        find.Text = "Zelda";
        await Ui.Wait(w, () => Ui.Shows(w, "No customers match."), "no hits");
        find.Text = "Emma";
        await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson    512-555-0201"), "the customer's hit");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is TextBlock t && t.Text?.StartsWith("Emma Johnson    ") == true));
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Choose a service before saving."), "the service needed");
        Assert.Equal(14, server.Store.Rows("appointments").Count());
        Ui.Tap(w, w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("140.00", "abc", "The price is not a number.")]
    [InlineData("", "2026-13-45", "The date is missing or is not a date (yyyy-MM-dd).")]
    public async Task EditorSaveShowsTheServersRefusalAndKeepsTheVisit(string shown, string typed, string message)
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "12 Oak Ave"), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Ui.Wait(w, () => Ui.Shows(w, "Edit Appointment"), "the editor");
        // An empty shown text stands for the visit's date box.
        Ui.Find<TextBox>(w, t => t.Text == (shown.Length > 0 ? shown : DateTime.Today.ToString("yyyy-MM-dd"))).Text = typed;
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, message), "the refusal");
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string?)server.Store.Find("appointments", 1)!["date"]);
        Assert.Equal("140", server.Store.Find("appointments", 1)!["price"]!.ToString());
        Ui.Tap(w, w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // ---- The dashboard (job 1) ----

    static async Task CardMenu(MainWindow w, string card, string item)
    {
        await Ui.Wait(w, () => Ui.Shows(w, card), "the day card " + card);
        Ui.Click(Ui.Find<Button>(DayCard(w, card), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, item), "the card's menu");
        Ui.Click(Ui.Btn(w, item));
    }

    [AvaloniaFact]
    public async Task DayCardMenuBillsTheVisitAndOpensItsRefundRecurringAndActionMenus()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await CardMenu(w, "7 Elm St, Round Rock", "Complete & Bill");
        await Ui.Wait(w, () => Ui.HasBtn(w, "Continue"), "the bill step");
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => server.Store.Rows("invoices").Any(i => i["appointment_id"]?.ToString() == "3") && Status(server, 3) == "Completed", "the visit invoiced and completed");
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "Standard Clean"), "the invoice's line");
        Ui.Click(Ui.Rail(w, "Dashboard"));
        await CardMenu(w, "12 Oak Ave, Austin", "Issue Refund");
        await Ui.Wait(w, () => Ui.Shows(w, "Create or attach an invoice before issuing a refund."), "the refund's message");
        await CardMenu(w, "48 Pine Rd, Austin", "Edit recurring services");
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown · 4 upcoming"), "the series' visits");
        await CardMenu(w, "48 Pine Rd, Austin", "More actions");
        await Ui.Wait(w, () => Ui.Shows(w, "Assign staff") && Ui.Shows(w, "Mark the day done"), "the visit's action tiles");
        // The day's visits all completed from one tile (wo_day).
        Ui.Click(Ui.Find<Button>(w, b => b.IsEffectivelyVisible && Ui.Says(b, "Mark the day done")));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Mark done"), "the tile's confirm step");
        Ui.Click(Ui.Btn(w, "Mark done"));
        await Ui.Wait(w, () => new[] { 1, 2 }.All(id => Status(server, id) == "Completed"), "the day's visits completed");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardShowsKpisChartsWeatherAndNotesFromTheStore()
    {
        using var server = new StandIn();
        server.Store.Delete("payments", 4);
        server.Store.Insert("payments", new System.Text.Json.Nodes.JsonObject { ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["amount"] = 95, ["client_id"] = 1 });
        var last = DateTime.Today.AddMonths(-1);
        server.Store.Find("appointments", 13)!["date"] = new DateTime(last.Year, last.Month, 1).ToString("yyyy-MM-dd");
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "THIS WEEK") && Ui.Shows(w, "$95"), "the week's takings");
        var bars = Ui.Find<HBarChart>(w, _ => true);
        Assert.Contains("Maria Lopez", bars.Labels);
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text == "TOP CLEANERS").Parent!, "‹"));
        await Ui.Wait(w, () => Ui.Shows(w, last.ToString("MMM yyyy")) && Ui.Find<HBarChart>(w, _ => true).Labels.Contains("Ana Silva"), "last month's cleaners");
        // The weather strip's week steps on to the next seven days (weather_range).
        var week = Ui.Find<HaloText>(w, h => h.Text.StartsWith(DateTime.Today.ToString("MMM d") + " – "));
        Ui.Click((Button)((StackPanel)week.Parent!).Children[2]);
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<HaloText>().Any(h => h.Text.StartsWith(DateTime.Today.AddDays(7).ToString("MMM d") + " – ")), "next week's weather");
        Ui.Press(Ui.Find<TextBlock>(w, t => t.Text == "Order more microfiber cloths").GetLogicalAncestors().OfType<Border>().First());
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "Order more microfiber cloths"), "the note's editor");
        var note = Ui.Find<TextBox>(w, t => t.Text == "Order more microfiber cloths");
        note.Text = "Order more mop heads";
        Ui.Click(Ui.Btn((StackPanel)note.Parent!, "Save"));
        await Ui.Wait(w, () => (string?)server.Store.Find("sticky_notes", 1)!["content"] == "Order more mop heads", "the note saved");
        // A chart opens its report.
        Ui.Press(Ui.Find<HBarChart>(w, _ => true));
        await Ui.Wait(w, () => Ui.Shows(w, "Staff workload"), "the cleaners chart's report");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // ---- The calendar's legend, print, quick calendar and week cache (job 2) ----

    [AvaloniaFact]
    public async Task QuickCalendarOpensTheWeekWithItsTeamLegendCachedNextWeekAndPrintSheet()
    {
        using var server = new StandIn();
        server.Store.Insert("staff", new System.Text.Json.Nodes.JsonObject { ["name"] = "Zoe Park", ["color"] = "#0EA5E9", ["active"] = true });
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Open quick calendar"));
        // Two weeks on, the every-two-weeks visit of Liam Brown is the day's one job.
        var day = DateTime.Today.AddDays(14);
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "1 job"), "the quick calendar");
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "1 job" && b.Content is StackPanel p && ((TextBlock)p.Children[0]).Text == day.Day.ToString()));
        await Ui.Wait(w, () => Ui.Shows(w, "Liam Brown") && !Ui.Shows(w, "Emma Johnson") && Ui.HasBtn(w, "Zoe Park"), "that week with every team member's chip");
        // The week after was cached behind this paint; a visit booked there since shows once it is revalidated.
        var settled = DateTime.UtcNow.AddMilliseconds(600);
        await Ui.Until(() => DateTime.UtcNow > settled, "the neighbouring weeks cached");
        server.Store.Find("appointments", 9)!["date"] = day.AddDays(8 - (int)day.DayOfWeek).ToString("yyyy-MM-dd");
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sophia Wilson"), "the revalidated week");
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Button>().Count(b => Ui.Says(b, "Print")) == 2, "the print sheet");
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Print")));
        await Ui.Wait(w, () => Ui.Shows(w, "WelriNex-appointments.doc"), "the printed file");
        Assert.Contains("Sophia Wilson", File.ReadAllText(Path.Combine(Path.GetTempPath(), "WelriNex-appointments.doc")));
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // ---------- jobs 4-11: the appointment's tile menu, bookings and weather ----------

    // The day card's MORE menu, then its "More actions": the appointment's tile menu.
    static async Task<MainWindow> Tiles(StandIn server, string address)
    {
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, address), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, address), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "More actions"), "the card's menu");
        Ui.Click(Ui.Btn(w, "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Move"), "the tile menu");
        return w;
    }

    // After the move, Continue sends the notices; Don't notify closes the card, sending nothing.
    [AvaloniaTheory]
    [InlineData("Continue")]
    [InlineData("Don't notify")]
    public async Task MoveAVisitConfirmsAndNotifiesTheCustomer(string choice)
    {
        using var server = new StandIn();
        var w = await Tiles(server, "12 Oak Ave");
        Ui.Click(Ui.Btn(w, "Move"));
        await Ui.Wait(w, () => Ui.Shows(w, "Adjust appointment"), "the move form");
        var form = Ui.Find<TextBlock>(w, t => t.Text == "Adjust appointment").GetLogicalAncestors().OfType<StackPanel>().First();
        Ui.Click(Ui.Btn(form, "›"));
        Ui.Click(Ui.Btn(form, "15"));
        // The grid's footer names the picked day.
        var picked = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15).AddMonths(1);
        Assert.True(Ui.Shows(form, picked.ToString(picked.Year == DateTime.Today.Year ? "dddd, MMMM d" : "dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)));
        Ui.Click(Ui.Btn(form, "Continue"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Yes, update appointment"), "the confirm");
        Ui.Click(Ui.Btn(w, "Yes, update appointment"));
        await Ui.Wait(w, () => Ui.Shows(w, "Notify about this change?"), "the notify offer");
        Assert.Equal(picked.ToString("yyyy-MM-dd"), (string?)server.Store.Find("appointments", 1)!["date"]);
        // A press that throws is caught by the dispatcher (the app writes it to its crash file): this one may not.
        Exception? thrown = null;
        DispatcherUnhandledExceptionEventHandler seen = (_, e) => thrown ??= e.Exception;
        Dispatcher.UIThread.UnhandledException += seen;
        try { Ui.Tap(w, Ui.Btn(w, choice)); } finally { Dispatcher.UIThread.UnhandledException -= seen; }
        Assert.Null(thrown);
        if (choice == "Continue")
        {
            await Ui.Wait(w, () => Ui.Shows(w, "Customer email sent to emma@example.test."), "the notices sent");
            Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        }
        Assert.Equal(choice == "Continue", server.Store.Rows("mail").Any(m => (string?)m["to"] == "maria@sparkle.test" && (string?)m["subject"] == "A job has moved"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AssignStaffSavesTheCheckedTeam()
    {
        using var server = new StandIn();
        var w = await Tiles(server, "12 Oak Ave");
        Ui.Click(Ui.Btn(w, "Assign staff"));
        await Ui.Wait(w, () => Ui.Shows(w, "1 of 3 assigned"), "the staff picker");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Maria Lopez").IsChecked = false;
        Ui.Find<CheckBox>(w, c => c.Content as string == "Ana Silva").IsChecked = true;
        Ui.Find<CheckBox>(w, c => c.Content as string == "James Carter").IsChecked = true;
        Ui.Click(Ui.Btn(w, "Apply"));
        await Ui.Wait(w, () => Ui.Shows(w, "Assignment saved"), "the toast");
        Assert.Equal("[2,3]", server.Store.Find("appointments", 1)!["team"]!.ToJsonString());
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AssignStaffTellsASaveTheServerRefused()
    {
        using var server = new StandIn();
        var w = await Tiles(server, "12 Oak Ave");
        Ui.Click(Ui.Btn(w, "Assign staff"));
        await Ui.Wait(w, () => Ui.Shows(w, "1 of 3 assigned"), "the staff picker");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Ana Silva").IsChecked = true;
        // Another session deletes the visit while the picker is open.
        server.Store.Delete("appointments", 1);
        Exception? thrown = null;
        DispatcherUnhandledExceptionEventHandler seen = (_, e) => { thrown ??= e.Exception; e.Handled = true; };
        Dispatcher.UIThread.UnhandledException += seen;
        try
        {
            Ui.Click(Ui.Btn(w, "Apply"));
            await Ui.Wait(w, () => Ui.Shows(w, "That appointment is no longer on the book.") || thrown != null, "the refusal");
        }
        finally { Dispatcher.UIThread.UnhandledException -= seen; }
        Assert.Null(thrown);
        w.Close();
    }

    static string ShortDay(StandIn server, long id) =>
        DateTime.Parse((string)server.Store.Find("appointments", id)!["date"]!).ToString("ddd M/d", System.Globalization.CultureInfo.InvariantCulture);

    [AvaloniaFact]
    public async Task RecurringVisitsReTimeAndReAssignOneAndDeleteAnother()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "48 Pine Rd, Austin"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "48 Pine Rd"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Edit recurring services"), "the card's menu");
        Ui.Click(Ui.Btn(w, "Edit recurring services"));
        await Ui.Wait(w, () => Ui.Shows(w, "4 upcoming"), "the series");
        Ui.Click(Ui.Btn(w, ShortDay(server, 6)));
        await Ui.Wait(w, () => Ui.Shows(w, "New date and time"), "the picker");
        var picker = Ui.Find<TextBlock>(w, t => t.Text == "New date and time").GetLogicalAncestors().OfType<DockPanel>().First();
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(picker, t => t.Text == "End").GetLogicalAncestors().OfType<StackPanel>().First(), "6"));
        Ui.Click(Ui.Btn(picker, "Ana Silva"));
        Ui.Click(Ui.Btn(picker, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "4 upcoming · saved"), "the series saved");
        var six = server.Store.Find("appointments", 6)!;
        Assert.Equal(("[3]", "12:30", "18:00"), (six["team"]!.ToJsonString(), (string?)six["start"], (string?)six["end"]));
        var row = Ui.Find<TextBlock>(w, t => t.Text == ShortDay(server, 14)).GetLogicalAncestors().OfType<Border>().First(b => b.Child is Grid);
        Ui.Click(Ui.Btn(row, "×"));
        Ui.Click(Ui.Btn(row, "Delete"));
        await Ui.Wait(w, () => server.Store.Find("appointments", 14) == null, "the visit deleted");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CancellingAVisitOffersToCancelTheCustomersOtherVisits()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "48 Pine Rd, Austin"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "48 Pine Rd"), b => ToolTip.GetTip(b) as string == "Change status"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "○  Cancel"), "the status menu");
        Ui.Click(Ui.Btn(w, "○  Cancel"));
        await Answer(w, "Yes, Cancel");
        await Answer(w, "Yes, show list");
        await Ui.Wait(w, () => Dialog(w, "Cancel selected") != null, "the list of other visits");
        var list = Dialog(w, "Cancel selected")!;
        // The first of the other visits (two weeks on) stays booked.
        Ui.Find<CheckBox>(list, _ => true).IsChecked = false;
        Ui.Click(Ui.Btn(list, "Cancel selected"));
        await Ui.Wait(w, () => Ui.Shows(w, "Cancelled 2 visit(s)."), "the toast");
        Assert.Equal(["Cancelled", "Active", "Cancelled", "Cancelled"], new long[] { 2, 6, 7, 14 }.Select(i => Status(server, i)));
        w.Close();
    }

    // Reports → the catalog → "Recurring clients" → Liam Brown's schedule; its visit boxes (today's, 2, 4 and 6 weeks on).
    static async Task<List<CheckBox>> RecurSchedule(MainWindow w)
    {
        await Ui.Wait(w, () => Ui.Shows(w, "48 Pine Rd, Austin"), "the dashboard");
        Ui.Click(Ui.Rail(w, "Reports"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "daily-revenue"), "the reports desk");
        Ui.Click(Ui.Btn(w, "daily-revenue"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "‹ Back"), "the daily report");
        Ui.Click(Ui.Btn(w, "‹ Back"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Recurring clients"), "the report catalog");
        Ui.Click(Ui.Btn(w, "Recurring clients"));
        await Ui.Wait(w, () => Ui.Shows(w, "1 recurring client") && Ui.HasBtn(w, "Liam Brown"), "the recurring desk");
        Ui.Click(Ui.Btn(w, "Liam Brown"));
        await Ui.Wait(w, () => Ui.Shows(w, "4 upcoming"), "the schedule");
        return w.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.Content is StackPanel).ToList();
    }

    [AvaloniaFact]
    public async Task RecurringClientsReportCancelsTheCheckedVisitsTogether()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        foreach (var box in (await RecurSchedule(w)).Skip(1).Take(2)) box.IsChecked = true;
        Ui.Click(Ui.Btn(w, "Cancel selected"));
        await Ui.Answer(w, "Cancel selected");
        await Ui.Wait(w, () => Ui.Shows(w, "Cancelled 2 visits."), "the toast");
        Assert.Equal(["Active", "Cancelled", "Cancelled", "Active"], new long[] { 2, 6, 7, 14 }.Select(i => Status(server, i)));
        w.Close();
    }

    // The bulk edit's own checks, and the stand-in's refusal of a time the form lets through; the visit stays as it was.
    [AvaloniaTheory]
    [InlineData("", "", "", "", "Enter a day shift, a time, or a price.")]
    [InlineData("0", "", "", "", "Day shift is a whole number from -120 to 120")]
    [InlineData("", "9:00", "", "", "Enter both a start and an end")]
    [InlineData("", "", "", "abc", "Price has to be a number")]
    [InlineData("", "25:00", "26:00", "", "The start time is not a time: 25:00")]
    public async Task RecurringBulkEditShowsWhatIsWrongAndChangesNothing(string days, string start, string end, string price, string message)
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        (await RecurSchedule(w))[1].IsChecked = true;
        var before = server.Store.Find("appointments", 6)!.ToJsonString();
        Ui.Click(Ui.Btn(w, "Edit selected"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Apply to 1 visit"), "the edit sheet");
        foreach (var (mark, text) in new[] { ("7", days), ("09:00", start), ("11:30", end), ("Leave blank to keep", price) })
            Ui.Find<TextBox>(w, t => t.Watermark as string == mark).Text = text;
        Ui.Click(Ui.Btn(w, "Apply to 1 visit"));
        await Ui.Wait(w, () => Ui.Shows(w, message), "the message");
        Assert.Equal(before, server.Store.Find("appointments", 6)!.ToJsonString());
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AppointmentPhotosOpenGoByEmailAndDelete()
    {
        using var server = new StandIn();
        // The file picker cannot be driven headless: the two photos are on the visit already.
        const string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
        foreach (var n in new[] { "kitchen.png", "bath.png" })
            server.Store.Insert("appt_media", new() { ["appointment_id"] = 1, ["media_type"] = "photo", ["filename"] = n, ["mime"] = "image/png", ["data_base64"] = png });
        var w = await Tiles(server, "12 Oak Ave");
        Ui.Click(Ui.Btn(w, "Photos and videos"));
        await Ui.Wait(w, () => Ui.Shows(w, "Photos · 2"), "the photos");
        var kitchen = Ui.Find<Border>(w, b => ToolTip.GetTip(b) as string == "kitchen.png  ·  click to enlarge");
        // The thumbnail shows the photo, and a press on its middle opens it.
        await Ui.Wait(w, () => kitchen.Child is Image, "the thumbnail");
        Ui.Tap(w, kitchen);
        await Ui.Wait(w, () => w.OwnedWindows.Any(d => d.Title == "kitchen.png"), "the photo");
        Ui.Click(Ui.Btn(w, "Send photos by email"));
        await Ui.Wait(w, () => Ui.Shows(w, "Photos emailed to emma@example.test"), "the photos sent");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["body"] == "Attached: kitchen.png, bath.png");
        Ui.Click(Ui.Btn((Grid)kitchen.Parent!, "×"));
        await Ui.Wait(w, () => Ui.Shows(w, "Photos · 1"), "the photo deleted");
        Assert.Equal("bath.png", (string?)server.Store.Rows("appt_media").Single()["filename"]);
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // The day card's editor, then its Tasks menu entry.
    static async Task<MainWindow> EditorTask(string address, string task)
    {
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, address), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, address), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Tasks ▾"), "the editor");
        Ui.Click(Ui.Btn(w, "Tasks ▾"));
        await Ui.Wait(w, () => Ui.HasBtn(w, task), "the tasks menu");
        Ui.Click(Ui.Btn(w, task));
        return w;
    }

    [AvaloniaFact]
    public async Task SendConfirmationByEmailAndText()
    {
        using var server = new StandIn();
        var w = await EditorTask("12 Oak Ave", "Send confirmation");
        await Ui.Wait(w, () => Ui.Shows(w, "Send appointment confirmation"), "the confirmation dialog");
        var switches = w.GetLogicalDescendants().OfType<ToggleSwitch>().ToList();
        switches.ForEach(s => s.IsChecked = false);
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Wait(w, () => Ui.Shows(w, "Turn on email, text, or both.") && !server.Store.Rows("mail").Any(m => (string?)m["to"] == "emma@example.test"), "the code's own warning");
        switches.ForEach(s => s.IsChecked = true);
        Ui.Click(Ui.Btn(w, "Send"));
        // The server's result line shows in the dialog before it closes.
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == "Email sent to emma@example.test. Text sent to 512-555-0201."), "both sent");
        Assert.Contains(server.Store.Rows("im_messages"), m => (string?)m["phone"] == "512-555-0201" && ((string?)m["body"])!.Contains("Standard Clean"));
        // The dialog closes by itself; the editor under it stays open.
        await Ui.Wait(w, () => !Ui.Shows(w, "Send appointment confirmation"), "the dialog gone");
        Assert.True(Ui.HasBtn(w, "Tasks ▾"));
        Ui.Tap(w, w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // From the day card's menu, or from the editor's Tasks menu.
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExportTheWorkOrderPdf(bool fromEditor)
    {
        using var server = new StandIn();
        string pdf = Path.Combine(Path.GetTempPath(), "WelriNexPdf", "work-order-3.pdf");
        Ui.Fresh(pdf);
        var w = fromEditor ? await EditorTask("7 Elm St", "Export W.O. PDF") : await Ui.Office();
        if (!fromEditor)
        {
            await Ui.Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
            Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
            await Ui.Wait(w, () => Ui.HasBtn(w, "Export W.O. PDF"), "the card's menu");
            Ui.Click(Ui.Btn(w, "Export W.O. PDF"));
        }
        // Opening it in the PDF viewer is the desktop's job; the file is saved first.
        await Ui.Wait(w, () => File.Exists(pdf), "the work order saved");
        string text = File.ReadAllText(pdf);
        Assert.StartsWith("%PDF", text);
        Assert.Contains("Customer: Noah Davis", text);
        Assert.Contains("Access: Gate code 4412", text);
        if (fromEditor) Ui.Tap(w, w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task MenuStepsShowWhatStoppedThem()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Export W.O. PDF"), "the card's menu");
        // Another session deletes the visit while its menu is open.
        server.Store.Delete("appointments", 3);
        Ui.Click(Ui.Btn(w, "Export W.O. PDF"));
        await Ui.Wait(w, () => Ui.Shows(w, "That appointment is no longer on the book."), "the card menu's refusal");
        Ui.Click(Ui.Rail(w, "Appointments"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "New appt"), "the calendar");
        Ui.Click(Ui.Btn(w, "New appt"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Tasks ▾"), "the editor");
        Ui.Click(Ui.Btn(w, "Tasks ▾"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Export W.O. PDF"), "the tasks menu");
        // The editor's message pops up by its Save button, in a popup of its own.
        Popup? note = null;
        Popup.IsOpenProperty.Changed.AddClassHandler<Popup>((p, _) => { if (p.IsOpen) note = p; });
        Ui.Click(Ui.Btn(w, "Export W.O. PDF"));
        await Ui.Wait(w, () => note is { IsOpen: true, Child: Border { Child: TextBlock { Text: "Save the appointment first." } } }, "the editor's message");
        // The editor's Cancel, the last of the two on screen.
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Cancel")));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A request on the bookings desk, picked by a press on its line.
    static async Task PickBooking(MainWindow w, string name)
    {
        Border? Line() => w.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text == name && t.IsEffectivelyVisible)?
            .GetLogicalAncestors().OfType<Border>().FirstOrDefault(b => b.Child is StackPanel { Orientation: Avalonia.Layout.Orientation.Horizontal });
        await Ui.PressUntil(w, Line, () => Ui.HasBtn(w, "Accept and add") && Ui.Shows(w, "REQUEST\n" + name), "the request's card");
    }

    [AvaloniaFact]
    public async Task BookingRequestsApproveOneAndDeclineAnotherWithAReason()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        // The rail's tooltip counts the pending requests.
        Ui.Click(Ui.Rail(w, "Bookings (2)"));
        await PickBooking(w, "Olivia Green");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Amount on approve").Text = "275";
        Ui.Click(Ui.Btn(w, "Accept and add"));
        await Ui.Wait(w, () => (string?)server.Store.Find("bookings", 3)!["status"] == "approved", "the request approved");
        var appt = server.Store.Find("appointments", (long)server.Store.Find("bookings", 3)!["appointment_id"]!)!;
        Assert.Equal(("Deep Clean", "13:00", 275.0), ((string?)appt["service"], (string?)appt["start"], (double?)appt["price"]));
        Assert.Contains(server.Store.Rows("clients"), c => (string?)c["name"] == "Olivia Green");
        // The desk reloads: the pending list no longer holds the decided request.
        await Ui.Wait(w, () => Ui.Shows(w, "1 pending") && !Ui.Shows(w, "Olivia Green"), "the list without the approved request");
        await PickBooking(w, "Emma Johnson");
        Ui.Find<TextBox>(w, t => t.Watermark as string == "Why this request is declined").Text = "We are fully booked that day.";
        Ui.Click(Ui.Btn(w, "Decline"));
        await Ui.Wait(w, () => (string?)server.Store.Find("bookings", 1)!["reason"] == "We are fully booked that day.", "the request declined");
        Assert.Equal("declined", (string?)server.Store.Find("bookings", 1)!["status"]);
        await Ui.Wait(w, () => Ui.Shows(w, "No open booking requests."), "the empty pending list");
        // The status pick lists the requests of that status; "rejected" holds the declined one.
        Ui.Find<ComboBox>(w, c => c.SelectedItem as string == "pending").SelectedItem = "rejected";
        await Ui.Wait(w, () => Ui.Shows(w, "1 rejected") && Ui.Shows(w, "Emma Johnson"), "the declined request");
        w.Close();
    }

    [AvaloniaFact]
    public async Task BookingRequestWantsAReasonToDeclineAndGoesToSalesAsALead()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Rail(w, "Bookings (2)"));
        await PickBooking(w, "Emma Johnson");
        Ui.Click(Ui.Btn(w, "Decline"));
        await Ui.Wait(w, () => Ui.Shows(w, "Enter a reason before declining."), "the reason asked for");
        Assert.Equal("pending", (string?)server.Store.Find("bookings", 1)!["status"]);
        Ui.Click(Ui.Btn(w, "Send to Sales"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sent to Sales, in the Contacted column."), "the request sent to Sales");
        Assert.Equal("sales", (string?)server.Store.Find("bookings", 1)!["status"]);
        Assert.Contains(server.Store.Rows("leads"), l => (string?)l["stage"] == "Contacted");
        Ui.Click(Ui.Rail(w, "Sales"));
        await Ui.Wait(w, () => Ui.Shows(w, "Emma Johnson"), "the lead on the pipeline");
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheBellsDeclineAsksForTheReason()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Notifications"));
        await Ui.Wait(w, () => Ui.Shows(w, "New online booking"), "the booking notice");
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text == "New online booking").GetLogicalAncestors().OfType<Grid>().First(), "Decline"));
        await Ui.Wait(w, () => Ui.Shows(w, "Decline booking"), "the decline card");
        var reason = Ui.Box(w, "Reason for declining");
        var decline = Ui.Btn((StackPanel)reason.Parent!, "Decline");
        Ui.Click(decline);
        await Ui.Wait(w, () => Ui.Shows(w, "Enter a reason."), "the reason asked for");
        reason.Text = "We are fully booked that day.";
        Ui.Click(decline);
        await Ui.Wait(w, () => (string?)server.Store.Find("bookings", 1)!["reason"] == "We are fully booked that day.", "the request declined");
        Assert.Equal(("declined", 1), ((string?)server.Store.Find("bookings", 1)!["status"], (int?)server.Store.Find("notifications", 1)!["is_read"]));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AVisitAtTheClientsSecondPropertyShowsThatAddress()
    {
        using var server = new StandIn();
        // Emma's visit today is booked at her Lake cabin.
        server.Store.Find("appointments", 1)!["property_id"] = 2;
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.Shows(w, "88 Shore Dr, Lago Vista"), "the visit's day card");
        Ui.Click(Ui.Find<Button>(DayCard(w, "88 Shore Dr"), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Tasks ▾"), "the editor");
        Assert.False(Ui.Shows(w, "12 Oak Ave"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task WeatherMonthlyForecastAndOneDaysHours()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.HasBtn(w, "Monthly forecast"), "the weather strip");
        Ui.Click(Ui.Btn(w, "Monthly forecast"));
        // Every day of the month has its high and low; a day's tip is its narrative.
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text?.Contains("°/") == true) >= DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), "the month's forecast");
        var day = Ui.Find<Border>(w, b => ToolTip.GetTip(b) is string tip && tip.Contains("% chance of rain") && b.Child is StackPanel s && s.Children[0] is TextBlock { Text: "15" });
        Ui.Press(day);
        string date = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15).ToString("dddd, MMM d");
        await Ui.Wait(w, () => Ui.Shows(w, date + "  ·  Austin, TX") && Ui.Shows(w, "9 AM"), "the day's hours");
        Assert.True(Ui.Shows(w, (string)ToolTip.GetTip(day)!));
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // The radar centres on the office ZIP, which may lie outside the mainland (Honolulu).
    [AvaloniaFact]
    public async Task RadarCentresOnAHawaiiOfficeZip()
    {
        using var server = new StandIn();
        server.Store.Company["zip"] = "96813";
        var client = server.Store.Find("clients", 1)!;
        client["zip"] = "96813"; client["city"] = "Honolulu"; client["lat"] = 21.3069; client["lng"] = -157.8583;
        var w = await Ui.Office();
        await Ui.PressUntil(w, () => w.GetLogicalDescendants().OfType<Border>().FirstOrDefault(b => ToolTip.GetTip(b) as string == "Open radar"),
            () => Ui.Shows(w, "Honolulu  96813   ·   "), "the radar centred on Honolulu");
        w.Close();
    }

    [AvaloniaFact]
    public async Task MonthlyForecastClosesOnAPressOnItsButton()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Wait(w, () => Ui.HasBtn(w, "Monthly forecast"), "the weather strip");
        Ui.Click(Ui.Btn(w, "Monthly forecast"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Next"), "the month card");
        // The card lies over the strip: a press on its button lands beside the card and closes it.
        Ui.Tap(w, Ui.Btn(w, "Monthly forecast"));
        await Ui.Wait(w, () => !Ui.HasBtn(w, "Next"), "the month card closed");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task MovingAVisitAnotherSessionDeletedShowsTheRefusalAndOffersNoNotice()
    {
        using var server = new StandIn();
        var w = await Tiles(server, "12 Oak Ave");
        Ui.Click(Ui.Btn(w, "Move"));
        await Ui.Wait(w, () => Ui.Shows(w, "Adjust appointment"), "the move form");
        server.Store.Delete("appointments", 1);
        Ui.Click(Ui.Btn(w, "Continue"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Yes, update appointment"), "the confirm");
        Ui.Click(Ui.Btn(w, "Yes, update appointment"));
        await Ui.Wait(w, () => Ui.Shows(w, "That appointment is no longer on the book."), "the refusal in the confirm");
        Assert.False(Ui.Shows(w, "Notify about this change?"));
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
        w.Close();
    }
}
