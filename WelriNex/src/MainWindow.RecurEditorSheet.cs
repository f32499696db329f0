/*
 * Builds and runs the recurring-visit editor sheet inside the main window. RenderRows turns a JSON
 * pack of upcoming visits into a header plus one rounded card per visit. Each card is backed by a
 * RecurLineEditor and a RecurLine appended to the shared lines list, while boxIds and team are
 * filled as side tables. Saving walks a snapshot of lines and moves each visit through the owner
 * window one at a time. It then fetches the list again from the API and calls RenderRows to
 * rebuild every card from fresh data. HideSheet empties and hides the owner's sheet layer and
 * completes sheetDone, so whatever awaits the sheet resumes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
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
        /// Rebuilds the whole list from scratch. The rows panel, lines and boxIds are emptied
        /// first, so calling it again after a save leaves no stale cards or editor entries.
        /// </summary>
        internal void RenderRows(JsonElement pack)
        {
            ((Panel)rows).Children.Clear(); lines.Clear(); boxIds.Clear();
            var items = JsonFields.List(pack, "items");
            // The subtitle count comes from the pack's count field, not from the number of items.
            sub.Text = $"{who} · {JsonFields.I(pack, "count")} upcoming";
            // An empty items list ends with only a placeholder message, with no header row and no
            // editors.
            if (items.Count == 0)
            {
                ((Panel)rows).Children.Add(new TextBlock { Text = "No upcoming visits to edit.",
                    Foreground = MainWindow.BrushOf("#64748B"), Margin = new Thickness(0,16),
                    HorizontalAlignment = HorizontalAlignment.Center });
                return;
            }

            // 4 columns, the same widths as every row so they align
            HeaderRow header;
            header.heads = new Grid { ColumnDefinitions = new ColumnDefinitions("68,*,118,48"), Margin = new Thickness(6,2,4,8) };
            // Only three header cells are added, so the fourth column, which sits over the red
            // delete buttons, stays blank.
            MainWindow.AddHeaderCell("When", 0, TextAlignment.Left, ref header);
            MainWindow.AddHeaderCell("Visit", 1, TextAlignment.Left, ref header);
            MainWindow.AddHeaderCell("New Date/Time", 2, TextAlignment.Center, ref header);
            ((Panel)rows).Children.Add(header.heads);
            var ri = 0;
            foreach (var it in items)
            {
                var ed = new RecurLineEditor();
                ed.Editor = this;
                ri++; ed.vid = JsonFields.S(it, "id"); var date = JsonFields.S(it, "date");
                // A row counts as the current visit either by the server's flag or when its id
                // matches the appointment the editor was opened for. The id is compared as an
                // invariant-culture string, so culture-specific digit formatting cannot break the
                // match.
                bool cur = JsonFields.B(it, "current") || ed.vid == apptId.ToString(CultureInfo.InvariantCulture);

                // Tag keeps the date as loaded, while Text holds whatever the user types. boxIds
                // maps the box back to its visit id.
                ed.dateBox = new TextBox { Text = date, Tag = date, Watermark = "YYYY-MM-DD", Width = 120, MinHeight = 30 };
                boxIds[ed.dateBox] = ed.vid;
                ed.msg = new TextBlock { FontSize = 10, Foreground = MainWindow.BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap };
                // Focus leaving the date box hands off to the line editor's own save handler, not
                // to the sheet-wide one below.
                ed.dateBox.LostFocus += ed.OnSaveClicked;

                var chip = new Button { Content = "×", Foreground = MainWindow.BrushOf("#DC2626"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 18,
                    FontWeight = FontWeight.Bold, Width = 28, Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
                // The background, border, padding and five-column layout given here are all
                // replaced a few lines later. Only Child, the grid itself, stays as set.
                ed.row = new Border { Background = cur ? MainWindow.BrushOf("#F5F3FF") : Brushes.White, BorderBrush = MainWindow.BrushOf("#E2E8F0"), BorderThickness = new Thickness(0,0,0,1), Padding = new Thickness(4,6),
                    Child = new Grid { ColumnDefinitions = new ColumnDefinitions("28,*,140,120,28"), RowDefinitions = new RowDefinitions("Auto,Auto") } };
                ed.grid = (Grid)ed.row.Child;
                // ri is bumped before this check, so the first card gets 1 and stays white, the
                // second gets 2 and is tinted. The current visit overrides the stripe with its own
                // colour.
                var alt = ri % 2 == 0;
                ed.row.Background = cur ? MainWindow.BrushOf("#F5F3FF") : (alt ? MainWindow.BrushOf("#EEF2FF") : Brushes.White);
                ed.row.BorderBrush = cur ? MainWindow.BrushOf("#C4B5FD") : MainWindow.BrushOf("#E2E8F0");
                ed.row.BorderThickness = new Thickness(1);
                ed.row.CornerRadius = new CornerRadius(16);
                ed.row.Margin = new Thickness(2,0,2,10);
                ed.row.Padding = new Thickness(8,10);

                var service = JsonFields.S(it, "service");
                // Anything over 32 characters becomes its first 30 plus an ellipsis, so a
                // 40-character name shrinks to 31.
                if (service.Length > 32) service = service.Substring(0, 30) + "…";
                // a compact weekday, so it fits the narrow column
                var whenLabel = new TextBlock { Text = MainWindow.ShortDay(date), FontSize = 14, FontWeight = FontWeight.ExtraBold,
                    Foreground = cur ? MainWindow.BrushOf("#5B21B6") : MainWindow.BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                ed.provName = JsonFields.S(it, "provider"); if (ed.provName.Length == 0) ed.provName = "Unassigned";
                // The start and end texts are split into clock parts and reduced to one minute
                // count each. These counts feed the time label and the end-time check on save.
                var startClock = MainWindow.ClockParts(JsonFields.S(it, "start")); var endClock = MainWindow.ClockParts(JsonFields.S(it, "end"));
                int startMin = MainWindow.ClockMinutes(startClock.Item1, startClock.Item2, startClock.Item3), endMin = MainWindow.ClockMinutes(endClock.Item1, endClock.Item2, endClock.Item3);
                // A provider is appended only when MatchesProvider accepts no existing team entry,
                // so many visits with the same provider add a single choice.
                if (!team.Any(ed.MatchesProvider))
                    team.Add((JsonFields.S(it, "provider_id"), ed.provName)); // picker choices, lazily filled from visible providers
                var visit = new TextBlock { Text = service + (cur ? "  ·  this" : "") + "\n" + ed.provName,
                    FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = MainWindow.BrushOf("#334155"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
                var dateFace = new TextBlock { Text = MainWindow.ShortDay(date), FontSize = 12, FontWeight = FontWeight.ExtraBold, Foreground = MainWindow.BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
                var timeFace = new TextBlock { Text = MainWindow.FormatClockTime(startMin) + "–" + MainWindow.FormatClockTime(endMin), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = MainWindow.BrushOf("#6D28D9"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
                var xKids = new StackPanel { Spacing = 1 };
                xKids.Children.Add(dateFace); xKids.Children.Add(timeFace);
                var nbox = new Button { Content = xKids, Classes = { "quiet" }, Background = Brushes.White, BorderBrush = MainWindow.BrushOf("#C4B5FD"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), MinHeight = 52, Padding = new Thickness(4,6), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
                var xa = new TextBlock { Text = "×", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = MainWindow.BrushOf("#DC2626"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, Margin = new Thickness(0,-2,0,0) };
                chip.Classes.Add("quiet");
                chip.Content = xa;
                // eye-catching ×: a bigger, red tap target
                chip.Width = 40; chip.Height = 40; chip.MinWidth = 40; chip.MinHeight = 40; chip.MaxWidth = 40; chip.MaxHeight = 40;
                chip.Padding = new Thickness(0);
                chip.Background = MainWindow.BrushOf("#FEF2F2"); chip.BorderBrush = MainWindow.BrushOf("#FECACA");
                chip.BorderThickness = new Thickness(1); chip.CornerRadius = new CornerRadius(8);
                chip.HorizontalAlignment = HorizontalAlignment.Center; chip.VerticalAlignment = VerticalAlignment.Center;
                chip.HorizontalContentAlignment = HorizontalAlignment.Center; chip.VerticalContentAlignment = VerticalAlignment.Center;
                // The confirm panel starts hidden. The red chip reveals it, and Keep hides it
                // again.
                ed.ask = new Border { Background = MainWindow.BrushOf("#FEF2F2"), BorderBrush = MainWindow.BrushOf("#FECACA"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12), Padding = new Thickness(8,8), Margin = new Thickness(0,8,0,0), IsVisible = false };
                var keep = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Keep", Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center },
                    Background = MainWindow.BrushOf("#64748B"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
                ed.yesDel = new Button { Classes = { "quiet" }, Content = new TextBlock { Text = "Delete", Foreground = Brushes.White, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }, Background = MainWindow.BrushOf("#DC2626"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(10), MinHeight = 40, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
                // confirm stacked above the buttons so each keeps close to half the width
                var askT = new TextBlock { Text = "Delete " + MainWindow.ShortDay(date) + "?", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = MainWindow.BrushOf("#9F1239"), Margin = new Thickness(0,0,0,6) };
                var bp = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*") };
                bp.Children.Add(keep); Grid.SetColumn(ed.yesDel, 2); bp.Children.Add(ed.yesDel);
                ed.ask.Child = new StackPanel { Children = { askT, bp } };
                keep.Click += ed.HideAsk;

                // Replaces the five-column set from row creation with the header's widths, so
                // cells line up under the header.
                ed.grid.ColumnDefinitions = new ColumnDefinitions("68,*,118,48");
                ed.grid.RowDefinitions = new RowDefinitions("Auto,Auto");
                ed.AddToGrid(whenLabel, 0, 0); ed.AddToGrid(visit, 1, 0);
                ed.AddToGrid(nbox, 2, 0); ed.AddToGrid(chip, 3, 0);
                // The confirm panel takes the second grid row and spans all four columns, below
                // the card content.
                Grid.SetColumnSpan(ed.ask, 4); ed.AddToGrid(ed.ask, 0, 1);
                // RecurLine gathers the controls and values the save path works on. Its StartMin
                // and EndMin are the values OnSaveClicked checks and may adjust.
                ed.line = new RecurLine { Id = ed.vid, Service = service, Current = cur, Row = ed.row, Date = ed.dateBox, When = whenLabel, Visit = visit, DateFace = dateFace, StartMin = startMin, EndMin = endMin, ProvName = ed.provName, ProvId = JsonFields.S(it, "provider_id") };
                lines.Add(ed.line);
                // Tapping the date/time face goes to RemoveLine. The red chip only opens the
                // confirm panel, and deletion waits for its Delete button.
                nbox.Click += ed.RemoveLine;
                chip.Click += ed.ShowAsk;
                ed.yesDel.Click += ed.OnDeleteClicked;
                ((Panel)rows).Children.Add(ed.row);
            }
        }

        internal void HideSheet()
        {
            // The sheet layer may be absent, in which case only the result below is completed.
            if (Owner._sheets != null)
            {
                Owner._sheets.Children.Clear();
                Owner._sheets.IsHitTestVisible = false;
                Owner._sheets.IsVisible = false;
            }
            // TrySetResult, not SetResult, so closing the sheet twice does not throw on an
            // already-completed result.
            sheetDone.TrySetResult(true);
        }

        internal void OnSheetCloseClicked(object a, RoutedEventArgs b)
        {
            HideSheet();
        }

        /// <summary>
        /// Runs as an async void event handler, so every error has to be caught inside. The save
        /// button stays disabled for the whole run and is re-enabled in finally, whether saving
        /// works or fails.
        /// </summary>
        internal async void OnSaveClicked(object a, RoutedEventArgs b)
        {
            save.IsEnabled = false;
            try
            {
                // Iterates a copy because RenderRows, reached later in this method, clears lines.
                // Moves run one after another; the first failing move stops the loop, skips the
                // reload and ends up as a toast.
                foreach (var line in lines.ToList())
                {
                    // An end at or before the start becomes the start plus 120, capped at 1435.
                    // Start 600 with end 600 gives 720; start 1400 gives 1520, which is capped to
                    // 1435.
                    if (line.EndMin <= line.StartMin) line.EndMin = Math.Min(line.StartMin + 120, 1435);

                    await Owner.MoveRecurLine(line, team);
                }

                // After all moves, the list is read again with the list op, so the cards show what
                // the server holds rather than the edited controls.
                var pack = await Owner._api.Call("appt_recur",
                    new Dictionary<string, object?> { ["op"] = "list", ["id"] = apptId });
                RenderRows(pack);
                // Overwrites the subtitle RenderRows just set, adding the saved marker.
                sub.Text = $"{who} · {JsonFields.I(pack, "count")} upcoming · saved";
                recurSaved = true;
                Owner._sigPhone = "";
                try
                {
                    // Refreshes whichever main screen is open so moved visits show there too.
                    // Errors here are swallowed, so a failed refresh does not report a save that
                    // already succeeded as failed.
                    if (Owner._screen == "dashboard") await Owner.ShowDashboard(Owner._dashDate);
                    else await Owner.RenderWeek(0);
                }
                catch { }
            }
            catch (Exception e) { Owner.Toast(e.Message); }
            finally { save.IsEnabled = true; }
        }
    }
}
