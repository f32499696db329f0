/*
 * Builds the mail screens of the main window from JSON message objects: one clickable list row per
 * message, and a full reading view for a single message. Rows and the view read and change the
 * shared fields `_mailId`, `_mailPick` and `_mailFolder`, then await `RenderMail` inside `Guard`
 * so the page is rebuilt from the new state. Delete and move actions call `_api.Call` first and
 * only then reset `_mailId` to 0 and re-render, so the screen returns to the list after the server
 * call completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using R = System.Text.RegularExpressions.Regex;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>A row: From · Subject · Date, a pick box and a delete button. Rows click into the message view.</summary>
    private void MailItem(Avalonia.Controls.Panel list, JsonElement m)
    {
        // Four columns: 430 px for the sender, the remaining width for the subject, 130 px for the
        // date, and a shared 200 px column for the pick box and the delete button.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("430,*,130,200"), Margin = new Thickness(0,3), Height=70 };
        int mid = JsonFields.I(m, "id");
        // Only a missing subject gets the placeholder text; an empty subject stays empty and
        // `AddCell` shows "—" instead.
        string subject = JsonFields.S(m, "subject") ?? "(No subject)";
        
        // `AddCell` adds its text block to `row`. Empty text becomes "—" so the cell still shows a
        // marker, and ellipsis trimming keeps long text inside its fixed-width column.
        void AddCell(string text, int col, bool bold, TextAlignment align) {
            var tb = new TextBlock {
                Text = text.Length == 0 ? "—" : text,
                FontSize = 12.0,
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                Foreground = BrushOf(bold ? "#0F172A" : "#334155"),
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = align,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(4, 0),
            };
            Grid.SetColumn(tb, col);
            row.Children.Add(tb);
        }
        
        // A missing sender name becomes "" here, so the cell shows "—".
        AddCell(JsonFields.S(m, "from_name") ?? "", 0, true, TextAlignment.Left);           
        AddCell(subject, 1, false, TextAlignment.Left);                           
        AddCell(JsonFields.S(m, "when") ?? "", 2, false, TextAlignment.Right);           

        // Make the whole row clickable
        row.Cursor = new Cursor(StandardCursorType.Hand);
        // The loop walks from the pressed element up through its parents until it reaches the row.
        // If it passes a Button, the press belonged to the delete button or to the pick box (an
        // Avalonia CheckBox is a ToggleButton, which is a Button), so the message does not open.
        row.PointerPressed += async (a, e) => {
            // Don't trigger if a button was clicked
            for (var src = e.Source as Control; src != null && src != row; src = src.Parent as Control)
                if (src is Button) return;
            // The chosen id is stored before the awaited re-render, which runs inside `Guard`.
            _mailId = mid;
            await Guard(RenderMail);
        };

        // Pick box
        var pick = new CheckBox { IsChecked = _mailPick.Contains(mid), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4,0) };
        Grid.SetColumn(pick, 3);
        pick.Click += async (a, b) => {
            // `Add` returns false when `mid` is already picked, and then it is removed instead, so
            // each click toggles the pick. For example, clicking twice leaves the set unchanged.
            if (!_mailPick.Add(mid)) _mailPick.Remove(mid);
            await Guard(RenderMail);
        };
        row.Children.Add(pick);

        // Delete button
        var del = new Button {
            Content = "🗑", Width = 40, Height = 30, FontSize = 12, Margin = new Thickness(4,0),
            Cursor = new Cursor(StandardCursorType.Hand),
            BorderThickness = new Thickness(0), Background = BrushOf(C.Rule), Foreground = BrushOf(C.Sub),
            CornerRadius = new CornerRadius(15), HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right
        };
        // The delete button shares column 3 with the pick box; its right alignment places it at
        // the far end of that column.
        Grid.SetColumn(del, 3);
        del.Click += async (a, b) => { 
            // `forever` is 1 only while the trash folder is open and 0 in every other folder. The
            // id is cleared before `RefreshChrome` and `RenderMail` run, in that order.
            await Guard(async () => { await _api.Call("mail_delete", new Dictionary<string, object?> { { "id", mid }, { "forever", _mailFolder == "trash" ? 1 : 0 } }); _mailId = 0; await RefreshChrome(); await RenderMail(); });
        };
        row.Children.Add(del);

        list.Children.Add(row);
    }

    /// <summary>Full-page mail view inside the page's right pane: the message with everything inline
    /// (recipients, the whole body, attachments) and its actions. The list goes blank until Back.</summary>
    private void ViewMessage(Avalonia.Controls.Panel pane, JsonElement m)
    {
        int mid = JsonFields.I(m, "id");
        string to   = JsonFields.S(m, "to") ?? "",        cc = JsonFields.S(m, "cc") ?? "", bcc = JsonFields.S(m, "bcc") ?? "";
        // The sender line is the name, two spaces, and the email in angle brackets. If both fields
        // are missing, it reads "  <>".
        string from = (JsonFields.S(m, "from_name") ?? "") + "  <" + (JsonFields.S(m, "from_email") ?? "") + ">";
        string subject  = JsonFields.S(m, "subject") ?? "(No subject)";
        string body     = JsonFields.S(m, "body") ?? "";

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        // back bar
        var bar = new Border { Background = BrushOf(C.PanelAlt), BorderThickness = new Thickness(0,0,0,1),
            BorderBrush = BrushOf("#E2E8F0"), Padding = new Thickness(10,6) };
        Grid.SetRow(bar, 0);
        var back = Frost("← Back", C.Blue, "#FFFFFF");
        // Back clears the selected id, then refreshes the chrome and re-renders, so the list view
        // returns.
        back.Click += async (a,e) => await Guard(async () => { _mailId = 0; await RefreshChrome(); await RenderMail(); });
        bar.Child = back;
        root.Children.Add(bar);

        // scrolling reading area
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = BrushOf(C.Page) };
        Grid.SetRow(sv, 1);
        var col = new StackPanel { Spacing = 10, Margin = new Thickness(18) };
        col.Children.Add(new TextBlock { Text = subject, FontSize = 17, FontWeight = FontWeight.Bold,
            Foreground = BrushOf(C.Ink), TextWrapping = TextWrapping.Wrap });
        col.Children.Add(new TextBlock { Text = "From: " + from, Foreground = BrushOf("#334155"), FontSize = 12.0, TextWrapping = TextWrapping.Wrap });
        col.Children.Add(new TextBlock { Text = "To: " + to, Foreground = BrushOf("#334155"), FontSize = 12.0, TextWrapping = TextWrapping.Wrap });
        // Cc and Bcc lines appear only when non-empty; the To line is always shown, even when it
        // is empty.
        if (cc.Length > 0)  col.Children.Add(new TextBlock { Text = "Cc: " + cc, Foreground = BrushOf("#334155"), FontSize = 12.0, TextWrapping = TextWrapping.Wrap });
        if (bcc.Length > 0) col.Children.Add(new TextBlock { Text = "Bcc: " + bcc, Foreground = BrushOf("#334155"), FontSize = 12.0, TextWrapping = TextWrapping.Wrap });
        col.Children.Add(new TextBlock { Text = JsonFields.S(m, "when") ?? "", Foreground = BrushOf(C.Sub), FontSize = 10.5 });
        col.Children.Add(new Border { Height = 1, Background = BrushOf("#E2E8F0"), Margin = new Thickness(0,6) });
        col.Children.Add(new TextBlock { Text = body, Foreground = BrushOf("#111827"), FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap, LineHeight = 19 });

        // The attachment section appears only when `links` is an array with at least one entry; a
        // missing property or any other JSON kind adds nothing.
        if (m.TryGetProperty("links", out var links) && links.ValueKind == JsonValueKind.Array && links.GetArrayLength() > 0)
        {
            col.Children.Add(new TextBlock { Text = "ATTACHMENTS (" + links.GetArrayLength() + ")",
                FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6C757D"),
                Margin = new Thickness(0,10,0,0) });
            foreach (var l in links.EnumerateArray())
            {
                int snapId = JsonFields.I(l, "id");
                // The label falls back from `file_name` to `attachment`, then to "file".
                string snapName = JsonFields.S(l, "file_name") ?? JsonFields.S(l, "attachment") ?? "file";
                var nameBtn = new Button { Content = "📎 " + snapName, Background = BrushOf("#FFFFFF"),
                    Foreground = BrushOf(C.Blue), Cursor = new Cursor(StandardCursorType.Hand),
                    Padding = new Thickness(8,6), Margin = new Thickness(0,2), HorizontalContentAlignment = HorizontalAlignment.Left,
                    BorderThickness = new Thickness(1), BorderBrush = BrushOf(C.Rule) };
                // A click fetches the attachment by its own id with op "get". The server's
                // `filename` is used when it is non-empty, otherwise the label name; `pdf_base64`
                // is passed to `OpenServerPdf` as returned.
                nameBtn.Click += async (a,e) => await Guard(async () => {
                    var c = await _api.Call("mail_file", new Dictionary<string, object?> { { "op", "get" }, { "id", snapId } });
                    string fileName = JsonFields.S(c, "filename") ?? "";
                    await OpenServerPdf(JsonFields.S(c, "pdf_base64"), fileName.Length > 0 ? fileName : snapName);
                });
                col.Children.Add(nameBtn);
            }
        }

        // Toolbar buttons row
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0,10,0,0) };
        
        // Reply button
        var reply = new Button { Content = "↩ Reply", Background = BrushOf(C.Blue), Foreground = BrushOf("#FFFFFF"),
            Cursor = new Cursor(StandardCursorType.Hand), Padding = new Thickness(10,6),
            VerticalContentAlignment = VerticalAlignment.Center };
        // Reply goes to the sender's email. "Re: " is added unless the subject already starts with
        // it in any case, so "re: Hi" stays as it is and "Hi" becomes "Re: Hi". The original body
        // is quoted below a divider, and the last argument is 0.
        reply.Click += (a,e) => OpenCompose(JsonFields.S(m, "from_email") ?? "", subject.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? subject : "Re: " + subject,
            "\n\n----- Original -----\n" + body, 0);
        btnRow.Children.Add(reply);
        
        // Forward button
        var fwd = new Button { Content = "➜ Forward", Background = BrushOf(C.Blue), Foreground = BrushOf("#FFFFFF"),
            Cursor = new Cursor(StandardCursorType.Hand), Padding = new Thickness(10,6),
            VerticalContentAlignment = VerticalAlignment.Center };
        // Forward leaves the recipient empty, applies the same case-insensitive prefix rule with
        // "Fwd:", and puts the original sender above the body.
        fwd.Click += (a,e) => OpenCompose("", subject.StartsWith("Fwd:", StringComparison.OrdinalIgnoreCase) ? subject : "Fwd: " + subject,
            "\n\n----- Forwarded -----\nFrom: " + (JsonFields.S(m,"from_name")??"") + " <" + (JsonFields.S(m,"from_email")??"") + ">\n" + body, 0);
        btnRow.Children.Add(fwd);
        
        // Print button
        var prt = new Button { Content = "🖨 Print", Background = BrushOf(C.Blue), Foreground = BrushOf("#FFFFFF"),
            Cursor = new Cursor(StandardCursorType.Hand), Padding = new Thickness(10,6),
            VerticalContentAlignment = VerticalAlignment.Center };
        // Only an empty subject falls back to the "Message" title here, since a null subject was
        // already replaced above.
        prt.Click += (a,e) => PrintPlain(subject=="" ? "Message" : subject,
            (JsonFields.S(m,"from_name")??"") + " <" + (JsonFields.S(m,"from_email")??"") + ">\nTo: " + (JsonFields.S(m,"to")??"") + "\n" +
            (JsonFields.S(m,"when")??"") + "\n\n" + body);
        btnRow.Children.Add(prt);

        // Delete button
        var del = Ghost("🗑 Delete");
        del.Cursor = new Cursor(StandardCursorType.Hand);
        del.Click += async (a,e) => await Guard(async () => {
            // Same delete as the list row: permanent only in trash. Afterwards `RefreshChrome`
            // runs before `RenderMail`.
            await _api.Call("mail_delete", new Dictionary<string, object?> { { "id", mid }, { "forever", _mailFolder == "trash" ? 1 : 0 } });
            _mailId = 0;
            await RefreshChrome();
            await RenderMail();
        });
        btnRow.Children.Add(del);

        // Restore button
        if (_mailFolder == "trash")
        {
            var restore = Ghost("↺ Restore");
            restore.Cursor = new Cursor(StandardCursorType.Hand);
            // Restore is shown only in trash. It calls `mail_restore`, then clears the selection
            // and re-renders without `RefreshChrome`.
            restore.Click += async (a,e) => await Guard(async () => {
                await _api.Call("mail_restore", new Dictionary<string, object?> { { "id", mid } });
                _mailId = 0;
                await RenderMail();
            });
            btnRow.Children.Add(restore);
        }

        // Edit draft button
        if (_mailFolder == "drafts")
        {
            var edit = Ghost("✎ Edit draft");
            edit.Cursor = new Cursor(StandardCursorType.Hand);
            // Unlike Reply and Forward, this passes the message id instead of 0, and the raw `to`
            // value, which may be null.
            edit.Click += (a,e) => OpenCompose(JsonFields.S(m, "to"), subject, body, mid);
            btnRow.Children.Add(edit);
        }

        // Move buttons
        foreach (var dest in new[] { "inbox", "archive" })
        {
            // A move button is offered for each of inbox and archive except the folder now open,
            // so in trash or drafts both appear. `dest` is a fresh variable on each iteration, so
            // each handler keeps its own folder.
            if (dest == _mailFolder) continue;
            var mv = Ghost("Move to " + dest);
            mv.Cursor = new Cursor(StandardCursorType.Hand);
            mv.Click += async (a,e) => await Guard(async () => {
                await _api.Call("mail_move", new Dictionary<string, object?> { { "id", mid }, { "folder", dest } });
                _mailId = 0;
                await RenderMail();
            });
            btnRow.Children.Add(mv);
        }

        col.Children.Add(btnRow);

        sv.Content = col;
        root.Children.Add(sv);
        // The view is added to the given pane as one grid, with the back bar in row 0 and the
        // scrolling reading area in row 1.
        pane.Children.Add(root);
    }
}
