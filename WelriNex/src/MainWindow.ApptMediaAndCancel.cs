/*
 * Handles the media, cancellation and small input helpers of the main window, with each nested
 * class holding the state that a group of event handlers share. Every media action (upload, email,
 * fetch a file, delete) is an "appt_media" API call chosen by its "op" field. After an upload or a
 * delete, the panel's host is repainted through PaintApptMedia with the same MediaPanelContext.
 * NumPairState keeps a slider and a text box in step, and ChoiceDialog resolves its task with the
 * picked id, or with null once the window closes. CancelDialog sends the checked ids to
 * "appt_future" and then redraws the current screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class MediaPanelContext
        {
            /// <summary>
            /// Window supplies the API, storage provider and toasts, id is the appointment, host is
            /// the container that gets repainted, and to is the box whose text is used as the email
            /// recipient.
            /// </summary>
            public MainWindow Window;
            public int id;
            public StackPanel host;
            public string email;
            public TextBox to;

            /// <summary>
            /// Reads the one picked file fully into memory and uploads it as base64. Failures are
            /// thrown to the caller, not caught here.
            /// </summary>
            internal async Task AddMediaAsync()
            {
                var files = await Window.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Add a worksite photo or video",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Photo or video")
                        { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.gif", "*.mp4", "*.mov", "*.webm" } } }
                });
                // If the picker is dismissed with no file, the method returns with no upload and
                // no repaint.
                if (files.Count == 0) return;
                await using (var s = await files[0].OpenReadAsync())
                using (var ms = new MemoryStream())
                {
                    await s.CopyToAsync(ms);
                    byte[] bytes = ms.ToArray();
                    // The limit is 12 * 1024 * 1024 = 12,582,912 bytes. The check runs after the
                    // copy but before any call, so an oversized file sends nothing and leaves the
                    // panel as it was.
                    if (bytes.Length > 12 * 1024 * 1024) throw new InvalidOperationException("That file is over 12 MB.");
                    string name = files[0].Name;
                    // The kind comes from the extension alone and case is ignored, so "clip.MOV"
                    // is a video. Every other allowed type, including .gif, is sent as a photo.
                    bool video = name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".mov", StringComparison.OrdinalIgnoreCase)
                        || name.EndsWith(".webm", StringComparison.OrdinalIgnoreCase);
                    // Base64 adds about a third, so a 12 MB file goes out as roughly 16 MB of
                    // text.
                    await Window._api.Call("appt_media", new Dictionary<string, object>
                    {
                        ["op"] = "upload",
                        ["appointment_id"] = id,
                        ["kind"] = video ? "video" : "photo",
                        ["filename"] = name,
                        ["data_base64"] = Convert.ToBase64String(bytes)
                    });
                    Window.Toast("Added.");
                    // Repaints the list so the new item shows, passing this context on so the rows
                    // act on the same appointment.
                    await Window.PaintApptMedia(host, id, email, this);
                }
            }

            internal async Task EmailMediaAsync()
            {
                // A box with no text sends an empty string. The toast reports the count and
                // address from the reply, not the typed text.
                var r = await Window._api.Call("appt_media", new Dictionary<string, object>
                {
                    ["op"] = "email",
                    ["appointment_id"] = id,
                    ["to"] = to.Text ?? ""
                });
                Window.Toast("Emailed " + JsonFields.I(r, "count").ToString() + " file(s) to " + JsonFields.S(r, "to") + ".");
            }
        }

        // The appointment's photos and videos in a card, with a button to add one.
        private void OpenApptMedia(JsonElement snap, string date)
        {
            // An id below 1, such as 0, is treated as not saved yet, so no card opens.
            int id = JsonFields.I(snap, "id");
            if (id < 1) { Toast("Save the appointment first."); return; }
            var panel = new MediaPanelContext { Window = this, id = id, email = JsonFields.S(snap, "email"), host = new StackPanel { Spacing = 8 } };
            // The button calls the context's own method, so uploads use this panel's id and host.
            var add = DeskBtn("Add photo or video", "#6D28D9", panel.AddMediaAsync);
            ShowCard("Photos and videos" + (JsonFields.S(snap, "name").Length > 0 ? " · " + JsonFields.S(snap, "name") : ""),
                new StackPanel { Spacing = 10, Children = { add, panel.host } }, 560);
            // The task is discarded, so the card is shown before its items load.
            _ = Guard(() => PaintApptMedia(panel.host, id, panel.email, panel));
        }

        /// <summary>
        /// Handlers for one media row: mid is the media item's id, and Owner is the panel the row
        /// belongs to.
        /// </summary>
        private sealed class ApptMediaActions
        {
            public int mid;
            public MediaPanelContext Owner;

            internal async void OnPhotoOpened(object? sender, RoutedEventArgs e)
            {
                // Event handlers return void, so failures are caught here and shown as a toast.
                try
                {
                    var r = await Owner.Window._api.Call("appt_media", new Dictionary<string, object>
                    {
                        ["op"] = "file",
                        ["id"] = mid
                    });
                    // Hands name, mime, base64 data and media type from the reply straight to the
                    // viewer.
                    Owner.Window.ShowApptPhoto(JsonFields.S(r, "name"), JsonFields.S(r, "mime"),
                        JsonFields.S(r, "data_base64"), JsonFields.S(r, "media_type"));
                }
                catch (Exception ex)
                {
                    Owner.Window.Toast(ex.Message);
                }
            }

            internal async void OnDeleteClicked(object? sender, RoutedEventArgs e)
            {
                try
                {
                    // Sends both the media id and the appointment id, then rebuilds the whole list
                    // from the server.
                    await Owner.Window._api.Call("appt_media", new Dictionary<string, object>
                    {
                        ["op"] = "delete",
                        ["id"] = mid,
                        ["appointment_id"] = Owner.id
                    });
                    await Owner.Window.PaintApptMedia(Owner.host, Owner.id, Owner.email, Owner);
                }
                catch (Exception ex)
                {
                    Owner.Window.Toast(ex.Message);
                }
            }
        }

        /// <summary>
        /// locked stops an update in one direction from echoing back. drag is true only between a
        /// pointer press and its release, so slider changes from other sources leave the text
        /// alone.
        /// </summary>
        private sealed class NumPairState
        {
            public bool locked;
            public Slider slider;
            public double step;
            public double min;
            public double max;
            public TextBox box;
            public bool drag;

            internal void RefreshBoxText()
            {
                if (locked) return;
                locked = true;
                // Snaps to the nearest step, then clamps. With step 0.5 and value 2.74, 2.74 / 0.5
                // = 5.48 rounds to 5, which gives 2.5.
                double v = Math.Round(slider.Value / step) * step;
                if (v < min) v = min;
                if (v > max) v = max;
                // When min allows it, zero or below shows as an empty box. A step of 1 or more
                // shows a whole number; smaller steps show at most one decimal, so 3.0 shows as
                // "3".
                if (v <= 0d && min <= 0d)
                    box.Text = "";
                else
                    box.Text = step >= 1d
                        ? ((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                        : v.ToString("0.#", CultureInfo.InvariantCulture);
                locked = false;
            }

            internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
            {
                drag = true;
            }

            internal void OnSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
            {
                // Only Value changes made during a drag update the box.
                if (!drag || e.Property != RangeBase.ValueProperty) return;
                RefreshBoxText();
            }

            internal void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
            {
                if (!drag) return;
                // Refreshes once more on release so the final value shows, then ends the drag.
                RefreshBoxText();
                drag = false;
            }

            internal void OnBoxKeyDown(object? sender, KeyEventArgs e)
            {
                // The typed character reaches the box after key down, so the text is read once it
                // has landed.
                Dispatcher.UIThread.Post(() =>
                {
                    // Blank text, as judged by HouseBlank, or text that does not parse leaves the
                    // slider where it is.
                    if (locked) return;
                    string text = (box.Text ?? "").Trim();
                    if (MainWindow.HouseBlank(text)) return;
                    // With the invariant culture and NumberStyles.Any, "2,5" parses as 25, because
                    // the comma is read as a thousands separator.
                    if (double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                    {
                        locked = true;
                        // Typed values are clamped only on the slider; with max 10, typing 25
                        // moves the slider to 10 but the box keeps "25". locked stops a drag
                        // refresh from rewriting the box during this set.
                        slider.Value = Math.Clamp(d, min, max);
                        locked = false;
                    }
                });
            }
        }

        private sealed class PhotoViews
        {
            public Avalonia.Controls.Image street;
            public Avalonia.Controls.Image map;
            public TextBlock note;
        }

        // Street and map pictures of an address into two images; the note tells when there are
        // none or the load failed.
        private async void LoadThumbs(string address, Avalonia.Controls.Image street, Avalonia.Controls.Image map, TextBlock note)
        {
            var views = new PhotoViews { street = street, map = map, note = note };
            try
            {
                // LoadPlaceThumb's pair is street first, then map, and a failed load lands in the
                // catch.
                var updater = new PicsUpdater { Views = views, pics = await LoadPlaceThumb(address) };
                updater.ApplyPics();
            }
            catch (Exception ex)
            {
                new ErrorNoteUpdater { ex = ex, Views = views }.ShowError();
            }
        }

        private sealed class PicsUpdater
        {
            public (Bitmap, Bitmap) pics;
            public PhotoViews Views;

            internal void ApplyPics()
            {
                // A missing picture leaves that image's earlier source in place.
                if (pics.Item1 != null) Views.street.Source = pics.Item1;
                if (pics.Item2 != null) Views.map.Source = pics.Item2;
                if (Views.note != null)
                {
                    // The note shows only when both pictures are missing; a single picture hides
                    // it.
                    Views.note.IsVisible = pics.Item1 == null && pics.Item2 == null;
                    Views.note.Text = pics.Item1 == null && pics.Item2 == null
                        ? "No street or map image for this address." : "";
                }
            }
        }

        private sealed class ErrorNoteUpdater
        {
            public Exception ex;
            public PhotoViews Views;

            internal void ShowError()
            {
                // With no note control, the error is dropped.
                if (Views.note == null) return;
                Views.note.Text = ex.Message;
                Views.note.IsVisible = true;
            }
        }

        private sealed partial class ChoiceDialog
        {
            public Window win;
            public TaskCompletionSource<string?> picked = new();

            internal void OnWindowClosing(object? sender, WindowClosingEventArgs e)
            {
                // Any close completes the task with null. After Confirm the result is already set,
                // so this does nothing.
                picked.TrySetResult(null);
            }
        }

        private sealed class ChoiceState
        {
            public string id;
            public ChoiceDialog Picker;

            internal void Confirm()
            {
                // The result is set before the close, so the closing handler cannot replace it
                // with null.
                Picker.picked.TrySetResult(id);
                Picker.win.Close();
            }
        }

        private sealed class CancelDialog
        {
            public Window win;
            public List<(string, CheckBox)> boxes;
            public TextBlock note;
            public Button go;
            public MainWindow Owner;

            internal void OnCloseClicked(object? sender, RoutedEventArgs e)
            {
                win.Close();
            }

            internal async void OnCancelClicked(object? sender, RoutedEventArgs e)
            {
                // Only checked rows with a non-empty id are sent; an indeterminate (null)
                // IsChecked counts as unchecked.
                var ids = boxes
                    .Where(b => b.Item2.IsChecked.GetValueOrDefault() && b.Item1.Length > 0)
                    .Select(b => b.Item1)
                    .ToList();
                if (ids.Count == 0)
                {
                    note.Text = "Nothing selected.";
                    note.IsVisible = true;
                    return;
                }
                // Disabled while the call runs so it cannot be sent twice. It is turned back on
                // only after a failure, since success closes the window.
                go.IsEnabled = false;
                try
                {
                    var r = await Owner._api.Call("appt_future", new Dictionary<string, object>
                    {
                        ["op"] = "cancel",
                        ["ids"] = ids
                    });
                    Owner.Toast("Cancelled " + JsonFields.I(r, "cancelled").ToString() + ".");
                    win.Close();
                    // Redraws the screen the user came from: the dashboard at its stored date, or
                    // else the week with argument 0.
                    if (Owner._screen == "dashboard")
                        await Owner.ShowDashboard(Owner._dashDate);
                    else
                        await Owner.RenderWeek(0);
                }
                catch (Exception ex)
                {
                    note.Text = ex.Message;
                    note.IsVisible = true;
                    go.IsEnabled = true;
                }
            }
        }

        private sealed partial class RecurEditor
        {
            /// <summary>
            /// One entry per id: the id, the value before the first edit, and the latest value.
            /// </summary>
            public List<(string, string, string)> changed;
            public MainWindow Owner;
            public int apptId;
            public Action<string> onThisDate;
            public Grid picker;
            public List<(string, string)> team;
            public TextBlock sub;
            public string who;
            public bool recurSaved;
            public StackPanel rows;
            public List<MainWindow.RecurLine> lines;
            public Dictionary<TextBox, string> boxIds;
            public bool killedOpen;
            public Button save;
            public TaskCompletionSource<bool> sheetDone;

            internal void RecordChange(string vid, string from, string to)
            {
                // A→B records (v, A, B). A later B→C keeps the first value and gives (v, A, C),
                // and C→A removes the entry because nothing has changed overall.
                int i = changed.FindIndex(c => c.Item1 == vid);
                if (i >= 0)
                {
                    string original = changed[i].Item2;
                    if (original == to)
                    {
                        changed.RemoveAt(i);
                        return;
                    }
                    changed[i] = (vid, original, to);
                    return;
                }
                // A first edit whose from equals to records nothing.
                if (from != to)
                    changed.Add((vid, from, to));
            }

            internal void ClearPicker()
            {
                // Empties and hides the picker and stops it taking pointer input.
                picker.Children.Clear();
                picker.IsVisible = false;
                picker.IsHitTestVisible = false;
            }
        }
    }
}
