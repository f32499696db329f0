using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // One paired row per month: money in, then money out.
        private Control MonthBars(List<JsonElement> rows)
        {
            if (rows.Count == 0) return new TextBlock
            {
                Text = "No posted money in this year yet.",
                Foreground = BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap,
            };
            // Starting at 1 rather than 0 keeps the bar widths from dividing by zero. A year of
            // all-zero months then draws minimum-size bars.
            double max = 1;
            foreach (var r in rows) { max = Math.Max(max, Math.Abs(JsonFields.D(r, "inn"))); max = Math.Max(max, Math.Abs(JsonFields.D(r, "outt"))); }

            var stack = new StackPanel { Spacing = 3 };
            foreach (var row in rows)
            {
                // Keys of seven or more characters show only the part after the fifth, so
                // "yyyy-MM" shows "MM". Shorter keys show in full.
                string ym = JsonFields.S(row, "ym"), mo = ym.Length >= 7 ? ym.Substring(5) : ym;
                stack.Children.Add(BarRow(mo, Math.Abs(JsonFields.D(row, "inn")), max, "#047857", Money(JsonFields.D(row, "inn"))));
                // The blank label sets the money-out bar directly under its month's money-in bar.
                stack.Children.Add(BarRow("", Math.Abs(JsonFields.D(row, "outt")), max, "#E11D48", Money(JsonFields.D(row, "outt"))));
            }
            stack.Children.Add(new TextBlock { Text = "Green is money in. Red is money out.", FontSize = 10, Foreground = BrushOf("#78716C"), Margin = new Thickness(0, 4, 0, 0) });
            return stack;
        }

        // Horizontal bars for income or expense lines. Labels stay readable and each bar is proportional.
        private Control CategoryBars(List<JsonElement> lines, string type)
        {
            // Lines are ranked by absolute amount, so a large negative line can take one of the
            // eight places.
            var top = lines.Where(r => JsonFields.S(r, "type") == type).OrderByDescending(r => Math.Abs(JsonFields.D(r, "amt"))).Take(8).ToList();
            if (top.Count == 0) return new TextBlock { Text = "Nothing posted in this period.", Foreground = BrushOf("#64748B") };
            double max = Math.Max(1, top.Max(r => Math.Abs(JsonFields.D(r, "amt"))));
            var stack = new StackPanel { Spacing = 4 };
            foreach (var row in top)
            {
                string label = (JsonFields.S(row, "code") + " " + JsonFields.S(row, "name")).Trim();
                stack.Children.Add(BarRow(label, Math.Abs(JsonFields.D(row, "amt")), max, type == "income" ? "#047857" : "#7C3AED", Money(JsonFields.D(row, "amt"))));
            }
            return stack;
        }

        private static Grid BarRow(string label, double value, double max, string color, string caption)
        {
            // On a phone the bars would be too narrow to fill in a three column grid.
            // Use a proportional pair of columns there. Desktop keeps a fixed-width bar.
            bool compact = BooksPhone();
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(compact ? "92,*,76" : "72,*,64"), MinHeight = compact ? 22 : 16 };
            grid.Children.Add(new TextBlock { Text = label, FontSize = compact ? 12 : 10, Foreground = BrushOf("#44403C"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis });

            Border track;
            if (compact)
            {
                // Tiny amounts are raised to 4% so they still show a sliver. For example, 30
                // against a max of 1200 gives 0.025, which becomes 0.04.
                double share = max <= 0 ? 0.04 : Math.Clamp(value / max, 0.04, 1);
                // The star weights are written with the invariant culture so a comma-decimal
                // locale cannot break the comma-separated column list. For example, 0.25 gives
                // "0.25*,0.75*". The remainder never drops below 0.01.
                var bar = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions(share.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*," + Math.Max(0.01, 1 - share).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "*"),
                    Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0),
                };
                bar.Children.Add(new Border { Background = BrushOf(color), CornerRadius = new CornerRadius(99) });
                track = new Border { Child = bar, Background = BrushOf("#F5F5F4"), CornerRadius = new CornerRadius(4) };
            }
            else
            {
                track = new Border { Background = BrushOf("#F5F5F4"), CornerRadius = new CornerRadius(4), Height = 8, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
                // The fixed bar is up to 120 wide with a floor of 2. For example, 300 against a
                // max of 1200 gives a width of 30.
                track.Child = new Border { Background = BrushOf(color), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(2, 120 * value / max) };
            }
            Grid.SetColumn(track, 1);
            grid.Children.Add(track);

            var amt = new TextBlock { Text = caption, FontSize = compact ? 12 : 10, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(amt, 2); grid.Children.Add(amt);
            return grid;
        }

        // Where the year went, broken into the real expense lines.
        //
        // Miscellaneous (6900) is a catch-all, so that line gets a muted
        // colour and a tooltip, and clicking it opens its entries so each
        // one can be refiled.
        private Control YearBars(List<JsonElement> lines)
        {
            // Only positive expense lines are kept, ordered by their signed amount.
            var top = lines.Where(r => JsonFields.S(r, "type") == "expense" && JsonFields.D(r, "amt") > 0)
                           .OrderByDescending(r => JsonFields.D(r, "amt")).ToList();
            if (top.Count == 0) return new TextBlock { Text = "No expenses this year yet", Foreground = BrushOf("#64748B") };
            double max = Math.Max(1, top.Max(r => Math.Abs(JsonFields.D(r, "amt"))));
            var stack = new StackPanel { Spacing = 4 };
            foreach (var r in top)
            {
                // The code must equal "6900" exactly for the row to become clickable.
                bool other = JsonFields.S(r, "code") == "6900";
                var row = BarRow(JsonFields.S(r, "name"), Math.Abs(JsonFields.D(r, "amt")), max,
                    other ? "#64748B" : "#7C3AED", "$" + Math.Round(JsonFields.D(r, "amt")).ToString("N0"));
                // Ordinary expense lines are added as plain rows with no click handler.
                if (!other) { stack.Children.Add(row); continue; }

                var hit = new Button
                {
                    Background = Brushes.Transparent, Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = row, Cursor = new Cursor(StandardCursorType.Hand),
                };
                ToolTip.SetTip(hit, "Other expense. Click to refile.");
                // The Miscellaneous lines open in the books refile editor (MainWindow.LeadRefileAlertMenu.cs OpenOtherRefile:
                // books op=other, a category picker per line, saved as books_save categorize).
                hit.Click += async (_, _) => await Guard(OpenOtherRefile);
                stack.Children.Add(hit);
            }
            return stack;
        }
    }
}
