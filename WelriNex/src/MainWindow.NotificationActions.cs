/*
 * Nested helper classes of the main window that carry per-control state into event handlers for
 * the notifications popout, floating-window drags and the decline-booking card. Each notification
 * action button calls a backend operation through Owner._api.Call, then awaits RefreshChrome and
 * calls OpenNotes(null) so the list is rebuilt with the new state. Declining goes through a
 * separate card that collects a required reason before sending the same booking_decide call with
 * op "decline". NotesLoader fetches notifications asynchronously and paints them only into the
 * window that asked for them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Ends a float-window drag when the pointer capture is lost; a minimised window re-parks in the dock.
    private sealed partial class DragState
    {
        internal void OnPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // Capture can be lost when no drag is in progress, so an early return keeps CommitDrag
            // from running for a drag that never started.
            if (!drag) return;
            CommitDrag(chrome);
            drag = false;
            // The drag flag is cleared before ParkMinis runs, and only a minimised window is
            // re-parked.
            if (win.Min) Owner.ParkMinis();
        }
    }

    // Re-fetches the notifications and repaints the notes popout, if it is still the open one.
    private sealed class NotesLoader
    {
        public MainWindow Owner = null!;
        public FloatWin win = null!;

        internal async Task LoadNotesAsync()
        {
            var notes = await Owner._api.Call("notifications");
            // The await can finish after the notes popout was closed or replaced under the same
            // "notes" key; ReferenceEquals ensures the result is painted only into the window that
            // started this load.
            if (Owner._floatWins.TryGetValue("notes", out var open) && ReferenceEquals(open, win))
                open.BodyHost.Child = Owner.NotesBody(notes);
        }
    }

    /// <summary>
    /// Holds one notification element, so a press on its row opens the sticky editor for exactly
    /// that note.
    /// </summary>
    private sealed class NoteOpener
    {
        public JsonElement note;
        public MainWindow Owner = null!;

        internal void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled stops it from also reaching ancestor controls' pointer
            // handlers.
            e.Handled = true;
            Owner.OpenStickyEditor(note);
        }
    }

    // The approve / decline / mark-read / delete buttons on a notification row.
    private sealed class NotificationActions
    {
        public StackPanel actions = null!;
        /// <summary>
        /// snapBid is the booking id and snapId the notification id, both taken from the row when
        /// the buttons are built.
        /// </summary>
        public int snapBid;
        public int snapId;
        public MainWindow Owner = null!;

        internal Button MakeButton(string label, string ink, string bg)
        {
            var button = new Button
            {
                Content = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf(ink) },
                Background = BrushOf(bg),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 2),
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Arrow),
            };
            // Buttons are appended, so the order of MakeButton calls sets their order in the
            // panel.
            actions.Children.Add(button);
            return button;
        }

        /// <summary>
        /// The work lives in ApproveAsync, which is passed to Owner.Guard as a delegate rather than
        /// awaited directly.
        /// </summary>
        internal async void OnApproveClicked(object sender, RoutedEventArgs e) => await Owner.Guard(ApproveAsync);

        internal async Task ApproveAsync()
        {
            // The decision is sent first with the notification id as "note"; if this call throws,
            // the following await never runs and the notification stays unread.
            await Owner._api.Call("booking_decide", new Dictionary<string, object?> { ["id"] = snapBid, ["op"] = "approve", ["note"] = snapId });
            await Owner._api.Call("notification_read", new Dictionary<string, object?> { ["id"] = snapId });
            await Owner.RefreshChrome();
            // Reopening the notes popout rebuilds its rows, so the approved notification appears
            // read.
            Owner.OpenNotes(null);
        }

        /// <summary>
        /// Declining is not done here: it opens a card that collects a reason, and the booking call
        /// is made from that card's submit handler.
        /// </summary>
        internal void OnDeclineClicked(object sender, RoutedEventArgs e) => Owner.DeclineBooking(snapBid, snapId);

        internal async void OnMarkReadClicked(object sender, RoutedEventArgs e) => await Owner.Guard(MarkReadAsync);

        internal async Task MarkReadAsync()
        {
            await Owner._api.Call("notification_read", new Dictionary<string, object?> { ["id"] = snapId });
            await Owner.RefreshChrome();
            Owner.OpenNotes(null);
        }

        internal async void OnDeleteClicked(object sender, RoutedEventArgs e) => await Owner.Guard(DeleteAsync);

        internal async Task DeleteAsync()
        {
            await Owner._api.Call("notification_delete", new Dictionary<string, object?> { ["id"] = snapId });
            await Owner.RefreshChrome();
            Owner.OpenNotes(null);
        }
    }

    // Asks for the reason, then declines the booking from its notification.
    private void DeclineBooking(int bookingId, int noteId)
    {
        // The context object keeps references to the card's controls so its handlers can read the
        // reason and show errors.
        var d = new DeclineContext { Owner = this, bookingId = bookingId, noteId = noteId };
        d.reason = new TextBox { Watermark = "Reason for declining", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70 };
        d.err = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += d.OnCancelClicked;
        d.SubmitButton = new Button { Content = "Decline", Background = BrushOf("#BE123C"), Foreground = Brushes.White };
        d.SubmitButton.Click += d.OnSubmitClicked;
        ShowCard("Decline booking", new StackPanel { Spacing = 8, Children = { d.reason, d.err,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { cancel, d.SubmitButton } } } }, 440);
    }

    // The decline-booking popup: a reason is required before the booking is declined.
    private sealed class DeclineContext
    {
        public MainWindow Owner = null!;
        public TextBox reason = null!;
        public TextBlock err = null!;
        public Button SubmitButton = null!;
        public int bookingId;
        public int noteId;

        internal void OnCancelClicked(object sender, RoutedEventArgs e) => Owner.ClosePop();

        internal async void OnSubmitClicked(object sender, RoutedEventArgs e)
        {
            // A null Text counts as empty, and whitespace such as "   " trims to length 0 and is
            // rejected with a message.
            var text = (reason.Text ?? "").Trim();
            if (text.Length == 0)
            {
                err.Text = "Enter a reason.";
                err.IsVisible = true;
                return;
            }
            // Disabled while the calls are pending so a second click cannot send the decision
            // again.
            SubmitButton.IsEnabled = false;
            try
            {
                await Owner._api.Call("booking_decide", new Dictionary<string, object?> { ["id"] = bookingId, ["op"] = "decline", ["reason"] = text, ["note"] = noteId });
                await Owner._api.Call("notification_read", new Dictionary<string, object?> { ["id"] = noteId });
                // The card closes only after both calls succeed; on an exception it stays open
                // with the message shown and the button enabled again for a retry.
                Owner.ClosePop();
                await Owner.RefreshChrome();
                Owner.OpenNotes(null);
            }
            catch (Exception ex)
            {
                err.Text = ex.Message;
                err.IsVisible = true;
                SubmitButton.IsEnabled = true;
            }
        }
    }

    private sealed partial class MessagesContext
    {
        public Button SmsButton = null!;
        public MainWindow Owner = null!;
        public FloatWin win = null!;

        internal void AddSmsButton(StackPanel actions)
        {
            SmsButton = new Button
            {
                Content = new TextBlock { Text = "Send text", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 12 },
                Background = BrushOf("#16A34A"),
                BorderBrush = BrushOf("#111827"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = new Cursor(StandardCursorType.Arrow),
            };
            SmsButton.Click += OnSmsClicked;
            // Inserting at index 0 places "Send text" ahead of any buttons already in the panel.
            actions.Children.Insert(0, SmsButton);
        }

        internal void OnSmsClicked(object? sender, RoutedEventArgs e) => Owner.OpenSmsComposer("");
    }
}
