using System.Runtime.InteropServices;
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Utilities;
namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private async Task PaintApptChecklist(StackPanel host, int id)
        {
            var j = await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "list", ["appointment_id"] = id });
            var state = JsonFields.S(j, "state");
            var attached = state == "attached";
            // Absent or non-array "items" leave a default JsonElement here.
            var items = j.TryGetProperty("items", out var itp) && itp.ValueKind == JsonValueKind.Array ? itp : default;
            var templates = j.TryGetProperty("templates", out var tp) ? tp : default;
            var custom = j.TryGetProperty("has_custom_for_customer", out var cp) && cp.ValueKind == JsonValueKind.True;
            // Clearing happens only after the list call returns, so the old section stays visible
            // while waiting. If the call throws, the host is left untouched.
            host.Children.Clear();
            host.Children.Add(Section("Checklist"));
            var card = Card(new Thickness(14), new Thickness(0, 0, 0, 10));
            var stack = (StackPanel)card.Child!;

            var bar = new Panel();
            var left = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
            var clear = TextButton("Clear", false);
            clear.Click += async (_, _) =>
            {
                try { await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "detach", ["appointment_id"] = id }); Toast("Checklist cleared."); await PaintApptChecklist(host, id); }
                catch (Exception ex) { Toast(ex.Message); }
            };
            left.Children.Add(clear);
            if (attached)
            {
                var save = TextButton("Save for this customer", false);
                save.Click += async (_, _) =>
                {
                    try
                    {
                        if (!attached) { throw new InvalidOperationException("Attach a checklist first."); }
                        var scope = await AskChoice("Save checklist",
                            "This list is stored on the customer, one memory for each checklist. Next time you attach this same list, these items come back, even if you used a different checklist in between. Other visits stay as they are unless you also update future appointments.",
                            ("this", "Remember for this customer", "#6D28D9"), ("future", "Also update future visits", "#0F766E"));
                        // Any result other than the two option keys leaves the checklist unchanged
                        // and sends nothing.
                        if (scope != "this" && scope != "future") return;
                        var r = await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "save_custom", ["appointment_id"] = id, ["scope"] = scope });
                        int applied = JsonFields.I(r, "applied_future");
                        // "visit" is used only when applied is exactly 1. Both 0 and 2 read
                        // "visits".
                        Toast(scope == "future"
                            ? "Saved on this customer. Updated " + applied + " other future visit" + (applied == 1 ? "" : "s") + "."
                            : "Saved on this customer for this checklist. Other visits were not changed.");
                        await PaintApptChecklist(host, id);
                    }
                    catch (Exception ex) { Toast(ex.Message); }
                };
                left.Children.Add(save);
            }
            else
            {
                var attach = TextButton("Attach", false);
                var pick = Combo(templates.ValueKind == JsonValueKind.Array ? templates.EnumerateArray()
                        .Select(t => JsonFields.S(t, "title") + (JsonFields.I(t, "item_count") > 0 ? "  (" + JsonFields.I(t, "item_count") + ")" : "")).ToArray() : new[] { "No checklist templates yet" }.ToArray(), 0);
                // The combo is wider when the custom-notes line is shown beside it.
                pick.MinWidth = custom ? 250 : 150;
                // These ids line up with the combo entries by index because both come from the
                // same templates array in the same order. With no templates, the combo shows one
                // placeholder entry but this list is empty.
                var ids = templates.ValueKind == JsonValueKind.Array ? templates.EnumerateArray().Select(t => JsonFields.I(t, "id")).ToList() : new List<int>();
                attach.Click += async (_, _) =>
                {
                    try
                    {
                        // This bound check also rejects the placeholder entry, since ids.Count is
                        // 0 when there are no templates.
                        if (pick.SelectedIndex < 0 || pick.SelectedIndex >= ids.Count) { throw new InvalidOperationException("Pick a checklist."); }
                        var scope = await AskChoice("Attach checklist",
                            "Attach this list to this appointment only, or also to all future appointments for this customer? New jobs for them will get the same list.",
                            ("this", "This appointment only", "#6D28D9"), ("future", "This + all future", "#0F766E"));
                        if (scope != "this" && scope != "future") return;
                        await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "attach", ["appointment_id"] = id, ["template_id"] = ids[pick.SelectedIndex], ["scope"] = scope });
                        Toast(scope == "future" ? "Checklist attached to this visit and future visits." : "Checklist attached.");
                        await PaintApptChecklist(host, id);
                    }
                    catch (Exception ex) { Toast(ex.Message); }
                };
                left.Children.Add(pick);
                left.Children.Add(attach);
                if (custom)
                {
                    left.Children.Add(new TextBlock
                    {
                        Text = JsonFields.I(j, "custom_count") + " walkthrough notes on this customer (" + JsonFields.S(j, "custom_title") + ")",
                        FontSize = 12,
                        Foreground = V(MutedGrey)
                    });
                }
            }
            bar.Children.Add(left);
            stack.Children.Add(bar);

            if (attached)
            {
                int idx = 0;
                foreach (var it in items.EnumerateArray())
                {
                    bool done = JsonFields.Flag(it, "is_checked");
                    int itemId = JsonFields.I(it, "id");
                    // The category suffix is appended only when the category is non-empty.
                    var box = new CheckBox { Content = JsonFields.S(it, "text") + (JsonFields.S(it, "category").Length > 0 ? "  · " + JsonFields.S(it, "category") : ""), IsChecked = done, FontSize = 12.5 };
                    box.Click += async (_, _) =>
                    {
                        // The checkbox already shows the new state, so nothing is repainted. The
                        // check icon keeps the colour it was painted with until the next repaint.
                        try { await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "toggle", ["appointment_id"] = id, ["item_id"] = itemId, ["checked"] = box.IsChecked == true }); }
                        catch (Exception ex) { Toast(ex.Message); }
                    };
                    var del = new Button { Content = "✕", Background = Brush.Parse("#FEE2E2"), Foreground = V(Red), BorderBrush = Brush.Parse("#FEE2E2"), Width = 24, Height = 22, Padding = new Thickness(0), FontSize = 10, CornerRadius = new CornerRadius(11), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                    ToolTip.SetTip(del, "Delete this item. This customer will not get it next time.");
                    del.Click += async (_, _) =>
                    {
                        // Unlike toggle, removal repaints so the deleted row disappears.
                        try { await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "remove_item", ["appointment_id"] = id, ["id"] = itemId }); Toast("Removed. This customer's copy of this checklist skips that item next time."); await PaintApptChecklist(host, id); }
                        catch (Exception ex) { Toast(ex.Message); }
                    };
                    var row = Row(new TextBlock { Text = Icons.Icon("check"), FontFamily = Icons.Font, Foreground = V(done ? Green : BorderGrey), FontSize = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, box, new Thickness(0, 2, 0, 2), del);
                    stack.Children.Add(row);
                    // The check runs after the row is added and idx increments afterwards, so rows
                    // for idx 0 through 40 (41 items) are shown before the note is added and the
                    // loop stops.
                    if (idx++ >= 40) { stack.Children.Add(new TextBlock { Text = "…and more items in this checklist.", Foreground = V(MutedGrey), FontSize = 11 }); break; }
                }

                // actions
                var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
                var pdf = TextButton("Export checklist as PDF", true);
                pdf.Click += async (_, _) =>
                {
                    try
                    {
                        var p = await _api.Call("appt_checklist", new Dictionary<string, object?> { ["op"] = "pdf", ["appointment_id"] = id });
                        // An empty filename from the server falls back to "checklist.pdf".
                        await OpenServerPdf(JsonFields.S(p, "pdf_base64"), JsonFields.S(p, "filename") is { Length: > 0 } f ? f : "checklist.pdf");
                    }
                    catch (Exception ex) { Toast(ex.Message); }
                };
                actions.Children.Add(pdf);
                stack.Children.Add(actions);
            }
            host.Children.Add(card);
        }

        private async Task PaintApptMedia(StackPanel host, int id, string email, MediaPanelContext? panel = null)
        {
            var j = await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "list", ["appointment_id"] = id });
            // GetProperty throws if "items" is missing, before the host is cleared. A present but
            // non-array value is counted as 0.
            var items = j.GetProperty("items");
            host.Children.Clear();
            int count = items.ValueKind == JsonValueKind.Array ? items.GetArrayLength() : 0;
            host.Children.Add(Section("Photos · " + count));
            var card = Card(new Thickness(14), new Thickness(0, 0, 0, 10));
            var stack = (StackPanel)card.Child!;
            if (count > 0)
            {
                var wrap = new WrapPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                foreach (var it in items.EnumerateArray())
                {
                    var mediaId = JsonFields.I(it, "id");
                    var thumb = new Border { Width = 96, Height = 96, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 6, 6), ClipToBounds = true, BorderThickness = new Thickness(1), BorderBrush = V(BorderGrey) };
                    ToolTip.SetTip(thumb, JsonFields.S(it, "filename") + "  ·  click to enlarge");
                    // Each iteration has its own "it", so every thumbnail opens its own photo and
                    // filename.
                    thumb.PointerPressed += (_, _) => ShowPhoto(mediaId, JsonFields.S(it, "filename"));
                    // Thumbnails load in the background, and the section is built without waiting
                    // for them.
                    _ = LoadThumb(thumb, JsonFields.S(it, "thumb_url"));
                    // The tile menu's panel (MainWindow.ApptMediaAndCancel.cs) also deletes a file, through its ApptMediaActions.
                    var del = new Button { Content = "×", Width = 22, Height = 22, Padding = new Thickness(0), IsVisible = panel != null,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
                    if (panel != null) del.Click += new ApptMediaActions { mid = mediaId, Owner = panel }.OnDeleteClicked;
                    wrap.Children.Add(new Grid { Children = { thumb, del } });
                }
                stack.Children.Add(wrap);
            }
            var emailBox = new TextBox { Text = email, Watermark = "email these photos to…", Width = 220, Height = 32, Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            ToolTip.SetTip(emailBox, "Email address the photos get sent to");
            var sendp = TextButton("Send photos by email", true);
            ToolTip.SetTip(sendp, "Email every photo on this appointment to the address shown (edit it as needed)");
            sendp.Click += async (_, _) =>
            {
                var e = (emailBox.Text ?? "").Trim();
                // This is only a minimal shape check: at least 3 characters and an '@' after the
                // first character. For example, "a@b" passes and "@ab" fails.
                if (e.Length < 3 || e.IndexOf('@') < 1) { Toast("Enter a valid email address first"); emailBox.Focus(); return; }
                // The button stays disabled during the call so a second click cannot send the
                // photos twice.
                sendp.IsEnabled = false;
                try { await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "email", ["appointment_id"] = id, ["email"] = e, ["kind"] = "photos" }); Toast("Photos emailed to " + e); }
                catch (Exception ex) { Toast(ex.Message); }
                // Failures are caught above, so the button is re-enabled after both success and
                // error.
                sendp.IsEnabled = true;
            };
            var row = Row(new TextBlock { Text = "Send to:", Foreground = V(MutedGrey), FontSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, emailBox, new Thickness(0), sendp);
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            stack.Children.Add(row);
            host.Children.Add(card);
        }

        // The section kit these two panels are drawn with: a padded card holding a stack, a
        // text button (filled when primary), the check glyph, and the photo thumbnails.
        private static Border Card(Thickness padding, Thickness margin) => new()
        {
            Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = padding, Margin = margin,
            Child = new StackPanel { Spacing = 6 },
        };

        private static Button TextButton(string text, bool primary) => new()
        {
            Content = text, FontSize = 12, FontWeight = FontWeight.SemiBold, Padding = new Thickness(10, 5),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Background = primary ? BrushOf("#6D28D9") : Brushes.White,
            Foreground = primary ? Brushes.White : BrushOf("#4C1D95"),
            BorderBrush = BrushOf(primary ? "#6D28D9" : "#C4B5FD"),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        // One line: a lead glyph or label, the main control filling the middle, a trailing button.
        private static Grid Row(Control lead, Control main, Thickness margin, Control tail)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = margin };
            main.Margin = new Thickness(8, 0);
            Grid.SetColumn(main, 1);
            Grid.SetColumn(tail, 2);
            row.Children.Add(lead);
            row.Children.Add(main);
            row.Children.Add(tail);
            return row;
        }

        // A plain pick list opened on the given entry.
        private static ComboBox Combo(string[] items, int selected) => new()
        {
            ItemsSource = items, SelectedIndex = selected, MinHeight = 30, FontSize = 12,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        // The panels' palette, as hex for V (Green is the desk's save green, MainWindow.SettingsAndPayrollDesks.cs): muted text,
        // the delete red and the grey of an unticked check / a thumbnail's frame.
        private const string MutedGrey = "#64748B", Red = "#DC2626", BorderGrey = "#CBD5E1";

        private static IBrush V(string hex) => BrushOf(hex);

        private static class Icons
        {
            internal static FontFamily Font => IconFont;

            internal static string Icon(string name) => name switch
            {
                "check" => Ico(0xE73E),
                _ => "",
            };
        }

        // Opens one photo full size, as the appointment dialog's media panel does (MainWindow.ApptMediaAndCancel.cs).
        private async void ShowPhoto(int mediaId, string fileName)
        {
            try
            {
                var r = await _api.Call("appt_media", new Dictionary<string, object?> { ["op"] = "file", ["id"] = mediaId });
                ShowApptPhoto(JsonFields.S(r, "name").Length > 0 ? JsonFields.S(r, "name") : fileName, JsonFields.S(r, "mime"),
                    JsonFields.S(r, "data_base64"), JsonFields.S(r, "media_type"));
            }
            catch (Exception ex) { Toast(ex.Message); }
        }

        // A thumbnail that cannot be fetched leaves the frame empty.
        private static async Task LoadThumb(Border thumb, string url)
        {
            if (url.Length == 0) return;
            var bmp = await FetchPicture(WoAsset(url));
            if (bmp != null) thumb.Child = new Image { Source = bmp, Stretch = Stretch.UniformToFill };
        }
    }
}
