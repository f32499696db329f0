/*
 * Covers three jobs in the appointment editor: changing an appointment's status, loading the
 * client's properties plus the service catalog and appointment record, and building a dialog to
 * add a service address. A status change asks the user to confirm, calls the API, and only then
 * updates the stored status. The loaders await API calls and compare token with Owner._editorToken
 * after each await, so results for an editor that has since been replaced are dropped. Gathered
 * data is then applied through Dispatcher.UIThread. The address dialog keeps its fields and window
 * in an AddressDialogHandlers object, whose handlers are wired to the buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    sealed partial class AppointmentCommands
    {
        // Status change: confirm with the user, write it to the database, and
        // offer to cancel future visits when the new status is a cancellation.
        async Task ChangeStatusAsync(string next)
        {
            // Sets the box's selection with statusLock raised only for that assignment, then
            // rebuilds the buttons. Each exit path below calls it, so the display shows either the
            // kept status or the new one.
            void ShowStatus(string value)
            {
                statusLock = true;
                statusBox.SelectedItem = value;
                statusLock = false;
                RebuildStatusButtons();
            }

            // An empty value, or one equal to the current status ignoring case, only re-shows the
            // current status. For example, with status "Hold" and next "hold", there is no dialog
            // and no API call.
            var matcher = new NextKeyMatcher { next = next };
            if (matcher.next.Length == 0 || matcher.next.Equals(status, StringComparison.OrdinalIgnoreCase))
            {
                ShowStatus(status);
                return;
            }
            // An unsaved appointment (id below 1) has nothing to update in the database, so the
            // choice is kept locally without asking.
            if (id < 1)
            {
                // Not saved yet: just remember the choice.
                status = matcher.next;
                ShowStatus(matcher.next);
                return;
            }

            // The switch compares exact strings, so a value such as "cancelled" in lower case
            // takes the default arm and reads "mark as cancelled".
            var verb = matcher.next switch
            {
                "Active" => "mark as Active",
                "Completed" => "mark as Completed",
                "Hold" => "put on Hold",
                "Cancelled" => "mark as Cancelled",
                "Stand by" => "mark Stand by",
                "Locked Out" => "mark Locked Out",
                "Bump" => "mark as Bump",
                _ => "mark as " + matcher.next,
            };
            // The confirm button takes its color from the fourth element of the first matching
            // statuses entry. An empty or missing color falls back to the purple used elsewhere in
            // this file.
            var color = statuses.FirstOrDefault(matcher.MatchesNext).Item4;
            if (string.IsNullOrEmpty(color)) color = "#6D28D9";

            var answer = await Owner.AskChoice("Change appointment status?",
                "Change from " + status + " to " + matcher.next + "?\n\nThis updates the appointment in the database immediately.",
                new[] { ("yes", "Yes, " + verb, color), ("no", "Keep " + status, "#64748B") });
            // Any answer other than "yes" restores the displayed status.
            if (answer != "yes")
            {
                ShowStatus(status);
                return;
            }

            // status changes only after appt_status returns. If the call throws, the old status is
            // re-shown and the exception message appears in the error text.
            try
            {
                await Owner._api.Call("appt_status", new Dictionary<string, object> { ["id"] = id, ["status"] = matcher.next });
                status = matcher.next;
                ShowStatus(matcher.next);
                Owner.Toast("Appointment is now " + matcher.next + ".");
                // Matches any status beginning with "Cancel", such as "Cancelled". The offer to
                // cancel future visits comes only after the new status is saved.
                if (matcher.next.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase))
                    await Owner.OfferCancelFuture(id);
            }
            catch (Exception ex)
            {
                ShowStatus(status);
                error.Text = ex.Message;
                error.IsVisible = true;
            }
        }

        // Loads the client's properties and applies them on the UI thread.
        internal async Task LoadPropertiesAsync(string cid)
        {
            // Any failure is swallowed, leaving the properties as they were with no message.
            try
            {
                var applier = new RowsApplier { owner = this };
                var result = await Owner._api.Call("client_property", new Dictionary<string, object> { ["op"] = "list", ["client_id"] = cid });
                // If the editor token changed during the await, this result belongs to an older
                // editor and is discarded.
                if (token != Owner._editorToken) return;
                applier.rows = JsonFields.List(result, "properties");
                // The rows are set off the UI thread, and Apply then runs on it.
                await Dispatcher.UIThread.InvokeAsync(() => applier.Apply());
            }
            catch { }
        }

        // Loads the service catalog and, for an existing appointment, its full record.
        internal async Task LoadMetaAsync()
        {
            try
            {
                // The filler collects the meta response and the appointment record, and both are
                // applied in one UI-thread call.
                var filler = new ClientFormFiller { owner = this };
                filler.meta = await Owner._api.Call("appt_meta", null);
                if (token != Owner._editorToken) return;

                services.Clear();
                services.AddRange(JsonFields.Strings(filler.meta, "services"));
                popular.Clear();
                popular.AddRange(JsonFields.Strings(filler.meta, "popular"));
                catalog.Clear();
                // Builds (category, name) pairs from each group. If the groups yield no names,
                // every service is added with an empty category so the catalog is not empty while
                // services exist.
                foreach (var group in JsonFields.List(filler.meta, "groups"))
                {
                    var category = JsonFields.S(group, "category");
                    foreach (var name in JsonFields.Strings(group, "names"))
                        catalog.Add((category, name));
                }
                if (catalog.Count == 0)
                    foreach (var name in services)
                        catalog.Add(("", name));

                // Reset to default, so a new appointment, or a response with no "appointment"
                // property, applies with no record.
                filler.full = default;
                if (id > 0)
                {
                    var got = await Owner._api.Call("appt_get", new Dictionary<string, object> { ["id"] = id });
                    if (got.TryGetProperty("appointment", out var appointment))
                        filler.full = appointment;
                }
                // Checked again because appt_get is a second await during which the editor may
                // have changed.
                if (token != Owner._editorToken) return;
                await Dispatcher.UIThread.InvokeAsync(() => filler.Apply());
            }
            catch (Exception ex)
            {
                // Errors from either call or from parsing are shown on the UI thread. There is no
                // token check on this path.
                var display = new ErrorDisplay { owner = this, Error = ex };
                await Dispatcher.UIThread.InvokeAsync(() => display.Show());
            }
        }

        // Dialog for adding another service address to the client.
        async Task AddAddressAsync(int cid)
        {
            // Holds the client id, the input boxes, the window and the save button, so its Click
            // handlers can read them.
            var form = new AddressDialogHandlers { owner = this, ClientId = cid };
            form.label = Field("", 0); form.label.Watermark = "Cabin 2, Unit B, Lake house…";
            form.streetBox = Field("", 0); form.streetBox.Watermark = "Street address";
            form.code = Field("", 0); form.code.Watermark = "Gate, lockbox, door codes…";
            form.cityBox = Field("", 0); form.cityBox.Watermark = "City";
            form.stateBox = Field("", 0); form.stateBox.Watermark = "ST";
            // The state box accepts at most two characters, matching the "ST" watermark.
            form.stateBox.MaxLength = 2;
            form.zipBox = Field("", 0); form.zipBox.Watermark = "Zip";

            var copyBtn = new Button
            {
                Content = new TextBlock { Text = "Copy from main property", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6") },
                Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#6D28D9"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Clicking the copy button runs form.OnLoaded.
            copyBtn.Click += form.OnLoaded;

            // The city takes the remaining width, followed by an 8-pixel gap, with the state box
            // in a 64-pixel third column.
            var cityRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,64") };
            cityRow.Children.Add(form.cityBox);
            Grid.SetColumn(form.stateBox, 2);
            cityRow.Children.Add(form.stateBox);

            // Stored on form before the dialog is shown, so the handlers wired below share this
            // window.
            form.win = new Window
            {
                Title = "Add a service address", Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false, Background = Brushes.White,
            };

            var cancelBtn = new Button
            {
                Content = new TextBlock { Text = "Cancel", FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") },
                Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            form.saveBtn = new Button
            {
                Content = new TextBlock { Text = "Save", FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White },
                Background = BrushOf("#6D28D9"), BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            cancelBtn.Click += form.OnCancel;
            form.saveBtn.Click += form.OnSave;

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(form.saveBtn);

            // The zip box fills the left column, and the Cancel and Save buttons sit at their
            // natural width on the right.
            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 8, 0, 0) };
            footer.Children.Add(form.zipBox);
            Grid.SetColumn(buttons, 1);
            footer.Children.Add(buttons);

            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
            header.Children.Add(new TextBlock
            {
                Text = "Add a service address", FontSize = 16, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center,
            });
            Grid.SetColumn(copyBtn, 1);
            header.Children.Add(copyBtn);

            var body = new StackPanel { Spacing = 4 };
            body.Children.Add(header);
            body.Children.Add(Muted("NAME / UNIT"));
            body.Children.Add(form.label);
            body.Children.Add(Muted("ADDRESS"));
            body.Children.Add(form.streetBox);
            body.Children.Add(Muted("ACCESS CODES / LOCKBOX"));
            body.Children.Add(form.code);
            body.Children.Add(cityRow);
            body.Children.Add(footer);

            form.win.Content = new Border
            {
                BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
                Child = body,
            };
            // The address data is handled by the form's handlers, not by code after this await.
            await Owner.PopDialog(form.win);
        }
    }
}
