/*
 * Builds several desk screens for the main window and their tool rows: a card grid with checklist
 * edit and duplicate, a collections desk, the competition research desk, and the estimate and
 * gift-card tools. Each screen reads a JsonElement of desk data through DeskRecs and JsonFields.
 * After a server call through _api.Call, it usually redraws by calling ShowScreen. The competition
 * desk resets the shared _cr research fields every time it is built, then hands its controls to a
 * CompetitionContext, which fetches, renders and exports the rows. Competitor links go through
 * CrOpen, which copies the URL and shows instructions instead of opening the link. Printing writes
 * HTML to a temp file and opens it in the browser.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out one 220-wide card per record, showing its name and status. If there are no records,
    /// a single placeholder line is shown instead. Edit and Duplicate buttons are added only when
    /// the data's "screen" field is "checklists" and the user is an office admin.
    /// </summary>
    private Control SimpleCards(JsonElement data, string title, string sub, Control tools)
    {
        var grid = new WrapPanel();
        var rows = DeskRecs(data);
        if (rows.Count == 0) grid.Children.Add(new TextBlock { Text = "Nothing here yet.", Foreground = BrushOf("#64748B"), Margin = new Thickness(8) });
        foreach (var r in rows)
        {
            var jid = JsonFields.I(r, "id");
            var name = JsonFields.S(r, "name");
            var card = new Border { Width = 220, Margin = new Thickness(0, 0, 8, 8), Background = Brushes.White,
                BorderBrush = BrushOf("#1E293B"), BorderThickness = new Avalonia.Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12) };
            var inner = new StackPanel { Spacing = 6 };
            inner.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Bold, FontSize = 14, TextWrapping = TextWrapping.Wrap });
            inner.Children.Add(new TextBlock { Text = JsonFields.S(r, "status"), FontSize = 12, Foreground = BrushOf("#6D28D9") });
            card.Child = inner;
            // Duplicate passes id -1, so ChecklistSaveOp sends op "new" with the name plus "
            // (copy)". Any exception becomes an error toast, and in that case the screen is not
            // reloaded.
            if (JsonFields.S(data, "screen") == "checklists" && OfficeAdmin())
                ((StackPanel)card.Child).Children.Add(ToolRow(DeskGhost("Edit", async () => OpenChecklistEdit(jid, name)), DeskGhost("Duplicate", async () => { try { await ChecklistSaveOp(id: -1, name: name + " (copy)", status: "Active"); await ShowScreen("checklists"); } catch (Exception ex) { Toast(ex.Message, true); } })));
            grid.Children.Add(card);
        }
        return DeskShell(title, sub, tools, new ScrollViewer { Content = grid });
    }

    /// <summary>
    /// The Save button reads the box text at click time, and a null text is sent as an empty name.
    /// When the save reports true, the popup closes and the checklist screen is rebuilt.
    /// </summary>
    private void OpenChecklistEdit(int id, string name)
    {
        var box = new TextBox { Text = name, Watermark = "Checklist name" };
        var save = DeskBtn("Save", "#059669", async () => { if (await ChecklistSaveOp(id, box.Text ?? "", "Active")) { ClosePop(); await ShowScreen("checklists"); } else Toast("save failed"); });
        ShowCard("Edit checklist", new StackPanel { Spacing = 8, Children = { box, save } }, 480, false);
    }

    /// <summary>
    /// The search text is kept in _query, so it survives the rebuild that Apply triggers through
    /// ShowScreen.
    /// </summary>
    private Control CollectionsDesk(JsonElement data)
    {
        TextBox search = new() { Watermark = "Invoice or client", Text = _query, Width = 240, Height = 34 };
        // Archive acts on the row currently picked in _deskPick. An id below 1 means nothing is
        // selected, so only a toast is shown. Otherwise it sends invoice_pay with do set to
        // archive and reloads the collections screen.
        var sort = DeskBtn("Archive invoice", "#64748B", async () => { int id = JsonFields.I(DeskAt(data, _deskPick), "id"); if (id < 1) { Toast("Select an invoice."); return; } await _api.Call("invoice_pay", new Dictionary<string, object> { ["id"] = id, ["do"] = "archive" }); await ShowScreen("collections"); });
        sort.IsVisible = OfficeAdmin();
        var tools = ToolRow(search, DeskBtn("Apply", "#6D28D9", async () => { _query = search.Text ?? ""; await ShowScreen("collections"); }), DeskGhost("Email", () => OpenPaymailer(DeskAt(data, _deskPick))), sort);
        // Sums the "due" field over every record. For example, three rows due 100, 250 and 0 give
        // a summary of 3 open and Money(350) past due.
        var total = DeskRecs(data).Sum(r => JsonFields.D(r, "due"));
        var summary = new TextBlock { Text = $"{DeskRecs(data).Count} open    ·    {Money(total)} past due", FontWeight = FontWeight.Bold, Foreground = BrushOf("#BE123C"), Margin = new Thickness(0, 0, 0, 6) };
        // Clicking a table row opens the payment mailer for that row's record.
        var table = DeskTable(data, async id => await OpenPaymailer(DeskAt(data, id)));
        var body = new StackPanel { Children = { summary, DeskCard(table) } };
        return DeskShell("Collections", $"{_companyName}  ·  Past due", tools, body);
    }

    private Control CompetitionDesk(JsonElement data)
    {
        // Never preload competitors: the research state is reset before each search.
        _crRows.Clear(); radiusMiles = 20; _crLimit = 20; researchQuery = "house cleaning"; _crSort = "overall"; _crDir = "desc";
        // The area filter is also cleared, so no earlier search narrows the new one.
        _crArea = "";
        TextBox zip = new() { Text = _companyZip, Watermark = "Company ZIP", Width = MiniW, Height = 34 };
        var hint = new TextBlock { Text = "", FontSize = 12, Foreground = BrushOf("#94A3B8"), TextWrapping = TextWrapping.Wrap };
        // The radius was just reset to 20, so the picker starts on "20 miles". If the preselect
        // value is missing from the list, CrPick falls back to the first item.
        var radius = CrPick(new[] { 10, 15, 20, 25, 30, 40, 50 }, radiusMiles > 0 ? radiusMiles : 20, " miles");
        var limit = CrPick(new[] { 10, 15, 20, 25, 30 }, _crLimit > 0 ? _crLimit : 20, "");
        TextBox query = new() { Text = "house cleaning", Width = 180, Height = 34 };
        var title = new TextBlock { Text = "Local housecleaning field", FontSize = 20, FontWeight = FontWeight.Black, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        var sub = new TextBlock { Text = "Set ZIP and service area, then research", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        var own = new TextBlock { Text = ownCompanyName.Length > 0 ? ownCompanyName : (_companyName.Length > 0 ? _companyName : "Your company"), FontSize = 16, FontWeight = FontWeight.Black, Foreground = Brushes.White, TextAlignment = TextAlignment.Right };
        // Your-company card hints the click behavior (click name → copy URL for private window).
        var ownWrap = new Border { Background = Brushes.White, Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(10), MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Right };
        ownWrap.Child = new TextBlock { Text = "Click a name — URL is copied for an Incognito / private window", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel { Spacing = 0 };
        // Progress: determinate bar + % + phase.
        var progWrap = new StackPanel { IsVisible = false, Spacing = 4, MaxWidth = 720, Margin = new Thickness(0, 0, 0, 8) };
        var progLabel = new TextBlock { Text = "Preparing…", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#334155") };
        var progBack = new Border { Height = 14, Background = BrushOf("#1A1A1A"), CornerRadius = new CornerRadius(8),
            BorderBrush = BrushOf("#C9A227"), BorderThickness = new Avalonia.Thickness(1) };
        var progFill = new Border { Height = 14, Width = 0, HorizontalAlignment = HorizontalAlignment.Left,
            Background = BrushOf("#C9A227"), CornerRadius = new CornerRadius(8) };
        var progPct = new TextBlock { Text = "0%", FontSize = 11, Foreground = BrushOf("#64748B") };
        progBack.Child = progFill;
        progWrap.Children.Add(progLabel); progWrap.Children.Add(progBack); progWrap.Children.Add(progPct);
        // The research runs through the context's competition_research calls (search, pdf) and draws its rows.
        var ctx = new CompetitionContext { Owner = this, progWrap = progWrap, progLabel = progLabel, progPct = progPct, progFill = progFill,
            title = title, sub = sub, own = own, body = body, zip = zip, q = query, rad = radius, limit = limit, hint = hint };
        // go is declared before the handler so the lambda can capture it and swap its label while
        // FetchRowsAsync runs. The label goes back to "Research" once the fetch completes.
        var go = new Button();
        go = DeskBtn("Research", "#6D28D9", async () =>
        {
            go.Content = "Researching...";
            await ctx.FetchRowsAsync();
            go.Content = "Research";
        });
        ctx.go = go;
        // The PDF button and the Research button share the same context, so an export uses
        // whatever rows the last research produced.
        var copy = DeskGhost("Print / save PDF sheet", ctx.ExportPdfAsync);
        // Changing the row limit is handled by the context rather than by a screen reload.
        limit.SelectionChanged += ctx.OnLimitChanged;
        // Every labeled field gets its tip text plus the accepted ZIP-format sentence appended to
        // it.
        var tools = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }; ctx.tools = tools; void withLabel(string s, Control c, string tip = "") => ctx.AddToolField(s, c, tip + " Accepted: 92602, or a ZIP plus city/state such as 92602 Irvine CA.");
        tools.Margin = new Thickness(0, 0, 0, 8);
        withLabel("ZIP / city", zip);
        tools.Children.Add(hint);
        withLabel("Service area", radius);
        withLabel("Show", limit);
        withLabel("Search", query);
        go.Margin = new Thickness(0, 14, 8, 0);
        copy.Margin = new Thickness(0, 14, 8, 0);
        go.VerticalAlignment = VerticalAlignment.Top;
        copy.VerticalAlignment = VerticalAlignment.Top;
        tools.Children.Add(go); tools.Children.Add(copy);
        var bar = new Border { Background = BrushOf("#6D28D9"), Padding = new Thickness(16, 14) };
        // The header uses two columns: the title stack fills the star column, and the own-company
        // stack is put in the Auto column on the right.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var head = new StackPanel { Spacing = 4 };
        head.Children.Add(new Border { Background = BrushOf("#33000000"), BorderBrush = BrushOf("#FDE68A"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 3), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = "COMPETITION RESEARCH", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#FDE68A") } });
        head.Children.Add(title); head.Children.Add(sub);
        row.Children.Add(head);
        bar.Child = row;
        var ownStack = new StackPanel { Spacing = 6, Children = { own, ownWrap } };
        Grid.SetColumn(ownStack, 1);
        row.Children.Add(ownStack);
        var tableCard = new Border { Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16),
            ClipToBounds = true, Child = new StackPanel { Children =
            { bar, new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto } } } };
        var layout = new StackPanel { Spacing = 0, Children = { tools, progWrap, tableCard } };
        // _crRows was cleared at the top of this method, so the placeholder prompt shows when the
        // desk is built. Results only appear after Research is clicked.
        if (_crRows.Count > 0) ctx.RenderResults(); else body.Children.Add(new TextBlock { Text = "Choose a ZIP and service area, then click Research." , HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 28), Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 13 });
        { var token = ++_crToken; Guard(async () => await Task.Yield()); }
        // Tools are passed as null here because the tool panel already sits inside the layout.
        return DeskShell("Competition Research", "", null, layout);
    }

    // checklist_save: id -1 makes a new checklist, any other id renames that one.
    private async Task<bool> ChecklistSaveOp(int id, string name, string status)
    {
        // The sign of the id picks the operation. A negative id creates a new checklist; zero or
        // higher renames, and only then is the id sent.
        var args = new Dictionary<string, object?> { ["op"] = id < 0 ? "new" : "rename", ["name"] = name, ["status"] = status };
        if (id >= 0) args["id"] = id;
        await _api.Call("checklist_save", args);
        return true;
    }

    // Whether the last research page said more rows follow, and the offset the next page starts at.
    private bool _crHasMore;
    private int _crNextOffset;

    /// <summary>
    /// Each item shows the value plus the suffix and keeps the raw int in Tag, which CrVal reads
    /// back. If the selected value is not in the list, the first item is chosen.
    /// </summary>
    private static ComboBox CrPick(int[] values, int selected, string suffix)
    {
        var box = new ComboBox { Width = 120, Height = 34 }; ComboBoxItem? current = null;
        foreach (var v in values) { var item = new ComboBoxItem { Content = v + suffix, Tag = v }; box.Items.Add(item); if (v == selected) current = item; }
        // Programmatic Select() in Avalonia fires SelectionChanged (reload loop). Set once.
        box.SelectedItem = current ?? box.Items[0]!;
        return box;
    }

    /// <summary>
    /// Returns the Tag int of the selected item, or the fallback when nothing is selected or the
    /// Tag is not an int.
    /// </summary>
    private static int CrVal(ComboBox box, int fallback) => (box.SelectedItem as ComboBoxItem)?.Tag is int n ? n : fallback;

    /// <summary>
    /// Sorts a copy of _crRows by the key in _crSort. It sorts ascending only when _crDir is "asc",
    /// and descending for any other value. The name and address keys compare as text, ignoring
    /// case; every other key compares as a number. Values within 0.0001 of each other are ordered
    /// by reviews, highest first, regardless of direction. For example, scores 4.5 and 4.50005 with
    /// 10 and 30 reviews put the 30-review row first.
    /// </summary>
    private List<JsonElement> CrSorted()
    {
        var sort = _crSort;
        var dir = _crDir == "asc" ? 1 : -1;
        var list = _crRows.ToList();
        list.Sort((a, b) =>
        {
            if (sort is "name" or "address") return dir * string.Compare(JsonFields.S(a, sort), JsonFields.S(b, sort), StringComparison.OrdinalIgnoreCase);
            var av = JsonFields.D(a, sort); var bv = JsonFields.D(b, sort);
            if (Math.Abs(av - bv) < 0.0001) return JsonFields.I(b, "reviews").CompareTo(JsonFields.I(a, "reviews"));
            return dir * av.CompareTo(bv);
        });
        return list;
    }

    /// <summary>
    /// Matches only the first word of the own company name, compared in lowercase. For example,
    /// "Sparkle Home Cleaning" gives "sparkle", which matches "Sparkle Maids LLC". It returns false
    /// when either name is empty.
    /// </summary>
    private bool IsOwnCompany(string name)
    {
        var us = (ownCompanyName.Length > 0 ? ownCompanyName : _companyName).Trim().ToLowerInvariant();
        if (us.Length == 0 || name.Length == 0) return false;
        var brand = us.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        return brand.Length > 0 && name.ToLowerInvariant().Contains(brand, StringComparison.Ordinal);
    }

    /// <summary>
    /// An empty URL does nothing. The clipboard write is not awaited, and any exception from it is
    /// swallowed, so the instruction window opens either way.
    /// </summary>
    private void CrOpen(string url)
    {
        if (url.Length == 0) return;
        // Copy the URL silently, then show a small fixed-size window with instructions.
        try { var cb = TopLevel.GetTopLevel(this)?.Clipboard; cb?.SetTextAsync(url); } catch { }
        // Picks the keyboard shortcut text shown in the window, Cmd on macOS and Ctrl elsewhere.
        var mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        var win = new Window { Title = "Open in Incognito", Width = 460, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false, Background = Brushes.White };
        // Copy again repeats the same silent clipboard write in case the first one did not land.
        var again = DeskBtn("Copy again", "#FFFFFF", () => { try { var cb = TopLevel.GetTopLevel(this)?.Clipboard; cb?.SetTextAsync(url); } catch { } return Task.CompletedTask; });
        again.Foreground = BrushOf("#111827"); again.BorderBrush = BrushOf("#CBD5E1");
        var ok = DeskBtn("Done", "#6D28D9", () => { win.Close(); return Task.CompletedTask; });
        win.Content = new StackPanel { Margin = new Thickness(18), Spacing = 8, Children = {
            new TextBlock { Text = "Open in Incognito", FontWeight = FontWeight.Black, FontSize = 14 },
            new TextBlock { Text = "Please note: Most websites track where a click/visit comes from. To avoid issues with your competitors, all company links found here should be opened in an Incognito (untraceable) window.\n\nBrowsers do not let a website spawn a private tab. The competitor URL will be copied. Open a private window and paste.", TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = BrushOf("#475569") },
            new Border { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8),
                Child = new TextBlock { Text = mac ? "Mac: Cmd+Shift+N to open a private window, then Cmd+V to paste." : "Windows / Linux: Ctrl+Shift+N to open Incognito, then Ctrl+V to paste.", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"), TextWrapping = TextWrapping.Wrap } },
            new TextBlock { Text = url, FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap },
            new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { again, ok } }
        } };
        // Pop shows the instruction window; Done closes it.
        Pop(win);
    }

    // ---- estimates: email / print ----
    // One value of the desk data as text for a printed HTML page (escaped).
    private static string Cell(JsonElement data, string key) => System.Net.WebUtility.HtmlEncode(JsonFields.S(data, key));

    /// <summary>
    /// Email hands the data to an EstimateEmailer. Print builds a page titled with the data's title
    /// and company name, with the escaped summary as its body.
    /// </summary>
    private Control EstimateTools(JsonElement data)
    {
        return ToolRow(
            DeskBtn("Email", "#0369A1", new EstimateEmailer { Owner = this, data = data }.EmailEstimateAsync),
            DeskGhost("Print", () => { var html = HtmlWrap($"{JsonFields.S(data, "title")} for {_companyName}", $"<p>{Cell(data, "summary")}</p>"); PrintHtml(html); return Task.CompletedTask; })
        );
    }

    // A page that prints itself from the browser: its Print button, the title as heading, then the body (as the lead print page, leads.cs).
    private static string HtmlWrap(string title, string body)
    {
        // The title is escaped once and used for both the page title and the heading. The body is
        // inserted unescaped, so callers escape any values they put in it, for example through
        // Cell.
        var t = System.Net.WebUtility.HtmlEncode(title);
        return $"<!doctype html><meta charset=\"utf-8\"><title>{t}</title><button onclick=\"print()\">Print</button><h1>{t}</h1>{body}";
    }

    // The page goes to a temp file and opens in the browser, where it is printed.
    private void PrintHtml(string html)
    {
        // The file name is fixed, so each print overwrites the previous page in the temp folder.
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "welrinex-print.html");
        System.IO.File.WriteAllText(path, html);
        OpenBrowser(path);
    }

    // ---- gift cards (office admins only) ----
    private Control GiftTools(JsonElement data)
    {
        // Non-admins get an empty panel, so the desk still receives a control to place.
        if (!OfficeAdmin()) return new StackPanel();
        // Revoking is handled by a GiftToolsContext that holds this screen's data.
        return ToolRow(DeskBtn("Revoke card", "#BE123C", new GiftToolsContext { Owner = this, data = data }.RevokeSelectedGiftAsync));
    }
}
