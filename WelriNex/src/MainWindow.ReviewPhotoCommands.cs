/*
 * Handlers behind the review and work-order photo controls: the click and press handlers run their
 * work through Owner.Guard, and that work calls Owner._api.Call with an op name and a dictionary,
 * then repaints or reloads the window. ReviewActions moves a customer back to ready after a
 * confirm dialog. PhotoSlot picks, size-checks, base64-encodes and uploads one side's photo of a
 * work order, or deletes it. ReviewCommands drives the review email queue, whose position is
 * Queue.I into Queue.Ids. Several delegates are cached in fields with ??= so the same Func is
 * reused on later clicks.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ReviewActions
    {
        /// <summary>
        /// Sends op "unsend" for rid and cid. If that call throws, the message and reload below
        /// never run.
        /// </summary>
        internal async Task ActivateAsync()
        {
            await Owner._api.Call("review", new Dictionary<string, object>
            {
                ["op"] = "unsend",
                ["id"] = rid,
                ["client_id"] = cid
            });
            // The status line may not exist, so it is only updated when present. The list is
            // reloaded either way so the customer shows under ready again.
            if (Owner._revMsg != null)
            {
                Owner._revMsg.Text = "Moved back to ready.";
                Owner._revMsg.Foreground = BrushOf("#64748B");
            }
            await Owner.ReloadReviews();
        }

        internal async void ConfirmMoveBack(object sender, RoutedEventArgs e)
        {
            var choice = await Owner.AskChoice(
                "Move back?",
                "Move this customer back to Ready to request? You can send them another review email.",
                new (string, string, string)[]
                {
                    ("yes", "Move back", "#6D28D9"),
                    ("no", "Cancel", "#64748B")
                });
            // Any return other than "yes", such as Cancel, leaves the customer untouched.
            if (choice != "yes") return;
            // The delegate is built on the first confirm and reused afterwards.
            await Owner.Guard(GuardedAction ??= new Func<Task>(ActivateAsync));
        }
    }

    /// <summary>
    /// One photo position of a work order, keyed by Id and side, with the Image control it paints
    /// into.
    /// </summary>
    private sealed class PhotoSlot
    {
        public string url;
        public Image img;
        public MainWindow Owner;
        public string caption;
        public int Id;
        public string side;
        public Func<Task> DeleteCallback;

        internal async Task LoadPhotoAsync()
        {
            var bitmap = await FetchPicture(WoAsset(url));
            // A null fetch keeps whatever image was already shown.
            if (bitmap != null)
                img.Source = bitmap;
        }

        internal async Task PickAndUploadPhoto()
        {
            var files = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = caption,
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("Photos")
                    {
                        Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp" }
                    }
                }
            });
            // A cancelled picker yields an empty list, so nothing is read or sent.
            if (files.Count == 0) return;

            await using var stream = await files[0].OpenReadAsync();
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes, checked only after the whole file is
            // in memory.
            if (bytes.Length > 8 * 1024 * 1024)
                throw new InvalidOperationException("Photo must be 8 MB or smaller.");

            // Base64 grows the payload by about a third, so an 8 MB photo becomes roughly 11.2 MB
            // of text.
            var result = await Owner._api.Call("workorder_photo", new Dictionary<string, object>
            {
                ["id"] = Id,
                ["side"] = side,
                ["filename"] = files[0].Name,
                ["data_base64"] = Convert.ToBase64String(bytes)
            });
            // The work order is repainted from the server's reply, not from local state.
            Owner.PaintWorkOrder(result);
        }

        internal async void AddPhotoClick(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(new Func<Task>(PickAndUploadPhoto));
        }

        internal async void PhotoPressed(object sender, PointerPressedEventArgs e)
        {
            // Marks the press handled so it does not bubble on to parent controls.
            e.Handled = true;
            await Owner.Guard(new Func<Task>(PickAndUploadPhoto));
        }

        internal async void RemovePhotoClick(object sender, RoutedEventArgs ev)
        {
            ev.Handled = true;
            await Owner.Guard(DeleteCallback ??= new Func<Task>(DeletePhotoAsync));
        }

        internal async Task DeletePhotoAsync()
        {
            var result = await Owner._api.Call("workorder_photo_delete", new Dictionary<string, object>
            {
                ["id"] = Id,
                ["side"] = side
            });
            Owner.PaintWorkOrder(result);
        }
    }

    private sealed partial class ReviewCommands
    {
        public MainWindow Owner;
        public ComboBox TemplateCombo;
        public RevQueue Queue;
        public TextBox ToBox;
        public TextBox subject;
        public TextBox body;
        public TextBlock errLine;
        public Border done;
        public TextBlock doneTitle;
        public TextBlock doneN;
        public Func<Task> SendCallback;
        public Func<Task> SaveCallback;
        public Func<Task> CancelCallback;
        public Func<Task> DeleteCallback;

        internal void SendReviewClick()
        {
            // The Guard task is not awaited, so this returns before the send finishes.
            Owner.Guard(new Func<Task>(SendCurrentReviewTask));
        }

        internal Task SendCurrentReviewTask()
        {
            return Owner.SendCurrentReview(Queue, ToBox, subject, body, errLine, done, doneTitle, doneN);
        }

        // Keeps the queue where it is, for Send selected to resume later.
        internal async Task SaveReviewAsync()
        {
            Owner.RevQueueSave(Queue);
            Owner.ClosePop();
            if (Owner._revMsg != null) { Owner._revMsg.Text = (Queue.Ids.Count - Queue.I) + " review emails paused — click Send selected to resume."; Owner._revMsg.Foreground = BrushOf("#64748B"); }
            await Owner.ReloadReviews();
        }

        // Ends the queue; nobody else in it is asked.
        internal async Task CancelReviewAsync()
        {
            Owner.RevQueueClear();
            // Clears both the stored queue and the in-memory one.
            Owner._revQ = null;
            Owner.ClosePop();
            await Owner.ReloadReviews();
        }

        // Hides the current customer from review asks and goes on to the next one.
        internal async Task DeleteReviewAsync()
        {
            // Requires Queue.I to be inside Queue.Ids. Indexing past the end throws before
            // anything is hidden.
            await Owner._api.Call("review", new Dictionary<string, object?> { ["op"] = "hide", ["client_id"] = Queue.Ids[Queue.I] });
            // Saving after the increment means a resumed queue starts after the hidden customer.
            Queue.I++;
            Owner.RevQueueSave(Queue);
            await Owner.OpenCurrentReview();
        }

        internal void SaveClick()
        {
            // Each of these click handlers builds its delegate once and passes it to Guard without
            // awaiting.
            Owner.Guard(SaveCallback ??= new Func<Task>(SaveReviewAsync));
        }

        internal void CancelClick()
        {
            Owner.Guard(CancelCallback ??= new Func<Task>(CancelReviewAsync));
        }

        internal void DeleteClick()
        {
            Owner.Guard(DeleteCallback ??= new Func<Task>(DeleteReviewAsync));
        }
    }
}
