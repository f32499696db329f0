using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WelriNex;

public partial class MainWindow : Window
{
    private void ToggleMax(FloatWin win)
    {
        if (win.Min) return; // can't maximize a minimized one
        EnsureFloats();
        var fl = _floats;
        double layerW = fl.Bounds.Width > 1 ? fl.Bounds.Width : (Root.Bounds.Width > 1 ? Root.Bounds.Width : Width);
        double layerH = fl.Bounds.Height > 1 ? fl.Bounds.Height : (Root.Bounds.Height > 1 ? Root.Bounds.Height : Height);
        if (layerW < 40) layerW = (Width > 40 ? Width : 1200);
        if (layerH < 40) layerH = (Height > 40 ? Height : 800);
        // Lock drag translate to zero so the window can't slide off.
        var t = win.Chrome.RenderTransform as TranslateTransform;
        if (t != null) { t.X = 0; t.Y = 0; }
        if (!win.Max)
        {
            win.RestoreW = win.Width; win.RestoreH = win.Height;
            win.RestoreLeft = Canvas.GetLeft(win.Chrome); win.RestoreTop = Canvas.GetTop(win.Chrome);
            double mw = Math.Max(320, layerW - 16), mh = Math.Max(240, layerH - 16);
            win.Chrome.Width = mw; win.Chrome.Height = mh;
            win.Width = mw; win.Height = mh;
            Canvas.SetLeft(win.Chrome, 8); Canvas.SetTop(win.Chrome, 8);
            win.Max = true;
            if (win.MaxGlyph != null) win.MaxGlyph.Text = Ico(59683);
            if (win.MaxBtn != null) ToolTip.SetTip(win.MaxBtn, "Restore");
        }
        else
        {
            win.Chrome.Width = win.RestoreW > 80 ? win.RestoreW : 760;
            win.Chrome.Height = win.RestoreH > 80 ? win.RestoreH : 640;
            win.Width = win.Chrome.Width; win.Height = win.Chrome.Height;
            Canvas.SetLeft(win.Chrome, win.RestoreLeft); Canvas.SetTop(win.Chrome, win.RestoreTop);
            win.Max = false;
            if (win.MaxGlyph != null) win.MaxGlyph.Text = Ico(59682);
            if (win.MaxBtn != null) ToolTip.SetTip(win.MaxBtn, "Maximize");
        }
    }

    // Keep maximized windows filling the current layer — runs whenever a fresh measurement is available.
    private void FitMaxes()
    {
        if (_floats == null) return;
        var fl = _floats;
        double layerW = fl.Bounds.Width > 1 ? fl.Bounds.Width : (Root.Bounds.Width > 1 ? Root.Bounds.Width : Width);
        double layerH = fl.Bounds.Height > 1 ? fl.Bounds.Height : (Root.Bounds.Height > 1 ? Root.Bounds.Height : Height);
        if (layerW < 40 || layerH < 40) return; // no valid measurement yet
        foreach (var w2 in _floatWins.Values)
        {
            if (!w2.Max || w2.Min || !w2.Chrome.IsVisible) continue;
            var tr = w2.Chrome.RenderTransform as TranslateTransform;
            if (tr != null) { tr.X = 0; tr.Y = 0; }
            double mw = Math.Max(320, layerW - 16), mh = Math.Max(240, layerH - 16);
            w2.Chrome.Width = mw; w2.Chrome.Height = mh;
            w2.Width = mw; w2.Height = mh;
            Canvas.SetLeft(w2.Chrome, 8); Canvas.SetTop(w2.Chrome, 8);
        }
    }

