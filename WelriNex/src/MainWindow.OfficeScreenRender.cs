/*
 * Builds the office tab page from a server reply: a title bar with KPI chips and a search toolbar,
 * a row grid, and a detail panel for the selected row. RenderOffice rebuilds the whole page on
 * each call. Clicking a row stores its index in _officePick and its columns in _officeCols, then
 * hands off to OfficeActivate, which opens a card or runs a server action chosen by screen name.
 * Server actions go through ActionT, which renames grid actions to desktop action names and sends
 * replies and failures to the footer strip through Foot. Toast picks a chip kind from the wording
 * of free text before calling Foot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Column names of the office screen whose row was last activated.
    private List<string> _officeCols = new();

    /// Adds a note to the bottom strip. Same note repeated just moves
    /// to the end; a new note shifts the rest one chip over. Most recent
    /// always lands right-most; older pile to the left. At most 8 are kept.
    /// kind: ok (green), error (rose), info (indigo), debug (slate).
    private void Foot(string kind, string text)
    {
        // Line breaks become spaces so each note fits on one chip line. A null note becomes empty
        // and is dropped by the next check.
        text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Empty notes, and calls made before the strip controls exist, are ignored without any
        // error.
        if (text.Length == 0 || _footStrip == null || _footNote == null) return;
        // Long text is cut to 157 characters plus an ellipsis, so a 200-character note ends up 158
        // characters long.
        if (text.Length > 160) text = text.Substring(0, 157) + "…";
        // Sticky rule: for "status" and "debug" we collapse same-kind entries
        // so each sits on one clean chip instead of growing into a wall of them
        bool sticky = kind == "status" || kind == "debug";
        if (sticky)
        {
            // For sticky kinds, every earlier entry of that kind is removed whatever its text, so
            // at most one status chip and one debug chip exist at a time.
            for (int i = _footLog.Count - 1; i >= 0; i--) if (_footLog[i].Item1 == kind) _footLog.RemoveAt(i);
        }
        else
        {
            // Other kinds drop only exact repeats (same kind and same text), so re-sending a note
            // moves it to the end instead of adding a second chip.
            for (int i = _footLog.Count - 1; i >= 0; i--)
                if (_footLog[i].Item1 == kind && _footLog[i].Item2 == text) _footLog.RemoveAt(i);
        }
        // The new entry is appended last, then the oldest entries are removed from the front. With
        // 9 entries, index 0 goes and 8 remain.
        _footLog.Add((kind, text));
        while (_footLog.Count > 8) _footLog.RemoveAt(0);
        // The strip is rebuilt from _footLog on every call; chips are never edited in place. It runs
        // right to left, so the newest goes in first.
        _footStrip.Children.Clear();
        // Enumerable.Reverse walks the log newest-first without reordering _footLog itself, which
        // List.Reverse would do in place.
        foreach (var (entryKind, entryText) in Enumerable.Reverse(_footLog))
        {
            // Only error, ok and debug have their own colours. Every other kind, including info,
            // status and the "success" tone that ActionT callers pass, gets the indigo pair.
            var (bg, foreground) = entryKind switch
            {
                "error" => ("#FEF2F2", "#9F1239"),
                "ok" => ("#D1FAE5", "#047857"),
                "debug" => ("#E2E8F0", "#1E293B"),
                _ => ("#E0E7FF", "#312E81"),
            };
            // Each chip forces left-to-right text, so the words read normally even though the
            // strip itself runs right to left.
            _footStrip.Children.Add(new Border
            {
                Background = BrushOf(bg),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = entryText,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = BrushOf(foreground),
                    VerticalAlignment = VerticalAlignment.Center,
                    FlowDirection = FlowDirection.LeftToRight,
                },
            });
        }
        // After an add the log holds at least one entry, so the note area is shown.
        _footNote.IsVisible = _footLog.Count > 0;
    }

    // Routes a message to the footer strip, toned by its wording.
    // Before the main shell exists it goes to the login screen instead.
    private void Toast(string message)
    {
        // The wording check is skipped here; the raw message goes to the login screen as it is.
        if (_host == null) { BuildLogin(message); return; }
        var kind = "info";
        var lower = (message ?? "").ToLowerInvariant();
        // Error words are checked before success words, so "Not saved" becomes an error even
        // though it contains "saved". "Invoice saved" becomes ok.
        if (lower.Contains("fail") || lower.Contains("error") || lower.Contains("unable")
            || lower.Contains("cannot") || lower.Contains("can't") || lower.Contains("no ")
            || lower.Contains("not ") || lower.Contains("invalid") || lower.Contains("denied"))
            kind = "error";
        else if (lower.Contains("saved") || lower.Contains("sent") || lower.Contains("applied")
            || lower.Contains("done") || lower.Contains("removed") || lower.Contains("archived"))
            kind = "ok";
        // A message that matches neither list stays "info".
        Foot(kind, message ?? "");
    }

    // The flag marks the note as an error outright instead of guessing from its wording.
    private void Toast(string message, bool error)
    {
        // A false flag falls back to the wording check, so a message such as "Upload failed" can
        // still show as an error.
        if (!error) { Toast(message); return; }
        if (_host == null) { BuildLogin(message); return; }
        Foot("error", message ?? "");
    }

    // The open office screen's search: the screen action with the typed keys, repainted here.
    private async Task Req(string op, Dictionary<string, object?> keys)
    {
        // Copies the caller's keys so that dictionary is not changed. The open screen's name is
        // added, replacing any "screen" key already there.
        var k = new Dictionary<string, object?>(keys) { ["screen"] = _officeScreen };
        // On success the whole office page is repainted from the reply. On failure the exception
        // text becomes an error chip and the current page stays as it is.
        try { RenderOffice(await _api.Call("screen", k)); }
        catch (Exception ex) { Toast(ex.Message, true); }
    }

    // The office grid's row and toolbar actions, each onto the desktop_api action that does the job,
    // with the id and any extra keys as they are. The reply comes back, or null once the refusal is
    // in the foot strip; tone is the strip kind for the reply's own message.
    private async Task<JsonElement?> ActionT(string action, int? id, object? extra, string tone)
    {
        // Starts from the keys MvApi.Keys derives from the extra object; toolbar buttons pass null
        // for it.
        var keys = MvApi.Keys(extra);
        // The id is added only when given, so toolbar actions go out without one.
        if (id != null) keys["id"] = id;
        // A "decision" key is renamed to "op". A booking approval therefore sends id plus op
        // "approve".
        if (keys.Remove("decision", out var decision)) keys["op"] = decision;
        // The estimate action always sends op "get", overwriting any op set from the extra object.
        if (action == "estimate") keys["op"] = "get";
        // Three grid names are renamed to their desktop action names; every other name passes
        // through unchanged.
        action = action switch { "open_client" => "client_open", "open_work_order" => "workorder_open", "open_job" => "appt_get", _ => action };
        try
        {
            var r = await _api.Call(action, keys);
            // Only a non-empty "message" field in the reply produces a chip, in the caller's tone.
            if (JsonFields.S(r, "message") is { Length: > 0 } m) Foot(tone, m);
            return r;
        }
        catch (Exception ex) { Foot("error", ex.Message); return null; }
    }

    // One office grid for every list tab: true columns, a selectable
    // detail panel, and row activation.
    private void RenderOffice(JsonElement data)
    {
        // Does nothing until the main shell exists.
        if (_host == null) return;
        string name = JsonFields.S(data, "screen");
        // Re-rendering the same screen, for example after a search, keeps the current selection.
        if (_officeScreen != name)
        {
            _officeScreen = name;
            _officePick = -1;         // switching tabs resets the selection
        }
        Mark(name);
        var cols = JsonFields.Strings(data, "columns");
        var rows = JsonFields.Rows(data);
        // A selection past the new row count moves to the first row, or to -1 when the list is
        // empty. With a pick of 7 and a search that leaves 3 rows, the pick becomes 0.
        if (_officePick >= rows.Count) _officePick = rows.Count > 0 ? 0 : -1;

        var page = new DockPanel { LastChildFill = true };
        var bar = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 10) };
        bar.Children.Add(new TextBlock
        {
            Text = JsonFields.S(data, "title"), FontSize = 22, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#111827"),
        });
        string subtitle = JsonFields.S(data, "subtitle");
        if (subtitle.Length > 0)
            bar.Children.Add(new TextBlock
            {
                Text = subtitle, FontSize = 12, Foreground = BrushOf("#475569"),
                TextWrapping = TextWrapping.Wrap,
            });

        // The KPI strip is optional and is left out when the reply has no kpis.
        var kpis = JsonFields.List(data, "kpis");
        if (kpis.Count > 0)
        {
            var statRow = new WrapPanel();
            foreach (var k in kpis)
            {
                string tone = JsonFields.S(k, "tone");
                // Known tone names get their own background, text and border colours. An unknown
                // or missing tone gets neutral slate.
                var (chipBG, chipFG, chipBorder) = tone switch
                {
                    "emerald" => ("#ECFDF5", "#047857", "#059669"),
                    "sky" => ("#F0F9FF", "#0369A1", "#0284C7"),
                    "rose" => ("#FFF1F2", "#BE123C", "#E11D48"),
                    "amber" => ("#FFFBEB", "#B45309", "#D97706"),
                    "teal" => ("#F0FDFA", "#0F766E", "#0D9488"),
                    "violet" => ("#F5F3FF", "#6D28D9", "#7C3AED"),
                    _ => ("#F8FAFC", "#1E293B", "#1E293B"),
                };
                statRow.Children.Add(new Border
                {
                    Background = BrushOf(chipBG),
                    BorderBrush = BrushOf(chipBorder),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = JsonFields.S(k, "label"), FontSize = 10, FontWeight = FontWeight.Bold,
                                Foreground = BrushOf(chipFG) },
                            new TextBlock { Text = JsonFields.S(k, "value"), FontSize = 18, FontWeight = FontWeight.Bold,
                                Foreground = BrushOf("#0F172A") },
                        },
                    },
                });
            }
            bar.Children.Add(statRow);
        }

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The box starts from _query. The typed text is not written back to _query in this method;
        // it only travels with the search request.
        var box = new TextBox { Watermark = "Search", Text = _query, Width = 280, Height = 34 };
        var refresh = new Button { Classes = { "solid" }, Content = "Search",
            Cursor = new Cursor(StandardCursorType.Arrow) };
        // Search sends the box text as "q" through Req. The task is not awaited, and Req catches
        // its own failures.
        refresh.Click += (_, _) => Req("list", new Dictionary<string, object?> { ["q"] = box.Text });
        // Enter raises the button's Click event, so the keyboard and the mouse share one path.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) refresh.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); };
        toolbar.Children.Add(box);
        toolbar.Children.Add(refresh);
        // These screen-specific buttons pass no id. Their only visible result is the reply's
        // message chip in the foot strip.
        if (name == "collections")
        {
            var log = new Button { Classes = { "solid", "dark" }, Content = "Payment log",
                Cursor = new Cursor(StandardCursorType.Arrow) };
            log.Click += async (_, _) => await ActionT("payment_log", null, null, "success");
            toolbar.Children.Add(log);
        }
        if (name == "estimates")
        {
            var pipeline = new Button { Classes = { "solid", "dark" }, Content = "Sales pipeline",
                Cursor = new Cursor(StandardCursorType.Arrow) };
            pipeline.Click += async (_, _) => await ActionT("estimate_pipeline", null, null, "success");
            toolbar.Children.Add(pipeline);
        }
        if (name == "workorders" || name == "dispatch")
        {
            // Field ops tie to the calendar, so Appointments sits one click away.
            var appts = new Button { Classes = { "solid", "dark" }, Content = "Appointments",
                Cursor = new Cursor(StandardCursorType.Arrow) };
            appts.Click += async (_, _) => await ActionT("calendar", null, null, "info");
            toolbar.Children.Add(appts);
        }
        bar.Children.Add(toolbar);
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);

        var left = new StackPanel { Spacing = 0 };
        left.Children.Add(OfficeHeader(cols));
        // An empty list still shows the header row above the empty-list note.
        if (rows.Count == 0)
            left.Children.Add(new TextBlock
            {
                Text = "Nothing on this list.", Margin = new Thickness(12, 16),
                Foreground = BrushOf("#64748B"),
            });
        for (int i = 0; i < rows.Count; i++)
        {
            // The loop variable is copied because a for-loop variable is shared by all iterations;
            // without the copy, every row's click handler would see the final value of i.
            int pick = i;
            string[] row = rows[i];
            bool active = i == _officePick;
            // Keeps at least one column definition even when the reply names no columns.
            var line = new Grid { ColumnDefinitions = Star(Math.Max(1, cols.Count)) };
            // Cells cover whichever is longer, the column names or the row. A row shorter than the
            // columns is padded with empty text.
            int cells = Math.Max(cols.Count, row.Length);
            for (int c = 0; c < cells; c++)
            {
                string value = c < row.Length ? row[c] : "";
                var cell = new TextBlock
                {
                    Text = value,
                    FontSize = 14,
                    FontWeight = active ? FontWeight.ExtraBold : FontWeight.SemiBold,
                    Foreground = StatusInk(value),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0),
                };
                Grid.SetColumn(cell, c);
                line.Children.Add(cell);
            }
            // The selected row is tinted violet. Other rows alternate white and light grey by
            // index parity.
            var b = new Border
            {
                Background = active ? BrushOf("#EDE9FE") : (pick % 2 == 0 ? Brushes.White : BrushOf("#F8FAFC")),
                BorderBrush = BrushOf("#E2E8F0"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 8),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = line,
            };
            b.PointerPressed += (_, e) =>
            {
                // Only a press that includes the left button activates a row.
                if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                {
                    // The pick and the columns are stored before activation, which reads
                    // _officeCols for dispatch. The grid is not redrawn here, so the highlight and
                    // the detail panel change on the next render.
                    _officePick = pick;
                    _officeCols = cols;
                    // Fire-and-forget. Server failures inside OfficeActivate go through ActionT,
                    // which catches them.
                    _ = OfficeActivate(name, ScreenId(data, pick), rows.Count > pick ? rows[pick] : Array.Empty<string>());
                }
            };
            left.Children.Add(b);
        }
        var list = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), ClipToBounds = true,
            Child = new ScrollViewer { Content = left },
        };

        // The list fills the remaining width, with a 12-pixel gap before a fixed 320-pixel detail
        // column.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,320") };
        layout.Children.Add(list);
        // The detail panel reads _officePick after the range correction above.
        var detailControl = OfficeDetail(name, cols, rows);
        Grid.SetColumn(detailControl, 2);
        layout.Children.Add(detailControl);
        page.Children.Add(layout);
        // The new page replaces everything in the host.
        _host.Children.Clear();
        _host.Children.Add(page);
        if (_status != null) _status.Text = WithStatus(JsonFields.S(data, "title"));
    }

    // Row ids arrive under "ids", as numbers or numeric strings;
    // anything missing or unreadable counts as 0.
    private static int ScreenId(JsonElement data, int index)
    {
        // Zero doubles as "no id", and OfficeActivate checks id > 0 before several server calls.
        // With ids [14,"22","x"], index 0 gives 14, index 1 gives 22, and index 2 or 3 gives 0.
        if (!data.TryGetProperty("ids", out var ids) || ids.ValueKind != JsonValueKind.Array) return 0;
        if (index < 0 || index >= ids.GetArrayLength()) return 0;
        var n = ids[index];
        if (n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out int k)) return k;
        if (n.ValueKind == JsonValueKind.String && int.TryParse(n.GetString(), out int k2)) return k2;
        return 0;
    }

    // Office activation: shows the detail card for the picked row and,
    // where offered, the one-tap workflow verbs.
    private async Task OfficeActivate(string name, int id, string[] row)
    {
        // Screen names that are not listed here do nothing on activation.
        switch (name)
        {
            case "leads":
                // The lead row arrives without a body line, so pull the full
                // lead to show what the customer actually sent.
                string topic = row.Length > 5 ? $" — {row[5]}" : "";
                // The first card comes from the row alone, with positional "Field n" labels.
                // Column 5, when present, is appended to the title as the topic.
                ShowCard($"{(row.Length > 0 ? row[0] : "Lead")}{topic}", Pair(row), 460, false);
                if (id > 0)
                {
                    var full = await ActionT("lead_body", id, null, "success");
                    // The body card appears only if the reply carries data.body and a row is still
                    // picked.
                    if (full.HasValue && full.Value.TryGetProperty("data", out var ld)
                        && ld.TryGetProperty("body", out var bodyProp) && _officePick >= 0)
                    {
                        string body = bodyProp.GetString() ?? "";
                        if (!string.IsNullOrEmpty(body))
                        {
                            var boxBody = new StackPanel { Spacing = 6 };
                            // TrimEnd also removes a trailing carriage return. Blank lines are
                            // skipped, and lines starting with "Message" are shown in bold.
                            foreach (var line in body.Split('\n'))
                            {
                                string trimmed = line.TrimEnd();
                                if (trimmed.Length == 0) continue;
                                var tb = new TextBlock
                                {
                                    Text = trimmed,
                                    FontSize = 12,
                                    TextWrapping = TextWrapping.Wrap,
                                    Foreground = BrushOf("#0F172A"),
                                };
                                if (trimmed.StartsWith("Message")) tb.FontWeight = FontWeight.Bold;
                                boxBody.Children.Add(tb);
                            }
                            // This second card passes true for the last argument, where the first
                            // card passed false.
                            ShowCard($"{row[0]} — what they sent", boxBody, 400, true);
                        }
                    }
                }
                break;
            case "jobs":
                // A null reply, meaning the failure is already in the foot strip, opens no card.
                // "J-" plus the id is the fallback for a missing number.
                if (id > 0 && await ActionT("open_job", id, null, "success") is { } job)
                    ShowCard($"Job {JsonFields.S(job, "number", "J-" + id)}", job, 520, false);
                break;
            case "workorders":
                if (id > 0 && await ActionT("open_work_order", id, null, "success") is { } wo)
                    ShowCard($"Work order {JsonFields.S(wo, "number", "WO-" + id)}", wo, 520, false);
                break;
            case "dispatch":
                // Takes the first column whose name starts with "Job#" and holds a positive
                // integer. With columns [When, Job#, Tech] and row [9:00, 305, Ann], job 305
                // opens. Otherwise the raw row is shown.
                var prow = Pair(row);
                int appt = 0;
                for (int c = 0; c < prow.Length && c < _officeCols.Count; c++)
                    if (_officeCols[c].StartsWith("Job#", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(prow[c].Item2, out int jid) && jid > 0)
                    { appt = jid; break; }
                if (appt > 0 && await ActionT("open_job", appt, null, "success") is { } ajob)
                    ShowCard($"Job {JsonFields.S(ajob, "number", "J-" + appt)}", ajob, 520, false);
                else
                    ShowCard("Appointment", prow, 460, false);
                break;
            case "clients":
                // Name and phone are read by position: column 0 and column 2.
                string who = row.Length > 0 ? row[0] : "Client";
                string phone = row.Length > 2 ? row[2] : "";
                var smsRow = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                var msg = new Button { Classes = { "solid" }, Content = "Message",
                    Cursor = new Cursor(StandardCursorType.Hand) };
                msg.Click += (_, _) => OpenSmsComposer(phone);
                smsRow.Children.Add(msg);
                ShowCard(
                    $"{who}  ·  {phone}",
                    new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = "Open the Clients tab for their full card, service history, and open work.",
                                TextWrapping = TextWrapping.Wrap,
                            },
                            smsRow,
                        },
                    }, 440, false);
                break;
            case "collections":
                // No card is shown; the outcome appears only as the reply's message chip. An id of
                // 0 is passed on as it is.
                await ActionT("payment", id, null, "success");
                break;
            case "estimates":
                await ActionT("estimate", id, null, "success");
                break;
            case "parts":
            {
                var partActions = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };
                int partId = id;
                string desc = row.Length > 1 ? row[1] : "This part";
                // Stock comes from column 5; a missing or unparseable value shows as 0.
                int stock = int.TryParse(row.Length > 5 ? row[5] : "", out var s) ? s : 0;
                var box = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = desc, TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = $"Bin {(row.Length > 2 ? row[2] : "")}", Foreground = BrushOf("#475569") },
                        new TextBlock { Text = $"Count on hand: {stock}" },
                    },
                };
                var recv = new Button { Classes = { "solid" }, Content = "Receive +1" };
                // The step is sent as the key "var". The card closes after the call returns,
                // whether it succeeded or failed.
                recv.Click += async (_, _) => { await ActionT("part_adjust", partId, new { var = 1 }, "success"); ClosePop(); };
                var use = new Button { Classes = { "solid" }, Content = "Use -1" };
                use.Click += async (_, _) => { await ActionT("part_adjust", partId, new { var = -1 }, "success"); ClosePop(); };
                partActions.Children.Add(recv);
                partActions.Children.Add(use);
                box.Children.Add(partActions);
                ShowCard($"Part · {desc}", box, 420, false);
                break;
            }
            case "smart":
                if (id > 0 && await ActionT("open_client", id, null, "success") is { } cl)
                    ShowCard($"Client · {JsonFields.S(cl, "name", "This client")}", cl, 520, false);
                break;
            case "bookings":
                OpenBookingDecide(id, row);
                break;
            default:
                break;
        }
    }

    // A card listing label/value pairs, or the plain fields of a record the server sent.
    private void ShowCard(string title, (string, string)[] pairs, double width, bool top) => ShowCard(title, Facts("", pairs), width, top);

    /// <summary>
    /// Shows only top-level scalar fields, with underscores turned into spaces. Nested objects and
    /// arrays are skipped, and a reply that is not an object gives an empty card. From
    /// {"total_due":120,"items":[…]} only "total due: 120" appears.
    /// </summary>
    private void ShowCard(string title, JsonElement record, double width, bool top) =>
        ShowCard(title, Facts("", record.ValueKind == JsonValueKind.Object
            ? record.EnumerateObject().Where(p => p.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                .Select(p => (p.Name.Replace('_', ' '), p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? "" : p.Value.ToString())).ToArray()
            : Array.Empty<(string, string)>()), width, top);

    /// <summary>
    /// Labels are positional ("Field 1", "Field 2", …) because no column names reach this point.
    /// </summary>
    private static (string, string)[] Pair(string[] row)
    {
        var pairs = new List<(string, string)>();
        for (int i = 0; i < row.Length; i++)
            pairs.Add(("Field " + (i + 1).ToString(), row[i]));
        return pairs.ToArray();
    }

    private void OpenBookingDecide(int id, string[] row)
    {
        // Requester, summary and extra text are read by position: columns 1, 0 and 3.
        string who = row.Length > 1 ? row[1] : "this request";
        string summary = row.Length != 0 ? row[0] : "";
        string extra = row.Length > 3 ? row[3] : "";
        // Modeless card with a reason box.
        var reason = new TextBox { Watermark = "Why this request is declined",
            MinHeight = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5),
            Padding = new Thickness(8) };
        var approve = new Button { Classes = { "solid" }, Content = "Approve and schedule",
            HorizontalAlignment = HorizontalAlignment.Left };
        var decline = new Button { Classes = { "solid", "rose" }, Content = "Decline",
            HorizontalAlignment = HorizontalAlignment.Left };
        // Approve closes the card before sending. Decline reads and trims the reason first, then
        // closes, so the typed text is captured. An empty reason is still sent.
        approve.Click += async (_, _) => { ClosePop(); await ActionT("booking_decide", id, new { decision = "approve" }, "success"); };
        decline.Click += async (_, _) => { string r = (reason.Text ?? "").Trim(); ClosePop(); await ActionT("booking_decide", id, new { decision = "decline", reason = r }, "success"); };
        string title = $"Booking · {who}";
        var box = new StackPanel { Spacing = 8, Children =
        {
            new TextBlock { Text = summary + (extra.Length > 0 ? "   ·   " + extra : ""),
                Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap },
            new TextBlock
            {
                Text = "Approve creates the appointment the same way the web office does. Decline needs a short reason the customer can see.",
                TextWrapping = TextWrapping.Wrap, FontSize = 13,
            },
            reason,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { approve, decline } },
        } };
        ShowCard(title, box, 480, false);
    }

    // detail: the selected row in readable pairs
    private Control OfficeDetail(string screen, List<string> cols, List<string[]> rows)
    {
        var detailBox = new StackPanel { Spacing = 6 };
        detailBox.Children.Add(new TextBlock { Text = "Record", FontSize = 14,
            FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        // Shows the prompt when nothing is picked or the pick is out of range.
        if (_officePick < 0 || _officePick >= rows.Count)
            detailBox.Children.Add(new TextBlock { Text = "Select a row.", Foreground = BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap });
        else
        {
            var row = rows[_officePick];
            string phone = "";
            for (int i = 0; i < row.Length; i++)
            {
                // Values beyond the named columns get the generic "Field" label.
                string label = i < cols.Count ? cols[i] : "Field";
                string value = row[i];
                detailBox.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10,
                    FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"),
                    Margin = new Thickness(0, 4, 0, 0) });
                detailBox.Children.Add(new TextBlock
                {
                    Text = value.Length == 0 ? "—" : value,
                    FontSize = 13, FontWeight = FontWeight.SemiBold,
                    // same status-word rule as the grid
                    Foreground = StatusInk(value), TextWrapping = TextWrapping.Wrap,
                });
                // Only the first value that LooksPhone accepts becomes the number for the text
                // button.
                if (phone.Length == 0 && LooksPhone(value)) phone = value;
            }
            if (phone.Length > 0)
            {
                var text = new Button { Classes = { "solid" }, Content = "Send text",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 8, 0, 0), Cursor = new Cursor(StandardCursorType.Arrow) };
                // The phone is copied into its own local before the click handler captures it.
                string snap = phone;
                text.Click += (_, _) => OpenSmsComposer(snap);
                detailBox.Children.Add(text);
            }
            if (screen == "clients")
                detailBox.Children.Add(new TextBlock
                {
                    Text = "Open the Clients tab for the full card and letter index.",
                    FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 6, 0, 0),
                });
        }
        var detail = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
            Child = new ScrollViewer { Content = detailBox },
        };
        return detail;
    }
}
