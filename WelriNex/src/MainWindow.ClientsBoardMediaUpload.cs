using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

// The clients tab: Leads / New clients / Total clients KPI cards, the paged record list with
// selection and bulk actions, and the photos and files kept for a visit.
public partial class MainWindow
{
    // a drawn camera glyph — it matches the white-stroked product icons. Dark lens ring so the
    // control reads at small sizes.
    private static Avalonia.Controls.Control CameraGlyph(double size)
    {
        var lensRing = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 5.2, Height = 5.2, Stroke = Avalonia.Media.Brushes.White, StrokeThickness = 1.3,
            Fill = BrushOf("#EDE9FE"), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var body = new Avalonia.Controls.Border
        {
            Width = 13.5, Height = 9.2, CornerRadius = new CornerRadius(2), Background = BrushOf("#5B21B6"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 1.2), Child = lensRing,
        };
        var hump = new Avalonia.Controls.Border
        {
            Width = 5, Height = 2.6, CornerRadius = new CornerRadius(1.2, 1.2, 0, 0), Background = BrushOf("#5B21B6"),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(3.2, 3.4, 0, 0),
        };
        var stack = new Avalonia.Controls.Grid { Width = 16, Height = 16 };
        // The hump is added before the body, so where they overlap the body is drawn on top.
        stack.Children.Add(hump);
        stack.Children.Add(body);
        // The glyph is drawn on a fixed 16×16 grid and scaled to the requested size by the
        // Viewbox.
        return new Avalonia.Controls.Viewbox { Width = size, Height = size, Child = stack };
    }

    private Avalonia.Controls.Button DocCam(string clientId, int apptId, bool inline, double top = 3)
    {
        var b = new Avalonia.Controls.Button
        {
            // inline it matches the section's 32px action buttons; the overlay version inside a
            // photo thumb stays at 28.
            Width = inline ? 32 : 28, Height = inline ? 32 : 28, MinWidth = 0, MinHeight = 0,
            Background = BrushOf("#EDE9FE"), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Content = CameraGlyph(inline ? 16 : 15),
            // on top of the photo thumbs sitting behind the overlay
            ZIndex = 8,
        };
        // Only the overlay form is pinned to the thumb's top-right corner; top is ignored when the
        // button is inline.
        if (!inline) { b.HorizontalAlignment = HorizontalAlignment.Right; b.VerticalAlignment = VerticalAlignment.Top; b.Margin = new Thickness(0, top, 4, 0); }
        ToolTip.SetTip(b, "Photos and files");
        // Start 0 with withJob false opens the client's full gallery, not the job's files.
        b.Click += async (_, _) => await GalleryOpenAsync(apptId, clientId, null, false, 0);
        b.PointerPressed += (_, e) => { e.Handled = true; };    // never opens the dialog underneath
        return b;
    }

