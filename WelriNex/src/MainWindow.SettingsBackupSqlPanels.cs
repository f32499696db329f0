using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using WelriNex;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The settings panels' /planedge routes. A panel read again with a query (the portal search) is
    // settings_page get for that page, with the query as its data, painted as the settings sheet. The
    // other reads and posts have no desktop_api action and keep their routes on the same host.
    async Task LoadPanel(string path)
    {
        string page = path.StartsWith("/planedge/portals") ? "portal" : path.Split('?')[0].TrimEnd('/').Split('/')[^1];
        var reply = await _api.Call("settings_page", new() { ["op"] = "get", ["page"] = page, ["data"] = PageKeys(path, null) });
        PaintSettings(reply, page, "");
    }

    Task<JsonElement> AdminGet(string path) => _api.GetApp(path);

    Task<JsonElement> DoJson(string method, string path, object body)
        => method == "GET" ? _api.GetApp(path) : _api.PostApp(path, MvApi.Keys(body));

    Control PortalSettings(JsonElement data)
    {
        var panel = new StackPanel { Spacing = 6 };
        var QueryBox = SetBox("", false);
        panel.Children.Add(SetLabeled("Find a portal login", QueryBox));
        // The query is escaped so spaces and & or = in the search text cannot break the query
        // string.
        panel.Children.Add(DeskGhost("Search", async () => await LoadPanel("/planedge/portals?q=" + Uri.EscapeDataString(QueryBox.Text ?? ""))));
        foreach (var row in JsonFields.List(data, "rows"))
        {
            // This is the row's own id, and every action below sends it as the login key.
            var CustomerId = JsonFields.I(row, "id");
            // Falls back to the email when the login has no name.
            var who = JsonFields.S(row, "name").Length > 0 ? JsonFields.S(row, "name") : JsonFields.S(row, "email");
            var link = JsonFields.S(row, "client_name").Length > 0 ? "linked to " + JsonFields.S(row, "client_name") : "not linked";
            var box = new StackPanel { Spacing = 4 };
            box.Children.Add(new TextBlock
                { Text = who + "  ·  " + link, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            var pick = SetBox("", false);
            pick.Watermark = "Customer name, phone, or id";
            var hits = new StackPanel { Spacing = 2 };
            box.Children.Add(pick);
            box.Children.Add(hits);
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // These locals are declared inside the loop, so each button captures this row's id and
            // search box, not the last row's.
            bar.Children.Add(DeskGhost("Find customer", async () =>
            {
                var found = await DoJson("POST", "/planedge/portals/clients", new { login = CustomerId, q = pick.Text ?? "" });
                // Each customer found is a button that links this login to that customer.
                hits.Children.Clear();
                foreach (var p in JsonFields.List(found, "people"))
                {
                    var ClientId = JsonFields.S(p, "id");
                    hits.Children.Add(DeskGhost(JsonFields.S(p, "name") + " #" + ClientId, () => SetLinkedClient(CustomerId, ClientId)));
                }
            }));
            bar.Children.Add(DeskGhost("Unlink", async () => await DoJson("POST", "/planedge/portals/clear", new { login = CustomerId })));
            // The request carries no on/off value; only the label differs with the current state.
            bar.Children.Add(DeskGhost(JsonFields.B(row, "active") ? "Turn off" : "Turn on", async () => await DoJson("POST", "/planedge/portals/on", new { login = CustomerId })));
            box.Children.Add(bar);
            panel.Children.Add(new Border { BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(8), Margin = new Avalonia.Thickness(0, 4, 0, 0), Child = box });
        }
        return panel;
    }

    Control DocSettings(JsonElement data)
    {
        var panel = new StackPanel { Spacing = 6 };
        var EinInput = SetBox(JsonFields.S(data, "ein"), false);
        panel.Children.Add(SetLabeled("EIN", EinInput));
        // The EIN and the removals go to company_docs, the page this is read from (MainWindow.PortalDocsStripeSaves.cs).
        panel.Children.Add(DeskBtn("Save EIN", "#059669", () => SaveEin(EinInput)));
        foreach (var row in JsonFields.List(data, "rows"))
        {
            int id = JsonFields.I(row, "id");
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(new TextBlock
            {
                Text = JsonFields.S(row, "type") + "  ·  " + (JsonFields.S(row, "name").Length > 0 ? JsonFields.S(row, "name") : "record")
                    + (JsonFields.S(row, "expires").Length > 0 ? "  ·  expires " + JsonFields.S(row, "expires") : ""),
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
            });
            line.Children.Add(DeskGhost("Remove", () => DoDelete(id)));
            panel.Children.Add(line);
        }
        var types = JsonFields.List(data, "types");
        var keys = types.Select(t => JsonFields.S(t, "key")).Where(k => k.Length > 0).ToList();
        var labels = types.Select(t => JsonFields.S(t, "label")).ToList();
        // With no types from the server the picker still holds one entry, so SelectedIndex 0 is
        // valid.
        var pick = new ComboBox { ItemsSource = labels.Count > 0 ? labels : new List<string> { "ein" }, SelectedIndex = 0 };
        var notes = SetBox("", false);
        var exp = SetBox("", false);
        // Choose file fills these and Upload reads them; both closures share the same variables.
        var fileName = "";
        var file64 = "";
        var chosen = new TextBlock { Text = "No file chosen", FontSize = 12, Foreground = BrushOf("#64748B") };
        panel.Children.Add(new TextBlock { Text = "Upload", FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 8, 0, 0) });
        panel.Children.Add(SetLabeled("Document type", pick));
        panel.Children.Add(SetLabeled("Notes", notes));
        panel.Children.Add(SetLabeled("Expires (YYYY-MM-DD)", exp));
        panel.Children.Add(chosen);
        panel.Children.Add(DeskGhost("Choose file", async () =>
        {
            var d = new global::Avalonia.Platform.Storage.FilePickerOpenOptions { Title = "Pick a file" };
            var picks = await StorageProvider.OpenFilePickerAsync(d);
            if (picks.Count == 0) return;
            await using var s = await picks[0].OpenReadAsync();
            var bytes = new byte[s.Length];
            int n = 0;
            // ReadAsync may return fewer bytes than asked, so reading repeats until the buffer is
            // full or the stream reports no more data.
            while (n < bytes.Length) { int k = await s.ReadAsync(bytes.AsMemory(n)); if (k <= 0) break; n += k; }
            fileName = picks[0].Name;
            file64 = Convert.ToBase64String(bytes);
            // Integer division: a 1,500-byte file shows as 1 KB, and anything under 1,024 bytes
            // shows as 0 KB.
            chosen.Text = fileName + "  ·  " + bytes.Length / 1024 + " KB";
        }));
        panel.Children.Add(DeskBtn("Upload", "#6D28D9", async () =>
        {
            // An empty file also gives an empty Base64 string, so a zero-byte file is refused here
            // like no file at all.
            if (file64.Length == 0) { Toast("Pick a file first"); return; }
            // The upload goes to company_docs with the other changes (DoUpload, MainWindow.PortalDocsStripeSaves.cs), which files it
            // under the picked type.
            (this.fileName, fileB64) = (fileName, file64);
            await DoUpload(pick, keys, notes, exp);
        }));
        return panel;
    }

    Control PayMethodSettings(JsonElement data)
    {
        var panel = new StackPanel { Spacing = 4 };
        // Matching ignores case, so a saved "Cash" still ticks the "cash" catalog entry.
        var accepted = new HashSet<string>(JsonFields.Strings(data, "selected"), StringComparer.OrdinalIgnoreCase);
        var items = new List<(string key, CheckBox box)>();
        foreach (var p in JsonFields.List(data, "catalog"))
        {
            var key = JsonFields.S(p, "key");
            var box = new CheckBox { Content = JsonFields.S(p, "label"), IsChecked = accepted.Contains(key) };
            items.Add((key, box));
            panel.Children.Add(box);
        }
        var custom = SetBox(string.Join(", ", JsonFields.List(data, "custom").Select(c => JsonFields.S(c, "label"))), false);
        panel.Children.Add(SetLabeled("Other methods, separated by commas", custom));
        // The ticked methods and the others typed go to pay_methods, the page they are read from
        // (SavePayMethodsAlways, MainWindow.PortalDocsStripeSaves.cs).
        panel.Children.Add(DeskBtn("Save payments accepted", "#059669", () => SavePayMethodsAlways(items, custom)));
        return panel;
    }

    // Keys are never read back, so a blank secret box means keep what is saved.
    Control StripeSettings(JsonElement data)
    {
        var panel = new StackPanel { Spacing = 6 };
        bool configured = JsonFields.B(data, "configured");
        var enabled = new CheckBox { Content = "Stripe is on", IsChecked = JsonFields.B(data, "enabled") };
        var test = new CheckBox { Content = "Test mode", IsChecked = JsonFields.B(data, "test_mode") };
        var PublishableKeyBox = SetBox(JsonFields.S(data, "publishable_key"), false);
        var SecretKeyBox = SetBox("", false); SecretKeyBox.Watermark = JsonFields.B(data, "secret_set") ? "Secret is saved. Type a new one to replace it." : "Test secret key";
        var LivePublishableKeyBox = SetBox(JsonFields.S(data, "live_publishable_key"), false);
        var LiveSecretKeyBox = SetBox("", false); LiveSecretKeyBox.Watermark = JsonFields.B(data, "live_secret_set") ? "Live secret is saved. Type a new one to replace it." : "Live secret key";
        var WebhookSecretBox = SetBox("", false); WebhookSecretBox.Watermark = JsonFields.B(data, "webhook_set") ? "Webhook secret is saved." : "Webhook secret";
        var LiveWebhookSecretBox = SetBox("", false); LiveWebhookSecretBox.Watermark = JsonFields.B(data, "live_webhook_set") ? "Live webhook secret is saved." : "Live webhook secret";
        var email = SetBox(JsonFields.S(data, "account_email"), false);
        panel.Children.Add(new TextBlock { Text = configured ? "A processor is configured." : "No processor keys yet.", Foreground = BrushOf("#475569") });
        panel.Children.Add(enabled);
        panel.Children.Add(test);
        panel.Children.Add(SetLabeled("Test publishable key", PublishableKeyBox));
        panel.Children.Add(SetLabeled("Test secret key", SecretKeyBox));
        panel.Children.Add(SetLabeled("Live publishable key", LivePublishableKeyBox));
        panel.Children.Add(SetLabeled("Live secret key", LiveSecretKeyBox));
        panel.Children.Add(SetLabeled("Webhook secret", WebhookSecretBox));
        panel.Children.Add(SetLabeled("Live webhook secret", LiveWebhookSecretBox));
        panel.Children.Add(SetLabeled("Account email", email));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Saving and removing the keys go to processors, the page this is read from (MainWindow.PortalDocsStripeSaves.cs).
        bar.Children.Add(DeskBtn("Save processor", "#059669", () => SaveStripe(enabled, test, PublishableKeyBox, SecretKeyBox, LivePublishableKeyBox, LiveSecretKeyBox, WebhookSecretBox, LiveWebhookSecretBox, email)));
        bar.Children.Add(DeskGhost("Remove keys", ClearStripeKeys));
        panel.Children.Add(bar);
        return panel;
    }

    async Task OpenBackupDesk()
    {
        TextBlock status = new TextBlock
        {
            FontSize = 13,
            Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
        };
        StackPanel list = new StackPanel { Spacing = 4 };
        CheckBox auto = new CheckBox { Content = "Run the backup on a daily schedule" };
        // The line LoadBackups rewrites with the folder's state once it is read.
        TextBlock since = new TextBlock
        {
            Text = "Reading the backup folder…", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
        };
        StackPanel body = new StackPanel { Spacing = 10 };
        body.Children.Add(since);
        body.Children.Add(DeskGhost("Back up now", async () => await StartBackup("backup", _navToken, status, LoadBackups)));
        body.Children.Add(DeskGhost("Put the latest backup back", async () => await StartBackup("restore", _navToken, status, LoadBackups)));
        body.Children.Add(auto);
        body.Children.Add(status);
        body.Children.Add(new TextBlock
        {
            Text = "Backups on this computer", FontWeight = FontWeight.SemiBold,
            Foreground = BrushOf(DeskInk)
        });
        body.Children.Add(list);
        // LoadBackups also serves as the reload callback for polling, so every poll refreshes this
        // card's status line, toggle and list.
        async Task LoadBackups()
        {
            JsonElement data = await AdminGet("/planedge/backup/state");
            JsonElement run = JsonFields.Element(data, "run");
            since.Text = (JsonFields.B(data, "locked") ? "A backup is running." : "No backup running.")
                + " Harmony: " + (JsonFields.B(run, "harmony_running") ? "running" : "stopped") + ".";
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("auto", out var a))
                auto.IsChecked = a.GetBoolean();
            // Cleared before each rebuild so repeated reloads do not stack duplicate rows.
            list.Children.Clear();
            List<JsonElement> dir = JsonFields.List(data, "backups");
            if (dir.Count == 0)
                list.Children.Add(new TextBlock { Text = "No backups yet." });
            foreach (JsonElement b in dir)
            {
                string file = JsonFields.S(b, "name");
                long size = 0;
                // Size stays 0 when it is missing or not a number.
                if (b.ValueKind == JsonValueKind.Object && b.TryGetProperty("size", out var sv) && sv.ValueKind == JsonValueKind.Number)
                    sv.TryGetInt64(out size);
                StackPanel row = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8
                };
                row.Children.Add(new TextBlock
                {
                    Text = file + "  ·  " + (size / 1048576).ToString() + " MB",
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(DeskGhost("Put this one back", async () => await ConfirmRestore(file)));
                list.Children.Add(row);
            }
        }
        // Click is raised after the box has toggled, so the posted value is the new state. Setting
        // IsChecked from the loaded data does not raise Click, so loading posts nothing.
        auto.Click += async (_, _) => await DoJson("POST", "/planedge/backup/auto",
            new { enabled = auto.IsChecked == true });
        // The state loads before the card opens, so it never appears half empty.
        await LoadBackups();
        ShowCard("Backup", body, 540, false);
    }

    async Task StartBackup(string mode, int gen, TextBlock status, Func<Task> reload)
    {
        JsonDocument result;
        try
        {
            HttpResponseMessage res = await Api.PostAsync("/planedge/backup/" + mode, new { });
            string body = await res.Content.ReadAsStringAsync();
            if (!res.IsSuccessStatusCode)
            {
                status.Text = mode == "backup" ? "That did not start." : "Nothing was changed.";
                return;
            }
            // A blank success body is read as an empty object so that Parse does not throw; the
            // status then falls back to the default text.
            result = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        }
        catch
        {
            status.Text = "That did not reach the server.";
            return;
        }
        JsonElement root = result.RootElement;
        string kind = JsonFields.S(root, "mode");
        // A server message wins. Otherwise the password is shown only when the reply's own mode is
        // "backup"; for any other reply the text follows the requested mode.
        status.Text = JsonFields.S(root, "message").Length > 0
            ? JsonFields.S(root, "message")
            : (kind == "backup"
                ? "Password " + JsonFields.S(root, "password") + ". Copy it now. It is not shown again."
                : (mode == "backup" ? "The backup has started. This takes a while." : "Stopping the system first."));
        await WatchBackup(gen, status, reload);
    }

    async Task WatchBackup(int gen, TextBlock status, Func<Task> reload)
    {
        // 180 rounds of 5 s each caps polling at 15 minutes. The loop also ends early once
        // _navToken moves on from the generation captured at click time, so opening another page
        // or card stops it.
        for (int i = 0; i < 180 && gen == _navToken; i++)
        {
            await Task.Delay(5000);
            JsonElement data = await AdminGet("/planedge/backup/state");
            string msg = JsonFields.S(data, "message");
            JsonElement insp = JsonFields.Element(data, "inspect");
            if (insp.ValueKind == JsonValueKind.Object && insp.TryGetProperty("blockers", out _)
                && JsonFields.A(insp, "blockers").Count > 0)
                msg = string.Join("\n\n", JsonFields.A(insp, "blockers"));
            // While the job is running, the text StartBackup put up (which may hold the one-time
            // password) stays on screen. The final message replaces it only after running turns
            // false.
            if (!JsonFields.B(data, "running") && msg.Length > 0) status.Text = msg;
            await reload();
            // reload runs before this exit, so the backup list already shows the finished state
            // when polling stops.
            if (!JsonFields.B(data, "running")) return;
        }
    }

    async Task ConfirmRestore(string file)
    {
        TextBox word = SetBox("", false);
        word.Watermark = "Type RESTORE";
        TextBox pass = SetBox("", false);
        pass.PasswordChar = '•';
        pass.Watermark = "Your sign-in password";
        TextBlock text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = BrushOf("#475569"),
            Text = "This replaces office data with " + file + ". It does not ask for an archive password."
        };
        Button go = DeskBtn("Restore now", "#B91C1C", async () =>
        {
            HttpResponseMessage res = await Api.PostAsync("/planedge/backup/start",
                new { mode = "restore", file, password = pass.Text ?? "", word = word.Text ?? "" });
            Dispatcher.UIThread.Post(() => Toast(res.IsSuccessStatusCode ? "Restoring" : "Not done"));
        });
        StackPanel body = new StackPanel { Spacing = 8 };
        body.Children.Add(text);
        body.Children.Add(word);
        body.Children.Add(pass);
        body.Children.Add(go);
        ShowCard("Restore " + file, body, 460, false);
    }

    Control SqlLine(string text, bool hot, string id)
    {
        // Passes empty time, company and module so the single-column layout below is used.
        return SqlLine("", "", "", text, hot, id);
    }

    // Three cells of fixed width and one that takes the rest.
    Control SqlLine(string time, string company, string module, string sql, bool hot, string id)
    {
        string color = hot ? "#f87171" : "#4ade80";
        Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions("72,108,120,*"), Margin = new Thickness(8, 6) };
        // A row with no time, company or module gets one full-width column. This holds for a
        // parsed line whose three fields are all empty as well as for raw lines.
        if (time.Length == 0 && company.Length == 0 && module.Length == 0)
        {
            grid.ColumnDefinitions = new ColumnDefinitions("*");
            AddCell(grid, sql, 0, color);
        }
        else
        {
            AddCell(grid, time, 0, color);
            AddCell(grid, company, 1, color);
            AddCell(grid, module, 2, hot ? color : "#86efac");
            AddCell(grid, sql, 3, color);
        }
        Border box = new Border { BorderBrush = BrushOf("#333333"), BorderThickness = new Thickness(0, 0, 0, 1),
            Cursor = id.Length > 0 ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow), Child = grid };
        // Only rows with an id highlight on hover and open the detail view; raw lines stay inert.
        if (id.Length > 0)
        {
            box.PointerEntered += (_, _) => box.Background = BrushOf(DeskTint);
            box.PointerExited += (_, _) => box.Background = null;
            box.PointerPressed += async (_, _) => await SqlDetail(id);
        }
        return box;
    }

    // One monospaced cell of a SQL monitor line, in the line's colour.
    static void AddCell(Grid grid, string text, int col, string color)
    {
        var t = new TextBlock { Text = text, FontFamily = Mono, FontSize = 12, Foreground = BrushOf(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(t, col);
        grid.Children.Add(t);
    }

    async Task OpenSqlDetail(string id)
    {
        // Bumping _navToken here also stops any backup polling and voids a SQL page load still in
        // flight.
        int gen = ++_navToken;
        StackPanel body = new StackPanel { Spacing = 10 };
        // The card opens empty and is filled once the line arrives.
        ShowCard("", body, 700, false);
        JsonElement data = await AdminGet("/planedge/sqlmon/line?line=" + Uri.EscapeDataString(id));
        // If another page or card took over while this request was out, the response is dropped
        // and nothing is added to this card.
        if (gen != _navToken) return;
        HarmonyLineFields(data);
        body.Children.Add(Buttons(new Dictionary<string, string> { { "Close", CardKey } }, (_, _) => ClosePop()));
        void HarmonyLineFields(JsonElement d)
        {
            StackPanel two = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
            StackPanel left = new StackPanel { Spacing = 10 };
            StackPanel right = new StackPanel { Spacing = 10 };
            left.Children.Add(DeskLabel("Company ID"));
            left.Children.Add(DeskValue(Blank(JsonFields.S(d, "company"))));
            left.Children.Add(DeskLabel("Date / Time"));
            left.Children.Add(DeskValue(Blank(JsonFields.S(d, "date"))));
            left.Children.Add(DeskLabel("Library"));
            left.Children.Add(DeskValue(Blank(JsonFields.S(d, "library"))));
            left.Children.Add(DeskLabel("Procedure"));
            left.Children.Add(DeskValue(Blank(JsonFields.S(d, "procedure"))));
            left.Children.Add(DeskLabel("Object"));
            left.Children.Add(DeskValue(Blank(JsonFields.S(d, "object"))));
            right.Children.Add(DeskLabel("Error"));
            right.Children.Add(DeskValue(Blank(JsonFields.S(d, "error"))));
            right.Children.Add(DeskLabel("Parameters"));
            right.Children.Add(DeskValue(Blank(JsonFields.S(d, "parameters"))));
            right.Children.Add(DeskLabel("Raw Data"));
            right.Children.Add(DeskValue(Blank(JsonFields.S(d, "raw"))));
            right.Children.Add(DeskLabel("SQL"));
            right.Children.Add(DeskValue(Blank(JsonFields.S(d, "sql"))));
            two.Children.Add(left);
            two.Children.Add(right);
            body.Children.Add(two);
        }
    }

    /// <summary>
    /// Empty fields read "n/a" in the detail view.
    /// </summary>
    static string Blank(string s) => s.Length > 0 ? s : "n/a";

    // The speed strip reads green to red.
    static Grid Spectrum(Border mask)
    {
        Grid track = new Grid { Height = 18, Margin = new Thickness(0, 0, 0, 12), Background = Brushes.Black, ClipToBounds = true };
        track.Children.Add(new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#16a34a"), 0.0),
                    new GradientStop(Color.Parse("#22c55e"), 0.18),
                    new GradientStop(Color.Parse("#eab308"), 0.50),
                    new GradientStop(Color.Parse("#f97316"), 0.78),
                    new GradientStop(Color.Parse("#dc2626"), 1.0)
                }
            }
        });
        // Grid children stack in the order added: the gradient at the bottom, then the mask, then
        // the notches on top.
        track.Children.Add(mask);
        // The notches ignore pointer input so it reaches the layers below.
        Canvas notches = new Canvas { IsHitTestVisible = false };
        track.Children.Add(notches);
        // Notch positions depend on the width, so they are rebuilt on every resize.
        track.SizeChanged += (_, _) =>
        {
            notches.Children.Clear();
            double w = track.Bounds.Width, h = track.Bounds.Height;
            // Skips drawing until layout has given the track a real size.
            if (w < 2 || h < 2) return;
            for (int i = 1; i < 20; i++)
            {
                // 19 notches at twentieths of the width: on a 400 px track they fall every 20 px,
                // and the middle one (i = 10) is 2 px wide.
                double x = w * i / 20.0;
                Border line = new Border { Width = i == 10 ? 2 : 1, Height = h,
                    Background = BrushOf(i == 10 ? "#8CFFFFFF" : "#47FFFFFF") };
                Canvas.SetLeft(line, x);
                notches.Children.Add(line);
            }
        };
        return track;
    }

    // The desk page's ink, warning red and row-hover tint.
    const string DeskInk = "#0F172A";
    const string DeskRed = "#B91C1C";
    const string DeskTint = "#1F2937";
    // The tag of a card's Close button.
    const string CardKey = "close";

    void ClearPage() => _host?.Children.Clear();

    static TextBlock MutedText(string text) =>
        new TextBlock { Text = text, FontSize = 13, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap };

    static TextBlock PageH1(string text) =>
        new TextBlock { Text = text, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf(DeskInk), VerticalAlignment = VerticalAlignment.Center };

    static TextBlock DeskLabel(string text) => SiLabel(text);

    static SelectableTextBlock DeskValue(string text) =>
        new SelectableTextBlock { Text = text, FontSize = 13, Foreground = BrushOf(DeskInk), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 };

    static int EnumLen(JsonElement array) => array.ValueKind == JsonValueKind.Array ? array.GetArrayLength() : 0;

    // A right-aligned row of buttons, label -> tag; every button reports to the one handler.
    static StackPanel Buttons(Dictionary<string, string> buttons, EventHandler<Avalonia.Interactivity.RoutedEventArgs> click)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (label, key) in buttons)
        {
            var b = new Button { Classes = { "solid" }, Content = label, Tag = key };
            b.Click += click;
            row.Children.Add(b);
        }
        return row;
    }
}
