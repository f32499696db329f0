/*
 * Builds two screens of the main window in code: a "More" page of module buttons and a sales
 * pipeline board of lead columns. Each render builds a new control tree and swaps it in as the
 * only child of _host, and draws nothing while _host is null. The board is drawn from the JSON it
 * is given, using subtitle, archived_count, kpis and pipeline. Searching, the archive toggle and
 * dropping a card on a column each change state or call lead_move, then reload through
 * ShowScreen("sales"), so the board is rebuilt rather than patched. Lead cards are drag sources
 * whose payload is "key:id", and columns are drop targets that parse it back.
 */
using System;
using System.Text.Json;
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
    /// Search text that outlives each rebuild: it is set before the reload and written back into
    /// the new search box.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Flipped by the board's archive toggle before a reload; its current value also picks that
    /// button's label.
    /// </summary>
    private bool _salesArchived;
    /// <summary>
    /// Container whose children are replaced whole by each render method.
    /// </summary>
    private Grid? _host;
    private TextBlock? _status;

    /// <summary>
    /// Fills _host with a wrapping grid of module buttons, one for each MoreModules entry the user
    /// may see, followed by a Log out button.
    /// </summary>
    private void RenderMore()
    {
        if (_host is null) return;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "More",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#111827"),
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Same modules as the More menu on the web.",
            FontSize = 12,
            Foreground = BrushOf("#6B7280"),
        });
        var grid = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var (label, screen, kind) in MoreModules)
        {
            // The "sysmon" and "books" modules get no button unless OfficeAdmin() is true; every
            // other entry always gets one.
            if ((screen == "sysmon" || screen == "books") && !OfficeAdmin()) continue;
            var button = new Button
            {
                Width = 210,
                Height = 72,
                Margin = new Thickness(0, 0, 8, 8),
                Background = Brushes.White,
                BorderBrush = BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Padding = new Thickness(12, 8),
                Content = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 13, Foreground = BrushOf("#111827") },
                        new TextBlock { Text = kind, FontSize = 11, Foreground = BrushOf("#6B7280") },
                    }
                },
            };
            // Each closure captures its own loop variable, so every button opens its own screen;
            // "Weekly budget" opens accounting on its budget tab, as the More menu does.
            button.Click += (_, _) => _ = Navigate(screen, null, label == "Weekly budget" ? "budget" : null);
            grid.Children.Add(button);
        }
        // Log out awaits DoLogout inside an async click handler, so it runs apart from the rest of
        // this render.
        var out_ = new Button { Classes = { "solid", "rose" }, Content = "Log out", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        out_.Click += async (_, _) => await DoLogout();
        panel.Children.Add(grid);
        panel.Children.Add(out_);
        // Clearing first means the More page replaces whatever screen was shown rather than
        // stacking on it.
        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer { Content = panel });
        if (_status is not null) _status.Text = SignedLine();
    }

    /// <summary>
    /// Builds the board top to bottom in a DockPanel: header, optional KPI strip, search row and
    /// quick actions are docked to the top, and the scrolling stage columns come last.
    /// </summary>
    private void RenderSales(JsonElement data)
    {
        if (_host is null) return;
        Mark("sales");
        // With LastChildFill true, whichever child is added last takes the remaining space, so the
        // column scroller must stay the final child.
        var root = new DockPanel { LastChildFill = true, Background = Brushes.White };

        // header
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(8, 8, 12, 4) };
        var title = new StackPanel { Spacing = 0 };
        title.Children.Add(new TextBlock { Text = "Sales pipeline", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        title.Children.Add(new TextBlock { Text = JsonFields.S(data, "subtitle"), FontSize = 12, Foreground = BrushOf("#64748B") });
        header.Children.Add(title);
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var addLead = new Button { Classes = { "solid" }, Content = "Add lead" };
        addLead.Click += (_, _) => OpenNewLead();
        var assess = new Button
        {
            Content = "+ Assessment Appt",
            Background = Brushes.White,
            BorderBrush = BrushOf("#B45309"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6),
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#B45309"),
        };
        // The data argument is passed on, but ScheduleAssessmentAsync does not read it.
        assess.Click += async (_, _) => await ScheduleAssessmentAsync(data);
        // The count is only shown while the pipeline is showing; in the archived view the button
        // reads "Show pipeline" instead.
        int archived = JsonFields.I(data, "archived_count");
        var toggle = new Button
        {
            Content = _salesArchived ? "Show pipeline" : $"Archived ({archived})",
            Background = Brushes.White,
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6),
            FontWeight = FontWeight.Bold,
        };
        // The flag is flipped before the reload so the rebuilt board shows the other view and the
        // opposite label.
        toggle.Click += async (_, _) =>
        {
            _salesArchived = !_salesArchived;
            await ShowScreen("sales");
        };
        actions.Children.Add(addLead);
        var cold = new Button
        {
            Content = GlyphLabel(0xF2A0, "Cold Call", "#FFFFFF"),
            Background = BrushOf("#16A34A"),
            Foreground = Brushes.White,
            BorderBrush = BrushOf("#14532D"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // Navigate is what draws the Cold Call page (RenderColdCall); a plain screen load has none.
        cold.Click += async (_, _) => await Navigate("coldcall");
        actions.Children.Add(cold);
        actions.Children.Add(assess);
        actions.Children.Add(toggle);
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Compact KPI row.
        var kpis = JsonFields.List(data, "kpis");
        // An empty or absent kpis list adds no strip, so the search row moves up directly under
        // the header.
        if (kpis.Count > 0)
        {
            var strip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 12, 6) };
            foreach (var k in kpis)
            {
                strip.Children.Add(new Border
                {
                    Background = BrushOf("#F5F3FF"),
                    BorderBrush = BrushOf("#C4B5FD"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 4),
                    MinWidth = 92,
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = JsonFields.S(k, "label").ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") },
                            new TextBlock { Text = JsonFields.S(k, "value"), FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") },
                        }
                    }
                });
            }
            DockPanel.SetDock(strip, Dock.Top);
            root.Children.Add(strip);
        }

        // Search bar.
        var search = new TextBox { Watermark = "Search name, phone, or email", Text = _query, MinHeight = 32, Width = 280, CornerRadius = new CornerRadius(8), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5) };
        var find = new Button { Classes = { "solid" }, Content = "Search" };
        // The Search button and the Enter key do the same thing: store the box text, turning null
        // into "", then reload the sales screen.
        find.Click += async (_, _) => { _query = search.Text ?? ""; await ShowScreen("sales"); };
        search.KeyDown += async (_, e) =>
        {
            // Any key other than Enter is left to the TextBox to handle as ordinary typing.
            if (e.Key != Avalonia.Input.Key.Enter) return;
            _query = search.Text ?? "";
            await ShowScreen("sales");
        };
        var searchRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 0, 12, 8) };
        searchRow.Children.Add(search);
        searchRow.Children.Add(find);
        DockPanel.SetDock(searchRow, Dock.Top);
        root.Children.Add(searchRow);
        SalesQuickActions(data, root);

        // Columns side by side.
        var columns = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        // Columns are laid out in the order the pipeline array lists them; each stage object
        // becomes one fixed-width column.
        foreach (var stage in JsonFields.List(data, "pipeline"))
            columns.Children.Add(SalesColumn(stage));
        // Vertical scrolling is turned off here because each column scrolls its own cards, up to a
        // height of 560.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = columns,
            Background = BrushOf("#E7D3B0"),
            Padding = new Thickness(8, 0, 12, 8),
        };
        root.Children.Add(scroll);

        _host.Children.Clear();
        _host.Children.Add(root);
        // The status line is set only after the new board is in place.
        if (_status is not null) _status.Text = WithStatus("Sales");
    }

    /// <summary>
    /// Builds one stage column: a tinted header with the stage name and count, a scrolling stack of
    /// lead cards, and drop handlers that move a dropped lead into this stage.
    /// </summary>
    private Control SalesColumn(JsonElement col)
    {
        string stage = JsonFields.S(col, "stage");
        // Four named stages get their own tint and text colour; any other stage name, including an
        // empty one, gets the grey pair.
        var tone = stage switch
        {
            "Contacted" => ("#DBEAFE", "#1D4ED8"),
            "Site Visit" => ("#FEF3C7", "#B45309"),
            "Quote Sent" => ("#EDE9FE", "#6D28D9"),
            "Won" => ("#D1FAE5", "#047857"),
            _ => ("#E2E8F0", "#334155"),
        };
        var cardsPanel = new StackPanel { Spacing = 12, Width = 248 };
        foreach (var lead in JsonFields.List(col, "leads"))
            cardsPanel.Children.Add(LeadCard(lead));
        // With no leads the column shows a hint line in place of cards, so it still has something
        // to drop onto.
        if (JsonFields.List(col, "leads").Count == 0)
            cardsPanel.Children.Add(new TextBlock { Text = "Drop a lead here", FontSize = 11, Foreground = BrushOf("#94A3B8"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 12) });
        var cards = new ScrollViewer { Content = cardsPanel, MaxHeight = 560, Padding = new Thickness(6, 6, 10, 6) };

        var insetHeader = new Border { Background = BrushOf(tone.Item1), Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(10, 10, 0, 0) };
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        headerGrid.Children.Add(new TextBlock
        {
            Text = stage,
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(tone.Item2),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        // The pill shows the stage's "count" field from the data, not the number of cards drawn
        // above.
        headerGrid.Children.Add(CountPill(JsonFields.I(col, "count").ToString()));
        insetHeader.Child = headerGrid;

        var column = new Border
        {
            Width = 262,
            Background = BrushOf("#F3E6C8"),
            BorderBrush = BrushOf("#8A6A3B"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Child = new DockPanel
            {
                LastChildFill = true,
                Children = { insetHeader, cards },
            }
        };
        // Docking the header to the top lets the card scroller, as the last child, fill the rest
        // of the column.
        DockPanel.SetDock(insetHeader, Dock.Top);
        DragDrop.SetAllowDrop(column, true);
        column.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // A drag is accepted as a Move only when it carries the lead format; otherwise the
            // event stays unhandled and no drop effect is set.
            if (e.Data.Get(LeadDragKey) is not null) { e.DragEffects = DragDropEffects.Move; e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        // Resets the border colour when a drag leaves, in case it had been highlighted.
        column.AddHandler(DragDrop.DragLeaveEvent, (_, e) =>
        {
            column.BorderBrush = BrushOf("#8A6A3B");
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        column.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // Payloads without the "welrinex-lead:" prefix are ignored before anything changes,
            // border included.
            if (e.Data.Get(LeadDragKey) is not string raw ||
                !raw.StartsWith(LeadDragKey + ":", StringComparison.Ordinal)) return;
            column.BorderBrush = BrushOf("#8A6A3B");
            // Strips the prefix plus the colon, e.g. "welrinex-lead:42" leaves "42"; the id is
            // passed on as text without checking it is a number.
            string leadId = raw[(LeadDragKey.Length + 1)..];
            // An id of "0" returns here, so no lead_move call is made for it.
            if (leadId == "0") return;   // empty-column placeholder
            // The stage sent is the one this column was built with, captured when the handler was
            // attached.
            await KanbanMoveAsync(leadId, stage);
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
        return column;
    }

    // The drag payload's format key; the payload itself is "<key>:<lead id>".
    private const string LeadDragKey = "welrinex-lead";

    // lead_move to the column's stage, then the board reloads (as the lead menu's Move does).
    private async Task KanbanMoveAsync(string leadId, string stage)
    {
        // If the call throws, the exception ends the method before the reload, so the board is not
        // redrawn.
        await _api.Call("lead_move", new Dictionary<string, object?> { ["id"] = leadId, ["stage"] = stage });
        await ShowScreen("sales");
    }

    // A new assessment visit in the appointment editor, with no booking request behind it.
    private Task ScheduleAssessmentAsync(JsonElement data)
    {
        // Completes at once: it only opens the editor and returns a finished task, with no booking
        // request attached.
        OpenBookingVisit(default, assess: true);
        return Task.CompletedTask;
    }

    /// <summary>Sticky-note lead card. Drag it to another column to move the stage.</summary>
    private Control LeadCard(JsonElement lead)
    {
        // Cloning gives the card its own copy of the lead, which the click handler holds on to and
        // later passes to OpenLead.
        var item = lead.Clone();
        int id = JsonFields.I(item, "id");
        // Colour and tilt both come from |id| mod 5, so every lead of a given colour also leans by
        // the same angle.
        var tone = StickyTone(id);
        // small, deterministic rotation so the board reads like pinned stickies
        double tilt = ((Math.Abs(id) % 5) - 2) * 0.7;

        // tape strip at the top of the note
        var tape = new Border
        {
            Width = 54,
            Height = 14,
            Background = BrushOf(tone.Strip),
            BorderBrush = BrushOf("#00000018"),
            BorderThickness = new Thickness(0.5),
            Opacity = 0.85,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 4),
            IsHitTestVisible = false,
        };
        // The tape is placed above the lead's content and ignores hit testing, so presses on it
        // reach the card.
        var face = new StackPanel { Spacing = 0 };
        face.Children.Add(tape);
        face.Children.Add(LeadFace(item));
        var card = new Border
        {
            Background = BrushOf(tone.Paper),
            BorderBrush = BrushOf(tone.Ink),
            BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(8, 4, 8, 8),
            Margin = new Thickness(2, 2, 6, 2),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            BoxShadow = BoxShadows.Parse("3 4 0 0 #66291A0A"),
            RenderTransform = new RotateTransform(tilt),
            RenderTransformOrigin = new RelativePoint(0.5, 0.08, RelativeUnit.Relative),
            Child = face,
        };

        // ---- drag source ------------------------------------------------------
        Avalonia.Point? press = null;
        // Measured as |dx| + |dy|: a move of 4 right and 3 down gives 7, which starts a drag,
        // while 3 and 2 gives 5, which does not.
        const double dragThreshold = 6;
        // The press point is kept in card coordinates so it can be compared with later moves on
        // the same card.
        card.PointerPressed += (_, e) => press = e.GetPosition(card);
        card.PointerMoved += async (_, e) =>
        {
            if (press is null || !e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
            var here = e.GetPosition(card);
            if (Math.Abs(here.X - press.Value.X) + Math.Abs(here.Y - press.Value.Y) < dragThreshold) return;
            // Clearing press before the drag starts means later moves cannot start a second drag,
            // and the release that ends it does not count as a click.
            press = null;
            var data = new DataObject();
            // The payload repeats the format key as a prefix, which is what the column's drop
            // handler checks for and strips.
            data.Set(LeadDragKey, LeadDragKey + ":" + id);
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
        };
        // A release that started no drag is a click: it opens the lead (a press on the card's own
        // buttons is theirs and never sets press).
        card.PointerReleased += (_, _) => { if (press is not null) OpenLead(item); press = null; };
        return card;
    }

    /// <summary>Fixed colored stickies (yellow/pink/blue/green/orange):
    /// (paper, border, tape strip).</summary>
    private static (string Paper, string Ink, string Strip) StickyTone(int leadId)
    {
        var tones = new[]
        {
            ("#FFE56A", "#854D0E", "#F4E2A0"), // yellow
            ("#F9A8D4", "#9D174D", "#F6C6DE"), // pink
            ("#7DD3FC", "#075985", "#C9E8F6"), // blue
            ("#86EFAC", "#166534", "#C9F5D8"), // green
            ("#FDBA74", "#9A3412", "#F6D7B4"), // orange
        };
        // The index is |id| mod 5, e.g. id 7 picks index 2 (blue) and id 10 picks index 0
        // (yellow).
        return tones[Math.Abs(leadId) % tones.Length];
    }
}
