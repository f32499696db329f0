using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ========= CLIENTS =========

    private Control FilterLegend(JsonElement data)
    {
        var wrap = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        void chip(string label, string fill, string border, string ink, bool on, Action click)
        {
            var b = new Border
            {
                Background = BrushOf(fill), CornerRadius = new CornerRadius(11),
                BorderBrush = BrushOf(border), BorderThickness = new Thickness(on ? 2.0 : 0.6),
                Padding = new Thickness(10, 2), Margin = new Thickness(2),
                Cursor = new Cursor(StandardCursorType.Hand), Child = new TextBlock
                { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold,
                  Foreground = BrushOf(ink), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
            };
            // PointerPressed, not Tapped: the chips sit inside the filter
            // flyout, which dismisses on the press.
            b.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
                (_, _) => click(), Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            wrap.Children.Add(b);
        }
        void heading(string label) => wrap.Children.Add(new Border
        {
            Width = 130,
            Child = new TextBlock { Text = label, FontSize = 9, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#94A3B8"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
        });
        void reload() { _ = RenderClientsBoard(); }
        heading("STATUS");
        // Pressing the chip that is already on switches it off, which returns to "" and so lights
        // All.
        chip("Active", "#ECFDF5", "#6EE7B7", "#065F46", _clientStatus == "Active",
            () => { _clientStatus = _clientStatus == "Active" ? "" : "Active"; reload(); });
        chip("Lead", "#FFFBEB", "#FCD34D", "#92400E", _clientStatus == "Lead",
            () => { _clientStatus = _clientStatus == "Lead" ? "" : "Lead"; reload(); });
        chip("Former", "#F8FAFC", "#CBD5E1", "#334155", _clientStatus == "Former",
            () => { _clientStatus = _clientStatus == "Former" ? "" : "Former"; reload(); });
        // Highlighted whenever no status is chosen.
        chip("All", "#FFFFFF", "#CBD5E1", "#111827", _clientStatus.Length == 0,
            () => { _clientStatus = ""; reload(); });
        heading("STAFF");
        // "All" means no staff chosen; choosing a staff chip replaces it,
        // choosing it again puts it back.
        chip("All", "#F5F3FF", "#C4B5FD", "#5B21B6", _clientStaff.Length == 0,
            () => { _clientStaff = ""; reload(); });
        chip("Unassigned", "#FFFFFF", "#CBD5E1", "#111827", _clientStaff == "Unassigned",
            () => { _clientStaff = _clientStaff == "Unassigned" ? "" : "Unassigned"; reload(); });
        // At most the first 12 staff names get a chip.
        foreach (var s in JsonFields.Strings(data, "staff").Take(12))
        {
            var snap = s;
            chip(snap, "#FFFFFF", "#CBD5E1", "#111827", _clientStaff == snap,
                () => { _clientStaff = _clientStaff == snap ? "" : snap; reload(); });
        }
        heading("TYPE");
        // Type values are lower case, unlike the status values. The comparisons are exact, so the
        // case must match.
        chip("Recurring", "#E0F2FE", "#7DD3FC", "#075985", _clientKind == "recurring",
            () => { _clientKind = _clientKind == "recurring" ? "" : "recurring"; reload(); });
        chip("Paid", "#ECFDF5", "#6EE7B7", "#065F46", _clientKind == "paid",
            () => { _clientKind = _clientKind == "paid" ? "" : "paid"; reload(); });
        chip("Unpaid", "#FFF1F2", "#FECDD3", "#9F1239", _clientKind == "unpaid",
            () => { _clientKind = _clientKind == "unpaid" ? "" : "unpaid"; reload(); });
        return new Border
        {
            Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 4, 6, 6), Child = wrap,
        };
    }

    // Client search: one box searches name, email, phone, and address; the
    // letter bar below it jumps by last name.
    private Control SearchRow()
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(ClientSearchBox("Search name, email, phone, or address"));
        var bar = LetterBar();
        bar.ClipToBounds = true;
        stack.Children.Add(bar);
        return stack;
    }

    // Last-name strip: "All" clears the search, each letter searches by it.
    private Border LetterBar()
    {
        var letters = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        void pill(string label, string q)
        {
            var b = new Border
            {
                Background = BrushOf("#DBEAFE"), CornerRadius = new CornerRadius(12),
                BorderBrush = BrushOf("#0F172A"),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(8, 4), Margin = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold,
                    Foreground = BrushOf("#334155"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                },
            };
            // Sets the last-name letter straight away with no delay, and always goes back to page 1.
            b.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent,
                (_, _) => { _clientLetter = q; _clientPage = 1; _ = RenderClientsBoard(); },
                Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            letters.Children.Add(b);
        }
        // Without the label nothing said the letters filter by last name.
        letters.Children.Add(new TextBlock
        {
            Text = "Last name", FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
        });
        pill("All", "");
        // Gives 26 letter pills after All, and each one lists the last names that start with it.
        for (char c = 'A'; c <= 'Z'; c++) pill(c.ToString(), c.ToString());
        return new Border
        {
            Background = BrushOf("#DBEAFE"),
            BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 4),
            Child = letters,
        };
    }

    private void QueueClientSearch(TextBox box, bool now = false)
    {
        // Null text counts as an empty query, which lists everything.
        var q = box.Text?.Trim() ?? "";
        // A find counter rather than a shared task: every keystroke bumps it,
        // so an earlier wait that wakes up late is ignored.
        _ = RunClientSearch(++_clientFind, q, now);
    }

    // A client row's fill under the pointer.
    private static IBrush Hover => BrushOf("#EEF2FF");

    // Run after a client-list repaint when a page or search changes; nothing is hooked by default.
    private Action JumpOnPage;

    private async Task RunClientSearch(int find, string q, bool now)
    {
        // Enter skips the delay but still goes through the counter check below.
        if (!now) await Task.Delay(250);
        // A newer keystroke has bumped the counter during the wait, so this search is out of date
        // and is dropped.
        if (find != _clientFind) return;
        // Compared after trimming, so a search that only adds spaces keeps the current page.
        var changed = q != _clientQuery;
        _clientQuery = q;
        // A new search starts at the top. Paging, and only paging, leaves the
        // page number alone.
        if (changed) _clientPage = 1;
        await RenderClientsBoard();
        // Runs after the repaint, so the jump reaches the new rows.
        JumpOnPage?.Invoke();
    }

    private Control ClientSearchBox(string watermark)
    {
        var box = new TextBox
        {
            Text = _clientQuery,
            Watermark = watermark,
            // Transparent: the box and the X share one framed pill below.
            Background = Avalonia.Media.Brushes.Transparent,
            Height = CalSlot,
            Foreground = BrushOf("#0F172A"), CaretBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), Padding = new Thickness(10, 8, 4, 0), FontSize = 15,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        var clear = new Button
        {
            Content = new TextBlock
            {
                Text = "X",
                // Red, to read as delete.
                Foreground = BrushOf("#DC2626"),
                FontWeight = FontWeight.Black, FontSize = 16,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
            Width = 28, Height = 28, Padding = new Thickness(0), Margin = new Thickness(0, 0, 4, 0),
            Background = Avalonia.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsVisible = _clientQuery.Length > 0,
            // Centred on the box, not stretched to it.
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        clear.Classes.Add("quiet");
        // Emptying the text fires TextChanged, which hides the X and queues the reload.
        clear.Click += (_, _) => box.Text = "";
        // Shown once there is text to clear.
        box.TextChanged += (_, _) =>
        {
            // Kept in step on every edit, including edits made by the X button.
            clear.IsVisible = (box.Text ?? "").Length > 0;
            QueueClientSearch(box);
        };
        // Enter searches at once instead of waiting out the 250ms delay.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter)
        {
            // Marked handled so the Enter key goes no further once it has started the search.
            e.Handled = true;
            QueueClientSearch(box, now: true);
        } };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = Avalonia.Media.Brushes.Transparent,
        };
        grid.Children.Add(box);
        // X column: the box fills the rest.
        Grid.SetColumn(clear, 1);
        grid.Children.Add(clear);
        // One frame for the field AND its X.
        return new Border
        {
            Background = BrushOf("#DBEAFE"),
            BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = false,
            Height = CalSlot + 6,
            Child = grid,
        };
    }

    // List paging footer: range on the left, the buttons at the far right.
    private Control PagerBar()
    {
        _clientPager = new TextBlock { Text = "", FontSize = 12, Foreground = BrushOf("#334155"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        _clientPrev = WhiteBtn("Prev"); _clientNext = WhiteBtn("Next");
        // Never goes below page 1.
        _clientPrev.Click += async (_, _) => { _clientPage = Math.Max(1, _clientPage - 1); await RenderClientsBoard(); JumpOnPage?.Invoke(); };
        _clientNext.Click += async (_, _) => { _clientPage++; await RenderClientsBoard(); JumpOnPage?.Invoke(); };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        buttons.Children.Add(_clientPrev);
        buttons.Children.Add(_clientNext);
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Children.Add(_clientPager);
        Grid.SetColumn(buttons, 1);
        footer.Children.Add(buttons);
        return footer;
    }

    private void PaintClientRows(List<JsonElement> rows)
    {
        if (_clientList == null) return;
        // Closes any open flyout, since its row is about to be removed.
        if (_fly != null) _fly.IsOpen = false;  // rows were replaced under an open list
        _clientList.Children.Clear();
        // Tickbox 36, client takes the remaining width, tags 150, status 100, activity 120. The
        // header and rows must share one string to line up.
        var cols = "36,3*,150,100,120";    // shared: header and every row
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(cols), Margin = new Thickness(8, 2, 8, 4) };
        // A tickbox up the left, for doing the same thing to several customers.
        var all = new CheckBox
        {
            IsChecked = rows.Count > 0 && rows.All(r => _clientPicked.Contains(JsonFields.I(r, "id"))),
        };
        all.IsCheckedChanged += (_, _) =>
        {
            foreach (var r in rows)
                if (all.IsChecked == true) _clientPicked.Add(JsonFields.I(r, "id"));
                else _clientPicked.Remove(JsonFields.I(r, "id"));
            // Repaints the whole list so each row tickbox shows the new state. This also replaces
            // this header box.
            PaintClientRows(rows);
        };
        head.Children.Add(all);
        void AddHeaderCell(string text, int col)
        {
            var cell = new TextBlock
            {
                Text = text, FontSize = 11, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#64748B"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            Grid.SetColumn(cell, col);
            head.Children.Add(cell);
        }
        AddHeaderCell("Client", 1);
        AddHeaderCell("Tags", 2);
        AddHeaderCell("Status", 3);
        AddHeaderCell("Last activity", 4);
        _clientList.Children.Add(head);
        // The header stays above the message, so the select-all box still shows.
        if (rows.Count == 0)
        {
            _clientList.Children.Add(Empty("No matching customers."));
            return;
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            var cid = JsonFields.I(r, "id");
            var mail = JsonFields.S(r, "email");
            // Keyed by id. A row with no email leaves any address already stored for that id in
            // place.
            if (mail.Length > 0) _clientMails[cid] = mail;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions(cols), Margin = new Thickness(8, 0) };
            var pick = new CheckBox
            {
                IsChecked = _clientPicked.Contains(cid),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            pick.IsCheckedChanged += (_, _) =>
            {
                if (pick.IsChecked == true) _clientPicked.Add(cid);
                else _clientPicked.Remove(cid);
            };
            row.Children.Add(pick);
            // Clone gives an element that stays valid after its parent JsonDocument is gone, which
            // the action and open closures need.
            var snap = r.Clone();
            // Identity on top, the row's actions under it.
            var body = new StackPanel { Spacing = 0 };
            var ident = ClientBlock(snap, () => _ = OpenClientEditor(cid));
            body.Children.Add(ident);
            body.Children.Add(RowActions(snap));
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            var signals = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            if (JsonFields.S(r, "type").Length > 0) signals.Children.Add(Pill(JsonFields.S(r, "type"), "#EDE9FE", "#5B21B6"));
            if (JsonFields.B(r, "recurring")) signals.Children.Add(Pill("Recurring", "#E0F2FE", "#075985"));
            // Unpaid wins. A row flagged both unpaid and paid shows only Due.
            if (JsonFields.B(r, "unpaid")) signals.Children.Add(Pill("Due", "#FFE4E6", "#9F1239"));
            else if (JsonFields.B(r, "paid")) signals.Children.Add(Pill("Paid", "#D1FAE5", "#065F46"));
            Grid.SetColumn(signals, 2);
            row.Children.Add(signals);
            var status = JsonFields.S(r, "status");
            var pill = status == "Lead" ? Pill(status, "#FEF3C7", "#92400E")
                    : status == "Former" ? Pill(status, "#E2E8F0", "#334155")
                    : Pill(status.Length == 0 ? "Active" : status, "#D1FAE5", "#065F46");
            pill.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            pill.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            Grid.SetColumn(pill, 3);
            row.Children.Add(pill);
            var action = new TextBlock
            {
                Text = ShortDate(JsonFields.S(r, "activity")), FontSize = 14, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#475569"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            Grid.SetColumn(action, 4);
            row.Children.Add(action);
            // Two tones, so the row boundaries read apart.
            var stripe = new Border
            {
                Background = i % 2 != 0 ? BrushOf("#F8FAFC") : Avalonia.Media.Brushes.White,
                Padding = new Thickness(0, 6),
                BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1),
                // The stripe is the whole clicking surface of the row: one click
                // opens the customer.
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = row,
            };
            // Taken before any hover, so leaving the row puts back its own stripe colour and not
            // the hover brush.
            var tone = stripe.Background;
            stripe.PointerEntered += (_, _) => stripe.Background = Hover;
            stripe.PointerExited += (_, _) => stripe.Background = tone;
            // The hover card beside the client's name (ClientRow, MainWindow.ClientBoardRows.cs).
            var hover = new ClientRow { ident = ident, snap = snap, Scope = new ClientRowsScope { Window = this } };
            stripe.PointerEntered += hover.OnRowPointerEntered;
            stripe.PointerExited += hover.OnRowPointerExited;
            // Zero means not yet opened. TickCount64 counts up from system start, so the first
            // press is normally far more than 500 ms past zero.
            long opened = 0;
            // Registered for the tunnel phase and for handled events too, so the stripe sees the
            // press before any control inside the row does; a press on the row's own buttons and
            // boxes (the pick box, Call, the menu) is left to them, as ClientRow.OnRowPressed does.
            stripe.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (InChrome(e.Source)) return;
                var now = Environment.TickCount64;
                // Milliseconds from Environment.TickCount64, kept per row. A press at 10,000 opens
                // the customer, one at 10,300 is ignored, and one at 10,600 opens again.
                if (now - opened < 500) return;     // a double-click cannot open twice
                opened = now;
                _ = OpenClientEditor(cid);
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            _clientList.Children.Add(stripe);
        }
    }
}
