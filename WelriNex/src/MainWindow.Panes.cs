/*
 * Builds the client editor panes as Avalonia controls bound to one loaded client JSON record: a
 * compact details form, a full profile editor and a marketing pane. Each pane seeds its inputs
 * from the record through JsonFields, then PUTs to /api/clients/{id} and reloads the client list
 * via LoadData. PhoneClientForm hands its save to the caller through registerSave, while
 * ProfilePane and MarketingPane wire their own save buttons. SaveClientFields does the same PUT
 * from a dictionary of overrides instead of controls. The PUT bodies differ in which fields they
 * carry, and that difference decides which tab's edits a save can overwrite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    // ============================================================
    // Client editor: Info / Profile / Marketing.
    // ============================================================

    // The form kit the client panes share: an input, and the caption above it.
    static TextBox Box(string text, string watermark) => CreateTextBox(text, watermark);

    /// <summary>
    /// A bold, dark caption that goes above an input in the profile pane, unlike the smaller
    /// uppercase captions that PhoneClientForm's Lab helper makes.
    /// </summary>
    static TextBlock Label(string text) => new() { Text = text, Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold };

    // A multi-line input; a pick list that opens on the saved value; a yes/no flag.
    static TextBox Area(string text, string watermark)
    {
        // SetBox builds the box and Area then sets the watermark on it, so the hint is the same
        // whatever SetBox gives by default.
        var box = SetBox(text, true);
        box.Watermark = watermark;
        return box;
    }

    /// <summary>
    /// Selection and item styling are left to CreateBookComboBox. These panes only pass the saved
    /// string as the selected value.
    /// </summary>
    static ComboBox Choice(IEnumerable<string> items, string selected) => CreateBookComboBox(items, selected);

    /// <summary>
    /// IsChecked is set from a plain bool, so the box never starts in the indeterminate state.
    /// </summary>
    static CheckBox Flag(string label, bool on) => new() { Content = label, IsChecked = on };

    // After a save the client list is read again when it is on screen. The old loader's flags
    // (a quiet reload, a booking resync) have no counterpart in the desktop_api client list.
    private Task LoadData(bool silent = false, bool bookings = true) =>
        _screen == "clients" ? ReloadClientsDataAsync() : Task.CompletedTask;

    // Mail and map links go to the system's handler; a failure is a toast, not an error page.
    private Task TryOpenUrl(string url)
    {
        // A failure to launch the handler is caught here and shown as its message. The task is
        // already complete, so callers can await it the same way in every case.
        try { OpenBrowser(url); }
        catch (Exception ex) { Toast(ex.Message); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only under the classic desktop lifetime. A null Application.Current, or any other
    /// lifetime, gives false and sends the mail button to its mailto fallback.
    /// </summary>
    static bool IsDesktop() => Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime;

    Control PhoneClientForm(JsonElement c, int id, List<JsonElement> properties, List<JsonElement> phones, Action<Func<Task>> registerSave)
    {
        // The customer bundle as an edit form: address, phones, properties,
        // descriptor, access, City / State / Zip.
        Control Lab(string text, Control input)
        {
            // Spacing 2 keeps each caption close to its own input, so a label reads as part of the
            // field below it.
            var s = new StackPanel { Spacing = 2 };
            // Captions are upper-cased at render time, so callers pass ordinary case such as
            // "Phone type".
            s.Children.Add(new TextBlock { Text = text.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.ExtraBold,
                Foreground = BrushOf("#6B7280") });
            s.Children.Add(input);
            return s;
        }
        // Each input is seeded from the record. A field the record lacks comes back from
        // JsonFields.S as an empty string, because the code checks its Length without a null
        // check.
        var first = Box(JsonFields.S(c, "first"), "First name");
        var last = Box(JsonFields.S(c, "last"), "Last name");
        var email = Box(JsonFields.S(c, "email"), "Email");
        var phone = Box(JsonFields.S(c, "phone"), "Phone");
        // A blank saved phone type opens as "Mobile". A save that is never touched therefore
        // writes "Mobile" back, unlike ProfilePane, which keeps it blank.
        var phoneType = Choice(PhoneTypes, JsonFields.S(c, "phone_type").Length > 0 ? JsonFields.S(c, "phone_type") : "Mobile");
        var address = Box(JsonFields.S(c, "address"), "Start typing a street");
        // address_descriptor wins when it is present; otherwise the older descriptor key fills the
        // box. For example, a record with only descriptor "Cabin 2" opens showing "Cabin 2".
        var descriptor = Box(JsonFields.S(c, "address_descriptor").Length > 0 ? JsonFields.S(c, "address_descriptor") : JsonFields.S(c, "descriptor"),
            "Main house, Cabin 2…");
        var access = Box(JsonFields.S(c, "access"), "Gate, lockbox, door codes…");
        var city = Box(JsonFields.S(c, "city"), "City");
        var state = Box(JsonFields.S(c, "state"), "State");
        var zip = Box(JsonFields.S(c, "zip"), "Zip");
        // When no client types are loaded, a built-in list of ten is used instead.
        var types = _clientTypes.Count > 0 ? _clientTypes : new List<string> {
            "One-time Customer", "Lead", "Former Customer", "Recurring Customer - Weekly",
            "Recurring Customer - Every 2 weeks", "Recurring Customer - Every 4 weeks",
            "Commercial", "Residential", "Lawn Service", "STR/BNB" };
        // A saved type that is missing from the list is put first so the pick list can still show
        // it. For example, a saved "VIP" makes the list start with "VIP".
        if (JsonFields.S(c, "type").Length > 0 && !types.Contains(JsonFields.S(c, "type")))
            types.Insert(0, JsonFields.S(c, "type"));
        var type = Choice(types, JsonFields.S(c, "type"));
        var source = Choice(_clientSources, JsonFields.S(c, "marketing_source"));
        var notes = Area(JsonFields.S(c, "notes"), "Notes");
        var pickup = Flag("Pickup keys", JsonFields.B(c, "pickup_keys"));
        var ret = Flag("Return keys", JsonFields.B(c, "return_keys"));
        var bring = Flag("Bring keys", JsonFields.B(c, "bring_keys"));

        // One save flow, handed to registerSave rather than a button of its own.
        registerSave(async () =>
        {
            // Only attachments with non-empty data are resent, each as name and data. Entries
            // without data are dropped from the body, and a missing or non-array field sends an
            // empty list.
            var pics = new List<object>();
            // The ternary picks between the array's elements and an empty sequence, so one foreach
            // covers both a present and an absent field.
            foreach (var el in (c.TryGetProperty("pictures", out var pp) && pp.ValueKind == JsonValueKind.Array) ? pp.EnumerateArray() : Enumerable.Empty<JsonElement>())
                if (JsonFields.S(el, "data").Length > 0) pics.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
            var photos = new List<object>();
            foreach (var el in (c.TryGetProperty("photos", out var pjp) && pjp.ValueKind == JsonValueKind.Array) ? pjp.EnumerateArray() : Enumerable.Empty<JsonElement>())
                if (JsonFields.S(el, "data").Length > 0) photos.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
            // Fields this form has no input for (company, bedrooms, bathrooms, sqft) go back with
            // their loaded values; the marketing notes are the Marketing tab's, so they are left
            // out and that tab's save stands. The descriptor text is written under both
            // address_descriptor and descriptor, so whichever key the record is read by shows the
            // edit.
            await (App.Api?.Put($"/api/clients/{id}", new
            {
                first = first.Text?.Trim() ?? "", last = last.Text?.Trim() ?? "", company = JsonFields.S(c, "company"),
                email = email.Text?.Trim() ?? "", phone = phone.Text?.Trim() ?? "",
                phone_type = phoneType.SelectedItem as string ?? "",
                address = address.Text?.Trim() ?? "",
                city = city.Text?.Trim() ?? "", state = state.Text?.Trim() ?? "", zip = zip.Text?.Trim() ?? "",
                address_descriptor = descriptor.Text?.Trim() ?? "",
                descriptor = descriptor.Text?.Trim() ?? "",
                access = access.Text?.Trim() ?? "",
                notes = notes.Text?.Trim() ?? "",
                type = type.SelectedItem as string ?? "",
                marketing_source = source.SelectedItem as string ?? "",
                bedrooms = JsonFields.S(c, "bedrooms"), bathrooms = JsonFields.S(c, "bathrooms"), sqft = JsonFields.S(c, "sqft"),
                pickup_keys = pickup.IsChecked == true, return_keys = ret.IsChecked == true, bring_keys = bring.IsChecked == true,
                pictures = pics, photos = photos
            })) ;
            // Reload quietly, without another live booking sync.
            await LoadData(silent: true, bookings: false);
        });

        // Two equal columns with an 8-pixel gutter. The first child stays in column 0 by default,
        // so only the right-hand one needs Grid.SetColumn.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
        top.Children.Add(Lab("First name", first));
        var lastLab = Lab("Last name", last); Grid.SetColumn(lastLab, 2); top.Children.Add(lastLab);

        // The phone number gets two thirds of the row and the type picker one third.
        var phoneRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,8,*") };
        phoneRow.Children.Add(Lab("Phone", phone));
        var phoneTypeLab = Lab("Phone type", phoneType); Grid.SetColumn(phoneTypeLab, 2); phoneRow.Children.Add(phoneTypeLab);

        // Address row with the property descriptor beside it.
        var addressRow = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,8,*") };
        // Built the same way as the phone row, so the address and phone inputs line up at the same
        // width.
        addressRow.Children.Add(Lab("Primary address", address));
        var descLab = Lab("Property descriptor", descriptor); Grid.SetColumn(descLab, 2);
        addressRow.Children.Add(descLab);

        // PropertyPane receives a lambda rather than the strings themselves. Each call reads the
        // boxes at that moment, so it sees address edits that have not been saved yet.
        var propertiesPane = new Border
        {
            Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "PROPERTIES", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#6D28D9") },
                    PropertyPane(id, properties, () => (address.Text?.Trim() ?? "", city.Text?.Trim() ?? "",
                        state.Text?.Trim() ?? "", zip.Text?.Trim() ?? "", descriptor.Text?.Trim() ?? ""))
                }
            }
        };

        // The documents pane is keyed by the client id alone and does not read this record's
        // pictures or photos.
        var docsPane = new Border
        {
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock { Text = "Customer Docs & Images", FontSize = 14, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6") },
                    new TextBlock { Text = "Setup photos, videos, and documents for this home. Photos, video, PDF, and spreadsheets only.", FontSize = 12, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap },
                    ClientDocsPane(id)
                }
            }
        };

        // Keeps the multi-line notes between 44 and 68 pixels tall so that long notes scroll
        // instead of pushing the properties pane down.
        notes.MinHeight = 44; notes.MaxHeight = 68;

        // City / State / Zip, between the access codes and the notes.
        var locGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        // Three equal columns at indexes 0, 2 and 4, with 8-pixel spacer columns between them.
        locGrid.Children.Add(Lab("City", city));
        var stateLab = Lab("State", state); Grid.SetColumn(stateLab, 2); locGrid.Children.Add(stateLab);
        var zipLab = Lab("Zip", zip); Grid.SetColumn(zipLab, 4); locGrid.Children.Add(zipLab);

        // PhonePane gets the client id and the loaded extra phones, with an empty string as its
        // third argument.
        var leftPane = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                top, Lab("Email", email), phoneRow,
                PhonePane(id, phones, ""),
                Lab("Type", type),
                Lab("From marketing source", source),
                new WrapPanel { Orientation = Orientation.Horizontal, Children = { pickup, ret, bring } }
            }
        };
        // Address, access, location and notes come before the properties pane, so that pane always
        // sits at the bottom of the right column.
        var rightPane = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                addressRow, Lab("Access codes / lockbox", access), locGrid,
                Lab("Notes", notes), propertiesPane
            }
        };

        // Two columns, and the properties pane sits at the bottom of the right
        // column.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*") };
        // Column 0 is the default, so only the right pane is moved, past the 18-pixel spacer.
        layout.Children.Add(leftPane);
        Grid.SetColumn(rightPane, 2);
        layout.Children.Add(rightPane);
        // The docs pane goes below the two-column grid and so spans the full width.
        return new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(2, 2, 2, 4),
            Children =
            {
                layout,
                docsPane
            }
        };
    }

    /// <summary>
    /// Full profile editor with its own save button. Unlike PhoneClientForm, it edits company,
    /// marketing notes and room counts directly, and a blank phone type stays blank.
    /// </summary>
    Control ProfilePane(JsonElement c, int id, List<JsonElement> properties)
    {
        // Same seeding as PhoneClientForm, except there is no "Mobile" default for the phone type.
        var first = Box(JsonFields.S(c, "first"), "First name");
        var last = Box(JsonFields.S(c, "last"), "Last name");
        var email = Box(JsonFields.S(c, "email"), "Email");
        var phone = Box(JsonFields.S(c, "phone"), "Phone");
        var phoneType = Choice(PhoneTypes, JsonFields.S(c, "phone_type"));
        var address = Box(JsonFields.S(c, "address"), "Address");
        var city = Box(JsonFields.S(c, "city"), "City");
        var state = Box(JsonFields.S(c, "state"), "State");
        var zip = Box(JsonFields.S(c, "zip"), "Zip");
        // The company gets an input here, so this pane's save sends the edited value instead of
        // the loaded one.
        var company = Box(JsonFields.S(c, "company"), "Company");
        // Same ten-entry fallback and the same step that puts an unknown saved type first, as in
        // PhoneClientForm.
        var types = _clientTypes.Count > 0 ? _clientTypes : new List<string> {
            "One-time Customer", "Lead", "Former Customer", "Recurring Customer - Weekly",
            "Recurring Customer - Every 2 weeks", "Recurring Customer - Every 4 weeks",
            "Commercial", "Residential", "Lawn Service", "STR/BNB" };
        if (JsonFields.S(c, "type").Length > 0 && !types.Contains(JsonFields.S(c, "type")))
            types.Insert(0, JsonFields.S(c, "type"));
        var type = Choice(types, JsonFields.S(c, "type"));
        var source = Choice(_clientSources, JsonFields.S(c, "marketing_source"));
        var notes = Area(JsonFields.S(c, "notes"), "Notes");
        // Access is multi-line here, where PhoneClientForm uses a single-line box for it.
        var access = Area(JsonFields.S(c, "access"), "Access details");
        var marketNotes = Area(JsonFields.S(c, "marketing_notes"), "Marketing notes");
        // Room counts and square footage are sent back as trimmed text with no numeric check in
        // this pane.
        var beds = Box(JsonFields.S(c, "bedrooms"), "Beds");
        var baths = Box(JsonFields.S(c, "bathrooms"), "Baths");
        var sqft = Box(JsonFields.S(c, "sqft"), "Sqft");
        var pickup = Flag("Pickup keys", JsonFields.B(c, "pickup_keys"));
        var ret = Flag("Return keys", JsonFields.B(c, "return_keys"));
        var bring = Flag("Bring keys", JsonFields.B(c, "bring_keys"));

        // The button saves every field the pane shows, including marketing_notes, so a save here
        // replaces whatever the Marketing tab last stored.
        var save = Solid("Save customer", "#16A34A");
        save.Click += async (_, _) =>
        {
            // Attachments are resent with the same filter on non-empty data as in PhoneClientForm.
            var pics = new List<object>();
            foreach (var el in (c.TryGetProperty("pictures", out var pp) && pp.ValueKind == JsonValueKind.Array) ? pp.EnumerateArray() : Enumerable.Empty<JsonElement>())
                if (JsonFields.S(el, "data").Length > 0) pics.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
            var photos = new List<object>();
            foreach (var el in (c.TryGetProperty("photos", out var pjp) && pjp.ValueKind == JsonValueKind.Array) ? pjp.EnumerateArray() : Enumerable.Empty<JsonElement>())
                if (JsonFields.S(el, "data").Length > 0) photos.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
            await (App.Api?.Put($"/api/clients/{id}", new
            {
                first = first.Text?.Trim() ?? "", last = last.Text?.Trim() ?? "", company = company.Text?.Trim() ?? "",
                email = email.Text?.Trim() ?? "", phone = phone.Text?.Trim() ?? "",
                phone_type = phoneType.SelectedItem as string ?? "",
                address = address.Text?.Trim() ?? "", city = city.Text?.Trim() ?? "",
                state = state.Text?.Trim() ?? "", zip = zip.Text?.Trim() ?? "",
                notes = notes.Text?.Trim() ?? "", access = access.Text?.Trim() ?? "",
                marketing_notes = marketNotes.Text?.Trim() ?? "",
                type = type.SelectedItem as string ?? "",
                marketing_source = source.SelectedItem as string ?? "",
                bedrooms = beds.Text?.Trim() ?? "", bathrooms = baths.Text?.Trim() ?? "", sqft = sqft.Text?.Trim() ?? "",
                pickup_keys = pickup.IsChecked == true, return_keys = ret.IsChecked == true, bring_keys = bring.IsChecked == true,
                pictures = pics, photos = photos
            })) ;
            // Called with its default arguments, which reloads the client list only when the
            // clients screen is active.
            await LoadData();
        };
        var mail = WhiteBtn("Email customer");
        mail.Click += async (_, _) =>
        {
            // An address that is empty or only whitespace stops here with a status message, before
            // any composer or URL is tried.
            if (string.IsNullOrWhiteSpace(email.Text)) { SetStatus("No email on file"); return; }
            // On the desktop the app's own composer opens. The mailto fallback appends the
            // address as typed.
            if (IsDesktop()) OpenCompose(email.Text);
            else await TryOpenUrl("mailto:" + email.Text);
        };
        // Joins address, city, state and zip into one Google Maps search query.
        var map = WhiteBtn("Map");
        map.Click += async (_, _) =>
        {
            // Commas and spaces are trimmed from the ends so that blank parts leave no stray
            // separators. For example, with only the city "Austin" set, ", Austin,  " becomes
            // "Austin", and with all fields blank the query is empty.
            var a = $"{address.Text}, {city.Text}, {state.Text} {zip.Text}".Trim(' ', ',');
            // EscapeDataString percent-encodes the commas and spaces so the whole address goes
            // through as a single query value.
            await TryOpenUrl($"https://www.google.com/maps/search/?api=1&query={Uri.EscapeDataString(a)}");
        };
        // Schedule a new appointment for this customer, prefilled.
        var bookNew = WhiteBtn("New appointment");
        // Clone gives a JsonElement that stays valid after the parent JsonDocument is disposed.
        // The click can come long after this pane was built.
        var snap = c.Clone();
        bookNew.Click += (_, _) =>
        {
            // The appointment editor on a blank visit prefilled from this customer (ClientJob),
            // today 9:00 to 11:00 AM, as the client sheet's New appointment opens it (MainWindow.ClientSheetTabs.cs).
            OpenEditor(ClientJob(snap), DateTime.Today.ToString("yyyy-MM-dd"), "9:00 AM", "11:00 AM");
        };
        // Laid out as two columns: contact fields on the left, the rest and
        // the buttons on the right.
        var fieldsStack = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 8, 0),
            Children =
            {
                Label("First"), first,
                Label("Last"), last,
                Label("Email"), email,
                Label("Phone"), phone,
                Label("Phone type"), phoneType,
                Label("Address"), address,
                Label("City"), city,
                Label("State"), state,
                Label("Zip"), zip
            }
        };
        // The right column: company, type, source, rooms, key flags, the three note areas and the
        // action buttons.
        var addressStack = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                Label("Company"), company,
                Label("Client type"), type,
                Label("Marketing source"), source,
                Label("Beds / baths / sqft"),
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { beds, baths, sqft } },
                pickup, ret, bring,
                Label("Notes"), notes,
                Label("Marketing notes"), marketNotes,
                Label("Access"), access,
                new WrapPanel { Orientation = Orientation.Horizontal, Children = { save, mail, map, bookNew } }
            }
        };
        // Two equal columns with no spacer column. The left stack's right margin of 8 gives the
        // gap between them.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        columns.Children.Add(fieldsStack);
        Grid.SetColumn(addressStack, 1);
        columns.Children.Add(addressStack);

        var stack = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                columns,
                new TextBlock { Text = "PROPERTIES", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(0, 6, 0, 0) }
            }
        };
        // Null is passed where PhoneClientForm passes a live address lambda, so this property pane
        // gets no current-address source from the form.
        stack.Children.Add(PropertyPane(id, properties, null));
        return stack;
    }

    /// <summary>
    /// Gives null both for a missing key and for a key mapped to null, so either case falls back to
    /// the loaded value.
    /// </summary>
    static object? V(Dictionary<string, object?> over, string key) => over.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Writes the full client record, taking each field from over when it has a non-null value and
    /// from the loaded record otherwise. For example, over = {"city": "Austin"} changes only the
    /// city. An explicit "" override is not null, so it clears the field.
    /// </summary>
    async Task SaveClientFields(JsonElement c, int id, Dictionary<string, object?> over)
    {
        var pics = new List<object>();
        foreach (var el in (c.TryGetProperty("pictures", out var pp) && pp.ValueKind == JsonValueKind.Array) ? pp.EnumerateArray() : Enumerable.Empty<JsonElement>())
            if (JsonFields.S(el, "data").Length > 0) pics.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
        var photos = new List<object>();
        // Same filter as the other panes, written as an if around the loop instead of a ternary
        // over an empty sequence.
        if (c.TryGetProperty("photos", out var pj) && pj.ValueKind == JsonValueKind.Array)
            foreach (var el in pj.EnumerateArray())
                if (JsonFields.S(el, "data").Length > 0) photos.Add(new { name = JsonFields.S(el, "name"), data = JsonFields.S(el, "data") });
        // Strings fall back with ??. The key flags further down are cast to bool?, so an absent or
        // null override uses JsonFields.B's loaded value.
        await (App.Api?.Put($"/api/clients/{id}", new
        {
            first = V(over, "first") ?? JsonFields.S(c, "first"),
            last = V(over, "last") ?? JsonFields.S(c, "last"),
            company = V(over, "company") ?? JsonFields.S(c, "company"),
            email = V(over, "email") ?? JsonFields.S(c, "email"),
            phone = V(over, "phone") ?? JsonFields.S(c, "phone"),
            phone_type = V(over, "phone_type") ?? JsonFields.S(c, "phone_type"),
            address = V(over, "address") ?? JsonFields.S(c, "address"),
            city = V(over, "city") ?? JsonFields.S(c, "city"),
            state = V(over, "state") ?? JsonFields.S(c, "state"),
            zip = V(over, "zip") ?? JsonFields.S(c, "zip"),
            notes = V(over, "notes") ?? JsonFields.S(c, "notes"),
            access = V(over, "access") ?? JsonFields.S(c, "access"),
            marketing_notes = V(over, "marketing_notes") ?? JsonFields.S(c, "marketing_notes"),
            type = V(over, "type") ?? JsonFields.S(c, "type"),
            marketing_source = V(over, "marketing_source") ?? JsonFields.S(c, "marketing_source"),
            bedrooms = V(over, "bedrooms") ?? JsonFields.S(c, "bedrooms"),
            bathrooms = V(over, "bathrooms") ?? JsonFields.S(c, "bathrooms"),
            sqft = V(over, "sqft") ?? JsonFields.S(c, "sqft"),
            pickup_keys = (bool?)V(over, "pickup_keys") ?? JsonFields.B(c, "pickup_keys"),
            return_keys = (bool?)V(over, "return_keys") ?? JsonFields.B(c, "return_keys"),
            bring_keys = (bool?)V(over, "bring_keys") ?? JsonFields.B(c, "bring_keys"),
            pictures = pics, photos = photos
        })) ;
        // Reloads the client list only when the clients screen is showing, the same as the other
        // saves.
        await LoadData();
    }

    Control MarketingPane(JsonElement c, int id)
    {
        // This fallback has only five types, fewer than the other panes.
        var types = _clientTypes.Count > 0 ? _clientTypes : new List<string> {
            "One-time Customer", "Lead", "Recurring Customer - Weekly", "Commercial", "Residential" };
        // Never hide it, whatever it says.
        if (JsonFields.S(c, "type").Length > 0 && !types.Contains(JsonFields.S(c, "type")))
            types.Insert(0, JsonFields.S(c, "type"));
        // The pick list opens on the saved type, which the step above has made sure is in the
        // list.
        var type = Choice(types, JsonFields.S(c, "type"));
        var source = Choice(_clientSources, JsonFields.S(c, "marketing_source"));
        // Marketing notes are edited here under the marketing_notes key, separate from the general
        // notes field.
        var notes = Area(JsonFields.S(c, "marketing_notes"), "How they found you");
        var save = Solid("Save marketing", "#5B21B6");
        // Only type, source and marketing notes come from this pane: client_save keeps what a save
        // leaves out, and notes and access as loaded would undo a Details save.
        save.Click += async (_, _) =>
        {
            // A partial body: only these three keys are sent.
            await (App.Api?.Put($"/api/clients/{id}", new
            {
                type = type.SelectedItem as string ?? "",
                marketing_source = source.SelectedItem as string ?? "",
                marketing_notes = notes.Text?.Trim() ?? ""
            })) ;
            // The list is reloaded before the editor is reopened, so both start from the record
            // just saved.
            await LoadData();
            // The sheet is read again, so the other tabs show and resend what was just saved.
            await OpenClientEditor(id, "Marketing");
        };
        // The left column holds type and source, and the grid is then passed with the notes box
        // and save button to AddMarketingRight, whose result is the pane.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        grid.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "How they found you", FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95") },
                Label("Client type"), type,
                Label("Marketing source"), source
            }
        });
        return AddMarketingRight(grid, notes, save);
    }
}