    // Shelf along the header's empty band (between tabs and the messages pill). Minimized windows become
    // pill titles laid out in one row, shrunk to fit when space is short. Maximized windows are refitted
    // to the overlay first.
    private void ParkMinis()
    {
        double Want(FloatWin w) => Math.Clamp((w.Pill.Length > 0 ? w.Pill : w.FullTitle).Length * 6.6 + 42, 84, 156);
        if (_floats == null) return;
        FitMaxes();
        var parked = new List<FloatWin>();
        void Take(string id) { if (_floatWins.TryGetValue(id, out var w) && w.Min && w.Chrome.IsVisible && !parked.Contains(w)) parked.Add(w); }
        Take("messages"); Take("notes"); Take("radar");
        foreach (var kv in _floatWins) Take(kv.Key);
        if (parked.Count == 0) return;

        // Header band (the top toolbar): defaults if nothing measurable yet.
        double shelfTop = 40, shelfLeft = 280;
        double shelfRight = (Root.Bounds.Width > 1 ? Root.Bounds.Width : Width) - 16;
        double topY = BarH;                           // below the 76px topbar surface
        if (_topBar != null)
        {
            var tbTL = _topBar.TranslatePoint(new Point(0, 0), Root);
            if (_topBar.Bounds.Height > 20) topY = _topBar.Bounds.Height; // pin shelf = just under the toolbar pills
            if (tbTL.HasValue) shelfTop = tbTL.Value.Y + topY - PillH - 4; // shelf lives in the lower part of the bar
        }
        if (_stickySlot != null && _stickySlot.Bounds.Height > 16)
        {
            var ssBL = _stickySlot.TranslatePoint(new Point(0, _stickySlot.Bounds.Height), Root);
            if (ssBL.HasValue) shelfTop = ssBL.Value.Y + 2; // just under the message/notes switcher
        }
        if (_tabRow != null)
        {
            var tabEnd = _tabRow.TranslatePoint(new Point(_tabRow.Bounds.Width, 0), Root);
            if (tabEnd.HasValue && _tabRow.Bounds.Width > 20) shelfLeft = tabEnd.Value.X + 8;
        }
        if (_msgBtn != null)
        {
            var msgTL = _msgBtn.TranslatePoint(new Point(-6, 0), Root);
            if (msgTL.HasValue && msgTL.Value.X > shelfLeft + 90) shelfRight = msgTL.Value.X;
        }

        // Fit all pins on one row; shrink them when there isn't enough room.
        const double gap = 6;
        double needed = parked.Sum(Want) + gap * (parked.Count - 1);
        double avail = Math.Max(100, shelfRight - shelfLeft);
        double scale = needed > avail ? avail / needed : 1.0;
        foreach (var w in parked)
        {
            // Pill text (or the full title) as the label once it's minimized.
            {
                double mw = Math.Max(78, Want(w) * scale);
                if (w.TitleText != null)  { w.TitleText.Text = w.Pill.Length > 0 ? w.Pill : w.FullTitle; w.TitleText.FontSize = 11; }
                if (w.TitleGlyph != null) w.TitleGlyph.IsVisible = false;
                if (w.Head != null) { w.Head.Padding = new Thickness(8, 0, 2, 0); w.Head.CornerRadius = new CornerRadius(8); }
                StyleMiniButtons(w, true);
                w.Chrome.Width = mw; w.Chrome.MaxWidth = mw;
                w.Chrome.Height = PillH; w.Chrome.MinHeight = PillH; w.Chrome.MaxHeight = PillH;
                w.Chrome.CornerRadius = new CornerRadius(8); w.Chrome.ClipToBounds = true;
                if (w.Chrome.RenderTransform is TranslateTransform tt) { tt.X = 0; tt.Y = 0; }
                Canvas.SetLeft(w.Chrome, shelfLeft); Canvas.SetTop(w.Chrome, shelfTop);
                w.Chrome.ZIndex = 6;
                shelfLeft += mw + gap;
            }
        }
    }
    private void OpenNotes(Control anchor = null)
    {
        var w = EnsureWin("notes", "Notifications and Reminders", "#4C1D95", "#FDE68A", 340, 320, 60047, null);
        Reveal(w, anchor);
        Border body = w.BodyHost;
        body.Child = new TextBlock { Text = "Loading…", Margin = new Thickness(12), Foreground = BrushOf("#111827") };
        Guard(async () =>
        {
            var data = await _api.GetAsync("/api/client/v1/notifications");
            Dispatcher.UIThread.Post(() => body.Child = NotesBody(data));
        });
    }

