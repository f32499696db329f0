/*
 * Builds the mail workspace as an Avalonia control tree and wires its events to window state
 * shared with other methods: _mailQuery, _mailFolder, _mailPick, _mailId and _mailSplit. Toolbar
 * buttons, the search box and the folder buttons change that state, call the mail API where
 * needed, and then await RenderMail through Guard. The style helpers all start from BTN and
 * override a few properties. A drag handle under the message list resizes the list's grid row.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

/// <summary>Builds the mail workspace: the toolbar with search, the folder list,
/// and the message list above a draggable splitter.</summary>
public partial class MainWindow
{
    // The mail_list reply the workspace draws, the list panel and the toolbar's Delete button.
    private JsonElement _mailData;
    private StackPanel _mailList;
    private Button _mailDelete;

    // Colours of the mail workspace, as hex for BrushOf.
    private static class C
    {
        public const string Ink = "#0F172A", Sub = "#64748B", Rule = "#E2E8F0", Blue = "#2563EB",
            PanelAlt = "#F8FAFC", Page = "#FFFFFF";
    }

    // Toolbar buttons: plain, filled (Accent), red outline (Danger), quiet (Ghost) and a coloured
    // one (Frost).
    private static Button BTN(string text) => new()
    {
        Content = text, FontSize = 12, Height = 32, Padding = new Thickness(10, 0), VerticalContentAlignment = VerticalAlignment.Center,
        Background = Brushes.White, Foreground = BrushOf(C.Ink), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8), Cursor = new Cursor(StandardCursorType.Hand),
    };

    /// <summary>
    /// Each variant starts from a fresh BTN, so height, padding, corner radius and the hand cursor
    /// stay shared while colours and border change.
    /// </summary>
    private static Button Accent(string text)
    {
        var b = BTN(text);
        b.Background = BrushOf("#6D28D9"); b.Foreground = Brushes.White; b.BorderThickness = new Thickness(0); b.FontWeight = FontWeight.Bold;
        return b;
    }

    private static Button Danger(string text)
    {
        var b = BTN(text);
        b.Foreground = BrushOf("#B91C1C"); b.BorderBrush = BrushOf("#FCA5A5");
        return b;
    }

    private static Button Ghost(string text)
    {
        var b = BTN(text);
        b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); b.Foreground = BrushOf(C.Sub);
        return b;
    }

    private static Button Frost(string text, string bg, string fg)
    {
        var b = BTN(text);
        b.Background = BrushOf(bg); b.Foreground = BrushOf(fg); b.BorderThickness = new Thickness(0);
        return b;
    }

    // A brush from the app's theme resources, or null when the theme has none by that key.
    private static IBrush? Resource(string key) =>
        Avalonia.Application.Current?.TryFindResource(key, out var v) == true ? v as IBrush : null;

    /// <summary>
    /// Each call builds a new tree. The handlers close over these locals, and data is the _mailData
    /// value read now, so Select all keeps using this build's messages.
    /// </summary>
    private Control BuildMail()
    {
        var data = _mailData;

        var search = new TextBox { Watermark = "Search", FontSize = 12, Height = 32, MinWidth = 0 };
        // A 260 ms pause in typing lets the Tick handler apply the text.
        var searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
        search.TextChanged += delegate
        {
            // Debounced: each keystroke restarts the timer; the list re-renders on the pause.
            searchTimer.Stop();
            searchTimer.Start();
        };
        search.KeyDown += async (_, e) =>
        {
            // Enter applies the text at once and renders even when it equals the current query.
            // Tick instead returns early on an unchanged query.
            if (e.Key != Key.Enter) return;
            searchTimer.Stop();
            _mailQuery = search.Text?.Trim() ?? "";
            await Guard(RenderMail);
        };
        searchTimer.Tick += async (_, _) =>
        {
            searchTimer.Stop();
            var q = search.Text?.Trim() ?? "";
            if (q == _mailQuery) return;
            _mailQuery = q;
            await Guard(RenderMail);
        };

        var compose = Accent("Compose");
        compose.Margin = new Thickness(4, 0, 0, 0);
        compose.Click += (_, _) => OpenCompose("", "", "", 0);
        var folders = BTN("Folders");
        folders.Margin = new Thickness(4, 0, 0, 0);
        // The task from PickFolder is discarded, so the click handler returns without waiting for
        // it.
        folders.Click += (_, _) => _ = PickFolder();
        var emptyBin = BTN("Empty bin")!;
        emptyBin.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE6, 0x39, 0x39));
        emptyBin.Foreground = new SolidColorBrush(Color.FromRgb(0xE6, 0x39, 0x39));
        emptyBin.Margin = new Thickness(4, 0, 0, 0);
        emptyBin.Click += async (_, _) => await Guard(async () =>
        {
            // Selection and the open id are reset before RefreshChrome and RenderMail, so the
            // redraw starts with nothing picked.
            await _api.Call("mail_empty");
            _mailPick.Clear(); _mailId = 0;
            await RefreshChrome();
            await RenderMail();
        });
        _mailDelete = Danger("Delete");
        _mailDelete.Margin = new Thickness(4, 0, 0, 0);
        _mailDelete.Click += async (_, _) => await Guard(async () =>
        {
            // ids is a comma-joined string in _mailPick's enumeration order; picks 4, 9 and 12
            // give "4,9,12", and an empty selection gives an empty string. forever is 1 only when
            // the folder is "trash".
            await _api.Call("mail_bulk", new Dictionary<string, object?>
            {
                ["ids"] = string.Join(",", _mailPick),
                ["forever"] = _mailFolder == "trash" ? 1 : 0,
            });
            _mailPick.Clear(); _mailId = 0;
            await RefreshChrome();
            await RenderMail();
        });

        var selectAll = BTN("Select all")!;
        selectAll.Margin = new Thickness(4, 0, 0, 0);
        selectAll.Click += async (_, _) =>
        {
            // Only ids above zero are counted. The test compares counts, not members. With 5
            // listed ids and 5 picks the selection is cleared; with 3 picks all 5 are picked.
            var ids = JsonFields.List(data, "messages")
                .Select(m => JsonFields.I(m, "id")).Where(id => id > 0).ToList();
            // A second press clears the selection.
            if (_mailPick.Count == ids.Count) _mailPick.Clear();
            else { _mailPick.Clear(); foreach (var id in ids) _mailPick.Add(id); }
            await Guard(RenderMail);
        };

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal,
            Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };
        foreach (var c in new Control[] { compose, folders, search,
            _mailDelete, selectAll, emptyBin }) toolbar.Children.Add(c);

        // Picking a folder switches the mailbox and drops the current selection.
        var folderList = new StackPanel { Spacing = 2, MinWidth = 140, Margin = new Thickness(0, 0, 10, 0) };
        foreach (var folder in JsonFields.List(data, "folders"))
        {
            // pick is a new variable on each loop pass, so each button's handler keeps its own
            // folder name.
            var pick = JsonFields.S(folder, "name");
            var item = BTN(pick)!;
            item.HorizontalAlignment = HorizontalAlignment.Stretch;
            item.Click += async (_, _) => await Guard(async () =>
            {
                _mailFolder = pick;
                _mailId = 0;
                _mailPick.Clear();
                await RenderMail();
            });
            folderList.Children.Add(item);
        }

        // Reset on every build, so a height dragged earlier does not carry over to a rebuilt
        // workspace.
        _mailSplit = 232;
        var list = new StackPanel { Spacing = 0 };
        _mailList = list;
        var scroll = new ScrollViewer { Background = Brushes.Transparent, Content = list };

        var split = new Border
        {
            Height = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Background = Brushes.Transparent,
            Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.SizeNorthSouth),
            Child = new Border { Width = 60, Height = 2, CornerRadius = new CornerRadius(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Resource("FBorderBg") ?? new SolidColorBrush(Color.FromRgb(90, 90, 90)) },
        };

        var listRow = new RowDefinition(new GridLength(_mailSplit));  // top: the list
        var right = new Grid();
        right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        right.RowDefinitions.Add(listRow);
        right.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The star row has no child. It takes the leftover height, so the list row keeps the fixed
        // size the splitter sets.
        right.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        right.Children.Add(toolbar);
        Grid.SetRow(toolbar, 0);
        right.Children.Add(scroll);
        Grid.SetRow(scroll, 1);
        right.Children.Add(split);
        Grid.SetRow(split, 2);

        // The splitter sets the list's height. The gesture is captured on the
        // splitter, so the moves and the release arrive here for the whole drag.
        bool drag = false;
        double dragY = 0, dragH = 0;
        split.PointerPressed += (_, e) =>
        {
            drag = true;
            dragY = e.GetPosition(right).Y;
            // The start pointer Y and start height are kept so each move applies the total offset
            // since the press, not step by step.
            dragH = listRow.Height.Value;
            e.Pointer.Capture(split);
            e.Handled = true;
        };
        split.PointerMoved += (_, e) =>
        {
            if (!drag) return;
            // 480 covers the frame before the column has a layout.
            double avail = right.Bounds.Height > 40 ? right.Bounds.Height : 480;
            // Height is clamped between 96 and max(140, avail − 120). With avail 600 the cap is
            // 480, so dragging 300 down from 232 gives 480. With avail 200 the cap is 140.
            var h = Math.Clamp(dragH + (e.GetPosition(right).Y - dragY),
                96, Math.Max(140, avail - 120));
            listRow.Height = new GridLength(h);
            _mailSplit = h;
            e.Handled = true;
        };
        split.PointerReleased += (_, e) =>
        {
            if (!drag) return;
            drag = false;
            // Releasing capture ends the gesture; the drag flag stops later moves from resizing.
            e.Pointer.Capture(null);
            e.Handled = true;
        };

        // The folder column sizes to its buttons (MinWidth 140), and the right column takes the
        // remaining width.
        var mailBody = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        mailBody.Children.Add(folderList);
        Grid.SetColumn(folderList, 0);
        mailBody.Children.Add(right);
        Grid.SetColumn(right, 1);
        return mailBody;
    }
}
