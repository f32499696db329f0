using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // The shared reschedule form in field vocabulary. Studio staff use
        // this from the board; the field app shows what PHONES had until now.
        private void OpenMovePhone(JsonElement job, string date, string start, string end)
        {
            int id = JsonFields.I(job, "id");
            string name = JsonFields.S(job, "name");
            if (name.Length == 0) name = "this customer";
            // Cloning detaches the element from its parent JsonDocument, so the snapshot stays
            // readable for as long as this form keeps it.
            var snap = job.Clone();
            // This is the stored time, taken before any edits. Each stored field that is empty
            // falls back to the matching argument, so "Previously" always has something to show.
            var oldWhen = Pretty(JsonFields.S(snap, "date").Length == 0 ? date : JsonFields.S(snap, "date")) + "  ·  " + ClockLabel(ClockParts(JsonFields.S(snap, "time").Length == 0 ? start : JsonFields.S(snap, "time"))) + " – " + ClockLabel(ClockParts(JsonFields.S(snap, "end").Length == 0 ? end : JsonFields.S(snap, "end")));
            // A date that cannot be parsed opens the calendar on today.
            DateTime pickedDate; if (!DateTime.TryParse(date, out pickedDate)) pickedDate = DateTime.Today;
            var s = ClockParts(start); var e = ClockParts(end);
            var status = JsonFields.S(snap, "status"); if (status.Length == 0) status = "Active";
            var providerId = JsonFields.S(snap, "provider_id"); var provider = JsonFields.S(snap, "provider");
            var err = new TextBlock { Foreground = BrushOf("#B91C1C"), FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 13 };
            ComboBox Wheel(IEnumerable<string> items, string selected)
            {
                var w = new ComboBox { ItemsSource = items.ToList(), SelectedItem = selected, Height = 48, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Background = Brushes.White, Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(6, 4) };
                return w;
            }
            // ClockParts always returns an hour from 1 to 12 and a minute that is a multiple of 5
            // up to 55. So the selected string always matches one of these wheel items, and hour
            // index + 1 is the hour.
            var startH = Wheel(Enumerable.Range(1, 12).Select(n => n.ToString()), s.H.ToString());
            var startM = Wheel(Enumerable.Range(0, 12).Select(n => (n * 5).ToString("00")), s.M.ToString("00"));
            var startAp = Wheel(new[] { "AM", "PM" }, s.AP);
            var endH = Wheel(Enumerable.Range(1, 12).Select(n => n.ToString()), e.H.ToString());
            var endM = Wheel(Enumerable.Range(0, 12).Select(n => (n * 5).ToString("00")), e.M.ToString("00"));
            Grid TimeRow(ComboBox h, ComboBox m, ComboBox ap)
            {
                var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*,6,*") };
                g.Children.Add(h);
                PlaceInColumn(2, m); g.Children.Add(m);
                PlaceInColumn(4, ap); g.Children.Add(ap);
                return g;
            }
            TextBlock Lab(string text) => new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(2, 2, 0, 0) };
            var endAp = Wheel(new[] { "AM", "PM" }, e.AP);

            // The month grid reports taps through this callback. pickedDate is the value Continue
            // sends.
            var month = MonthGrid(pickedDate, d => pickedDate = d);

            // Assigned staff is the one field people most often need to change
            // (cover, sick, redeploy) so it is a real chip row here -- two taps
            // at most -- not buried in something else.
            var teamHost = new StackPanel { Spacing = 4 };
            var statuses = new List<string> { "Active", "Completed", "Hold", "Cancelled", "Stand by", "Locked Out", "Bump" };
            // A stored status outside the fixed list goes in front, so it still shows as the
            // selected pill and is kept if untouched.
            if (!statuses.Any(v => string.Equals(v, status, StringComparison.OrdinalIgnoreCase))) statuses.Insert(0, status);
            var statusWrap = new WrapPanel();
            void RebuildStatus()
            {
                statusWrap.Children.Clear();
                foreach (var item in statuses)
                {
                    var pair = StatusPillColours(item);
                    bool selected = string.Equals(item, status, StringComparison.OrdinalIgnoreCase);
                    var pill = new Border
                    {
                        Height = PillH, MinWidth = 98, CornerRadius = new CornerRadius(999), Margin = new Thickness(0, 0, 8, 8),
                        Background = selected ? new SolidColorBrush(Color.Parse(pair.fill)) : Brushes.White,
                        BorderBrush = selected ? new SolidColorBrush(Color.Parse(pair.line)) : BrushOf("#CBD5E1"), BorderThickness = new Thickness(selected ? 0 : 1),
                        Child = new TextBlock { Text = item, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf(selected ? pair.ink : "#64748B") }
                    };
                    // Only the status pills are rebuilt here.
                    ArmPress(pill, () => { status = item; RebuildStatus(); });
                    statusWrap.Children.Add(pill);
                }
            }
            RebuildStatus();
            // One pure route for every staff read, so a fallback can't drift
            // from it.
            string[] ScheduledIds()
            {
                var d = FindStaffToday(providerId, provider);
                // Null and empty mean different things here. Null means the staff record was not
                // found or is not working today, and RebuildTeam then shows the roster hint. An
                // empty array means the person is working but nobody is scheduled.
                return d != null && JsonFields.B(d.Value, "working") ? (d.Value.TryGetProperty("scheduled_ids", out var p) ? JsonStrings(p) : new string[0]) : null;
            }
            // Assignment is a sentence, not a filter, so this reads exactly
            // as the board ruler dialog does: who, then what is happening.
            void RebuildTeam()
            {
                var ids = ScheduledIds();
                var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                if (ids == null)
                {
                    row.Children.Add(new TextBlock { Text = "Assign during roster setup.", FontSize = 13, Foreground = BrushOf("#64748B"), VerticalAlignment = VerticalAlignment.Center });
                    teamHost.Children.Clear(); teamHost.Children.Add(row); return;
                }
                // Unassigned shows as selected when there is no provider id, or when the stored
                // provider is not among today's scheduled ids.
                bool any = providerId.Length > 0 && ids.Contains(providerId);

                var who = new WrapPanel { MaxWidth = 980 };
                void Chip(string text, bool selected, EventHandler<RoutedEventArgs> click, string avatar)
                {
                    // Selected staff chips take the colours of the status chosen when the block
                    // was last built.
                    var pair = StatusPillColours(status);
                    var chip = new Button { Classes = { "solid" }, MinHeight = PillH, Margin = new Thickness(0, 0, 7, 8),
                        Background = selected ? new SolidColorBrush(Color.Parse(pair.fill)) : Brushes.White,
                        Foreground = selected ? new SolidColorBrush(Color.Parse(pair.ink)) : BrushOf("#111827"),
                        BorderBrush = selected ? new SolidColorBrush(Color.Parse(pair.line)) : BrushOf("#CBD5E1"),
                        BorderThickness = new Thickness(selected ? 0 : 1), Padding = new Thickness(selected ? 12 : 14, 5, 16, 5) };
                    var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
                    if (avatar != null) inner.Children.Add(Monogram(avatar, 24));
                    else inner.Children.Add(new TextBlock { Text = "✓", FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, IsVisible = selected });
                    inner.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
                    chip.Content = inner;
                    chip.Click += click;
                    who.Children.Add(chip);
                }
                // Each tap rebuilds the whole staff block from ScheduledIds, so the selection
                // marks always follow providerId.
                Chip("Unassigned", !any, (_, _) => { providerId = ""; provider = "Unassigned"; RebuildTeam(); }, null);
                // Distinct gives one chip per id even if scheduled_ids repeats one.
                foreach (var staffId in ids.Distinct())
                {
                    var staffName = StaffName(staffId);
                    Chip(staffName, string.Equals(staffId, providerId, StringComparison.Ordinal), (_, _) => { providerId = staffId; provider = staffName; RebuildTeam(); }, staffName);
                }

                // "Herself" is the only noun a cleaner knows; the studio's
                // "primary contact" collides with the ruler's orange "P".
                int customerId = JsonFields.I(snap, "client_id");
                string customer = CustomerName(customerId);
                bool hasCustomer = customer.Length > 0;
                var customerWrap = new WrapPanel { MaxWidth = 980, Margin = new Thickness(0, 12, 0, 0), IsVisible = hasCustomer };
                void ReadChip(string text, bool selected, EventHandler<RoutedEventArgs> click)
                {
                    var chip = new Button { Classes = { "solid" }, MinHeight = PillH, Margin = new Thickness(0, 0, 7, 6),
                        Background = selected ? new SolidColorBrush(Color.Parse("#FDF2DC")) : Brushes.White, Foreground = BrushOf("#111827"),
                        BorderBrush = selected ? new SolidColorBrush(Color.Parse("#F5A53D")) : BrushOf("#CBD5E1"), BorderThickness = new Thickness(selected ? 1.5 : 1), Padding = new Thickness(14, 5, 16, 5) };
                    var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9, VerticalAlignment = VerticalAlignment.Center };
                    inner.Children.Add(new TextBlock { Text = selected ? "★" : "☆", Foreground = new SolidColorBrush(Color.Parse("#F5A53D")), FontSize = 16, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
                    inner.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });
                    chip.Content = inner;
                    chip.Click += click;
                    customerWrap.Children.Add(chip);
                }
                // Exactly one per read: turning one off leaves the read empty
                // rather than jumping to whoever is next.
                foreach (var staffId in ids.Distinct().ToArray())
                {
                    // Tapping the starred person clears the assignment. Tapping anyone else moves
                    // it to them.
                    ReadChip(StaffName(staffId) + " · " + StaffRole(staffId), staffId == providerId, (_, _) =>
                    { if (staffId == providerId) { providerId = ""; provider = "Unassigned"; } else { providerId = staffId; provider = StaffName(staffId); } RebuildTeam(); });
                }
                var block = new StackPanel { Spacing = 10 };
                block.Children.Add(who);
                // Opacity 0, not IsVisible, keeps the label's height, so the block does not shift
                // when a customer name appears.
                block.Children.Add(new TextBlock { Text = hasCustomer ? customer : "Assign Herself from Cleaning Studio.", Margin = new Thickness(0, 10, 0, 2), FontSize = 11, FontWeight = FontWeight.Bold, Opacity = hasCustomer ? 1 : 0, Foreground = BrushOf("#8B5CF6") });
                block.Children.Add(customerWrap);
                teamHost.Children.Clear();
                teamHost.Children.Add(block);
            }

            var confirm = new Button { Classes = { "solid" } };
            confirm.Content = new TextBlock { Text = "Continue", Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeight.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center };
            confirm.Background = BrushOf("#7C3AED"); confirm.BorderThickness = new Thickness(0); confirm.CornerRadius = new CornerRadius(12); confirm.MinHeight = 48;
            confirm.HorizontalAlignment = HorizontalAlignment.Stretch; confirm.HorizontalContentAlignment = HorizontalAlignment.Center;
            var back = new Button { Classes = { "quiet" } };
            back.Content = new TextBlock { Text = "Cancel move", Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeight.ExtraBold, HorizontalAlignment = HorizontalAlignment.Center };
            back.Background = BrushOf("#64748B"); back.BorderThickness = new Thickness(0); back.CornerRadius = new CornerRadius(12); back.MinHeight = 48;
            back.HorizontalAlignment = HorizontalAlignment.Stretch; back.HorizontalContentAlignment = HorizontalAlignment.Center;
            ArmPress(back, () => CloseSheet());
            // The date, wheels, staff and status are all read when Continue is pressed, not when
            // the form is built. The closure sees the latest pickedDate, providerId, provider and
            // status.
            ArmPress(confirm, () => ConfirmAdjust(job, id, name, oldWhen, pickedDate.ToString("yyyy-MM-dd"), ToTime((int)startH.SelectedIndex + 1, (int)startM.SelectedIndex, startAp.SelectedIndex == 1), ToTime((int)endH.SelectedIndex + 1, (int)endM.SelectedIndex, endAp.SelectedIndex == 1), providerId, provider, status));
            var root = new StackPanel { Spacing = 6 };
            root.Children.Add(new TextBlock { Text = "Adjust appointment", FontSize = 26, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"), Margin = new Thickness(0, 0, 0, 2) });
            root.Children.Add(new Border { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 7), Child = new StackPanel { Spacing = 0, Children = { new TextBlock { Text = "CUSTOMER", FontSize = 11, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#7C3AED") }, new TextBlock { Text = name, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") } } } });
            root.Children.Add(Lab("Date"));
            root.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E9D5FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(8, 6), Child = month });
            root.Children.Add(Lab("Start")); root.Children.Add(TimeRow(startH, startM, startAp));
            root.Children.Add(Lab("End")); root.Children.Add(TimeRow(endH, endM, endAp));
            root.Children.Add(Lab("Assigned staff")); root.Children.Add(teamHost);
            root.Children.Add(Lab("Status")); root.Children.Add(statusWrap);
            root.Children.Add(new TextBlock { Text = "Previously: " + oldWhen, FontSize = 13, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            root.Children.Add(err);
            root.Children.Add(new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*"), Margin = new Thickness(0, 4, 0, 0), Children = { PlaceInColumn(0, back), PlaceInColumn(2, confirm) } });
            ShowSheet(root, 520, true);
            // The day's roster comes in after the form shows; the staff block is built again then.
            _ = LoadDayRoster(pickedDate.ToString("yyyy-MM-dd"), RebuildTeam);
            // teamHost stays empty until this first build. Every later rebuild replaces its single
            // child.
            RebuildTeam();
        }
        private Control MonthGrid(DateTime selected, Action<DateTime> pick)
        {
            // The view always starts on the 1st of the month. chosen drops the time part so it
            // compares equal to day cells.
            var shown = new DateTime(selected.Year, selected.Month, 1); var chosen = selected.Date;
            var host = new StackPanel { Spacing = 4 };
            void Render()
            {
                host.Children.Clear();
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,40"), VerticalAlignment = VerticalAlignment.Center };
                var back = new Button { Content = "‹", MinWidth = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Left };
                ArmPress(back, () => { shown = shown.AddMonths(-1); Render(); }); header.Children.Add(back);
                var title = new TextBlock { Text = shown.ToString("MMMM yyyy"), FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(title, 1); header.Children.Add(title);
                var forward = new Button { Content = "›", MinWidth = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Right };
                ArmPress(forward, () => { shown = shown.AddMonths(1); Render(); }); Grid.SetColumn(forward, 2); header.Children.Add(forward);
                host.Children.Add(header);
                // This steps back to the Monday on or before the 1st. DayOfWeek counts Sunday as
                // 0, so a month starting on Sunday steps back 6 days and one starting on Monday
                // steps back 0.
                var first = shown.AddDays(-(((int)shown.DayOfWeek + 6) % 7));
                // Six rows give 42 cells. That always covers 31 days plus the largest lead-in of 6
                // days.
                for (int week = 0; week < 6; week++)
                {
                    var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*"), ColumnSpacing = 4, RowDefinitions = new RowDefinitions("40") };
                    for (int day = 0; day < 7; day++)
                    {
                        var d = first.AddDays(week * 7 + day); var date = d;
                        var b = new Button { Content = d.Day.ToString(), MinWidth = 40, Height = 40, FontSize = 16, FontWeight = FontWeight.Bold,
                            Background = date.Date == chosen ? new SolidColorBrush(Color.Parse("#7C3AED")) : Brushes.White,
                            Foreground = date.Date == chosen ? Brushes.White : BrushOf(date.Month == shown.Month ? "#111827" : "#94A3B8"), CornerRadius = new CornerRadius(9), Padding = new Thickness(0) };
                        // Tapping a grey day from a neighbouring month also turns the header to
                        // that month.
                        ArmPress(b, () => { chosen = date.Date; if (date.Month != shown.Month) shown = new DateTime(date.Year, date.Month, 1); pick(date.Date); Render(); });
                        grid.Children.Add(b); Grid.SetColumn(b, day);
                    }
                    host.Children.Add(grid);
                }
                // The plain-language footer names the picked day; it only shows when the month is
                // within a year of the current year.
                if (Math.Abs(shown.Year - DateTime.Today.Year) <= 1)
                    host.Children.Add(new TextBlock { Text = HumanDate(chosen), FontSize = 13, Foreground = BrushOf("#64748B") });
            }
            Render();
            return host;
        }

        // 12-hour wheels. Anything stored is normalized here so "9:00" and
        // "09:00" land on the same wheel position.
        private static (int H, int M, string AP) ClockParts(string raw)
        {
            string s = (raw ?? "").Trim();
            // Text that matches neither pattern lands on 9:00 AM.
            int hour = 9, minute = 0;
            var match = Regex.Match(s, @"(\d{1,2}):(\d{2})\s*(AM|PM)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                hour = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                minute = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                string mark = match.Groups[3].Value.ToUpperInvariant();
                // 12 PM stays 12 and 12 AM becomes 0. This makes line 248 treat noon as PM and
                // midnight as AM.
                if (mark == "PM" && hour != 12) hour += 12;
                if (mark == "AM" && hour == 12) hour = 0;
            }
            else
            {
                // With no AM/PM, the value is read as 24-hour from the start of the string.
                // "14:30" becomes 2:30 PM, and a bare "9:00" is 9 AM.
                match = Regex.Match(s, @"^(\d{1,2}):(\d{2})");
                if (match.Success)
                {
                    hour = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    minute = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            string ap = hour >= 12 ? "PM" : "AM";
            // Hour 0 shows as 12, to match the 1 to 12 wheel.
            int h12 = hour % 12; if (h12 == 0) h12 = 12;
            // This rounds to the nearest five minutes without carrying into the hour. For example,
            // 57 gives 11.4, which rounds to 55. 58 gives 11.6, which rounds to 60 and is clamped
            // to 55.
            minute = (int)(Math.Round(minute / 5.0) * 5); if (minute >= 60) minute = 55;
            return (h12, minute, ap);
        }
        private static string ClockLabel((int H, int M, string AP) p) => p.H + ":" + p.M.ToString("00") + " " + p.AP;
        // A plain 24-hour reading of the chosen wheels, for ordering both read.
        private static int ClockMinutes(int h12, int minute, string ap) => (h12 % 12 + (string.Equals(ap, "PM", StringComparison.OrdinalIgnoreCase) ? 12 : 0)) * 60 + minute;
        /// Final, deliberate confirmation before the appointment is changed:
        /// a short, centred bubble that spells out the new date, time, staff
        /// and status.
        private void ConfirmAdjust(JsonElement job, int id, string name, string oldWhen, string date, string start, string end, string providerId, string provider, string status)
        {
            var line = new TextBlock { Text = "You are changing " + name + "'s appointment to:\n\n" + "Date: " + Pretty(date) + "\nTime: " + start + " – " + end + "\nStaff: " + (provider.Length == 0 ? "Unassigned" : provider) + "\nStatus: " + status + "\n\nAre you sure?", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#374151"), FontSize = 14 };
            // Removing the focus adorner stops a focus ring from showing on the confirm button.
            var yes = new Button { Classes = { "solid" }, Content = "Yes, update appointment", FocusAdorner = null };
            // A hollow confirm stayed too quiet and the arm fill cancelled the
            // border to nothing. Quiet, not clear: soft surface, always a rim.
            var no = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Go back", Foreground = BrushOf("#111827"), FontWeight = FontWeight.SemiBold }, Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), Cursor = new Cursor(StandardCursorType.Hand) };
            var err = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
            // Go back rebuilds the form from the chosen date, start and end, so the picked date
            // and times survive. Staff and status are read from the stored job again, so any
            // change to them is lost.
            ArmPress(no, () => OpenMovePhone(job, date, start, end));
            bool saving = false;
            async void Save()
            {
                // A second press is ignored while the save is pending. The flag is cleared after
                // either outcome, so a refused save can be pressed again.
                if (saving) return; saving = true;
                // The summary is built before the save, so the notify offer describes the values
                // that were sent.
                string after = Pretty(date) + " " + start + " – " + end + (provider.Length == 0 ? "" : " · " + provider);
                // A null result means the save went through. Anything else is the text to show.
                string refusal = await SaveJob(job, new Dictionary<string, object> { ["scheduled_on"] = date, ["starts_at"] = start, ["ends_at"] = end, ["provider_id"] = providerId.Length == 0 ? null : providerId, ["status"] = status });
                if (refusal != null) SetLightText(err, refusal);
                else { CloseSheet(); _ = RefreshCurrent(); _ = AskNotifyForChange(id, providerId, name, oldWhen, after, job); }
                saving = false;
            }
            ArmPress(yes, Save);
            var sheet = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = "Confirm change", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") }, new Border { Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#E9D5FF"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Child = line }, err, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { no, yes } } } };
            sheet.Width = 420;
            ShowSheet(sheet, 480, true);
        }
        private static Control PlaceInColumn(int col, Control child) { Grid.SetColumn(child, col); return child; }

        // A status pill's fill, rim and ink, in the hues StatusColor (MainWindow.ShellEventHandlers.cs) gives each status.
        private static (string fill, string line, string ink) StatusPillColours(string status) => status switch
        {
            "Active" => ("#EDE9FE", "#7C3AED", "#4C1D95"),
            "Completed" => ("#D1FAE5", "#10B981", "#065F46"),
            "Hold" => ("#FEF3C7", "#F59E0B", "#92400E"),
            "Cancelled" or "Canceled" => ("#FEE2E2", "#EF4444", "#991B1B"),
            _ => ("#F1F5F9", "#94A3B8", "#334155"),
        };

        // A round badge with a person's initials.
        private static Control Monogram(string name, double size) => new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2), Background = BrushOf("#EDE9FE"),
            Child = new TextBlock { Text = Initials(name), FontSize = size * 0.42, FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        // The wheels' reading as "h:mm AM": the minute wheel holds 5-minute steps, so index 3 is :15.
        private static string ToTime(int hour12, int minuteIndex, bool pm) =>
            hour12 + ":" + (Math.Clamp(minuteIndex, 0, 11) * 5).ToString("00") + (pm ? " PM" : " AM");

        // The month grid's plain-language footer, e.g. "Thursday, March 5".
        private static string HumanDate(DateTime d) =>
            d.ToString(d.Year == DateTime.Today.Year ? "dddd, MMMM d" : "dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

        // Shows a refusal in the confirm bubble's error line.
        private static void SetLightText(TextBlock line, string text)
        {
            line.Text = text;
            line.IsVisible = true;
        }

        // The strings of a JSON array, e.g. a day's scheduled staff ids.
        private static string[] JsonStrings(JsonElement arr) =>
            arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).ToArray() : Array.Empty<string>();

        // The Adjust form's day roster: the staff list (staff op=list) and the jobs of the day the
        // form opened on (appt_week, one day).
        private string _rosterDay = "";
        private List<JsonElement> _rosterStaff = new();
        private List<JsonElement> _rosterJobs = new();

        private async System.Threading.Tasks.Task LoadDayRoster(string day, Action rebuild)
        {
            // Another day's jobs must not stand in while this day loads.
            if (day != _rosterDay) { _rosterDay = day; _rosterJobs = new(); }
            try
            {
                _rosterStaff = JsonFields.List(await _api.Call("staff", new Dictionary<string, object?> { ["op"] = "list" }), "staff");
                var range = await LoadWeek(day, "day");
                // A form opened on another day since then owns the roster now.
                if (day != _rosterDay) return;
                _rosterJobs = JsonFields.List(range, "days").Where(d => JsonFields.S(d, "date") == day).SelectMany(d => JsonFields.List(d, "jobs")).ToList();
            }
            catch { return; }
            rebuild();
        }

        // Who works the roster's day: everyone on one of its jobs (the job's team, else its
        // provider), and the person on this job (by id, else by name). Null until the staff list
        // is in.
        private JsonElement? FindStaffToday(string providerId, string provider)
        {
            if (_rosterStaff.Count == 0) return null;
            if (providerId.Length == 0) providerId = JsonFields.S(_rosterStaff.FirstOrDefault(s => string.Equals(JsonFields.S(s, "name"), provider, StringComparison.OrdinalIgnoreCase)), "id");
            var ids = _rosterJobs.SelectMany(j => JsonFields.Strings(j, "team").DefaultIfEmpty(JsonFields.S(j, "provider_id"))).Prepend(providerId)
                .Where(id => _rosterStaff.Any(s => JsonFields.S(s, "id") == id)).Distinct().ToList();
            return JsonSerializer.SerializeToElement(new Dictionary<string, object> { ["working"] = ids.Count > 0, ["scheduled_ids"] = ids });
        }

        private JsonElement RosterStaff(string id) => _rosterStaff.FirstOrDefault(s => JsonFields.S(s, "id") == id);

        private string StaffName(string id) => JsonFields.S(RosterStaff(id), "name");

        private string StaffRole(string id) => JsonFields.S(RosterStaff(id), "title");

        // The customer's name as the day's jobs carry it; empty when none of them is theirs.
        private string CustomerName(int customerId) =>
            JsonFields.S(_rosterJobs.FirstOrDefault(j => customerId > 0 && JsonFields.I(j, "client_id") == customerId), "name");

        // Saves the adjusted appointment through appt_reschedule; null when it went through, else
        // the server's refusal to show.
        private async System.Threading.Tasks.Task<string?> SaveJob(JsonElement job, Dictionary<string, object> change)
        {
            try
            {
                await _api.Call("appt_reschedule", new Dictionary<string, object?>
                {
                    ["id"] = JsonFields.I(job, "id"), ["date"] = change.GetValueOrDefault("scheduled_on"),
                    ["start"] = change.GetValueOrDefault("starts_at"), ["end"] = change.GetValueOrDefault("ends_at"),
                    ["provider_id"] = change.GetValueOrDefault("provider_id"), ["status"] = change.GetValueOrDefault("status"),
                });
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }

        // A pressable pill (a Border, not a Button): a left press runs the action once per press.
        private void ArmPress(Border pill, Action act)
        {
            pill.Cursor = new Cursor(StandardCursorType.Hand);
            pill.PointerPressed += (_, e) =>
            {
                if (!e.GetCurrentPoint(pill).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                act();
            };
        }

        private static void OpenChecklistPrint(string path)
        {
            // Quotes are stripped from the path so it cannot end the quoted argument early.
            string quoted = "\"" + path.Replace("\"", "") + "\"";
            // A common browser's own print panel, not the OS print-spooler
            // dialog its ShellExecute resolves to. Fall back to the OS's own
            // .pdf handler only when no such browser is installed.
            var candidates = new[] { Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\Microsoft\Edge\Application\msedge.exe"), Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Microsoft\Edge\Application\msedge.exe"), Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\Google\Chrome\Application\chrome.exe"), Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Google\Chrome\Application\chrome.exe") };
            // The first browser found wins, checked in the order listed. It is started directly
            // with the quoted path as its only argument.
            foreach (var browser in candidates) if (File.Exists(browser)) { Process.Start(new ProcessStartInfo(browser, quoted) { UseShellExecute = false }); return; }
            // A document can only be opened through its file association with shell execute turned
            // on, and .NET turns it off by default.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// This is the outer frame for checklist cards. ClShell adds a title above the body inside
        /// it.
        /// </summary>
        private static Border ClFrame(Control child) => new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(12), BoxShadow = BoxShadows.Parse("0 8 20 0 #144C1D95"), Child = child
        };
        /// <summary>
        /// The title is shown uppercase whatever case it is passed in.
        /// </summary>
        private static Border ClShell(string title, Control body) => ClFrame(new StackPanel { Spacing = 8, Children = { new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") }, body } });
        private static Border ClCard() => new Border { Background = Brushes.White, BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(14) };
    }
}
