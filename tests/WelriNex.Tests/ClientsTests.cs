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

    // A press on a control that takes presses rather than clicks (chips, letters, rows).
    static void Press(MainWindow w, Avalonia.Controls.Control c)
    {
        // Presses are hit-tested on the last drawn frame: draw the current one first.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Avalonia.Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w) ?? throw new Xunit.Sdk.XunitException("Not on screen.");
        w.MouseDown(p, Avalonia.Input.MouseButton.Left);
        w.MouseUp(p, Avalonia.Input.MouseButton.Left);
    }

    static Border Chip(MainWindow w, string text, int nth = 0) =>
        w.GetLogicalDescendants().OfType<Border>().Where(b => b.Child is TextBlock t && t.Text == text).ElementAt(nth);

    static void Type(MainWindow w, string watermark, string text) =>
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == watermark).Text = text;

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
        Press(w, Chip(w, "Former"));
        await Ui.Until(() => Ui.Shows(w, "of 1 ") && Ui.Shows(w, "Sophia Wilson"), "the Former filter");
        Press(w, Chip(w, "Former"));
        await Ui.Until(() => Ui.Shows(w, "of 4 "), "the filter off");

        // The A-Z bar searches by the letter.
        Press(w, Chip(w, "B"));
        await Ui.Until(() => Ui.Shows(w, "of 1 ") && Ui.Shows(w, "Liam Brown"), "the B letter");
        w.Close();
    }

    [AvaloniaFact]
    public async Task TasksMenuSetsTheTypeOfTheSelectedClients()
    {
        using var server = new StandIn();
        var w = await Board();
        // The select-all box, then the rows in the board's order (by name): Emma, Liam, Noah, Sophia.
        var picks = w.GetLogicalDescendants().OfType<CheckBox>().Where(c => c.IsEffectivelyVisible).ToList();
        picks[1].IsChecked = true;
        picks[3].IsChecked = true;
        Ui.Click(Btn(w, "Tasks"));
        Ui.Click(Btn(w, "Set selected to Lead"));
        await Ui.Until(() => Ui.Shows(w, "Changed 2 record(s) to Lead."), "the bulk change note");
        Assert.Equal(new[] { "Emma Johnson", "Noah Davis" }, server.Store.Rows("clients").Where(c => (string?)c["type"] == "Lead").Select(c => (string?)c["name"]).Order());
        w.Close();
    }

    [AvaloniaFact]
    public async Task RowMenuDeletesAClientAfterItsPreview()
    {
        using var server = new StandIn();
        var w = await Board();
        Ui.Click(w.GetLogicalDescendants().OfType<Button>().Where(b => ToolTip.GetTip(b) as string == "More").ElementAt(2));
        Ui.Click(Btn(w, "Delete customer…"));
        await Ui.Until(() => Ui.Shows(w, "will be archived"), "the delete preview");
        Ui.Click(Btn(w, "Continue"));
        Assert.False(Btn(w, "Continue").IsVisible && Ui.Find<Button>(w, b => b.Content is TextBlock t && t.Text == "Delete permanently").IsVisible);
        Type(w, "D", "D");
        Ui.Click(Btn(w, "Continue"));
        Ui.Click(Btn(w, "Delete permanently"));
        await Ui.Until(() => Ui.Shows(w, "Showing 1–3 of 3"), "the board without the deleted client");
        Assert.DoesNotContain(server.Store.Rows("clients"), c => (string?)c["name"] == "Noah Davis");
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
        var w = await Sheet("Emma Johnson");
        // Each tab shows what the stand-in keeps for Emma: an invoice, a visit, a work order, a gift card, her portal login.
        foreach (var (tab, text) in new[] { ("Invoices", "INV-1001"), ("Marketing", "Save marketing"), ("Appointments", "Standard Clean"),
            ("Work orders", "WO-1001"), ("Reviews", "Email request"), ("Pay/Cred/Gift", "GIFT-7Q2M"), ("Estimates", "No estimates yet"),
            ("Notify", "emma@example.test"), ("Portal", "Send welcome email"), ("Details", "Lake cabin") })
        {
            Ui.Click(Btn(SheetOf(w), tab));
            await Ui.Until(() => Ui.Shows(SheetOf(w), text), tab);
        }
        w.Close();
    }
}
