/*
 * Nested helper classes behind the books register page of the main window, holding its controls
 * and writing the user's choices into the window's `_books*` fields. Each tab button, toolbar
 * action, search key and pager step updates `_booksRegister`, `_booksFilter`, `_booksQ`, the date
 * range or `_booksPage`, then awaits `RenderBooks` so the page is rebuilt from those fields. Apart
 * from the pager steps, which move the page number, changes that alter the result set reset the
 * page to 1. `SaveTransaction` reads the entry controls, sends an `add_txn` request through
 * `_api`, and then re-renders the same way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class DonutChartState
    {
        /// <summary>
        /// Runs the owner's `OpenOtherRefile` inside its `Guard` wrapper.
        /// </summary>
        internal async Task OpenOtherAsync()
        {
            await Owner.Guard(Owner.OpenOtherRefile);
        }
    }

    private sealed class TypeFilter
    {
        public string? type;

        /// <summary>
        /// True only when the row's "type" field equals `type` exactly, so a null `type` matches
        /// only rows where `JsonFields.S` yields null.
        /// </summary>
        internal bool MatchesType(JsonElement r) => JsonFields.S(r, "type") == type;
    }

    private sealed partial class BankPageState
    {
        public MainWindow Owner = null!;
        public WrapPanel tools = null!;
        public TextBox fromBox = null!;
        public TextBox toBox = null!;
        public TextBox q = null!;
        /// <summary>
        /// Page shown by the last render; the pager methods step from this value rather than from
        /// `Owner._booksPage`.
        /// </summary>
        public int pageNo;
        public List<JsonElement> accounts = new();
        public TextBox amtBox = null!;
        public ComboBox addCat = null!;
        public ComboBox addCls = null!;
        public TextBox descBox = null!;
        public TextBox date = null!;

        internal Button CreateTabButton(string id, string label)
        {
            // Each tab gets its own handler carrying its register id, so a click selects that
            // register.
            var handler = new BookRowHandler { Owner = this, id = id };
            var b = new Button
            {
                Content = label,
                Background = Owner._booksRegister == id ? Brushes.White : Brushes.Transparent,
                BorderBrush = Owner._booksRegister == id ? MainWindow.BrushOf("#94A3B8") : (IBrush)Brushes.Transparent,
                BorderThickness = new Thickness(1, 1, 1, 0), CornerRadius = new CornerRadius(6, 6, 0, 0),
                Padding = new Thickness(10, 6), FontWeight = Owner._booksRegister == id ? FontWeight.Medium : FontWeight.Normal,
                Foreground = MainWindow.BrushOf("#111827"), Cursor = new Cursor(StandardCursorType.Hand)
            };
            b.Click += handler.OnRowClicked;
            return b;
        }

        /// <summary>
        /// The right and bottom margins space items apart as they wrap.
        /// </summary>
        internal void AddToolbarItem(Control c) { c.Margin = new Thickness(0, 0, 4, 4); tools.Children.Add(c); }

        internal async Task ApplyDateRange()
        {
            // Empty or whitespace boxes become empty strings, never null.
            Owner._booksFrom = fromBox.Text?.Trim() ?? "";
            Owner._booksTo = toBox.Text?.Trim() ?? "";
            Owner._booksCustom = true;
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal Task QueueFees() => Owner.QueueBooks("fees");

        internal Task QueueSuggest() => Owner.QueueBooks("suggest");

        internal async Task ToggleNewFilter()
        {
            // Flips between "new" and "all"; any other current value becomes "new".
            Owner._booksFilter = Owner._booksFilter == "new" ? "all" : "new";
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal Task OpenAccounting() => Owner.OpenScreen("accounting", null, null);

        internal async void OnSearchKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter commits the search text; other keys return without re-rendering.
            if (e.Key != Key.Enter) return;
            Owner._booksQ = q.Text?.Trim() ?? "";
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal async Task GoToPreviousPage()
        {
            // The result never drops below 1; from page 1 it stays on page 1.
            Owner._booksPage = Math.Max(1, pageNo - 1);
            await Owner.RenderBooks();
        }

        internal async Task GoToNextPage()
        {
            // No upper bound is applied here, so the page number may exceed the last page.
            Owner._booksPage = pageNo + 1;
            await Owner.RenderBooks();
        }

        internal async Task ClampPreviousPage()
        {
            Owner._booksPage = Math.Max(1, pageNo - 1);
            await Owner.RenderBooks();
        }

        internal async Task AdvancePage()
        {
            Owner._booksPage = pageNo + 1;
            await Owner.RenderBooks();
        }

        /// <summary>
        /// Parses with the invariant culture first, without group separators so "12,50" is not
        /// read as 1250, and falls back to the current culture; throws only when both fail.
        /// </summary>
        internal async Task SaveTransaction()
        {
            if (!double.TryParse(amtBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var amt) &&
                !double.TryParse(amtBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out amt))
                throw new InvalidOperationException("Enter an amount.");
            // A selected item whose `Tag` is not an int, or no selection, gives account id 0.
            var catId = addCat.SelectedItem is ComboBoxItem ci && ci.Tag is int ct ? ct : 0;
            var clsId = addCls.SelectedItem is ComboBoxItem cli && cli.Tag is int clt ? clt : 0;
            var desc = descBox.Text?.Trim() ?? "";
            // The amount is sent as an invariant-culture string, so 12.5 becomes "12.5" whatever
            // the user's locale, and the trimmed description also fills the payee.
            await Owner._api.Call("books_save", new Dictionary<string, object>
            {
                ["op"] = "add_txn",
                ["amount"] = amt.ToString(CultureInfo.InvariantCulture),
                ["description"] = desc,
                ["payee"] = desc,
                ["date"] = date.Text?.Trim() ?? "",
                ["account_id"] = catId,
                ["class_id"] = clsId > 0 ? (object)clsId : "",
                // The line goes on the register shown, bank or card.
                ["register"] = Owner._booksRegister
            });
            // Reached only when the call returns without throwing, and is followed by a re-render
            // that shows the new line.
            Owner.Toast("Saved.");
            await Owner.RenderBooks();
        }
    }

    private sealed class BookRowHandler
    {
        public string id = "";
        public BankPageState Owner = null!;

        internal async void OnRowClicked(object? sender, RoutedEventArgs e)
        {
            // Switching registers also returns to the first page before re-rendering.
            Owner.Owner._booksRegister = id;
            Owner.Owner._booksPage = 1;
            await Owner.Owner.RenderBooks();
        }
    }

    private sealed partial class BookRowState
    {
        public JsonElement snap;
        public ComboBox cat = null!;
        public ComboBox cls = null!;
        public string payee = "";
        public BankPageState Owner = null!;

        /// <summary>
        /// Passes this row's JSON snapshot and the page's account list to the owner's `SplitTxn`.
        /// </summary>
        internal Task RunSplit() => Owner.Owner.SplitTxn(snap, Owner.accounts);
    }
}
