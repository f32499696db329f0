/*
 * Builds and wires the interactive parts of the invoice editor: editable line-item rows, the
 * unsaved-changes hint, payment status text and colour, bottom-bar action buttons, and several
 * cards for print preview, payment history, issuing credit and customer notification. Each builder
 * creates a small helper object that holds its controls and receives their events, then passes a
 * finished panel to Owner.ShowCard or adds a row to items. Invoice and customer data are read from
 * the JSON elements inv and client through the JsonFields helpers. The many text and selection
 * handlers all end in MarkUnsaved, which does nothing once the invoice is paid.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow
    {
        private sealed partial class InvoiceCommands
        {
            /// <summary>
            /// Creates one editable row from the given description, quantity and price and appends
            /// it to both items (the visual rows) and rows (the tuple of its three text boxes), so
            /// the two collections stay in the same order.
            /// </summary>
            internal void AddLineItem(string desc, string qty, string price)
            {
                // The editor holds every control of this row and handles their events; owner links
                // it back to these commands.
                var editor = new LineItemEditor { owner = this };
                editor.searchBox = BillBox(desc, "Search a service");
                editor.searchBox.Tag = "lift-menu";
                editor.quantityBox = BillBox(qty, "Qty"); editor.quantityBox.Width = 70;
                editor.priceBox = BillBox(price, "Price"); editor.priceBox.Width = 90;

                // The suggestion list starts hidden inside a rounded border; ClipToBounds keeps
                // the list's children inside those rounded corners.
                editor.suggest = new StackPanel { Spacing = 0 };
                editor.suggestBox = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    IsVisible = false, ClipToBounds = true, Child = editor.suggest
                };
                // The hold, locked and watch fields are reset before any handler is attached, so
                // the first event sees a fresh state.
                editor.hold = false;
                editor.locked = "";
                editor.watch = 0;
                // Focus on the search box calls OnSearchGotFocus, and leaving it calls
                // OnSearchRequested.
                editor.searchBox.GotFocus += editor.OnSearchGotFocus;
                editor.searchBox.LostFocus += editor.OnSearchRequested;
                // The search box and its suggestion border are stacked in one panel, so the list
                // appears directly under the box and the pair fills column 0 of the row grid.
                var nameRow = new StackPanel { Spacing = 3 };
                nameRow.Children.Add(editor.searchBox);
                nameRow.Children.Add(editor.suggestBox);
                editor.amt = new TextBlock
                {
                    Width = 90, TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#111827"), Margin = new Thickness(0, 0, 4, 0)
                };
                // The remove button is hidden when the invoice is paid, so a paid invoice shows no
                // way to drop a row here.
                var rm = new Button
                {
                    Content = "×", Width = 28,
                    Background = Brushes.Transparent, Foreground = BrushOf("#B91C1C"),
                    IsVisible = !paid
                };

                // The boxes already hold their starting text from BillBox, so no TextChanged fires
                // for it; UpdateLineAmount is called once by hand so the amount cell is filled
                // before the first edit.
                editor.quantityBox.TextChanged += editor.OnQuantityTextChanged;
                editor.priceBox.TextChanged += editor.OnPriceTextChanged;
                editor.searchBox.TextChanged += editor.OnSearchTextChanged;
                editor.UpdateLineAmount();
                // Columns are the stretching name, a 10-pixel gap, quantity (70, matching its box
                // width), a gap, price (90), a gap, amount (90) and the 28-pixel remove button.
                var line = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,10,70,10,90,10,90,28"),
                    Margin = new Thickness(0, 3)
                };
                line.Children.Add(nameRow);
                Grid.SetColumn(editor.quantityBox, 2); line.Children.Add(editor.quantityBox);
                Grid.SetColumn(editor.priceBox, 4); line.Children.Add(editor.priceBox);
                Grid.SetColumn(editor.amt, 6); line.Children.Add(editor.amt);
                Grid.SetColumn(rm, 7); line.Children.Add(rm);
                // The editor keeps its grid so RemoveLine can find and take out this row later.
                editor.line = line;
                rm.Click += editor.RemoveLine;
                items.Children.Add(editor.line);
                rows.Add((editor.searchBox, editor.quantityBox, editor.priceBox));

                // A blank line opens the list straight away.
                if ((desc ?? "").Trim().Length == 0)
                {
                    // Posting defers the focus call until the dispatcher runs queued work, after
                    // this method returns and the new row is already in items.
                    Dispatcher.UIThread.Post(editor.FocusAndSuggest);
                }
            }

            internal void OpenPayWizard()
            {
                // Passes the current invoice element on to the window-level wizard.
                Owner.OpenPayWizard(inv);
            }

            /// <summary>
            /// Shows the amber unsaved hint and restarts saver; a paid invoice is left untouched
            /// and keeps its current hint.
            /// </summary>
            internal void MarkUnsaved()
            {
                if (paid)
                {
                    return;
                }

                ApplySaveHint("Unsaved changes", "#92400E", "#FEF3C7");
                // Stop before Start makes each edit restart saver instead of leaving it running
                // from an earlier edit.
                saver.Stop();
                saver.Start();
            }

            internal void OnInvoiceTextChanged(object sender, TextChangedEventArgs e) { MarkUnsaved(); }

            internal void OnClientTextChanged(object sender, TextChangedEventArgs e) { MarkUnsaved(); }

            internal void OnDueTextChanged(object sender, TextChangedEventArgs e) { MarkUnsaved(); }

            internal void OnNoteTextChanged(object sender, TextChangedEventArgs e) { MarkUnsaved(); }

            internal void OnTitleTextChanged(object sender, TextChangedEventArgs e) { MarkUnsaved(); }

            /// <summary>
            /// Totals inputs repaint the totals before marking the invoice unsaved, so the shown
            /// totals match the edit at once.
            /// </summary>
            internal void OnTotalsInputChanged(object sender, TextChangedEventArgs e)
            {
                paintTotals();
                MarkUnsaved();
            }

            internal void OnSelectionChangedRefresh(object sender, SelectionChangedEventArgs e)
            {
                paintTotals();
                MarkUnsaved();
            }

            /// <summary>
            /// Returns the company value for key only when _billCompany is a JSON object and the
            /// value is non-empty. For example, a stored empty string, or a company element that is
            /// not an object, both give back fallback.
            /// </summary>
            internal string GetCompanySetting(string key, string fallback)
            {
                if (Owner._billCompany.ValueKind == JsonValueKind.Object)
                {
                    var value = JsonFields.S(Owner._billCompany, key);
                    if (value.Length > 0)
                        return value;
                }
                return fallback;
            }

            /// <summary>
            /// Paid takes precedence over partial; only when not paid does the partial flag choose
            /// between "Partial" and "Unpaid".
            /// </summary>
            internal string PaymentStatusText()
            {
                if (paid) return "Paid";
                return @partial ? "Partial" : "Unpaid";
            }

            /// <summary>
            /// Uses the same order of checks as PaymentStatusText, so the colour always matches the
            /// shown status.
            /// </summary>
            internal string PaymentStatusColor()
            {
                if (paid) return "#2563EB";
                return @partial ? "#F59E0B" : "#DC2626";
            }

            /// <summary>
            /// Builds a bottom-bar action button. A disabled button (on false) is greyed and never
            /// gets a Click handler, so turning IsEnabled on later still does nothing. Clicks run
            /// go through the guard in InvoiceActionButtonHandler rather than calling go directly.
            /// </summary>
            internal Button CreateActionButton(string text, string bg, Func<Task> go, bool on = true, int icon = 0)
            {
                // Each button gets its own handler object holding its go delegate, so buttons
                // never share guard state.
                var state = new InvoiceActionButtonHandler { owner = this, go = go };
                var button = new Button
                {
                    Content = text,
                    Background = BrushOf(on ? bg : "#CBD5E1"),
                    Foreground = BrushOf(on ? "#FFFFFF" : "#64748B"),
                    FontWeight = FontWeight.Bold, FontSize = 14,
                    BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8),
                    MinHeight = 44,
                    VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    IsEnabled = on,
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                // A non-zero icon replaces the plain text with a glyph label whose colour follows
                // the enabled state, white or grey.
                if (icon != 0)
                    button.Content = Owner.GlyphLabel(icon, text, on ? "#FFFFFF" : "#64748B");
                button.Margin = new Thickness(0, 0, 8, 6);
                if (on)
                    button.Click += state.OnGuardedActionClick;
                return button;
            }

            /// <summary>
            /// Builds a print preview card for the invoice at path; the picker holds the path and
            /// the printer combo box for its OnPrint handler.
            /// </summary>
            internal void ShowPrintDialog(string path)
            {
                var picker = new ExportPicker { Context = this, path = path };
                List<string> printers = ReadDeviceNames();
                picker.pick = new ComboBox { MinHeight = CalSlot, HorizontalAlignment = HorizontalAlignment.Stretch };
                foreach (var printer in printers)
                    picker.pick.Items.Add(printer);
                // The first printer is preselected when any were found; with none, the combo box
                // stays empty and unselected.
                if (picker.pick.ItemCount > 0)
                    picker.pick.SelectedIndex = 0;

                var clientName = "";
                // With no client property on the invoice, the preview shows an empty name line.
                if (inv.TryGetProperty("client", out var clientElement))
                    clientName = JsonFields.S(clientElement, "name");

                var lines = new StackPanel { Spacing = 2 };
                foreach (var item in JsonFields.List(inv, "items"))
                {
                    var description = JsonFields.S(item, "description");
                    // Items without a description are left out of the preview, even when they
                    // carry an amount.
                    if (description.Length == 0) continue;
                    lines.Children.Add(new TextBlock
                    {
                        Text = description + "    " + Money(JsonFields.D(item, "amount")),
                        FontSize = 12
                    });
                }

                var content = new StackPanel { Spacing = 4 };
                content.Children.Add(new TextBlock { Text = JsonFields.S(inv, "number"), FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") });
                content.Children.Add(new TextBlock { Text = clientName, FontWeight = FontWeight.Bold });
                content.Children.Add(lines);
                content.Children.Add(new TextBlock { Text = "Amount due  " + Money(JsonFields.D(inv, "due")), FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6") });
                content.Children.Add(new TextBlock
                {
                    Text = "The thank-you line and cancellation policy print at the bottom of the page.",
                    FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap
                });
                var preview = new Border
                {
                    Background = Brushes.White, BorderBrush = BrushOf("#7C3AED"),
                    BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12), Child = content
                };

                var print = new Button
                {
                    Content = "Print", HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                print.Classes.Add("solid");
                print.Click += picker.OnPrint;

                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(preview);
                // With no printers the label explains the fallback and the combo box is not added,
                // but the Print button is still shown either way.
                body.Children.Add(new TextBlock
                {
                    Text = printers.Count == 0 ? "No printers were found. Print will use the Windows print dialog." : "Printer",
                    FontSize = 12, Foreground = BrushOf("#475569")
                });
                if (printers.Count > 0)
                    body.Children.Add(picker.pick);
                body.Children.Add(print);
                // The card is shown 520 wide; the false argument is passed to ShowCard as given.
                Owner.ShowCard("Print preview", body, 520, false);
            }

            /// <summary>
            /// Lists every payment on the invoice as a card, or a single notice when there are
            /// none.
            /// </summary>
            internal void ShowPaymentHistory()
            {
                var list = new StackPanel { Spacing = 6 };
                var payments = JsonFields.List(inv, "payments");
                if (payments.Count == 0)
                    list.Children.Add(new TextBlock { Text = "No payments on this invoice.", Foreground = BrushOf("#64748B") });

                foreach (var payment in payments)
                {
                    // A payment counts as ignored only when its ignored field is exactly 1; it is
                    // then greyed, labelled as kept on file, and gets no remove button.
                    bool ignored = JsonFields.I(payment, "ignored") == 1;
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,32") };
                    var when = JsonFields.S(payment, "when");
                    row.Children.Add(new TextBlock
                    {
                        Text = JsonFields.S(payment, "label") + (when.Length > 0 ? "   " + when : "") + (ignored ? "   kept on file" : ""),
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = BrushOf(ignored ? "#64748B" : "#111827"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    var amount = new TextBlock
                    {
                        Text = Money(JsonFields.D(payment, "amount")), FontWeight = FontWeight.Bold,
                        Foreground = BrushOf(ignored ? "#64748B" : "#065F46"),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(amount, 1);
                    row.Children.Add(amount);

                    if (!ignored)
                    {
                        // The remover captures the payment's id and amount when the list is built,
                        // so a click acts on those values even if inv changes later.
                        var remover = new PaymentRemover
                        {
                            Context = this,
                            pid = JsonFields.I(payment, "id"),
                            sum = JsonFields.D(payment, "amount")
                        };
                        var remove = new Button
                        {
                            Content = "×", Width = 28,
                            Background = Brushes.Transparent, Foreground = BrushOf("#DC2626"),
                            FontWeight = FontWeight.Black, FontSize = 16
                        };
                        ToolTip.SetTip(remove, "Remove payment");
                        remove.Click += remover.OnRemoveRequested;
                        Grid.SetColumn(remove, 2);
                        row.Children.Add(remove);
                    }

                    list.Children.Add(new Border
                    {
                        Background = BrushOf(ignored ? "#F8FAFC" : "#FFFFFF"),
                        BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6),
                        Child = row
                    });
                }
                Owner.ShowCard("Payment history", list, 480, false);
            }

            /// <summary>
            /// Offers a card for adding customer credit; invoices without a client_id stop with a
            /// toast before any controls are built.
            /// </summary>
            internal void ShowIssueCredit()
            {
                var credit = new CreditIssuer { Context = this };
                if (JsonFields.S(inv, "client_id").Length == 0)
                {
                    Owner.Toast("This invoice has no customer to credit.");
                    return;
                }
                // The amount and note boxes are stored on the issuer so its click handler can read
                // them.
                credit.AmountBox = BillBox("", "Amount");
                credit.note = BillBox("", "Note");
                var issue = new Button { Content = "Issue credit", HorizontalAlignment = HorizontalAlignment.Left };
                issue.Classes.Add("solid");
                issue.Click += credit.OnIssueCreditClicked;

                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(new TextBlock
                {
                    Text = "Adds credit to this customer's account. It does not pay this invoice.",
                    TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155")
                });
                body.Children.Add(credit.AmountBox);
                body.Children.Add(credit.note);
                body.Children.Add(issue);
                Owner.ShowCard("Issue credit", body, 420, false);
            }

            /// <summary>
            /// Builds the notify card from the client's email and phone; each channel box starts
            /// checked and enabled only when that address is present.
            /// </summary>
            internal void ShowNotifyDialog()
            {
                var form = new NotifyForm { owner = this };
                var email = JsonFields.S(client, "email");
                var phone = JsonFields.S(client, "phone");
                // The prettified phone is kept on the form so later handlers can reuse it along
                // with the label shown below the check box.
                form.phoneShow = PrettyPhone(phone);
                bool hasEmail = email.Length > 0;
                bool hasPhone = phone.Length > 0;

                form.sms = new CheckBox
                {
                    Content = "Text message", IsChecked = hasPhone, IsEnabled = hasPhone,
                    Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold
                };
                form.emailCheck = new CheckBox
                {
                    Content = "Email", IsChecked = hasEmail, IsEnabled = hasEmail,
                    Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold
                };
                form.statusLine = new TextBlock
                {
                    FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"),
                    TextWrapping = TextWrapping.Wrap, MinHeight = 18
                };
                // Continue is enabled when at least one address exists; the non-short-circuit |
                // gives the same result as || for two bools.
                form.sendButton = new Button
                {
                    Content = "Continue", HorizontalAlignment = HorizontalAlignment.Right,
                    IsEnabled = hasPhone | hasEmail
                };
                form.sendButton.Classes.Add("solid");
                // finished starts false for each new form before its send handler is attached.
                form.finished = false;
                form.sendButton.Click += form.OnNotifySendClicked;

                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(new TextBlock
                {
                    Text = "Turn on text, email, or both. A missing address stays off.",
                    Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
                });
                body.Children.Add(form.sms);
                // The address lines are indented 22 and pulled up 4 so they sit under their check
                // box's label, and a missing one is shown in red as not on file.
                body.Children.Add(new TextBlock
                {
                    Text = hasPhone ? form.phoneShow : "not on file",
                    FontSize = 12, FontWeight = FontWeight.SemiBold,
                    Foreground = BrushOf(hasPhone ? "#475569" : "#DC2626"),
                    Margin = new Thickness(22, -4, 0, 0)
                });
                body.Children.Add(form.emailCheck);
                body.Children.Add(new TextBlock
                {
                    Text = hasEmail ? email : "not on file",
                    FontSize = 12, FontWeight = FontWeight.SemiBold,
                    Foreground = BrushOf(hasEmail ? "#475569" : "#DC2626"),
                    Margin = new Thickness(22, -4, 0, 0)
                });
                body.Children.Add(form.statusLine);
                body.Children.Add(form.sendButton);
                Owner.ShowCard("How would you like to notify customer about a pending invoice", body, 460, false);
            }
        }
    }
}
