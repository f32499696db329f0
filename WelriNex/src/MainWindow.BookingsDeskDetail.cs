using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class BookingStatusFilter
    {
        internal void OnStatusChanged(object a, SelectionChangedEventArgs b)
        {
            string c = statusPick.SelectedItem?.ToString() ?? "pending";
            // Choosing the status already shown does nothing. A new status clears the highlighted
            // row but keeps the checked ids.
            if (c == Owner._bookStatus) { return; } Owner._bookStatus = c; Owner._deskPick = -1; Owner.RenderMoreDesk(data);
        }
        internal Task OpenBookings() => Owner.ShowScreen("bookings");
        internal async Task RunAddBookings()
        {
            if (Owner._deskSel.Count == 0) { Owner._bookFlash = "Check at least one request."; Owner.RenderMoreDesk(data); return; }
            // Copy the checked ids first, because the calls below await and checkbox handlers can
            // change _deskSel while the loop runs.
            var ids = Owner._deskSel.ToArray();
            // Stops at the first failed call. Requests approved before it stay approved, and the
            // selection and pick are kept.
            foreach (var id in ids)
                try { await Owner._api.Call("booking_decide", new Dictionary<string, object> { ["id"] = id, ["op"] = "approve" }); }
                catch (Exception ex) { Owner._bookFlash = ex.Message; Owner.RenderMoreDesk(data); return; }
            Owner._deskSel.Clear(); Owner._deskPick = -1;
            Owner._bookFlash = ids.Length == 1 ? "Booking added to the schedule." : ids.Length + " bookings added to the schedule.";
            await Owner.ShowScreen("bookings");
        }
    }

    private sealed class BookingRow
    {
        public CheckBox box;
        public int snapId, idx;
        public BookingStatusFilter Parent;
        internal void OnChecked(object a, RoutedEventArgs b)
        {
            // Checking a box also highlights its row. Unchecking only drops the id, without a
            // redraw.
            if (box.IsChecked == true) { Parent.Owner._deskSel.Add(snapId); Parent.Owner._deskPick = idx; Parent.Owner.RenderMoreDesk(Parent.data); }
            else Parent.Owner._deskSel.Remove(snapId);
        }
        internal void OnRowPressed(object a, PointerPressedEventArgs e)
        {
            // Clicks on the checkbox itself are left to OnChecked.
            if (e.Source is CheckBox) { return; } Parent.Owner._deskPick = idx; Parent.Owner.RenderMoreDesk(Parent.data);
        }
    }

    private sealed class BookingDetail
    {
        public string addr;
        public Avalonia.Controls.Image map;
        public int id;
        public TextBox amount;
        public TextBox reason;
        public string day;
        public BookingStatusFilter Parent;

        internal async Task LoadThumbnailAsync()
        {
            var (thumb, full) = await Parent.Owner.LoadPlaceThumb(addr);
            // The full image is preferred over the thumbnail. If neither is an image, the current
            // map stays.
            if ((full ?? thumb) is IImage i) map.Source = i;
        }

        internal List<int> SelectedOrSingleIds()
        {
            // Checked rows take priority over the booking open in the detail pane. An id of zero
            // or less means no booking is open.
            if (Parent.Owner._deskSel.Count > 0) return Parent.Owner._deskSel.ToList();
            if (id <= 0) return new List<int>();
            return new List<int> { id };
        }

        internal async Task DecideAsync(string op, string why, string amountText)
        {
            var window = Parent.Owner;
            var ids = SelectedOrSingleIds();
            if (ids.Count == 0) { window._bookFlash = "Check the booking first, then try again."; window.RenderMoreDesk(Parent.data); return; }
            if (op == "decline" && string.IsNullOrWhiteSpace(why))
            { window._bookFlash = "Enter a reason before declining."; window.RenderMoreDesk(Parent.data); return; }
            var done = 0;
            foreach (var id in ids)
                try
                {
                    var args = new Dictionary<string, object> { ["id"] = id, ["op"] = op };
                    // The amount is sent only on approve and only when it is not blank, trimmed.
                    if (op == "approve" && amountText.Trim().Length > 0) args["amount"] = amountText.Trim();
                    if (op == "decline") args["reason"] = why.Trim();
                    await window._api.Call("booking_decide", args); done++;
                }
                catch (Exception ex) { window._bookFlash = ex.Message; window.RenderMoreDesk(Parent.data); return; }
            window._deskSel.Clear(); window._deskPick = -1;
            // Any op other than approve or decline gets the sales wording.
            window._bookFlash = op switch
            {
                "approve" => done == 1 ? "Booking added to the schedule." : done + " bookings added to the schedule.",
                "decline" => done == 1 ? "Booking declined." : done + " bookings declined.",
                _ => done == 1 ? "Sent to Sales, in the Contacted column." : done + " bookings sent to Sales, in the Contacted column.",
            };
            await window.ShowScreen("bookings");
        }

        internal Task ApproveAsync() => DecideAsync("approve", "", amount.Text ?? "");

        internal Task DeclineAsync() => DecideAsync("decline", reason.Text ?? "", "");

        internal Task SendToSalesAsync() => DecideAsync("to_sales", "", "");

        internal async Task OpenAppointmentsAsync()
        {
            var window = Parent.Owner;
            // With no day, _listDate is left alone and the screen opens on today.
            if (day.Length > 0) window._listDate = day;
            await window.OpenScreen("appointments", null, day.Length > 0 ? day : window._today);
        }
    }

    private sealed class ChecklistActions
    {
        public MainWindow Window;
        public JsonElement data;

        internal async Task SaveChecklistAsync()
        {
            await Window._api.Call("checklist_save", new Dictionary<string, object>
            { ["op"] = "new", ["name"] = "New checklist" });
            Window.Toast("Checklist added."); await Window.ShowScreen("checklists");
        }

        internal async Task ShowItemLibraryAsync()
        {
            var names = string.Join("\n", Window.DeskRecs(data).Select(r => "• " + JsonFields.S(r, "name")));
            Window.ShowCard("Item library", new TextBlock
            {
                Text = names.Length == 0 ? "No templates yet." : names, TextWrapping = TextWrapping.Wrap
            }, 480);
            await Task.CompletedTask;
        }
    }

    private sealed partial class AsyncOps
    {
        public TextBlock status;
        public int epoch;
        public MainWindow Window;
        public StackPanel page;
        public string clientEmail;
        public int invoiceId;
        public ComboBox kind;
        public TextBox checkNo;
        public TextBox other;
        public TextBox amount;
        public TextBox note;
        public JsonElement sum;

        internal Button CreateActionButton(string text, string bg, Func<Task> go)
        {
            var b = new Button
            {
                Content = text, Background = BrushOf(bg), Foreground = Brushes.White, FontWeight = FontWeight.Bold,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            b.Click += async (_, _) => await go();
            return b;
        }

        // Same as RefundContext.CloseRefundAsync: close the refund window, then reload the
        // dashboard when it is the screen underneath.
        internal async Task OnFinishedAsync()
        {
            Window.CloseRefund();
            if (Window._screen == "dashboard")
                await Window.ShowDashboard(Window._dashDate);
        }

        internal void BuildRefundPage(JsonElement res, string fallback)
        {
            // A newer refund screen bumps _refundEpoch, so a result from an older request is
            // dropped rather than drawn over it.
            if (epoch != Window._refundEpoch) return;
            page.Children.Clear();
            var label = JsonFields.S(res, "refunds_label");
            if (label.Length == 0)
            {
                // The label prefers the credit amount and falls back to the refund amount. The
                // receipt below uses the opposite order.
                var kind = JsonFields.S(res, "kind"); var amount = JsonFields.D(res, "credit") > 0 ? JsonFields.D(res, "credit") : JsonFields.D(res, "refund");
                // The balance is appended only when it is above zero. Any kind other than credit
                // shows the caller's fallback text.
                label = kind == "credit" ? "Account credit " + Money(amount) + (JsonFields.D(res, "credit_balance") > 0 ? "  ·  balance " + Money(JsonFields.D(res, "credit_balance")) : "") : fallback;
            }
            page.Children.Add(new TextBlock { Text = label, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#14532D"), TextWrapping = TextWrapping.Wrap });
            // An address returned with the result overrides the one the page opened with.
            var to = JsonFields.S(res, "client_email"); if (to.Length == 0) to = clientEmail;
            var method = JsonFields.S(res, "method"); if (method.Length == 0) method = "refund";
            // Refund wins over credit here. For example, refund 40 and credit 15 email 40, while
            // refund 0 and credit 15 email 15.
            var sentAmt = JsonFields.D(res, "refund") > 0 ? JsonFields.D(res, "refund") : JsonFields.D(res, "credit");
            // The receipt controls appear only with a recipient and an amount above zero.
            if (to.Length > 0 && sentAmt > 0)
            {
                var emailTo = new TextBox { Text = to, Watermark = "Receipt email" };
                page.Children.Add(new TextBlock { Text = "Email a receipt", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 8, 0, 0) });
                page.Children.Add(emailTo);
                page.Children.Add(CreateActionButton("Email receipt", "#0369A1", async () =>
                {
                    try
                    {
                        await Window._api.Call("finish_emails", new Dictionary<string, object>
                        {
                            ["id"] = invoiceId, ["no_thanks"] = "1", ["to"] = emailTo.Text!.Trim(),
                            ["refund_amount"] = sentAmt, ["refund_method"] = method
                        });
                        status.Text = "Receipt sent.";
                    }
                    catch (Exception ex) { status.Text = "Could not email this receipt: " + ex.Message; }
                }));
            }
            page.Children.Add(CreateActionButton("Finished", "#7F1D1D", OnFinishedAsync));
            page.Children.Add(status);
        }

        internal void OnKindChanged(object a, SelectionChangedEventArgs b)
        {
            // No selection or an untagged item counts as credit, which hides both extra boxes.
            var t = ((kind.SelectedItem as ComboBoxItem)?.Tag as string) ?? "credit";
            checkNo.IsVisible = t == "check_refund"; other.IsVisible = t == "other_refund";
        }
    }
}
