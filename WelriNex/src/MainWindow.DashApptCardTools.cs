/*
 * Builds parts of the main window's dashboard: a loading placeholder and an error panel, each of
 * which replaces everything in _host, and the appointments card with its header tools,
 * day-stepping controls, cancelled filter and job list. The day buttons ask the app host for the
 * new date through Post, store it in _dashDate, and then ScheduleAppt rebuilds the whole dashboard
 * through ShowDashboard. The checkbox and Today button also go through that rebuild, so the card's
 * controls never patch it in place. _dashDate and _hideCxl are the shared state that carries
 * across each rebuild. ApptMark picks a badge letter, colour and number for a job from its status
 * text and flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using HAlign = Avalonia.Layout.HorizontalAlignment;
using VAlign = Avalonia.Layout.VerticalAlignment;

namespace WelriNex;

public partial class MainWindow
{
    private void ShowBusyPage(string title)
    {
        // With no host there is nowhere to draw, so the call does nothing.
        if (_host is null) return;
        // Clearing first makes the placeholder replace the current page rather than stack beneath
        // it.
        _host.Children.Clear();
        _host.Children.Add(new Border
        {
            Background = Avalonia.Media.Brushes.White,
            HorizontalAlignment = HAlign.Stretch,
            VerticalAlignment = VAlign.Stretch,
            Child = new TextBlock
            {
                Text = "Loading " + title + "…",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#1E1B4B"),
                HorizontalAlignment = HAlign.Center,
                VerticalAlignment = VAlign.Center,
            },
        });
    }

    /// <summary>
    /// Writes two footer entries, the message under "error" and the exception's type name under
    /// "debug", then swaps the page for a red-bordered panel. Because the host check comes first,
    /// nothing reaches the footer either when there is no host.
    /// </summary>
    private void ShowFail(string title, System.Exception ex)
    {
        if (_host is null) return;
        Foot("error", title + " did not open. " + ex.Message);
        Foot("debug", ex.GetType().Name);
        _host.Children.Clear();
        _host.Children.Add(new Border
        {
            Background = Avalonia.Media.Brushes.White,
            BorderBrush = BrushOf("#9F1239"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18, 14),
            HorizontalAlignment = HAlign.Stretch,
            VerticalAlignment = VAlign.Top,
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = title + " did not open", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#9F1239") },
                    new TextBlock { Text = ex.Message, FontSize = 13, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                },
            },
        });
    }

    /// <summary>
    /// Builds a heading row of an icon-font glyph tinted with color next to a semibold label, e.g.
    /// the card title Section(0xE787, "#7C3AED", "Appointments").
    /// </summary>
    private static StackPanel Section(int icon, string color, string text) =>
        new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 13, Foreground = BrushOf(color), VerticalAlignment = VAlign.Center },
                new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#1E1B4B"), VerticalAlignment = VAlign.Center },
            },
        };

    // The dashboard's day step ("schedule/stepdate"): no desktop_api action does this job, so it keeps
    // its route on the app host.
    private Task<System.Text.Json.JsonElement> Post(string route, Dictionary<string, object?> body) => _api.PostApp(route, body);

    private Control QuickTools()
    {
        // Each click runs inside Guard, so a failing navigation goes through the same handling as
        // the rest of the dashboard's actions.
        var dispatch = QvTool(0xE804, "Dispatch");
        // The day's dispatch board (dispatch op=day) and the calendar, opened as the top bar opens screens.
        dispatch.Click += (_, __) => Guard(() => Navigate("dispatch"));
        var schedule = QvTool(0xE787, "Full Schedule");
        schedule.Click += (_, __) => Guard(() => Navigate("appointments"));
        return new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VAlign.Center,
            Children =
            {
                dispatch,
                schedule,
            },
        };
    }

    // Rebuilds the dashboard for _dashDate, which repaints this card (as AppointmentScope's Today does).
    private void ScheduleAppt() => _ = Guard(() => ShowDashboard(_dashDate));

    /// <summary>
    /// Reads the "appointments" list and "date_label" from data and stacks three rows: the title
    /// with quick tools, the day-navigation line, and a scrolling job list. The result is wrapped
    /// in a white Card.
    /// </summary>
    private Control ApptCard(System.Text.Json.JsonElement data)
    {
        var jobs = JsonFields.List(data, "appointments");

        var DateColumn = QuickTools();

        // The "*,Auto" columns let the title take the free width while the quick tools stay pinned
        // to the right in column 1.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 2) };
        head.Children.Add(Section(0xE787, "#7C3AED", "Appointments"));
        Grid.SetColumn(DateColumn, 1);
        head.Children.Add(DateColumn);

        // Three columns: the previous-day chevron and checkbox on the left, the date label centred
        // in the star column, and the next-day chevron on the right.
        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 2) };
        Button previousDate = DashChevron(false, true);
        // The new date is taken from the "date" field of the host's reply, not computed locally.
        // It is set before ScheduleAppt so the rebuild shows the stepped day.
        previousDate.Click += async (_, __) => { _dashDate = JsonFields.S(await Post("schedule/stepdate", new() { ["step"] = -1 }), "date"); ScheduleAppt(); };
        Button nextDate = DashChevron(true, true);
        nextDate.Click += async (_, __) => { _dashDate = JsonFields.S(await Post("schedule/stepdate", new() { ["step"] = 1 }), "date"); ScheduleAppt(); };
        var weekBlock = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = VAlign.Center };
        weekBlock.Children.Add(previousDate);
        var hide = new CheckBox { Content = "Hide cancelled", IsChecked = _hideCxl, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), VerticalAlignment = VAlign.Center };
        // Storing the flag before the rebuild means both the job count and the rows below are
        // recomputed from it.
        hide.IsCheckedChanged += (_, __) => { _hideCxl = hide.IsChecked == true; ScheduleAppt(); };
        weekBlock.Children.Add(hide);
        var dateBlock = new StackPanel { HorizontalAlignment = HAlign.Center, Spacing = 0, VerticalAlignment = VAlign.Center };
        dateBlock.Children.Add(new TextBlock { Text = JsonFields.S(data, "date_label"), FontWeight = FontWeight.SemiBold, FontSize = 13, HorizontalAlignment = HAlign.Center, Foreground = BrushOf("#111827") });
        // Uses the same test as the row loop, so the count matches the rows shown. For example, 5
        // jobs with 2 cancelled show "3 jobs" while hiding and "5 jobs" otherwise.
        int visible = jobs.Count(j => !(_hideCxl && JsonFields.B(j, "cancelled")));
        dateBlock.Children.Add(new TextBlock { Text = $"{visible} jobs", FontSize = 10, Foreground = BrushOf("#6B7280"), HorizontalAlignment = HAlign.Center });
        // Today appears only when another day is shown and _today is known. An empty _today hides
        // the button, so it can never jump to a blank date.
        if (_dashDate != _today && _today.Length > 0)
        {
            var today = new Button { Classes = { "solid" }, Content = "Today", Padding = new Thickness(8, 1), FontSize = 10, HorizontalAlignment = HAlign.Center, Margin = new Thickness(0, 2, 0, 0) };
            today.Click += (_, __) => { _dashDate = _today; ScheduleAppt(); };
            dateBlock.Children.Add(today);
        }
        line.Children.Add(weekBlock);
        Grid.SetColumn(dateBlock, 1);
        Grid.SetColumn(nextDate, 2);
        line.Children.Add(dateBlock);
        line.Children.Add(nextDate);

        var rows = new StackPanel { Spacing = 4 };
        foreach (var job in jobs)
        {
            if (_hideCxl && JsonFields.B(job, "cancelled")) continue;
            rows.Children.Add(JobRow(job));
        }
        // Shown both when the day has no jobs and when every job was filtered out as cancelled.
        if (rows.Children.Count == 0) rows.Children.Add(new TextBlock { Text = "No appointments this day.", Foreground = BrushOf("#9CA3AF"), HorizontalAlignment = HAlign.Center, Margin = new Thickness(0, 18) });

        // MaxHeight 420 caps the card's height on busy days. The right padding keeps rows clear of
        // the scroll bar.
        Control scroller = new ScrollViewer { Content = rows, MaxHeight = 420, Padding = new Thickness(0, 0, 16, 0) };

        var page = new StackPanel { Spacing = 2 };
        if (head is not null) page.Children.Add(head);
        page.Children.Add(line);
        page.Children.Add(scroller);
        return Card(page, "#FFFFFF");
    }

    /// <summary>
    /// Builds a fixed 40×34 purple button showing a ‹ or › character. gap sets the 9-pixel corner
    /// radius and borderThickness sets only the 1-pixel side margin; the drawn border is 2.
    /// </summary>
    private Button DashChevron(bool right, bool big = false)
    {
        const int w = 40, h = 34, gap = 9, sizeText = 22, borderThickness = 1;
        var button = new Button
        {
            Classes = { "chev" },
            Width = w,
            Height = h,
            Margin = new Thickness(borderThickness, 0),
            Background = BrushOf("#5B21B6"),
            BorderBrush = BrushOf("#2E1065"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(gap),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        button.Content = new TextBlock { Text = right ? "›" : "‹", FontSize = sizeText, FontWeight = FontWeight.Black, Foreground = Avalonia.Media.Brushes.White, HorizontalAlignment = HAlign.Center, VerticalAlignment = VAlign.Center };
        return button;
    }

    /// <summary>
    /// Returns the same kind of button as DashChevron, called with big set to false.
    /// </summary>
    private Button WeekChevron(bool right)
    {
        return DashChevron(right, false);
    }

    /// <summary>
    /// A smaller 28×28 flat grey button that draws its arrow from the icon font (0xE76C right,
    /// 0xE76B left) instead of plain characters.
    /// </summary>
    private Button Chevron(bool right)
    {
        var b = new Button { Classes = { "flat" }, Width = 28, Height = 28, Background = BrushOf("#F3F4F6"), CornerRadius = new CornerRadius(8) };
        b.Content = new TextBlock { Text = Ico(right ? 0xE76C : 0xE76B), FontFamily = IconFont, FontSize = 12, Foreground = BrushOf("#111827"), HorizontalAlignment = HAlign.Center };
        return b;
    }

    /// <summary>
    /// The order of the checks is the precedence: the first match wins, and null means no badge.
    /// For example, status "Cancelled, on Hold" yields ("H", "#CA8A04", 0.34) because Hold is
    /// tested before Cancel, and a "Locked" job shows L even when its cancelled flag is set.
    /// </summary>
    private static (string L, string C, double O)? ApptMark(System.Text.Json.JsonElement job, string service, string status, bool cancelled, bool completed)
    {
        // A job counts as an assessment if its flag is set, if its service contains "assess", or
        // if its status is exactly "Assessment" or "Estimate". This applies only when no earlier
        // status mark matched.
        bool assessment = JsonFields.B(job, "assessment") || service.Contains("assess", System.StringComparison.OrdinalIgnoreCase)
                         || status.Equals("Assessment", System.StringComparison.OrdinalIgnoreCase) || status.Equals("Estimate", System.StringComparison.OrdinalIgnoreCase);
        if (status.Contains("Locked", System.StringComparison.OrdinalIgnoreCase)) return ("L", "#B91C1C", 0.36);
        if (status.Contains("Stand", System.StringComparison.OrdinalIgnoreCase)) return ("S", "#334155", 0.44);
        if (status.Contains("Hold", System.StringComparison.OrdinalIgnoreCase)) return ("H", "#CA8A04", 0.34);
        // The cancelled and completed flags are only consulted after the status-text marks ranked
        // above them.
        if (cancelled || status.Contains("Cancel", System.StringComparison.OrdinalIgnoreCase)) return ("C", "#DC2626", 0.32);
        if (status.Contains("Bump", System.StringComparison.OrdinalIgnoreCase)) return ("B", "#EA580C", 0.34);
        if (completed || status.Contains("Complete", System.StringComparison.OrdinalIgnoreCase) || status.Contains("Finish", System.StringComparison.OrdinalIgnoreCase)) return ("✓", "#059669", 0.34);
        if (assessment) return ("A", "#2563EB", 0.36);
        return null;
    }
}
