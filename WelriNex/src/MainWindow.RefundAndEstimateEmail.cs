/*
 * Builds the screen that follows a refund and the actions for a selected estimate. RefundContext
 * holds the invoice id, the amount and note boxes, and the page to draw on. RefundAsync posts the
 * refund, then replaces the page with a result line, an optional receipt-email box and a Finished
 * button. Each button is made by MakeButton, which routes its click to an async action. An epoch
 * shared on the window lets a refund response be ignored once the dialog has moved on.
 * EstimateEmailer looks up the selected desk row and either opens a prefilled email or shows a
 * summary card.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class RefundContext
        {
            public TextBlock status;
            public MainWindow Owner;
            public int invoiceId;
            public TextBox amount;
            public TextBox note;
            /// <summary>
            /// Compared with the window's _refundEpoch after the refund call. On a mismatch the
            /// result is not drawn.
            /// </summary>
            public int epoch;
            public StackPanel page;
            public string clientEmail;
            public double cap;
            public JsonElement sum;
            /// <summary>
            /// If this is still null when RefundAsync draws its buttons, it is set to
            /// CloseRefundAsync and stays set.
            /// </summary>
            public Func<Task> FinishedAction;

            /// <summary>
            /// Makes a full-width button with white bold text on the given color.
            /// ActionClickContext holds this context and the action, and runs the action on click.
            /// </summary>
            internal Button MakeButton(string text, string bg, Func<Task> go)
            {
                var click = new ActionClickContext();
                click.Refund = this;
                click.Action = go;
                var b = new Button
                {
                    Content = text, Background = BrushOf(bg), Foreground = Brushes.White,
                    FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                b.Click += click.OnActionClick;
                return b;
            }

            internal async Task RefundAsync()
            {
                var receipt = new ReceiptContext();
                receipt.Refund = this;
                // Amount and note are sent as trimmed text, not parsed numbers. A null box sends
                // an empty string.
                var res = await Owner._api.Call("invoice_adjust", new Dictionary<string, object?>
                {
                    ["op"] = "refund", ["id"] = invoiceId, ["amount"] = amount.Text?.Trim() ?? "",
                    ["note"] = note.Text?.Trim() ?? ""
                });
                receipt.res = res;
                // This check runs after the await, so a refund finished for a dialog that has
                // since changed leaves the page untouched.
                if (epoch != Owner._refundEpoch) return;
                page.Children.Clear();
                string msg = JsonFields.S(receipt.res, "refunds_label");
                // Uses the server's label when one is given. Otherwise it builds "Card refund"
                // plus the formatted refund amount.
                if (msg.Length == 0) msg = "Card refund " + Money(JsonFields.D(receipt.res, "refund"));
                page.Children.Add(new TextBlock
                {
                    Text = msg, FontSize = 16, FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#14532D"), TextWrapping = TextWrapping.Wrap
                });
                string email = JsonFields.S(receipt.res, "client_email");
                // The server's email wins, and the dialog's client email is the fallback. The
                // receipt section appears only when one of them is non-empty.
                if (email.Length == 0) email = clientEmail;
                receipt.method = JsonFields.S(receipt.res, "method");
                // With no method returned, the receipt names Stripe.
                if (receipt.method.Length == 0) receipt.method = "Stripe";
                if (email.Length > 0)
                {
                    receipt.to = new TextBox { Text = email, Watermark = "Receipt email" };
                    page.Children.Add(new TextBlock { Text = "Email a receipt", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 8, 0, 0) });
                    page.Children.Add(receipt.to);
                    page.Children.Add(MakeButton("Email receipt", "#0369A1", receipt.SendReceiptAsync));
                }
                page.Children.Add(MakeButton("Finished", "#111827", FinishedAction ??= CloseRefundAsync));
                // The status line is added last so it sits below the buttons.
                page.Children.Add(status);
            }
        }

        private sealed class EstimateEmailer
        {
            public MainWindow Owner;
            public JsonElement data;

            internal async Task EmailEstimateAsync()
            {
                var r = Owner.DeskAt(data, Owner._deskPick);
                // A non-object result means no estimate is selected, so the user gets a toast
                // instead of a compose window.
                if (r.ValueKind != JsonValueKind.Object) { Owner.Toast("Select an estimate."); return; }
                // Subject and body come from the row's number, name and total. The body is signed
                // with the window's company name.
                Owner.OpenCompose(JsonFields.S(r, "email"), "Estimate " + JsonFields.S(r, "number"),
                    "Hi " + JsonFields.S(r, "name") + ",\n\nEstimate " + JsonFields.S(r, "number") + " totals " + Money(JsonFields.D(r, "total")) + ".\n\nThank you,\n" + Owner._companyName + "\n", 0);
                await Task.CompletedTask;
            }

            internal async Task ShowEstimateCardAsync()
            {
                var r = Owner.DeskAt(data, Owner._deskPick);
                // Uses the same selection check as emailing, so both actions act on the same
                // picked row.
                if (r.ValueKind != JsonValueKind.Object) { Owner.Toast("Select an estimate."); return; }
                Owner.ShowCard("Estimate " + JsonFields.S(r, "number"), new TextBlock
                {
                    Text = JsonFields.S(r, "name") + "\n" + JsonFields.S(r, "when") + "\n" + Money(JsonFields.D(r, "total")) + "\n" + JsonFields.S(r, "status"),
                    FontSize = 16, TextWrapping = TextWrapping.Wrap
                }, 480, false);
                await Task.CompletedTask;
            }
        }
    }
}
