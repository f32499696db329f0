using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private Control SmsRow(JsonElement row)
{
        var state = SmsState(row);
        // Works on the normalised label from SmsState, so "failed" is checked before "sent" and
        // "delivered". "inbound", "queued" and anything else fall through to the amber tone.
        var stateTone = state.Contains("fail", StringComparison.OrdinalIgnoreCase) ? "#fca5a5"
            : state.Contains("sent", StringComparison.OrdinalIgnoreCase) ||
              state.Contains("deliver", StringComparison.OrdinalIgnoreCase) ? "#86efac" : "#fde68a";
        var when = SmsWhen(JsonFields.S(row, "sent_at").Length > 0 ? JsonFields.S(row, "sent_at") : JsonFields.S(row, "created_at"));
        // A null separator splits on any whitespace, and RemoveEmptyEntries drops the empty
        // pieces. Newlines and runs of spaces collapse to single spaces, so the list row stays on
        // one line.
        var body = string.Join(' ', (JsonFields.S(row, "body") ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (body.Length > 72) body = body[..72];
        // A blank tenant shows as "EXCLUSIVE", and the cap of 8 characters leaves "EXCLUSIV".
        var tenant = (JsonFields.S(row, "tenant").Length > 0 ? JsonFields.S(row, "tenant") : "exclusive").ToUpperInvariant();
        if (tenant.Length > 8) tenant = tenant[..8];
        // A row counts as a heartbeat by its slug or by the gateway check text in its body. The
        // heart outranks every state mark below.
        var heart = string.Equals(JsonFields.S(row, "slug"), "heartbeat", StringComparison.OrdinalIgnoreCase)
                    || JsonFields.S(row, "body").Contains("Gateway check", StringComparison.OrdinalIgnoreCase);

        var line = new TextBlock { FontFamily = Mono, FontSize = 12d, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        line.Inlines.Add(new Run(state.ToUpperInvariant()) { Foreground = BrushOf(stateTone) });
        line.Inlines.Add(new Run(" " + when + " ") { Foreground = BrushOf("#d1fae5") });
        line.Inlines.Add(new Run(tenant) { Foreground = BrushOf("#facc15") });
        line.Inlines.Add(new Run(" " + JsonFields.S(row, "to_number") + " " + JsonFields.S(row, "slug") + " — " + body) { Foreground = BrushOf("#d1fae5") });

        // The empty block keeps the right column filled when no mark applies. Failed rows get a
        // struck-through red check, and delivered rows get a green one.
        Control mark = new TextBlock { Text = "", Width = 22 };
        if (heart)
            mark = new TextBlock { Text = "♥", Foreground = BrushOf("#ef4444"), FontSize = 18, FontWeight = FontWeight.Black, Width = 22 };
        else if (state.Contains("fail", StringComparison.OrdinalIgnoreCase))
            mark = new TextBlock { Text = "✓", Foreground = BrushOf("#ef4444"), FontSize = 18, FontWeight = FontWeight.Black, Width = 22, TextDecorations = TextDecorations.Strikethrough };
        else if (state.Contains("deliver", StringComparison.OrdinalIgnoreCase))
            mark = new TextBlock { Text = "✓", Foreground = BrushOf("#22c55e"), FontSize = 18, FontWeight = FontWeight.Black, Width = 22 };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,22"), Margin = new Thickness(0) };
        grid.Children.Add(new Border { Padding = new Thickness(8, 6), Child = line });
        Grid.SetColumn(mark, 1);
        mark.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(mark);

        var outer = new Button
        {
            Classes = { "flat" },
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BorderBrush = BrushOf("#1f2937"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            MinHeight = 52,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Content = grid,
        };
        // The id may arrive as a string or as a number, so the numeric read is tried when the
        // string read is empty.
        var id = JsonFields.S(row, "id");
        if (id.Length == 0) id = JsonFields.I(row, "id").ToString();
        outer.Click += async (_, __) => await OpenSmsDetail(id);
        return outer;
    }

    private async Task OpenSmsDetail(string id)
    {
        if (id.Length == 0) id = "0";
        JsonElement root;
        try { root = await Node.GetJsonAsync($"/admin-api/sms-inbox/{id}"); }
        catch (Exception ex) { Toast("SMS: " + ex.Message, true); return; }
        // Only an explicit "ok": false counts as an error here. A reply with no "ok" field is
        // rendered.
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False) { Toast("SMS: " + JsonFields.S(root, "error"), true); return; }

        var win = SmsDetailWindow();
        // The cast must name exactly (TextBlock, StackPanel), the tuple type that SmsDetailWindow
        // stores in Tag. Any other element type throws InvalidCastException. The tuple element
        // names play no part in the cast.
        var tuple = ((TextBlock title, StackPanel body))win.Tag!;
        tuple.title.Text = JsonFields.S(root, "tenant") + " · " + JsonFields.S(root, "slug") + " · " + JsonFields.S(root, "gateway_state");
        tuple.body.Children.Clear();
        void Fact(string k, string v)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("150,*") };
            row.Children.Add(new Border { Background = BrushOf("#111827"), Padding = new Thickness(10, 8), Child = new TextBlock { Text = k, Foreground = BrushOf("#e0f2fe"), FontSize = 11 } });
            var vb = new Border { Background = BrushOf("#0f172a"), Padding = new Thickness(10, 8), Child = new TextBlock { Text = v, Foreground = Brushes.White, FontSize = 12, TextWrapping = TextWrapping.Wrap } };
            Grid.SetColumn(vb, 1);
            row.Children.Add(vb);
            tuple.body.Children.Add(row);
        }
        Fact("GATEWAY", JsonFields.S(root, "gateway_state"));
        Fact("RESPONSE", JsonFields.S(root, "gateway_response_code") + " — " + JsonFields.S(root, "gateway_response_snippet"));
        Fact("FROM", JsonFields.S(root, "from_number"));
        Fact("TO", JsonFields.S(root, "to_number"));
        Fact("SENT", JsonFields.S(root, "sent_at"));
        tuple.body.Children.Add(new TextBlock { Text = "BODY", Foreground = BrushOf("#f8fafc"), FontWeight = FontWeight.ExtraBold, FontSize = 11, Margin = new Thickness(0, 10, 0, 4) });
        tuple.body.Children.Add(new Border
        {
            Background = BrushOf("#f1f5f9"),
            BorderBrush = BrushOf("#cbd5e1"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
            Child = new TextBlock { Text = JsonFields.S(root, "body"), FontFamily = Mono, FontSize = 11, Foreground = BrushOf("#0f172a"), TextWrapping = TextWrapping.Wrap }
        });

        var media = root.TryGetProperty("media_json", out var mdv) && mdv.ValueKind == JsonValueKind.String ? mdv.GetString() : null;
        if (!string.IsNullOrWhiteSpace(media))
        {
            // Takes at most 6 distinct http(s) links from the media text. A URL ends at a quote, a
            // backslash or whitespace, and a repeated link shows once.
            var urls = Regex.Matches(media, @"https?://[^""'\\\s]+").Cast<Match>().Select(m => m.Value).Distinct().Take(6).ToList();
            if (urls.Count > 0)
            {
                tuple.body.Children.Add(new TextBlock { Text = "MEDIA", Foreground = BrushOf("#f8fafc"), FontWeight = FontWeight.ExtraBold, FontSize = 11, Margin = new Thickness(0, 10, 0, 4) });
                // Pictures load one after another before the dialog opens. Each can wait up to its
                // 4-second timeout, so six slow links can delay the dialog by about 24 seconds.
                foreach (var u in urls) tuple.body.Children.Add(await SmsPic(u));
            }
        }

        var reply = JsonFields.S(root, "raw_payload");
        // The raw payload is capped at 1200 characters, with a marker added so the cut is visible.
        if (reply.Length > 1200) reply = reply.Substring(0, 1200) + "\n…(truncated)";
        tuple.body.Children.Add(new TextBlock { Text = "RAW GATEWAY RESPONSE", Foreground = BrushOf("#f8fafc"), FontWeight = FontWeight.ExtraBold, FontSize = 11, Margin = new Thickness(0, 10, 0, 4) });
        tuple.body.Children.Add(new Border { Background = BrushOf("#f1f5f9"), BorderBrush = BrushOf("#cbd5e1"), BorderThickness = new Thickness(1), Padding = new Thickness(10), Child = new TextBlock { Text = reply, FontFamily = Mono, FontSize = 11, Foreground = BrushOf("#0f172a"), TextWrapping = TextWrapping.Wrap } });

        await win.ShowDialog(this);
    }

    private static Window SmsDetailWindow()
    {
        var title = new TextBlock { Text = "Message", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 16, TextWrapping = TextWrapping.Wrap };
        var close = new Button { Content = "×", Foreground = BrushOf("#f8fafc"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 20, Padding = new Thickness(8, 0) };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(title);
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        var body = new StackPanel { Spacing = 0 };
        var panel = new Border
        {
            Background = BrushOf("#0b1220"),
            BorderBrush = BrushOf("#fbbf24"),
            BorderThickness = new Thickness(3),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(16),
            Child = new ScrollViewer { Content = new StackPanel { Children = { head, body } } }
        };
        // The window has no system decorations, so the × button in the header is the only close
        // control it draws. The ARGB background "#8C000000" is black at alpha 0x8C, about 55%
        // opacity.
        var win = new Window
        {
            Width = 740, Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.None,
            Background = BrushOf("#8C000000"),
            Content = panel,
            Tag = (title, body),
        };
        close.Click += (_, __) => win.Close();
        return win;
    }

    /// <summary>
    /// Returns the URL caption with a framed image. Any failure to download or decode leaves the
    /// frame empty, and the caption still shows.
    /// </summary>
    private static async Task<Control> SmsPic(string src)
    {
        var frame = new Border
        {
            BorderBrush = BrushOf("#cbd5e1"),
            BorderThickness = new Thickness(1),
            Background = BrushOf("#000000"),
            Padding = new Thickness(4),
            Child = new Image { Stretch = Avalonia.Media.Stretch.Uniform }
        };
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            var bytes = await http.GetByteArrayAsync(src);
            ((Image)frame.Child!).Source = new Bitmap(new MemoryStream(bytes));
        }
        catch { }
        return new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = "↓ " + src + " ↓",
                    Foreground = BrushOf("#64748b"),
                    FontSize = 10,
                    Margin = new Thickness(0, 10, 0, 3)
                },
                frame,
            }
        };
    }

    /// <summary>
    /// Reduces the raw gateway text to a small set of labels. The order of the checks decides ties:
    /// inbound first, then fail/error, then deliver, then sent/processed. That way
    /// "delivery_failed" becomes "failed", not "delivered".
    /// </summary>
    private static string SmsState(JsonElement row)
    {
        var state = JsonFields.S(row, "gateway_state");
        if (state.Length == 0) state = JsonFields.S(row, "status");
        if (state.Contains("inbound", StringComparison.OrdinalIgnoreCase)) return "inbound";
        if (state.Contains("fail", StringComparison.OrdinalIgnoreCase) || state.Contains("error", StringComparison.OrdinalIgnoreCase)) return "failed";
        if (state.Contains("deliver", StringComparison.OrdinalIgnoreCase)) return "delivered";
        if (state.Contains("sent", StringComparison.OrdinalIgnoreCase) || state.Contains("processed", StringComparison.OrdinalIgnoreCase)) return "sent";
        // An empty state means the row has no gateway or status yet and reads "queued".
        // Unrecognised text passes through unchanged.
        return state.Length > 0 ? state : "queued";
    }

    private static string SmsWhen(string raw)
    {
        if (raw.Length == 0) return "";
        // Turns "yyyy-MM-ddTHH:mm:ss+hh:mm" into "yyyy-MM-dd HH:mm:ss" by swapping the T for a
        // space and cutting the trailing offset. The offset is dropped, not applied, so the clock
        // time stays as the server wrote it.
        var trimmed = Regex.Replace(raw.Replace('T', ' '), "[+-]\\d{2}:\\d{2}$", "");
        // Cutting to 19 characters drops fractional seconds such as ".123456", which the exact
        // format below would reject.
        if (trimmed.Length > 19) trimmed = trimmed[..19];
        if (!DateTime.TryParseExact(trimmed, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
        {
            // This is a fallback for values without seconds. If both formats fail, the cleaned
            // text is shown as it is instead of a blank.
            var shortKey = trimmed.Length >= 16 ? trimmed[..16] : trimmed;
            if (!DateTime.TryParseExact(shortKey, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d)) return trimmed;
        }
        // Converts to a 12-hour clock. Hour 0 shows as 12 AM, 12 as 12 PM and 14 as 2 PM, so 14:07
        // becomes "2:07 PM".
        var hour = d.Hour % 12;
        if (hour == 0) hour = 12;
        return d.ToString("MMM ", System.Globalization.CultureInfo.InvariantCulture) + d.Day + ", " + hour + ":" + d.ToString("mm") + (d.Hour >= 12 ? " PM" : " AM");
    }

    /// <summary>
    /// Rebuilds the info panel from scratch. Each card gets its own grid row in the order added.
    /// </summary>
    private void PaintInfo(Grid host, JsonElement info)
    {
        host.Children.Clear();
        host.RowDefinitions.Clear();
        var n = 0;

        string ReadInfoField(string name)
        {
            if (!info.TryGetProperty(name, out var v)) return "";
            // Booleans read as "yes"/"no", strings as their text, and other kinds as their JSON
            // text. A missing field reads as "".
            return v.ValueKind switch { JsonValueKind.True => "yes", JsonValueKind.False => "no", JsonValueKind.String => v.GetString() ?? "", _ => v.ToString() };
        }

        // n is the next free row index. Only the disk card is added with expand, so it takes a
        // star row and absorbs any spare height.
        void AddHostCell(Control card, bool expand)
        {
            host.RowDefinitions.Add(new RowDefinition(expand ? GridLength.Star : GridLength.Auto));
            Grid.SetRow(card, n++);
            host.Children.Add(card);
        }

        AddHostCell(SiCard(Facts("Host & network",
            ("Hostname", ReadInfoField("hostname")),
            ("HTTP host", ReadInfoField("http_host")),
            ("SERVER_ADDR", ReadInfoField("server_addr")),
            ("HTTPS", info.TryGetProperty("https", out var h) && h.ValueKind == JsonValueKind.True ? "yes" : "no"),
            ("Your IP", ReadInfoField("remote_addr")),
            ("CPU cores", JsonFields.I(info, "cpu_cores") > 0 ? JsonFields.I(info, "cpu_cores").ToString() : "—"),
            ("Resolved IPs", info.TryGetProperty("ips", out var ips) && ips.ValueKind == JsonValueKind.Array ? string.Join(", ", ips.EnumerateArray().Select(x => x.GetString())) : "—"),
            ("OS", ReadInfoField("os")))), false);

        AddHostCell(SiCard(Facts("Paths",
            ("Document root", ReadInfoField("document_root")),
            ("App path", ReadInfoField("app_path")),
            ("Script", ReadInfoField("script_filename")),
            ("Web server", ReadInfoField("server_software")))), false);

        var db = info.TryGetProperty("db", out var dbv) ? dbv : default;
        var dbRows = new List<(string, string)>
        {
            ("Database", JsonFields.S(db, "database")), ("User", JsonFields.S(db, "user")), ("Host var", JsonFields.S(db, "host")),
            ("Version", JsonFields.S(db, "server_version")), ("Tables", JsonFields.I(db, "tables") > 0 ? JsonFields.I(db, "tables").ToString() : "—"),
            ("Approx size", JsonFields.D(db, "size_bytes") > 0 ? FmtBytes(JsonFields.D(db, "size_bytes")) : "—"),
            ("Connection", JsonFields.S(db, "connection_status")),
        };
        // Config keys containing "PASS" in any case are left out of the database table.
        if (info.TryGetProperty("config", out var cfg) && cfg.ValueKind == JsonValueKind.Object)
            foreach (var p in cfg.EnumerateObject())
                if (!p.Name.Contains("PASS", StringComparison.OrdinalIgnoreCase)) dbRows.Add((p.Name, p.Value.ToString()));
        AddHostCell(SiCard(Facts("Database", dbRows)), false);

        var phpLines = new List<(string, string)> { ("Version", ReadInfoField("php_version")), ("SAPI", ReadInfoField("php_sapi")) };
        if (info.TryGetProperty("php_settings", out var ps) && ps.ValueKind == JsonValueKind.Object)
            foreach (var p in ps.EnumerateObject()) phpLines.Add((p.Name, p.Value.ToString()));
        // php.ini is added after the listed settings, so it always ends the card.
        phpLines.Add(("php.ini", ReadInfoField("php_ini")));
        AddHostCell(SiCard(Facts("PHP runtime", phpLines)), false);

        var diskHost = new StackPanel { Spacing = 6 };
        diskHost.Children.Add(SiLabel("Disk space"));
        if (info.TryGetProperty("disk", out var disks) && disks.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in disks.EnumerateArray())
            {
                var pct = JsonFields.D(d, "pct");
                diskHost.Children.Add(new TextBlock
                {
                    Text = $"{JsonFields.S(d, "path")}   {FmtBytes(JsonFields.D(d, "used"))} / {FmtBytes(JsonFields.D(d, "total"))} ({pct:0.0}% · {FmtBytes(JsonFields.D(d, "free"))} free)",
                    FontFamily = Mono, FontSize = 11, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap
                });
                var meterHost = MeterHost();
                SetMeter(meterHost, pct);
                diskHost.Children.Add(meterHost);
            }
        }
        AddHostCell(SiCard(diskHost), true);

        var sess = new List<(string, string)>();
        if (info.TryGetProperty("session", out var se) && se.ValueKind == JsonValueKind.Object)
            foreach (var p in se.EnumerateObject())
                sess.Add((p.Name, p.Value.ValueKind is JsonValueKind.True ? "true" : p.Value.ValueKind is JsonValueKind.False ? "false" : p.Value.ToString()));
        AddHostCell(SiCard(Facts("Session (you)", sess)), false);

        var ext = info.TryGetProperty("extensions", out var exts) && exts.ValueKind == JsonValueKind.Array
            ? string.Join(", ", exts.EnumerateArray().Select(x => x.GetString()))
            : "";
        var extHost = new StackPanel();
        extHost.Children.Add(SiLabel("PHP extensions"));
        extHost.Children.Add(new TextBlock { Text = ext, FontFamily = Mono, FontSize = 10, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        AddHostCell(SiCard(extHost), false);
    }

    private Control ProcHead(Action<string> onSort)
    {
        // This column string must match the one in ProcRow so that header cells line up over the
        // row cells.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,72,110,72,88,140,64"), Background = BrushOf("#e2e8f0") };
        HeaderCell(g, "Process", 0);
        HeaderCell(g, "PID", 1);
        HeaderCell(g, "User", 2);
        // Only CPU, Memory, Disk and Socks are sortable. The keys passed to onSort are "cpu",
        // "mem", "disk" and "net".
        HeaderCell(g, "CPU", 3, "cpu", onSort);
        HeaderCell(g, "Memory", 4, "mem", onSort);
        HeaderCell(g, "Disk R / W", 5, "disk", onSort);
        HeaderCell(g, "Socks", 6, "net", onSort);
        return g;
    }

    private void HeaderCell(Grid grid, string text, int col, string sort = "", Action<string>? onSort = null)
    {
        // A header is active when its key equals _sysSort. An empty key is never active, and the
        // active header gets the ↓ arrow.
        var active = sort.Length > 0 && sort == _sysSort;
        var btn = new Button
        {
            Background = active ? BrushOf("#5b21b6") : Brushes.Transparent,
            Foreground = active ? Brushes.White : BrushOf("#0f172a"),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = col == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
            Padding = new Thickness(6, 4),
            Content = new TextBlock { Text = text + (active ? " ↓" : ""), FontSize = 10, FontWeight = FontWeight.Black },
        };
        // The click handler is attached only for sortable headers, which always pass onSort.
        if (sort.Length > 0) btn.Click += (_, __) => onSort!(sort);
        Grid.SetColumn(btn, col);
        grid.Children.Add(btn);
    }

    private Control ProcRow(JsonElement r, bool alt)
    {
        var cpu = JsonFields.D(r, "cpu");
        // CPU of 40% or more shows red and 15% or more shows amber. The same 15% line makes the
        // value bold, so 22.5 shows as a bold amber "22.5%".
        var fg = cpu >= 40 ? "#b91c1c" : cpu >= 15 ? "#b45309" : "#0f172a";
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,72,110,72,88,140,64"), Background = BrushOf(alt ? "#f8fafc" : "#ffffff") };

        var name = new TextBlock { Margin = new Thickness(6, 4), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Inlines.Add(new Run(JsonFields.S(r, "name") + " ") { FontWeight = FontWeight.Bold });
        name.Inlines.Add(new Run(JsonFields.S(r, "cmd")) { Foreground = BrushOf("#475569") });
        grid.Children.Add(name);

        void AddGridText(string text, int col, bool right, string? color = null, bool bold = false)
        {
            var tb = new TextBlock { Text = text, Margin = new Thickness(6, 4), FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };
            grid.Children.Add(tb);
            Grid.SetColumn(tb, col);
            if (color != null) tb.Foreground = BrushOf(color);
            if (bold) tb.FontWeight = FontWeight.Bold;
        }

        AddGridText(JsonFields.I(r, "pid").ToString(), 1, true);
        AddGridText(JsonFields.S(r, "user"), 2, false);
        AddGridText(cpu.ToString("0.0") + "%", 3, true, fg, cpu >= 15);
        AddGridText(FmtBytes(JsonFields.D(r, "rss")), 4, true);
        AddGridText($"{FmtRate(JsonFields.D(r, "disk_r"))} / {FmtRate(JsonFields.D(r, "disk_w"))}", 5, true);
        AddGridText(JsonFields.I(r, "socks").ToString(), 6, true);
        return grid;
    }

    // The SMS detail, through MvApi: the smsmon action's detail (MainWindow.SmsSqlDetailDialogs.cs), whose message sits under "row".
    // Any other route stays on the host.
    private static class Node
    {
        const string SmsInbox = "/admin-api/sms-inbox/";

        public static async Task<JsonElement> GetJsonAsync(string path)
        {
            if (!path.StartsWith(SmsInbox)) return await MvApi.Current.GetApp(path);
            var r = await MvApi.Current.CallSlow("smsmon", new() { ["op"] = "detail", ["id"] = path[SmsInbox.Length..] });
            return r.TryGetProperty("row", out var row) ? row : r;
        }
    }
}
