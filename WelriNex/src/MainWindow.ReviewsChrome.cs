/*
 * Builds the Reviews tool's screen as one scrollable Avalonia control tree: a header with a button
 * to manage review URLs, a site picker, a send row, and two equal columns, one for ready customers
 * and one for those already requested. The controls that change at run time are stored in window
 * fields rather than returned, and this method adds no rows to them. The shared `_revQuiet` flag
 * lets code change the search box or the Select-all box without firing their handlers. Typing in
 * the search box updates `_revQuery` and restarts `_revSearchTimer`. The Send button hands off to
 * `StartReviewPicker`.
 */
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

/// <summary>Reviews tool: pick the sites, then send review requests to one or many
/// customers at once; customers already asked are listed beside the ready list.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Each call creates new controls and reassigns every `_rev*` control field, so any controls
    /// from an earlier call stop being referenced by those fields.
    /// </summary>
    private Control BuildReviewsChrome()
    {
        // ---- header ------------------------------------------------------
        var head = new StackPanel();
        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Ico(0xE734), FontFamily = IconFont, FontSize = 18,
                    Foreground = BrushOf("#F59E0B"), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Reviews", FontSize = 20, FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#0F172A") }
            }
        };
        head.Children.Add(titleRow);
        head.Children.Add(new TextBlock
        {
            Text = "Ask happy customers for a review. Pick the sites, then send one or many at once.",
            FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });
        var manage = RevBtn("Manage review URLs", "#FFFFFF", "#5B21B6", "#5B21B6");
        manage.Click += (_, _) => OpenReviewUrls();
        var headRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 12) };
        headRow.Children.Add(head);
        // The header text stays in column 0 by default and takes the star width, while this button
        // sits in the Auto column and takes only the width it needs.
        Grid.SetColumn(manage, 1);
        manage.VerticalAlignment = VerticalAlignment.Top;
        headRow.Children.Add(manage);

        // ---- site picker -------------------------------------------------
        _revSites = new WrapPanel { Orientation = Orientation.Horizontal };
        var sitesCard = new StackPanel { Margin = new Thickness(12) };
        sitesCard.Spacing = 8;
        sitesCard.Children.Add(new TextBlock { Text = "SEND REQUEST ON THESE SITES",
            FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"),
            LetterSpacing = 0.4 });
        sitesCard.Children.Add(_revSites);
        var sitesBorder = RevCard(sitesCard);
        sitesBorder.Margin = new Thickness(0, 0, 0, 12);

        var send = RevBtn("Send selected", "#6D28D9", "#FFFFFF", "#6D28D9");
        // The handler awaits `StartReviewPicker`, so control returns to the UI loop while the
        // picker runs.
        send.Click += async (_, _) => await StartReviewPicker();
        // stable placeholders (mutated in place; never recreated)
        _revReadyN = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Brushes.White, Opacity = 0.8 };
        _revAll = new CheckBox { Content = new TextBlock { Text = "Select all", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White }, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        // Toggling Select all sets the checkbox (`Item2`) of every entry in `_revPicks` to the new
        // state. An indeterminate (null) state counts as unchecked, because only `== true` is
        // tested.
        _revAll.IsCheckedChanged += (_, _) =>
        {
            // `_revQuiet` lets code set `_revAll` to match the individual picks without
            // overwriting them all.
            if (_revQuiet) return;
            bool v = _revAll.IsChecked == true;
            foreach (var p in _revPicks) p.Item2.IsChecked = v;
        };

        var bar = new Border { Background = BrushOf("#4C1D95"), Padding = new Thickness(12, 8) };
        var barGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        barGrid.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new TextBlock { Text = "Ready to request", FontSize = 14, FontWeight = FontWeight.Black, Foreground = Brushes.White }, _revReadyN } });
        bar.Child = barGrid;
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
            Children = { new TextBlock { Text = "Hide = never ask", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#DDD6FE"), VerticalAlignment = VerticalAlignment.Center }, _revAll } };
        Grid.SetColumn(right, 1);
        ((Grid)bar.Child).Children.Add(right);

        _revSearch = new TextBox { Watermark = "Search name, email, or phone",
            Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(28, 6, 8, 6), MinHeight = CalSlot, FontSize = 14 };
        // A preset `_revName` is copied into both the box and `_revQuery` while `_revQuiet` is
        // set, so the TextChanged handler doesn't clear `_revName` or start the timer. For
        // example, `_revName` "Ann" gives a box showing "Ann" and `_revQuery` "Ann".
        if (_revName.Length > 0) { _revQuiet = true; _revSearch.Text = _revName; _revQuery = _revName; _revQuiet = false; }
        _revSearch.TextChanged += (_, _) =>
        {
            if (_revQuiet) return;
            // Any user edit drops the `_revOnly` and `_revName` presets; a null Text becomes an
            // empty query.
            _revQuery = _revSearch.Text ?? ""; _revOnly = ""; _revName = "";
            // restart the search debounce timer
            _revSearchTimer?.Stop();
            _revSearchTimer?.Start();
        };
        var searchWrap = new Border
        {
            Background = BrushOf("#F5F3FF"),
            BorderBrush = BrushOf("#EDE9FE"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid
            {
                Margin = new Thickness(8),
                Children =
                {
                    _revSearch,
                    new TextBlock { Text = Ico(0xE721), FontFamily = IconFont, FontSize = 12,
                        Foreground = BrushOf("#E11D48"), Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
                        IsHitTestVisible = false }
                }
            }
        };
        // Ready panel + a collapsible "hidden" toggle (counted) inside one box.
        _revReady = new StackPanel();
        _revHidden = new StackPanel();
        _revHiddenN = new TextBlock { FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95"), Opacity = 0.7 };
        var hiddenHead = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(12, 8),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                new TextBlock { Text = "Hidden from review asks", FontSize = 11,
                    FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95") },
                _revHiddenN } }
        };
        // Clicking the header flips `_revHiddenOpen` and shows or hides only the list; the header
        // and its count stay visible.
        hiddenHead.Click += (_, _) =>
        {
            _revHiddenOpen = !_revHiddenOpen;
            if (_revHidden != null) _revHidden.IsVisible = _revHiddenOpen;
        };
        // The whole hidden section starts invisible here; this method never shows it.
        _revHiddenWrap = new Border
        {
            IsVisible = false,
            Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(0, 2, 0, 0),
            Child = new StackPanel { Children = { hiddenHead, _revHidden } }
        };
        _revHidden.IsVisible = false;      // collapsed by default

        // A DockPanel with LastChildFill gives all remaining space to the child added last. That
        // is why the ready list's ScrollViewer is added after the top bar, the search box and the
        // bottom-docked hidden section.
        var promptDock = new DockPanel { LastChildFill = true };
        promptDock.Children.Add(bar);
        DockPanel.SetDock(bar, Dock.Top);
        promptDock.Children.Add(searchWrap);
        DockPanel.SetDock(searchWrap, Dock.Top);
        promptDock.Children.Add(_revHiddenWrap);
        DockPanel.SetDock(_revHiddenWrap, Dock.Bottom);
        // The MaxHeight of 560 caps the ready list, so a long list scrolls inside the card instead
        // of stretching the page.
        promptDock.Children.Add(new ScrollViewer { Content = _revReady, MaxHeight = 560 });
        var promptCard = RevCard(promptDock);

        _revReqN = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Brushes.White, Opacity = 0.8 };
        var sentBar = new Border { Background = BrushOf("#065F46"), Padding = new Thickness(12, 8) };
        sentBar.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new TextBlock { Text = "Already requested", FontSize = 14, FontWeight = FontWeight.Black, Foreground = Brushes.White }, _revReqN } };
        _revSent = new StackPanel();
        var sentDock = new DockPanel { LastChildFill = true };
        sentDock.Children.Add(sentBar);
        DockPanel.SetDock(sentBar, Dock.Top);
        // The already-requested list is capped higher, at 640, before it scrolls.
        sentDock.Children.Add(new ScrollViewer { Content = _revSent, MaxHeight = 640 });
        var sentCard = RevCard(sentDock);

        // 50/50 layout: ready + already-requested always side by side
        var cols = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*")
        };
        // No column is set for the prompt card, so it takes the default column 0.
        cols.Children.Add(promptCard);                // column 0
        Grid.SetColumn(sentCard, 2);
        cols.Children.Add(sentCard);                  // column 2

        // `_revMsg` wraps beside the Send button, so longer status text stays within the row's
        // width.
        _revMsg = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var sendRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 12) };
        sendRow.Children.Add(send);
        sendRow.Children.Add(_revMsg);

        // Children stack top to bottom in this order: header, sites, send row, then the two
        // columns.
        var stack = new StackPanel
        {
            Margin = new Thickness(4, 8, 4, 16),
            Children = { headRow, sitesBorder, sendRow, cols }
        };
        // With horizontal scrolling disabled, the content is held to the viewport width. This lets
        // the star columns split that width and lets the text wrap, instead of everything growing
        // sideways.
        var scroll = new ScrollViewer { Background = BrushOf("#F3EEFC"), Content = stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        return scroll;
    }
}
