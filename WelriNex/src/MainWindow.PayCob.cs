/*
 * Runs the payment actions for an invoice's charge panel: electronic check, manual mark-paid,
 * mark-unpaid, opening the customer, and card charges. The actions that change payment state send
 * a "pay_charge" request to the API, varying the "method" value, and paint the returned data back
 * onto the invoice through the owner window. Actions that hand the customer to a Stripe page start
 * a background watcher that polls the invoice until it reports paid. After an await, several
 * actions compare a captured epoch with the owner's pay epoch, so a panel that was closed or
 * reopened in the meantime stops updating the screen.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class ChargeContext
    {
        // Electronic check: confirm, then hand the customer to the bank login in Stripe.
        internal async Task OnAchAsync()
        {
            var ok = await ShowConfirm("Electronic check", "Start an electronic check for this invoice? The customer bank pull includes a $1.00 minimum surcharge, 0.8% after that, capped at $5.00, and clears in a few days.", "Start", "Cancel", "#0F172A");
            // If the pay panel was closed or reopened while the dialog was up, the epochs differ
            // and this stale context returns without starting a charge.
            if (!ok || epoch != Owner._payEpoch) return;
            // The button is re-enabled in the finally block even when the request or the url check
            // throws; those exceptions reach the caller.
            achBtn.IsEnabled = false;
            try
            {
                var data = await Owner._api.Call("pay_charge", new Dictionary<string, object> { { "id", id }, { "method", "ach" } });
                var url = JsonFields.S(data, "url");
                // An empty url means no bank session was started, so this throws before any link
                // opens or the status changes.
                if (url.Length == 0) throw new InvalidOperationException("Could not start electronic check");
                Owner.OpenPayLink(url);
                status.Text = $"ACH fee {Money(JsonFields.D(data, "surcharge"))}. Finish the bank login in Stripe. Payment can take a few days to clear.";
                // The watcher runs unawaited; its result and any exception are discarded here.
                _ = RecordCheckAsync();
            }
            finally { achBtn.IsEnabled = true; }
        }

        internal async Task OnMpConfirmAsync()
        {
            // Validation stops before any request: a method must be chosen, and "check" also needs
            // a non-blank check number.
            if (mpKey.Length == 0) { mpErr.Text = "Select a payment method."; mpErr.IsVisible = true; return; }
            if (mpKey == "check" && string.IsNullOrWhiteSpace(mpCheck.Text)) { mpErr.Text = "Enter the check number."; mpErr.IsVisible = true; return; }
            mpErr.IsVisible = false;
            try
            {
                // The check number is sent only for "check", otherwise as an empty string; null
                // text boxes become empty strings.
                var data = await Owner._api.Call("pay_charge", new Dictionary<string, object> { { "id", id }, { "method", "mark_paid" }, { "pay_method", mpKey }, { "check_number", mpKey == "check" ? mpCheck.Text ?? "" : "" }, { "notes", mpNotes.Text ?? "" } });
                // On success the invoice is repainted and the panel closed; on any failure the
                // message shows in the card, which stays open for another try.
                Owner.PaintInvoice(data, false);
                Owner.ClosePay();
            }
            catch (Exception e) { mpErr.Text = e.Message; mpErr.IsVisible = true; }
        }

        // Mark paid opens as a shade over the host; presses on the shade stay there.
        internal async Task ShowMarkPaidAsync()
        {
            mpErr.IsVisible = false;
            UpdateProcessorPanels();
            // A new shade is built on each call and wraps the same card, with a semi-transparent
            // black background.
            mpShade = new Border { Background = new SolidColorBrush(Color.Parse("#99000000")), Child = mpCard };
            // Marking presses as handled stops clicks on the shade from reaching the controls
            // underneath it.
            mpShade.PointerPressed += (_, e) => e.Handled = true;
            ((Panel)host).Children.Add(mpShade);
            // There is no real await here; this line only keeps the async signature so the method
            // matches the other actions.
            await Task.CompletedTask;
        }

        internal async Task OpenProcessorWizardAsync()
        {
            Owner.OpenPayLink(MvApi.Base + "payment_processor_wizard.php");
            await Task.CompletedTask;
        }

        internal async Task OpenCustomerAsync()
        {
            var opener = new ChargeClientOpener { Context = this };
            // TryParse writes straight into the opener's field; an empty, non-numeric, zero or
            // negative id such as "abc" or "0" counts as no customer.
            if (!int.TryParse(clientId, out opener.ClientId) || opener.ClientId < 1)
            {
                status.Text = "This invoice has no customer attached.";
                Owner.Toast(status.Text);
                return;
            }
            await Owner.Guard(opener.OpenClientEditor);
        }

        // Mark unpaid: flips paid back off. Card charges, last 4, Stripe
        // confirmations and check images stay on file.
        internal async Task OnUnpaidAsync()
        {
            var ok = await ShowConfirm("Mark unpaid?", "Mark this invoice unpaid?\n\nCard charges, last 4 digits, Stripe confirmations, and check images stay on file. They will not count toward the balance so you can take another payment.", "Yes, mark unpaid", "Cancel", "#D97706");
            if (!ok || epoch != Owner._payEpoch) return;
            var data = await Owner._api.Call("pay_charge", new Dictionary<string, object> { { "id", id }, { "method", "unpaid" } });
            Owner.PaintInvoice(data, false);
            // If the response has no "invoice" property, the pay body is rebuilt from the seed
            // data instead.
            var inv = data.TryGetProperty("invoice", out var i) ? i : seed;
            await Owner.RenderPayBodyAsync(host, page, inv, true);
        }

        async Task OnSendAsync()
        {
            if (!ready)
            {
                // The setup question is asked once per context; later presses only set the status
                // line.
                if (!prompted)
                {
                    prompted = true;
                    var want = await ShowConfirm("Set up card processing?", "Credit card processing is not set up yet (Stripe is available; Square is coming soon). Set it up now so you can charge cards on invoices?", "Yes, set it up", "Not now", "#6D28D9");
                    if (want) Owner.OpenPayLink(MvApi.Base + "payment_processor_wizard.php");
                }
                status.Text = "Stripe is not configured.";
                return;
            }
            double amt = 0;
            // A failed parse leaves amt at 0, which then fails the minimum check. The invariant
            // culture means a period is the decimal point.
            double.TryParse(amount.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out amt);
            // Rounding to cents happens before the minimum check: 0.499 becomes 0.5 and passes,
            // while 0.494 becomes 0.49 and is rejected.
            amt = Math.Round(amt, 2);
            // This throws before the try, so the button and status keep their current state.
            if (amt < 0.5) throw new InvalidOperationException("Card payment failed: Minimum card charge is $0.50");
            rec.IsEnabled = false;
            rec.Content = "Processing…";
            status.Text = "Starting charge…";
            try
            {
                if (savedPm.Length > 0)
                {
                    status.Text = "Creating Stripe payment…";
                    var data = await Owner._api.Call("pay_charge", new Dictionary<string, object>
                    {
                        { "id", id }, { "method", "intent" }, { "pm", savedPm }, { "amount", amt },
                        { "client_id", clientId }, { "save_card", saveCard.IsChecked == true ? "1" : "0" },
                        { "customer_name", cardName.Text ?? "" }, { "customer_email", JsonFields.S(prep, "email") },
                        { "billing_name", billName.Text ?? "" }, { "billing_address", billAddr.Text ?? "" },
                        { "billing_city", billCity.Text ?? "" }, { "billing_state", billState.Text ?? "" }, { "billing_zip", billZip.Text ?? "" }
                    });
                    // A returned url means the saved-card charge needs customer approval on a
                    // hosted page, so the method returns early.
                    if (JsonFields.S(data, "url").Length > 0)
                    {
                        // Stripe wants an extra approval: hand it the hosted page and let
                        // the watcher record it if the customer taps through.
                        Owner.OpenPayLink(JsonFields.S(data, "url"));
                        status.Text = "Stripe needs an extra approval. Finish it in the browser. This window watches the invoice.";
                        _ = RecordCheckAsync();
                        return;
                    }
                    var st = JsonFields.S(data, "status");
                    // The charge counts as done if the status is "succeeded" in any letter case or
                    // the paid flag is true; otherwise the status, or "unknown", goes into the
                    // error.
                    if (!st.Equals("succeeded", StringComparison.OrdinalIgnoreCase) && !JsonFields.B(data, "paid"))
                        throw new InvalidOperationException("Payment did not complete (" + (st.Length > 0 ? st : "unknown") + ")");
                    double charged = JsonFields.D(data, "amount");
                    // If the response has no positive amount, the message reports the requested
                    // amount instead.
                    if (charged <= 0) charged = amt;
                    string last4 = JsonFields.S(data, "last4");
                    string outcome = JsonFields.S(data, "status");
                    if (outcome.Length == 0) outcome = JsonFields.B(data, "paid") ? "Paid" : "updated";
                    status.Text = "Charged " + Money(charged) + (last4.Length > 0 ? " ending " + last4 : "") + ". Invoice is " + outcome + ".";
                    Owner.PaintInvoice(data, false);
                    // A fully paid invoice turns the button into a green return button; a partial
                    // result leaves it disabled as recorded.
                    if (JsonFields.B(data, "paid"))
                    {
                        returning = true;
                        rec.IsEnabled = true;
                        rec.Content = "Paid — click here to return to the invoice";
                        rec.Background = BrushOf("#047857");
                    }
                    else
                    {
                        rec.IsEnabled = false;
                        rec.Content = "Payment recorded";
                    }
                    // The watcher still starts after a direct charge, so the later paid state is
                    // picked up.
                    _ = RecordCheckAsync();
                    return;
                }
                // No saved card: the hosted checkout page.
                status.Text = "Opening the secure card window…";
                var drop = await Owner._api.Call("pay_charge", new Dictionary<string, object> { { "id", id }, { "method", "checkout" }, { "amount", amt } });
                var durl = JsonFields.S(drop, "url");
                if (durl.Length == 0) throw new InvalidOperationException("Stripe did not open a checkout page.");
                Owner.OpenPayLink(durl);
                status.Text = "Finish the card in the Stripe window. This window watches the invoice.";
                _ = RecordCheckAsync();
            }
            catch (Exception e)
            {
                rec.IsEnabled = true;
                rec.Content = "Charge Credit Card";
                // The prefix is added only if it is missing, so the text never reads "Card payment
                // failed" twice. The button is reset, and the error is thrown again so the caller
                // sees it.
                var msg = e.Message.StartsWith("Card payment failed", StringComparison.Ordinal) ? e.Message : "Card payment failed: " + e.Message;
                status.Text = msg;
                throw new InvalidOperationException(msg);
            }
        }

        // Watches the invoice until Stripe posts the payment, for a few minutes at most.
        async Task RecordCheckAsync()
        {
            int started = epoch;
            // Polling lasts at most 40 tries × 4000 ms, which is 160 seconds.
            for (int tries = 0; tries < 40; tries++)
            {
                await Task.Delay(4000);
                // The epoch is checked after each delay, so a closed or reopened panel ends the
                // loop before any request.
                if (started != Owner._payEpoch) return;
                JsonElement data;
                try
                {
                    data = await Owner._api.Call("pay_charge", new Dictionary<string, object> { { "id", id }, { "method", "status" } });
                }
                catch { continue; }
                if (!JsonFields.B(data, "paid")) continue;
                // The paid state is shown only after WaitForSave completes.
                await WaitForSave();
                returning = true;
                rec.IsEnabled = true;
                rec.Content = "Paid — click here to return to the invoice";
                rec.Background = BrushOf("#047857");
                status.Text = "Stripe posted the payment.";
                return;
            }
            // When polling runs out, a stale context leaves the screen alone.
            if (started != Owner._payEpoch) return;
            status.Text = "Still waiting on Stripe. If the customer finished, reopen the invoice.";
            // If a paid result already set the button to return, it is left as is; otherwise it is
            // re-enabled with a label chosen from the current payment method.
            if (!returning)
            {
                rec.IsEnabled = true;
                rec.Content = IsCardPaymentMethod(CurrentMethod()) ? "Charge Credit Card" : IsTerminalMethod(CurrentMethod()) ? "Record terminal payment" : "Record payment";
            }
        }
    }
}
