/*
 * Holds the controls and actions of one books render: register tabs, the toolbar, the date range,
 * search, paging and a form for adding a transaction by hand. Each action writes its choice into
 * the window's _books fields, resets _booksPage to 1 where the list it applies to changes, and
 * then calls RenderBooks, so the window fields, not this object, carry state into the next render.
 * pageNo is the page this render showed, and paging steps from it. Fees, suggestions and the
 * accounting screen are handed to the window's queue and screen calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>State of one books render: the toolbar, the range and search boxes, the page shown
    /// and the add-a-transaction form, with the actions behind them.</summary>
    private sealed class BooksContext
    {
        public MainWindow Owner;
        public WrapPanel tools;
        public TextBox fromBox;
        public TextBox toBox;
        public TextBox SearchBox;
        public int pageNo;
        public List<JsonElement> accounts;
        public TextBox amtBox;
        public ComboBox addCat;
        public ComboBox addCls;
        public TextBox descBox;
        public TextBox date;

        /// <summary>One register tab; the selected register is filled in.</summary>
        internal Button CreateRegisterButton(string id, string label, int col)
        {
            // The tab whose id equals the window's current register gets the filled purple
            // colours; every other tab is outlined.
            var active = Owner._booksRegister == id;
            var b = new Button
            {
                Content = label,
                Background = BrushOf(active ? "#5B21B6" : "#FFFFFF"),
                Foreground = BrushOf(active ? "#FFFFFF" : "#5B21B6"),
                BorderBrush = BrushOf(active ? "#5B21B6" : "#E9D5FF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                MinHeight = 40,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(col == 0 ? 0 : 8, 0, 0, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Switching register goes back to page 1 before rerendering.
            b.Click += async (_, _) =>
            {
                Owner._booksRegister = id;
                Owner._booksPage = 1;
                await Owner.RenderBooks();
            };
            // The tab sits in grid column col; every tab but the first (col 0) gets an 8-pixel
            // left gap.
            Grid.SetColumn(b, col);
            return b;
        }

        internal void AddToolbarItem(Control c)
        {
            // The right and bottom gaps of 6 space items both along a row and when the wrap panel
            // moves them to a new row.
            c.Margin = new Thickness(0, 0, 6, 6);
            tools.Children.Add(c);
        }

        /// <summary>Custom date range: apply the typed dates over the preset period.</summary>
        internal async Task ApplyDateRangeAsync()
        {
            Owner._booksFrom = fromBox.Text?.Trim() ?? "";
            Owner._booksTo = toBox.Text?.Trim() ?? "";
            // _booksCustom marks the typed dates as replacing the preset period; an empty box is
            // stored as an empty string.
            Owner._booksCustom = true;
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal Task OpenFees() => Owner.QueueBooks("fees");

        internal Task OpenSuggestions() => Owner.QueueBooks("suggest");

        internal async Task ToggleNewFilterAsync()
        {
            // Flips between "new" and "all"; any other value becomes "new".
            Owner._booksFilter = Owner._booksFilter == "new" ? "all" : "new";
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal Task OpenAccounting() => Owner.OpenScreen("accounting", null, null);

        /// <summary>Search box submit: Enter searches.</summary>
        internal async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Only Enter starts a search; the trimmed text, possibly empty, replaces the previous
            // query and paging restarts at 1.
            Owner._booksQ = SearchBox.Text?.Trim() ?? "";
            Owner._booksPage = 1;
            await Owner.RenderBooks();
        }

        internal async Task GoToPreviousPageAsync()
        {
            // Math.Max keeps the page at 1 or above: pageNo 4 gives 3, pageNo 1 stays 1.
            Owner._booksPage = Math.Max(1, pageNo - 1);
            await Owner.RenderBooks();
        }

        internal async Task GoToNextPageAsync()
        {
            // No upper limit is applied here; pageNo 4 asks for page 5.
            Owner._booksPage = pageNo + 1;
            await Owner.RenderBooks();
        }

        internal async Task GoBackOnePageAsync()
        {
            // Same step back as the previous-page action, floored at 1.
            Owner._booksPage = Math.Max(1, pageNo - 1);
            await Owner.RenderBooks();
        }

        internal async Task GoForwardOnePageAsync()
        {
            // Same step forward as the next-page action, with no upper limit.
            Owner._booksPage = pageNo + 1;
            await Owner.RenderBooks();
        }

        /// <summary>Saves a hand-entered transaction from the add form.</summary>
        internal async Task AddTransactionAsync()
        {
            // The invariant culture is tried first without group separators, so "12,50" is not
            // read as 1250. The current culture is used only when invariant parsing fails.
            if (!double.TryParse(amtBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount)
                && !double.TryParse(amtBox.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out amount))
                throw new InvalidOperationException("Enter an amount.");
            // Unlike categorizing a charge, a missing category is not rejected here and is sent as
            // 0; a class of 0 is sent as an empty string.
            int catId = addCat.SelectedItem is ComboBoxItem ci && ci.Tag is int v ? v : 0;
            int clsId = addCls.SelectedItem is ComboBoxItem sci && sci.Tag is int w ? w : 0;
            var desc = descBox.Text?.Trim() ?? "";
            // The amount goes out as an invariant string, so 12.5 is sent as "12.5" whatever the
            // culture, and the description doubles as the payee.
            await Owner._api.Call("books_save", new Dictionary<string, object>
            {
                ["op"] = "add_txn",
                ["amount"] = amount.ToString(CultureInfo.InvariantCulture),
                ["description"] = desc,
                ["payee"] = desc,
                ["date"] = date.Text?.Trim() ?? "",
                ["account_id"] = catId,
                ["class_id"] = clsId > 0 ? (object)clsId : "",
                // The line goes on the register shown, bank or card.
                ["register"] = Owner._booksRegister,
            });
            // The toast comes before the rerender, and both run only after the save call returns.
            Owner.Toast("Saved.");
            await Owner.RenderBooks();
        }
    }
}
