/*
 * Provides popup pieces for the main window: a month calendar drawn into a host panel, the state
 * and handlers behind an appointment detail popup, and the state for confirming a moved
 * appointment. CalendarView rebuilds all its controls on every render. Day clicks store the date,
 * pass it to the pick callback and redraw, while the arrows shift the shown month and redraw.
 * AppointmentDetailState keeps an appointment snapshot, refreshes it from the API in LoadAsync and
 * lists its fields in the facts panel. Its handlers close the popup before opening the editor or
 * work order, and task menu actions report failures in the note.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ── Month calendar ────────────────────────────────────────────────
        // A ‹ › header with the month title, a weekday row and a fixed 6×7 grid of days.
        // Every cell is the same fixed height, so the calendar card holds its place from month to month.
        private sealed partial class CalendarView
        {
            /// <summary>
            /// Clears host and rebuilds the nav row, weekday header and day grid from scratch, so
            /// the selected and today highlights always follow the current chosen and shown values.
            /// The click handlers call it again after changing either value.
            /// </summary>
            internal void Render()
            {
                host.Children.Clear();
                var nav = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*,44"), Margin = new Thickness(0, 0, 0, 2) };
                nav.Children.Add(MakeNavButton("‹", -1));
                // The month title is formatted with the invariant culture, so it reads in English
                // whatever the user's locale, matching the fixed English weekday letters below.
                var ttl = new TextBlock { Text = shown.ToString("MMMM yyyy", CultureInfo.InvariantCulture), FontSize = 16, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(ttl, 1);
                nav.Children.Add(ttl);
                var nx = MakeNavButton("›", 1); Grid.SetColumn(nx, 2); nav.Children.Add(nx);
                host.Children.Add(nav);
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
                int c = 0;
                foreach (var d in new[] { "S", "M", "T", "W", "T", "F", "S" })
                {
                    var lab = new TextBlock { Text = d, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#94A3B8"), HorizontalAlignment = HorizontalAlignment.Center };
                    Grid.SetColumn(lab, c++);
                    grid.Children.Add(lab);
                }
                host.Children.Add(grid);
                var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
                // The rows are Auto-sized, so row height comes from the CalSlot height set on
                // every cell button, including blank ones.
                for (int r = 0; r < 6; r++) body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Cells before day 1 equal the weekday of the month's 1st with Sunday as 0, matching the S-first
                // header. If the 1st falls on a Wednesday (3), cells 0–2 stay blank and cell 3 holds
                // day 1.
                int first = (int)new DateTime(shown.Year, shown.Month, 1).DayOfWeek, ndays = DateTime.DaysInMonth(shown.Year, shown.Month);
                // 42 cells cover six weeks, which fits every month: a 31-day month starting on
                // Saturday (first = 6) ends at cell 36. Each cell maps to day = cell - first + 1,
                // so with first = 3, cell 3 becomes day 1 and cells 0–2 give days below 1.
                for (int cell = 0; cell < 42; cell++)
                {
                    int day = cell - first + 1;
                    // Every cell gets a sized button, even outside the month, so the grid keeps
                    // its shape; out-of-month buttons stay empty and get no Click handler.
                    var b = new Button { Classes = { "quiet" }, Height = CalSlot, Margin = new Thickness(1), Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Stretch };
                    if (day >= 1 && day <= ndays)
                    {
                        var date = new DateTime(shown.Year, shown.Month, day);
                        // Both checks use DateTime equality, so chosen only matches when it
                        // carries no time of day, just like the midnight date built here.
                        bool sel = date == chosen, today = date == DateTime.Today;
                        b.Content = new TextBlock { Text = day.ToString(CultureInfo.InvariantCulture), FontSize = 14, FontWeight = sel ? FontWeight.ExtraBold : FontWeight.SemiBold, Foreground = sel ? Brushes.White : BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                        // The selected fill takes priority over the today tint when both apply to
                        // one cell.
                        b.Background = sel ? BrushOf("#7C3AED") : (today ? BrushOf("#EDE9FE") : Brushes.Transparent);
                        var held = date;
                        // A click stores the date in chosen, hands it to pick, then redraws so the
                        // highlight moves to the new cell.
                        b.Click += (_, _) => { chosen = held; pick(held); Render(); };
                    }
                    Grid.SetColumn(b, cell % 7); Grid.SetRow(b, cell / 7);
                    body.Children.Add(b);
                }
                host.Children.Add(body);
            }

            internal Button MakeNavButton(string glyph, int months)
            {
                var b = new Button { Classes = { "quiet" },
                    Content = new TextBlock { Text = glyph, FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9"), HorizontalAlignment = HorizontalAlignment.Center },
                    Background = BrushOf("#F5F3FF"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), Width = 40, Height = 40, Padding = new Thickness(0) };
                // AddMonths keeps the date valid by clamping the day, so stepping back one month
                // from a 31st lands on the last day of the earlier month. Render reads only Year
                // and Month, so the clamped day has no effect.
                b.Click += (_, _) => { shown = shown.AddMonths(months); Render(); };
                return b;
            }
        }

        // ── Appointment detail popup ──────────────────────────────────────────────────
        private sealed class AppointmentDetailState
        {
            public MainWindow Owner;
            /// <summary>
            /// Holds the appointment shown by the popup. LoadAsync replaces it with a cloned
            /// element, which stays valid apart from the response's JsonDocument.
            /// </summary>
            public JsonElement snap;
            public string Day;
            public StackPanel taskMenu;
            public TextBlock note;
            public int AppointmentId;
            public StackPanel facts;

            /// <summary>
            /// This handler, OnDismissClicked and OnCancelClicked only close the popup through the
            /// owner.
            /// </summary>
            internal void OnCloseClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
            }

            internal void OnDismissClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
            }

            internal void OnEditClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
                // The popup closes before the editor opens. The date falls back to Day as in
                // FillFacts.
                Owner.OpenEditor(snap, JsonFields.S(snap, "date").Length > 0 ? JsonFields.S(snap, "date") : Day, JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
            }

            /// <summary>
            /// Appends one row button to taskMenu, so the order of calls sets the order of the
            /// menu. act is only run when the row is clicked.
            /// </summary>
            internal void AddTaskMenuItem(string label, Func<Task> act)
            {
                var b = new Button
                {
                    Content = new TextBlock { Text = label, Foreground = BrushOf("#111827"), FontSize = 13 },
                    Background = Brushes.White,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    BorderBrush = BrushOf("#E5E7EB"),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(8, 8),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                b.Click += async (_, _) =>
                {
                    // The menu is hidden before the action is awaited, so it closes whether the
                    // action succeeds or throws. The catch keeps exceptions inside this async
                    // event handler and shows their message in note instead.
                    taskMenu.IsVisible = false;
                    try
                    {
                        await act();
                    }
                    catch (Exception ex)
                    {
                        note.Text = ex.Message;
                        note.IsVisible = true;
                    }
                };
                taskMenu.Children.Add(b);
            }

            /// <summary>
            /// Wraps the synchronous work order opening as a Func&lt;Task&gt; for AddTaskMenuItem;
            /// the popup closes first, then the work order opens from the current snapshot.
            /// </summary>
            internal async Task OpenWorkOrderAsync()
            {
                Owner.ClosePop();
                Owner.OpenWorkOrder(snap);
                await Task.CompletedTask;
            }

            internal Task SendEmail()
            {
                return Owner.EmailAppt(snap);
            }

            internal Task MarkCompleted()
            {
                // The status text is sent by AppointmentId. Any failure reaches the caller, such
                // as the catch in a task menu row.
                return Owner.SetAppointmentStatus(AppointmentId, "Completed");
            }

            internal Task MarkCancelled()
            {
                return Owner.SetAppointmentStatus(AppointmentId, "Cancelled");
            }

            internal Task MarkOnHold()
            {
                return Owner.SetAppointmentStatus(AppointmentId, "Hold");
            }

            internal async Task OpenEditorAsync()
            {
                Owner.ClosePop();
                Owner.OpenEditor(snap, JsonFields.S(snap, "date").Length > 0 ? JsonFields.S(snap, "date") : Day, JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
                await Task.CompletedTask;
            }

            /// <summary>
            /// Flips the task menu between shown and hidden; a menu row's click also hides it.
            /// </summary>
            internal void ToggleTaskMenu(object sender, RoutedEventArgs e)
            {
                taskMenu.IsVisible = !taskMenu.IsVisible;
            }

            internal void OnWorkOrderClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
                Owner.OpenWorkOrder(snap);
            }

            internal void AddFact(string k, string v)
            {
                // Fields that are null, empty or only whitespace add nothing, neither label nor
                // value, so FillFacts can pass blank joins and missing fields freely.
                if (string.IsNullOrWhiteSpace(v)) return;
                facts.Children.Add(new TextBlock { Text = k, FontSize = 11, Foreground = BrushOf("#6B7280"), Margin = new Thickness(0, 6, 0, 0) });
                facts.Children.Add(new TextBlock { Text = v, FontSize = 14, Foreground = BrushOf("#111827"), TextWrapping = TextWrapping.Wrap });
            }

            internal void FillFacts(JsonElement src)
            {
                // Clearing first lets a refreshed snapshot replace the facts instead of adding to
                // them.
                facts.Children.Clear();
                AddFact("Client", JsonFields.S(src, "name"));
                AddFact("Phone", JsonFields.S(src, "phone"));
                AddFact("Email", JsonFields.S(src, "email"));
                // Joins only the non-empty address parts, so city "Austin" and zip "78701" alone
                // give "Austin, 78701" with no stray commas.
                string addr = string.Join(", ", new[] { JsonFields.S(src, "address"), JsonFields.S(src, "city"), JsonFields.S(src, "state"), JsonFields.S(src, "zip") }.Where(s => s.Length > 0));
                AddFact("Address", addr);
                AddFact("Service", JsonFields.S(src, "service"));
                // The snapshot's own date wins, and Day is used only when it is empty.
                AddFact("Date", Pretty(JsonFields.S(src, "date").Length > 0 ? JsonFields.S(src, "date") : Day));
                string when = JsonFields.S(src, "time");
                // The end time is appended after a dash only when present; a start of "9:00" and
                // end of "11:00" read "9:00  –  11:00".
                if (JsonFields.S(src, "end").Length > 0) when = when + "  –  " + JsonFields.S(src, "end");
                AddFact("Time", when);
                double price = JsonFields.D(src, "price");
                // A price of zero or below adds no Price row.
                if (price > 0) AddFact("Price", Money(price));
                AddFact("Team", JsonFields.S(src, "provider"));
                AddFact("Status", JsonFields.S(src, "status"));
                // Builds a summary line from the parts that exist; bedrooms "3" and sqft "1200"
                // give "3 bd   1200 sqft", and an all-empty set is skipped by AddFact.
                string home = string.Join("   ", new[]
                {
                    JsonFields.S(src, "bedrooms").Length > 0 ? JsonFields.S(src, "bedrooms") + " bd" : "",
                    JsonFields.S(src, "bathrooms").Length > 0 ? JsonFields.S(src, "bathrooms") + " ba" : "",
                    JsonFields.S(src, "sqft").Length > 0 ? JsonFields.S(src, "sqft") + " sqft" : ""
                }.Where(s => s.Length > 0));
                AddFact("Home", home);
                AddFact("Access", JsonFields.S(src, "access"));
                AddFact("Notes", JsonFields.S(src, "notes"));
                // Each flag is added as its own row, so an appointment with both flags shows two
                // Flag entries.
                if (JsonFields.B(src, "assessment")) AddFact("Flag", "Assessment");
                if (JsonFields.B(src, "turnover")) AddFact("Flag", "1-Day T/O");
                if (JsonFields.B(src, "recurring")) AddFact("Repeats", FreqLabel(JsonFields.S(src, "frequency")));
            }

            internal void OnCancelClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
            }

            internal void OnEditOpenClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
                Owner.OpenEditor(snap, JsonFields.S(snap, "date").Length > 0 ? JsonFields.S(snap, "date") : Day, JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
            }

            internal async Task LoadAsync()
            {
                try
                {
                    // Fetches the current appointment by AppointmentId so the popup shows fresh
                    // data instead of only the snapshot it opened with.
                    var res = await Owner._api.Call("appt_get", new Dictionary<string, object> { ["id"] = AppointmentId });
                    // If the response lacks an appointment object, the method returns and snap and
                    // the facts panel are left as they were.
                    if (!res.TryGetProperty("appointment", out var appt) || appt.ValueKind != JsonValueKind.Object) return;
                    snap = appt.Clone();
                    FillFacts(snap);
                }
                catch (Exception ex)
                {
                    // A failed call leaves the earlier facts in place and shows the error text in
                    // note.
                    note.Text = ex.Message;
                    note.IsVisible = true;
                }
            }
        }

        // ── Confirm / adjust a moved appointment ──────────────────────────────────────
        private sealed partial class ConfirmAdjustState
        {
            public MainWindow Owner;
            public JsonElement job;
            public string date;
            public string start;
            public string end;
            public bool saving;
            public Button yes;
            public int AppointmentId;
            public string providerId;
            public string provider;
            public string status;
            public string name;
            public string oldWhen;
            public TextBlock err;

            internal void OnAdjustClicked()
            {
                // Hands the job and the proposed date, start and end to the owner's adjust view.
                Owner.OpenAdjust(job, date, start, end);
            }

            internal void OnSaveClicked()
            {
                // The saving flag and the disabled yes button stop a second click from starting
                // another reschedule while one is running.
                if (saving) return;
                saving = true;
                yes.IsEnabled = false;
                // Reschedule is started without being awaited, so this handler returns at once.
                _ = Reschedule();
            }
        }
    }
}
