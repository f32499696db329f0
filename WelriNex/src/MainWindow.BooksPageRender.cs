/*
 * Builds the Books accounting page from a JSON payload and swaps it into `_host`.
 * `RenderBooksPage` reads the summary, accounts, classes, bank details and a date range, and
 * records that range in `_booksShownFrom`/`_booksShownTo`. It then assembles a title card, a
 * four-card KPI strip, a row of tab buttons and the panel for the current `_booksTab`, with KPI
 * cards, tab buttons and category pickers coming from a `BooksRenderContext`. The same pieces are
 * stacked one way on a phone and framed another way on a wider screen. Static helpers below build
 * combo boxes, a time-selector row, clock text, labels, contact cards and KPI cards for other
 * Books screens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------------------- BOOKS --------------------------
    private void RenderBooksPage(JsonElement data)
    {
        // Without a host nothing is built, and the shown date range fields keep their previous
        // values.
        if (_host == null) return;
        // A missing or non-object "summary" leaves `summary` as a default `JsonElement`, which is
        // still passed to the field readers and to the overview painter.
        var summary = data.TryGetProperty("summary", out var sum) && sum.ValueKind == JsonValueKind.Object ? sum : default;
        var accounts = JsonFields.List(data, "accounts");
        var classes = JsonFields.List(data, "classes");
        var bank = JsonFields.S(data, "bank"); var last4 = JsonFields.S(data, "last4");

        // Top-level "from"/"to" win; the "window" object only fills whichever of the two is still
        // empty, so a set top-level "to" is kept even when "window" has its own.
        string from = JsonFields.S(data, "from"), to = JsonFields.S(data, "to");
        if (data.TryGetProperty("window", out var win) && win.ValueKind == JsonValueKind.Object)
        {
            if (from.Length == 0) from = JsonFields.S(win, "from");
            if (to.Length == 0) to = JsonFields.S(win, "to");
        }
        // The shown range is stored before any layout work, so it matches this payload whichever
        // tab or layout follows.
        _booksShownFrom = from; _booksShownTo = to;
        string dates = from + "  –  " + to;
        // A bank name "X" with last4 "1234" gives "X   ···· 1234"; with no bank the placeholder
        // text is shown, followed by the masked digits only if last4 is present.
        string note = (bank.Length > 0 ? bank : "No bank connected yet")
                      + (last4.Length > 0 ? "   ···· " + last4 : "");

        // Title card.
        var title = new Border
        {
            Background = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse("#2E1064"), 0.0), new GradientStop(Color.Parse("#4C1D95"), 0.6), new GradientStop(Color.Parse("#5B21B6"), 1.0) } },
            CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 14), MinHeight = 108
        };
        title.Child = new StackPanel { Spacing = 2, Children =
        {
            new TextBlock { Text = "BOOKS", FontSize = 11, FontWeight = FontWeight.Black, Foreground = Brushes.White },
            new TextBlock { Text = "Accounting", FontSize = 22, FontWeight = FontWeight.Black, Foreground = Brushes.White },
            new TextBlock { Text = note, FontSize = 13, Foreground = Brushes.White, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        } };
        var titleCard = title;
        // Only the phone layout adds the date line to the title card; the wide layout shows no
        // dates on the page itself.
        if (BooksPhone())
        {
            // On a phone the title shrinks to a band and the dates get
            // their own quiet line.
            if (title.Child is StackPanel hp)
            {
                title.MinHeight = 0; title.Padding = new Thickness(16, 14);
                hp.Children.Add(new TextBlock { Text = dates, FontSize = 12,
                    Foreground = BrushOf("#DDD6FE"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 6, 0, 0) });
            }
        }

        // KPI strip — the at-a-glance four.
        bool phone = BooksPhone();   // Books looks different on a phone
        // The 8-unit left margin on a wide screen separates the KPI strip from the title card in
        // the column to its left.
        var kpis = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), Margin = new Avalonia.Thickness(phone ? 0 : 8, 0, 0, 0) };
        // The KPI cards, tab buttons and category pickers are built by the BooksRenderContext closure.
        var books = new BooksRenderContext { phone = phone, kpis = kpis, accounts = accounts, Window = this };
        // The four amounts read from the summary, later formatted by `Money` for the cards.
        double draw = JsonFields.D(summary, "owner_draw");
        double cash = JsonFields.D(summary, "cash");
        double income = JsonFields.D(summary, "money_in");
        double spend = JsonFields.D(summary, "money_out");

        books.AddKpiCard("Cash posted", Money(cash), "#0F172A", "", 0);
        // The owner's draw is carried on the "Money in" card.
        books.AddKpiCard("Money in", Money(income), "#047857", Money(draw), 1);
        books.AddKpiCard("Money out", Money(spend), "#9F1239", "", 2);
        int un = JsonFields.I(summary, "uncategorized");
        books.AddKpiCard("Needs a category", un.ToString(),
               "#B45309",
               "", 3);

        // Tabs.
        Panel tabs = phone
            ? new WrapPanel { Orientation = Orientation.Horizontal }
            : new StackPanel { Orientation = Orientation.Horizontal };
        (string key, string label)[] tabList =
        {
            ("overview", "Overview"), ("bank", "Bank"),
            ("ledger", phone ? "Ledger" : "General ledger"),
            ("bills", "Bills"), ("payroll", "Payroll"),
            ("reports", "Reports"), ("budget", phone ? "Budget" : "Weekly Budget"),
            ("setup", phone ? "Setup" : "Bank setup"),
        };
        // Each button gets its key, which is what `_booksTab` is compared with when choosing the
        // panel below.
        foreach (var t in tabList) tabs.Children.Add(books.MakeTabButton(t.key, t.label));

        // On a wider screen the tabs sit in their own tray above the active page.
        Border? tabBar = null;
        // The tray has no bottom border and the panel card below has no top border, so together
        // they draw one purple frame around tabs and page.
        if (!phone)
        {
            tabBar = new Border
            {
                Background = BrushOf("#EDE9FE"), BorderBrush = BrushOf("#5B21B6"),
                BorderThickness = new Thickness(2, 2, 2, 0), CornerRadius = new CornerRadius(14, 14, 0, 0),
                Padding = new Thickness(8, 8, 8, 0),
                Margin = new Avalonia.Thickness(0, 8, 0, 0),
                Child = tabs
            };
        }

        // The active panel.
        var panel = new StackPanel { Spacing = phone ? 10 : 8 };
        // Any tab value not listed here, including an empty string or "overview", paints the
        // overview. Bills also receives the context's category-picker factory.
        if (_booksTab == "bank") PaintBank(panel, data, accounts, classes);
        else if (_booksTab == "ledger") PaintLedger(panel, data, accounts);
        else if (_booksTab == "bills") PaintBills(panel, data, accounts, books.MakeCategoryPicker);
        else if (_booksTab == "payroll") PaintPay(panel, data);
        else if (_booksTab == "reports") PaintReports(panel, data);
        else if (_booksTab == "setup") PaintSetup(panel, data);
        else PaintOverview(panel, data, summary);

        // Like `tabBar`, this stays null on a phone, where the bare panel is added instead.
        Border? panelCard = null;
        if (!phone)
        {
            panelCard = new Border
            {
                Background = Brushes.White, BorderBrush = BrushOf("#5B21B6"),
                BorderThickness = new Thickness(2, 0, 2, 2), CornerRadius = new CornerRadius(0, 0, 14, 14),
                Padding = new Thickness(12),
                Child = panel
            };
        }

        var body = new StackPanel { Spacing = phone ? 10 : 0, Margin = new Avalonia.Thickness(phone ? 10 : 12, 8, phone ? 10 : 12, 24) };
        // The KPI cards are copied out before clearing so they can be re-added into a 2×2 grid.
        // For i = 0 to 3: column i%2 and row i/2, with a left margin of 8 on the right column and
        // a top margin of 8 on the second row. For example, i=3 lands at column 1, row 1 with
        // margins (8, 8).
        if (phone)
        {
            // Two columns on a phone.
            var pkpis = new List<Control>();
            foreach (Control c in kpis.Children) pkpis.Add(c);
            kpis.Children.Clear();
            kpis.ColumnDefinitions = new ColumnDefinitions("*,*");
            kpis.RowDefinitions = new RowDefinitions("Auto,Auto");
            kpis.Margin = new Avalonia.Thickness(0);
            for (int i = 0; i < pkpis.Count; i++)
            {
                if (pkpis[i] is Border pk)
                { pk.Margin = new Avalonia.Thickness(i % 2 == 0 ? 0 : 8, i >= 2 ? 8 : 0, 0, 0); pk.BorderThickness = new Thickness(1); }
                Grid.SetColumn(pkpis[i], i % 2); Grid.SetRow(pkpis[i], i / 2);
                kpis.Children.Add(pkpis[i]);
            }
            // The phone body stacks title, KPIs, the tab `WrapPanel` and the panel directly,
            // without the tray and card borders.
            body.Children.Add(titleCard);
            body.Children.Add(kpis);
            body.Children.Add(tabs);
            body.Children.Add(panel);
        }
        else
        {
            // Wide layout: the title card keeps the default column 0 at a fixed 280 width, and the
            // KPI strip fills the rest.
            var top = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*") };
            top.Children.Add(titleCard);
            Grid.SetColumn(kpis, 1); top.Children.Add(kpis);
            body.Children.Add(top);
            body.Children.Add(tabBar);
            body.Children.Add(panelCard);
        }
        // The whole previous page is dropped; the new body sits in a vertical-only `ScrollViewer`,
        // since its horizontal bar is disabled.
        _host.Children.Clear();
        // Clip to the viewport so nothing spills past the window edge.
        _host.Children.Add(new Border
        {
            Background = BrushOf("#F0ECF9"), ClipToBounds = true,
            Child = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled },
        });
        // The status line is updated only when a status control exists.
        if (_status != null) _status.Text = SignedLine() + "   ·   Accounting";

        // First run: show the setup note on the overview.
        if (JsonFields.B(data, "needs_wizard") && !_booksWizardOff
            && (_booksTab is "" or "overview"))
            ShowBooksWizard(JsonFields.S(data, "setup_url"));
    }

    private void ImportChosenLedger(string ledger)
    {
        // The popup is closed first, then the import runs through `Guard`.
        ClosePop();
        Guard(() => Book_Import(ledger));
    }

    internal static ComboBox CreateBookComboBox(IEnumerable<string> items, string selected)
    {
        // Items are copied into a list before use as the source; the selected value is set as
        // given.
        return new ComboBox
        {
            ItemsSource = items.ToList(), SelectedItem = selected,
            Height = 48, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center, Background = Brushes.White, Foreground = BrushOf("#0F172A"),
            BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(6, 4)
        };
    }

    internal static Grid CreateTimeSelectorRow(ComboBox h, ComboBox m, ComboBox ap)
    {
        // The hour, minute and AM/PM boxes occupy columns 0, 2 and 4, with 6-unit gap columns
        // between them; `h` stays in column 0 by default.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*") };
        row.Children.Add(h);
        Grid.SetColumn(m, 2); row.Children.Add(m);
        Grid.SetColumn(ap, 4); row.Children.Add(ap);
        return row;
    }

    /// <summary>
    /// Returns the fallback only when nothing is selected.
    /// </summary>
    internal static string SelectedTextOrDefault(ComboBox box, string fallback) => box.SelectedItem?.ToString() ?? fallback;

    // "9:05 AM" plus the same time in minutes since midnight.
    internal static (string text, int minutes) BuildClockTime(ComboBox h, ComboBox m, ComboBox ap)
    {
        string hourText = SelectedTextOrDefault(h, "9");
        string minuteText = SelectedTextOrDefault(m, "00");
        string half = SelectedTextOrDefault(ap, "AM");
        // A failed parse leaves the value at 0. An hour of "9" and a minute of "5" give the text
        // "9:05 AM", because minutes are always padded to two digits. The minute count comes from
        // `ClockMinutes` using the same parsed values.
        int.TryParse(hourText, out int hour);
        int.TryParse(minuteText, out int minute);
        return (hour + ":" + minute.ToString("00", CultureInfo.InvariantCulture) + " " + half, ClockMinutes(hour, minute, half));
    }

    internal static TextBlock CreateMutedLabel(string text) =>
        new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Avalonia.Thickness(2, 2, 0, 0) };

    internal static Border CreateContactCard(string role, string who, CheckBox email, TextBlock emailWhy, CheckBox sms, TextBlock smsWhy)
    {
        // Only the "Customer" role gets the tinted background; every other role is white.
        var card = new Border
        {
            Background = role == "Customer" ? BrushOf("#FAF5FF") : Brushes.White,
            BorderBrush = BrushOf("#E9D5FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 8)
        };
        // Column 0 holds the upper-cased role above the name; the email pair and the SMS pair are
        // passed to column indices 1 and 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        grid.Children.Add(new StackPanel { Children =
        {
            new TextBlock { Text = role.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") },
            new TextBlock { Text = who, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
        } });
        grid.Children.Add(PlaceInColumn(1, new StackPanel { Children = { email, emailWhy } }));
        grid.Children.Add(PlaceInColumn(2, new StackPanel { Margin = new Avalonia.Thickness(12, 0, 0, 0), Children = { sms, smsWhy } }));
        card.Child = grid;
        return card;
    }

    private void OnOpenBlankClientClicked(object? s, RoutedEventArgs e) => OpenBlankClient();

    /// <summary>
    /// The number starts as a dash and the subline as empty, and both are handed back through `out`
    /// so the caller can fill them in later.
    /// </summary>
    internal static Control CreateKpiCard(string label, string valueColor, string bg, out TextBlock num, out TextBlock sub)
    {
        num = new TextBlock { Text = "—", FontSize = 25, FontWeight = FontWeight.Black, Foreground = BrushOf(valueColor) };
        sub = new TextBlock { Text = "", FontSize = 11, Foreground = BrushOf(valueColor) };
        var card = new Border
        {
            Background = BrushOf(bg), BorderBrush = BrushOf(valueColor), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6), Margin = new Avalonia.Thickness(0, 0, 4, 0)
        };
        card.Child = new StackPanel { Children =
        {
            new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf(valueColor) },
            num,
            sub,
        } };
        return card;
    }
}
