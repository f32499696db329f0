/*
 * Handles the actions of an appointment editor pop-up: closing with or without a save, changing
 * the status and turnover flag, deleting, and moving on to the work order, billing, client, media,
 * recurring visit or confirmation screens. Several actions close the pop-up through the owning
 * window before handing control to another screen, often wrapped in Owner.Guard. The callback
 * delegates are created on first use and kept in fields, so later clicks pass the same instance. A
 * small static helper holds the no-customer dialog that the confirmation path shows.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls.Primitives;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class AppointmentCommands
    {
        // Delegates built on first use and reused on later clicks.
        public Action<string>? PickCallback;
        public Action<string>? ErrorCallback;
        public Func<Task>? LoadTask;

        // Closes the editor. With save, the visit is stored first and the editor stays open when
        // that fails, so the caller only goes on after a good save.
        private async Task<bool> TryCloseAsync(bool save)
        {
            if (save && !await SaveAppt(true)) return false;
            Owner.ClosePop();
            return true;
        }

        private async Task OnStatusPickedAsync()
        {
            // statusLock is held while the selection is changed from code, as in the billing
            // callback, so that change does not call ChangeStatusAsync a second time.
            if (statusLock)
            {
                return;
            }

            // Only a non-empty string selection counts; a null or empty selection is ignored.
            if (((SelectingItemsControl)statusBox).SelectedItem is string { Length: > 0 } selectedItem)
            {
                await ChangeStatusAsync(selectedItem);
            }
        }

        private async Task ToggleTurnoverAsync()
        {
            // turnLive is off while the toggle is being reverted from code, and a visit with an id
            // below 1 has not been saved yet, so there is no server record to flag.
            if (!turnLive || id < 1)
            {
                return;
            }

            bool value = ((ToggleButton)(turn.Item2)).IsChecked == true;
            try
            {
                await Owner._api.Call("appt_flag", new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["turnover"] = value
                });
            }
            catch (Exception ex)
            {
                // The toggle goes back to its previous state with turnLive cleared, so the revert
                // does not send a second call, and the server's message appears in the error line.
                turnLive = false;
                ((ToggleButton)(turn.Item2)).IsChecked = !value;
                turnLive = true;
                error.Text = ex.Message;
                ((Avalonia.Visual)error).IsVisible = true;
            }
        }

        private async Task CancelAsync()
        {
            await TryCloseAsync(false);
        }

        private async Task OpenWorkOrderAsync()
        {
            // Points the work order view at this job and sets its back target before the pop-up
            // closes, then renders the desk.
            Owner.AimWorkOrder(job);
            Owner.ArmWorkBack("screen", 0);
            Owner.ClosePop();
            await Owner.Guard(Owner.RenderWorkOrderDesk);
        }

        internal async Task OpenBillingAsync()
        {
            if (await TryCloseAsync(true))
            {
                // Billing starts only after a successful save. When the wrap flow reports
                // "done_only", the editor shows Completed and rebuilds its status buttons without
                // triggering another status change.
                await Owner.StartJobWrapAsync(id, PickCallback ?? (PickCallback = delegate(string next)
                {
                    if (next == "done_only")
                    {
                        status = "Completed";
                        statusLock = true;
                        ((SelectingItemsControl)statusBox).SelectedItem = "Completed";
                        statusLock = false;
                        RebuildStatusButtons();
                    }
                }), (first.Text + " " + last.Text).Trim(), price.Text ?? "", job, status);
            }
        }

        private async Task OpenClientAsync()
        {
            ApptClientOpener opener = new ApptClientOpener();
            opener.owner = this;
            // clientId must parse to a positive integer. For example, "0" or a non-number returns
            // early and leaves the pop-up open.
            if (!int.TryParse(clientId, out opener.ClientId) || opener.ClientId <= 0)
            {
                return;
            }

            Owner.ClosePop();
            await Owner.Guard(opener.OpenClientEditor);
        }

        internal async Task SendConfirmationGuardedAsync()
        {
            // Either the editor's clientId or the job's client_id can show that no customer is
            // set. The pop-up stays open so PickEditCustomer can focus its customer box.
            if (clientId == "0" || JsonFields.I(job, "client_id") == 0)
            {
                UI.ShowNoCustomerDialog(Owner, async delegate
                {
                    await PickEditCustomer();
                });
                return;
            }

            Owner.ClosePop();
            await Owner.Guard(LoadTask ?? (LoadTask = SendConfirmationAsync));
        }

        internal async Task OpenCustomerMediaAsync()
        {
            if (string.IsNullOrWhiteSpace(clientId) || clientId == "0")
            {
                Owner.Toast("This appointment has no customer yet.");
                return;
            }

            string name = (first.Text + " " + last.Text).Trim();
            using JsonDocument doc = JsonDocument.Parse("{\"client_id\":" + JsonSerializer.Serialize(clientId) + ",\"name\":" + JsonSerializer.Serialize(name) + "}");
            Owner.OpenCustomerMedia(doc.RootElement.Clone());
        }

        internal async Task OpenRecurringVisitsAsync()
        {
            if (id < 1)
            {
                error.Text = "Save the appointment first.";
                ((Avalonia.Visual)error).IsVisible = true;
            }
            else
            {
                // The callback gets the new date, and an empty string leaves the date field as it
                // is.
                await Owner.OpenRecurringVisits(id, ErrorCallback ?? (ErrorCallback = delegate(string ymdNew)
                {
                    if (ymdNew.Length > 0)
                    {
                        date.Text = ymdNew;
                    }
                }));
            }
        }

        internal async Task DeleteAppointmentAsync()
        {
            // A visit that was never saved has nothing to delete on the server, so the pop-up just
            // closes.
            if (id <= 0)
            {
                Owner.ClosePop();
                return;
            }

            try
            {
                await Owner._api.Call("appt_delete", new Dictionary<string, object?> { ["id"] = id });
                Owner.ClosePop();
                // Redraws the screen the user came from: the dashboard for its current date, or
                // else the week view. On failure the pop-up stays open and shows the message.
                if (Owner._screen == "dashboard")
                {
                    await Owner.ShowDashboard(Owner._dashDate);
                }
                else
                {
                    await Owner.RenderWeek();
                }
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                ((Avalonia.Visual)error).IsVisible = true;
            }
        }

        private async Task DismissAsync()
        {
            await TryCloseAsync(false);
        }

        // Puts the caret in the open editor's customer search, so a customer can be picked.
        private Task PickEditCustomer()
        {
            customerBox.Focus();
            return Task.CompletedTask;
        }
    }

    // Small shared dialogs and parts of the appointment screens.
    private static class UI
    {
        // Sending needs a customer: offers to pick one, and runs pick when the user agrees.
        internal static async void ShowNoCustomerDialog(MainWindow owner, Func<Task> pick)
        {
            // pick runs only when the user confirms, and it runs through Guard like the other
            // screen actions.
            if (await owner.CcConfirm("No customer yet", "This appointment has no customer, so there is no one to send the confirmation to. Pick the customer first.", "Pick customer", "#6D28D9"))
                await owner.Guard(pick);
        }

        // An empty screen host (the main area's Grid).
        internal static Avalonia.Controls.Grid Panel() => new();
    }
}
