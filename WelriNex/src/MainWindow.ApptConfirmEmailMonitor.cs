using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the input unchanged when it does not parse. Parsing uses the current culture, but
    /// output is always invariant "weekday M/d" with no leading zeros.
    /// </summary>
    private static string ShortDay(string ymd)
    {
        if (!DateTime.TryParse(ymd, out var day)) return ymd;
        return day.ToString("ddd M/d", CultureInfo.InvariantCulture);
    }

    private void OpenApptConfirm(int apptId, string name, string email, string phone)
    {
        // Ids below 1 are never sent. Without an overlay host there is nowhere to show the dialog.
        if (apptId < 1 || _overlay is null) return;

        // Builds one switch row. Clicking the caption text toggles the switch too, unless the
        // switch is disabled.
        Grid SwitchRow(ToggleSwitch sw, string title, string sub)
        {
            var outer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 4) };
            outer.Children.Add(sw);

            var txt = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) };
            txt.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
            txt.Children.Add(new TextBlock { Text = sub, FontSize = 13, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(txt, 1);
            outer.Children.Add(txt);
            txt.PointerPressed += (_, e) => { if (!sw.IsEnabled) return; e.Handled = true; sw.IsChecked = !(sw.IsChecked == true); };
            return outer;
        }

        // Both channels start switched on, so the default send goes by email and text.
        ToggleSwitch MakeSwitch()
        {
            var sw = new ToggleSwitch {
                IsChecked = true,
                OnContent = "",
                OffContent = "",
                MinWidth = 0,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            return sw;
        }

        // "—" is the display placeholder for a missing contact. It is treated as empty so the row
        // shows "No email on file" or "No mobile on file".
        string c = (name ?? "").Trim();
        string em = (email ?? "").Trim();
        if (em == "—") em = "";
        string ph = (phone ?? "").Trim();
        if (ph == "—") ph = "";

        var emailSwitch = MakeSwitch();
        var textSwitch = MakeSwitch();
        var warn = new TextBlock
        {
            Text = "Turn on email, text, or both.",
            Foreground = BrushOf("#B91C1C"), FontSize = 13, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, IsVisible = false,
        };
        StackPanel results = new StackPanel { Spacing = 6, IsVisible = false, Margin = new Thickness(0, 2, 0, 0) };

        Button? cancel = null, send = null;
        StackPanel? buttons = null;

        buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        cancel = MakePrimaryButton("Cancel", "#4B5563");
        send = MakePrimaryButton("Send", "#2563EB");
        // While a send is in flight, busy stops Cancel and the backdrop from dismissing the dialog
        // and stops a second send.
        bool busy = false;
        cancel!.Click += (_, _) => { if (!busy) DismissCenteredModal(); };
        buttons.Children.Add(cancel);
        buttons.Children.Add(send);

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = "Send appointment confirmation", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        if (c.Length > 0) panel.Children.Add(new TextBlock { Text = c, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 2) });
        panel.Children.Add(SwitchRow(emailSwitch, "Email confirmation", em.Length > 0 ? em : "No email on file"));
        panel.Children.Add(SwitchRow(textSwitch, "Text confirmation", ph.Length > 0 ? ph : "No mobile on file"));

        emailSwitch.IsCheckedChanged += (_, _) => warn.IsVisible = emailSwitch.IsChecked != true && textSwitch.IsChecked != true;
        textSwitch.IsCheckedChanged += (_, _) => warn.IsVisible = emailSwitch.IsChecked != true && textSwitch.IsChecked != true;
        panel.Children.Add(warn);
        panel.Children.Add(results);
        panel.Children.Add(buttons);

        // Clamped to 320–480. A 1000-wide window gives 480, and a 300-wide window still gives 320.
        double width = Math.Min(480.0, Math.Max(320.0, Bounds.Width - 48));
        double maxH = Math.Max(280.0, Bounds.Height - CalSlot);

        var card = new Border
        {
            Width = width,
            MaxHeight = maxH,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 18),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 24 60 0 #55000000"),
            Child = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        };
        // Marks clicks inside the card handled so they never reach the shade, whose click
        // dismisses the dialog.
        card.PointerPressed += (_, e) => { e.Handled = true; };

        send.Click += async (_, _) =>
        {
            if (busy) return;
            // With both switches off, nothing is sent and the warning is shown instead.
            if (emailSwitch.IsChecked != true && textSwitch.IsChecked != true) { warn.IsVisible = true; return; }
            busy = true; send!.IsEnabled = false; cancel!.IsEnabled = false; send!.Content = "Sending…"; warn.IsVisible = false; results!.Children.Clear();

            // The server receives the channel flags as the strings "1" and "0", not as booleans.
            string emSend = emailSwitch.IsChecked == true ? "1" : "0";
            string phSend = textSwitch.IsChecked == true ? "1" : "0";
            JsonElement r = default;
            try
            {
                r = await PcCall("send_appt_confirmations", new Dictionary<string, object?>
                {
                    ["appointment_id"] = apptId,
                    ["send_email"] = emSend,
                    ["send_text"] = phSend,
                });
            }
            catch (Exception) { }
            // Controls are re-enabled before the result is read, so a failed send can be retried
            // at once.
            busy = false; send.IsEnabled = true; cancel.IsEnabled = true; send.Content = "Send";
            bool ok = r.ValueKind == JsonValueKind.Object
                && r.TryGetProperty("ok", out var okValue)
                && (okValue.ValueKind == JsonValueKind.True || (okValue.ValueKind == JsonValueKind.Number && okValue.GetDouble() != 0));
            // Any object with a "message" shows that text. Other replies show "Send failed."
            string msg = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out var m) ? m.ToString() : "Send failed.";
            results.Children.Add(new TextBlock { Text = msg, Foreground = BrushOf(ok ? "#166534" : "#991B1B"), FontSize = 14, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            // Hidden until there is a result to show.
            results.IsVisible = true;
            // On success the message stays visible for 1.4 seconds before the dialog closes
            // itself.
            if (ok) { await System.Threading.Tasks.Task.Delay(1400); DismissCenteredModal(); }
        };
        var shade = new Border { Background = new SolidColorBrush(Color.Parse("#66000000"), 1), Child = card };
        shade.PointerPressed += (_, _) => { if (!busy) DismissCenteredModal(); };
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
        _overlay.Children.Add(shade);
    }

    private async Task RenderEmailMonitor()
    {
        if (_host is null) return;
        // Asks for at most 16 rows. new_count drives only the subtitle.
        var list = await PcList("email_monitor", ("limit", "16"));
        var rows = JsonFields.List(list, "rows");
        int newC = JsonFields.I(list, "new_count");

        var h = new StackPanel { Spacing = 8, Margin = new Thickness(16, 12) };
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = "EMAIL", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        left.Children.Add(new TextBlock { Text = "Email Monitor", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
        left.Children.Add(new TextBlock
        {
            Text = newC > 0 ? $"{newC} new · ticket mail in green" : "Inbox and Sent in one list",
            FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap,
        });
        bar.Children.Add(left);
        var pull = EstBtn("Pull now", "#0EA5E9", "#FFFFFF", false);
        pull.Click += async (_, _) =>
        {
            // Keeps the current label so it can be restored after the pull finishes.
            string was = pull.Content?.ToString() ?? "Pull now";
            pull.IsEnabled = false;
            pull.Content = "Pulling…";
            await PullEmailNow();
            if (pull is not null) { pull.IsEnabled = true; pull.Content = was; }
        };
        Grid.SetColumn(pull, 1);
        bar.Children.Add(pull);
        h.Children.Add(bar);

        var mailList = new StackPanel();
        bool any = false;
        foreach (var row in rows)
        {
            any = true;
            // Only dir "in" counts as inbound. Any other value renders as sent mail.
            mailList.Children.Add(EmRow(row, S(row, "dir") == "in"));
        }
        if (!any) mailList.Children.Add(new TextBlock { Text = "No mail from today in the monitor yet. Use Pull now.", Foreground = BrushOf("#64748B") });
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(0), Child = mailList,
        };
        var scroll = new ScrollViewer { Content = h, Background = BrushOf("#F5F3FF"),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        h.Children.Add(card);
        // The whole view is built off-screen first, then swapped in with a single clear and add.
        _host.Children.Clear();
        _host.Children.Add(scroll);
    }

    private Control EmRow(JsonElement row, bool inbound)
    {
        bool ok = EmOk(row);
        string ink = ok ? "#4ade80" : "#f87171";
        // Inbound rows show ▾ or !, and sent rows show ✓ or ✕, depending on EmOk.
        string glyph = inbound ? (ok ? "▾" : "!") : (ok ? "✓" : "✕");
        string src = JsonFields.S(row, "src");
        string slug = JsonFields.S(row, "slug");
        string id = JsonFields.S(row, "id");
        // Falls back to reading the id as a number when the string read gives nothing.
        if (id.Length == 0) id = JsonFields.I(row, "id").ToString();
        // Four fixed columns (glyph, time, company, who). The subject takes the rest and wraps.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("16,108,110,150,*"), Margin = new Thickness(8, 6) };
        void AddCell(string t, int c, double size = 12)
        {
            var tb = new TextBlock { Text = t, FontSize = size, Foreground = BrushOf(ink),
                TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(tb, c);
            grid.Children.Add(tb);
        }
        AddCell(glyph, 0, 12);
        AddCell(JsonFields.S(row, "time"), 1, 12);
        AddCell(JsonFields.S(row, "company"), 2, 12);
        AddCell(JsonFields.S(row, "who"), 3, 12);
        AddCell(JsonFields.S(row, "subj"), 4, 12);
        var box = new Border
        {
            BorderBrush = BrushOf("#333333"), BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Child = grid,
        };
        box.PointerEntered += (_, _) => box!.Background = BrushOf("#1e293b");
        box.PointerExited += (_, _) => box!.Background = Brushes.Transparent;
        // Captures src, slug and id so the click opens the detail for this row.
        box.PointerPressed += async (_, _) => await OpenEmailDetail(src, slug, id);
        return box;
    }

    private static bool EmOk(JsonElement row)
    {
        // A row counts as failed only when it says so. A missing or null "ok" is treated as
        // success.
        if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("ok", out var v)) return true;
        if (v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return true;
        if (v.ValueKind == JsonValueKind.False) return false;
        if (v.ValueKind == JsonValueKind.True) return true;
        // Numbers and strings compare by text: 0, "0", "false" and "False" fail, and everything
        // else, including "FALSE", passes.
        string t = v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.ToString();
        return t != "0" && t != "false" && t != "False";
    }

    private async Task OpenEmailDetail(string src, string slug, string id)
    {
        if (_overlay is null) return;
        // Only job and lead mail can be opened. Rows from other sources do nothing on click.
        if (src is not ("job" or "lead")) return;
        if (string.IsNullOrWhiteSpace(slug) || string.IsNullOrWhiteSpace(id)) return;

        var r = await PcCall("email_detail", new Dictionary<string, object?>
        {
            ["src"] = src, ["slug"] = slug, ["id"] = id,
        });
        // A reply without a "message" property shows nothing, even if the other fields are
        // present.
        if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("message", out var msg)) return;
        string subj = S(r, "subject");
        string from = S(r, "from");
        string dir = S(r, "dir");
        string when = S(r, "time");
        string body = PlainMail(S(r, "body"));
        // An empty body after HTML stripping falls back to the subject, so the card is never
        // blank.
        if (body.Length == 0) body = subj;

        // Sent mail labels the address "To:" and everything else "From:".
        var meta = new TextBlock {
            Text = (dir == "out" ? "To: " : "From: ") + from + "\n" + when,
            FontSize = 13, Foreground = BrushOf("#94a3b8"), TextWrapping = TextWrapping.Wrap,
        };
        var subTxt = new TextBlock {
            Text = subj, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = BrushOf("#f8fafc"),
            TextWrapping = TextWrapping.Wrap,
        };
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(subTxt);
        panel.Children.Add(meta);
        panel.Children.Add(new TextBlock {
            Text = body,
            FontSize = 14, Foreground = BrushOf("#cbd5e1"), TextWrapping = TextWrapping.Wrap,
        });

        double width = Math.Min(520.0, Math.Max(320.0, Bounds.Width - 48));
        double maxH = Math.Max(280.0, Bounds.Height - CalSlot);
        var card = new Border
        {
            Width = width, MaxHeight = maxH, Background = BrushOf("#0d1117"),
            BorderBrush = BrushOf("#4ade80"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 16),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new ScrollViewer {
                Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            },
        };
        card.PointerPressed += (_, e) => e.Handled = true;
        var shade = new Border
        {
            Background = Brushes.Transparent,
            Child = card,
        };
        // Unlike the confirmation dialog, this one has no busy state, so any click outside the
        // card closes it.
        shade.PointerPressed += (_, _) => DismissCenteredModal();
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
        _overlay.Children.Add(shade);
    }

    private async Task PullEmailNow()
    {
        JsonElement r;
        try
        {
            r = await PcCall("email_pull");
        }
        catch (Exception ex)
        {
            Toast(ex.Message.Length > 0 ? ex.Message : "Could not reach the shop app.");
            return;
        }
        // As in the confirmation send, a numeric "ok" must be nonzero here to count as success.
        bool ok = r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty("ok", out var ov)
            && (ov.ValueKind == JsonValueKind.True || (ov.ValueKind == JsonValueKind.Number && ov.GetInt32() != 0));
        string msg = r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out var m)
            ? m.ToString() : "Pull finished.";
        // Only a successful reply whose message starts with "SPEAK:" announces new mail and
        // refreshes the list. Every other reply, success or not, is just toasted.
        if (ok && msg.StartsWith("SPEAK:", StringComparison.Ordinal))
        {
            SpeakNewMail();
            await ShowEmailMonitor();
        }
        else
        {
            Toast(msg.Length > 0 ? msg : "Pull finished.");
        }
    }

    private void SpeakNewMail()
    {
        try
        {
            // Speech runs through Windows PowerShell and System.Speech. It is started without
            // being awaited, so the refresh does not wait for the voice.
            var p = new ProcessStartInfo
            {
                FileName = "powershell",
                Arguments = "-NoProfile -WindowStyle Hidden -Command \"Add-Type -AssemblyName System.Speech; (New-Object System.Speech.Synthesis.SpeechSynthesizer).Speak('New Mail')\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process.Start(p);
        }
        catch (Exception ex) { Toast(ex.Message.Length > 0 ? ex.Message : "This computer could not speak."); }
    }

    private static string PlainMail(string raw)
    {
        if (raw.Length == 0) return "";
        // Script and style blocks go first, with their contents. A later tag strip would otherwise
        // leave their code as visible text.
        string s = Regex.Replace(raw, @"(?is)<(script|style)[^>]*>.*?</\1>", "");
        // Line breaks and block ends are turned into newlines before all tags are removed, or
        // paragraphs would run together.
        s = Regex.Replace(s, @"(?i)<br\s*/?>", "\n");
        s = Regex.Replace(s, @"(?i)</p>|</div>|</tr>|</li>|</h[1-6]>", "\n");
        s = Regex.Replace(s, "<[^>]+>", "");
        // Entities are decoded last, so a decoded "&lt;" is not mistaken for a tag. For example,
        // "<p>A&amp;B</p>" becomes "A&B".
        s = WebUtility.HtmlDecode(s);
        return s.Trim();
    }

    // A new estimate (blank, for a lead or for a client) opens in the desk's editor (MainWindow.DetailPopupNewEstimate.cs) on
    // desktop_api `estimate`; the service the lead or client asked for seeds its first line there.
    private Task OpenFreshEstimate() => NewEstimateBlank();

    private Task OpenEstimateForLead(JsonElement lead) => NewEstimateFromLead(lead);

    private Task OpenEstimateForClient(JsonElement rec) => NewEstimateClient(rec);

    private async Task RenderEstimateListPc()
    {
        if (_host is null) return;
        var r = await PcList("estimate_list");
        PaintEstimateList(r);
    }

    // The shop-app calls, through the route table of Api (MvApi.cs): a verb with a desktop_api
    // action goes there, any other keeps its route on the app host.
    private static Task<JsonElement> PcCall(string verb, Dictionary<string, object?>? keys = null) => Api.Post(verb, keys);

    private static Task<JsonElement> PcList(string verb, params (string Key, string Value)[] args) =>
        Api.Post(verb, args.ToDictionary(a => a.Key, a => (object?)a.Value));

    // A lead's or client's text field, trimmed.
    private static string HqVal(JsonElement e, string key) => JsonFields.S(e, key).Trim();

    // A money field, read as a decimal in the invariant culture; 0 when missing or unreadable.
    private static decimal HqDec(JsonElement e, string key) =>
        decimal.TryParse(JsonFields.S(e, key), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

    // Opens an estimate in the editor: the desk loads it by id (estimate op=get) with its client
    // and lead. A new one (no id) starts from the contact it was made for.
    private Task ShowEstimateEditor(JsonElement item, JsonElement contact, JsonElement snapshot, string number)
    {
        _estId = JsonFields.I(item, "id");
        _estEditing = true;
        if (_estId == 0 && contact.ValueKind == JsonValueKind.Object) { _estSeedClient = contact.Clone(); _estHasSeedClient = true; }
        return RenderEstimateDesk();
    }

    // Takes down a modal this file put on the overlay (a card on a shade). Over an open sheet (the
    // appointment editor) only the modal, the last one added, goes; the sheet stays.
    private void DismissCenteredModal()
    {
        if (_overlay == null) return;
        if (_sheetOn && _overlay.Children.Count > 1) { _overlay.Children.RemoveAt(_overlay.Children.Count - 1); return; }
        _overlay.Children.Clear();
        _overlay.IsVisible = false;
        _overlay.IsHitTestVisible = false;
    }

    /// <summary>
    /// Kept apart from the fetch so a list already in hand can be repainted without another
    /// request.
    /// </summary>
    private void PaintEstimateList(JsonElement list)
    {
        if (_host is null) return;
        var rows = JsonFields.List(list, "rows");
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(16, 12) };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = "SALES", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        left.Children.Add(new TextBlock { Text = "Professional Estimates", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
        left.Children.Add(new TextBlock { Text = "Draft, send, and convert estimates without creating an invoice yet.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
        head.Children.Add(left);
        var recent = EstBtn("Recent quotes", "#F5F3FF", "#5B21B6", true);
        recent.Click += (_, _) => OpenRecentQuotes();
        Grid.SetColumn(recent, 1);
        head.Children.Add(recent);
        var nw = EstBtn("New estimate", "#6D28D9", "#FFFFFF", false);
        nw.Margin = new Thickness(8, 0, 0, 0);
        nw.Click += async (_, _) => await OpenFreshEstimate();
        Grid.SetColumn(nw, 2);
        head.Children.Add(nw);
        panel.Children.Add(head);

        panel.Children.Add(new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(0), Child = EstimateTable(rows, true),
        });

        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer
        {
            Content = panel, Background = BrushOf("#F5F3FF"),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
    }

    private Control PhoneEstimateCards(List<JsonElement> rows)
    {
        var stack = new StackPanel { Spacing = 8 };
        if (rows.Count == 0)
        {
            stack.Children.Add(new TextBlock { Text = "No estimates yet.", Foreground = BrushOf("#64748B") });
            return stack;
        }
        foreach (var o in rows)
        {
            // Each row is cloned so the Open and Delete handlers hold an element that outlives the
            // list's document.
            var snap = o.Clone();
            string nm = JsonFields.S(snap, "name");
            // Unnamed estimates tied to a lead are shown as "Lead #n". Otherwise the name stays
            // blank.
            if (nm.Length == 0 && JsonFields.I(snap, "lead_id") > 0) nm = "Lead #" + JsonFields.I(snap, "lead_id");
            var open = EstBtn("Open", "#F0F9FF", "#0369A1", true);
            open.Click += async (_, _) => await ShowEstimateEditor(snap, default, default, "");
            var del = EstBtn("Delete", "#FFF1F2", "#BE123C", true);
            del.Click += async (_, _) => await DeleteEstimate(snap);
            var btns = new WrapPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(open);
            btns.Children.Add(del);
            var card = new Border
            {
                Background = Brushes.White, BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 8),
                Child = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = (JsonFields.S(snap, "number").Length > 0 ? JsonFields.S(snap, "number") : "#" + JsonFields.I(snap, "id")) + "  ·  " + nm,
                            FontWeight = FontWeight.Black, FontSize = 14, Foreground = BrushOf("#5B21B6"), TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = JsonFields.S(snap, "date") + "   ·   " + Money(JsonFields.D(snap, "total")) + "   ·   " + JsonFields.S(snap, "status"),
                            FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap },
                        btns,
                    },
                },
            };
            stack.Children.Add(card);
        }
        return stack;
    }
}
