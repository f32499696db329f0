/*
 * Bookkeeping popup forms that turn user input into "books_save" requests through the window's
 * _api, each tagged with an "op" value. Every save method reads its controls and parses amounts
 * with the invariant culture first, then the current culture. It takes account or vendor ids from
 * the selected item's integer Tag, defaulting to 0, and sends one dictionary. Only after that call
 * completes does it close the popup, show a toast and await RenderBooks. A parse failure throws
 * InvalidOperationException before anything is sent, and a failing call skips the remaining steps,
 * so the popup stays open in both cases.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class EntryForm
    {
        internal async Task SaveExpense()
        {
            // "12.50" parses on the first try; "12,50" fails there and is accepted by the second
            // try only if the current culture uses a comma decimal separator.
            if (!double.TryParse(amount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amt)
                && !double.TryParse(amount.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out amt))
                throw new InvalidOperationException("Enter an amount.");
            // The typed sign is ignored: entering 25 or -25 gives -25 for an expense and 25 for
            // income.
            amt = income ? Math.Abs(amt) : -Math.Abs(amt);
            // No selection, or a Tag that is not an int, sends account 0.
            int account = (acct.SelectedItem as ComboBoxItem)?.Tag is int a ? a : 0;
            string who = payee.Text?.Trim() ?? "";
            string note = memo.Text?.Trim() ?? "";
            // The amount goes out as an invariant string, so the decimal point is always '.'. An
            // empty memo makes the payee double as the description.
            await Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_txn",
                ["amount"] = amt.ToString(CultureInfo.InvariantCulture),
                ["payee"] = who,
                ["description"] = note.Length > 0 ? note : who,
                ["memo"] = note,
                ["date"] = date.Text?.Trim() ?? "",
                ["account_id"] = account,
            });
            Owner.ClosePop();
            Owner.Toast(income ? "Income saved." : "Expense saved.");
            await Owner.RenderBooks();
        }
    }

    /// <summary>
    /// Holds split rows in lines; SaveSplitAsync reads each row back by child position, so it
    /// depends on the layout AddLine builds.
    /// </summary>
    private sealed class SplitEditor
    {
        public List<JsonElement> accounts;
        public StackPanel lines;
        public MainWindow Window;
        public JsonElement snap;

        internal void AddLine(double guess)
        {
            // The category column takes the remaining width and the amount column is fixed at 110.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,110") };
            // Added first so it sits at child index 0, where SaveSplitAsync expects a ComboBox;
            // anything else there yields account 0.
            var catBox = MainWindow.BookCategory(accounts, 0);
            var amtBox = new TextBox
            {
                Watermark = "0.00",
                Text = guess.ToString("0.00", CultureInfo.InvariantCulture),
            };
            Grid.SetColumn(amtBox, 1);
            amtBox.Margin = new Thickness(6, 0, 0, 0);
            row.Children.Add(catBox);
            row.Children.Add(amtBox);
            lines.Children.Add(row);
        }

        /// <summary>
        /// Adds a row prefilled with "0.00"; the task is already complete when returned.
        /// </summary>
        internal async Task AddBlankLineAsync()
        {
            AddLine(0);
            await Task.CompletedTask;
        }

        internal async Task SaveSplitAsync()
        {
            var parts = new List<Dictionary<string, object?>>();
            foreach (var child in lines.Children)
            {
                // Children that are not Grids, or Grids with fewer than two controls, are skipped
                // rather than rejected.
                if (child is not Avalonia.Controls.Grid row || row.Children.Count < 2) continue;
                var catBox = row.Children[0] as ComboBox;
                var amtBox = row.Children[1] as TextBox;
                int acct = (catBox?.SelectedItem as ComboBoxItem)?.Tag is int a ? a : 0;
                // One unparsable or empty amount aborts the whole split, so no partial list is
                // sent.
                if (!double.TryParse(amtBox?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double a1)
                    && !double.TryParse(amtBox?.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out a1))
                    throw new InvalidOperationException("Each line needs an amount.");
                parts.Add(new Dictionary<string, object?>
                {
                    ["account_id"] = acct,
                    ["amount"] = a1.ToString(CultureInfo.InvariantCulture),
                });
            }
            // The transaction id comes from snap, and parts may be an empty list if no rows
            // qualified.
            await Window._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "split",
                ["id"] = JsonFields.I(snap, "id"),
                ["parts"] = parts,
            });
            Window.ClosePop();
            Window.Toast("Split saved.");
            await Window.RenderBooks();
        }
    }

    /// <summary>
    /// Sends a match phrase, target account and payee with no validation; empty strings are passed
    /// through.
    /// </summary>
    private sealed class RuleForm
    {
        public ComboBox acct;
        public MainWindow Window;
        public TextBox phrase;
        public TextBox payee;

        internal async Task SaveRuleAsync()
        {
            int account = (acct.SelectedItem as ComboBoxItem)?.Tag is int a ? a : 0;
            await Window._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_rule",
                ["match_text"] = phrase.Text?.Trim() ?? "",
                ["account_id"] = account,
                ["payee"] = payee.Text?.Trim() ?? "",
            });
            Window.ClosePop();
            Window.Toast("Rule saved.");
            await Window.RenderBooks();
        }
    }

    private sealed class VendorForm
    {
        public MainWindow Window;
        public TextBox name;
        public TextBox email;
        public TextBox phone;
        public CheckBox ten;

        internal async Task SaveVendorAsync()
        {
            // is_1099 is true only for a checked box; unchecked or indeterminate both send false.
            await Window._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_vendor",
                ["name"] = name.Text?.Trim() ?? "",
                ["email"] = email.Text?.Trim() ?? "",
                ["phone"] = phone.Text?.Trim() ?? "",
                ["is_1099"] = ten.IsChecked == true,
            });
            Window.ClosePop();
            Window.Toast("Vendor saved.");
            await Window.RenderBooks();
        }
    }

    /// <summary>
    /// Records a bill against a vendor and account, always with a positive amount.
    /// </summary>
    private sealed class BillForm
    {
        public TextBox amount;
        public ComboBox vendor;
        public ComboBox acct;
        public MainWindow Window;
        public TextBox date;
        public TextBox memo;

        internal async Task SaveBillAsync()
        {
            if (!double.TryParse(amount.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double amt)
                && !double.TryParse(amount.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out amt))
                throw new InvalidOperationException("Enter an amount.");
            // Vendor and account each fall back to 0 independently when nothing usable is
            // selected.
            int v = (vendor.SelectedItem as ComboBoxItem)?.Tag is int a
                ? a : 0;
            int account = (acct.SelectedItem as ComboBoxItem)?.Tag is int b
                ? b : 0;
            await Window._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_bill",
                ["vendor_id"] = v,
                ["account_id"] = account,
                ["amount"] = Math.Abs(amt).ToString(CultureInfo.InvariantCulture),
                ["date"] = date.Text?.Trim() ?? "",
                ["memo"] = memo.Text?.Trim() ?? "",
            });
            Window.ClosePop();
            Window.Toast("Bill saved.");
            await Window.RenderBooks();
        }
    }

    private sealed partial class EmployeeForm
    {
        public TextBox rate;
        public MainWindow Window;
        public TextBox name;
        public ComboBox kind;
        public TextBox email;
    }
}
