/*
 * Builds the portal-login list in the client panel, the side-sheet editor for one login, and
 * helpers for the client overlay and bordered editor tables. PaintPortal rebuilds _clientList from
 * the "rows" array, and each row opens OpenPortalUser with a cloned snapshot of its JSON. The
 * editor's buttons send their changes through DoPortal, which maps a verb to an op, calls the
 * "portal" API, reports the answer as a toast and then reloads the list with FillClientRows.
 * ShowClientSheet and CloseClientSheet share _overlay and the _clientSheet flag, so closing does
 * nothing unless the sheet was shown first. EditorTable stacks rows of ready-made controls under
 * equal star columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Clears and rebuilds the whole list on each call, and returns early if the list panel does
    /// not exist yet. The header and every row use the same "2*,2*,*,*,Auto" columns so they line
    /// up; the Auto column holds each row's Manage button and has no header label.
    /// </summary>
    private void PaintPortal(JsonElement data)
    {
        if (_clientList == null) return;
        _clientList.Children.Clear();
        var rows = JsonFields.List(data, "rows");

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,2*,*,*,Auto"), Margin = new Thickness(4, 2, 4, 6) };
        void AddUppercaseHeaderCell(string t, int c)
        {
            var b = new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") };
            Grid.SetColumn(b, c);
            head.Children.Add(b);
        }
        AddUppercaseHeaderCell("User", 0); AddUppercaseHeaderCell("Client link", 1); AddUppercaseHeaderCell("Status", 2); AddUppercaseHeaderCell("Last login", 3);
        _clientList.Children.Add(head);

        // The count line goes in before the empty check, so an empty result shows "0 portal
        // logins" above the empty message.
        _clientList.Children.Add(new TextBlock { Text = rows.Count + " portal logins", FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = BrushOf("#64748B"), Margin = new Thickness(4, 0, 0, 6) });

        if (rows.Count == 0)
        {
            _clientList.Children.Add(Empty("No portal logins match."));
            return;
        }

        foreach (var w in rows)
        {
            // Cloning gives an element that stays valid after the source JsonDocument is gone,
            // which the click handlers below rely on because they run later.
            var snap = w.Clone();
            bool active = JsonFields.B(snap, "active");
            string name = JsonFields.S(snap, "name").Length > 0 ? JsonFields.S(snap, "name") : JsonFields.S(snap, "email");
            string em = JsonFields.S(snap, "email");
            string who = name;
            if (em.Length > 0 && !who.Equals(em, StringComparison.OrdinalIgnoreCase))
                who += "\n" + em;
            // Link order: the client name, else "#" plus client_id (for example "#42"), else "Not
            // linked".
            string link = JsonFields.S(snap, "client").Length > 0 ? JsonFields.S(snap, "client")
                : JsonFields.S(snap, "client_id").Length > 0 ? "#" + JsonFields.S(snap, "client_id") : "Not linked";
            string last = JsonFields.S(snap, "last_login").Length == 0 ? "never" : JsonFields.S(snap, "last_login");

            var manage = Solid("Manage", "#6D28D9");
            manage.Margin = new Thickness(8, 0, 6, 0);
            manage.Padding = new Thickness(10, 6);
            // Both the Manage button and the whole row card open the same editor with the same
            // snapshot.
            manage.Click += delegate { OpenPortalUser(snap); };

            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,2*,*,*,Auto") };
            void AddCell(string t, int c, bool bold)
            {
                // Null or empty text is shown as an em dash, so a cell never collapses to nothing.
                var b = new TextBlock { Text = (t ?? "").Length > 0 ? t : "—", FontSize = 13,
                    FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = BrushOf(bold ? "#0F172A" : "#374151"), VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0, 6, 0) };
                Grid.SetColumn(b, c);
                line.Children.Add(b);
            }
            AddCell(who, 0, true);
            AddCell(link, 1, false);
            // Green "Active" pill for active logins, grey "Off" pill otherwise.
            var st = Pill(active ? "Active" : "Off", active ? "#D1FAE5" : "#F1F5F9",
                active ? "#065F46" : "#64748B");
            st.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(st, 2);
            line.Children.Add(st);
            AddCell(last, 3, false);
            Grid.SetColumn(manage, 4);
            line.Children.Add(manage);

            var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(4, 8, 8, 8),
                Cursor = new Cursor(StandardCursorType.Hand) };
            card.Child = line;
            card.PointerPressed += delegate { OpenPortalUser(snap); };
            _clientList.Children.Add(card);
        }
        _clientList.Children.Add(new TextBlock { Margin = new Thickness(4, 10, 4, 4),
            Text = "Click an account to manage it. Deactivate blocks login but keeps the account. Delete removes the portal login only, not the customer or invoices.",
            FontSize = 12, Foreground = BrushOf("#94A3B8"), TextWrapping = TextWrapping.Wrap });
    }

    /* ---------- side sheet detail ---------- */

    // Spreads the edit buttons across one row so every button shares the same width.
    private static Control PortalButtonLine(params Control[] items)
    {
        // Adds one 1* column per item, so N buttons each get 1/N of the width; with no items it
        // returns an empty grid.
        var cols = new ColumnDefinitions();
        var g = new Grid { Margin = new Thickness(0, 3, 0, 1) };
        for (int i = 0; i < items.Length; i++) cols.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        g.ColumnDefinitions = cols;
        for (int i = 0; i < items.Length; i++)
        {
            var ctl = items[i];
            ctl.HorizontalAlignment = HorizontalAlignment.Stretch;
            ctl.VerticalAlignment = VerticalAlignment.Center;
            // Every item after the first gets a 4px left gap.
            ctl.Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0);
            if (ctl is Button b)
            {
                b.Padding = new Thickness(3, 7);
                b.HorizontalContentAlignment = HorizontalAlignment.Center;
                // Only buttons whose content is a TextBlock get the smaller centred font; a button
                // with plain string content keeps its own text style.
                if (b.Content is TextBlock tb)
                {
                    tb.FontSize = 11;
                    tb.FontWeight = FontWeight.SemiBold;
                    tb.TextAlignment = TextAlignment.Center;
                    tb.TextWrapping = TextWrapping.NoWrap;
                }
            }
            Grid.SetColumn(ctl, i);
            g.Children.Add(ctl);
        }
        return g;
    }

    // One portal login change through the desktop_api portal action. The pairs are the keys as
    // key='value'; the verb names the op. An "open" reply's url goes to the browser.
    private async void DoPortal(string verb, params string[] pairs)
    {
        // Known verbs map to short op names; any other verb is sent lowercased, so "PORTAL_X"
        // becomes "portal_x".
        var op = verb switch
        {
            "PORTAL_UPDATE" => "save", "PORTAL_EMAIL" => "email", "PORTAL_SET_PASSWORD" => "password", "PORTAL_RESET" => "reset",
            "PORTAL_ACTIVE" => "active", "PORTAL_DELETE" => "delete", "PORTAL_OPEN" => "open", _ => verb.ToLowerInvariant()
        };
        var keys = new Dictionary<string, object?> { ["op"] = op };
        foreach (var pair in pairs)
        {
            // Splits at the first '=', so values may contain '='. A pair with no '=' or an empty
            // key is skipped, and a repeated key keeps its last value. Trim strips single quotes
            // at both ends, so "first_name='Ann'" sends first_name = Ann.
            int eq = pair.IndexOf('=');
            if (eq > 0) keys[pair[..eq]] = pair[(eq + 1)..].Trim('\'');
        }
        try
        {
            // The method is async void, so this catch is the only thing that handles failure; any
            // exception ends as a red toast with its message.
            var r = await _api.Call("portal", keys);
            // For "open" the reply's url goes to the browser, and the list is not reloaded.
            if (op == "open") { var url = JsonFields.S(r, "url"); if (url.Length > 0) OpenBrowser(url); else RespBox(false, "No portal link came back."); return; }
            // Shows the server's message, or "Saved." when none came back, then reloads the rows
            // so the list shows the change.
            RespBox(true, JsonFields.S(r, "message").Length > 0 ? JsonFields.S(r, "message") : "Saved.");
            await FillClientRows();
        }
        catch (Exception ex) { RespBox(false, ex.Message); }
    }

    // The answer to a portal change, in the foot strip.
    private void RespBox(bool ok, string text) => Toast(text, !ok);

    private void OpenPortalUser(JsonElement row)
    {
        int id = JsonFields.I(row, "id");
        // The first name is the text before the first space and the last name is everything after
        // it: "Mary Ann Lee" gives "Mary" and "Ann Lee". A name with no space leaves Last empty.
        var first = new TextBox { Text = (JsonFields.S(row, "name").Split(' ')).FirstOrDefault() ?? "", Watermark = "First" };
        string fullName = JsonFields.S(row, "name");
        int sp = fullName.IndexOf(' ');
        var last = new TextBox { Text = sp > 0 ? fullName.Substring(sp + 1) : "", Watermark = "Last" };
        var phone = new TextBox { Text = JsonFields.S(row, "phone"), Watermark = "Phone" };
        var clientId = new TextBox { Text = JsonFields.S(row, "client_id"), Watermark = "Client id" };
        var em = new TextBox { Text = JsonFields.S(row, "email"), Watermark = "Email" };
        var pass = new TextBox { Watermark = "New password (8+)", PasswordChar = '•' };
        StyleBox(first); StyleBox(last); StyleBox(phone); StyleBox(clientId); StyleBox(em); StyleBox(pass);
        var confirmBox = new TextBox { Watermark = "Confirm password", PasswordChar = '•' };
        StyleBox(confirmBox);
        // Read once when the sheet opens, so the toggle's label and the value it sends stay fixed
        // until the sheet is opened again.
        bool activeNow = JsonFields.B(row, "active");

        var save = Solid("Save profile", "#0B1F4B");
        // Each value is wrapped in quotes here, and DoPortal strips them again before sending.
        save.Click += (_, _) => DoPortal("PORTAL_UPDATE", $"id='{id}'", $"first_name='{first.Text}'", $"last_name='{last.Text}'",
            $"phone='{phone.Text}'", $"client_id='{clientId.Text}'");
        var efb = Solid("Save email", "#4338CA");
        efb.Click += (_, _) => DoPortal("PORTAL_EMAIL", $"id='{id}'", $"email='{em.Text}'");

        var client = WhiteBtn("Client profile");
        // A client id that is not a number opens the client editor with 0.
        client.Click += (_, _) => OpenClientEditor(int.TryParse(clientId.Text, out var ci) ? ci : 0);
        var jump = Solid("Open portal", "#059669");
        jump.Click += (_, _) => DoPortal("PORTAL_OPEN", $"id='{id}'");
        var msgs = Solid("Messages", "#0084FF");
        // Posted to the dispatcher at Background priority; when it runs, it closes the popup and
        // then opens messages.
        msgs.Click += (_, _) => Dispatcher.UIThread.Post(() => { ClosePop(); OpenMessages(null); }, DispatcherPriority.Background);

        var setPass = Solid("Set password", "#6D28D9");
        setPass.Click += (_, _) =>
        {
            // Only checks that the two boxes match; the 8-character minimum in the watermark is
            // not checked here.
            if (pass.Text != confirmBox.Text) { RespBox(false, "The two passwords do not match."); return; }
            DoPortal("PORTAL_SET_PASSWORD", $"id='{id}'", $"password='{pass.Text}'");
        };
        var reset = Solid("Reset link", "#0369A1");
        reset.Click += (_, _) => DoPortal("PORTAL_RESET", $"id='{id}'", "password_mode='link'");

        var toggle = Solid(activeNow ? "Deactivate" : "Activate", "#D97706");
        // Sends 0 to deactivate an active login and 1 to activate an inactive one.
        toggle.Click += (_, _) => DoPortal("PORTAL_ACTIVE", $"id='{id}'", $"active='{(activeNow ? 0 : 1)}'");

        var confirm = new TextBox { Watermark = "Type D", Width = 90 }; StyleBox(confirm);
        var del = Solid("Delete", "#DC2626");
        // The confirm text is sent exactly as typed, and the server's answer decides whether the
        // delete happens.
        del.Click += (_, _) => DoPortal("PORTAL_DELETE", $"id='{id}'", $"confirm='{confirm.Text}'");

        var head = new Border { Background = BrushOf("#047857"), CornerRadius = new CornerRadius(10, 10, 0, 0), Padding = new Thickness(12, 8) };
        var hs = new StackPanel();
        hs.Children.Add(new TextBlock { Text = JsonFields.S(row, "name").Length > 0 ? JsonFields.S(row, "name") : "Portal account",
            FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White });
        hs.Children.Add(new TextBlock { Text = JsonFields.S(row, "email") + "  ·  last login " + (JsonFields.S(row, "last_login").Length == 0 ? "never" : JsonFields.S(row, "last_login")),
            FontSize = 12, Foreground = BrushOf("#D1FAE5") });
        head.Child = hs;

        var stack = new StackPanel { Spacing = 6, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Stretch };
        stack.Children.Add(head);
        stack.Children.Add(new TextBlock { Text = "Deactivate blocks login but keeps the account. Delete removes the portal login only.",
            FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(Label("First name")); stack.Children.Add(first);
        stack.Children.Add(Label("Last name")); stack.Children.Add(last);
        stack.Children.Add(Label("Login email")); stack.Children.Add(em);
        stack.Children.Add(Label("Phone")); stack.Children.Add(phone);
        stack.Children.Add(Label("Linked client id")); stack.Children.Add(clientId);
        stack.Children.Add(PortalButtonLine(save, efb, client, jump, msgs)); // equal widths
        stack.Children.Add(Label("New password")); stack.Children.Add(pass);
        stack.Children.Add(Label("Confirm password")); stack.Children.Add(confirmBox);
        // same-size action line
        stack.Children.Add(PortalButtonLine(setPass, reset, toggle, confirm, del));

        // Shows the form as the side sheet, 580 wide.
        ShowSheet(stack, 580, true);
    }

    /// <summary>
    /// Opens the client card in the full-window overlay. Clicking outside the card closes it.
    /// Falls back to the side sheet when there is no overlay to draw into.
    /// </summary>
    private void ShowClientSheet(Control card)
    {
        // With no overlay the card falls back to the side sheet, using its own Width.
        if (_overlay == null) { ShowSheet(card, card.Width, false); return; }
        // Closes any open popup and clears its child, and marks the side sheet off, so only the
        // overlay is active.
        if (_pop != null) { _pop.IsLightDismissEnabled = true; _pop.IsOpen = false; _pop.Child = null; }
        _sheetOn = false;
        // Dark, semi-transparent tint; the colour string is in #AARRGGBB form.
        _overlay.Background = new SolidColorBrush(Color.Parse("#66000000"));
        var backdrop = new Border { Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch };
        // A transparent full-size backdrop sits under the card and catches clicks outside it.
        // Marking the press handled stops it from routing further.
        backdrop.PointerPressed += (_, e) => { CloseClientSheet(); e.Handled = true; };
        _overlay.Children.Clear();
        _overlay.Children.Add(backdrop);
        // The card is added after the backdrop so it draws on top and takes its own clicks.
        _overlay.Children.Add(card);
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
        // This flag is what lets CloseClientSheet run; it stays false after the side-sheet
        // fallback.
        _clientSheet = true;
    }

    private void CloseClientSheet()
    {
        // Does nothing unless the overlay sheet is showing, so a second close is harmless.
        if (!_clientSheet || _overlay == null) return;
        _clientSheet = false;
        ClosePropDialog();
        _overlay.IsVisible = false;
        _overlay.IsHitTestVisible = true;
        _overlay.Children.Clear();
    }

    /// <summary>Table cell text that trims with an ellipsis instead of running into the next column.</summary>
    private static TextBlock CellText(string text) => new TextBlock
    {
        Text = text.Length > 0 ? text : "—",
        FontSize = 12, Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(8, 0)
    };

    /// <summary>Bordered table used inside the client editors, with equal columns and a header row;
    /// rows that have an open action are clickable.</summary>
    private Control EditorTable(string[] heads, IEnumerable<Control[]> rows, IList<Action> opens, string empty)
    {
        // Turns the rows into a list once, so they can be counted and indexed without running the
        // source again.
        var rs = rows.ToList();
        var stack = new StackPanel { Spacing = 0 };
        var header = new Grid { ColumnDefinitions = Star(heads.Length), Background = BrushOf("#F5F3FF") };
        for (int i = 0; i < heads.Length; i++)
        {
            var h = new TextBlock { Text = heads[i], FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"),
                Margin = new Thickness(8, 8) };
            Grid.SetColumn(h, i);
            header.Children.Add(h);
        }
        stack.Children.Add(new Border { BorderBrush = BrushOf("#6D28D9"), BorderThickness = new Thickness(0, 0, 0, 2), Child = header });
        if (rs.Count == 0) stack.Children.Add(new TextBlock { Text = empty, Margin = new Thickness(10, 14), Foreground = BrushOf("#64748B") });
        for (int i = 0; i < rs.Count; i++)
        {
            // Each row is at least CalSlot tall and uses the same star columns as the header.
            var line = new Grid { ColumnDefinitions = Star(heads.Length), MinHeight = CalSlot };
            var cells = rs[i];
            // Cells beyond the header count are dropped, and a row with fewer cells leaves its
            // last columns empty.
            for (int c = 0; c < cells.Length && c < heads.Length; c++)
            {
                Grid.SetColumn(cells[c], c);
                line.Children.Add(cells[c]);
            }
            // The opens list may be null or shorter than the rows; rows without an action get the
            // arrow cursor and no click handler.
            var go = opens != null && i < opens.Count ? opens[i] : null;
            var card = new Border
            {
                Background = i % 2 == 0 ? Brushes.White : BrushOf("#FAFAF9"),
                BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1),
                Cursor = go != null ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow),
                Child = line
            };
            // The press is marked handled before the action runs, so the containers around the
            // table do not also react to it.
            if (go != null) card.PointerPressed += (_, e) => { e.Handled = true; go(); };
            stack.Children.Add(card);
        }
        // Clipping keeps the row backgrounds inside the rounded 10px corners.
        return new Border { BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            ClipToBounds = true, Child = stack };
    }
}
