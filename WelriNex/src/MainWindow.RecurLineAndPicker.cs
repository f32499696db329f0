/*
 * Edits the upcoming dates of a recurring appointment. One occurrence can be moved to a typed date
 * or deleted, and the whole pattern can be re-saved through a date, time and provider picker.
 * SaveRecurAsync sends a "move" to the backend and records the change. RecurLineEditor and
 * PickerScope hold the controls and values of one row or one picker, and their methods are bound
 * as event handlers. StepperState redraws a 12-hour clock picker from a pair of minute accessors.
 * After a delete or a pattern save, both paths set recurSaved, clear _sigPhone and redraw the
 * dashboard or week screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class RecurEditor
    {
        /// <summary>
        /// box.Tag holds the last date the server accepted for this occurrence, so it serves as
        /// both the "unchanged" check and the value to restore on failure.
        /// </summary>
        internal async System.Threading.Tasks.Task SaveRecurAsync(TextBox box, TextBlock msg, string vid)
        {
            string nd = (box.Text ?? "").Trim();
            string old = box.Tag as string ?? "";
            // The regex checks only the digit shape, not calendar validity; text of another shape,
            // or text equal to the saved date, returns silently with no message.
            if (!System.Text.RegularExpressions.Regex.IsMatch(nd, @"^\d{4}-\d{2}-\d{2}$") || nd == old) return;
            // Disabling the box stops a second edit while the call is pending; it is re-enabled at
            // the end on both the success and failure paths.
            box.IsEnabled = false;
            msg.Text = "Saving…"; msg.Foreground = BrushOf("#64748B");
            try
            {
                await Owner._api.Call("appt_recur", new Dictionary<string, object?>
                {
                    ["op"] = "move", ["id"] = vid, ["date"] = nd,
                });
                // Tag moves only after the call succeeds, so the catch block can still restore the
                // previous saved date.
                box.Tag = nd;
                RecordChange(vid, old, nd);
                msg.Text = "Saved"; msg.Foreground = BrushOf("#047857");
                // When the moved occurrence is the appointment the editor was opened from,
                // onThisDate receives the new date.
                if (vid == apptId.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    onThisDate(nd);
            }
            catch (Exception ex)
            {
                box.Text = old;                                     // snap back to the real date
                msg.Text = ex.Message; msg.Foreground = BrushOf("#B91C1C");
                Owner.Toast(ex.Message);
            }
            box.IsEnabled = true;
        }
    }

    /// <summary>
    /// Holds the controls of one listed occurrence so its button handlers can reach them without
    /// closures; vid is that occurrence's id.
    /// </summary>
    private sealed class RecurLineEditor
    {
        public TextBox dateBox;
        public TextBlock msg;
        public string vid;
        public Grid grid;
        public string provName;
        public Border ask;
        public RecurLine line;
        public Button yesDel;
        public Border row;
        public RecurEditor Editor;

        internal async void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            await Editor.SaveRecurAsync(dateBox, msg, vid);
        }

        internal void AddToGrid(Control c, int col, int rowi = 0)
        {
            Grid.SetColumn(c, col);
            Grid.SetRow(c, rowi);
            grid.Children.Add(c);
        }

        /// <summary>
        /// Compares the second tuple element with provName, ignoring case.
        /// </summary>
        internal bool MatchesProvider((string, string) t)
        {
            return t.Item2.Equals(provName, StringComparison.OrdinalIgnoreCase);
        }

        internal void HideAsk(object? sender, RoutedEventArgs e)
        {
            ask.IsVisible = false;
        }

        /// <summary>
        /// Hands this row's RecurLine to the editor's BuildPicker.
        /// </summary>
        internal void RemoveLine(object? sender, RoutedEventArgs e)
        {
            Editor.BuildPicker(line);
        }

        internal void ShowAsk(object? sender, RoutedEventArgs e)
        {
            ask.IsVisible = true;
        }

        internal async void OnDeleteClicked(object? sender, RoutedEventArgs e)
        {
            // The confirm button is re-enabled only on failure; on success the whole row is
            // removed instead.
            yesDel.IsEnabled = false;
            try
            {
                await Editor.Owner._api.Call("appt_delete", new Dictionary<string, object?> { ["id"] = vid });
                // Every trace of the occurrence goes: tuples in changed whose first item is vid,
                // this row's Border, and any RecurLine with the same Id.
                Editor.changed.RemoveAll(MatchesId);
                Editor.rows.Children.Remove(row);
                Editor.lines.RemoveAll(MatchesLineId);
                // killedOpen records that the appointment the editor was opened for no longer
                // exists.
                if (vid == Editor.apptId.ToString(System.Globalization.CultureInfo.InvariantCulture)) Editor.killedOpen = true;
                Editor.recurSaved = true;
                Editor.Owner._sigPhone = "";             // cached answers may predate this change
                // Refresh errors are swallowed so a failed redraw does not report a delete that
                // already succeeded as an error.
                try
                {
                    if (Editor.Owner._screen == "dashboard") await Editor.Owner.ShowDashboard(Editor.Owner._dashDate);
                    else await Editor.Owner.RenderWeek(0);
                }
                catch { }
            }
            catch (Exception ex)
            {
                msg.Text = ex.Message; msg.Foreground = BrushOf("#B91C1C");
                ask.IsVisible = false;
                yesDel.IsEnabled = true;
                Editor.Owner.Toast(ex.Message);
            }
        }

        internal bool MatchesId((string, string, string) c)
        {
            return c.Item1 == vid;
        }

        internal bool MatchesLineId(RecurLine l)
        {
            return l.Id == vid;
        }
    }

    /// <summary>
    /// Holds the picker's current choices for one RecurLine; the getter and setter pairs let the
    /// stepper and date controls read and write startMin, endMin and pickedDate.
    /// </summary>
    private sealed class PickerScope
    {
        public StackPanel provHost;
        public List<(string id, string name)> people;
        public string provName;
        public string provId;
        public DateTime pickedDate;
        public int startMin;
        public int endMin;
        public bool saving;
        public TextBlock err;
        public Button saveWhen;
        public RecurLine line;
        public RecurEditor Editor;

        internal void RebuildProviders()
        {
            provHost.Children.Clear();
            provHost.Children.Add(new TextBlock { Text = "Provider", FontSize = 11, FontWeight = FontWeight.ExtraBold,
                Foreground = BrushOf("#64748B"),
                Margin = new Thickness(4, 8, 0, 0) });
            provHost.Children.Add(BuildChipList(people.Select(p => p.name), MatchesProvider, SelectProvider));
        }

        internal bool MatchesProvider(string v)
        {
            return v.Equals(provName, StringComparison.OrdinalIgnoreCase);
        }

        internal void SelectProvider(string v)
        {
            provName = v;
            // With no matching name, FirstOrDefault returns a default tuple whose id is null, so
            // provId becomes empty.
            provId = people.FirstOrDefault(p => p.name.Equals(v, StringComparison.OrdinalIgnoreCase)).id ?? "";
            // Rebuilding redraws the chips so the highlight follows the new provName.
            RebuildProviders();
        }

        internal void SetPickedDate(DateTime dt)
        {
            pickedDate = dt;
        }

        internal int GetStartMinutes()
        {
            return startMin;
        }

        internal void SetStartMinutes(int v)
        {
            startMin = v;
        }

        internal int GetEndMinutes()
        {
            return endMin;
        }

        internal void SetEndMinutes(int v)
        {
            endMin = v;
        }

        internal async void OnSaveClicked(object? sender, RoutedEventArgs e)
        {
            // The saving flag and the disabled button together block a second save while one is in
            // flight.
            if (saving) return;
            // Minutes are compared as plain numbers, so equal times are rejected, and so is an end
            // past midnight, such as a start of 1380 (11 PM) with an end of 60.
            if (endMin <= startMin) { err.Text = "End time has to be after the start."; err.IsVisible = true; return; }
            saving = true;
            saveWhen.IsEnabled = false;
            err.IsVisible = false;
            try
            {
                string dayStr = pickedDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // The line's fields are set before the call because MoveRecurLine reads the picked
                // values from the line.
                line.Date.Text = dayStr;
                line.Date.Tag = dayStr;
                line.StartMin = startMin;
                line.EndMin = endMin;
                line.ProvName = provName;
                line.ProvId = provId;
                await Editor.Owner.MoveRecurLine(line, Editor.team);
                if (line.Id == Editor.apptId.ToString(System.Globalization.CultureInfo.InvariantCulture)) Editor.onThisDate(dayStr);
                // re-list the open recurrence so its dates follow the new pattern
                var listed = await Editor.Owner._api.Call("appt_recur", new Dictionary<string, object?>
                    { ["op"] = "list", ["id"] = Editor.apptId });
                // The picker is cleared before the rows are redrawn from the fresh "list" result.
                Editor.ClearPicker();
                Editor.RenderRows(listed);
                // The header shows the "count" field of the list reply next to who.
                Editor.sub.Text = Editor.who + " · " + JsonFields.I(listed, "count") + " upcoming · saved";
                Editor.recurSaved = true;
                Editor.Owner._sigPhone = "";
                try
                {
                    // the open dashboard and the open day both change now
                    if (Editor.Owner._screen == "dashboard") await Editor.Owner.ShowDashboard(Editor.Owner._dashDate);
                    else await Editor.Owner.RenderWeek(0);
                }
                catch { }
            }
            catch (Exception ex)
            {
                err.Text = ex.Message;
                err.IsVisible = true;
                Editor.Owner.Toast(ex.Message);
                // saving and the button are reset only here; after a success they stay set.
                saveWhen.IsEnabled = true;
                saving = false;
            }
        }
    }

    /// <summary>
    /// Drives a clock-style time picker; read and write get and set a minute-of-day value held
    /// elsewhere, such as PickerScope's start or end.
    /// </summary>
    private sealed class StepperState
    {
        public StackPanel host;
        public Func<int> read;
        public string title;
        public Action<int> write;

        internal void Rebuild()   // 12-hour, 5-min
        {
            host.Children.Clear();
            // Wraps any integer into 0–1439: -30 becomes 1410 (11:30 PM) and 1500 becomes 60 (1:00
            // AM).
            int m = ((read() % 1440) + 1440) % 1440;
            int hh = m / 60; int mm = m % 60;
            string ap = hh >= 12 ? "PM" : "AM";
            // Hour 0 and hour 12 both show as 12, with AM or PM telling them apart.
            int h12 = hh % 12; if (h12 == 0) h12 = 12;
            // Rounds to the nearest 5-minute chip: 12 becomes 10, 13 becomes 15, and 58 rounds to
            // 60, which is clamped to 55 so the hour does not change.
            mm = (int)Math.Round(mm / 5.0) * 5; if (mm >= 60) mm = 55;
            host.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.ExtraBold,
                Foreground = BrushOf("#64748B"),
                Margin = new Thickness(4, 8, 0, 0) });
            host.Children.Add(new TextBlock { Text = ClockLabel((h12, mm, ap)), FontSize = 22, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#5B21B6"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
            // Each chip click writes the new time through SetTime and then rebuilds, so the label
            // and highlights are read back from the stored value.
            host.Children.Add(BuildChipList(Enumerable.Range(1, 12).Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                v => v == h12.ToString(System.Globalization.CultureInfo.InvariantCulture),
                v => { SetTime(int.Parse(v, System.Globalization.CultureInfo.InvariantCulture), mm, ap); Rebuild(); }));
            host.Children.Add(BuildChipList(Enumerable.Range(0, 12).Select(i => (i * 5).ToString("00", System.Globalization.CultureInfo.InvariantCulture)),
                v => v == mm.ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                v => { SetTime(h12, int.Parse(v, System.Globalization.CultureInfo.InvariantCulture), ap); Rebuild(); }));
            host.Children.Add(BuildChipList(new[] { "AM", "PM" }, v => v == ap,
                v => { SetTime(h12, mm, v); Rebuild(); }));
        }

        /// <summary>
        /// Converts the 12-hour parts to minutes with ClockMinutes and passes the result to write.
        /// </summary>
        internal void SetTime(int nh, int nm, string nap)
        {
            write(ClockMinutes(nh, nm, nap));
        }
    }

    private sealed partial class FormEntry
    {
        public JsonElement snap;
        public MainWindow Window;
    }
}
