using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;

namespace WelriNex.Tests;

// Staff: the staff board from the rail (cards with availability, schedule, edit and remove), the
// staff editor, days off, the week schedule, the staff forms and the assigned schedule.
[Collection("server")]
public class StaffTests
{
    // A card's own button: the card's facts column holds the name and the button row.
    static Button CardBtn(MainWindow w, string person, string label) => Ui.Find<Button>(w, b =>
        b.Content is TextBlock t && t.Text == label && b.GetLogicalParent()?.GetLogicalParent() is StackPanel facts
        && facts.Children.OfType<TextBlock>().Any(x => x.Text == person));

    static void Type(MainWindow w, string watermark, string text) =>
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == watermark).Text = text;

    static JsonObject Person(WelriNexServer.Store s, string name) => s.Rows("staff").Single(r => (string?)r["name"] == name);

    static async Task<MainWindow> Board()
    {
        var w = await Ui.Office();
        // A click while the dashboard is still loading can be overtaken by it; a person clicks again.
        for (int i = 0; ; i++)
        {
            Ui.Click(Ui.Rail(w, "Staff"));
            try { await Ui.Until(() => Ui.Shows(w, "Staff / Service Providers") && Ui.Shows(w, "Maria Lopez"), "the staff board", 3000); return w; }
            catch (Xunit.Sdk.XunitException) when (i < 2) { }
        }
    }

    [AvaloniaFact]
    public async Task AddStaffThroughTheEditorPutsACardOnTheBoard()
    {
        using var server = new StandIn();
        var w = await Board();
        Assert.True(Ui.Shows(w, "James Carter") && Ui.Shows(w, "Ana Silva"));
        Ui.Click(Ui.Btn(w, "Add staff"));
        Type(w, "First name", "Rosa");
        Type(w, "Last name", "Diaz");
        Type(w, "Email", "rosa@sparkle.test");
        Type(w, "Pay rate", "18.50");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => Ui.Shows(w, "Rosa Diaz") && Ui.Shows(w, "rosa@sparkle.test"), "the new card");
        var rosa = Person(server.Store, "Rosa Diaz");
        Assert.Equal(18.5, (double)rosa["pay_rate"]!);
        Assert.True((bool)rosa["active"]!);

        // Edit another card: the form opens with that person and saves into their row.
        Ui.Click(CardBtn(w, "James Carter", "Edit"));
        Type(w, "Title", "Team lead");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => Ui.Shows(w, "Team lead"), "the edited card");
        Assert.Equal("Team lead", (string?)Person(server.Store, "James Carter")["title"]);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("First name", "", "Enter the first name.")]
    [InlineData("Pay rate", "lots", "The pay rate is not an amount: lots")]
    [InlineData("Hire date YYYY-MM-DD", "next week", "The hire date is not a date (YYYY-MM-DD).")]
    [InlineData("SSN — leave blank to keep the saved number", "12345", "The SSN needs 9 digits.")]
    public async Task EditorMistakesShowTheRefusalAndSaveNothing(string field, string text, string message)
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(CardBtn(w, "Maria Lopez", "Edit"));
        Type(w, field, text);
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => Ui.Shows(w, message), "the refusal");
        Assert.Equal("Maria Lopez", (string?)Person(server.Store, "Maria Lopez")["name"]);
        Assert.Null(Person(server.Store, "Maria Lopez")["hire_date"]);
        w.Close();
    }

    [AvaloniaFact]
    public async Task RemoveTakesTheCardOffTheBoard()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(CardBtn(w, "Ana Silva", "Remove"));
        await Ui.Until(() => Ui.Shows(w, "Remove Ana Silva from staff?"), "the remove confirm");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is string s && s == "Remove"));
        await Ui.Until(() => Ui.Shows(w, "Removed Ana Silva") && !Ui.Shows(w, "ana@sparkle.test"), "the board without Ana");
        Assert.True((bool)Person(server.Store, "Ana Silva")["archived"]!);
        w.Close();
    }

    [AvaloniaFact]
    public async Task AvailabilityMarksPickedDaysOffAndFreeAgain()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(CardBtn(w, "Maria Lopez", "Availability"));
        await Ui.Until(() => Ui.Shows(w, "Availability — Maria Lopez"), "the availability card");
        // Nothing picked: the code's own message, and no call.
        Ui.Click(Ui.Btn(w, "Mark off"));
        await Ui.Until(() => Ui.Shows(w, "Click the days first."), "the empty-pick message");
        string Label(int days) => DateTime.Today.AddDays(days).ToString("ddd d MMM");
        Ui.Click(Ui.Btn(w, Label(1)));
        Ui.Click(Ui.Btn(w, Label(2)));
        Ui.Find<ComboBox>(w, c => c.ItemCount == 4 && c.IsEffectivelyVisible).SelectedItem = "vacation";
        Ui.Click(Ui.Btn(w, "Mark off"));
        string Ymd(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        List<string> Off() => server.Store.Rows("staff_time_off").Where(o => (long)o["staff_id"]! == 1).Select(o => (string)o["date"]!).Order().ToList();
        await Ui.Until(() => Off().Count == 2, "two days off in the store");
        Assert.Equal(new[] { Ymd(1), Ymd(2) }, Off());
        Assert.All(server.Store.Rows("staff_time_off").Where(o => (long)o["staff_id"]! == 1), o => Assert.Equal("vacation", (string?)o["reason_type"]));

        // The card opens again with those days off; one of them is made available again.
        await Ui.Until(() => Ui.Shows(w, "Availability — Maria Lopez"), "the card again");
        Ui.Click(Ui.Btn(w, Label(2)));
        Ui.Click(Ui.Btn(w, "Mark available"));
        await Ui.Until(() => Off().Count == 1, "one day off left");
        Assert.Equal(new[] { Ymd(1) }, Off());
        w.Close();
    }

    [AvaloniaFact]
    public async Task ScheduleShowsThePersonsJobsAndDaysOffWeekByWeek()
    {
        using var server = new StandIn();
        var w = await Board();
        // James (id 2) has today's Deep Clean for Liam Brown and a vacation day in three days.
        Ui.Click(CardBtn(w, "James Carter", "Schedule"));
        await Ui.Until(() => Ui.Shows(w, "Deep Clean") && Ui.Shows(w, "Liam Brown"), "this week's job");
        Assert.True(Ui.Shows(w, "12:30 PM") && Ui.Shows(w, "vacation · Family trip"));
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Until(() => !Ui.Shows(w, "Liam Brown") && !Ui.Shows(w, "Loading the week…"), "next week");
        Ui.Click(Ui.Btn(w, "Today"));
        await Ui.Until(() => Ui.Shows(w, "Liam Brown"), "back to this week");
        w.Close();
    }

    [AvaloniaFact]
    public async Task StaffFormsListAndOpenAsWordAndPdf()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Forms"));
        await Ui.Until(() => Ui.Shows(w, "W-4 Employee Withholding") && Ui.Shows(w, "Direct Deposit Authorization"), "the forms list");
        var dir = Path.Combine(Path.GetTempPath(), "WelriNexPdf");
        var docx = Path.Combine(dir, "w-4-employee-withholding.docx");
        var pdf = Path.Combine(dir, "direct-deposit-authorization.pdf");
        Directory.CreateDirectory(dir);
        File.Delete(docx); File.Delete(pdf);
        Ui.Click(Ui.Find<Button>(w, b => b.Content is string s && s == "Word"));
        await Ui.Until(() => File.Exists(docx), "the Word file written");
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is string s && s == "PDF").Last());
        await Ui.Until(() => File.Exists(pdf), "the PDF written");
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(docx), 0, 2));
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        w.Close();
    }

    [AvaloniaFact]
    public async Task AssignedSchedulePickYourNameSeeYourDays()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string));
        Ui.Click(Ui.Btn(w, "Assigned Schedule"));
        await Ui.Until(() => Ui.Shows(w, "Tap your name.") && Ui.Shows(w, "Ana Silva") && Ui.Shows(w, "Maria Lopez"), "the roster");
        Type(w, "Search by name", "ana");
        await Ui.Until(() => !Ui.Shows(w, "Maria Lopez"), "the search");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is StackPanel p && p.Children.OfType<TextBlock>().Any(t => t.Text == "Ana Silva")));
        await Ui.Until(() => Ui.Shows(w, "Noah Davis") && Ui.Shows(w, "Liam Brown"), "Ana's jobs today");
        w.Close();
    }

    // ---------- payroll ----------

    static JsonObject Run(WelriNexServer.Store s) => s.Rows("payroll_runs").Single();
    static JsonObject Line(WelriNexServer.Store s, string name) => Run(s)["lines"]!.AsArray().OfType<JsonObject>().Single(l => (string?)l["name"] == name);

    // Today's jobs: Maria 9:00–11:30 hourly at $20, James 12:30–17:00 hourly at $18, Ana (1099,
    // 40%) on the $260 and the $140 job.
    static async Task<MainWindow> RunToday(StandIn server)
    {
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Payroll"));
        await Ui.Until(() => Ui.Shows(w, "No payroll yet."), "the payroll desk");
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        Type(w, "From", today);
        Type(w, "To", today);
        Ui.Click(Ui.Btn(w, "Run payroll"));
        await Ui.Until(() => Ui.Shows(w, "Refresh from schedule"), "the run sheet");
        return w;
    }

    [AvaloniaFact]
    public async Task PayrollRunFromTheScheduleApproveAndMarkPaid()
    {
        using var server = new StandIn();
        var w = await RunToday(server);
        Assert.Equal(50, (double)Line(server.Store, "Maria Lopez")["total"]!);
        Assert.Equal(81, (double)Line(server.Store, "James Carter")["total"]!);
        Assert.Equal(160, (double)Line(server.Store, "Ana Silva")["total"]!);
        Assert.True(Ui.Shows(w, "across 3 people"));
        Ui.Click(Ui.Btn(w, "Approve"));
        await Ui.Until(() => Ui.Shows(w, "Mark paid"), "the approved sheet");
        Assert.Equal("approved", (string?)Run(server.Store)["status"]);
        Ui.Click(Ui.Btn(w, "Mark paid"));
        await Ui.Until(() => (string?)Run(server.Store)["status"] == "paid", "the run paid");
        w.Close();
    }

    [AvaloniaFact]
    public async Task PayrollLinesEditRemoveAddAndReopen()
    {
        using var server = new StandIn();
        var w = await RunToday(server);
        // Maria's line (the first): a $25 bonus and $5 off.
        Type(w, "Bonus", "25");
        Type(w, "Deductions", "5");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => (double)Line(server.Store, "Maria Lopez")["total"]! == 70, "Maria's new total");
        // James's line goes, and he comes back through Add person (with no visits until a refresh).
        Ui.Click(Ui.Find<Button>(w, b => b.Content is string s && s == "Remove" && b.GetLogicalParent()?.GetLogicalParent() is StackPanel lc
            && lc.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith("James Carter") == true)));
        await Ui.Until(() => Run(server.Store)["lines"]!.AsArray().Count == 2, "James removed");
        ComboBox? Pick() => w.GetLogicalDescendants().OfType<ComboBox>().FirstOrDefault(c => c.PlaceholderText == "Add a person"
            && c.Items.OfType<ComboBoxItem>().Any(i => (string?)i.Content == "James Carter"));
        await Ui.Until(() => Pick() != null, "the sheet again, James to add");
        var pick = Pick()!;
        pick.SelectedItem = pick.Items.OfType<ComboBoxItem>().Single(i => (string?)i.Content == "James Carter");
        Ui.Click(Ui.Btn(w, "Add person"));
        await Ui.Until(() => Run(server.Store)["lines"]!.AsArray().Count == 3, "James added");
        Assert.Equal(0, (double)Line(server.Store, "James Carter")["total"]!);
        await Ui.Until(() => Ui.Shows(w, "Refresh from schedule"), "the sheet again");
        Ui.Click(Ui.Btn(w, "Refresh from schedule"));
        await Ui.Until(() => (double)Line(server.Store, "James Carter")["total"]! == 81, "James priced from the schedule");
        Assert.Equal(70, (double)Line(server.Store, "Maria Lopez")["total"]!);
        // Approved, then reopened as a draft, then the draft deleted.
        await Ui.Until(() => Ui.Shows(w, "Approve"), "the sheet again");
        Ui.Click(Ui.Btn(w, "Approve"));
        await Ui.Until(() => Ui.Shows(w, "Reopen"), "the approved sheet");
        Ui.Click(Ui.Btn(w, "Reopen"));
        await Ui.Until(() => (string?)Run(server.Store)["status"] == "draft" && Ui.Shows(w, "Delete draft"), "the draft again");
        Ui.Click(Ui.Btn(w, "Delete draft"));
        await Ui.Until(() => !server.Store.Rows("payroll_runs").Any(), "the draft deleted");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "2026-01-07", "Enter the first day of the pay period (YYYY-MM-DD).")]
    [InlineData("2026-01-07", "2026-01-01", "The pay period ends before it starts.")]
    [InlineData("2026-01-01", "2026-03-01", "A pay period is at most a month.")]
    public async Task PayrollRunRefusesABadPeriod(string from, string to, string message)
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(Ui.Btn(w, "Payroll"));
        await Ui.Until(() => Ui.Shows(w, "Run payroll"), "the payroll desk");
        Type(w, "From", from);
        Type(w, "To", to);
        Ui.Click(Ui.Btn(w, "Run payroll"));
        await Ui.Until(() => Ui.Shows(w, message), "the refusal");
        Assert.Empty(server.Store.Rows("payroll_runs"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task PayrollLineRefusesABadAmountAndPrintsThePdf()
    {
        using var server = new StandIn();
        var w = await RunToday(server);
        Type(w, "Bonus", "lots");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => Ui.Shows(w, "The bonus is not an amount: lots"), "the refusal");
        Assert.Equal(50, (double)Line(server.Store, "Maria Lopez")["total"]!);
        var pdf = Path.Combine(Path.GetTempPath(), "WelriNexPdf", $"payroll-{DateTime.Today:yyyy-MM-dd}.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(pdf)!);
        File.Delete(pdf);
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Until(() => File.Exists(pdf), "the payroll PDF");
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        w.Close();
    }

    // ---------- weekly budget ----------

    [AvaloniaFact]
    public async Task WeeklyBudgetSavesItselfFormatsAndKeepsEachWeek()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string));
        Ui.Click(Ui.Btn(w, "Weekly Budget"));
        await Ui.Until(() => Ui.Shows(w, "Weekly Budget") && Ui.Shows(w, "Week of "), "the budget page");
        TextBox? Shown() => w.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(t => t.Watermark as string == "Start typing. It saves itself.");
        TextBox Body() => Shown() ?? throw new Xunit.Sdk.XunitException("No budget page on screen.");
        Body().Text = "Supplies 120";
        Body().SelectionStart = 0; Body().SelectionEnd = 8;
        Ui.Click(Ui.Btn(w, "B"));
        Assert.Equal("**Supplies** 120", Body().Text);
        string monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd");
        string? Saved(string week) => (string?)server.Store.Rows("budget_docs").FirstOrDefault(d => (string?)d["week"] == week)?["html"];
        await Ui.Until(() => Saved(monday) == "**Supplies** 120" && Ui.Shows(w, "All changes saved"), "the autosave");

        // The next week is its own (empty) document; back again shows this week's text.
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Until(() => Shown()?.Text == "", "next week's page");
        Ui.Click(Ui.Btn(w, "This week"));
        await Ui.Until(() => Shown()?.Text == "**Supplies** 120", "this week's text again");
        w.Close();
    }

    // ---------- reports ----------

    [AvaloniaFact]
    public async Task ReportTilesShowTheDashboardChartsAndDailyRevenue()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        for (int i = 0; ; i++)
        {
            Ui.Click(Ui.Rail(w, "Reports"));
            try { await Ui.Until(() => Ui.Shows(w, "Jobs this month"), "the reports desk", 3000); break; }
            catch (Xunit.Sdk.XunitException) when (i < 2) { }
        }
        Ui.Click(Ui.Btn(w, "Top cleaners"));
        await Ui.Until(() => Ui.Shows(w, "Ana Silva    ") && Ui.Shows(w, "Maria Lopez    "), "the top cleaners card");
        Ui.Click(Ui.Btn(w, "Close"));
        Ui.Click(Ui.Btn(w, "daily-revenue"));
        await Ui.Until(() => Ui.Shows(w, "Daily revenue") && Ui.Shows(w, DateTime.Today.ToString("MMM dd")), "the daily revenue report");
        w.Close();
    }
}
