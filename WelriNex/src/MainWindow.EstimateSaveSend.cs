/*
 * Handles the desktop estimate editor's delete, save, start-fresh, leave and email actions. Save
 * and send both go through PromptAsync, which gathers the editor's lines and fields into one
 * "save" call on the "estimate" endpoint, keeps the returned id, and refreshes the number and
 * status from the reply. Delete and start-fresh ask for confirmation first. Delete and the note
 * action both clear the owner's _estId and _estEditing before redrawing the estimate desk.
 * SendEstimateAsync saves quietly before it builds the email dialog, so a failed save stops the
 * send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class EstimateEditorState
        {
            internal async Task DesktopEstimateDeleteAsync()
            {
                string q = number.Text ?? "this estimate";
                var pick = await Owner.AskChoice("Delete estimate", "Delete " + q + "? This cannot be undone.",
                    ("yes", "Delete", "#B91C1C"), ("no", "Cancel", "#64748B"));
                // Any answer other than "yes" returns before the server is called.
                if (pick != "yes") return;
                await Owner._api.Call("estimate", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = id });

                // Clears the owner's current estimate before redrawing, since the deleted id no
                // longer exists on the server.
                Owner._estId = 0; Owner._estEditing = false;
                await Owner.RenderEstimateDesk();
            }
            internal async Task DesktopEstimateSaveAsync()
            {
                // Passing true makes PromptAsync show the saved notice; the returned id is not
                // needed here.
                await PromptAsync(true);
            }
            internal async Task DesktopEstimateFreshAsync()
            {
                var pick = await Owner.AskChoice("Start fresh",
                    "Clear this estimate and start a new one? Customer info and selected fields will be removed.",
                    ("yes", "Clear", "#6D28D9"), ("no", "Cancel", "#64748B"));
                if (pick != "yes") return;
                await Owner.Guard(() => Owner.OpenFreshEstimate());
            }
            internal async Task DesktopEstimateNoteAsync()
            {
                // Performs the same owner reset as after a delete but with no server call, so
                // unsaved edits in this editor are not sent.
                Owner._estEditing = false; Owner._estId = 0;
                await Owner.RenderEstimateDesk();
            }
            /// <summary>
            /// Builds the save payload, sends it, adopts the server's id and returns it; tell only
            /// controls the closing notice. It throws InvalidOperationException before any server
            /// call when no line has a description.
            /// </summary>
            private async Task<int> PromptAsync(bool tell)
            {
                var lineItems = new List<Dictionary<string, object?>>();
                foreach (var line in lines)
                {
                    // A blank or unparsable quantity or price becomes 0 rather than failing, e.g.
                    // Qty "2" and Price "abc" are sent as 2 and 0.
                    double.TryParse(line.Qty.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double qtyVal);
                    double.TryParse(line.Price.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double priceVal);
                    // Lines with a blank description are dropped even if they carry a quantity or
                    // price.
                    if (!string.IsNullOrWhiteSpace(line.Desc.Text))
                    {
                        // svcOf is keyed by the description control itself; a line with no entry
                        // sends an empty service_id.
                        svcOf.TryGetValue(line.Desc, out string? svc);
                        lineItems.Add(new Dictionary<string, object?>
                        {
                            ["description"] = line.Desc.Text ?? "",
                            ["quantity"] = qtyVal,
                            ["unit_price"] = priceVal,
                            ["service_id"] = svc ?? ""
                        });
                    }
                }
                if (lineItems.Count == 0) throw new InvalidOperationException("Add at least one line.");

                // The tax rate follows the same rule: text that does not parse is sent as 0.
                double.TryParse(tax.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double taxVal);

                var r = await Owner._api.Call("estimate", new Dictionary<string, object?>
                {
                    ["op"] = "save",
                    ["id"] = id,
                    ["estimate"] = new Dictionary<string, object?>
                    {
                        ["client_id"] = clientId,
                        ["lead_id"] = leadId,
                        ["estimate_date"] = date.Text ?? "",
                        ["valid_until"] = until.Text ?? "",
                        ["service_address"] = addr.Text ?? "",
                        ["intro_html"] = BuildIntro(intro.Text ?? "", marks),
                        ["tax_rate"] = taxVal,
                        ["status"] = (status.SelectedItem?.ToString() ?? "Draft"),
                        ["notes"] = notes.Text ?? "",
                        ["items"] = lineItems
                    }
                });
                // The server's id replaces the local one, so the next save or send updates the
                // same record.
                id = JsonFields.I(r, "id");

                // After a save the owner points at this estimate in editing mode, and its stored
                // client id and name are cleared.
                Owner._estId = id; Owner._estClient = 0; Owner._estClientName = ""; Owner._estEditing = true;
                // If the reply has no estimate object, the number and status on screen are left as
                // they were.
                if (r.TryGetProperty("estimate", out var e) && e.ValueKind == JsonValueKind.Object)
                {
                    string num = JsonFields.S(e, "estimate_number");
                    // Only non-empty values overwrite, so a reply without a number keeps the
                    // current one.
                    if (num.Length > 0) number.Text = num;
                    string st = JsonFields.S(e, "status");
                    if (st.Length > 0)
                    {
                        statusName = st;
                        statusLine.Text = st;
                        // A status the combo does not list, e.g. "Accepted", is appended so it can
                        // be selected; the comparison ignores case, so "sent" matches "Sent" and
                        // is not added twice.
                        if ((from object x in status.Items select x.ToString()).All(x => !string.Equals(x, st, StringComparison.OrdinalIgnoreCase)))
                            status.Items.Add(st);

                        // Selects the first item that matches ignoring case, so the list's
                        // existing spelling is kept.
                        status.SelectedItem = status.Items.Cast<object>()
                            .FirstOrDefault(x => string.Equals(x.ToString(), st, StringComparison.OrdinalIgnoreCase));
                    }
                }

                // The notice names the estimate number when one is shown, otherwise it uses a
                // generic line.
                if (tell) await Owner.Notice("Estimate saved", (number.Text is string n && n.Length > 0 ? n + " is saved." : "Your estimate is saved."));
                return id;
            }
            internal async Task SendEstimateAsync()
            {
                // Saving with tell false shows no notice; if it throws, the dialog below is never
                // built.
                await PromptAsync(false);
                var toBox = BillBox(whoEmail, "client@email.com");
                string subj = "Professional estimate " + number.Text + " from " + coName;
                var win = new Window { Title = "Email this estimate", Width = 460, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Brushes.White };
                // The busy and done panels start hidden while the form is visible; the send
                // handler switches between them.
                var busy = new TextBlock { Text = "Sending estimate…\nBuilding the PDF and delivering the email.", TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"), IsVisible = false, Margin = new Thickness(0, 12) };
                var form = new StackPanel { Spacing = 8, IsVisible = true };
                var done = new StackPanel { Spacing = 8, IsVisible = false };
                var doneMsg = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") };

                // Cancel and Done only close the window; the send button's work is done by the
                // EmailDialog handler.
                var cancel = EstBtn("Cancel", "#FFFFFF", "#0F172A", true);
                cancel.Click += (_, __) => win.Close();
                var close = EstBtn("Done", "#6D28D9", "#FFFFFF", false);
                close.Click += (_, __) => win.Close();
                var send = EstBtn("Send", "#0284C7", "#FFFFFF", false);

                form.Children.Add(new TextBlock { Text = "Email this estimate", FontWeight = FontWeight.Black, FontSize = 16, Foreground = BrushOf("#4C1D95") });
                form.Children.Add(new TextBlock { Text = "Sends the estimate with your message, the PDF, and an accept link.", TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = BrushOf("#475569") });
                form.Children.Add(toBox);
                form.Children.Add(new TextBlock { Text = subj, FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
                form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Children = { cancel, send } });
                done.Children.Add(new TextBlock { Text = "Email sent", FontWeight = FontWeight.Black, FontSize = 16, Foreground = BrushOf("#047857") });
                done.Children.Add(doneMsg); done.Children.Add(close);
                win.Content = new Border { BorderBrush = BrushOf("#4C1D95"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Child = new StackPanel { Margin = new Thickness(16), Spacing = 8, Children = { form, busy, done } } };
                // The finished dialog sends the address in the To box, and moves a Draft to Sent
                // in this editor too, so a later Save, PDF or Print does not write Draft back.
                send.Click += new EmailDialog { win = win, toBox = toBox, doneMsg = doneMsg, form = form, send = send, busy = busy, done = done, Owner = this }.OnSendClick;
                Owner.Pop(win);
            }
        }
    }
}
