using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the full-window viewer for an appointment's or customer's media. A non-null preset is
    /// shown as given and no fetch is made; otherwise the list comes from the server. Without a
    /// customer id, only a non-empty preset can be shown.
    /// </summary>
    async Task GalleryOpenAsync(int apptId, string clientId, IReadOnlyList<JsonElement>? preset, bool withJob, int start)
    {
        if (clientId.Length == 0 || clientId == "0")
        {
            if (preset == null || preset.Count == 0) { Toast("This appointment has no customer yet."); return; }
        }
        List<JsonElement> items;
        // Clone detaches each JsonElement from its parent JsonDocument, so the items stay readable
        // after the document is gone.
        if (preset != null) items = preset.Select(x => x.Clone()).ToList();
        else
        {
            try
            {
                var j = await _api.Call("client_docs", new Dictionary<string, object?>
                { ["op"] = withJob ? "gallery" : "list", ["client_id"] = clientId, ["appointment_id"] = apptId });
                items = JsonFields.List(j, "items").Select(x => x.Clone()).ToList();
            }
            catch (Exception e) { Toast(e.Message.Length > 0 ? e.Message : "Could not open files"); return; }
        }

        // When there are no items, nothing is opened. An appointment gets an offer to add media; a
        // customer-only view just shows a toast.
        if (items.Count == 0)
        {
            if (apptId > 0)
            {
                var addBtn = new Button { Classes = { "solid" }, Content = "Add photos and videos", HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
                // The card is closed first, then the add flow runs without being awaited.
                addBtn.Click += (_, _) => { CloseDocs(); _ = UploadApptMedia(apptId); };
                var emptyPanel = new StackPanel { Spacing = 8 };
                emptyPanel.Children.Add(new TextBlock { Text = "No photos or videos on this appointment yet.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") });
                emptyPanel.Children.Add(addBtn);
                ShowCard("Photos and videos", emptyPanel, 420);
            }
            else Toast("No photos or files for this customer yet.");
            return;
        }
        // Any viewer already open is removed before the new shade is added.
        CloseDocs();
        // items is non-empty here, so the range is valid. With 3 items, start 7 becomes 2 and
        // start -1 becomes 0.
        int index = Math.Clamp(start, 0, items.Count - 1);
        int gen = ++_docsGen;
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.Black, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        var counter = new TextBlock { FontSize = 12, Foreground = BrushOf("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        var stage = new Grid();
        var openBtn = new Button { Content = "Download", Background = BrushOf("#6D28D9"), Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 13, Padding = new Thickness(12, 10), MinHeight = 40, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
        var closeBtn = new Button { Content = "×", Width = 40, Height = 40, Background = BrushOf("#1E293B"), Foreground = Brushes.White, FontSize = 22, Padding = new Thickness(0), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(0), Margin = new Thickness(8, 0, 0, 0), Cursor = new Cursor(StandardCursorType.Hand) };
        var prevBtn = new Button { Content = "‹", Width = 44, Height = 72, FontSize = 32, Background = new SolidColorBrush(Color.FromArgb(0x29, 0xff, 0xff, 0xff)), Foreground = Brushes.White, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), Cursor = new Cursor(StandardCursorType.Hand), ZIndex = 2 };
        var nextBtn = new Button { Content = "›", Width = 44, Height = 72, FontSize = 32, Background = new SolidColorBrush(Color.FromArgb(0x29, 0xff, 0xff, 0xff)), Foreground = Brushes.White, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Cursor = new Cursor(StandardCursorType.Hand), ZIndex = 2 };
        // Download only acts on an index inside the list.
        openBtn.Click += (_, _) => { if (index < 0 || index >= items.Count) return; DocThumbs.OpenFile(items[index]); };
        closeBtn.Click += (_, _) => CloseDocs();
        // These bounds checks match the button visibility set in RenderAsync, so a stray click
        // can't step past either end.
        prevBtn.Click += (_, _) => { if (index > 0) { index--; UpdateView(); } };
        nextBtn.Click += (_, _) => { if (index < items.Count - 1) { index++; UpdateView(); } };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), Margin = new Thickness(12, 10, 12, 0)
        };
        header.Children.Add(title);
        Grid.SetColumn(counter, 1); header.Children.Add(counter);
        Grid.SetColumn(openBtn, 2); header.Children.Add(openBtn);
        Grid.SetColumn(closeBtn, 3); header.Children.Add(closeBtn);
        var stageRow = new Grid { Margin = new Thickness(0, 8, 0, 16) };
        stageRow.Children.Add(stage); stageRow.Children.Add(prevBtn); stageRow.Children.Add(nextBtn);
        var panel = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        panel.Children.Add(header);
        Grid.SetRow(stageRow, 1); panel.Children.Add(stageRow);

        var frameBorder = new Border { Background = BrushOf("#0F172A"), CornerRadius = new CornerRadius(16), ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 24 80 0 #73000000"), Child = panel };
        RepositionFrame(frameBorder);

        var shade = new Grid { Background = new SolidColorBrush(Color.FromArgb(0xD1, 0x0F, 0x0A, 0x1E)), ZIndex = 400, Focusable = true };
        shade.Children.Add(frameBorder);
        // Only a press on the shade itself closes the viewer. Presses that land on the frame or
        // its buttons have a different Source.
        shade.PointerPressed += (_, ev) => { if (ev.Source == shade) CloseDocs(); };
        shade.KeyDown += (_, ev) =>
        {
            if (ev.Key == Key.Escape) CloseDocs();
            else if (ev.Key == Key.Left) { if (index > 0) { index--; UpdateView(); } }
            else if (ev.Key == Key.Right) { if (index < items.Count - 1) { index++; UpdateView(); } }
        };
        Root.SizeChanged += (_, _) => RepositionFrame(frameBorder);
        _docsShade = shade;
        Root.Children.Add(shade);
        // The shade takes focus so that its KeyDown handler gets Escape and the arrow keys.
        shade.Focus();

        await RenderAsync();

        async Task RenderAsync()
        {
            title.Text = JsonFields.Get(items[index], "name");
            counter.Text = $"{index + 1} / {items.Count}";
            prevBtn.IsVisible = index > 0; nextBtn.IsVisible = index < items.Count - 1;
            // The old stage is cleared before the await. If building the new one fails, the stage
            // stays empty and the error is swallowed. A stage that arrives after the user has paged
            // on is left out, so it cannot show under another file's title.
            int mine = index;
            try { stage.Children.Clear(); var built = await DocThumbs.BuildStageAsync(items[index]); if (mine == index) { stage.Children.Clear(); stage.Children.Add(built); } }
            catch { }
        }

        void UpdateView()
        {
            // Not awaited, so the click and key handlers stay synchronous.
            _ = RenderAsync();
        }
    }

    // Sizes the viewer frame to the window, as OpenDocsViewer's SizeFrame does (MainWindow.ApptDocsViewer.cs).
    void RepositionFrame(Border frame)
    {
        double vw = Math.Max(320, Root.Bounds.Width), vh = Math.Max(320, Root.Bounds.Height);
        frame.Width = Math.Min(980, vw - 20);
        frame.Height = Math.Min(920, vh * 0.94);
    }

    DocThumbsKit DocThumbs => new() { Owner = this };

    // Download and stage for one gallery item, fetched the way OpenDocsViewer fetches them.
    private sealed class DocThumbsKit
    {
        public MainWindow Owner = null!;

        static int RowId(JsonElement it) => JsonFields.I(it, "row_id");

        // An empty source is treated as "customer", as in the docs viewer.
        static string Source(JsonElement it) => JsonFields.S(it, "source") is { Length: > 0 } s ? s : "customer";

        async Task SaveAsync(JsonElement it)
        {
            var doc = await Owner.FetchDoc(RowId(it), Source(it), false);
            await Owner.SaveDoc(JsonFields.S(doc, "name"), DocBytes(doc));
        }

        internal async void OpenFile(JsonElement it)
        {
            try { await SaveAsync(it); }
            catch (Exception ex) { Owner.Toast(ex.Message); }
        }

        // Images are shown inline; anything else, or an image that will not decode, gets the
        // save card.
        internal async Task<Control> BuildStageAsync(JsonElement it)
        {
            var stage = new Grid();
            string name = JsonFields.S(it, "name"); if (name.Length == 0) name = "File";
            if (JsonFields.S(it, "kind") == "image")
            {
                try
                {
                    var bytes = DocBytes(await Owner.FetchDoc(RowId(it), Source(it), false));
                    var img = new Image { Source = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(bytes)), Stretch = Stretch.Uniform };
                    stage.Children.Add(img);
                    return stage;
                }
                catch { }
            }
            Owner.PaintDocCard(stage, name, () => SaveAsync(it));
            return stage;
        }
    }

    async Task OpenAddressAsync(string address, string name)
    {
        // A failed geocode throws instead of opening an empty map, so the caller must handle
        // InvalidOperationException.
        var geo = await Geocode(address) ?? throw new InvalidOperationException("Could not find that address.");
        var map = new ClientMap(geo.Lat, geo.Lon, geo.Formatted);
        // With name "Ann" and an empty formatted result, the label is "Ann · " followed by the
        // typed address.
        string label = (name.Length > 0 ? name + " · " : "") + (geo.Formatted.Length > 0 ? geo.Formatted : address);
        var openMaps = new Button { Content = new TextBlock { Text = "Open in Maps", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#2563EB") },
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 4), Cursor = new Cursor(StandardCursorType.Hand) };
        void Maps()
        {
            // The typed address is preferred; the geocoded text is used only when it is empty.
            var q = address.Length > 0 ? address : geo.Formatted;
            // UseShellExecute must be true on .NET for a URL to open in the default browser. The
            // query is escaped so spaces and commas survive.
            Process.Start(new ProcessStartInfo { FileName = "https://maps.apple.com/?q=" + Uri.EscapeDataString(q), UseShellExecute = true });
            Toast("Opened in Maps");
        }
        openMaps.Click += (_, _) => Maps();
        var closeBtn = new Button { Width = 34, Height = 34, Padding = new Thickness(0), Background = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(17), Cursor = new Cursor(StandardCursorType.Hand), Content = new TextBlock { Text = "×", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        closeBtn.Click += (_, _) => ClearFloatLayer();
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        var pin = new TextBlock { Text = "⌖", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#DC2626"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var sub = new TextBlock { Text = label, FontWeight = FontWeight.ExtraBold, FontSize = 13, Foreground = BrushOf("#0F172A"), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(sub, 1); Grid.SetColumn(openMaps, 2); Grid.SetColumn(closeBtn, 3);
        row.Children.Add(pin); row.Children.Add(sub); row.Children.Add(openMaps); row.Children.Add(closeBtn);
        var header = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(10, 8), Child = row };
        var panel = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header); panel.Children.Add(map);
        var card = new Border { Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5, 0, 1.5, 1.5),
            CornerRadius = new CornerRadius(0, 0, 16, 16), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top, MaxWidth = 1100, Width = Math.Min(1100, Math.Max(320, Bounds.Width)), Child = panel };
        ShowFloat(card, 76, true);
    }
}
