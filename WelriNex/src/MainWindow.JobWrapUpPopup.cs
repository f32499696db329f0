/*
 * Three MainWindow tasks live here: jumping to a day in the appointments list, running a backup
 * whose progress is polled into its own overlay window, and building the job wrap-up billing
 * modal. The backup keeps polling status until the run reaches an end state or a newer backup
 * supersedes it. The wrap-up reads the quoted price and may load the job's linked invoice to learn
 * its number, balance and paid state. From that it shows either a three-card billing wizard or
 * three invoice-option cards. The modal goes on the overlay if there is one, otherwise into a
 * sheet.
 */
using System.Globalization;
using System.Text.Json;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    // Opens the appointments list on a day and flashes it; long lists start one day earlier.
    private async Task GoToCalDayFlash(string ymd, int count)
    {
        // Any open popup is closed first so it does not stay over the list being opened.
        ClosePop();
        _flashYmd = ymd; _dashDate = ymd;
        // Example: count 9 with ymd "2024-03-10" gives "span" mode with the list starting on
        // 2024-03-09; count 8 or less gives "week" mode starting on ymd itself.
        if (count > 8)
        {
            _calMode = "span";
            // If ymd does not parse, the list starts on the raw ymd string instead of the day
            // before.
            _listDate = DateTime.TryParse(ymd, out var d) ? d.AddDays(-1).ToString("yyyy-MM-dd") : ymd;
        }
        else { _calMode = "week"; _listDate = ymd; }
        await OpenScreen("appointments", null, _listDate);
    }

    // ===== Backup: opens as an overlay so the screen behind stays put. =====
    private async Task StartBackupAsync(string mode)
    {
        ClosePop();
        // Each call takes a fresh token, so a polling loop from an earlier call sees a mismatch
        // and exits, and only the newest backup keeps updating the window.
        int my = ++_bakToken;
        // The backup window opens FIRST, over sign-in/app. Progress lands there, not on the login panel.
        var bw = EnsureBakWindow(mode == "quick" ? "QUICK BACKUP" : "FULL BACKUP");
        // State left in the shared backup window by a previous run is cleared before it is shown
        // again.
        _bakSeen = 0;
        _bakLog?.Children.Clear();
        _bakDone?.Children.Clear();
        if (_bakCur != null) _bakCur.Text = mode == "quick" ? "Starting quick backup (app + databases)…" : "Starting full backup…";
        SetBakBar(1);
        Pop(bw);
        JsonElement immediate;
        // If the start call throws, the error is shown in the backup window and no polling begins.
        try { immediate = await _api.Call("backup_run", new Dictionary<string, object?> { ["mode"] = mode }); }
        catch (Exception ex)
        {
            if (_bakCur != null) _bakCur.Text = "Could not start backup. " + ex.Message;
            return;
        }
        PaintBackup(immediate);
        while (my == _bakToken)
        {
            await Task.Delay(700);
            // The token is checked again after the wait because another backup may have started
            // during the delay.
            if (my != _bakToken) break;
            JsonElement st;
            // A failed status call is ignored, and the loop tries again after the next 700 ms
            // delay.
            try { st = await _api.Call("backup_status", null); } catch { continue; }
            PaintBackup(st);
            var state = JsonFields.S(st, "state");
            // Polling ends only on one of these three states or when the token changes.
            if (state == "done" || state == "error" || state == "stopped") break;
        }
    }

    // Job wrap-up: billing choices for an appointment
    private async Task StartJobWrapAsync(int apptId, Action<string> after, string name, string priceText, JsonElement job, string statusNow)
    {
        var popup = new BillingPopup();
        popup.owner = this;
        popup.apptId = apptId;
        popup.after = after;
        // An unsaved appointment (id below 1) gets a toast, and nothing is shown.
        if (popup.apptId < 1) { Toast("Save the appointment first."); return; }
        popup.who = name.Trim().Length > 0 ? name.Trim() : "Customer";
        // The price text is parsed with the invariant culture; if parsing fails, quoted is 0 and
        // the job's own "price" field is used instead.
        double.TryParse(priceText, NumberStyles.Number, CultureInfo.InvariantCulture, out double quoted);
        if (quoted <= 0) quoted = JsonFields.D(job, "price");
        popup.invId = JsonFields.I(job, "invoice_id");
        // A balance of -1 means unknown, which the banner below checks for.
        string invNum = ""; double invBalance = -1; popup.invPaid = false;
        if (popup.invId > 0)
        {
            try
            {
                // If this call throws, the number stays empty and the balance stays -1. The
                // invoice id taken from the job still counts, so the popup still treats the job as
                // having an invoice.
                var ir = await _api.Call("invoice_open", new Dictionary<string, object?> { ["id"] = popup.invId });
                if (ir.TryGetProperty("invoice", out var iv) && iv.ValueKind == JsonValueKind.Object)
                {
                    // The id from the loaded invoice replaces the job's link.
                    popup.invId = JsonFields.I(iv, "id");
                    invNum = JsonFields.S(iv, "number");
                    var status = JsonFields.S(iv, "status");
                    var total = JsonFields.D(iv, "total");
                    invBalance = JsonFields.D(iv, "due");
                    // A negative "due" falls back to total minus amount paid, floored at 0; for
                    // example, total 120 and paid 50 gives 70.
                    if (invBalance < 0) invBalance = Math.Max(0, total - JsonFields.D(iv, "amount_paid"));
                    // Paid means the status is "Paid" in any case, or a nonzero total with a
                    // balance within 0.009. For example, total 80 with balance 0.005 counts as
                    // paid.
                    popup.invPaid = status.Equals("Paid", StringComparison.OrdinalIgnoreCase) || (total > 0.009 && invBalance <= 0.009);
                }
            }
            catch { /* link only; user can still pick */ }
        }
        bool hasInvoice = popup.invId > 0;
        popup.completed = statusNow.Equals("Completed", StringComparison.OrdinalIgnoreCase);
        // The wizard is skipped only when an invoice exists and it is paid or the appointment is
        // already Completed. An unpaid invoice on an open appointment still goes through the
        // wizard.
        bool skipWizard = hasInvoice && (popup.invPaid || popup.completed);
        // The preselected choice matches the key of the first card added for that path.
        popup.pick = skipWizard ? "modify" : "invoice";
        string titleTxt = skipWizard ? "Invoice options" : "Complete & Bill";
        var priceTxt = "Quoted " + (quoted > 0 ? Money(quoted) : "Not set");
        if (hasInvoice)
        {
            var invLabel = invNum.Length > 0 ? invNum : "#" + popup.invId;
            // Both the number and the id fallback end up shown with a single leading '#'.
            if (!invLabel.StartsWith('#')) invLabel = "#" + invLabel;
            priceTxt += popup.invPaid ? $"  ·  Inv {invLabel} paid" : $"  ·  Inv {invLabel} unpaid  ·  continue payment";
        }
        else priceTxt += "  ·  no invoice yet";
        popup.shade = null;
        popup.choices = new StackPanel { Spacing = 8 };

        var wrap = new StackPanel { Spacing = 10, MaxWidth = 460 };
        wrap.Children.Add(new TextBlock { Text = titleTxt, FontSize = 28, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 2) });
        // The amber notice appears only on the wizard path with an unpaid invoice. An unpaid
        // invoice on a completed job skips the wizard and gets neither banner.
        if (!skipWizard && hasInvoice && !popup.invPaid)
        {
            // If the balance is unknown (-1), the notice leaves out the balance text.
            var bal = invBalance >= 0 ? Money(invBalance) : "";
            var num = invNum.Length > 0 ? invNum : popup.invId.ToString();
            wrap.Children.Add(new Border { Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#F59E0B"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = new TextBlock { Text = $"Unpaid invoice already on file #{num.TrimStart('#')}{(bal.Length > 0 ? "  ·  balance " + bal : "")}\nWe will open that invoice and continue with payment — no second invoice will be created.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#78350F"), FontSize = 13 } });
        }
        else if (hasInvoice && popup.invPaid)
        {
            wrap.Children.Add(new Border { Background = BrushOf("#ECFDF5"), BorderBrush = BrushOf("#6EE7B7"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = new TextBlock { Text = $"Invoice #{(invNum.Length > 0 ? invNum.TrimStart('#') : popup.invId.ToString())} is already paid. You can still open it to review or email a receipt.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#065F46"), FontSize = 13 } });
        }
        wrap.Children.Add(new TextBlock { Text = $"Finish the job for {popup.who}.", FontSize = 15, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
        var summary = new StackPanel { Spacing = 4 };
        summary.Children.Add(new TextBlock { Text = priceTxt, FontSize = 13, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        // The hint about editing items applies only to the wizard's invoice flow.
        if (!skipWizard)
            summary.Children.Add(new TextBlock { Text = "You can still add items / change prices on the invoice before finalizing.", FontSize = 12, Foreground = BrushOf("#2563EB"), TextWrapping = TextWrapping.Wrap });
        wrap.Children.Add(new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = summary });
        wrap.Children.Add(new TextBlock { Text = "Choose what happens next:", FontSize = 14, Foreground = BrushOf("#111827") });

        // The card keys passed here are the values that pick can take.
        if (skipWizard)
        {
            popup.AddChoiceCard("modify", "✎", "#EDE9FE", "Edit invoice", "Open the existing invoice to change lines, notes, or dates. Payment wizard is skipped.");
            popup.AddChoiceCard("email_text", "✉", "#E0F2FE", "Email / text invoice", "Send this invoice to the customer by email, or open a text with the invoice summary.");
            popup.AddChoiceCard("credit_refund", "↩", "#FFE4E6", "Issue account credit or refund", "Put money on the customer’s account and/or refund a card charge on this invoice.");
        }
        else
        {
            popup.AddChoiceCard("invoice", "▤", "#FEF3C7", "Invoice", hasInvoice ? "Open the existing invoice to edit lines, take payment, or email." : "Create the invoice for this job and continue to billing.");
            popup.AddChoiceCard("done_only", "✓", "#D1FAE5", "Complete", "Mark the appointment completed. No invoice is created yet.");
            popup.AddChoiceCard("no_bill", "⊘", "#F1F5F9", "Do not bill yet", "Leave this job unbilled. Status stays as-is and no invoice is created.");
        }
        wrap.Children.Add(popup.choices);
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        var btnCont = new Button { Content = "Continue", Background = BrushOf("#059669"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 15, Padding = new Thickness(22, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        var btnCancel = new Button { Content = "Cancel", Background = BrushOf("#4B5563"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 15, Padding = new Thickness(22, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        // Cancel and Continue are handled by the popup object, which holds the chosen card and the
        // appointment context.
        btnCancel.Click += popup.OnCloseClicked;
        btnCont.Click += popup.OnConfirmClicked;
        btnRow.Children.Add(btnCont);
        btnRow.Children.Add(btnCancel);
        wrap.Children.Add(btnRow);
        const double modalW = 480;
        // Short modal: center it instead of bottom sheet (keeps buttons on-screen)
        var innerCenter = new Border
        {
            Width = modalW,
            MaxHeight = Math.Max(420, Bounds.Height - 48),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 16, 22, 18),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 24 60 0 #55000000"),
            Child = new ScrollViewer { Content = wrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled }
        };
        // Presses inside the card are marked handled, so they never reach the shade's backdrop
        // handler.
        innerCenter.PointerPressed += (_, e) => e.Handled = true;
        popup.shade = new Border { Background = new SolidColorBrush(Color.Parse("#66000000")), Child = innerCenter };
        popup.shade.PointerPressed += popup.OnBackdropPressed;
        // With an overlay present, the shaded modal is added on top of it and the method ends
        // here.
        if (_overlay != null)
        {
            _overlay.IsHitTestVisible = true;
            _overlay.IsVisible = true;
            _overlay.Children.Add(popup.shade);
            return;
        }
        // The card is detached from the shade before it goes into the sheet, because an Avalonia
        // control can have only one parent.
        popup.shade.Child = null;
        ShowSheet(innerCenter, 520, false);
    }
}
