/*
 * Nested helper classes give MainWindow's event handlers per-control state: each button or row
 * gets a small scope object holding the data it needs and an Owner link back to the window or
 * editor. A search hit writes the window's list date and query fields and opens the appointment
 * editor. A filter chip writes the provider filter and redraws the week, and the print button
 * renders the appointment sheet to an image and sends it to the printer. EditorScope keeps the
 * editor's working values: date, times, status and staff. Its status and team buttons write those
 * values back into it, and Save passes them to ConfirmAdjust through ConfirmScope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // A search hit: hides the result list and opens the appointment editor on that day.
    private sealed class AppointmentRow
    {
        public JsonElement snap;
        public SearchResult Owner;

        /// <summary>
        /// The window fields are set before OpenEditor runs. Then Guard awaits the search owner's
        /// Action, which is filled from RunWrapped on first use, so later opens reuse the same
        /// delegate.
        /// </summary>
        internal async void HandleOpen(object? sender, RoutedEventArgs e)
        {
            // Moves the list to the hit's date and empties the calendar query, so the hit's day
            // stays in view after the search closes.
            Owner.wrap.IsVisible = false; Owner.Owner._listDate = JsonFields.S(snap, "date"); Owner.Owner._calQuery = "";
            Owner.Owner.OpenEditor(snap, JsonFields.S(snap, "date"), JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
            await Owner.Owner.Guard(Owner.Action ??= Owner.RunWrapped);
        }
    }

    // Provider filter chips above the week view.
    private sealed class FilterChipScope
    {
        public MainWindow Owner;
        public WrapPanel wrap;

        internal void AddFilterChip(string label, string color, bool on)
        {
            // Each chip gets its own FilterScope, so a click knows the chip's label and whether it
            // was active when the chip was built.
            var chip = new FilterScope { Owner = this, IsOn = on, label = label };
            var btn = new Button
            {
                Background = chip.IsOn ? BrushOf("#F5F3FF") : Brushes.White,
                BorderBrush = BrushOf(chip.IsOn ? "#6D28D9" : "#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 2),
                Margin = new Thickness(0, 0, 4, 4),
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            row.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Background = BrushOf(color), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = chip.label, FontSize = 11, Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center });
            btn.Content = row;
            btn.Click += chip.OnChipClick;
            wrap.Children.Add(btn);
        }
    }

    private sealed class ProviderNameScope
    {
        public string name;

        /// <summary>
        /// Compares only the tuple's first item with name, ignoring case; the second item is not
        /// checked.
        /// </summary>
        internal bool MatchesName((string, string) n) => n.Item1.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class FilterScope
    {
        public bool IsOn;
        public string label;
        public FilterChipScope Owner;
        /// <summary>
        /// Cached on the first click, so every later click passes the same delegate to Guard.
        /// </summary>
        public Func<Task> RenderTask;

        internal async void OnChipClick(object? sender, RoutedEventArgs e)
        {
            await Owner.Owner.Guard(RenderTask ??= RenderFilteredWeek);
        }

        // Tapping the active chip (or "All") clears the filter.
        internal async Task RenderFilteredWeek()
        {
            // Clicking the active chip or "All" sets an empty filter; any other chip filters by
            // its label. For example, an inactive "Ana" chip sets "Ana", and clicking it again
            // after the redraw clears the filter.
            Owner.Owner._provFilter = IsOn ? "" : label == "All" ? "" : label;
            // The filter is stored before RenderWeek runs, so the redrawn week uses it.
            await Owner.Owner.RenderWeek(0);
        }
    }

    private sealed class AppointmentClickScope
    {
        public JsonElement snap;
        public string Date;
        public MainWindow Owner;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Marks the press handled so it does not bubble to the enclosing controls before the
            // appointment opens.
            e.Handled = true;
            Owner.OpenAppt(snap, Date);
        }
    }

    // Renders the appointment sheet to a letter-size PNG at 150 dpi and hands it to the system printer.
    private sealed class PrintScope
    {
        public MainWindow Owner;
        public List<JsonElement> days;
        public TextBlock note;

        internal void OnPrintClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                var paper = Owner.Paper(days);
                // The page is laid out in device-independent units at 96 per inch. 1275 × 96 / 150
                // = 816 wide and 1650 × 96 / 150 = 1056 high, which is 8.5 × 11 inches.
                paper.Measure(new Size(1275 * 96.0 / 150, 1650 * 96.0 / 150));
                paper.Arrange(new Rect(0, 0, 1275 * 96.0 / 150, 1650 * 96.0 / 150));
                // At 150 dpi, 1275 × 1650 pixels cover the same 8.5 × 11 inch page that was just
                // arranged.
                var bmp = new RenderTargetBitmap(new PixelSize(1275, 1650), new Vector(150, 150));
                bmp.Render(paper);
                // A fixed name in the temp folder, so each print overwrites the previous image.
                string path = Path.Combine(Path.GetTempPath(), "WelriNex-appointments.png");
                bmp.Save(path);
                // With UseShellExecute and the "print" verb, the OS shell prints the PNG with
                // whatever handler is registered for it.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
            }
            catch (Exception ex)
            {
                // Any failure in rendering, saving or launching is shown in the note instead of
                // being thrown.
                note.Text = ex.Message;
                note.IsVisible = true;
            }
        }
    }

    // The move/adjust editor: date, start/end time, status and assigned cleaner.
    private sealed class EditorScope
    {
        public DateTime pickedDate;
        public string status;
        public WrapPanel statusWrap;
        public List<string> statuses;
        public MainWindow Owner;
        public ComboBox startH;
        public ComboBox startM;
        public ComboBox startAp;
        public ComboBox endH;
        public ComboBox endM;
        public ComboBox endAp;
        public TextBlock err;
        public string providerId;
        public string provider;
        public JsonElement snap;
        public int Id;
        public string name;
        public string oldWhen;
        public StackPanel teamHost;

        internal void SetPickedDate(DateTime dt)
        {
            pickedDate = dt;
        }

        internal bool MatchesStatus(string s) => s.Equals(status, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The buttons are rebuilt from scratch, so the highlight always follows the current status
        /// value, matched without regard to case.
        /// </summary>
        internal void RebuildStatusButtons()
        {
            statusWrap.Children.Clear();
            foreach (string s in statuses)
            {
                // One StatusPickScope per status carries that status name into its click handler.
                var pick = new StatusPickScope { Owner = this };
                bool sel = status.Equals(s, StringComparison.OrdinalIgnoreCase);
                pick.nameS = s;
                var btn = new Button
                {
                    Classes = { "quiet" },
                    Content = new TextBlock { Text = pick.nameS, Foreground = sel ? Brushes.White : BrushOf("#0F172A"), FontSize = 14, FontWeight = FontWeight.Bold },
                    Background = sel ? BrushOf("#7C3AED") : Brushes.White,
                    BorderBrush = BrushOf(sel ? "#6D28D9" : "#C4B5FD"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(12, 8),
                    Margin = new Thickness(0, 0, 6, 6),
                    MinHeight = 40,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                btn.Click += pick.OnStatusClick;
                statusWrap.Children.Add(btn);
            }
        }

        internal void ClosePicker()
        {
            Owner.ClosePop();
        }

        internal void Save()
        {
            var confirm = new ConfirmScope { Owner = this };
            // Both ends are built from the hour, minute and AM/PM boxes. The int parts are then
            // compared, so an end equal to or earlier than the start stops the save and shows err.
            confirm.Start = BuildClockTime(startH, startM, startAp);
            confirm.End = BuildClockTime(endH, endM, endAp);
            if (confirm.End.Item2 <= confirm.Start.Item2)
            {
                err.Text = "Pick a date, and make the end time after the start time.";
                err.IsVisible = true;
                return;
            }
            err.IsVisible = false;
            // The date is formatted as yyyy-MM-dd; the values are copied into ConfirmScope at this
            // moment, so later editor changes do not alter this confirm.
            confirm.Date = pickedDate.ToString("yyyy-MM-dd");
            confirm.staffId = providerId;
            confirm.staffName = provider;
            confirm.statusPick = status;
            // Confirm is queued on the UI thread at background priority rather than run inside the
            // Save call.
            Dispatcher.UIThread.Post(confirm.Confirm, DispatcherPriority.Background);
        }

        internal async Task LoadTeamAsync()
        {
            try
            {
                var team = new TeamListScope { Owner = this };
                // Team members come from the "team" list of the appt_meta call. Any failure is
                // swallowed, and the existing buttons stay as they are.
                var meta = await Owner._api.Call("appt_meta", null);
                team.people = JsonFields.List(meta, "team");
                // The buttons are rebuilt on the UI thread because they change the visual tree.
                await Dispatcher.UIThread.InvokeAsync(team.RebuildTeamButtons);
            }
            catch { }
        }

        internal void AddTeamButton(string sid, string label, bool on)
        {
            var pick = new TeamPickScope { Owner = this, StaffId = sid, label = label };
            var btn = new Button
            {
                Classes = { "quiet" },
                Content = new TextBlock { Text = pick.label, Foreground = on ? Brushes.White : BrushOf("#0F172A"), FontSize = 16, FontWeight = FontWeight.Bold },
                Background = on ? BrushOf("#7C3AED") : Brushes.White,
                BorderBrush = BrushOf("#C4B5FD"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                MinHeight = 44,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(12, 8),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            btn.Click += pick.OnTeamClick;
            teamHost.Children.Add(btn);
        }
    }

    private sealed class StatusPickScope
    {
        public string nameS;
        public EditorScope Owner;

        internal void OnStatusClick(object? sender, RoutedEventArgs e)
        {
            Owner.status = nameS;
            Owner.RebuildStatusButtons();
        }
    }

    private sealed class ConfirmScope
    {
        public string Date;
        public (string, int) Start;
        public (string, int) End;
        public string staffId;
        public string staffName;
        public string statusPick;
        public EditorScope Owner;

        internal void Confirm()
        {
            Owner.Owner.ConfirmAdjust(Owner.snap, Owner.Id, Owner.name, Owner.oldWhen, Date, Start.Item1, End.Item1, staffId, staffName, statusPick);
        }
    }

    private sealed class TeamListScope
    {
        public List<JsonElement> people;
        public EditorScope Owner;

        internal void RebuildTeamButtons()
        {
            Owner.teamHost.Children.Clear();
            // "Unassigned" uses an empty staff id and is highlighted when the editor has no
            // provider id.
            Owner.AddTeamButton("", "Unassigned", Owner.providerId.Length == 0);
            foreach (JsonElement person in people)
            {
                string id = JsonFields.S(person, "id");
                string name = JsonFields.S(person, "name");
                // A person is highlighted when their id matches. If there is no provider id, a
                // case-insensitive name match also highlights them, so "Unassigned" and that
                // person can both be highlighted.
                Owner.AddTeamButton(id, name, id == Owner.providerId || Owner.providerId.Length == 0 && name.Equals(Owner.provider, StringComparison.OrdinalIgnoreCase));
            }
        }
    }

    private sealed class TeamPickScope
    {
        public string StaffId;
        public string label;
        public EditorScope Owner;

        internal void OnTeamClick(object? sender, RoutedEventArgs e)
        {
            // The pick is stored first, because LoadTeamAsync fetches the team again and the
            // rebuilt buttons read providerId and provider to pick the highlight.
            Owner.providerId = StaffId;
            Owner.provider = label;
            _ = Owner.LoadTeamAsync();
        }
    }

    private sealed partial class CalendarView
    {
        public StackPanel host;
        public DateTime shown;
        public DateTime chosen;
        public Action<DateTime> pick;
    }
}
