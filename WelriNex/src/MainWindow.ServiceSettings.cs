/*
 * Builds the settings panels for services, name lists, communication channels, message templates,
 * users, review links and review requests, each from the rows of a JSON reply. Every builder walks
 * its rows through JsonFields and draws one row, button or card per element. It hands the form's
 * boxes and buttons to a small state object (ServiceFormState, NameFormState, ChannelToggles,
 * MessageEditor, UserEditor, LinkFormState or ReviewAskState), which does the work when a button
 * is clicked. Each builder creates its boxes and gives them to that object before returning the
 * panel, so they are in place before any click can reach it. Host.Save is where a ClientAction
 * becomes a server call.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Builds the service list with a Deactivate button per row, followed by a form that adds a
    /// service. The defaults are 60 minutes and a price of 0.
    /// </summary>
    // The settings host: each change goes to settings_page, the action the other settings forms post
    // through, with the change's kind as the op (snake_case) and its arguments in order. The key names
    // the change; the new-message path sends none.
    private static class Host
    {
        /// <summary>
        /// The op is the enum member's name run through snake_case: AddService becomes
        /// "add_service" and SetNotification becomes "set_notification". Args goes in as the array
        /// the action holds. The key is always put in the dictionary, even when it is null.
        /// </summary>
        public static Task<JsonElement> Save(string? key, ClientAction action) => MvApi.Current.Call("settings_page", new()
        {
            ["op"] = System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(action.Kind.ToString()),
            ["args"] = action.Args,
            ["key"] = key,
        });
    }

    // The trimmed text of a form box, as the settings actions send it.
    private static string Field(TextBox box) => box.Text?.Trim() ?? "";

    /// <summary>
    /// Each row shows the service's name, minutes and price with a Deactivate button, and an
    /// optional description line below it. The add form comes after all rows.
    /// </summary>
    private Control ServiceSettings(JsonElement data)
    {
        // These four start as null and are only filled after the row loop, when the add form is
        // built.
        TextBox serviceName = null;
        TextBox description = null;
        TextBox duration = null;
        TextBox price = null;
        // Adding and deactivating go to service_types, the page this list is read from (MainWindow.SettingsEditorForms.cs).
        var form = new ServiceFormState { Owner = this };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 6.0
        };
        foreach (JsonElement item in JsonFields.List(data, "rows"))
        {
            // Each row's id goes into its own ServiceRow, so each Deactivate button stays bound to
            // its own service and not to the last one in the loop.
            int value = JsonFields.I(item, "id");
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };
            row.Children.Add(new TextBlock
            {
                Text = JsonFields.S(item, "name") + "   ·   " + JsonFields.I(item, "duration") + " min   ·   " + Money(JsonFields.D(item, "price")),
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            row.Children.Add(DeskGhost("Deactivate", new ServiceRow { id = value, Owner = form }.DeleteAsync));
            stackPanel.Children.Add(row);
            // The description is added as its own line under the row, and only when it is
            // non-empty. Rows without one take no extra space.
            if (JsonFields.S(item, "description").Length > 0)
            {
                stackPanel.Children.Add(new TextBlock
                {
                    Text = JsonFields.S(item, "description"),
                    FontSize = 11.0,
                    Foreground = BrushOf("#64748B")
                });
            }
        }

        // The boxes are set on the form before the button that reads them is created, so SaveAsync
        // finds all four filled. The minutes and price boxes start as the text "60" and "0".
        form.name = serviceName = SetBox("");
        form.desc = description = SetBox("");
        form.dur = duration = SetBox("60");
        form.price = price = SetBox("0");
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Add a service",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        });
        stackPanel.Children.Add(SetLabeled("Name", serviceName));
        stackPanel.Children.Add(SetLabeled("Description", description));
        stackPanel.Children.Add(SetLabeled("Default minutes", duration));
        stackPanel.Children.Add(SetLabeled("Default price", price));
        // SaveAsync reads the four boxes assigned above. Deactivation goes through each
        // ServiceRow, which points back to this same form.
        stackPanel.Children.Add(DeskBtn("Add service", "#6D28D9", form.SaveAsync));
        return stackPanel;
    }

    /// <summary>
    /// One screen serves every list of names (referral sources and the like). The page value says
    /// where adds and removals go.
    /// </summary>
    private Control NameSettings(JsonElement data, string page)
    {
        // The box is set on the form after the row loop and before the Add button is made, which
        // is when AddAsync can first run.
        TextBox box = null;
        // Adding and removing go to the page this list is read from (NameFormState, MainWindow.SettingsEditorForms.cs).
        var form = new NameFormState { Owner = this, page = page };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 6.0
        };
        foreach (JsonElement item in JsonFields.List(data, "rows"))
        {
            int value = JsonFields.I(item, "id");
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };
            row.Children.Add(new TextBlock
            {
                Text = JsonFields.S(item, "name"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // Every NameRow shares the single form, so removals go to the same page as adds.
            row.Children.Add(DeskGhost("Remove", new NameRow { id = value, Owner = form }.DeleteAsync));
            stackPanel.Children.Add(row);
        }

        form.name = box = SetBox("");
        stackPanel.Children.Add(SetLabeled("New name", box));
        stackPanel.Children.Add(DeskBtn("Add", "#6D28D9", form.AddAsync));
        return stackPanel;
    }

    private Control CommsSettings(JsonElement data)
    {
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 10.0
        };
        // Each group adds a bold label and a wrapped hint. Then each of its items adds a bordered
        // card with a title, a blurb and two channel checkboxes.
        foreach (JsonElement item in JsonFields.List(data, "groups"))
        {
            stackPanel.Children.Add(new TextBlock
            {
                Text = JsonFields.S(item, "label"),
                FontWeight = FontWeight.Black,
                Foreground = BrushOf("#4C1D95")
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = JsonFields.S(item, "hint"),
                FontSize = 11.0,
                Foreground = BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap
            });
            foreach (JsonElement i in JsonFields.List(item, "items"))
            {
                string slug = JsonFields.S(i, "slug");
                // The email checkbox's caption is "Email · " followed by the item's email_freq
                // text, and its starting tick comes from email_on.
                CheckBox emailBox = new CheckBox
                {
                    Content = "Email · " + JsonFields.S(i, "email_freq"),
                    IsChecked = JsonFields.B(i, "email_on")
                };
                // The text checkbox is built the same way from sms_freq and sms_on.
                CheckBox smsBox = new CheckBox
                {
                    Content = "Text · " + JsonFields.S(i, "sms_freq"),
                    IsChecked = JsonFields.B(i, "sms_on")
                };
                // Handlers are attached after IsChecked is set in the initializer, so the initial
                // state does not trigger a save. Only later toggles do, as the comms page's toggle
                // (ChannelToggles, MainWindow.SettingsEditorForms.cs).
                var toggles = new ChannelToggles { slug = slug, email = emailBox, sms = smsBox, Owner = this };
                // Each item gets its own ChannelToggles holding its slug and both boxes, so a
                // toggle always saves under the item it belongs to.
                emailBox.IsCheckedChanged += toggles.OnEmailToggled;
                smsBox.IsCheckedChanged += toggles.OnSmsToggled;
                stackPanel.Children.Add(new Border
                {
                    BorderBrush = BrushOf("#E9D5FF"),
                    BorderThickness = new Thickness(1.0),
                    Padding = new Thickness(8.0),
                    CornerRadius = new CornerRadius(8.0),
                    Child = new StackPanel
                    {
                        Spacing = 2.0,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = JsonFields.S(i, "title"),
                                FontWeight = FontWeight.Bold
                            },
                            new TextBlock
                            {
                                Text = JsonFields.S(i, "blurb"),
                                FontSize = 11.0,
                                Foreground = BrushOf("#475569"),
                                TextWrapping = TextWrapping.Wrap
                            },
                            emailBox,
                            smsBox
                        }
                    }
                });
            }
        }

        return stackPanel;
    }

    private Control MessageSettings(JsonElement data, string page, string slug)
    {
        TextBox title = null;
        TextBox subject = null;
        TextBox body = null;
        TextBox slugBox = null;
        TextBox category = null;
        CheckBox active = null;
        // sms is true when the channel is anything other than "sms", including an empty or missing
        // channel. Only then is the Subject box added below.
        bool sms = JsonFields.S(data, "channel") != "sms";
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 8.0
        };
        title = SetBox("");
        subject = SetBox("");
        body = SetBox("", area: true);
        // The slug box starts with the slug this page was opened for. The category box starts as
        // "sales", and Active starts ticked for a new message.
        slugBox = SetBox(slug);
        category = SetBox("sales");
        active = new CheckBox
        {
            Content = "Active",
            IsChecked = true
        };

        // Save, New and Delete are MessageEditor's (MainWindow.SettingsEditorForms.cs), on the page this list is read from. Loading
        // a row sets its id, so the next Save updates that message instead of adding one.
        var editor = new MessageEditor { Owner = this, page = page, slug = slug, title = title, subject = subject, body = body, slugBox = slugBox, cat = category, active = active };
        // LoadRow is a local wrapper, so both the click handlers and the automatic load below go
        // through the same editor.
        void LoadRow(JsonElement row) => editor.LoadRow(row);

        StackPanel savedList = new StackPanel
        {
            Spacing = 4.0
        };
        foreach (JsonElement snap in JsonFields.List(data, "rows"))
        {
            // The caption is the title, with " (off)" added when active is false. A focused row
            // gets a violet background and the rest are white.
            Button button = new Button
            {
                Content = JsonFields.S(snap, "title") + (JsonFields.B(snap, "active") ? "" : " (off)"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = JsonFields.B(snap, "focus") ? BrushOf("#EDE9FE") : Brushes.White,
                BorderBrush = BrushOf("#CBD5E1"),
                BorderThickness = new Thickness(1.0),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // Each button captures its own snap, because a foreach variable is new on each pass. A
            // click loads the row it was drawn for.
            button.Click += delegate
            {
                LoadRow(snap);
            };
            savedList.Children.Add(button);
            // A row is loaded while the list is built if it is marked focus, or if its slug
            // matches the page's slug ignoring case and no row has been loaded yet (idBox still
            // 0). Because of the idBox check, a second matching slug does not replace the first. A
            // later focus row is still loaded, so it wins over an earlier match.
            if (JsonFields.B(snap, "focus") || (slug.Length > 0 && string.Equals(JsonFields.S(snap, "slug"), slug, StringComparison.OrdinalIgnoreCase) && editor.idBox == 0))
            {
                LoadRow(snap);
            }
        }

        stackPanel.Children.Add(new TextBlock
        {
            Text = "Saved messages",
            FontWeight = FontWeight.Bold
        });
        stackPanel.Children.Add(savedList);
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Editor",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
        });
        stackPanel.Children.Add(SetLabeled("Title", title));
        stackPanel.Children.Add(SetLabeled("Slug", slugBox));
        stackPanel.Children.Add(SetLabeled("Category", category));
        // The Subject box is still created and given to the editor when it is not shown. Only its
        // place in the form depends on sms.
        if (sms)
        {
            stackPanel.Children.Add(SetLabeled("Subject", subject));
        }

        stackPanel.Children.Add(SetLabeled("Body", body));
        stackPanel.Children.Add(active);
        StackPanel buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };
        buttons.Children.Add(DeskBtn("Save", "#059669", editor.SaveAsync));
        // New clears the editor back to an unsaved message. Save and Delete then act on whatever
        // row the editor currently holds.
        buttons.Children.Add(DeskGhost("New", editor.Reset));
        buttons.Children.Add(DeskGhost("Delete", editor.DeleteAsync));
        stackPanel.Children.Add(buttons);
        return stackPanel;
    }

    private Control UserSettings(JsonElement data)
    {
        TextBox name = null;
        TextBox email = null;
        TextBox user = null;
        TextBox pass = null;
        ComboBox role = null;
        CheckBox active = null;
        // When the reply lists no roles, the picker falls back to "user" and "admin". The editor
        // is given the same list it shows.
        List<string> roles = JsonFields.Strings(data, "roles");
        if (roles.Count == 0)
        {
            roles = new List<string> { "user", "admin" };
        }

        StackPanel panel = new StackPanel
        {
            Spacing = 6.0
        };
        name = SetBox("");
        email = SetBox("");
        user = SetBox("");
        pass = SetBox("");
        // The password box masks what is typed. The other three boxes start empty for a new user.
        pass.PasswordChar = '•';
        // SelectedIndex 0 preselects the first role in the list, which is "user" when the fallback
        // is used.
        role = new ComboBox
        {
            ItemsSource = roles,
            SelectedIndex = 0
        };
        active = new CheckBox
        {
            Content = "Active",
            IsChecked = true
        };
        // Save, New and Remove are UserEditor's (MainWindow.SettingsEditorForms.cs, MainWindow.SettingsLinksPortal.cs), on the users page this list is read from.
        var editor = new UserEditor { Owner = this, name = name, email = email, user = user, pass = pass, role = role, roles = roles, active = active };
        foreach (JsonElement snap in JsonFields.List(data, "rows"))
        {
            // The caption uses the name, or the username when the name is empty, then the role,
            // and "off" for inactive users. For example, an empty name, username "desk1", role
            // "admin" and inactive gives "desk1  ·  admin  ·  off".
            Button button = new Button
            {
                Content = ((JsonFields.S(snap, "name").Length > 0) ? JsonFields.S(snap, "name") : JsonFields.S(snap, "username")) + "  ·  " + JsonFields.S(snap, "role") + (JsonFields.B(snap, "active") ? "" : "  ·  off"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Brushes.White,
                BorderBrush = BrushOf("#CBD5E1"),
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // Save and Remove act on the last row clicked; before any click the editor holds a new user.
            button.Click += new UserRowClickHandler { snap = snap, Form = editor }.OnRowClick;
            panel.Children.Add(button);
        }

        panel.Children.Add(SetLabeled("Name", name));
        panel.Children.Add(SetLabeled("Email", email));
        panel.Children.Add(SetLabeled("Username", user));
        panel.Children.Add(SetLabeled("Role", role));
        panel.Children.Add(SetLabeled("Password (blank keeps the current one)", pass));
        panel.Children.Add(active);
        StackPanel stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8.0
        };
        // All three buttons act on the one UserEditor, which holds the boxes the row clicks fill.
        stackPanel.Children.Add(DeskBtn("Save user", "#059669", editor.SaveUserAsync));
        stackPanel.Children.Add(DeskGhost("New", editor.ResetForm));
        stackPanel.Children.Add(DeskGhost("Remove", editor.DeleteUserAsync));
        panel.Children.Add(stackPanel);
        return panel;
    }

    private Control LinkSettings(JsonElement data)
    {
        // Each change goes to review_links, the page this list is read from (LinkFormState, LinkEditor, MainWindow.SettingsLinksPortal.cs).
        var form = new LinkFormState { OwnerWindow = this };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 6.0
        };
        foreach (JsonElement item in JsonFields.List(data, "rows"))
        {
            // Each site gets its own boxes, prefilled with its name, url and icon_key, and its own
            // LinkEditor with its id. So Save, Hide/Show and Delete on a card act only on that
            // site.
            int id = JsonFields.I(item, "id");
            TextBox nameBox = SetBox(JsonFields.S(item, "name"));
            TextBox urlBox = SetBox(JsonFields.S(item, "url"));
            TextBox icon = SetBox(JsonFields.S(item, "icon_key"));
            var editor = new LinkEditor { LinkId = id, name = nameBox, url = urlBox, icon = icon, Parent = form };
            StackPanel card = new StackPanel
            {
                Spacing = 4.0
            };
            // The header reads "On" or "Off" from active, followed by the name as last loaded. It
            // does not follow edits in the name box.
            card.Children.Add(new TextBlock
            {
                Text = (JsonFields.B(item, "active") ? "On" : "Off") + "  ·  " + JsonFields.S(item, "name"),
                FontWeight = FontWeight.Bold
            });
            card.Children.Add(nameBox);
            card.Children.Add(urlBox);
            card.Children.Add(icon);
            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0
            };
            buttons.Children.Add(DeskBtn("Save", "#059669", editor.SaveLinkAsync));
            // The label shows the action a click takes: an active site offers Hide, an inactive
            // one Show.
            buttons.Children.Add(DeskGhost(JsonFields.B(item, "active") ? "Hide" : "Show", editor.ToggleLinkAsync));
            buttons.Children.Add(DeskGhost("Delete", editor.DeleteLinkAsync));
            card.Children.Add(buttons);
            stackPanel.Children.Add(new Border
            {
                BorderBrush = BrushOf("#E9D5FF"),
                BorderThickness = new Thickness(1.0),
                Padding = new Thickness(8.0),
                CornerRadius = new CornerRadius(8.0),
                Child = card
            });
        }

        // The add boxes are stored on the shared form, where AddLinkAsync reads them. They are
        // also kept locally to place them in the panel.
        TextBox n = form.NameBox = SetBox("");
        TextBox u = form.UrlBox = SetBox("");
        stackPanel.Children.Add(new TextBlock
        {
            Text = "Add a site",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
        });
        stackPanel.Children.Add(SetLabeled("Name", n));
        stackPanel.Children.Add(SetLabeled("URL", u));
        stackPanel.Children.Add(DeskBtn("Add", "#6D28D9", form.AddLinkAsync));
        return stackPanel;
    }

    /// <summary>
    /// A customer lookup, one checkbox per review site (all ticked at first), and a button that
    /// writes the review email with the ticked sites to the customer looked up.
    /// </summary>
    private Control ReviewAskSettings(JsonElement data)
    {
        // When the reply has no person, a default JsonElement is passed on. The name check below
        // then decides whether any contact text is shown.
        JsonElement person = (data.TryGetProperty("person", out var value) ? value : default(JsonElement));
        TextBox client = SetBox("");
        // The lookup and the email are ReviewAskState's (MainWindow.SettingsLinksPortal.cs): the lookup reads this page again for
        // the client and paints the reply; the email is written to the client it found.
        var ask = new ReviewAskState { OwnerWindow = this, client = client, person = person, picks = new List<(CheckBox, string, string)>() };
        StackPanel stackPanel = new StackPanel
        {
            Spacing = 6.0
        };
        stackPanel.Children.Add(SetLabeled("Customer id", client));
        stackPanel.Children.Add(DeskGhost("Look up", ask.LoadReviewAsync));
        // The contact block is shown only when the person has a non-empty name, as three lines:
        // name, email and phone.
        if (JsonFields.S(person, "name").Length > 0)
        {
            stackPanel.Children.Add(new TextBlock
            {
                Text = JsonFields.S(person, "name") + "\n" + JsonFields.S(person, "email") + "\n" + JsonFields.S(person, "phone"),
                TextWrapping = TextWrapping.Wrap
            });
        }

        // This is the same list object the ReviewAskState holds, so every checkbox added below is
        // one SendReviewAsync can see.
        List<(CheckBox, string, string)> picks = ask.picks;
        foreach (JsonElement site in JsonFields.List(data, "sites"))
        {
            // Every site starts ticked, so unless the user unticks some, the email carries every
            // site in the reply.
            CheckBox checkBox = new CheckBox
            {
                Content = JsonFields.S(site, "name"),
                IsChecked = true
            };
            // Each entry keeps the checkbox with the site's name and url, so the send step can
            // read both for the ticked sites.
            picks.Add((checkBox, JsonFields.S(site, "name"), JsonFields.S(site, "url")));
            stackPanel.Children.Add(checkBox);
        }

        // The send button is added last, below the site list.
        stackPanel.Children.Add(DeskBtn("Write the review email", "#6D28D9", ask.SendReviewAsync));
        return stackPanel;
    }
}

/// <summary>One settings change as the settings host takes it: what to do and its arguments in order
/// (an argument may itself be a change, as an edited message carries its saved form).</summary>
internal sealed class ClientAction
{
    /// <summary>
    /// Host.Save turns this kind into the snake_case op.
    /// </summary>
    public ClientActionKind Kind { get; }
    /// <summary>
    /// These are the change's arguments in order. A call with no arguments gets an empty array
    /// through params.
    /// </summary>
    public object[] Args { get; }
    public ClientAction(ClientActionKind kind, params object[] args) { Kind = kind; Args = args; }
}

/// <summary>
/// With this converter, System.Text.Json writes a kind by its member name, not its number.
/// Host.Save builds its op from ToString and does not use this converter.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ClientActionKind>))]
internal enum ClientActionKind
{
    /// <summary>
    /// Service, supplier, team member and notification changes are listed here.
    /// </summary>
    AddService, DeactivateService, AddSupplier, RemoveSupplier, AddTeamMember, RemoveTeamMember, SetNotification,
    /// <summary>
    /// Message and account changes are listed here.
    /// </summary>
    SaveMessage, UpdateMessage, ClearMessage, DeleteMessage, SaveAccount, ClearAccount, RemoveAccount,
    /// <summary>
    /// Link changes are listed here, along with FindClient and AskReview.
    /// </summary>
    AddLink, UpdateLink, SetLink, RemoveLink, FindClient, AskReview
}
