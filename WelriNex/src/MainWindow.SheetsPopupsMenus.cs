/*
 * Builds and tears down the window's transient UI (modal sheets, card popups, anchored menus and
 * the reminder bar) and adds small helpers for the logo, badges, colours, US holidays and footer
 * sizing. Cards, menus and the reminder bar all go through the one shared popup `_pop`, and each
 * call replaces whatever it was showing. ShowSheet paints into the `_overlay` panel and sets
 * `_sheetOn` when that panel exists, and falls back to `_pop` when it does not. ClosePop is the
 * common teardown, and every menu item and close button routes through it before doing anything
 * else.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Centred modal sheet: optional chrome (close button + scroller); width is capped to the window,
    /// height to the viewport.
    /// </summary>

    private void ShowSheet(Control body, double width, bool chrome = true)
    {
        // Any client sheet is closed and the shared popup is reset first, with light dismiss on,
        // closed and its child detached, so the new sheet does not stack on an earlier popup.
        if (_clientSheet) CloseClientSheet();
        if (_pop is { } pp) { pp.IsLightDismissEnabled = true; pp.IsOpen = false; pp.Child = null; }
        // Width is capped to the window less 40, but never below 360: a request of 720 in a
        // 600-wide window gives Min(720, 560) = 560, and in a 300-wide window it gives 360.
        var w = Math.Min(width, Math.Max(360, Bounds.Width - 40));
        var close = new Button { Classes = { "sheetx" }, HorizontalAlignment = HorizontalAlignment.Right, FocusAdorner = null,
            Content = new TextBlock { Text = "\u00D7", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // ArmPress is used instead of a plain Click so the close button reacts on the press
        // itself, even when a child marks the press handled.
        ArmPress(close, () => ClosePop());
        Control inner;
        if (chrome)
        {
            // With chrome on, the close button is docked at the top and the body fills the rest
            // inside a scroller that only scrolls vertically.
            var inCard = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(close, Dock.Top);
            inCard.Children.Add(close);
            inCard.Children.Add(new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new Thickness(0, 0, 16, 0) });
            inner = inCard;
        }
        else inner = body;
        // The height cap is the window height less 36, with a floor of 420: an 800-high window
        // allows 764, and anything under 456 high still allows 420.
        var box = new Border
        {
            Width = w, MaxHeight = Math.Max(420, Bounds.Height - 36), Background = Brushes.White, BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(16), Padding = chrome ? new Thickness(14, 8, 18, 12) : new Thickness(0), ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 18 48 0 #66000000"), Child = inner,
        };
        // Presses inside the card are marked handled, so they do not bubble up to the overlay or
        // window behind it.
        box.PointerPressed += (_, e) => e.Handled = true;
        // Without an overlay the sheet goes into the shared popup with light dismiss off, so only
        // an explicit close removes it. If there is no popup either, nothing is shown.
        if (_overlay == null) { if (_pop == null) return; _pop.IsLightDismissEnabled = false; _pop.Placement = PlacementMode.Center; _pop.PlacementTarget = this; _pop.Child = box; _pop.IsOpen = true; return; }
        // When a sheet is already showing, the repaint is posted at Background priority instead of
        // running at once.
        if (_sheetOn) Dispatcher.UIThread.Post(Paint, DispatcherPriority.Background); else Paint();
        void Paint()
        {
            _sheetOn = true;
            _overlay.Margin = new Thickness(0);
            _overlay.IsVisible = true; _overlay.IsHitTestVisible = true; _overlay.ClipToBounds = true;
            // The overlay's previous children are cleared, so only the new sheet is shown.
            // ClosePop later restores the lighter backdrop that is replaced here.
            _overlay.Children.Clear(); _overlay.Children.Add(box);
            _overlay.Background = new SolidColorBrush(Color.Parse("#C0000000"));
            _overlay.Tag = "modal-sheet";
        }
    }

    /// <summary>
    /// Runs `act` once per press from either a Click or a tunnelled left-button PointerPressed,
    /// which is registered with handledEventsToo so it still fires when a child handles the press.
    /// The shared `stamp` makes the two paths exclusive. Click runs only while `stamp` is still 0.
    /// A press is ignored within 400 ms of the last stamp: presses at 1000 and 1300 ms run `act`
    /// once, and a press at 1500 runs it again.
    /// </summary>
    private void ArmPress(Button b, Action act)
    {
        long stamp = 0;
        b.Click += (_, e) => { e.Handled = true; if (stamp != 0) return; stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); act(); };
        b.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (object? _, Avalonia.Input.PointerPressedEventArgs e) =>
        {
            if (!e.GetCurrentPoint(b).Properties.IsLeftButtonPressed) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (now - stamp < 400) return;
            stamp = now; act();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// Card popup: title row with a Close button above a scrolling body, centred on the window.
    /// </summary>
    private void ShowCard(string title, Control body, double width = 480, bool top = false)
    {
        {
            // The card's Close button uses a plain Click handler rather than ArmPress.
            var x = new Button { Classes = { "solid" }, Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
            x.Click += (_, _) => ClosePop();
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 10) };
            head.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(x, 1); head.Children.Add(x);
            // The title row sits inside the scroller together with the body, so the title scrolls
            // away with long content.
            var scroll = new ScrollViewer { Content = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 22, 0), Children = { head, body } }, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 6, 0) };
            // Unlike ShowSheet, the width is taken as given and the height cap is a fixed 760,
            // whatever the window size.
            var box = new Border
            {
                Width = width, MaxHeight = 760, Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 16, 8, 16), BoxShadow = BoxShadows.Parse("0 16 40 0 #55000000"), Child = scroll,
            };
            // Light dismiss is not set here, so the card keeps whatever setting the previous popup
            // call left.
            if (_pop == null) return;
            // A card shown over another one takes the popup afresh (closed first, as ShowSheet
            // does), so the popup is sized and drawn for the new card.
            _pop.IsOpen = false;
            _pop.Placement = PlacementMode.Center;
            _pop.PlacementTarget = this;
            _pop.Child = box;
            _pop.IsOpen = true;
        }
    }

    /// <summary>
    /// With a null target the popup is centred on the window and `mode` is ignored. Light dismiss
    /// is switched on, so a click outside closes it.
    /// </summary>
    private void OpenPopup(Control child, PlacementMode mode, Control? target)
    {
        if (_pop == null) return;
        _pop.IsLightDismissEnabled = true;
        _pop.PlacementTarget = target ?? this;
        _pop.Placement = target == null ? PlacementMode.Center : mode;
        _pop.Child = new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(6), BoxShadow = BoxShadows.Parse("0 10 24 0 #33000000"), Child = child };
        _pop.IsOpen = true;
    }

    // Sheets opened with ShowSheet close with the popup.
    private void CloseSheet() => ClosePop();

    /// <summary>
    /// Resets every kind of transient UI in turn: the float layer, any pending update (its
    /// cancellation token), the shared popup, the glass popup, the overlay sheet, the drop ghost
    /// and the client sheet. It does nothing harmful for parts that are not open.
    /// </summary>
    private void ClosePop()
    {
        ClearFloatLayer();
        // Any exception thrown while cancelling is swallowed, so the rest of the teardown still
        // runs.
        try { _updateCts?.Cancel(); } catch { }
        if (_pop is { } pp) { pp.IsLightDismissEnabled = true; pp.IsOpen = false; pp.Child = null; }
        if (_glassPop != null) _glassPop.IsVisible = false;
        // The overlay is reset only while a sheet is on, and it gets back its lighter backdrop
        // with clipping off.
        if (_sheetOn && _overlay != null) { _sheetOn = false; _overlay.IsVisible = false; _overlay.Margin = new Thickness(0); _overlay.ClipToBounds = false; _overlay.Children.Clear(); _overlay.Background = new SolidColorBrush(Avalonia.Media.Color.Parse("#66000000")); }
        ClearDropGhost();
        if (_clientSheet) CloseClientSheet();
    }

    /// <summary>
    /// Size the More-menu rows so the whole sheet fits the viewport without scrolling, on any screen.
    /// </summary>

    void FitMoreSheet(StackPanel menu)
    {
        // Row height is the window height less 108, split over all children (including the
        // separator), then clamped to 22–34. At height 800 with 23 children, 692/23 gives 30, so
        // the font is 13. At height 500, 392/23 gives 17, which is raised to 22 with font 12.
        // Heights of 240 or less use 700 instead.
        int n = Math.Max(1, menu.Children.Count);
        int rh = (int)Math.Floor(((Bounds.Height > 240 ? Bounds.Height : 700) - 108) / n);
        if (rh > 34) rh = 34;
        if (rh < 22) rh = 22;
        int fs = rh >= 30 ? 13 : 12;
        foreach (var ch in menu.Children)
            if (ch is Button b)
            {
                // Only Button children are resized, and a separator border keeps its own height.
                b.MinHeight = rh; b.Height = rh; b.Padding = new Thickness(10, 0); b.Margin = new Thickness(0);
                b.CornerRadius = new CornerRadius(8);
                if (b.Content is TextBlock tb) { tb.FontSize = fs; tb.FontWeight = FontWeight.SemiBold; }
            }
    }

    /// <summary>
    /// Builds the More menu under `_moreBtn`. The Accounting and System mon entries appear only
    /// when OfficeAdmin() is true.
    /// </summary>
    private void OpenMore()
    {
        if (_moreBtn == null) return;
        var menu = new StackPanel { Width = 236, Spacing = 1 };
        void AddMenuItem(string label, string screen, string? tab = null)
        {
            var item = new Button { Classes = { "menu" }, Content = new TextBlock { Text = label } };
            // The popup is closed before navigation, and Guard wraps the Navigate call.
            item.Click += (_, _) => { ClosePop(); Guard(() => Navigate(screen, null, tab)); };
            menu.Children.Add(item);
        }
        AddMenuItem("Assigned Schedule", "assigned");
        if (OfficeAdmin()) AddMenuItem("Accounting", "books");
        // The optional tab reaches Navigate, so this entry opens the "accounting" screen on its
        // "budget" tab.
        AddMenuItem("Weekly Budget", "accounting", "budget");
        AddMenuItem("Bookings", "bookings");
        AddMenuItem("Checklists", "checklists");
        AddMenuItem("Collections", "collections");
        AddMenuItem("Competition Research", "competition");
        AddMenuItem("Dispatch", "dispatch");
        AddMenuItem("Estimates", "estimates");
        AddMenuItem("Gift Cards", "giftcards");
        AddMenuItem("Marketing", "marketing");
        AddMenuItem("Payment log", "payments");
        AddMenuItem("Reports", "reports");
        AddMenuItem("Reviews", "reviews");
        AddMenuItem("Service quality", "quality");
        AddMenuItem("Settings", "settings");
        AddMenuItem("Website", "website");
        AddMenuItem("SMS Monitor", "sms");
        AddMenuItem("Staff", "staff");
        AddMenuItem("Payroll", "payroll");
        if (OfficeAdmin()) AddMenuItem("System mon", "sysmon");
        AddMenuItem("Work orders", "workorders");
        menu.Children.Add(new Border { Height = 1, Background = BrushOf("#E2E8F0"), Margin = new Thickness(6, 4) });
        var lo = new Button { Classes = { "menu" }, Content = new TextBlock { Text = "Log out", Foreground = BrushOf("#BE123C"), FontWeight = FontWeight.SemiBold } };
        // Log out calls DoLogout directly, without closing the popup first.
        lo.Click += async (_, _) => await DoLogout();
        menu.Children.Add(lo);
        ShowMenu(_moreBtn, menu, PlacementMode.Bottom);
    }

    /// <summary>
    /// A shorter menu of the same kind, placed to the right of `_extrasBtn`, and its entries
    /// navigate without a tab.
    /// </summary>
    private void OpenExtras()
    {
        if (_extrasBtn == null) return;
        var menu = new StackPanel { Width = 180, Spacing = 1 };
        void AddMenuItem(string label, string screen)
        {
            var item = new Button { Classes = { "menu" }, Content = new TextBlock { Text = label } };
            item.Click += (_, _) => { ClosePop(); Guard(() => Navigate(screen)); };
            menu.Children.Add(item);
        }
        AddMenuItem("Checklists", "checklists");
        AddMenuItem("Marketing", "marketing");
        AddMenuItem("Reviews", "reviews");
        AddMenuItem("Gift cards", "giftcards");
        ShowMenu(_extrasBtn, menu, PlacementMode.Right);
    }

    /// <summary>
    /// Same panel as ShowMenu, but light dismiss is off and IsOpen is only set when the popup is
    /// closed, so calling it again swaps the content of a popup that is already open.
    /// </summary>
    private void ShowMenuStay(Control target, Control menu, PlacementMode mode)
    {
        if (_pop == null) return;
        _pop.IsLightDismissEnabled = false;
        _pop.PlacementTarget = target; _pop.Placement = mode;
        // Only Top placement gets all four corners rounded, and other placements round just the
        // bottom corners.
        var panel = new Border { Background = BrushOf("#F3F4F6"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
            CornerRadius = mode == PlacementMode.Top ? new CornerRadius(10) : new CornerRadius(0, 0, 10, 10), Padding = new Thickness(4),
            BoxShadow = BoxShadows.Parse("0 12 24 0 #33000000"), Child = menu };
        _pop.Child = panel;
        if (!_pop.IsOpen) _pop.IsOpen = true;
    }

    private void ShowMenu(Control target, Control menu, PlacementMode mode)
    {
        if (_pop == null) return;
        _pop.IsLightDismissEnabled = true;
        _pop.PlacementTarget = target; _pop.Placement = mode;
        var panel = new Border { Background = BrushOf("#F3F4F6"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
            CornerRadius = mode == PlacementMode.Top ? new CornerRadius(10) : new CornerRadius(0, 0, 10, 10), Padding = new Thickness(4),
            BoxShadow = BoxShadows.Parse("0 12 24 0 #33000000"), Child = menu };
        _pop.Child = panel;
        _pop.IsOpen = true;
    }

    /// <summary>
    /// Compact inline reminder add bar: text box + Add, shown in a popup below the target.
    /// </summary>
    private void OpenReminderAdd(Control target)
    {
        // Pressing Enter in the box or clicking Add both call Send.
        var box = new TextBox { Watermark = "Reminder", Width = 240, Height = 34 };
        var add = new Button { Classes = { "solid" }, Content = "Add" };
        add.Click += (_, _) => Send();
        box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) Send(); };
        async void Send()
        {
            var t = box.Text?.Trim();
            // Empty or whitespace-only text closes the popup and sends nothing.
            if (string.IsNullOrEmpty(t)) { ClosePop(); return; }
            // The popup closes before the API call is awaited, and the chrome is refreshed once
            // the call returns.
            ClosePop();
            await _api.Call("reminder_add", new System.Collections.Generic.Dictionary<string, object?> { ["content"] = t });
            Guard(RefreshChrome);
        }
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(4) };
        bar.Children.Add(box);
        bar.Children.Add(add);
        ShowMenu(target, bar, PlacementMode.Bottom);
    }

    private void ApplyLogo(string b64)
    {
        try
        {
            // A data-URL prefix is removed up to the first comma: "data:image/png;base64,AAAA"
            // becomes "AAAA". Plain base64 input is left as it is.
            var s = b64.Trim();
            var comma = s.IndexOf(',');
            if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) s = s[(comma + 1)..];
            // If decoding or bitmap creation throws, the catch leaves the previous logo,
            // visibility and `_logoB64` unchanged.
            var bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(s)));
            _tenantLogo = bmp;
            if (_brandLogo != null) { _brandLogo.Source = bmp; _brandLogo.IsVisible = true; }
            if (_brandInitials != null) _brandInitials.IsVisible = false;
            // `_logoB64` is stored only after the bitmap loads, and it is stored without the
            // prefix.
            _logoB64 = s;
        }
        catch { }
    }

    /// <summary>
    /// The badge is hidden for zero or negative counts. Counts above 99 show "99", so 150 displays
    /// as "99".
    /// </summary>
    private static void SetBadge(Border? badge, TextBlock? text, int n)
    {
        if (badge == null || text == null) return;
        badge.IsVisible = n > 0;
        text.Text = n > 99 ? "99" : n.ToString();
    }

    private static IBrush SafeBrush(string? hex)
    {
        try
        {
            var s = (hex ?? "").Trim();
            if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                // "rgb(12, 34, 56)" becomes the parts "12", " 34" and " 56", and a fourth part (as
                // in rgba) is ignored. Parts that fail to parse fall through to BrushOf with the
                // raw string.
                var p = s[(s.IndexOf('(') + 1)..].TrimEnd(')').Split(',');
                if (p.Length >= 3 && byte.TryParse(p[0].Trim(), out var r) && byte.TryParse(p[1].Trim(), out var g) && byte.TryParse(p[2].Trim(), out var b)) return new SolidColorBrush(Color.FromRgb(r, g, b));
            }
            // Anything that throws, including an unparseable hex string, falls back to a fixed
            // brush.
            return BrushOf(s);
        }
        catch { return BrushOf("#FDE68A"); }
    }

    private void OpenCalendar(Control target) => Guard(() => ShowCalendar(target));

    static string? Holiday(string ymd)
    {
        // DateTime.TryParse follows the current culture, and text that does not parse returns
        // null.
        if (!DateTime.TryParse(ymd, out var d)) return null;
        return (d.Month, d.Day) switch { (1, 1) => "New Year's Day", (6, 19) => "Juneteenth", (7, 4) => "Independence Day", (11, 11) => "Veterans Day", (12, 25) => "Christmas", _ => Nth(d) };
    }

    static string? Nth(DateTime dt)
    {
        // Finds the day of the nth given weekday in `dt`'s month. If the 1st is a Wednesday (3)
        // and the target is Monday (1), then (1 - 3 + 7) % 7 = 5, so the first Monday is day 6 and
        // the third is day 20.
        int NthWeekday(int nth, DayOfWeek dow) { var first = new DateTime(dt.Year, dt.Month, 1); var add = (((int)dow - (int)first.DayOfWeek) + 7) % 7; return 1 + add + (nth - 1) * 7; }
        if (dt.Month == 1 && dt.Day == NthWeekday(3, DayOfWeek.Monday)) return "Martin Luther King Jr. Day";
        if (dt.Month == 2 && dt.Day == NthWeekday(3, DayOfWeek.Monday)) return "Presidents Day";
        if (dt.Month == 5 && dt.Day == LastWeekday(dt.Year, 5, DayOfWeek.Monday)) return "Memorial Day";
        if (dt.Month == 9 && dt.Day == NthWeekday(1, DayOfWeek.Monday)) return "Labor Day";
        if (dt.Month == 10 && dt.Day == NthWeekday(2, DayOfWeek.Monday)) return "Columbus Day";
        if (dt.Month == 11 && dt.Day == NthWeekday(4, DayOfWeek.Thursday)) return "Thanksgiving";
        return null;
    }

    /// <summary>
    /// Walks back from the month's last day until the weekday matches.
    /// </summary>
    static int LastWeekday(int year, int month, DayOfWeek dow) { var d = new DateTime(year, month, DateTime.DaysInMonth(year, month)); while (d.DayOfWeek != dow) d = d.AddDays(-1); return d.Day; }

    /// <summary>
    /// Limits the footer note's width so it fits beside the status text. Footer 1000 wide, status
    /// 220 and update pill visible: 1000 - 440 - 172 = 388.
    /// </summary>
    private void FitFoot(Grid foot)
    {
        if (_footNote == null || _status == null) return;
        // A status narrower than 8 is taken as not yet measured, and 220 is assumed.
        var left = _status.Bounds.Width >= 8 ? _status.Bounds.Width : 220;
        double reserved = 12 + (_updatePill != null && _updatePill.IsVisible ? 160 : 0);
        double avail = foot.Bounds.Width - left * 2 - reserved;
        // When less than 140 would remain, the status width is subtracted only once and 120 is the
        // floor: a footer 500 wide gives 48, which is then replaced by Max(120, 264) = 264.
        if (avail < 140) avail = Math.Max(120, foot.Bounds.Width - left - 16);
        _footNote.MaxWidth = avail;
    }

}
