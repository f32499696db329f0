/*
 * Builds the payment popup body for one invoice inside the main window. It clears the page, shows
 * a loading line, awaits the "pay_prep" call and then lays out the invoice header, balance summary
 * and status line. Non-admins and fully paid invoices stop early; otherwise it adds the amount,
 * method, card, check, terminal and notes controls plus a mark-paid modal card. All controls,
 * flags and handlers for one render go into a single ChargeContext, and a per-window epoch counter
 * lets a newer render cancel an older one still waiting on the API.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Payment popup body.
    private async Task RenderPayBodyAsync(Grid host, StackPanel page, JsonElement seed, bool unpaidBanner)
    {
        // One ChargeContext holds every control and flag for this render, so event handlers from
        // an earlier render keep pointing at their own context, not at this one.
        var context = new ChargeContext { host = host, Owner = this, page = page, seed = seed, unpaidBanner = unpaidBanner };
        // Each render bumps the shared counter and keeps its own copy; the check after the await
        // compares the two.
        context.epoch = ++_payEpoch;
        // The page is emptied at once so the loading line is the only thing shown while the API
        // call runs.
        page.Children.Clear();
        context.id = JsonFields.I(seed, "id");
        var status = new TextBlock { FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap, Text = "Loading…" };
        context.status = status;
        page.Children.Add(status);
        // On failure the exception message replaces "Loading…" and the method returns, leaving
        // just that line on the page.
        try { context.prep = await _api.Call("pay_prep", new Dictionary<string, object?> { ["id"] = context.id }); }
        catch (Exception e) { status.Text = e.Message; return; }
        // If another render started while this call was pending, _payEpoch has moved on, and this
        // stale result is dropped instead of overwriting the newer page.
        if (context.epoch != _payEpoch) return;
        // This clears the loading line too; the same status TextBlock is added again below the
        // summary, so one instance serves both phases.
        page.Children.Clear();
        JsonElement prep = context.prep;

        double due = JsonFields.D(prep, "due");
        // A non-positive due falls back to total minus amount_paid, floored at zero; e.g. total
        // 100 and amount_paid 40 give 60, while amount_paid 120 gives 0, not -20.
        if (due <= 0) due = Math.Max(0, JsonFields.D(prep, "total") - JsonFields.D(prep, "amount_paid"));
        context.ready = JsonFields.B(prep, "ready");
        context.square = JsonFields.B(prep, "square_ready");
        bool test = JsonFields.B(prep, "test_mode");
        context.clientId = JsonFields.S(prep, "client_id");
        string clientName = JsonFields.S(prep, "client_name");
        double invTotal = JsonFields.D(prep, "total");
        // Counts as paid when the status reads "Paid" in any case, or when there is a real total
        // and under a cent left; e.g. total 50 with due 0.004 is paid. A zero-total invoice not
        // marked "Paid" stays unpaid and reaches the zero-balance notice further down.
        bool alreadyPaid = JsonFields.S(prep, "status").Equals("Paid", StringComparison.OrdinalIgnoreCase)
            || (invTotal > 0.009 && due <= 0.009);
        context.prompted = false;

        // The red configure banner only adds a prompt; rendering continues so cash, check and
        // other methods can still be recorded.
        if (!context.ready)
        {
            var cc = new Border { Background = BrushOf("#DC2626"), BorderBrush = Brushes.Black, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10) };
            var bstack = new StackPanel { Spacing = 8 };
            bstack.Children.Add(new TextBlock { Text = "Credit card processing has not been configured yet. Would you like to configure it now?", Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            bstack.Children.Add(context.MakeActionButton("Configure CC", "#111827", "#FFFFFF", context.OpenProcessorWizardAsync));
            cc.Child = bstack;
            page.Children.Add(cc);
        }

        if (unpaidBanner)
            page.Children.Add(new Border { Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#FCD34D"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8),
                Child = new TextBlock { Text = "Invoice marked unpaid. Prior card and check details remain on file.", Foreground = BrushOf("#78350F"), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold } });

        // "Customer" is used only as display text; the card-name and billing-name boxes test for
        // this exact word to start empty.
        string name = clientName.Length > 0 ? clientName : "Customer";
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var leftStack = new StackPanel { Spacing = 2 };
        leftStack.Children.Add(new TextBlock { Text = "INVOICE " + JsonFields.S(prep, "number"), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        var st = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        st.Children.Add(new TextBlock { Text = name, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") });
        // The Edit button is added only when the prep data names a client id.
        if (context.clientId.Length > 0)
        {
            var edit = new Button { Content = "Edit", Padding = new Thickness(8, 2), Background = BrushOf("#F5F3FF"), Foreground = BrushOf("#5B21B6"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), FontSize = 11, FontWeight = FontWeight.Bold };
            edit.Click += async (_, _) => await context.OpenCustomerAsync();
            st.Children.Add(edit);
        }
        leftStack.Children.Add(st);
        // Empty email or phone is dropped before joining, so there is never a stray separator, and
        // with both empty no contact line is added.
        string contact = string.Join(" · ", new[] { JsonFields.S(prep, "email"), JsonFields.S(prep, "phone") }.Where(s => s.Length > 0));
        if (contact.Length > 0) leftStack.Children.Add(new TextBlock { Text = contact, FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        top.Children.Add(leftStack);

        var diss = new Border { Background = BrushOf("#FFF1F2"), BorderBrush = BrushOf("#FECDD3"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 6) };
        var dueStack = new StackPanel();
        dueStack.Children.Add(new TextBlock { Text = "DUE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#BE123C"), HorizontalAlignment = HorizontalAlignment.Right });
        dueStack.Children.Add(new TextBlock { Text = Money(due), FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#9F1239"), HorizontalAlignment = HorizontalAlignment.Right });
        diss.Child = dueStack;
        // The due badge sits in the Auto column, right of the star-sized name column.
        Grid.SetColumn(diss, 1); top.Children.Add(diss);
        page.Children.Add(top);

        string sum = "Total " + Money(JsonFields.D(prep, "total")) + "   ·   Paid " + Money(JsonFields.D(prep, "amount_paid"));
        // Credit is listed only above 0.009, the same sub-cent cut-off used for the paid test.
        if (JsonFields.D(prep, "credit") > 0.009) sum += "   ·   Credit " + Money(JsonFields.D(prep, "credit"));
        page.Children.Add(new TextBlock { Text = sum, FontSize = 12, Foreground = BrushOf("#475569") });
        // Re-adds the status line cleared above, now below the header and summary.
        page.Children.Add(status);

        // The status text reflects the processor flags: live, test mode, or not configured.
        status.Text = context.ready ? (test ? "Stripe is in test mode." : "Stripe is live. Card charges go through Stripe.")
                            : "Stripe is not configured. Cash, check, and other methods can still be recorded.";

        // Non-admins see the header, summary and status but none of the payment controls; the
        // early return also skips building the mark-paid modal.
        if (!OfficeAdmin())
        {
            page.Children.Add(new TextBlock { Text = "Only an admin can take a payment on this invoice.", Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        // A paid invoice shows history and a "Mark unpaid" action only, and returns before any
        // amount or method input exists.
        if (alreadyPaid)
        {
            page.Children.Add(new TextBlock { Text = "This invoice is paid in full.", FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827") });
            page.Children.Add(new TextBlock { Text = "Marking unpaid lets you take another payment. Card charges, last 4, Stripe confirmations, and check images stay on file as history — they are not deleted.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#475569") });
            context.RenderPaymentHistory();
            page.Children.Add(context.MakeActionButton("Mark unpaid", "#D97706", "#FFFFFF", context.OnUnpaidAsync));
            return;
        }

        // The amount box is prefilled with due in invariant culture, two decimals; e.g. 60 becomes
        // "60.00" with a dot whatever the system locale.
        context.amount = BillBox(due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), "Amount");
        // A zero balance still gets the full form, with a notice that it is not paid until marked.
        if (due <= 0.009)
        {
            page.Children.Add(new Border { Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#F59E0B"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8),
                Child = new TextBlock { Text = "This invoice is $0.00. A zero balance is not paid until you mark it paid.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#78350F") } });
        }

        // methodKey starts as cash; syncMethod stays null until every panel exists, and is set
        // just before the initial selection.
        context.methodKey = "cash";
        context.methodBar = new WrapPanel { Orientation = Orientation.Horizontal };
        context.syncMethod = null;
        bool hasCash = false;
        // Each method entry with a non-empty key gets a button with its own handler holding that
        // key; the label falls back to the key, and the key goes in Tag for the initial pick at
        // the end.
        foreach (var m in JsonFields.List(prep, "methods"))
        {
            var handler = new MethodButtonHandler { Context = context };
            string key = JsonFields.S(m, "key");
            if (key.Length == 0) continue;
            if (key == "cash") hasCash = true;
            var b = new Button { Content = JsonFields.S(m, "label").Length > 0 ? JsonFields.S(m, "label") : key, Tag = key, Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 6, 6), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), FontSize = 12, FontWeight = FontWeight.Bold };
            handler.picked = key;
            b.Click += handler.OnSelect;
            handler.Context.methodBar.Children.Add(b);
        }
        // When "methods" yields no usable key, five built-in buttons are added instead, and cash
        // is among them, so hasCash is set.
        if (context.methodBar.Children.Count == 0)
        {
            foreach (var (key, label) in new[] { ("cash", "Cash"), ("check", "Check"), ("card", "Card"), ("terminal", "Card terminal"), ("other", "Other") })
            {
                var fallback = new FallbackMethodHandler { Context = context };
                var b = new Button { Content = label, Tag = key, Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 6, 6), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), FontSize = 12, FontWeight = FontWeight.Bold };
                fallback.picked = key;
                b.Click += fallback.OnSelect;
                fallback.Context.methodBar.Children.Add(b);
            }
            hasCash = true;
        }

        // The card, terminal and check panels all start hidden; nothing in this method makes them
        // visible.
        context.cardPanel = new StackPanel { Spacing = 6 }; context.cardPanel.IsVisible = false;
        context.termPanel = new StackPanel { Spacing = 6 }; context.termPanel.IsVisible = false;
        context.checkPanel = new StackPanel { Spacing = 6 }; context.checkPanel.IsVisible = false;
        context.savedPm = "";
        context.savedList = new StackPanel { Spacing = 4 };
        context.pickingSaved = false;
        context.savedList.Children.Add(new TextBlock { Text = "CARDS ON FILE", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        // The new-card option has an empty Tag, while each saved-card radio carries its card's pm
        // in Tag; the invoice id in GroupName puts all of them in one exclusive group of their
        // own.
        context.NewCardOption = new RadioButton { Content = "New / additional card", Tag = "", IsChecked = true, GroupName = "tpSaved" + context.id };
        context.NewCardOption.IsCheckedChanged += context.OnNewCardChecked;
        context.savedList.Children.Add(context.NewCardOption);
        var cards = JsonFields.List(prep, "cards");
        // Each saved card row shares one handler between its radio and its remove button, so both
        // act on the same pm and card id.
        foreach (var c in cards)
        {
            var card = new SavedCardHandler { Context = context };
            card.Method = JsonFields.S(c, "pm");
            card.CardId = JsonFields.I(c, "id");
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // Missing brand shows "CARD" and missing last4 shows "????"; e.g. brand VISA with
            // last4 4242 gives "VISA  xxxx-xxxx-xxxx-4242".
            string lbl = (JsonFields.S(c, "brand").Length > 0 ? JsonFields.S(c, "brand") : "CARD") + "  xxxx-xxxx-xxxx-" + (JsonFields.S(c, "last4").Length > 0 ? JsonFields.S(c, "last4") : "????");
            // Expiry is appended only when the month is positive, with the month padded to two
            // digits, e.g. 3 becomes "03".
            if (JsonFields.I(c, "exp_month") > 0) lbl += "  " + JsonFields.I(c, "exp_month").ToString("00") + "/" + JsonFields.I(c, "exp_year").ToString();
            card.Toggle = new RadioButton { Content = lbl, Tag = card.Method, GroupName = "tpSaved" + card.Context.id };
            card.Toggle.IsCheckedChanged += card.OnToggled;
            row.Children.Add(card.Toggle);
            var del = new Button { Content = "×", Width = 28, Background = Brushes.Transparent, Foreground = BrushOf("#E11D48"), FontWeight = FontWeight.Black };
            del.Click += card.OnRemove;
            Grid.SetColumn(del, 1); row.Children.Add(del);
            card.Context.savedList.Children.Add(row);
        }
        // "Add another card" sits below the saved cards and is wired to the card-setup prompt.
        Button addAnother = new Button { Content = "Add another card", Background = Brushes.Transparent, Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 4) };
        addAnother.Click += context.OnPromptCardSetupAsync;
        context.savedList.Children.Add(addAnother);

        // Name on card and billing name start from the client name, or empty when the name fell
        // back to "Customer".
        context.cardName = BillBox(name == "Customer" ? "" : name, "Name on card");
        context.billDiff = new CheckBox { Content = "Billing address different from address on file", IsChecked = false };
        context.billName = BillBox(name == "Customer" ? "" : name, "Billing name");
        context.billAddr = BillBox(JsonFields.S(prep, "address"), "Street");
        context.billCity = BillBox(JsonFields.S(prep, "city"), "City");
        context.billState = BillBox(JsonFields.S(prep, "state"), "State");
        context.billZip = BillBox(JsonFields.S(prep, "zip"), "Zip");
        // The alternate billing fields start hidden and are wired to the "different billing
        // address" checkbox through ToggleBillFields.
        var billFields = new StackPanel { Spacing = 4 }; billFields.IsVisible = false;
        billFields.Children.Add(context.billName); billFields.Children.Add(context.billAddr); billFields.Children.Add(context.billCity); billFields.Children.Add(context.billState); billFields.Children.Add(context.billZip);
        context.billFields = billFields;
        context.billDiff.IsCheckedChanged += context.ToggleBillFields;
        // Saving the card on file is checked by default.
        context.saveCard = new CheckBox { Content = "Save card on file", IsChecked = true };

        Button addCardBtn = new Button { Content = "Save with link — explained", Background = Brushes.Transparent, Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(0) };
        addCardBtn.Click += context.ShowPayLinkExplanationAsync;
        var newCardBox = new StackPanel { Spacing = 6, Tag = "newcard" };
        newCardBox.Children.Add(addCardBtn);
        newCardBox.Children.Add(context.cardName);
        // Test mode shows the test card hint; live mode shows only the Stripe window note.
        if (test)
            newCardBox.Children.Add(new TextBlock { Text = "Test mode: 4242 4242 4242 4242 · any future exp · any CVC. A new card opens the secure Stripe window — WelriNex never sees the number.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = BrushOf("#92400E") });
        else
            newCardBox.Children.Add(new TextBlock { Text = "A new card opens the secure Stripe window. WelriNex never sees the full card number.", TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = BrushOf("#475569") });
        newCardBox.Children.Add(context.billDiff);
        newCardBox.Children.Add(context.billFields);
        newCardBox.Children.Add(context.saveCard);
        // The card panel lists saved cards first, then the new-card inputs.
        context.cardPanel.Children.Add(context.savedList);
        context.cardPanel.Children.Add(newCardBox);

        context.checkNo = BillBox("", "Check number");
        // Image data for front, back and receipt start empty; each picker gets a setter that fills
        // its own field.
        context.frontData = ""; context.backData = ""; context.receiptData = "";
        context.checkPanel.Children.Add(context.checkNo);
        var front = context.CreateImagePicker("Front of check", context.SetFrontData);
        var back = context.CreateImagePicker("Back of check", context.SetBackData);
        // Front and back pickers share one row, in columns 0 and 1; only Item1 of each picker
        // result is placed in the layout.
        var checkPair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        checkPair.Children.Add(front.Item1);
        Grid.SetColumn(back.Item1, 1);
        checkPair.Children.Add(back.Item1);
        context.checkPanel.Children.Add(checkPair);
        context.checkPanel.Children.Add(new TextBlock { Text = "Photos are stored permanently with this payment.", FontSize = 10, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });

        // Both terminal fields are optional, as their placeholders say.
        context.auth = BillBox("", "Authorization ID (optional)");
        context.last4 = BillBox("", "Last 4 of card (optional)");
        context.termPanel.Children.Add(new TextBlock { Text = "Card terminal (offline)", FontWeight = FontWeight.Black, FontSize = 14 });
        context.termPanel.Children.Add(new TextBlock { Text = "Run the card on your physical terminal first. Then record the authorization ID from the slip (optional) and snap a photo of the printed receipt. Receipts are stored permanently with this invoice.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#475569") });
        context.termPanel.Children.Add(context.auth);
        context.termPanel.Children.Add(context.last4);
        context.termPanel.Children.Add(context.CreateImagePicker("Receipt photo", context.SetReceiptData).Item1);

        context.notes = BillBox("", "Notes");
        // The record button stretches full width with centered text.
        context.rec = new Button { Content = "Record payment", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };

        // The returning and busy flags are reset before the record handler is attached.
        context.returning = false;
        context.busy = false;
        context.rec.Click += context.OnRecordClickAsync;
        // syncMethod is assigned only now, once every panel it may touch has been built.
        context.syncMethod = context.RefreshPaymentView;

        // achBtn is cleared first and then set from the button MakeActionButton returns, so the
        // context holds this render's ACH button.
        context.achBtn = null;
        // The border is set after creation, on top of the colors passed to MakeActionButton.
        var ach = context.MakeActionButton("Electronic check (ACH)", "#FFFFFF", "#0F172A", context.OnAchAsync);
        context.achBtn = ach;
        ach.BorderBrush = BrushOf("#CBD5E1"); ach.BorderThickness = new Thickness(1.5);
        // Visual order: amount, method bar, the three method panels, notes, ACH, then Record.
        page.Children.Add(new TextBlock { Text = "AMOUNT", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        page.Children.Add(context.amount);
        page.Children.Add(new TextBlock { Text = "METHOD", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        page.Children.Add(context.methodBar);
        page.Children.Add(context.cardPanel);
        page.Children.Add(context.checkPanel);
        page.Children.Add(context.termPanel);
        page.Children.Add(new TextBlock { Text = "NOTES", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        page.Children.Add(context.notes);
        page.Children.Add(ach);
        page.Children.Add(context.rec);

        // Mark-paid modal: choose how the balance was paid.
        context.mpKey = "";
        // Mark-paid modal state: mpKey starts empty, and the check-number and notes wrappers plus
        // the error line start hidden.
        context.mpBar = new WrapPanel { Orientation = Orientation.Horizontal };
        context.mpCheck = BillBox("", "Check number");
        context.mpNotes = new TextBox
        {
            Watermark = "Card, last 4, or what this payment was",
            AcceptsReturn = true,
            MinHeight = 64,
            TextWrapping = TextWrapping.Wrap,
            Background = Brushes.White, Foreground = BrushOf("#111827"), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6),
        };
        context.mpErr = new TextBlock { Foreground = BrushOf("#BE123C"), TextWrapping = TextWrapping.Wrap };
        context.mpErr.IsVisible = false;
        var mpCheckWrap = new StackPanel { Spacing = 4 };
        mpCheckWrap.IsVisible = false;
        mpCheckWrap.Children.Add(new TextBlock { Text = "CHECK NUMBER", FontSize = 10, FontWeight = FontWeight.Bold });
        mpCheckWrap.Children.Add(context.mpCheck);
        context.mpCheckWrap = mpCheckWrap;
        var mpNotesWrap = new StackPanel { Spacing = 4 };
        mpNotesWrap.IsVisible = false;
        mpNotesWrap.Children.Add(new TextBlock { Text = "NOTES", FontSize = 10, FontWeight = FontWeight.Bold });
        mpNotesWrap.Children.Add(context.mpNotes);
        context.mpNotesWrap = mpNotesWrap;

        // A second pass over the same methods fills the mark-paid bar, skipping empty keys and
        // "account_credit".
        foreach (var m in JsonFields.List(prep, "methods"))
        {
            string key = JsonFields.S(m, "key");
            if (key.Length == 0 || key == "account_credit") continue;
            context.AddProcessorButton(JsonFields.S(m, "label").Length > 0 ? JsonFields.S(m, "label") : key, key);
        }
        // "Other" is appended when no method has that key; when the list is empty, this is the
        // only mark-paid choice, since the five built-in buttons go only to the main bar.
        if (!JsonFields.List(prep, "methods").Any(m => JsonFields.S(m, "key") == "other"))
            context.AddProcessorButton("Other", "other");

        // mpShade starts null; the modal card is built here but not placed on the page.
        context.mpShade = null;
        Button mpSubmit = new Button { Content = "Submit payment", Background = BrushOf("#047857"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(8), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The submit click runs OnMpConfirmAsync through the owner's Guard.
        mpSubmit.Click += async (_, _) => await context.Owner.Guard(context.OnMpConfirmAsync);
        // After construction, Cancel is found as the first Button inside the last StackPanel of
        // this card and wired to OnShadeClick, so the button row must stay the card's last
        // StackPanel child with Cancel first.
        context.mpCard = new Border { MaxWidth = 440, Background = Brushes.White, BorderBrush = BrushOf("#10B981"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(14), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 8, Children =
            {
                new TextBlock { Text = "Mark paid", FontWeight = FontWeight.Black, FontSize = 16 },
                new TextBlock { Text = "Remaining balance " + Money(due) + ". Choose how it was paid.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#475569") },
                new TextBlock { Text = "PAYMENT METHOD", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") },
                context.mpBar, context.mpCheckWrap, context.mpNotesWrap, context.mpErr,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new Button { Content = "Cancel", Padding = new Thickness(14, 8), Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) }, mpSubmit } },
            } } };
        ((StackPanel)context.mpCard.Child!).Children.OfType<StackPanel>().Last().Children.OfType<Button>().First().Click += context.OnShadeClick;
        // "Mark paid" opens the modal built above, through ShowMarkPaidAsync.
        page.Children.Add(context.MakeActionButton("Mark paid", "#ECFDF5", "#065F46", context.ShowMarkPaidAsync));
        page.Children.Add(new TextBlock { Text = "Records how the remaining balance was paid, then marks this invoice paid.", FontSize = 10, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });

        // Initial method: cash when offered, else the first method button.
        string first = context.methodBar.Children.OfType<Button>().Select(b => b.Tag as string ?? "").FirstOrDefault(k => k.Length > 0) ?? "cash";
        // Cash wins whenever a cash button exists; otherwise the first button with a non-empty Tag
        // is chosen, and "cash" is the last resort. E.g. methods check and card give "check".
        context.SelectMethod(hasCash ? "cash" : first, false);
    }
}
