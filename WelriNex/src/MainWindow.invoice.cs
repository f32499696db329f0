/*
 * Builds parts of the invoice screen inside a nested command class that shares invoice state: the
 * loaded invoice and client JSON, the due and paid amounts, the line item rows, and the total text
 * blocks. It covers the email draft card, styled buttons whose clicks run async actions through
 * the owner's Guard, table header cells, the payments list and total rows. RecalculateTotals turns
 * the line item rows, tax and card fee fields into the displayed totals. Several async members
 * only forward to owner methods or to local dialogs.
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
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class InvoiceCommands
    {
        /// <summary>
        /// Builds the email draft and shows it as a card. The send button is wired to the draft's
        /// handler, so sending happens when the user clicks, not here. smsNote must not be null
        /// because its Length is read.
        /// </summary>
        internal void BuildEmailCard(string smsNote)
        {
            var draft = new EmailDraft();
            draft.owner = this;
            // The greeting names the client itself, not the person who pressed
            // send, who is a rep or the owner.
            string who = JsonFields.S(inv, "client_first");
            // The greeting name falls back in order: the invoice's client_first, then the client's
            // first, then name, then "Valued Customer".
            if (who.Length == 0) who = JsonFields.S(client, "first");
            if (who.Length == 0) who = name.Length > 0 ? name : "Valued Customer";
            // A paid invoice gets no pay link, and no chasing language about
            // a balance that is not there.
            bool owes = dueAmt > 0.009 && !paid;
            string body = "Dear " + who + ",\n\n"
                + "Please find invoice " + JsonFields.S(inv, "number") + " attached as a PDF.\n\n";
            if (owes)
                body += "Please use the link contained in this email to submit a payment. We also accept electronic checks "
                    + "for recurring clients after your initial cleaning.\n\n"
                    + "As always, thank you for choosing " + coName + ". Don't forget about our referral program - any booked "
                    + "referrals qualify you for $25 credit on your account. If there are any issues with your service, "
                    + "please let us know so we can immediately rectify the situation. Our #1 goal is YOUR 100% satisfaction.\n\n";
            // The contact clause is left out when coEmail is empty, so the sentence still ends
            // with a period.
            body += "If you have any questions, reply to this message"
                + (coEmail.Length > 0 ? " or contact us at " + coEmail : "") + ".\n\n"
                + "Thank you,\n" + coName + " Team";
            draft.To = BillBox(JsonFields.S(client, "email"), "To");
            draft.Subject = BillBox("Invoice " + JsonFields.S(inv, "number") + " from " + coName, "Subject");
            draft.Body = new TextBox { Text = body, AcceptsReturn = true, MinHeight = 180, TextWrapping = TextWrapping.Wrap, Background = Brushes.White, Foreground = BrushOf("#111827") };
            draft.result = new TextBlock { FontSize = 13, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
            draft.SendButton = new Button { Classes = { "solid" }, Content = owes ? "Send with pay link" : "Send", HorizontalAlignment = HorizontalAlignment.Left };
            // The sent flag is cleared before the click handler is attached, so a new draft starts
            // as not sent.
            draft.sentOk = false;
            draft.SendButton.Click += draft.OnEmailSendClicked;
            var p = new StackPanel { Spacing = 8 };
            if (smsNote.Length > 0) p.Children.Add(new TextBlock { Text = smsNote, Foreground = BrushOf("#047857"), FontWeight = FontWeight.Bold });
            p.Children.Add(new TextBlock { Text = owes ? "PDF attached. A card pay link is included while a balance is due." : "PDF attached.", Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            p.Children.Add(draft.To); p.Children.Add(draft.Subject); p.Children.Add(draft.Body); p.Children.Add(draft.result); p.Children.Add(draft.SendButton);
            Owner.ShowCard("Email / Request Payment", p, 560, false);
        }

        /// <summary>
        /// A disabled button (on false) gets grey colours and IsEnabled false, and no click handler
        /// is attached. A nonzero icon replaces the plain text content with a glyph label that uses
        /// the same foreground colour.
        /// </summary>
        internal Button MakeButton(string text, string bg, string fg, string border, Func<Task> go, bool on = true, int icon = 0)
        {
            var handler = new ButtonHandler { owner = this, Action = go };
            var b = new Button { Content = text, Height = 40, MinHeight = 40, MinWidth = 78,
                Padding = new Thickness(12, 0), Margin = new Thickness(0, 0, 8, 6),
                Background = BrushOf(on ? bg : "#E2E8F0"), Foreground = BrushOf(on ? fg : "#64748B"),
                BorderBrush = BrushOf(on ? border : "#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center,
                IsEnabled = on, Cursor = new Cursor(StandardCursorType.Hand) };
            if (icon != 0) b.Content = Owner.GlyphLabel(icon, text, on ? fg : "#64748B");
            // The handler is attached only when the button is enabled and an action was given, so
            // a null go gives a button that does nothing.
            if (on && handler.Action != null) b.Click += handler.OnGuardedClick;
            return b;
        }

        internal async Task CloseInvoiceAsync()
        {
            Owner.CloseInvoice();
            await Task.CompletedTask;
        }

        internal async Task ApplyCreditAsync()
        {
            // Asks for the smaller of the credit balance and the amount due. With 40 of credit and
            // 25 due, 25 is requested. The toast reports the server's "applied" value, not the
            // requested amount.
            JsonElement res = await Owner._api.Call("invoice_credit",
                new Dictionary<string, object> { ["op"] = "apply", ["id"] = id, ["amount"] = Math.Min(creditBal, dueAmt) });
            Owner.Toast("Applied " + Money(JsonFields.D(res, "applied")) + " from account credit.");
            // The server response is repainted as the new invoice state.
            Owner.PaintInvoice(res, false);
        }

        internal async Task RecalculateAsync()
        {
            ShowIssueCredit();
            await Task.CompletedTask;
        }

        internal Task AssignStaffAsync()
        {
            return Owner.ShowStaffPicker(JsonFields.I(inv, "appointment_id"), name);
        }

        /// <summary>
        /// On the first click, PayAction is set to GuardedActionAsync if it is null, and later
        /// clicks reuse whatever it holds. Every run goes through Owner.Guard.
        /// </summary>
        internal async void OnGuardedClick(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(PayAction ??= GuardedActionAsync);
        }

        internal async Task RefreshInvoiceAsync()
        {
            ShowPaymentHistory();
            await Task.CompletedTask;
        }

        internal Task MarkAsPaidAsync()
        {
            // Both the paid and unpaid commands forward to ExportPdfAsync, and only the flag
            // differs.
            return ExportPdfAsync(true);
        }

        internal Task MarkAsUnpaidAsync()
        {
            return ExportPdfAsync(false);
        }

        /// <summary>
        /// Header cells are white bold text placed by column index in tableHead. align sets the
        /// text alignment within the stretched cell.
        /// </summary>
        internal void AddHeaderCell(string t, int col, TextAlignment align = TextAlignment.Left)
        {
            var tb = new TextBlock { Text = t, FontSize = 11, FontWeight = FontWeight.Bold,
                Foreground = Brushes.White, Margin = new Thickness(8, 7), TextAlignment = align,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(tb, col);
            tableHead.Children.Add(tb);
        }

        internal void OnAddPaymentClicked(object sender, RoutedEventArgs e)
        {
            // Adds a blank row with quantity 1 and rate 0. RecalculateTotals skips rows with a
            // blank description, so this row adds nothing until one is typed.
            AddLineItem("", "1", "0");
        }

        internal StackPanel BuildPaymentsList()
        {
            var list = new StackPanel { Spacing = 3 };
            // Each payment as its own row. Booking fee and balance payment are not
            // the same thing, and the invoice should say which is which.
            foreach (JsonElement p in JsonFields.List(inv, "payments"))
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                row.Children.Add(new TextBlock { Text = JsonFields.S(p, "label"), TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155"), FontSize = 13 });
                var amt = new TextBlock { Text = Money(JsonFields.D(p, "amount")), FontWeight = FontWeight.Bold, Foreground = BrushOf("#065F46") };
                Grid.SetColumn(amt, 1);
                row.Children.Add(amt);
                list.Children.Add(row);
            }
            // When the invoice lists no payments but paidAmt is at least one cent, a single
            // summary line stands in for them.
            if (list.Children.Count == 0 && paidAmt > 0.009)
            {
                list.Children.Add(new TextBlock { Text = "Amount paid  " + Money(paidAmt), Foreground = BrushOf("#065F46"), FontWeight = FontWeight.SemiBold });
            }
            return list;
        }

        /// <summary>
        /// Returns the value block so the caller can keep it and change its text later without
        /// searching totals.
        /// </summary>
        internal TextBlock AddTotalRow(string label, string value, bool strong = false)
        {
            var l = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            l.Children.Add(new TextBlock { Text = label, FontWeight = strong ? FontWeight.Bold : FontWeight.SemiBold, Foreground = BrushOf(strong ? "#111827" : "#4B5563"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            var amt = new TextBlock { Text = value, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(amt, 1);
            l.Children.Add(amt);
            totals.Children.Add(l);
            return amt;
        }

        /// <summary>
        /// Worked example: one row with quantity 2 at 10.005 gives 20.01. A tax of 8.25 adds
        /// 1.650825, rounded to 1.65, for 21.66. A card fee of 3 percent adds 0.6498, rounded to
        /// 0.65, for a total of 22.31. With 5 paid, 17.31 is due.
        /// </summary>
        internal void RecalculateTotals()
        {
            decimal sub = 0;
            foreach (var (desc, qty, rate) in rows)
            {
                // Rows without a description are left out of the subtotal even if they have a
                // rate.
                if (string.IsNullOrWhiteSpace(desc.Text)) continue;
                // Parsing uses the invariant culture, and text that fails to parse counts as zero.
                decimal q, rt; decimal.TryParse(qty.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out q); decimal.TryParse(rate.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out rt);
                // A zero or empty quantity counts as one. Each line is rounded to cents before it
                // is added, so the subtotal is a sum of rounded lines.
                if (q == 0) q = 1; sub += decimal.Round(q * rt, 2, MidpointRounding.AwayFromZero);
            }
            decimal taxPct; decimal.TryParse(tax.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out taxPct);
            // The picker item may be a string or another object, and in the second case its
            // ToString text is parsed.
            string ccText = ccPick.SelectedItem as string ?? ccPick.SelectedItem?.ToString();
            decimal ccPct; decimal.TryParse(ccText, NumberStyles.Any, CultureInfo.InvariantCulture, out ccPct);
            decimal taxValue = decimal.Round(sub * taxPct / 100m, 2, MidpointRounding.AwayFromZero);
            decimal totalBal = decimal.Round(sub + taxValue, 2, MidpointRounding.AwayFromZero);
            // The card fee is charged on the subtotal plus tax, not on the subtotal alone.
            decimal ccFee = decimal.Round(totalBal * ccPct / 100m, 2, MidpointRounding.AwayFromZero);
            decimal total = decimal.Round(totalBal + ccFee, 2, MidpointRounding.AwayFromZero);
            decimal paidRounded = decimal.Round((decimal)paidAmt, 2, MidpointRounding.AwayFromZero);
            // Overpayment clamps the amount due at zero instead of showing a negative value.
            decimal due = total - paidRounded; if (due < 0) due = 0;
            subAmt.Text = Money((double)sub);
            taxAmt.Text = Money((double)taxValue);
            ccAmt.Text = Money((double)ccFee);
            totalAmt.Text = Money((double)total);
            dueValue.Text = Money((double)due);
            dueHead.Text = Money((double)due);
            // The due block is hidden once the due amount is under one cent, matching the
            // threshold used elsewhere in this class.
            dueBlock.IsVisible = due > 0.009m;
        }

        internal void Refresh()
        {
            ShowNotifyDialog();
        }
    }
}
