using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Xunit;

namespace WelriNex.Tests;

// Mail, texts, the notifications bell and the sticky reminders, each opened from the rail or the
// top bar as a person would.
[Collection("server")]
public class MessagesTests
{
    static Button Tip(MainWindow w, string tip) => Ui.Find<Button>(w, b => ToolTip.GetTip(b) as string == tip);

    static async Task<MainWindow> Mail()
    {
        var w = await Ui.Office();
        // The first dashboard draw marks its screen when it lands; a rail click before it is overtaken.
        await Ui.Until(() => Ui.Shows(w, "Your executive overview"), "the dashboard");
        Ui.Click(Ui.Rail(w, "Mail"));
        await Ui.Until(() => Ui.Shows(w, "Gate code for Friday") && Ui.Shows(w, "Receipt for last visit"), "the inbox");
        return w;
    }

    static Control Row(MainWindow w, string text) =>
        Ui.Find<TextBlock>(w, t => t.Text == text).GetLogicalAncestors().OfType<Border>().First();

    static Task Open(MainWindow w, string row, Func<bool> opened, string what) => Ui.PressUntil(w, () => Ui.Shows(w, row) ? Row(w, row) : null, opened, what);

    // A folder on the mail rail (its name, then the count pill beside it).
    static Button Folder(MainWindow w, string name) =>
        Ui.Find<TextBlock>(w, t => t.Text == name && t.Parent is Grid).GetLogicalAncestors().OfType<Button>().First();

    static string? FolderCount(MainWindow w, string name) =>
        ((Folder(w, name).Content as Grid)!.Children[2] as Border)!.Child is TextBlock t ? t.Text : null;

