/*
 * Builds the billing window's payment and refund screens and its work-order desk: a Stripe
 * card-refund form, a payment wizard in a float window, and a desk that lists recent work orders
 * beside an editor. Server calls go through Backend.Run. It sends a few page-level names to other
 * API routes and turns an auth failure into an {"ok": false, "error"} element that the pages read
 * like any other refusal. The refund form compares its epoch with the shared _refundEpoch after
 * each await, so a form replaced during a call is not written to. The payment wizard first fetches
 * a fresh bill summary and then builds PayPanel, whose method buttons, boxes and change line share
 * local state through closures. Typed amounts are parsed by de.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.Shapes;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;

namespace WelriNex;

public partial class MainWindow : Window
{
    // A billing request's fields, in order.
    private static Dictionary<string, string> Bill(params (string Key, string Value)[] fields) => fields.ToDictionary(f => f.Key, f => f.Value);

    // The Stripe refund form.
    // The server sends its own headroom in card_refundable, so the Amount box opens
    // at the cap the server will allow rather than at the full amount paid.
    private void PaintCcRefund(
        JsonElement sum, int invoiceId, StackPanel page, int epoch, string clientEmail)
    {
        // Clears the page so the form replaces what was shown there. The Back button later
        // repaints the refund chooser into this same page.
        page.Children.Clear();

        double paid = JsonFields.D(sum, "amount_paid");
        double server = JsonFields.D(sum, "card_refundable");
        // A server headroom under a cent counts as none. The cap falls back to the amount paid only when the field is absent.
        // Paid 120.00 with card_refundable 80.00 caps at 80.00; card_refundable 0 caps at 0.00.
        double cap = sum.TryGetProperty("card_refundable", out _) ? (server > 0.009 ? server : 0) : paid;

        // When "stripe" is missing or not an object, this is default(JsonElement), whose ValueKind
        // is Undefined. That is why each card field below is read only after an Object check and
        // is otherwise empty.
        JsonElement stripe = sum.TryGetProperty("stripe", out var st)
            && st.ValueKind == JsonValueKind.Object ? st : default;

        string brand = stripe.ValueKind == JsonValueKind.Object
            ? JsonFields.S(stripe, "brand") : "";
        string last4 = stripe.ValueKind == JsonValueKind.Object
            ? JsonFields.S(stripe, "last4") : "";
        string chargeId = stripe.ValueKind == JsonValueKind.Object
            ? JsonFields.S(stripe, "charge_id") : "";
        // An empty charge_id falls back to payment_intent. The id chosen here is shown on the card
        // line and also sent as check_number with the refund.
        if (chargeId.Length == 0 && stripe.ValueKind == JsonValueKind.Object)
            chargeId = JsonFields.S(stripe, "payment_intent");

        // Created first so the button's closure can write to it, but added to the page last, so
        // messages appear under the buttons.
        var status = new TextBlock
        {
            FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap
        };

        page.Children.Add(new TextBlock
        {
            Text = "Refund the card",
            FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827")
        });

        // Brand "visa" with last4 "1234" shows "VISA ••1234". With neither field present it shows
        // just "Card", and a charge id is appended after a dot separator.
        string card = (brand.Length > 0 ? brand.ToUpperInvariant() : "Card")
            + (last4.Length > 0 ? " ••" + last4 : "");
        if (chargeId.Length > 0) card += "   ·   " + chargeId;

        page.Children.Add(new TextBlock
        {
            Text = card, FontSize = 12,
            Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap
        });
        page.Children.Add(new TextBlock
        {
            Text = "Up to " + Money(cap) + " can go back through Stripe.",
            FontSize = 12, Foreground = BrushOf("#7F1D1D")
        });

        // Prefilled with the cap in invariant "0.00" form, so de parses it back the same way under
        // any culture.
        var amount = new TextBox
        {
            Text = cap.ToString("0.00", CultureInfo.InvariantCulture), Watermark = "Amount"
        };
        var note = new TextBox
        {
            Watermark = "Note", AcceptsReturn = true, MinHeight = 48, TextWrapping = TextWrapping.Wrap
        };

        page.Children.Add(amount);
        page.Children.Add(note);

        page.Children.Add(Btn("Refund via Stripe", "#7F1D1D", async () =>
        {
            // Text that de cannot parse fails just like zero or a negative amount.
            if (!de(amount.Text, out double n) || n <= 0)
            {
                status.Text = "Put in an amount greater than zero.";
                return;
            }
            // The 0.001 slack lets the displayed cap pass exactly. With cap 80.00, typing 80.00
            // passes and 80.01 is refused. When cap is 0, every positive amount is refused here.
            if (n > cap + 0.001)
            {
                status.Text = "The most that can go back on the card is "
                    + Money(cap) + ". Refund the rest as cash.";
                return;
            }

            status.Text = "Sending the refund to Stripe...";

            // Backend.Run routes record_refund to invoice_adjust with op "refund". The cash-only
            // fields go as an empty tendered and a change_due of 0.00.
            JsonElement r = await Backend.Run("record_refund", Bill(
                ("invoice_id", invoiceId.ToString(CultureInfo.InvariantCulture)),
                ("method", "card"),
                ("amount", n.ToString("0.00", CultureInfo.InvariantCulture)),
                ("tendered", ""),
                ("change_due", "0.00"),
                ("check_number", chargeId),
                ("note", note.Text ?? "")));

            // If the refund window was closed or reopened during the await (_refundEpoch moved on),
            // this form is stale and nothing is written to it.
            if (epoch != _refundEpoch) return;

            // A non-object reply, or ok false, shows the server's error when it gave one and
            // generic wording otherwise.
            if (r.ValueKind != JsonValueKind.Object || !JsonFields.B(r, "ok"))
            {
                status.Text = JsonFields.S(r, "error").Length > 0
                    ? JsonFields.S(r, "error") : "The refund did not go through.";
                return;
            }

            // The refund is already recorded at this point, so a failure while checking what was
            // sent only changes the message.
            try
            {
                // ApiClient.Call is Backend.Run, so latest_send takes the default PostApp route.
                JsonElement ls = await ApiClient.Call("latest_send",
                    new Dictionary<string, string> { ["invoice_id"] = invoiceId.ToString(CultureInfo.InvariantCulture) });
                // A second epoch check, because the window may have changed during this later
                // await too.
                if (epoch != _refundEpoch) return;

                // An email failure is reported first. A text failure is reported only when the
                // email went out or was not attempted.
                if (ls.ValueKind == JsonValueKind.Object
                    && JsonFields.B(ls, "has_email") && !JsonFields.B(ls, "email_ok"))
                {
                    status.Text = "Refunded, but the email did not send: "
                        + EmailSlc.Friendly(JsonFields.S(ls, "email_error"));
                    return;
                }
                if (ls.ValueKind == JsonValueKind.Object
                    && JsonFields.B(ls, "has_text") && !JsonFields.B(ls, "text_ok"))
                {
                    status.Text = "Refunded, but the text did not send: "
                        + JsonFields.S(ls, "text_error");
                    return;
                }

                // has is true when either channel was attempted. okAll requires each attempted
                // channel to have succeeded.
                bool has = JsonFields.B(ls, "has_email") || JsonFields.B(ls, "has_text");
                bool okAll = (!JsonFields.B(ls, "has_email") || JsonFields.B(ls, "email_ok"))
                    && (!JsonFields.B(ls, "has_text") || JsonFields.B(ls, "text_ok"));

                if (!has)
                    status.Text = "Refunded. Nothing has gone out yet for this one.";
                else if (okAll)
                    status.Text = "Refunded, and the updated invoice is on the way.";
                else
                    status.Text = "Refunded.";
            }
            catch
            {
                // Any exception from the latest_send lookup still reports success, since the money
                // has already gone back.
                status.Text = "Refunded.";
            }
        }));

        // Repaints the refund chooser into the same page with a new Grid as host, passing the same
        // epoch through.
        page.Children.Add(Btn("Back", "#64748B", () => { PaintRefund(sum, invoiceId, page, new Grid(), epoch); return Task.CompletedTask; }));
        page.Children.Add(status);
    }

    // ── Take Payment ─────────────────────────────────────────────────────
    // The wizard runs in a float window.
    private void OpenPayWizard(JsonElement inv)
    {
        // The invoice number goes into the window title and is also set on FullTitle and on the
        // title text.
        string invoice = JsonFields.S(inv, "number");
        string title = "Take payment  ·  " + invoice;
        var win = EnsureWin("pay", title, "#4C1D95", "#FDE68A", 560, 780, 0, null);
        win.FullTitle = title;
        win.Pill = "Payment";
        if (win.TitleText != null) win.TitleText.Text = title;
        Reveal(win, null);
        CenterFloat(win);

        // The ScrollViewer must stay the grid's first child, because FillPay removes every host
        // child after index 0 when it adds or clears its banner.
        Grid bodyGrid = new();
        StackPanel page = new() { Margin = new Thickness(14), Spacing = 8 };
        bodyGrid.Children.Add(new ScrollViewer { Content = page, Background = Brushes.White });
        win.BodyHost.Child = bodyGrid;

        // The task is discarded, so the window shows at once and its body fills in when rendering
        // finishes.
        _ = RenderPayBodyAsync(bodyGrid, page, inv, false);
    }

    /// <summary>
    /// Reloads the invoice by the seed's id and rebuilds the page. An ok false reply shows only an
    /// error. An unpaid flag shows a warning but still offers payment. A summary object replaces
    /// the seed, which is used as is otherwise.
    /// </summary>
    private async Task FillPay(
        JsonElement seed, StackPanel page, Grid host, bool unpaidBanner)
    {
        JsonElement s = seed;

        JsonElement d = await Backend.Run("bill_summary",
            Bill(("invoice_id", JsonFields.I(seed, "id").ToString(CultureInfo.InvariantCulture))));
        // Checked after the await, before anything is written to the page.
        if (page == null) return;

        string error = "";
        bool conflict = false;

        // A refusal wins over the unpaid flag. When both are present, only the error is shown and
        // no payment form is built.
        if (d.ValueKind == JsonValueKind.Object && !JsonFields.B(d, "ok"))
        {
            error = JsonFields.S(d, "error");
            if (error.Length == 0) error = "Could not load the invoice.";
        }
        else if (d.ValueKind == JsonValueKind.Object && d.TryGetProperty("unpaid", out var up)
                 && up.ValueKind == JsonValueKind.True)
        {
            error = JsonFields.S(d, "unpaid_error");
            if (error.Length == 0) error = "This bill has not been sent yet.";
            conflict = true;
        }
        else if (d.ValueKind == JsonValueKind.Object
                 && d.TryGetProperty("summary", out var su)
                 && su.ValueKind == JsonValueKind.Object)
        {
            // Any other reply, such as a non-object, keeps the seed invoice as the data for the
            // form.
            s = su;
        }

        page.Children.Clear();

        if (host != null)
        {
            // RemoveRange(1, Count - 1) keeps the first child and drops earlier banners. The host
            // must hold at least one child, because an empty grid makes the count -1.
            host.Children.RemoveRange(1, host.Children.Count - 1);
            // The red banner sits above the scrolling page, and only when the caller asked for it
            // and the bill is unsent.
            if (conflict && unpaidBanner)
            {
                host.Children.Add(new Border
                {
                    Background = BrushOf("#7F1D1D"), Padding = new Thickness(10, 8),
                    Child = new TextBlock
                    {
                        Text = error + " Finish what this wizard records, then send the bill.",
                        FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#FEF3C7"),
                        FontSize = 12, TextWrapping = TextWrapping.Wrap
                    }
                });
            }
        }

        // A load failure ends the render here. The unsent-bill case carries on and builds the form
        // below its note.
        if (error.Length > 0 && !conflict)
        {
            page.Children.Add(new TextBlock
            {
                Text = error, FontSize = 13, Foreground = BrushOf("#91282C"),
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        JsonElement pl = JsonFields.GetObj(s, "client");
        // The client's email is trimmed, and is empty when the client object, its email, or a
        // string value is missing.
        string clientEmail = pl.ValueKind == JsonValueKind.Object
            && pl.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "").Trim() : "";

        if (conflict)
        {
            page.Children.Add(new TextBlock
            {
                Text = error + " Take the payment now and it will show on the bill.",
                FontSize = 12, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#7F1D1D"), TextWrapping = TextWrapping.Wrap
            });
        }

        double total = JsonFields.D(s, "total"), paid = JsonFields.D(s, "amount_paid"), due = JsonFields.D(s, "due");
        // A due of zero or less is rebuilt from total minus paid, floored at 0. Total 150 with 100
        // paid gives 50; with 200 paid it gives 0.
        if (due <= 0) due = Math.Max(0, total - paid);
        int invId = JsonFields.I(s, "id");

        page.Children.Add(new Border
        {
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#4C1D95"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    new TextBlock
                    {
                        // The header shows the invoice number and name, then the caption and the
                        // amounts paid and due.
                        Text = JsonFields.S(s, "number") + "  ·  " + JsonFields.S(s, "name"),
                        FontWeight = FontWeight.Bold, FontSize = 14,
                        Foreground = BrushOf("#111827")
                    },
                    new TextBlock
                    {
                        Text = AmountCaption(invId.ToString(CultureInfo.InvariantCulture), "") ,
                        FontSize = 12, Foreground = BrushOf("#475569")
                    },
                    new TextBlock
                    {
                        Text = "Paid so far  " + Money(paid) + "     Due now  " + Money(due),
                        FontWeight = FontWeight.Bold, FontSize = 13,
                        Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = "Review the lines this way once the money is in.",
                        FontSize = 11, Foreground = BrushOf("#64748B"),
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            }
        });

        // Built from the reloaded summary, so the amount boxes open at the latest due.
        page.Children.Add(PayPanel(s));
    }

    /// <summary>
    /// Builds the take-payment form for one invoice. The chosen method, the boxes and the change
    /// line are captured locals shared by the nested functions and handlers below.
    /// </summary>
    private Border PayPanel(JsonElement inv)
    {
        int invId = JsonFields.I(inv, "id");
        double due = JsonFields.D(inv, "due");
        // Same fallback as FillPay: a due of zero or less becomes total minus amount_paid, never
        // below 0.
        if (due <= 0) due = Math.Max(0, JsonFields.D(inv, "total") - JsonFields.D(inv, "amount_paid"));

        // These strings are the button captions and are also compared to method, so "Cash" and
        // "Check" must match the tests below exactly.
        string[] methods = { "Cash", "Check", "Credit", "ACH", "Other" };
        string method = "Cash";

        var status = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        // Amount and cash tendered both open at the amount due, so a cash payment of the exact due
        // shows no change.
        var amount = BillBox(due.ToString("0.00", CultureInfo.InvariantCulture), "Amount");
        var tendered = BillBox(due.ToString("0.00", CultureInfo.InvariantCulture), "Cash tendered");
        var change = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#065F46")
        };

        var methodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Each button's click stores its caption as the method and restyles the row through
        // PickMethod.
        Button MethodButton(string name)
        {
            var b = new Button
            {
                Content = name, Padding = new Thickness(12, 6),
                BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8)
            };
            b.Click += (_, _) =>
            {
                method = name;
                PickMethod();
            };
            return b;
        }

        // Declared before the buttons, whose clicks reach them through PickMethod.
        var check = BillBox("", "Check number");
        var note = BillBox("", "Venmo, Cash App, or note");

        foreach (string m in methods)
            methodRow.Children.Add(MethodButton(m));

        // Shows change only for Cash with a parseable tendered amount. Due 42.50 with 50 tendered
        // shows change of 7.50. An unparseable amount falls back to due, and both values are
        // rounded to cents first.
        void RefreshChange()
        {
            if (method != "Cash") { change.Text = ""; return; }
            if (!de(tendered.Text, out double t)) { change.Text = ""; return; }
            double owed = de(amount.Text, out double a) ? a : due;
            double back = Math.Max(0, Math.Round(t, 2) - Math.Round(owed, 2));
            change.Text = back > 0 ? "Change due: " + Money(back) : "";
        }

        // Highlights the button whose caption equals method, shows the tendered box only for Cash
        // and the check box only for Check, then recomputes change.
        void PickMethod()
        {
            foreach (Button b in methodRow.Children.OfType<Button>())
            {
                var tag = (b.Content as string) ?? "";
                var sel = tag == method;
                b.Background = sel ? BrushOf("#4C1D95") : Brushes.White;
                b.Foreground = sel ? Brushes.White : BrushOf("#1E293B");
                b.FontWeight = sel ? FontWeight.Bold : FontWeight.SemiBold;
            }

            bool cash = method == "Cash";
            tendered.IsVisible = cash;
            check.IsVisible = method == "Check";
            // Refills an emptied tendered box with the due when the user switches back to Cash.
            if (cash && tendered.Text.Length == 0) tendered.Text = due.ToString("0.00", CultureInfo.InvariantCulture);
            RefreshChange();
        }

        var stack = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Take payment", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827")},
                methodRow,
                amount,
                tendered,
                check,
                note,
                change,
                new Button
                {
                    Content = "Record payment", Background = BrushOf("#059669"),
                    Foreground = Brushes.White, FontWeight = FontWeight.Bold,
                    BorderBrush = BrushOf("#065F46"), BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 8),
                    HorizontalAlignment = HorizontalAlignment.Left
                }
            }
        };

        // The Record payment button is found again by its caption. With a different caption, ok
        // stays null and no payment handler is attached.
        Button ok = null;
        foreach (var kid in stack.Children)
        {
            if (kid is Button kb && kb.Content is string s && s == "Record payment") ok = kb;
        }

        // Editing either amount keeps the change line current.
        amount.TextChanged += (_, _) => RefreshChange();
        tendered.TextChanged += (_, _) => RefreshChange();

        if (ok != null)
        {
            ok.Click += async (_, _) =>
            {
                if (!de(amount.Text, out double n) || n <= 0)
                {
                    status.Text = "What came in is blank or zero.";
                    return;
                }
                // An unparseable tendered skips this check. The tiny slack lets tendered equal to
                // the amount pass despite floating-point error.
                if (method == "Cash" && de(tendered.Text, out double t) && t + 0.000001 < n)
                {
                    status.Text = "The cash in hand is not enough for that payment.";
                    return;
                }

                // Hidden boxes still send their text, so a check number typed before switching
                // methods goes along with the payment.
                var r = await RecordPayment(invId, method, n, tendered.Text, note.Text ?? "", check.Text ?? "");
                // On success this reads, for example, "Recorded " plus Money(25) and ". The
                // payment is on the bill."; on failure it shows the caught message in red.
                status.Text = r.ok ? PaymentSuccessVerb.Word(n) + ". The payment is on the bill." : r.error;
                status.Foreground = BrushOf(r.ok ? "#065F46" : "#7F1D1D");
            };
        }

        // Run once after the handlers are wired, to paint Cash as selected and set which boxes are
        // visible.
        PickMethod();

        return new Border
        {
            Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12),
            Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#4C1D95"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
            Child = stack
        };
    }

    /// <summary>
    /// Passes the link straight to OpenBrowser.
    /// </summary>
    private void OpenPayLink(string url)
    {
        OpenBrowser(url);
    }

    private async Task RenderWorkOrderDesk()
    {
        // The order its caller aimed at (_billWo, else _billAppt) opens on the right.
        JsonElement d = await Backend.Run("list_work_orders", _billWo > 0 ? new() { ["id"] = $"{_billWo}" }
            : _billAppt > 0 ? new() { ["appointment_id"] = $"{_billAppt}" } : new Dictionary<string, string>());

        // Only an object reply is painted. Otherwise the desk is left as it was, and the aim below
        // is still cleared.
        if (d.ValueKind == JsonValueKind.Object)
            PaintWorkOrder(d);
        // The aim is used up, as RenderWorkOrder does: the invoice desk loads an aimed visit
        // (OpenInvoiceDeskAsync), and this visit is not one.
        _billAppt = 0; _billWo = 0;
    }

    /// <summary>
    /// Rebuilds the whole desk, with the recent list on the left and the selected order on the
    /// right. It does nothing when _host is null.
    /// </summary>
    private void PaintWorkOrder(JsonElement data)
    {
        if (_host == null) return;

        // With no work_order object, selected is default(JsonElement), and the right side shows a
        // hint instead of the editor.
        JsonElement selected = data.TryGetProperty("work_order", out var w)
            && w.ValueKind == JsonValueKind.Object ? w
            : default;

        List<JsonElement> recent = JsonFields.List(data, "recent");

        // The left list is a fixed 280 pixels wide, and the editor takes the rest of the width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*"), Background = Brushes.White };
        var left = new StackPanel { Spacing = 4, Margin = new Thickness(8) };
        left.Children.Add(new TextBlock { Text = "Work orders", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        var close = new Button
        {
            Content = "×", Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold,
            FontSize = 16, Cursor = new Cursor(StandardCursorType.Hand)
        };
        close.Click += (_, _) => CloseWorkOrder();
        left.Children.Add(close);

        foreach (JsonElement wo in recent)
        {
            int woId = JsonFields.I(wo, "id");
            // Marks the row whose id matches the selected order's id.
            bool sel = selected.ValueKind == JsonValueKind.Object && JsonFields.I(selected, "id") == woId;
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = sel ? BrushOf("#E0F2FE") : Brushes.White,
                BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6),
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = JsonFields.S(wo, "number") + "  ·  " + JsonFields.S(wo, "name"), FontWeight = FontWeight.Bold, FontSize = 12 },
                        new TextBlock { Text = JsonFields.S(wo, "status") + "   " + JsonFields.S(wo, "service"), FontSize = 11, Foreground = BrushOf("#475569") }
                    }
                }
            };
            // woId is declared inside the loop, so each row's click captures its own id.
            row.Click += (_, _) => SelectWorkOrder(woId);
            left.Children.Add(row);
        }

        grid.Children.Add(new ScrollViewer { Content = left, Background = BrushOf("#F8FAFC") });

        Control right;
        if (selected.ValueKind != JsonValueKind.Object)
        {
            right = new TextBlock { Text = "Open a work order from an appointment.", FontSize = 16, Foreground = BrushOf("#64748B"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        else
        {
            right = WorkOrderEditor(selected, data);
        }
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // The new grid replaces everything in the host.
        _host.Children.Clear();
        _host.Children.Add(grid);
    }

    // Reopens the desk with that order on the right.
    private void SelectWorkOrder(int woId)
    {
        // The id is set before the render starts, so the reload asks for this order.
        _billWo = woId;
        _ = Guard(RenderWorkOrder);
    }

    // Amounts are typed as dollars, so a leading "$" and thousands commas are allowed.
    private static bool de(string? text, out double value) =>
        double.TryParse((text ?? "").Trim().TrimStart('$'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// With id "57", an empty note gives "Invoice #57", and note "x" gives "Invoice #57  ·  x".
    /// </summary>
    private static string AmountCaption(string invoiceId, string note) =>
        "Invoice #" + invoiceId + (note.Length > 0 ? "  ·  " + note : "");

    /// <summary>
    /// Sends the payment to invoice_pay with numbers as numbers, then repaints the invoice from the
    /// reply. Any exception, including one from the repaint, becomes (false, message).
    /// </summary>
    private async Task<(bool ok, string error)> RecordPayment(int invoiceId, string method, double amount, string? tendered, string note, string checkNumber)
    {
        // An unparseable tendered leaves given at 0, which is what is then sent.
        de(tendered, out double given);
        try
        {
            var res = await _api.Call("invoice_pay", new Dictionary<string, object?>
            {
                { "id", invoiceId },
                { "method", method },
                { "amount", amount },
                { "tendered", given },
                { "check_number", checkNumber },
                { "notes", note }
            });
            PaintInvoice(res, false);
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Gives the refund form words for an email failure.
    /// </summary>
    private static class EmailSlc
    {
        // The server passes mail errors on as they are; an empty one still needs words.
        internal static string Friendly(string error) => string.IsNullOrWhiteSpace(error) ? "no reason was given." : error.Trim();
    }

    /// <summary>
    /// Builds the success text the payment form shows after a payment is recorded.
    /// </summary>
    private static class PaymentSuccessVerb
    {
        internal static string Word(double amount) => "Recorded " + Money(amount);
    }
}

/// <summary>
/// The billing pages' server calls by name. A refund is invoice_adjust op refund and the work-order
/// list is workorder_open; other names keep their route on the app host. A refusal comes back as
/// {"ok": false, "error": ...}, which is what the pages read.
/// </summary>
internal static class Backend
{
    /// <summary>
    /// Copies the string fields into an object-valued dictionary, so adding "op" never changes the
    /// caller's dictionary. Only MvAuthException is turned into an ok false reply, and any other
    /// exception reaches the caller.
    /// </summary>
    public static async Task<JsonElement> Run(string name, Dictionary<string, string> fields)
    {
        // ToDictionary throws when two fields share a key, so each name may be passed once.
        var keys = fields.ToDictionary(f => f.Key, f => (object?)f.Value);
        try
        {
            switch (name)
            {
                // A refund takes its fields unchanged, plus op "refund".
                case "record_refund":
                    keys["op"] = "refund";
                    return await MvApi.Current.Call("invoice_adjust", keys);
                case "list_work_orders":
                    return await MvApi.Current.Call("workorder_open", keys);
                default:
                    return await MvApi.Current.PostApp(name, keys);
            }
        }
        catch (MvAuthException ex) { return JsonSerializer.SerializeToElement(new { ok = false, error = ex.Message }); }
    }
}

/// <summary>
/// A thin alias over Backend.Run, so its names follow the same routing and error shape.
/// </summary>
internal static class ApiClient
{
    public static Task<JsonElement> Call(string name, Dictionary<string, string> fields) => Backend.Run(name, fields);
}
