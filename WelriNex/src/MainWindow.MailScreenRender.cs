using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // One cell of a mail row, drawn like the message list's cells in MainWindow.MailMessageView.cs; bold marks unread.
        static void Cell(Grid row, string text, int col, bool bold, TextAlignment align = TextAlignment.Left)
        {
            var tb = new TextBlock
            {
                Text = text.Length == 0 ? "—" : text, FontSize = 12.0, FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = BrushOf(bold ? "#0F172A" : "#334155"), VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = align, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0),
            };
            Grid.SetColumn(tb, col);
            row.Children.Add(tb);
        }

        // The mail control used last; the search box debounces its typing only while it has been.
        private string _mailLast = "";

        // A small square dark-ink button for the pick boxes of the mail list.
        static Button DarkMini(string text) => new Button
        {
            Content = text, Width = 24, Height = 24, Padding = new Thickness(0), FontSize = 14,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = BrushOf("#0F172A"),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };

        // Column heads over the message list, on the same columns as its rows.
        Control MailHead()
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("28,168,*,132") };
            Cell(g, _mailFolder == "sent" || _mailFolder == "drafts" ? "To" : "From", 1, true);
            Cell(g, "Subject", 2, true);
            Cell(g, "Date", 3, true, TextAlignment.Right);
            return new Border { Background = BrushOf("#F1F5F9"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(2, 5), Child = g };
        }

        // The list's date column: the time for today, the day and month otherwise, as sent when
        // it cannot be read.
        static string ShortWhen(string raw)
        {
            if (!DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)) return raw;
            return d.Date == DateTime.Today ? d.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
                : d.ToString(d.Year == DateTime.Today.Year ? "MMM d" : "MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Asks for a folder name; FolderDialogHandlers (MainWindow.MailComposeSpelling.cs) creates it and redraws the screen.
        private Task PickFolder()
        {
            var h = new FolderDialogHandlers { Window = this, box = new TextBox { Watermark = "Folder name", MinWidth = 260 } };
            var create = new Button { Classes = { "solid" }, Content = "Create folder" };
            create.Click += h.OnCreateFolderClicked;
            ShowCard("New folder", new StackPanel { Spacing = 8, Children = { h.box, create } }, 360);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the whole mail screen from one mail_list call. Folder switches, searches,
        /// checkbox toggles and deletes all re-enter here, so any state kept only in controls
        /// (armed buttons, scroll position) resets on each call.
        /// </summary>
        private async Task RenderMail()
        {
            if (_host == null) return;
            Mark("mail");
            // Filtering by folder and search text happens on the server; this screen only draws
            // what comes back.
            var data = await _api.Call("mail_list", new Dictionary<string, object?> { ["folder"] = _mailFolder, ["q"] = _mailQuery });
            // Overwrites the stored identity only when the response carries one, so an empty field
            // keeps the last known value.
            var idn = JsonFields.S(data, "identity"); if (idn.Length > 0) _mailIdentity = idn;
            _mailFolders = JsonFields.List(data, "folders");
            // Stays a default JsonElement when the response has no counts, and every folder count
            // below is then read from it.
            var counts = data.TryGetProperty("counts", out JsonElement ct) ? ct : default;
            var company = JsonFields.S(data, "from_name");
            if (company.Length == 0) company = "your company";
            // The banner reads identity from this response alone, falling back to "company
            // mailbox" when it is empty.
            var identity = JsonFields.S(data, "identity");

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Background = BrushOf("#F1F5F9") };

            // TOP BAR
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = "Communications Hub for " + company, FontSize = 16, FontWeight = FontWeight.ExtraBold,
                Foreground = BrushOf("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis });
            var who = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
            who.Inlines!.Add(new Avalonia.Controls.Documents.Run("Inbox: ") { Foreground = BrushOf("#334155") });
            who.Inlines.Add(new Avalonia.Controls.Documents.Run(identity.Length > 0 ? identity : "company mailbox")
            { Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold,
              FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace") });
            info.Children.Add(who);
            var banner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            banner.Children.Add(new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(8), Background = BrushOf("#7C3AED"),
                Child = new TextBlock { Text = Ico(0xE156), FontFamily = IconFont, FontSize = 14, Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            banner.Children.Add(info);
            var search = new TextBox { Watermark = "Search mail…", Height = 32, CornerRadius = new CornerRadius(12), Margin = new Thickness(12,0), Padding = new Thickness(10,0),
                Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, Text = _mailQuery };
            // Each keystroke restarts this timer, so the search runs 280 ms after the last
            // keystroke, not once per key.
            var searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) }; // debounce typing
            searchTimer.Tick += (_, __) => {
                searchTimer.Stop();
                _mailQuery = search.Text ?? "";
                // Posted rather than awaited so this handler returns before the render clears the
                // tree that holds this search box.
                Dispatcher.UIThread.Post(() => _ = RenderMail());
            };
            search.GotFocus += (_, __) => _mailLast = "search";
            search.TextChanged += (_, te) => {
                // Restarts the debounce only when _mailLast is "search", the change came from this
                // box and its text is not the search already shown (a new box starts with that text).
                if (_mailLast == "search" && te.Source == search && (search.Text ?? "") != _mailQuery) { searchTimer.Stop(); searchTimer.Start(); }
            };
            search.KeyDown += (_, ke) => {
                // Enter searches at once. Stopping the timer first keeps a pending tick from
                // firing a second render.
                if (ke.Key == Avalonia.Input.Key.Enter) {
                    searchTimer.Stop();
                    _mailQuery = search.Text ?? "";
                    Dispatcher.UIThread.Post(() => _ = RenderMail());
                    ke.Handled = true;
                }
            };
            var compose = new Button { Classes = { "quiet" }, Background = BrushOf("#7C3AED"), BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(16), Padding = new Thickness(14,7), VerticalAlignment = VerticalAlignment.Center,
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { new TextBlock { Text = Ico(0xE3C9), FontFamily = IconFont, FontSize = 13, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center },
                                 new TextBlock { Text = "Compose", Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 13, VerticalAlignment = VerticalAlignment.Center } } } };
            compose.Click += (_, __) => OpenCompose("", "", "", 0);
            var topgrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            topgrid.Children.Add(banner);
            Grid.SetColumn(search, 1); topgrid.Children.Add(search);
            Grid.SetColumn(compose, 2); topgrid.Children.Add(compose);
            var toolbar = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(12,8), Child = topgrid };
            root.Children.Add(toolbar);

            // BODY — left folder rail; on the right the file toolbar, message head and
            // message list above a draggable splitter, with the reader below.
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("176,*") };

            // ---------- left folders rail ----------
            var left = new StackPanel { Spacing = 2 };
            foreach (var f in _mailFolders) {
                var slug = JsonFields.S(f, "slug"); var nm = JsonFields.S(f, "name"); if (nm.Length == 0) nm = slug;
                // Known slugs get their own glyph; any other folder slug falls back to one shared
                // glyph.
                var icon = slug == "inbox" ? 0xE156 : slug == "sent" ? 0xE163 : slug == "drafts" ? 0xE873 : slug == "trash" ? 0xE872 : 0xE2C7;
                int cnt = JsonFields.I(counts, slug);
                // Only the inbox reports unread. Its pill shows "N new" when unread is above zero,
                // otherwise the total, e.g. 12 total with 3 unread shows "3 new".
                int freshCnt = slug == "inbox" ? JsonFields.I(counts, "inbox_unread") : 0;
                bool on = slug == _mailFolder;
                var fg = on ? "#5B21B6" : (slug == "trash" ? "#E11D48" : "#0F172A");
                var li = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
                li.Children.Add(new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 13, Width = 18,
                    Foreground = BrushOf(on ? "#5B21B6" : (slug == "trash" ? "#E11D48" : "#64748B")),
                    VerticalAlignment = VerticalAlignment.Center });
                var ft = new TextBlock { Text = nm, Foreground = BrushOf(fg), FontWeight = on ? FontWeight.Bold : FontWeight.SemiBold, FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(ft, 1); li.Children.Add(ft);
                var pill = new Border { Background = Brushes.White, BorderBrush = BrushOf(on ? "#C4B5FD" : "#E2E8F0"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 0),
                    Child = new TextBlock { Text = freshCnt > 0 ? freshCnt.ToString() + " new" : cnt.ToString(), FontSize = 10, FontWeight = FontWeight.Bold,
                        Foreground = BrushOf(on ? "#5B21B6" : "#334155") } };
                Grid.SetColumn(pill, 2); li.Children.Add(pill);
                var fb = new Button { Classes = { "quiet" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Background = on ? BrushOf("#EDE9FE") : Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(8,6),
                    Content = li };
                string pick = slug;
                // Selected ids and the open message belong to the folder being left, so the picks,
                // the reader and the query are cleared before the new folder renders.
                fb.Click += (_, __) => { _mailFolder = pick; _mailQuery = ""; _mailPick.Clear(); _mailId = 0; _ = RenderMail(); };
                left.Children.Add(fb);
            }
            var newFolder = new Button { Classes = { "quiet" }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Padding = new Thickness(8,6),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,4,0,0),
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                    new TextBlock { Text = Ico(0xE2CC), FontFamily = IconFont, FontSize = 13, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = "New folder", Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Bold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } } } };
            newFolder.Click += async (_, __) => await PickFolder();
            left.Children.Add(newFolder);
            var railCard = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#475569"), BorderThickness = new Thickness(0,0,2,0),
                Padding = new Thickness(6,6,6,6), Child = new ScrollViewer { Content = left, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };
            body.Children.Add(railCard);

            // ---------- RIGHT: file toolbar + MESSAGE HEAD + message list, splitter, reader ----------
            {
                var list = new StackPanel { Spacing = 0 };

                // File toolbar: select-all · selection count · bulk ops.
                var fileBar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"), Margin = new Thickness(4,4,8,4) };
                var messages = JsonFields.List(data, "messages");
                // Counts as all picked when the number of picks equals the number of listed
                // messages, e.g. 5 of 5 shows ☑. An empty folder is never all picked.
                bool allPicked = messages.Count > 0 && _mailPick.Count == messages.Count;
                var selAll = DarkMini(allPicked ? "☑" : "☐");
                // When all are picked, the click clears the picks. Otherwise it adds only the ids
                // not already picked, so no id is added twice.
                selAll.Click += (_, __) => { if (allPicked) _mailPick.Clear();
                    else foreach (var m in messages) { int msgId = JsonFields.I(m, "id"); if (!_mailPick.Contains(msgId)) _mailPick.Add(msgId); }
                    _ = RenderMail(); };
                fileBar.Children.Add(selAll);
                var selLbl = new TextBlock { Text = "Select all", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6,0,0,0) };
                Grid.SetColumn(selLbl, 1); fileBar.Children.Add(selLbl);
                var selTxt = new TextBlock { Text = _mailPick.Count + " selected", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10,0,0,0) };
                Grid.SetColumn(selTxt, 2); fileBar.Children.Add(selTxt);
                var delSel = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = _mailFolder == "trash" ? "Delete forever" : "Delete",
                        Foreground = BrushOf("#DC2626"), FontWeight = FontWeight.Bold, FontSize = 11 }, Background = Brushes.White,
                    BorderBrush = BrushOf("#FECACA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8,4),
                    IsEnabled = _mailPick.Count > 0 };
                delSel.Click += async (_, __) => {
                    if (_mailPick.Count == 0) return;
                    // In trash, deleting is permanent, and only managers may do it.
                    if (_mailFolder == "trash" && OfficeAdmin() == false) { Toast("Trash is for managers to clear", true); return; }
                    // The first click only arms the button and relabels it. A re-render rebuilds
                    // the button unarmed, so the confirmation never carries over between renders.
                    if (delSel.Classes.Contains("armed") == false) { // arm-confirm: click again to fire
                        delSel.Classes.Add("armed"); ((TextBlock)delSel.Content!).Text = "Really?"; return;
                    }
                    // Outside trash the same call is sent with permanent false, and the toast
                    // reports a move to trash.
                    var perm = _mailFolder == "trash";
                    await _api.Call("mail_delete", new Dictionary<string, object?> { ["ids"] = _mailPick.Select(x => (object?)x).ToList(), ["permanent"] = perm });
                    // The deleted ids no longer exist, so the picks must not survive into the next
                    // render.
                    _mailPick.Clear();
                    Toast(perm ? "Deleted forever" : "Moved to trash", false);
                    await RenderMail();
                };
                Grid.SetColumn(delSel, 4); fileBar.Children.Add(delSel);
                // Managers get this button only while they are viewing trash.
                if (_mailFolder == "trash" && OfficeAdmin()) { // managers can clear the trash
                    var empty = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Empty trash", Foreground = BrushOf("#9F1239"),
                            FontWeight = FontWeight.Bold, FontSize = 11 }, Background = BrushOf("#FFF1F2"), BorderBrush = BrushOf("#FECDD3"),
                        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8,4), Margin = new Thickness(0,0,6,0) };
                    empty.Click += async (_, __) => {
                        // Two gates: an arming click, then a modal confirm. Cancelling the dialog
                        // leaves the button armed until the next render.
                        if (!(empty.Classes.Contains("armed"))) { empty.Classes.Add("armed"); ((TextBlock)empty.Content!).Text = "Really?"; return; }
                        if (!await ConfirmAsync("Empty trash", "Permanently delete everything in trash, including the message open here?")) return;
                        var r = await _api.Call("mail_empty_trash");
                        // The open message may have been in trash. Clearing _mailId keeps the
                        // final step of this method from reopening it.
                        _mailPick.Clear(); _mailId = 0;
                        // The removed count is shown exactly as the server text, with empty
                        // parentheses when the response lacks it.
                        Toast("Trash emptied (" + JsonFields.S(r, "removed") + ")", false); await RenderMail();
                    };
                    Grid.SetColumn(empty, 3); empty.HorizontalAlignment = HorizontalAlignment.Right; fileBar.Children.Add(empty);
                }
                list.Children.Add(fileBar);

                // MESSAGE HEAD
                list.Children.Add(MailHead());

                var msgs = JsonFields.List(data, "messages");
                if (msgs.Count == 0) list.Children.Add(Empty("No messages in this folder."));
                foreach (var m in msgs) {
                    int id = JsonFields.I(m, "id"); bool unread = !JsonFields.B(m, "is_read");
                    // Sent and drafts show the recipient. Other folders show the sender name,
                    // falling back to the sender address when the name is empty.
                    bool sentLike = _mailFolder == "sent" || _mailFolder == "drafts";
                    string fromTo = sentLike ? JsonFields.S(m, "to") : (JsonFields.S(m, "from_name").Length > 0 ? JsonFields.S(m, "from_name") : JsonFields.S(m, "from_email"));
                    // Columns are checkbox 28, sender 168, subject taking the rest, date 132.
                    var row = new Grid { ColumnDefinitions = new ColumnDefinitions("28,168,*,132") };
                    var chk = DarkMini(_mailPick.Contains(id) ? "☑" : "☐"); int mid = id;
                    // Toggling one checkbox re-renders the whole screen, which costs another
                    // server round trip.
                    chk.Click += (_, __) => { if (_mailPick.Contains(mid)) _mailPick.Remove(mid); else _mailPick.Add(mid); _ = RenderMail(); };
                    row.Children.Add(chk);
                    Cell(row, fromTo, 1, unread); Cell(row, JsonFields.S(m, "subject"), 2, unread);
                    Cell(row, ShortWhen(JsonFields.S(m, "when")), 3, false, TextAlignment.Right);
                    // The open message gets a tinted background and a 3 px left accent. Other rows
                    // are white when unread and grey when read.
                    var line = new Border { Background = mid == _mailId ? BrushOf("#F5F3FF") : (unread ? (IBrush)Brushes.White : BrushOf("#F8FAFC")),
                        BorderBrush = mid == _mailId ? BrushOf("#7C3AED") : BrushOf("#F1F5F9"), BorderThickness = new Thickness(mid == _mailId ? 3 : 0, 0, 0, 1),
                        Padding = new Thickness(2,5),
                        Cursor = new Cursor(StandardCursorType.Hand), Child = row };
                    // Any press with ClickCount of at least 1 opens the message, so a single click
                    // is enough.
                    line.PointerPressed += (_, pe) => { if (pe.ClickCount >= 1) { _mailId = mid; _ = LoadMessageAsync(mid); } };
                    list.Children.Add(line);
                }
                var listWrap = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0,0,0,1),
                    Child = new ScrollViewer { Content = list } };
                var split = new Border { Background = BrushOf("#94A3B8"), Height = 6, Cursor = new Cursor(StandardCursorType.SizeNorthSouth) };
                ToolTip.SetTip(split, "Drag to resize");
                // The list height comes from _mailSplit, so a dragged size survives re-renders.
                var listRow = new RowDefinition { Height = new GridLength(_mailSplit) };
                var right = new Grid(); // the container the drag splitter resizes
                right.RowDefinitions.Add(listRow);
                right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                right.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                // Drag state is local to this render and is lost when the screen is rebuilt.
                bool drag = false; double dragY = 0.0, dragH = _mailSplit;
                // Records the start point in window coordinates and the starting height. Capturing
                // the pointer keeps moves arriving after it leaves the 6 px bar.
                split.PointerPressed += (_, pe) => { drag = true; dragY = pe.GetPosition(this).Y; dragH = _mailSplit; pe.Pointer.Capture(split); };
                split.PointerMoved += (_, pe) => { if (!drag) return;
                    double dy = pe.GetPosition(this).Y - dragY;
                    // Height is the start height plus the drag distance, clamped to 90..640, e.g.
                    // 300 dragged up 250 gives 50, which clamps to 90.
                    _mailSplit = Math.Max(90.0, Math.Min(640.0, dragH + dy));
                    listRow.Height = new GridLength(_mailSplit); };
                // Releases the capture taken on press so other controls receive the pointer again.
                split.PointerReleased += (_, pe) => { drag = false; pe.Pointer.Capture(null!); };
                // Empty-state placeholder. The Tag marks this pane as the reader.
                var reader = new Border { Tag = "reader", Background = Brushes.White, Padding = new Thickness(12),
                    Child = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 6, Children = {
                        new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(14), Background = BrushOf("#F5F3FF"),
                            HorizontalAlignment = HorizontalAlignment.Center, Child = new TextBlock { Text = Ico(0xE0E6), FontFamily = IconFont, FontSize = 22,
                                Foreground = BrushOf("#7C3AED"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                        new TextBlock { Text = "Select a message", Foreground = BrushOf("#0F172A"), FontWeight = FontWeight.Bold, FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "or compose a new one to get started", Foreground = BrushOf("#334155"), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center } } } };
                right.Children.Add(listWrap);
                Grid.SetRow(split, 1); right.Children.Add(split);
                Grid.SetRow(reader, 2); right.Children.Add(reader);
                Grid.SetColumn(right, 1); body.Children.Add(right);
            } // end right column
            var msgSheet = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Margin = new Thickness(8, 6, 8, 8), ClipToBounds = true, Child = body }; // sheet inside the container
            Grid.SetRow(msgSheet, 1); root.Children.Add(msgSheet);

            // The old tree is swapped out only after the new one is fully built, so the screen is
            // never drawn half-built.
            _host.Children.Clear(); _host.Children.Add(root);
            // Reopens the previously open message so the reading pane survives searches,
            // selections and folder refreshes.
            if (_mailId > 0) await LoadMessageAsync(_mailId);
        }
    }
}
