using Avalonia;
using Avalonia.Controls;
using Microsoft.Win32;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task LoadColdCallAsync(bool quiet = false)
    {
        // A call made while a load is already in flight is dropped, not queued.
        if (_host == null || _ccBusy) return;
        _ccBusy = true;
        // Captured before the await so a reply that arrives after the user has navigated elsewhere
        // is discarded.
        var tok = _navToken;
        // True when the Cold Call page is already on screen: errors then toast instead of
        // replacing the page, and no busy overlay is shown.
        var preservingChrome = _ccRoot != null && _host.Children.Contains(_ccRoot);
        try
        {
            if (!quiet && !preservingChrome) ShowBusyPage("Cold Call");
            JsonElement result;
            try
            {
                result = await _api.Call("cold_call_list", new Dictionary<string, object?>
                {
                    ["view"] = _ccView
                });
            }
            catch (Exception ex)
            {
                if (tok != _navToken || _host == null) return;
                if (preservingChrome) Toast(ex.Message);
                else ShowFail("Cold Call", ex);
                return;
            }
            // Also requires the coldcall screen, so a late reply never paints over another page.
            if (tok != _navToken || _host == null || _screen != "coldcall") return;
            _ccPayload = result;
            // Checked again after the await: if the page is still shown, only its contents are
            // repainted, otherwise it is built fresh.
            if (_ccRoot != null && _host.Children.Contains(_ccRoot))
                PaintColdChrome();
            else
                BuildColdPage();
            EnsureCcTimer();
            if (_status != null) _status.Text = WithStatus("Cold Call");
        }
        finally
        {
            // Runs on every early return and exception, so the guard can never stay set.
            _ccBusy = false;
        }
    }
    private async Task ReloadClientsDataAsync()
    {
        if (_host == null) return;
        Mark("clients");
        ShowBusyPage("clients");
        var tok = _navToken;
        JsonElement bundle = default;
        // Each reload takes a new number, and only the newest reload may build the page.
        var seq = ++_clientSeq;
        try
        {
            bundle = await LoadClients();
        }
        catch (Exception ex)
        {
            // A failed fetch only toasts. The page is still built, and bundle stays default.
            Toast(ex.Message);
        }
        if (seq != _clientSeq || tok != _navToken || _host == null) return;
        try
        {
            var page = new StackPanel { Spacing = 8 };
            page.Children.Add(ClientHead());
            if (_clientPortal)
            {
                page.Children.Add(ClientSearchBox("Search portal name, email, or phone"));
                _clientList = new StackPanel { Spacing = 4 };
            }
            else
            {
                page.Children.Add(KpiRow());
                page.Children.Add(FilterLegend(bundle));
                page.Children.Add(SearchRow());
                page.Children.Add(PagerBar());
                _clientList = new StackPanel { Spacing = 0 };
            }
            var listScroll = new ScrollViewer
            {
                Content = _clientList,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            };
            listScroll.SizeChanged += (_, _) =>
            {
                var sz = listScroll.Bounds.Size;
                // Skips the clip while the size is under 8 px on either side.
                if (sz.Width < 8 || sz.Height < 8) return;
                listScroll.Clip = new Avalonia.Media.RectangleGeometry(new Avalonia.Rect(sz))
                {
                    RadiusX = 10,
                    RadiusY = 10
                };
            };
            var listCard = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = Avalonia.Media.Brushes.White,
                BorderBrush = BrushOf("#7c3aed"),
                BorderThickness = new Avalonia.Thickness(1.5),
                Padding = new Avalonia.Thickness(_clientPortal ? 8 : 1, _clientPortal ? 6 : 1, _clientPortal ? 18 : 1, _clientPortal ? 6 : 1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
                Margin = new Avalonia.Thickness(0, 2, 0, 0),
                ClipToBounds = true,
                Child = listScroll
            };
            var listStack = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            Grid.SetRow(page, 0);
            Grid.SetRow(listCard, 1);
            listStack.Children.Add(page);
            listStack.Children.Add(listCard);
            // The host is cleared only after the page content is built, so a build error leaves
            // the old view for ShowFail to replace.
            _host.Children.Clear();
            var full = Card(listStack, "#FFFFFF");
            full.CornerRadius = new CornerRadius(0);
            full.BoxShadow = default;
            full.BorderThickness = new Avalonia.Thickness(0);
            full.ClipToBounds = true;
            full.Margin = new Avalonia.Thickness(0);
            _host.Background = Avalonia.Media.Brushes.White;
            _host.ClipToBounds = true;
            _host.Children.Add(full);
            if (_status != null) _status.Text = WithStatus("Clients");
            // A default or non-object bundle shows the empty message instead of rows.
            if (bundle.ValueKind == JsonValueKind.Object)
                ApplyClientData(bundle);
            else if (_clientList != null)
                _clientList.Children.Add(Empty("Could not load clients."));
        }
        catch (Exception ex)
        {
            ShowFail("Clients", ex);
        }
    }
}
