/*
 * Builds two read-only views of the appointments that CalHit accepts from a list of day objects,
 * each with a "date" and a "jobs" array: a provider board with one column of cards per provider,
 * and a print preview page. ProviderMap and Paper both walk days, then jobs, in order and filter
 * with CalHit, so they show the same set of jobs. ExportApptWord repeats that walk to write the
 * same eight columns as an HTML table saved under a .doc name. OpenApptPrint puts the preview in a
 * sheet with a Print button whose click runs the export and the file open through RunNative, so an
 * exception from either becomes a toast. OpenAdjust hands its arguments straight to OpenMovePhone.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ============================================================ PROVIDER MAP
        // One column per provider, each appointment a coloured card. Read-only.
        private Control ProviderMap(List<JsonElement> days)
        {
            // Groups the filtered jobs by provider name, ignoring case, so "Ann" and "ann" share
            // one column that keeps the first spelling met. Each job is paired with the date of
            // the day it was listed under, not a date read from the job itself.
            var by = new Dictionary<string, List<(string date, JsonElement j)>>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var d in days)
            {
                var ymd = JsonFields.S(d, "date");
                foreach (var j in JsonFields.List(d, "jobs"))
                {
                    if (!CalHit(j)) continue;
                    var p = JsonFields.S(j, "provider");
                    // Jobs with an empty provider are pooled in one "Unassigned" column instead of
                    // getting a blank heading.
                    if (p.Length == 0) p = "Unassigned";
                    if (!by.TryGetValue(p, out var list)) by[p] = list = new();
                    list.Add((ymd, j));
                }
            }
            // When no job passes the filter, a message replaces the board instead of an empty
            // scroller.
            if (by.Count == 0) return Empty("No appointments for this view.");

            var cols = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // Columns are sorted by provider name. Cards within a column keep the day-then-job
            // order in which they were collected.
            foreach (var kv in by.OrderBy(k => k.Key))
            {
                // Provider colour from their first visit.
                var ph = "#7C3AED";
                // Only the first collected job sets the header colour, so later jobs with other
                // colours don't change it. An empty value keeps the purple default.
                if (kv.Value.Count > 0 && JsonFields.S(kv.Value[0].j, "color").Length > 0)
                    ph = JsonFields.S(kv.Value[0].j, "color");

                var col = new StackPanel { Width = 220, Spacing = 4 };
                // The header shows the provider and the number of cards below it, for example "Ann
                // · 3".
                col.Children.Add(new Border
                {
                    Background = BrushOf(ph), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 6),
                    Child = new TextBlock
                    {
                        Text = $"{kv.Key}   ·   {kv.Value.Count}",
                        Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 12,
                    },
                });
                foreach (var (ymd, j) in kv.Value)
                {
                    // The press handler keeps this copy after ProviderMap returns.
                    var snap = j.Clone();          // detach from the source document
                    var card = WeekCard(snap, ymd);
                    card.Width = 210; card.Height = 108;
                    card.PointerPressed += (_, e) =>
                    {
                        // Marking the press handled stops it bubbling to parent controls, so a
                        // press opens only this card's appointment.
                        e.Handled = true;
                        OpenAppt(snap, ymd);
                    };
                    col.Children.Add(card);
                }
                cols.Children.Add(col);
            }
            // The columns have a fixed width, so many providers overflow sideways: five columns
            // need 5×220 + 4×8 = 1132 px, and the scroll bar appears only then.
            return new ScrollViewer
            {
                Content = cols,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Background = Brushes.White,
            };
        }
        // ============================================================== PRINT / PDF
        // Runs a file/OS step (document export, shell open) from a click; a failure is shown as a
        // toast instead of escaping the handler.
        private void RunNative(Action work)
        {
            // Only the exception message is shown, with the error flag set, and nothing is
            // rethrown. Steps that ran before the failure keep their effects: if opening the file
            // fails, the note already shows the saved path.
            try { work(); }
            catch (Exception ex) { Toast(ex.Message, true); }
        }

        // The visible range laid out on letter paper, shown in a sheet with a Print button.
        private void OpenApptPrint(List<JsonElement> days)
        {
            var host = Paper(days);
            // Uniform stretch scales the fixed-width page to fit the 640-high grey frame while
            // keeping its proportions.
            var view = new Viewbox { Stretch = Stretch.Uniform, Child = host };

            var print = new Button { Content = new TextBlock
                { Text = "Print", Foreground = Brushes.White, FontWeight = FontWeight.Bold },
                Background = BrushOf("#7C3AED"), BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6),
                HorizontalAlignment = HorizontalAlignment.Left };
            // Stays hidden until the first export succeeds, then shows the saved path followed by
            // the export time in 12-hour form with seconds.
            TextBlock note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
            // Each click exports again from the same days list captured here, rewriting the same
            // temporary file.
            print.Click += (_, _) => RunNative(() =>
            {
                var file = ExportApptWord(days);
                note.Text = file + "  (" + DateTime.Now.ToString("h:mm:ss tt") + ")";
                note.IsVisible = true;
                // The content is HTML, but it is opened with the Word MIME type, so a word
                // processor loads it and renders the table.
                OpenLocalFile(file, "application/msword");
            });

            var head = new DockPanel { LastChildFill = true, Width = 760 };
            var headActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Margin = new Thickness(0, 0, 0, 8) };
            headActions.Children.Add(print);
            headActions.Children.Add(note);
            // The button row docks at the top, and the grey frame, added last, fills the remaining
            // space because LastChildFill is true.
            DockPanel.SetDock(headActions, Dock.Top);
            head.Children.Add(headActions);
            head.Children.Add(new Border { Background = BrushOf("#E5E7EB"), Padding = new Thickness(12),
                Child = view, Height = 640 });
            ShowSheet(head, 820, chrome: true);
        }

        // The same table as Paper, written as a Word-readable HTML document under %TEMP%; returns its path.
        private string ExportApptWord(List<JsonElement> days)
        {
            // Every cell is HTML-encoded so values containing <, & or quotes cannot break the
            // table markup.
            static string H(string s) => System.Net.WebUtility.HtmlEncode(s);
            var sb = new System.Text.StringBuilder();
            sb.Append("<html><head><meta charset=\"utf-8\"></head><body><h2>Appointments</h2><table border=\"1\" cellspacing=\"0\" cellpadding=\"3\">");
            sb.Append("<tr><th>Date</th><th>Time</th><th>Customer</th><th>Service</th><th>City</th><th>Provider</th><th>Status</th><th>Price</th></tr>");
            foreach (var d in days)
                foreach (var j in JsonFields.List(d, "jobs"))
                {
                    if (!CalHit(j)) continue;
                    // Shows "start–end" only when an end time exists, so "9:00" and "10:30" give
                    // "9:00–10:30"; otherwise only the start is shown.
                    string time = JsonFields.S(j, "time") + (JsonFields.S(j, "end").Length > 0 ? "–" + JsonFields.S(j, "end") : "");
                    // Two decimals in the invariant culture, so 12.5 is written as "12.50"
                    // whatever the user's locale.
                    string price = JsonFields.D(j, "price").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                    sb.Append("<tr>");
                    foreach (var c in new[] { Pretty(JsonFields.S(j, "date")), time, JsonFields.S(j, "name"), JsonFields.S(j, "service"),
                        JsonFields.S(j, "city"), JsonFields.S(j, "provider"), JsonFields.S(j, "status"), price })
                        sb.Append("<td>").Append(H(c)).Append("</td>");
                    sb.Append("</tr>");
                }
            sb.Append("</table></body></html>");
            // A fixed file name in the temp directory, so each export replaces the one before it.
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelriNex-appointments.doc");
            // WriteAllText writes UTF-8, which matches the charset declared in the head.
            System.IO.File.WriteAllText(path, sb.ToString());
            return path;
        }

        private Border Paper(List<JsonElement> days)
        {
            var rows = new List<JsonElement>();
            var dates = new List<string>();
            foreach (var d in days)
            {
                if (dates.Count == 0) dates.Add(JsonFields.S(d, "date"));
                dates.Add(JsonFields.S(d, "date"));
                foreach (var j in JsonFields.List(d, "jobs")) if (CalHit(j)) rows.Add(j);
            }
            // The subtitle runs from the first collected date to the last one. With no days it
            // falls back to plain "Appointments".
            string range = dates.Count > 1 ? $"{Pretty(dates[0])} – {Pretty(dates[dates.Count - 1])}" : "Appointments";

            var g = new Grid();
            // Fixed column widths that add up to 756, inside the 816-wide page less its margins.
            // They are joined with invariant formatting into "78,92,150,…" so a comma-decimal
            // locale cannot corrupt the definition string.
            double[] cw = { 78, 92, 150, 120, 90, 100, 70, 56 };
            g.ColumnDefinitions = new ColumnDefinitions(string.Join(",",
                cw.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            string[] heads = { "Date", "Time", "Customer", "Service", "City", "Provider", "Status", "Price" };
            for (int i = 0; i < heads.Length; i++)
            {
                var hdr = new Border { Background = BrushOf("#111827"), BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(3, 2), Child = new TextBlock { Text = heads[i], Foreground = Brushes.White, FontSize = 9, FontWeight = FontWeight.Bold } };
                Grid.SetColumn(hdr, i); g.Children.Add(hdr);
            }
            // Row 0 holds the headers, so data starts at row 1. Even grid rows, which are the
            // second, fourth and later jobs, get the light fill.
            int r = 1;
            foreach (var j in rows)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                string price = JsonFields.D(j, "price").ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                string[] cells = { Pretty(JsonFields.S(j, "date")), JsonFields.S(j, "time") + (JsonFields.S(j, "end").Length > 0 ? "–" + JsonFields.S(j, "end") : ""),
                    JsonFields.S(j, "name"), JsonFields.S(j, "service"), JsonFields.S(j, "city"), JsonFields.S(j, "provider"), JsonFields.S(j, "status"), price };
                for (int i = 0; i < cells.Length; i++)
                {
                        var cell = new Border { BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(0.4), Padding = new Thickness(3, 1),
                        Background = (r % 2 == 0) ? BrushOf("#F8FAFC") : Brushes.White,
                        Child = new TextBlock { Text = cells[i], FontSize = 8.5, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap } };
                    Grid.SetColumn(cell, i); Grid.SetRow(cell, r);
                    g.Children.Add(cell);
                }
                r++;
            }
            if (rows.Count == 0) g.Children.Add(new TextBlock { Text = "No appointments in this view.", Margin = new Thickness(4), FontSize = 11 });

            // The printed sheet: header and footer around the grid.
            var inner = new StackPanel { Background = Brushes.White, Width = 816, MinHeight = 1056 };
            inner.Children.Add(new TextBlock { Text = "WelriNex", FontSize = 18, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#4C1D95"), Margin = new Thickness(28, 22, 28, 0) });
            inner.Children.Add(new TextBlock { Text = $"Appointments   ·   {range}", FontSize = 13,
                FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), Margin = new Thickness(28, 0) });
            // A job count plus the printing moment, as abbreviated month, day, year and 12-hour
            // time.
            inner.Children.Add(new TextBlock { Text = $"{rows.Count} jobs    {DateTime.Now.ToString("MMM d, yyyy h:mm tt")}",
                FontSize = 9, Foreground = BrushOf("#475569"), Margin = new Thickness(28, 0, 28, 8) });
            inner.Children.Add(new Border { Margin = new Thickness(22, 0), Child = g });
            inner.Children.Add(new TextBlock { Text = "Printed from WelriNex. Times and prices are the office record at the moment of printing.",
                FontSize = 8, Foreground = BrushOf("#64748B"), Margin = new Thickness(28, 10, 28, 16) });
            // The outer border fixes the width again, so the Viewbox always scales a page of the
            // same width.
            return new Border { Child = inner, Width = 816, Background = Brushes.White };
        }

        // --------------------------------------------- job-block "Adjust time"
        private void OpenAdjust(JsonElement job, string date, string start, string end)
        {
            // Adjusting the time reuses the move flow, with the job, date, start and end passed
            // through unchanged.
            OpenMovePhone(job, date, start, end);
        }
    }
}
