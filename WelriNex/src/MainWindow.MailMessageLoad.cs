using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches one message and rebuilds the reader pane for it. It returns without drawing anything
    /// if no host child or reader border is found, though the fetch has already happened by then.
    /// </summary>
    private async Task LoadMessageAsync(int id)
    {
        var r = await _api.Call("mail_get", new Dictionary<string, object?> { { "id", id } });
        // If the response has no "message" property, m stays a default JsonElement and every field
        // below is read from that.
        var m = r.TryGetProperty("message", out var mm) ? mm : default;
        if (_host == null || _host.Children.Count == 0 || _host.Children[0] is not Control ct) return;
        var border = FindReader(ct);
        if (border == null) return;
        var body = JsonFields.S(m, "body");
        // A reply goes to the original sender's address.
        var to = JsonFields.S(m, "from_email");
        var subject = JsonFields.S(m, "subject");
        var reply = HubPill("Reply",   "#334155", "#FFFFFF", "#E2E8F0", 0xE15E);
        var fwd   = HubPill("Forward", "#334155", "#FFFFFF", "#E2E8F0", 0xE154);
        var prt   = HubPill("Print",   "#334155", "#FFFFFF", "#E2E8F0", 0xE8AD);
        // Inside trash the button deletes permanently; anywhere else it moves the message to
        // trash.
        var rm    = HubPill(_mailFolder == "trash" ? "Delete forever" : "Delete", "#DC2626", "#FFFFFF", "#FECACA", 0xE872);
        reply.Click += (s, e) => OpenCompose(to, "Re: " + subject, body + "\n\n——\n", 0);
        fwd.Click   += (s, e) => OpenCompose("", "Fwd: " + subject, body + "\n\n—— Forwarded ——\n", 0);
        // Printed the way the full-page message view prints (MainWindow.MailMessageView.cs).
        prt.Click += (s, e) => PrintPlain(subject.Length == 0 ? "Message" : subject,
            JsonFields.S(m, "from_name") + " <" + JsonFields.S(m, "from_email") + ">\nTo: " + JsonFields.S(m, "to") + "\n" + JsonFields.S(m, "when") + "\n\n" + body);
        int mid = id;
        // The target is taken from _mailFolder when the button is clicked, while the label above
        // was chosen when the pane was built.
        rm.Click += async (s, e) => await ConfirmMailMoveId(mid, _mailFolder == "trash" ? "delete" : "trash", true);
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(reply); row.Children.Add(fwd); row.Children.Add(prt);
        if (_mailFolder == "trash")
        {
            var restore = HubPill("Restore", "#047857", "#FFFFFF", "#A7F3D0", 0xE5D5);
            restore.Click += async (s, e) => await ConfirmMailMoveId(id, "inbox", true);
            row.Children.Add(restore);
        }
        row.Children.Add(rm);
        var foldersRow = new WrapPanel { Orientation = Orientation.Horizontal };
        foldersRow.Children.Add(new TextBlock { Text = "Move to", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 6, 0) });
        // The Edit pill goes into the action row after Delete, not into the "Move to" row.
        if (_mailFolder == "drafts")
        {
            var edit = HubPill("Edit", "#6D28D9", "#FFFFFF", "#DDD6FE", 0xE3C9);
            edit.Click += (s, e) => OpenCompose(JsonFields.S(m, "to"), subject, body, id);
            row.Children.Add(edit);
        }
        foreach (var f in _mailFolders)
        {
            var slug = JsonFields.S(f, "slug");
            // Skips the folder being viewed and any folder without a slug, so a message is never
            // offered a move to where it already is.
            if (slug == _mailFolder || string.IsNullOrEmpty(slug)) continue;
            var name = JsonFields.S(f, "name");
            var fb = new Button { Content = new TextBlock { Text = name, Foreground = BrushOf("#111827"), FontWeight = FontWeight.Bold, FontSize = 11 }, Background = Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(1.5d), CornerRadius = new CornerRadius(8d), Padding = new Thickness(8d, 4d), Margin = new Thickness(0, 4, 6, 0) };
            var dest = slug;
            fb.Click += async (s, e) => await ConfirmMailMoveId(id, dest, false);
            foldersRow.Children.Add(fb);
        }
        var stack = new System.Collections.Generic.List<JsonElement>();
        // Prefers the live "mail_file" attachment list. If that call throws for any reason, it
        // falls back to the list embedded in the message.
        try
        {
            var fr = await _api.Call("mail_file", new Dictionary<string, object?> { { "op", "list" }, { "message_id", id } });
            stack = JsonFields.List(fr, "attachments");
        }
        catch
        {
            stack = JsonFields.List(m, "attachments");
        }
        var att = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var a in stack)
        {
            var aid = JsonFields.I(a, "id"); var aname = JsonFields.S(a, "name");
            // An attachment without a positive id is still listed but disabled. An empty name is
            // shown as "Attachment".
            var ab = new Button { Content = new TextBlock { Text = aname.Length > 0 ? aname : "Attachment", Foreground = BrushOf("#5B21B6"), FontWeight = FontWeight.Bold, FontSize = 11 }, Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#5B21B6"), BorderThickness = new Thickness(1d), CornerRadius = new CornerRadius(8d), Padding = new Thickness(8d, 4d), Margin = new Thickness(0, 4, 6, 0), IsEnabled = aid > 0 };
            var snapId = aid;
            var snapName = aname;
            // Fetched and opened the way the full-page message view opens attachments (MainWindow.MailMessageView.cs).
            ab.Click += async (s, e) => await Guard(async () =>
            {
                var c = await _api.Call("mail_file", new Dictionary<string, object?> { { "op", "get" }, { "id", snapId } });
                string fileName = JsonFields.S(c, "filename");
                await OpenServerPdf(JsonFields.S(c, "pdf_base64"), fileName.Length > 0 ? fileName : snapName);
            });
            att.Children.Add(ab);
        }
        var p = new StackPanel { Spacing = 6 };
        p.Children.Add(new TextBlock { Text = subject.Length == 0 ? "(no subject)" : subject, FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = JsonFields.S(m, "from_name") + "  <" + JsonFields.S(m, "from_email") + ">", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = "To  " + JsonFields.S(m, "to"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        p.Children.Add(new TextBlock { Text = JsonFields.S(m, "when"), FontSize = 11, Foreground = BrushOf("#475569") });
        p.Children.Add(row);
        p.Children.Add(foldersRow);
        p.Children.Add(att);
        p.Children.Add(new Border { Height = 1, Background = BrushOf("#E2E8F0"), Margin = new Thickness(0, 4) });
        p.Children.Add(new TextBlock { Text = body, FontSize = 13, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
        // Horizontal scrolling is disabled so the wrapping text blocks wrap to the pane width
        // instead of growing sideways.
        border.Child = new ScrollViewer { Content = p, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        await RefreshChrome();
    }

    // The mail screen's reading pane: the border tagged "reader" under root.
    private static Border? FindReader(Control root)
    {
        if (root is Border { Tag: "reader" } b) return b;
        foreach (var child in root.GetLogicalChildren())
            if (child is Control c && FindReader(c) is { } found) return found;
        return null;
    }

    // A rounded action pill of the reading pane: icon and label.
    private static Button HubPill(string label, string fg, string bg, string border, int icon) => new Button
    {
        Background = BrushOf(bg), BorderBrush = BrushOf(border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(99),
        Padding = new Thickness(10, 4), Margin = new Thickness(0, 4, 6, 0), Cursor = new Cursor(StandardCursorType.Hand),
        Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children =
        {
            new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 13, Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center },
        } },
    };

    // Moves one message: "trash" and "delete" (forever) go through mail_delete, "inbox" out of
    // trash is a restore, any other folder a move. With ask, the user confirms first.
    private async Task ConfirmMailMoveId(int id, string dest, bool ask)
    {
        string what = dest == "delete" ? "Delete this message forever?" : dest == "trash" ? "Move this message to trash?"
            : _mailFolder == "trash" && dest == "inbox" ? "Put this message back in the inbox?" : "Move this message?";
        if (ask && !await ClConfirm(what)) return;
        if (dest is "delete" or "trash")
            await _api.Call("mail_delete", new Dictionary<string, object?> { { "id", id }, { "forever", dest == "delete" ? 1 : 0 } });
        else if (_mailFolder == "trash" && dest == "inbox")
            await _api.Call("mail_restore", new Dictionary<string, object?> { { "id", id } });
        else
            await _api.Call("mail_move", new Dictionary<string, object?> { { "id", id }, { "folder", dest } });
        _mailId = 0;
        await RefreshChrome();
        await RenderMail();
    }
}
