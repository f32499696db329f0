/*
 * Small state objects behind the main window's settings editors: the form classes hold the
 * controls of one form and, when a handler runs, read their text into a dictionary that goes to
 * Owner.SettingsAct or Owner._api.Call. Row objects hold one id or JSON snapshot and reach back to
 * their form through Owner or Editor, so deletes and loads use that form's page and owner. The
 * library search waits for typing to pause using a timer, then rebuilds its hit list from each
 * reply. The message and user editors copy a JSON row into their boxes, and the next save sends
 * the id of whichever row was loaded last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace WelriNex;

public partial class MainWindow
{
    // --- Works library search: each matching item's "Add" hands its section and label back to the list ---
    private sealed partial class LibraryContext
    {
        public MainWindow Owner;
        public Action<string, string> add;
        public StackPanel hits;
        public TextBox SearchBox;
        /// <summary>
        /// Restarted on every text change and stopped when the search begins, so one pause in
        /// typing gives one request.
        /// </summary>
        public Avalonia.Threading.DispatcherTimer timer;

        // Each keystroke restarts the timer, so the search runs once typing pauses.
        internal void OnSearchTextChanged(object? s, TextChangedEventArgs e)
        {
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// Forwards the tick to the search with new event args; the sender is passed through and
        /// never read.
        /// </summary>
        internal void OnDebounceTickAsync(object? s, EventArgs e) => OnSearchAdd(s, new RoutedEventArgs());

        async void OnSearchAdd(object? s, RoutedEventArgs e)
        {
            // Stopping first means the tick fires once per pause instead of repeating the request
            // every interval.
            timer.Stop();
            try
            {
                var r = await Owner._api.Call("workorder_library", new() { ["q"] = SearchBox.Text ?? "" });
                // Old hits are cleared only after the reply arrives, so they stay visible while
                // the request is running; the catch clears them as well.
                hits.Children.Clear();
                var items = JsonFields.List(r, "items");
                if (items.Count == 0) { hits.Children.Add(new TextBlock { Text = "No matching items.", Foreground = BrushOf("#64748B") }); }
                foreach (var it in items)
                {
                    // An empty section becomes "General", and that value is also what Add hands
                    // back.
                    var section = JsonFields.S(it, "section"); if (section.Length == 0) section = "General";
                    var label = JsonFields.S(it, "label");
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 4) };
                    var left = new Avalonia.Controls.StackPanel();
                    left.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
                    // With section "Brakes" and template_name "Full service" the subtitle reads
                    // "Brakes  ·  Full service"; with no template name it is just the section.
                    left.Children.Add(new TextBlock { Text = section + (JsonFields.S(it, "template_name").Length > 0 ? "  ·  " + JsonFields.S(it, "template_name") : ""), FontSize = 11, Foreground = BrushOf("#64748B") });
                    row.Children.Add(left);
                    var add = new Button { Content = "Add", Background = BrushOf("#6D28D9"), Foreground = Brushes.White,
                        FontWeight = FontWeight.Black, BorderThickness = new Avalonia.Thickness(0), CornerRadius = new Avalonia.CornerRadius(6), Padding = new Avalonia.Thickness(10, 4) };
                    // The lambda captures this item's section and label, because foreach variables
                    // are new on each pass. It closes the popup before calling back. this.add is
                    // the callback field, not the local button also named add.
                    add.Click += (_, _) => { Owner.ClosePop(); this.add(section, label); };
                    Avalonia.Controls.Grid.SetColumn(add, 1);
                    row.Children.Add(add);
                    hits.Children.Add(new Border { BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(8, 6), Child = row });
                }
            }
            catch (Exception ex) { hits.Children.Clear(); hits.Children.Add(new TextBlock { Text = ex.Message, Foreground = BrushOf("#B91C1C") }); }
        }
    }

    // --- Service types: add / delete ---
    private sealed class ServiceFormState
    {
        public MainWindow Owner;
        public TextBox name;
        public TextBox desc;
        public TextBox dur;
        public TextBox price;

        internal async Task SaveAsync()
        {
            // The "60" and "0" defaults apply only when Text is null; an empty box sends "".
            await Owner.SettingsAct("service_types", "add", new()
            {
                ["name"] = name.Text ?? "", ["description"] = desc.Text ?? "",
                ["default_duration"] = dur.Text ?? "60", ["default_price"] = price.Text ?? "0"
            }, "", true);
        }
    }

    private sealed class ServiceRow
    {
        public int id;
        public ServiceFormState Owner;

        internal async Task DeleteAsync()
        {
            // Sends only the id, through the owning form's window.
            await Owner.Owner.SettingsAct("service_types", "delete", new() { ["id"] = id }, "", true);
        }
    }

    // --- Generic add/delete for the simple named settings lists ---
    private sealed class NameFormState
    {
        public MainWindow Owner;
        public string page;
        public TextBox name;

        internal async Task AddAsync()
        {
            // page selects which named list changes, so one class serves several lists.
            await Owner.SettingsAct(page, "add", new() { ["name"] = name.Text ?? "" }, "", true);
        }
    }

    private sealed class NameRow
    {
        public int id;
        public NameFormState Owner;

        internal async Task DeleteAsync()
        {
            // Uses the parent form's page, so a row deletes from the same list its form adds to.
            await Owner.Owner.SettingsAct(Owner.page, "delete", new() { ["id"] = id }, "", true);
        }
    }

    // --- Comms channel switches (persist straight away; a failed save flips the switch back) ---
    private sealed class ChannelToggles
    {
        public string slug;
        public CheckBox email;
        public CheckBox sms;
        public MainWindow Owner;

        /// <summary>
        /// The checkbox already shows the new state when this runs. If the call fails, the box is
        /// inverted back and the error is shown as a toast.
        /// </summary>
        internal async void OnEmailToggled(object? s, RoutedEventArgs e)
        {
            try { await Owner._api.Call("settings_page", new() { ["op"] = "toggle", ["page"] = "comms", ["data"] = new Dictionary<string, object?> { ["slug"] = slug, ["channel"] = "email", ["on"] = email.IsChecked == true } }); }
            catch (Exception ex) { email.IsChecked = !(email.IsChecked == true); Owner.Toast(ex.Message); }
        }

        internal async void OnSmsToggled(object? s, RoutedEventArgs e)
        {
            try { await Owner._api.Call("settings_page", new() { ["op"] = "toggle", ["page"] = "comms", ["data"] = new Dictionary<string, object?> { ["slug"] = slug, ["channel"] = "sms", ["on"] = sms.IsChecked == true } }); }
            catch (Exception ex) { sms.IsChecked = !(sms.IsChecked == true); Owner.Toast(ex.Message); }
        }
    }

    // --- Settings snapshot messages: open -> edit -> save / delete ---
    // A snapshot click loads its row first: the save writes what is on screen, so the wells must hold
    // this message before Save.
    private sealed class MessageEditor
    {
        public int idBox;
        public TextBox title;
        public TextBox subject;
        public TextBox body;
        public TextBox slugBox;
        public TextBox cat;
        public CheckBox active;
        public MainWindow Owner;
        public string page;
        public string slug;

        /// <summary>
        /// idBox is the id the next save or delete sends, so loading a row decides which message
        /// those act on.
        /// </summary>
        internal void LoadRow(System.Text.Json.JsonElement row)
        {
            idBox = JsonFields.I(row, "id");
            title.Text = JsonFields.S(row, "title");
            subject.Text = JsonFields.S(row, "subject");
            body.Text = JsonFields.S(row, "body");
            slugBox.Text = JsonFields.S(row, "slug");
            cat.Text = JsonFields.S(row, "category");
            active.IsChecked = JsonFields.B(row, "active");
        }

        internal async Task SaveAsync()
        {
            // "sales" is used only when the category box's Text is null; an empty box sends "".
            await Owner.SettingsAct(page, "save", new()
            {
                ["id"] = idBox, ["title"] = title.Text ?? "", ["slug"] = slugBox.Text ?? "",
                ["category"] = cat.Text ?? "sales", ["subject"] = subject.Text ?? "",
                ["body"] = body.Text ?? "", ["active"] = active.IsChecked == true
            }, slug, true);
        }

        /// <summary>
        /// An id of 0 marks a new message, and the slug box is refilled with the editor's slug. The
        /// category box keeps whatever it last held.
        /// </summary>
        internal Task Reset()
        {
            idBox = 0;
            title.Text = ""; subject.Text = "";
            body.Text = "";
            slugBox.Text = slug;
            active.IsChecked = true;
            // Returns a finished task so it has the same shape as the async save and delete
            // actions.
            return Task.CompletedTask;
        }

        internal async Task DeleteAsync()
        {
            // An id below 1 means no saved message is loaded (for example, after Reset), so no
            // request is sent.
            if (idBox < 1) { Owner.Toast("Open a saved message first."); return; }
            await Owner.SettingsAct(page, "delete", new() { ["id"] = idBox }, slug, true);
        }
    }

    private sealed class MessageRow
    {
        public JsonElement snap;
        public MessageEditor Editor;

        /// <summary>
        /// Only fills the editor; nothing is saved until Save is used.
        /// </summary>
        internal void OnClick(object? s, RoutedEventArgs e)
        {
            Editor.LoadRow(snap);
        }
    }

    // --- Users management: edit any row, save per row ---
    private sealed partial class UserEditor
    {
        public int UserId;
        public TextBox name;
        public TextBox email;
        public TextBox user;
        public TextBox pass;
        public CheckBox active;
        public ComboBox role;
        public List<string> roles;
        public MainWindow Owner;

        internal void LoadRow(JsonElement row)
        {
            UserId = JsonFields.I(row, "id");
            name.Text = JsonFields.S(row, "name");
            email.Text = JsonFields.S(row, "email");
            user.Text = JsonFields.S(row, "username");
            // The password box is blanked on every load, so saving without typing sends an empty
            // password.
            pass.Text = "";
            active.IsChecked = JsonFields.B(row, "active");
            var current = JsonFields.S(row, "role");
            // A role not in roles falls back to the first entry; roles must not be empty, or the
            // index throws.
            role.SelectedItem = roles.Contains(current) ? current : roles[0];
        }

        internal async Task SaveAsync()
        {
            try
            {
                // Unlike the other forms, this one catches failures here and shows them as a
                // toast. It also calls SettingsAct with only the page, op and data.
                await Owner.SettingsAct("users", "save_role", new()
                {
                    ["id"] = UserId, ["name"] = name.Text ?? "", ["email"] = email.Text ?? "",
                    ["username"] = user.Text ?? "", ["password"] = pass.Text ?? "",
                    ["role"] = (role.SelectedItem as string) ?? roles[0], ["active"] = active.IsChecked == true
                });
            }
            catch (Exception ex) { Owner.Toast(ex.Message); }
        }
    }
}
