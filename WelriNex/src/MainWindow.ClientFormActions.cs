/*
 * Handles the buttons of a client's portal-login form. Each click handler passes a Func<Task> to
 * Owner.Guard, creating it on the first click, and each task sends one "portal" operation through
 * Owner._api.Call using the form's id. After a call succeeds, most tasks show a toast and several
 * reload the client rows with Owner.FillClientRows. State shared across clicks lives in the scope:
 * the id, the text boxes, and activeNow, which tracks the login's active flag between toggles. Bad
 * input and an empty server reply throw InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class ClientFormScope
        {
            // Cached click delegates, built on the first click.
            public Func<Task>? SaveTask, DeleteTask, ResetTask, ActivateTask, CancelTask, RetryTask, ConfirmTask;

            internal async void OnSaveClientClick(object? sender, RoutedEventArgs e)
            {
                // The ?? assignment builds the delegate once per scope, and later clicks reuse the
                // stored SaveTask.
                await Owner.Guard(SaveTask ?? (SaveTask = SavePortalProfile));
            }

            internal async Task DeleteClient()
            {
                // This sends op "email" with the current email text, using an empty string when
                // the box is null, so it stores the portal email rather than removing anything.
                await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "email",
                    ["id"] = id,
                    ["email"] = email.Text ?? ""
                });
                Owner.Toast("Portal email saved.");
                // The rows reload only after the call returns, so an exception from the call skips
                // both the toast and the refresh.
                await Owner.FillClientRows();
            }

            internal async Task ActivateClient()
            {
                JsonElement result = await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "open",
                    ["id"] = id
                });
                string url = JsonFields.S(result, "url");
                // A blank url means no usable link came back, so the method throws instead of
                // opening the browser.
                if (url.Length == 0)
                {
                    throw new InvalidOperationException("Could not open that portal login.");
                }
                OpenBrowser(url);
            }

            internal async Task CancelForm()
            {
                // The checks run before any network call, and a null box counts as empty: "abc"
                // has 3 characters, fails here, and nothing is sent.
                if ((pass.Text ?? "").Length < 8)
                {
                    throw new InvalidOperationException("Password must be at least 8 characters.");
                }
                // The raw texts are compared, so an eight-character first box with a null second
                // box counts as a mismatch.
                if (pass.Text != passAgain.Text)
                {
                    throw new InvalidOperationException("Passwords do not match.");
                }
                await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "password",
                    ["id"] = id,
                    ["password"] = (pass.Text ?? "")
                });
                // Both boxes are cleared only after the server accepts the password, so a failed
                // call leaves them filled for another try.
                pass.Text = "";
                passAgain.Text = "";
                Owner.Toast("Portal password saved.");
            }

            internal async Task RetryLoad()
            {
                JsonElement result = await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "reset",
                    ["id"] = id
                });
                string text = JsonFields.S(result, "link");
                // The reset link and the recipient both come from the server reply, not from the
                // form's email box, and the mail_send call places the link inside a fixed body.
                string resetEmail = JsonFields.S(result, "email");
                await Owner._api.Call("mail_send", new Dictionary<string, object>
                {
                    ["to"] = resetEmail,
                    ["subject"] = "Reset your customer portal password",
                    ["body"] = "Hello,\n\nUse this link to reset your portal password. It is valid for 24 hours:\n\n" + text + "\n\nIf you did not request this, ignore this email.\n"
                });
                Owner.Toast("Reset email sent.");
            }

            internal async Task ConfirmClient()
            {
                // Sends the flipped state and keeps it only once the call succeeds, so it then
                // drives the button label and the toast.
                await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "active",
                    ["id"] = id,
                    ["active"] = !activeNow
                });
                activeNow = !activeNow;
                // The label is rebuilt to name the next action, so right after activating it reads
                // "Deactivate".
                toggle.Content = new TextBlock
                {
                    Text = (activeNow ? "Deactivate" : "Activate"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 11.0,
                    TextAlignment = TextAlignment.Center
                };
                Owner.Toast(activeNow ? "Portal login activated." : "Portal login deactivated.");
                await Owner.FillClientRows();
            }

            internal async Task DeletePortalLogin()
            {
                await Owner._api.Call("portal", new Dictionary<string, object>
                {
                    ["op"] = "delete",
                    ["id"] = id,
                    ["confirm"] = (confirm.Text ?? "")
                });
                Owner.ClosePop();
                Owner.Toast("Portal login deleted. The customer record is unchanged.");
                await Owner.FillClientRows();
            }

            internal async void OnDeleteClientClick(object? sender, RoutedEventArgs e)
            {
                await Owner.Guard(DeleteTask ?? (DeleteTask = DeleteClient));
            }

            internal async void OnLinkClientClick(object? sender, RoutedEventArgs e)
            {
                var opener = new ClientEditorOpener();
                opener.Owner = this;
                // A failed parse or an id below 1, for example "0" or "abc", stops here with a
                // toast and leaves the popup open.
                if (!int.TryParse(clientId.Text, out opener.ClientId) || opener.ClientId < 1)
                {
                    Owner.Toast("Link a client id first.");
                    return;
                }
                // The popup closes before the editor is opened through Guard.
                Owner.ClosePop();
                await Owner.Guard(opener.OpenClientEditor);
            }

            internal async void OnActivateClientClick(object? sender, RoutedEventArgs e)
            {
                // ActivateClient is stored in ResetTask, and each handler pairs with its own field
                // as written here.
                await Owner.Guard(ResetTask ?? (ResetTask = ActivateClient));
            }

            internal async void OnCancelFormClick(object? sender, RoutedEventArgs e)
            {
                // CancelForm, which saves the password, is stored in ActivateTask.
                await Owner.Guard(ActivateTask ?? (ActivateTask = CancelForm));
            }

            internal async void OnRetryLoadClick(object? sender, RoutedEventArgs e)
            {
                // RetryLoad, which sends the reset email, is stored in CancelTask.
                await Owner.Guard(CancelTask ?? (CancelTask = RetryLoad));
            }

            internal async void OnConfirmClientClick(object? sender, RoutedEventArgs e)
            {
                // ConfirmClient, the active toggle, is stored in RetryTask.
                await Owner.Guard(RetryTask ?? (RetryTask = ConfirmClient));
            }

            internal async void OnDeletePortalLoginClick(object? sender, RoutedEventArgs e)
            {
                // DeletePortalLogin is stored in ConfirmTask.
                await Owner.Guard(ConfirmTask ?? (ConfirmTask = DeletePortalLogin));
            }
        }
    }
}
