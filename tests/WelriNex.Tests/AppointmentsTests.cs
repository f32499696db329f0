using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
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
        // Two weeks on only the every-two-weeks visit of Liam Brown is booked.
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Wait(w, () => !Ui.Shows(w, "Noah Davis"), "the next week");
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
        w.Close();
    }

    [AvaloniaFact]
    public async Task NewAppointmentWithoutACustomerShowsTheEditorsMessage()
    {
        using var server = new StandIn();
        var w = await Calendar();
        int before = server.Store.Rows("appointments").Count();
        Ui.Click(Ui.Btn(w, "New appt"));
        await Ui.Wait(w, () => Ui.Shows(w, "New Appointment"), "the editor");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Pick a customer first."), "the editor's message");
        Assert.Equal(before, server.Store.Rows("appointments").Count());
        w.Close();
    }
}
