/*
 * Helper classes hold the controls, JSON snapshots and window reference behind the books, bills,
 * export and bank-setup screens, and pass user actions to the main window. Most actions send an
 * "op" to the window's API under "books_save" and, once the call returns, show a toast or flash
 * message. Most then rebuild the books view with RenderBooks. Rows reach the window through their
 * owner objects, so a bill row goes through its BillContext.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class BookLineContext
    {
        internal async Task CategorizeAsync()
        {
            // Requires a selected category whose tag is a positive int account id; anything else
            // throws before any request is sent.
            if (CategoryBox.SelectedItem is not ComboBoxItem it || it.Tag is not int acct || acct < 1)
                throw new InvalidOperationException("Pick a category.");
            // A class is optional: no selection or a non-positive tag becomes 0, which is sent
            // below as an empty string rather than a number.
            var cls = ClassBox.SelectedItem is ComboBoxItem c && c.Tag is int x && x > 0 ? x : 0;
            var r = await Owner.Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "categorize",
                ["id"] = JsonFields.I(snap, "id"),
                ["account_id"] = acct,
                ["class_id"] = cls > 0 ? (object)cls : "",
                ["payee"] = payee,
            });
            // The response's "also" count picks the message: 1 gives "Also filed 1 matching charge
            // the same way.", 3 gives "charges", a non-empty "match" is added in parentheses, and
            // 0 gives the single-charge message.
            var also = JsonFields.I(r, "also");
            Owner.Owner._booksFlash = also > 0 ? $"Saved. Also filed {also} matching charge{(also == 1 ? "" : "s")} the same way{(JsonFields.S(r, "match").Length > 0 ? $" ({JsonFields.S(r, "match")})." : ".")}" : "Saved. Only this charge was filed.";
            await Owner.Owner.RenderBooks();
        }
    }

    private sealed class BooksView
    {
        /// <summary>
        /// While true, OnFilterChanged returns at once; it is set just before the view is
        /// re-rendered.
        /// </summary>
        public bool busy;
        public ComboBox filter;
        public MainWindow Owner;
        public TextBox code;
        public TextBox name;
        public ComboBox kind;
        public Panel form;
        public ComboBox ruleAcct;
        public TextBox phrase;
        public Panel rule;

        internal async void OnFilterChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (busy) return;
            // An empty or untagged selection maps to account 0, and picking the account already
            // stored on the window does nothing.
            int acct = filter.SelectedItem is ComboBoxItem it && it.Tag is int n ? n : 0;
            if (acct == Owner._booksAcct) return;
            busy = true;
            Owner._booksAcct = acct;
            await Owner.RenderBooks();
        }

        internal async Task AddAccountAsync()
        {
            // The account type is the selected item's ToString text, or "expense" when nothing is
            // selected.
            await Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_account",
                ["code"] = code.Text?.Trim() ?? "",
                ["name"] = name.Text?.Trim() ?? "",
                ["type"] = kind.SelectedItem?.ToString() ?? "expense"
            });
            Owner.Toast("Account added.");
            await Owner.RenderBooks();
        }

        internal void AddFormRow(Control c)
        {
            // In phone layout the bottom gap is dropped and only the 6-unit right gap is kept.
            c.Margin = new Thickness(0, 0, 6, BooksPhone() ? 0 : 6);
            form.Children.Add(c);
        }

        internal async Task AddRuleAsync()
        {
            // With no rule account selected, 0 is sent as the account id.
            int acct = ruleAcct.SelectedItem is ComboBoxItem it && it.Tag is int n ? n : 0;
            await Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "add_rule", ["match_text"] = phrase.Text?.Trim() ?? "", ["account_id"] = acct
            });
            // The phrase box is cleared and, unlike the other saves, the books view is not
            // re-rendered.
            phrase.Text = ""; Owner.Toast("Saved. New matches use this next time we categorize.");
        }

        internal void AddRuleRow(Control c)
        {
            c.Margin = new Thickness(0, 0, 6, BooksPhone() ? 0 : 6);
            rule.Children.Add(c);
        }
    }

    private sealed class BillContext
    {
        public MainWindow Owner;
        public JsonElement data;
        public List<JsonElement> accounts;

        internal Task RunAddVendor() => Owner.AddVendor();

        internal Task RunAddBill() => Owner.AddBill(data, accounts);
    }

    private sealed class BillRow
    {
        public JsonElement snap;
        public BillContext Owner;

        internal async Task PayBillAsync()
        {
            // Pays the bill with today's local date in yyyy-MM-dd form; PayBillRunAsync sends the
            // same request and messages.
            await Owner.Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "pay_bill", ["id"] = JsonFields.I(snap, "id"),
                ["date"] = DateTime.Today.ToString("yyyy-MM-dd"),
            });
            Owner.Owner.Toast("Bill paid from checking."); await Owner.Owner.RenderBooks();
        }

        internal async Task PayBillRunAsync()
        {
            await Owner.Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "pay_bill", ["id"] = JsonFields.I(snap, "id"),
                ["date"] = DateTime.Today.ToString("yyyy-MM-dd"),
            });
            Owner.Owner.Toast("Bill paid from checking."); await Owner.Owner.RenderBooks();
        }
    }

    private sealed class ExportPanel
    {
        public WrapPanel tools;
        public MainWindow Owner;
        public TextBox name;
        public TextBox email;

        internal void AddToolButton(Control c)
        {
            c.Margin = new Thickness(0, 0, 6, 6);
            tools.Children.Add(c);
        }

        /// <summary>
        /// Each download passes a lowercase format name ("pdf", "csv" or "iif") to ExportBooks.
        /// </summary>
        internal Task DownloadPdf() => Owner.ExportBooks("pdf");

        internal Task DownloadCsv() => Owner.ExportBooks("csv");

        internal Task DownloadIif() => Owner.ExportBooks("iif");

        /// <summary>
        /// Both email methods send the trimmed accountant name and address, with empty strings for
        /// null text.
        /// </summary>
        internal Task EmailAccountantAsync() =>
            Owner.BooksEmail(name.Text?.Trim() ?? "", email.Text?.Trim() ?? "");

        internal Task EmailAccountantReplyAsync() =>
            Owner.BooksEmail(name.Text?.Trim() ?? "", email.Text?.Trim() ?? "");
    }

    private sealed class BankSetupContext
    {
        public string url;
        public TextBox fiscal;
        public MainWindow Owner;
        public TextBox name;
        public TextBox email;
        public TextBox bank;

        internal async Task OpenBankSetupAsync()
        {
            // An empty address and any address that is not an absolute http or https URI throw the
            // same message, so only web links reach the shell.
            if (url.Length == 0) throw new InvalidOperationException("This company has no web address for bank setup.");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                throw new InvalidOperationException("This company has no web address for bank setup.");
            // Shell execution hands the URL to the operating system's default handler rather than
            // starting it as a program.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            // The method does its work synchronously and only awaits a completed task.
            await Task.CompletedTask;
        }

        internal async Task SaveSettingsAsync()
        {
            // Text that does not parse as an integer falls back to month 1, and parsed values are
            // sent without a range check.
            if (!int.TryParse(fiscal.Text, out var fy)) fy = 1;
            await Owner._api.Call("books_save", new Dictionary<string, object?>
            {
                ["op"] = "save_settings",
                ["accountant_name"] = name.Text?.Trim() ?? "",
                ["accountant_email"] = email.Text?.Trim() ?? "",
                ["bank_name"] = bank.Text?.Trim() ?? "",
                ["fiscal_month"] = fy,
            });
            Owner.Toast("Saved."); await Owner.RenderBooks();
        }
    }

    private sealed partial class EntryForm
    {
        public TextBox amount;
        public bool income;
        public ComboBox acct;
        public TextBox payee;
        public TextBox memo;
        public MainWindow Owner;
        public TextBox date;
    }
}
