using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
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
        reply.Click += async (s, e) => await DeliverMail(to, "Re: " + subject, body + "\n\n——\n", "reply", id, false);
        fwd.Click   += async (s, e) => await DeliverMail("", "Fwd: " + subject, body + "\n\n—— Forwarded ——\n", "forward", id, false);
        prt.Click += async (s, e) =>
        {
            try
            {
                var path = await _api.ExportMessage(id);
                await ExportMessageToPdfAsync(id, path);
                await ShowMailSendResult("Nana saved your Mail PDF at:\n\n" + path, true);
            }
            catch (Exception x) { await ShowMailSendResult("Nana could not create the PDF. Nothing was sent to the printer.\n\n" + x.Message, false); }
        };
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
            edit.Click += async (s, e) => await BeginEditDraft(id);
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
            ab.Click += async (s, e) => { try { var path = await _api.DownloadMailAttachment(snapId, snapName); await ConfirmLocalFileAction("Nana saved that attachment at:\n\n" + path + "\n\nWould you like to view, hear, edit, or print it?", path); } catch (Exception x) { await ShowMailSendResult("Could not download that attachment.\n\n" + x.Message, false); } };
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
}
