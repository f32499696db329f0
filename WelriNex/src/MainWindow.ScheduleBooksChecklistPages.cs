/*
 * Builds three pages into the shared `_host` panel: a roster of assigned staff, the accounting
 * view and the checklist board. Each builder follows the same order. It marks the page, snapshots
 * `_navToken` and shows a busy page, then awaits one `_api.Call`, and drops the result if
 * `_navToken` changed or `_host` became null in the meantime. The staff roster is filtered, sorted
 * and redrawn locally on every search keystroke. Books forwards the current `_books*` filter state
 * and hands the cloned reply to `RenderBooksPage`, while the checklist board gives its templates,
 * search box and list to a `ChecklistPanel` that draws and handles them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches staff, keeps those `AssignedOnRoster` accepts, and shows them as tappable cards
    /// sorted by name; nothing is drawn if `_host` is null, the call throws, or a newer navigation
    /// has started.
    /// </summary>
    async Task ShowAssignedSchedulePage()
    {
        if (_host is null) return;
        Mark("assigned");
        // Snapshot of the navigation counter; after the await, a different `_navToken` means
        // another page was requested, so neither the roster nor an error may be painted over it.
        int token = _navToken;
        ShowBusyPage("Assigned Schedule");
        JsonElement staffData;
        try { staffData = await _api.Call("staff", new Dictionary<string, object?> { ["op"] = "list" }); }
        catch (Exception ex) { if (token == _navToken) ShowFail("Assigned Schedule", ex); return; }
        // `_host` is checked again because it can become null while the staff call is awaited.
        if (token != _navToken || _host is null) return;

        var people = new List<(int id, string name, string title, string phone, string color)>();
        foreach (var s in JsonFields.List(staffData, "staff"))
        {
            if (!AssignedOnRoster(s)) continue;
            int id = JsonFields.I(s, "id");
            string name = JsonFields.S(s, "name").Trim();
            // Name falls back to first plus last, trimmed; first "Ana" with an empty last gives
            // "Ana", and if both are empty the result is "" and the next line uses "Staff".
            if (name.Length == 0) name = (JsonFields.S(s, "first") + " " + JsonFields.S(s, "last")).Trim();
            if (name.Length == 0) name = "Staff";
            people.Add((id, name, JsonFields.S(s, "title").Trim(), JsonFields.S(s, "phone").Trim(), AssignedColor(JsonFields.S(s, "color"))));
        }
        // Ordinal, case-insensitive order, so "adam" sorts before "Ben" even though uppercase
        // letters come first in plain ordinal order.
        people.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));

        var search = new TextBox {
            Watermark = "Search by name", FontSize = 16, MinHeight = 48, Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(12), Background = Brushes.White,
            BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5)
        };
        var list = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 16) };

        // Rebuilds the whole roster from `people` on each call; it clears first so repeated
        // searches don't stack cards, and it runs once now and again on every text change.
        void Draw()
        {
            list.Children.Clear();
            string q = (search.Text ?? "").Trim();
            // The query is a case-insensitive substring test on name, title and phone joined by
            // spaces, so "555" finds a phone number; an empty or whitespace-only query keeps
            // everyone.
            var shown = people.Where(p => q.Length == 0 ||
                (p.name + " " + p.title + " " + p.phone).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (shown.Count == 0)
            {
                // Tells an empty roster apart from a search with no hits, quoting the trimmed
                // query in the second case.
                list.Children.Add(new TextBlock { Text = people.Count == 0 ? "No one is on the assigned roster."
                    : "No one matches \u201C" + q + "\u201D.", FontSize = 15, Foreground = BrushOf("#64748B"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) });
                return;
            }
            foreach (var p in shown)
            {
                var name = new TextBlock { Text = p.name, FontSize = 18, FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap };
                var submeta = new StackPanel { Spacing = 2, Margin = new Thickness(0, 3, 0, 0) };
                if (p.title.Length > 0) submeta.Children.Add(new TextBlock { Text = p.title, FontSize = 14, Foreground = BrushOf("#475569") });
                if (p.phone.Length > 0) submeta.Children.Add(new TextBlock { Text = p.phone, FontSize = 14, Foreground = BrushOf("#475569") });
                var copy = new StackPanel { Spacing = 2 };
                copy.Children.Add(name);
                // The title and phone block is only added when it has at least one line, so a
                // name-only card gets no extra top margin.
                if (submeta.Children.Count > 0) copy.Children.Add(submeta);
                var btn = new Button { Content = copy, Background = Brushes.White, BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(16, 14), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
                int personId = p.id; string pname = p.name; string pcolor = p.color;
                // The person's schedule opens on the current week, not the week last viewed for
                // someone else.
                btn.Click += async (_, _) => await OpenStaffSchedule(personId, pname);
                var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch,
                    Child = btn, ClipToBounds = true };
                // The shadow colour is an ARGB hex value with a small alpha, giving a faint drop
                // shadow under each card.
                card.BoxShadow = new BoxShadows(new BoxShadow { Blur = 18, Spread = 0, OffsetY = 5, Color = Color.Parse("#14000000") });
                list.Children.Add(card);
            }
        }
        search.TextChanged += (_, _) => Draw();
        // The first draw fills `list` before the page is attached, so the roster is complete when
        // it appears.
        Draw();

        var controls = new StackPanel { Spacing = 6, Margin = new Thickness(0, 2, 0, 12) };
        controls.Children.Add(new TextBlock { Text = "Assigned Schedule", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
        controls.Children.Add(new TextBlock { Text = "Tap your name. You'll see the next 7 days, and you can move week to week.", FontSize = 15, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        controls.Children.Add(search);

        // The search stays docked at the top; only the roster below scrolls.
        var page = new DockPanel { LastChildFill = true, Background = BrushOf("#F3F4F6") };
        DockPanel.SetDock(controls, Dock.Top);
        page.Children.Add(controls);
        page.Children.Add(new ScrollViewer { Background = BrushOf("#F3F4F6"),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = list });
        // Caps the column at 480 and centres it, so on wide windows the roster stays a narrow
        // strip.
        var shell = new Border { MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch,
            Background = BrushOf("#F3F4F6"), Padding = new Thickness(12, 8, 12, 8), Child = page };
        // The busy page is replaced only here, after all the controls are built.
        _host.Children.Clear();
        _host.Children.Add(new Border { Background = BrushOf("#F3F4F6"), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Child = shell });
    }
    /// <summary>
    /// Loads the accounting page for the current `_booksTab` and filter fields, then passes the
    /// reply to `RenderBooksPage`; load errors are shown only if no newer navigation happened.
    /// </summary>
    async Task RenderBooks()
    {
        if (_host is null) return;

        // Shown first, at once, so the page never sits empty while the data loads.
        Mark("books");
        int token = _navToken;
        ShowBusyPage("books");

        try
        {
            // Maps the UI tab to the request op; for example "bank" sends "txns" and "setup" sends
            // "state", while any unknown value, including null, falls back to "overview".
            var tab = _booksTab switch
            {
                "bank" => "txns", "ledger" => "ledger", "bills" => "bills", "payroll" => "payroll",
                "reports" => "reports", "setup" => "state", _ => "overview"
            };
            var args = new Dictionary<string, object?>
            {
                ["op"] = tab, ["filter"] = _booksFilter, ["register"] = _booksRegister,
                ["q"] = _booksQ, ["page"] = _booksPage, ["account_id"] = _booksAcct
            };
            // Dates are sent only in custom-range mode, and each bound separately; a custom range
            // with only a from date sends "from" and no "to".
            if (_booksCustom)
            {
                if (_booksFrom.Length > 0) args["from"] = _booksFrom;
                if (_booksTo.Length > 0) args["to"] = _booksTo;
            }
            JsonElement data = await _api.Call("books", args);
            // Stale-guard: a newer nav ran while the data loaded;
            // painting now would flip the shell back to a page
            // nobody asked for.
            if (token != _navToken || _host is null) return;
            // `Clone` gives an element that stays valid on its own, independent of the document
            // the call returned.
            RenderBooksPage(data.Clone());
        }
        catch (Exception ex)
        {
            // A failure from a navigation that is already superseded is dropped silently, like a
            // stale success.
            if (token != _navToken) return;
            ShowFail("Accounting", ex);
        }
    }

    /// <summary>
    /// Checklists page: job list templates that can be attached to an
    /// appointment and printed as a checkbox sheet.
    /// </summary>
    async Task RenderChecklistBoard()
    {
        // Same guard order as the other pages: host check, mark, token snapshot, busy page.
        if (_host is null) return;
        Mark("checklists");
        int token = _navToken;
        ShowBusyPage("checklists");

        JsonElement data;
        try { data = await _api.Call("checklist", new Dictionary<string, object?> { ["op"] = "list" }); }
        catch (Exception ex) { if (token == _navToken) ShowFail("Checklists", ex); return; }
        if (token != _navToken || _host is null) return;

        // The full template list, system and user alike, goes to the panel; only the starter cards
        // below are filtered.
        var templates = JsonFields.List(data, "templates");
        // `ChecklistPanel` keeps the templates and, once assigned below, the search box and list
        // it draws into; the header buttons and starter cards call into it.
        var panel = new ChecklistPanel { Owner = this, templates = templates };
        var root = new StackPanel { Spacing = 10, MaxWidth = 1100 };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(new TextBlock { Text = "Checklists", FontSize = 20, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
        left.Children.Add(new TextBlock { Text = "Build job lists, attach them on an appointment, print a clean checkbox sheet.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        head.Children.Add(left);
        var rightActs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var newBlank = ClBtn("New blank", "#7C3AED", "#FFFFFF", "#6D28D9");
        // New blank asks for a name, creates the list and opens it in the editor; the item library
        // sits beside the editor.
        newBlank.Click += panel.OnNewChecklistClick;
        var library = ClBtn("Item library", "#FFFFFF", "#0F172A", "#0F172A");
        library.Click += panel.OnOpenFirstClick;
        rightActs.Children.Add(newBlank); rightActs.Children.Add(library);
        Grid.SetColumn(rightActs, 1);
        head.Children.Add(rightActs);
        root.Children.Add(head);

        // System starter packs; a card opens it in the editor.
        var sys = templates.Where(t => JsonFields.S(t, "kind") == "system").ToList();
        var starters = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var t in sys)
        {
            // Each card keeps its own cloned snapshot, so the press handler still has the template
            // data after this method returns.
            var snap = t.Clone();
            var card = ClCard();
            card.Width = 220;
            card.Margin = new Thickness(0, 0, 8, 8);
            card.Padding = new Thickness(12);
            card.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
            var body = new StackPanel { Spacing = 2 };
            body.Children.Add(new TextBlock { Text = JsonFields.S(snap, "name"), FontWeight = FontWeight.Black, FontSize = 14, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = JsonFields.S(snap, "description"), FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            body.Children.Add(new TextBlock { Text = JsonFields.I(snap, "item_count") + " items", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(0, 4, 0, 0) });
            card.Child = body;
            // Hover tints the card violet, and leaving resets it to the grey border and white
            // background.
            card.PointerEntered += (_, _) => { card.BorderBrush = BrushOf("#7C3AED"); card.Background = BrushOf("#F5F3FF"); };
            card.PointerExited += (_, _) => { card.BorderBrush = BrushOf("#E2E8F0"); card.Background = Brushes.White; };
            // A starter opens in the editor.
            card.PointerPressed += new ChecklistCardHandler { card = card, snap = snap, Owner = panel }.OnCardPressed;
            starters.Children.Add(card);
        }
        // With no system templates the section shows a message instead of an empty wrap panel.
        if (starters.Children.Count == 0)
            starters.Children.Add(new TextBlock { Text = "No starter packs on this company yet.", FontSize = 13, Foreground = BrushOf("#64748B") });
        root.Children.Add(ClShell("Starter packs", starters));

        var search = new TextBox { Watermark = "Search…", Width = 220, MinHeight = 32, Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        var list = new StackPanel { Spacing = 8 };
        // `search` and `list` are assigned before the handler is attached and before `Render`,
        // since `Render` and `OnSearchChanged` draw into them.
        panel.search = search;
        panel.list = list;
        search.TextChanged += panel.OnSearchChanged;
        panel.Render();
        var mineHead = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        var mineLbl = new TextBlock { Text = "YOUR CHECKLISTS", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center };
        mineHead.Children.Add(mineLbl);
        // The search box sits in the right-hand Auto column, beside the section label.
        Grid.SetColumn(search, 1);
        mineHead.Children.Add(search);
        var minePanel = new StackPanel();
        minePanel.Children.Add(mineHead);
        minePanel.Children.Add(list);
        root.Children.Add(ClFrame(minePanel));

        _host.Children.Clear();
        // The host background is set to the board's tint, matching the scroll viewer behind the
        // content.
        _host.Background = BrushOf("#F3EEFC");
        _host.Children.Add(new ScrollViewer { Content = root, Background = BrushOf("#F3EEFC"), Padding = new Thickness(8, 8, 16, 16), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });
        // The status line is updated only when a status text block exists.
        if (_status is not null) _status.Text = WithStatus("Checklists");
    }
}
