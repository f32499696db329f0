/*
 * Runs the invoice editor's actions. Each handler reads the invoice id and state flags (paid,
 * canPay, rows, inv). Most then call the server's "invoice_pay" or "invoice_notify" operation
 * through Owner._api, repaint the invoice from the returned data and show a toast. Some handlers
 * run inside Owner.Guard. The delegates passed to Guard and the archive button are cached with
 * ??=, so repeated calls reuse one instance. Removing a payment asks first. Archiving runs either
 * from a confirmation card or directly; the direct variant closes the popup before repainting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class InvoiceCommands
    {
        private async Task PaymentPromptAsync()
        {
            ShowNotifyDialog();
            await Task.CompletedTask;
        }

        private async Task ActionAsync()
        {
            // ??= builds the delegate to ExecuteAsync on first use and keeps it in RetryAction, so
            // later calls hand Owner.Guard the same instance.
            await Owner.Guard(RetryAction ??= new Func<Task>(ExecuteAsync));
        }

        /// <summary>Asks before removing the payment, then marks the invoice unpaid.</summary>
        private async Task GuardedActionAsync()
        {
            var choice = await Owner.AskChoice("Remove payment?",
                "Are you sure you want to remove the payment on this invoice?\n\nThe record stays on file and no longer counts toward the balance.",
                new[] { ("yes", "Yes, remove payment", "#DC2626"), ("no", "Cancel", "#64748B") });
            // Any answer other than "yes", including a dismissed dialog, leaves the payment as it
            // is.
            if (choice != "yes") return;
            var inv = await Owner._api.Call("invoice_pay", new Dictionary<string, object?> { ["id"] = id, ["do"] = "unpaid" });
            Owner.PaintInvoice(inv, false);
            Owner.Toast("Payment removed.");
        }

        private async Task OpenPaymentAsync()
        {
            // When canPay is false the wizard is not opened; a toast explains why instead.
            if (!canPay)
            {
                Owner.Toast("No balance remaining.");
                return;
            }
            Owner.OpenPayWizard(inv);
            await Task.CompletedTask;
        }

        private async Task FocusFirstRowAsync()
        {
            // A paid invoice is read-only, so focus is never moved into its rows.
            if (paid)
            {
                Owner.Toast("This invoice is paid and cannot be edited.");
                return;
            }
            // The count check keeps rows[0] from throwing when there are no line rows; Item1 is
            // cast to InputElement so it can take focus.
            if (rows.Count > 0)
                ((InputElement)rows[0].Item1).Focus();
            await Task.CompletedTask;
        }

        private async Task ArchiveInvoiceAsync()
        {
            var inv = await Owner._api.Call("invoice_pay", new Dictionary<string, object?> { ["id"] = id, ["do"] = "archive" });
            Owner.PaintInvoice(inv, false);
            Owner.Toast("Invoice archived.");
        }

        private async Task ConfirmArchiveAsync()
        {
            var yes = new Button();
            yes.Classes.Add("solid");
            yes.Content = "Yes, archive";
            // Each call builds a new button, but the cached ClickHandler means they all share one
            // OnArchiveConfirmed handler instance.
            yes.Click += ClickHandler ??= new EventHandler<RoutedEventArgs>(OnArchiveConfirmed);
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(new TextBlock { Text = "It will be archived and hidden from active lists. You can still find it on the customer's Invoices tab.", TextWrapping = TextWrapping.Wrap });
            body.Children.Add(yes);
            Owner.ShowCard("Delete this invoice?", body, 420, false);
            await Task.CompletedTask;
        }

        private async Task OpenEmailDialogAsync()
        {
            ShowNotifyDialog();
            await Task.CompletedTask;
        }

        /// <summary>Saves the invoice unless it is paid, showing the progress in the save hint.</summary>
        private async Task SaveUnlessPaidAsync()
        {
            // Stopping saver comes before the paid check, so it ends up stopped even when a paid
            // invoice returns early.
            saver.Stop();
            if (paid) return;
            try
            {
                ApplySaveHint("Saving…", "#92400E", "#FEF3C7");
                await RefreshAsync(false);
                ApplySaveHint("Saved", "#047857", "#D1FAE5");
            }
            catch (Exception ex)
            {
                // A failure is shown in the hint with the exception's message and not rethrown, so
                // callers of this method never see the error.
                ApplySaveHint(ex.Message, "#B91C1C", "#FEF2F2");
            }
        }

        private async Task GuardedRefreshAsync()
        {
            await Owner.Guard(SaveAction ??= new Func<Task>(LoadPaymentsAsync));
        }

        private async Task ArchiveAndClosePopAsync()
        {
            var inv = await Owner._api.Call("invoice_pay", new Dictionary<string, object?> { ["id"] = id, ["do"] = "archive" });
            // Unlike ArchiveInvoiceAsync, this variant closes the open popup before repainting and
            // toasting.
            Owner.ClosePop();
            Owner.PaintInvoice(inv, false);
            Owner.Toast("Invoice archived.");
        }

        private async Task ExecuteAsync()
        {
            var inv = await Owner._api.Call("invoice_pay", new Dictionary<string, object?> { ["id"] = id, ["do"] = "unpaid" });
            Owner.PaintInvoice(inv, false);
        }

        /// <summary>Fetches the invoice PDF from the server and either opens it or sends it to print.</summary>
        private async Task ExportPdfAsync(bool print)
        {
            var res = await Owner._api.Call("invoice_notify", new Dictionary<string, object?> { ["op"] = "pdf", ["id"] = id });
            var pdf = JsonFields.S(res, "pdf_base64");
            var fileName = JsonFields.S(res, "filename");
            // An empty pdf_base64 field leaves nothing to open or print, so this throws before any
            // file is written.
            if (pdf.Length == 0)
                throw new InvalidOperationException("No invoice file came back.");
            if (fileName.Length == 0) fileName = "invoice.pdf";
            // Keeps only letters, digits, '-', '.' and '_', so path separators never reach the
            // temp path; for example "INV 12/3.pdf" becomes "INV123.pdf".
            var safeName = string.Concat(fileName.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'));
            // If every character was stripped, as with a name like "//", the default name is used.
            if (safeName.Length == 0) safeName = "invoice.pdf";
            if (!print)
            {
                // Opening passes the server's name unfiltered; only the print path uses safeName.
                await Owner.OpenServerPdf(pdf, fileName);
                return;
            }
            // Printing writes the decoded bytes to "print-<name>" in the temp folder, replacing
            // any earlier file with that name.
            var tempPdfPath = Path.Combine(Path.GetTempPath(), "print-" + safeName);
            await File.WriteAllBytesAsync(tempPdfPath, Convert.FromBase64String(pdf));
            ShowPrintDialog(tempPdfPath);
        }
    }
}
