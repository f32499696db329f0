/*
 * Builds the desk's modal cards and feature pages: the refund editor, the email-receipt form and
 * the uncollected-invoices page with its grid and action buttons. A card is made by ModalShell,
 * which sets the shared won field; AddField, Combo and the Field boxes then fill won.Stack, and
 * the finished card is wrapped in a border and appended to featurePanel. ModalShell must therefore
 * run before any field helper, and a later ModalShell call replaces won. Grid rows are clicked to
 * set _deskPick, which the page buttons read later to find the chosen row. Server calls go through
 * _api.Call, and button errors land in a status TextBlock or in Guard.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wires an async click handler whose exceptions are caught and written into status as
        /// their message, so a failed call shows on the page instead of escaping the event handler.
        /// </summary>
        private static void OnClickGuarded(Button button, TextBlock status, Func<Task> go)
        {
            button.Click += async (s, e) =>
            {
                try { await go(); }
                catch (Exception ex) { status.Text = ex.Message; }
            };
        }

        // ---- The feature-desk kit these pages draw with ----
        // The desk area the pages and their modal cards go into.
        private Panel featurePanel => _host;

        // The desk palette.
        private static class app
        {
            /// <summary>
            /// Shared brushes: Rule for borders, BG2 for card backgrounds, Green as the collections
            /// page accent.
            /// </summary>
            public static readonly IBrush Rule = BrushOf("#E2E8F0"), BG2 = BrushOf("#F8FAFC"), Green = BrushOf("#047857");
        }

        // A modal card: its title over the stack the fields and buttons go in.
        private sealed class DeskModal : StackPanel
        {
            /// <summary>
            /// The card heading; callers set its Text after ModalShell.
            /// </summary>
            public readonly TextBlock Title = new() { FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") };
            /// <summary>
            /// Every field, pick list and button row on the card goes in here, in the order it is
            /// added.
            /// </summary>
            public readonly StackPanel Stack = new() { Spacing = 10 };

            public DeskModal()
            {
                Spacing = 12;
                Children.Add(Title);
                Children.Add(Stack);
            }
        }

        // The modal card being filled; the page adds it to featurePanel when it is complete.
        private DeskModal won = null!;

        /// <summary>
        /// Starts a new empty card and makes it the target of AddField, Combo and the Stack
        /// additions that follow.
        /// </summary>
        private void ModalShell(double width) => won = new DeskModal { Width = width };

        // A read-only line on the card: its caption over the text.
        private void AddField(string label, string text) => won.Stack.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = label, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#475569") },
            },
        });

        // The sale being rung up on the desk: its payment method list, the amount, and the
        // desk's loaded data with the clients.
        private readonly ListBox PaymentsList = new();
        /// <summary>
        /// The amount text for the sale; EmailReceipt reads it through PayDouble.
        /// </summary>
        private readonly TextBox AmountBox = new();
        /// <summary>
        /// The desk's loaded data; null until loaded, and EmailReceipt then skips the client
        /// lookup.
        /// </summary>
        private JsonElement? _data;
        private int _ticketClient;

        /// <summary>
        /// The id of the client on the current ticket, matched against each client's "id" in
        /// EmailReceipt.
        /// </summary>
        private int TicketClient() => _ticketClient;

        // An amount as typed; text that does not read as a number counts as 0.
        private static double PayDouble(string? text) =>
            double.TryParse((text ?? "").Trim().TrimStart('$'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        // A page heading: the title in the accent colour over its text (the text may hold
        // <LineBreak/> breaks). icon is the heading's Font Awesome class name.
        private static Control Hero(string icon, IBrush accent, string title, string text) => new Border
        {
            BorderBrush = accent, BorderThickness = new Thickness(4, 0, 0, 0), Padding = new Thickness(12, 6),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = accent },
                    new TextBlock { Text = text.Replace("<LineBreak/>", "\n"), TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") },
                },
            },
        };

        // A titled, scrolling list of rows on the page; a click on a row picks it (_deskPick).
        private StackPanel FeatureGrid(Panel page, double height, string title)
        {
            // The rows panel sits inside a scroll viewer within a border of fixed height, so a
            // long list scrolls instead of growing the page.
            var rows = new StackPanel();
            page.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
            page.Children.Add(new Border { BorderBrush = app.Rule, BorderThickness = new Thickness(1), Height = height, Child = new ScrollViewer { Content = rows } });
            // Clears the pick when a grid is built, so a button pressed before any row is clicked
            // sees -1.
            _deskPick = -1;
            return rows;
        }

        // One row of the grid: its fields in order, with a header of their names above the first.
        private void AddGridRow(StackPanel grid, JsonElement row)
        {
            // A row that is not a JSON object gives no fields, so it shows as an empty line.
            var fields = row.ValueKind == JsonValueKind.Object ? row.EnumerateObject().ToList() : new List<JsonProperty>();
            Grid Line(IEnumerable<string> cells, bool head)
            {
                var line = new Grid();
                int col = 0;
                foreach (var cell in cells)
                {
                    // Every cell gets an equal star-width column, so a row's width is split evenly
                    // among its fields.
                    line.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
                    var tb = new TextBlock { Text = cell, FontSize = 12, FontWeight = head ? FontWeight.Bold : FontWeight.Normal, Margin = new Thickness(6, 3), TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(tb, col++);
                    line.Children.Add(tb);
                }
                return line;
            }
            // The header names come from the first row added only; later rows are assumed to share
            // its fields.
            if (grid.Children.Count == 0) grid.Children.Add(Line(fields.Select(f => f.Name), true));
            // Index counts the header, so data rows are numbered from 0: the first row sees Count
            // 1 after the header and gets 0, the second sees Count 2 and gets 1, matching the
            // order rows were added.
            int index = grid.Children.Count - 1;
            // String values show unquoted; numbers, booleans, objects and null show as their raw
            // JSON text.
            var pick = new Button { Content = Line(fields.Select(f => f.Value.ValueKind == JsonValueKind.String ? f.Value.GetString() ?? "" : f.Value.GetRawText()), false),
                Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0) };
            pick.Click += (_, _) =>
            {
                _deskPick = index;
                // Only rows are buttons; the header is a bare Grid, so this resets every row's
                // highlight and leaves the header alone.
                foreach (var c in grid.Children.OfType<Button>()) c.Background = Brushes.White;
                pick.Background = BrushOf("#EDE9FE");
            };
            grid.Children.Add(pick);
        }

        // Takes a payment on one invoice in the pay wizard.
        private void OpenPayment(int id, string label, double total, string clientLast, double credit)
        {
            // Packs the invoice facts into a JSON object under the keys id, number, total,
            // client_last and credit for OpenPayWizard.
            OpenPayWizard(JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["id"] = id, ["number"] = label, ["total"] = total, ["client_last"] = clientLast, ["credit"] = credit,
            }));
        }

        /// <summary>
        /// A labelled pick list on the open modal (won): one entry per {code, text} pair, the code
        /// in the item's Tag; the first entry starts selected.
        /// </summary>
        private ComboBox Combo(string label, string[][] pairs)
        {
            var box = new ComboBox { MinHeight = 32, MinWidth = 260 };
            foreach (var p in pairs) box.Items.Add(new ComboBoxItem { Content = p[1], Tag = p[0] });
            // An empty pairs list leaves the box with no selection; callers read SelectedItem as
            // null then.
            if (box.Items.Count > 0) box.SelectedIndex = 0;
            won.Stack.Children.Add(new StackPanel { Spacing = 4, Children = { new TextBlock { Text = label, FontWeight = FontWeight.SemiBold }, box } });
            return box;
        }

        private async Task EditRefund(JsonElement sum, int invoiceId, StackPanel page, int epoch, string clientEmail, TextBlock status)
        {
            // Loads the invoice's current refund record so the form can start from it.
            var root = await _api.Call("invoice_adjust",
                new Dictionary<string, object> { { "op", "refund_detail" }, { "id", invoiceId } });
            string oldType = "";
            decimal oldAmt = 0;
            // Each refund entry overwrites the previous one, so the last entry in the list sets
            // the shown type and amount; with no entries the type stays empty and the amount 0.
            foreach (var r in JsonFields.A(root, "refunds"))
            {
                oldType = JsonFields.S(r, "type");
                oldAmt = JsonFields.F(JsonFields.D(r, "amount"));
            }
            ModalShell(920);
            won.Title.Text = "Edit Refund";
            // An empty type shows as "unknown"; otherwise underscores become spaces, so
            // "check_refund" reads "check refund".
            string oldLabel = oldType == "" ? "unknown" : oldType.Replace("_", " ");
            AddField("Currently " + oldLabel,
                "$" + oldAmt.ToString("0.00") + " refunded. The invoice balance adjusts by the difference, below.");
            var kind = Combo("New refund type", new string[][] {
                new[] { "credit", "Credit to client account" },
                new[] { "check_refund", "Check refund" },
                new[] { "cc_refund", "CC refund" },
                new[] { "cash_refund", "Cash refund" },
                new[] { "bank_transfer", "Bank transfer refund" },
                new[] { "other_refund", "Other" }
            });
            var amount = Field("Original amount refunded", oldAmt.ToString("0.00"));
            // The stored detail text prefills only the box that fits the old type: the check
            // number for a check refund, the details box for "other_refund".
            var checkNo = Field("Check number", oldType == "check_refund" ? root.GetProperty("detail").GetString() ?? "" : "");
            var other = Field("Details", oldType == "other_refund" ? root.GetProperty("detail").GetString() ?? "" : "");
            var note = Field("Note (optional)", "");
            var save = new Button { Content = "Save Refund", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
            OnClickGuarded(save, status, async () =>
            {
                // The chosen item's Tag is the refund code sent as op; with nothing selected it
                // falls back to "credit".
                string op = (kind.SelectedItem as ComboBoxItem)?.Tag as string ?? "credit";
                var args = new Dictionary<string, object>
                {
                    { "op", op },
                    { "id", invoiceId },
                    { "amount", amount.Text?.Trim() ?? "" },
                    { "note", note.Text?.Trim() ?? "" }
                };
                // The check number and other-details values are sent only for their own refund
                // types, so stale text in the hidden-purpose boxes is not posted.
                if (op == "check_refund") args["check_no"] = checkNo.Text?.Trim() ?? "";
                if (op == "other_refund") args["other_details"] = other.Text?.Trim() ?? "";
                var r = await _api.Call("invoice_adjust", args);
                // The server's reply is handed to a new AsyncOps carrying this page's context,
                // which redraws the refund page with the confirmation message.
                new AsyncOps { Window = this, status = status, epoch = epoch, page = page, clientEmail = clientEmail, invoiceId = invoiceId }.BuildRefundPage(r, "Refund recorded.");
            });
            var back = new Button { Content = "Back" };
            OnClickGuarded(back, status, async () =>
            {
                // Returns to the card-refund view with the same summary and page context.
                PaintCcRefund(sum, invoiceId, page, epoch, clientEmail);
                await Task.CompletedTask;
            });
            var close = new Button { Content = "Close" };
            OnClickGuarded(close, status, async () =>
            {
                // After closing, the dashboard is reloaded for its current date only when the
                // dashboard is the active screen.
                CloseRefund();
                if (_screen == "dashboard") await ShowDashboard(_dashDate);
                await Task.CompletedTask;
            });
            // Field builds the boxes only; they go on the card here, under the type.
            won.Stack.Children.Add(amount); won.Stack.Children.Add(checkNo); won.Stack.Children.Add(other); won.Stack.Children.Add(note);
            // Buttons sit right-aligned in one row in the order Back, Close, Save.
            won.Stack.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                Children = { back, close, save }
            });
            // The card is appended to the desk area in a bordered, left-aligned frame; existing
            // children are left in place.
            featurePanel.Children.Add(new Border
            {
                BorderBrush = app.Rule, BorderThickness = new Thickness(1), Padding = new Thickness(16),
                Background = app.BG2, CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left, Child = won
            });
        }

        // Opens the email-receipt modal for this invoice.
        private void EmailReceipt(int invoiceId, StackPanel page, TextBlock status)
        {
            // The selected payment item's Tag holds "method|label"; with no selection it falls
            // back to "cash|", giving method "cash" and an empty label.
            string[] pm = ((PaymentsList.SelectedItem as ListBoxItem)?.Tag as string ?? "cash|").Split('|');
            string method = pm[0];
            // A typed "$12.50" gives 12.5, while text that does not parse, such as "12,5" under
            // the invariant culture, gives 0.
            double sentAmt = PayDouble(AmountBox.Text);
            // A split payment is named "split payment"; any other method uses its label
            // lowercased, so "Card" reads "card".
            string sentLabel = method == "split" ? "split payment" : pm[1].ToLower();
            ModalShell(920);
            won.Title.Text = "Email Receipt";
            AddField("Receipt", "Emails this client the " + sentLabel + " receipt for this sale.");
            var to = Field("Client email", "");
            string clientM = "";
            // Each client whose id matches the ticket's client fills the address and greeting
            // name; if several match, the last one wins, and with none both stay empty.
            if (_data != null)
                foreach (var c in JsonFields.A(_data.Value, "clients"))
                    if (JsonFields.I(c, "id") == TicketClient()) { to.Text = JsonFields.S(c, "email"); clientM = JsonFields.S(c, "name"); }
            var subj = Field("Subject", string.Concat("Your ", sentLabel, " receipt from ", _companyName));
            // The greeting uses the client's name when one was found, else a plain "Hello,".
            string greet = clientM.Length > 0 ? "Hi " + clientM + "," : "Hello,";
            var body = Field("Message", string.Concat(greet, "\n\nThank you for your payment of ",
                Money(sentAmt), " — your ", sentLabel,
                " receipt is attached. Please reply if you have any questions.\n\nThank you,\n", _companyName));
            body.MinHeight = 110;
            // Multi-line entry so the prefilled message keeps its blank lines and the user can add
            // more.
            body.AcceptsReturn = true;
            var send = new Button { Content = "Send Receipt", Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Right };
            OnClickGuarded(send, status, async () =>
            {
                // The amount is sent in invariant-culture form so the server always gets a period
                // as the decimal mark.
                var r = await _api.Call("invoice_adjust", new Dictionary<string, object>
                {
                    { "op", "email_receipt" }, { "id", invoiceId }, { "amount", sentAmt.ToString(CultureInfo.InvariantCulture) },
                    { "email", to.Text?.Trim() ?? "" }, { "method", method },
                    { "subject", subj.Text ?? "" }, { "body", body.Text ?? "" }
                });
                // Reports the address the server says it emailed, taken from the reply's "emailed"
                // field.
                status.Text = "Receipt sent to " + JsonFields.S(r, "emailed");
                page.Children.Add(status);
            });
            // Field builds the boxes only; they go on the card here, above the button.
            won.Stack.Children.Add(to); won.Stack.Children.Add(subj); won.Stack.Children.Add(body);
            // Send goes last, under the three boxes.
            won.Stack.Children.Add(send);
            featurePanel.Children.Add(new Border
            {
                BorderBrush = app.Rule, BorderThickness = new Thickness(1), Padding = new Thickness(16),
                Background = app.BG2, CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Left, Child = won
            });
        }

        // --- Desk: Checklists admin ---
        private async Task EditChecklist(int id, string name)
        {
            // Hands off to the checklist editor; the await only lets this match the async
            // signature.
            OpenChecklistEdit(id, name);
            await Task.CompletedTask;
        }

        private async Task DuplicateChecklist(int id, string name)
        {
            // Creates a new checklist named after the source with " copy" appended; only op and
            // name are sent.
            await _api.Call("checklist_save", new Dictionary<string, object>
            {
                { "op", "new" }, { "name", name + " copy" }
            });
            // Reloads the checklists screen so the new entry appears.
            await ShowScreen("checklists");
        }

        // A desk action button added to the page; the work runs through Guard (DeskBtn).
        private void Btn(Panel page, string text, Func<Task> work) => page.Children.Add(DeskBtn(text, "#6D28D9", work));

        // --- Desk: Collections ---
        private async Task CollectionsPage(JsonElement data)
        {
            // The page is added to the desk area first, and every control below is appended to it
            // in order.
            var page = new StackPanel { Margin = new Thickness(12), Spacing = 12 };
            featurePanel.Children.Add(page);
            page.Children.Add(Hero("fa-envelope", app.Green, "Manage Uncollected",
                "Invoices still waiting on payment.<LineBreak/>Open one to take payment, or send a reminder notice."));
            // Starts from the saved _query, so the search text survives the screen rebuild that
            // Enter triggers.
            var search = new TextBox { Width = 320, HorizontalAlignment = HorizontalAlignment.Left,
                Watermark = "Search invoice…", Text = _query };
            page.Children.Add(search);
            search.KeyDown += async (s, e) =>
            {
                // Only Enter runs a search; it stores the trimmed text in _query and re-renders
                // the collections screen, which reads it.
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                _query = search.Text?.Trim() ?? "";
                await ShowScreen("collections");
            };
            var grid = FeatureGrid(page, 280, "Open Invoices");
            // One grid row per invoice in the data's "deskData" array.
            foreach (var r in JsonFields.A(data, "deskData"))
            {
                // Cloned so the row stays usable after its source document is gone; Put replaces
                // it with a larger copy on each call.
                var label = r.Clone();
                Put("ID", JsonFields.I(r, "id")); Put("Client", JsonFields.S(r, "client_name")); Put("Number", JsonFields.S(r, "number"));
                // Only a status of exactly "partial" shows as Partial; any other value shows as
                // Sent.
                Put("Status", JsonFields.Prop(r, "status") is "partial" ? "Partial" : "Sent");
                Put("Created", JsonFields.S(r, "issue_date")); Put("Due Date", JsonFields.S(r, "due_date"));
                Put("Amount", Money(JsonFields.D(r, "amount"))); Put("Balance", Money(JsonFields.D(r, "due")));
                void Put(string key, object v)
                {
                    // Rebuilds the object text from its current properties and appends the new
                    // key, so the grid shows the row's own fields followed by ID, Client, Number
                    // and so on, in call order.
                    var o = label.EnumerateObject().Select(p => JsonSerializer.Serialize(p.Name) + ":" + p.Value.GetRawText()).ToList();
                    // Strings are written as quoted JSON; other values, such as the integer id, go
                    // in as their ToString text.
                    o.Add(JsonSerializer.Serialize(key) + ":" + (v is string s ? JsonSerializer.Serialize(s) : v.ToString()));
                    label = JsonDocument.Parse("{" + string.Join(",", o) + "}").RootElement.Clone();
                }
                AddGridRow(grid, label);
            }
            void ActivateDeskRow(int idx)
            {
                // Reads the id of the invoice at the picked index; with no pick or no id the
                // result is not above 0 and nothing opens.
                int id = JsonFields.I(DeskAt(data, idx), "id");
                if (id > 0)
                {
                    Guard(async () =>
                    {
                        // Fetches the invoice's label, total, client surname and credit, which the
                        // pay wizard needs beyond the grid row.
                        var info = await _api.Call("invoice_info", new Dictionary<string, object> { { "id", id } });
                        OpenPayment(id, JsonFields.S(info, "label"), JsonFields.D(info, "total"),
                            JsonFields.S(info, "client_last"), JsonFields.D(info, "credit"));
                    });
                }
            }
            Btn(page, "Take Payment", () =>
            {
                // Uses whatever row is picked when the button is pressed, not when the page was
                // built.
                ActivateDeskRow(_deskPick);
                return Task.CompletedTask;
            });
            // Deferred with () =>: a bare Guard(...) here would run the archive while the page is
            // being built.
            Btn(page, "Archive", () => Guard(async () =>
            {
                // An id below 1 means no usable row is picked, which is reported with a toast.
                int id = JsonFields.I(DeskAt(data, _deskPick), "id");
                if (id < 1) { Toast("Select an invoice."); return; }
                await _api.Call("invoice_pay", new Dictionary<string, object> { { "id", id }, { "do", "archive" } });
                Toast("Invoice archived.");
                await ShowScreen("collections");
            }));
            Btn(page, "Send Reminder", async () =>
            {
                // The reminder goes to the picked row's "email"; an empty address stops with a
                // toast.
                var d = DeskAt(data, _deskPick);
                string to = JsonFields.S(d, "email");
                if (to.Length == 0) { Toast("Select an invoice that has an email."); return; }
                // Prefills a message with the row's name and open balance, subject "Invoice" plus
                // its number.
                OpenCompose(to, "Invoice " + JsonFields.S(d, "number"),
                    "Hi " + JsonFields.S(d, "name") + ",\n\nYour balance of " + Money(JsonFields.D(d, "due")) +
                    " is still open.\n\nThank you,\n" + _companyName + "\n", 0);
                await Task.CompletedTask;
            });
        }
    }

}
