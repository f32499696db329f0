/*
 * Shows the preview of a chosen document, the client tasks menu, and the row of client filter
 * chips. A preview stamps itself with an increasing counter, and its UI updates run only if no
 * newer preview has started, so a slow fetch cannot overwrite a later choice. Videos get a play
 * button that fetches the file only when clicked and opens it outside the app. Other files show as
 * an image if they decode, otherwise as a card with a save action. Menu items close the popup
 * before their work runs, and filter chips only change the shared filter fields.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    private async Task PreviewDocument(Panel stage, int rowId, string source, string name)
    {
        // Each call claims a new number. The posted UI updates compare it with _docsGen and do
        // nothing if a later call has started.
        var mine = ++_docsGen;
        try
        {
            // The extension check ignores case, so "MP4" also takes the video path.
            if (DocExt(name).ToLowerInvariant() == "mp4")
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (mine != _docsGen) return;
                    var play = new Button
                    {
                        Width = 84,
                        Height = 84,
                        Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
                        Foreground = Brushes.White,
                        FontSize = CalSlot,
                        Content = "▶",
                        CornerRadius = new CornerRadius(42),
                        BorderThickness = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    // The bytes are fetched only on click, so picking a video does not load it.
                    play.Click += async (_, _) =>
                    {
                        try
                        {
                            var doc = await FetchDoc(rowId, source, false);
                            var bytes = DocBytes(doc);
                            const string ext = "mp4";
                            // A random name in the temp folder keeps repeated plays from colliding
                            // with each other.
                            var tmp = Path.Combine(Path.GetTempPath(), "mv-doc-" + Guid.NewGuid().ToString("N") + "." + ext);
                            await File.WriteAllBytesAsync(tmp, bytes);
                            // UseShellExecute hands the file to the system's default player for
                            // .mp4.
                            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
                        }
                        catch (Exception ex) { Toast(ex.Message); }
                    };
                    stage.Children.Clear();
                    stage.Background = Brushes.Black;
                    stage.Children.Add(play);
                });
                return;
            }

            var loaded = await FetchDoc(rowId, source, false);
            var raw = DocBytes(loaded);
            Bitmap? bmp = null;
            // A stream that Bitmap cannot decode throws, and bmp stays null. That is how images
            // are told apart from other files.
            try { bmp = new Bitmap(new MemoryStream(raw)); }
            catch { /* not an image */ }
            // The stage is touched only on the UI thread, after the generation check.
            Dispatcher.UIThread.Post(() =>
            {
                if (mine != _docsGen) return;
                stage.Children.Clear();
                stage.Background = Brushes.Transparent;
                if (bmp != null)
                {
                    stage.Children.Add(new Image { Source = bmp, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
                    return;
                }
                // Non-image documents get a card; its action saves the bytes already fetched,
                // under the document's name.
                PaintDocCard(stage, name, async () => { await SaveDoc(name, raw); });
            });
        }
        catch (Exception ex)
        {
            // Fetch or decoding errors show their message on the stage, subject to the same
            // generation check.
            Dispatcher.UIThread.Post(() =>
            {
                if (mine != _docsGen) return;
                stage.Children.Clear();
                stage.Children.Add(new TextBlock { Text = ex.Message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) });
            });
        }
    }

    /// <summary>
    /// Builds the bulk-action menu for the selected clients and shows it below the tasks button.
    /// </summary>
    private void OpenTasksMenu(Button tasks)
    {
        var menu = new StackPanel { Spacing = 0 };
        // Each option is a full-width, left-aligned button.
        void Opt(string label, Func<Task> work)
        {
            var b = new Button
            {
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 6),
                Content = new TextBlock { Text = label, Foreground = BrushOf("#111827"), FontSize = 12 },
            };
            // The popup is closed first, then the work runs through Guard.
            b.Click += async (_, _) => { ClosePop(); await Guard(work); };
            menu.Children.Add(b);
        }

        // EmailSelected is synchronous, so it is wrapped in an already completed task.
        Opt("Email selected", () => { EmailSelected(); return Task.CompletedTask; });
        Opt("Set selected to Lead", () => BulkType("Lead"));
        Opt("Set selected to One-time Customer", () => BulkType("One-time Customer"));
        // Empties the selection, then redraws the client rows so no row stays marked.
        Opt("Clear selection", () => { _clientPicked.Clear(); return FillClientRows(); });

        // Zero padding and radius 8 make a tight menu panel rather than a dialog card.
        ShowMenu(tasks, Glass(0, 0, 0, 0, GlassDark, menu, 8), Avalonia.Controls.PlacementMode.Bottom);
    }

    /// <summary>
    /// Builds the title label and three chip groups. Each group holds one value or "" for none:
    /// status in _clientStatus, staff in _clientStaff, and recurring, paid or unpaid in
    /// _clientKind.
    /// </summary>
    private Panel MakeFilterChipRow(string title)
    {
        var wrap = new WrapPanel();
        void Label(string text)
        {
            wrap.Children.Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4, 4, 0) });
        }
        // An active chip is drawn solid purple with white text. The on state and colours are fixed
        // when the row is built; act only changes the field.
        void Chip(string label, string bg, string ink, string border, bool on, Action act)
        {
            var b = new Button
            {
                Content = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(on ? "#FFFFFF" : ink) },
                Background = on ? BrushOf("#4C1D95") : BrushOf(bg),
                BorderBrush = on ? BrushOf("#4C1D95") : BrushOf(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(0, 3, 4, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            b.Click += (_, _) => act();
            wrap.Children.Add(b);
        }

        Label(title);
        // The status chips toggle. With "Lead" set, clicking Lead gives "" and clicking Active
        // gives "Active", so at most one status holds at a time.
        Chip("Active", "#F0FDF4", "#16A34A", "#BBF7D0", _clientStatus == "Active", () => _clientStatus = _clientStatus == "Active" ? "" : "Active");
        Chip("Lead", "#EFF6FF", "#2563EB", "#BFDBFE", _clientStatus == "Lead", () => _clientStatus = _clientStatus == "Lead" ? "" : "Lead");
        Chip("Former", "#F8FAFC", "#64748B", "#E2E8F0", _clientStatus == "Former", () => _clientStatus = _clientStatus == "Former" ? "" : "Former");
        // "All" and "Any staff" always reset their field to "" rather than toggling.
        Chip("All", "#F3F4F6", "#111827", "#E5E7EB", _clientStatus == "", () => _clientStatus = "");
        Chip("Any staff", "#F3F4F6", "#111827", "#E5E7EB", _clientStaff == "", () => _clientStaff = "");
        Chip("Unassigned", "#F8FAFC", "#475569", "#E2E8F0", _clientStaff == "Unassigned", () => _clientStaff = _clientStaff == "Unassigned" ? "" : "Unassigned");
        // Recurring, Paid and Unpaid share _clientKind, so choosing one replaces the other two.
        Chip("Recurring", "#ECFDF5", "#059669", "#A7F3D0", _clientKind == "recurring", () => _clientKind = _clientKind == "recurring" ? "" : "recurring");
        Chip("Paid", "#EFF6FF", "#2563EB", "#BFDBFE", _clientKind == "paid", () => _clientKind = _clientKind == "paid" ? "" : "paid");
        Chip("Unpaid", "#FEF2F2", "#DC2626", "#FECACA", _clientKind == "unpaid", () => _clientKind = _clientKind == "unpaid" ? "" : "unpaid");
        return wrap;
    }
}
