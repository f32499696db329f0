/*
 * Nested helper classes carry captured values (the owning window, client, staff or property ids,
 * editor widgets) into click handlers and delegates for the staff editor, work-order and estimate
 * openers, and the client property list and dialog. Each handler reads its fields and either calls
 * the owner's `_api` or sets the owner's desk fields, then closes a popup or sheet and re-renders.
 * For properties, `RenderProperties` is handed around as the repaint callback, so each server
 * response that returns a `properties` list redraws the panel from that list.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.Input;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the staff editor's widgets and loaded profile; `SaveAsync` reads every widget only at
    /// save time, so edits made up to the click are sent.
    /// </summary>
    private sealed class StaffEditorState
    {
        /// <summary>
        /// Comma-separated ids of preferred staff, parsed into positive integers by `SaveAsync`.
        /// </summary>
        public TextBox mates;
        public MainWindow Owner;
        public int StaffId;
        public TextBox first;
        public TextBox last;
        public TextBox title;
        public TextBox email;
        public TextBox phone;
        public TextBox address;
        public TextBox DateOfBirthBox;
        public TextBox hire;
        public TextBox EmergencyContactNameBox;
        public TextBox EmergencyContactPhoneBox;
        public TextBox rate;
        public TextBox color;
        public TextBox notes;
        public ComboBox status;
        public ComboBox EmploymentTypeCombo;
        public TextBox SsnBox;
        public CheckBox clear;
        public TextBox pass;
        /// <summary>
        /// Left as a default element when no profile is loaded, which is why `ReadField` checks
        /// `ValueKind` before reading.
        /// </summary>
        public JsonElement Profile;

        /// <summary>
        /// Sends one `save` op with all fields, then closes the popup, shows a toast and redraws
        /// the staff board; if `Call` throws, these later steps are skipped and the popup stays
        /// open.
        /// </summary>
        internal async Task SaveAsync()
        {
            var parser = new IntParser();
            // Example: "3, x,,7,-2" splits into "3","x","7","-2", parses to 3,0,7,-2, and the
            // filter keeps [3,7]; unparsable and non-positive entries are dropped.
            int[] preferred = (mates.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(parser.TryParseInt).Where(n => n > 0).ToArray();
            // Null box text becomes "" except `pay_rate`, which falls back to "0"; a combo with
            // nothing selected, or with a non-string item, sends "Active" or "Hourly"; `clear_ssn`
            // is true only when the box is checked, so null counts as false.
            var r = await Owner._api.Call("staff", new Dictionary<string, object> { ["op"] = "save", ["id"] = StaffId,
                ["staff"] = new Dictionary<string, object> {
                    ["first"] = first.Text ?? "", ["last"] = last.Text ?? "", ["title"] = title.Text ?? "",
                    ["email"] = email.Text ?? "", ["phone"] = phone.Text ?? "", ["address"] = address.Text ?? "",
                    ["date_of_birth"] = DateOfBirthBox.Text ?? "", ["hire_date"] = hire.Text ?? "",
                    ["emergency_contact_name"] = EmergencyContactNameBox.Text ?? "", ["emergency_contact_phone"] = EmergencyContactPhoneBox.Text ?? "",
                    ["pay_rate"] = rate.Text ?? "0", ["color"] = color.Text ?? "",
                    ["notes"] = notes.Text ?? "", ["status"] = status.SelectedItem as string ?? "Active",
                    ["employment_type"] = EmploymentTypeCombo.SelectedItem as string ?? "Hourly", ["ssn"] = SsnBox.Text ?? "",
                    ["clear_ssn"] = clear.IsChecked == true, ["login_password"] = pass.Text ?? "",
                    ["preferred_ids"] = preferred
                } });
            Owner.ClosePop();
            // The server's `message` is preferred; an empty one falls back to "Staff saved.".
            Owner.Toast(JsonFields.S(r, "message").Length > 0 ? JsonFields.S(r, "message") : "Staff saved.");
            await Owner.RenderStaffBoard();
        }

        /// <summary>
        /// Returns "" when `Profile` is not a JSON object, including the default undefined element.
        /// </summary>
        internal string ReadField(string k) => Profile.ValueKind == JsonValueKind.Object ? JsonFields.S(Profile, k) : "";
    }

    private sealed class IntParser
    {
        /// <summary>
        /// Overwritten by each call, so one parser is not safe to share across threads; its value
        /// after a call is the last parse only.
        /// </summary>
        public int result;

        /// <summary>
        /// Failure returns 0, the same as parsing "0"; callers that filter for n &gt; 0 drop both.
        /// </summary>
        internal int TryParseInt(string x) => int.TryParse(x, out result) ? result : 0;
    }

    private sealed class WorkOrderOpenContext
    {
        public MainWindow Owner;
        public int clientId;

        /// <summary>
        /// Each call makes a new closure object, so each row's action keeps its own work-order id
        /// while sharing this context's owner and client.
        /// </summary>
        internal Action BuildWorkOrderOpener(JsonElement w)
        {
            var opener = new WorkOrderOpenClosure { Parent = this, WorkOrderId = JsonFields.I(w, "id") };
            return opener.OpenWorkOrders;
        }
    }

    private sealed class WorkOrderOpenClosure
    {
        public int WorkOrderId;
        public WorkOrderOpenContext Parent;

        /// <summary>
        /// Sets the work order and zeroes `_billAppt`, records a "Work orders" back target for this
        /// client, closes the popup, and then starts the desk render through `Guard` without
        /// awaiting it.
        /// </summary>
        internal void OpenWorkOrders()
        {
            var owner = Parent.Owner;
            owner._billWo = WorkOrderId;
            owner._billAppt = 0;
            owner.ArmWorkBack("client", Parent.clientId, "Work orders");
            owner.ClosePop();
            owner.Guard(new Func<Task>(owner.RenderWorkOrderDesk));
        }
    }

    private sealed class EstimateOpenContext
    {
        public MainWindow Owner;
        public int clientId;
        public string name;

        /// <summary>
        /// Starts a new estimate: `_estId` is 0 while the client id and name are preset and editing
        /// is switched on.
        /// </summary>
        internal async void OnOpenEstimateClick(object? sender, RoutedEventArgs e)
        {
            Owner.CloseClientSheet();
            Owner._estId = 0;
            Owner._estClient = clientId;
            Owner._estClientName = name;
            Owner._estEditing = true;
            await Owner.Guard(new Func<Task>(Owner.RenderEstimateDesk));
        }

        internal Action BuildEstimateOpener(JsonElement e)
        {
            // `Clone` makes the element independent of the document it came from, so the action
            // can still read it after that document is disposed.
            var opener = new EstimateSnapshotOpener { Parent = this, snap = e.Clone() };
            return opener.OpenEstimate;
        }
    }

    private sealed class EstimateSnapshotOpener
    {
        public JsonElement snap;
        public EstimateOpenContext Parent;

        internal void OpenEstimate()
        {
            int id = JsonFields.I(snap, "id");
            // Falls back to `estimate_id` when `id` gives less than 1; if both do, a toast
            // explains and nothing opens.
            if (id < 1) id = JsonFields.I(snap, "estimate_id");
            if (id < 1) { Parent.Owner.Toast("This estimate has no id on file."); return; }
            var owner = Parent.Owner;
            owner.CloseClientSheet();
            owner._estId = id;
            // Unlike the new-estimate path, the client id and name are cleared and only `_estId`
            // identifies what to open.
            owner._estClient = 0;
            owner._estClientName = "";
            owner._estEditing = true;
            owner.Guard(new Func<Task>(owner.RenderEstimateDesk));
        }
    }

    private sealed partial class PropertyListPanel
    {
        /// <summary>
        /// Panel whose children are rebuilt from scratch on every render.
        /// </summary>
        public StackPanel host;
        public MainWindow Owner;
        public int clientId;
        // The main property's address, city, state, zip and access, for "Copy from main property".
        public Func<(string, string, string, string, string)> main;

        /// <summary>
        /// Clears the host and redraws the add button plus one row per property; dialogs and row
        /// actions call it back with the server's updated list.
        /// </summary>
        internal void RenderProperties(List<JsonElement> list)
        {
            host.Children.Clear();
            var add = new Button
            {
                Content = new TextBlock { Text = "+ Add property", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = Brushes.White },
                Background = BrushOf("#6D28D9"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 4),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            add.Click += OnAddPropertyClick;
            host.Children.Add(add);
            // With no extra properties, only the add button and a hint are shown.
            if (list.Count == 0)
            {
                host.Children.Add(new TextBlock { Text = "Only the primary address is on file. Add cabins, units, or extra sites here.", FontSize = 12, Foreground = BrushOf("#94A3B8"), TextWrapping = TextWrapping.Wrap });
                return;
            }
            foreach (var c in list)
            {
                // Each row gets its own context with a cloned element, so its handlers keep that
                // row's data after the list is reused.
                var item = new PropertyItemContext { Parent = this, Property = c.Clone() };
                // Joins only non-empty parts: address "12 Oak", city "", state "ME", zip "" gives
                // "12 Oak, ME"; all empty shows "No address".
                string where = string.Join(", ", new[] { JsonFields.S(item.Property, "address"), JsonFields.S(item.Property, "city"), JsonFields.S(item.Property, "state"), JsonFields.S(item.Property, "zip") }.Where(s => s.Length > 0));
                string access = JsonFields.S(item.Property, "access_details");
                string label = JsonFields.S(item.Property, "label");
                if (label.Length == 0) label = "Property";
                // Either flag marks the row primary; such a row gets a suffix on its label and no
                // "Primary" button.
                bool primary = JsonFields.B(item.Property, "primary") || JsonFields.B(item.Property, "is_primary");
                if (primary) label += "  ·  Primary";
                var modify = MakeTagButton("Modify", "#5B21B6", "#C4B5FD");
                var makePrimary = MakeTagButton("Primary", "#5B21B6", "#C4B5FD");
                var remove = MakeTagButton("Remove", "#B91C1C", "#FECACA");
                // Set before the handlers are wired; they read `pid` when clicked.
                item.pid = JsonFields.I(item.Property, "id");
                modify.Click += item.OnModifyClick;
                makePrimary.Click += item.OnSetPrimaryClick;
                remove.Click += item.OnRemoveClick;
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
                actions.Children.Add(modify);
                if (!primary) actions.Children.Add(makePrimary);
                actions.Children.Add(remove);
                // Text fills the star column and the action buttons sit in the auto-width column
                // on the right.
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 4) };
                var text = new StackPanel { Spacing = 1 };
                text.Children.Add(new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#1E1B4B"), TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = where.Length > 0 ? where : "No address", FontSize = 11, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
                text.Children.Add(new TextBlock { Text = access.Length > 0 ? "Key  " + access : "No access code", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(access.Length > 0 ? "#B45309" : "#94A3B8"), TextWrapping = TextWrapping.Wrap });
                grid.Children.Add(text);
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);
                host.Children.Add(new Border { BorderBrush = BrushOf("#EDE9FE"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 2, 0, 4), Child = grid });
            }
        }

        internal void OnAddPropertyClick(object? sender, RoutedEventArgs e)
        {
            // A null property tells the dialog to create a new one.
            Owner.OpenPropertyDialog(clientId, null, main, RenderProperties);
        }
    }

    private sealed class PropertyItemContext
    {
        public JsonElement Property;
        public int pid;
        public PropertyListPanel Parent;
        /// <summary>
        /// Created on first click and reused, so repeated clicks pass `Guard` the same delegate.
        /// </summary>
        public Func<Task>? SetPrimaryDelegate;

        internal void OnModifyClick(object? sender, RoutedEventArgs e)
        {
            Parent.Owner.OpenPropertyDialog(Parent.clientId, Property, Parent.main, Parent.RenderProperties);
        }

        internal async void OnSetPrimaryClick(object? sender, RoutedEventArgs e)
        {
            await Parent.Owner.Guard(SetPrimaryDelegate ??= new Func<Task>(SetPrimaryAsync));
        }

        internal async Task SetPrimaryAsync()
        {
            var r = await Parent.Owner._api.Call("client_property", new Dictionary<string, object> { ["op"] = "primary", ["client_id"] = Parent.clientId, ["property_id"] = pid });
            // Repaints from the `properties` list returned by the server, so the panel matches
            // server order and primary flags.
            Parent.RenderProperties(JsonFields.List(r, "properties")); Parent.Owner.Toast("Primary property updated.");
        }

        internal void OnRemoveClick(object? sender, RoutedEventArgs e)
        {
            // Removal goes through a confirmation with the property's label instead of deleting
            // directly.
            Parent.Owner.ConfirmPropertyRemove(Parent.clientId, pid, JsonFields.S(Property, "label"), Parent.RenderProperties);
        }
    }

    private sealed class PropertyDialogContext
    {
        public MainWindow Owner;
        public int clientId;
        public int pid;
        /// <summary>
        /// Repaint callback for the property list, normally `PropertyListPanel.RenderProperties`.
        /// </summary>
        public Action<List<JsonElement>> paint;
        public Func<Task>? DeleteDelegate;

        internal void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Owner.ClosePropDialog();
        }

        internal async void OnDeleteClick(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(DeleteDelegate ??= new Func<Task>(DeletePropertyAsync));
        }

        internal async Task DeletePropertyAsync()
        {
            // The dialog closes only after the call succeeds; the list is then repainted from the
            // server's returned list and a toast follows.
            var r = await Owner._api.Call("client_property", new Dictionary<string, object> { ["op"] = "delete", ["client_id"] = clientId, ["property_id"] = pid });
            Owner.ClosePropDialog();
            paint(JsonFields.List(r, "properties"));
            Owner.Toast("Property removed.");
        }
    }

    private sealed partial class PropertyDialogState
    {
        /// <summary>
        /// Fields of the property dialog: its six text boxes, the target client and property ids,
        /// the list repaint callback, whether an existing property is being edited, and a cached
        /// delegate for `Guard`.
        /// </summary>
        public TextBox address;
        public TextBox city;
        public TextBox state;
        public TextBox zip;
        public TextBox access;
        public TextBox label;
        public MainWindow Owner;
        public int clientId;
        public int pid;
        public Action<List<JsonElement>> paint;
        public bool editing;
        public Func<Task>? CachedDelegate;
    }
}
