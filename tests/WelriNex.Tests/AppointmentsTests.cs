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
    static Button Rail(MainWindow w, string label) => Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == label && b.Classes.Contains("rail"));

    // A button by what it shows: plain text content, or a text block inside it.
    static Button Press(ILogical root, string text) =>
        Ui.Find<Button>(root, b => b.Content is string s ? s == text : b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    static bool Has(ILogical root, string text) =>
        root.GetLogicalDescendants().OfType<Button>().Any(b => b.Content is string s ? s == text : b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    // The dashboard day card that shows this text (its address line).
    static Border DayCard(MainWindow w, string text) =>
        Ui.Find<TextBlock>(w, t => t.Text?.Contains(text) == true).GetLogicalAncestors().OfType<Border>()
            .First(b => b.GetLogicalDescendants().OfType<Button>().Any(x => ToolTip.GetTip(x) as string == "Change status"));

    // A dialog window the office opened over itself, found by what it shows.
    static Window? Dialog(MainWindow w, string text) => w.OwnedWindows.FirstOrDefault(d => Ui.Shows(d, text) || Has(d, text));

    static async Task Answer(MainWindow w, string button)
    {
        await Wait(w, () => Dialog(w, button) != null, "the dialog with " + button);
        Ui.Click(Press(Dialog(w, button)!, button));
    }

    // Ui.Until, and on a time-out what the window shows, to tell why.
    static async Task Wait(MainWindow w, Func<bool> condition, string what, int ms = 15000)
    {
        try { await Ui.Until(condition, what, ms); }
        catch (Xunit.Sdk.XunitException e)
        {
            throw new Xunit.Sdk.XunitException(e.Message + " — on screen: " + string.Join(" | ", w.GetLogicalDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t)).Take(80)));
        }
    }

    static string Status(StandIn server, long id) => (string?)server.Store.Find("appointments", id)!["status"] ?? "";

    [AvaloniaFact]
    public async Task DashboardDayCardChangesTheStatusAfterTheConfirm()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin") && Ui.Shows(w, "48 Pine Rd, Austin"), "today's day cards");
        var card = DayCard(w, "12 Oak Ave");
        Ui.Click(Ui.Find<Button>(card, b => ToolTip.GetTip(b) as string == "Change status"));
        await Wait(w, () => Has(w, "○  Finished"), "the status menu");
        Ui.Click(Press(w, "○  Finished"));
        await Answer(w, "Yes, Finished");
        await Wait(w, () => Status(server, 1) == "Completed", "the status saved");
        await Wait(w, () => Ui.Shows(w, "Appointment is now Finished."), "the notice");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardMoreMenuFlagsTheVisitAsTurnover()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Wait(w, () => Has(w, "1-Day T/O"), "the card's menu");
        Ui.Click(Press(w, "1-Day T/O"));
        await Wait(w, () => server.Store.Find("appointments", 3)!["turnover"]?.ToString() == "true", "the flag saved");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardMoreMenuDeletesTheVisitAfterTheConfirm()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Wait(w, () => Ui.Shows(w, "7 Elm St, Round Rock"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "7 Elm St"), b => ToolTip.GetTip(b) as string == "More actions"));
        await Wait(w, () => Has(w, "Delete Appointment"), "the card's menu");
        Ui.Click(Press(w, "Delete Appointment"));
        await Answer(w, "OK");
        await Wait(w, () => server.Store.Find("appointments", 3) == null, "the visit deleted");
        await Wait(w, () => !Ui.Shows(w, "7 Elm St, Round Rock"), "the card gone");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardStepsToTomorrowHidesItsCancelledVisitAndComesBack()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        // The appointments card's own day step, beside its "Hide cancelled".
        var hide = Ui.Find<CheckBox>(w, c => c.Content as string == "Hide cancelled");
        Ui.Click(Press(hide.GetLogicalAncestors().OfType<Grid>().First(), "›"));
        await Wait(w, () => Ui.Shows(w, DateTime.Today.AddDays(1).ToString("dddd, MMMM d, yyyy")) && Ui.Shows(w, "301 Cedar Ln"), "tomorrow's cards");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Hide cancelled").IsChecked = true;
        await Wait(w, () => Ui.Shows(w, "No appointments this day."), "the cancelled visit hidden");
        Ui.Click(Press(w, "Today"));
        await Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today again");
        w.Close();
    }

    static async Task<MainWindow> Calendar()
    {
        var w = await Ui.Office();
        Ui.Click(Rail(w, "Appointments"));
        await Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Watermark as string == "Search appts") && Ui.Shows(w, "Emma Johnson") && Ui.Shows(w, "Noah Davis"), "the week view");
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
        Ui.Click(Press(w, "›"));
        await Wait(w, () => !Ui.Shows(w, "Noah Davis"), "the next week");
        Ui.Click(Press(w, "›"));
        await Wait(w, () => Ui.Shows(w, "Liam Brown") && !Ui.Shows(w, "Emma Johnson"), "the week after");
        Ui.Click(Press(w, "Today"));
        await Wait(w, () => Ui.Shows(w, "Emma Johnson") && Ui.Shows(w, "Noah Davis"), "this week again");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarMonthAndDayViews()
    {
        using var server = new StandIn();
        var w = await Calendar();
        Ui.Click(Press(w, "MONTH"));
        await Wait(w, () => Ui.Shows(w, DateTime.Today.ToString("MMMM yyyy")), "the month view");
        Ui.Click(Press(w, "DAY"));
        await Wait(w, () => !Ui.Shows(w, DateTime.Today.ToString("MMMM yyyy")) && Ui.Shows(w, "Emma Johnson"), "the day view");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarSearchListsTheHitsAndSaysWhenNoneMatch()
    {
        using var server = new StandIn();
        var w = await Calendar();
        var box = Ui.Find<TextBox>(w, t => t.Watermark as string == "Search appts");
        box.Text = "Round Rock";
        await Wait(w, () => w.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text?.EndsWith("    Noah Davis") == true) >= 2, "the hits");
        box.Text = "Nobody here";
        await Wait(w, () => Ui.Shows(w, "No appointments match \"Nobody here\"."), "the empty answer");
        w.Close();
    }

    [AvaloniaFact]
    public async Task CalendarHidesCancelledVisitsAndFiltersByProvider()
    {
        using var server = new StandIn();
        server.Store.Find("appointments", 9)!["date"] = DateTime.Today.ToString("yyyy-MM-dd");
        var w = await Calendar();
        await Wait(w, () => Ui.Shows(w, "Sophia Wilson"), "the cancelled visit");
        Ui.Find<CheckBox>(w, c => c.Content as string == "Hide Cancelled/Held").IsChecked = true;
        await Wait(w, () => !Ui.Shows(w, "Sophia Wilson") && Ui.Shows(w, "Emma Johnson"), "the cancelled visit hidden");
        Ui.Click(Press(w, "Maria Lopez"));
        await Wait(w, () => Ui.Shows(w, "Emma Johnson") && !Ui.Shows(w, "Liam Brown"), "Maria Lopez's visits only");
        Ui.Click(Press(w, "All"));
        await Wait(w, () => Ui.Shows(w, "Liam Brown"), "every provider again");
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
        await Wait(w, () => Ui.Shows(w, "Sophia Wilson"), "the live repaint", 25000);
        w.Close();
    }

    [AvaloniaFact]
    public async Task EditorFromTheDayCardSavesTheNewPrice()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Wait(w, () => Ui.Shows(w, "12 Oak Ave, Austin"), "today's day cards");
        Ui.Click(Ui.Find<Button>(DayCard(w, "12 Oak Ave"), b => ToolTip.GetTip(b) as string == "Edit appointment"));
        await Wait(w, () => Ui.Shows(w, "Edit Appointment"), "the editor");
        Ui.Find<TextBox>(w, t => t.Text == "140.00").Text = "175";
        Ui.Click(Press(w, "Save"));
        await Wait(w, () => (double?)server.Store.Find("appointments", 1)!["price"] == 175, "the price saved");
        Assert.Equal("Standard Clean", (string?)server.Store.Find("appointments", 1)!["service"]);
        w.Close();
    }

    [AvaloniaFact]
    public async Task NewAppointmentWithoutACustomerShowsTheEditorsMessage()
    {
        using var server = new StandIn();
        var w = await Calendar();
        int before = server.Store.Rows("appointments").Count();
        Ui.Click(Press(w, "New appt"));
        await Wait(w, () => Ui.Shows(w, "New Appointment"), "the editor");
        Ui.Click(Press(w, "Save"));
        await Wait(w, () => Ui.Shows(w, "Pick a customer first."), "the editor's message");
        Assert.Equal(before, server.Store.Rows("appointments").Count());
        w.Close();
    }
}
