using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;

namespace WelriNex;

public partial class MainWindow : Window
{
    static StackPanel SignCol()
    {
        var col = new StackPanel();
        col.Children.Add(new Border { Height = 1, Background = BrushOf("#0F172A"), Margin = new Thickness(12, 18, 0, 4) });
        col.Children.Add(new TextBlock { Text = "Date / time", FontSize = 11, Foreground = BrushOf("#475569") });
        Grid.SetColumn(col, 1);
        return col;
    }

    static StackPanel Labeled(string label, Control box)
    {
        var s = new StackPanel { Spacing = 2 };
        s.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#334155") });
        s.Children.Add(box);
        return s;
    }

    // The REST routes these panes were written against. Assigning a visit (appt_assign set), the books
    // year (books overview) and moving a bank line to an account (books_save categorize) go to the
    // desktop_api actions that do those jobs; the other routes stay as they are on the same host.
    async Task<JsonDocument> ApiJson(HttpMethod method, string path, RestArgs? args = null)
    {
        var keys = new Dictionary<string, object?>(args ?? new RestArgs());
        var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        JsonElement r;
        if (seg is ["api", "appointments", var appt, "send"]) { keys["op"] = "set"; keys["id"] = int.Parse(appt); r = await _api.Call("appt_assign", keys); }
        else if (seg is ["api", "banktxns", var txn, "category"]) { keys["op"] = "categorize"; keys["id"] = int.Parse(txn); r = await _api.Call("books_save", keys); }
        else if (path == "/api/books") { keys["op"] = "overview"; r = await _api.Call("books", keys); }
        else if (method == HttpMethod.Get) r = await _api.GetApp(path + (keys.Count == 0 ? "" : "?" + string.Join("&", keys.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString($"{kv.Value}")))));
        else r = await _api.PostApp(path, keys);
        return JsonDocument.Parse(r.GetRawText());
    }

    // A REST call's arguments: the keys of a body, or a query string ("year=2025") read as keys.
    sealed class RestArgs : Dictionary<string, object?>
    {
        public static implicit operator RestArgs(string query)
        {
            var keys = new RestArgs();
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                keys[Uri.UnescapeDataString(pair.Split('=')[0])] = Uri.UnescapeDataString(pair[(pair.IndexOf('=') + 1)..]);
            return keys;
        }
    }

    async Task OpenAssignStaffDialog(int apptId, string customer)
    {
        string staff = "";
        // The save action reads staff when it runs, so it sees the latest text typed into the box.
        // Leading and trailing spaces are trimmed before posting.
        await OpenCustomDialog(new[] { ("save", "Assign", new Func<Task>(async () => { await ApiJson(HttpMethod.Post, "/api/appointments/" + apptId + "/send", new() { ["staff"] = staff.Trim() }); Toast("Team member assigned"); await RenderWeek(); })) }, card =>
        {
            var sign = new TextBox { Text = staff, Watermark = "Who's on this job?", Margin = new Thickness(14, 10, 14, 10) };
            // A null Text is stored as "", so the Trim at save time never runs on null.
            sign.TextChanged += (_, _) => staff = sign.Text ?? "";
            var p = new StackPanel { Spacing = 10 };
            p.Children.Add(new TextBlock { Text = "Assign " + customer, FontWeight = FontWeight.SemiBold, FontSize = 16, Foreground = BrushOf("#0B0B0C") });
            p.Children.Add(new TextBlock { Text = "Who's covering the job? This also adds it to their Calendar on their login, and tells them by text if their phone is on file.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            p.Children.Add(Labeled("Team member", sign));
            card.Child = p;
        });
    }

    // A small dialog window: build fills the card; each button runs its action, then the window closes.
    async Task OpenCustomDialog((string id, string label, Func<Task> act)[] buttons, Action<Border> build)
    {
        var win = new Window { Width = 480, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false, Background = Brushes.White };
        var card = new Border();
        build(card);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(14, 0, 14, 14) };
        var cancel = new Button { Content = "Cancel", Classes = { "quiet" } };
        cancel.Click += (_, _) => win.Close();
        row.Children.Add(cancel);
        foreach (var (_, label, act) in buttons)
        {
            var b = new Button { Content = label, Classes = { "solid" } };
            b.Click += async (_, _) => { await Guard(act); win.Close(); };
            row.Children.Add(b);
        }
        win.Content = new StackPanel { Children = { card, row } };
        await PopDialog(win);
    }

    Control GlyphLabel(int icon, string text, string fg)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // An icon of 0 means text only. Any other value must be a valid Unicode code point, or
        // char.ConvertFromUtf32 throws.
        if (icon != 0) row.Children.Add(new TextBlock { Text = char.ConvertFromUtf32(icon), FontFamily = FaSolid, FontWeight = FontWeight.Black, FontSize = 15, Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, Foreground = BrushOf(fg), FontWeight = FontWeight.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    static TextBox BillBox(string text, string watermark) => new TextBox
    {
        Text = text, Watermark = watermark, MinHeight = 32, Background = Brushes.White, Foreground = BrushOf("#111827"),
        BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4)
    };

    static bool BooksPhone() => false;

    // Cold Call follows the same phone-layout switch as the books.
    static bool ColdPhone() => BooksPhone();

    // ===================== BOOKS =====================

    void PaintOverview(StackPanel page, JsonElement data, JsonElement sum)
    {
        double fees = JsonFields.D(sum, "stripe_fees");
        Border? feeBanner = null;
        // Any non-zero fee total shows the banner, including a negative one.
        if (fees != 0)
            feeBanner = new Border
            {
                Background = BrushOf("#FFFBEB"), CornerRadius = new CornerRadius(12), BorderBrush = BrushOf("#FDE68A"), BorderThickness = new Thickness(1), Padding = new Thickness(12, 10),
                Child = new TextBlock { Text = "Stripe fees booked: " + Money(fees) + ". Deposits hit the bank after Stripe took its cut. This records that cut under Bank and merchant fees and adds the same amount back to income, so the tax reports show the deduction.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#78350F"), FontSize = 13 }
            };
        var kbCard = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#E7E5E4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10),
            Child = new StackPanel
            {
                Spacing = 4,
                Children = {
                    new TextBlock { Text = "How this stays simple", FontWeight = FontWeight.Black, FontSize = 13, Foreground = BrushOf("#111827") },
                    new TextBlock { Text = "Connect the business bank once. WelriNex pulls new transactions overnight. Rules and Grok suggest a category. You fix anything that looks wrong. At tax time, email your accountant a PDF, a spreadsheet, and a QuickBooks file.", FontSize = 12, Foreground = BrushOf("#44403C"), TextWrapping = TextWrapping.Wrap },
                }
            }
        };
        if (BooksPhone())
        {
            page.Children.Add(ChartCard("Where the money went", DonutChart(JsonFields.List(data, "lines"))));
            page.Children.Add(ChartCard("Money in and out", MonthChart(JsonFields.List(data, "monthly"))));
            page.Children.Add(ChartCard("Expenses this year", YearGrid(JsonFields.List(data, "year_lines"))));
            page.Children.Add(kbCard);
            if (feeBanner != null) page.Children.Add(feeBanner);
            return;
        }
        // The fee banner goes above the charts here.
        if (feeBanner != null) page.Children.Add(feeBanner);

        // Month chart, donut and expense cards side by side.
        var hero = new Grid { ColumnDefinitions = new ColumnDefinitions("0.72*,*,*"), MinHeight = 250 };
        hero.Children.Add(ChartCard("Money in and out", MonthChart(JsonFields.List(data, "monthly"))));
        var dons = ChartCard("Where the money went", DonutChart(JsonFields.List(data, "lines")));
        Grid.SetColumn(dons, 1); dons.Margin = new Thickness(8, 0, 0, 0);
        hero.Children.Add(dons);
        // Spend cards, one per expense category.
        var cat = ChartCard("Expenses this year", YearGrid(JsonFields.List(data, "year_lines")));
        Grid.SetColumn(cat, 2); cat.Margin = new Thickness(8, 0, 0, 0);
        hero.Children.Add(cat);
        page.Children.Add(hero);

        page.Children.Add(kbCard);
    }

    static Border ChartCard(string title, Control body)
    {
        bool phone = BooksPhone();
        var inner = new StackPanel { Spacing = 6 };
        inner.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Black, FontSize = phone ? 16 : 13, Foreground = BrushOf("#111827") });
        inner.Children.Add(body);
        var border = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#E7E5E4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(phone ? 12 : 12, 12), ClipToBounds = true, Child = inner,
        };
        return border;
    }

    // Chart used in the Books hero: money in and out per month.
    Control MonthChart(List<JsonElement> rows)
    {
        var chart = new BooksMioChart { Height = BooksPhone() ? 196 : 188, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var r in rows)
            chart.Rows.Add((JsonFields.S(r, "ym"), JsonFields.D(r, "inn"), JsonFields.D(r, "outt")));

        var legendRow = new StackPanel { Orientation = Orientation.Horizontal };
        legendRow.HorizontalAlignment = HorizontalAlignment.Center;
        legendRow.Spacing = 16; legendRow.Margin = new Thickness(0, 4, 0, 0);
        legendRow.Children.Add(LegendDot("In", "#10B981")); legendRow.Children.Add(LegendDot("Out", "#E11D48"));
        var legend = legendRow;

        var stack = new StackPanel { Spacing = 0 };
        stack.Children.Add(chart);
        stack.Children.Add(legend);
        return stack;
    }

    static StackPanel LegendDot(string text, string color)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var swatch = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Background = BrushOf(color), VerticalAlignment = VerticalAlignment.Center };
        var label = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(swatch);
        item.Children.Add(label);
        return item;
    }

    // Ring chart of the largest expense categories; the rest are grouped into "Other".
    Control DonutChart(List<JsonElement> lines)
    {
        // Only expense rows with a positive amount are charted, largest first. Zero and negative
        // amounts are dropped.
        var cost = lines.Where(r => JsonFields.S(r, "type") == "expense" && JsonFields.D(r, "amt") > 0).OrderByDescending(r => JsonFields.D(r, "amt")).ToList();
        var chart = new BooksDonut { Height = BooksPhone() ? 220 : 220, ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        string[] colors = { "#6D28D9", "#0EA5E9", "#F59E0B", "#10B981", "#E11D48", "#6366F1", "#84CC16", "#F97316" };
        // Only the seven largest categories get their own slice, and everything after them is
        // summed into one "Other" slice. With eight colors, "Other" takes the eighth, so no two
        // slices share a color.
        var top = cost.Take(7).ToList();
        double other = cost.Skip(7).Sum(r => JsonFields.D(r, "amt"));
        Panel key = BooksPhone()
            ? (Panel)new StackPanel { Spacing = 6, Margin = new Thickness(0, 8, 0, 0) }
            : (Panel)new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // This check runs before any slice or key chip is added, so an empty year shows the hint
        // text instead of an empty ring.
        if (top.Count == 0 && other <= 0)
            return new TextBlock { Text = "Categorize expenses to see this chart.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap };

        // The slices, the key and a press on the 6900 slice are the chart's state (MainWindow.BooksRenderTabs.cs).
        var st = new DonutChartState { Owner = this, chart = chart, key = key };

        int i = 0;
        foreach (var r in top)
        {
            st.AddDonutSlice(JsonFields.S(r, "name"), JsonFields.S(r, "code"), JsonFields.D(r, "amt"), colors[i % colors.Length]);
            i++;
        }
        // Remainders under 0.004 get no "Other" slice, so a rounding leftover does not draw a
        // sliver.
        if (other > 0.004)
            st.AddDonutSlice("Other", "", other, colors[i % colors.Length]);
        chart.PointerPressed += st.OnLegendPressed;
        var donut = new StackPanel();
        donut.Children.Add(chart);
        donut.Children.Add(key);
        return donut;
    }

    Control KeyChip(string name, string code, string color)
    {
        var entry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        entry.Margin = new Thickness(0, 0, 8, 4);
        var swatch = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = BrushOf(color), VerticalAlignment = VerticalAlignment.Center };
        // Code "6900" gets a bold label and a refile hint to match the click behaviour added
        // below.
        var label = new TextBlock { Text = name + (code == "6900" ? " · click to refile" : ""), FontSize = 11, FontWeight = code == "6900" ? FontWeight.Black : FontWeight.Normal, Foreground = BrushOf("#1E293B") };
        entry.Children.Add(swatch);
        entry.Children.Add(label);
        var row = entry;
        // Only code "6900" becomes a clickable button. Every other key chip stays a plain row.
        if (code != "6900") return row;
        var clickable = new Button
        {
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Content = row, Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The Other expense lines open in the books refile editor (MainWindow.LeadRefileAlertMenu.cs), as the donut's legend
        // does (DonutChartState, MainWindow.BooksRenderTabs.cs).
        clickable.Click += async (_, _) => await Guard(OpenOtherRefile);
        return clickable;
    }

    Control YearGrid(List<JsonElement> lines)
    {
        var rows = lines.Where(r => JsonFields.S(r, "type") == "expense" && JsonFields.D(r, "amt") > 0)
            .OrderByDescending(r => JsonFields.D(r, "amt")).ToList();
        if (rows.Count == 0)
            return new TextBlock { Text = "No expenses this year yet", FontSize = 12, Foreground = BrushOf("#64748B") };
        // The rows list is non-empty here, and max is at least 1, so amt / max never divides by
        // zero.
        double max = Math.Max(1, rows.Max(r => JsonFields.D(r, "amt")));
        string[] colors = { "#6D28D9","#0EA5E9","#F59E0B","#10B981","#E11D48","#6366F1","#84CC16","#F97316",
            "#14B8A6","#A855F7","#EF4444","#22C55E","#EAB308","#64748B" };
        int cols = BooksPhone() ? 1 : 2;
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions = new ColumnDefinitions(cols == 1 ? "*" : "*,*");
        int col = 0, r2 = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            double amt = JsonFields.D(r, "amt");
            // A wide cell is anything over 42% of the largest amount, in two-column mode only. The
            // largest row always has a ratio of 1, so it is always wide.
            bool wide = cols == 2 && amt / max > 0.42;
            // A half-width cell is half the row, so its ratio is doubled to stay on the same scale
            // as wide bars. With max 1000, amount 300 gives 0.6 of a half column, which is 0.3 of
            // the full width. Amount 500 is wide and gives 0.5 of the full row.
            double barW = cols == 1 ? Math.Clamp(amt / max, 0.06, 1) : wide ? Math.Max(0.04, amt / max) : Math.Clamp(amt / max * 2, 0.04, 1);
            bool clickable = JsonFields.S(r, "code") == "6900";
            var chip = new StackPanel { Margin = new Thickness(0, 0, 8, 7) };
            var topRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var nameText = new TextBlock { Text = JsonFields.S(r, "name"), FontSize = BooksPhone() ? 13 : 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#1E293B"), TextWrapping = BooksPhone() ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
            var amountText = new TextBlock { Text = "$" + Math.Round(amt).ToString("N0"), FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#334155") };
            Grid.SetColumn(amountText, 1);
            topRow.Children.Add(nameText);
            topRow.Children.Add(amountText);
            chip.Children.Add(topRow);
            // proportional bar under the name, colored per category
            var barTrack = new Grid { ColumnDefinitions = new ColumnDefinitions(barW.ToString("0.###", CultureInfo.InvariantCulture) + "*," + Math.Max(0.01, 1 - barW).ToString("0.###", CultureInfo.InvariantCulture) + "*"), Height = 6, Margin = new Thickness(0, 3, 0, 0) };
            barTrack.Children.Add(new Border { Background = BrushOf(colors[i % colors.Length]), CornerRadius = new CornerRadius(99) });
            chip.Children.Add(barTrack);

            Control cell = chip;
            if (clickable)
            {
                var b = new Button
                {
                    Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Content = chip, Cursor = new Cursor(StandardCursorType.Hand),
                };
                ToolTip.SetTip(b, "Other expense. Click to refile.");
                // This mirrors the key-chip refile in KeyChip: the books refile editor (MainWindow.LeadRefileAlertMenu.cs).
                b.Click += async (_, _) => await Guard(OpenOtherRefile);
                cell = b;
            }

            // Rows arrive sorted largest first, so every wide cell comes before any half-width
            // cell. That means col is always 0 when a wide cell is placed, and it never lands on
            // top of a half-filled row.
            if (wide)
            {
                // wide categories take the whole row
                Grid.SetColumnSpan(cell, 2); Grid.SetRow(cell, r2);
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                grid.Children.Add(cell);
                r2++; col = 0;
            }
            else
            {
                // A row definition is added only when a new row starts, so a pair of half-width
                // cells shares one row.
                if (col == 0) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                Grid.SetColumn(cell, col); Grid.SetRow(cell, r2);
                grid.Children.Add(cell);
                col++;
                if (col == cols) { col = 0; r2++; }
            }
        }
        return grid;
    }
}
