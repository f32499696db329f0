/*
 * Drives the checklist editor sheet. It duplicates or archives a list through the "checklist" API
 * call and redraws the board afterwards. It rebuilds the library side panel from a search query,
 * and rebuilds the editor body as one bordered drop zone per group, with an editable row per line.
 * Each click, drag or focus handler is a small object that carries the state it needs, such as a
 * group, a line, or a library section and text. The commands reach the window through the
 * Filter.Owner.Owner chain, and the menu reaches it through Owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class ChecklistCommands
    {
        /// <summary>
        /// Asks the API to duplicate list Id, then reads the reply's "copied" count and new "id". A
        /// count of 1 gives "Copied 1 item.", and 3 gives "Copied 3 items.". The new copy is opened
        /// before the board is redrawn.
        /// </summary>
        internal async Task DuplicateChecklist()
        {
            JsonElement r = await Filter.Owner.Owner._api.Call("checklist", new Dictionary<string, object?> { ["op"] = "duplicate", ["id"] = Id });
            Filter.Owner.Owner.Toast("Copied " + JsonFields.I(r, "copied") + (JsonFields.I(r, "copied") == 1 ? " item." : " items."));
            await Filter.Owner.Owner.OpenChecklist(JsonFields.I(r, "id")); await Filter.Owner.Owner.RenderChecklistBoard();
        }

        internal async Task ArchiveChecklist()
        {
            // If the confirmation is declined, it returns before any API call, so nothing is
            // archived and nothing is redrawn.
            if (!await Filter.Owner.Owner.ClConfirm("Archive this custom list?")) return;
            await Filter.Owner.Owner._api.Call("checklist", new Dictionary<string, object?> { ["op"] = "archive", ["id"] = Id });
            Filter.Owner.Owner.Toast("Archived."); await Filter.Owner.Owner.RenderChecklistBoard();
        }
    }

    /// <summary>
    /// Pairs an action with its commands object so that a button click runs the action through the
    /// window's Guard rather than calling it directly.
    /// </summary>
    private sealed class GuardedActionHandler
    {
        public Func<Task> action;
        public ChecklistCommands owner;

        /// <summary>
        /// This is async void because it is an event handler; the awaited Guard call does the real
        /// work.
        /// </summary>
        internal async void OnGuardedClick(object? sender, RoutedEventArgs e)
        {
            await owner.Filter.Owner.Owner.Guard(action);
        }
    }

    private sealed partial class ActionMenu
    {
        /// <summary>
        /// The editor's working model; RenderEditor draws from it and adds an empty group to it
        /// when it has none.
        /// </summary>
        public List<ClGroup> groups;
        public TextBlock meta;
        public MainWindow Owner;
        public int id;
        public string name;
        public TextBlock title;
        public StackPanel libBox;
        public TextBox libFilter;
        public List<(string section, string text)> library;
        public TextBox newSec;
        /// <summary>
        /// Set true for the whole of a RenderEditor rebuild and back to false once every group has
        /// been drawn.
        /// </summary>
        public bool quiet;
        public StackPanel edBody;
        public TextBlock note;
        public TextBox libNew;
        public TextBox newItem;
        /// <summary>
        /// Delegates for the sheet's copy, archive, print and clear buttons.
        /// </summary>
        public Func<Task> CopyAction;
        public Func<Task> ArchiveAction;
        public Func<Task> PrintAction;
        public Func<Task> ClearAction;

        /// <summary>
        /// Sums item counts across all groups: 1 gives "1 item", while 0 or 2 give "0 items" and "2
        /// items".
        /// </summary>
        internal void UpdateMeta()
        {
            int n = groups.Sum(g => g.Items.Count);
            meta.Text = $"{n} item" + (n == 1 ? "" : "s");
        }

        /// <summary>
        /// Rebuilds the whole library panel on each call, with a fresh filter scope holding the
        /// trimmed query; null filter text counts as an empty query.
        /// </summary>
        internal void RenderLibrary()
        {
            LibraryFilterScope scope = new() { Owner = this };
            libBox.Children.Clear();
            scope.Query = libFilter.Text?.Trim() ?? "";
            var shown = library.Where(scope.MatchesSearch).ToList();
            // This notice also appears when the library has entries but none match the query.
            if (shown.Count == 0)
                libBox.Children.Add(new TextBlock { Text = "Nothing in the library yet.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });

            foreach (var (sec, text) in shown)
            {
                // Each card gets its own handler holding its section and text. Both the Add button
                // and a pointer press on the card route to it.
                AddButtonClickHandler d = new() { Filter = scope, sec = sec, text = text };
                Border card = new() { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6), Cursor = new Cursor(StandardCursorType.Hand) };
                d.add = new Button { Content = "Add", Background = BrushOf("#7C3AED"), Foreground = Brushes.White, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), FontSize = 11, FontWeight = FontWeight.Black, Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
                d.add.Click += d.OnAddClick;
                // The info column stretches and the Add button takes only its own width on the
                // right.
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                Controls rc = row.Children;
                StackPanel info = new() { Spacing = 0 };
                info.Children.Add(new TextBlock { Text = d.sec, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
                info.Children.Add(new TextBlock { Text = d.text, FontSize = 13, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
                rc.Add(info);
                Grid.SetColumn(d.add, 1); row.Children.Add(d.add);
                card.Child = row;
                card.PointerPressed += d.OnItemPointerPressed;
                libBox.Children.Add(card);
            }
        }

        /// <summary>
        /// Throws away and redraws every group from the model, so edits must already be in groups
        /// for them to survive a redraw.
        /// </summary>
        internal void RenderEditor()
        {
            quiet = true;
            edBody.Children.Clear();
            UpdateMeta();
            // Groups are still drawn below this notice, each with its own drop hint; a list with no
            // section yet gets a General one to drop into.
            if (groups.Count == 0 || groups.All(g => g.Items.Count == 0))
                edBody.Children.Add(new TextBlock { Text = "Empty list — add items or drag from the library.",
                    FontSize = 13, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 8) });
            // Ensures at least one group exists so there is always a zone to drop into; this
            // changes the model, not just the view.
            if (groups.Count == 0) groups.Add(new ClGroup());

            foreach (ClGroup g in groups)
            {
                // One drop zone per group. Direct plus Bubble routing lets drag events raised over
                // child rows still reach the group's border.
                DropZoneHandler zone = new() { Menu = this, Group = g };
                zone.box = new Border { BorderBrush = BrushOf("#4C1D95"), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(14), ClipToBounds = true, Background = Brushes.White, Margin = new Thickness(0, 0, 0, 8) };
                DragDrop.SetAllowDrop(zone.box, true);
                zone.box.AddHandler(DragDrop.DragOverEvent, zone.OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                zone.box.AddHandler(DragDrop.DragLeaveEvent, zone.OnDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                zone.box.AddHandler(DragDrop.DropEvent, zone.OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

                StackPanel sp = new();
                sp.Children.Add(new Border {
                    Background = BrushOf("#1E1B4B"), Padding = new Thickness(12, 8),
                    Child = new TextBlock { Text = $"{zone.Group.Title}  ·  {zone.Group.Items.Count}", FontWeight = FontWeight.Black,
                        FontSize = 13, Foreground = BrushOf("#FDE68A") } });
                // Gives an empty group a visible target line in place of rows.
                if (zone.Group.Items.Count == 0) sp.Children.Add(new TextBlock { Text = "Drop items here.", FontSize = 12, Foreground = BrushOf("#64748B"), Margin = new Thickness(10, 8) });
                // Iterates over a snapshot of the group's items rather than the live list.
                foreach (ClLine ln in zone.Group.Items.ToList())
                {
                    // Each row's handler holds its zone and line. Text is committed on LostFocus,
                    // not on every keystroke.
                    ChecklistEditor item = new() { Owner = zone, held = ln };
                    item.field = new TextBox { Text = item.held.Text, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                        Foreground = BrushOf("#0F172A"), FontSize = 13, FontWeight = FontWeight.Medium, Padding = new Thickness(0) };
                    item.field.LostFocus += item.OnEditCommitted;
                    Button rm = new() { Content = "×", Background = Brushes.Transparent, Foreground = BrushOf("#E11D48"),
                        BorderThickness = new Thickness(0), FontSize = 16, FontWeight = FontWeight.Black, Width = 28, Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
                    rm.Click += item.OnRemoveClicked;
                    // Columns are a fixed 16-pixel square handle, the stretching text box and the
                    // auto-sized remove button.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*,Auto"), Margin = new Thickness(10, 6) };
                    Controls rk = row.Children;
                    var handle = new Border { Width = 14, Height = 14, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center };
                    rk.Add(handle);
                    Grid.SetColumn(item.field, 1); Grid.SetColumn(rm, 2);
                    row.Children.Add(item.field); row.Children.Add(rm);
                    sp.Children.Add(row);
                    // A thin divider follows every row, including the last.
                    sp.Children.Add(new Border { Height = 1, Background = BrushOf("#EDE9FE"), Margin = new Thickness(10, 0) });
                }
                zone.box.Child = sp; edBody.Children.Add(zone.box);
            }
            quiet = false;
        }

        /// <summary>
        /// Every change to the filter text redraws the library list.
        /// </summary>
        internal void OnLibraryFilterChanged(object? sender, TextChangedEventArgs e) => RenderLibrary();

        /// <summary>
        /// The plain and detailed prints differ only in the flag passed to PrintChecklist for this
        /// list id.
        /// </summary>
        internal Task PrintChecklistPlain() => Owner.PrintChecklist(id, false);

        internal Task PrintChecklistDetailed() => Owner.PrintChecklist(id, true);

        // The board behind the sheet is drawn again, so its item counts take the edits in.
        internal async void OnCloseClicked(object? sender, RoutedEventArgs e) { Owner.ClosePop(); await Owner.Guard(Owner.RenderChecklistBoard); }
    }
}
