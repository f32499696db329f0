/*
 * Paints the payroll, reports and setup tabs of the books screen from a server reply, and opens
 * the cards for adding income or an expense and for splitting a transaction. Each Paint method
 * fills the given StackPanel from a JsonElement read through JsonFields, and picks a card layout
 * or a grid-row layout by BooksPhone(). The exports call the "books" API with op "export" and the
 * shown range in _booksShownFrom and _booksShownTo, then write the reply to a file the user picks.
 * Saves go through "books_save", set _booksFlash and call Load, which repaints through
 * RenderBooks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Fills the payroll tab with a note on what the books payroll covers, three tool buttons, a
    /// line per employee and a row or card per pay run.
    /// </summary>
    void PaintPay(StackPanel page, JsonElement data)
    {
        page.Children.Add(new TextBlock { Text = "This records wages, what you withheld, and the net paid from checking. It does not file payroll tax. Your accountant or payroll service still remits those taxes. The liability account holds what you still owe. Visit pay, Saturday through Friday, stays on the Payroll screen.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") });
        var tools = new WrapPanel { Orientation = Orientation.Horizontal };
        tools.Children.Add(DeskGhost("Open visit payroll", () => OpenScreen("payroll")));
        var addWorker = DeskBtn("Add person", "#0F172A", () => AddEmployee());
        addWorker.Margin = new Thickness(6, 0, 0, 6);
        tools.Children.Add(addWorker);
        var addPay = DeskBtn("Add pay run", "#4C1D95", () => AddPayRun(data));
        addPay.Margin = new Thickness(6, 0, 0, 6);
        tools.Children.Add(addPay);
        page.Children.Add(tools);
        page.Children.Add(new TextBlock { Text = "People", FontWeight = FontWeight.Black, Margin = new Thickness(0, 4, 0, 0) });
        // An empty pay_type shows as "hourly". For example, a person named Ana with no pay_type
        // and a rate of 20 reads "Ana · hourly ·" followed by 20 as Money formats it.
        foreach (var person in JsonFields.List(data, "employees")) page.Children.Add(new TextBlock { Text = JsonFields.S(person, "name") + "   ·   " + (JsonFields.S(person, "pay_type").Length > 0 ? JsonFields.S(person, "pay_type") : "hourly") + "   ·   " + Money(JsonFields.D(person, "rate")), FontSize = 13, TextWrapping = TextWrapping.Wrap });
        // The employee list is read again only to decide on the empty note, which shows just when
        // it has no entries.
        if (JsonFields.List(data, "employees").Count == 0) page.Children.Add(new TextBlock { Text = "No one on the books payroll yet.", Foreground = BrushOf("#64748B") });
        page.Children.Add(new TextBlock { Text = "Pay runs", FontWeight = FontWeight.Black, Margin = new Thickness(0, 8, 0, 0) });
        // The header's column string matches the row grid below: 100 for the date, the rest for
        // the person, and 90 each for gross, withheld and net. Phone cards label their own values,
        // so they get no header.
        if (!BooksPhone()) page.Children.Add(BooksHead("100,*,90,90,90", "DATE", "PERSON", "GROSS", "WITHHELD", "NET"));
        foreach (var run in JsonFields.List(data, "payruns"))
        {
            // On a phone each run becomes a bordered card with date, name, a gross and withheld
            // line, and net. The continue skips the grid row.
            if (BooksPhone())
            {
                var card = new StackPanel { Spacing = 2 };
                card.Children.Add(new TextBlock { Text = Pretty(JsonFields.S(run, "date")), FontSize = 12, Foreground = BrushOf("#64748B") });
                card.Children.Add(new TextBlock { Text = JsonFields.S(run, "name"), FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = "Gross " + Money(JsonFields.D(run, "gross")) + "    Withheld " + Money(JsonFields.D(run, "withhold")), FontSize = 13, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = "Net " + Money(JsonFields.D(run, "net")), FontSize = 15, FontWeight = FontWeight.Black });
                page.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10), Child = card });
                continue;
            }
            // This must stay the same as the header's column string, or the cells drift out from
            // under their headings.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*,90,90,90") };
            BooksText(grid, Pretty(JsonFields.S(run, "date")), 0, false);
            BooksText(grid, JsonFields.S(run, "name"), 1, false);
            // Gross and net pass true as BooksText's last argument; the other cells pass false.
            BooksText(grid, Money(JsonFields.D(run, "gross")), 2, true);
            BooksText(grid, Money(JsonFields.D(run, "withhold")), 3, false);
            BooksText(grid, Money(JsonFields.D(run, "net")), 4, true);
            // A bottom-only border gives a divider line between run rows.
            page.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid });
        }
        if (JsonFields.List(data, "payruns").Count == 0) page.Children.Add(new TextBlock { Text = "No pay runs in the books yet.", Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 8) });
    }
    /// <summary>
    /// Fills the reports tab with the period totals, the export and email tools, income and expense
    /// category bars, an account table and a closing profit row.
    /// </summary>
    void PaintReports(StackPanel page, JsonElement data)
    {
        // The year of the range shown (set from this reply before the tab is painted).
        string? year = _booksShownFrom.Length >= 4 ? _booksShownFrom[..4] : null;
        // The totals come straight from the reply's income, expense and profit fields. Nothing is
        // summed here.
        page.Children.Add(new TextBlock { Text = "Income " + Money(JsonFields.D(data, "income")) + "    Expenses " + Money(JsonFields.D(data, "expense")) + "    Profit " + Money(JsonFields.D(data, "profit")), FontWeight = FontWeight.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        var tools = new WrapPanel { Orientation = Orientation.Horizontal };
        // The suggested file name uses the year from _booksShownFrom. When that string is shorter
        // than four characters, year is null and the name becomes "books-year.pdf".
        tools.Children.Add(DeskBtn("PDF for accountant", "#4C1D95", async () =>
        {
            string path = await SavePdfAsync("books-" + (year ?? "year") + ".pdf");
            // SavePdfAsync returns an empty path when the dialog was cancelled, so no toast shows
            // then.
            if (path.Length > 0) ToastHint("PDF saved to " + path, "Email it to their accountant");
        }));
        // The ".csv" extension is what makes SaveAsync ask the server for the csv format and write
        // its "csv" field.
        tools.Children.Add(DeskGhost("Spreadsheet", async () =>
        {
            string path = await SaveAsync("books-" + (year ?? "year") + ".csv", "Save spreadsheet");
            if (path.Length > 0) ToastHint("Spreadsheet saved to " + path, "The income statement, one line per account");
        }));
        // The ".iif" extension sends fmt "iif" to the server and writes the reply's "iif" field.
        tools.Children.Add(DeskGhost("QuickBooks IIF", async () =>
        {
            string path = await SaveAsync("books-" + (year ?? "year") + ".iif", "Save import file");
            if (path.Length > 0) ToastHint("QuickBooks file saved to " + path, "Hand this to their accountant or QuickBooks");
        }));
        page.Children.Add(tools);
        page.Children.Add(new TextBlock { Text = "QuickBooks Desktop: File → Utilities → Import → IIF. QuickBooks Online can take the spreadsheet. The PDF is the categorized expense list, profit and loss, and vendor totals.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C"), FontSize = 12 });
        // On a phone each field gets the full width and the send button its own full-width line.
        var name = new TextBox { Watermark = "Name", Text = JsonFields.S(data, "accountant_name") };
        name.MinHeight = BooksPhone() ? 40 : 32;
        // A NaN width leaves the box unsized, so the Stretch alignment below can widen it to the
        // page.
        name.Width = BooksPhone() ? double.NaN : 180;
        name.HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        var email = new TextBox { Watermark = "Accountant email", Text = JsonFields.S(data, "accountant_email") };
        email.MinHeight = BooksPhone() ? 40 : 32;
        email.Width = BooksPhone() ? double.NaN : 220;
        email.HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // On a phone the fields and the button go straight onto the page, one per line. Otherwise
        // they join the tools wrap panel after the export buttons.
        if (BooksPhone())
        {
            // The server emails the shown period to the accountant in the boxes above.
            var sendNow = DeskBtn("Email the pack", "#0F172A", () => BooksEmail(name.Text?.Trim() ?? "", email.Text?.Trim() ?? ""));
            // The send button's text is read only at click time, so any edits made to the boxes
            // are sent. A null Text becomes "".
            sendNow.HorizontalAlignment = HorizontalAlignment.Stretch;
            page.Children.Add(name);
            page.Children.Add(email);
            page.Children.Add(sendNow);
        }
        else
        {
            // On a wide layout the fields flow in the same wrap panel as the export buttons.
            tools.Children.Add(name);
            tools.Children.Add(email);
            tools.Children.Add(DeskBtn("Email the pack", "#0F172A", () => BooksEmail(name.Text?.Trim() ?? "", email.Text?.Trim() ?? "")));
        }
        page.Children.Add(new TextBlock { Text = "Income", FontWeight = FontWeight.Black, Margin = new Thickness(0, 4, 0, 0) });
        // Both bar charts get the same "lines" list; the second argument picks which kind is
        // drawn.
        page.Children.Add(CategoryBars(JsonFields.List(data, "lines"), "income"));
        page.Children.Add(new TextBlock { Text = "Expenses", FontWeight = FontWeight.Black, Margin = new Thickness(0, 6, 0, 0) });
        page.Children.Add(CategoryBars(JsonFields.List(data, "lines"), "expense"));
        var table = new StackPanel { Spacing = BooksPhone() ? 8 : 0, Margin = new Thickness(0, 8, 0, 0) };
        if (!BooksPhone()) table.Children.Add(BooksHead("*,120,110", "ACCOUNT", "TYPE", "AMOUNT"));
        // shade flips before each row, so the first row is tinted, the second plain, and so on.
        bool shade = false;
        foreach (var line in JsonFields.List(data, "lines"))
        {
            shade = !shade;
            if (BooksPhone())
            {
                // Number first, then the name.
                var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                // Trim drops the joining space when code is empty. For example, code "" and name
                // "Rent" shows "Rent".
                top.Children.Add(new TextBlock { Text = (JsonFields.S(line, "code") + " " + JsonFields.S(line, "name")).Trim(), FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#0F172A") });
                var amount = new TextBlock { Text = Money(JsonFields.D(line, "amt")), FontSize = 14, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827"), Margin = new Thickness(8, 0, 0, 0) };
                Grid.SetColumn(amount, 1);
                top.Children.Add(amount);
                var row = new StackPanel { Spacing = 2 };
                row.Children.Add(top);
                row.Children.Add(new TextBlock { Text = JsonFields.S(line, "type"), FontSize = 12, Foreground = BrushOf("#64748B") });
                table.Children.Add(new Border { Background = BrushOf(shade ? "#F8FAFC" : "#FFFFFF"), BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = row });
                continue;
            }
            // This must match the header's column string "*,120,110" so the type and amount line
            // up.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120,110") };
            BooksText(grid, (JsonFields.S(line, "code") + " " + JsonFields.S(line, "name")).Trim(), 0, false);
            BooksText(grid, JsonFields.S(line, "type"), 1, false);
            // Right edge, so the amounts line up down one spot.
            var amt = new TextBlock { Text = Money(JsonFields.D(line, "amt")), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4) };
            Grid.SetColumn(amt, 2);
            grid.Children.Add(amt);
            // The alternating rows use a light green tint on the wide table and a grey one in
            // phone cards.
            table.Children.Add(new Border { Background = BrushOf(shade ? "#E5F5DF" : "#FFFFFF"), BorderBrush = BrushOf("#CFE3C8"), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid });
        }
        // The profit row's 110 column matches the table's amount column, so profit sits under the
        // amounts.
        var net = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110") };
        net.Children.Add(new TextBlock { Text = "Profit", FontWeight = FontWeight.Black, Margin = new Thickness(6, 6) });
        var profit = new TextBlock { Text = Money(JsonFields.D(data, "profit")), FontWeight = FontWeight.Black, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(6, 6) };
        Grid.SetColumn(profit, 1);
        net.Children.Add(profit);
        table.Children.Add(net);
        page.Children.Add(table);
    }
    // Saves the books export of the shown range; the file name's extension (csv or iif) picks the
    // format, as ExportBooks does. Returns the saved path, or "" when the dialog was cancelled.
    async Task<string> SaveAsync(string fileName, string title)
    {
        // GetExtension gives ".csv", and TrimStart turns it into "csv". That one string is the
        // server's fmt, the picker's default extension and the reply field written out.
        string fmt = Path.GetExtension(fileName).TrimStart('.');
        // The export is fetched before the dialog opens, so the server is called even when the
        // user then cancels.
        JsonElement r = await _api.Call("books", new() { ["op"] = "export", ["fmt"] = fmt, ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = title, SuggestedFileName = fileName, DefaultExtension = fmt });
        // The picker returns null on cancel. The caller then skips its toast.
        if (f is null) return "";
        // The writer is disposed before the stream, so its buffered text is flushed into the file
        // first.
        await using (var s = await f.OpenWriteAsync())
        await using (var w = new StreamWriter(s))
            await w.WriteAsync(JsonFields.S(r, fmt));
        // TryGetLocalPath can be null for storage with no local path. The file's name is shown
        // instead.
        return f.TryGetLocalPath() ?? f.Name;
    }

    // Saves the accountant PDF of the shown range. Returns the saved path, or "" when the dialog
    // was cancelled.
    async Task<string> SavePdfAsync(string fileName)
    {
        // This is the same export request as SaveAsync, but with fmt fixed to "pdf".
        JsonElement r = await _api.Call("books", new() { ["op"] = "export", ["fmt"] = "pdf", ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
        var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Save PDF", SuggestedFileName = fileName, DefaultExtension = "pdf" });
        if (f is null) return "";
        await using (var s = await f.OpenWriteAsync())
            await s.WriteAsync(Convert.FromBase64String(JsonFields.S(r, "pdf_base64")));
        return f.TryGetLocalPath() ?? f.Name;
    }

    // A notice with what to do next.
    void ToastHint(string message, string hint) => Toast(message + " — " + hint);

    // Shows a refused entry's reason; nothing when there is none.
    void ScreenError(string? message)
    {
        if (!string.IsNullOrEmpty(message)) Toast(message, true);
    }

    // The account a category picker points at (its items carry the account id as Tag).
    static JsonElement CategoryOf(List<JsonElement> accounts, ComboBox pick)
    {
        // Any selection that is not a ComboBoxItem with an int Tag gives id 0. When no account has
        // that id, FirstOrDefault returns a default JsonElement.
        int id = pick.SelectedItem is ComboBoxItem it && it.Tag is int n ? n : 0;
        return accounts.FirstOrDefault(a => JsonFields.I(a, "id") == id);
    }

    // An amount as the box shows it: two decimals with a dot.
    static string SaneMile(double amount) => amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    // Reloads the books on the given tab; "books" keeps the tab shown.
    Task Load(string tab)
    {
        // Any other name is stored in _booksTab before RenderBooks repaints, so the next paint
        // opens that tab.
        if (tab != "books") _booksTab = tab;
        return RenderBooks();
    }

    /// <summary>
    /// Fills the setup tab with the bank link status, the last sync note, a button to the web bank
    /// setup, and a settings form for the accountant, bank and fiscal month.
    /// </summary>
    void PaintSetup(StackPanel page, JsonElement data)
    {
        page.Children.Add(new TextBlock { Text = JsonFields.B(data, "connected") ? "The bank link is on." : "The bank is not connected yet.", FontWeight = FontWeight.Bold });
        string note = JsonFields.S(data, "last_sync_note");
        if (note.Length > 0) page.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") });
        page.Children.Add(new TextBlock { Text = "Connecting the bank uses Stripe in the browser. The desktop does not ask for the bank login and it does not keep a Stripe secret.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") });
        string url = JsonFields.S(data, "setup_url");
        // The setup URL is captured when the tab is painted, not fetched again on click.
        page.Children.Add(DeskBtn("Open bank setup on the web", "#4C1D95", () => { OpenBrowser(url); return Task.CompletedTask; }));
        // Each field takes its own line.
        var name = new TextBox { Watermark = "Accountant name", Text = JsonFields.S(data, "accountant_name") };
        var email = new TextBox { Watermark = "Accountant email", Text = JsonFields.S(data, "accountant_email") };
        var bank = new TextBox { Watermark = "Bank name", Text = JsonFields.S(data, "bank") };
        // A missing or zero fiscal_month shows as "1".
        var fiscal = new TextBox { Watermark = "Fiscal month 1–12", Text = JsonFields.I(data, "fiscal_month") > 0 ? JsonFields.I(data, "fiscal_month").ToString() : "1", Width = 160 };
        page.Children.Add(name);
        page.Children.Add(email);
        page.Children.Add(bank);
        page.Children.Add(fiscal);
        page.Children.Add(DeskBtn("Save", "#047857", async () =>
        {
            // The month is checked before any server call. For example, "13" or "abc" shows the
            // error and nothing is saved.
            if (!int.TryParse(fiscal.Text.Trim(), out int month) || month < 1 || month > 12) { ScreenError("Fiscal month has to be 1 to 12."); return; }
            // The bank box is read from the reply's "bank" field but is sent back under the key
            // "bank_name".
            await _api.Call("books_save", new Dictionary<string, object?> { ["op"] = "save_settings", ["accountant_name"] = name.Text.Trim(), ["accountant_email"] = email.Text.Trim(), ["bank_name"] = bank.Text.Trim(), ["fiscal_month"] = month });
            // The flash is set before the reload, and Load("setup") runs without awaiting, so the
            // setup tab stays shown.
            _booksFlash = "Saved"; _ = Load("setup");
        }));
        // The Stripe warning is added after the form, at the bottom of the tab.
        if (!JsonFields.B(data, "stripe_ready")) page.Children.Add(new TextBlock { Text = "Stripe is not ready on this company, so a new bank link has to be finished on the web.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#9F1239") });
    }
    /// <summary>
    /// Opens a card for one income or expense entry. Nothing reaches the server until Save passes
    /// its checks.
    /// </summary>
    Task AddMoney(bool income, List<JsonElement> accounts)
    {
        var date = new TextBox { Text = DateTime.Today.ToString("yyyy-MM-dd"), Watermark = "Date" };
        var payee = new TextBox { Watermark = income ? "Who paid you" : "Who you paid" };
        var amount = new TextBox { Watermark = "0.00" };
        var memo = new TextBox { Watermark = "Memo" };
        // The category picker comes from BookCategory, and CategoryOf reads its selected Tag when
        // saving.
        var acct = BookCategory(accounts, 0);
        var save = DeskBtn(income ? "Save income" : "Save expense", income ? "#047857" : "#9F1239", async () =>
        {
            // The date is only checked for being parseable. The trimmed text is sent as typed.
            if (!DateTime.TryParse(date.Text.Trim(), out _)) { ScreenError("Use a real date."); return; }
            // The invariant parse is tried first, so "12.50" reads as 12.5 anywhere. The
            // current-culture fallback also takes "12,50" where the comma is the decimal mark.
            // Zero or a negative value is refused.
            if ((!double.TryParse(amount.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value)
                && !double.TryParse(amount.Text.Trim(), out value)) || value <= 0) { ScreenError("Use an amount over zero."); return; }
            JsonElement row = CategoryOf(accounts, acct);
            // The sign comes from the card's kind, not from what was typed. An expense typed as 40
            // or -40 is sent as -40.
            await _api.Call("books_save", new Dictionary<string, object?> { ["op"] = "add_txn", ["date"] = date.Text.Trim(), ["payee"] = payee.Text.Trim(), ["description"] = memo.Text.Trim(), ["amount"] = income ? Math.Abs(value) : -Math.Abs(value), ["account_id"] = JsonFields.I(row, "id") });
            // Loading "books" leaves _booksTab as it was, so the current tab repaints with the new
            // entry.
            _booksFlash = "Saved"; _ = Load("books");
        });
        var page = new StackPanel { Spacing = 6 };
        page.Children.Add(date);
        page.Children.Add(payee);
        page.Children.Add(amount);
        page.Children.Add(memo);
        page.Children.Add(acct);
        page.Children.Add(save);
        ShowCard(income ? "Add income" : "Add expense", page, 460, false);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Opens a card that splits one transaction across several category lines. Save sends them only
    /// when at least two lines are valid and they add up to the transaction's size.
    /// </summary>
    Task SplitTxn(JsonElement snap, List<JsonElement> accounts)
    {
        var lines = new StackPanel { Spacing = 4 };
        // The lines are positive parts of the line's size (the server keeps the line's sign), so a
        // charge (a negative amount) can be split too.
        double total = Math.Abs(JsonFields.D(snap, "amount"));
        // Each row holds exactly a category picker then an amount box. The save loop relies on
        // that order, reading Children[0] and Children[1].
        void AddLine(double part)
        {
            var box = new TextBox { Text = SaneMile(part), Watermark = "0.00", Width = 110 };
            var pick = BookCategory(accounts, 0);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Children.Add(pick);
            row.Children.Add(box);
            lines.Children.Add(row);
        }
        // The split starts as two halves. The second takes whatever the rounded first half leaves,
        // so the pair adds back to the total; for example, 9 becomes 4.50 and 4.50.
        AddLine(Math.Round(total / 2, 2));
        AddLine(Math.Round(total - Math.Round(total / 2, 2), 2));
        var page = new StackPanel { Spacing = 6 };
        page.Children.Add(new TextBlock { Text = "Split " + Money(total) + ". The lines must add up to that amount.", TextWrapping = TextWrapping.Wrap });
        page.Children.Add(lines);
        // An added line starts at 0.00 and is skipped on save until it gets an amount.
        page.Children.Add(DeskGhost("Add line", () => { AddLine(0); return Task.CompletedTask; }));
        page.Children.Add(DeskBtn("Save split", "#4C1D95", async () =>
        {
            var splits = new List<object>();
            double sum = 0;
            foreach (Control child in lines.Children)
            {
                if (child is not StackPanel row) continue;
                JsonElement picked = row.Children[0] is ComboBox combo ? CategoryOf(accounts, combo) : default;
                // Only the invariant format is read here. Text that does not parse counts as 0,
                // and the line is skipped.
                double amt = double.TryParse(((TextBox)row.Children[1]).Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double read) ? read : 0;
                // Lines with no chosen account or no positive amount are dropped quietly rather
                // than refused.
                if (JsonFields.I(picked, "id") <= 0 || amt <= 0) continue;
                splits.Add(new Dictionary<string, object?> { ["account_id"] = JsonFields.I(picked, "id"), ["amount"] = amt });
                sum += amt;
            }
            // At least two kept lines are needed, and their sum must be within 0.001 of the total.
            // For example, a total of 9 with lines of 4.5 and 4.4 sums to 8.9 and is refused.
            if (splits.Count < 2 || Math.Abs(sum - total) > 0.001) { ScreenError("Every line needs a number and they have to total " + Money(total) + "."); return; }
            // The parts go out as positive amounts, and the transaction is named by its id from
            // the snapshot.
            await _api.Call("books_save", new Dictionary<string, object?> { ["op"] = "split", ["id"] = JsonFields.I(snap, "id"), ["parts"] = splits });
            _booksFlash = "Split saved"; _ = Load("books");
        }));
        ShowCard("Split", page, 520, false);
        return Task.CompletedTask;
    }
}
