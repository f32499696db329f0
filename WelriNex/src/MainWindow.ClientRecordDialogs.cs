/*
 * Builds the client-record dialogs for the main window: a property address editor, a phone list
 * editor, a review request sheet and a new-customer form, plus a helper that lays out rows of
 * records in a table. Each dialog is put together in code from text boxes, combo boxes and
 * buttons, styled with the palette constants through Field, Wrap and Btn, and placed in a
 * fixed-width card. Save actions run inside Guard and send a dictionary of fields to _api.Call
 * under a named operation, then close the dialog and refresh what it changed. The property editor
 * is shown with ShowPropDialog and closed with ClosePropDialog; the other three use ShowSheet and
 * ClosePop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Palette of these dialogs, as hex for BrushOf.
    private const string Text = "#0F172A", Primary = "#6D28D9", White = "#FFFFFF", PanelBg = "#F8FAFC",
        BorderColor = "#CBD5E1", CardBg = "#FFFFFF", MutedInk = "#64748B";

    // A caption above its input.
    private static StackPanel Field(string label, Control input) => new()
    {
        Spacing = 4,
        Children = { new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(MutedInk) }, input }
    };

    // Places a control in a grid column, for inline Children lists.
    private static Control Wrap(Control c, int col) { Grid.SetColumn(c, col); return c; }

    // A plain dialog button in the palette above; the click handler is optional.
    private static Button Btn(string text, string bg, string fg, EventHandler<Avalonia.Interactivity.RoutedEventArgs>? click = null)
    {
        // Every button made here gets the shared border colour, a one-pixel border and a corner
        // radius of 8, so only the text and the two colours change between calls.
        var b = new Button { Content = text, Background = BrushOf(bg), Foreground = BrushOf(fg), BorderBrush = BrushOf(BorderColor),
                             BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6) };
        // Callers that need async work, such as the save buttons, pass no handler here and attach
        // their own to Click afterwards.
        if (click != null) b.Click += click;
        return b;
    }

    // client property editor (address / access details)
    private void OpenPropDialog(int clientId, int pid, string accessText, string addressText, string cityText,
                                string stateText, string zipText, string labelText,
                                Action<IEnumerable<JsonElement>> paint, Func<(string, string, string, string, string)>? main)
    {
        // A property id of zero or less means a new property, and this flag then picks the title,
        // the button text and the toast wording.
        bool editing = pid > 0;
        var address  = new TextBox { Text = addressText, Watermark = "Address *", Background = BrushOf(CardBg) };
        var city     = new TextBox { Text = cityText, Watermark = "City", Background = BrushOf(CardBg) };
        var state    = new TextBox { Text = stateText, Watermark = "State", Background = BrushOf(CardBg) };
        var zip      = new TextBox { Text = zipText, Watermark = "ZIP", Background = BrushOf(CardBg) };
        var access   = new TextBox { Text = accessText, Watermark = "Access details - gate code, parking, pet, alarm", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, Background = BrushOf(CardBg) };
        // A blank or whitespace label starts as "Primary", so the label box is only empty if the
        // user clears it.
        var label    = new TextBox { Text = string.IsNullOrWhiteSpace(labelText) ? "Primary" : labelText, Background = BrushOf(CardBg) };
        var usePrior = new Button { Content = "Use last service address", Foreground = BrushOf("#7C3AED"), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 3) };
        // The button is always shown, but it does nothing when no main callback was given.
        usePrior.Click += (_, _) => {
            if (main == null) return;
            // The callback returns address, city, state, zip and access details in that order.
            var (a, c, s, z, ac) = main();
            // The four address fields are overwritten outright, while access details and label are
            // filled only when empty, so anything the user already typed there is kept.
            address.Text = a; city.Text = c; state.Text = s; zip.Text = z;
            if (string.IsNullOrWhiteSpace(access.Text)) access.Text = ac;
            if (string.IsNullOrWhiteSpace(label.Text)) label.Text = "Unit / additional";
            // Focus moves to the label because a copied address usually needs a different label,
            // such as a unit.
            label.Focus();
        };
        var save = Btn(editing ? "Update" : "Save", Primary, White);
        save.Click += async (_, _) => await Guard(async () => {
            // A missing or whitespace-only address stops the save with a toast and leaves the
            // dialog open with its input intact.
            if (string.IsNullOrWhiteSpace(address.Text)) { Toast("Address is required."); return; }
            var args = new Dictionary<string, object> {
                ["op"] = "save", ["client_id"] = clientId, ["label"] = label.Text ?? "",
                ["address"] = address.Text ?? "", ["city"] = city.Text ?? "", ["state"] = state.Text ?? "",
                ["zip"] = zip.Text ?? "", ["access_details"] = access.Text ?? ""
            };
            // The request carries property_id only when editing, so a new property is sent without
            // an id.
            if (pid > 0) args["property_id"] = pid;
            var r = await _api.Call("client_property", args);
            // The dialog is closed before the list is repainted, and only after the call has
            // returned, so a failed call leaves the dialog open.
            ClosePropDialog();
            // The caller's paint callback receives the "properties" list from the response and
            // redraws the client's properties from it.
            paint(JsonFields.List(r, "properties"));
            Toast(editing ? "Property updated." : "Property added.");
        });
        var close = new Button { Content = "\u2715", Foreground = BrushOf(MutedInk), Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(6, 2) };
        close.Click += (_, _) => ClosePropDialog();
        // The title and the close button share one grid cell; the close button's right alignment
        // puts it in the corner over the title row.
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(22),
                                Background = BrushOf(PanelBg), BorderBrush = BrushOf(BorderColor), BorderThickness = new Thickness(1), Width = 560,
                                Child = new StackPanel { Spacing = 12, Children = {
                                    new Grid { Children = {
                                        new TextBlock { Text = editing ? "Edit property" : "Add property", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(Text) },
                                        close } },
                                    Field("Label", label), Field("Address", address),
                                    new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1*,1*"), ColumnSpacing = 8,
                                        Children = { Wrap(city,0), Wrap(state,1), Wrap(zip,2) } },
                                    Field("Access details (gate / alarm / parking / pet)", access),
                                    usePrior,
                                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                                                     Children = { Btn("Cancel", CardBg, Text, (_, _) => ClosePropDialog()), save } } } } };
        // This dialog goes on the property-dialog layer, not _pop, so opening it does not replace
        // a popup held in _pop.
        ShowPropDialog(card);
    }

    // add or remove phone numbers
    private void OpenPhoneDialog(int clientId, IEnumerable<JsonElement> phones)
    {
        // The new number starts empty, unlike the list of numbers already on file, which is drawn
        // from the phones argument further down.
        var phone = new TextBox { Watermark = "Phone number", Background = BrushOf(CardBg) };
        // The first phone type is preselected, and an empty string is passed as the fallback if
        // nothing is selected.
        var type = new ComboBox { ItemsSource = PhoneTypes, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var save = Btn("Save", Primary, White);
        save.Click += async (_, _) => await Guard(async () => {
            // The phone text is sent as typed, with null replaced by an empty string.
            await _api.Call("client_phone", new() { ["op"] = "save", ["client_id"] = clientId,
                ["phone"] = phone.Text ?? "", ["phone_type"] = SelectedTextOrDefault(type, "") });
            Toast("Phone added.");
            ClosePop();
            // After saving, the sheet closes and the client editor is reopened, which is how the
            // rest of the client view picks up the new number.
            await OpenClientEditor(clientId, "");
        });
        var list = new StackPanel { Spacing = 6 };
        foreach (var p in phones)
        {
            // Each pass through the loop declares its own pid, so each Delete handler deletes the
            // phone on its own row.
            int pid = JsonFields.I(p, "id");
            var del = Btn("Delete", CardBg, Text);
            del.Click += async (_, _) => await Guard(async () => {
                // A delete request names both the client and the phone id.
                await _api.Call("client_phone", new() { ["op"] = "delete", ["client_id"] = clientId, ["phone_id"] = pid });
                Toast("Phone removed.");
                ClosePop();
                // Deleting refreshes the same way saving does: close the sheet, then reopen the
                // client editor.
                await OpenClientEditor(clientId, "");
            });
            // Each row shows only the number text and its Delete button; the phone type is not
            // displayed.
            list.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = {
                new TextBlock { Text = JsonFields.S(p, "phone"), FontSize = 13, Foreground = BrushOf(Text), VerticalAlignment = VerticalAlignment.Center },
                del } });
        }
        // The numbers on file are listed above the inputs for a new number.
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(22),
                                Background = BrushOf(PanelBg), BorderBrush = BrushOf(BorderColor), BorderThickness = new Thickness(1), Width = 480,
                                Child = new StackPanel { Spacing = 12, Children = {
                                    new TextBlock { Text = "Add phone number", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(Text) },
                                    list,
                                    phone, type,
                                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                                                     Children = { Btn("Cancel", CardBg, Text, (_, _) => ClosePop()), save } } } } };
        // The sheet width is the card's fixed width of 480.
        ShowSheet(card, card.Width, false);
    }

    // review request: open, copy or e-mail the review link
    private void ReviewRequest(JsonElement client)
    {
        // The summary is built once when the sheet opens; for example, job_count 12 with first_big
        // "1" gives "myMaid standing: 12 cleanings, an initial clean and recurring work", and any
        // other first_big value gives "mostly recurring service".
        var snap = "myMaid standing: " + JsonFields.I(client, "job_count") + " cleanings, "
                   + (JsonFields.S(client,"first_big") == "1" ? "an initial clean and recurring work" : "mostly recurring service");
        var openSnap = new Button { Content = "Open review page", Foreground = BrushOf(Primary), HorizontalAlignment = HorizontalAlignment.Left };
        openSnap.Click += async (_, _) => await Guard(async () => {
            // The review page is the first review link the business keeps (Settings, Review links),
            // read as the review request sheet reads its sites; the summary is no address.
            var r = await _api.Call("settings_page", new() { ["op"] = "get", ["page"] = "review_request" });
            // The first site whose url is non-empty is opened; if none has a url, an empty string
            // is passed to OpenBrowser.
            OpenBrowser(JsonFields.List(r, "sites").Select(s => JsonFields.S(s, "url")).FirstOrDefault(u => u.Length > 0) ?? "");
        });
        // Unlike the open and e-mail actions, the summary copy makes no server call and works only
        // from the snap text built above.
        var copy = Btn("Copy summary", CardBg, Primary);
        copy.Click += async (_, _) => {
            // The clipboard comes from the window's top level; if either is unavailable, the text
            // is not set.
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip != null) await clip.SetTextAsync(snap);
            Toast("Copied.");
        };
        var email = new Button { Content = "Draft e-mail", Foreground = BrushOf(Primary), HorizontalAlignment = HorizontalAlignment.Left };
        email.Click += (_, _) => {
            // An address counts as present only if it contains an '@'; otherwise a toast is shown
            // and no draft is opened.
            if (!JsonFields.S(client,"email").Contains('@')) { Toast("No email on file."); return; }
            // The draft greets the client by first name, includes the summary and is signed with
            // _companyName.
            OpenCompose(JsonFields.S(client,"email"), "A quick favor?", $"Hi {JsonFields.S(client,"first")},\n\nIf you have a moment, a short review would mean a lot:\n{snap}\n\nThank you,\n{_companyName}");
        };
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(22),
                                Background = BrushOf(PanelBg), BorderBrush = BrushOf(BorderColor), BorderThickness = new Thickness(1), Width = 540,
                                Child = new StackPanel { Spacing = 12, Children = {
                                    new TextBlock { Text = "Request a review", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(Text) },
                                    openSnap, copy, email,
                                    new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                                                     Children = { Btn("Cancel", CardBg, Text, (_, _) => ClosePop()) } } } } };
        ShowSheet(card, card.Width, false);
    }

    // new customer
    private void OpenNewCustomerDialog()
    {
        // None of the form's inputs is checked before saving; each is sent as typed, with null
        // replaced by an empty string.
        var first = new TextBox { Watermark = "First name", Background = BrushOf(CardBg) };
        var last = new TextBox { Watermark = "Last name", Background = BrushOf(CardBg) };
        var email = new TextBox { Watermark = "Email", Background = BrushOf(CardBg) };
        var phone = new TextBox { Watermark = "Phone", Background = BrushOf(CardBg) };
        var phoneType = new ComboBox { ItemsSource = PhoneTypes, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var address = new TextBox { Watermark = "Service address", Background = BrushOf(CardBg) };
        var city = new TextBox { Watermark = "City", Background = BrushOf(CardBg) };
        var state = new TextBox { Watermark = "State", Background = BrushOf(CardBg) };
        var zip = new TextBox { Watermark = "ZIP", Background = BrushOf(CardBg) };
        // The second client type is preselected, while phone type and source start on their first
        // entries.
        var type = new ComboBox { ItemsSource = _clientTypes, SelectedIndex = 1, HorizontalAlignment = HorizontalAlignment.Stretch };
        var source = new ComboBox { ItemsSource = _clientSources, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // optional per-customer key procedure - overrides the company default on this customer's
        // cleanings (blank = use the default)
        var pickup = new CheckBox { Content = "Keys: will pick up this visit", Foreground = BrushOf(Text) };
        // Returning keys is the only key option checked by default.
        var ret = new CheckBox { Content = "Keys: will return this visit", Foreground = BrushOf(Text), IsChecked = true };
        // The three key options are independent check boxes, so any combination can be sent.
        var bring = new CheckBox { Content = "Keys: will bring back next visit", Foreground = BrushOf(Text) };
        var save = Btn("Save", Primary, White);
        save.Click += async (_, _) => await Guard(async () => {
            // One client_save call sends contact details, the first phone, the service address,
            // type, source and the key choices together.
            var r = await _api.Call("client_save", new() {
                ["first_name"] = first.Text ?? "", ["last_name"] = last.Text ?? "", ["email"] = email.Text ?? "",
                ["phone"] = phone.Text ?? "", ["phone_type"] = SelectedTextOrDefault(phoneType, ""),
                ["address"] = address.Text ?? "", ["city"] = city.Text ?? "", ["state"] = state.Text ?? "", ["zip"] = zip.Text ?? "",
                ["type"] = SelectedTextOrDefault(type, ""), ["marketing_source"] = SelectedTextOrDefault(source, ""),
                ["pickup_keys"] = pickup.IsChecked == true, ["return_keys"] = ret.IsChecked == true, ["bring_keys"] = bring.IsChecked == true,
                ["notify_email"] = true, ["notify_sms"] = true });
            // The sheet closes before the refresh, so the client rows reload without the form on
            // screen.
            ClosePop();
            Toast("Customer added.");
            await FillClientRows();
            // The new client's editor opens only when the response carries a positive id.
            if (JsonFields.I(r, "id") > 0) await OpenClientEditor(JsonFields.I(r, "id"), "");
        });
        // Every field is a single column except the first/last name and type/source pairs, which
        // share a row.
        var card = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(22),
                                Background = BrushOf(PanelBg), BorderBrush = BrushOf(BorderColor), BorderThickness = new Thickness(1), Width = 560,
                                Child = new StackPanel { Spacing = 12, Children = {
                                    new TextBlock { Text = "New customer", FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(Text) },
                                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10, Children = { Wrap(first,0), Wrap(last,1) } },
                                    Field("Email", email), Field("Phone", phone), Field("Phone type", phoneType), Field("Service address", address),
                                    new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1*,1*"), ColumnSpacing = 8,
                                               Children = { Wrap(city,0), Wrap(state,1), Wrap(zip,2) } },
                                    new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 10, Children = { Field("Type", type), Wrap(Field("Source", source), 1) } },
                                    new TextBlock { Text = "Key procedure for this customer (optional - overrides the company default)", FontSize = 12, Foreground = BrushOf(MutedInk) },
                                    pickup, ret, bring,
                                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                                                     Children = { Btn("Cancel", CardBg, Text, (_, _) => ClosePop()), save } } } } };
        // The sheet width is the card's fixed width of 560.
        ShowSheet(card, card.Width, false);
    }

    // record table: purple header cells, then one grid line per record
    private StackPanel RecordTable(string columns, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> records)
    {
        // The header and every record line use the same column definition string, which keeps
        // their cells in line.
        var table = new StackPanel { Spacing = 2 };
        // For example, columns "2*,1*" with headers "Date" and "Amount" gives a header grid whose
        // first column is twice as wide as the second.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        // The local function adds to head, the single header grid built just above.
        void AddHeaderCell(string t, int col)
        {
            var b = new TextBlock { Text = t, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"), Margin = new Thickness(8, 8) };
            Grid.SetColumn(b, col);
            head.Children.Add(b);
        }
        // Header i goes into column i.
        for (int i = 0; i < headers.Count; i++) AddHeaderCell(headers[i], i);
        table.Children.Add(head);
        // Records are read once, in the order the enumerable yields them, and each becomes one
        // grid line under the header.
        foreach (var cells in records)
        {
            // Every record gets a new Grid built from the same columns string.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
            // This local function is declared inside the loop, so it adds to the current record's
            // line.
            void AddCell(string text, int col)
            {
                // Record cells are built by CellText, while header cells are styled inline above
                // in bold purple at size 10.
                var a = CellText(text);
                Grid.SetColumn(a, col);
                line.Children.Add(a);
            }
            // Cell i goes into column i, so cell order must match the column order.
            for (int i = 0; i < cells.Count; i++) AddCell(cells[i], i);
            table.Children.Add(line);
        }
        // An empty records sequence returns a table with only the header row.
        return table;
    }
}
