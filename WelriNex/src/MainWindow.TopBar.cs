/*
 * Builds the window's top bar as one gradient Grid and keeps its parts in window fields, so
 * badges, tabs, reminders and the clock stay reachable after layout. BuildTop first assembles the
 * pieces in an interim five-column layout. It then moves the reminder slot, the message and bell
 * buttons and the tab row into a two-row zone and settles on four columns: mail, zone, date and
 * clock, and the brand dock. The mail, message and bell buttons send their clicks to one
 * TopBarHandlers object that holds the window, while tabs, More, brand and calendar use lambdas
 * that call window methods. The helper builders return detached controls and hand their badges
 * back through out parameters, and the envelope bitmap is loaded once and cached.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace WelriNex;

// The dark navigation bar: brand, the primary tabs, reminders,
// message/bell buttons and the clock.
public partial class MainWindow
{
    // ================================================================
    //  TOP BAR
    // ================================================================
    private Control BuildTop()
    {
        // These five columns are interim: the definitions are replaced further down with four
        // columns, and every child that ends up in the bar gets its column set again, so only the
        // later indexes count.
        _topBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#374151"), 0),
                    new GradientStop(Color.Parse("#4B5563"), 1),
                },
            },
        };

        // Mail envelope at the far left of the bar.
        var bar = new TopBarHandlers { owner = this };
        // ClipToBounds is off here and on the MailMark grid, so the count badge stays visible
        // where its negative margin pushes it past the box edge.
        var mail = new Button
        {
            Classes = { "flat" }, Width = CalSlot, Height = 32, Margin = new Thickness(6, 2, 4, 0), Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
            VerticalContentAlignment = VerticalAlignment.Center,
            ClipToBounds = false,
            Background = Brushes.Transparent, // fills its cell → polite hit area, no flash
            Content = MailMark(out _mailBadge, out _mailBadgeText),
        };
        ToolTip.SetTip(mail, "Communications");
        mail.Click += bar.HandleMailClick;
        Grid.SetColumn(mail, 0);

        // The tab row is not added to the bar in this interim layout; it finally lands in the
        // zone's second row, where its column is set to 0.
        var tabsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Bottom };
        // Key and screen are the same for these four tabs; the key indexes _tabBtns and the screen
        // goes to Navigate.
        AddTab(tabsRow, "dashboard", "Dashboard", "dashboard");
        AddTab(tabsRow, "sales", "Sales", "sales");
        AddTab(tabsRow, "clients", "Clients", "clients");
        AddTab(tabsRow, "appointments", "Appointments", "appointments");

        // "More" drops the rest of the modules from the end of the bar,
        // so the most used modules stay in plain sight.
        _moreBtn = new Button { Classes = { "tab" }, Content = MoreLabel(), Focusable = false };
        _moreBtn.Click += (_, _) => OpenMore();
        tabsRow.Children.Add(_moreBtn);
        _tabRow = tabsRow;
        Grid.SetColumn(tabsRow, 1);

        _reminders = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // The stretched grid gives the centred reminder stack the whole slot area to centre in;
        // with both scrollbars disabled, the scroller clips its content rather than scrolling it.
        var remGrid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        remGrid.Children.Add(_reminders);
        // ClipToBounds keeps the reminders inside their slot box.
        _remScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            ClipToBounds = true,
            Content = remGrid,
        };
        _remScroller.SizeChanged += (_, __) => PaintStickies();

        // Message + notification buttons, next to the reminder strip.
        _msgBtn = MiniBtn(0xE8BD, Brushes.White, BrushOf("#2563EB"), true, out _msgBadge, out _msgBadgeText);
        ToolTip.SetTip(_msgBtn, "Messages");
        // The handler object gets the message and bell buttons here, after they exist; owner was
        // set when it was created.
        bar.msg = _msgBtn;
        _msgBtn.Click += bar.HandleMessagesClick;
        _bellBtn = MiniBtn(0xEA8F, BrushOf("#1E1B4B"), BrushOf("#F6C445"), true, out _bellBadge, out _bellBadgeText);
        ToolTip.SetTip(_bellBtn, "Notifications");
        bar.bell = _bellBtn;
        _bellBtn.Click += bar.HandleNotesClick;
        // actionRow is only a staging grid: it is never added to the bar, and its three children
        // are removed again before the zone takes them.
        var actionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(8, 4, 8, 30), VerticalAlignment = VerticalAlignment.Top };
        // #1AFFFFFF is white at a low alpha, a faint tint over the gradient behind the reminder
        // strip.
        _stickySlot = new Border { Background = BrushOf("#1AFFFFFF"), CornerRadius = new CornerRadius(16), Padding = new Thickness(6, 4, 6, 3), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, Child = _remScroller };
        _stickySlot.SizeChanged += (_, __) => PaintStickies();
        Grid.SetColumn(_stickySlot, 0);
        Grid.SetColumn(_msgBtn, 1);
        Grid.SetColumn(_bellBtn, 2);
        // These margins are overwritten when the buttons move into the zone.
        _msgBtn.Margin = new Thickness(8, 0, 4, 0);
        _bellBtn.Margin = new Thickness(4, 0, 8, 0);
        _msgBtn.VerticalAlignment = VerticalAlignment.Center;
        _bellBtn.VerticalAlignment = VerticalAlignment.Center;
        actionRow.Children.Add(_stickySlot);
        actionRow.Children.Add(_msgBtn);
        actionRow.Children.Add(_bellBtn);
        Grid.SetColumn(actionRow, 2);

        // Date + clock.
        _dateText = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        // Hour, colon and rest are separate blocks; only the colon has text at this point, and its
        // -2 top margin lifts it slightly between the digits.
        _clockHour = new TextBlock { Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
        _clockColon = new TextBlock { Text = ":", Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(1, -2, 1, 0) };
        _clockRest = new TextBlock { Foreground = Brushes.White, FontSize = 20, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };

        var calBtn = new Button
        {
            Classes = { "flat" }, Width = 28, Height = 28,
            Content = new TextBlock { Text = Ico(0xE787), FontFamily = IconFont, FontSize = 14, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center },
        };
        ToolTip.SetTip(calBtn, "Open quick calendar");
        calBtn.Click += (_, _) => OpenCalendar(calBtn);
        // Pressing the date text opens the same calendar as the icon button, anchored to calBtn in
        // both cases.
        _dateText.PointerPressed += (_, _) => OpenCalendar(calBtn);

        var datePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, 4, 8, 0),
        };
        datePanel.Children.Add(calBtn);
        datePanel.Children.Add(_dateText);
        datePanel.Children.Add(new TextBlock { Text = "•", Foreground = BrushOf("#D1D5DB"), VerticalAlignment = VerticalAlignment.Center });
        datePanel.Children.Add(_clockHour);
        datePanel.Children.Add(_clockColon);
        datePanel.Children.Add(_clockRest);
        Grid.SetColumn(datePanel, 3);

        // Right dock: the office brand on top, the update pill and help
        // ball at the bottom right.
        var brandBtn = new Button
        {
            Classes = { "flat" },
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
            ClipToBounds = false,
            Content = OfficeBrand(),
        };
        brandBtn.Click += (_, _) => Navigate("dashboard");
        // The brand sits in the star row aligned to the top, and the update pill and help ball sit
        // in the Auto row aligned to the bottom, so they hold opposite ends of the bar's height.
        var dockRow = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(8, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetRow(brandBtn, 0);
        var help = HelpBall();
        var dockStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2),
        };
        dockStack.Children.Add(UpdatePill());
        dockStack.Children.Add(help);
        Grid.SetRow(dockStack, 1);
        dockRow.Children.Add(brandBtn);
        dockRow.Children.Add(dockStack);
        Grid.SetColumn(dockRow, 4);

        // Final columns: mail, zone (star), date and clock, dock; the children's column indexes
        // are reassigned to match just before they are added.
        _topBar.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
        _topBar.ClipToBounds = true; // so a mid-transition expanding cluster can't overlap long nav tabs

        // Whole stack: reminders + messages + bell on top, the tabs one row below.
        var zone = new Grid { RowDefinitions = new RowDefinitions("*,36"), ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), VerticalAlignment = VerticalAlignment.Stretch, ClipToBounds = true };
        // Avalonia allows a control only one parent, so the three are detached from the staging
        // grid first; adding them to the zone while still parented would throw.
        actionRow.Children.Remove(_stickySlot);
        actionRow.Children.Remove(_msgBtn);
        actionRow.Children.Remove(_bellBtn);
        _stickySlot.HorizontalAlignment = HorizontalAlignment.Stretch;
        _stickySlot.Width = double.NaN; // fill the column below before widths settle
        _stickySlot.Margin = new Thickness(0, 7, 4, 2);
        _stickySlot.Padding = new Thickness(6, 2, 6, 2);
        _msgBtn.Margin = new Thickness(4, 7, 4, 0);
        _bellBtn.Margin = new Thickness(0, 7, 2, 0);
        // Mail, slot and buttons all take a 7px top margin so the upper cluster shares one line;
        // the date panel takes 9.
        mail.Margin = new Thickness(6, 7, 4, 0);
        datePanel.Margin = new Thickness(8, 9, 8, 0);
        // Shift the office brand down a bit so it aligns with the cluster icons.
        brandBtn.Margin = new Thickness(0, 7, 0, 0);
        Grid.SetRow(_stickySlot, 0);
        Grid.SetColumn(_stickySlot, 0);
        Grid.SetRow(_msgBtn, 0);
        Grid.SetColumn(_msgBtn, 1);
        Grid.SetRow(_bellBtn, 0);
        Grid.SetColumn(_bellBtn, 2);

        // Bottom row: the tabs, 34px high.
        tabsRow.HorizontalAlignment = HorizontalAlignment.Left;
        tabsRow.VerticalAlignment = VerticalAlignment.Bottom;
        tabsRow.Height = 34;
        tabsRow.Margin = new Thickness(8, 0, 4, 0);
        tabsRow.ClipToBounds = true;
        Grid.SetRow(tabsRow, 1);
        Grid.SetColumn(tabsRow, 0);
        // Spanning all three zone columns lets the tabs run under the reminder slot and both
        // buttons; ClipToBounds cuts off tabs that do not fit the width.
        Grid.SetColumnSpan(tabsRow, 3);

        zone.Children.Add(_stickySlot);
        zone.Children.Add(_msgBtn);
        zone.Children.Add(_bellBtn);
        zone.Children.Add(tabsRow);
        // PaintStickies (the reminder strip) is hooked to the scroller, the slot and the zone. A
        // single resize can therefore call it several times, so it has to be safe to repeat.
        zone.SizeChanged += (_, __) => PaintStickies();

        Grid.SetColumn(mail, 0);
        Grid.SetColumn(zone, 1);
        Grid.SetColumn(datePanel, 2);
        Grid.SetColumn(dockRow, 3);
        _topBar.Children.Add(mail);
        _topBar.Children.Add(zone);
        _topBar.Children.Add(datePanel);
        _topBar.Children.Add(dockRow);
        // The returned control is the same grid kept in _topBar.
        return _topBar;
    }

    // "More ▾" label: the caret sets it apart from a plain tab. Its badge carries the dashboard's
    // activity count (OpenScreen writes and sizes it) and shows only while it has text.
    private StackPanel MoreLabel()
    {
        _moreBadgeText = new TextBlock { FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _moreBadge = new Border
        {
            Background = BrushOf("#E11D48"), CornerRadius = new CornerRadius(8), MinWidth = 18, Height = 17, Padding = new Thickness(3, 0),
            VerticalAlignment = VerticalAlignment.Center, IsVisible = false, Child = _moreBadgeText,
        };
        // The badge starts hidden, so an empty badge takes no room. Setting Text to "5" shows it,
        // and setting it back to empty or null hides it again.
        _moreBadgeText.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty) _moreBadge.IsVisible = !string.IsNullOrEmpty(_moreBadgeText.Text);
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { new TextBlock { Text = "More", VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = "▾", FontSize = 10, VerticalAlignment = VerticalAlignment.Center }, _moreBadge },
        };
    }

    // The office's mark and name at the right of the bar: tenant logo, else the app logo, else
    // initials, as the work-order badge does (MainWindow.WorkOrderEditor.cs).
    private Control OfficeBrand()
    {
        // A tenant logo wins over the app logo. With neither, the badge shows the initials of
        // _companyName, or of "MV" when the name is empty.
        var mark = _tenantLogo ?? _logo;
        var badge = new Border
        {
            Width = 28, Height = 28, Background = Brushes.White, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center,
            Child = mark is { }
                ? new Image { Source = mark, Stretch = Stretch.Uniform }
                : (Control)new TextBlock { Text = Initials(_companyName.Length > 0 ? _companyName : "MV"), FontWeight = FontWeight.Bold, FontSize = 11, Foreground = BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { badge, new TextBlock { Text = _companyName, FontWeight = FontWeight.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center } },
        };
    }

    private void AddTab(StackPanel tabs, string key, string label, string screen)
    {
        // Focusable is off, so clicking a tab does not move keyboard focus onto it.
        var b = new Button { Classes = { "tab" }, Content = label, Focusable = false };
        b.Click += (_, _) => { CloseDocs(); Navigate(screen); };
        tabs.Children.Add(b);
        // The indexer replaces rather than throws, so a repeated key overwrites the earlier entry
        // in _tabBtns while the earlier button stays in the row.
        _tabBtns[key] = b;
    }

    /// <summary>
    /// Trimming with an ellipsis and no wrapping keeps the link on one line inside whatever width
    /// the caller gives it.
    /// </summary>
    private static Button LinkText(string text)
    {
        // No border on the click button; the underline is drawn on the
        // text itself.
        var b = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Content = new TextBlock
            {
                Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#1D4ED8"),
                TextDecorations = TextDecorations.Underline,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
            },
        };
        return b;
    }

    // The envelope picture in a small rounded box, with a count badge
    // at its top-right corner.
    private static Control MailMark(out Border badge, out TextBlock text)
    {
        // The envelope picture is scaled uniformly into a 28x24 box and clipped to its 5px rounded
        // corners.
        var flap = new Border
        {
            Width = 28, Height = 24, CornerRadius = new CornerRadius(5),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
            Child = new Image
            {
                Source = EnvelopePhoto(),
                Stretch = Avalonia.Media.Stretch.Uniform,
            },
        };
        text = new TextBlock { FontSize = 9, Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center };
        // The badge starts hidden, and nothing in this method shows it; the caller gets the border
        // and text to do that.
        badge = new Border
        {
            Background = BrushOf("#E11D48"), CornerRadius = new CornerRadius(8),
            MinWidth = 16, Height = 16, Padding = new Thickness(3, 0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -6, 0),
            IsVisible = false, Child = text,
        };
        // The grid is 4px narrower than the mail button's CalSlot width. The badge aligns to its
        // top-right, and the (0,-2,-6,0) margin moves it 2px up and 6px right past that corner.
        return new Grid { Width = CalSlot - 4, Height = PillH, ClipToBounds = false, Children = { flap, badge } };
    }

    private static Bitmap? EnvelopePhoto()
    {
        // The bitmap is cached in a static field, so every MailMark after the first reuses the one
        // loaded image.
        if (_envelopePhoto is not null) return _envelopePhoto;
        // avares asset, the file embeds into the single self-contained exe.
        using var stream = AssetLoader.Open(new Uri("avares://WelriNex/Assets/envelope.jpg"));
        // The assignment stores and returns the new bitmap in one step, and the stream is disposed
        // when the method returns.
        return _envelopePhoto = new Bitmap(stream);
    }
}
