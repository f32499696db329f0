/*
 * Builds parts of the books screen and finishes the job-assignment dialog by attaching small
 * handler objects to Avalonia controls. BooksRenderContext makes KPI cards, tab buttons and
 * category combo boxes. Each tab button gets a TabSelection that updates the window's tab and page
 * and then re-renders. Each live combo box gets a CategoryPicker that posts a categorize call and
 * shows the result in a toast. DonutChartState feeds slices to the chart and its legend, and turns
 * the entry with code "6900" into a control that opens the refile flow.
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

public partial class MainWindow : Window
{
    private sealed partial class AssignDialog
    {
        /// <summary>
        /// Sends the ids of the checked boxes (Item1) to the appt_assign "save" op, then closes the
        /// popup and toasts their names (Item2); with nothing checked an empty team is saved and
        /// the toast says the job is unassigned.
        /// </summary>
        internal async Task ApplyAsync()
        {
            // Disabled while the call is pending so a second click cannot send a duplicate save;
            // the finally re-enables it even when the call throws, and the exception still reaches
            // the caller.
            apply.IsEnabled = false;
            try
            {
                // Both lists use the same filter over the same boxes, so ids and names stay in
                // matching order.
                List<string> team = boxes.Where(t => t.Item3.IsChecked == true).Select(t => t.Item1).ToList();
                List<string> teamNames = boxes.Where(t => t.Item3.IsChecked == true).Select(t => t.Item2).ToList();
                await Owner._api.Call("appt_assign", new Dictionary<string, object> { ["op"] = "save", ["id"] = apptId, ["team"] = team });
                // Reached only after the save returns, so a failed call leaves the dialog open.
                Owner.ClosePop();
                Owner.Toast(teamNames.Count > 0
                    ? "Assigned " + string.Join(", ", teamNames) + "."
                    : "Job is unassigned.");
            }
            finally { apply.IsEnabled = true; }
        }
    }

    private sealed class CategoryRowToggle
    {
        public CheckBox box;
        public Border row;
        public AssignDialog Owner;

        /// <summary>
        /// Keeps a row's highlight in step with its checkbox and has the dialog recount the checked
        /// boxes.
        /// </summary>
        internal void OnCheckChanged(object? sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so an indeterminate box is treated as unchecked.
            bool checkedNow = box.IsChecked == true;
            row.Background = checkedNow ? BrushOf("#F5F3FF") : Brushes.White;
            row.BorderBrush = BrushOf(checkedNow ? "#C4B5FD" : "#E2E8F0");
            Owner.UpdateCount();
        }
    }

    /// <summary>
    /// Holds the layout flag, KPI grid, account list and window shared by the builders below and by
    /// the handler objects they create.
    /// </summary>
    private sealed class BooksRenderContext
    {
        public bool phone;
        public Grid kpis;
        public List<JsonElement> accounts;
        public MainWindow Window;

        /// <summary>
        /// Builds one KPI card and places it in the given grid column; every column except 0 gets
        /// an 8-pixel left margin, so gaps fall only between cards.
        /// </summary>
        internal void AddKpiCard(string label, string value, string ink, string hint, int column)
        {
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = label.ToUpperInvariant(),
                FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6B7280") });
            col.Children.Add(new TextBlock
            {
                Text = value, FontSize = phone ? 16 : 20, FontWeight = FontWeight.Black,
                Foreground = BrushOf(ink), Margin = new(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            // An empty hint leaves the card with only label and value; otherwise a divider and an
            // "OWNER DRAW" section showing the hint are appended.
            if (hint.Length > 0)
            {
                col.Children.Add(new Border { Height = 1, Background = BrushOf("#DDD6FE"),
                    Margin = new(0, 8, 0, 6) });
                col.Children.Add(new TextBlock { Text = "OWNER DRAW",
                    FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6B7280") });
                col.Children.Add(new TextBlock { Text = hint, FontSize = phone ? 15 : 16,
                    FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
                col.Children.Add(new TextBlock { Text = "Not included in Money out.",
                    FontSize = 10, Foreground = BrushOf("#78716C"), TextWrapping = TextWrapping.Wrap });
            }
            var card = new Border
            {
                Margin = new(column == 0 ? 0 : 8, 0, 0, 0),
                Padding = new(phone ? 10 : 12, phone ? 8 : 10),
                Background = Brushes.White, BorderBrush = BrushOf("#DDD6FE"),
                BorderThickness = new(phone ? 1 : 1.5), CornerRadius = new(14),
                Child = col
            };
            Grid.SetColumn(card, column);
            kpis.Children.Add(card);
        }

        /// <summary>
        /// The button is marked selected when its id equals the window's current books tab; phone
        /// gets rounded pill buttons, other layouts get top-rounded tabs.
        /// </summary>
        internal Button MakeTabButton(string id, string label)
        {
            var tab = new TabSelection { Owner = this, id = id };
            bool on = Window._booksTab == tab.id;
            Button button;
            if (phone)
            {
                button = new Button
                {
                    Content = new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 13,
                        Foreground = BrushOf(on ? "#FFFFFF" : "#5B21B6") },
                    Background = BrushOf(on ? "#5B21B6" : "#FFFFFF"),
                    BorderBrush = BrushOf(on ? "#5B21B6" : "#E9D5FF"),
                    BorderThickness = new(1),
                    CornerRadius = new(999),
                    Padding = new(12, 7),
                    Margin = new(0, 0, 6, 6),
                    MinHeight = CalSlot,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
            }
            else
            {
                // The selected tab gets a taller bottom padding and a -2 bottom margin, so it
                // reaches 2 pixels lower than the unselected tabs.
                button = new Button
                {
                    Content = new TextBlock { Text = label, FontWeight = FontWeight.Bold, FontSize = 13,
                        Foreground = BrushOf("#5B21B6") },
                    Background = on ? Brushes.White : Brushes.Transparent,
                    BorderBrush = on ? BrushOf("#5B21B6") : (IBrush)Brushes.Transparent,
                    BorderThickness = new(2, 2, 2, 0),
                    CornerRadius = new(10, 10, 0, 0),
                    Padding = new(14, 9, 14, on ? 12 : 10),
                    Margin = new(0, 0, 3, on ? -2 : 0),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
            }
            button.Click += tab.OnTabClicked;
            return button;
        }

        /// <summary>
        /// Fills a combo box with a placeholder (Tag 0) followed by one item per account tagged
        /// with its id; if no account id equals selected, the placeholder stays chosen.
        /// </summary>
        internal ComboBox MakeCategoryPicker(int selected, bool live, int txnId, string payee)
        {
            var picker = new CategoryPicker { Owner = this, selected = selected, txnId = txnId, payee = payee };
            picker.acct = new ComboBox { MinWidth = 150, MaxWidth = 240, MinHeight = 28 };
            picker.acct.Items.Add(new ComboBoxItem { Content = "Pick a category", Tag = 0 });
            ComboBoxItem? match = null;
            foreach (JsonElement account in accounts)
            {
                var item = new ComboBoxItem
                {
                    Content = (JsonFields.S(account, "code") + "  " + JsonFields.S(account, "name")).Trim(),
                    Tag = JsonFields.I(account, "id")
                };
                picker.acct.Items.Add(item);
                if (JsonFields.I(account, "id") == picker.selected)
                    match = item;
            }
            picker.acct.SelectedItem = match ?? picker.acct.Items[0];
            // A non-live picker gets no handler, so changing it saves nothing.
            if (!live)
                return picker.acct;
            picker.saving = false;
            // Subscribed only after SelectedItem is set, so the initial selection does not trigger
            // a save.
            picker.acct.SelectionChanged += picker.OnCategoryChanged;
            return picker.acct;
        }
    }

    private sealed class TabSelection
    {
        public string id;
        public BooksRenderContext Owner;

        /// <summary>
        /// The "budget" id leaves _booksTab unchanged and instead sets the banner and shows the
        /// weekly budget; every other id becomes the current tab and is rendered from page 1.
        /// </summary>
        internal async void OnTabClicked(object? sender, RoutedEventArgs e)
        {
            if (id == "budget")
            {
                Owner.Window._banner = "budget";
                await Owner.Window.ShowWeeklyBudget();
                return;
            }
            Owner.Window._booksTab = id;
            Owner.Window._booksPage = 1;
            await Owner.Window.RenderBooks();
        }
    }

    private sealed class CategoryPicker
    {
        public bool saving;
        public ComboBox acct;
        public int selected;
        public int txnId;
        public string payee;
        public BooksRenderContext Owner;

        /// <summary>
        /// Ignores changes while a save is in flight, the placeholder or any tag below 1, non-int
        /// tags, and re-picking the saved account.
        /// </summary>
        internal async void OnCategoryChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (saving || acct.SelectedItem is not ComboBoxItem item || item.Tag is not int accountId
                || accountId < 1 || accountId == selected)
                return;
            saving = true;
            try
            {
                try
                {
                    JsonElement result = await Owner.Window._api.Call("books_save", new Dictionary<string, object>
                    {
                        ["op"] = "categorize", ["id"] = txnId, ["account_id"] = accountId, ["payee"] = payee
                    });
                    // selected moves to the new account only after the call succeeds, so after a
                    // failure choosing the same account again retries the save.
                    selected = accountId;
                    // The reply's "also" count drives the wording: 1 gives "1 matching charge", 3
                    // gives "3 matching charges", and 0 gives the only-this-charge message.
                    int also = JsonFields.I(result, "also");
                    Owner.Window.Toast(also > 0
                        ? "Saved. Also filed " + also + " matching charge" + (also == 1 ? "" : "s") + " the same way."
                        : "Saved. Only this charge was filed.");
                }
                catch (Exception ex)
                {
                    // Failures are shown as a toast rather than escaping the async void handler.
                    Owner.Window.Toast(ex.Message);
                }
            }
            finally { saving = false; }
        }
    }

    private sealed partial class DonutChartState
    {
        public BooksDonut chart;
        public Panel key;
        public MainWindow Owner;

        /// <summary>
        /// Every slice goes into the chart; the legend gets a KeyChip unless BooksPhone() is true,
        /// in which case it gets a full row with dot, name and amount.
        /// </summary>
        internal void AddDonutSlice(string name, string code, double amt, string color)
        {
            chart.Slices.Add((name, code, amt, color));
            if (!BooksPhone())
            {
                key.Children.Add(Owner.KeyChip(name, code, color));
                return;
            }
            // Columns: a fixed 14-pixel colour dot, the name taking the remaining width, and the
            // amount sized to its text.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*,Auto") };
            line.Children.Add(new Border
            {
                Width = 10, Height = 10, CornerRadius = new(5), Background = BrushOf(color),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The "6900" row alone gets a bold label with a tap hint, because it is the only row
            // made clickable below.
            var label = new TextBlock
            {
                Text = name + (code == "6900" ? "  ·  tap to refile" : ""), FontSize = 13,
                FontWeight = code == "6900" ? FontWeight.Black : FontWeight.SemiBold,
                Foreground = BrushOf("#1E293B"), TextWrapping = TextWrapping.Wrap,
                Margin = new(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            line.Children.Add(label);
            var amount = new TextBlock
            {
                Text = Money(amt), FontSize = 13, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(amount, 2);
            line.Children.Add(amount);
            // Ordinary rows go in as plain grids; the "6900" row is wrapped in a borderless
            // stretched button wired to the refile action.
            if (code != "6900")
            {
                key.Children.Add(line);
                return;
            }
            var button = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Content = line, Cursor = new Cursor(StandardCursorType.Hand)
            };
            button.Click += OnOtherClicked;
            key.Children.Add(button);
        }

        /// <summary>
        /// Chart presses act only when HitCode maps the pointer position to the "6900" slice; the
        /// event is then marked handled and the refile flow opens through Owner.Guard.
        /// </summary>
        internal async void OnLegendPressed(object? sender, PointerPressedEventArgs e)
        {
            if (chart.HitCode(e.GetPosition(chart)) != "6900")
                return;
            e.Handled = true;
            await Owner.Guard(Owner.OpenOtherRefile);
        }

        /// <summary>
        /// Click handler for the phone legend row, opening the same refile flow as a press on the
        /// chart slice.
        /// </summary>
        internal async void OnOtherClicked(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(Owner.OpenOtherRefile);
        }
    }
}
