using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task NavQuality()
    {
        if (_host is null) return;
        Mark("quality");
        int token = _navToken;
        ShowBusyPage("quality reviews");
        try
        {
            JsonElement board = await _api.Call("quality_board", new Dictionary<string, object>());
            // If _navToken changed during the await, another page now owns _host, so this result
            // is dropped rather than painted over it.
            if (token != _navToken || _host is null) return;
            // Clone keeps the board usable after the JSON document that produced it is disposed.
            _quality = board.Clone();
            PaintQuality();
        }
        catch (Exception ex)
        {
            // Errors from a stale navigation are swallowed so they don't replace the current page.
            if (token == _navToken) ShowFail("Quality reviews", ex);
        }
    }

    private async Task NavSms()
    {
        if (_host is null) return;
        Mark("sms");
        int token = _navToken;
        // Stop the previous page's timer so it doesn't keep polling into controls that are no
        // longer shown.
        _smsTimer?.Stop();
        TextBlock meta = new TextBlock { Text = "· pull 10s", FontSize = 12, Foreground = BrushOf("#fde68a"), VerticalAlignment = VerticalAlignment.Center };
        TextBlock heart = new TextBlock { Text = "♥", FontSize = 28, Foreground = BrushOf("#ef4444"), Margin = new Avalonia.Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        TextBlock msg = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#475569"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        StackPanel log = new StackPanel();
        // The page's state and handlers (74/MainWindow.SysmonMaintenance.cs): gateway check, log pull and the timer tick.
        var st = new SmsPanelState { Owner = this, token = token, meta = meta, heart = heart, msg = msg, log = log };
        Border surfaceCard = new Border
        {
            Background = Brushes.Black,
            MaxHeight = 520,
            Child = new ScrollViewer { Content = log, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
        };
        Button check = DeskBtn("Check SMS gateway", "#059669", st.CheckGatewayAsync);
        Button mon = LinkBtn("System mon", st.OpenMonitorScreen);
        Grid header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(0, 0, 0, 10) };
        header.Children.Add(new TextBlock { Text = "SMS monitor", FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0f172a"), VerticalAlignment = VerticalAlignment.Center });
        WrapPanel cards = new WrapPanel { Orientation = Orientation.Horizontal };
        cards.Children.Add(check);
        cards.Children.Add(msg);
        cards.Children.Add(mon);
        Grid.SetColumn(cards, 1);
        header.Children.Add(cards);
        StackPanel metaRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 0, 0, 4) };
        metaRow.Children.Add(new TextBlock { Text = "SMS log", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#fbbf24"), VerticalAlignment = VerticalAlignment.Center });
        metaRow.Children.Add(meta);
        metaRow.Children.Add(heart);
        Border metaCard = new Border { Background = Brushes.Black, BorderBrush = BrushOf("#334155"), BorderThickness = new Avalonia.Thickness(2), CornerRadius = new Avalonia.CornerRadius(16), Padding = new Avalonia.Thickness(10), Child = new StackPanel { Children = { metaRow, surfaceCard } } };
        Border docs = new Border { Background = BrushOf("#f0ecf9"), Padding = new Avalonia.Thickness(12), Child = new ScrollViewer { Content = new StackPanel { Spacing = 0, Children = { header, metaCard } } } };
        _host.Children.Clear();
        _host.Children.Add(docs);
        await st.RefreshMonitorAsync();
        // Leaving during the first load returns before a timer exists, so an abandoned page never
        // starts polling.
        if (token != _navToken) return;
        _smsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The handler captures this page's controls, so each tick refreshes only this instance.
        _smsTimer.Tick += st.OnSmsTimerTick;
        _smsTimer.Start();
    }
}
