using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Globalization;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a 28×22 white chip for a payment-method key, with its tooltip. An empty color falls
    /// back to slate. That ink is used only by the letter mark for unknown, non-custom keys.
    /// </summary>
    private Control PayMark(string key, string color, string label)
    {
        string ink = color.Length > 0 ? color : "#334155";
        Control art;
        bool custom = false;
        switch (key)
        {
            case "mastercard":
            {
                // Two 12-wide circles share a 20-wide canvas.
                Canvas rings = new Canvas
                {
                    Width = 20d,
                    Height = 12d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Ellipse master = new Ellipse { Width = 12d, Height = 12d };
                master.Fill = BrushOf("#EB001B");
                Ellipse maestro = new Ellipse { Width = 12d, Height = 12d };
                maestro.Fill = BrushOf("#F79E1B");
                // Offsetting by 8 makes the circles overlap by 4. The second one is added later,
                // so it draws on top.
                Canvas.SetLeft(maestro, 8d);
                rings.Children.Add(master);
                rings.Children.Add(maestro);
                art = rings;
                break;
            }
            case "visa":
                art = MarkWord("VISA", "#1A1F71", true);
                break;
            case "amex":
                art = MarkWord("AMEX", "#2E77BC", true);
                break;
            case "discover":
            {
                Ellipse orb = new Ellipse
                {
                    Width = 12d,
                    Height = 12d
                };
                orb.Fill = BrushOf("#FF6000");
                orb.HorizontalAlignment = HorizontalAlignment.Center;
                orb.VerticalAlignment = VerticalAlignment.Center;
                art = orb;
                break;
            }
            case "cash":
            {
                Grid cash = new Grid
                {
                    Width = 16d,
                    Height = 10d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                cash.Children.Add(new Border
                {
                    Background = BrushOf("#059669"),
                    CornerRadius = new CornerRadius(2d)
                });
                Ellipse seal = new Ellipse
                {
                    Width = 5d,
                    Height = 5d
                };
                seal.Fill = BrushOf("#ECFDF5");
                seal.HorizontalAlignment = HorizontalAlignment.Center;
                seal.VerticalAlignment = VerticalAlignment.Center;
                cash.Children.Add(seal);
                art = cash;
                break;
            }
            case "check":
                art = MarkWord("✓", "#0F766E", false);
                break;
            case "paypal":
                art = MarkWord("P", "#003087", true);
                break;
            case "venmo":
                art = MarkWord("V", "#008CFF", true);
                break;
            case "cashapp":
                art = MarkWord("$", "#00D632", false);
                break;
            case "zelle":
                art = MarkWord("Z", "#6D1ED4", true);
                break;
            case "applepay":
            {
                Ellipse apple = new Ellipse
                {
                    Width = 12d,
                    Height = 12d
                };
                apple.Fill = BrushOf("#111111");
                apple.HorizontalAlignment = HorizontalAlignment.Center;
                apple.VerticalAlignment = VerticalAlignment.Center;
                art = apple;
                break;
            }
            case "googlepay":
                art = MarkWord("G", "#4285F4", false);
                break;
            case "fbpay":
                art = MarkWord("f", "#1877F2", true);
                break;
            case "ach":
            {
                StackPanel bars = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 1d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                bars.Children.Add(new Border
                {
                    Width = 3d,
                    Height = 10d,
                    Background = BrushOf("#334155"),
                    CornerRadius = new CornerRadius(1d)
                });
                bars.Children.Add(new Border
                {
                    Width = 3d,
                    Height = 10d,
                    Background = BrushOf("#334155"),
                    CornerRadius = new CornerRadius(1d)
                });
                bars.Children.Add(new Border
                {
                    Width = 3d,
                    Height = 10d,
                    Background = BrushOf("#334155"),
                    CornerRadius = new CornerRadius(1d)
                });
                art = bars;
                break;
            }
            case "credit":
            {
                Grid card = new Grid
                {
                    Width = 16d,
                    Height = 11d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                card.Children.Add(new Border
                {
                    Background = BrushOf("#7C3AED"),
                    CornerRadius = new CornerRadius(2d)
                });
                card.Children.Add(new Border
                {
                    Height = 3d,
                    Margin = new Thickness(0d, 3d, 0d, 0d),
                    VerticalAlignment = VerticalAlignment.Top,
                    Background = BrushOf("#FDE68A")
                });
                art = card;
                break;
            }
            case "stripe":
                art = MarkWord("S", "#635BFF", true);
                break;
            case "turno":
                art = MarkWord("T", "#00B4A6", true);
                break;
            default:
            {
                // Keys beginning with "custom" in any case get a star plus the full label. Other
                // unknown keys show the label's first letter uppercased, or a bullet when the
                // label is empty.
                custom = key.StartsWith("custom", StringComparison.OrdinalIgnoreCase);
                Control fallback;
                if (!custom)
                {
                    fallback = MarkWord(label.Length > 0 ? label.Substring(0, 1).ToUpperInvariant() : "•", ink, true);
                }
                else
                {
                    StackPanel row = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 3d,
                        Margin = new Thickness(4d, 0d),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    row.Children.Add(new TextBlock
                    {
                        Text = "★",
                        FontSize = 10d,
                        Foreground = BrushOf("#D97706"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    row.Children.Add(new TextBlock
                    {
                        Text = label,
                        FontSize = 9d,
                        FontWeight = FontWeight.Bold,
                        Foreground = BrushOf("#92400E"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                    fallback = row;
                }

                art = fallback;
                break;
            }
        }

        Border chip = new Border
        {
            Width = custom ? double.NaN : 28d,
            Height = 22d,
            Margin = new Thickness(0d, 0d, 5d, 0d),
            Background = Brushes.White,
            BorderBrush = BrushOf("#66FFFFFF"),
            BorderThickness = new Thickness(1d),
            CornerRadius = new CornerRadius(5d),
            Child = art
        };
        // When there is no label, the tooltip falls back to the raw key.
        string name = label.Length > 0 ? label : key;
        ToolTip.SetTip(chip, name);
        return chip;
    }

    private static TextBlock MarkWord(string text, string color, bool italic)
    {
        TextBlock word = new TextBlock { Text = text };
        // Text of up to 3 characters uses size 11. Longer words such as "VISA" drop to 7 so they
        // fit the 28-wide chip.
        word.FontSize = text.Length <= 3 ? 11d : 7d;
        word.FontWeight = FontWeight.Black;
        word.FontStyle = italic ? FontStyle.Italic : FontStyle.Normal;
        word.Foreground = BrushOf(color);
        word.HorizontalAlignment = HorizontalAlignment.Center;
        word.VerticalAlignment = VerticalAlignment.Center;
        return word;
    }

    private static string PrettyPhone(string? raw)
    {
        // Only digits are kept, and null becomes empty.
        string digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        // An 11-digit number with a leading 1 loses that 1. "1 555 123 4567" becomes "(555)
        // 123-4567".
        if (digits.Length == 11 && digits[0] == '1')
        {
            digits = digits.Substring(1);
        }

        if (digits.Length == 10)
        {
            return string.Concat(new string[] { "(", digits.Substring(0, 3), ") ", digits.Substring(3, 3), "-", digits.Substring(6) });
        }

        // Any other digit count is returned as typed, trimmed.
        return (raw ?? "").Trim();
    }

    private static string JobWhen(JsonElement row)
    {
        // The first non-empty of job_date, service_date and date is used.
        string when = JsonFields.S(row, "job_date");
        if (when.Length == 0)
        {
            when = JsonFields.S(row, "service_date");
        }

        if (when.Length == 0)
        {
            when = JsonFields.S(row, "date");
        }

        DateTime day;
        // Parsing uses the current culture. Text that does not parse is still shown after "Job  ".
        if (DateTime.TryParse(when, out day))
        {
            return "Job  " + day.ToString("ddd, MMM d, yyyy");
        }

        if (when.Length <= 0)
        {
            return "Job date not set";
        }

        return "Job  " + when;
    }

    /// <summary>
    /// The service names line items are suggested from (appt_meta's services). A failed load is
    /// swallowed, as the warm-up's were; the catalog stays empty and the next caller tries again.
    /// </summary>
    private async Task LoadServiceCatalog()
    {
        try
        {
            var meta = await _api.Call("appt_meta", null);
            _serviceCatalog.Clear();
            _serviceCatalog.AddRange(JsonFields.Strings(meta, "services"));
        }
        catch (Exception)
        {
        }
    }

    private void ClosePay()
    {
        // The epoch is bumped before the lookup, so a pending load is invalidated even when no
        // window exists.
        _payEpoch++;
        FloatWin? token;
        if (!_floatWins.TryGetValue("pay", out token))
        {
            return;
        }

        // The window is hidden rather than removed from _floatWins.
        token.Chrome.IsVisible = false;
        SyncFloatLayer();
    }

    private void CloseRefund()
    {
        // The epoch is bumped before the lookup, so a pending FillRefund will not paint after
        // close.
        _refundEpoch++;
        FloatWin? token;
        if (!_floatWins.TryGetValue("refund", out token))
        {
            return;
        }

        // The window is hidden rather than removed from _floatWins.
        token.Chrome.IsVisible = false;
        SyncFloatLayer();
    }

    /// <summary>
    /// The single "refund" float window is reused; its body is rebuilt on every open. FillRefund
    /// runs without being awaited, and the epoch check inside it guards late results.
    /// </summary>
    private void OpenRefundWizard(int invoiceId, string who)
    {
        string title = who.Length > 0 ? "Credit / Refund  ·  " + who : "Credit / Refund";
        FloatWin token = EnsureWin("refund", title, "#7F1D1D", "#FECACA", 560d, 740d);
        token.FullTitle = title;
        token.Pill = "Refund";
        if (token.TitleText != null)
        {
            token.TitleText.Text = title;
        }

        Reveal(token, null);
        CenterFloat(token);
        Grid pageRoot = new Grid();
        StackPanel page = new StackPanel { Margin = new Thickness(14d), Spacing = 8d };
        pageRoot.Children.Add(new ScrollViewer
        {
            Content = page,
            Background = Brushes.White
        });
        token.BodyHost.Child = pageRoot;
        // An id below 1 means there is no invoice yet, so a prompt is shown instead of loading a
        // summary.
        if (invoiceId < 1)
        {
            page.Children.Add(new TextBlock
            {
                Text = "Create or attach an invoice before issuing a refund.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 15d,
                FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#7F1D1D")
            });
            Button openInvoices = new Button
            {
                Content = "Open invoices",
                Background = BrushOf("#7F1D1D"),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                BorderThickness = new Thickness(0d),
                CornerRadius = new CornerRadius(10d),
                Padding = new Thickness(12d, 8d)
            };
            openInvoices.HorizontalAlignment = HorizontalAlignment.Left;
            openInvoices.Click += new EventHandler<Avalonia.Interactivity.RoutedEventArgs>(async delegate(object? _, Avalonia.Interactivity.RoutedEventArgs _)
            {
                await OpenScreen("invoices");
            });
            page.Children.Add(openInvoices);
        }
        else
        {
            // The desktop_api summary (invoice_adjust op=summary, MainWindow.Notifications.cs) feeds
            // PaintRefund below.
            FillRefund(page, invoiceId, pageRoot);
        }
    }

    /// <summary>
    /// The epoch is captured before the await. If the refund window is closed or reopened
    /// meanwhile, the epoch changes and the stale summary is not painted over the newer page. A
    /// host that is no longer attached is also skipped.
    /// </summary>
    private async Task FillRefund(int invoiceId, StackPanel page, Grid host)
    {
        int epoch = _refundEpoch;
        JsonElement sum = new JsonElement();
        try
        {
            ledger_summary summary = await VistaApp.Services.GetLedgerSummary(invoiceId);
            // Clone gives an element that does not depend on the parsed document. A null raw
            // parses as an empty object, so every field reads as its default.
            sum = JsonDocument.Parse(summary.raw ?? "{}").RootElement.Clone();
        }
        catch (Exception error)
        {
            page.Children.Clear();
            page.Children.Add(new TextBlock
            {
                Text = "Could not load refund options: " + error.Message,
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }

        if (epoch != _refundEpoch || host.GetVisualRoot() == null)
        {
            return;
        }

        PaintRefund(sum, invoiceId, page, host, epoch);
    }

    // Typed text as it is sent: trimmed, never null.
    private static string Plain(string? text) => (text ?? "").Trim();

    private static class Funds
    {
        internal static string Plain(string? text) => MainWindow.Plain(text);
    }

    // A floating window of its own for a follow-up step, centred over the app.
    private FloatWin Float(string title, string header, string accent)
    {
        var win = EnsureWin(title, title, header, accent, 520d, 600d);
        Reveal(win, null);
        CenterFloat(win);
        return win;
    }

    private void PaintRefund(JsonElement sum, int invoiceId, StackPanel page, Grid host, int epoch)
    {
        page.Children.Clear();
        double paid = JsonFields.D(sum, "amount_paid");
        double max = JsonFields.D(sum, "card_refundable");
        JsonElement childEl;
        // When "stripe" is missing or not an object, this is a default element, and brand and
        // last4 stay empty.
        JsonElement stripe = sum.TryGetProperty("stripe", out childEl) && childEl.ValueKind == JsonValueKind.Object ? childEl : new JsonElement();
        string brand = stripe.ValueKind == JsonValueKind.Object ? JsonFields.S(stripe, "brand") : "";
        string last4 = stripe.ValueKind == JsonValueKind.Object ? JsonFields.S(stripe, "last4") : "";
        // 0.009 is the tolerance used throughout, so sub-cent amounts count as zero. The card
        // button appears when the server flags a card, any card-refundable amount exists, or
        // Stripe brand or last4 is present.
        bool looksCard = JsonFields.B(sum, "looks_card") || max > 0.009 || brand.Length > 0 || last4.Length > 0;
        string clientEmail = JsonFields.S(sum, "client_email");
        string number = JsonFields.S(sum, "invoice_number");
        TextBlock status = new TextBlock
        {
            FontSize = 12d,
            Foreground = BrushOf("#334155"),
            TextWrapping = TextWrapping.Wrap
        };
        StackPanel head = new StackPanel
        {
            Spacing = 2d,
            Children = { new TextBlock
            {
                Text = "INVOICE " + (number.Length > 0 ? number : invoiceId.ToString()),
                FontSize = 10d,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#64748B")
            }, new TextBlock
            {
                Text = JsonFields.S(sum, "client_name"),
                FontSize = 16d,
                FontWeight = FontWeight.Black,
                Foreground = BrushOf("#111827")
            } }
        };
        string line = "Paid " + Money(paid) + "   ·   Total " + Money(JsonFields.D(sum, "total"));
        if (JsonFields.D(sum, "credit_on_account") > 0.009)
        {
            line = line + "   ·   On account " + Money(JsonFields.D(sum, "credit_on_account"));
        }

        if (JsonFields.D(sum, "already_refunded") > 0.009)
        {
            line = line + "   ·   Already refunded " + Money(JsonFields.D(sum, "already_refunded"));
        }

        if (max > 0.009)
        {
            line = line + "   ·   Card refundable " + Money(max);
        }

        head.Children.Add(new TextBlock
        {
            Text = line,
            FontSize = 12d,
            Foreground = BrushOf("#475569"),
            TextWrapping = TextWrapping.Wrap
        });
        page.Children.Add(head);
        // The field is prefilled with the paid amount, or the card-refundable amount when nothing
        // is paid, using invariant two decimals: 125.5 becomes "125.50".
        TextBox amount = new TextBox
        {
            Text = (paid > 0.009 ? paid : max).ToString("0.00", CultureInfo.InvariantCulture),
            Watermark = "Amount"
        };
        TextBox note = new TextBox
        {
            Watermark = "Note",
            AcceptsReturn = true,
            MinHeight = 56d,
            TextWrapping = TextWrapping.Wrap
        };
        ComboBox kind = new ComboBox();
        kind.MinHeight = 34d;
        kind.Items.Add(new ComboBoxItem
        {
            Content = "Account credit",
            Tag = "credit"
        });
        kind.Items.Add(new ComboBoxItem
        {
            Content = "Refund by check",
            Tag = "check_refund"
        });
        kind.Items.Add(new ComboBoxItem
        {
            Content = "Other refund",
            Tag = "other_refund"
        });
        // The index is set before the handler is attached, so no handler fires for it. The check
        // and other boxes start hidden to match "Account credit".
        kind.SelectedIndex = 0;
        TextBox checkNo = new TextBox
        {
            Watermark = "Check number",
            IsVisible = false
        };
        TextBox other = new TextBox
        {
            Watermark = "Venmo, Cash App, cash…",
            IsVisible = false
        };
        kind.SelectionChanged += new EventHandler<SelectionChangedEventArgs>(delegate(object? _, SelectionChangedEventArgs _)
        {
            // Every item carries a string Tag set above, so the casts hold.
            string mode = (string)((Control)kind.SelectedItem!).Tag!;
            checkNo.IsVisible = mode == "check_refund";
            other.IsVisible = mode == "other_refund";
        });
        page.Children.Add(new TextBlock
        {
            Text = "AMOUNT",
            FontSize = 10d,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#64748B")
        });
        page.Children.Add(amount);
        page.Children.Add(new TextBlock
        {
            Text = "HOW",
            FontSize = 10d,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#64748B")
        });
        page.Children.Add(kind);
        page.Children.Add(checkNo);
        page.Children.Add(other);
        page.Children.Add(note);
        // Full-width action buttons, as the refund result page draws them (AsyncOps, MainWindow.BookingsDeskDetail.cs).
        Func<string, string, Func<Task>, Button> wide = (text, color, act) => new AsyncOps { Window = this }.CreateActionButton(text, color, act);
        page.Children.Add(wide("Apply", "#7F1D1D", async delegate
        {
            double value;
            // Validation runs in order: parse, positive, paid cap, then mode-specific fields. Each
            // failure shows a message and sends nothing.
            if (!double.TryParse(Funds.Plain(amount.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                status.Text = "Refund amount is missing.";
                return;
            }

            if (value <= 0.0)
            {
                status.Text = "Refund amount must be positive.";
                return;
            }

            // The cap applies only when something was paid. With paid 100, anything up to 100.009
            // is accepted.
            if (paid > 0.009 && value > paid + 0.009)
            {
                status.Text = "Refund cannot exceed paid amount (" + Money(paid) + ").";
                return;
            }

            string mode = (string)((Control)kind.SelectedItem!).Tag!;
            // Check and other refunds get a fixed summary line. An account credit leaves this
            // empty, so the note becomes the summary.
            string founds = mode == "check_refund" ? "Refunded by check " + Funds.Plain(checkNo.Text) + "   no POS funds required." : (mode == "other_refund" ? "Refunded by " + Funds.Plain(other.Text) + ".   no POS funds required." : "");
            if (mode == "check_refund" && Funds.Plain(checkNo.Text).Length == 0)
            {
                status.Text = "Add the check number for a check refund.";
                return;
            }

            if (mode == "other_refund" && Funds.Plain(other.Text).Length == 0)
            {
                status.Text = "Add how the client was refunded.";
                return;
            }

            string summary = founds.Length > 0 ? founds : Funds.Plain(note.Text);
            status.Text = "Applying refund…";
            try
            {
                LedgerRefundResult result = await VistaApp.Services.ApplyLedgerRefund(new
                {
                    invoice_id = invoiceId,
                    amount = value,
                    mode = mode,
                    note = Funds.Plain(note.Text),
                    summary = summary,
                    // Under the names the refund card sends them (MainWindow.DeskModalForms.cs), and only
                    // for the type that uses each, so text left in the hidden box is not sent.
                    check_no = mode == "check_refund" ? Funds.Plain(checkNo.Text) : "",
                    other_details = mode == "other_refund" ? Funds.Plain(other.Text) : ""
                });
                // On success the window is closed, which bumps the epoch. The ledger is refreshed
                // before the server message is shown.
                CloseRefund();
                _ = RefreshCurrent();
                string message = JsonFields.S(result.raw, "message");
                status.Text = message.Length > 0 ? message : "Refund applied.";
                // The notice preview is offered only for an account credit, and only when the
                // server asks for it.
                if (mode == "credit" && JsonFields.B(result.raw, "show_email_preview"))
                {
                    FloatWin previewWin = Float("Credit Notice", "#0F766E", "#CCFBF1");
                    StackPanel previewPage = new StackPanel();
                    previewPage.Margin = new Thickness(14d);
                    previewPage.Spacing = 8d;
                    TextBox subject = new TextBox
                    {
                        Text = JsonFields.S(result.raw, "notice_subject"),
                        Watermark = "Subject"
                    };
                    TextBox body = new TextBox
                    {
                        Text = JsonFields.S(result.raw, "notice_body"),
                        AcceptsReturn = true,
                        TextWrapping = TextWrapping.Wrap,
                        MinHeight = 170d
                    };
                    previewPage.Children.Add(new TextBlock
                    {
                        Text = "Send credit notice?",
                        FontSize = 17d,
                        FontWeight = FontWeight.Black
                    });
                    previewPage.Children.Add(subject);
                    previewPage.Children.Add(body);
                    previewPage.Children.Add(wide("Send notice", "#0F766E", async delegate
                    {
                        // When the result has no positive invoice id, nothing is sent, but the
                        // preview still closes.
                        await (result.invoice_id > 0 ? VistaApp.Services.SendCreditNotice(result.invoice_id, subject.Text, body.Text) : Task.CompletedTask);
                        previewWin.Exit();
                    }));
                    previewWin.BodyHost.Child = new ScrollViewer
                    {
                        Content = previewPage,
                        Background = Brushes.White
                    };
                }
            }
            catch (Exception error)
            {
                // Any failure from the call or the notice setup lands here. The refund window
                // stays open only if the failure happened before CloseRefund.
                status.Text = Plain(error.Message);
            }
        }));
        // The label adds the uppercased brand and, when known, "••" plus last4.
        if (looksCard)
        {
            string issueLabel = "CC Refund";
            if (brand.Length > 0 || last4.Length > 0)
            {
                issueLabel = issueLabel + "  ·  " + brand.ToUpperInvariant() + (last4.Length > 0 ? " ••" + last4 : "");
            }

            // The card path parses and checks the amount the same way but caps it by
            // card_refundable instead of paid.
            page.Children.Add(wide(issueLabel, "#111827", delegate
            {
                double value;
                if (!double.TryParse(Funds.Plain(amount.Text), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                {
                    status.Text = "Refund amount is missing.";
                    return Task.CompletedTask;
                }

                if (value <= 0.0)
                {
                    status.Text = "Refund amount must be positive.";
                    return Task.CompletedTask;
                }

                // The cap applies only when a card-refundable amount is known. With max 40, up to
                // 40.009 passes.
                if (max > 0.009 && value > max + 0.009)
                {
                    status.Text = Money(max) + " max left to put back on the card.";
                    return Task.CompletedTask;
                }

                status.Text = "Issuing the cash refund to the card on file…";
                // The refund's task is returned so the button awaits it; its page then offers the receipt.
                return new RefundContext { Owner = this, invoiceId = invoiceId, amount = amount, note = note, status = status, page = page, epoch = epoch, clientEmail = clientEmail, cap = max, sum = sum }.RefundAsync();
            }));
        }

        string stripeError = JsonFields.S(sum, "stripe_error");
        // Stripe errors are shown only when the invoice looks card-paid.
        if (stripeError.Length > 0 & looksCard)
        {
            status.Text = stripeError;
        }

        // The status line is added last, so it sits below every button.
        page.Children.Add(status);
    }
}

/// <summary>
/// The refund and notice calls of the ledger pages. The refund's mode is its invoice_adjust op (credit,
/// check_refund, other_refund, ...); the summary is invoice_adjust op summary and the credit notice
/// invoice_notify op email. The annoy mode has no action and keeps its route on the app host.
/// </summary>
internal static partial class VistaApp
{
    internal static class Services
    {
        static MvApi M => MvApi.Current;

        public static async Task<string> GetAnnoyMode() => JsonFields.S(await M.PostApp("annoy_mode", new()), "mode");

        public static async Task<ledger_summary> GetLedgerSummary(int invoiceId)
            => new((await M.Call("invoice_adjust", new() { ["op"] = "summary", ["id"] = invoiceId })).GetRawText());

        public static async Task<LedgerRefundResult> ApplyLedgerRefund(object request)
        {
            var keys = MvApi.Keys(request);
            keys["op"] = keys.GetValueOrDefault("mode");
            keys["id"] = keys.GetValueOrDefault("invoice_id");
            var r = await M.Call("invoice_adjust", keys);
            return new(r, r.TryGetProperty("invoice_id", out _) ? JsonFields.I(r, "invoice_id") : int.Parse($"{keys["id"]}"));
        }

        public static Task SendCreditNotice(int invoiceId, string? subject, string? body)
            => M.Call("invoice_notify", new() { ["op"] = "email", ["id"] = invoiceId, ["subject"] = subject ?? "", ["body"] = body ?? "" });
    }
}

/// <summary>The ledger summary as the server sent it (raw JSON text).</summary>
internal sealed record ledger_summary(string raw);

/// <summary>An applied refund: the server's reply and the invoice it was for.</summary>
internal sealed record LedgerRefundResult(JsonElement raw, int invoice_id);
