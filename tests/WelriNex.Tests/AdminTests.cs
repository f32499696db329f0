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

    static TextBox Box(MainWindow w, string text) => Ui.Find<TextBox>(w, t => t.Text == text);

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
        await Ui.Until(() => Ui.Shows(w, "Company profile") && w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "Sparkle Home Cleaning"), "the company profile sheet");
        return w;
    }

    [AvaloniaFact]
    public async Task CompanyProfileSavesItsFields()
    {
        using var server = new StandIn();
        var w = await CompanySheet();
        Box(w, "512-555-0100").Text = "512-555-0199";
        Box(w, "Austin").Text = "Round Rock";
        Ui.Click(Ui.Button(w, "Save company"));
        await Ui.Until(() => (string?)server.Store.Company["city"] == "Round Rock", "the saved company");
        Assert.Equal("512-555-0199", (string?)server.Store.Company["phone"]);
        Assert.Equal("Sparkle Home Cleaning", (string?)server.Store.Company["name"]);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Sparkle Home Cleaning", "", "The company needs a name.")]
    [InlineData("office@sparkle.test", "office at sparkle", "office at sparkle is not an email address.")]
    public async Task CompanyProfileRefusesABadField(string was, string typed, string message)
    {
        using var server = new StandIn();
        var w = await CompanySheet();
        Box(w, was).Text = typed;
        Ui.Click(Ui.Button(w, "Save company"));
        await Ui.Until(() => Ui.Shows(w, message), "the refusal");
        Assert.Equal("Sparkle Home Cleaning", (string?)server.Store.Company["name"]);
        Assert.Equal("office@sparkle.test", (string?)server.Store.Company["email"]);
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
        Ui.Click(Ui.Button(w, "Save"));
        var values = server.Store.Rows("settings_pages").First(p => (string?)p["page"] == "cancel_policy")["values"]!;
        await Ui.Until(() => (string?)values["short"] == "Cancel 48 hours ahead.", "the saved policy");
        Assert.Equal("0", (string?)values["on_invoices"]);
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
        Ui.Click(Ui.Button(w, "Save"));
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
        w.Close();
    }
    // The help menu ("?" in the top bar) holds About, Changelog and Check for updates; the update
    // feed is the stand-in's, through the WELRINEX_UPDATE_FEED setting.
    static async Task<MainWindow> HelpMenu(StandIn server, string item)
    {
        if (item != "About") Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", server.Store.BaseUrl + "windows-version.json");
        var w = await Ui.Office();
        Ui.Click(Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == "Help"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == item), "the help menu");
        Ui.Click(Ui.Button(w, item));
        return w;
    }

    static string Staged => Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, "WelriNex.update.exe");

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
            w.Close();
        }
        finally { File.Delete(Staged); Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", null); }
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
            w.Close();
        }
        finally { File.Delete(Staged); Environment.SetEnvironmentVariable("WELRINEX_UPDATE_FEED", null); }
    }

    // A button by its label, whether the label is its content or a text block inside it.
    static Button Labeled(Avalonia.LogicalTree.ILogical root, string label) => Ui.Find<Button>(root, b =>
        b.Content as string == label || (b.Content is Control c && (c as TextBlock ?? c.GetLogicalDescendants().OfType<TextBlock>().FirstOrDefault())?.Text == label));

    // The system monitor (More -> System mon), then its Backup button's Quick or Full.
    static async Task<MainWindow> SystemMonitor(string mode)
    {
        var w = await Ui.Office();
        Ui.Click(Labeled(w, "More"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "System mon"), "the More menu");
        Ui.Click(Labeled(w, "System mon"));
        await Ui.Until(() => Ui.Shows(w, "Server Information") && Ui.Shows(w, Environment.MachineName), "the system monitor");
        if (File.Exists("/proc/loadavg"))
            await Ui.Until(() => Ui.Shows(w, " · " + Environment.ProcessorCount + " cores"), "the load figures");
        Ui.Click(Labeled(w, "Backup"));
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => b.Content as string == "Quick"), "the backup choices");
        Ui.Click(Ui.Button(w, mode));
        return w;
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
        w.Close();
    }

    [AvaloniaFact]
    public async Task StoppingABackupLeavesNoArchive()
    {
        using var server = new StandIn();
        var w = await SystemMonitor("Full");
        await Ui.Until(() => BackupWindow(w, "FULL BACKUP") != null, "the backup window");
        Ui.Click(Ui.Button(BackupWindow(w, "FULL BACKUP")!, "Stop"));
        await Ui.Until(() => BackupWindow(w, "Stopped. Partial files were deleted.") != null, "the stopped backup");
        var run = server.Store.Rows("backup_runs").Single();
        Assert.DoesNotContain(server.Store.Rows("backups"), b => (string?)b["name"] == (string?)run["zip"]);
        Assert.Equal(2, server.Store.Rows("backups").Count());
        foreach (var o in w.OwnedWindows.ToList()) o.Close();
        w.Close();
    }
}
