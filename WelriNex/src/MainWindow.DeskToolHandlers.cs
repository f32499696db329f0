/*
 * Small context objects hold the state that a desk or refund button needs and expose parameterless
 * async methods. The window can then wire those methods as click actions or run them through
 * Guard. Each object keeps the owning MainWindow and calls its API client with an operation name
 * and a dictionary of arguments. It then shows a toast or status text and reloads a screen. All
 * fields a method reads must be assigned before it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using System.Text.Encodings.Web;
using System.Text.Json;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class RefundContext
    {
        internal async Task PaintRefundAsync()
        {
            // Each repaint passes the stored refund values together with a new, empty Grid.
            Owner.PaintRefund(sum, invoiceId, page, new Grid(), epoch);
            // Awaiting a completed task adds no real wait, so this method finishes synchronously
            // once PaintRefund returns.
            await Task.CompletedTask;
        }

        internal async Task CloseRefundAsync()
        {
            Owner.CloseRefund();
            // The dashboard is reloaded for the saved date only when it is the current screen.
            // Other screens are left as they are.
            if (Owner._screen == "dashboard")
                await Owner.ShowDashboard(Owner._dashDate);
            await Task.CompletedTask;
        }
    }

    private sealed class ActionClickContext
    {
        public Func<Task> Action;
        public RefundContext Refund;

        /// <summary>
        /// This handler is async void, so any exception escaping it would not reach the caller.
        /// Failures are caught here and shown in the status text instead, which needs Refund to be
        /// set before the first click.
        /// </summary>
        internal async void OnActionClick(object sender, RoutedEventArgs e)
        {
            try
            {
                await Action();
            }
            catch (Exception ex)
            {
                // Any failure from the wrapped action shows only its message. Nothing is rethrown.
                Refund.status.Text = ex.Message;
            }
        }
    }

    private sealed class ReceiptContext
    {
        public JsonElement res;
        public string method;
        public TextBox to;
        public RefundContext Refund;

        internal async Task SendReceiptAsync()
        {
            double refund = JsonFields.D(res, "refund");
            // The amount falls back to Refund.cap when the result's refund is zero or negative.
            // For example, refund 0 with cap 45.5 sends "45.5". Invariant culture keeps the
            // decimal point a period in every locale.
            var result = await Refund.Owner._api.Call("invoice_adjust", new Dictionary<string, object>
            {
                ["op"] = "email_receipt",
                ["id"] = Refund.invoiceId,
                ["amount"] = (refund > 0d ? refund : Refund.cap).ToString(CultureInfo.InvariantCulture),
                ["email"] = to.Text?.Trim() ?? "",
                ["method"] = method
            });
            // The confirmation names the address from the response's "emailed" field, not the text
            // typed into the box.
            Refund.status.Text = "Receipt sent to " + JsonFields.S(result, "emailed");
        }
    }

    private sealed class GiftToolsContext
    {
        public MainWindow Owner;
        public JsonElement data;

        internal async Task RevokeSelectedGiftAsync()
        {
            int id = JsonFields.I(Owner.DeskAt(data, Owner._deskPick), "id");
            // Any id below 1 stops with a prompt, and no API call is made.
            if (id < 1)
            {
                Owner.Toast("Select a card.");
                return;
            }
            await Owner._api.Call("gift_revoke", new Dictionary<string, object> { ["id"] = id });
            Owner.Toast("Gift card revoked.");
            // The gift card screen is reloaded after the call so the revoked card's state is
            // shown.
            await Owner.ShowScreen("giftcards");
        }
    }

    private sealed class ReviewDeskActions
    {
        public MainWindow Owner;
        public JsonElement data;

        internal async Task SendReviewRequestAsync()
        {
            JsonElement rec = Owner.DeskAt(data, Owner._deskPick);
            string email = JsonFields.S(rec, "email");
            // A record without an email cannot be sent a request, so compose is not opened.
            if (email.Length == 0)
            {
                Owner.Toast("Select a review with an email.");
                return;
            }
            Owner.OpenCompose(email, "A quick favor?",
                "Hi " + JsonFields.S(rec, "name") + ",\n\nIf you have a minute, a public review helps other families find us.\n\nThank you,\n" + Owner._companyName + "\n",
                0);
            await Task.CompletedTask;
        }

        internal async Task OpenWebsiteAsync()
        {
            await Owner.OpenScreen("website", null, null);
        }
    }

    private sealed class StaffContext
    {
        public MainWindow Owner;
        public JsonElement data;

        internal async Task OpenSelectedStaffAsync()
        {
            Owner.OpenStaff(Owner.DeskAt(data, Owner._deskPick));
            await Task.CompletedTask;
        }
    }

    private sealed class OpenStaffState
    {
        public MainWindow Owner;
        public int id;
        public TextBox name;
        public TextBox email;
        public TextBox role;
        public CheckBox active;

        internal async Task SaveStaffAsync()
        {
            // An unset checkbox state is sent as false through GetValueOrDefault. Empty text boxes
            // are sent as empty strings.
            await Owner._api.Call("staff_save", new Dictionary<string, object>
            {
                ["id"] = id,
                ["name"] = name.Text ?? "",
                ["email"] = email.Text ?? "",
                ["role"] = role.Text ?? "",
                ["active"] = active.IsChecked.GetValueOrDefault()
            });
            // The popup closes before the toast and the staff screen reload, so the reload is not
            // drawn beneath it.
            Owner.ClosePop();
            Owner.Toast("Staff saved.");
            await Owner.ShowScreen("staff");
        }
    }

    private sealed class SplitDeskState
    {
        public MainWindow Owner;
        public JsonElement rec;
        public JsonElement data;

        internal async Task OpenStaffRecordAsync()
        {
            Owner.OpenStaff(rec);
            await Task.CompletedTask;
        }

        /// <summary>
        /// The integer argument is ignored. The method only matches a callback signature that
        /// passes one.
        /// </summary>
        internal void OnRenderMoreDesk(int _)
        {
            Owner.RenderMoreDesk(data);
        }
    }

    private sealed class DeskContext
    {
        public MainWindow Owner;
        public JsonElement data;
        public TextBlock dayMeta;
        public int dayCount;
        public double daySum;

        internal async Task NextPaymentsAsync()
        {
            // Each press raises _payTake by 60 before reloading, so 60 becomes 120. The value is
            // never reset here.
            Owner._payTake += 60;
            await Owner.ShowScreen("payments");
        }

        internal void RevokeGiftAt(int idx)
        {
            // Each press gets its own context, so the id captured here stays fixed even if the
            // selection changes later.
            var revoke = new GiftRevokeContext();
            revoke.Context = this;
            revoke.id = JsonFields.I(Owner.DeskAt(data, idx), "id");
            // When the id is not positive, nothing happens and no message is shown, unlike the
            // selected-card path.
            if (revoke.id > 0)
                Owner.Guard(revoke.RevokeGiftCardAsync);
        }

        internal void UpdateDayMeta()
        {
            if (dayMeta == null) return;
            // With dayCount 1 and daySum 20, the text is "1 payment", then three spaces, then
            // Money(20). Any other count, including 0, uses "payments".
            dayMeta.Text = dayCount.ToString() + (dayCount == 1 ? " payment" : " payments") + "   " + Money(daySum);
        }
    }

    private sealed partial class GiftRevokeContext
    {
        public int id;
        public DeskContext Context;

        // Same call and refresh as the gift desk's Revoke (RevokeSelectedGiftAsync above).
        internal async Task RevokeGiftCardAsync()
        {
            await Context.Owner._api.Call("gift_revoke", new Dictionary<string, object> { ["id"] = id });
            Context.Owner.Toast("Gift card revoked.");
            await Context.Owner.ShowScreen("giftcards");
        }
    }
}
