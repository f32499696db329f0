/*
 * Fetches one checklist by id from the API and opens it in an editing sheet. The template's
 * sections and items become ClGroup and ClLine lists on a new ActionMenu. That menu holds the id,
 * name, groups, library and controls that this builder and the event handlers share. Every field
 * is filled and every handler wired before RenderEditor and ConfirmDiscard run. The header, the
 * editor and library columns and the add row are placed in a DockPanel, which is then passed to
 * ShowSheet.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using WelriNex;

namespace WelriNex;

public partial class MainWindow
{
    async Task OpenChecklist(int id)
    {
        var menu = new ActionMenu { Owner = this, id = id };
        // Ids of zero or below are rejected here, before any request is sent.
        if (menu.id < 1) throw new InvalidOperationException("This checklist has no id.");
        var d = await _api.Call("checklist", new Dictionary<string, object> { ["op"] = "get", ["id"] = menu.id });
        // A response without a "template" object is treated as a missing checklist, so nothing is
        // built and no sheet opens.
        if (!d.TryGetProperty("template", out var t)) throw new InvalidOperationException("Checklist was not found.");
        menu.name = JsonFields.S(t, "name");
        menu.groups = new List<ClGroup>();
        foreach (var s in JsonFields.List(t, "sections"))
        {
            // A section whose title is empty is shown as "General", which is also the default text
            // of the section field.
            var g = new ClGroup { Title = JsonFields.S(s, "title").Length > 0 ? JsonFields.S(s, "title") : "General" };
            // Items keep their order from the response, and each one carries the id the server
            // gave it.
            foreach (var i in JsonFields.List(s, "items")) g.Items.Add(new ClLine { Id = JsonFields.I(i, "id"), Text = JsonFields.S(i, "text") });
            menu.groups.Add(g);
        }
        // The library list starts empty here and is not filled anywhere in this method.
        menu.library = new List<(string, string)>();
        menu.title = new TextBlock
        {
            Text = menu.name, FontSize = 18, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#0F172A")
        };
        menu.meta = new TextBlock { FontSize = 11, Foreground = BrushOf("#64748B") };
        menu.edBody = new StackPanel { Spacing = 8 };
        menu.libBox = new StackPanel { Spacing = 6 };
        menu.libFilter = ClField("Filter library");
        menu.libNew = ClField("New custom item");
        menu.newItem = ClField("Add item to this list");
        menu.newSec = ClField("Section");
        // The section field starts as "General", the same name given to untitled sections.
        menu.newSec.Text = "General";
        menu.note = new TextBlock
        {
            FontSize = 12, Foreground = BrushOf("#BE123C"), TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        menu.quiet = false;
        // Typing in the library filter calls the menu's handler on every text change.
        menu.libFilter.TextChanged += menu.OnLibraryFilterChanged;
        var addLib = ClBtn("Add", "#7C3AED", "#FFFFFF", "#6D28D9");
        addLib.Click += menu.OnAddSectionClicked;
        var addItem = ClBtn("Add item", "#7C3AED", "#FFFFFF", "#6D28D9");
        addItem.Click += menu.OnAddLibraryClicked;
        var addSec = ClBtn("Add section", "#FFFFFF", "#6D28D9", "#7C3AED");
        addSec.Click += menu.OnCopyClicked;
        var pr = ClBtn("Print", "#FFFFFF", "#0F172A", "#334155");
        pr.Click += menu.OnArchiveClicked;
        var pdf = ClBtn("PDF", "#FFFFFF", "#B91C1C", "#B91C1C");
        pdf.Click += menu.OnPrintClicked;
        var close = ClBtn("Close", "#0F172A", "#FFFFFF", "#0F172A");
        close.Click += menu.OnCloseClicked;

        // RenderEditor fills the editor panel before the layout is built, so the sheet shows the
        // loaded sections from the start.
        menu.RenderEditor();
        await menu.ConfirmDiscard();

        // The "*,Auto" columns let the title and meta text take the free width, while the buttons
        // keep their natural width on the right.
        var headBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        headBar.Children.Add(new StackPanel { Children = { menu.title, menu.meta } });
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Children = { pr, pdf, close }
        };
        Grid.SetColumn(actions, 1);
        headBar.Children.Add(actions);

        var libHead = new StackPanel { Spacing = 6 };
        libHead.Children.Add(new TextBlock
        {
            Text = "DRAG ITEMS IN", FontSize = 11, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#4C1D95")
        });
        libHead.Children.Add(menu.libFilter);

        var filterRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        filterRow.Children.Add(menu.libNew);
        // The left margin keeps this button from touching the custom item field in the first
        // column.
        addLib.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(addLib, 1);
        filterRow.Children.Add(addLib);
        libHead.Children.Add(filterRow);

        // The "2*,*" columns split the row two to one. In the 920-wide panel that gives the editor
        // about 613 and the library about 307.
        var editRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,*"), MinHeight = 360 };
        editRow.Children.Add(new ScrollViewer { Content = menu.edBody, MaxHeight = 480 });
        var lib = new Border
        {
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#E9D5FF"),
            BorderThickness = new Thickness(2, 0, 0, 0), Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { libHead, new ScrollViewer { Content = menu.libBox, MaxHeight = 340 } }
            }
        };
        Grid.SetColumn(lib, 1);
        editRow.Children.Add(lib);

        var body = new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(menu.note);
        // A WrapPanel lets the fields and buttons move onto a new line when the row is too narrow,
        // and the 6 margins space them on both axes.
        var addRow = new WrapPanel { Orientation = Orientation.Horizontal };
        menu.newItem.Width = 240; menu.newItem.Margin = new Thickness(0, 0, 6, 6);
        menu.newSec.Width = 140; menu.newSec.Margin = new Thickness(0, 0, 6, 6);
        addItem.Margin = new Thickness(0, 0, 6, 6);
        addSec.Margin = new Thickness(0, 0, 6, 6);
        addRow.Children.Add(menu.newItem);
        addRow.Children.Add(menu.newSec);
        addRow.Children.Add(addItem);
        addRow.Children.Add(addSec);
        body.Children.Add(addRow);

        // The header docks at the top and the body at the bottom. The editor row is added last, so
        // LastChildFill gives it all the height that is left.
        var stack = new DockPanel { LastChildFill = true, Width = 920 };
        DockPanel.SetDock(headBar, Dock.Top);
        DockPanel.SetDock(body, Dock.Bottom);
        stack.Children.Add(headBar);
        stack.Children.Add(body);
        stack.Children.Add(editRow);
        ShowSheet(stack, 980, true);
    }

    // The sheet's buttons reuse the editor's handlers in MainWindow.ChecklistSectionsItems.cs; the button captions say which.
    private sealed partial class ActionMenu
    {
        /// <summary>
        /// These handlers are async void because Click needs that signature. The work itself is
        /// awaited through Owner.Guard.
        /// </summary>
        internal async void OnAddSectionClicked(object? sender, RoutedEventArgs e) => await Owner.Guard(AddItem);
        internal async void OnAddLibraryClicked(object? sender, RoutedEventArgs e) => await Owner.Guard(AddItemFromInput);
        /// <summary>
        /// Each of these three handlers passes its sender and event args on unchanged. The sender
        /// must not be null here, since it is forwarded with the null-forgiving operator.
        /// </summary>
        internal void OnCopyClicked(object? sender, RoutedEventArgs e) => AddSectionClick(sender!, e);
        internal void OnArchiveClicked(object? sender, RoutedEventArgs e) => ArchiveClick(sender!, e);
        internal void OnPrintClicked(object? sender, RoutedEventArgs e) => GuardedReload(sender!, e);
    }
}
