using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    Button Btn(string label, string bg, Func<Task> work) => DeskBtn(label, bg, work);

    async Task OpenShown(JsonElement lead)
    {
        // Always edit the live lead.
        JsonElement full = lead;
        // Loads a fresh copy of the lead. If the call throws or returns no "lead" object, the row
        // that was passed in is edited as it is. Clone keeps the element usable after the response
        // document is gone.
        try { JsonElement d = await _api.Call("lead_get", new() { ["id"] = JsonFields.I(lead, "id") }); if (d.TryGetProperty("lead", out var l) && l.ValueKind == JsonValueKind.Object) full = l.Clone(); } catch { }
        int id = JsonFields.I(full, "id");
        // Falls back to the whole "name" when there is no separate first name.
        var first = new TextBox { Text = JsonFields.S(full, "first").Length > 0 ? JsonFields.S(full, "first") : JsonFields.S(full, "name"), Watermark = "First name", MinHeight = 32 };
        var last = new TextBox { Text = JsonFields.S(full, "last"), Watermark = "Last name", MinHeight = 32 };
        var phone = new TextBox { Text = JsonFields.S(full, "phone"), Watermark = "Phone", MinHeight = 32 };
        var email = new TextBox { Text = JsonFields.S(full, "email"), Watermark = "Email", MinHeight = 32 };
        var source = new TextBox { Text = JsonFields.S(full, "source"), Watermark = "Source", MinHeight = 32 };
        // Invariant culture, so 1250.5 shows as "1250.5" whatever the desktop locale is.
        var value = new TextBox { Text = JsonFields.D(full, "value").ToString(System.Globalization.CultureInfo.InvariantCulture), Watermark = "Estimated value", MinHeight = 32 };
        var address = new TextBox { Text = JsonFields.S(full, "address"), Watermark = "Address", MinHeight = 32 };
        var city = new TextBox { Text = JsonFields.S(full, "city"), Watermark = "City", MinHeight = 32 };
        var notes = new TextBox { Text = JsonFields.S(full, "notes"), Watermark = "Sales notes", AcceptsReturn = true, MinHeight = 80, TextWrapping = TextWrapping.Wrap };
        var stage = new ComboBox { ItemsSource = new[] { "New Inquiry", "Contacted", "Site Visit", "Quote Sent", "Won" }, SelectedItem = JsonFields.S(full, "stage"), MinHeight = 32 };
        var actions = new WrapPanel();
        // Save, convert, print and archive are the lead detail sheet's own (EstimateContext,
        // MainWindow.LeadSheetActions.cs): lead_update with every box, lead_convert, PrintLead, lead_archive.
        var ec = new EstimateContext { Owner = this, id = id, first = first, last = last, phone = phone, email = email, source = source,
            value = value, address = address, city = city, notes = notes, stage = stage, full = full };
        actions.Children.Add(Btn("Save", "#059669", ec.SaveLeadAsync));
        actions.Children.Add(Btn("Email", "#0369A1", async () => { await _api.Call("lead_email", new() { ["id"] = id }); }));
        actions.Children.Add(Btn("Call", "#1D4ED8", async () => { await _api.Call("lead_call", new() { ["id"] = id }); }));
        actions.Children.Add(Btn("+Clean", "#7C3AED", async () => MarkActivity(await _api.Call("lead_stamp", new() { ["id"] = id, ["kind"] = "cleaning" }))));
        actions.Children.Add(Btn("+Assess", "#B45309", async () => MarkActivity(await _api.Call("lead_stamp", new() { ["id"] = id, ["kind"] = "assessment" }))));
        actions.Children.Add(Btn("Convert to customer", "#047857", ec.ConvertLeadAsync));
        // Prints from `full` as it was loaded, so edits still in the boxes are not printed.
        actions.Children.Add(Btn("Print", "#334155", ec.PrintLeadAsync));
        actions.Children.Add(Btn("Archive", "#BE123C", ec.ArchiveLeadAsync));
        var panel = new StackPanel { Spacing = 6, Width = 560 };
        panel.Children.Add(new TextBlock { Text = JsonFields.S(full, "name"), FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock { Text = "Stage", FontSize = 11, FontWeight = FontWeight.Bold });
        panel.Children.Add(stage);
        panel.Children.Add(first); panel.Children.Add(last); panel.Children.Add(phone); panel.Children.Add(email);
        panel.Children.Add(source); panel.Children.Add(value); panel.Children.Add(address); panel.Children.Add(city); panel.Children.Add(notes);
        ShowSheet(new ScrollViewer { Content = panel, MaxHeight = 640 }, 620);
    }

    // Draws the screen that is showing again, so a change made in a sheet shows up there.
    Task RefreshCurrent() => OpenScreen(_screen);

    // What a lead stamp reports, in the foot strip.
    void MarkActivity(JsonElement r) =>
        Toast(JsonFields.S(r, "message").Length > 0 ? JsonFields.S(r, "message") : "Saved on the lead.");


}
/// <summary>Other expense refiling editor. Shows the lines filed under the generic
/// "Other expense" account and lets the owner pin each to a real category.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Lists the lines in the shown books period that are filed under Other expense, each with a
    /// category picker.
    /// </summary>
    async Task OpenOtherRefile()
    {
        var data = await _api.Call("books", new() { ["op"] = "other", ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
        var accounts = JsonFields.List(data, "accounts");
        var list = new StackPanel { Spacing = 6 };
        var lines = new List<(System.Text.Json.JsonElement line, ComboBox pick)>();
        foreach (var row in JsonFields.List(data, "rows"))
        {
            // Cloned because each line is kept in `lines` until Close saves it.
            var line = row.Clone();
            // The picker starts on the line's current account.
            var pick = BookCategory(accounts, JsonFields.I(line, "account_id"));
            lines.Add((line, pick));
            // Columns are date 90, description filling the rest, amount 90 and picker 180.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("90,*,90,180") };
            grid.Children.Add(new TextBlock { Text = Pretty(JsonFields.S(line, "date")), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
            var desc = new TextBlock { Text = JsonFields.S(line, "description"), TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Avalonia.Thickness(6, 0) };
            Grid.SetColumn(desc, 1);
            var amt = new TextBlock { Text = Money(JsonFields.D(line, "amount")), VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
            Grid.SetColumn(amt, 2);
            Grid.SetColumn(pick, 3);
            grid.Children.Add(desc); grid.Children.Add(amt); grid.Children.Add(pick);
            list.Children.Add(grid);
        }
        if (lines.Count == 0) list.Children.Add(new TextBlock { Text = "Nothing left in Other expense.", Foreground = BrushOf("#64748B") });
        var auto = DeskBtn("Categorize with Grok", "#047857", async () =>
        {
            var d = await _api.Call("books", new() { ["op"] = "autocat", ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
            Toast(JsonFields.B(d, "ok") ? "Lucrum refiled what it could" : (JsonFields.S(d, "message").Length > 0 ? JsonFields.S(d, "message") : "Lucrum had nothing new to file"));
            // The status line is overwritten only when it already shows text.
            if (!string.IsNullOrWhiteSpace(_booksFlash)) _booksFlash = JsonFields.S(d, "message");
            // Reopening rebuilds every row from the server, so refiled lines drop out. Only Close
            // sends the picks made on this card.
            await OpenOtherRefile();
        });
        // Saves the picks before hiding, then returns to the "more" sheet.
        var close = DeskGhost("Close", async () => { await PersistLineEdits(lines); ClosePop(); await OpenScreen("more"); });
        ShowCard("Refile these charges", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "OTHER EXPENSE", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") },
                new TextBlock { Text = "Refile these charges", FontSize = 18, FontWeight = FontWeight.Black },
                new TextBlock { Text = "These are filed under Other expense. Pick a real category on each line, or let Grok sort them. Closing saves your changes and updates the overview.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") },
                auto,
                close,
                new ScrollViewer { MaxHeight = 360, Content = list },
            },
        }, 720);
    }

    // Files each line whose picker now shows another account under that account.
    async Task PersistLineEdits(List<(System.Text.Json.JsonElement line, ComboBox pick)> lines)
    {
        foreach (var (line, pick) in lines)
        {
            int catId = pick.SelectedItem is ComboBoxItem ci && ci.Tag is int v ? v : 0;
            if (catId < 1 || catId == JsonFields.I(line, "account_id")) continue;
            string payee = JsonFields.S(line, "payee");
            await _api.Call("books_save", new() { ["op"] = "categorize", ["id"] = JsonFields.I(line, "id"), ["account_id"] = catId,
                ["payee"] = payee.Length > 0 ? payee : JsonFields.S(line, "description") });
        }
    }
}

public partial class MainWindow
{
    /// <summary>
    /// Drop-down preview of a screen. On the notifications screen it also lists pinned reminders
    /// and their actions.
    /// </summary>
    async Task OpenAlertMenu(string screen, Avalonia.Controls.Control target)
    {
        var data = await _api.Call("screen", new() { ["screen"] = screen });
        var rows = JsonFields.Rows(data);
        var cols = JsonFields.Strings(data, "columns");
        var list = new StackPanel { Spacing = 4, Width = 360 };
        list.Children.Add(new TextBlock { Text = JsonFields.S(data, "title"), FontSize = 14, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(6, 4, 6, 2) });
        if (screen == "notifications")
        {
            foreach (var note in _stickies)
            {
                // Only pinned (nag) notes are listed here.
                if (!JsonFields.B(note, "is_nag")) continue;
                // The preview is used when present, otherwise the full content.
                var text = StickyPlain(JsonFields.S(note, "preview").Length > 0 ? JsonFields.S(note, "preview") : JsonFields.S(note, "content"));
                var item = new Button { Classes = { "menu" }, Content = new TextBlock { Text = "Pinned  ·  " + text, TextWrapping = TextWrapping.Wrap, FontSize = 11, MaxWidth = 330 } };
                item.Click += async (_, _) => { ClosePop(); await ShowNightshiftNote(note); };
                list.Children.Add(item);
            }
            var clear = new Button { Classes = { "menu" }, Content = "Clear pinned reminders" };
            clear.Click += async (_, _) =>
            {
                // The kind string selects which reminders the server clears.
                var d = await _api.Call("clear_nightshift", new() { ["kind"] = "Nightshift reminder" });
                Toast(JsonFields.B(d, "ok") ? "Cleared" : JsonFields.S(d, "message"));
                await RefreshCurrent();
                ClosePop();
            };
            list.Children.Add(clear);
            var read = new Button { Classes = { "solid" }, Content = "Mark all read", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left, Margin = new Avalonia.Thickness(6, 0, 6, 4), FontSize = 11 };
            // The unread count is zeroed only when the server confirms. The menu re-renders and
            // closes either way.
            read.Click += async (_, _) => { var d = await _api.Call("nightshift_reminders_seen", new() { ["last_id"] = _nightLastId }); if (JsonFields.B(d, "ok")) _nightUnread = 0; _ = RefreshChrome(); ClosePop(); };
            list.Children.Add(read);
        }

        if (rows.Count == 0) { list.Children.Add(Empty("Nothing new.")); }
        // Shows at most 12 rows; "Open full list" leads to the "more" sheet.
        foreach (var row in rows.Take(12))
        {
            // Blank cells are skipped so separators never double up. For example, ["Invoice", "",
            // "Paid"] becomes "Invoice   ·   Paid".
            var text = string.Join("   ·   ", row.Where(s => s.Length > 0));
            var item = new Button { Classes = { "menu" }, Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11, MaxWidth = 330 } };
            // Any row opens the full screen it came from.
            item.Click += async (_, _) => { ClosePop(); await OpenScreen(screen); };
            list.Children.Add(item);
        }
        var more = new Button { Classes = { "menu" }, Content = "Open full list" };
        more.Click += async (_, _) => { ClosePop(); await OpenScreen("more"); };
        list.Children.Add(more);
        ShowMenu(target, new ScrollViewer { Content = list, MaxHeight = 420 }, PlacementMode.Bottom);
    }

    // Nightshift reminders: the newest one seen and how many are unread.
    int _nightLastId;
    int _nightUnread;

    // One pinned reminder in full.
    Task ShowNightshiftNote(System.Text.Json.JsonElement note)
    {
        ShowCard("Nightshift reminder", new TextBlock { Text = StickyPlain(JsonFields.S(note, "content")), TextWrapping = TextWrapping.Wrap, FontSize = 14 });
        return Task.CompletedTask;
    }
}
