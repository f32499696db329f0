/*
 * Backs the settings dialogs for users, review links, review requests and the customer portal.
 * Each small class holds the controls and ids one dialog needs, and each button handler makes one
 * call on the owning window. Most send a section name, an action and a field dictionary through
 * SettingsAct. The review-request and portal loaders instead call the settings_page API with op
 * "get", close the popup and repaint the settings page with the reply. Every field starts as null!
 * and must be assigned before any method runs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class UserEditor
    {
        /// <summary>
        /// Sets UserId to 0 so the next save carries id 0 and the delete below does nothing. New
        /// users start out active. The method returns a completed task only so it matches the async
        /// handler shape.
        /// </summary>
        internal Task ResetForm()
        {
            UserId = 0;
            name.Text = email.Text = user.Text = pass.Text = "";
            active.IsChecked = true;
            return Task.CompletedTask;
        }

        internal async Task SaveUserAsync()
        {
            // When no role is selected it falls back to "user". A null text box is sent as an
            // empty string, never as null.
            await Owner.SettingsAct("users", "save", new Dictionary<string, object?>{ {"id",UserId},{"name",name.Text??""},{"email",email.Text??""},{"username",user.Text??""},{"role",role.SelectedItem?.ToString()??"user"},{"password",pass.Text??""},{"active",active.IsChecked==true} }, "", true);
        }

        internal async Task DeleteUserAsync()
        {
            // An id below 1 means no stored user is loaded, as after ResetForm, so no request is
            // sent.
            if (UserId < 1) return;
            await Owner.SettingsAct("users", "delete", new Dictionary<string, object?> { { "id", UserId } }, "", true);
        }
    }

    private sealed class UserRowClickHandler
    {
        /// <summary>
        /// Holds the row's JSON as it was when the row was built. A click hands exactly that
        /// snapshot to the form's LoadRow.
        /// </summary>
        public JsonElement snap;
        public UserEditor Form = null!;

        internal void OnRowClick(object sender, RoutedEventArgs e)
        {
            Form.LoadRow(snap);
        }
    }

    private sealed class LinkFormState
    {
        public MainWindow OwnerWindow = null!;
        public TextBox NameBox = null!;
        public TextBox UrlBox = null!;

        internal async Task AddLinkAsync()
        {
            // A new link always gets icon_key "link". Its icon can only be changed afterwards
            // through LinkEditor.
            await OwnerWindow.SettingsAct("review_links", "add", new Dictionary<string, object?>{ {"name",NameBox.Text??""},{"url",UrlBox.Text??""},{"icon_key","link"} }, "", true);
        }
    }

    private sealed class LinkEditor
    {
        public int LinkId;
        public TextBox name = null!;
        public TextBox url = null!;
        public TextBox icon = null!;
        public LinkFormState Parent = null!;

        internal async Task SaveLinkAsync()
        {
            // Only a null icon box falls back to "link". An empty box sends "".
            await Parent.OwnerWindow.SettingsAct("review_links", "save", new Dictionary<string, object?>{ {"id",LinkId},{"name",name.Text??""},{"url",url.Text??""},{"icon_key",icon.Text??"link"} }, "", true);
        }

        internal async Task ToggleLinkAsync()
        {
            await Parent.OwnerWindow.SettingsAct("review_links", "toggle", new Dictionary<string, object?> { { "id", LinkId } }, "", true);
        }

        internal async Task DeleteLinkAsync()
        {
            await Parent.OwnerWindow.SettingsAct("review_links", "delete", new Dictionary<string, object?> { { "id", LinkId } }, "", true);
        }
    }

    private sealed class ReviewAskState
    {
        public MainWindow OwnerWindow = null!;
        public TextBox client = null!;
        public JsonElement person;
        public List<(CheckBox, string, string)> picks = null!;

        internal async Task LoadReviewAsync()
        {
            // Sends the client id exactly as typed, then closes the popup and repaints with the
            // reply.
            var r = await OwnerWindow._api.Call("settings_page", new Dictionary<string, object?>{ {"op","get"},{"page","review_request"},{"data",new Dictionary<string, object?>{ {"client_id",client.Text??""} } } });
            OwnerWindow.ClosePop();
            OwnerWindow.PaintSettings(r, "review_request", "");
        }

        internal async Task SendReviewAsync()
        {
            // The greeting uses the person's name, or "there" when the name is empty. For example,
            // a name of "Ana" gives "Hi Ana,".
            var lines = new List<string> { "Hi " + (JsonFields.S(person, "name").Length > 0 ? JsonFields.S(person, "name") : "there") + ",", "", "If you have a minute, a short review helps us a lot:" };
            foreach (var pick in picks)
            {
                // Each pick is a checkbox, a label and a URL. A checked pick with label "Maps" and
                // URL "x" adds the line "Maps: x". Picks with an empty URL are skipped even when
                // checked.
                if (pick.Item1.IsChecked == true && pick.Item3.Length > 0) lines.Add(pick.Item2 + ": " + pick.Item3);
            }
            OwnerWindow.ClosePop();
            // Nothing is sent from here. The lines, joined with "\n", only fill a compose window
            // addressed to the person's email.
            OwnerWindow.OpenCompose(JsonFields.S(person, "email"), "How did we do?", string.Join("\n", lines), 0);
            await Task.CompletedTask;
        }
    }

    private sealed class PortalPage
    {
        public MainWindow OwnerWindow = null!;
        public TextBox QueryBox = null!;

        internal async Task LoadPortalAsync()
        {
            var p = await OwnerWindow._api.Call("settings_page", new Dictionary<string, object?>{ {"op","get"},{"page","portal"},{"data",new Dictionary<string, object?>{ {"q",QueryBox.Text??""} } } });
            OwnerWindow.ClosePop();
            OwnerWindow.PaintSettings(p, "portal", "");
        }
    }

    private sealed partial class CustomerSearch
    {
        public StackPanel hits = null!;
        public TextBox find = null!;
        public int CustomerId;
        public PortalPage Portal = null!;

        internal async Task SearchCustomersAsync()
        {
            // Old hits are cleared before the await, so results from an earlier search never mix
            // with new ones.
            hits.Children.Clear();
            var r = await Portal.OwnerWindow._api.Call("settings_page", new Dictionary<string, object?>{ {"op","search"},{"page","portal"},{"data",new Dictionary<string, object?>{ {"q",find.Text??""} } } });
            foreach (var p in JsonFields.List(r, "people"))
            {
                // Each hit gets its own context object, so its button carries that hit's client
                // id.
                var link = new PortalLinkContext();
                link.Scope = this;
                link.ClientId = JsonFields.S(p, "id");
                var b = Portal.OwnerWindow.DeskGhost(JsonFields.S(p, "name") + " #" + link.ClientId, link.StartLink);
                hits.Children.Add(b);
            }
            if (hits.Children.Count == 0) hits.Children.Add(new TextBlock { Text = "No customer matched.", Foreground = BrushOf("#64748B") });
        }

        internal async Task LinkCustomerAsync()
        {
            // Sends the current CustomerId with an empty client_id. StartLink, by contrast, passes
            // the id of the chosen hit.
            await Portal.OwnerWindow.SettingsAct("portal", "link", new Dictionary<string, object?> { { "id", CustomerId }, { "client_id", "" } }, "", true);
        }
    }

    // One search hit: its button links the portal account to that client.
    private sealed class PortalLinkContext
    {
        public CustomerSearch Scope = null!;
        public string ClientId = "";

        /// <summary>
        /// CustomerId is read when the button is clicked, not when it was built. Any change made
        /// after the search therefore takes effect.
        /// </summary>
        internal Task StartLink() => Scope.Portal.OwnerWindow.SetLinkedClient(Scope.CustomerId, ClientId);
    }
}
