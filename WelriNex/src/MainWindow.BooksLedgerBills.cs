/*
 * Builds the ledger and bills tabs of the books area into a given StackPanel from a JSON payload:
 * the journal filtered by an account picker, the chart of accounts, forms that add an account or a
 * payee rule, and the bills list with Pay buttons. Each paint method asks BooksPhone whether to
 * lay rows out as phone cards or as desktop grid rows. Writes go through BooksSetupCalls as
 * "books_save" calls carrying an "op" field, and a write that succeeds is followed by RenderBooks.
 * The account chosen in the journal filter is kept in _booksAcct, so the rebuilt picker selects it
 * again after each repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Remembered across refreshes within a session.
    private int _booksAcct;

    // The books setup calls of the ledger and bills tabs (books_save).
    private BooksSetupCalls SetupAPI => new() { Owner = this };

    /// <summary>
    /// Wraps the "books_save" writes of these tabs; each use of SetupAPI makes a fresh instance
    /// whose Owner is this window.
    /// </summary>
    private sealed class BooksSetupCalls
    {
        /// <summary>
        /// Supplies the _api used for every call.
        /// </summary>
        public MainWindow Owner;

        // A payee rule; the result says whether it was saved and, if not, why.
        internal async Task<(object? ok, object? error)> BookRuleAdd(string phrase, int accountId)
        {
            // Any exception from the call becomes a (false, message) result, so the caller shows a
            // toast instead of seeing the exception.
            try
            {
                // Phrase and account id are sent as given, so an empty phrase or an account id of
                // 0 still goes to the server.
                await Owner._api.Call("books_save", new Dictionary<string, object?> { ["op"] = "add_rule", ["match_text"] = phrase, ["account_id"] = accountId });
                // ok is a boxed bool, which the Save rule handler unboxes with a cast.
                return (true, null);
            }
            catch (Exception e) { return (false, e.Message.Length > 0 ? e.Message : null); }
        }

        // Pays the bill from checking today.
        internal Task BookPayBill(int id) => Owner._api.Call("books_save", new Dictionary<string, object?>
        {
            ["op"] = "pay_bill", ["id"] = id, ["date"] = DateTime.Today.ToString("yyyy-MM-dd"),
        });
    }

    /// <summary>The journal, filtered by account, then the chart of accounts and
    /// the forms that add an account or a payee rule. The picker holds the account
    /// rowids its items' Tags carry.</summary>
    private void PaintLedger(StackPanel page, JsonElement data, List<JsonElement> accounts)
    {
        // The label takes the remaining width and the picker gets a fixed 240-pixel column on the
        // right.
        var ledgerHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,240") };
        ledgerHead.Children.Add(new TextBlock { Text = "Every posted debit and credit", FontWeight = Avalonia.Media.FontWeight.Black, VerticalAlignment = VerticalAlignment.Center });
        var filter = new ComboBox { MinHeight = 32, MaxWidth = 240, HorizontalAlignment = HorizontalAlignment.Right };
        // The Tag of 0 here is what the handler stores in _booksAcct when "All accounts" is
        // picked.
        filter.Items.Add(new ComboBoxItem { Content = "All accounts", Tag = 0 });
        ComboBoxItem? select = null;
        foreach (var a in accounts)
        {
            // Trim drops the gap when code or name is empty; the Tag carries the id as an int so
            // the handler can read it back with a type pattern.
            var item = new ComboBoxItem { Content = (JsonFields.S(a, "code") + "  " + JsonFields.S(a, "name")).Trim(), Tag = JsonFields.I(a, "id") };
            filter.Items.Add(item);
            // If the remembered id matches no account, select stays null and the picker falls back
            // to "All accounts".
            if (JsonFields.I(a, "id") == _booksAcct) select = item;
        }
        // The selection is set before the handler is attached, so painting the picker does not
        // itself trigger another RenderBooks.
        filter.SelectedItem = select ?? filter.Items[0];
        var busy = false;
        filter.SelectionChanged += async (_, _) =>
        { if (!busy) { _booksAcct = (filter.SelectedItem as ComboBoxItem)?.Tag is int a ? a : 0; await RenderBooks(); } };
        // Phone: the label wraps above the full-width picker, and the journal's
        // rows become cards so the memo stays visible.
        if (BooksPhone())
        {
            // On the phone the label is added as its own wrapping line, with the picker stacked
            // under it rather than placed in the header grid.
            page.Children.Add(new TextBlock { Text = "Every posted debit and credit", FontWeight = Avalonia.Media.FontWeight.Black, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            filter.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Removes the 240-pixel cap so the picker can fill the phone's width.
            filter.MaxWidth = double.PositiveInfinity;
            filter.MinHeight = 40;
            page.Children.Add(filter);
        }
        else
        {
            Grid.SetColumn(filter, 1);
            ledgerHead.Children.Add(filter);
            page.Children.Add(ledgerHead);
            // The header's column spec matches the row grids below, so headings line up with their
            // values.
            page.Children.Add(BooksHead("100,*,*,90,90", new[] { "DATE", "ACCOUNT", "MEMO", "DEBIT", "CREDIT" }));
        }
        var rows = JsonFields.List(data, "rows");
        // With no rows only this message is shown; the chart of accounts and the forms are still
        // painted after it.
        if (rows.Count == 0) page.Children.Add(new TextBlock { Text = "Nothing posted in this date range.", Margin = new Thickness(0, 8), Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        // Counts rows from 1, so the first, third and later odd rows get the tinted background.
        var n = 0;
        foreach (var r in rows)
        {
            n++;
            if (BooksPhone())
            {
                var memo = JsonFields.S(r, "memo");
                var card = new StackPanel { Spacing = 2 };
                card.Children.Add(new TextBlock { Text = Pretty(JsonFields.S(r, "date")), FontSize = 12, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = BrushOf("#64748B") });
                card.Children.Add(new TextBlock { Text = (JsonFields.S(r, "code") + " " + JsonFields.S(r, "name")).Trim(), FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
                if (memo.Length > 0) card.Children.Add(new TextBlock { Text = memo, FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
                var amt = (JsonFields.D(r, "debit") != 0 ? "Debit " + Money(JsonFields.D(r, "debit")) : "") +
                          (JsonFields.D(r, "credit") != 0 ? (JsonFields.D(r, "debit") != 0 ? "    " : "") + "Credit " + Money(JsonFields.D(r, "credit")) : "");
                if (amt.Length > 0) card.Children.Add(new TextBlock { Text = amt, FontSize = 14, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = BrushOf("#111827"), Margin = new Thickness(0, 2, 0, 0) });
                page.Children.Add(new Border
                {
                    Background = BrushOf(n % 2 == 1 ? "#F8FAFC" : "#FFFFFF"),
                    BorderBrush = BrushOf("#E5E7EB"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 10),
                    Child = card,
                });
                // Skips the desktop grid row built below.
                continue;
            }
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*,*,90,90") };
            BooksText(g, Pretty(JsonFields.S(r, "date")), 0, false);
            BooksText(g, (JsonFields.S(r, "code") + " " + JsonFields.S(r, "name")).Trim(), 1, false);
            BooksText(g, JsonFields.S(r, "memo"), 2, false);
            // A zero amount shows as blank, so each row shows only the side it posts to.
            var de = new TextBlock { Text = JsonFields.D(r, "debit") != 0 ? Money(JsonFields.D(r, "debit")) : "", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4) };
            var cr = new TextBlock { Text = JsonFields.D(r, "credit") != 0 ? Money(JsonFields.D(r, "credit")) : "", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4) };
            Grid.SetColumn(de, 3); Grid.SetColumn(cr, 4);
            g.Children.Add(de); g.Children.Add(cr);
            page.Children.Add(new Border
            {
                Background = BrushOf(n % 2 == 1 ? "#E5F5DF" : "#FFFFFF"),
                BorderBrush = BrushOf("#CFE3C8"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = g,
            });
        }
        // Chart of accounts; on the phone the account name wraps.
        page.Children.Add(new TextBlock { Text = "Chart of accounts", FontWeight = Avalonia.Media.FontWeight.Black, Margin = new Thickness(0, 12, 0, 0) });
        // One row per account, in the order the accounts list gives, with the account type in a
        // right-hand column.
        foreach (var a in accounts)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,120") };
            row.Children.Add(new TextBlock { Text = (JsonFields.S(a, "code") + " " + JsonFields.S(a, "name")).Trim(), FontSize = 12, Margin = new Thickness(0, 3), TextWrapping = BooksPhone() ? TextWrapping.Wrap : TextWrapping.NoWrap });
            var t = new TextBlock { Text = JsonFields.S(a, "type"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right, Foreground = BrushOf("#6B7280"), Margin = new Thickness(0, 3) };
            Grid.SetColumn(t, 1);
            row.Children.Add(t);
            page.Children.Add(new Border { BorderBrush = BrushOf("#F1F5F9"), BorderThickness = new Thickness(0, 1, 0, 0), Child = row });
        }
        // Adding an account.
        var code = new TextBox { Watermark = "6400", Width = BooksPhone() ? double.NaN : 80, MinHeight = BooksPhone() ? 40 : 32, HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        var name = new TextBox { Watermark = "New account name", MinHeight = BooksPhone() ? 40 : 32, MinWidth = BooksPhone() ? 0 : 180, HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        var kind = new ComboBox { MinHeight = BooksPhone() ? 40 : 32, Width = BooksPhone() ? double.NaN : 120, HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        // Five fixed account types; index 0 makes "expense" the default.
        foreach (var k in new[] { "expense", "income", "asset", "liability", "equity" }) kind.Items.Add(k);
        kind.SelectedIndex = 0;
        // The three inputs are handed to a BooksView, and its AddAccountAsync is the button's
        // action.
        var addAcct = DeskBtn("Add account", "#4C1D95", new BooksView { Owner = this, code = code, name = name, kind = kind }.AddAccountAsync);
        // The phone stacks the inputs vertically, while the desktop lets them wrap onto one line.
        Panel form = BooksPhone() ? new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) } : new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        void AddFormRow(Control c) => form.Children.Add(c);
        if (BooksPhone()) { addAcct.HorizontalAlignment = HorizontalAlignment.Stretch; }
        AddFormRow(code);
        AddFormRow(name);
        AddFormRow(kind);
        AddFormRow(addAcct);
        page.Children.Add(form);
        // Payee rules — how memory turns into a category.
        page.Children.Add(new TextBlock { Text = "Remember a payee", FontWeight = Avalonia.Media.FontWeight.Black, Margin = new Thickness(0, 8, 0, 0) });
        var phrase = new TextBox { Watermark = "description contains…", MinWidth = BooksPhone() ? 0 : 200, MinHeight = BooksPhone() ? 40 : 32, HorizontalAlignment = BooksPhone() ? HorizontalAlignment.Stretch : HorizontalAlignment.Left };
        var ruleAcct = BookCategory(accounts, 0);
        if (BooksPhone()) { ruleAcct.HorizontalAlignment = HorizontalAlignment.Stretch; ruleAcct.MinHeight = 40; ruleAcct.MinWidth = 0; }
        var saveRule = DeskBtn("Save rule", "#4C1D95", async () =>
        {
            // With no account picked, a toast is shown and nothing is sent.
            if (ruleAcct?.SelectedItem is not ComboBoxItem ca) { Toast("Pick an account.", true); return; }
            var ph = phrase.Text?.Trim() ?? "";
            // A picked item whose Tag is not an int sends account id 0.
            var r = await SetupAPI.BookRuleAdd(ph, ca.Tag is int aid ? aid : 0);
            // On success the phrase box is cleared and the books are repainted; on failure the
            // text stays so it can be edited, and a null error falls back to the generic message.
            if ((bool)r.ok!) { phrase.Text = ""; await RenderBooks(); }
            else Toast((string?)r.error ?? "Could not save (something empty?).", true);
        });
        Panel rule = BooksPhone() ? new StackPanel { Spacing = 8 } : new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        void AddRuleRow(Control c) => rule.Children.Add(c);
        if (BooksPhone()) saveRule.HorizontalAlignment = HorizontalAlignment.Stretch;
        AddRuleRow(phrase);
        AddRuleRow(ruleAcct);
        AddRuleRow(saveRule);
        page.Children.Add(rule);
        // The saved payee rules.
        foreach (var u in JsonFields.List(data, "rules")) page.Children.Add(new TextBlock { Text = "“" + JsonFields.S(u, "match_text") + "”  →  " + JsonFields.S(u, "account"), FontSize = 12, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
    }

    /// <summary>Add vendor + add bill, then the open-bills list with a Pay button on each.</summary>
    private void PaintBills(StackPanel page, JsonElement data, List<JsonElement> accounts, Func<int, bool, int, string, ComboBox> categoryBox)
    {
        // The two action buttons sit side by side and wrap when narrow.
        var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        actions.Children.Add(DeskBtn("Add vendor", "#0F172A", async () => { await AddVendor(); }));
        var addBill = DeskBtn("Add bill", "#4C1D95", async () => { await AddBill(data, accounts); });
        // The margin spaces Add bill from Add vendor.
        addBill.Margin = new Thickness(6, 0, 0, 6);
        actions.Children.Add(addBill);
        page.Children.Add(actions);
        if (!BooksPhone())
        {
            // The column header only appears in the desktop layout; phone cards carry their own
            // labels.
            page.Children.Add(BooksHead("100,*,110,90,80", new[] { "DATE", "VENDOR", "AMOUNT", "STATUS", "" }));
        }
        var bills = JsonFields.List(data, "bills");
        if (bills.Count == 0) page.Children.Add(new TextBlock { Text = "No bills yet.", Margin = new Thickness(0, 8), Foreground = BrushOf("#64748B") });
        foreach (var b in bills)
        {
            // The Pay lambdas below read snap after a click, long after this loop has finished.
            var snap = b.Clone(); // a JsonElement borrows its document; keep the row's own
            // A missing or empty status is shown as "open".
            var status = JsonFields.S(snap, "status").Length > 0 ? JsonFields.S(snap, "status") : "open";
            // On the phone each bill becomes a card with its Pay button.
            if (BooksPhone())
            {
                var card = new StackPanel { Spacing = 4 };
                var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                var dateTb = new TextBlock { Text = Pretty(JsonFields.S(snap, "date")), FontSize = 13, Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center };
                head.Children.Add(dateTb);
                var amtTb = new TextBlock { Text = Money(JsonFields.D(snap, "amount")), FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = BrushOf("#111827") };
                Grid.SetColumn(amtTb, 1);
                head.Children.Add(amtTb);
                card.Children.Add(head);
                card.Children.Add(new TextBlock { Text = JsonFields.S(snap, "vendor"), FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock { Text = status, FontSize = 12, Foreground = BrushOf("#6D28D9") });
                // The comparison ignores case, so "Paid" or "PAID" also hides the Pay button.
                if (!string.Equals(status, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    // Pays today's date through BookPayBill, then repaints and toasts through
                    // Work.
                    var pay = DeskBtn("Pay", "#047857", async () => await Work(() => SetupAPI.BookPayBill(JsonFields.I(snap, "id")), () => { Toast("Paid."); }));
                    pay.HorizontalAlignment = HorizontalAlignment.Left;
                    card.Children.Add(pay);
                }
                page.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = BrushOf("#E5E7EB"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 10),
                    Child = card,
                });
                continue;
            }
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("100,*,110,90,80") };
            BooksText(g, Pretty(JsonFields.S(snap, "date")), 0, false);
            BooksText(g, JsonFields.S(snap, "vendor"), 1, false);
            // The true flag is passed only for the amount column.
            BooksText(g, Money(JsonFields.D(snap, "amount")), 2, true);
            BooksText(g, JsonFields.S(snap, "status").Length > 0 ? JsonFields.S(snap, "status") : "open", 3, false);
            // Uses the raw status, so an empty status counts as unpaid, the same as "open" above.
            if (!string.Equals(JsonFields.S(snap, "status"), "paid", StringComparison.OrdinalIgnoreCase))
            {
                var pay = DeskBtn("Pay", "#047857", async () =>
                {
                    await Work(
                    () => SetupAPI.BookPayBill(JsonFields.I(snap, "id")),
                    () => { Toast("Paid."); });
                });
                Grid.SetColumn(pay, 4);
                g.Children.Add(pay);
            }
            page.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 2), Child = g });
        }

        // Runs one bill action; once it goes through, repaints the books, as the other books
        // actions do, then says so (after the repaint, so the message is not painted over). A
        // failure propagates to the button's handler.
        async Task Work(Func<Task> call, Action done)
        {
            // If the call throws, neither the repaint nor the toast runs.
            await call();
            await RenderBooks();
            done();
        }
    }
}
