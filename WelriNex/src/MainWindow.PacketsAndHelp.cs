/*
 * Builds the marketing packet page and the help and support page inside the window's host panel.
 * Every server request from them goes through RunJsonAsync as a command-line style argument list,
 * which becomes an action, an op and a key dictionary for _api.Call. DeskMsg then turns the
 * outcome into one line of text. The packet page shows slots as cards, and its editor and send
 * dialogs each work on one slot key, calling ReloadPackets after successful changes. The help page
 * hands its controls to a HelpPageState object, whose methods do the searching, chat and ticket
 * work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The desk's command-line calls ("--json project <command> --key value ..."), onto the desktop_api
    // actions that do those jobs: packets and packet-* to packet, desk-* to helpdesk, with the options
    // as keys. A file named on the line is read (upload) or written (download) here; a refusal comes
    // back as ok = false with the server's text, as the tool's did.
    private async Task<(bool ok, string msg, System.Text.Json.JsonElement? data)> RunJsonAsync(string? stdin, params string[] args)
    {
        // The first two arguments ("--json", "project") are never read, and the command is always
        // the third, so every caller must pass at least three.
        string command = args[2];
        var keys = new Dictionary<string, object?>();
        var slots = new List<string>();
        string? file = null;
        // An argument that does not start with "--" is taken as the file path, and a later one
        // replaces an earlier one. Otherwise the next argument is consumed as the value, or ""
        // when the key comes last. For example, "--slot a --slot b" leaves slots = [a, b] and
        // keys["slot"] = "b".
        for (int i = 3; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--")) { file = args[i]; continue; }
            string key = args[i][2..], value = i + 1 < args.Length ? args[++i] : "";
            if (key == "slot") slots.Add(value);
            keys[key] = value;
        }
        // Only a send carries the list of every --slot given; the other commands use the single
        // last slot value.
        if (command == "packet-send") keys["slots"] = slots;
        // An upload sends the file's bytes inline as Base64 together with its bare name. A missing
        // or empty path throws here, before any server call, and that exception reaches the
        // caller.
        if (command == "packet-upload" && file != null)
        {
            keys["filename"] = Path.GetFileName(file);
            keys["data_base64"] = Convert.ToBase64String(await File.ReadAllBytesAsync(file));
        }
        // Any command not listed maps to the packet action with its "packet-" prefix removed, so
        // "packet-save" becomes op "save" and "packet-upload" becomes "upload".
        var (action, op) = command switch
        {
            "packets" => ("packet", "list"),
            "desk-search" => ("helpdesk", "search"),
            "desk-resolve" => ("helpdesk", "article"),
            "desk-chat" => ("helpdesk", "chat"),
            "desk-ticket" => ("helpdesk", "create_ticket"),
            "desk-tickets" => ("helpdesk", "my_tickets"),
            _ => ("packet", command["packet-".Length..])
        };
        keys["op"] = op;
        // Only MvAuthException is turned into a failed result; any other exception from the call
        // or the file write propagates to the caller.
        try
        {
            var data = await _api.Call(action, keys);
            // The download writes the file only after the call succeeded, decoding the reply's
            // pdf_base64 field into the chosen path.
            if (command == "packet-download" && file != null)
                await File.WriteAllBytesAsync(file, Convert.FromBase64String(JsonFields.S(data, "pdf_base64")));
            return (true, "", data);
        }
        // The server's text rides in data too, where DeskMsg reads it.
        catch (MvAuthException ex) { return (false, ex.Message, System.Text.Json.JsonSerializer.SerializeToElement(new { error = ex.Message })); }
    }

    // Packets light mini page: edit, upload (pdf or image), send.
    private void PaintPackets(System.Text.Json.JsonElement data)
    {
        // With no host panel there is nowhere to draw, so the page is not painted.
        if (_host == null) return;
        var slots = JsonFields.List(data, "slots");
        var topbar = ToolRow(
            DeskGhost("Print all packets", ShowMarketingPrintDirect),
            DeskGhost("Save all PDFs", new PacketSlotEditor { Owner = this }.SaveAllPdfs),
            DeskBtn("Add packet", "#6D28D9", ShowAddPacketDialog));
        var grid = new WrapPanel();
        if (slots.Count == 0)
            grid.Children.Add(new TextBlock { Text = "No packets yet.", Foreground = BrushOf("#64748B"), Margin = new Thickness(8) });
        foreach (var s in slots)
        {
            // Clone detaches the slot from its parsed document, so the Edit and Send handlers can
            // still read it after that document is disposed.
            var snap = s.Clone();
            var card = new Border
            {
                Width = 220, Margin = new Thickness(0, 0, 10, 10),
                Background = Brushes.White, BorderBrush = BrushOf("#DDD6FE"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10),
            };
            var p = new StackPanel { Spacing = 6 };
            p.Children.Add(PacketThumb(snap));
            p.Children.Add(new TextBlock { Text = JsonFields.S(snap, "title"), FontWeight = FontWeight.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#0F172A") });
            p.Children.Add(new TextBlock { Text = JsonFields.S(snap, "blurb"), FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap, MaxHeight = 48 });
            // The file line shows the stored file name only when has_file is true.
            p.Children.Add(new TextBlock { Text = JsonFields.B(snap, "has_file") ? JsonFields.S(snap, "file_name") : "No file yet", FontSize = 11, Foreground = BrushOf("#6D28D9"), TextWrapping = TextWrapping.Wrap });
            p.Children.Add(ToolRow(
                DeskBtn("Edit", "#334155", async () => { OpenPacketEditor(snap); await System.Threading.Tasks.Task.CompletedTask; }),
                DeskBtn("Send", "#0369A1", async () => { OpenPacketSend(snap); await System.Threading.Tasks.Task.CompletedTask; })));
            card.Child = p;
            grid.Children.Add(card);
        }
        // The host is cleared right before the new shell is added, so this page replaces whatever
        // screen was showing.
        _host.Children.Clear();
        _host.Children.Add(DeskShell("Marketing", $"{slots.Count} packets", topbar, new ScrollViewer { Content = grid }));
    }

    private void OpenPacketEditor(System.Text.Json.JsonElement slot)
    {
        // Every button in this dialog sends this slot key; the other slot fields only seed the
        // controls.
        var key = JsonFields.S(slot, "slot");
        var title = new TextBox { Text = JsonFields.S(slot, "title"), Watermark = "Name", MinHeight = 34 };
        var blurb = new TextBox { Text = JsonFields.S(slot, "blurb"), Watermark = "What this piece is", AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap };
        var welcome = new CheckBox { Content = "Include with a welcome email", IsChecked = JsonFields.B(slot, "welcome") };
        var file = new TextBlock { Text = JsonFields.B(slot, "has_file") ? JsonFields.S(slot, "file_name") : "No file yet", Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap };
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#047857") };
        var win = DeskWindow("Edit packet", 480, 520);

        // Reloads the packet list without awaiting it, so the main page catches up with changes
        // while the dialog stays open.
        void Refresh() { _ = ReloadPackets(); }

        var upload = DeskBtn("Upload PDF or image", "#6D28D9", async () =>
        {
            var f = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Pick the packet file", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Packet files") { Patterns = new[] { "*.pdf", "*.png", "*.jpg", "*.jpeg" } }, FilePickerFileTypes.All },
            });
            // An empty pick means the picker was dismissed, so nothing is sent.
            if (f.Count == 0) { note.Text = "Cancelled."; return; }
            // A storage item with no local path gives "". RunJsonAsync still takes that as the
            // file, fails to read it, and the catch below reports the error.
            var path = f[0].TryGetLocalPath() ?? "";
            try
            {
                // The welcome box's current state is sent along with the upload, even if Save was
                // never pressed.
                var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packet-upload", "--slot", key, path, "--welcome", welcome.IsChecked == true ? "true" : "false");
                note.Text = DeskMsg(ok, data, "Packet stored.", "Could not use that file.");
                // The file label changes to the picked name only when the server accepted the
                // file.
                file.Text = ok ? Path.GetFileName(path) : "No file yet";
                if (ok) Refresh();
            }
            catch (Exception ex) { note.Text = "That did not finish: " + ex.Message; }
        });
        var download = DeskGhost("Download", async () =>
        {
            // The suggested name is the company plus the title as typed now, falling back to the
            // key only when the title is null. Characters not allowed in file names become '_', so
            // title "A/B" with an empty company gives " - A_B.pdf".
            var p = $"{DeskCompany()} - {title.Text ?? key}.pdf";
            foreach (var inv in Path.GetInvalidFileNameChars()) p = p.Replace(inv, '_');
            var f = await win.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions { Title = "Download the packet", SuggestedFileName = p, DefaultExtension = "pdf" });
            // A null result means the save picker was cancelled.
            if (f == null) { note.Text = "Cancelled."; return; }
            var path = f.TryGetLocalPath() ?? "";
            try
            {
                var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packet-download", "--slot", key, path);
                note.Text = DeskMsg(ok, data, "Saved to that file.", "Could not download it.");
            }
            catch (Exception ex) { note.Text = "That did not finish: " + ex.Message; }
        });
        // On success the file label resets, while the dialog stays open for further edits.
        var remove = DeskGhost("Remove file", async () =>
        {
            var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packet-remove", "--slot", key);
            note.Text = DeskMsg(ok, data, "File removed.", "Could not remove it.");
            if (ok) { file.Text = "No file yet"; Refresh(); }
        });
        var save = DeskBtn("Save", "#059669", async () =>
        {
            // Title, welcome flag and blurb are sent together; empty boxes go as empty strings
            // rather than being left out.
            var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packet-save", "--slot", key, "--title", title.Text ?? "", "--welcome", welcome.IsChecked == true ? "true" : "false", "--blurb", blurb.Text ?? "");
            note.Text = DeskMsg(ok, data, "Saved.", "Could not save it.");
            if (ok) Refresh();
        });
        var delete = DeskBtn("Delete packet", "#BE123C", async () =>
        {
            // A declined confirmation returns before any request is made.
            if (!await ConfirmAsync(win, $"Delete packet {key}? Its file goes too.", "Delete packet")) { note.Text = "Nothing was deleted."; return; }
            var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packet-delete", "--slot", key);
            note.Text = DeskMsg(ok, data, "Deleted.", "Could not delete it.");
            // The dialog closes only after a successful delete, and the list is then reloaded.
            if (ok) { win.Close(); Refresh(); }
        });

        var body = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        body.Children.Add(title);
        body.Children.Add(blurb);
        body.Children.Add(welcome);
        body.Children.Add(file);
        body.Children.Add(ToolRow(upload, download, remove));
        body.Children.Add(ToolRow(save, delete));
        body.Children.Add(note);
        win.Content = new ScrollViewer { Content = body };
        Pop(win);
    }

    private void OpenPacketSend(System.Text.Json.JsonElement slot)
    {
        var win = DeskWindow("Send packet", 520, 560);
        var to = new TextBox { Watermark = "Email", MinHeight = 34 };
        var name = new TextBox { Watermark = "Their name", MinHeight = 34 };
        var subject = new TextBox { Text = JsonFields.S(slot, "title"), MinHeight = 34 };
        var body = new TextBox { Text = $"Hi,\n\nPlease find our {JsonFields.S(slot, "title")} attached.\n\nThank you,\n{_companyName}\n", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140 };
        var picks = new StackPanel { Spacing = 4 };
        var boxes = new List<(string key, CheckBox box)>();
        // The checkbox list fills in asynchronously after the dialog is built. The slot this
        // dialog was opened for starts checked, matched by slot key, and slots without a file get
        // a "(no file yet)" suffix.
        Guard(async () =>
        {
            var (ok, _, data) = await RunJsonAsync(null, "--json", "project", "packets");
            // If the list cannot be loaded, the dialog shows no checkboxes and a send attaches
            // nothing.
            if (!ok || !data.HasValue) return;
            foreach (var s in JsonFields.List(data.Value, "slots"))
            {
                var c = new CheckBox { Content = JsonFields.S(s, "title") + (JsonFields.B(s, "has_file") ? "" : "  (no file yet)"), IsChecked = JsonFields.S(s, "slot") == JsonFields.S(slot, "slot") };
                boxes.Add((JsonFields.S(s, "slot"), c));
                picks.Children.Add(c);
            }
        });
        var note = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Declared before assignment so the click handler can refer to its own button to disable
        // it.
        Button? send = null;
        send = DeskBtn("Send attached", "#0369A1", async () =>
        {
            var picked = new List<string>();
            // The checked boxes are read at click time, so a click before the list has loaded
            // sends no slots.
            foreach (var (k, c) in boxes) if (c.IsChecked == true) picked.Add(k);
            var args = new List<string> { "--json", "project", "packet-send", "--to", to.Text ?? "", "--name", name.Text ?? "", "--subject", subject.Text ?? "", "--body", body.Text ?? "" };
            foreach (var k in picked) { args.Add("--slot"); args.Add(k); }
            // Disabling the button stops a second send while this one runs; the finally block
            // re-enables it whether the send worked, failed or threw.
            send!.IsEnabled = false;
            note.Foreground = BrushOf("#475569"); note.Text = "Sending…";
            try
            {
                var (ok, _, data) = await RunJsonAsync(null, args.ToArray());
                note.Foreground = BrushOf(ok ? "#047857" : "#BE123C");
                // The count is the number of checked boxes, so two checked gives "Sent, with 2
                // file(s) attached."
                note.Text = DeskMsg(ok, data, $"Sent, with {picked.Count} file(s) attached.", "Could not send it.");
                if (ok) win.Close();
            }
            catch (Exception ex) { note.Foreground = BrushOf("#BE123C"); note.Text = "The send button hit an error: " + ex.Message; }
            finally { send!.IsEnabled = true; }
        });

        var panel = new StackPanel { Margin = new Thickness(16), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = "The checked pieces are attached as the real files.", FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(to);
        panel.Children.Add(name);
        panel.Children.Add(subject);
        panel.Children.Add(body);
        panel.Children.Add(picks);
        panel.Children.Add(send);
        panel.Children.Add(note);
        win.Content = new ScrollViewer { Content = panel };
        Pop(win);
    }

    private Control BeginHelp()
    {
        // The loader receives the current _deskScreen value as its token.
        var token = _deskScreen;
        // Guard is given the loader's StartSearch, while the placeholder shell below is returned
        // at once for the caller to show.
        Guard(new HelpLoader { WindowOwner = this, token = token }.StartSearch);
        return DeskShell("Help & Support", "Articles, chat, and your tickets.", null,
            new TextBlock { Text = "Loading help…", Margin = new Thickness(12), Foreground = BrushOf("#64748B") });
    }

    private void PaintHelp(System.Text.Json.JsonElement data, string chatLog)
    {
        // Local helper that wraps a section in a white rounded card with a bold title, a grey
        // blurb and the given body.
        Border Card(string title, string blurb, Control body)
        {
            var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(14) };
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
            stack.Children.Add(new TextBlock { Text = blurb, FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(body);
            card.Child = stack;
            return card;
        }

        if (_host == null) return;
        var search = new TextBox { Watermark = "Search articles", MinHeight = CalSlot, Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        var articles = new StackPanel { Spacing = 6 };
        // The page's controls, which the desktop_api handlers (HelpPageState) read.
        var st = new HelpPageState { WindowOwner = this, search = search, articles = articles };
        // The article list is first drawn from the data passed in, before any search is made.
        st.RenderArticles(data);
        // Key presses in the search box are handled by the state object.
        search.KeyDown += st.OnKeyDown;
        var go = DeskBtn("Search", "#6D28D9", st.SearchArticles);

        var chatBox = new TextBox { Watermark = "Ask in plain language", AcceptsReturn = true, MinHeight = 72, TextWrapping = TextWrapping.Wrap, Background = Brushes.White, Foreground = BrushOf("#0F172A") };
        // A chat log passed in from an earlier paint is shown again; otherwise a hint fills the
        // card.
        var chatOut = new TextBlock { Text = chatLog.Length > 0 ? chatLog : "Answers stay on this card.", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = BrushOf("#1E293B") };
        var ask = DeskBtn("Ask", "#6D28D9", async () =>
        {
            var q = (chatBox.Text ?? "").Trim();
            // A blank or whitespace-only question is refused here, without calling SendChat.
            if (q.Length == 0) { chatOut.Text = "Ask something first."; return; }
            await st.SendChat();
        });

        var subject = new TextBox { Watermark = "Short subject", MinHeight = 34, Background = Brushes.White, Foreground = BrushOf("#0F172A") };
        var desc = new TextBox { Watermark = "What happened, and what you already tried", AcceptsReturn = true, MinHeight = 80, TextWrapping = TextWrapping.Wrap, Background = Brushes.White, Foreground = BrushOf("#0F172A") };
        // Priority starts at "normal", out of four fixed levels.
        var priority = new ComboBox { ItemsSource = new[] { "low", "normal", "high", "urgent" }, SelectedItem = "normal", MinHeight = 34 };
        var ticketNote = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#047857") };
        var send = DeskBtn("Create ticket", "#B45309", async () =>
        {
            // Both the subject and the description must hold non-blank text before a ticket is
            // requested.
            if (string.IsNullOrWhiteSpace(subject.Text) || string.IsNullOrWhiteSpace(desc.Text)) { ticketNote.Text = "A subject and a description can do it."; return; }
            await st.CreateTicket();
            // Both boxes are cleared once CreateTicket returns, whatever it reported.
            subject.Text = ""; desc.Text = "";
        });
        var mine = DeskGhost("My tickets", st.LoadMyTickets);
        // The chat and ticket controls are set on the state object here, before the page is shown,
        // so they are in place before any of its buttons can be clicked.
        st.chatBox = chatBox; st.chatOut = chatOut; st.subject = subject; st.desc = desc; st.priority = priority; st.ticketNote = ticketNote;

        var leftBody = new StackPanel { Spacing = 8 };
        // With columns "*,8,Auto", the search box fills the free width, an 8-pixel gap follows,
        // and the button sizes to its content.
        leftBody.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,Auto"), Children = {
            search, (Control)go } });
        leftBody.Children.Add(articles);
        var left = Card("Articles", "Published guides for the office. Search, then open one.", leftBody);
        // The button is moved to column 2 after being added; the search box stays in column 0 by
        // default.
        Grid.SetColumn(go, 2);

        var rightBody = new StackPanel { Spacing = 8 };
        rightBody.Children.Add(chatBox);
        rightBody.Children.Add(ask);
        var chatCard = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), MinHeight = 72, Child = chatOut };
        rightBody.Children.Add(chatCard);
        var right = Card("Ask", "A short answer from the help articles. It does not open a ticket.", rightBody);

        var thirdBody = new StackPanel { Spacing = 8 };
        thirdBody.Children.Add(subject);
        thirdBody.Children.Add(priority);
        thirdBody.Children.Add(desc);
        thirdBody.Children.Add(send);
        thirdBody.Children.Add(ticketNote);
        var third = Card("Open a ticket", "Use this when a person needs to look. Your tickets stay in My tickets.", thirdBody);

        // The left column gets 1.3 shares of the free width to the right column's 1, with a
        // 16-pixel gutter between them.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("1.3*,16,*") };
        columns.Children.Add(left);
        var cell = new StackPanel { Spacing = 12 };
        cell.Children.Add(right);
        cell.Children.Add(third);
        Grid.SetColumn(cell, 2);
        columns.Children.Add(cell);

        var page = new Border { Background = BrushOf("#F4F7FB"), CornerRadius = new CornerRadius(16), Padding = new Thickness(16) };
        var pageBody = new StackPanel { Spacing = 12 };
        var topbar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        topbar.Children.Add(new TextBlock { Text = "Find an article, ask a question, or open a ticket.", FontSize = 13, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        topbar.Children.Add(mine);
        pageBody.Children.Add(topbar);
        pageBody.Children.Add(columns);
        page.Child = pageBody;
        // My tickets sits in the Auto column at the right end of the top bar.
        Grid.SetColumn(mine, 1);

        _host.Children.Clear();
        _host.Children.Add(DeskShell("Help & Support", "Guides and a person, on a light desk.", null, new ScrollViewer { Content = page }));
    }

    // The desk's one-line outcome: the success text, or on failure the server's own message when it sent one.
    private static string DeskMsg(bool ok, System.Text.Json.JsonElement? data, string okText, string failText)
    {
        // Success always shows the caller's own text, whatever the reply held.
        if (ok) return okText;
        // Only an object reply is searched, with "message" taking precedence over "error"; the
        // {error = ...} object built for a refused call lands on "error". With neither field, or
        // with a null or non-object reply, the caller's failure text is used.
        if (data is { ValueKind: System.Text.Json.JsonValueKind.Object } d)
        {
            var m = JsonFields.S(d, "message");
            if (m.Length == 0) m = JsonFields.S(d, "error");
            if (m.Length > 0) return m;
        }
        return failText;
    }

    /// <summary>
    /// A null company name becomes "", so file names and text built from it never contain null.
    /// </summary>
    private string DeskCompany() => _companyName ?? "";
}
