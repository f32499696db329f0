/*
 * Small context classes that each carry the state one MainWindow event handler or async step
 * needs, such as the owner window, record ids and target controls, and expose that step as a
 * method the window can attach to clicks, pointer hover, timer ticks or loads. They cover
 * reloading a work order checklist, showing street and map thumbnails for an address, and the
 * review-request screen: a one-shot search reload, resuming a paused review email queue, hiding
 * and unhiding people from review asks, and row hover highlighting. The hide and unhide actions
 * end by reloading reviews so the lists show the server's new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------- Work Order checklist ----------
    private sealed partial class ChecklistItemContext
    {
        internal async Task LoadChecklistAsync()
        {
            var ds = await Owner.Owner._api.Call("workorder_checklist", new Dictionary<string, object?> { ["id"] = ItemId });
            // Each server item becomes a tuple of key, section, label and false, where the key is
            // always section and label joined by a pipe, so section "Roof" and label "Flashing"
            // give "Roof|Flashing". Both branches of the id test build the same key.
            var items = JsonFields.List(ds, "items").Select(it => (JsonFields.S(it, "id").Length > 0 ? JsonFields.S(it, "section") + "|" + JsonFields.S(it, "label") : JsonFields.S(it, "section") + "|" + JsonFields.S(it, "label"), JsonFields.S(it, "section"), JsonFields.S(it, "label"), false)).ToList();
            Owner.RenderChecklist(items);
            // The checklist id is recorded only after rendering succeeds and before the work order
            // is saved, so the save carries the new checklist.
            Owner.checklistId = ItemId;
            await Owner.SaveWorkOrder(false);
            Owner.msg.Text = "Checklist updated.";
        }
    }

    private sealed class ButtonClickContext
    {
        public Func<Task> GuardedAction;
        public AppointmentEditor Editor;

        /// <summary>
        /// The handler is async void because event handlers cannot return a Task, and Guard wraps
        /// the awaited action.
        /// </summary>
        internal async void OnGuardedClick(object sender, RoutedEventArgs e)
        {
            await Editor.Owner.Guard(GuardedAction);
        }
    }

    private sealed class ChecklistKeyContext
    {
        public string key;

        /// <summary>
        /// Predicate used to find a checkbox entry by comparing its first element, the key, with
        /// the stored key.
        /// </summary>
        internal bool MatchesKey((string, string, CheckBox) b) => b.Item1 == key;
    }

    private sealed class PlaceRowContext
    {
        public MainWindow Owner;
        public string address;
        public Image street;
        public Image map;
        public Border streetBox;
        public Border mapBox;
        public Grid row;

        internal async Task LoadThumbsAsync()
        {
            var p = await Owner.LoadPlaceThumb(address);
            if (p.Item1 != null) street.Source = p.Item1;
            if (p.Item2 != null) map.Source = p.Item2;
            // A loaded image replaces the old source, while a missing one leaves it unchanged and
            // hides its box. The whole row is hidden only when neither image loaded.
            streetBox.IsVisible = p.Item1 != null; mapBox.IsVisible = p.Item2 != null; row.IsVisible = p.Item1 != null || p.Item2 != null;
        }
    }

    // ---------- Review requests ----------
    private sealed class BeginReviewsHandler
    {
        public MainWindow Owner;
        public string token;

        internal async void OnReviewTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped first, so one start gives at most one reload per tick.
            Owner._revSearchTimer.Stop();
            // No reload happens unless the reviews screen is showing and an API token is present.
            if (Owner._deskScreen != "reviews" || Owner._api.Token.Length == 0) return;
            try { await Owner.ReloadReviews(); }
            catch (Exception ex) { if (Owner._revMsg != null) { Owner._revMsg.Text = ex.Message; Owner._revMsg.Foreground = MainWindow.BrushOf("#E11D48"); } }
        }

        internal async Task ResumeReviewQueueAsync()
        {
            await Owner.ReloadReviews();
            // The token is the screen name captured when this started, so a screen change during
            // the await stops further work.
            if (Owner._deskScreen != token) return;                               // superseded while reviews were loading
            var queue = Owner.RevQueueLoad();
            if (queue != null && Owner._revMsg != null && string.IsNullOrWhiteSpace(Owner._revMsg.Text))
                Owner._revMsg.Text = (queue.Ids.Count - queue.I).ToString() + " review emails paused — click Send selected to resume.";
            if (Owner._revCycle && Owner._revOnly.Length > 0 && Owner._revCycleSites.Count > 0)
            {
                // The cycle flag is cleared before the queue starts, so this automatic restart
                // runs only once. The site checkboxes are then synced to the cycle's sites.
                Owner._revCycle = false;
                foreach (var (site, box) in Owner._revSitePicks) box.IsChecked = Owner._revCycleSites.Contains(site);
                Owner.StartReviewQueue(new List<string> { Owner._revOnly }, Owner._revCycleSites.ToList(), Owner._revCycleTpl, true);
            }
        }
    }

    private sealed class LooseNameMatcher
    {
        public string needle;

        internal bool MatchesName(JsonElement r)
        {
            var name = JsonFields.S(r, "name").ToLowerInvariant();
            // Only the row name is lowercased here. A row with an empty name matches any needle,
            // because every string contains the empty string.
            return name == needle || name.Contains(needle) || needle.Contains(name);
        }
    }

    private sealed class ReadyRow
    {
        public string cid;
        public Border rowBorder;
        public MainWindow Owner;
        public Func<Task> GuardedAction;

        internal async void OnHideClick(object sender, RoutedEventArgs e)
        {
            var choice = await Owner.AskChoice("Hide from review requests?", "Hide this person from review requests?\n\nTheir customer record stays. They will not appear in Ready to request and will not get a review email.",
                new[] { ("yes", "Hide", "#BE123C"), ("no", "Cancel", "#64748B") });
            // Any answer other than "yes" leaves the person visible.
            if (choice != "yes") return;
            // `??=` assigns HideAsync only if no action was set, then keeps reusing that same
            // delegate on later clicks.
            await Owner.Guard(GuardedAction ??= HideAsync);
        }

        internal async Task HideAsync()
        {
            await Owner._api.Call("review", new Dictionary<string, object?> { ["op"] = "hide", ["client_id"] = cid });
            if (Owner._revMsg != null) { Owner._revMsg.Text = "Hidden from review asks. Customer record unchanged."; Owner._revMsg.Foreground = MainWindow.BrushOf("#64748B"); }
            await Owner.ReloadReviews();
        }

        internal void OnRowPointerEnter(object sender, PointerEventArgs e) => rowBorder.Background = MainWindow.BrushOf("#FAF5FF");
        internal void OnRowPointerLeave(object sender, PointerEventArgs e) => rowBorder.Background = Brushes.Transparent;
    }

    private sealed class HiddenRow
    {
        public string cid;
        public MainWindow Owner;
        public Func<Task> GuardedAction;

        internal async void OnUnhideClick(object sender, RoutedEventArgs e)
        {
            // As with hiding, UnhideAsync becomes the guarded action unless one was already
            // supplied.
            await Owner.Guard(GuardedAction ??= UnhideAsync);
        }

        internal async Task UnhideAsync()
        {
            await Owner._api.Call("review", new Dictionary<string, object?> { ["op"] = "unhide", ["client_id"] = cid });
            if (Owner._revMsg != null) { Owner._revMsg.Text = "Back on the Ready to request list."; Owner._revMsg.Foreground = MainWindow.BrushOf("#64748B"); }
            await Owner.ReloadReviews();
        }
    }

    private sealed partial class ReviewActions
    {
        public int rid;
        public string cid;
        public Border rowBorder;
        public MainWindow Owner;
        public Func<Task> GuardedAction;

        /// <summary>
        /// Hover highlight for a review row. Leaving the row clears the background to transparent.
        /// </summary>
        internal void OnRowPointerEnter(object sender, PointerEventArgs e) => rowBorder.Background = MainWindow.BrushOf("#FAF5FF");
        internal void OnRowPointerLeave(object sender, PointerEventArgs e) => rowBorder.Background = Brushes.Transparent;
    }
}
