/*
 * Nested handler classes carry what each UI callback needs (the owning window, item keys, the
 * controls they touch) and turn clicks and pointer events into calls on the "emailmon" and
 * "estimate" API operations. The purge paths share one pattern. They disable their button, await
 * the call, then close the popup or window and refresh the mail list. When the purge fails, the
 * button is re-enabled so it can be retried. Email rows open a detail view through Owner.Guard.
 * Estimate actions set the owner's estimate fields before re-rendering the estimate desk. All
 * fields are public and must be filled in by the creator before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class PurgeStuckHandler
    {
        /// <summary>
        /// The button is disabled before the await so repeated clicks cannot start a second purge
        /// while the first is in flight.
        /// </summary>
        internal async void OnPurgeStuckClick(object? sender, RoutedEventArgs e)
        {
            yes.IsEnabled = false;
            try
            {
                // Owner.Owner reaches the MainWindow through this handler's owner.
                var resp = await Owner.Owner._api.CallSlow("emailmon", new Dictionary<string, object> { ["op"] = "purge_stuck" });
                Owner.Owner.ClosePop();
                // An empty "message" field falls back to the text "Done".
                Owner.Owner.Toast(JsonFields.S(resp, "message").Length > 0 ? JsonFields.S(resp, "message") : "Done");
                // The list is pulled only after the popup has closed and the toast is shown.
                await Owner.PullMail(true);
            }
            catch (Exception ex)
            {
                // The button is re-enabled only here. On success the popup is closed, so the
                // button needs no reset.
                Owner.Owner.Toast(ex.Message.Length > 0 ? ex.Message : "Purge failed");
                yes.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Holds the state for one email list row: the grid it fills, its border and text colour, and
    /// the src/slug/id triple that identifies the message.
    /// </summary>
    private sealed class EmailRowHandlers
    {
        public string ink;
        public Grid grid;
        public Border box;
        public MainWindow Owner;
        public string src;
        public string slug;
        public string id;

        internal void AddCell(string text, int col, double size = 12)
        {
            // Cells use the monospaced font and trim with an ellipsis, so long text never widens
            // its grid column.
            var t = new TextBlock { Text = text, FontFamily = Mono, FontSize = size, Foreground = BrushOf(ink), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
            Grid.SetColumn(t, col);
            grid.Children.Add(t);
        }

        /// <summary>
        /// Hover highlight: the pointer-leave handler below restores a transparent background.
        /// </summary>
        internal void OnBoxPointerEnter(object? sender, PointerEventArgs e) => box.Background = BrushOf("#111111");

        internal void OnBoxPointerLeave(object? sender, PointerEventArgs e) => box.Background = Brushes.Transparent;

        internal void OnBoxPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only left presses open the detail view; other buttons fall through unhandled.
            if (!e.GetCurrentPoint(box).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            // The returned task is discarded, so any error must be dealt with by Guard.
            _ = Owner.Guard(OpenDetailAsync);
        }

        internal Task OpenDetailAsync() => Owner.OpenEmailDetail(src, slug, id);
    }

    private sealed class DetailContext
    {
        public Window win;
        public Button missingYes;
        public MainWindow Owner;
        public string src;
        public string slug;
        public string id;

        internal void OnCloseClick(object? sender, RoutedEventArgs e) => win.Close();

        internal void OnCancelClick(object? sender, RoutedEventArgs e) => win.Close();

        /// <summary>
        /// Errors from the purge call are swallowed so that the window still closes and the list
        /// refreshes either way.
        /// </summary>
        internal async void OnPurgeMissingClick(object? sender, RoutedEventArgs e)
        {
            missingYes.IsEnabled = false;
            try
            {
                // An empty src is sent as "mail".
                await Owner._api.Call("emailmon", new Dictionary<string, object> { ["op"] = "purge", ["src"] = src.Length > 0 ? src : "mail", ["slug"] = slug, ["id"] = id });
            }
            catch { }
            win.Close();
            await Owner.PullEmailNow();
        }
    }

    /// <summary>
    /// Stores the keys of the item to purge and the detail context that is used to reach the window
    /// and the owner.
    /// </summary>
    private sealed class PurgeConfirmHandlers
    {
        public string psrc;
        public string pslug;
        public string pid;
        public DetailContext Missing;

        internal void OnPurgeClick(object? sender, RoutedEventArgs e)
        {
            // Each click builds a new confirm context, so each card's Purge button has its own
            // state.
            var confirm = new PurgeConfirmContext { Parent = this };
            confirm.yes = new Button { Classes = { "solid" }, Content = "Purge", HorizontalAlignment = HorizontalAlignment.Left };
            confirm.yes.Click += confirm.OnConfirmClick;
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(confirm.yes);
            Missing.Owner.ShowCard("Purge this item from the queue / mailbox? It will not come back on the next poll.", panel, 460, false);
        }
    }

    private sealed class PurgeConfirmContext
    {
        public Button yes;
        public PurgeConfirmHandlers Parent;

        internal async void OnConfirmClick(object? sender, RoutedEventArgs e)
        {
            yes.IsEnabled = false;
            var owner = Parent.Missing.Owner;
            try
            {
                var resp = await owner._api.Call("emailmon", new Dictionary<string, object> { ["op"] = "purge", ["src"] = Parent.psrc, ["slug"] = Parent.pslug, ["id"] = Parent.pid });
                // When "ok" is true, the card and the detail window are closed and the list is
                // refreshed. Otherwise the server's "error" text, or "Could not purge", is shown
                // and the button is enabled again.
                if (JsonFields.B(resp, "ok")) { owner.ClosePop(); Parent.Missing.win.Close(); await owner.PullEmailNow(); }
                else { owner.Toast(JsonFields.S(resp, "error").Length > 0 ? JsonFields.S(resp, "error") : "Could not purge"); yes.IsEnabled = true; }
            }
            catch (Exception ex) { owner.Toast(ex.Message.Length > 0 ? ex.Message : "Purge failed"); yes.IsEnabled = true; }
        }
    }

    private sealed class DetailsPanelHandlers
    {
        public StackPanel body;
        public MainWindow Owner;

        internal void AddDetailRow(string k, string v)
        {
            // Null, empty or whitespace values add nothing, so absent fields leave no orphan
            // label.
            if (string.IsNullOrWhiteSpace(v)) return;
            body.Children.Add(new TextBlock { Text = k.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#047857"), Margin = new Thickness(0, 8, 0, 0) });
            body.Children.Add(new TextBlock { Text = v, FontSize = 14, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = BrushOf("#111827") });
        }

        internal void OnCloseClick(object? sender, RoutedEventArgs e) => Owner.ClosePop();
    }

    private sealed class EstimateActions
    {
        public JsonElement snap;
        public MainWindow Owner;

        internal async void OnOpenClick(object? sender, RoutedEventArgs e)
        {
            // The selected id is set while the client is reset to 0 and "" with editing turned on,
            // so the desk renders this estimate fresh in edit mode.
            Owner._estId = JsonFields.I(snap, "id");
            Owner._estClient = 0;
            Owner._estClientName = "";
            Owner._estEditing = true;
            await Owner.Guard(Owner.RenderEstimateDesk);
        }

        internal async void OnDeleteClick(object? sender, RoutedEventArgs e)
        {
            string number = JsonFields.S(snap, "number");
            // A missing number reads as "Delete this estimate?".
            if (number.Length == 0) number = "this estimate";
            var choice = await Owner.AskChoice("Delete estimate", "Delete " + number + "? This cannot be undone.", new (string, string, string)[] { ("yes", "Delete", "#B91C1C"), ("no", "Cancel", "#64748B") });
            // Any answer other than "yes" returns without deleting.
            if (choice != "yes") return;
            await Owner.Guard(DeleteEstimateAsync);
        }

        internal async Task DeleteEstimateAsync()
        {
            // The desk is re-rendered only after the delete call returns. If the call throws, the
            // exception goes to Guard and no re-render happens.
            await Owner._api.Call("estimate", new Dictionary<string, object> { ["op"] = "delete", ["id"] = JsonFields.I(snap, "id") });
            await Owner.RenderEstimateDesk();
        }
    }

    private sealed partial class EstimateTableRow
    {
        public Grid line;
        public JsonElement snap;
        public MainWindow Owner;

        /// <summary>
        /// Bold cells are also coloured purple, and normal cells are dark slate.
        /// </summary>
        internal void AddCell(string text, int col, bool bold = false)
        {
            var t = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = BrushOf(bold ? "#5B21B6" : "#0F172A"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 8),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(t, col);
            line.Children.Add(t);
        }

        /// <summary>
        /// Sets the same owner fields as EstimateActions.OnOpenClick before rendering the desk.
        /// </summary>
        internal async void OnOpenClick(object? sender, RoutedEventArgs e)
        {
            Owner._estId = JsonFields.I(snap, "id");
            Owner._estClient = 0;
            Owner._estClientName = "";
            Owner._estEditing = true;
            await Owner.Guard(Owner.RenderEstimateDesk);
        }
    }
}
