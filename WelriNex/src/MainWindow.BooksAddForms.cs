/*
 * Builds the books screens' entry cards for rules, vendors, bills, people and paychecks, plus
 * shared widget builders used across those screens. Each Add method creates a small form object,
 * stores its input controls on that object, wires a save button to one of its methods, and hands
 * the stack of controls to ShowCard; the method itself returns a completed task at once, and
 * saving happens only when the button is clicked. The vendor, person, category and class pickers
 * share one pattern: a placeholder item tagged 0 comes first, then one item per JSON row tagged
 * with that row's id. ProviderStrip merges the stored legend with job providers into filter chips,
 * and ShowBooksWizard sets _booksWizardOff before showing its card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex
{
    public partial class MainWindow
    {
        private Task AddRule(List<JsonElement> accounts)
        {
            // The controls are kept on the form object, which also supplies the save handler wired
            // to the button below.
            var form = new RuleForm { Window = this };
            form.phrase = new TextBox { Watermark = "Words on the bank line" };
            form.payee = new TextBox { Watermark = "Payee to remember (optional)" };
            // Passing 0 selects the placeholder unless some account's id is itself 0.
            form.acct = BookCategory(accounts, 0);
            var save = DeskBtn("Save rule", "#4C1D95", form.SaveRuleAsync);
            ShowCard("Add rule", new StackPanel
            {
                Spacing = 6,
                Children = { form.phrase, form.acct, form.payee, save }
            }, 460, false);
            return Task.CompletedTask;
        }

        private Task AddVendor()
        {
            var form = new VendorForm { Window = this };
            form.name = new TextBox { Watermark = "Vendor name" };
            form.email = new TextBox { Watermark = "Email" };
            form.phone = new TextBox { Watermark = "Phone" };
            form.ten = new CheckBox { Content = "1099" };
            var save = DeskBtn("Save vendor", "#0F172A", form.SaveVendorAsync);
            ShowCard("Add vendor", new StackPanel
            {
                Spacing = 6,
                Children = { form.name, form.email, form.phone, form.ten, save }
            }, 420, false);
            return Task.CompletedTask;
        }

        private Task AddBill(JsonElement data, List<JsonElement> accounts)
        {
            var form = new BillForm { Window = this };
            // Each vendor's name becomes the visible text and its id the Tag, so the selected
            // item's Tag carries the vendor id.
            var vendors = JsonFields.List(data, "vendors");
            form.vendor = new ComboBox { MinHeight = 32 };
            // The placeholder's Tag of 0 marks "no vendor chosen" and sits at index 0, which is
            // selected below.
            form.vendor.Items.Add(new ComboBoxItem { Content = "Pick a vendor", Tag = 0 });
            foreach (var v in vendors)
                form.vendor.Items.Add(new ComboBoxItem { Content = JsonFields.S(v, "name"), Tag = JsonFields.I(v, "id") });
            form.vendor.SelectedIndex = 0;
            // The date defaults to today as zero-padded year-month-day text, which the user may
            // overwrite freely because nothing here validates it.
            form.date = new TextBox { Text = DateTime.Today.ToString("yyyy-MM-dd"), Watermark = "Bill date" };
            form.amount = new TextBox { Watermark = "0.00" };
            form.memo = new TextBox { Watermark = "Memo" };
            form.acct = BookCategory(accounts, 0);
            var save = DeskBtn("Save bill", "#4C1D95", form.SaveBillAsync);
            ShowCard("Add bill", new StackPanel
            {
                Spacing = 6,
                Children = { form.vendor, form.date, form.amount, form.acct, form.memo, save }
            }, 460, false);
            return Task.CompletedTask;
        }

        private Task AddEmployee()
        {
            var form = new EmployeeForm { Window = this };
            form.name = new TextBox { Watermark = "Name" };
            form.kind = new ComboBox { MinHeight = 32 };
            // Unlike the other pickers, these items are plain strings, so the selected item is the
            // string itself rather than a ComboBoxItem with a Tag; index 0 makes "hourly" the
            // default.
            form.kind.Items.Add("hourly");
            form.kind.Items.Add("salary");
            form.kind.SelectedIndex = 0;
            form.rate = new TextBox { Watermark = "Rate" };
            form.email = new TextBox { Watermark = "Email" };
            var save = DeskBtn("Save", "#0F172A", form.SaveEmployee);
            ShowCard("Add person", new StackPanel
            {
                Spacing = 6,
                Children = { form.name, form.kind, form.rate, form.email, save }
            }, 420, false);
            return Task.CompletedTask;
        }

        private Task AddPayRun(JsonElement data)
        {
            // This form takes its window through Owner rather than the Window property used by the
            // other forms.
            var form = new PayRunDialog { Owner = this };
            var employees = JsonFields.List(data, "employees");
            form.who = new ComboBox { MinHeight = 32 };
            form.who.Items.Add(new ComboBoxItem { Content = "Pick a person", Tag = 0 });
            foreach (var e in employees)
                form.who.Items.Add(new ComboBoxItem { Content = JsonFields.S(e, "name"), Tag = JsonFields.I(e, "id") });
            form.who.SelectedIndex = 0;
            form.date = new TextBox { Text = DateTime.Today.ToString("yyyy-MM-dd"), Watermark = "Pay date" };
            form.hours = new TextBox { Watermark = "Hours" };
            form.gross = new TextBox { Watermark = "Gross" };
            form.withhold = new TextBox { Watermark = "Withheld" };
            form.net = new TextBox { Watermark = "Net paid" };
            var save = DeskBtn("Record paycheck", "#4C1D95", form.SavePayRun);
            ShowCard("Record paycheck", new StackPanel
            {
                Spacing = 6,
                Children = { form.who, form.date, form.hours, form.gross, form.withhold, form.net, save }
            }, 420, false);
            return Task.CompletedTask;
        }

        private static ComboBox BookClass(List<JsonElement> classes, int selected)
        {
            // Sized smaller than BookCategory's box, with a width cap, so it fits beside other
            // controls on a row.
            var box = new ComboBox { MinHeight = 28, MinWidth = 100, MaxWidth = 140 };
            box.Items.Add(new ComboBoxItem { Content = "Class", Tag = 0 });
            ComboBoxItem pick = null;
            foreach (var c in classes)
            {
                var item = new ComboBoxItem { Content = JsonFields.S(c, "name"), Tag = JsonFields.I(c, "id") };
                box.Items.Add(item);
                // If several rows share the requested id, the last one wins because pick is
                // overwritten on each match.
                if (JsonFields.I(c, "id") == selected) pick = item;
            }
            // With no match the placeholder is shown; for example, selected 7 against ids 3 and 5
            // leaves "Class" selected.
            box.SelectedItem = pick ?? box.Items[0];
            return box;
        }

        private void ShowBooksWizard(string setupUrl)
        {
            var form = new BooksWizardForm { Owner = this, setupUrl = setupUrl };
            // The flag is set as soon as the card is built, before the user picks any of the three
            // buttons.
            _booksWizardOff = true;
            var skip = DeskGhost("I'll type transactions myself", form.SkipWizardAndRender);
            var upload = DeskBtn("Upload a bank CSV", "#4C1D95", form.OpenBooksBankTab);
            var connect = DeskBtn("Connect with Stripe", "#0F172A", form.OpenBankSetup);
            ShowCard("Connect the business bank", new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "BANK SETUP", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") },
                    new TextBlock { Text = "Optional. Close this and use the books. Upload a file on the Bank tab, or type expenses by hand. You can connect the bank later.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") },
                    new TextBlock { Text = "Stripe usually returns only about 90 days of transactions. Connect the bank so new transactions update the ledger each night. On a new WelriNex installation you still need to import your bank file — CSV, Excel, or QBO — to see the rest of this tax year.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#44403C") },
                    connect,
                    upload,
                    skip
                }
            }, 520, false);
        }

        private static ComboBox BookCategory(List<JsonElement> accounts, int selected)
        {
            var box = new ComboBox { MinHeight = 32 };
            box.Items.Add(new ComboBoxItem { Content = "Pick a category", Tag = 0 });
            ComboBoxItem pick = null;
            foreach (var a in accounts)
            {
                var item = new ComboBoxItem
                {
                    Content = (JsonFields.S(a, "code") + "  " + JsonFields.S(a, "name")).Trim(),
                    Tag = JsonFields.I(a, "id")
                };
                box.Items.Add(item);
                // As in BookClass, a later row with the same id replaces an earlier match, and an
                // unmatched id falls back to the placeholder.
                if (JsonFields.I(a, "id") == selected) pick = item;
            }
            box.SelectedItem = pick ?? box.Items[0];
            return box;
        }

        private Button BooksBarBtn(string label, string kind, Func<Task> work)
        {
            var handler = new BooksBarButtonHandler { Owner = this, work = work };
            // Kind "v" gives a filled button with white text, "g" a light green one, and any other
            // value a white button with coloured text and border.
            var back = kind == "v" ? "#6D28D9" : kind == "g" ? "#ECFDF5" : "#FFFFFF";
            var fore = kind == "v" ? "#FFFFFF" : kind == "g" ? "#065F46" : "#4C1D95";
            var edge = kind == "v" ? "#5B21B6" : kind == "g" ? "#A7F3D0" : "#DDD6FE";
            var btn = new Button
            {
                Content = label,
                Background = BrushOf(back), Foreground = BrushOf(fore), BorderBrush = BrushOf(edge),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4), FontSize = 12, FontWeight = FontWeight.Bold,
                MinHeight = 28, Cursor = new Cursor(StandardCursorType.Hand)
            };
            // When BooksPhone is true the button grows taller, with wider padding and larger text,
            // to suit touch input.
            if (BooksPhone())
            {
                btn.MinHeight = 36;
                btn.Padding = new Thickness(12, 6);
                btn.FontSize = 13;
                btn.CornerRadius = new CornerRadius(10);
            }
            // The click is routed through the handler object, which holds the work delegate passed
            // in.
            btn.Click += handler.HandleClick;
            return btn;
        }

        private static Grid BooksHead(string cols, params string[] titles)
        {
            // cols uses Avalonia's column-definition string syntax, and title i is placed in
            // column i, so titles must line up with the column list.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions(cols), Background = BrushOf("#D7EDD0") };
            for (int i = 0; i < titles.Length; i++)
            {
                var t = new TextBlock
                {
                    Text = titles[i], FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E3A24"),
                    Margin = new Thickness(6, 6)
                };
                Grid.SetColumn(t, i);
                head.Children.Add(t);
            }
            return head;
        }

        private static void BooksText(Grid line, string text, int col, bool bold)
        {
            // Long text is cut with an ellipsis instead of wrapping, so every row keeps a single
            // line height.
            var t = new TextBlock
            {
                Text = text, FontSize = 12,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = BrushOf("#0F172A"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 4),
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(t, col);
            line.Children.Add(t);
        }

        private Control ProviderStrip(List<JsonElement> days)
        {
            var scope = new FilterChipScope { Owner = this };
            var providers = new List<(string, string)>();
            // Legend entries are added first, so their names and colours take precedence over any
            // colour that a job reports for the same provider.
            foreach (var p in _legend) providers.Add(p);
            foreach (var day in days)
            {
                foreach (var j in JsonFields.List(day, "jobs"))
                {
                    var name = JsonFields.S(j, "provider");
                    // Jobs with an empty provider are grouped under "Unassigned".
                    if (name.Length == 0) name = "Unassigned";
                    // Names are matched case-insensitively, so "acme" after "Acme" is skipped and
                    // the first colour seen is kept.
                    if (providers.Any(n => n.Item1.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                    var color = JsonFields.S(j, "color");
                    // A colour without '#' gets one added, and an empty one gets the fallback; for
                    // example, "7C3AED" becomes "#7C3AED".
                    if (!color.StartsWith('#'))
                        color = color.Length == 0 ? "#7C3AED" : "#" + color;
                    // Anything that is still not seven characters, such as "#FFF" or "#abc", falls
                    // back to the default.
                    if (color.Length != 7) color = "#7C3AED";
                    providers.Add((name, color));
                }
            }
            scope.wrap = new WrapPanel { Orientation = Orientation.Horizontal };
            // The "All" chip is active only when no provider filter is set, and each provider chip
            // is active when the filter equals its name, ignoring case.
            scope.AddFilterChip("All", "#111827", _provFilter.Length == 0);
            foreach (var (name, color) in providers)
                scope.AddFilterChip(name, color, _provFilter.Equals(name, StringComparison.OrdinalIgnoreCase));
            return scope.wrap;
        }
    }
}
