/*
 * Builds the desktop bank or credit-card register page into a StackPanel from a JSON payload that
 * carries rows, a balance and paging numbers. PaintBank creates one BankPageState that holds the
 * date boxes, search box, toolbar and quick-add inputs, and binds the buttons to its handlers.
 * Each row gets its own BookRowState, which holds a cloned snapshot of the row and its category
 * and class pickers. The window fields below outlive a single paint, and PaintBank reads them to
 * prefill boxes, pick labels and choose which actions appear.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Minimum height shared by the From and To date boxes in the toolbar.
    /// </summary>
    private const double PillH = 26;
    /// <summary>
    /// Only "new" changes the page here: the toolbar button then reads "Showing uncategorized" and
    /// uses the "v" style code instead of "s".
    /// </summary>
    private string _booksFilter = "";      // "" | "new" (uncategorized)
    private string _booksQ = "";
    /// <summary>
    /// Prefills the From and To boxes, so the range that produced the current rows stays visible
    /// after a repaint.
    /// </summary>
    private string _booksShownFrom = "";    // range behind the result
    private string _booksShownTo = "";
    /// <summary>
    /// When this is "card", the Sync, Stripe fees, Grok and Import buttons are left out and the
    /// empty-list message points to the card import instead.
    /// </summary>
    private string _booksRegister = "bank";  // bank | card
    /// <summary>
    /// The amber note box is added only when this is non-empty.
    /// </summary>
    private string _booksFlash = "";    // last result note

    /// <summary>
    /// Lays out the page top to bottom in this order: register switcher, toolbar, result note,
    /// paging and search row, column header, one line per row, bottom pager, then the quick-add
    /// form. Accounts are kept on the state object so the row and quick-add category pickers share
    /// them, while classes go straight to the class pickers.
    /// </summary>
    private void PaintBank(StackPanel page, JsonElement data,
        List<JsonElement> accounts, List<JsonElement> classes)
    {
        BankPageState state = new() { Owner = this, accounts = accounts };
        // The phone check runs before anything is added to the page, so a phone layout gets none
        // of the desktop controls, only the accounts carried through the state.
        if (BooksPhone()) { PaintBankPhone(page, data, state.accounts, classes); return; }
        bool card = _booksRegister == "card";
        // Register switcher: bank or credit card.
        StackPanel switcher = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        // The keys "bank" and "card" are the same values compared against _booksRegister.
        switcher.Children.Add(state.CreateTabButton("bank", "Bank Account"));
        switcher.Children.Add(state.CreateTabButton("card", "Credit Card"));
        page.Children.Add(new Border
        {
            BorderBrush = BrushOf("#CBD5E1"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = switcher,
            Margin = new Thickness(0, 0, 0, 6),
        });
        state.tools = new WrapPanel { Orientation = Orientation.Horizontal };
        // The date boxes are stored on the state so ApplyDateRange can read what the user typed
        // when Show is clicked.
        state.fromBox = new TextBox { Text = _booksShownFrom, Watermark = "From", Width = 118, MinHeight = PillH, FontSize = 11,
            Padding = new Thickness(4, 2), CornerRadius = new CornerRadius(8) };
        state.toBox = new TextBox { Text = _booksShownTo, Watermark = "To", Width = 118, MinHeight = PillH, FontSize = 11,
            Padding = new Thickness(4, 2), CornerRadius = new CornerRadius(8) };
        state.AddToolbarItem(state.fromBox);
        state.AddToolbarItem(new TextBlock
        {
            Text = "to", FontSize = 11, Foreground = BrushOf("#64748B"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        state.AddToolbarItem(state.toBox);
        state.AddToolbarItem(BooksBarBtn("Show", "s", state.ApplyDateRange));
        // These actions exist only for the bank register.
        if (!card)
        {
            state.AddToolbarItem(BooksBarBtn("Sync", "v", SyncBank));
            state.AddToolbarItem(BooksBarBtn("Stripe fees", "s", state.QueueFees));
            state.AddToolbarItem(BooksBarBtn("Grok", "g", state.QueueSuggest));
            state.AddToolbarItem(BooksBarBtn("Import", "s", ImportBooks));
        }
        // The label and style code switch with the filter, so the button shows whether the
        // uncategorized filter is on.
        state.AddToolbarItem(BooksBarBtn(_booksFilter == "new"
                ? "Showing uncategorized" : "Uncategorized",
            _booksFilter == "new" ? "v" : "s", state.ToggleNewFilter));
        state.AddToolbarItem(BooksBarBtn("Invoices", "s", state.OpenAccounting));
        page.Children.Add(state.tools);
        // Result note
        if (_booksFlash.Length > 0)
            page.Children.Add(new Border
            {
                Background = BrushOf("#FFFBEB"),
                BorderBrush = BrushOf("#FDE68A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6),
                Child = new TextBlock
                {
                    Text = _booksFlash,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = BrushOf("#78350F"),
                },
            });
        state.q = new TextBox
        {
            Watermark = "Description, check number, payee, amount",
            Text = _booksQ, MinHeight = 32, FontSize = 12, Padding = new Thickness(10, 6),
            BorderBrush = BrushOf("#1D4ED8"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10), Background = Brushes.White,
        };
        // Search runs from key presses in this box through the state handler, not from a button.
        state.q.KeyDown += state.OnSearchKeyDown;
        string balance;
        // A balance is formatted only when the property exists and is a JSON number; if it is
        // missing or of another kind, a dash is shown.
        balance = data.TryGetProperty("balance", out JsonElement b)
            && b.ValueKind == JsonValueKind.Number ? Money(JsonFields.D(data, "balance")) : "—";
        string asOf = JsonFields.S(data, "balance_at");
        int total = JsonFields.I(data, "total");
        // Page and page count are floored at 1, so a missing or zero page still gives a
        // non-negative first-row number below.
        state.pageNo = Math.Max(1, JsonFields.I(data, "page"));
        int pages = Math.Max(1, JsonFields.I(data, "pages"));
        int shown = JsonFields.List(data, "rows").Count;
        // The page size of 40 is fixed here. For example, page 3 with 25 rows shown and a total of
        // 105 gives "Showing 81–105 of 105".
        int firstRow = total == 0 ? 0 : (state.pageNo - 1) * 40 + 1;
        int lastRow = total == 0 ? 0 : (state.pageNo - 1) * 40 + shown;
        // With no total, the label says "0 matches" during a search and "0 lines" otherwise.
        string countLabel = total == 0
            ? (_booksQ.Length > 0 ? "0 matches" : "0 lines")
            : "Showing " + firstRow + "–" + lastRow + " of " + total;
        // Columns are pager, count, search box taking the spare width, then the balance card.
        Grid serchRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 6),
        };
        StackPanel pager = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Prev appears only past page 1 and Next only before the last page, so the pager can be
        // empty.
        if (state.pageNo > 1)
            pager.Children.Add(BooksBarBtn("Prev", "s", state.GoToPreviousPage));
        if (state.pageNo < pages)
            pager.Children.Add(BooksBarBtn("Next", "s", state.GoToNextPage));
        serchRow.Children.Add(pager);
        TextBlock countText = new()
        {
            Text = countLabel, FontSize = 12,
            Foreground = BrushOf("#57534E"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0),
        };
        Grid.SetColumn(countText, 1);
        serchRow.Children.Add(countText);
        Grid.SetColumn(state.q, 2);
        serchRow.Children.Add(state.q);
        Border balanceCardio = new()
        {
            Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 124,
            Padding = new Thickness(10, 2, 10, 2),
            Background = Brushes.White,
            BorderBrush = BrushOf("#1D4ED8"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
        };
        StackPanel balLabelStackPanel = new() { HorizontalAlignment = HorizontalAlignment.Right };
        balLabelStackPanel.Children.Add(new TextBlock
        {
            Text = "BALANCE", FontSize = 9, FontWeight = FontWeight.Heavy,
            Foreground = BrushOf("#1E3A8A"), HorizontalAlignment = HorizontalAlignment.Right,
        });
        balLabelStackPanel.Children.Add(new TextBlock
        {
            Text = balance, FontSize = 16, FontWeight = FontWeight.Heavy,
            Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Right,
        });
        // The as-of line stays in the card but is hidden when the payload has no balance_at.
        balLabelStackPanel.Children.Add(new TextBlock
        {
            Text = asOf, FontSize = 9, Foreground = BrushOf("#64748B"),
            HorizontalAlignment = HorizontalAlignment.Right, IsVisible = asOf.Length > 0,
        });
        balanceCardio.Child = balLabelStackPanel;
        Grid.SetColumn(balanceCardio, 3);
        serchRow.Children.Add(balanceCardio);
        page.Children.Add(serchRow);
        // These column widths must match the row grid below, or the headers drift out of line with
        // the cells.
        page.Children.Add(BooksHead("108,*,108,200,140,76",
            "DATE", "DESCRIPTION", "AMOUNT", "CATEGORY", "CLASS", ""));
        List<JsonElement> rows = JsonFields.List(data, "rows");
        if (rows.Count == 0)
        {
            // Message precedence is an active search first, then the card register, then the plain
            // bank message.
            string msg = _booksQ.Length > 0 ? "No matches for “" + _booksQ + "”."
                : (card
                    ? "No credit-card lines in this range. Import the card file above."
                    : "Nothing in this date range yet.");
            page.Children.Add(new TextBlock
                { Text = msg, Margin = new Thickness(8, 8), Foreground = BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap });
        }
        // The flag flips before each row is drawn, so the first row gets the green tint and rows
        // alternate from there.
        bool alt = false;
        foreach (JsonElement r in rows)
        {
            // Clone gives the row state an element that does not depend on the lifetime of the
            // document behind data.
            BookRowState row = new() { Owner = state, snap = r.Clone() };
            alt = !alt;
            Grid line = new()
            {
                ColumnDefinitions = new ColumnDefinitions("108,*,108,200,140,76"),
            };
            BooksText(line, Pretty(JsonFields.S(row.snap, "date")), 0, false);
            // The payee is the main name, falling back to the bank description when the payee is
            // empty.
            string displayName = JsonFields.S(row.snap, "payee");
            if (displayName.Length == 0)
                displayName = JsonFields.S(row.snap, "description");
            string bank = JsonFields.S(row.snap, "description");
            string title = displayName;
            if (JsonFields.S(row.snap, "source") == "card") title += "   Card";
            if (JsonFields.B(row.snap, "pending")) title += "   pending";
            // A row counts as needing a category when it has no account id (below 1) or its status
            // is "new"; otherwise it is marked posted.
            title += JsonFields.I(row.snap, "account_id") < 1 || JsonFields.S(row.snap, "status") == "new"
                ? "   needs category" : "   posted";
            StackPanel tStack = new() { Margin = new Thickness(6, 4) };
            tStack.Children.Add(new TextBlock
            { Text = title, FontSize = 12, Foreground = BrushOf("#0F172A"),
                TextWrapping = TextWrapping.Wrap });
            // The raw bank description is shown as a second line only when a payee exists and the
            // description is non-empty and different from it.
            if (JsonFields.S(row.snap, "payee").Length > 0 && bank.Length > 0
                && bank != JsonFields.S(row.snap, "payee"))
                tStack.Children.Add(new TextBlock
                { Text = bank, FontSize = 11, Foreground = BrushOf("#78716C"),
                    TextWrapping = TextWrapping.Wrap });
            Button split = BooksBarBtn("Split", "s", row.RunSplit);
            split.HorizontalAlignment = HorizontalAlignment.Left;
            split.Margin = new Thickness(0, 2, 0, 0);
            tStack.Children.Add(split);
            Grid.SetColumn(tStack, 1);
            line.Children.Add(tStack);
            // Negative amounts are drawn red and zero or positive amounts green.
            double amt = JsonFields.D(row.snap, "amount");
            TextBlock money = new()
            {
                Text = Money(amt), FontSize = 12, FontWeight = FontWeight.Bold,
                Foreground = BrushOf(amt < 0 ? "#9F1239" : "#047857"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 4), HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(money, 2);
            line.Children.Add(money);
            // The row's payee falls back to the bank description, the same way the display name
            // does.
            row.payee = JsonFields.S(row.snap, "payee");
            if (row.payee.Length == 0) row.payee = bank;
            // The category picker is created with the row's current account id, and the row state
            // keeps it alongside the class picker.
            row.cat = BookCategory(row.Owner.accounts, JsonFields.I(row.snap, "account_id"));
            Grid.SetColumn(row.cat, 3);
            line.Children.Add(row.cat);
            row.cls = BookClass(classes, JsonFields.I(row.snap, "class_id"));
            Grid.SetColumn(row.cls, 4);
            line.Children.Add(row.cls);
            // Each row saves on its own through its row state, using the pickers stored on that
            // state.
            Button save = BooksBarBtn("Save", "s", row.CategorizeAsync);
            Grid.SetColumn(save, 5);
            line.Children.Add(save);
            page.Children.Add(new Border { Background = BrushOf(alt ? "#E5F5DF" : "#FFFFFF"),
                BorderBrush = BrushOf("#CFE3C8"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = line });
        }
        // The bottom pager appears only when there is more than one page, and it binds its own
        // Prev and Next handlers instead of those used by the top pager.
        if (pages > 1)
        {
            StackPanel bottomPager = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            if (state.pageNo > 1)
                bottomPager.Children.Add(DeskGhost("Prev", state.ClampPreviousPage));
            bottomPager.Children.Add(new TextBlock
            {
                Text = state.pageNo + " / " + pages,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrushOf("#44403C"),
            });
            if (state.pageNo < pages)
                bottomPager.Children.Add(DeskGhost("Next", state.AdvancePage));
            page.Children.Add(bottomPager);
        }
        // Quick add: date, description, amount, category, class.
        Grid addRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,110,180,120,70"),
            Margin = new Thickness(0, 6, 0, 0),
        };
        // The date defaults to today in yyyy-MM-dd form.
        state.date = new TextBox
        {
            Text = DateTime.Today.ToString("yyyy-MM-dd"),
            MinHeight = 28,
            Margin = new Thickness(4, 2),
        };
        state.descBox = new TextBox
        {
            Watermark = "What was this?",
            MinHeight = 28,
            Margin = new Thickness(4, 2),
        };
        // The watermark shows that spending is entered as a negative amount.
        state.amtBox = new TextBox
        {
            Watermark = "-45.20",
            MinHeight = 28,
            Margin = new Thickness(4, 2),
        };
        // The quick-add pickers start at id 0, and their grid uses slightly different widths from
        // the row grid.
        state.addCat = BookCategory(state.accounts, 0);
        state.addCls = BookClass(classes, 0);
        Grid.SetColumn(state.descBox, 1);
        Grid.SetColumn(state.amtBox, 2);
        Grid.SetColumn(state.addCat, 3);
        Grid.SetColumn(state.addCls, 4);
        addRow.Children.Add(state.date);
        addRow.Children.Add(state.descBox);
        addRow.Children.Add(state.amtBox);
        addRow.Children.Add(state.addCat);
        addRow.Children.Add(state.addCls);
        // Add goes to SaveTransaction on the state, which holds every quick-add input set above.
        Button add = DeskBtn("Add", "#047857", state.SaveTransaction);
        Grid.SetColumn(add, 5);
        addRow.Children.Add(add);
        page.Children.Add(new Border { Background = BrushOf("#F8FAFC"),
            BorderBrush = BrushOf("#CFE3C8"), BorderThickness = new Thickness(1),
            Padding = new Thickness(0, 4),
            Child = addRow });
    }

}
