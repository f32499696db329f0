using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    // ──────────────────────────── 🎁  GIFT CARDS ────────────────────────────
    /// <summary>
    /// Every gift card in the ledger, one row per card — searchable by the card
    /// itself, by who paid, and by who it was bought for.
    /// </summary>
    // A card's detail drawer: its fields, the customer it credits and, for admins, Revoke.
    private void GiftOpenDrawer(JsonElement row)
    {
        var d = new GiftDrawer { Owner = this, Body = new StackPanel { Spacing = 6, Width = 380 } };
        d.Body.Children.Add(new TextBlock { Text = "Gift card " + JsonFields.S(row, "code"), FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B") });
        d.AddRow("Amount", Money0(JsonFields.D(row, "amount")));
        d.AddRow("Status", JsonFields.S(row, "status"));
        d.AddRow("Purchased", ShortDate(JsonFields.S(row, "purchased")));
        d.AddRow("Expires", ShortDate(JsonFields.S(row, "expires")));
        d.AddRow("Recipient", JsonFields.S(row, "recipient"));
        d.AddRow("Email", JsonFields.S(row, "recipient_email"));
        d.AddRow("Address", JsonFields.S(row, "address"));
        d.AddRow("Paid by", JsonFields.S(row, "payer"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
        int cid = JsonFields.I(row, "client_id");
        if (cid > 0)
        {
            var edit = WhiteBtn("Open customer");
            edit.Click += new CustomerLink { clientId = cid, Parent = d }.OnEditClick;
            actions.Children.Add(edit);
        }
        if (OfficeAdmin())
        {
            var revoke = Solid("Revoke", "#BE123C");
            revoke.Click += new GiftRevokeHandler { id = JsonFields.I(row, "id"), code = JsonFields.S(row, "code"), Parent = d }.OnRevokeClick;
            actions.Children.Add(revoke);
        }
        d.Body.Children.Add(actions);
        ShowSheet(new ScrollViewer { Content = d.Body }, 440, true);
    }

    private void PaintGiftDesk(JsonElement data)
    {
        // With no host to draw into, nothing is built.
        if (_host == null) return;

        var page = new StackPanel { Spacing = 10, Margin = new Thickness(4, 8, 4, 12) };

        // ── Header ──
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var names = new StackPanel { Spacing = 2 };
        names.Children.Add(new TextBlock { Text = "Gift Cards", FontSize = 22, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") });
        names.Children.Add(new TextBlock
        {
            Text = "Every purchased card, the person who paid, the customer it credits, and the 12-month expiry.",
            FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, MaxWidth = 520
        });
        head.Children.Add(names);

        var kpis = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        void AddKpi(string value, string label)
        {
            var tile = new StackPanel { Spacing = 0 };
            tile.Children.Add(new TextBlock { Text = value, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") });
            tile.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = BrushOf("#64748B") });
            kpis.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6), Child = tile });
        }

        // Counts use the invariant culture so the digits do not depend on the machine's locale.
        AddKpi(JsonFields.I(data, "cards").ToString(CultureInfo.InvariantCulture), "Cards");
        AddKpi(Money0(JsonFields.D(data, "face")), "Face value");
        AddKpi(JsonFields.I(data, "unexpired").ToString(CultureInfo.InvariantCulture), "Unexpired");
        AddKpi(JsonFields.I(data, "expired").ToString(CultureInfo.InvariantCulture), "Expired");
        Grid.SetColumn(kpis, 1);
        head.Children.Add(kpis);
        page.Children.Add(head);

        // ── Search ──
        var box = new TextBox
        {
            Text = _giftQuery,
            Watermark = "Type a name, email, or address…",
            MinHeight = CalSlot, Background = Brushes.White, Foreground = BrushOf("#0F172A"),
            BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 4)
        };
        var suggest = new StackPanel { Spacing = 0 };
        var suggestBox = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            IsVisible = false, Child = suggest
        };

        // Suggestions come from the desk's search context (MainWindow.GiftDeskHandlers.cs).
        var gd = new GiftDeskContext { Owner = this, data = data, box = box, suggest = suggest, suggestBox = suggestBox, kpis = kpis };
        box.TextChanged += (_, _) => gd.RefreshSuggestions();
        var search = new Button { Content = "Search", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8) };
        // Only Search commits the query. Typing just refreshes suggestions, and _giftQuery
        // outlives the Reload that redraws this page with it.
        search.Click += (_, _) => { _giftQuery = box != null ? box.Text ?? "" : ""; PaintGiftDesk(data); };
        var clear = new Button { Content = "Clear", Background = Brushes.White, Foreground = BrushOf("#334155"), FontWeight = FontWeight.Bold, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8) };
        clear.Click += (_, _) => { _giftQuery = ""; PaintGiftDesk(data); };

        var search_row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto") };
        var gifts = new StackPanel { Spacing = 0 };
        gifts.Children.Add(box);
        gifts.Children.Add(suggestBox);
        search_row.Children.Add(gifts);
        Grid.SetColumn(search, 1);
        search.Margin = new Thickness(8, 0, 0, 0);
        search_row.Children.Add(search);
        Grid.SetColumn(clear, 2);
        clear.Margin = new Thickness(8, 0, 0, 0);
        search_row.Children.Add(clear);

        var pub = JsonFields.S(data, "public_url");
        // Without a public_url the button is left out, and its Auto column collapses to nothing.
        if (pub.Length > 0)
        {
            var open = new Button { Content = "Public purchase page", Background = Brushes.White, Foreground = BrushOf("#334155"), FontWeight = FontWeight.Bold, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8), Margin = new Thickness(8, 0, 0, 0) };
            open.Click += (_, _) => OpenBrowser(pub);
            Grid.SetColumn(open, 3);
            search_row.Children.Add(open);
        }
        page.Children.Add(search_row);

        // ── Table + detail ──
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,320") };
        body.Children.Add(GiftTable(data));
        var detail = GiftDetail();
        Grid.SetColumn(detail, 2);
        body.Children.Add(detail);
        page.Children.Add(body);

        // The old page is cleared only once the new one is fully built.
        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer { Content = page, Background = BrushOf("#F5F3FF") });
    }

    /// <summary>Who a row is really about: the recipient if there is one, else the payer.</summary>
    private static string GiftWho(JsonElement row)
    {
        // A gift card is for whoever it names, not whoever paid.  Show that one.
        var who = JsonFields.S(row, "recipient");
        if (who.Length == 0) who = JsonFields.S(row, "payer");
        return who;
    }

    /// <summary>
    /// Rows that match the search box.  Empty query keeps the whole ledger.
    /// Matches the card code, both names, both emails, both phones, and the
    /// address.
    /// </summary>
    private List<JsonElement> FilteredGifts(string q)
    {
        // A null or all-whitespace query counts as empty.
        q = (q ?? "").Trim();
        // This returns a copy, so callers never hold the live _giftRows list.
        if (q.Length == 0) return _giftRows.ToList();
        return _giftRows.Where(r => GiftHay(r).Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Fields are joined with spaces, so a query containing a space can match across two
    /// neighbouring fields, for example the end of a name and the start of an email.
    /// </summary>
    private static string GiftHay(JsonElement r) => string.Join(" ",
        JsonFields.S(r, "code"), JsonFields.S(r, "payer"), JsonFields.S(r, "payer_email"), JsonFields.S(r, "payer_phone"),
        JsonFields.S(r, "recipient"), JsonFields.S(r, "recipient_email"), JsonFields.S(r, "recipient_phone"), JsonFields.S(r, "address"));

    /// <summary>
    /// The actual table.  One row per card.
    /// </summary>
    private Control GiftTable(JsonElement data)
    {
        // One widths string drives the header AND every row, so a column
        // can never drift out of alignment with its own heading.  The delete
        // column only exists for an admin.
        string widths = OfficeAdmin()
            ? "36,*,90,90,1.3*,1.1*,90"
            : "*,90,90,1.3*,1.1*,90";
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(widths),
        };
        int col = 0;

        void AddHeader(string text)
        {
            var cell = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center };
            // Columns are handed out in call order, so the number and order of AddHeader calls
            // must match the widths string: 7 for an admin (blank over the ×), 6 otherwise.
            Grid.SetColumn(cell, col++);
            head.Children.Add(cell);
        }

        // This blank heading occupies the 36-wide column that holds each row's × button.
        if (OfficeAdmin()) AddHeader("");
        AddHeader("CARD"); AddHeader("PURCHASED"); AddHeader("EXPIRES");
        AddHeader("RECIPIENT / CUSTOMER");
        AddHeader("PURCHASED BY"); AddHeader("STATUS");
        var stack = new StackPanel { Spacing = 0 };
        stack.Children.Add(new Border { Background = BrushOf("#F5F3FF"), Padding = new Thickness(0, 8), Child = head });

        var rows = FilteredGifts(_giftQuery);
        // The empty message tells "nothing matched" apart from "no cards at all".
        if (rows.Count == 0)
            stack.Children.Add(new TextBlock
            {
                Text = _giftQuery.Length > 0 ? "No cards match that search." : "No gift cards yet.",
                Margin = new Thickness(12), Foreground = BrushOf("#64748B")
            });

        for (int r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            int id = JsonFields.I(row, "id");
            // The highlight is matched by card id, not by position. _giftPick indexes the full
            // ledger, while r counts only the filtered rows, so the two positions differ whenever
            // a search is active.
            var picked = _giftPick >= 0 && _giftPick < _giftRows.Count
                         && JsonFields.I(_giftRows[_giftPick], "id") == id;
            // Reset for every row, so each row lays out from column 0 the same way the header
            // does.
            int rowCol = 0;

            var gift_grid = new Grid { ColumnDefinitions = new ColumnDefinitions(widths) };

            void AddCell(string text, bool strong)
            {
                var cell = new TextBlock
                {
                    Text = text, FontSize = 12,
                    FontWeight = strong ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = BrushOf("#334155"), Margin = new Thickness(8, 0),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
                };
                // Cells take the next free column, so the revoke button and the code box must be
                // added before these calls.
                Grid.SetColumn(cell, rowCol++);
                gift_grid.Children.Add(cell);
            }

            // ── Revoke ──  Admin-only.  "×" is a Delete in every app a person has.
            if (OfficeAdmin())
            {
                // The code is captured per row next to id, so each × revokes its own card and not
                // the last row drawn.
                string ccode = JsonFields.S(row, "code");
                var miss = new Button
                {
                    Content = new TextBlock { Text = "×", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#BE123C"), HorizontalAlignment = HorizontalAlignment.Center },
                    Width = 28, Height = 28, Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0), Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                miss.Click += async (_, e) =>
                {
                    // The × sits inside the row's own Button, and Click bubbles. Marking it
                    // handled stops the same click from also opening the detail drawer for the
                    // card being revoked.
                    e.Handled = true;
                    await RevokeGift(id, ccode);
                };
                Grid.SetColumn(miss, rowCol++);
                gift_grid.Children.Add(miss);
            }

            var code_box = new StackPanel { Margin = new Thickness(8, 0), VerticalAlignment = VerticalAlignment.Center };
            code_box.Children.Add(new TextBlock { Text = JsonFields.S(row, "code"), FontWeight = FontWeight.Black, FontSize = 12, Foreground = BrushOf("#1E1B4B") });
            code_box.Children.Add(new TextBlock { Text = Money0(JsonFields.D(row, "amount")), FontSize = 11, Foreground = BrushOf("#64748B") });
            Grid.SetColumn(code_box, rowCol++); gift_grid.Children.Add(code_box);

            AddCell(ShortDate(JsonFields.S(row, "purchased")), false);
            AddCell(ShortDate(JsonFields.S(row, "expires")), false);
            // Recipient and payer get their own columns here, each with a dash when blank, rather
            // than the single fallback GiftWho picks.
            AddCell(JsonFields.S(row, "recipient").Length > 0 ? JsonFields.S(row, "recipient") : "—", false);
            AddCell(JsonFields.S(row, "payer").Length > 0 ? JsonFields.S(row, "payer") : "—", false);

            var pill = GiftPill(JsonFields.S(row, "status"), JsonFields.I(row, "expired") == 1);
            // Status is always the last column. Nothing follows it, so rowCol is not advanced.
            Grid.SetColumn(pill, rowCol); pill.Margin = new Thickness(8, 0); pill.VerticalAlignment = VerticalAlignment.Center;
            gift_grid.Children.Add(pill);

            // One real snapshot per row, handed straight to GiftOpenDrawer.
            var snap = row.Clone();

            var bar = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0, 8),
                Background = picked ? BrushOf("#EDE9FE") : (r % 2 == 0 ? Brushes.White : BrushOf("#F8FAFC")),
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = gift_grid,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            bar.Click += (_, _) => GiftOpenDrawer(snap);
            stack.Children.Add(bar);
        }

        return new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14), ClipToBounds = true, Child = stack
        };
    }

    private static Border GiftPill(string status, bool expired)
    {
        // Expired overrides any status. "credited" is matched ignoring case, and every other
        // status, including an empty one, gets the amber colours.
        var t = expired ? "#9F1239" : status.Equals("credited", StringComparison.OrdinalIgnoreCase) ? "#065F46" : "#92400E";
        var b = expired ? "#FFE4E6" : status.Equals("credited", StringComparison.OrdinalIgnoreCase) ? "#D1FAE5" : "#FEF3C7";
        // An empty status reads as PURCHASED. Any other status is shown as-is, upper-cased.
        var w = expired ? "Expired" : (status.Length == 0 ? "purchased" : status);
        return new Border
        {
            Background = BrushOf(b), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = w.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf(t) }
        };
    }
}
