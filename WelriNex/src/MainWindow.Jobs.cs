/*
 * Builds an appointment's checklist and media panels inside a caller-supplied StackPanel from
 * replies to `_api.Call`. Each builder first clears its host, fetches the current state with one
 * call (`appt_checklist` op "get", or `appt_media` op "list"), and then creates fresh controls.
 * Buttons that change server state send their own op. Most of them then call the same builder
 * again with the same id and host, so the panel is rebuilt from the server's reply instead of
 * being patched in place. The print payload comes from the shared `_company*` fields, and result
 * messages go to the `_status` text block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Renders the checklist for appointment `id` into `host`: a title, a template picker, action
    /// buttons, and the items grouped into sections and laid out on grids.
    /// </summary>
    private async Task JobsChecklistAsync(int id, StackPanel host)
    {
        host.Children.Clear();
        var res = await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "get", ["appointment_id"] = id });
        // When "run" is absent or not an object, `run` stays a default JsonElement whose ValueKind
        // is Undefined, so `attached` is false and the placeholder title is shown.
        var run = res.TryGetProperty("run", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
        bool attached = run.ValueKind == JsonValueKind.Object;
        string templateName = attached ? JsonFields.S(run, "template_name") : "No checklist attached";
        host.Children.Add(new TextBlock { Text = templateName, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        var pick = new ComboBox { MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Pick a checklist" };
        var ids = new List<int>();
        // `ids` and the picker items are filled in the same order, so a picker index also indexes
        // `ids`; the Attach button relies on this.
        foreach (var t in JsonFields.List(res, "templates"))
        {
            ids.Add(JsonFields.I(t, "id"));
            pick.Items.Add(JsonFields.S(t, "name") + "  (" + JsonFields.I(t, "count") + ")");
        }
        if (pick.ItemCount > 0) pick.SelectedIndex = 0;
        var itemsHost = new StackPanel { Spacing = 2 };
        var sections = new List<(string title, List<JsonElement> rows)>();
        foreach (var it in JsonFields.List(res, "items"))
        {
            string sec = JsonFields.S(it, "section");
            // Only consecutive items with equal "section" text share a group, so the order A, A,
            // B, A gives three groups and two of them are titled A.
            if (sections.Count == 0 || sections[^1].title != sec) sections.Add((sec, new List<JsonElement>()));
            // Clone gives an element that does not depend on the JsonDocument behind `res`, so the
            // rows can be held in the list after the loop.
            sections[^1].rows.Add(it.Clone());
        }

        int total = sections.Sum(g => g.rows.Count);
        // The column count comes from the total across all sections, so every section grid uses
        // the same width: 5 or more items give 3 columns, 2 to 4 give 2, and 0 or 1 give 1.
        int cols = total >= 5 ? 3 : total >= 2 ? 2 : 1;
        foreach (var (title, rows) in sections)
        {
            if (title.Length > 0)
                itemsHost.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(0, 8, 0, 2) });
            // Ceiling division with a floor of one row; 7 items over 3 columns give (7 + 2) / 3 =
            // 3 rows.
            int rowCount = Math.Max(1, (rows.Count + cols - 1) / cols);
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", cols))),
                RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", rowCount))),
            };
            for (int i = 0; i < rows.Count; i++)
            {
                int itemId = JsonFields.I(rows[i], "id");
                var box = new CheckBox { IsChecked = JsonFields.B(rows[i], "done"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 4, 0) };
                // Sends the box's state after the change (1 or 0) and does not redraw, so the
                // checkbox on screen already shows the new state.
                box.IsCheckedChanged += async (_, _) => await _api.Call("appt_checklist", new Dictionary<string, object?> {
                    ["op"] = "toggle", ["appointment_id"] = id, ["item_id"] = itemId, ["done"] = box.IsChecked == true ? 1 : 0 });
                var remove = new Button { Content = "×", Width = 22, Height = 22, Padding = new Thickness(0), Background = Brushes.Transparent,
                    Foreground = BrushOf("#DC2626"), FontWeight = FontWeight.Black, FontSize = 14, BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Top, Cursor = new Cursor(StandardCursorType.Hand),
                    [ToolTip.TipProperty] = "Remove this item" };
                // Deletes the item and then rebuilds the whole panel, which also resizes the grid
                // for the remaining items.
                remove.Click += async (_, _) => { await _api.Call("appt_checklist", new Dictionary<string, object?> {
                    ["op"] = "item_delete", ["appointment_id"] = id, ["item_id"] = itemId }); await JobsChecklistAsync(id, host); };
                var itemRow = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(0, 1, 10, 1),
                };
                itemRow.Children.Add(box);
                var itemLabel = new TextBlock { Text = JsonFields.S(rows[i], "label"), FontSize = 12,
                    Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(itemLabel, 1);
                itemRow.Children.Add(itemLabel);
                Grid.SetColumn(remove, 2);
                itemRow.Children.Add(remove);
                // Items fill the grid row by row; with 3 columns, item index 4 lands in column 1,
                // row 1.
                Grid.SetColumn(itemRow, i % cols);
                Grid.SetRow(itemRow, i / cols);
                grid.Children.Add(itemRow);
            }
            itemsHost.Children.Add(grid);
        }

        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(JobBtn("Attach", "#6D28D9", "#FFFFFF", async () => {
            // An empty selection or a template id of 0 gives t = 0, and the request then becomes
            // "detach_all" instead of "attach".
            int t = pick.SelectedIndex >= 0 && pick.SelectedIndex < ids.Count ? ids[pick.SelectedIndex] : 0;
            await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = t > 0 ? "attach" : "detach_all", ["appointment_id"] = id, ["template_id"] = t });
            await JobsChecklistAsync(id, host); }));
        actions.Children.Add(JobBtn("Clear", "#FFFFFF", "#B91C1C", async () => { await _api.Call("appt_checklist", new Dictionary<string, object?> {
            ["op"] = "detach_all", ["appointment_id"] = id }); await JobsChecklistAsync(id, host); }));
        // The name is taken from `attached` and `run` as they were when this panel was built; the
        // panel is not redrawn after saving.
        actions.Children.Add(JobBtn("Save checklist", "#6D28D9", "#FFFFFF", async () => { await _api.Call("appt_checklist", new Dictionary<string, object?> {
            ["op"] = "save_as_template", ["appointment_id"] = id, ["name"] = attached ? JsonFields.S(run, "template_name") : _companyName + " checklist" }); }));
        // The print request carries only the company block and no appointment id, and the server's
        // "message" is shown in the status line.
        actions.Children.Add(JobBtn("Print", "#1E293B", "#FFFFFF", async () => { var r = await _api.Call("appt_checklist", new Dictionary<string, object?> {
            ["op"] = "print", ["company"] = CompanyPrintInfo() }); SetStatus(JsonFields.S(r, "message")); }));

        // The picker and actions are added after the title and before the items, so the controls
        // sit between the heading and the list.
        host.Children.Add(pick);
        host.Children.Add(actions);
        host.Children.Add(itemsHost);
    }

    /// <summary>
    /// Renders the media thumbnails for appointment `id`, plus add and email actions; `email`
    /// prefills the recipient box on every rebuild.
    /// </summary>
    private async Task JobsMediaAsync(int id, StackPanel host, string email)
    {
        host.Children.Clear();
        var res = await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "list", ["appointment_id"] = id });
        var items = JsonFields.List(res, "media");
        // A missing or non-positive "max" falls back to 30, and it is only used in the "n of max"
        // caption.
        int max = JsonFields.I(res, "max"); if (max < 1) max = 30;
        host.Children.Add(new TextBlock { Text = $"{items.Count} of {max}", FontSize = 12, Foreground = BrushOf("#475569") });
        var grid = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var m in items)
        {
            int mid = JsonFields.I(m, "id");
            string mtype = JsonFields.S(m, "media_type");
            Control preview;
            var thumb = JsonFields.S(m, "thumb_base64");
            // A thumbnail that fails Base64 or bitmap decoding falls back to the same
            // "Video"/"Photo" text used when no thumbnail is sent.
            if (thumb.Length > 0)
            {
                try { var bytes = Convert.FromBase64String(thumb); var bmp = new Bitmap(new MemoryStream(bytes));
                    preview = new Image { Source = bmp, Width = 96, Height = 72, Stretch = Stretch.UniformToFill }; }
                catch { preview = new TextBlock { Text = mtype == "video" ? "Video" : "Photo", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; }
            }
            else
                preview = new TextBlock { Text = mtype == "video" ? "Video" : "Photo", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = BrushOf("#64748B") };
            var open = new Button { Width = 96, Height = 72, Padding = new Thickness(0), Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Content = preview, Cursor = new Cursor(StandardCursorType.Hand) };
            // Opens the locally stored copy for this media id and does nothing if that file is not
            // present.
            open.Click += (_, _) => { var stored = StoredFile(mid); if (File.Exists(stored)) OpenBrowser(stored); };
            var delete = new Button { Content = "×", Width = 22, Height = 22, Padding = new Thickness(0), Background = BrushOf("#FEE2E2"), Foreground = BrushOf("#B91C1C"),
                FontWeight = FontWeight.Bold, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(11),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            // Rebuilds with the original `email` argument, so text typed into the recipient box is
            // replaced by that value after a delete.
            delete.Click += async (_, _) => { await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "delete", ["appointment_id"] = id, ["media_id"] = mid }); await JobsMediaAsync(id, host, email); };
            // Both buttons share the single grid cell; the delete button, added later, is drawn
            // over the top-right corner of the preview.
            var frame = new Grid { Width = 96, Height = 72, Margin = new Thickness(0, 0, 8, 8) };
            frame.Children.Add(open); frame.Children.Add(delete);
            grid.Children.Add(frame);
        }
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(JobBtn("Add photo", "#6D28D9", "#FFFFFF", async () => {
            // Returns without opening the picker when the control is not hosted in a Window.
            var w = TopLevel.GetTopLevel(this) as Window; if (w is null) return;
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Add photo", AllowMultiple = false, FileTypeFilter = new[] { FilePickerFileTypes.ImageAll } });
            // Only a picked file with a local filesystem path is sent; cancelling or choosing a
            // file without a path does nothing.
            if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
            await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "add", ["appointment_id"] = id, ["path"] = path, ["type"] = "photo" });
            await JobsMediaAsync(id, host, email);
        }));
        var to = new TextBox { Text = email, Watermark = "Email photos to", MinWidth = 220, Background = Brushes.White, Foreground = BrushOf("#111827") };
        actions.Children.Add(to);
        // Sends whatever is in the box, or an empty string when Text is null, and leaves it to the
        // server's message to report the outcome.
        actions.Children.Add(JobBtn("Email media", "#0369A1", "#FFFFFF", async () => { var r = await _api.Call("appt_media", new Dictionary<string, object?> {
            ["op"] = "email", ["appointment_id"] = id, ["recipient"] = to.Text ?? "" }); SetStatus(JsonFields.S(r, "message")); }));
        host.Children.Add(grid);
        host.Children.Add(actions);
    }

    // The company block the server prints on the checklist.
    private Dictionary<string, object?> CompanyPrintInfo() => new()
    {
        ["name"] = _companyName, ["phone"] = _companyPhone, ["email"] = _companyEmail,
        ["address"] = _companyAddress, ["city"] = _companyCity, ["zip"] = _companyZip,
    };

    // Media kept on this computer, one file per media id, beside the other local caches.
    private static string StoredFile(int mediaId) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriNex", "media", mediaId.ToString(System.Globalization.CultureInfo.InvariantCulture));

    // The status line under the top bar.
    private void SetStatus(string text)
    {
        // `_status` may be null, and in that case the text is dropped.
        if (_status is not null) _status.Text = text;
    }
}
