/*
 * Builds two parts of the main window's client editor: a per-client notification list and a
 * three-step wizard that creates a customer portal login. The list is filled from the
 * "client_notify" API, and each change to a toggle is saved back through that API. The wizard
 * keeps its progress in the owner's _cePortalStep, _cePortalEmail and _cePortalPass fields. Each
 * step handler checks its input, updates those fields and calls PortalPanel.Render, which clears
 * root and rebuilds the view for the current step. Step values of 4 and above lead to
 * ShowAccountCreated instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class JobListDialog
    {
        /// <summary>
        /// Fetches the client's notification snapshot with op "get" and rebuilds list from it. Any
        /// exception, whether from the call or while building rows, replaces the whole list with a
        /// single error line.
        /// </summary>
        internal async Task LoadNotifyAsync()
        {
            try
            {
                var snap = await Owner._api.Call("client_notify", new Dictionary<string, object?>
                {
                    ["op"] = "get",
                    ["client_id"] = ClientId,
                });
                // The modified flag counts as set when it reads as the number 1 or as boolean
                // true, so either form turns on the marker.
                mod.Text = (JsonFields.I(snap, "modified") == 1 || JsonFields.B(snap, "modified"))
                    ? "(modified from default)" : "";
                // Clearing first lets a reload replace the rows instead of adding to them.
                list.Children.Clear();
                var nGroups = JsonFields.List(snap, "groups");
                // With no groups, only this placeholder is shown, because the loop below has
                // nothing to iterate.
                if (nGroups.Count == 0)
                    list.Children.Add(new TextBlock { Text = "No customer SMS notifications.", Margin = new Thickness(12), Foreground = BrushOf("#64748B") });
                foreach (var g in nGroups)
                {
                    var grp = new StackPanel();
                    grp.Children.Add(new Border
                    {
                        Background = BrushOf("#FAF8FF"), Padding = new Thickness(12, 8),
                        Child = new TextBlock { Text = JsonFields.S(g, "label"), FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6") },
                    });
                    foreach (var it in JsonFields.List(g, "items"))
                    {
                        var slug = JsonFields.S(it, "slug");
                        // Only these two slugs get a second, email toggle next to the SMS one. The
                        // fourth argument to SmsToggle is true for the email toggle and false for
                        // the SMS toggle.
                        var hasEmail = slug == "service_rating" || slug == "rating_followup";
                        var rowP = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 8) };
                        // rowSt and rowP are the same panel, so the toggles and then the text
                        // column all land in one horizontal row, with the email toggle (when
                        // present) leftmost.
                        var rowSt = rowP;
                        if (hasEmail) rowSt.Children.Add(Owner.SmsToggle(ClientId, slug, JsonFields.B(it, "email") || JsonFields.I(it, "email") == 1, true, mod, err));
                        rowSt.Children.Add(Owner.SmsToggle(ClientId, slug, JsonFields.B(it, "on") || JsonFields.I(it, "on") == 1, false, mod, err));
                        var mid = new StackPanel();
                        var tLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                        tLine.Children.Add(new TextBlock { Text = JsonFields.S(it, "title"), FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#1E293B") });
                        // Marks a single item as customised, separate from the dialog-wide mod
                        // text.
                        if (JsonFields.I(it, "custom") == 1 || JsonFields.B(it, "custom"))
                            tLine.Children.Add(new TextBlock
                            {
                                Text = "(modified from default)",
                                FontSize = 11, FontWeight = FontWeight.SemiBold,
                                Foreground = BrushOf("#B45309"), VerticalAlignment = VerticalAlignment.Center,
                            });
                        mid.Children.Add(tLine);
                        // Description and frequency share one wrapped line, joined by " · ".
                        mid.Children.Add(new TextBlock { Text = JsonFields.S(it, "blurb") + " · " + JsonFields.S(it, "freq"), FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
                        rowP.Children.Add(mid);
                        // A top-only border draws a divider between the item rows.
                        grp.Children.Add(new Border { BorderBrush = BrushOf("#F1EEF8"), BorderThickness = new Thickness(0, 1, 0, 0), Child = rowP });
                    }
                    // ClipToBounds keeps the header background and the rows inside the rounded
                    // 12px corners.
                    list.Children.Add(new Border
                    {
                        Margin = new Thickness(12, 0, 12, 14),
                        BorderBrush = BrushOf("#E4E0F2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                        ClipToBounds = true, Child = grp,
                    });
                }
            }
            catch { list.Children.Clear(); list.Children.Add(new TextBlock { Text = "Could not load notifications.", Margin = new Thickness(12), Foreground = BrushOf("#64748B") }); }
        }
    }

    /// <summary>
    /// Holds what one notification toggle needs to save itself: client, slug, channel, and the two
    /// text blocks it reports to.
    /// </summary>
    private sealed class SmsToggleState
    {
        public TextBlock err;
        public MainWindow Window;
        public bool email;
        public int ClientId;
        public string slug;
        public TextBlock mod;

        /// <summary>
        /// Clears the old error, then sends "email_set" or "sms_set" depending on email. On success
        /// it refreshes mod from the returned snapshot. On failure it shows "Could not save" and
        /// rethrows, so an awaiting caller also sees the failure.
        /// </summary>
        internal async Task SaveAsync(bool next)
        {
            err.Text = "";
            try
            {
                var snap = await Window._api.Call("client_notify", new Dictionary<string, object?>
                {
                    ["op"] = email ? "email_set" : "sms_set",
                    ["client_id"] = ClientId,
                    ["slug"] = slug,
                    ["on"] = next,
                });
                mod.Text = (JsonFields.I(snap, "modified") == 1 || JsonFields.B(snap, "modified"))
                    ? "(modified from default)" : "";
            }
            catch { err.Text = "Could not save"; throw; }
        }
    }

    /// <summary>
    /// State of one on/off switch drawn as a track Border with a knob Border inside it.
    /// </summary>
    private sealed class MvSwitchState
    {
        public bool state;
        public Border track;
        public string onColor;
        public Border Knob;
        public Func<bool, Task> changed;

        /// <summary>
        /// Off uses a fixed grey track and a left margin of 3. On uses onColor and a margin of 21,
        /// which slides the knob to the right.
        /// </summary>
        internal void ApplyState(bool next)
        {
            state = next;
            track.Background = BrushOf(state ? onColor : "#CBD5E1");
            Knob.Margin = new Thickness(state ? 21 : 3, 3, 0, 0);
        }

        /// <summary>
        /// Flips the switch at once, before the save finishes, then awaits changed with the new
        /// value. If changed throws, ApplyState(!next) puts the switch back, so the visual matches
        /// the saved state. The method is async void because it serves as an event handler.
        /// </summary>
        internal async void OnPressed(object? sender, PointerPressedEventArgs e)
        {
            var next = !state;
            ApplyState(next);
            try { await changed(next); }
            catch { ApplyState(!next); }
            e.Handled = true;
        }
    }

    /// <summary>Portal-access wizard: 1) login email, 2) initial password, 3) create.</summary>
    private sealed partial class PortalPanel
    {
        public TextBlock msg;
        public MainWindow Owner;
        public JsonElement snap;
        public int ClientId;
        public StackPanel root;

        /// <summary>
        /// Render replaces msg on every rebuild, so a message disappears as soon as the wizard
        /// moves to another step.
        /// </summary>
        internal void ShowMessage(string text, bool ok)
        {
            // msg is created only in Render, so a message sent before the first render is
            // dropped.
            if (msg == null) return;
            msg.IsVisible = true; msg.Text = text; msg.Foreground = BrushOf(ok ? "#059669" : "#BE123C");
        }

        internal string ResolveEmail()
        {
            // Prefers the email typed in the wizard. When nothing was stored yet (length 0), it
            // falls back to the snapshot's "email".
            return Owner._cePortalEmail.Length > 0 ? Owner._cePortalEmail : JsonFields.S(snap, "email");
        }

        /// <summary>
        /// Rebuilds the whole panel from the owner's wizard fields. Step values below 1 are treated
        /// as 1.
        /// </summary>
        internal void Render()
        {
            root.Children.Clear();
            msg = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = false, Margin = new Thickness(0, 8, 0, 0) };

            var step = Owner._cePortalStep < 1 ? 1 : Owner._cePortalStep;
            var col = new StackPanel { Spacing = 6 };
            // The label is capped at 3. For example, step 4 would still read "Step 3 of 3".
            col.Children.Add(new TextBlock { Text = "Step " + Math.Min(step, 3) + " of 3", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#6D28D9") });

            if (step <= 1)
            {
                // Step 1 — default the email to the one on file, unless one was already typed in this wizard.
                var emailStep = new EmailStep { Portal = this };
                emailStep.email = MakeTextBox(Owner._cePortalEmail.Length > 0 ? Owner._cePortalEmail : JsonFields.S(snap, "email"), "name@email.com");
                col.Children.Add(new TextBlock { Text = "Login email", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#1E293B") });
                col.Children.Add(new TextBlock { Text = "This email is their portal username.", FontSize = 12, Foreground = BrushOf("#64748B") });
                col.Children.Add(Label("EMAIL")); col.Children.Add(emailStep.email);
                var next = MakeButton("Next", "#7C3AED", "#FFFFFF", "#7C3AED", true);
                next.Click += emailStep.OnNextClicked;
                col.Children.Add(next);
            }
            else if (step == 2)
            {
                // Step 2 — initial password, typed or generated.
                var passwordStep = new PasswordStep { Portal = this };
                // Prefilled from the stored password, so returning to this step from step 3 shows
                // what was entered before.
                passwordStep.pass = MakeTextBox(Owner._cePortalPass, "Min 8 characters");
                col.Children.Add(new TextBlock { Text = "Initial password", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#1E293B") });
                col.Children.Add(Label("PASSWORD")); col.Children.Add(passwordStep.pass);
                var generate = MakeButton("Generate password", "#FFFFFF", "#6D28D9", "#C4B5FD", false);
                generate.Click += passwordStep.OnGenerateClicked;
                var back = MakeButton("Back", "#FFFFFF", "#111827", "#E5E7EB", false);
                back.Click += passwordStep.OnBackClicked;
                var next = MakeButton("Next", "#7C3AED", "#FFFFFF", "#7C3AED", true);
                next.Click += passwordStep.OnNextClicked;
                col.Children.Add(generate);
                col.Children.Add(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { back, next },
                });
            }
            else if (step == 3)
            {
                // Step 3 — confirm: explain what the final step does.
                var createHandlers = new CreateAccountHandlers { Portal = this };
                col.Children.Add(new TextBlock { Text = "Create the account", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#1E293B") });
                // Shows the stored username and password in plain text so they can be checked
                // before creating the account.
                col.Children.Add(new TextBlock { Text = "Username\n" + Owner._cePortalEmail + "\nPassword\n" + Owner._cePortalPass, FontSize = 13, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
                col.Children.Add(new TextBlock { Text = "The last step sends the welcome email with the portal link, username, and this password.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
                var back = MakeButton("Back", "#FFFFFF", "#111827", "#E5E7EB", false);
                // Back here uses PortalPanel.OnBackClicked, which returns to step 2 and leaves the
                // stored email and password as they are.
                back.Click += OnBackClicked;
                createHandlers.create = MakeButton("Create portal account", "#7C3AED", "#FFFFFF", "#7C3AED", true);
                createHandlers.create.Click += createHandlers.OnCreateClicked;
                col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { back, createHandlers.create } });
            }
            else
            {
                ShowAccountCreated();
            }

            // msg sits below the bordered step box, and ShowMessage only makes it visible when
            // there is text to show.
            root.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Customer portal", FontSize = 14, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6"), Margin = new Thickness(0, 0, 0, 6) },
                    new Border
                    {
                        Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#DDD6FE"),
                        BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
                        Child = col,
                    },
                    msg,
                },
            });
        }

        /// <summary>
        /// Goes back from step 3 to step 2. No input is read here, because step 3 has no fields.
        /// </summary>
        internal void OnBackClicked(object? sender, RoutedEventArgs e)
        {
            Owner._cePortalStep = 2;
            Render();
        }
    }

    // Wizard step 1: the login email.
    private sealed class EmailStep
    {
        public PortalPanel Portal;
        public TextBox email;

        /// <summary>
        /// Trims the input and only checks for an '@'. For example, " a@b " is stored as "a@b" and
        /// the wizard moves to step 2. "abc" stays on step 1 with a message.
        /// </summary>
        internal void OnNextClicked(object? sender, RoutedEventArgs e)
        {
            string v = (email.Text ?? "").Trim();
            if (!v.Contains('@')) { Portal.ShowMessage("Type the customer's email address.", false); return; }
            Portal.Owner._cePortalEmail = v;
            Portal.Owner._cePortalStep = 2;
            Portal.Render();
        }
    }

    // Wizard step 2: the initial password, typed or generated.
    private sealed class PasswordStep
    {
        public PortalPanel Portal;
        public TextBox pass;

        /// <summary>
        /// The generated password only goes into the box. It is stored in _cePortalPass only when
        /// Back or Next is clicked.
        /// </summary>
        internal void OnGenerateClicked(object? sender, RoutedEventArgs e) => pass.Text = GenPw();

        internal void OnBackClicked(object? sender, RoutedEventArgs e)
        {
            // What was typed is kept, so coming back to this step shows it again.
            Portal.Owner._cePortalPass = (pass.Text ?? "").Trim();
            Portal.Owner._cePortalStep = 1;
            Portal.Render();
        }

        /// <summary>
        /// Length is counted after trimming. For example, "  abc12345 " trims to 8 characters and
        /// passes, while "pass 1 " trims to 6 and is rejected.
        /// </summary>
        internal void OnNextClicked(object? sender, RoutedEventArgs e)
        {
            string pw = (pass.Text ?? "").Trim();
            if (pw.Length < 8) { Portal.ShowMessage("Password must be at least 8 characters.", false); return; }
            Portal.Owner._cePortalPass = pw;
            Portal.Owner._cePortalStep = 3;
            Portal.Render();
        }
    }

    // Wizard step 3: create the login, then show the "account created" view.
    private sealed class CreateAccountHandlers
    {
        public PortalPanel Portal;
        public Button create;

        /// <summary>
        /// Disables the button while the request runs, so a second click cannot send a second
        /// create.
        /// </summary>
        internal async void OnCreateClicked(object? sender, RoutedEventArgs e)
        {
            create.IsEnabled = false;
            try
            {
                // Sends the stored email and password with the snapshot's "first" value as
                // first_name and the client id.
                await Portal.CallApiAsync("create", new Dictionary<string, object?>
                {
                    ["email"] = Portal.Owner._cePortalEmail, ["password"] = Portal.Owner._cePortalPass,
                    ["first_name"] = JsonFields.S(Portal.snap, "first"), ["client_id"] = Portal.ClientId
                });
                // The step moves to 4 only after the call succeeds, so a later Render shows the
                // created view.
                Portal.Owner._cePortalStep = 4;
                Portal.ShowAccountCreated();
            }
            catch (Exception ex)
            {
                // On failure the button is enabled again so the user can retry. The exception
                // message is shown, or a fixed text when that message is empty.
                create.IsEnabled = true;
                Portal.ShowMessage(ex.Message.Length > 0 ? ex.Message : "Could not create the portal account.", false);
            }
        }
    }
}
