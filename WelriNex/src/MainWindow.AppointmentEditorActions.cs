/*
 * Handles the actions and events of the appointment editor. It keeps the duration picker in step
 * with the start and end times, and keeps the price text and the price slider in step with each
 * other. It also manages the team checkboxes and their "Unassigned" box, flags fields that fail
 * validation, and runs save, print, confirm, refund, recurrence and service-address actions. Flags
 * such as adjLock, lockPrice, suppressTeam and statusLock are set true around changes made by code
 * and cleared right after. The handlers here that check lockPrice and suppressTeam return early
 * while those flags are set, so they don't react to the code's own edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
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
    private sealed partial class AppointmentCommands
    {
        /// <summary>
        /// Picks the duration option whose minutes are nearest the start-to-end span. The search
        /// starts at index 1, so index 0 is chosen only when the span is not positive. For a span
        /// of 50 with options of 45 and 60, the differences are 5 and 10, so 45 wins. Because the
        /// test is strictly less-than, a tie keeps the earlier option.
        /// </summary>
        internal void SyncDurationToTimes()
        {
            int minutes = MinutesBetween(start.Text ?? "", end.Text ?? "");
            int best = 0, bestDiff = int.MaxValue;
            if (minutes > 0)
            {
                for (int i = 1; i < durOpts.Length; i++)
                {
                    int diff = Math.Abs(durOpts[i].Item2 - minutes);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        best = i;
                    }
                }
            }
            // adjLock is raised while the index and adjustment are set, and durAdj is reset to 0.
            adjLock = true;
            duration.SelectedIndex = best;
            durAdj.Value = 0;
            adjLock = false;
        }

        internal void UpdatePriceFromSlider(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Reacts only to changes of the slider's Value, not to other slider properties.
            if (lockPrice || e.Property != RangeBase.ValueProperty)
            {
                return;
            }
            lockPrice = true;
            // Writes invariant text with two decimals, so 12.5 becomes "12.50".
            price.Text = slider.Value.ToString("0.00", CultureInfo.InvariantCulture);
            lockPrice = false;
        }

        internal void ApplyPriceFromText(object? sender, KeyEventArgs e)
        {
            // Returns while lockPrice is set, so the text and slider updates do not bounce back
            // and forth.
            if (lockPrice)
            {
                return;
            }
            // Text that cannot be parsed leaves the slider where it is.
            if (double.TryParse(price.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
            {
                lockPrice = true;
                // The value is clamped to 0–1000. Typing "1500" moves the slider to 1000, and
                // lockPrice makes UpdatePriceFromSlider return, so the text still reads "1500".
                slider.Value = Math.Clamp(value, 0, 1000);
                lockPrice = false;
            }
        }

        internal void RefreshTeamSummary()
        {
            // Names are listed in the order of teamBoxes, and only boxes that are definitely
            // checked count.
            List<string> names = teamBoxes.Where(t => t.Item3.IsChecked.GetValueOrDefault()).Select(t => t.Item2).ToList();
            teamFace.Text = names.Count == 0 ? "Unassigned" : string.Join(", ", names);
            // teamNone is changed only when it disagrees with the selection, and suppressTeam
            // stops OnTeamNoneChanged from clearing the members in response.
            if (teamNone != null && teamNone.IsChecked != (names.Count == 0))
            {
                suppressTeam = true;
                teamNone.IsChecked = names.Count == 0;
                suppressTeam = false;
            }
        }

        internal void BuildTeamList(JsonElement meta)
        {
            // Clears the old rows and entries first, so calling this again does not duplicate
            // checkboxes.
            teamHost.Children.Clear();
            teamBoxes.Clear();
            teamNone = new CheckBox
            {
                Content = "Unassigned",
                IsChecked = picked.Count == 0,
                Foreground = BrushOf("#111827"),
                FontSize = 13,
                MinHeight = 28,
            };
            teamNone.IsCheckedChanged += OnTeamNoneChanged;
            teamHost.Children.Add(CheckBoxRow(teamNone));
            foreach (JsonElement member in JsonFields.List(meta, "team"))
            {
                // Each member box gets its own handler object that holds a reference back to this
                // instance.
                TeamBoxHandler handler = new() { owner = this };
                string memberId = JsonFields.S(member, "id");
                string name = JsonFields.S(member, "name");
                handler.box = new CheckBox
                {
                    Content = name,
                    IsChecked = picked.Contains(memberId),
                    Foreground = BrushOf("#111827"),
                    FontSize = 13,
                    MinHeight = 28,
                };
                handler.box.IsCheckedChanged += handler.OnChanged;
                teamBoxes.Add((memberId, name, handler.box));
                teamHost.Children.Add(CheckBoxRow(handler.box));
            }
            // Brings the summary text and the Unassigned box into line with the initial checks.
            RefreshTeamSummary();
        }

        internal void OnTeamNoneChanged(object? sender, RoutedEventArgs e)
        {
            // Acts only when Unassigned becomes checked; unchecking it does nothing here.
            if (suppressTeam || teamNone == null || !teamNone.IsChecked.GetValueOrDefault())
            {
                return;
            }
            // suppressTeam stays raised while member boxes are cleared, then the summary is
            // refreshed once and the menu is hidden.
            suppressTeam = true;
            foreach ((string, string, CheckBox) entry in teamBoxes)
            {
                entry.Item3.IsChecked = false;
            }
            suppressTeam = false;
            RefreshTeamSummary();
            teamMenu.IsVisible = false;
        }

        internal void ToggleTeamMenu(object? sender, RoutedEventArgs e)
        {
            teamMenu.IsVisible = !teamMenu.IsVisible;
        }

        internal void ClearFieldError()
        {
            error.IsVisible = false;
            errorPop.IsOpen = false;
            // Only templated controls had their border and background changed, so only they are
            // restored to the neutral look.
            if (errorField is TemplatedControl field)
            {
                field.BorderBrush = BrushOf("#CBD5E1");
                field.BorderThickness = new Thickness(1);
                field.Background = Brushes.White;
            }
            errorField = null;
        }

        internal void ShowFieldError(string message, Control field)
        {
            // Clears any earlier error first, so only one field is flagged at a time.
            ClearFieldError();
            error.Text = message;
            // The same message goes to the inline error text and to the popup note.
            errorNote.Text = message;
            errorField = field;
            if (field is TemplatedControl templated)
            {
                templated.BorderBrush = BrushOf("#B91C1C");
                templated.BorderThickness = new Thickness(2);
                templated.Background = BrushOf("#FEF2F2");
            }
            errorPop.PlacementTarget = field;
            errorPop.IsOpen = true;
            field.BringIntoView();
            // Repeats the scroll and popup open after the dispatcher has handled higher-priority
            // work, such as layout, so the popup lines up with the field's final position.
            Dispatcher.UIThread.Post(() =>
            {
                field.BringIntoView();
                errorPop.IsOpen = true;
            }, DispatcherPriority.Background);
        }

        internal void ApplyNextStatus(string next)
        {
            // Only "done_only" is handled; any other value leaves the status unchanged.
            if (next == "done_only")
            {
                status = "Completed";
                // statusLock is held while the combo box is set from code.
                statusLock = true;
                statusBox.SelectedItem = "Completed";
                statusLock = false;
                RebuildStatusButtons();
            }
        }

        internal void AddTaskMenuItem(string label, Func<Task> act)
        {
            Button button = new()
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6),
                Content = new TextBlock { Text = label, FontSize = 12, Foreground = BrushOf("#111827") },
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            button.Click += TaskClick(act);
            ((StackPanel)(taskMenu.Child ??= new StackPanel())).Children.Add(button);
        }

        // Saves the visit; with print it stays open and prints the work order of the saved visit.
        internal async Task SubmitAsync(bool print)
        {
            // Printing runs only when SaveAppt reports success.
            if (await SaveAppt(print) && print) await PrintAppt(true);
        }

        internal Task SaveAndPrintAsync()
        {
            return SubmitAsync(true);
        }

        internal Task SaveAsync()
        {
            return SubmitAsync(false);
        }

        internal async Task SendConfirmationAsync()
        {
            // The mail screen is opened before the compose form, which greets the customer by the
            // first-name text.
            await Owner.OpenScreen("mail", null, null);
            Owner.OpenCompose(email, "Your appointment", "Hi " + first.Text + ",\n\n", 0);
        }

        internal Task ConfirmAppointmentAsync()
        {
            // An id below 1 means the appointment is not saved yet, so an inline error is shown
            // instead.
            if (id < 1)
            {
                error.Text = "Save the appointment first.";
                error.IsVisible = true;
                return Task.CompletedTask;
            }
            string name = (first.Text + " " + last.Text).Trim();
            if (name.Length == 0)
            {
                // If both name boxes are blank, the job's "name" field is used.
                name = JsonFields.S(job, "name");
            }
            string mail = (email ?? "").Trim();
            // "—" counts as no value, so the code falls back to the displayed text; if that is
            // also "—", it becomes an empty string. The phone number follows the same steps.
            if (mail.Length == 0 || mail == "—")
            {
                mail = (emailText.Text ?? "").Trim();
            }
            if (mail == "—")
            {
                mail = "";
            }
            string tel = (phone ?? "").Trim();
            if (tel.Length == 0 || tel == "—")
            {
                tel = (phoneText.Text ?? "").Trim();
            }
            if (tel == "—")
            {
                tel = "";
            }
            Owner.OpenApptConfirm(id, name, mail, tel);
            return Task.CompletedTask;
        }

        internal Task ToggleTurnAsync()
        {
            // A null check state counts as unchecked, so the box becomes checked.
            turn.Item2.IsChecked = !turn.Item2.IsChecked.GetValueOrDefault();
            return Task.CompletedTask;
        }

        internal void ApplyDoneOnlyStatus(string next)
        {
            // Like ApplyNextStatus, this only handles "done_only" and sets the status to Completed
            // with statusLock held.
            if (next == "done_only")
            {
                status = "Completed";
                statusLock = true;
                statusBox.SelectedItem = "Completed";
                statusLock = false;
                RebuildStatusButtons();
            }
        }

        internal Task OpenRefundAsync()
        {
            // Closes the current popup before opening the refund wizard for the job's invoice_id.
            Owner.ClosePop();
            Owner.OpenRefundWizard(JsonFields.I(job, "invoice_id"), (first.Text ?? "").Trim());
            return Task.CompletedTask;
        }

        internal void SetDate(string ymdNew)
        {
            // An empty value leaves the date text unchanged.
            if (ymdNew.Length > 0)
            {
                date.Text = ymdNew;
            }
        }

        internal void BuildFrequencyChips()
        {
            freqWrap.Children.Clear();
            // Builds four fixed chips; the one whose key equals freq is drawn as selected.
            foreach ((string key, string label) in new[] { ("weekly", "Every Week"), ("every2weeks", "Every 2 Weeks"), ("every4weeks", "Every 4 Weeks"), ("monthly", "Every Month") })
            {
                bool selected = freq == key;
                Button chip = Chip(label, selected);
                chip.Click += FrequencyClick(key);
                freqWrap.Children.Add(chip);
            }
        }

        internal void OnCancelPointerEnter(object? sender, PointerEventArgs e)
        {
            cancel.Background = BrushOf("#E2E8F0");
        }

        internal void OnCancelPointerLeave(object? sender, PointerEventArgs e)
        {
            cancel.Background = Brushes.White;
        }

        internal void CloseCancelPopup(object? sender, RoutedEventArgs e)
        {
            Owner.ClosePop();
        }

        internal async void ConfirmDeleteAddress(object? sender, RoutedEventArgs ev)
        {
            // Marks the event handled before any awaits. The method returns quietly unless the
            // selected unit item carries an address JsonElement.
            ev.Handled = true;
            if (unit.SelectedItem is not ComboBoxItem item || item.Tag is not JsonElement address)
            {
                return;
            }
            // The primary address cannot be deleted.
            if (JsonFields.B(address, "primary"))
            {
                return;
            }
            // Joins only the non-empty parts. For example, "12 Oak St", "", "TX", "" gives "12 Oak
            // St, TX".
            string where = string.Join(", ", new[] { JsonFields.S(address, "address"), JsonFields.S(address, "city"), JsonFields.S(address, "state"), JsonFields.S(address, "zip") }.Where(s => s.Length > 0));
            string what = (JsonFields.S(address, "label").Length > 0 ? JsonFields.S(address, "label") : "this service address") + (where.Length > 0 ? " — " + where : "");
            string choice = await Owner.AskChoice("Delete this address?", "You are deleting " + what + ". Are you sure?", new (string, string, string)[]
            {
                ("yes", "Yes, delete it", "#BE123C"),
                ("no", "Cancel", "#64748B"),
            });
            // Any answer other than "yes", including closing the dialog, cancels the delete.
            if (choice != "yes")
            {
                return;
            }
            try
            {
                JsonElement result = await Owner._api.Call("client_property", new Dictionary<string, object?>
                {
                    ["op"] = "delete",
                    ["client_id"] = clientId,
                    ["property_id"] = JsonFields.I(address, "id"),
                });
                // The selection is cleared and the unit list is rebuilt from the properties
                // returned by the server.
                propertyId = "";
                List<JsonElement> properties = JsonFields.List(result, "properties");
                LoadUnits(properties);
                JsonElement? primary = null;
                foreach (JsonElement property in properties)
                {
                    // If more than one property is marked primary, the last one found is applied.
                    if (JsonFields.B(property, "primary"))
                    {
                        primary = property;
                    }
                }
                if (primary.HasValue)
                {
                    ApplyProperty(primary.Value);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message, or a fallback text when the message is empty.
                Owner.Toast(ex.Message.Length > 0 ? ex.Message : "Could not delete address");
            }
        }

        internal async void AddServiceAddress(object? sender, RoutedEventArgs ev)
        {
            ev.Handled = true;
            // clientId must parse as a positive integer before an address can be added.
            if (!int.TryParse(clientId, out int customerId) || customerId < 1)
            {
                Owner.Toast("Pick or add the customer first, then add a service address.");
                return;
            }
            await AddAddressAsync(customerId);
        }
    }
}
