/*
 * Holds the nested helper classes behind MainWindow's appointment editor: customer search and
 * quick-create, filling the form from a record, adding a service address, service and team
 * pickers, and keeping time fields in sync. Each helper keeps an AppointmentCommands owner and
 * writes straight into its controls and fields. ClientLookupPanel runs a debounced search: each
 * keystroke calls PickFindContact, which waits, asks the API through "appt_clients" and lists
 * clickable rows. Clicking a row or saving a new client sends the client's JSON through
 * ApplyClient, which fills the form and starts loading that client's properties. Several helpers
 * raise a flag such as fillingFind, suppressTeam or sync around their own writes, so the matching
 * change handler returns early instead of looping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------- native quick-create: customer search + hits ----------
    private sealed partial class ClientLookupPanel
    {
        public AppointmentCommands owner;
        public TextBox find;
        public StackPanel hits;
        public ScrollViewer hitScroll;
        public StackPanel addPanel;
        public TextBox FirstNameBox;
        public TextBox LastNameBox;
        public TextBox PhoneBox;
        public TextBox EmailBox;
        public TextBox CityBox;
        public TextBox ZipBox;
        /// <summary>
        /// Search generation counter. Each PickFindContact call increments it and checks it again
        /// after every await, so a search overtaken by newer typing drops its results instead of
        /// drawing them.
        /// </summary>
        public int findGen;
        /// <summary>
        /// True only while ApplyClient writes the chosen name into find. PickFindContact returns at
        /// once while it is set.
        /// </summary>
        public bool fillingFind;

        internal void ToggleAddPanel(object? sender, RoutedEventArgs e) => addPanel.IsVisible = !addPanel.IsVisible;

        /// <summary>
        /// Every text change starts a new search. Older searches are not cancelled; they stop on
        /// their own when they see that findGen has moved on.
        /// </summary>
        internal async void OnFindTextChanged(object? sender, TextChangedEventArgs e) => await PickFindContact();

        // Saves the typed client and fills the form with what the server sends back.
        internal async void OnSaveClientClicked(object? sender, RoutedEventArgs e)
        {
            // On failure the add panel stays open with the typed values, and the message appears
            // in the owner's error line.
            try
            {
                // Null box text is sent as an empty string and all values are trimmed. The
                // returned element goes to ApplyClient as if it had been picked from the list.
                var c = await owner.Owner._api.Call("client_quick", new Dictionary<string, object?>
                {
                    ["first_name"] = FirstNameBox.Text?.Trim() ?? "", ["last_name"] = LastNameBox.Text?.Trim() ?? "",
                    ["phone"] = PhoneBox.Text?.Trim() ?? "", ["email"] = EmailBox.Text?.Trim() ?? "",
                    ["city"] = CityBox.Text?.Trim() ?? "", ["zip"] = ZipBox.Text?.Trim() ?? ""
                });
                ApplyClient(c);
                addPanel.IsVisible = false;
                owner.Owner.Toast("Client saved.");
            }
            catch (Exception ex) { owner.error.Text = ex.Message; owner.error.IsVisible = true; }
        }

        // Puts a picked or new client into the appointment form, as BuildClientFinder's fill does.
        internal void ApplyClient(JsonElement c)
        {
            // The id is read from "id" or else "client_id". If both are empty, owner.clientId
            // keeps whatever client was set before.
            var cid = JsonFields.S(c, "id");
            if (cid.Length == 0) cid = JsonFields.S(c, "client_id");
            if (cid.Length > 0) owner.clientId = cid;
            var full = JsonFields.S(c, "name");
            // Without a "name" field the name is built from first and last, e.g. first "Ana" and
            // no last gives "Ana" after Trim.
            if (full.Length == 0) full = $"{JsonFields.S(c, "first")} {JsonFields.S(c, "last")}".Trim();
            // Explicit first/last fields win over splitting the full name. When only a first name
            // is present, the last box is set to last_name or cleared.
            if (JsonFields.S(c, "first").Length > 0 || JsonFields.S(c, "first_name").Length > 0)
            {
                owner.first.Text = JsonFields.S(c, "first").Length > 0 ? JsonFields.S(c, "first") : JsonFields.S(c, "first_name");
                owner.last.Text = JsonFields.S(c, "last").Length > 0 ? JsonFields.S(c, "last") : JsonFields.S(c, "last_name");
            }
            else
            {
                owner.first.Text = FirstOf(full);
                owner.last.Text = LastOf(full);
            }
            var ph = JsonFields.S(c, "phone");
            // Phone and email overwrite the form only when non-empty, so a sparse record leaves
            // earlier values in place.
            if (ph.Length > 0) { owner.phone = ph; owner.phoneText.Text = ph; }
            var em = JsonFields.S(c, "email");
            if (em.Length > 0) { owner.email = em; owner.emailText.Text = em; owner.emailText.TextDecorations = TextDecorations.Underline; }
            // Empty parts are skipped, e.g. city "Austin", state "TX", no zip gives "Austin, TX".
            // With address "1 Main St" this becomes "1 Main St · Austin, TX". The "detail" field
            // is used only when both are empty.
            var locality = string.Join(", ", new[] { JsonFields.S(c, "city"), JsonFields.S(c, "state"), JsonFields.S(c, "zip") }.Where(s => s.Length > 0));
            var whole = string.Join(" · ", new[] { JsonFields.S(c, "address"), locality }.Where(s => s.Length > 0));
            if (whole.Length == 0) whole = JsonFields.S(c, "detail");
            if (whole.Length > 0) owner.addrText.Text = whole;
            // The "bedrooms" key fills owner.beds, while the "beds" key fills owner.make.
            SetNumericInput(owner.beds, JsonFields.S(c, "bedrooms"));
            SetNumericInput(owner.baths, JsonFields.S(c, "bathrooms"));
            SetNumericInput(owner.make, JsonFields.S(c, "beds"));
            SetNumericInput(owner.sqft, JsonFields.S(c, "sqft"));
            var ac = RealAccess(JsonFields.S(c, "access"));
            if (ac.Length > 0) owner.access.Text = ac;
            // Raised so the name written into the box does not start another search.
            fillingFind = true;
            find.Text = full;
            fillingFind = false;
            // Clearing the hits and hiding the scroller closes the dropdown once a client is
            // applied.
            hits.Children.Clear();
            hitScroll.IsVisible = false;
            owner.error.IsVisible = false;
            // The property load is started and not awaited, so the form is filled before the
            // properties arrive.
            if (owner.clientId.Length > 0) _ = owner.LoadPropertiesAsync(owner.clientId);
        }

        internal async Task PickFindContact()
        {
            // Stops the name written by ApplyClient from starting a search of its own.
            if (fillingFind) return;
            int findVersion = ++findGen;
            string q = find.Text?.Trim();
            if (q == null) q = "";
            // Old hits are cleared on every change, even when the new query is too short to
            // search.
            hits.Children.Clear();
            hitScroll.IsVisible = false;
            // Fewer than two characters after trimming sends no request, e.g. "a" leaves the list
            // empty and hidden.
            if (q.Length < 2) return;
            try
            {
                // 180 ms debounce. If another keystroke comes in during the wait, findGen changes
                // and the check below ends this call without a request.
                await Task.Delay(180);
            }
            catch { return; }
            if (findVersion != findGen || fillingFind) return;
            JsonElement resp;
            try
            {
                resp = await owner.Owner._api.Call("appt_clients", new() { ["q"] = q });
            }
            catch (Exception ex)
            {
                // Errors from an overtaken search are dropped. Only the current search shows its
                // message, inside the hit list.
                if (findVersion != findGen) return;
                hits.Children.Add(new TextBlock { Text = ex.Message, Foreground = BrushOf("#9F1239"), FontSize = 12, Margin = new Thickness(8, 6), TextWrapping = TextWrapping.Wrap });
                hitScroll.IsVisible = true;
                return;
            }
            if (findVersion != findGen) return;
            // The response's list is taken from "contacts", else "clients", else "rows", using the
            // first one that is non-empty.
            var list = JsonFields.List(resp, "contacts");
            if (list.Count == 0) list = JsonFields.List(resp, "clients");
            if (list.Count == 0) list = JsonFields.List(resp, "rows");
            if (list.Count == 0)
            {
                hits.Children.Add(new TextBlock { Text = "No customers match.", Foreground = BrushOf("#64748B"), FontSize = 12, Margin = new Thickness(8, 6) });
                hitScroll.IsVisible = true;
                return;
            }
            // At most eight matches are shown; the rest are ignored.
            foreach (var snap in list.Take(8))
            {
                // Clone lets the element outlive the response's JsonDocument, so the click handler
                // can still read it after the search has finished.
                var snapCopy = snap.Clone();
                string nm = JsonFields.S(snapCopy, "name");
                if (nm.Length == 0) nm = (JsonFields.S(snapCopy, "first") + " " + JsonFields.S(snapCopy, "last")).Trim();
                // The row text is the name, then the phone, then the detail or else the city, each
                // joined by four spaces, e.g. "Ana Ruiz    555-0101    Austin".
                string sub = nm;
                if (JsonFields.S(snapCopy, "phone").Length > 0) sub += "    " + JsonFields.S(snapCopy, "phone");
                if (JsonFields.S(snapCopy, "detail").Length > 0) sub += "    " + JsonFields.S(snapCopy, "detail");
                else if (JsonFields.S(snapCopy, "city").Length > 0) sub += "    " + JsonFields.S(snapCopy, "city");
                var row = new Button
                {
                    Background = Brushes.White,
                    BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    Padding = new Thickness(8, 8),
                    Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                    Content = new TextBlock { Text = sub, FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                };
                row.Click += (_, _) => ApplyClient(snapCopy);
                hits.Children.Add(row);
            }
            hitScroll.IsVisible = hits.Children.Count > 0;
            // The scroll is posted at background priority, so it runs on the UI thread after the
            // new rows have been added.
            if (hitScroll.IsVisible) Dispatcher.UIThread.Post(() => hitScroll.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Bundles a row list with its owner so Apply can call LoadUnits without arguments.
    /// </summary>
    private sealed class RowsApplier
    {
        public List<JsonElement> rows;
        public AppointmentCommands owner;

        internal void Apply()
        {
            owner.LoadUnits(rows);
        }
    }

    /// <summary>
    /// Copies a full appointment record and its meta into the owner's form. If full is not a JSON
    /// object, only the steps after the if block run.
    /// </summary>
    private sealed class ClientFormFiller
    {
        public JsonElement full;
        public JsonElement meta;
        public AppointmentCommands owner;

        internal void Apply()
        {
            if (full.ValueKind == JsonValueKind.Object)
            {
                // The client id is set unconditionally, so a record without client_id blanks it.
                owner.clientId = JsonFields.S(full, "client_id");
                if (JsonFields.S(full, "first").Length > 0) owner.first.Text = JsonFields.S(full, "first");
                if (JsonFields.S(full, "last").Length > 0) owner.last.Text = JsonFields.S(full, "last");
                if (JsonFields.S(full, "service").Length > 0)
                {
                    owner.suppressSvc = true;
                    owner.service.Text = JsonFields.S(full, "service");
                    owner.chosenService = JsonFields.S(full, "service");
                    owner.suppressSvc = false;
                }
                if (JsonFields.S(full, "date").Length > 0) owner.date.Text = JsonFields.S(full, "date");
                if (JsonFields.S(full, "time").Length > 0) owner.start.Text = JsonFields.S(full, "time");
                if (JsonFields.S(full, "end").Length > 0) owner.end.Text = JsonFields.S(full, "end");
                // The price text uses two decimals in invariant culture, e.g. 85.5 becomes
                // "85.50". The slider is clamped to 0–1000, so a price of 1250 shows 1250.00 while
                // the slider sits at 1000.
                owner.price.Text = JsonFields.D(full, "price").ToString("0.00", CultureInfo.InvariantCulture);
                owner.lockPrice = true;
                owner.slider.Value = Math.Clamp(JsonFields.D(full, "price"), 0d, 1000d);
                owner.lockPrice = false;
                owner.notes.Text = JsonFields.S(full, "notes");
                SetNumericInput(owner.beds, JsonFields.S(full, "bedrooms"));
                SetNumericInput(owner.make, JsonFields.S(full, "beds"));
                SetNumericInput(owner.baths, JsonFields.S(full, "bathrooms"));
                SetNumericInput(owner.sqft, JsonFields.S(full, "sqft"));
                string access = RealAccess(JsonFields.S(full, "access"));
                if (access.Length > 0) owner.access.Text = access;
                if (JsonFields.S(full, "property_id").Length > 0) owner.propertyId = JsonFields.S(full, "property_id");
                owner.LoadUnits(JsonFields.List(full, "properties"));
                owner.assess.Item2.IsChecked = JsonFields.B(full, "assessment");
                owner.turn.Item2.IsChecked = JsonFields.B(full, "turnover");
                owner.recur = JsonFields.B(full, "recurring");
                owner.freq = JsonFields.S(full, "frequency");
                // When the record has no status, the owner's current status is kept and
                // reselected.
                owner.status = JsonFields.S(full, "status").Length > 0 ? JsonFields.S(full, "status") : owner.status;
                owner.statusLock = true;
                owner.statusBox.SelectedItem = owner.status;
                owner.statusLock = false;
                owner.RebuildStatusButtons();
                owner.BuildFrequencyChips();
                owner.picked.Clear();
                // The team is rebuilt from the "team" list. If that list is empty, provider_id
                // alone becomes the team.
                foreach (string p in JsonFields.Strings(full, "team")) owner.picked.Add(p);
                if (owner.picked.Count == 0 && JsonFields.S(full, "provider_id").Length > 0) owner.picked.Add(JsonFields.S(full, "provider_id"));
                string cityLine = string.Join(", ", new[] { JsonFields.S(full, "city"), JsonFields.S(full, "state"), JsonFields.S(full, "zip") }.Where(s => s.Length > 0));
                string addr = string.Join(" · ", new[] { JsonFields.S(full, "address"), cityLine }.Where(s => s.Length > 0));
                if (addr.Length > 0) owner.addrText.Text = addr;
                owner.ApplyAchPill(full);
            }
            // From here on the steps also run when full is not an object, so duration, team list
            // and thumbnails are still set up.
            owner.SyncDurationToTimes();
            owner.BuildTeamList(meta);
            owner.turnLive = true;
            if (owner.service.IsFocused && (owner.service.Text ?? "").Trim().Length == 0) owner.ShowPopularServices();
            string line = (owner.addrText.Text ?? "").Trim();
            // Thumbnails are requested only for an address longer than one character that is not
            // the "—" placeholder.
            if (line.Length > 1 && line != "—") owner.Owner.LoadThumbs(line, owner.street.Item2, owner.map.Item2, owner.thumbNote);
            // Properties are loaded only while owner.id is below 1 and a client id is known.
            if (owner.id < 1 && owner.clientId.Length > 0) _ = owner.LoadPropertiesAsync(owner.clientId);
        }
    }

    /// <summary>
    /// Shows an exception's message in the owner's error line and makes that line visible.
    /// </summary>
    private sealed class ErrorDisplay
    {
        public Exception Error;
        public AppointmentCommands owner;

        internal void Show()
        {
            owner.error.Text = Error.Message;
            owner.error.IsVisible = true;
        }
    }

    /// <summary>
    /// Opens the client editor for ClientId, passing an empty string as the second argument.
    /// </summary>
    private sealed class ApptClientOpener
    {
        public int ClientId;
        public AppointmentCommands owner;

        internal Task OpenClientEditor()
        {
            return owner.Owner.OpenClientEditor(ClientId, "");
        }
    }

    // ---------- add another service address ----------
    private sealed class AddressDialogHandlers
    {
        public TextBox streetBox;
        public TextBox cityBox;
        public TextBox stateBox;
        public TextBox zipBox;
        public TextBox code;
        public TextBox label;
        public Window win;
        public Button saveBtn;
        public int ClientId;
        public AppointmentCommands owner;

        // Default to the primary address if there is one, else the job's address
        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Every unit item is scanned and the last one flagged primary wins. Items without a
            // JsonElement tag are skipped.
            JsonElement? primary = null;
            foreach (var item in owner.unit.Items)
            {
                if (item is ComboBoxItem boxItem && boxItem.Tag is JsonElement tag && JsonFields.B(tag, "primary"))
                    primary = tag;
            }
            if (primary is { } p)
            {
                streetBox.Text = JsonFields.S(p, "address");
                cityBox.Text = JsonFields.S(p, "city");
                stateBox.Text = JsonFields.S(p, "state");
                zipBox.Text = JsonFields.S(p, "zip");
                // "access_details" is preferred over "access", and the chosen value is passed
                // through RealAccess.
                code.Text = RealAccess(JsonFields.S(p, "access_details").Length > 0 ? JsonFields.S(p, "access_details") : JsonFields.S(p, "access"));
            }
            else
            {
                streetBox.Text = JsonFields.S(owner.job, "address");
                cityBox.Text = JsonFields.S(owner.job, "city");
                stateBox.Text = JsonFields.S(owner.job, "state");
                zipBox.Text = JsonFields.S(owner.job, "zip");
                code.Text = RealAccess(JsonFields.S(owner.job, "access"));
            }
            // A default label is used only when the box is blank, so a label that was already
            // typed survives.
            if (string.IsNullOrWhiteSpace(label.Text)) label.Text = "Unit / additional";
            // Focus goes to the label, since the address fields are usually prefilled.
            label.Focus();
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            win.Close();
        }

        internal async void OnSave(object sender, RoutedEventArgs e)
        {
            // Only the street is required; city, state, zip, label and access may be empty.
            if (string.IsNullOrWhiteSpace(streetBox.Text))
            {
                owner.Owner.Toast("Enter a street address.");
                return;
            }
            // Disabled during the await so a second click cannot save twice. It is re-enabled only
            // on failure, because success closes the window.
            saveBtn.IsEnabled = false;
            try
            {
                var resp = await owner.Owner._api.Call("client_property", new()
                {
                    ["op"] = "save",
                    ["client_id"] = ClientId,
                    ["label"] = label.Text?.Trim() ?? "",
                    ["address"] = streetBox.Text?.Trim() ?? "",
                    ["city"] = cityBox.Text?.Trim() ?? "",
                    ["state"] = stateBox.Text?.Trim() ?? "",
                    ["zip"] = zipBox.Text?.Trim() ?? "",
                    ["access_details"] = code.Text?.Trim() ?? "",
                });
                var list = JsonFields.List(resp, "properties");
                // The API returns the refreshed list; pick the newest one with the
                // same street (and label, when one was entered).
                string street = streetBox.Text?.Trim() ?? "";
                string labelText = label.Text?.Trim() ?? "";
                JsonElement? saved = null;
                int bestId = 0;
                // Picks the entry whose street matches case-insensitively, and whose label matches
                // when one was typed, keeping the highest id. Because the test is >=, a later
                // entry with an equal id wins, e.g. matches with ids 4 and 9 select 9.
                foreach (var p in list)
                {
                    int id = JsonFields.I(p, "id");
                    bool sameStreet = string.Equals(JsonFields.S(p, "address"), street, StringComparison.OrdinalIgnoreCase);
                    bool sameLabel = (labelText.Length == 0) || string.Equals(JsonFields.S(p, "label"), labelText, StringComparison.OrdinalIgnoreCase);
                    if (sameStreet && sameLabel && id >= bestId) { bestId = id; saved = p; }
                }
                // When nothing matches, the list is still reloaded but the selected property is
                // left unchanged.
                if (saved is { } s)
                {
                    owner.propertyId = JsonFields.I(s, "id").ToString();
                    owner.LoadUnits(list);
                    owner.ApplyProperty(s);
                }
                else owner.LoadUnits(list);
                win.Close();
                owner.Owner.Toast("Service address added.");
            }
            catch (Exception ex) { saveBtn.IsEnabled = true; owner.Owner.Toast(ex.Message.Length > 0 ? ex.Message : "Could not save address"); }
        }
    }

    private sealed class PickSelector
    {
        public string pick;
        public AppointmentCommands owner;

        internal void OnPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled keeps it from going further up the tree. svcHold is set
            // before PickService runs.
            e.Handled = true;
            owner.svcHold = true;
            owner.PickService(pick);
        }
    }

    /// <summary>
    /// Case-insensitive equality tests against name, for use as predicates. MatchesNameItem
    /// compares the second element of the pair.
    /// </summary>
    private sealed class NameMatcher
    {
        public string name;

        internal bool MatchesNameItem((string, string) r)
        {
            return r.Item2.Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesName(string s)
        {
            return s.Equals(name, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesNameText(string n)
        {
            return n.Equals(name, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class QueryMatcher
    {
        public string Query;
        public HashSet<string> pop;

        /// <summary>
        /// True when Query appears, ignoring case, in either element of the pair.
        /// </summary>
        internal bool MatchesQuery((string, string) r)
        {
            return r.Item2.Contains(Query, StringComparison.OrdinalIgnoreCase) || r.Item1.Contains(Query, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsAllowed((string, string) r)
        {
            // Needs an exact entry for the second element in pop, using the set's own comparer.
            return pop.Contains(r.Item2);
        }
    }

    private sealed class NextKeyMatcher
    {
        public string next;

        /// <summary>
        /// Matches on the first element of the four-part tuple, ignoring case.
        /// </summary>
        internal bool MatchesNext((string, string, string, string) s)
        {
            return s.Item1.Equals(next, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class TeamBoxHandler
    {
        public CheckBox box;
        public AppointmentCommands owner;

        internal void OnChanged(object sender, RoutedEventArgs e)
        {
            // suppressTeam lets this handler's own write to teamNone pass through without reacting
            // to it again.
            if (owner.suppressTeam) return;
            // Checking a member unchecks the "none" box and closes the team menu. Unchecking only
            // refreshes the summary.
            if (box.IsChecked.GetValueOrDefault() && owner.teamNone != null)
            {
                owner.suppressTeam = true;
                owner.teamNone.IsChecked = false;
                owner.suppressTeam = false;
            }
            owner.RefreshTeamSummary();
            if (box.IsChecked.GetValueOrDefault()) owner.teamMenu.IsVisible = false;
        }
    }

    // Keeps a time text box and its hour / minute / AM-PM pickers in step.
    private sealed class TimeFieldSync
    {
        /// <summary>
        /// True while SyncFromText sets the pickers. Their selection handlers call SyncToText,
        /// which returns early, so text and pickers do not keep rewriting each other.
        /// </summary>
        public bool sync;
        public TextBox box;
        public ComboBox hour;
        public ComboBox minute;
        public ComboBox AmPmBox;
        public List<string> minutes;

        internal void SyncFromText()
        {
            sync = true;
            // Parsing is tried in invariant culture first, then in the current culture. If both
            // fail, all three pickers are cleared.
            if (!DateTime.TryParse(box.Text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime t) && !DateTime.TryParse(box.Text, out t))
            {
                hour.SelectedIndex = -1;
                minute.SelectedIndex = -1;
                AmPmBox.SelectedIndex = -1;
                sync = false;
                return;
            }
            // Converts the 24-hour value to 12-hour: 0 gives 12, 13 gives 1, and 12 stays 12.
            int h = t.Hour % 12;
            if (h == 0) h = 12;
            hour.SelectedItem = h.ToString(CultureInfo.InvariantCulture);
            string mm = t.Minute.ToString("00", CultureInfo.InvariantCulture);
            // A minute missing from the list, e.g. "07", is added and sorted ordinally.
            // ItemsSource is reset to null and back because the plain list sends no change notice,
            // so the combo would not show the new item.
            if (!minutes.Contains(mm))
            {
                minutes.Add(mm);
                minutes.Sort(StringComparer.Ordinal);
                minute.ItemsSource = null;
                minute.ItemsSource = minutes;
            }
            minute.SelectedItem = mm;
            AmPmBox.SelectedItem = t.Hour >= 12 ? "PM" : "AM";
            sync = false;
        }

        internal void SyncToText()
        {
            if (sync) return;
            // Does nothing until all three pickers hold a string selection.
            if (hour.SelectedItem is not string h || minute.SelectedItem is not string m || AmPmBox.SelectedItem is not string ampm) return;
            if (!int.TryParse(h, NumberStyles.None, CultureInfo.InvariantCulture, out int hh)) return;
            if (!int.TryParse(m, NumberStyles.None, CultureInfo.InvariantCulture, out int mins)) return;
            // 12 AM gives hour 0 and 12 PM gives 12, e.g. 3 PM gives 15, which formats as "3:00
            // PM".
            if (hh == 12) hh = 0;
            if (ampm == "PM") hh += 12;
            string text = DateTime.Today.AddHours(hh).AddMinutes(mins).ToString("h:mm tt", CultureInfo.InvariantCulture);
            // Skipping an unchanged write avoids another Text change, which would run SyncFromText
            // again.
            if (box.Text == text) return;
            box.Text = text;
        }

        internal void OnHourChanged(object sender, SelectionChangedEventArgs e)
        {
            SyncToText();
        }

        internal void OnMinuteChanged(object sender, SelectionChangedEventArgs e)
        {
            SyncToText();
        }

        internal void OnAmPmChanged(object sender, SelectionChangedEventArgs e)
        {
            SyncToText();
        }

        internal void OnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only Text changes resync the pickers; other property changes are ignored.
            if (e.Property == TextBox.TextProperty) SyncFromText();
        }
    }

    private sealed partial class ApptJobPanelState
    {
        public MainWindow owner;
        public StackPanel checklist;
        public int Id6;
        public StackPanel media;
        public string email;
    }
}
