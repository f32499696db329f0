/*
 * Builds the bulk-edit sheet for recurring visits, formats bulk-reply counts, and holds small
 * handler objects that carry a window reference and a captured value into button click events.
 * ApplyBulk checks each optional field, adds only the filled ones to a request dictionary, and
 * sends it through Owner._api.Call("appt_recur"). On success it closes the sheet, shows a toast
 * and reloads the client's recurring list. The report handlers read window fields such as
 * _reportRange when clicked, not when created. AppointmentEditor keeps the bill rows and
 * recalculates their total.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------- Edit recurring visits ----------
    // The day shift, time window and price go to appt_recur as op=bulk action=edit.
    private sealed partial class BulkEditDialog
    {
        /// <summary>
        /// Used for the API call, closing the sheet, the toast and reopening the client's recurring
        /// view.
        /// </summary>
        public MainWindow Owner = default!;
        public List<string> ids = default!;
        public string clientId = "";
        public TextBox days = default!;
        public TextBox start = default!;
        public TextBox end = default!;
        public TextBox price = default!;
        public TextBlock err = default!;
        public Button apply = default!;

        internal async void ApplyBulk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The ids and client_id are always present. The optional keys added below decide
            // whether the "nothing entered" check further down passes.
            var req = new Dictionary<string, object?> { ["op"] = "bulk", ["action"] = "edit", ["ids"] = ids, ["client_id"] = clientId };
            var d = (days.Text ?? "").Trim();
            if (d.Length > 0)
            {
                // "7" gives a shift of 7. "0", "121" and "1.5" are rejected with the error shown,
                // and nothing is sent.
                if (!int.TryParse(d, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var shift) || shift < -120 || shift > 120 || shift == 0)
                { err.Text = "Day shift is a whole number from -120 to 120, other than 0. Example: 7 moves every selected visit one week later."; err.IsVisible = true; return; }
                req["days"] = shift;
            }
            var st  = (start.Text ?? "").Trim();
            var en  = (end.Text   ?? "").Trim();
            // Typing only one of start or end makes the empty one fail the pattern, so the two
            // times are sent together or not at all.
            if (st.Length > 0 || en.Length > 0)
            {
                // Accepts one or two hour digits and two minute digits, for example "9:00" or
                // "09:00".
                if (!Regex.IsMatch(st, @"^\d{1,2}:\d{2}$") || !Regex.IsMatch(en, @"^\d{1,2}:\d{2}$"))
                { err.Text = "Enter both a start and an end, like 09:00 and 11:30."; err.IsVisible = true; return; }
                req["start"] = st; req["end"] = en;
            }
            // A leading "$" is removed, so "$45.50" is parsed as 45.50. NumberStyles.Any with the
            // invariant culture also accepts "1,200" as 1200.
            var pr = (price.Text ?? "").Trim().TrimStart('$');
            if (pr.Length > 0)
            {
                if (!double.TryParse(pr, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var v) || v < 0)
                { err.Text = "Price has to be a number, or leave it blank."; err.IsVisible = true; return; }
                // Sent as an invariant-culture string, for example 45.5 becomes "45.5".
                req["price"] = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Checking "start" is enough, because start and end are always added as a pair.
            if (!req.ContainsKey("days") && !req.ContainsKey("start") && !req.ContainsKey("price"))
            { err.Text = "Enter a day shift, a time, or a price."; err.IsVisible = true; return; }
            // The button stays disabled while the call runs, which blocks a second submit. It is
            // re-enabled only in the catch block, because success closes the sheet.
            err.IsVisible = false; apply.IsEnabled = false;
            try
            {
                var res = await Owner._api.Call("appt_recur", req);
                // The sheet closes before the toast and the reload of the client's visits.
                Owner.ClosePop();
                Owner.Toast(BulkLine(res, "Updated"));
                await Owner.OpenRecurClient(clientId);
            }
            catch (Exception ex) { err.Text = ex.Message; err.IsVisible = true; apply.IsEnabled = true; }
        }
    }

    // Every field is optional; ApplyBulk sends only the ones filled in.
    private void OpenRecurEdit(List<string> ids, string clientId, string name)
    {
        // All four boxes start empty. Empty boxes are left out of the request.
        var dlg = new BulkEditDialog
        {
            Owner = this, ids = ids, clientId = clientId,
            days = SetBox(""), start = SetBox(""), end = SetBox(""), price = SetBox(""),
            err = new TextBlock { Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap, IsVisible = false },
            apply = new Button { Content = "Apply to " + ids.Count + (ids.Count == 1 ? " visit" : " visits"), Background = BrushOf("#4C1D95"), Foreground = Brushes.White, FontWeight = FontWeight.Bold, Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(8) },
        };
        // Watermarks are only hints. An untouched box still has empty text.
        dlg.days.Watermark = "7"; dlg.start.Watermark = "09:00"; dlg.end.Watermark = "11:30"; dlg.price.Watermark = "Leave blank to keep";
        // ApplyBulk reads the box texts at click time, not when the dialog is built.
        dlg.apply.Click += dlg.ApplyBulk;
        var wrap = new StackPanel { Spacing = 8, Margin = new Thickness(4) };
        wrap.Children.Add(new TextBlock { Text = "Edit visits  ·  " + name, FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
        wrap.Children.Add(SetLabeled("Move by days", dlg.days));
        wrap.Children.Add(SetLabeled("Start", dlg.start));
        wrap.Children.Add(SetLabeled("End", dlg.end));
        wrap.Children.Add(SetLabeled("Price", dlg.price));
        wrap.Children.Add(dlg.err);
        wrap.Children.Add(dlg.apply);
        ShowSheet(wrap, 460, true);
    }

    // "Cancelled 3 visits." from the bulk reply's count; without a count, just the verb.
    private static string BulkLine(JsonElement res, string verb)
    {
        // A count of 0 or less, or no count, falls back to the bare verb. A count of 1 gives
        // "Updated 1 visit."
        int n = JsonFields.I(res, "count");
        return n > 0 ? verb + " " + n + (n == 1 ? " visit." : " visits.") : verb + ".";
    }

    private sealed class CategoryFilter {
        public string Category = default!;
        /// <summary>
        /// The match is exact and case-sensitive, so "Lawn" does not match "lawn".
        /// </summary>
        internal bool MatchesCategory(JsonElement r) => string.Equals(JsonFields.S(r,"category"), Category, StringComparison.Ordinal);
    }

    // ---------- Reports ----------

    private sealed class ReportClickHandler {
        /// <summary>
        /// Passed as the first argument of OpenWebReport.
        /// </summary>
        public string snap = default!;
        public MainWindow Owner = default!;
        internal async void OnReportClicked(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            // The range comes from the window at click time. The day argument is 0.
            await Owner.OpenWebReport(snap, Owner._reportRange, 0);
        }
    }

    /// <summary>
    /// Shared by the range chips: the window and the report slug they open.
    /// </summary>
    private sealed class RangeBarHandler {
        public MainWindow Window = default!;
        public string slug = default!;
    }

    private sealed class RangeChipHandler {
        public string snap = default!;
        public RangeBarHandler Context = default!;
        internal async void OnSlugReportClicked(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            // Here snap is passed as the range. The window's _reportDay is passed only for
            // "daily-revenue", and 0 otherwise.
            await Context.Window.OpenWebReport(Context.slug, snap, Context.slug == "daily-revenue" ? Context.Window._reportDay : 0);
        }
    }

    private sealed class DailyRevenueContext {
        /// <summary>
        /// Passed as the third argument, in the place of _reportDay in the range-chip handler.
        /// </summary>
        public int snap;
        public MainWindow Window = default!;
        internal async void OnDailyRevenueClicked(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            await Window.OpenWebReport("daily-revenue", Window._reportRange, snap);
        }
    }

    private sealed class ReportCardHandler {
        public MainWindow Window = default!;
        public string snap = default!;
        internal async void OnSnapshotClicked(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            await Window.OpenWebReport(snap, Window._reportRange, 0);
        }
    }

    private sealed class AsyncActionRunner {
        /// <summary>
        /// Must be set before the button is clicked. OnRun awaits it inside an async void handler.
        /// </summary>
        public Func<Task> Operation = default!;
        internal async void OnRun(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            await Operation();
        }
    }

    private sealed class WorkOrderClickHandler {
        public int WorkOrderId;
        public MainWindow Window = default!;
        internal async void OnWorkOrderClicked(object? ii, Avalonia.Interactivity.RoutedEventArgs ee)
        {
            // Stored on the window before the work order desk is rendered through Guard.
            Window._billWo = WorkOrderId;
            await Window.Guard(Window.RenderWorkOrderDesk);
        }
    }

    // Form state shared with the editor's actions.
    private sealed partial class AppointmentEditor {
        public string statusRaw = default!;
        public ComboBox status = default!;
        public List<(TextBox d, TextBox q, TextBox p)> rows = default!;
        public TextBlock totalLine = default!;
        public StackPanel items = default!;
        public StackPanel checks = default!;
        public List<(string id, string label, CheckBox box)> boxes = default!;
        public Dictionary<CheckBox, string> sections = default!;
        public MainWindow Owner = default!;
        public int id;
        public TextBox service = default!;
        public TextBox tin = default!;
        public TextBox tout = default!;
        public TextBox notes = default!;
        public TextBox prov = default!;
        public int checklistId;
        public TextBlock msg = default!;
        public bool tplQuiet;
        public ComboBox tpl = default!;
        public JsonElement wo;
        public int apptId;
        public Func<(string id, string label, CheckBox box), (string id, string label, string section, bool done)> BoxToRecord = default!;
        public Func<Task> AsyncHandler = default!;
        public Action<string, string> RowNotifier = default!;
        /// <summary>
        /// Compares against statusRaw ignoring case, so "Open" matches "open".
        /// </summary>
        internal bool MatchesStatus(string s) => s.Equals(statusRaw, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Falls back to "open" when nothing is selected or the selected item's Tag is not a
        /// string.
        /// </summary>
        internal string CurrentStatus() => (status.SelectedItem as ComboBoxItem)?.Tag as string ?? "open";
        internal void RecalculateTotal()
        {
            // any records whether at least one described row added to the total.
            var tot = 0.0; var any = false;
            foreach (var r in rows)
            {
                // A row with a blank description is skipped even if it has a price.
                if (string.IsNullOrWhiteSpace(r.d.Text)) continue;
                double.TryParse(r.q.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var q);
                double.TryParse(r.p.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p);
                // An empty, unparseable or zero quantity counts as 1. Qty "" with price "20" adds
                // 20; qty "2" with price "7.5" adds 15.
                if (q == 0) q = 1;
                tot += q * p; any = true;
            }
            totalLine.Text = "Total  " + Money(tot);
            // Hidden when no row counted or the total is within about a cent of zero, so 0.005
            // stays hidden.
            totalLine.IsVisible = any && Math.Abs(tot) > 0.009;
        }
        internal void AddRow(string desc, string qty, string price)
        {
            // The row keeps a reference back to this editor for its change and remove handlers.
            var row = new BillRowEditor { Owner = this };
            row.DescriptionBox = BillBox(desc, "Task");
            // An empty quantity defaults to "1" and an empty price to "0", so a new row already
            // gives a valid product.
            row.QuantityBox = BillBox(qty.Length > 0 ? qty : "1", "Qty"); row.QuantityBox.Width = 64;
            row.PriceBox = BillBox(price.Length > 0 ? price : "0", "Price"); row.PriceBox.Width = 84;
            var amt = new TextBlock { Text = "" }; amt.Width = 72; amt.VerticalAlignment = VerticalAlignment.Center; amt.FontWeight = FontWeight.Bold; amt.Foreground = BrushOf("#0F172A");
            row.AmountText = amt;
            // The amount refreshes when either box changes. UpdateAmount fills it at once, so it
            // is not blank on creation.
            row.QuantityBox.TextChanged += row.OnQuantityChanged; row.PriceBox.TextChanged += row.OnPriceChanged; row.UpdateAmount();
            var x = new Button { Content = "×", Background = Brushes.Transparent, Foreground = BrushOf("#E11D48"), FontWeight = FontWeight.Black, BorderThickness = new Thickness(0), Width = 28 };
            // Fixed column widths match the box widths set above; the description takes the
            // remaining space.
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,64,84,72,28") };
            line.Children.Add(row.DescriptionBox);
            Grid.SetColumn(row.QuantityBox, 1); line.Children.Add(row.QuantityBox);
            Grid.SetColumn(row.PriceBox, 2); line.Children.Add(row.PriceBox);
            Grid.SetColumn(row.AmountText, 3); line.Children.Add(row.AmountText);
            Grid.SetColumn(x, 4); line.Children.Add(x);
            row.line = line;
            x.Click += row.OnRemoveLine;
            // The panel and the rows list grow together, and RecalculateTotal reads only the rows
            // list.
            items.Children.Add(row.line); rows.Add((row.DescriptionBox, row.QuantityBox, row.PriceBox)); RecalculateTotal();
        }
        /// <summary>
        /// Adds a blank row with quantity 1 and price 0.
        /// </summary>
        internal void OnAddRowClicked(object? s, Avalonia.Interactivity.RoutedEventArgs e) => AddRow("", "1", "0");
    }
}
