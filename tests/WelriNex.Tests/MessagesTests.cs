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

    static TextBox Box(ILogical root, string watermark) => Ui.Find<TextBox>(root, t => t.IsEffectivelyVisible && t.Watermark as string == watermark);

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

    [AvaloniaFact]
    public async Task MailHubReadsAMessageAndSendsOneFromATemplate()
    {
        using var server = new StandIn();
        var w = await Mail();
        Ui.Press(Row(w, "Gate code for Friday"));
        await Ui.Until(() => Ui.Shows(w, "Hi, the new gate code is 7781. See you Friday!"), "the message in the reader");
        Assert.Equal(1, (int?)server.Store.Find("mail", 1)!["is_read"]);

        Ui.Click(Ui.Btn(w, "Compose"));
        var templates = Ui.Find<ComboBox>(w, c => c.PlaceholderText == "Choose a template");
        await Ui.Until(() => templates.ItemCount == 2, "the templates");
        templates.SelectedIndex = 0;
        Box(w, "one@email.com, two@email.com").Text = "emma@example.test";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => server.Store.Rows("mail").Any(m => (string?)m["folder"] == "sent" && (string?)m["to"] == "emma@example.test"), "the sent message");
        await Ui.Until(() => Ui.Shows(w, "Thank you for choosing Sparkle"), "the sent folder");
        Assert.Contains(server.Store.Rows("mail"), m => (string?)m["subject"] == "Thank you for choosing Sparkle" && ((string?)m["body"])!.Contains("We hope everything sparkles"));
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
        Box(w, "one@email.com, two@email.com").Text = to;
        Box(w, "Subject").Text = "Hello";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => Ui.Shows(w, shown), shown);
        Assert.DoesNotContain(server.Store.Rows("mail"), m => (string?)m["folder"] == "sent");
        w.Close();
    }

    [AvaloniaFact]
    public async Task DeletedMailGoesToTrashAndEmptyingTrashRemovesIt()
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
        await Ui.Until(() => Ui.Shows(w, "Gate code for Friday"), "the trash folder");
        var empty = Ui.Btn(w, "Empty trash");
        Ui.Click(empty);
        Ui.Click(empty);
        await Ui.Until(() => w.OwnedWindows.Count > 0, "the confirm");
        Ui.Click(Ui.Btn(w.OwnedWindows[0], "OK"));
        await Ui.Until(() => Ui.Shows(w, "Trash emptied (2)"), "the emptied note");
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
        Box(w, "Text message…").Text = "We will be there at 10.";
        Ui.Click(Ui.Btn(w, "Send"));
        await Ui.Until(() => Ui.Shows(w, "We will be there at 10."), "the reply in the thread");
        Assert.Contains(server.Store.Rows("im_messages"), m => (string?)m["phone"] == "512-555-0201" && (string?)m["body"] == "We will be there at 10." && (string?)m["direction"] == "out");

        // A new text to a customer found by name.
        Ui.Click(Ui.Btn(w, "Send text"));
        var search = Box(w, "Customer name or phone");
        search.Text = "Sophia";
        search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.A });
        await Ui.Until(() => Ui.Shows(w, "Sophia Wilson   512-555-0204"), "the contact search");
        Ui.Click(Ui.Btn(w, "Sophia Wilson   512-555-0204"));
        Box(w, "Text message…").Text = "Your visit is confirmed.";
        Ui.Click(Ui.Btn(w, "Send text"));
        await Ui.Until(() => server.Store.Rows("im_messages").Any(m => (string?)m["phone"] == "512-555-0204"), "the new text");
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
        Box(w, "Customer name or phone").Text = to;
        Ui.Find<TextBox>(w, t => t.IsEffectivelyVisible && t.Watermark as string == "Text message…" && t.AcceptsReturn).Text = text;
        Ui.Click(Ui.Btn(w, "Send text"));
        await Ui.Until(() => Ui.Shows(w, shown), shown);
        Assert.Equal(3, server.Store.Rows("im_messages").Count());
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
        Assert.Equal(action == "Approve" ? "approved" : "pending", (string?)server.Store.Find("bookings", 1)!["status"]);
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
    public async Task ANewPinnedReminderIsSavedAndShowsUnderTheBell()
    {
        using var server = new StandIn();
        var w = await Ui.Office();
        await Ui.Until(() => w.GetLogicalDescendants().OfType<Button>().Any(b => ToolTip.GetTip(b) as string == "Click to add reminder"), "the reminder strip");
        Ui.Click(Tip(w, "Click to add reminder"));
        await Ui.Until(() => w.OwnedWindows.Count > 0, "the reminder editor");
        var editor = w.OwnedWindows[0];
        Ui.Find<TextBox>(editor, t => t.AcceptsReturn).Text = "Restock the vans";
        Ui.Find<CheckBox>(editor, c => c.Content as string == "Pin to the bell (is_nag)").IsChecked = true;
        Ui.Click(Ui.Btn(editor, "Save"));
        await Ui.Until(() => server.Store.Rows("sticky_notes").Any(n => (string?)n["content"] == "Restock the vans"), "the saved note");
        Assert.True((bool?)server.Store.Rows("sticky_notes").Last()["is_nag"]);
        Ui.Click(Tip(w, "Notifications"));
        await Ui.Until(() => Ui.Shows(w, "Restock the vans"), "the pinned note under the bell");
        w.Close();
    }
}
