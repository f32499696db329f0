/*
 * Builds and drives the payment-entry part of the invoice pay panel: the payment history list, the
 * method and processor button bars, saved-card selection, image pickers and the record button.
 * Choosing a method sets methodKey, repaints the method bar and invokes the syncMethod callback,
 * while RefreshPaymentView shows the card, check or terminal panel that matches the method and
 * relabels the record button. The record click then sends card methods to OnSendAsync and every
 * other method to PendingPaymentFlow. Shared flags guard re-entry: busy blocks overlapping
 * records, pickingSaved blocks nested card syncs, and prompted limits the automatic card-setup
 * prompt to once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;
public partial class MainWindow
{
    private sealed partial class ChargeContext
    {
        internal void RenderPaymentHistory()
        {
            // Rows come from the history list in prep; with no rows the method returns before
            // adding anything, so the page gets no heading and no list.
            var history = JsonFields.List(prep, "history");
            if (history.Count == 0) return;
            var list = new StackPanel { Spacing = 4 };
            list.Children.Add(new TextBlock { Text = "PAYMENT HISTORY", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
            foreach (var row in history)
            {
                bool ignored = JsonFields.B(row, "ignored");
                string label = JsonFields.S(row, "label");
                // Keeps only the digit characters and treats a missing value as empty, so "****
                // 1234" gives "1234"; a longer run such as "12-3456" gives "123456", which the
                // next line cuts to its last four digits, "3456".
                string digits = new string((JsonFields.S(row, "last4") ?? "").Where(char.IsDigit).ToArray());
                if (digits.Length > 4) digits = digits.Substring(digits.Length - 4);
                string confirmation = JsonFields.S(row, "confirmation");
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, FontSize = 12, TextWrapping = TextWrapping.Wrap });
                if (digits.Length > 0)
                    info.Children.Add(new TextBlock { Text = "Card •••• " + digits, FontSize = 11, Foreground = BrushOf("#64748B") });
                if (confirmation.Length > 0)
                {
                    // Terminal payments show the confirmation as an authorization code, matched
                    // without regard to case; every other method shows it as a reference.
                    string prefix = JsonFields.S(row, "method").Equals("terminal", StringComparison.OrdinalIgnoreCase) ? "AUTH " : "Ref ";
                    info.Children.Add(new TextBlock { Text = prefix + confirmation, FontSize = 10, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
                }
                if (JsonFields.S(row, "when").Length > 0)
                    info.Children.Add(new TextBlock { Text = JsonFields.S(row, "when"), FontSize = 10, Foreground = BrushOf("#94A3B8") });
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                line.Children.Add(info);
                // Ignored rows still list their amount but in grey, and their border is grey
                // rather than green, so they read as not counted.
                var amountText = new TextBlock { Text = Money(JsonFields.D(row, "amount")), FontWeight = FontWeight.Black, Foreground = ignored ? BrushOf("#64748B") : BrushOf("#065F46") };
                Grid.SetColumn(amountText, 1);
                line.Children.Add(amountText);
                list.Children.Add(new Border
                {
                    Background = Brushes.White,
                    BorderBrush = ignored ? BrushOf("#E2E8F0") : BrushOf("#A7F3D0"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 6),
                    Child = line
                });
            }
            // The finished list is appended after whatever the page already holds, so the caller's
            // call order decides where the history appears.
            page.Children.Add(list);
        }

        internal string CurrentMethod() => methodKey;

        internal void HighlightMethodButtons()
        {
            foreach (var child in methodBar.Children)
            {
                if (child is Button b)
                {
                    // A button is highlighted only when its string Tag equals the current method
                    // key; buttons without a string tag always show as off.
                    bool on = b.Tag as string == methodKey;
                    b.Background = BrushOf(on ? "#4C1D95" : "#FFFFFF");
                    b.Foreground = BrushOf(on ? "#FFFFFF" : "#111827");
                }
            }
        }

        internal void SelectMethod(string key, bool fromUser)
        {
            // An empty key falls back to cash, so there is always some method selected.
            methodKey = key.Length > 0 ? key : "cash";
            HighlightMethodButtons();
            // The callback is optional, and it receives fromUser so the listener can tell a click
            // apart from a programmatic selection.
            syncMethod?.Invoke(fromUser);
        }

        internal void SyncSavedCards(string pm)
        {
            // While the radio buttons are being checked below, any nested call to this method
            // returns at once instead of syncing again.
            if (pickingSaved) return;
            pickingSaved = true;
            savedPm = pm;
            foreach (var child in savedList.Children)
            {
                if (child is RadioButton r)
                    r.IsChecked = (r.Tag as string ?? "") == pm;
                // Saved-card radio buttons may sit directly in the list or one level down inside a
                // Grid, so both layouts are checked.
                if (child is Grid g)
                {
                    foreach (var inner in g.Children)
                        if (inner is RadioButton ir)
                            ir.IsChecked = (ir.Tag as string ?? "") == pm;
                }
            }
            foreach (var child in cardPanel.Children)
            {
                // The new-card entry panel is visible only when no saved card is chosen, that is,
                // when pm is empty.
                if (child is StackPanel sp && sp.Tag as string == "newcard")
                    sp.IsVisible = pm.Length == 0;
            }
            pickingSaved = false;
        }

        internal void OnNewCardChecked(object sender, RoutedEventArgs e)
        {
            if (NewCardOption.IsChecked == true) SyncSavedCards("");
        }

        internal async void OnPromptCardSetupAsync(object sender, RoutedEventArgs e)
        {
            // With Stripe ready or Square set, the button simply switches to typing a new card;
            // otherwise it asks whether to open the processor setup wizard.
            if (ready || square)
            {
                SyncSavedCards("");
                NewCardOption.IsChecked = true;
                return;
            }
            if (await ShowConfirm("Set up card processing?", "Credit card processing is not set up yet (Stripe is available; Square is coming soon). Set it up now so you can charge cards on invoices?", "Yes, set it up", "Not now", "#6D28D9"))
                Owner.OpenPayLink(MvApi.Base + "payment_processor_wizard.php");
        }

        internal void ToggleBillFields(object sender, RoutedEventArgs e)
        {
            billFields.IsVisible = billDiff.IsChecked == true;
        }

        internal async void ShowPayLinkExplanationAsync(object sender, RoutedEventArgs e)
        {
            await ShowConfirm("Save with link — explained", "We do not store cards in WelriNex. Cards are stored securely with your processor (Stripe/Square) for PCI compliance. Save with link uses the customer phone so Stripe can remember the card. Optional.\n\nWhose phone? The customer's mobile number (the cardholder) — not your company phone and not the employee's phone. With the customer's consent, if you enter your number, Stripe texts you to confirm the charge. They confirm once. You can skip it and just type the card.", "Got it", "", "#6D28D9");
        }

        /// <summary>
        /// Returns the column together with its camera and file buttons so the caller can place
        /// them and adjust them further; the ImageAttacher holds the title, the caption and the set
        /// callback for that picker.
        /// </summary>
        internal (StackPanel, Button, Button) CreateImagePicker(string title, Action<string> set)
        {
            var attacher = new ImageAttacher();
            attacher.Context = this;
            attacher.title = title;
            attacher.set = set;
            attacher.cap = new TextBlock { Text = "No image", FontSize = 11, Foreground = BrushOf("#94A3B8") };
            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(new TextBlock { Text = attacher.title, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#475569") });
            col.Children.Add(attacher.cap);
            var cam = new Button { Content = "Camera", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(8) };
            var file = new Button { Content = "File", Background = BrushOf("#E2E8F0"), Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold, Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(8) };
            cam.Click += attacher.OnAttachClick;
            file.Click += attacher.OnAttachTap;
            var bb = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }; bb.Children.Add(cam); bb.Children.Add(file);
            col.Children.Add(bb);
            return (col, cam, file);
        }

        /// <summary>
        /// These setters fit the Action&lt;string&gt; shape that CreateImagePicker takes as its set
        /// argument.
        /// </summary>
        internal void SetFrontData(string s) => frontData = s;

        internal void SetBackData(string s) => backData = s;

        internal void SetReceiptData(string s) => receiptData = s;

        // Repaints the invoice behind the panel from the server, so it shows the payment before
        // the panel closes.
        Task WaitForSave() => OpenInvoiceStateMachine();

        internal async void OnRecordClickAsync(object sender, RoutedEventArgs e)
        {
            // Ignores clicks while a record is still running; busy is always cleared in finally,
            // even when the flow throws.
            if (busy) return;
            try
            {
                // In returning mode the button does not record anything; it refreshes the invoice
                // and then closes the pay panel.
                if (returning) { await WaitForSave(); Owner.ClosePay(); return; }
                busy = true;
                string method = CurrentMethod();
                // Methods that are neither terminal nor card also go through PendingPaymentFlow.
                if (IsTerminalMethod(method)) await PendingPaymentFlow();
                else if (IsCardPaymentMethod(method)) await OnSendAsync();
                else await PendingPaymentFlow();
            }
            catch (Exception ex) { status.Text = ex.Message; Owner.Toast(ex.Message); }
            finally { busy = false; }
        }

        internal void RefreshPaymentView(bool fromUser = false)
        {
            var k = CurrentMethod();
            bool term = IsTerminalMethod(k);
            // A terminal method is never treated as a card method, even when the card check would
            // also match it.
            bool card = !term && IsCardPaymentMethod(k);
            cardPanel.IsVisible = card;
            // Both spellings, check and cheque, show the check panel.
            checkPanel.IsVisible = (k == "check" || k == "cheque");
            termPanel.IsVisible = term;
            // In returning mode the record button keeps its current label.
            if (!returning) rec.Content = card ? "Charge Credit Card" : term ? "Record terminal payment" : "Record payment";
            // The setup prompt appears only for a user's own card choice when neither Stripe nor
            // Square is ready, and prompted limits it to once per context.
            if (fromUser && card && !ready && !square && !prompted)
            {
                prompted = true;
                // The dialog is not awaited; its answer is handled in OnCardSetupPrompted when the
                // task completes.
                ShowConfirm("Set up card processing?", "Credit card processing is not set up yet (Stripe is available; Square is coming soon). Set it up now so you can charge cards on invoices?", "Yes, set it up", "Not now", "#6D28D9")
                    .ContinueWith(OnCardSetupPrompted);
            }
        }

        internal void OnCardSetupPrompted(Task<bool> t)
        {
            // The continuation may run off the UI thread, so opening the wizard is posted back to
            // it; the ??= stores OpenPayLinkWizard in ChangedCallback the first time and posts
            // whatever ChangedCallback already holds after that.
            if (t.Result)
                Dispatcher.UIThread.Post(ChangedCallback ??= OpenPayLinkWizard);
        }

        internal void OpenPayLinkWizard()
        {
            Owner.OpenPayLink(MvApi.Base + "payment_processor_wizard.php");
        }

        internal void HighlightProcessorButtons()
        {
            foreach (var child in mpBar.Children)
            {
                if (child is Button b)
                {
                    // Same rule as the method bar, but matched against mpKey and highlighted in
                    // green.
                    bool on = b.Tag as string == mpKey;
                    b.Background = BrushOf(on ? "#047857" : "#FFFFFF");
                    b.Foreground = BrushOf(on ? "#FFFFFF" : "#111827");
                }
            }
        }

        /// <summary>
        /// The key is stored before the repaint and panel update, since both read mpKey.
        /// </summary>
        internal void SelectProcessor(string key)
        {
            mpKey = key;
            HighlightProcessorButtons();
            UpdateProcessorPanels();
        }

        internal void AddProcessorButton(string label, string key)
        {
            // Each button gets its own handler object, so the key stored in picked stays tied to
            // that button.
            var handler = new PickedMethodHandler();
            handler.Context = this;
            var b = new Button
            {
                Content = label,
                Tag = key,
                Padding = new Thickness(10, 6),
                Margin = new Thickness(0, 0, 6, 6),
                BorderBrush = BrushOf("#334155"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                FontSize = 12,
                FontWeight = FontWeight.Bold
            };
            handler.picked = key;
            b.Click += handler.OnSelect;
            mpBar.Children.Add(b);
        }

        internal void UpdateProcessorPanels()
        {
            // The check-details area appears only for the exact key "check", unlike the payment
            // view, which also accepts "cheque".
            mpCheckWrap.IsVisible = mpKey == "check";
            mpNotesWrap.IsVisible = IsElectronicPaymentMethod(mpKey);
        }

        internal void RemoveShade()
        {
            // With no shade created there is nothing to remove, and the call does nothing.
            if (mpShade != null) host.Children.Remove(mpShade);
        }

        internal void OnShadeClick(object sender, RoutedEventArgs e)
        {
            RemoveShade();
        }
    }
}
