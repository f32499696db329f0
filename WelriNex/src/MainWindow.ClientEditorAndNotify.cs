/*
 * Nested helper classes of the main window hold the controls of a customer editor, a marketing
 * editor, a notification pane and a job list dialog, and handle their button and checkbox events.
 * Each keeps a back-reference to the window and works through its API call, Guard, Toast and
 * client-list refresh. Save handlers cache their async method in SaveDelegate on the first click
 * and pass it to Guard. Notification checkboxes write into window-level fields and set a dirty
 * flag, so a late server load cannot overwrite unsaved toggles until a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed class ClientEditor
    {
        public MainWindow Owner;
        public int ClientId;
        public TextBox first;
        public TextBox last;
        public TextBox email;
        public TextBox phone;
        public ComboBox phoneType;
        public TextBox address;
        public TextBox city;
        public TextBox state;
        public TextBox zip;
        public TextBox company;
        public ComboBox type;
        public ComboBox source;
        public TextBox notes;
        public TextBox access;
        public TextBox marketNotes;
        public TextBox beds;
        public TextBox baths;
        public TextBox SqftBox;
        public CheckBox pickup;
        public CheckBox ReturnKeysBox;
        public CheckBox bring;
        /// <summary>
        /// Read for the on-file email, first name and name; the snap field below is what gets
        /// turned into a job when the job editor opens.
        /// </summary>
        public JsonElement Client;
        public JsonElement snap;
        /// <summary>
        /// Null until the first save click; after that it holds the save method so Guard is given
        /// the same delegate each time.
        /// </summary>
        public Func<Task> SaveDelegate;

        internal async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(SaveDelegate ??= SaveClientAsync);
        }

        internal async Task SaveClientAsync()
        {
            // Every field is sent on each save: null text becomes "", an unchecked or
            // indeterminate checkbox becomes false, and bedrooms, bathrooms and sqft go as raw
            // text.
            await Owner._api.Call("client_save", new Dictionary<string, object>
            {
                ["id"] = ClientId,
                ["first_name"] = first.Text ?? "",
                ["last_name"] = last.Text ?? "",
                ["email"] = email.Text ?? "",
                ["phone"] = phone.Text ?? "",
                ["phone_type"] = SelectedTextOrDefault(phoneType, ""),
                ["address"] = address.Text ?? "",
                ["city"] = city.Text ?? "",
                ["state"] = state.Text ?? "",
                ["zip"] = zip.Text ?? "",
                ["company"] = company.Text ?? "",
                ["type"] = SelectedTextOrDefault(type, ""),
                ["marketing_source"] = SelectedTextOrDefault(source, ""),
                ["notes"] = notes.Text ?? "",
                ["access"] = access.Text ?? "",
                ["marketing_notes"] = marketNotes.Text ?? "",
                ["bedrooms"] = beds.Text ?? "",
                ["bathrooms"] = baths.Text ?? "",
                ["sqft"] = SqftBox.Text ?? "",
                ["pickup_keys"] = pickup.IsChecked.GetValueOrDefault(),
                ["return_keys"] = ReturnKeysBox.IsChecked.GetValueOrDefault(),
                ["bring_keys"] = bring.IsChecked.GetValueOrDefault(),
            });
            // Reached only if the call did not throw, so the toast and the list refresh follow a
            // completed save.
            Owner.Toast("Customer saved.");
            await Owner.FillClientRows();
        }

        internal void OnEmailClicked(object sender, RoutedEventArgs e)
        {
            // Checks the stored client, not the email box, so a typed but unsaved address is
            // ignored; "a@b" passes, an empty value fails.
            if (!JsonFields.S(Client, "email").Contains('@'))
            {
                Owner.Toast("No email on file.");
                return;
            }
            // With a first name of "Ana" the body starts as "Hi Ana," followed by a blank line.
            Owner.OpenCompose(JsonFields.S(Client, "email"), "", "Hi " + JsonFields.S(Client, "first") + ",\n\n");
        }

        internal async void OnComposeClicked(object sender, RoutedEventArgs e)
        {
            // Uses the current box values, unsaved edits included, joining only the non-blank
            // parts: "1 Main", blank city, "TX", "75001" gives "1 Main, TX, 75001".
            var map = new MapOpener
            {
                Owner = this,
                Address = string.Join(", ", new[] { address.Text, city.Text, state.Text, zip.Text }
                    .Where(s => !string.IsNullOrWhiteSpace(s))),
            };
            await Owner.Guard(map.OpenMap);
        }

        internal void OnOpenEditorClicked(object sender, RoutedEventArgs e)
        {
            Owner.ClosePop();
            // The new job is placed on today's date, formatted yyyy-MM-dd, in a fixed 9:00 to
            // 11:00 AM slot.
            Owner.OpenEditor(ClientJob(snap), DateTime.Today.ToString("yyyy-MM-dd"), "9:00 AM", "11:00 AM");
        }
    }

    /// <summary>
    /// Binds an address to a parameterless method so it can be passed to Guard as a
    /// Func&lt;Task&gt;.
    /// </summary>
    private sealed class MapOpener
    {
        public string Address;
        public ClientEditor Owner;

        internal Task OpenMap()
        {
            // The label comes from the stored client's "name" field.
            return Owner.Owner.OpenAddressAsync(Address, JsonFields.S(Owner.Client, "name"));
        }
    }

    private sealed class MarketingEditor
    {
        public MainWindow Owner;
        public JsonElement Client;
        public int ClientId;
        public ComboBox type;
        public ComboBox source;
        public TextBox notes;
        public Func<Task> SaveDelegate;

        internal async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(SaveDelegate ??= SaveMarketingAsync);
        }

        internal async Task SaveMarketingAsync()
        {
            // Only type, source and marketing notes are sent, through SaveClientFields, which is
            // also given the stored client.
            await Owner.SaveClientFields(Client, ClientId, new Dictionary<string, object>
            {
                ["type"] = SelectedTextOrDefault(type, ""),
                ["marketing_source"] = SelectedTextOrDefault(source, ""),
                ["marketing_notes"] = notes.Text ?? "",
            });
            Owner.Toast("Marketing saved.");
            await Owner.FillClientRows();
        }
    }

    private sealed class NotifyPaneState
    {
        public MainWindow Owner;
        public CheckBox mail;
        public CheckBox sms;
        public int ClientId;
        public TextBlock mod;
        public TextBlock status;
        /// <summary>
        /// Compared with the window's notify token to drop responses that belong to an older load.
        /// </summary>
        public int token;
        public Action<bool> setKeep;

        internal void OnMailToggled(object sender, RoutedEventArgs e)
        {
            // Writes the window-level value, not just the checkbox, and marks it dirty so
            // LoadNotifyAsync will not overwrite it.
            Owner._ceMail = mail.IsChecked.GetValueOrDefault();
            Owner._ceNotifyDirty = true;
        }

        internal void OnSmsToggled(object sender, RoutedEventArgs e)
        {
            Owner._ceSms = sms.IsChecked.GetValueOrDefault();
            Owner._ceNotifyDirty = true;
        }

        /// <summary>
        /// Does its work synchronously and returns an already completed task.
        /// </summary>
        internal Task SetKeepAsync(bool on)
        {
            Owner._ceKeep = on;
            Owner._ceNotifyDirty = true;
            return Task.CompletedTask;
        }

        internal void OnCustomSmsClicked(object sender, RoutedEventArgs e)
        {
            Owner.OpenSmsCustom(ClientId, mod);
        }

        internal async void OnSaveNotifyClicked(object sender, RoutedEventArgs e)
        {
            // Clears the previous status so an old message is not shown while the call runs.
            status.Text = "";
            try
            {
                // The three values sent come from the window fields, not read from the checkboxes
                // here.
                var x = await Owner._api.Call("client_notify", new Dictionary<string, object>
                {
                    ["op"] = "save", ["client_id"] = ClientId,
                    ["notify_email"] = Owner._ceMail, ["notify_sms"] = Owner._ceSms,
                    ["notify_retention"] = Owner._ceKeep,
                    ["notify_email_present"] = 1, ["notify_sms_present"] = 1,
                    ["notify_retention_present"] = 1,
                });
                // Cleared only on success; after a failure the flag stays set and a pending load
                // still will not overwrite the toggles.
                Owner._ceNotifyDirty = false;
                // "modified" counts as set when the reply holds it as integer 1 or as boolean
                // true.
                mod.Text = (JsonFields.I(x, "modified") == 1 || JsonFields.B(x, "modified")) ? "(modified from default)" : "";
                status.Text = "Saved.";
                status.Foreground = BrushOf("#059669");
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.Foreground = BrushOf("#BE123C");
            }
        }

        internal async Task LoadNotifyAsync()
        {
            var d = await Owner._api.Call("client_notify", new Dictionary<string, object> { ["op"] = "get", ["client_id"] = ClientId });
            // The reply is dropped if a newer load started, the user toggled anything, or the
            // window now shows a different client.
            if (token != Owner._ceNotifyToken || Owner._ceNotifyDirty || Owner._ceNotifyClient != ClientId) return;
            Owner._ceMail = JsonFields.B(d, "notify_email");
            Owner._ceSms = JsonFields.B(d, "notify_sms");
            Owner._ceKeep = JsonFields.B(d, "notify_retention");
            mail.IsChecked = Owner._ceMail;
            sms.IsChecked = Owner._ceSms;
            // Retention is pushed through the setKeep callback because this class holds no control
            // for it.
            setKeep(Owner._ceKeep);
            mod.Text = (JsonFields.I(d, "modified") == 1 || JsonFields.B(d, "modified")) ? "(modified from default)" : "";
        }

        internal async Task RefreshNotifyAsync()
        {
            var d = await Owner._api.Call("client_notify", new Dictionary<string, object> { ["op"] = "get", ["client_id"] = ClientId });
            // Checks only the token and updates only the label, so unsaved checkbox state is left
            // alone even when dirty.
            if (token != Owner._ceNotifyToken) return;
            mod.Text = (JsonFields.I(d, "modified") == 1 || JsonFields.B(d, "modified")) ? "(modified from default)" : "";
        }
    }

    private sealed partial class JobListDialog
    {
        public Window win;
        public MainWindow Owner;
        public int ClientId;
        public TextBlock mod;
        public StackPanel list;
        public TextBlock err;

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            win.Close();
        }
    }
}
