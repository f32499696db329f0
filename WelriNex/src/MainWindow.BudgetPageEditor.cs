/*
 * Nested helper classes hold the state and event handlers behind parts of the main window's pages.
 * The day helpers move the listed date and return to the dispatch screen, or turn grouped stops
 * into a toast, a dispatch card or a pre-filled compose message, and a job card opens the job
 * editor when pressed. The budget page context edits the weekly budget document: body edits go
 * into a 50-entry undo history, and every change restarts a debounced save whose status line
 * ignores outdated results. The recurring-client helpers filter rows by their tags and open the
 * selected client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class DayNavigator
    {
        internal async Task LoadDayAsync()
        {
            // The current day, or the window's today when day is empty, is passed with 1 to Shift
            // and becomes the listed date before the dispatch screen is shown.
            Window._listDate = Shift(day.Length > 0 ? day : Window._today, 1);
            await Window.ShowScreen("dispatch");
        }

        internal async Task ToastRouteAsync()
        {
            Window.Toast("Routes follow the assigned team for " + Pretty(day) + ".");
            await Task.CompletedTask;
        }

        // One card listing each team's stops for the day.
        internal async Task ShowDispatchCardAsync()
        {
            // Each group gives its key on one line, then one indented line per stop with time,
            // name and city; with no groups the text is empty and the card shows "No stops."
            string text = string.Join("\n", groups.Select(g => g.Key + "\n" + string.Join("\n", g.Select(j => "  " + JsonFields.S(j, "time") + "  " + JsonFields.S(j, "name") + "  " + JsonFields.S(j, "city")))));
            Window.ShowCard("Dispatch " + Pretty(day), new TextBlock { Text = text.Length == 0 ? "No stops." : text, FontSize = 13, TextWrapping = TextWrapping.Wrap }, 480, false);
            await Task.CompletedTask;
        }

        internal async Task OpenComposeAsync()
        {
            // Same layout as the dispatch card but without the city, used as the compose body.
            string text = string.Join("\n", groups.Select(g => g.Key + "\n" + string.Join("\n", g.Select(j => "  " + JsonFields.S(j, "time") + "  " + JsonFields.S(j, "name")))));
            Window.OpenCompose("", "Route " + Pretty(day), text, 0);
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Links a pressed job card to its JSON snapshot and the navigator whose data supplies the
    /// date.
    /// </summary>
    private sealed class JobCardState
    {
        public JsonElement snap;
        public DayNavigator Owner = null!;

        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The editor gets the snapshot, the navigator data's date and the job's own start and
            // end times.
            Owner.Window.OpenEditor(snap, JsonFields.S(Owner.data, "date"), JsonFields.S(snap, "time"), JsonFields.S(snap, "end"));
        }
    }

    // The weekly budget document editor: undo history, HTML tag tools and a debounced save.
    private sealed class BudgetPageContext
    {
        /// <summary>
        /// Set only while Undo or Redo assigns body text, so that assignment is not recorded as a
        /// new edit.
        /// </summary>
        public bool mute;
        public TextBox body = null!;
        /// <summary>
        /// Index of the current text in history; Undo and Redo move it without removing entries.
        /// </summary>
        public int histAt;
        public List<string> history = null!;
        /// <summary>
        /// Incremented by every ScheduleSave; a save or timer tick whose captured value differs is
        /// outdated and leaves the status alone.
        /// </summary>
        public int saveEpoch;
        public TextBlock status = null!;
        public MainWindow Owner = null!;
        public string week = null!;
        public TextBox title = null!;
        /// <summary>
        /// Compared with the owner's navigation token so a save finishing after the page was left
        /// does not report success.
        /// </summary>
        public int token;
        public DispatcherTimer? timer;
        public EventHandler? tick;
        public WrapPanel tools = null!;
        public WrapPanel bar = null!;

        internal void RecordHistory()
        {
            if (mute) { return; }
            string text = body.Text ?? "";
            // Editing after an undo drops the redo branch: with 5 entries and histAt 2, entries 3
            // and 4 are removed.
            if (histAt < history.Count - 1)
            {
                history.RemoveRange(histAt + 1, history.Count - histAt - 1);
            }
            // An entry equal to the last one is not added twice.
            if (history.Count == 0 || history[history.Count - 1] != text)
            {
                history.Add(text);
            }
            // The oldest entry goes once the list passes 50, and histAt always ends on the newest
            // entry.
            if (history.Count > 50) { history.RemoveAt(0); }
            histAt = history.Count - 1;
        }

        internal async Task SaveAsync()
        {
            // The epoch is captured before awaiting so a later edit can be detected after the call
            // returns.
            int savedEpoch = saveEpoch;
            status.Text = "Saving…";
            status.Foreground = BrushOf("#64748B");
            try
            {
                await Owner._api.Call("budget_doc", new Dictionary<string, object?> { ["op"] = "save", ["week"] = week, ["title"] = title.Text ?? "", ["html"] = body.Text ?? "" }, default);
                // A newer edit or a page change leaves "Unsaved changes" or the new page
                // untouched.
                if (savedEpoch != saveEpoch || token != Owner._navToken) { return; }
                status.Text = "All changes saved";
            }
            catch (Exception ex)
            {
                // An error is shown only when no newer edit has been scheduled since this save
                // began.
                if (savedEpoch == saveEpoch)
                {
                    status.Text = ex.Message;
                    status.Foreground = BrushOf("#BE123C");
                }
            }
        }

        internal void ScheduleSave()
        {
            // Without office admin rights nothing is marked unsaved and no save is scheduled.
            if (!Owner.OfficeAdmin()) { return; }
            status.Text = "Unsaved changes";
            status.Foreground = BrushOf("#B45309");
            // Example: three keystrokes inside 700 ms give epochs 1, 2 and 3; each restarts the
            // timer, so one save runs 700 ms after the last.
            int epoch = ++saveEpoch;
            timer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            timer.Stop();
            // The previous handler is detached so only the newest closure, holding the current
            // epoch, runs on the tick.
            if (tick is not null) { timer.Tick -= tick; }
            tick = (_, _) =>
            {
                if (epoch != saveEpoch) { return; }
                // Stopping the timer makes each burst of edits save once instead of on every
                // interval.
                timer?.Stop();
                _ = SaveAsync();
            };
            timer.Tick += tick;
            timer.Start();
        }

        internal void WrapSelection(string open, string close)
        {
            if (!Owner.OfficeAdmin()) { return; }
            string text = body.Text ?? "";
            // Both ends are ordered and clamped to the text, so a reversed selection is wrapped too.
            int start = Math.Clamp(Math.Min(body.SelectionStart, body.SelectionEnd), 0, text.Length);
            // Example: selection ends 10 and 4 in an 8-character text give start 4 and end 8, so
            // length 4.
            int length = Math.Max(0, Math.Clamp(Math.Max(body.SelectionStart, body.SelectionEnd), 0, text.Length) - start);
            string selected = length > 0 ? text.Substring(start, length) : "";
            // Assigning Text raises TextChanged, so a wrap reaches the same path as a typed edit.
            body.Text = text.Substring(0, start) + open + selected + close + text.Substring(start + length);
            // The selection is put back around the original text inside the tags; an empty
            // selection leaves the caret between the opening and closing tags.
            body.SelectionStart = start + open.Length;
            body.SelectionEnd = body.SelectionStart + selected.Length;
            body.Focus();
        }

        internal Button CreateToolButton(string text, Action go)
        {
            var button = new Button
            {
                Content = text,
                Background = Brushes.White,
                BorderBrush = BrushOf("#CBD5E1"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 4),
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                MinHeight = BooksPhone() ? 40 : 0,
                IsEnabled = Owner.OfficeAdmin(),
                // A press keeps the focus (and so the selection) in the page, for WrapSelection.
                Focusable = false
            };
            // The action runs on click; the button is disabled for non-admins, so it never fires
            // for them.
            button.Click += (_, _) => go();
            return button;
        }

        internal void AddToolButton(Control c)
        {
            // On phones buttons get a 40-unit minimum height for touch; other controls only get
            // the margin.
            c.Margin = new Thickness(0, 0, 4, 4);
            if (BooksPhone() && c is Button button)
            {
                button.MinHeight = 40;
            }
            tools.Children.Add(c);
        }

        internal async Task ShiftWeekBackAsync()
        {
            // The week offset changes and the whole budget page is rebuilt for the new week.
            Owner._budgetShift = Owner._budgetShift - 1;
            await Owner.ShowWeeklyBudget();
        }

        internal async Task ShiftWeekForwardAsync()
        {
            Owner._budgetShift = Owner._budgetShift + 1;
            await Owner.ShowWeeklyBudget();
        }

        internal async Task ResetWeekAsync()
        {
            // Offset 0 returns the page to the base week.
            Owner._budgetShift = 0;
            await Owner.ShowWeeklyBudget();
        }

        internal void AddBarButton(Control c)
        {
            c.Margin = new Thickness(0, 0, 4, 4);
            bar.Children.Add(c);
        }

        internal void Undo()
        {
            // Nothing happens at the first entry; muting keeps the restored text from truncating
            // the redo entries.
            if (histAt <= 0) { return; }
            histAt--;
            mute = true;
            body.Text = history[histAt];
            mute = false;
            // The restored text is saved like any other change.
            ScheduleSave();
        }

        internal void Redo()
        {
            // Nothing happens at the newest entry.
            if (histAt >= history.Count - 1) { return; }
            histAt++;
            mute = true;
            body.Text = history[histAt];
            mute = false;
            ScheduleSave();
        }

        /// <summary>
        /// Every formatting button inserts a fixed tag pair around the selection through
        /// WrapSelection.
        /// </summary>
        internal void Bold() => WrapSelection("<b>", "</b>");
        internal void Italic() => WrapSelection("<i>", "</i>");
        internal void Underline() => WrapSelection("<u>", "</u>");
        internal void AlignLeft() => WrapSelection("<div style=\"text-align:left\">", "</div>");
        internal void AlignCenter() => WrapSelection("<div style=\"text-align:center\">", "</div>");
        internal void AlignRight() => WrapSelection("<div style=\"text-align:right\">", "</div>");
        internal void BulletList() => WrapSelection("<ul><li>", "</li></ul>");
        internal void NumberedList() => WrapSelection("<ol><li>", "</li></ol>");
        internal void RedText() => WrapSelection("<span style=\"color:#b91c1c\">", "</span>");
        internal void Highlight() => WrapSelection("<span style=\"background:#fde68a\">", "</span>");
        internal void SmallText() => WrapSelection("<span style=\"font-size:13px\">", "</span>");
        internal void LargeText() => WrapSelection("<span style=\"font-size:20px\">", "</span>");
        internal void SerifFont() => WrapSelection("<span style=\"font-family:Georgia,serif\">", "</span>");
        internal void MonospaceFont() => WrapSelection("<span style=\"font-family:Courier New,monospace\">", "</span>");

        internal void OnBodyChanged(object? sender, TextChangedEventArgs e)
        {
            // Body edits enter the undo history and start the save.
            RecordHistory();
            ScheduleSave();
        }

        internal void OnTitleChanged(object? sender, TextChangedEventArgs e)
        {
            // Title edits are saved but not recorded, so Undo and Redo affect only the body.
            ScheduleSave();
        }
    }

    private sealed class RecurClientsState
    {
        public MainWindow Owner = null!;
        public TextBox find = null!;
        public StackPanel list = null!;
        public TextBlock count = null!;

        internal async void OnOpenReportClicked(object? sender, RoutedEventArgs e)
        {
            await Owner.OpenWebReport("", null, null);
        }

        internal void OnFindTextChanged(object? sender, TextChangedEventArgs e)
        {
            // The query is trimmed and lowercased and matched against each row's Tag string with a
            // plain Contains.
            string query = (find.Text ?? "").Trim().ToLowerInvariant();
            int shown = 0;
            foreach (Control child in list.Children)
            {
                if (child is null) { continue; }
                // An empty query shows every row; a row without a string Tag matches only the
                // empty query.
                bool match = query.Length == 0 || (child.Tag as string ?? "").Contains(query);
                child.IsVisible = match;
                if (match) { shown++; }
            }
            // The count uses the singular only for exactly one, e.g. "1 recurring client", "0
            // recurring clients".
            count.Text = shown.ToString() + (shown == 1 ? " recurring client" : " recurring clients");
        }
    }

    private sealed class RecurClientRowState
    {
        public string snap = null!;
        public RecurClientsState Filter = null!;

        internal async void OnOpenClientClicked(object? sender, RoutedEventArgs e)
        {
            // The stored string for this row is passed to the owner to open that client.
            await Filter.Owner.OpenRecurClient(snap);
        }
    }
}
