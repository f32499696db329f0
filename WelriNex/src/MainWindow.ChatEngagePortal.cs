/*
 * Shows a customer's portal account in the panel and sends the portal welcome email. Both
 * RefreshAsync and RunButtonActionAsync go through CallApiAsync, which adds the op name and calls
 * the "portal" action. RefreshAsync redraws `root`, and RunButtonActionAsync reads the saved
 * password from Owner._cePortalPass.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class PortalPanel
    {
        // The customer-portal account calls, onto the portal action: each step's name is its op where
        // the portal action has that job under another name; status and send_welcome keep theirs.
        internal Task<JsonElement> CallApiAsync(string step, Dictionary<string, object?> keys)
        {
            // Copies the caller's keys so their dictionary is left unchanged, and sets "op" last
            // so it replaces any "op" they passed. For example, "create" becomes "save" and
            // "status" stays "status".
            var k = new Dictionary<string, object?>(keys)
            {
                ["op"] = step switch { "send_reset" => "reset", "set_active" => "active", "set_password" => "password", "create" => "save", _ => step }
            };
            return Owner._api.Call("portal", k);
        }

        internal async Task RefreshAsync()
        {
            // Clears the previous view first so the loading text is the only child while the
            // request runs.
            root.Children.Clear();
            root.Children.Add(new TextBlock { Text = "Loading portal…", FontSize = 13, Foreground = BrushOf("#64748B") });
            try
            {
                JsonElement st = await CallApiAsync("status", new Dictionary<string, object?> { ["email"] = ResolveEmail() });
                // When "exists" is true the account details are shown; otherwise the panel offers
                // to add the customer.
                if (JsonFields.B(st, "exists")) ShowPortalDetails(st); else ShowAddToPortal();
            }
            catch { root.Children.Clear(); root.Children.Add(new TextBlock { Text = "Could not load the portal account.", FontSize = 13, Foreground = BrushOf("#64748B") }); }
        }

        internal async Task RunButtonActionAsync(Button? button, string label)
        {
            string email = ResolveEmail();
            // A password shorter than 8 characters stops here, before any request, and leaves the
            // button unchanged.
            if (Owner._cePortalPass.Length < 8) { Owner.Notice("Password needed", "Generate or type a password, save it, then send the welcome email. The email includes that password.", false); return; }
            // Disables the button while the request is pending so it cannot be sent twice; the
            // finally block re-enables it.
            if (button != null) { button.IsEnabled = false; button.Content = new TextBlock { Text = "Sending…", Foreground = Brushes.White, FontWeight = FontWeight.ExtraBold, FontSize = 12 }; }
            try
            {
                JsonElement r = await CallApiAsync("send_welcome", new Dictionary<string, object?> { ["email"] = email, ["password"] = Owner._cePortalPass, ["first_name"] = JsonFields.S(snap, "first") });
                // Uses the address the server returns when it is non-empty, and otherwise the
                // resolved email.
                string toEmail = JsonFields.S(r, "email").Length > 0 ? JsonFields.S(r, "email") : email;
                if (JsonFields.B(r, "email_sent"))
                {
                    ShowMessage("Welcome email sent.", true);
                    Owner.Notice("Welcome email sent", $"The customer portal welcome was sent to {toEmail}. It includes the portal link, username, and password.", true);
                }
                else
                {
                    string msg = JsonFields.S(r, "message");
                    if (msg.Length == 0) msg = JsonFields.S(r, "error");
                    if (msg.Length == 0) msg = "Could not send the welcome email.";
                    // Shows only the text before the first "---". For example, "Mail failed ---
                    // trace" becomes "Mail failed", and a message with no separator is kept whole,
                    // trimmed.
                    string firstLine = msg.Split("---")[0].Trim();
                    ShowMessage(firstLine, false);
                    Owner.Notice("Welcome email was not sent", firstLine, false);
                }
            }
            catch (HttpRequestException)
            {
                // Network failures get fixed wording, while other exceptions show their own
                // message.
                ShowMessage("Network error.", false);
                Owner.Notice("Welcome email was not sent", "The request did not finish. Try again.", false);
            }
            catch (Exception ex)
            {
                string text = ex.Message.Length > 0 ? ex.Message : "Could not send the welcome email.";
                ShowMessage(text, false);
                Owner.Notice("Welcome email was not sent", text, false);
            }
            finally
            {
                // Restores the caller's label whether the send succeeded or failed.
                if (button != null) { button.IsEnabled = true; button.Content = new TextBlock { Text = label, Foreground = Brushes.White, FontWeight = FontWeight.ExtraBold, FontSize = 12 }; }
            }
        }
    }
}
