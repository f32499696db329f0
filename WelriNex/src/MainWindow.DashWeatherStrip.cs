using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // Today header card: greeting + company name, with the overview line under it.
    Control DashHello(JsonElement data)
    {
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone());
        // Hours in Zone() local time: before 12 is morning, 12 through 16 is afternoon, and 17
        // onward is evening.
        string greeting = now.Hour < 12 ? "Good morning" : (now.Hour < 17 ? "Good afternoon" : "Good evening");
        string dateLabel = JsonFields.S(data, "date_label");
        // The local _dashDate is used only when the server sends no label. If both are missing,
        // the overview line ends with "for ".
        if (dateLabel.Length == 0 && DateTime.TryParse(_dashDate, out var d))
            dateLabel = d.ToString("ddd, MMM d, yyyy");
        var stack = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        stack.Children.Add(new TextBlock
        {
            Text = greeting + ", ", FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#1F2937")
        });
        stack.Children.Add(new TextBlock
        {
            Text = _companyName, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        _hello = new Border
        {
            Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#CBD5E1"),
            BorderThickness = new Thickness(1), Padding = new Thickness(14, 7), CornerRadius = new CornerRadius(16),
            Margin = new Thickness(0, 2, 0, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Spacing = 0,
                Children =
                {
                    stack,
                    new TextBlock
                    {
                        Text = "Your executive overview for " + dateLabel, FontSize = 12, FontWeight = FontWeight.SemiBold,
                        Foreground = BrushOf("#334155")
                    }
                }
            }
        };
        // Re-park the minis whenever the header's width changes.
        _hello.SizeChanged += (_, _) => ParkMinis();
        return _hello;
    }

    // ---- the weather host ---------------------------------------------------------------------
    // How long the strip and the month card take to fade in on first paint.
    const int WxFadeInMs = 200;

    void PaintWeather(JsonElement data)
    {
        if (_wxHost == null) return;
        _wxHost.Child = WeatherStrip(data);
        _wxHost.IsVisible = true;
    }

    // ---- the month overlay (Monthly forecast) and the day card (a tile press) ----------------
    Control? _mdLayer;          // the open month overlay, null once it is gone
    Control? _mdBack;           // the ground behind the month card; a press closes it
    double _mdCardTop;          // the card's top, measured once it is laid out
    int _mdDimFrame;            // how many layout passes the overlay has been measured in
    int _mdSel;                 // the month shown, as months after this one
    TextBlock? _mdTitle;
    ContentControl? _mdBody;
    string _wxSelected = "";    // the date of the tile whose day card is up
    Control? _wxCard;
    // The day card, while it is still the one on screen.
    Control? _wxPopupCard => _wxCard != null && _pop is { IsOpen: true } p && p.Child == _wxCard ? _wxCard : null;

    Control MonthCard()
    {
        _mdTitle = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
        _mdBody = new ContentControl { Content = new TextBlock { Text = "Loading…", FontSize = 12, Foreground = BrushOf("#64748B") } };
        return new Border
        {
            Width = 720, MaxHeight = 760, Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16), BoxShadow = BoxShadows.Parse("0 16 40 0 #55000000"),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Child = new StackPanel { Spacing = 4, Children = { _mdTitle, _mdBody } }
        };
    }

    DateTime MonthShown() => TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).DateTime.AddMonths(_mdSel);

    // The selected month's calendar (weather_month) into the open card.
    async Task FetchMonthDetail()
    {
        var body = _mdBody;
        try
        {
            var (_, month) = await WeatherMonth(MonthShown().ToString("yyyy-MM"));
            if (body != null) body.Content = month;
        }
        catch (Exception ex)
        {
            if (body != null) body.Content = new TextBlock { Text = ex.Message, FontSize = 12, Foreground = BrushOf("#92400E"), TextWrapping = TextWrapping.Wrap };
        }
    }

    void RepaintMonthSel()
    {
        if (_mdTitle != null) _mdTitle.Text = MonthShown().ToString("MMMM yyyy");
    }

    // The clear ground behind an overlay card of the given kind; a press on it runs tap.
    Control BuildMinis(JsonElement data, string kind, Action tap)
    {
        var back = new Border { Background = Brushes.Transparent, Tag = kind };
        back.PointerPressed += (_, e) => { tap(); e.Handled = true; };
        return back;
    }

    // Only an open overlay can be toggled from inside it: off.
    void ToggleMonthDetail()
    {
        if (_mdLayer != null) CloseMonthDetail();
    }

    void OpenOverlay(Control layer)
    {
        _mdLayer = layer;
        // Whatever takes the float layer away (another float, ClosePop) ends the overlay too.
        layer.DetachedFromVisualTree += (_, _) => { if (_mdLayer == layer) { _mdLayer = null; _mdBack = null; } };
        ShowFloat(layer, 0, false);
    }

    void CloseMonthDetail()
    {
        _mdLayer = null;
        _mdBack = null;
        ClearFloatLayer();
    }

    // No tick asset ships, so the press plays the app's own short tone (off when muted or off Windows).
    static void PlayClick(string file, int times, string sfxName = "") => MvAudio.Tick();

    async void OpenWxPopup(JsonElement day, string date)
    {
        _wxSelected = date;
        await Guard(() => ShowWeatherDay(date));
        _wxCard = _pop?.Child;
    }

    void CloseWxPopup()
    {
        if (_wxPopupCard != null) ClosePop();
        _wxSelected = "";
        _wxCard = null;
    }

    void WxRepaint() => _wxHost?.InvalidateVisual();

    // Up to 7 forecast days, starting at the server's today tile (clamped so a full week shows).
    List<JsonElement> WeekDays(JsonElement data)
    {
        var all = JsonFields.List(data, "days");
        // Seven days or fewer are returned whole, and today_index is ignored.
        if (all.Count <= 7) return all;
        int today = JsonFields.I(data, "today_index");       // the server's tile — never a guess
        // An index outside the list falls back to the first day, not the nearest one.
        if (today < 0) today = 0;
        if (today > all.Count - 1) today = 0;
        // Start at today's tile but pull back so seven tiles always fill. With 10 days and
        // today_index 5, 5+7 exceeds 10, so the strip starts at 3 and shows days 3 to 9, with
        // today as the third tile.
        int first = today + 7 > all.Count ? Math.Max(0, all.Count - 7) : today;
        return all.Skip(first).Take(7).ToList();
    }

    Control WeatherStrip(JsonElement data)
    {
        var days = WeekDays(data);
        string today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).ToString("yyyy-MM-dd");

        // ROW 1 — TODAY (left), WEEK + shift chevrons, the place, the monthly forecast button.
        var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        topRow.Children.Add(Halo("TODAY", 12, "#0F172A", FontWeight.Black, center: false));
        var weekRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        var weekPrev = DashChevron(false, false);
        weekPrev.Click += async (_, _) =>
        {
            // Disabled so repeated clicks can't queue several shifts. It comes back only when a
            // repaint builds fresh chevrons, so a failed shift leaves it disabled.
            weekPrev.IsEnabled = false;
            await Task.Delay(120);
            await Guard(ShiftWeatherBack);
        };
        var weekNext = DashChevron(true, false);
        weekNext.Click += async (_, _) =>
        {
            weekNext.IsEnabled = false;
            await Task.Delay(120);
            await Guard(ShiftWeatherForward);
        };
        weekRow.Children.Add(weekPrev);
        weekRow.Children.Add(Halo(WeekLabel(days), 12, "#0F172A", FontWeight.Black));
        weekRow.Children.Add(weekNext);
        Grid.SetColumn(weekRow, 1);
        topRow.Children.Add(weekRow);
        var place = Halo(JsonFields.S(data, "place"), 12, "#0F172A", FontWeight.Bold, center: false);
        place.Margin = new Thickness(8, 0, 8, 0);
        Grid.SetColumn(place, 2);
        topRow.Children.Add(place);
        // MONTHLY FORECAST button — opens/closes the month card.
        var mdBtn = new Button { Classes = { "solid" }, Content = "Monthly forecast", FontSize = 11, Padding = new Thickness(8, 3) };
        mdBtn.Click += async (_, _) =>
        {
            if (_mdLayer != null) { CloseMonthDetail(); return; }               // toggle off
            // No background: the box spans the layer, and a press beside the card must reach the
            // ground behind it (_mdBack), which closes the card.
            var box = new Border { Padding = new Thickness(8, 0) };
            box.Opacity = _mdLayer == null && _wxHost != null ? 0 : 1;
            if (box.Opacity == 0)
                box.Transitions = new Avalonia.Animation.Transitions
                { new Avalonia.Animation.DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(WxFadeInMs) } };
            box.Child = MonthCard();
            _mdBack = BuildMinis(default, "weather", ToggleMonthDetail);
            var lyr = new Grid { ZIndex = 3400 };
            lyr.Children.Add(_mdBack);
            lyr.Children.Add(box);
            OpenOverlay(lyr);
            void PinTop() => lyr.Margin = new Thickness(0,
                Math.Max(8, _mdCardTop - mdBtn.Bounds.Height / 2 - 30), 0, 0);
            void MeasureTop()
            {
                // This makes the later PinTop land on its floor. With a 24-pixel button,
                // _mdCardTop is 42, and 42 - 12 - 30 = 0 is raised to 8.
                if (box.Bounds.Width > 0) _mdCardTop = mdBtn.Bounds.Height / 2 + 30;
                PinTop();
                _mdDimFrame += 1;
            }
            PinTop();
            Dispatcher.UIThread.Post(MeasureTop, DispatcherPriority.Render);
            _mdSel = JsonFields.I(data, "md_i");
            await FetchMonthDetail();
            // Fade in only if the overlay is still open once the fetch returns. If it was closed
            // meanwhile, the box stays hidden.
            if (_mdLayer != null && box.Opacity == 0) box.Opacity = 1;
            Dispatcher.UIThread.Post(MeasureTop, DispatcherPriority.Render);  // post-content settle
            RepaintMonthSel();
        };
        Grid.SetColumn(mdBtn, 3);
        topRow.Children.Add(mdBtn);

        // ROWS 2-3 — the day tiles, spanning the full width, then the radar tile
        var rows = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*,*") };
        rows.Margin = new Thickness(0, 8, 0, 0);
        // At most seven day tiles. Column 7 of the eight is kept for the radar tile.
        for (int i = 0; i < days.Count && i < 7; i++)
        {
            var dj = days[i];
            string date = JsonFields.S(dj, "date");
            // Today is matched as a yyyy-MM-dd string in Zone(), so a tile's date must use that
            // exact form to get the violet frame.
            bool isToday = date == today;
            // True for the second, fourth and sixth tiles (odd indexes). It only alternates the
            // tile shading.
            bool even = i % 2 == 1;
            // If the date doesn't parse, dt stays default, and DayTile then leaves the weekday and
            // date labels blank.
            DateTime.TryParse(date, out var dt);
            var tile = DayTile(dj, dt, isToday, even);
            var snap = date;
            tile.PointerPressed += (_, ev) =>
            {
                PlayClick("tick.png", 2, sfxName: "MonthTick");
                // Same tile again closes the open detail.
                if (snap == _wxSelected && _wxPopupCard != null) { CloseWxPopup(); }
                else { OpenWxPopup(dj, snap); WxRepaint(); }
                // Marked handled so the press doesn't also reach the controls underneath.
                ev.Handled = true;
            };
            Grid.SetColumn(tile, i);
            rows.Children.Add(tile);
        }
        var radarCol = RadarTile(data);
        Grid.SetColumn(radarCol, 7);
        rows.Children.Add(radarCol);

        var head = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        head.Children.Add(topRow);
        head.Children.Add(rows);
        // The message shows only when the reply is not ok and carries no days. A not-ok reply that
        // still has days shows just the tiles.
        if (!JsonFields.B(data, "ok") && days.Count == 0)
        {
            string fertxt = JsonFields.S(data, "error_text");
            if (fertxt.Length == 0) fertxt = "Weather is unavailable right now.";
            head.Children.Add(new TextBlock
            {
                Text = fertxt, FontSize = 12, Foreground = BrushOf("#92400E"),
                Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap
            });
        }
        // The card's surface: a plain fill, or the seasonal artwork when there is one.
        var cardart = new Grid { Background = BrushOf("#E8EEF6") };
        var season = WxSeason(days);
        if (season != null)
            cardart.Background = new ImageBrush
            {
                Source = season, Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center
            };
        cardart.Children.Add(head);
        var wxBorder = new Border
            { Background = Brushes.Transparent, BorderBrush = BrushOf("#1E293B"),
              BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
              Padding = new Thickness(0), ClipToBounds = true,   // corners INSIDE the chrome
              Child = cardart, Classes = { "wxcard" } };
        return wxBorder;
    }

    // SEASONAL BACKGROUND — Assets/wx/MMa.jpg (days 1-14) or MMb.jpg (from the 15th), keyed by the
    // middle forecast day's date (falling back to today), decoded once per key and cached.
    Bitmap? WxSeason(List<JsonElement> days)
    {
        var dayT = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).DateTime;
        // The middle tile decides the season. With seven days that is index 3. If its date doesn't
        // parse, today in Zone() is used.
        if (days.Count > 0 && DateTime.TryParse(JsonFields.S(days[days.Count / 2], "date"), out var mid))
            dayT = mid;
        // Key is the two-digit month plus a or b. For example, March 20 gives "03b" and March 3
        // gives "03a".
        string key = dayT.Month.ToString("00") + (dayT.Day >= 15 ? "b" : "a");
        // A null result is cached too, so a month half with no artwork is looked up only once.
        if (_wxArt.TryGetValue(key, out var cached)) return cached;
        Bitmap? art = null;
        try
        {
            var uri = new Uri("avares://WelriNex/Assets/wx/" + key + ".jpg");
            using var s = Avalonia.Platform.AssetLoader.Open(uri);
            // Copied into a memory stream rewound to 0 before decoding.
            var ms = new MemoryStream();
            s.CopyTo(ms);
            ms.Position = 0;
            art = new Bitmap(ms);
        }
        catch { art = null; /* no seasonal art for this month/part — the card keeps its plain bg */ }
        _wxArt[key] = art;
        return art;
    }

    // One day tile: weekday (in its own ink) + date at the top, the sky glyph with
    // high/low + rain % beside it. Today gets the violet frame.
    Border DayTile(JsonElement d, DateTime dt, bool isToday, bool even)
    {
        string dow = DowInk(dt);
        // Eight-digit colours carry alpha first, so every tile fill is partly transparent over the
        // card background.
        IBrush tile = isToday ? Grad("#73F5F3FF", "#66DDD6FE") : Grad(even ? "#66FFFFFF" : "#59F8FAFC", even ? "#55EEF2FF" : "#66FFFFFF");
        string border = isToday ? "#6D28D9" : "#334155";
        var house = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        house.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch;
        house.Children.Add(new WxGlyph { Kind = SkyKind(d), Width = 70, Height = 70,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
        var tstack = new StackPanel { Spacing = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
        tstack.Children.Add(Halo(JsonFields.I(d, "hi") + "°", 15, "#0F172A", FontWeight.Black));
        tstack.Children.Add(Halo(JsonFields.I(d, "lo") + "°", 12, "#334155", FontWeight.Bold));
        var rainH = Halo(JsonFields.I(d, "rain") + "%", 11, "#1D4ED8", FontWeight.Black);
        rainH.Margin = new Thickness(0, -4, 0, 6);
        tstack.Children.Add(rainH);
        Grid.SetColumn(tstack, 1);
        house.Children.Add(tstack);

        string wk = dt == default ? "" : dt.ToString("ddd").ToUpperInvariant();
        string num = dt == default ? "" : dt.ToString("M/d");
        var day = Halo(wk, 13, dow, FontWeight.Black);
        var datecol = new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 2) };
        datecol.Children.Add(day);
        datecol.Children.Add(Halo(num, 10, "#334155", FontWeight.Bold));
        DockPanel.SetDock(datecol, Dock.Top);
        var border_d = new Border
        {
            Height = 108, Margin = new Thickness(2, 0),
            Background = tile, BorderBrush = BrushOf(border), BorderThickness = new Thickness(isToday ? 2 : 1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(3, 1, 3, 2),
            ClipToBounds = true, Cursor = new Cursor(StandardCursorType.Hand)
        };
        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(datecol);
        dock.Children.Add(house);
        border_d.Child = dock;
        // The tooltip prefers the narrative, falls back to the label, and is left off when both
        // are empty.
        var tip = JsonFields.S(d, "narrative");
        if (tip.Length == 0) tip = JsonFields.S(d, "label");
        if (tip.Length > 0) ToolTip.SetTip(border_d, tip);
        return border_d;
    }

    // Long names shorten to the first name plus the last name's initial.
    static string StaffChip(string name)
    {
        var n = name.Trim();
        // Trimmed names of 8 characters or fewer are kept as they are. A single long word is kept
        // whole too.
        if (n.Length <= 8) return n;
        var parts = n.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return n;
        // "Firstname Lastname" becomes "Firstname L.". Only spaces split the words.
        return parts[0] + " " + char.ToUpperInvariant(parts[^1][0]) + ".";
    }

    /// <summary>
    /// Centred by default. Passing center: false left-aligns the text.
    /// </summary>
    static HaloText Halo(string text, double size, string ink, FontWeight weight, bool center = true) =>
        new HaloText
        {
            Text = text, Size = size, Ink = BrushOf(ink), Weight = weight,
            HorizontalAlignment = center ? Avalonia.Layout.HorizontalAlignment.Center : Avalonia.Layout.HorizontalAlignment.Left,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

    // Each weekday gets its own ink.
    static string DowInk(DateTime dt) => dt.DayOfWeek switch
    {
        DayOfWeek.Sunday => "#C2410C",
        DayOfWeek.Monday => "#6D28D9",
        DayOfWeek.Tuesday => "#0369A1",
        DayOfWeek.Wednesday => "#047857",
        DayOfWeek.Thursday => "#BE185D",
        DayOfWeek.Friday => "#5B21B6",
        DayOfWeek.Saturday => "#0F766E",
        _ => "#1E1B4B"
    };
}
