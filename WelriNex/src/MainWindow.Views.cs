/*
 * Builds the weather cards. One card shows a single day with its summary, a narrative and an
 * hour-by-hour strip. The other is a month calendar whose day cells open that day's card. Both
 * views fetch their data through _api.Call. When the reply's "ok" flag is false they throw
 * InvalidOperationException, carrying the reply's error text or a fixed fallback. WeatherMonth
 * only builds the title and body, and ShowWeatherMonth passes them to ShowCard. The calendar's day
 * clicks and Previous/Next buttons call back into these methods through Guard, so each of those
 * steps opens a new card.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>One day's forecast: the day's summary, its narrative and an hour-by-hour strip.</summary>
    private async Task ShowWeatherDay(string date)
    {
        // The date string goes to the server as given; the reply's own "date" field is what gets
        // parsed for display below.
        var result = await _api.Call("weather_day", new Dictionary<string, object> { ["date"] = date }, default);
        if (!JsonFields.B(result, "ok"))
        {
            // An empty error field in a failed reply falls back to the fixed message, so the
            // exception text is never blank.
            throw new InvalidOperationException(JsonFields.S(result, "error").Length > 0 ? JsonFields.S(result, "error") : "Hourly forecast is unavailable.");
        }
        // If parsing fails, day stays default(DateTime). The code below uses that default as the
        // "no usable date" signal: it shows the raw date string and titles the card "Forecast".
        DateTime.TryParse(JsonFields.S(result, "date"), out var day);
        // Without a summary object, summary is a default JsonElement whose ValueKind is Undefined,
        // which makes the headline below an empty string.
        var summary = result.TryGetProperty("summary", out var s) ? s : default;
        var place = new TextBlock
        {
            Text = (day == default ? date : day.ToString("dddd, MMM d")) + "  ·  " + JsonFields.S(result, "place"),
            FontSize = 12,
            Foreground = BrushOf("#64748B"),
            TextWrapping = TextWrapping.Wrap,
        };
        var narrative = new TextBlock
        {
            Text = JsonFields.S(result, "narrative"),
            FontSize = 13,
            Foreground = BrushOf("#1E293B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8),
        };
        var hours = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var hour in JsonFields.List(result, "hours"))
        {
            var column = new StackPanel { Spacing = 0 };
            column.Children.Add(new TextBlock
            {
                Text = JsonFields.S(hour, "label"),
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#475569"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // The hour's "icon" wins; "sky" is used only when "icon" is empty.
            column.Children.Add(new WxGlyph
            {
                Kind = JsonFields.S(hour, "icon").Length > 0 ? JsonFields.S(hour, "icon") : JsonFields.S(hour, "sky"),
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            column.Children.Add(new TextBlock
            {
                Text = JsonFields.I(hour, "temp").ToString() + "°",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#0F172A"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            column.Children.Add(new TextBlock
            {
                Text = JsonFields.I(hour, "rain").ToString() + "%",
                FontSize = 9,
                Foreground = BrushOf("#0369A1"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            column.Children.Add(new TextBlock
            {
                Text = JsonFields.I(hour, "wind").ToString() + " mph",
                FontSize = 8,
                Foreground = BrushOf("#64748B"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Every hour gets a fixed 52×68 tile, so a long list grows sideways and relies on the
            // horizontal scroller added to the body.
            hours.Children.Add(new Border
            {
                Width = 52,
                Height = 68,
                Background = Brushes.White,
                BorderBrush = BrushOf("#1E293B"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(1, 2),
                VerticalAlignment = VerticalAlignment.Top,
                Child = column,
            });
        }
        // With hi 78, lo 61, rain 20 and label "Sunny", this reads "78° / 61°   20% rain   Sunny".
        var headline = summary.ValueKind == JsonValueKind.Object
            ? JsonFields.I(summary, "hi").ToString() + "° / " + JsonFields.I(summary, "lo").ToString() + "°   "
              + JsonFields.I(summary, "rain").ToString() + "% rain   " + JsonFields.S(summary, "label")
            : "";
        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(place);
        body.Children.Add(new TextBlock { Text = headline, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
        body.Children.Add(narrative);
        body.Children.Add(new TextBlock { Text = "HOUR BY HOUR", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") });
        // Vertical scrolling is off and the height is fixed at 86, leaving room under the 68-high
        // tiles for the horizontal scrollbar.
        body.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = hours,
            Height = 86,
            Margin = new Thickness(0, 2, 0, 0),
        });
        // The title is the weekday name when the date parsed, otherwise "Forecast"; the card is
        // 760 wide.
        ShowCard(day == default ? "Forecast" : day.ToString("dddd"), body, 760, false);
    }

    /// <summary>A month of daily forecasts as a calendar; a day opens its hourly card.</summary>
    private async Task ShowWeatherMonth(string ym)
    {
        var (title, body) = await WeatherMonth(ym);
        ShowCard(title, body, 720, false);
    }

    /// <summary>The month card's title and body (also shown in the weather strip's month overlay).</summary>
    private async Task<(string title, Control body)> WeatherMonth(string ym)
    {
        // ym is expected as year-month; appending "-01" makes it a parseable first-of-month. Input
        // that cannot be parsed falls back to the current month.
        if (!DateTime.TryParse(ym + "-01", out var month)) month = DateTime.Today;
        // Rewriting ym in "yyyy-MM" form means the server always receives the same shape, whatever
        // was passed in.
        ym = month.ToString("yyyy-MM");
        var result = await _api.Call("weather_month", new Dictionary<string, object> { ["ym"] = ym }, default);
        if (!JsonFields.B(result, "ok"))
        {
            throw new InvalidOperationException(JsonFields.S(result, "error_text").Length > 0 ? JsonFields.S(result, "error_text") : "Monthly forecast is unavailable.");
        }
        var days = new Dictionary<string, JsonElement>();
        // Entries are keyed by their "date" string; if two entries share a date, the later one
        // replaces the earlier.
        foreach (var entry in JsonFields.List(result, "days")) days[JsonFields.S(entry, "date")] = entry;
        // "Today" is taken in the zone returned by Zone(), not the machine's local time, and
        // formatted like the lookup keys so the comparison below is a plain string match.
        var today = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone()).ToString("yyyy-MM-dd");

        // Seven columns; the first seven children are the weekday headers, Sunday first.
        var grid = new UniformGrid { Columns = 7, Margin = new Thickness(0, 6, 0, 0) };
        foreach (var name in new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" })
        {
            grid.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#64748B"),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        var first = new DateTime(month.Year, month.Month, 1);
        // DayOfWeek counts Sunday as 0, so lead is the number of empty cells before day 1; a month
        // starting on Wednesday gets three.
        var lead = (int)first.DayOfWeek;
        for (var i = 0; i < lead; i++) grid.Children.Add(new Border { Height = 52, Margin = new Thickness(2) });

        var count = DateTime.DaysInMonth(month.Year, month.Month);
        for (var n = 1; n <= count; n++)
        {
            // snap uses the same "yyyy-MM-dd" format as the day keys and today, so both lookups
            // match exactly.
            var snap = new DateTime(month.Year, month.Month, n).ToString("yyyy-MM-dd");
            // A day missing from the reply leaves info as a default JsonElement, so known is false
            // and the cell shows "—" with no glyph or rain figure.
            days.TryGetValue(snap, out var info);
            var isToday = snap == today;
            var known = info.ValueKind == JsonValueKind.Object;
            var content = new StackPanel { Spacing = 0 };
            content.Children.Add(new TextBlock { Text = n.ToString(), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") });
            content.Children.Add(new WxGlyph { Kind = known ? SkyKind(info) : "", Width = 16, Height = 16, IsVisible = known });
            content.Children.Add(new TextBlock
            {
                Text = known ? JsonFields.I(info, "hi").ToString() + "°/" + JsonFields.I(info, "lo").ToString() + "°" : "—",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#1E293B"),
            });
            content.Children.Add(new TextBlock
            {
                Text = known ? JsonFields.I(info, "rain").ToString() + "%" : "",
                FontSize = 9,
                Foreground = BrushOf("#1D4ED8"),
            });
            var cell = new Border
            {
                Height = 58,
                Margin = new Thickness(2),
                Padding = new Thickness(3),
                Background = isToday ? BrushOf("#EDE9FE") : Brushes.White,
                BorderBrush = BrushOf(isToday ? "#7C3AED" : "#1E293B"),
                BorderThickness = new Thickness(isToday ? 2 : 1),
                CornerRadius = new CornerRadius(6),
                Child = content,
            };
            // A tooltip is added only for known days with a non-empty narrative.
            if (known && JsonFields.S(info, "narrative").Length > 0)
            {
                ToolTip.SetTip(cell, JsonFields.S(info, "narrative"));
            }
            // Only a left-button press opens the day. snap is declared inside the loop, so each
            // handler captures its own date.
            cell.PointerPressed += async (_, e) =>
            {
                if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
                await Guard(() => ShowWeatherDay(snap));
            };
            grid.Children.Add(cell);
        }

        // AddMonths rolls over year boundaries, so December's Next leads to January of the
        // following year.
        var prevYm = month.AddMonths(-1).ToString("yyyy-MM");
        var nextYm = month.AddMonths(1).ToString("yyyy-MM");
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var prev = new Button { Classes = { "solid", "dark" }, Content = "Previous", Padding = new Thickness(8, 3), FontSize = 11 };
        // Each button builds and shows a fresh month card through ShowWeatherMonth rather than
        // updating this body in place.
        prev.Click += async (_, _) => await Guard(() => ShowWeatherMonth(prevYm));
        var next = new Button { Classes = { "solid", "dark" }, Content = "Next", Padding = new Thickness(8, 3), FontSize = 11 };
        next.Click += async (_, _) => await Guard(() => ShowWeatherMonth(nextYm));
        bar.Children.Add(prev);
        bar.Children.Add(next);
        bar.Children.Add(new TextBlock
        {
            Text = JsonFields.S(result, "place"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = BrushOf("#64748B"),
            FontSize = 11,
        });
        // The note is fixed text and does not depend on which days the reply actually returned.
        var note = new TextBlock
        {
            Text = "Next two weeks are the live forecast. Further out is a typical climate, not a promise.",
            FontSize = 10,
            Foreground = BrushOf("#64748B"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var body = new StackPanel();
        body.Children.Add(bar);
        body.Children.Add(grid);
        body.Children.Add(note);
        // The title is the month's full name and year, taken from the normalized month rather than
        // the raw input.
        return (month.ToString("MMMM yyyy"), body);
    }
}
