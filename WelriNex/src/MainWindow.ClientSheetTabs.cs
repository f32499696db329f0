/*
 * Supplies small helper classes for MainWindow's client sheet, each holding the values one handler
 * needs so that its methods can be wired directly as event handlers or Func<Task> delegates.
 * ClientSheetContext holds the sheet's state: tab names in display order, pane factories, panes
 * already built, and the current index. SelectTab wraps the index, builds a pane or reuses the
 * cached one, shows it in host and restyles the tab buttons. Saving goes OnSaveClicked, then
 * Guard, then SaveDetailsAsync, which runs whatever save delegate a form registered through
 * SetSaveDetails, refreshes the client rows and reopens the sheet. The other classes capture an id
 * or a JSON snapshot and forward a click to MainWindow, usually closing the sheet first.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------------- Customer portal tab --------------------
    private sealed partial class ClientFormScope
    {
        /// <summary>
        /// Sends the portal "save" op with the form's fields, sending null text as an empty string;
        /// the toast and the row refresh run only if the call completes without throwing.
        /// </summary>
        internal async Task SavePortalProfile()
        {
            await Owner._api.Call("portal", new()
            {
                ["op"] = "save", ["id"] = id,
                ["first_name"] = first.Text ?? "",
                ["last_name"] = last.Text ?? "",
                ["phone"] = phone.Text ?? "",
                ["client_id"] = clientId.Text ?? "",
            });
            Owner.Toast("Portal profile saved.");
            await Owner.FillClientRows();
        }
    }

    /// <summary>
    /// Binds a client id so OpenClientEditor can be passed as a parameterless delegate; the empty
    /// tab argument asks for no particular tab.
    /// </summary>
    private sealed class ClientEditorOpener
    {
        public int ClientId;
        public ClientFormScope Owner;

        internal Task OpenClientEditor()
        {
            return Owner.Owner.OpenClientEditor(ClientId, "");
        }
    }

    private sealed class ClientSheetContext
    {
        public MainWindow Owner;
        /// <summary>
        /// Pane factories keyed by tab name; built caches their results so each pane is created at
        /// most once per sheet.
        /// </summary>
        public Dictionary<string, Func<Control>> views;
        public JsonElement client;
        public JsonElement data;
        public int RecordId;
        public JsonElement detailSnap;
        public List<JsonElement> propSnap;
        public List<JsonElement> phoneSnap;
        public Func<Task>? saveDetails;
        /// <summary>
        /// Tab names in display order; index points into it, and winTabs, tabBody and tabIdle are
        /// read with the same positions.
        /// </summary>
        public string[] order;
        public Dictionary<string, Control> built;
        public Button[]? winTabs;
        public string[] tabBody;
        public int index;
        public Border host;
        public ScrollViewer? pageScroll;
        public string[] tabIdle;
        public string tab;
        public Action<Func<Task>>? SaveDetailsSetter;
        public Func<Task>? GuardedSave;

        internal void OnCloseSheetClicked(object? sender, RoutedEventArgs e)
        {
            Owner.CloseClientSheet();
        }

        internal void RegisterView(string name, Func<Control> view)
        {
            views[name] = view;
        }

        internal Control BuildAppointmentsPane()
        {
            var panel = new StackPanel { Spacing = 8 };
            var newButton = new Button
            {
                Content = new TextBlock { Text = "+ New Appointment", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 14 },
                Background = BrushOf("#2563EB"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            newButton.Classes.Add("quiet");
            // Clone gives the handler a JsonElement that stays usable after the source
            // JsonDocument is gone.
            var clickContext = new AppointmentClickContext { Owner = this, snapClient = client.Clone() };
            newButton.Click += clickContext.OnNewAppointmentClicked;
            panel.Children.Add(newButton);
            // Rows and row actions come from the same list in the same order, so clicking row i
            // opens appointment i.
            var appointments = JsonFields.List(data, "appointments");
            panel.Children.Add(Owner.EditorTable(
                new[] { "DATE", "TIME", "SERVICE", "TEAM", "STATUS" },
                appointments.Select(a => new Control[]
                {
                    CellText(Pretty(JsonFields.S(a, "date"))),
                    CellText(JsonFields.S(a, "time") + (JsonFields.S(a, "end").Length > 0 ? " – " + JsonFields.S(a, "end") : "")),
                    CellText(JsonFields.S(a, "service")),
                    CellText(JsonFields.S(a, "provider").Length > 0 ? JsonFields.S(a, "provider") : "Unassigned"),
                    CellText(JsonFields.S(a, "status")),
                }),
                appointments.Select(CreateAppointmentAction).ToList(),
                "No appointments yet."));
            return panel;
        }

        internal Action CreateAppointmentAction(JsonElement appointment)
        {
            // Each row gets its own opener holding a cloned copy of its appointment.
            var opener = new SnapshotEditorOpener { Owner = this, snap = appointment.Clone() };
            return opener.OpenSnapshotEditor;
        }

        internal Control BuildInvoicePane()
        {
            return Owner.InvoicePane(RecordId, JsonFields.List(data, "invoices"));
        }

        internal Control BuildMarketingPane()
        {
            return Owner.MarketingPane(client, RecordId);
        }

        internal Control BuildCreditPane()
        {
            return Owner.CreditPane(RecordId, data);
        }

        internal Control BuildNotifyPane()
        {
            return Owner.NotifyPane(client, RecordId);
        }

        internal Control BuildPortalPane()
        {
            // A client with no "portal" property passes a default JsonElement, whose ValueKind is
            // Undefined.
            return Owner.PortalClientPane(client, RecordId, data.TryGetProperty("portal", out var portal) ? portal : default);
        }

        internal Control BuildWorkPane()
        {
            return Owner.WorkPane(RecordId, JsonFields.List(data, "work_orders"));
        }

        internal Control BuildReviewPane()
        {
            return Owner.ReviewPane(client, JsonFields.List(data, "review_links"));
        }

        internal Control BuildEstimatePane()
        {
            return Owner.EstimatePane(RecordId, JsonFields.S(client, "name"), JsonFields.List(data, "estimates"), JsonFields.S(client, "email"), JsonFields.S(client, "first"));
        }

        internal Control BuildPhoneForm()
        {
            // The ??= keeps one setter delegate, so every build of this form hands over the same
            // instance.
            return Owner.PhoneClientForm(detailSnap, RecordId, propSnap, phoneSnap, SaveDetailsSetter ??= SetSaveDetails);
        }

        internal void SetSaveDetails(Func<Task> save)
        {
            saveDetails = save;
        }

        /// <summary>
        /// Builds the pane for position i on first request and returns the cached control
        /// afterwards, so edits made in a pane survive switching tabs.
        /// </summary>
        internal Control GetOrBuildPane(int i)
        {
            string name = order[i];
            if (!built.TryGetValue(name, out var pane))
            {
                pane = views[name]();
                built[name] = pane;
            }
            return pane;
        }

        internal void ApplyTabStyles()
        {
            // Without tab buttons nothing is restyled, not even the host background.
            if (winTabs == null) return;
            var body = BrushOf(tabBody[index]);
            host.Background = body;
            if (pageScroll != null) pageScroll.Background = body;
            for (int i = 0; i < winTabs.Length; i++)
            {
                bool active = i == index;
                var tabButton = winTabs[i];
                // The active tab takes its body colour, a thicker border, a -2 bottom margin and
                // ZIndex 2, so it draws over the strip and joins the body below it; idle tabs sit
                // 4 pixels lower, behind it.
                tabButton.Background = BrushOf(active ? tabBody[i] : tabIdle[i]);
                tabButton.BorderBrush = BrushOf(active ? "#6D28D9" : "#DDD6FE");
                tabButton.BorderThickness = active ? new Thickness(1.5, 1.5, 1.5, 0) : new Thickness(1, 1, 1, 0);
                tabButton.Margin = active ? new Thickness(0, 2, 4, -2) : new Thickness(0, 4, 4, 0);
                tabButton.ZIndex = active ? 2 : 0;
                if (tabButton.Content is TextBlock label)
                {
                    label.Foreground = BrushOf(active ? "#5B21B6" : "#4B5563");
                    label.FontWeight = active ? FontWeight.ExtraBold : FontWeight.SemiBold;
                }
            }
        }

        internal void SelectTab(int next)
        {
            // Wraps in both directions: with 5 tabs, next = -1 gives (-1 + 5) % 5 = 4 and next = 5
            // gives 0. order must not be empty, since a modulo by zero throws.
            int wrapped = (next % order.Length + order.Length) % order.Length;
            index = wrapped;
            var pane = GetOrBuildPane(wrapped);
            Release(pane);
            host.Child = pane;
            ApplyTabStyles();
        }

        internal void OnCloseSheetPressed(object? sender, RoutedEventArgs e)
        {
            Owner.CloseClientSheet();
        }

        internal async void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            // Caches the method group in GuardedSave so the same delegate reaches Guard on every
            // click.
            await Owner.Guard(GuardedSave ??= SaveDetailsAsync);
        }

        internal async Task SaveDetailsAsync()
        {
            // The Details pane has to exist before saving, because a pane's build is what can
            // register saveDetails. order must contain "Details", or IndexOf returns -1 and the
            // lookup fails.
            if (!built.ContainsKey("Details"))
                GetOrBuildPane(Array.IndexOf(order, "Details"));
            // If no form has registered a save delegate, the save silently does nothing, with no
            // toast and no refresh.
            if (saveDetails == null) return;
            await saveDetails();
            Owner.Toast("Customer saved.");
            await Owner.FillClientRows();
            // The sheet is read again on this tab, so the cached panes (Marketing's type and
            // notes) do not hold, and resend, what the record was before this save.
            await Owner.OpenClientEditor(RecordId, order[index]);
        }

        internal bool IsActiveTab(string s)
        {
            // Case-insensitive, so "details" matches "Details"; a null tab never matches.
            return s.Equals(tab, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class AppointmentClickContext
    {
        public JsonElement snapClient;
        public ClientSheetContext Owner;

        internal async void OnNewAppointmentClicked(object? sender, RoutedEventArgs e)
        {
            // Starts from the snapshot taken when the pane was built, in case the fresh read
            // fails.
            var opened = snapClient;
            try
            {
                var result = await Owner.Owner._api.Call("client_open", new() { ["id"] = JsonFields.I(snapClient, "id") });
                // The fresh client is used only when the reply holds a JSON object; any exception
                // is swallowed and the snapshot is kept.
                if (result.TryGetProperty("client", out var fresh) && fresh.ValueKind == JsonValueKind.Object)
                    opened = fresh.Clone();
            }
            catch
            {
            }
            Owner.Owner.CloseClientSheet();
            // The new appointment defaults to today from 9:00 AM to 11:00 AM.
            Owner.Owner.OpenEditor(ClientJob(opened), DateTime.Today.ToString("yyyy-MM-dd"), "9:00 AM", "11:00 AM");
        }
    }

    private sealed class SnapshotEditorOpener
    {
        public JsonElement snap;
        public ClientSheetContext Owner;

        internal void OpenSnapshotEditor()
        {
            // Closes the sheet, then opens the editor at the appointment's own date, start and
            // end.
            Owner.Owner.CloseClientSheet();
            Owner.Owner.OpenEditor(snap, JsonFields.S(snap, "date"), JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
        }
    }

    private sealed class TabButtonContext
    {
        public int Index;
        public ClientSheetContext Owner;

        internal void OnTabClicked(object? sender, RoutedEventArgs e)
        {
            Owner.SelectTab(Index);
        }
    }

    private sealed class PaymentClickContext
    {
        public int snapPay;
        public ClientSheetContext Owner;

        internal async void OnApplyPaymentClicked(object? sender, RoutedEventArgs e)
        {
            var window = Owner.Owner;
            // An id below 1 means there is no open invoice, so only a toast is shown.
            if (snapPay < 1)
            {
                window.Toast("No open invoice to apply this payment to.");
                return;
            }
            // The billing fields are set before the sheet closes and the invoice desk is rendered,
            // with the appointment cleared to 0 and payment mode turned on.
            window.ArmInvoiceBack("client", Owner.RecordId, "Details");
            window._billInvoice = snapPay;
            window._billAppt = 0;
            window._billPay = true;
            window.CloseClientSheet();
            await window.Guard(window.RenderInvoiceDesk);
        }
    }

    /// <summary>
    /// Captures one staff row's ids, names and snapshot, so each DashLink added to bar gets a
    /// parameterless action.
    /// </summary>
    private sealed class StaffCardState
    {
        public MainWindow Owner;
        public int RowId;
        public string name;
        public int staffId;
        public string staffName;
        public JsonElement StaffSnapshot;
        public WrapPanel bar;

        internal Task OpenAvailability()
        {
            return Owner.OpenStaffAvailability(RowId, name);
        }

        internal Task OpenSchedule()
        {
            return Owner.OpenStaffSchedule(staffId, staffName);
        }

        internal Task OpenStaffEditorTask()
        {
            // The editor opens synchronously, and a completed task is returned so the method fits
            // the Func<Task> that DashLink takes.
            Owner.OpenStaffEditor(StaffSnapshot);
            return Task.CompletedTask;
        }

        internal Task RemoveStaffRow()
        {
            return Owner.RemoveStaff(RowId, name);
        }

        internal void AddDashLink(string label, Func<Task> go)
        {
            bar.Children.Add(Owner.DashLink(label, go));
        }
    }

    private sealed class PointerActionHandler
    {
        public Action Callback;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Marking the press handled stops it bubbling to handlers on parent controls before
            // the callback runs.
            e.Handled = true;
            Callback();
        }
    }

    private sealed class ClientEditorForm
    {
        public MainWindow Owner;
        public int ClientId;
        public TextBox first;
        public TextBox last;
        public TextBox email;
        public TextBox phone;
        public ComboBox phoneType;
        public TextBox address;
        public TextBox descriptor;
        public TextBox city;
        public TextBox state;
        public TextBox zip;
        public JsonElement ClientSnapshot;
        public ComboBox type;
        public ComboBox source;
        public TextBox notes;
        public TextBox access;
        public CheckBox pickup;
        public CheckBox ReturnKeysCheck;
        public CheckBox bring;

        internal async Task SaveClientAsync()
        {
            // Company, marketing notes, bedrooms, bathrooms and sqft come from ClientSnapshot
            // rather than the form, so they are sent back unchanged. Null text becomes "", and an
            // unset checkbox counts as false.
            await Owner._api.Call("client_save", new()
            {
                ["id"] = ClientId,
                ["first_name"] = first.Text ?? "",
                ["last_name"] = last.Text ?? "",
                ["email"] = email.Text ?? "",
                ["phone"] = phone.Text ?? "",
                ["phone_type"] = SelectedTextOrDefault(phoneType, ""),
                ["address"] = address.Text ?? "",
                ["address_descriptor"] = descriptor.Text ?? "",
                ["city"] = city.Text ?? "",
                ["state"] = state.Text ?? "",
                ["zip"] = zip.Text ?? "",
                ["company"] = JsonFields.S(ClientSnapshot, "company"),
                ["type"] = SelectedTextOrDefault(type, ""),
                ["marketing_source"] = SelectedTextOrDefault(source, ""),
                ["notes"] = notes.Text ?? "",
                ["access"] = access.Text ?? "",
                ["marketing_notes"] = JsonFields.S(ClientSnapshot, "marketing_notes"),
                ["bedrooms"] = JsonFields.S(ClientSnapshot, "bedrooms"),
                ["bathrooms"] = JsonFields.S(ClientSnapshot, "bathrooms"),
                ["sqft"] = JsonFields.S(ClientSnapshot, "sqft"),
                ["pickup_keys"] = pickup.IsChecked.GetValueOrDefault(),
                ["return_keys"] = ReturnKeysCheck.IsChecked.GetValueOrDefault(),
                ["bring_keys"] = bring.IsChecked.GetValueOrDefault(),
            });
        }

        internal (string, string, string, string, string) GetAddressParts()
        {
            // Returns address, city, state, zip and access in that order, with null text as "".
            return (address.Text ?? "", city.Text ?? "", state.Text ?? "", zip.Text ?? "", access.Text ?? "");
        }
    }
}
