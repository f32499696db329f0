/*
 * Builds the customer-portal section of the customer editor by swapping one of three views into
 * the panel's root: an offer to add the customer, an "account created" screen, and a details view
 * of an existing login. State shared across views lives on the owning window. The add button fills
 * _cePortalEmail and _cePortalPass and sets _cePortalStep to 1 before calling Render, while skip
 * and remove set the step back to 0 and refresh. Each view's handlers hang off a small context
 * object that keeps the controls and values they need after the view is built. Server actions go
 * through CallApiAsync with the email from ResolveEmail, and outcomes are reported through
 * ShowMessage.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Data.Converters;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class PortalPanel
    {
        /// <summary>
        /// Shows the confirmation card after a login is made, with the username and password taken
        /// from the owner's _cePortalEmail and _cePortalPass, so both must be set first, as the add
        /// handlers do. Skip returns to step 0 and refreshes.
        /// </summary>
        internal void ShowAccountCreated()
        {
            MainWindow.WelcomeContext c = new MainWindow.WelcomeContext();
            c.Portal = this;
            // Clearing first makes the card replace the previous view instead of stacking under
            // it.
            root.Children.Clear();
            TextBlock f = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            // The message line starts hidden and replaces any msg from an earlier view; it is
            // added last so it sits under the buttons.
            f.IsVisible = false;
            f.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            msg = f;
            // The button is kept on the context because its handler passes it to
            // RunButtonActionAsync.
            c.welcome = MainWindow.MakeButton("Send welcome email", "#7C3AED", "#FFFFFF", "#7C3AED", true);
            Button d = MainWindow.MakeButton("Skip for now", "#FFFFFF", "#111827", "#E5E7EB", false);
            c.welcome.Click += c.OnSendWelcomeClicked;
            // Same steps as OnSkipClicked: step 0 leaves the account-created screen, and
            // RefreshAsync rebuilds the panel.
            d.Click += delegate
            {
                Owner._cePortalStep = 0;
                RefreshAsync();
            };
            IAvaloniaList<Control> g = root.Children;
            Border h = new Border
            {
                Background = MainWindow.BrushOf("#FAF5FF"),
                BorderBrush = MainWindow.BrushOf("#DDD6FE"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12.0)
            };
            h.Padding = new Thickness(12.0);
            Border i = h;
            StackPanel j = new StackPanel
            {
                Spacing = 6.0
            };
            j.Children.Add(new TextBlock
            {
                Text = "Portal account created",
                FontSize = 13.0,
                FontWeight = FontWeight.ExtraBold,
                Foreground = MainWindow.BrushOf("#059669")
            });
            // The password is shown in plain text here, since it is the one generated or set in
            // this session and is about to be emailed.
            j.Children.Add(new TextBlock
            {
                Text = $"Username {Owner._cePortalEmail}\nPassword {Owner._cePortalPass}",
                FontSize = 13.0,
                Foreground = MainWindow.BrushOf("#334155"),
                TextWrapping = TextWrapping.Wrap
            });
            j.Children.Add(new TextBlock
            {
                Text = "Send the welcome template now. It includes the portal link, username, and password.",
                FontSize = 12.0,
                Foreground = MainWindow.BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap
            });
            IAvaloniaList<Control> p = j.Children;
            StackPanel q = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            q.Children.Add(c.welcome);
            q.Children.Add(d);
            p.Add(q);
            j.Children.Add(msg);
            i.Child = j;
            g.Add(h);
        }

        /// <summary>
        /// Handler form of the skip lambda: step 0, then refresh.
        /// </summary>
        internal void OnSkipClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            Owner._cePortalStep = 0;
            RefreshAsync();
        }

        /// <summary>
        /// Rebuilds the panel as the details view of an existing login from its JSON record,
        /// reading email, is_active, password, portal_url, created_at and last_login_at. Values the
        /// handlers need later (saved password, link, active state, status line) go onto a
        /// DetailsContext.
        /// </summary>
        internal void ShowPortalDetails(JsonElement d)
        {
            MainWindow.DetailsContext c = new MainWindow.DetailsContext();
            c.Portal = this;
            root.Children.Clear();
            // An empty email in the record keeps the owner's current email instead of clearing it.
            Owner._cePortalEmail = ((JsonFields.S(d, "email").Length > 0) ? JsonFields.S(d, "email") : Owner._cePortalEmail);
            bool e;
            JsonElement f;
            int g;
            Button h;
            Button i;
            Button j;
            Button k;
            Button l;
            Button m;
            string n;
            string p;
            JsonElement q;
            // A missing is_active counts as active; otherwise JsonFields.B or an integer 1 makes
            // it active.
            e = !d.TryGetProperty("is_active", out q) || JsonFields.B(d, "is_active") || JsonFields.I(d, "is_active") == 1;
            // A JSON false or a number 0 forces inactive whatever the line above gave, so
            // "is_active": 0 shows "Deactivated" and a "Reactivate" button.
            if (d.TryGetProperty("is_active", out f))
            {
                if (f.ValueKind == JsonValueKind.False || (f.ValueKind == JsonValueKind.Number && f.TryGetInt32(out g) && g == 0))
                {
                    e = false;
                }
            }
            // The saved password; an empty value picks the "No password on file" hint and makes
            // Copy refuse.
            c.issued = JsonFields.S(d, "password");
            TextBlock t = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            t.IsVisible = false;
            t.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            msg = t;
            // Read-only and masked; Show password flips PasswordChar to reveal it.
            c.shown = new TextBox
            {
                Text = c.issued,
                Watermark = "Not on file yet",
                IsReadOnly = true,
                PasswordChar = '•'
            };
            MainWindow.StyleBox(c.shown);
            c.showBtn = MainWindow.MakeButton("Show password", "#FFFFFF", "#6D28D9", "#C4B5FD", false);
            c.showBtn.Click += c.OnShowPasswordClicked;
            h = MainWindow.MakeButton("Copy password", "#0F172A", "#FFFFFF", "#0F172A", true);
            // Holds a new password; Generate fills it and Save checks it is at least 8 characters.
            c.change = MainWindow.MakeTextBox("", "Min 8 characters");
            h.Click += c.OnCopyPasswordClicked;
            i = MainWindow.MakeButton("Open portal", "#059669", "#FFFFFF", "#059669", true);
            // An empty link makes Open portal show a message instead of opening a browser.
            c.url = JsonFields.S(d, "portal_url");
            i.Click += c.OnOpenPortalClicked;
            c.welcome = MainWindow.MakeButton("Send welcome email", "#7C3AED", "#FFFFFF", "#7C3AED", true);
            c.welcome.Click += c.OnSendWelcomeClicked;
            j = MainWindow.MakeButton("Email reset link", "#FFFFFF", "#6D28D9", "#C4B5FD", false);
            j.Click += OnResetLinkClicked;
            // The label names the action opposite to the current state, and active is stored so
            // the toggle handler knows which value to send.
            c.toggle = MainWindow.MakeButton(e ? "Deactivate" : "Reactivate", "#FFFFFF", "#111827", "#E5E7EB", false);
            c.active = e;
            c.toggle.Click += c.OnToggleActiveClicked;
            k = MainWindow.MakeButton("Remove portal login", "#FFFFFF", "#E11D48", "#FECACA", false);
            k.Click += delegate
            {
                ShowRemoveDialog();
            };
            l = MainWindow.MakeButton("Generate", "#FFFFFF", "#6D28D9", "#C4B5FD", false);
            l.Click += c.OnGenerateClicked;
            m = MainWindow.MakeButton("Save password", "#7C3AED", "#FFFFFF", "#7C3AED", true);
            m.Click += c.OnSavePasswordClicked;
            // An empty created label shows as a dash below, and an empty last-login label is left
            // out.
            n = MainWindow.SinceLabel(JsonFields.S(d, "created_at"));
            p = MainWindow.SinceLabel(JsonFields.S(d, "last_login_at"));
            IAvaloniaList<Control> y = root.Children;
            StackPanel z = new StackPanel
            {
                Spacing = 4.0
            };
            z.Children.Add(new TextBlock
            {
                Text = "Portal",
                FontSize = 14.0,
                FontWeight = FontWeight.ExtraBold,
                Foreground = MainWindow.BrushOf("#5B21B6")
            });
            z.Children.Add(new TextBlock
            {
                Text = $"Portal user since {((n.Length > 0) ? n : "—")}",
                FontSize = 13.0,
                Foreground = MainWindow.BrushOf("#0F172A")
            });
            z.Children.Add(new TextBlock
            {
                Text = "Username " + JsonFields.S(d, "email"),
                FontSize = 13.0,
                Foreground = MainWindow.BrushOf("#334155"),
                TextWrapping = TextWrapping.Wrap
            });
            IAvaloniaList<Control> cx = z.Children;
            Border cy = new Border
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                Padding = new Thickness(12.0),
                BorderBrush = MainWindow.BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12.0),
                Background = Brushes.White
            };
            Border dc = cy;
            StackPanel @do = new StackPanel
            {
                Spacing = 6.0
            };
            @do.Children.Add(new TextBlock
            {
                Text = "Portal password",
                FontSize = 12.0,
                FontWeight = FontWeight.ExtraBold,
                Foreground = MainWindow.BrushOf("#334155")
            });
            IAvaloniaList<Control> dx = @do.Children;
            StackPanel dy = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            dy.Children.Add(c.shown);
            dy.Children.Add(c.showBtn);
            dy.Children.Add(h);
            dx.Add(dy);
            // The hint text depends only on whether a password came back in the record.
            @do.Children.Add(new TextBlock
            {
                Text = ((c.issued.Length > 0) ? "Saved portal login. Show it here or copy it." : "No password on file yet. Generate one below and save it, then it can be shown and copied."),
                FontSize = 11.0,
                Foreground = MainWindow.BrushOf("#94A3B8"),
                TextWrapping = TextWrapping.Wrap
            });
            dc.Child = @do;
            cx.Add(cy);
            IAvaloniaList<Control> fg = z.Children;
            // Kept on the context so the toggle handler can rebuild the status line; with a
            // non-empty p the line reads "Active · last login " followed by p.
            c.lastLogin = (p.Length > 0) ? (" · last login " + p) : "";
            TextBlock go = new TextBlock
            {
                Text = (e ? "Active" : "Deactivated") + c.lastLogin,
                FontSize = 12.0,
                Foreground = MainWindow.BrushOf(e ? "#059669" : "#BE123C"),
                Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
            };
            fg.Add(go);
            // Stored so toggling can change the status text and colour without rebuilding the
            // view.
            c.line = go;
            IAvaloniaList<Control> lx = z.Children;
            WrapPanel ly = new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
            };
            ly.Children.Add(i);
            ly.Children.Add(c.welcome);
            ly.Children.Add(j);
            ly.Children.Add(c.toggle);
            ly.Children.Add(k);
            lx.Add(ly);
            IAvaloniaList<Control> me = z.Children;
            Border mm = new Border
            {
                Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
                Padding = new Thickness(12.0),
                BorderBrush = MainWindow.BrushOf("#E5E7EB"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12.0)
            };
            Border ms = mm;
            StackPanel nc = new StackPanel
            {
                Spacing = 6.0
            };
            nc.Children.Add(new TextBlock
            {
                Text = "Change password",
                FontSize = 12.0,
                FontWeight = FontWeight.ExtraBold,
                Foreground = MainWindow.BrushOf("#334155")
            });
            IAvaloniaList<Control> nh = nc.Children;
            WrapPanel nl = new WrapPanel
            {
                Orientation = Orientation.Horizontal
            };
            nl.Children.Add(c.change);
            nl.Children.Add(l);
            nl.Children.Add(m);
            nh.Add(nl);
            ms.Child = nc;
            me.Add(mm);
            z.Children.Add(msg);
            y.Add(z);
        }

        /// <summary>
        /// Asks the server to send a password reset email. A true email_sent gives a success
        /// message and an owner notice naming the address, preferring the email the server returns.
        /// Otherwise the server's message or a fallback is shown. Being async void, it catches
        /// every exception itself so failures become messages.
        /// </summary>
        internal async void OnResetLinkClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            try
            {
                JsonElement r = await CallApiAsync("send_reset", new Dictionary<string, object>
                {
                    ["email"] = ResolveEmail()
                });
                string email = ((JsonFields.S(r, "email").Length > 0) ? JsonFields.S(r, "email") : ResolveEmail());
                if (JsonFields.B(r, "email_sent"))
                {
                    ShowMessage("Reset email sent.", true);
                    Owner.Notice("Reset email sent", "A password reset link was sent to " + email + ". It is valid for 24 hours.", true);
                }
                else
                {
                    // The link may exist even when sending failed, so this case shows its own text
                    // rather than the exception path.
                    ShowMessage((JsonFields.S(r, "message").Length > 0) ? JsonFields.S(r, "message") : "The reset link was created, but the email did not send.", false);
                }
            }
            catch (Exception ex)
            {
                // An exception with an empty message falls back to fixed text.
                ShowMessage((ex.Message.Length > 0) ? ex.Message : "Could not send the reset link.", false);
            }
        }

        /// <summary>
        /// Only opens the confirmation window; nothing is removed until the customer is confirmed
        /// there.
        /// </summary>
        internal void OnRemoveClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            ShowRemoveDialog();
        }

        /// <summary>
        /// View for a customer without a portal login; showing it resets the step to 0.
        /// </summary>
        internal void ShowAddToPortal()
        {
            root.Children.Clear();
            Owner._cePortalStep = 0;
            TextBlock e = new TextBlock
            {
                FontSize = 12.0,
                TextWrapping = TextWrapping.Wrap
            };
            e.IsVisible = false;
            e.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
            msg = e;
            Button c = MainWindow.MakeButton("Add customer to the portal", "#7C3AED", "#FFFFFF", "#7C3AED", true);
            // Same steps as OnAddToPortalClicked: take the email from snap, make sure a password
            // exists, then set step 1 before Render.
            c.Click += delegate
            {
                Owner._cePortalEmail = JsonFields.S(snap, "email");
                // A session password of 8 or more characters is kept, so pressing add again reuses
                // it; an empty one (length 0) gets a fresh GenPw value.
                if (Owner._cePortalPass.Length < 8)
                {
                    Owner._cePortalPass = MainWindow.GenPw();
                }
                Owner._cePortalStep = 1;
                Render();
            };
            IAvaloniaList<Control> f = root.Children;
            StackPanel g = new StackPanel
            {
                Spacing = 8.0
            };
            g.Children.Add(new TextBlock
            {
                Text = "Customer portal",
                FontSize = 14.0,
                FontWeight = FontWeight.ExtraBold,
                Foreground = MainWindow.BrushOf("#5B21B6")
            });
            g.Children.Add(new TextBlock
            {
                Text = "This customer is not a portal user. Their email will be the username.",
                FontSize = 13.0,
                Foreground = MainWindow.BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap
            });
            g.Children.Add(c);
            g.Children.Add(msg);
            f.Add(g);
        }

        /// <summary>
        /// Handler form of the add button: username comes from the customer's email in snap, and a
        /// password shorter than 8 is replaced by GenPw before step 1 and Render.
        /// </summary>
        internal void OnAddToPortalClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            Owner._cePortalEmail = JsonFields.S(snap, "email");
            if (Owner._cePortalPass.Length < 8)
            {
                Owner._cePortalPass = MainWindow.GenPw();
            }
            Owner._cePortalStep = 1;
            Render();
        }

        /// <summary>
        /// Opens a separate window, 420 wide, with its height fitted to content, centred on the
        /// owner and not resizable, asking to confirm removal. The window and confirm button go
        /// onto the context so the handlers can close the window and disable the button; Owner.Pop
        /// shows it.
        /// </summary>
        internal void ShowRemoveDialog()
        {
            MainWindow.RemoveDialogContext a = new MainWindow.RemoveDialogContext();
            a.Portal = this;
            MainWindow.RemoveDialogContext c = a;
            Window d = new Window
            {
                Title = "Remove portal login",
                Width = 420.0
            };
            d.SizeToContent = SizeToContent.Height;
            d.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            d.CanResize = false;
            d.Background = Brushes.White;
            // a and c are the same context object, so the window is reachable as a.win below.
            c.win = d;
            a.go = MainWindow.MakeButton("Remove portal login", "#E11D48", "#FFFFFF", "#E11D48", true);
            Button b = MainWindow.MakeButton("Cancel", "#FFFFFF", "#111827", "#E5E7EB", false);
            b.Click += a.OnCancelClicked;
            a.go.Click += a.OnConfirmRemoveClicked;
            Window e = a.win;
            StackPanel f = new StackPanel();
            f.Margin = new Thickness(18.0);
            f.Spacing = 12.0;
            f.Children.Add(new TextBlock
            {
                Text = "Remove this portal login? The customer record stays.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14.0,
                Foreground = MainWindow.BrushOf("#0F172A")
            });
            IAvaloniaList<Control> i = f.Children;
            StackPanel j = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            j.Children.Add(b);
            j.Children.Add(a.go);
            i.Add(j);
            e.Content = f;
            Owner.Pop(a.win);
        }
    }

    // "Account created" view: the welcome button.
    private sealed class WelcomeContext
    {
        /// <summary>
        /// Back-reference used to reach the panel's shared button action.
        /// </summary>
        public PortalPanel Portal;
        public Button welcome;

        /// <summary>
        /// Passes the button and its label to the panel's shared action runner.
        /// </summary>
        internal async void OnSendWelcomeClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            await Portal.RunButtonActionAsync(welcome, "Send welcome email");
        }
    }

    // Details view of an existing portal login.
    private sealed class DetailsContext
    {
        public PortalPanel Portal;
        /// <summary>
        /// The saved password from the record; Save replaces it with the new one.
        /// </summary>
        public string issued;
        public TextBox shown;
        public Button showBtn;
        public TextBox change;
        public string url;
        public Button welcome;
        public Button toggle;
        /// <summary>
        /// Current login state; flipped only after the server accepts a change.
        /// </summary>
        public bool active;
        public TextBlock line;
        /// <summary>
        /// Suffix for the status line, empty when there is no last login.
        /// </summary>
        public string lastLogin;

        /// <summary>
        /// PasswordChar '\0' means unmasked, so a non-zero value means hidden now and this press
        /// reveals it, and the button then offers "Hide password". The content is rebuilt as a
        /// styled TextBlock to match the other buttons.
        /// </summary>
        internal void OnShowPasswordClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            bool hidden = shown.PasswordChar != '\0';
            shown.PasswordChar = hidden ? '\0' : '•';
            showBtn.Content = new TextBlock { Text = hidden ? "Hide password" : "Show password", Foreground = MainWindow.BrushOf("#6D28D9"), FontWeight = FontWeight.ExtraBold, FontSize = 12 };
        }

        /// <summary>
        /// Refuses when no password is on file. The clipboard is reached through the owner's top
        /// level, and the copy is skipped if none is found.
        /// </summary>
        internal async void OnCopyPasswordClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            if (issued.Length == 0) { Portal.ShowMessage("No password on file to copy.", false); return; }
            var clip = TopLevel.GetTopLevel(Portal.Owner)?.Clipboard;
            if (clip != null) await clip.SetTextAsync(issued);
            Portal.ShowMessage("Password copied.", true);
        }

        /// <summary>
        /// Opens the record's portal link, or reports that there is none.
        /// </summary>
        internal void OnOpenPortalClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            if (url.Length == 0) { Portal.ShowMessage("No portal link on file.", false); return; }
            MainWindow.OpenBrowser(url);
        }

        /// <summary>
        /// With an empty session password and a 10-character saved one, the saved one is copied to
        /// the owner before sending, and a session password of 8 or more wins.
        /// </summary>
        internal async void OnSendWelcomeClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // The welcome email carries the saved password, so the one on file is used when none
            // was typed in this session.
            if (Portal.Owner._cePortalPass.Length < 8 && issued.Length >= 8) Portal.Owner._cePortalPass = issued;
            await Portal.RunButtonActionAsync(welcome, "Send welcome email");
        }

        /// <summary>
        /// Sends the opposite of active. Local state, button label and status line change only
        /// after the call returns, so a failure leaves the view as it was and shows the error.
        /// </summary>
        internal async void OnToggleActiveClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            try
            {
                await Portal.CallApiAsync("set_active", new Dictionary<string, object> { ["email"] = Portal.ResolveEmail(), ["active"] = !active });
                active = !active;
                toggle.Content = new TextBlock { Text = active ? "Deactivate" : "Reactivate", Foreground = MainWindow.BrushOf("#111827"), FontWeight = FontWeight.ExtraBold, FontSize = 12 };
                // The status line above the buttons says the same.
                line.Text = (active ? "Active" : "Deactivated") + lastLogin;
                line.Foreground = MainWindow.BrushOf(active ? "#059669" : "#BE123C");
                Portal.ShowMessage(active ? "Portal login reactivated." : "Portal login deactivated.", true);
            }
            catch (Exception ex)
            {
                Portal.ShowMessage(ex.Message.Length > 0 ? ex.Message : "Could not change the portal login.", false);
            }
        }

        /// <summary>
        /// Only fills the box; nothing is stored until Save password.
        /// </summary>
        internal void OnGenerateClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            change.Text = MainWindow.GenPw();
        }

        /// <summary>
        /// Trims the typed text and rejects anything under 8 characters, so "  abc1234  " trims to
        /// 7 and is refused before any call. On success the saved, shown and session passwords all
        /// become the new value and the input box is cleared.
        /// </summary>
        internal async void OnSavePasswordClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            string pw = (change.Text ?? "").Trim();
            if (pw.Length < 8) { Portal.ShowMessage("Password must be at least 8 characters.", false); return; }
            try
            {
                await Portal.CallApiAsync("set_password", new Dictionary<string, object> { ["email"] = Portal.ResolveEmail(), ["password"] = pw });
                // The saved password is the one the welcome email sends.
                issued = pw; shown.Text = pw; change.Text = "";
                Portal.Owner._cePortalPass = pw;
                Portal.ShowMessage("Password saved.", true);
            }
            catch (Exception ex)
            {
                Portal.ShowMessage(ex.Message.Length > 0 ? ex.Message : "Could not save the password.", false);
            }
        }
    }

    // The separate "Remove portal login" window.
    private sealed class RemoveDialogContext
    {
        /// <summary>
        /// The panel whose login is removed and whose view is refreshed afterwards.
        /// </summary>
        public PortalPanel Portal;
        public Window win;
        public Button go;

        internal void OnCancelClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            win.Close();
        }

        /// <summary>
        /// Disables the confirm button for the duration of the delete call so it cannot be sent
        /// twice. On success it closes the window, resets the step and clears the session password
        /// so a later add generates a new one, then refreshes. On failure it re-enables the button
        /// and leaves the window open with an error message.
        /// </summary>
        internal async void OnConfirmRemoveClicked(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            go.IsEnabled = false;
            try
            {
                await Portal.CallApiAsync("delete", new Dictionary<string, object> { ["email"] = Portal.ResolveEmail() });
                win.Close();
                Portal.Owner._cePortalStep = 0;
                Portal.Owner._cePortalPass = "";
                await Portal.RefreshAsync();
            }
            catch (Exception ex)
            {
                go.IsEnabled = true;
                Portal.ShowMessage(ex.Message.Length > 0 ? ex.Message : "Could not remove the portal login.", false);
            }
        }
    }
}