    private async Task UploadApptMedia(int apptId)
    {
        // The job must exist first — media hangs off it.
        if (apptId <= 0)
        {
            Toast("Press DONE first so the job is saved — then add the model.", MainWindow.Ic.Warning);
            return;
        }

        if (!await AskDoc("A photo of the appliance for the maid — is this the appliance's image?",
                          "Yes, the appliance's image", "No, a record photo")) return;

        var path = await ChooseOne("Appliance photo or manual", new Avalonia.Platform.Storage.FilePickerFileType("Appliance photo or manual")
        {
            Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.webp", "*.pdf" },
        });
        if (path is null) return;
        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path); }
        catch { Toast("Couldn't read that file.", MainWindow.Ic.Error); return; }
        var name = Path.GetFileName(path);
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

        // The picker patterns are not relied on alone. Any extension outside these four is refused
        // here before anything is sent.
        var mime = ext switch
        {
            "jpg" or "jpeg" => "image/jpeg",
            "png" => "image/png",
            "webp" => "image/webp",
            "pdf" => "application/pdf",
            _ => "",
        };
        if (mime.Length == 0) { Toast("That's not a format WelriNex takes — use JPG, PNG, WEBP or PDF.", MainWindow.Ic.Warning); return; }

        // The limits are decimal: 25,000,000 bytes for a PDF and 10,000,000 for an image. The
        // toast picks its figure from whichever limit applied.
        var limit = ext == "pdf" ? 25_000_000 : 10_000_000;
        if (bytes.Length > limit) { Toast($"That's too big — keep it under {(limit == 25_000_000 ? "25" : "10")} MB.", MainWindow.Ic.Warning); return; }

        try
        {
            // The file bytes read above serve only the size check; the multipart part is given the
            // path.
            var res = await WelriNexApi.PostMultipart($"/api/clients/appointment/{apptId}/media",
                                                       new (string Field, string Value, string? FileName)[]
                                                       {
                                                           ("file", path, name),
                                                           ("kind", ext == "pdf" ? "manual" : "photo", null),
                                                           ("reference", "1", null),
                                                           ("model", "", null),
                                                           ("notes", "", null),
                                                           ("label", "", null),
                                                           ("subject", "", null),
                                                       });
            // Turns a server refusal into the same "Upload failed" toast as a transport error.
            if (!res.Ok) throw new Exception(res.Message);
            Toast((ext == "pdf" ? "Manual added" : "Photo added") + " to the job's file — the maid will see it.", MainWindow.Ic.Success);
            // Clears the cache so the next board or gallery load fetches data that includes the
            // new item.
            ClearClientDataCache();
            // reopen the viewer on the fresh data when it was showing this job and has closed
            if (_docsApptId == apptId && _docsShade is null)
                await OpenApptGallery(_docsClientId ?? "", apptId);
        }
        catch (Exception ex) { Toast("Upload failed: " + ex.Message, MainWindow.Ic.Error); }
    }

    private async Task OpenClientGallery(string clientId, int apptId, int start, bool withJob, IReadOnlyList<System.Text.Json.JsonElement>? preset = null)
    {
        if (string.IsNullOrEmpty(clientId)) return;

        // The photo gallery is the full-window media viewer (MainWindow.GalleryViewer.cs): a preset list skips the
        // fetch; without one the client's files (client_docs gallery, or list without the job) are
        // loaded fresh each time. Without the job, no appointment is offered for adding media.
        await GalleryOpenAsync(withJob ? apptId : 0, clientId, preset, withJob, start);
    }

    private void CloseDocs()
    {
        // This runs before the null check, so the generation moves on with every call, whether or
        // not a shade is showing.
        _docsGen++;
        if (_docsShade is null) return;
        Root.Children.Remove(_docsShade);
        _docsShade = null;
    }

    // the decoded bytes of a fetched document (empty when the server sent none)
    private static byte[] DocBytes(System.Text.Json.JsonElement file)
    {
        var b64 = JsonFields.S(file, "data_base64");
        if (b64.Length <= 0) return Array.Empty<byte>();
        // Convert.FromBase64String throws FormatException on text that isn't valid base64.
        return Convert.FromBase64String(b64);
    }

    // a document that can't be previewed: its name and a Download button on the viewer stage
    private void PaintDocCard(Avalonia.Controls.Panel stage, string name, Func<Task> download)
    {
        var downloadBtn = new Avalonia.Controls.Button
        {
            Content = "Download", Background = BrushOf("#6D28D9"), Foreground = Avalonia.Media.Brushes.White,
            FontWeight = FontWeight.Black, Padding = new Thickness(14, 10), MinHeight = 42,
            CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        downloadBtn.Click += async (_, _) => await download();
        stage.Children.Clear();
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(new TextBlock { Text = "DOCUMENT", FontSize = 13, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), HorizontalAlignment = HorizontalAlignment.Center });
        card.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        card.Children.Add(downloadBtn);
        stage.Children.Add(new Avalonia.Controls.Border
        {
            Background = Avalonia.Media.Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 24),
            MaxWidth = 440, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = card,
        });
    }

    // ask before changing anything (Yes in red for the removal)
    private async Task<bool> AskDoc(string text, string yes, string no)
    {
        var tcs = new TaskCompletionSource<bool>();
        var yesBtn = new Button { Content = yes, Background = BrushOf("#B91C1C"), Foreground = Avalonia.Media.Brushes.White, FontWeight = FontWeight.Bold, Padding = new Thickness(12, 8), CornerRadius = new Avalonia.CornerRadius(8), BorderThickness = new Thickness(0) };
        var noBtn = new Button { Content = no, Background = Avalonia.Media.Brushes.White, Foreground = BrushOf("#334155"), Padding = new Thickness(12, 8), CornerRadius = new Avalonia.CornerRadius(8), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1) };
        // TrySetResult lets a second click on either button do nothing, and the pop is closed
        // before the awaiting caller resumes.
        yesBtn.Click += (_, _) => { ClosePop(); tcs.TrySetResult(true); };
        noBtn.Click += (_, _) => { ClosePop(); tcs.TrySetResult(false); };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // No is added first, so the red Yes sits on the right.
        row.Children.Add(noBtn); row.Children.Add(yesBtn);
        ShowCard(text, row, 360, false);   // a confirmation is allowed to close itself
        // The returned task completes only from one of these two buttons.
        return await tcs.Task;
    }

    // === Clients tab: live board with paging and whole-dataset KPIs ========

    // The board's filters, the load generations that drop late replies, and the portal rows
    // that have an open request.
    private string _clientTypeF = "";
    private string _clientSourceF = "";
    private string _clientSearch = "";
    private bool _leadsOnly;
    private bool? _clientBoardPortal;
    private int _clientBoardGen;
    private int _clientFillGen;
    private readonly HashSet<int> _clientPortalRequests = new();

    // The job and client whose media viewer was last open.
    private int _docsApptId;
    private string? _docsClientId;

    // One page request of the clients board; the property names are the clients_list keys.
    private sealed record ClientBoardRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("view")] string View,
        [property: System.Text.Json.Serialization.JsonPropertyName("letter")] string Letter,
        [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Type,
        [property: System.Text.Json.Serialization.JsonPropertyName("source")] string Source,
        [property: System.Text.Json.Serialization.JsonPropertyName("q")] string Search,
        [property: System.Text.Json.Serialization.JsonPropertyName("page")] int Page,
        [property: System.Text.Json.Serialization.JsonPropertyName("leads_only")] bool LeadsOnly)
    {
        [System.Text.Json.Serialization.JsonPropertyName("touched_kind")] public string? TouchedKind { get; init; }
        [System.Text.Json.Serialization.JsonPropertyName("touched_n")] public int TouchedN { get; init; }
    }

    // The toast tones that Toast(message, tone) takes.
    internal static class Ic
    {
        public const int Success = 1, Warning = 2, Error = 3;
    }

    // Error and success set the foot strip's tone; a warning is toned by its wording, as Toast does.
    private void Toast(string message, int tone)
    {
        if (tone == Ic.Error) { Toast(message, true); return; }
        if (tone != Ic.Success || _host == null) { Toast(message); return; }
        Foot("ok", message ?? "");
    }

    // Marks the client data as changed from here, so the next board or gallery request carries the
    // stamp and the server answers past its cache (WelriNexApi.ClientDataStamp).
    private static void ClearClientDataCache() => WelriNexApi.Touch("clients");

    // One file from the system picker, limited to the given type; null when nothing was picked.
    private async Task<string?> ChooseOne(string title, Avalonia.Platform.Storage.FilePickerFileType type)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false, FileTypeFilter = new[] { type },
        });
        return files.Count > 0 ? Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(files[0]) : null;
    }

    private async Task RenderClientsBoard()
    {
        // Each render takes a new generation, so a slower earlier load that finishes late is
        // dropped instead of overwriting a newer view.
        var gen = ++_clientBoardGen;
        // The page itself is built once per view (ReloadClientsDataAsync); later renders refill it.
        if (_clientBoardPortal != _clientPortal || _clientList == null || TopLevel.GetTopLevel(_clientList) == null)
        {
            _clientBoardPortal = _clientPortal;
            await ReloadClientsDataAsync();
            return;
        }
        var data = await FetchCustomerListQuery();
        if (gen != _clientBoardGen) return;
        ApplyClientData(data);
        await FillClientRows();
    }

    // the page request for the current view and filters
    private Task<System.Text.Json.JsonElement> LoadClients()
    {
        var request = new ClientBoardRequest(
            _clientPortal ? "Portal" : "Clients",
            _clientLetter, _clientTypeF, _clientSourceF,
            _clientSearch, _clientPage, _leadsOnly);

        // The touched kind and count go on the request only when the stamp reports a kind;
        // otherwise the request carries the filters alone.
        var (kind, n) = WelriNexApi.ClientDataStamp();
        if (kind is not null)
            request = request with { TouchedKind = kind, TouchedN = n };

        return WelriNexApi.GetClientBoard(request);
    }

    // lay the page's rows out
    private async Task FillClientRows()
    {
        // This counter is separate from the board's. Every await below is followed by a check, so
        // only the most recent fill reaches ApplyClientData.
        var gen = ++_clientFillGen;

        if (_clientPortal)
        {
            var known = (await WelriNexApi.PortalRequests()).Data;
            if (gen != _clientFillGen) return;
            // The set is cleared only after the await and the check, so a superseded call leaves
            // the previous contents alone.
            _clientPortalRequests.Clear();
            foreach (var r in JsonFields.List(known, "requests"))
                _clientPortalRequests.Add(JsonFields.I(r, "row_id"));
        }

        // a later call may already have started; an older one must not paint over it
        if (gen != _clientFillGen) return;
        var page = await FetchCustomerListQuery();
        if (gen != _clientFillGen) return;
        ApplyClientData(page);
    }

    private void ApplyClientData(System.Text.Json.JsonElement data)
    {
        // The portal view has its own painter and shows no KPIs, paging or dropdown refresh.
        if (_clientPortal) { PaintPortal(data); return; }

        // KPIs
        var k = data.TryGetProperty("kpis", out var kpis) ? kpis : default;
        if (_kpiLeadN is not null) _kpiLeadN.Text = JsonFields.I(k, "leads").ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_kpiLeadSub is not null) _kpiLeadSub.Text = Delta(JsonFields.I(k, "leads"), JsonFields.I(k, "leads_prev"));
        if (_kpiNewN is not null) _kpiNewN.Text = JsonFields.I(k, "new_clients").ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_kpiNewSub is not null) _kpiNewSub.Text = Delta(JsonFields.I(k, "new_clients"), JsonFields.I(k, "new_clients_prev"));
        if (_kpiTotalN is not null) _kpiTotalN.Text = JsonFields.I(k, "total").ToString(System.Globalization.CultureInfo.InvariantCulture);
        var total = JsonFields.I(data, "total");
        if (_kpiTotalSub is not null) _kpiTotalSub.Text = total + " match this view";

        // paging
        var from = JsonFields.I(data, "from"); var to = JsonFields.I(data, "to"); var page = JsonFields.I(data, "page"); var pages = Math.Max(1, JsonFields.I(data, "pages"));
        // A missing or zero page keeps the current page number.
        if (page > 0) _clientPage = page;
        if (_clientPager is not null) _clientPager.Text = total == 0 ? "No clients" : $"Showing {from}–{to} of {total}    ·    Page {page} / {pages}" + (_clientLetter.Length > 0 ? "  ·  " + _clientLetter : "");
        if (_clientPrev is not null) _clientPrev.IsEnabled = page > 1;
        if (_clientNext is not null) _clientNext.IsEnabled = page < pages;

        // dropdown options
        _clientTypes = JsonFields.Strings(data, "types");
        _clientSources = JsonFields.Strings(data, "sources");

        PaintClientRows(JsonFields.List(data, "records"));
    }

    /// <summary>
    /// Guards the divide: with no earlier count there is no percentage, so any current count reads
    /// as new and zero reads as unchanged. For example, 12 now against 10 before gives round(100 ×
    /// 2 / 10) = 20, shown as "↑20% vs last month". 9 against 12 gives −25, shown as "↓25%".
    /// </summary>
    private static string Delta(int now, int prev)
    {
        if (prev <= 0) return now > 0 ? "↑ new this month" : "same as last month";
        // Math.Round rounds halves to even, so 41 against 40 (2.5%) shows as 2%. An exact 0 still
        // gets the up arrow.
        var pct = (int)Math.Round(100.0 * (now - prev) / prev);
        return (pct >= 0 ? "↑" : "↓") + Math.Abs(pct) + "% vs last month";
    }

    // Clients / Portal (left) and Tasks + New client (right)
    private Avalonia.Controls.Control ClientHead()
    {
        var clientsTab = TabBtn("Clients", !_clientPortal);
        // Clicking the tab that is already active does nothing. Switching resets to page 1 because
        // the two views page different lists.
        clientsTab.Click += async (_, _) => { if (!_clientPortal) return; _clientPortal = false; _clientPage = 1; Mark("clients"); await RenderClientsBoard(); };
        var portalTab = TabBtn("Portal", _clientPortal);
        portalTab.Click += async (_, _) => { if (_clientPortal) return; _clientPortal = true; _clientPage = 1; Mark("clients"); await RenderClientsBoard(); };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        right.Children.Add(clientsTab);
        right.Children.Add(portalTab);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        // Tasks and New Client exist only on the Clients view.
        if (!_clientPortal)
        {
            var tasks = WhiteBtn("Tasks");
            tasks.Click += (_, _) => OpenTasksMenu(tasks);
            var newClient = Solid("＋ New Client", "#1D4ED8");
            newClient.Click += (_, _) => OpenBlankClient();
            actions.Children.Add(tasks);
            actions.Children.Add(newClient);
        }
        var grid = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto") };
        grid.Children.Add(right);
        Avalonia.Controls.Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return grid;
    }

    // the Clients / Portal toggle — the active one filled blue, the other white
    private static Avalonia.Controls.Button TabBtn(string text, bool on)
    {
        var btn = new Avalonia.Controls.Button
        {
            Content = new TextBlock { Text = text, Foreground = on ? Avalonia.Media.Brushes.White : BrushOf("#111827"), FontWeight = FontWeight.ExtraBold, FontSize = 15 },
            Background = on ? BrushOf("#1D4ED8") : Avalonia.Media.Brushes.White,
            BorderBrush = on ? BrushOf("#1D4ED8") : BrushOf("#CBD5E1"),
            BorderThickness = new Thickness(1.5), CornerRadius = new Avalonia.CornerRadius(10), Padding = new Thickness(12, 6),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        return btn;
    }

    // a plain white outlined button
    private static Avalonia.Controls.Button WhiteBtn(string text)
    {
        return new Avalonia.Controls.Button
        {
            Content = new TextBlock { Text = text, Foreground = BrushOf("#111827"), FontWeight = FontWeight.ExtraBold, FontSize = 14 },
            Background = Avalonia.Media.Brushes.White,
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(1.5), CornerRadius = new Avalonia.CornerRadius(8), Padding = new Thickness(10, 5),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
    }

    // the actions menu — Tasks expands into the selected-client work
    private void OpenTasksMenu(Avalonia.Controls.Control anchor)
    {
        var list = new StackPanel { Spacing = 4 };
        void AddMenuItem(string text, Func<Task> run)
        {
            var row = new Button
            {
                Content = new TextBlock { Text = text, FontSize = 13.5 }, Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0), Padding = new Thickness(10, 7), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            };
            // The menu closes before the action runs, so a slow action doesn't leave it open.
            row.Click += async (_, _) => { ClosePop(); await run(); };
            list.Children.Add(row);
        }
        AddMenuItem("Email selected", () => { EmailSelected(); return Task.CompletedTask; });
        // Type changes are offered only to office admins; email and clear are available to
        // everyone.
        if (OfficeAdmin())
        {
            AddMenuItem("Mark selected as Lead", () => BulkType("Lead"));
            AddMenuItem("Mark selected as One-time Customer", () => BulkType("One-time Customer"));
        }
        AddMenuItem("Clear selection", () => { _clientPicked.Clear(); return RenderClientsBoard(); });
        var panel = new Avalonia.Controls.Border { Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1.5), CornerRadius = new Avalonia.CornerRadius(10), Padding = new Thickness(4), MinWidth = 240, Child = list };
        // When no popup host exists, the menu is never shown.
        if (_pop is not null) { _pop.Placement = Avalonia.Controls.PlacementMode.Bottom; _pop.PlacementTarget = anchor; _pop.Child = panel; _pop.IsOpen = true; }
    }

    // open one composer with every selected client's address
    private void EmailSelected()
    {
        var addresses = new List<string>();
        foreach (var id in _clientPicked)
            if (_clientMails.TryGetValue(id, out var mail) && mail.Contains('@') && !addresses.Contains(mail)) addresses.Add(mail);
        if (addresses.Count == 0) { Toast("Select customers who have an email."); return; }
        OpenCompose(string.Join(", ", addresses), "", "");
    }

    // promote / demote the selection (admin only)
    private async Task BulkType(string type)
    {
        // The selection is copied first because it is cleared after the loop.
        var records = _clientPicked.ToList();
        if (records.Count == 0) return;
        var ok = 0;
        // Updates run one at a time. The count covers only replies with ok true, and failures are
        // not retried.
        foreach (var id in records) { var r = await WelriNexApi.SetClientType(id, type); if (JsonFields.B(r, "ok")) ok++; }
        ClearClientDataCache();
        // The selection is cleared even when some changes failed.
        _clientPicked.Clear();
        Toast($"Changed {ok} record(s) to {type}.", MainWindow.Ic.Success);
        await RenderClientsBoard();
    }

    // KPI row under the client head
    private Avalonia.Controls.Control KpiRow()
    {
        var kpis = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,*,*") };
        var lead = CreateKpiCard("New leads", "#065F46", "#D1FAE5", out _kpiLeadN, out _kpiLeadSub);
        var nw = CreateKpiCard("New clients", "#075985", "#E0F2FE", out _kpiNewN, out _kpiNewSub);
        var tot = CreateKpiCard("Total clients", "#5B21B6", "#EDE9FE", out _kpiTotalN, out _kpiTotalSub);
        // Only the last card has its margin zeroed, so the row ends flush on the right.
        tot.Margin = new Thickness(0);
        Avalonia.Controls.Grid.SetColumn(nw, 1);
        Avalonia.Controls.Grid.SetColumn(tot, 2);
        kpis.Children.Add(lead);
        kpis.Children.Add(nw);
        kpis.Children.Add(tot);
        return kpis;
    }
}

