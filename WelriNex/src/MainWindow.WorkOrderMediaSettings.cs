/*
 * Handler objects for the main window: a worksite photo gallery that uploads, lists, opens and
 * deletes work-order media through the "workorder_media" API call, a company settings form, and a
 * website page form. Each handler keeps a reference to the MainWindow and reaches its API client,
 * file picker, Guard wrapper and toasts through it. Upload and delete both end by reloading the
 * gallery, so the tiles show what the server returns rather than local edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using Path = System.IO.Path;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class MediaHandlers
    {
        public MainWindow Owner;

        /// <summary>
        /// Sent with every upload, list and delete request; listing is keyed on this appointment
        /// alone.
        /// </summary>
        public int apptId;

        /// <summary>
        /// Sent only with uploads.
        /// </summary>
        public int woId;

        /// <summary>
        /// Panel of photo tiles, emptied and rebuilt on each reload.
        /// </summary>
        public WrapPanel grid;

        public TextBlock status;

        internal Task InitializeAsync() => ReloadWoMedia();

        /// <summary>
        /// Async void event handler; the upload work runs inside Owner.Guard rather than being
        /// awaited directly by the caller.
        /// </summary>
        internal async void OnImportClick(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(AttachWoMedia);
        }

        internal async Task AttachWoMedia()
        {
            var files = await Owner.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Worksite photos",
                AllowMultiple = true,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Photos") { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp" } } },
            });
            // A cancelled picker returns no files, so nothing is uploaded and the status line
            // stays as it was.
            if (files.Count == 0) return;
            int i = 0;
            status.IsVisible = true;
            status.Foreground = BrushOf("#5B21B6");
            foreach (var f in files)
            {
                // The counter is incremented before the text is set, so three files show
                // "Uploading 1 of 3…" through "Uploading 3 of 3…".
                i++;
                status.Text = $"Uploading {i} of {files.Count}…";
                // Each file is read fully into memory because the API takes its contents as one
                // base64 string.
                await using var s = await f.OpenReadAsync();
                using var ms = new MemoryStream();
                await s.CopyToAsync(ms);
                var bytes = ms.ToArray();
                // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. Throwing ends the loop: files
                // before this one stay uploaded, later ones are skipped, and the reload below is
                // not reached.
                if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException(f.Name + " is over 8 MB.");
                await Owner._api.Call("workorder_media", new Dictionary<string, object?>
                {
                    ["op"] = "upload", ["appointment_id"] = apptId, ["work_order_id"] = woId,
                    ["filename"] = f.Name, ["data_base64"] = Convert.ToBase64String(bytes),
                }, CancellationToken.None);
            }
            status.Foreground = BrushOf("#047857");
            // One file gives "Saved 1 photo.", two give "Saved 2 photos.".
            status.Text = "Saved " + files.Count + (files.Count == 1 ? " photo." : " photos.");
            Owner.Toast(status.Text);
            await InitializeAsync();
        }

        internal async Task ReloadWoMedia()
        {
            // Old tiles are removed before the awaited list call, so the panel is empty while the
            // request runs.
            grid.Children.Clear();
            var result = await Owner._api.Call("workorder_media", new Dictionary<string, object?> { ["op"] = "list", ["appointment_id"] = apptId }, CancellationToken.None);
            var items = JsonFields.List(result, "media");
            if (items.Count == 0)
            {
                grid.Children.Add(new Avalonia.Controls.TextBlock { Text = "No worksite photos yet.", Foreground = BrushOf("#64748B"), Margin = new Thickness(8) });
                return;
            }
            foreach (var item in items)
            {
                var photo = new PhotoItem { Owner = this, mid = JsonFields.I(item, "id") };
                Image img = new() { Width = 120, Height = 84, Stretch = Stretch.UniformToFill };
                string src = JsonFields.S(item, "thumb_url");
                // The thumbnail is preferred for display; the full url is used only when there is
                // no thumbnail.
                if (src.Length == 0) src = JsonFields.S(item, "url");
                // Video entries get no image source; the "Video" label added below marks their
                // tile instead.
                if (JsonFields.S(item, "media_type").Equals("video", StringComparison.OrdinalIgnoreCase))
                {
                    img.Source = null;
                }
                else if (src.Length > 0)
                {
                    var bmp = await FetchPicture(WoAsset(src));
                    // A null bitmap leaves the tile blank rather than failing the reload.
                    if (bmp != null) img.Source = bmp;
                }
                // The item opened on click is the full url when present, else the thumbnail.
                string full = JsonFields.S(item, "url");
                photo.openSrc = full.Length > 0 ? full : src;
                // Each tile has its own PhotoItem, so its press and delete handlers know which
                // media id and address they act on.
                img.PointerPressed += photo.OnPhotoPressed;
                var del = new Button { Content = "×", Width = 28, Height = 28, Background = BrushOf("#B91C1C"), Foreground = Brushes.White, FontWeight = FontWeight.Black, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(14), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4) };
                del.Click += photo.OnDeleteClicked;
                var cell = new Grid { Width = 120, Height = 84, Margin = new Thickness(0, 0, 6, 6) };
                cell.Children.Add(img);
                if (JsonFields.S(item, "media_type").Equals("video", StringComparison.OrdinalIgnoreCase))
                {
                    cell.Children.Add(new Avalonia.Controls.TextBlock { Text = "Video", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.Bold });
                }
                cell.Children.Add(del);
                grid.Children.Add(new Border { BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), Child = cell });
            }
        }
    }

    /// <summary>
    /// Per-tile state: the media id, the address to open, and the gallery that owns the tile.
    /// </summary>
    private sealed class PhotoItem
    {
        public string openSrc;

        public int mid;

        public MediaHandlers Owner;

        public Func<Task> GuardedAction;

        internal void OnPhotoPressed(object a, PointerPressedEventArgs e)
        {
            // The press is marked handled before the empty check, so it does not propagate even
            // when there is nothing to open.
            e.Handled = true;
            if (openSrc.Length == 0)
            {
                return;
            }

            try
            {
                OpenBrowser(WoAsset(openSrc));
            }
            catch
            {
                // Any failure to open the address becomes a toast, so the exception does not
                // escape the event handler.
                Owner.Owner.Toast("Could not open that photo.");
            }
        }

        internal async void OnDeleteClicked(object a, RoutedEventArgs b)
        {
            // The delegate is created on the first click and cached in GuardedAction for later
            // clicks.
            await Owner.Owner.Guard(GuardedAction ??= DeleteMediaAsync);
        }

        internal async Task DeleteMediaAsync()
        {
            await Owner.Owner._api.Call("workorder_media", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = mid, ["appointment_id"] = Owner.apptId }, CancellationToken.None);
            // Reloading after the delete removes the tile by rebuilding the whole gallery.
            await Owner.InitializeAsync();
        }
    }

    private sealed class CompanySettingsScope
    {
        /// <summary>
        /// Source of the initial text for each box, looked up by setting key.
        /// </summary>
        public JsonElement SettingsJson;

        /// <summary>
        /// Key-to-box map filled by CreateBox; every entry is sent on save. Registering a key again
        /// replaces the earlier box.
        /// </summary>
        public Dictionary<string, TextBox> map;

        public StackPanel stack;

        public CheckBox notify;

        public MainWindow Owner;

        internal string GetSetting(string k)
        {
            return JsonFields.S(SettingsJson, k);
        }

        internal TextBox CreateBox(string key, string label, bool area = false)
        {
            TextBox textBox = SetBox(GetSetting(key), area);
            map[key] = textBox;
            return textBox;
        }

        internal void AddLabeledBox(string key, string label, bool area = false)
        {
            stack.Children.Add(SetLabeled(label, CreateBox(key, label, area)));
        }

        internal async Task SaveCompanyAsync()
        {
            var body = new Dictionary<string, object?>();
            foreach (var kv in map) body[kv.Key] = kv.Value.Text ?? "";
            // An unchecked or indeterminate box is sent as false.
            body["owner_notify_on"] = notify.IsChecked ?? false;
            // The cached company name is updated, trimmed, before the save; without a
            // "company_name" box the previous name is kept.
            Owner._companyName = map.TryGetValue("company_name", out var nm) ? (nm.Text ?? "").Trim() : Owner._companyName;
            await Owner.SettingsAct("company", "save", body, "", reopen: true);
        }
    }

    private sealed partial class FormSaveHelper
    {
        public Dictionary<string, TextBox> boxes;

        public Dictionary<string, CheckBox> checks;

        public MainWindow Owner;

        public string page;

        public string slug;

        internal async Task SaveAsync()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            foreach (KeyValuePair<string, TextBox> box in boxes)
            {
                dictionary[box.Key] = box.Value.Text ?? "";
            }

            foreach (KeyValuePair<string, CheckBox> check in checks)
            {
                // Each checkbox is stored under its own key as a bool.
                dictionary[check.Key] = (bool)check.Value.IsChecked;
            }

            // The case-insensitive lookup sets "live" to 1 or 0, and to 0 when no such box exists.
            // The dictionary's keys are case-sensitive, so a checked box keyed "Live" sends both
            // "Live" = true and "live" = 1.
            dictionary["live"] = checks.FirstOrDefault(x => x.Key.Equals("live", StringComparison.OrdinalIgnoreCase)).Value?.IsChecked == true ? 1 : 0;
            // A null slug is sent as an empty string.
            await Owner.SettingsAct("website_page", "save", dictionary, slug ?? "");
        }
    }
}
