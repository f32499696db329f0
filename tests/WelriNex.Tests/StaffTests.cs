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
        Ui.Box(w, watermark).Text = text;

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
        await Ui.StillTakesClicks(w);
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
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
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
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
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
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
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
        Ui.Fresh(docx); Ui.Fresh(pdf);
        Ui.Click(Ui.Find<Button>(w, b => b.Content is string s && s == "Word"));
        await Ui.Until(() => File.Exists(docx), "the Word file written");
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Where(b => b.Content is string s && s == "PDF").Last());
        await Ui.Until(() => File.Exists(pdf), "the PDF written");
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(docx), 0, 2));
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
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
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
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
        // The desk behind the sheet already lists the run.
        Assert.False(Ui.Shows(w, "No payroll yet."));
        // The desk's status cell (the sheet's own header holds the status after the period).
        bool Listed(string status) => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == status && t.IsEffectivelyVisible);
        Ui.Click(Ui.Btn(w, "Approve"));
        await Ui.Until(() => Ui.Shows(w, "Mark paid") && Listed("approved"), "the approved sheet, the desk behind it too");
        Assert.Equal("approved", (string?)Run(server.Store)["status"]);
        Ui.Click(Ui.Btn(w, "Mark paid"));
        await Ui.Until(() => Ui.Shows(w, "   ·   paid") && Listed("paid"), "the paid sheet, the desk behind it too");
        Assert.Equal("paid", (string?)Run(server.Store)["status"]);
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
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
        await Ui.Until(() => Ui.Shows(w, "No payroll yet."), "the payroll desk without it");
        await Ui.StillTakesClicks(w);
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
        Ui.Fresh(pdf);
        Ui.Click(Ui.Btn(w, "Print"));
        await Ui.Until(() => File.Exists(pdf), "the payroll PDF");
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(pdf), 0, 4));
        Ui.Tap(w, Ui.Find<Button>(w, b => b.Classes.Contains("sheetx") && b.IsEffectivelyVisible));
        await Ui.StillTakesClicks(w);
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
        Body().Focus();
        Body().SelectionStart = 0; Body().SelectionEnd = 8;
        // A press on B would take the focus, and with it the page's selection, if B could hold it.
        Ui.Btn(w, "B").Focus();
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
        // A selection made right to left is wrapped the same.
        Body().Focus();
        Body().SelectionStart = 16; Body().SelectionEnd = 13;
        Ui.Click(Ui.Btn(w, "I"));
        Assert.Equal("**Supplies** *120*", Body().Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task WeeklyBudgetSavesUndoAndNotAWeekOnlyShown()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string));
        Ui.Click(Ui.Btn(w, "Weekly Budget"));
        await Ui.Until(() => Ui.Shows(w, "Week of "), "the budget page");
        TextBox? Shown() => w.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault(t => t.Watermark as string == "Start typing. It saves itself.");
        TextBox Body() => Shown() ?? throw new Xunit.Sdk.XunitException("No budget page on screen.");
        // Next week, shown past the 1.4 s save delay, stays unsaved.
        var first = Body();
        Ui.Click(Ui.Btn(w, "›"));
        await Ui.Until(() => Shown() is { } page && page != first, "next week's page");
        var past = DateTime.UtcNow.AddSeconds(2);
        await Ui.Until(() => DateTime.UtcNow > past, "two seconds on the page");
        Assert.Empty(server.Store.Rows("budget_docs"));
        // Undo puts the text back, and that is saved too.
        string? Saved() => (string?)server.Store.Rows("budget_docs").SingleOrDefault()?["html"];
        Body().Text = "Supplies 120";
        await Ui.Until(() => Saved() == "Supplies 120", "the autosave");
        Body().Text = "Supplies 150";
        await Ui.Until(() => Saved() == "Supplies 150", "the second autosave");
        Ui.Click(Ui.Btn(w, "Undo"));
        await Ui.Until(() => Saved() == "Supplies 120" && Ui.Shows(w, "All changes saved"), "the undone text saved");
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
        await Ui.Until(() => Ui.Shows(w, "Daily revenue") && Ui.Shows(w, DateTime.Today.ToString("MMM dd")) && Ui.Shows(w, DateTime.Today.AddDays(-29).ToString("MMM dd")), "the daily revenue report's 30 days");
        // The day bar steps a whole window back: the 30 days before it, no gap and no overlap.
        string Day(int back) => DateTime.Today.AddDays(-back).ToString("MMM dd");
        Ui.Click(Ui.Btn(w, "‹  Prior 30 days"));
        await Ui.Until(() => Ui.Shows(w, Day(30)) && Ui.Shows(w, Day(59)) && !Ui.Shows(w, Day(29)), "the prior 30 days");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DashboardChartOpensItsReportPageWithTheChartAndTheCatalog()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        // The jobs volume chart opens "Jobs completed" over 6 months, this month's row from the store.
        BarChart? bar = null;
        await Ui.Until(() => (bar = w.GetLogicalDescendants().OfType<BarChart>().FirstOrDefault(b => TopLevel.GetTopLevel(b) != null)) != null, "the jobs chart");
        Ui.Press(bar!);
        await Ui.Wait(w, () => Ui.Shows(w, "Jobs completed") && Ui.Shows(w, DateTime.Today.ToString("MMM yyyy")), "the jobs report");
        var month = DateTime.Today.ToString("yyyy-MM");
        var jobs = server.Store.Rows("appointments").Where(a => ((string)a["date"]!).StartsWith(month) && (string?)a["status"] != "Cancelled").ToList();
        var row = Ui.Find<Grid>(w, g => g.Children.OfType<TextBlock>().FirstOrDefault()?.Text == DateTime.Today.ToString("MMM yyyy"));
        Assert.Equal(new[] { jobs.Count(a => (string?)a["status"] == "Completed").ToString(), jobs.Count.ToString() }, row.Children.OfType<TextBlock>().Skip(1).Select(t => t.Text));
        var chart = Ui.Find<ReportChart>(w, _ => true);
        Assert.Equal(6, chart.Labels.Length);
        Assert.Equal(new[] { "Completed", "Booked" }, chart.Series.Select(s => s.Label));
        // Back to the catalog, then the staff workload report.
        Ui.Click(Ui.Btn(w, "‹ Back"));
        await Ui.Wait(w, () => Ui.Shows(w, "Staff workload"), "the report catalog");
        Ui.Click(Ui.Find<Button>(w, b => b.Content is StackPanel p && p.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Staff workload")));
        await Ui.Wait(w, () => Ui.Shows(w, "Person") && Ui.Shows(w, "Maria Lopez") && Ui.Shows(w, "James Carter"), "the workload report");
        w.Close();
    }

    // ---------- books ----------

    static void Pick(ComboBox box, string item) => box.SelectedItem = box.Items.OfType<ComboBoxItem>().Single(i => i.Content as string == item);

    // A register row: its title (payee or bank text, then the posting state), category, Split and Save.
    static Grid BookRow(MainWindow w, string title) => Ui.Find<Grid>(w, g => g.ColumnDefinitions.Count == 6 && g.IsEffectivelyVisible
        && g.Children.OfType<StackPanel>().Any(p => p.Children.OfType<TextBlock>().Any(t => t.Text?.StartsWith(title) == true)));

    static JsonObject Txn(StandIn server, long id) => server.Store.Find("books_txns", id)!;

    static async Task<MainWindow> Books()
    {
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string));
        Ui.Click(Ui.Find<Button>(w, b => b.Classes.Contains("menu") && Ui.Says(b, "Accounting")));
        await Ui.Wait(w, () => Ui.Shows(w, "NEEDS A CATEGORY") && Ui.Shows(w, "Where the money went"), "the books overview");
        return w;
    }

    // More → Accounting, then the Bank tab over the last 30 days (the tabs after it keep that range).
    static async Task<MainWindow> BankTab()
    {
        var w = await Books();
        await Last30Days(w);
        return w;
    }

    static async Task Last30Days(MainWindow w)
    {
        Ui.Click(Ui.Btn(w, "Bank"));
        await Ui.Wait(w, () => Ui.Shows(w, "BALANCE"), "the bank register");
        Type(w, "From", DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"));
        Ui.Click(Ui.Btn(w, "Show"));
        await Ui.Wait(w, () => Ui.Shows(w, "Showing 1–7 of 7"), "the register over 30 days");
    }

    [AvaloniaFact]
    public async Task BooksRegisterSavesARowWithItsTwinsAndQuickAdds()
    {
        using var server = new StandIn();
        var w = await BankTab();
        Assert.True(Ui.Shows(w, "$2,557.31") && Ui.Shows(w, "SHELL OIL 5521   needs category"));
        // Filing one Home Depot charge files the other one of that payee too.
        var row = BookRow(w, "HOME DEPOT #1234 AUSTIN   needs category");
        Pick(row.Children.OfType<ComboBox>().First(), "5000  Cleaning supplies");
        Ui.Click(row.Children.OfType<Button>().Single(b => b.Content as string == "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Saved. Also filed 1 matching charge the same way (HOME DEPOT #1234 AUSTIN)."), "the saved row");
        Assert.Equal(8, (long)Txn(server, 2)["account_id"]!);
        Assert.Equal(8, (long)Txn(server, 5)["account_id"]!);
        // Quick add: a charge under a category moves the balance.
        Type(w, "What was this?", "Window cleaner");
        Type(w, "-45.20", "-12.75");
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && Grid.GetColumn(c) == 3 && c.Parent is Grid g && g.Children.OfType<TextBox>().Any()), "5000  Cleaning supplies");
        Ui.Click(Ui.Btn(w, "Add"));
        await Ui.Wait(w, () => Ui.Shows(w, "Window cleaner   posted") && Ui.Shows(w, "$2,544.56"), "the added line");
        var added = server.Store.Rows("books_txns").Single(t => (string?)t["description"] == "Window cleaner");
        Assert.Equal((-12.75, 8L, "bank"), ((double)added["amount"]!, (long)added["account_id"]!, (string?)added["register"]));
        // Only the lines still to file; the payee rules (Grok) file the Shell one; the bank feed has nothing new.
        Ui.Click(Ui.Btn(w, "Uncategorized"));
        await Ui.Wait(w, () => Ui.Shows(w, "Showing 1–1 of 1") && Ui.Shows(w, "SHELL OIL 5521   needs category"), "the lines to file");
        Ui.Click(Ui.Btn(w, "Grok"));
        await Ui.Wait(w, () => Ui.Shows(w, "Filed 1 line(s) by the payee rules.") && Ui.Shows(w, "0 lines"), "the rules applied");
        Assert.Equal(11, (long)Txn(server, 3)["account_id"]!);
        Ui.Click(Ui.Btn(w, "Sync"));
        await Ui.Wait(w, () => Ui.Shows(w, "nothing new from the bank."), "the sync note");
        // The card register holds the card's lines.
        Ui.Click(Ui.Btn(w, "Credit Card"));
        await Ui.Wait(w, () => Ui.Shows(w, "STAPLES 0093   Card   needs category") && !Ui.Shows(w, "Window cleaner"), "the card register");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "-5", "Say what this was.")]
    [InlineData("Mop", "lots", "Enter an amount.")]
    [InlineData("Mop", "0", "Enter an amount.")]
    public async Task BooksQuickAddRefusesAMissingWhatOrAmount(string what, string amount, string message)
    {
        using var server = new StandIn();
        var w = await BankTab();
        Type(w, "What was this?", what);
        Type(w, "-45.20", amount);
        Ui.Click(Ui.Btn(w, "Add"));
        await Ui.Wait(w, () => Ui.Shows(w, message), "the refusal");
        Assert.Equal(8, server.Store.Rows("books_txns").Count());
        w.Close();
    }

    [AvaloniaFact]
    public async Task BooksQuickAddOnTheCardRegisterStaysOnTheCard()
    {
        using var server = new StandIn();
        var w = await BankTab();
        Ui.Click(Ui.Btn(w, "Credit Card"));
        await Ui.Wait(w, () => Ui.Shows(w, "STAPLES 0093   Card   needs category"), "the card register");
        Type(w, "What was this?", "Printer paper");
        Type(w, "-45.20", "-18.99");
        Ui.Click(Ui.Btn(w, "Add"));
        await Ui.Wait(w, () => Ui.Shows(w, "Printer paper   Card   needs category"), "the line on the card register");
        Assert.Equal("card", (string?)server.Store.Rows("books_txns").Single(t => (string?)t["description"] == "Printer paper")["register"]);
        w.Close();
    }

    // On a machine whose culture writes a decimal comma, "-12,75" is -12.75, not -1275.
    [AvaloniaFact]
    public async Task BooksQuickAddReadsADecimalCommaOnACommaMachine()
    {
        using var server = new StandIn();
        var w = await BankTab();
        Type(w, "What was this?", "Window cleaner");
        Type(w, "-45.20", "-12,75");
        Ui.InCulture(Ui.DecimalComma, () => Ui.Click(Ui.Btn(w, "Add")));
        await Ui.Until(() => server.Store.Rows("books_txns").Count() == 9, "the added line");
        Assert.Equal(-12.75, (double)server.Store.Rows("books_txns").Last()["amount"]!);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BooksSplitLedgerAccountsAndPayeeRules()
    {
        using var server = new StandIn();
        var w = await BankTab();
        // The $86.40 charge split $60 supplies and $26.40 other: each part posts on its own.
        Ui.Click(BookRow(w, "HOME DEPOT #1234 AUSTIN   needs category").Children.OfType<StackPanel>().SelectMany(p => p.Children.OfType<Button>()).Single());
        await Ui.Wait(w, () => Ui.Shows(w, "Split $86.40. The lines must add up to that amount."), "the split card");
        var lines = w.GetLogicalDescendants().OfType<StackPanel>().Where(p => p.Children.Count == 2 && p.Children[0] is ComboBox && p.Children[1] is TextBox).ToList();
        Pick((ComboBox)lines[0].Children[0], "5000  Cleaning supplies"); ((TextBox)lines[0].Children[1]).Text = "60";
        Pick((ComboBox)lines[1].Children[0], "6900  Other expense"); ((TextBox)lines[1].Children[1]).Text = "26.40";
        Ui.Click(Ui.Btn(w, "Save split"));
        await Ui.Wait(w, () => Txn(server, 2)["parts"] is JsonArray { Count: 2 } && Ui.Shows(w, "Split saved") && Ui.HasBtn(w, "General ledger"), "the split saved");
        // The ledger of 5000 shows the $60 debit and not the other part.
        Ui.Click(Ui.Btn(w, "General ledger"));
        await Ui.Wait(w, () => Ui.Shows(w, "Every posted debit and credit"), "the ledger");
        Pick(Ui.Find<ComboBox>(w, c => c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "All accounts")), "5000  Cleaning supplies");
        await Ui.Wait(w, () => Ui.Shows(w, "$60.00") && !Ui.Shows(w, "$26.40"), "the supplies ledger");
        // A new account joins the chart; a payee rule files the open Home Depot charge.
        Type(w, "6400", "6400");
        Type(w, "New account name", "Software");
        Ui.Click(Ui.Btn(w, "Add account"));
        await Ui.Wait(w, () => Ui.Shows(w, "6400 Software"), "the new account");
        Type(w, "description contains…", "HOME DEPOT");
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Pick a category")), "5000  Cleaning supplies");
        Ui.Click(Ui.Btn(w, "Save rule"));
        await Ui.Wait(w, () => Ui.Shows(w, "“HOME DEPOT”  →  5000 Cleaning supplies"), "the rule");
        Assert.Equal(8, (long)Txn(server, 5)["account_id"]!);
        // A code in use is refused with the server's reason.
        Type(w, "6400", "5000");
        Type(w, "New account name", "Supplies again");
        Ui.Click(Ui.Btn(w, "Add account"));
        await Ui.Wait(w, () => Ui.Shows(w, "Code 5000 is already Cleaning supplies."), "the refusal");
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BooksBillsVendorsAndPayroll()
    {
        using var server = new StandIn();
        var w = await BankTab();
        Ui.Click(Ui.Btn(w, "Bills"));
        await Ui.Wait(w, () => Ui.Shows(w, "Clean Supply Co") && Ui.Shows(w, "$210.00"), "the bills");
        Ui.Click(Ui.Btn(w, "Pay"));
        await Ui.Wait(w, () => Ui.Shows(w, "paid") && !Ui.HasBtn(w, "Pay"), "the bill paid");
        Assert.Contains(server.Store.Rows("books_txns"), t => (double)t["amount"]! == -210 && (long)t["account_id"]! == 2);
        Ui.Click(Ui.Btn(w, "Add vendor"));
        Ui.Click(Ui.Btn(w, "Save vendor"));
        await Ui.Wait(w, () => Ui.Shows(w, "Enter the vendor name."), "the nameless vendor refused");
        Type(w, "Vendor name", "Lone Star Fuel");
        Ui.Click(Ui.Btn(w, "Save vendor"));
        await Ui.Wait(w, () => server.Store.Rows("books_vendors").Count() == 2 && Ui.Shows(w, "Vendor saved.") && Ui.HasBtn(w, "Add bill"), "the vendor");
        Ui.Click(Ui.Btn(w, "Add bill"));
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Pick a vendor")), "Lone Star Fuel");
        Type(w, "0.00", "75.5");
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Pick a category")), "6100  Fuel and mileage");
        Ui.Click(Ui.Btn(w, "Save bill"));
        await Ui.Wait(w, () => Ui.Shows(w, "Lone Star Fuel") && Ui.Shows(w, "$75.50") && Ui.HasBtn(w, "Pay"), "the new bill");
        // Books payroll: a person, then a paycheck that pays the net from checking.
        Ui.Click(Ui.Btn(w, "Payroll"));
        await Ui.Wait(w, () => Ui.Shows(w, "Olivia Office   ·   salary   ·   $1,200.00"), "the books payroll");
        Ui.Click(Ui.Btn(w, "Add person"));
        Type(w, "Name", "Rosa Diaz");
        Type(w, "Rate", "18");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Rosa Diaz   ·   hourly   ·   $18.00"), "the new person");
        // A rate typed with the dollar sign of a culture that writes one is that rate, not zero.
        Ui.Click(Ui.Btn(w, "Add person"));
        Type(w, "Name", "Sam Lee");
        Type(w, "Rate", "$22.50");
        Ui.InCulture(n => n.CurrencySymbol = "$", () => Ui.Click(Ui.Btn(w, "Save")));
        await Ui.Wait(w, () => Ui.Shows(w, "Sam Lee   ·   hourly   ·   $22.50"), "the second person");
        Ui.Click(Ui.Btn(w, "Add pay run"));
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.Items.OfType<ComboBoxItem>().Any(i => i.Content as string == "Pick a person")), "Rosa Diaz");
        Ui.Click(Ui.Btn(w, "Record paycheck"));
        await Ui.Wait(w, () => Ui.Shows(w, "Enter the gross pay."), "the empty gross refused");
        Type(w, "Gross", "500");
        Type(w, "Withheld", "60");
        Type(w, "Net paid", "440");
        Ui.Click(Ui.Btn(w, "Record paycheck"));
        await Ui.Wait(w, () => Ui.Shows(w, "$440.00") && Ui.Shows(w, "Rosa Diaz"), "the pay run");
        Assert.Contains(server.Store.Rows("books_txns"), t => (double)t["amount"]! == -440 && (string?)t["payee"] == "Rosa Diaz");
        // The visit payroll screen has no tab of its own, so the tab row lights More over it.
        Ui.Click(Ui.Btn(w, "Open visit payroll"));
        await Ui.Wait(w, () => Ui.Shows(w, "No payroll yet."), "the visit payroll");
        Assert.Equal(Avalonia.Media.FontWeight.Bold, Ui.Find<Button>(w, b => b.Classes.Contains("tab") && b.Content is not string).FontWeight);
        w.Close();
    }

    [AvaloniaFact]
    public async Task BooksWizardRefileSetupAndAccountantPack()
    {
        using var server = new StandIn();
        var settings = server.Store.Rows("books_settings").Single();
        settings["bank"] = "";
        // No bank yet: the overview offers the setup, and typing by hand puts it away for good.
        var w = await Books();
        await Ui.Wait(w, () => Ui.Shows(w, "Connect the business bank"), "the bank setup card");
        Ui.Click(Ui.Btn(w, "I'll type transactions myself"));
        await Ui.Wait(w, () => (bool?)settings["wizard_skipped"] == true && Ui.Shows(w, "No bank connected yet"), "the wizard skipped");
        // The Other expense lines refiled from the overview's chart key.
        await Last30Days(w);
        Ui.Click(Ui.Btn(w, "Overview"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Other expense · click to refile"), "the overview again");
        Ui.Click(Ui.Find<Button>(w, b => b.IsEffectivelyVisible && Ui.Says(b, "Other expense · click to refile")));
        await Ui.Wait(w, () => Ui.Shows(w, "Refile these charges") && Ui.Shows(w, "AMAZON MKTPLACE"), "the refile card");
        Pick(Ui.Find<ComboBox>(w, c => c.IsEffectivelyVisible && c.SelectedItem is ComboBoxItem { Content: "6900  Other expense" }), "5000  Cleaning supplies");
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Last(b => Ui.Says(b, "Close")));
        await Ui.Wait(w, () => (long)Txn(server, 4)["account_id"]! == 8, "the line refiled");
        // Close goes on to the More sheet, the modules' tiles.
        await Ui.Wait(w, () => Ui.Shows(w, "Same modules as the More menu on the web."), "the More sheet");
        // Bank setup: the month is checked before anything is saved.
        w.Close();
        w = await Books();
        Ui.Click(Ui.Btn(w, "Bank setup"));
        await Ui.Wait(w, () => Ui.Shows(w, "The bank is not connected yet."), "the setup tab");
        Type(w, "Accountant name", "Pat Ledger");
        Type(w, "Accountant email", "pat@ledger.test");
        Type(w, "Bank name", "Hill Country Bank");
        Type(w, "Fiscal month 1–12", "13");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "Fiscal month has to be 1 to 12."), "the month refused");
        Assert.Equal("", (string?)settings["accountant_name"]);
        Type(w, "Fiscal month 1–12", "7");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "The bank link is on.") && Ui.Shows(w, "Hill Country Bank"), "the settings saved");
        Assert.Equal(("Pat Ledger", 7L), ((string?)settings["accountant_name"], (long)settings["fiscal_month"]!));
        // The accountant pack goes to the saved accountant from the Reports tab.
        Ui.Click(Ui.Find<Button>(w, b => !b.Classes.Contains("rail") && Ui.Says(b, "Reports")));
        await Ui.Wait(w, () => Ui.Shows(w, "Profit") && Ui.HasBtn(w, "Email the pack"), "the books reports");
        Ui.Click(Ui.Btn(w, "Email the pack"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sent to pat@ledger.test."), "the pack sent");
        Assert.Equal("pat@ledger.test", (string?)server.Store.Rows("books_emails").Single()["to"]);
        w.Close();
    }
}
