/*
 * Builds the message-thread view for one conversation and runs two background loaders for the same
 * window. ShowExchangeThread fetches the thread through the "im_open" call, turns each message
 * into a left- or right-aligned bubble, and starts photo loads without waiting for them. It wires
 * the reply box and Send button to a ClientPanelHost, then replaces the host's content.
 * FillPlacePhotos fills street and map images from an address on the UI thread. LoadWeather shares
 * _wxHost, _wxBase, _wxFailures and _wxShiftDays with the weather painting code, and retries
 * itself with backoff when a call fails.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Nothing is built until the API reply arrives, so the host keeps its old content while the
    /// call is in flight; the finished panel replaces host.Child in a single step at the end.
    /// </summary>
    async Task ShowExchangeThread(Border host, int id)
    {
        var detail = await _api.Call("im_open", new Dictionary<string, object?> { ["thread_id"] = id });
        var t = detail.TryGetProperty("thread", out var te) ? te : default;
        var name = JsonFields.S(t, "customer_name");
        var channel = JsonFields.S(t, "channel");
        var phone = JsonFields.S(t, "sms_phone");
        var thread = new StackPanel { Spacing = 6 };
        thread.Margin = new Thickness(8);
        foreach (var msg in JsonFields.List(detail, "messages"))
        {
            var mine = JsonFields.B(msg, "mine");
            var inner = new StackPanel { Spacing = 4 };
            var bodyTxt = JsonFields.S(msg, "body");
            var hasMedia = JsonFields.B(msg, "has_media");
            // Text is skipped when it is empty, or when a media message's body is only the photo
            // placeholder, compared case-insensitively; for example, has_media true with body
            // "[photo]" shows just the image.
            if (bodyTxt.Length > 0 && !(hasMedia && bodyTxt.Equals("[Photo]", StringComparison.OrdinalIgnoreCase)))
            {
                inner.Children.Add(new TextBlock
                {
                    Text = bodyTxt,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = mine ? Brushes.White : BrushOf("#111827"),
                    FontSize = 13,
                });
            }
            if (hasMedia)
            {
                // mid is declared inside the loop, so each click handler and photo load captures
                // the id of its own message.
                var mid = JsonFields.I(msg, "id");
                var img = new Image { Width = MiniW, Height = 108, Stretch = Avalonia.Media.Stretch.UniformToFill };
                var holder = new Border
                {
                    Width = MiniW,
                    Height = 108,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Background = BrushOf(mine ? "#1D4ED8" : "#CBD5E1"),
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = img,
                };
                ToolTip.SetTip(holder, "Open photo");
                var threadId = id;
                holder.PointerPressed += (_, __) => _ = Guard(() => OpenSmsPhoto(threadId, mid));
                inner.Children.Add(holder);
                // The load is not awaited: the bubble appears at once with a coloured placeholder,
                // and the image fills in whenever SmsPhoto finishes.
                _ = SmsPhoto(threadId, mid, img);
            }
            inner.Children.Add(new TextBlock
            {
                Text = JsonFields.S(msg, "created_at"),
                FontSize = 9,
                Foreground = mine ? BrushOf("#DBEAFE") : BrushOf("#64748B"),
            });
            var bubble = new Border
            {
                Background = mine ? BrushOf("#0084FF") : BrushOf("#E5E7EB"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 6),
                HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MaxWidth = 360,
                Child = inner,
            };
            thread.Children.Add(bubble);
        }
        var box = new TextBox { Watermark = channel == "sms" ? "Text message…" : "Reply…" };
        box.Height = 34;
        box.CornerRadius = new CornerRadius(8);
        var exNote = new TextBlock
        {
            FontSize = 11,
            Foreground = BrushOf("#9F1239"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        exNote.Margin = new Thickness(8, 0, 8, 0);
        exNote.IsVisible = false;
        var send = new Button();
        // Both the Send click and key presses in the box go through this one object, which holds
        // the box, the error note, the thread id and the host.
        var sender = new ClientPanelHost { Owner = this, box = box, note = exNote, ThreadId = id, host = host };
        send.Click += sender.OnSendClick;
        box.KeyDown += sender.OnKeyDown;
        send.Content = new TextBlock { Text = "Send", Foreground = Brushes.White, FontWeight = FontWeight.Bold };
        send.Background = BrushOf("#0084FF");
        send.BorderThickness = new Thickness(0);
        send.CornerRadius = new CornerRadius(8);
        send.Padding = new Thickness(12, 6);
        send.Cursor = new Cursor(StandardCursorType.Arrow);
        var bottomBar = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        bottomBar.Margin = new Thickness(8);
        bottomBar.Children.Add(box);
        Grid.SetColumn(send, 1);
        send.Margin = new Thickness(6, 0, 0, 0);
        bottomBar.Children.Add(send);
        // The phone number is appended only for SMS threads that have one, for example "Name   ·
        // number".
        var header = new TextBlock
        {
            Text = name + (channel == "sms" && phone.Length > 0 ? "   ·   " + phone : ""),
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(10, 8, 10, 0),
        };
        header.Foreground = BrushOf("#0F172A");
        header.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        header.TextTrimming = TextTrimming.CharacterEllipsis;
        var bottom = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#E2E8F0"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = bottomBar,
        };
        var top = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#E2E8F0"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header,
        };
        // DockPanel lays out children in the order they are added. bottom is docked first and
        // takes the lowest edge, exNote then sits just above the input bar, and the ScrollViewer
        // is added last so LastChildFill gives it the remaining space.
        var panel = new DockPanel { LastChildFill = true, Background = BrushOf("#F0F2F5") };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(exNote, Dock.Bottom);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(top);
        panel.Children.Add(bottom);
        panel.Children.Add(exNote);
        panel.Children.Add(new ScrollViewer { Content = thread, Background = BrushOf("#F0F2F5") });
        host.Child = panel;
    }

    async Task FillPlacePhotos(Image? street, Image? map, TextBlock? note, string address)
    {
        try
        {
            var (a, b) = await LoadPlaceThumb(address);
            // Each image is set only when both the loaded bitmap and its target control are
            // non-null, so a caller can pass null for a view it does not show.
            await Dispatcher.UIThread.InvokeAsync(() => { if (a != null && street != null) street.Source = a; if (b != null && map != null) map.Source = b; });
        }
        catch (Exception ex)
        {
            // The error note is optional; when it is null, a failure is silently dropped.
            await Dispatcher.UIThread.InvokeAsync(() => { if (note != null) { note.Text = ex.Message; note.IsVisible = true; } });
        }
    }

    async Task LoadWeather()
    {
        // The host is captured before the await. Comparing it with _wxHost later shows whether the
        // strip was replaced or removed while the call was running.
        var weatherHost = _wxHost;
        if (weatherHost == null)
        {
            return;
        }
        JsonElement wx;
        try
        {
            wx = await _api.Call("weather", null);
            _wxFailures = 0;
        }
        // A 401 stops here, with no retry; the next guarded call sends the user to login.
        catch (MvAuthException ex) when (ex.Status == 401)
        {
            return;
        }
        catch
        {
            _wxFailures++;
            // The fallback line is shown only if no good reply has been stored yet. After a
            // success, a failure leaves the last painted weather on screen.
            if (_wxBase.ValueKind == JsonValueKind.Undefined && weatherHost == _wxHost)
            {
                // No good paint yet: collapse to a quiet line (never a card) until a reply lands.
                weatherHost.Child = new TextBlock
                {
                    Text = "Weather is unavailable right now.", FontSize = 12,
                    Foreground = BrushOf("#92400E"), Margin = new Thickness(4, 2, 4, 6)
                };
                weatherHost.IsVisible = true;
            }
            // Backoff after failures: 5 s after the first, 15 s after the second, then 30 s for
            // every later one. The counter resets only on a good reply. The retry is not awaited.
            await Task.Delay(_wxFailures switch { 1 => 5000, 2 => 15000, _ => 30000 });
            // The new call reads _wxHost again, so the retry loop ends once the host becomes null.
            _ = LoadWeather();
            return;
        }
        // A reply that arrives after the host has changed is dropped rather than painted into a
        // strip that is no longer current.
        if (weatherHost != _wxHost)
        {
            return;
        }
        _wxBase = wx;
        // Each new base reply stores the data and sets _wxShiftDays back to zero before painting.
        _wxShiftDays = 0;
        // First paint only: fade the strip in. Refetches swap silently.
        bool first = !weatherHost.IsVisible;
        PaintWeather(wx);
        // This reads the host's child after PaintWeather runs and tags it with the "wxcard" class
        // when it is a Border.
        if (weatherHost.Child is { } child)
        {
            (child as Border)?.Classes.Add("wxcard");
            if (first)
            {
                child.Opacity = 0;
                child.Transitions = new Avalonia.Animation.Transitions
                    { new Avalonia.Animation.DoubleTransition { Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(WxFadeInMs) } };
                // Setting opacity to 1 is posted at Render priority, so the opacity of 0 and the
                // new transition are in place first; the change then animates over WxFadeInMs
                // instead of jumping straight to full opacity.
                Dispatcher.UIThread.Post(() => child.Opacity = 1, DispatcherPriority.Render);
            }
        }
    }
}
