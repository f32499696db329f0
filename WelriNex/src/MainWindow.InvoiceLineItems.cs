/*
 * Saves and edits invoices in the main window. RefreshAsync reads every line row and header field,
 * parses the numbers with the invariant culture, sends them to the back end as invoice_save, and
 * keeps the invoice that comes back. LineItemEditor runs one line's service search, suggestion
 * list, quantity and price; each edit recomputes the line amount and totals and marks the invoice
 * unsaved. A locked pick and a watch counter stop a chosen suggestion from being overwritten.
 * NotifyForm sends a text and then hands off to an email card, which EmailDraft sends. The small
 * handler classes route clicks through Owner.Guard.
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
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class InvoiceCommands
    {
        // Saves the open invoice; with refresh set, repaints it (or goes back to
        // Collections when the invoice was opened from there).
        internal async Task RefreshAsync(bool refresh)
        {
            // Items are collected in the order of rows, one dictionary per line.
            var lines = new List<Dictionary<string, object>>();
            foreach (var row in rows)
            {
                // TryParse leaves 0 when the text is empty or unreadable, so a bad price is saved
                // as 0.
                double.TryParse(row.Item2.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double qty);
                double.TryParse(row.Item3.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double price);
                // A quantity of 0 or blank counts as 1, the same rule UpdateLineAmount uses, so a
                // line with quantity "" and price "12.5" saves as 1 × 12.5.
                if (qty == 0) qty = 1;
                lines.Add(new Dictionary<string, object>
                {
                    ["description"] = row.Item1.Text ?? "",
                    ["quantity"] = qty,
                    ["unit_price"] = price
                });
            }
            // Tax rate and card rate also fall back to 0 when unparsed; with no card rate
            // selected, the null text parses to 0.
            double.TryParse(tax.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double taxRate);
            double.TryParse(ccPick.SelectedItem?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double ccRate);
            JsonElement saved = await Owner._api.Call("invoice_save", new Dictionary<string, object>
            {
                ["id"] = id,
                ["invoice_date"] = invDate.Text ?? "",
                ["due_date"] = dueDate.Text ?? "",
                ["service_date"] = svcDate.Text ?? "",
                ["service_address"] = svcAddr.Text ?? "",
                ["tax_rate"] = taxRate,
                ["cc_rate"] = ccRate,
                ["notes"] = notes.Text ?? "",
                ["items"] = lines
            });
            // The print preview is built from inv, so it takes the invoice as saved (lines, amount
            // due) even when the screen is not repainted.
            if (saved.TryGetProperty("invoice", out var savedInv) && savedInv.ValueKind == JsonValueKind.Object) inv = savedInv;
            // Without refresh this is a plain save: inv is updated but nothing on screen changes.
            if (!refresh) return;
            if (Owner._collInvoiceReturn)
            {
                // The flag is cleared before navigating, so a later save of another invoice
                // repaints instead of leaving again.
                Owner._collInvoiceReturn = false;
                Owner.Toast("Invoice saved.");
                await Owner.OpenScreen("collections", null, null);
                return;
            }
            // PaintInvoice gets the whole save response, not just the invoice property taken
            // above.
            Owner.PaintInvoice(saved, false);
            Owner.Toast("Invoice saved.");
        }

        internal async Task ReloadAsync()
        {
            // Reloading is a save with a repaint, so any unsaved edits on screen are sent first.
            await RefreshAsync(true);
        }
    }

    // One invoice line: service field with its suggestion dropdown, quantity,
    // price and the computed amount.
    private sealed class LineItemEditor
    {
        /// <summary>
        /// Set when a suggestion is picked and cleared once the delayed check in
        /// ShowSuggestionsAsync runs.
        /// </summary>
        public bool hold;
        /// <summary>
        /// The picked service text. While it is non-empty, the search box is pinned to it; an empty
        /// string means free typing.
        /// </summary>
        public string locked;
        /// <summary>
        /// Bumped on every pick; a delayed check that captured an older value does nothing.
        /// </summary>
        public int watch;
        public TextBox searchBox;
        public Border suggestBox;
        public StackPanel suggest;
        public TextBox quantityBox;
        public TextBox priceBox;
        public TextBlock amt;
        public Control line;
        public InvoiceCommands owner;

        internal void PickSuggestion(string pick)
        {
            // locked is set before Text, so the text-changed handler sees text equal to locked,
            // neither reverts it nor rebuilds the list, and still repaints totals.
            hold = true;
            locked = pick;
            watch++;
            searchBox.Text = pick;
            suggestBox.IsVisible = false;
        }

        internal async Task ShowSuggestionsAsync(int mine)
        {
            // A pick that lands during this 320 ms wait bumps watch. For example, called with
            // watch 3, a pick makes it 4 and the check below returns early.
            await Task.Delay(320);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (mine != watch) return;
                // Puts the locked text back if something changed it during the wait.
                if (locked.Length > 0 && !string.Equals(searchBox.Text, locked, StringComparison.Ordinal))
                    searchBox.Text = locked;
                // The list stays open only while the search box still has focus.
                if (!searchBox.IsFocused) suggestBox.IsVisible = false;
                hold = false;
            });
        }

        internal void RebuildSuggestions()
        {
            suggest.Children.Clear();
            SearchRankState rank;
            // A blank or whitespace query is trimmed to empty, which is the case that also pulls
            // in popular services.
            rank.query = (searchBox.Text ?? "").Trim();
            rank.ranked = new List<string>();
            // The three sources are fed in this order into one rank state; popular services join
            // only for an empty query.
            FillRankedMatches(owner.commonServices, ref rank);
            if (rank.query.Length == 0) FillRankedMatches(owner.Owner._popularServices, ref rank);
            FillRankedMatches(owner.Owner._serviceCatalog, ref rank);
            foreach (string pick in rank.ranked)
            {
                var row = new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(10, 8),
                    Child = new TextBlock
                    {
                        Text = pick,
                        FontSize = 13,
                        Foreground = BrushOf("#1E1B4B"),
                        TextWrapping = TextWrapping.Wrap
                    }
                };
                row.PointerPressed += (_, e) =>
                {
                    PickSuggestion(pick);
                    // Marking the press handled stops it routing further once the pick is applied.
                    e.Handled = true;
                };
                suggest.Children.Add(row);
            }
            // The dropdown is hidden when no source produced a match.
            suggestBox.IsVisible = suggest.Children.Count > 0;
        }

        internal async void OnSearchGotFocus(object sender, GotFocusEventArgs e)
        {
            // Focusing the box clears any lock, so a line picked earlier can be retyped; the
            // catalog is fetched on first focus if still empty.
            locked = "";
            if (owner.Owner._serviceCatalog.Count == 0)
                await owner.Owner.LoadServiceCatalog();
            RebuildSuggestions();
        }

        internal void OnSearchRequested(object sender, RoutedEventArgs e)
        {
            // Passing the current watch lets a pick made before the delay ends cancel this check.
            _ = ShowSuggestionsAsync(watch);
        }

        internal void UpdateLineAmount()
        {
            double.TryParse(quantityBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double qty);
            double.TryParse(priceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double price);
            // Same rule as saving: quantity "" with price "19.999" gives 1 × 19.999, rounded to
            // 20.00. Math.Round rounds exact midpoints to even.
            if (qty == 0) qty = 1;
            amt.Text = Money(Math.Round(qty * price, 2));
            owner.paintTotals();
        }

        internal void OnQuantityTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLineAmount();
            owner.MarkUnsaved();
        }

        internal void OnPriceTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateLineAmount();
            owner.MarkUnsaved();
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            // While locked, any different text is put back and the rest skipped; setting Text
            // re-enters this handler, which then finds the text equal to locked.
            if (locked.Length > 0 && !string.Equals(searchBox.Text, locked, StringComparison.Ordinal))
            {
                searchBox.Text = locked;
                return;
            }
            // Suggestions are rebuilt only while typing freely in a focused box.
            if (searchBox.IsFocused && locked.Length == 0) RebuildSuggestions();
            owner.paintTotals();
            owner.MarkUnsaved();
        }

        internal void RemoveLine(object sender, RoutedEventArgs e)
        {
            owner.items.Children.Remove(line);
            // rows holds tuples of the three boxes, so removal matches this line's own box
            // references.
            owner.rows.Remove((searchBox, quantityBox, priceBox));
            owner.paintTotals();
        }

        internal void FocusAndSuggest()
        {
            searchBox.Focus();
            RebuildSuggestions();
        }
    }

    // "Send invoice" card: text, email or both.
    private sealed class NotifyForm
    {
        /// <summary>
        /// After a text-only send succeeds, the same button closes the popup.
        /// </summary>
        public bool finished;
        public CheckBox sms;
        public CheckBox emailCheck;
        public TextBlock statusLine;
        public Button sendButton;
        public string phoneShow;
        public InvoiceCommands owner;

        internal async void OnNotifySendClicked(object sender, RoutedEventArgs e)
        {
            if (finished)
            {
                owner.Owner.ClosePop();
                return;
            }
            bool sendSms = sms.IsChecked.GetValueOrDefault();
            bool sendByEmail = emailCheck.IsChecked.GetValueOrDefault();
            // Nothing is sent unless at least one channel is ticked.
            if (!sendSms && !sendByEmail)
            {
                statusLine.Foreground = BrushOf("#B91C1C");
                statusLine.Text = "Choose text, email, or both.";
                return;
            }
            // The button stays disabled while calls run, so a second click cannot start another
            // send.
            sendButton.IsEnabled = false;
            string sent = "";
            try
            {
                if (sendSms)
                {
                    statusLine.Foreground = BrushOf("#5B21B6");
                    statusLine.Text = "Sending text…";
                    await owner.Owner._api.Call("invoice_notify", new Dictionary<string, object>
                    {
                        ["op"] = "sms",
                        ["id"] = owner.id
                    });
                    // With no phone to show, the message is just "Text sent.".
                    sent = "Text sent" + (phoneShow.Length > 0 ? " to " + phoneShow : "") + ".";
                    statusLine.Foreground = BrushOf("#047857");
                    statusLine.Text = sent;
                }
                // Text only: the card stays open with the button turned into Done.
                if (!sendByEmail)
                {
                    sendButton.Content = "Done";
                    sendButton.IsEnabled = true;
                    finished = true;
                    return;
                }
                // When email is ticked, this popup closes and the email card opens, given the text
                // result, which is empty if no text was sent.
                owner.Owner.ClosePop();
                owner.BuildEmailCard(sent);
            }
            catch (Exception ex)
            {
                // A failed text leaves the popup open and skips email; the button offers a retry.
                statusLine.Foreground = BrushOf("#B91C1C");
                statusLine.Text = ex.Message.Length > 0 ? ex.Message : "Could not send.";
                sendButton.Content = "Try again";
                sendButton.IsEnabled = true;
            }
        }
    }

    // Email card: recipient, subject and message, sent through the back end.
    private sealed class EmailDraft
    {
        public bool sentOk;
        public Button SendButton;
        public TextBlock result;
        public TextBox To;
        public TextBox Subject;
        public TextBox Body;
        public InvoiceCommands owner;

        internal async void OnEmailSendClicked(object sender, RoutedEventArgs e)
        {
            // Once an email has gone, the Done button only closes the popup.
            if (sentOk)
            {
                owner.Owner.ClosePop();
                return;
            }
            SendButton.IsEnabled = false;
            SendButton.Content = "Sending…";
            result.Foreground = BrushOf("#5B21B6");
            result.Text = "Sending email…";
            try
            {
                JsonElement res = await owner.Owner._api.Call("invoice_notify", new Dictionary<string, object>
                {
                    ["op"] = "email",
                    ["id"] = owner.id,
                    ["to"] = To.Text ?? "",
                    ["subject"] = Subject.Text ?? "",
                    ["body"] = Body.Text ?? ""
                });
                // The address the back end reports is preferred; if it is empty, the typed
                // recipient, trimmed, is shown.
                string sentTo = JsonFields.S(res, "to");
                if (sentTo.Length == 0) sentTo = (To.Text ?? "").Trim();
                result.Foreground = BrushOf("#047857");
                result.Text = "Email sent to " + sentTo + ".";
                SendButton.Content = "Done";
                SendButton.IsEnabled = true;
                sentOk = true;
            }
            catch (Exception ex)
            {
                result.Foreground = BrushOf("#B91C1C");
                result.Text = ex.Message.Length > 0 ? ex.Message : "Email failed.";
                SendButton.Content = "Try again";
                SendButton.IsEnabled = true;
            }
        }
    }

    private sealed class ButtonHandler
    {
        public Func<Task> Action;
        public InvoiceCommands owner;

        internal async void OnGuardedClick(object sender, RoutedEventArgs e)
        {
            // The stored action runs through Owner.Guard instead of being called directly.
            await owner.Owner.Guard(Action);
        }
    }

    private sealed class CaseInsensitiveMatcher
    {
        public string s;

        internal bool Matches(string x)
        {
            // Ordinal ignore-case, so "Paint" matches "PAINT"; a null x throws, because Equals is
            // called on it.
            return x.Equals(s, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class InvoiceActionButtonHandler
    {
        public Func<Task> go;
        public InvoiceCommands owner;

        internal async void OnGuardedActionClick(object sender, RoutedEventArgs e)
        {
            // Same routing as ButtonHandler: go is passed to Owner.Guard.
            await owner.Owner.Guard(go);
        }
    }

    private sealed partial class ExportPicker
    {
        public ComboBox pick;
        public string path;
        public InvoiceCommands Context;
    }
}
