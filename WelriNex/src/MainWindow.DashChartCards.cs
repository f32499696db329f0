using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow : Window
{
    Control ChartCard(JsonElement data)
    {
        // Monthly series for the revenue and jobs cards.
        JsonElement ch = data.TryGetProperty("charts", out var c) ? c : default;
        var labels = JsonFields.Strings(ch, "labels").ToArray();
        var rev = JsonFields.Doubles(ch, "revenue").ToArray();
        var prior = JsonFields.Doubles(ch, "prior").ToArray();
        var jcomp = JsonFields.Doubles(ch, "jobs_completed").ToArray();
        var jboo  = JsonFields.Doubles(ch, "jobs_booked").ToArray();
        // n is clamped to 1..labels.Length, so the header can show fewer months than _revMonths
        // asks for. For example, a request for 24 months with 12 labels gives n = 12. With no
        // labels, n is 1.
        int n = Math.Clamp(_revMonths, 1, Math.Max(1, labels.Length));
        // Each series is trimmed on its own to its last n points, so series of different lengths
        // line up at the newest month. When a series is shorter than n, the negative skip count
        // keeps all of it.
        var rl = labels.Skip(labels.Length - n).ToArray();
        var ra = rev.Skip(rev.Length - n).ToArray();
        var rp = prior.Skip(prior.Length - n).ToArray();
        var rj = JsonFields.Doubles(ch, "projected").Skip(JsonFields.Doubles(ch, "projected").Count - n).ToArray();
        // Series names come from the local clock, with the actual series as this year and the
        // prior series as last year.
        int yNow = DateTime.Now.Year;
        var line = new LineChart { Labels = rl, Actual = ra, Prior = rp, Projected = rj,
            ActualName = yNow.ToString(), PriorName = (yNow - 1).ToString(),
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, MinHeight = 150 };
        // Unlike the revenue line, this chart takes the full label and job series, untrimmed by n.
        var bar = new BarChart { Labels = labels, A = jcomp, B = jboo, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, MinHeight = 150 };
        // Status doughnut — this month, ordered by count, then by the legacy status order.
        var rank = new[] { "Active", "Completed", "Hold", "Cancelled" };
        // Zip stops at the shorter of labels and counts. IndexOf returns -1 for a status outside
        // rank, so on equal counts an unknown status sorts before Active.
        var sp = JsonFields.Strings(ch, "status_labels").Zip(JsonFields.Doubles(ch, "status_counts"))
            .OrderByDescending(p => p.Item2).ThenBy(p => Array.IndexOf(rank, p.Item1)).ToArray();
        // Rank i takes amber[i], and the sixth cleaner and every one after reuse the last entry.
        var amber = new[] { Color.Parse("#F59E0B"), Color.Parse("#FBBF24"), Color.Parse("#FCD34D"), Color.Parse("#FDE68A"), Color.Parse("#F59E0B") };
        var nowMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // _cleanShift counts months from the current month. Negative values look back, and
        // positive values look ahead.
        var shownMonth = nowMonth.AddMonths(_cleanShift);   // sliding cursor for the window…
        // Past months are counted as completed jobs, and the current or later months as booked
        // ones.
        string stat = _cleanShift < 0 ? "completed" : "booked";
        // Top cleaners: this month comes from the server's counts, shifted months from the local cache.
        var cp = (_cleanShift == 0
                ? JsonFields.Strings(ch, "cleaner_labels").Zip(JsonFields.Doubles(ch, "cleaner_counts"))
                : (_cleanLabels ?? Array.Empty<string>()).Zip(_cleanValues ?? Array.Empty<double>()))
            .Where(p => p.Item1.Length > 0 && p.Item2 > 0 && !p.Item1.Equals("No data", StringComparison.OrdinalIgnoreCase) && !p.Item1.Equals("Unassigned", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => p.Item2).ThenBy(p => p.Item1, StringComparer.OrdinalIgnoreCase).ToArray();
        Button MiniChev(bool right) {   // compact chevron chips so 3+ clickable controls fit in one row
            var b = new Button { Width = 22, Height = 20, Padding = new Thickness(0), Background = BrushOf("#B45309"),
                BorderBrush = BrushOf("#7C2D12"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = right ? "›" : "‹", FontSize = 16, FontWeight = FontWeight.Black, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            return b;
        }
        Control Plain(string title, string color) => new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf(color), Margin = new Thickness(0, 0, 0, 4) };
        // The card's chart opens its report (slug, range) on a click (ChartCardState, MainWindow.DashCardHandlers.cs).
        Control BuildChartCard(Control header, Control chart, string slug, string range) =>
            new ChartCardState { Window = this, rank = rank, amber = amber, labels = labels }.BuildChartCard(header, chart, slug, range);
        var donut = new DoughnutChart { Labels = sp.Select(p => p.Item1).ToArray(), Values = sp.Select(p => p.Item2).ToArray(), Colors = sp.Select(p => StatusColor(p.Item1)).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, MinHeight = 130 };
        // Rows were already filtered to drop blank names, counts of zero or less, and the "No
        // data" and "Unassigned" placeholders. Height grows 28 per cleaner above a floor of 120,
        // so 6 cleaners need 168.
        var hbar = new HBarChart { Labels = cp.Select(p => p.Item1).ToArray(), Values = cp.Select(p => p.Item2).ToArray(), Colors = cp.Select((p, i) => amber[Math.Min(i, amber.Length - 1)]).ToArray(), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, MinHeight = Math.Max(120, cp.Length * 28), CountLabel = stat == "completed" ? "completed" : "booked" };
        // Revenue header: − / + step the month window through 6 / 12 / 13 (YTD) / 24 / 36 / 60 months.
        string revTitle = $"REVENUE — {n} MO";
        var revHdrL = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var revHdrC = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var revPlus = new Button { Background = BrushOf("#EDE9FE"), Width = 18, Height = 16, Padding = new Thickness(0),
            Content = new TextBlock { Text = "+", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = BrushOf("#5B21B6") } };
        revPlus.Classes.Add("flat");
        var revMinus = new Button { Background = BrushOf("#EDE9FE"), Width = 18, Height = 16, Padding = new Thickness(0),
            Content = new TextBlock { Text = "−", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = BrushOf("#5B21B6") } };
        revMinus.Classes.Add("flat");
        // The presets must stay ascending, because the + and − handlers pick neighbours by
        // position.
        int[] revSteps = { 6, 12, 13, 24, 36, 60 };
        // This moves up to the first preset above the current value, or stays at 60. So 13 becomes
        // 24, and an off-preset 10 becomes 12. The reload task is discarded, not awaited.
        revPlus.Click += (_, _) => { _revMonths = revSteps.FirstOrDefault(s => s > _revMonths, revSteps[^1]); _ = ShowDashboard(_dashDate); };
        // This moves down to the last preset below the current value, with a floor of 6. So 13
        // becomes 12, and 6 stays 6.
        revMinus.Click += (_, _) => { _revMonths = revSteps.LastOrDefault(s => s < _revMonths, revSteps[0]); _ = ShowDashboard(_dashDate); };
        revHdrC.Children.Add(revMinus);
        revHdrC.Children.Add(revPlus);
        var revSub = new TextBlock { Text = $"{yNow - 1} vs {yNow}", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#8B5CF6"), VerticalAlignment = VerticalAlignment.Center };
        revHdrL.Children.Add(new TextBlock { Text = revTitle, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#5B21B6"), VerticalAlignment = VerticalAlignment.Center });
        revHdrL.Children.Add(revSub);
        // This shows the clamped n, not _revMonths.
        revHdrC.Children.Add(new TextBlock { Text = $"{n} mo", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#6D28D9"), VerticalAlignment = VerticalAlignment.Center });
        revHdrL.Children.Add(revHdrC);
        var revReport = new TextBlock { Text = "Report →", FontSize = 9, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#8B5CF6"), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(revReport, 1);
        var revHdr = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 4) };
        revHdr.Children.Add(revHdrL);
        revHdr.Children.Add(revReport);
        var cleanBtnL = MiniChev(false);
        var cleanBtnR = MiniChev(true);
        // The chevrons step through ChartCardState (MainWindow.DashCardHandlers.cs), which loads the shown month's
        // counts (cleaners); a bare repaint has none for any month but this one.
        var cleanState = new ChartCardState { Window = this, rank = rank, amber = amber, labels = labels };
        cleanBtnL.Click += cleanState.OnCleanersBackClick;
        cleanBtnR.Click += cleanState.OnCleanersForwardClick;
        var cleanHdr = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 4) };
        cleanHdr.Children.Add(new TextBlock { Text = "TOP CLEANERS", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#B45309"), VerticalAlignment = VerticalAlignment.Center });
        cleanHdr.Children.Add(cleanBtnL);
        cleanHdr.Children.Add(new TextBlock { Text = shownMonth.ToString("MMM yyyy"), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#9A3412"), VerticalAlignment = VerticalAlignment.Center, MinWidth = 64, TextAlignment = TextAlignment.Center });
        cleanHdr.Children.Add(cleanBtnR);
        cleanHdr.Children.Add(new TextBlock { Text = stat == "completed" ? "completed" : "booked", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#C2410C"), VerticalAlignment = VerticalAlignment.Center });

        var tiles = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), RowDefinitions = new RowDefinitions("*,*"), Margin = new Thickness(0, 6, 0, 0), MinHeight = 440, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        // 2×2 tile grid; the revenue tile keeps its month window when it is one of the presets.
        string revRange = _revMonths is 6 or 12 or 13 or 24 or 36 or 60 ? _revMonths.ToString() : "6";
        // A month count outside the presets is passed on as "6".
        var tiltch  = BuildChartCard(revHdr, line, "revenue-trend", revRange);
        var titbar  = BuildChartCard(Plain("JOBS VOLUME — 6 MO", "#075985"), bar, "jobs-completed", "6");
        var tistat  = BuildChartCard(Plain("STATUS MIX — THIS MONTH", "#047857"), donut, "completion-rate", "6");
        var tiwork  = BuildChartCard(cleanHdr, hbar, "staff-workload", "6");
        // Margins go only on inner edges, which leaves a 6-unit gutter between the tiles and none
        // at the outside.
        titbar.Margin = new Thickness(6, 0, 0, 0);
        tistat.Margin = new Thickness(0, 6, 0, 0);
        tiwork.Margin = new Thickness(6, 6, 0, 0);
        Grid.SetColumn(tiltch, 0); Grid.SetRow(tiltch, 0);
        Grid.SetColumn(titbar,  1); Grid.SetRow(titbar,  0);
        Grid.SetColumn(tistat,  0); Grid.SetRow(tistat,  1);
        Grid.SetColumn(tiwork,  1); Grid.SetRow(tiwork,  1);
        tiles.Children.Add(tiltch);
        tiles.Children.Add(titbar);
        tiles.Children.Add(tistat);
        tiles.Children.Add(tiwork);

        // Charts panel matches the Invoices / Agreements header (accent icon + title + blurb).
        var sectioned = new StackPanel { Spacing = 1, Children = {
            Section(0xE9D2, "#2563EB", "Performance charts"),
            new TextBlock { Text = "Revenue, volume, status & team — this month / last 6 months", FontSize = 10, Foreground = BrushOf("#1E40AF") }
        } };
        // Header docked at the top; the tile grid fills the rest.
        var panel = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Stretch };
        // The header must be docked and added before the tiles so the tile grid, as last child,
        // fills the rest.
        DockPanel.SetDock(sectioned, Dock.Top);
        panel.Children.Add(sectioned);
        panel.Children.Add(tiles);
        var card = Card(panel, "#FFFFFF");
        card.VerticalAlignment = VerticalAlignment.Stretch;
        card.HorizontalAlignment = HorizontalAlignment.Stretch;
        return card;
    }
    Control ListCard(string title, string pill, int icon, string color, List<JsonElement> rows, bool unpaid, string screen)
    {
        var header = HeaderButton(title, pill, icon, color, screen);
        var list = new StackPanel { Spacing = 2, Margin = new Thickness(0, 6, 0, 0) };
        if (rows.Count == 0) list.Children.Add(Empty(unpaid ? "No unpaid invoices" : "No invoices yet"));
        foreach (var rr in rows)
        {
            // The clone stays usable after its source JsonDocument is disposed, and the click
            // handlers below read it later.
            var r = rr.Clone();                               // capture per-iteration (each row needs own id/email)
            string name = JsonFields.S(r,"name"), number = JsonFields.S(r,"number"), meta = number + "  ·  " + Pretty(JsonFields.S(r,"date"));
            double total = JsonFields.D(r,"total"), due = JsonFields.D(r,"due");
            // Unpaid cards show the total when it is positive, and otherwise the amount due.
            string amt = unpaid ? Money(total > 0 ? total : due) : Money(total);
            string status = JsonFields.S(r,"status");
            long invId = JsonFields.I(r,"id"); string invEmail = JsonFields.S(r,"email");
            // Per-row action buttons (Open / Pay / Email / Print / Void) — Pay and Void are hidden once the
            // invoice is void or archived.
            bool isVoid = status.Equals("void", StringComparison.OrdinalIgnoreCase) || status.Equals("voided", StringComparison.OrdinalIgnoreCase) || status.Equals("archived", StringComparison.OrdinalIgnoreCase);
            var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // Pay and Void run through the row's closure (MvApi billing / invoice_void).
            var rc = new InvoiceRowContext { bar = bar, id = (int)invId, email = invEmail, number = number, name = name, total = total, Window = this };
            void AddDashLink(string text, Func<Task> go)
            {
                var b = new Button { Content = text };
                b.Click += async (_, _) => await go();
                bar.Children.Add(b);
            }
            // A failure to launch the browser is swallowed, so the click does nothing.
            AddDashLink("Open", async () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{ FileName = $"{Api.BaseUrl}/wp-admin/admin.php?page=quotes-invoices&invoice_id={invId}", UseShellExecute = true }); } catch {} });
            // A balance at or under 0.009 counts as settled, so 0.004 due shows no Pay button.
            if (due > 0.009 && !isVoid) AddDashLink("Pay", async () => await rc.PayInvoiceAsync());
            // Email opens the compose card for the row's address; Print fetches the invoice PDF by id.
            AddDashLink("Email", rc.EmailInvoice);
            AddDashLink("Print", rc.PrintInvoice);
            if (!isVoid) AddDashLink("Void", async () => await rc.VoidInvoice());
            // Unpaid rows drop the status pill and use the amber accent.
            var row = InvoiceRow(name, meta, amt, unpaid ? "" : status, unpaid ? "#B45309" : "#047857", bar);
            list.Children.Add(row);
        }
        var doc = new StackPanel(); doc.Children.Add(header); doc.Children.Add(list);
        return Card(doc, unpaid ? "#FFFBEB" : "#FFFFFF");
    }
}