    private static void Post(Action action) => Dispatcher.UIThread.Post(action);

    // Unread notifications, as the last notes fetch counted them.
    private int _unreadCount;

    // Re-fetches and repaints the notes popout when it is open (NotesLoader, MainWindow.NotificationActions.cs).
    private void RefreshNotifications()
    {
        if (_floatWins.TryGetValue("notes", out var win)) _ = Guard(new NotesLoader { Owner = this, win = win }.LoadNotesAsync);
    }

    // A small action pill on a notification row; the caller wires its click.
    private static Button MiniBtn(string label, string fore, string back) => new Button
    {
        Content = new TextBlock { Text = label, Foreground = BrushOf(fore), FontWeight = FontWeight.Bold, FontSize = 11 },
        Background = BrushOf(back), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
        Padding = new Thickness(8, 2), Cursor = new Cursor(StandardCursorType.Hand),
    };

    private Control NotesBody(JsonElement data)
    {
        var root = new StackPanel { Spacing = 6, Margin = new Thickness(8, 6, 6, 0) };

        // Pinned / nag notes first
        int nagCount = 0;
        foreach (var n in _stickies)
        {
            if (!JsonFields.B(n, "is_nag")) continue;
            nagCount++;
            var note = n;
            string txt = StickyPlain(JsonFields.S(n, "preview").Length > 0 ? JsonFields.S(n, "preview") : JsonFields.S(n, "content"));
            string col = JsonFields.S(n, "color"); if (col.Length == 0) col = "#FEF3C7";
            var nbg = new Border
            {
                Background = SafeBrush(col), BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6), Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = txt.Length == 0 ? "Empty reminder" : txt, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                    Foreground = BrushOf("#111827"), FontFamily = new FontFamily("Georgia"), FontStyle = FontStyle.Italic
                }
            };
            nbg.PointerPressed += (_, e) => { e.Handled = true; OpenStickyEditor(note); };
            root.Children.Add(nbg);
        }

        var items = JsonFields.List(data, "items").Where(n => JsonFields.I(n, "is_read") == 0 && !JsonFields.B(n, "is_read")).ToList();

        // Header row with only the audio toggle.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, nagCount > 0 ? 4 : 0, 0, 2) };
        head.Children.Add(new TextBlock { Text = "Notifications" + (items.Count > 0 ? "  (" + items.Count + ")" : ""), FontWeight = FontWeight.Bold, FontSize = 12, Foreground = BrushOf("#374151"), VerticalAlignment = VerticalAlignment.Center });
        // Audio mute toggle (persists).
        var soundBtn = new Button
        {
            Width = 28, Height = 24, Background = MvAudio.Muted ? BrushOf("#FFF1F2") : BrushOf("#F5F3FF"),
            BorderBrush = MvAudio.Muted ? BrushOf("#FDA4AF") : BrushOf("#C4B5FD"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(0),
            Content = new TextBlock { Text = MvAudio.Muted ? "Off" : "On", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf(MvAudio.Muted ? "#BE123C" : "#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center }
        };
        soundBtn.Click += (_, _) =>
        {
            MvAudio.Muted = !MvAudio.Muted;
            _prefs.AudioMuted = MvAudio.Muted; _prefs.Save();
            // Re-render the panel so the toggle flips now.
            OpenNotes();
        };
        ToolTip.SetTip(soundBtn, MvAudio.Muted ? "Audio notifications muted — click to enable" : "Audio notifications on — click to mute");
        Grid.SetColumn(soundBtn, 1);
        head.Children.Add(soundBtn);
        root.Children.Add(head);

        if (items.Count == 0) root.Children.Add(new TextBlock { Text = "No unread notifications", Foreground = BrushOf("#9CA3AF"), FontStyle = FontStyle.Italic, Margin = new Thickness(2, 2, 0, 4) });
        foreach (var n in items)
        {
            int id = JsonFields.I(n, "id");
            string type = JsonFields.S(n, "type").ToLowerInvariant(), title = JsonFields.S(n, "title"), body = JsonFields.S(n, "body");
            int bid = JsonFields.I(n, "booking_id");
            bool estimateOrBooking = bid > 0 && (type.Contains("book") || type.Contains("estimate"));
            string bg = estimateOrBooking ? "#FEF2F2" : "#F5F3FF";
            string bdr = estimateOrBooking ? "#FCA5A5" : "#C4B5FD";
            var actions = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
            Button MakeButton(string label, string fore, string back)
            {
                var btn = MiniBtn(label, fore, back);
                actions.Children.Add(btn);
                return btn;
            }
            if (estimateOrBooking)
            {
                MakeButton("Approve", "#FFFFFF", "#059669").Click += async (_, _) => { try { await _api.PostAsync("/api/client/v1/bookings/" + bid + "/approve", new { }); await _api.PostAsync("/api/client/v1/notifications/" + id + "/read", new { }); } catch { } RefreshNotifications(); Guard(RefreshCurrent); };
                // The decline card (MainWindow.NotificationActions.cs) asks for the reason and shows a refusal.
                MakeButton("Decline", "#FFFFFF", "#E11D48").Click += (_, _) => DeclineBooking(bid, id);
            }
            MakeButton("Mark read", "#047857", "#ECFDF5").Click += async (_, _) => { try { await Task.Run(() => _api.PostAsync("/api/client/v1/notifications/" + id + "/read", new { })); } catch { } RefreshNotifications(); };
            MakeButton("×", "#E11D48", "#FFF1F2").Click += async (_, _) => { try { await Task.Run(() => _api.PostJsonStr("/api/client/v1/notifications/delete", "{\"id\":" + id + "}")); } catch { } RefreshNotifications(); };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(new TextBlock { Text = title.Length > 0 ? title : "Notice", FontWeight = FontWeight.SemiBold, FontSize = 12, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
            text.Children.Add(new TextBlock { Text = body, FontSize = 11, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap, IsVisible = body.Length > 0 });
            row.Children.Add(text);
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);
            root.Children.Add(new Border { Background = BrushOf(bg), BorderBrush = BrushOf(bdr), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6), Child = row });
        }

        var clear = new Button { Content = new TextBlock { Text = "Clear reminders", Foreground = BrushOf("#E11D48"), FontWeight = FontWeight.Bold, FontSize = 11 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Arrow) };
        // The pinned reminders above are cleared through sticky_clear_pins, which reopens these notes.
        clear.Click += (_, _) => ClearStickyPinsThenNotes();

        // Footer with Mark all read + Clear so they never scroll off; body scrolls.
        var markAll = new Button { Content = new TextBlock { Text = "Mark all read", Foreground = BrushOf("#111827"), FontWeight = FontWeight.Bold, FontSize = 11 }, Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), Cursor = new Cursor(StandardCursorType.Arrow) };
        markAll.Click += async (_, _) => { try { await Task.Run(() => _api.PostAsync("/api/client/v1/notifications/readall", new { })); } catch { } _unreadCount = 0; Post(() => { _ = RefreshChrome(); RefreshNotifications(); }); };
        var notesHead = new Border
        {
            Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 6),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { new TextBlock { Text = "Unread only", FontSize = 10, Foreground = BrushOf("#475569"), VerticalAlignment = VerticalAlignment.Center } } }
        };
        var hg = (Grid)notesHead.Child;
        Grid.SetColumn(markAll, 1); Grid.SetColumn(clear, 2); clear.Margin = new Thickness(8, 0, 0, 0);
        hg.Children.Add(markAll); hg.Children.Add(clear);

        // Bottom so it sits under the notifications and stays pinned.
        var dock = new DockPanel { LastChildFill = true, MinHeight = 220 };
        DockPanel.SetDock(notesHead, Dock.Bottom);
        dock.Children.Add(notesHead);
        dock.Children.Add(new ScrollViewer { Content = root, Padding = new Thickness(0, 0, 2, 0) });
        return dock;
    }
}
