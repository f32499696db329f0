/*
 * Builds the phone layout of the books register for either the bank account or the credit card,
 * from one page of JSON returned for the current date range, filter and search. A BooksContext
 * created per render carries the account list, the page number and the input boxes, and toolbar,
 * pager, search and add-line handlers are bound to it so they act on the controls built here. Each
 * row gets its own BookLineContext holding a cloned snapshot of its JSON and its category and
 * class pickers, so Split and Save work on that row alone. The page runs top to bottom: register
 * tabs, date range, toolbar, optional flash notice, balance card, search and pager, row cards, a
 * repeated pager when there are several pages, and an add-a-line form.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    private void PaintBankPhone(StackPanel page, JsonElement data, List<JsonElement> accounts, List<JsonElement> classes)
    {
        // A fresh context is made on every render, so controls stored on it belong only to this
        // build of the page.
        var books = new BooksContext { Owner = this, accounts = accounts };
        // Card mode drops the Sync, Stripe fees, Grok and Import buttons below; every other part
        // of the page is built the same way for both registers.
        var card = _booksRegister == "card";
        var tabs = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        tabs.Children.Add(books.CreateRegisterButton("bank", "Bank account", 0));
        tabs.Children.Add(books.CreateRegisterButton("card", "Credit card", 1));
        page.Children.Add(tabs);

        // The range boxes start from the last range that was shown and are stored on books, not as
        // locals, so they stay reachable from books after this method returns.
        books.fromBox = new TextBox { Text = _booksShownFrom, Watermark = "From", MinHeight = 40, FontSize = 14, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(10) };
        books.toBox = new TextBox { Text = _booksShownTo, Watermark = "To", MinHeight = 40, FontSize = 14, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(10) };
        var range = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 4, 0, 0) };
        range.Children.Add(books.fromBox);
        var to = new TextBlock { Text = "to", Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = BrushOf("#64748B"), FontSize = 13 };
        Grid.SetColumn(to, 1);
        range.Children.Add(to);
        Grid.SetColumn(books.toBox, 2);
        range.Children.Add(books.toBox);
        page.Children.Add(range);

        books.tools = new WrapPanel { Orientation = Orientation.Horizontal };
        books.AddToolbarItem(BooksBarBtn("Show", "v", books.ApplyDateRangeAsync));
        if (!card)
        {
            books.AddToolbarItem(BooksBarBtn("Sync", "v", SyncBank));
            books.AddToolbarItem(BooksBarBtn("Stripe fees", "s", books.OpenFees));
            books.AddToolbarItem(BooksBarBtn("Grok", "g", books.OpenSuggestions));
            books.AddToolbarItem(BooksBarBtn("Import", "s", ImportBooks));
        }
        // Label and style both follow the filter state: with _booksFilter set to "new" the button
        // reads "Uncategorized on" with style "v", otherwise "Uncategorized" with "s".
        books.AddToolbarItem(BooksBarBtn(_booksFilter == "new" ? "Uncategorized on" : "Uncategorized",
            _booksFilter == "new" ? "v" : "s", books.ToggleNewFilterAsync));
        books.AddToolbarItem(BooksBarBtn("Invoices", "s", books.OpenAccounting));
        page.Children.Add(books.tools);
        // The notice appears only when _booksFlash is non-empty; an empty string adds nothing to
        // the page.
        if (_booksFlash.Length > 0)
            page.Children.Add(new Border
            {
                Background = BrushOf("#FFFBEB"),
                BorderBrush = BrushOf("#FDE68A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 8),
                Child = new TextBlock
                {
                    Text = _booksFlash, TextWrapping = TextWrapping.Wrap,
                    Foreground = BrushOf("#78350F"), FontSize = 13
                }
            });

        // The kind check runs first so a missing, null or text balance shows "—" instead of being
        // passed to Money.
        var balance = data.TryGetProperty("balance", out var bv) && bv.ValueKind == JsonValueKind.Number
            ? Money(JsonFields.D(data, "balance")) : "—";
        var balanceAt = JsonFields.S(data, "balance_at");
        var total = JsonFields.I(data, "total");
        // Page and page count are clamped to at least 1, so a missing or zero value gives page 1
        // of 1 and hides both Prev and Next.
        books.pageNo = Math.Max(1, JsonFields.I(data, "page"));
        var pages = Math.Max(1, JsonFields.I(data, "pages"));
        var shown = JsonFields.List(data, "rows").Count;

        page.Children.Add(new Border
        {
            Background = BrushOf("#F5F3FF"),
            BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 10),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "BALANCE", FontSize = 11, FontWeight = FontWeight.Black,
                        Foreground = BrushOf("#5B21B6") },
                    new TextBlock { Text = balance, FontSize = 26, FontWeight = FontWeight.Black,
                        Foreground = BrushOf("#111827") },
                    new TextBlock { Text = balanceAt, FontSize = 12, Foreground = BrushOf("#64748B"),
                        IsVisible = balanceAt.Length > 0 }
                }
            }
        });

        books.SearchBox = new TextBox
        {
            Watermark = "Description, check number, payee, amount", Text = _booksQ,
            MinHeight = 42, FontSize = 14, Padding = new Thickness(12, 8),
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Background = Brushes.White
        };
        books.SearchBox.KeyDown += books.OnSearchKeyDown;
        page.Children.Add(books.SearchBox);
        // The range assumes 40 rows per page: on page 3 with 25 rows and a total of 105 it reads
        // "Showing 81–105 of 105". A zero total reads "0 matches" during a search, otherwise "0
        // lines".
        var shownText = total == 0
            ? (_booksQ.Length > 0 ? "0 matches" : "0 lines")
            : $"Showing {(books.pageNo - 1) * 40 + 1}–{(books.pageNo - 1) * 40 + shown} of {total}";
        var pager = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pager.Children.Add(new TextBlock
        {
            Text = shownText, FontSize = 13, Foreground = BrushOf("#57534E"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        var pageRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Prev appears only after page 1 and Next only before the last page, so a single page
        // shows neither.
        if (books.pageNo > 1) pageRow.Children.Add(BooksBarBtn("Prev", "s", books.GoToPreviousPageAsync));
        if (books.pageNo < pages) pageRow.Children.Add(BooksBarBtn("Next", "s", books.GoToNextPageAsync));
        Grid.SetColumn(pageRow, 1);
        pager.Children.Add(pageRow);
        page.Children.Add(pager);

        var rows = JsonFields.List(data, "rows");
        // The empty message prefers the search text, then the card register, then the plain
        // date-range wording.
        if (rows.Count == 0)
            page.Children.Add(new TextBlock
            {
                Text = _booksQ.Length > 0 ? $"No matches for “{_booksQ}”."
                    : card ? "No credit-card lines in this range." : "Nothing in this date range yet.",
                Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
            });
        // The flag flips before it is read, so the first card is tinted green, the second white,
        // and so on.
        var stripe = false;
        foreach (var r in rows)
        {
            // Clone gives an element that does not depend on the document behind data, so the
            // row's handlers can still read it after that document is released.
            var snap = r.Clone();
            var line = new BookLineContext { Owner = books, snap = snap };
            stripe = !stripe;
            var amt = JsonFields.D(snap, "amount");
            var payee = JsonFields.S(snap, "payee");
            // The heading falls back to the description when there is no payee, and the branch at
            // the "No description" text covers rows with neither.
            if (payee.Length == 0) payee = JsonFields.S(snap, "description");
            var desc = JsonFields.S(snap, "description");
            // A row counts as uncategorized if its account id is below 1 or its status is "new";
            // for example account 0 from the card while pending reads "Needs a category  ·  Card
            // ·  Pending".
            var tag = JsonFields.I(snap, "account_id") < 1 || JsonFields.S(snap, "status") == "new" ? "Needs a category" : "Posted";
            if (JsonFields.S(snap, "source") == "card") tag += "  ·  Card";
            if (JsonFields.B(snap, "pending")) tag += "  ·  Pending";
            var body = new StackPanel { Spacing = 6 };
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            head.Children.Add(new TextBlock
            {
                Text = Pretty(JsonFields.S(snap, "date")), FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#475569"), VerticalAlignment = VerticalAlignment.Center
            });
            // Negative amounts are red and zero or positive amounts green.
            var amount = new TextBlock
            {
                Text = Money(amt), FontSize = 18, FontWeight = FontWeight.Black,
                Foreground = BrushOf(amt < 0 ? "#9F1239" : "#047857"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(amount, 1);
            head.Children.Add(amount);
            body.Children.Add(head);
            body.Children.Add(new TextBlock
            {
                Text = payee.Length > 0 ? payee : "No description",
                FontSize = 15, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#0F172A"),
                TextWrapping = TextWrapping.Wrap
            });
            // The description gets its own line only when a payee exists and the text differs;
            // otherwise the heading above already shows it.
            if (JsonFields.S(snap, "payee").Length > 0 && desc.Length > 0 && desc != JsonFields.S(snap, "payee"))
                body.Children.Add(new TextBlock
                {
                    Text = desc, FontSize = 13, Foreground = BrushOf("#64748B"),
                    TextWrapping = TextWrapping.Wrap
                });
            body.Children.Add(new TextBlock { Text = tag, FontSize = 12, Foreground = BrushOf("#6D28D9") });
            // The line context gets the same payee-or-description fallback as the heading.
            line.payee = JsonFields.S(snap, "payee");
            if (line.payee.Length == 0) line.payee = desc;
            body.Children.Add(new TextBlock { Text = "CATEGORY", FontSize = 10, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#94A3B8") });
            // The picker starts on the row's current account id and is kept on the line context,
            // where its handlers can reach it.
            var cat = line.CategoryBox = BookCategory(accounts, JsonFields.I(snap, "account_id"));
            cat.HorizontalAlignment = HorizontalAlignment.Stretch;
            cat.MinWidth = 0;
            cat.MinHeight = 40;
            body.Children.Add(cat);
            body.Children.Add(new TextBlock { Text = "CLASS", FontSize = 10, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#94A3B8") });
            var cls = line.ClassBox = BookClass(classes, JsonFields.I(snap, "class_id"));
            cls.HorizontalAlignment = HorizontalAlignment.Stretch;
            cls.MinWidth = 0;
            // Lifting the width cap, set only on the class picker, lets Stretch fill the whole
            // card.
            cls.MaxWidth = double.PositiveInfinity;
            cls.MinHeight = 40;
            body.Children.Add(cls);
            var acts = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            // Both buttons are bound to this row's context, so each acts on its own snapshot and
            // pickers.
            acts.Children.Add(BooksBarBtn("Split", "s", line.RunSplit));
            var save = BooksBarBtn("Save", "v", line.CategorizeAsync);
            save.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(save, 1);
            acts.Children.Add(save);
            body.Children.Add(acts);
            page.Children.Add(new Border
            {
                Background = BrushOf(stripe ? "#F0FDF4" : "#FFFFFF"),
                BorderBrush = BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12),
                // Without this, a long payee or description can spill past the
                // card's rounded corners.
                ClipToBounds = true,
                Child = body
            });
        }
        // The footer is built only when there is more than one page; it shows "page / pages", e.g.
        // "2 / 5".
        if (pages > 1)
        {
            // Repeat Prev/Next at the foot so no one has to scroll back up.
            var foot = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            if (books.pageNo > 1) foot.Children.Add(BooksBarBtn("Prev", "s", books.GoBackOnePageAsync));
            foot.Children.Add(new TextBlock
            {
                Text = $"{books.pageNo} / {pages}", VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrushOf("#44403C")
            });
            if (books.pageNo < pages) foot.Children.Add(BooksBarBtn("Next", "s", books.GoForwardOnePageAsync));
            page.Children.Add(foot);
        }
        // The new line's date starts as today in yyyy-MM-dd form and can be edited before adding.
        books.date = new TextBox { Text = DateTime.Today.ToString("yyyy-MM-dd"), Watermark = "Date", MinHeight = 40, FontSize = 14, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(10) };
        books.descBox = new TextBox { Watermark = "What was this?", MinHeight = 40, FontSize = 14, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(10) };
        books.amtBox = new TextBox { Watermark = "Amount, negative if money out", MinHeight = 40, FontSize = 14, Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(10) };
        // The add-line pickers start with id 0 instead of a row's id, and are stored on books next
        // to the date, description and amount boxes.
        books.addCat = BookCategory(books.accounts, 0);
        books.addCat.HorizontalAlignment = HorizontalAlignment.Stretch;
        books.addCat.MinWidth = 0;
        books.addCat.MinHeight = 40;
        books.addCls = BookClass(classes, 0);
        books.addCls.HorizontalAlignment = HorizontalAlignment.Stretch;
        books.addCls.MinWidth = 0;
        books.addCls.MaxWidth = double.PositiveInfinity;
        books.addCls.MinHeight = 40;
        // Full width like Date / Amount above.
        var addBtn = DeskBtn("Add", "#047857", books.AddTransactionAsync);
        // Stretch together with centred content keeps the label in the middle of the full-width
        // button.
        addBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        addBtn.HorizontalContentAlignment = HorizontalAlignment.Center;
        addBtn.MinHeight = 42;
        var add = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Add a line", FontSize = 15, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") },
                books.date, books.descBox, books.amtBox, books.addCat, books.addCls,
                addBtn
            }
        };
        page.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#E5E7EB"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12),
            Child = add
        });
    }
}
