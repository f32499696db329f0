/*
 * Drives the appointment sheet's save, print, status, task and frequency actions, and builds the
 * client-finder block that fills the sheet from a chosen or newly added client. SaveAppt checks
 * that there is a client and a service, then sends the sheet's fields to "appt_save". It then
 * either stays open or closes the popup and redraws the dashboard or the week. The finder runs a
 * server search as the user types, drops stale or unwanted responses with a generation counter,
 * and hands the picked client's JSON to fill, which also loads that client's properties. The small
 * layout helpers and Lang and UiStore supply captions, rows and region wording for these controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class AppointmentCommands
    {
        /// <summary>
        /// Returns false when validation or the server call fails. With stay true a successful save
        /// only re-enables Save and keeps the sheet open; otherwise the popup closes and the
        /// current screen is redrawn.
        /// </summary>
        async Task<bool> SaveAppt(bool stay = false)
        {
            // The sheet's checkboxes are the assignment. Save takes their names, not the names
            // the drawer happened to be holding when it opened.
            var teamIds = teamBoxes.Where(t => t.Item3.IsChecked == true).Select(t => t.Item1).ToList();
            // Both lists filter teamBoxes in the same order, so teamIds[0] and teamNames[0] belong
            // to the same checkbox, which is why provider_id below can take the first id.
            var teamNames = teamBoxes.Where(t => t.Item3.IsChecked == true).Select(t => t.Item2).ToList();
            ClearFieldError();
            // Only a new appointment (id below 1) must have a client picked; an edit skips this
            // check and sends whatever clientId holds.
            if (id < 1)
            {
                // A clientId of "0" counts as no client, the same as empty or whitespace.
                if (string.IsNullOrWhiteSpace(clientId) || clientId == "0")
                {
                    ShowFieldError("Pick a customer first. Search by name, phone, city, or zip, or add a new client.", customerBox);
                    return false;
                }
            }

            // Text in the service box wins; if the box is empty, chosenService is used instead.
            // Example: empty box and chosenService " Deep clean " gives typed "Deep clean", which
            // is then written back into the box.
            var typed = (service.Text ?? "").Trim();
            if (typed.Length == 0) typed = chosenService.Trim();
            if (typed.Length > 0 && string.IsNullOrWhiteSpace(service.Text))
            {
                // suppressSvc is true only for this programmatic write and is reset right after
                // it.
                suppressSvc = true;
                service.Text = typed;
                suppressSvc = false;
            }
            if (string.IsNullOrWhiteSpace(typed))
            {
                ShowFieldError("Choose a service before saving.", service);
                return false;
            }

            // Save stays disabled while the call runs, so a second click cannot send a duplicate.
            // It is re-enabled only on the stay path or after an error, because a normal success
            // closes the popup.
            saveHead.IsEnabled = false;
            try
            {
                var c = await Owner._api.Call("appt_save", new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["client_id"] = clientId,
                    ["first_name"] = first.Text?.Trim() ?? "",
                    ["last_name"] = last.Text?.Trim() ?? "",
                    ["service"] = typed,
                    ["date"] = Ymd(date.Text ?? "", ymd),
                    ["start"] = start.Text?.Trim() ?? "",
                    ["end"] = end.Text?.Trim() ?? "",
                    ["price"] = price.Text?.Trim() ?? "0",
                    ["notes"] = notes.Text ?? "",
                    ["bedrooms"] = beds.Item2.Text?.Trim() ?? "",
                    ["beds"] = make.Item2.Text?.Trim() ?? "",
                    ["bathrooms"] = baths.Item2.Text?.Trim() ?? "",
                    ["sqft"] = sqft.Item2.Text?.Trim() ?? "",
                    ["access"] = RealAccess(access.Text ?? ""),
                    ["property_id"] = propertyId,
                    ["assessment"] = assess.Item2.IsChecked ?? false,
                    ["turnover"] = turn.Item2.IsChecked ?? false,
                    ["recurring"] = recur,
                    ["frequency"] = freq,
                    // Every picked maid is saved (comma joined), the first one is the provider id.
                    ["provider"] = teamNames.Count > 0 ? string.Join(", ", teamNames) : (teamFace.Text ?? "Unassigned"),
                    ["provider_id"] = teamIds.FirstOrDefault() ?? "",
                    ["team"] = string.Join(",", teamIds),
                    ["status"] = status
                });
                // A new appointment takes the id the server returns, so a later save from the same
                // sheet (after stay) sends that id instead of the old value below 1.
                if (id < 1) id = JsonFields.I(c, "id");
                if (stay)
                {
                    saveHead.IsEnabled = true;
                    return true;
                }
                // The redraw uses the date the server returns. If that date is empty, the
                // dashboard falls back to its own current date and the week view falls back to the
                // sheet's ymd.
                Owner.ClosePop();
                if (Owner._screen == "dashboard")
                    await Owner.ShowDashboard(JsonFields.S(c, "date").Length > 0 ? JsonFields.S(c, "date") : Owner._dashDate);
                else
                {
                    // Example: the server returns no date for an appointment whose ymd is
                    // "2024-05-03", so _listDate becomes that ymd before RenderWeek(0).
                    Owner._listDate = JsonFields.S(c, "date").Length > 0 ? JsonFields.S(c, "date") : ymd;
                    await Owner.RenderWeek(0);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure from the call, including a message from the server, is shown against
                // the Save button, and Save is re-enabled so the user can retry.
                ShowFieldError(e.Message, saveHead);
                saveHead.IsEnabled = true;
                return false;
            }
        }

        /// <summary>
        /// Needs a saved appointment id. With print true the note is rebuilt from the current notes
        /// before the PDF call and the notes text is passed along; with print false the notes
        /// argument is null.
        /// </summary>
        async Task PrintAppt(bool print)
        {
            if (id < 1) { error.Text = "Save the appointment first."; error.IsVisible = true; return; }
            try
            {
                error.IsVisible = false;
                // Printing first rebuilds the appointment's note from the saved notes, so the work
                // order carries them.
                if (print) await Owner.RebuildApptNote(id, notes.Text, print);
                await Owner.PrintApptPdf(id, print ? (notes.Text ?? "") : null, print);
            }
            catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
        }

        /// <summary>
        /// Each status button gets its own handler that closes over its key and forwards it to
        /// ChangeStatusAsync.
        /// </summary>
        EventHandler<RoutedEventArgs> StatusClick(string key) => async (_, _) => await ChangeStatusAsync(key);

        /// <summary>
        /// The task popup closes before the action runs, so it is already shut whether the action
        /// succeeds or throws.
        /// </summary>
        EventHandler<RoutedEventArgs> TaskClick(Func<Task> act) => async (_, _) =>
        {
            taskPopup.IsOpen = false;
            // A step's thrown message is shown by the Save button, as SaveAppt shows the server's.
            try { await act(); }
            catch (Exception e) { ShowFieldError(e.Message, saveHead); }
        };

        /// <summary>
        /// Picking a frequency also marks the appointment recurring, and the chips are rebuilt so
        /// the new choice shows as selected.
        /// </summary>
        EventHandler<RoutedEventArgs> FrequencyClick(string v) => (_, _) =>
        {
            freq = v;
            recur = true;
            BuildFrequencyChips();
        };

        // Step 1 of a new appointment. Find an existing client or add one here and then.
        Border BuildClientFinder()
        {
            var find = new TextBox { Watermark = Lang.Say("Search your clients"), Classes = { "input" }, FontSize = 17, BorderThickness = new Thickness(0) };
            // The add-form boxes are nullable locals so the quickSave closure can read them; they
            // are assigned once the entries are built below.
            TextBox? FirstNameBox = null, LastNameBox = null, PhoneBox = null, EmailBox = null, CityBox = null, ZipBox = null;
            var addPanel = new StackPanel { Spacing = 8, IsVisible = false, Margin = new Thickness(0, 0, 0, 8) };
            var btnAdd = new Button { Content = Lang.Say("New client"), Classes = { "quiet" } };
            btnAdd.Click += (_, _) => addPanel.IsVisible = !addPanel.IsVisible;

            // Dropdown that appears while typing. Name, phone, or zip.
            var hits = new StackPanel { Spacing = 2 };
            // The result list stays hidden until a search returns at least one client.
            var hitScroll = new ScrollViewer { MaxHeight = 260, Content = hits, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };
            // fillingFind marks writes to the search box made by code so they don't start a
            // search. findGen is bumped on every text change so that only the newest search
            // response is rendered.
            bool fillingFind = false;
            int findGen = 0;

            // Copies a client's JSON into the sheet, trying alternate keys: "id" then "client_id",
            // and "name" then first plus last. Most fields are written only when the JSON has a
            // value, so an empty phone, email, address or access keeps what the sheet already
            // shows.
            void fill(JsonElement c)
            {
                var cid = JsonFields.S(c, "id");
                if (cid.Length == 0) cid = JsonFields.S(c, "client_id");
                if (cid.Length > 0) clientId = cid;
                var full = JsonFields.S(c, "name");
                // Example: no name, first "Ana", last "" gives full "Ana" after Trim.
                if (full.Length == 0) full = $"{JsonFields.S(c, "first")} {JsonFields.S(c, "last")}".Trim();
                // Separate first/last keys are used as they are. Only when neither first nor
                // first_name exists is the full name split with FirstOf and LastOf.
                if (JsonFields.S(c, "first").Length > 0 || JsonFields.S(c, "first_name").Length > 0)
                {
                    first.Text = JsonFields.S(c, "first").Length > 0 ? JsonFields.S(c, "first") : JsonFields.S(c, "first_name");
                    last.Text = JsonFields.S(c, "last").Length > 0 ? JsonFields.S(c, "last") : JsonFields.S(c, "last_name");
                }
                else
                {
                    first.Text = FirstOf(full);
                    last.Text = LastOf(full);
                }
                var ph = JsonFields.S(c, "phone");
                if (ph.Length > 0) { phone = ph; phoneText.Text = ph; }
                var em = JsonFields.S(c, "email");
                if (em.Length > 0) { email = em; emailText.Text = em; emailText.TextDecorations = TextDecorations.Underline; }
                // Address: street, then city, state and zip. Falls back to the detail line.
                var street = JsonFields.S(c, "address");
                // Example: address "12 Elm St", city "Austin", state "", zip "78701" gives "12 Elm
                // St · Austin, 78701"; the empty state is skipped.
                var locality = string.Join(", ", new[] { JsonFields.S(c, "city"), JsonFields.S(c, "state"), JsonFields.S(c, "zip") }.Where(s => s.Length > 0));
                var whole = string.Join(" · ", new[] { street, locality }.Where(s => s.Length > 0));
                if (whole.Length == 0) whole = JsonFields.S(c, "detail");
                if (whole.Length > 0) addrText.Text = whole;
                // Bedrooms, beds, sqft on the client come straight back onto the appointment.
                SetNumericInput(beds, JsonFields.S(c, "bedrooms"));
                SetNumericInput(baths, JsonFields.S(c, "bathrooms"));
                // The client's "beds" value goes into the make input, matching SaveAppt, which
                // sends make as "beds".
                SetNumericInput(make, JsonFields.S(c, "beds"));
                SetNumericInput(sqft, JsonFields.S(c, "sqft"));
                var ac = RealAccess(JsonFields.S(c, "access"));
                if (ac.Length > 0) access.Text = ac;
                // The flag wraps this write so showing the picked name doesn't trigger another
                // search.
                fillingFind = true;
                find.Text = full;
                fillingFind = false;
                hits.Children.Clear();
                hitScroll.IsVisible = false;
                error.IsVisible = false;
                // Loading properties is started without awaiting it, and only when a client id was
                // found.
                if (clientId.Length > 0) _ = LoadPropertiesAsync(clientId);
            }

            // The out box is discarded because the same TextBox is returned as Item2 of the tuple.
            var nfNew = entry(Lang.Say("First name"), out _);
            var nlNew = entry(Lang.Say("Last name"), out _);
            FirstNameBox = nfNew.Item2;
            LastNameBox = nlNew.Item2;
            var npNew = entry(Lang.Say("Phone"), out _);
            var neNew = entry("Email", out _);
            var ncNew = entry(Lang.Say("City"), out _);
            // The caption reads "Suburb" for AU or NZ and "Zip" elsewhere, but the value is always
            // sent under "zip".
            var nzNew = entry(Lang.Say(UiStore.CountryFirst ? "Suburb" : "Zip"), out _);
            PhoneBox = npNew.Item2;
            EmailBox = neNew.Item2;
            CityBox = ncNew.Item2;
            ZipBox = nzNew.Item2;
            addPanel.Children.Clear();
            addPanel.Children.Add(row(nfNew, nlNew));
            addPanel.Children.Add(row(npNew, neNew));
            addPanel.Children.Add(row(ncNew, nzNew));
            // Saves the client and returns it so the form fills.
            var quickSave = new Button { Content = Lang.Say("Save client"), Classes = { "primary" }, IsDefault = false };
            // Creates the client from the add form and fills the sheet from the returned client.
            // On failure the error is shown and the add panel stays open with its input.
            quickSave.Click += async (_, _) =>
            {
                try
                {
                    var c = await Owner._api.Call("client_quick", new Dictionary<string, object?>
                    {
                        ["first_name"] = FirstNameBox?.Text?.Trim() ?? "", ["last_name"] = LastNameBox?.Text?.Trim() ?? "",
                        ["phone"] = PhoneBox?.Text?.Trim() ?? "", ["email"] = EmailBox?.Text?.Trim() ?? "",
                        ["city"] = CityBox?.Text?.Trim() ?? "", ["zip"] = ZipBox?.Text?.Trim() ?? ""
                    });
                    fill(c);
                    addPanel.IsVisible = false;
                    hits.Children.Clear();
                    find.Text = $"{FirstNameBox?.Text} {LastNameBox?.Text}".Trim();
                    Owner.Toast("Client saved.");
                }
                catch (Exception e) { error.Text = e.Message; error.IsVisible = true; }
            };
            var cancelAdd = new Button { Content = Lang.Say("Cancel"), Classes = { "ghost" } };
            cancelAdd.Click += (_, _) => addPanel.IsVisible = false;
            addPanel.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { quickSave, cancelAdd }
            });

            find.TextChanged += async (_, _) =>
            {
                if (fillingFind) return;
                // my keeps this change's generation; any later keystroke raises findGen, and the
                // check after the await discards this response.
                var my = ++findGen;
                var text = Lang.Norm(find.Text ?? "").Trim();
                // Fewer than three characters after normalising clears the list without calling
                // the server. Example: "Al" clears, "Ali" searches.
                if (text.Length < 3) { hits.Children.Clear(); hitScroll.IsVisible = false; return; }
                // Type a name, a phone number, or a zip code. One search box does all three.
                JsonElement r;
                // A failed search is ignored, which leaves the previous results on screen.
                try { r = await Owner._api.Call("search_clients", new Dictionary<string, object?> { ["query"] = text }); }
                catch { return; }
                // Results are also dropped once a client has been picked, so a late response
                // cannot reopen the list over a filled sheet.
                if (my != findGen || clientId.Length > 0) return;
                // The response may be a bare array or an object carrying a "clients" list; both
                // are accepted.
                var rows = r.ValueKind == JsonValueKind.Array ? r.EnumerateArray().ToList() : JsonFields.List(r, "clients");
                hits.Children.Clear();
                foreach (var cc in rows)
                {
                    var c = cc;
                    var nm = JsonFields.S(c, "name");
                    if (nm.Length == 0) nm = $"{JsonFields.S(c, "first")} {JsonFields.S(c, "last")}".Trim();
                    var pick = new Button { Content = nm, Classes = { "quiet" }, HorizontalAlignment = HorizontalAlignment.Stretch };
                    pick.Click += (_, _) => fill(c);
                    hits.Children.Add(pick);
                }
                hitScroll.IsVisible = hits.Children.Count > 0;
                // Queued rather than run inline, so it runs after this handler returns and the
                // newly shown list can be laid out first.
                Dispatcher.UIThread.Post(() => hitScroll.BringIntoView());
            };
            // Caption, then the search box, then the New client button, the result list and the
            // add panel stacked in that order.
            return fieldRow(Lang.Say("Find client"), find, col(btnAdd, hitScroll, addPanel));
        }

        // A small caption with its input below; the box comes back through out as well.
        static (TextBlock, TextBox) entry(string label, out TextBox box)
        {
            box = new TextBox { Classes = { "input" } };
            return (new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#64748B") }, box);
        }

        // Two captioned inputs side by side.
        static Grid row((TextBlock, TextBox) a, (TextBlock, TextBox) b)
        {
            // Two equal star columns with a fixed 8-pixel gap column between them; left stays in
            // column 0 by default and right is placed in column 2.
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
            var left = new StackPanel { Spacing = 2, Children = { a.Item1, a.Item2 } };
            var right = new StackPanel { Spacing = 2, Children = { b.Item1, b.Item2 } };
            Grid.SetColumn(right, 2);
            g.Children.Add(left); g.Children.Add(right);
            return g;
        }

        static StackPanel col(params Control[] items)
        {
            // Adds the controls in the order given, 4 pixels apart.
            var s = new StackPanel { Spacing = 4 };
            foreach (var c in items) s.Children.Add(c);
            return s;
        }

        // A labelled form row: caption, the main input, then what goes under it.
        static Border fieldRow(string label, Control input, Control below) => new()
        {
            Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(10),
            BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), Background = Brushes.White,
            Child = new StackPanel { Spacing = 4, Children =
            {
                new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") },
                input, below,
            } },
        };
    }
}

// Words shown to the user. The app ships in English only, so a phrase is shown as written.
internal static class Lang
{
    /// <summary>
    /// Returns the text unchanged, so every caption appears exactly as passed in.
    /// </summary>
    public static string Say(string text) => text;

    // Search text in one form: compatibility-normalised, with runs of spaces made one.
    public static string Norm(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text.Normalize(System.Text.NormalizationForm.FormKC), @"\s+", " ");
}

// Address conventions of this machine's region.
internal static class UiStore
{
    // Australia and New Zealand name the suburb where the US uses the zip code.
    public static bool CountryFirst =>
        System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName is "AU" or "NZ";
}
