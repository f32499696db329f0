/*
 * Opens detail views for SMS records, SQL monitor queries and SMS photos. SmsDetail takes a window
 * from SmsDetailWindow whose Tag carries its header text and content panel, shows it, then fetches
 * the record and fills in a label/value grid, any media thumbnails and the message body. SqlDetail
 * builds its own borderless popup and fills it through DetailDialogParts.ShowDetails, using the
 * local query index when the id is there and a server call otherwise. Fetch errors in both dialogs
 * are written into the dialog rather than thrown. OpenSmsPhoto decodes photo bytes into a floating
 * window and throws when decoding fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelriNex;

public partial class MainWindow : Window
{
    async Task SmsDetail(string id)
    {
        // The Tag must hold a (TextBlock, StackPanel) tuple or this cast throws. Clearing the
        // panel drops anything left in it before the new load starts.
        var w = SmsDetailWindow(); var (msg, box) = ((TextBlock, StackPanel))w.Tag!;
        msg.Text = "Loading…";
        box.Children.Clear();
        // Pop runs before the await, so "Loading…" is what the header shows while the slow call is
        // pending.
        Pop(w);
        JsonElement o;
        try
        {
            // If this call throws, only the exception message is added and the header keeps saying
            // "Loading…".
            o = await _api.CallSlow("smsmon", new Dictionary<string, object?>
            {
                ["op"] = "detail",
                ["id"] = id
            });
        }
        catch (Exception x) { box.Children.Add(new TextBlock { Text = x.Message, Foreground = Brushes.White }); return; }

        // The row and grid travel together in ctx, passed by ref to the row helpers so they all
        // work on the same grid.
        var ctx = default(JsonRowContext);
        if (!o.TryGetProperty("row", out ctx.row)) { box.Children.Add(new TextBlock { Text = "Not found", Foreground = Brushes.White }); return; }

        // Display hygiene for the Phone row: the cloud sometimes stores hashed ids instead
        // of the real number. Show a real number only.
        var to = JsonFields.S(ctx.row, "to_number");
        // Accepts an optional plus and 10 to 15 digits. For example "+15551234567" is shown as is,
        // "a1b2c3" becomes "Hashed by cloud: a1b2c3", and an empty value becomes "Not stored".
        if (!System.Text.RegularExpressions.Regex.IsMatch(to, @"^\+?\d{10,15}$"))
            to = to.Length > 0 ? "Hashed by cloud: " + to : "Not stored";

        var slug = JsonFields.S(ctx.row, "slug");
        // An empty slug falls back to "SMS", giving a header such as "SMS · Not stored".
        msg.Text = (slug.Length > 0 ? slug : "SMS") + " · " + to;
        ctx.grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*"),
            Margin = new Thickness(0, 0, 0, 12)
        };

        AddLabelValueRow("Result", SmsState(ctx.row), ref ctx);
        AddLabelValueRow("To", to, ref ctx);
        // Queued and Sent pass their timestamps to LookupState, while Delivered and Failed pass
        // empty strings.
        AddLabelValueRow("Queued", LookupState("Pending", JsonFields.S(ctx.row, "created_at"), ref ctx), ref ctx);
        AddLabelValueRow("Sent",   LookupState("Sent",    JsonFields.S(ctx.row, "sent_at"), ref ctx), ref ctx);
        AddLabelValueRow("Delivered", LookupState("Delivered", "", ref ctx), ref ctx);
        var tf = JsonFields.S(ctx.row, "recipient_error");
        // A stored recipient_error takes priority over the looked-up Failed value.
        AddLabelValueRow("Failed", tf.Length > 0 ? tf : LookupState("Failed", "", ref ctx), ref ctx);

        box.Children.Add(ctx.grid);

        // Picture(s), if any. local_media holds site-relative paths, media holds download URLs
        // or inline base64 data.
        var imgs = new WrapPanel { Orientation = Orientation.Horizontal };
        // Relative paths get MvApi.Base prepended after their leading slashes are stripped, so
        // "/uploads/a.jpg" becomes Base plus "uploads/a.jpg". Empty entries are skipped. Each
        // picture is awaited in turn, so thumbnails load one after another.
        if (ctx.row.TryGetProperty("local_media", out var lm) && lm.ValueKind == JsonValueKind.Array)
            foreach (var m in lm.EnumerateArray())
            {
                var u = m.GetString() ?? "";
                if (u.Length == 0) continue;
                if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) u = MvApi.Base + u.TrimStart('/');
                imgs.Children.Add(await SmsPic(u));
            }
        if (ctx.row.TryGetProperty("media", out var med) && med.ValueKind == JsonValueKind.Array)
            foreach (var m in med.EnumerateArray())
            {
                var u = JsonFields.S(m, "url");
                // An entry with no url but with data becomes a data URI, with the type defaulting
                // to image/jpeg. Entries with neither are skipped.
                if (u.Length == 0 && JsonFields.S(m, "data").Length > 0) u = "data:" + (JsonFields.S(m, "contentType").Length > 0 ? JsonFields.S(m, "contentType") : "image/jpeg") + ";base64," + JsonFields.S(m, "data");
                if (u.Length > 0) imgs.Children.Add(await SmsPic(u));
            }
        // The MMS heading appears only when at least one picture was added.
        if (imgs.Children.Count > 0)
        {
            box.Children.Add(new TextBlock { Text = "MMS", FontSize = 11, Foreground = BrushOf("#f8fafc"), Margin = new Thickness(0, 4, 0, 4) });
            box.Children.Add(imgs);
        }

        box.Children.Add(new TextBlock { Text = "Message", FontSize = 11, Foreground = BrushOf("#f8fafc"), Margin = new Thickness(0, 8, 0, 4) });
        var messageText = JsonFields.S(ctx.row, "body");
        box.Children.Add(new Border
        {
            Background = BrushOf("#111827"),
            BorderBrush = BrushOf("#fbbf24"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Child = new TextBlock { Text = messageText.Length > 0 ? messageText : "Message text was not stored.", Foreground = Brushes.White, FontSize = 14, TextWrapping = TextWrapping.Wrap }
        });
    }

    /// <summary>
    /// The popup is built and shown first with a "Loading…" title, then filled once the row is
    /// known. The close button and the text blocks are kept in a DetailDialogParts instance so the
    /// fill and close steps can reach them.
    /// </summary>
    async Task SqlDetail(string id)
    {
        var parts = new DetailDialogParts();
        parts.title = new TextBlock { Text = "Loading…", Foreground = BrushOf("#86efac"), FontWeight = FontWeight.Black, FontSize = 16, TextWrapping = TextWrapping.Wrap };
        parts.meta = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*") };
        parts.body = new TextBlock { Foreground = BrushOf("#d1fae5"), FontFamily = Mono, FontSize = 12, TextWrapping = TextWrapping.Wrap };

        var x = new Button { Content = "×", Foreground = BrushOf("#94a3b8"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 20, Padding = new Thickness(8, 0) };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(parts.title);
        Grid.SetColumn(x, 1);
        head.Children.Add(x);

        var content = new StackPanel();
        content.Children.Add(head);
        content.Children.Add(parts.meta);
        content.Children.Add(new Border { Background = BrushOf("#050505"), BorderBrush = BrushOf("#333333"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0), Child = parts.body });

        parts.win = new Window
        {
            Width = 760,
            Height = 560,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SystemDecorations = SystemDecorations.None,
            Background = BrushOf("#8C000000"),
            Content = new Border
            {
                Background = BrushOf("#0b0b0b"),
                BorderBrush = BrushOf("#334155"),
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18, 14),
                Margin = new Thickness(24),
                Child = new ScrollViewer { Content = content }
            }
        };
        x.Click += parts.OnCloseClicked;
        Pop(parts.win);

        // Rows already in the local query index open without a round trip.
        if (_sqlQIndex.TryGetValue(id, out var localRow))
        {
            // For local rows, a query counts as good when errno is empty. Caller falls back to
            // "MySQL user@host" built from whichever parts are non-empty, so user "app" with no
            // host gives "MySQL app". Duration always gets an "s" suffix, even when the time field
            // is empty.
            parts.ShowDetails(JsonFields.S(localRow, "title"), JsonFields.S(localRow, "errno").Length == 0,
                new (string, string)[]
                {
                    ("Company", JsonFields.S(localRow, "name") + " (" + JsonFields.S(localRow, "slug") + ")"),
                    ("Module", JsonFields.S(localRow, "module")),
                    ("What it is doing", JsonFields.S(localRow, "why")),
                    ("Caller", JsonFields.S(localRow, "caller").Length > 0 ? JsonFields.S(localRow, "caller")
                        : "MySQL " + string.Join("@", new[] { JsonFields.S(localRow, "user"), JsonFields.S(localRow, "host") }.Where(s => s.Length > 0))),
                    ("MySQL user", string.Join(" @ ", new[] { JsonFields.S(localRow, "user"), JsonFields.S(localRow, "host") }.Where(s => s.Length > 0))),
                    ("Database", JsonFields.S(localRow, "db")),
                    ("Command / state", string.Join(" / ", new[] { JsonFields.S(localRow, "command"), JsonFields.S(localRow, "state") }.Where(s => s.Length > 0))),
                    ("Duration", JsonFields.S(localRow, "time") + "s"),
                    ("Rows returned", Blank(JsonFields.S(localRow, "rows_sent"))),
                    ("Rows examined", Blank(JsonFields.S(localRow, "rows_examined"))),
                    ("Rows changed", Blank(JsonFields.S(localRow, "rows_affected")))
                }, JsonFields.S(localRow, "sql"));
            return;
        }

        try
        {
            // When ok is false, the title turns red and the body shows the server error or "Gone
            // from buffer".
            var o = await _api.Call("sqlmon", new Dictionary<string, object?> { ["op"] = "detail", ["id"] = id });
            if (!JsonFields.B(o, "ok")) { parts.title.Text = "Could not open"; parts.title.Foreground = BrushOf("#fca5a5"); parts.body.Text = JsonFields.S(o, "error").Length > 0 ? JsonFields.S(o, "error") : "Gone from buffer"; return; }

            // Rows come back pre-labelled by the server.
            var lines = new List<(string, string)>();
            foreach (var l in JsonFields.List(o, "lines")) lines.Add((JsonFields.S(l, "label"), JsonFields.S(l, "value")));
            // Only an explicit JSON false in "good" marks the query as failed. A missing property,
            // or any other value, counts as good.
            parts.ShowDetails(JsonFields.S(o, "title"), !o.TryGetProperty("good", out var gv) || gv.ValueKind != JsonValueKind.False, lines, JsonFields.S(o, "body"));
        }
        catch (Exception ex) { parts.title.Text = "Could not open"; parts.title.Foreground = BrushOf("#fca5a5"); parts.body.Text = ex.Message.Length > 0 ? ex.Message : "Network error"; }
    }

    // The query detail window: its title, the label/value grid and the statement text.
    private sealed class DetailDialogParts
    {
        /// <summary>
        /// These fields are set by SqlDetail right after construction. ShowDetails and
        /// OnCloseClicked read them without null checks.
        /// </summary>
        public Window win;
        public TextBlock title;
        public Grid meta;
        public TextBlock body;

        internal void OnCloseClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => win.Close();

        // A green title for a query that ran clean, red for one that failed.
        internal void ShowDetails(string heading, bool good, IEnumerable<(string label, string value)> lines, string text)
        {
            // An empty heading shows as "Query".
            title.Text = heading.Length > 0 ? heading : "Query";
            title.Foreground = BrushOf(good ? "#86efac" : "#fca5a5");
            // Clearing the children and row definitions first means each call replaces the grid
            // instead of appending to it.
            meta.Children.Clear();
            meta.RowDefinitions.Clear();
            int r = 0;
            foreach (var (label, value) in lines)
            {
                // Each pair gets its own Auto-height row, with the label in column 0 and the
                // wrapping value in column 1.
                meta.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var l = new TextBlock { Text = label, Foreground = BrushOf("#94a3b8"), FontSize = 12, Margin = new Thickness(0, 2) };
                var v = new TextBlock { Text = value, Foreground = BrushOf("#e2e8f0"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2) };
                Grid.SetRow(l, r);
                Grid.SetRow(v, r);
                Grid.SetColumn(v, 1);
                meta.Children.Add(l);
                meta.Children.Add(v);
                r++;
            }
            body.Text = text;
        }
    }

    async Task OpenSmsPhoto(int threadId, int messageId)
    {
        // A null bitmap throws here, before any window is created, so the caller has to handle the
        // failure.
        var bytes = await SmsPhotoBytes(threadId, messageId);
        var pic = SmsBitmap(bytes);
        if (pic == null) throw new InvalidOperationException("This photo could not be shown.");
        var win = EnsureWin("smsphoto", "Photo", "#0F172A", "#BFDBFE", 760, 640);
        // A maximized window keeps its layout and is not re-centered.
        if (!win.Max) CenterFloat(win);
        // Uniform stretch in both directions scales the photo up or down to fit while keeping its
        // aspect ratio.
        var holder = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Margin = new Thickness(8), Child = new Image { Source = pic } };
        win.BodyHost.Background = BrushOf("#0F172A");
        win.BodyHost.Child = holder;
    }
}