/// <summary>
/// The client pages' server calls, onto the desktop_api actions that do those jobs: a job's file
/// upload (appt_media upload), the client's pictures (client_docs gallery), the client board
/// (clients_list) and a type change (client_bulk). Portal requests have no action and keep their
/// route. A refusal comes back as Ok = false with the server's text.
/// </summary>
internal static class WelriNexApi
{
    public sealed record Result(bool Ok, string Message, System.Text.Json.JsonElement Data);

    static MvApi M => MvApi.Current;

    static async Task<Result> Run(Func<Task<System.Text.Json.JsonElement>> call)
    {
        try { return new(true, "", await call()); }
        catch (MvAuthException ex) { return new(false, ex.Message, default); }
    }

    // Parts with a file name are files (read and sent as filename + data_base64); the rest are keys.
    public static Task<Result> PostMultipart(string path, (string Field, string Value, string? FileName)[] parts) => Run(async () =>
    {
        var keys = new Dictionary<string, object?> { ["op"] = "upload" };
        var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        int at = Array.IndexOf(seg, "appointment");
        if (at >= 0 && at + 1 < seg.Length) keys["appointment_id"] = seg[at + 1];
        foreach (var (field, value, fileName) in parts)
        {
            if (fileName == null) { keys[field] = value; continue; }
            keys["filename"] = fileName;
            keys["data_base64"] = Convert.ToBase64String(await File.ReadAllBytesAsync(value));
        }
        var r = await M.CallSlow("appt_media", keys);
        Touch("media");
        return r;
    });

    public static Task<Result> GetClientFiles(string clientId) => Run(() => M.Call("client_docs", new() { ["op"] = "gallery", ["client_id"] = clientId }));
    public static Task<Result> PortalRequests() => Run(() => M.PostApp("portal_requests", new()));
    public static Task<System.Text.Json.JsonElement> GetClientBoard(object request) => M.Call("clients_list", MvApi.Keys(request));
    public static async Task<System.Text.Json.JsonElement> SetClientType(int id, string type)
    {
        var r = await M.Call("client_bulk", new() { ["ids"] = new[] { id }, ["type"] = type });
        Touch("type");
        return r;
    }

    // What this session last changed in client data through these calls, and how many changes so far;
    // the board request carries it so the server does not answer from a cache older than the change.
    static string? _touchedKind;
    static int _touchedN;
    internal static void Touch(string kind) { _touchedKind = kind; Interlocked.Increment(ref _touchedN); }
    public static (string? kind, int n) ClientDataStamp() => (_touchedKind, _touchedN);
}