    [AvaloniaFact]
    public async Task MailHubReadsAMessageAndSendsOneFromATemplate()
    {
        using var server = new StandIn();
        var w = await Mail();
        await Open(w, "Gate code for Friday", () => Ui.Shows(w, "Hi, the new gate code is 7781. See you Friday!"), "the message in the reader");
        Assert.Equal(1, (int?)server.Store.Find("mail", 1)!["is_read"]);

        Ui.Click(Ui.Btn(w, "Compose"));
        var templates = Ui.Find<ComboBox>(w, c => c.PlaceholderText == "Choose a template");
        await Ui.Until(() => templates.ItemCount == 2, "the templates");
        templates.SelectedIndex = 0;
        Ui.Box(w, "one@email.com, two@email.com").Text = "emma@example.test";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["folder"] == "sent" && (string?)m["to"] == "emma@example.test"), "the sent message");
        await Ui.Until(() => Ui.Shows(w, "Thank you for choosing Sparkle"), "the sent folder");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["subject"] == "Thank you for choosing Sparkle" && ((string?)m["body"])!.Contains("We hope everything sparkles"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task MailRepliesListsAttachmentsMovesAMessageAndKeepsADraft()
    {
        using var server = new StandIn();
        var w = await Mail();
        await Open(w, "Gate code for Friday", () => Ui.HasBtn(w, "Reply"), "the reader");
        Ui.Click(Ui.Btn(w, "Reply"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.IsEffectivelyVisible && t.Text == "Re: Gate code for Friday"), "the reply");
        Assert.Equal("emma@example.test", Ui.Box(w, "one@email.com, two@email.com").Text);
        Ui.Click(Ui.Btn(w, "Signature"));
        await Ui.Wait(w, () => Ui.Shows(w, "No signature is saved yet. Use Edit signature."), "the signature note");
        Ui.Click(Ui.Btn(w, "Edit signature"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save signature"), "the signature editor");
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.MinHeight == 140).Text = "Olivia, Sparkle Home Cleaning";
        Ui.Click(Ui.Btn(w, "Save signature"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Signature") && !Ui.HasBtn(w, "Save signature"), "the reply again");
        Ui.Click(Ui.Btn(w, "Signature"));
        // The reopened reply reads the saved signature from the server before it adds it.
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text?.EndsWith("Olivia, Sparkle Home Cleaning") == true && t.MinHeight != 140), "the signature in the reply");
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["folder"] == "sent" && (string?)m["to"] == "emma@example.test" && (string?)m["subject"] == "Re: Gate code for Friday"), "the reply sent");
        Assert.EndsWith("Olivia, Sparkle Home Cleaning", (string?)server.Store.Rows("mail").Last(m => (string?)m["folder"] == "sent")["body"]);
        // A sent message lands in the Sent folder; the next folder is opened only after that.
        await Ui.Wait(w, () => Ui.Shows(w, "Re: Gate code for Friday"), "the sent folder");

        // Noah's archived message lists its attachment and moves to the inbox.
        Ui.Click(Ui.Btn(w, "Archive"));
        await Open(w, "Office cleaning contract", () => Ui.HasBtn(w, "contract.txt"), "the attachment");
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text == "Move to").Parent!, "Inbox"));
        await Ui.Until(() => (string?)server.Store.Find("mail", 3)!["folder"] == "inbox", "the message moved");

        Ui.Click(Ui.Btn(w, "Compose"));
        Ui.Box(w, "one@email.com, two@email.com").Text = "noah@example.test";
        Ui.Box(w, "Subject").Text = "Renewal terms";
        Ui.Click(Ui.Btn(w, "Save draft"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["folder"] == "drafts" && (string?)m["subject"] == "Renewal terms"), "the draft");
        await Ui.Wait(w, () => FolderCount(w, "Drafts") == "1", "the Drafts count");

        Ui.Click(Ui.Btn(w, "Inbox"));
        await Ui.Wait(w, () => Ui.Shows(w, "Office cleaning contract") && Ui.Shows(w, "Gate code for Friday"), "the inbox with the moved message");
        var search = Ui.Box(w, "Search mail…");
        search.Focus();
        search.Text = "contract";
        await Ui.Wait(w, () => Ui.Shows(w, "Office cleaning contract") && !Ui.Shows(w, "Gate code for Friday"), "the search");
        // The search runs once: the list is not drawn again by itself.
        search = Ui.Box(w, "Search mail…");
        await Task.Delay(1000);
        Assert.Same(search, Ui.Box(w, "Search mail…"));
        w.Close();
    }

    [AvaloniaFact]
    public async Task MailForwardsOpensAnAttachmentAndMakesAFolder()
    {
        using var server = new StandIn();
        var w = await Mail();
        await Open(w, "Gate code for Friday", () => Ui.HasBtn(w, "Forward"), "the reader");
        Ui.Click(Ui.Btn(w, "Forward"));
        Ui.Box(w, "one@email.com, two@email.com").Text = "liam@example.test";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["folder"] == "sent" && (string?)m["subject"] == "Fwd: Gate code for Friday" && ((string?)m["body"])!.Contains("7781")), "the forward");

        // The attachment is written to the temp folder, then handed to the system (none here).
        var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelriNexPdf", "contract.txt");
        Ui.Fresh(file);
        await Ui.Wait(w, () => Ui.Shows(w, "Fwd: Gate code for Friday"), "the sent folder");
        Ui.Click(Ui.Btn(w, "Archive"));
        await Open(w, "Office cleaning contract", () => Ui.HasBtn(w, "contract.txt"), "the attachment");
        Ui.Click(Ui.Btn(w, "contract.txt"));
        await Ui.Until(() => System.IO.File.Exists(file), "the attachment file");
        Assert.StartsWith("Office cleaning contract", System.IO.File.ReadAllText(file));
        // Another folder opens with its own list and no message left open from Archive.
        Ui.Click(Folder(w, "Inbox"));
        await Ui.Wait(w, () => Ui.Shows(w, "Gate code for Friday") && !Ui.HasBtn(w, "contract.txt"), "the inbox, nothing open");

        Ui.Click(Ui.Btn(w, "New folder"));
        Ui.Box(w, "Folder name").Text = "Contracts";
        Ui.Click(Ui.Btn(w, "Create folder"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Contracts"), "the new folder");
        Assert.Equal("contracts", (string?)server.Store.Rows("mail_folders").Single()["slug"]);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "Failed. Add at least one recipient.")]
    [InlineData("emma", "Failed. Not an email address: emma")]
    public async Task SendingToNoOneOrANonAddressShowsTheRefusal(string to, string shown)
    {
        using var server = new StandIn();
        var w = await Mail();
        Ui.Click(Ui.Btn(w, "Compose"));
        Ui.Box(w, "one@email.com, two@email.com").Text = to;
        Ui.Box(w, "Subject").Text = "Hello";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => Ui.Shows(w, shown), shown);
        Assert.DoesNotContain(server.Store.Rows("mail"), m => (string?)m["folder"] == "sent");
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task DeletedMailGoesToTrashIsRestoredOrEmptied()
    {
        using var server = new StandIn();
        var w = await Mail();
        Ui.Click(Ui.Find<Button>(w, b => b.Content as string == "☐"));
        await Ui.Until(() => Ui.Shows(w, "2 selected"), "both picked");
        var del = Ui.Btn(w, "Delete");
        Ui.Click(del);
        Ui.Click(del);
        await Ui.Until(() => server.Store.Rows("mail").Count(m => (string?)m["folder"] == "trash") == 2, "both in trash");
        Assert.All(server.Store.Rows("mail").Where(m => (string?)m["folder"] == "trash"), m => Assert.Equal("inbox", (string?)m["was"]));

        Ui.Click(Ui.Btn(w, "Trash"));
        // The folder's rows are on screen once drawn, not when their text first shows.
        await Ui.Until(() => Ui.Shows(w, "Gate code for Friday") && Ui.Shows(w, "Receipt for last visit") && TopLevel.GetTopLevel(Row(w, "Receipt for last visit")) != null, "the trash folder");
        Ui.Press(Row(w, "Receipt for last visit"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Restore"), "the trashed message");
        Ui.Click(Ui.Btn(w, "Restore"));
        await Ui.Answer(w, "Yes");
        await Ui.Until(() => (string?)server.Store.Find("mail", 2)!["folder"] == "inbox", "the message restored");
        await Ui.Wait(w, () => !Ui.Shows(w, "Receipt for last visit"), "the trash without it");
        var empty = Ui.Btn(w, "Empty trash");
        Ui.Click(empty);
        Ui.Click(empty);
        await Ui.Until(() => w.OwnedWindows.Count > 0, "the confirm");
        Ui.Click(Ui.Btn(w.OwnedWindows[0], "OK"));
        await Ui.Until(() => Ui.Shows(w, "Trash emptied (1)"), "the emptied note");
        Assert.DoesNotContain(server.Store.Rows("mail"), m => (string?)m["folder"] == "trash");
        w.Close();
    }

    [AvaloniaFact]
    public async Task MessagesShowTheThreadAndSendAReplyAndANewText()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Tip(w, "Messages"));
        await Ui.Until(() => Ui.Shows(w, "Can you come at 10 instead of 9 on Friday?"), "Emma's thread");
        Ui.Box(w, "Text message…").Text = "We will be there at 10.";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => Ui.Shows(w, "We will be there at 10."), "the reply in the thread");
        Assert.Contains(server.Store.Rows("im_messages"), m => (string?)m["phone"] == "512-555-0201" && (string?)m["body"] == "We will be there at 10." && (string?)m["direction"] == "out");

        // A new text to a customer found by name.
        Ui.Click(Ui.Btn(w, "Send text"));
        var search = Ui.Box(w, "Customer name or phone");
        search.Text = "Sophia";
        search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.A });
        await Ui.Until(() => Ui.Shows(w, "Sophia Wilson   512-555-0204"), "the contact search");
        Ui.Click(Ui.Btn(w, "Sophia Wilson   512-555-0204"));
        Ui.Box(w, "Text message…").Text = "Your visit is confirmed.";
        Ui.Click(Ui.Btn(w, "Send text"));
        await Ui.Until(() => server.Store.Rows("im_messages").Any(m => (string?)m["phone"] == "512-555-0204"), "the new text");
        w.Close();
    }

    [AvaloniaFact]
    public async Task MessagesShowAPhotoTextATypedNumberAndDeleteThatThread()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Tip(w, "Messages"));
        Border Thread(string text) => Ui.Find<Border>(w, b => b.Tag is int && Ui.Shows(b, text));
        await Ui.Until(() => Ui.Shows(w, "Can you come at 10 instead of 9 on Friday?"), "Emma's thread");
        Ui.Press(Thread("Liam Brown"));
        await Ui.Wait(w, () => w.GetLogicalDescendants().OfType<Border>().Any(b => ToolTip.GetTip(b) as string == "Open photo" && (b.Child as Image)?.Source != null), "Liam's photo");

        Ui.Click(Ui.Btn(w, "Send text"));
        Ui.Box(w, "Customer name or phone").Text = "512-555-0299";
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Text message…" && t.AcceptsReturn).Text = "Your quote is ready.";
        Ui.Click(Ui.Btn(w, "Send text"));
        await Ui.Wait(w, () => Ui.Shows(w, "Text · 512-555-0299"), "the new thread");
        Ui.Click(Ui.Find<Button>(Thread("Text · 512-555-0299"), b => ToolTip.GetTip(b) as string == "Delete this conversation"));
        await Ui.Until(() => !server.Store.Rows("im_messages").Any(m => (string?)m["phone"] == "512-555-0299"), "the thread deleted");
        await Ui.Wait(w, () => !Ui.Shows(w, "Text · 512-555-0299") && Ui.Shows(w, "Text · 512-555-0202"), "the list without it");
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("", "Hi", "Choose a customer or type a phone number.")]
    [InlineData("512-555-0299", "", "Write a message.")]
    [InlineData("555 12", "Hi", "Not a phone number: 555 12")]
    public async Task ANewTextNeedsAMessageAndANumber(string to, string text, string shown)
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Tip(w, "Messages"));
        Ui.Click(Ui.Btn(w, "Send text"));
        Ui.Box(w, "Customer name or phone").Text = to;
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Text message…" && t.AcceptsReturn).Text = text;
        Ui.Click(Ui.Btn(w, "Send text"));
        await Ui.Until(() => Ui.Shows(w, shown), shown);
        Assert.Equal(3, server.Store.Rows("im_messages").Count());
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaTheory]
    [InlineData("Approve")]
    [InlineData("Mark read")]
    [InlineData("×")]
    public async Task TheBellActsOnABookingNotification(string action)
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Tip(w, "Notifications"));
        await Ui.Until(() => Ui.Shows(w, "New online booking"), "the booking notice");
        // The notice's own buttons, beside its title.
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text == "New online booking").GetLogicalAncestors().OfType<Grid>().First(), action));
        await Ui.Until(() => !Ui.Shows(w, "New online booking"), "the notice gone from the unread list");
        var note = server.Store.Find("notifications", 1);
        if (action == "×") Assert.Null(note);
        else Assert.Equal(1, (int?)note!["is_read"]);
        Assert.Equal(action switch { "Approve" => "approved", _ => "pending" }, (string?)server.Store.Find("bookings", 1)!["status"]);
        w.Close();
    }

    // The chime keeps the last 400 notice ids it has seen and lets the oldest go first, so a notice
    // just seen is never taken for new (and announced again) on the next fetch.
    [Fact]
    public void TheChimeForgetsTheOldestNoticesFirst()
    {
        var seen = (HashSet<string>)typeof(MvAudio).GetField("Seen", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        for (int n = 0; n < 500; n++)
        {
            MvAudio.Consider(new[] { System.Text.Json.JsonDocument.Parse($"{{\"id\":\"chime-{n}\",\"is_read\":1}}").RootElement });
            Assert.Contains($"chime-{n}", seen);
        }
    }

    [AvaloniaFact]
    public async Task TheBellBadgeCountsUnreadNoticesAndPinnedNotesUntilReadAndCleared()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        var bell = Tip(w, "Notifications");
        string Badge() => bell.GetLogicalDescendants().OfType<Border>().Last(b => b.Child is TextBlock) is var b && b.IsVisible ? ((TextBlock)b.Child!).Text! : "";
        // One unread notice and one pinned note.
        await Ui.Until(() => Badge() == "2", "the bell badge");
        Ui.Click(bell);
        await Ui.Wait(w, () => Ui.Shows(w, "New online booking"), "the notes");
        Ui.Click(Ui.Btn(w, "Mark all read"));
        await Ui.Wait(w, () => Badge() == "1", "the badge without the read notice");
        Ui.Click(Ui.Btn(w, "Clear reminders"));
        await Ui.Wait(w, () => Badge() == "", "the badge without the pin");
        w.Close();
    }

    [AvaloniaFact]
    public async Task TheQualityBoardListsTheRatingsAndDeletesOne()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Until(() => Ui.Shows(w, "Your executive overview"), "the dashboard");
        Ui.Click(Ui.Rail(w, "Quality"));
        await Ui.Until(() => Ui.Shows(w, "Spotless, thank you!") && Ui.Shows(w, "Missed the back porch."), "the ratings");
        Ui.Click(Ui.Btn(Row(w, "Missed the back porch."), "×"));
        await Ui.Until(() => !Ui.Shows(w, "Missed the back porch."), "the board without the deleted rating");
        Assert.Null(server.Store.Find("quality_ratings", 2));
        w.Close();
    }

    [AvaloniaFact]
    public async Task StickyNotesAreSavedPinnedDeletedAndUnpinnedUnderTheBell()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "Click to add reminder"), "the reminder strip");
        Ui.Click(Tip(w, "Click to add reminder"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Save"), "the note editor");
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Wait(w, () => Ui.Shows(w, "The note is empty."), "the empty-note refusal");
        Ui.Box(w, "Write your note here...").Text = "Restock the vans";
        Ui.Find<CheckBox>(w, c => c.Content is TextBlock { Text: "Pin to notifications" }).IsChecked = true;
        Ui.Click(Ui.Btn(w, "Save"));
        await Ui.Until(() => server.Store.Rows("sticky_notes").Any(n => (string?)n["content"] == "Restock the vans"), "the saved note");
        Assert.True((bool?)server.Store.Rows("sticky_notes").Last()["is_nag"]);
        Ui.Click(Tip(w, "Notifications"));
        await Ui.Wait(w, () => Ui.Shows(w, "Restock the vans") && Ui.Shows(w, "Order more microfiber cloths"), "both pinned notes under the bell");

        // A pinned note opens in the editor with its style, whose Delete removes it; Clear reminders
        // unpins the rest.
        server.Store.Find("sticky_notes", 1)!["is_bold"] = true;
        Ui.Press(Row(w, "Order more microfiber cloths"));
        await Ui.Wait(w, () => Ui.HasBtn(w, "Delete"), "the editor of a saved note");
        Assert.Equal(Avalonia.Media.FontWeight.Bold, Ui.Find<TextBox>(w, t => t.Text == "Order more microfiber cloths").FontWeight);
        Ui.Click(Ui.Btn(w, "Delete"));
        await Ui.Until(() => server.Store.Find("sticky_notes", 1) == null, "the deleted note");
        Ui.Click(Ui.Btn(w, "Clear reminders"));
        await Ui.Until(() => server.Store.Rows("sticky_notes").All(n => (bool?)n["is_nag"] == false), "the pins cleared");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    [AvaloniaFact]
    public async Task HelpDeskFindsAnArticleAnswersAndOpensATicketThatGetsAReply()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        Ui.Click(Ui.Rail(w, "Help"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sending email to customers") && Ui.Shows(w, "Texting a customer"), "the articles");
        Ui.Box(w, "Search articles").Text = "text";
        Ui.Click(Ui.Btn(w, "Search"));
        await Ui.Wait(w, () => !Ui.Shows(w, "Sending email to customers"), "the search");
        Ui.Click(Ui.Btn(w, "Texting a customer"));
        await Ui.Wait(w, () => Ui.Shows(w, "Open Messages from the top bar"), "the article");
        Ui.Box(w, "Ask in plain language").Text = "How do I send email?";
        Ui.Click(Ui.Btn(w, "Ask"));
        await Ui.Wait(w, () => Ui.Shows(w, "Sending email to customers: Compose"), "the answer");

        Ui.Click(Ui.Btn(w, "Create ticket"));
        await Ui.Wait(w, () => Ui.Shows(w, "A subject and a description can do it."), "the empty-ticket note");
        Ui.Box(w, "Short subject").Text = "Bell stays red";
        Ui.Box(w, "What happened, and what you already tried").Text = "It shows 1 after I read all.";
        Ui.Click(Ui.Btn(w, "Create ticket"));
        await Ui.Wait(w, () => Ui.Shows(w, "Ticket T-1001 is open."), "the new ticket");
        Ui.Click(Ui.Btn(w, "My tickets"));
        await Ui.Wait(w, () => w.OwnedWindows.Count == 1, "my tickets");
        Ui.Click(Ui.Btn(w.OwnedWindows[0], "T-1001  ·  Bell stays red\nopen"));
        await Ui.Wait(w, () => w.OwnedWindows.Count == 2, "the ticket's thread");
        var thread = w.OwnedWindows[1];
        Assert.True(Ui.Shows(thread, "It shows 1 after I read all."));
        Ui.Find<TextBox>(thread, t => t.Watermark as string == "Reply").Text = "It is fine after a restart.";
        Ui.Click(Ui.Btn(thread, "Reply"));
        await Ui.Wait(w, () => server.Store.Rows("help_messages").Count() == 2, "the reply");
        Assert.Equal("It is fine after a restart.", (string?)server.Store.Rows("help_messages").Last()["message"]);
        Ui.Click(Ui.Btn(w, "Close"));
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // A review list row: its line starts with the customer's name.
    static Grid RevRow(MainWindow w, string name) =>
        (Grid)Ui.Find<TextBlock>(w, t => t.IsEffectivelyVisible && t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().FirstOrDefault()?.Text == name).Parent!;

    // The review list (Extras, Reviews) with no queue left from before.
    static async Task<MainWindow> ReviewList()
    {
        // The app keeps the queue under the user's settings folder, which a fresh machine may not have yet.
        Ui.Fresh(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "WelriNex", "review-queue-sparkle.json"));
        var w = await Ui.Office();
        Ui.Click(Ui.Rail(w, "Extras"));
        await Ui.Until(() => Ui.HasBtn(w, "Reviews"), "the Extras menu");
        Ui.Click(Ui.Btn(w, "Reviews"));
        await Ui.Wait(w, () => Ui.Shows(w, "Yelp") && Ui.Shows(w, "(4)"), "the ready list");
        return w;
    }

    [AvaloniaFact]
    public async Task ReviewRequestsStepThroughTheQueueResumeAndMoveBackOrHide()
    {
        using var server = new StandIn();
        var w = await ReviewList();
        Ui.Click(Ui.Btn(w, "Send selected"));
        await Ui.Answer(w, "OK");
        foreach (var n in new[] { "Emma Johnson", "Liam Brown" }) Ui.Find<CheckBox>(RevRow(w, n), _ => true).IsChecked = true;
        Ui.Click(Ui.Btn(w, "Send selected"));
        await Ui.Wait(w, () => Ui.Shows(w, "Review request  —  Emma Johnson") && Ui.Shows(w, "Email 1 of 2 · 1 left after this"), "Emma's draft");
        Ui.Click(Ui.Btn(w, "Send & next"));
        await Ui.Wait(w, () => Ui.Shows(w, "Review request  —  Liam Brown"), "Liam's draft");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["to"] == "emma@example.test" && ((string?)m["body"])!.Contains("Google: https://g.page/sparkle/review"));

        // Closed half-way, the queue is offered again at Liam; an empty To is refused.
        Ui.Click(Ui.Btn(Ui.Find<TextBlock>(w, t => t.Text?.StartsWith("Review request  —  Liam") == true).GetLogicalAncestors().OfType<Grid>().First(), "✕"));
        Ui.Click(Ui.Btn(w, "Send selected"));
        await Ui.Answer(w, "Resume");
        await Ui.Wait(w, () => Ui.Shows(w, "Review request  —  Liam Brown"), "Liam's draft again");
        var to = Ui.Find<TextBox>(w, t => t.Text == "liam@example.test");
        to.Text = "";
        Ui.Click(Ui.Btn(w, "Send & next"));
        await Ui.Wait(w, () => Ui.Shows(w, "No email address to send to."), "the refusal");
        to.Text = "liam@example.test";
        // The button acts once per click; a second try is a new press, not within 400 ms.
        await Task.Delay(450);
        Ui.Press(Ui.Btn(w, "Send & next"));
        await Ui.Wait(w, () => Ui.Shows(w, "2 review emails sent successfully."), "the finished batch");
        Ui.Click(Ui.Btn(w, "OK"));

        Ui.Click(Ui.Btn(RevRow(w, "Emma Johnson"), "Back"));
        await Ui.Answer(w, "Move back");
        await Ui.Until(() => server.Store.Rows("review_requests").Count() == 1, "Emma moved back");
        await Ui.Wait(w, () => Ui.HasBtn(RevRow(w, "Noah Davis"), "Hide"), "the ready list again");
        Ui.Click(Ui.Btn(RevRow(w, "Noah Davis"), "Hide"));
        await Ui.Answer(w, "Hide");
        await Ui.Until(() => (bool?)server.Store.Find("clients", 3)!["review_hidden"] == true, "Noah hidden");
        await Ui.StillTakesClicks(w);
        w.Close();
    }

    // The review sheet's send through its own route (SendCurrentReview) opens the next customer's draft.
    [AvaloniaFact]
    public async Task AReviewSentThroughTheReviewRouteOpensTheNextDraft()
    {
        using var server = new StandIn();
        var w = await ReviewList();
        foreach (var n in new[] { "Emma Johnson", "Liam Brown" }) Ui.Find<CheckBox>(RevRow(w, n), _ => true).IsChecked = true;
        Ui.Click(Ui.Btn(w, "Send selected"));
        await Ui.Wait(w, () => Ui.Shows(w, "Review request  —  Emma Johnson"), "Emma's draft");
        var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        var q = typeof(MainWindow).GetField("_revQ", flags)!.GetValue(w);
        var send = (Task)typeof(MainWindow).GetMethod("SendCurrentReview", flags)!.Invoke(w, [q, new TextBox { Text = "emma@example.test" }, new TextBox { Text = "A quick favor?" },
            new TextBox { Text = "Hi Emma, a short review would mean a lot." }, new TextBlock(), new Border(), new TextBlock(), new TextBlock()])!;
        await Ui.Until(() => send.IsCompleted, "the send");
        await Ui.Wait(w, () => Ui.Shows(w, "Review request  —  Liam Brown") && w.GetLogicalDescendants().OfType<TextBox>().Any(t => t.Text == "liam@example.test"), "Liam's draft");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["to"] == "emma@example.test" && (string?)m["subject"] == "A quick favor?");
        w.Close();
    }
}
