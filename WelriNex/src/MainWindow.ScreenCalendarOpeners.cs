/*
 * Small handler objects hold the state a click needs and route UI events into MainWindow. Each
 * handler passes its async work to Owner.Guard, caching the work delegate in a field the first
 * time it is used. The work then calls the owner's API or sets owner fields, closes the popup, and
 * refreshes or redraws a view.
 */
namespace WelriNex;
using System; using System.Collections.Generic; using System.Linq; using System.Text.Json; using System.Threading.Tasks;
using Avalonia; using Avalonia.Controls; using Avalonia.Interactivity; using Avalonia.Layout; using Avalonia.Markup.Xaml; using Avalonia.Media; using Avalonia.Threading;

public partial class MainWindow : Window
{
    private sealed partial class ScreenOpener
    {
        /// <summary>
        /// The ??= creates the delegate on the first click and hands the same one to Guard on every
        /// later click.
        /// </summary>
        internal async void OnClick(object s, RoutedEventArgs e) { await Owner.Guard(refreshTask ??= OpenScreenAsync); }
        internal Task OpenScreenAsync() => Owner.OpenScreen(screen, null, null);
        internal async void ClearStickyPins(object s, RoutedEventArgs e) { await Owner.Guard(loadTask ??= LoadTableAsync); }
        internal async void MarkNoticesRead(object s, RoutedEventArgs e) { await Owner.Guard(exportTask ??= ExportTableAsync); }
        /// <summary>
        /// Clears sticky pins through the API, then closes the popup and refreshes the chrome only
        /// after the call completes.
        /// </summary>
        internal async Task LoadTableAsync() { await Owner._api.Call("sticky_clear_pins"); Owner.ClosePop(); await Owner.RefreshChrome(); }
        /// <summary>
        /// Sends notification_read with an empty argument dictionary, then closes the popup and
        /// refreshes the chrome.
        /// </summary>
        internal async Task ExportTableAsync() { await Owner._api.Call("notification_read", new Dictionary<string, object>()); Owner.ClosePop(); await Owner.RefreshChrome(); }
    }

    private sealed class PinnedNoteState
    {
        public JsonElement note; public ScreenOpener Handler;
        internal void OnEditClicked(object s, RoutedEventArgs e) { Handler.Owner.ClosePop(); Handler.Owner.OpenStickyEditor(note); }
    }

    private sealed class CardLineHandler
    {
        public string[] snap; public ScreenOpener Handler; public Func<string, int, (string, string)> LineMapper;
        internal void OnCardClicked(object s, RoutedEventArgs e) { Handler.Owner.ClosePop(); Handler.Owner.ShowCard(JsonFields.S(Handler.data, "title"), Handler.Owner.Lines(Handler.cols.Select(LineMapper ??= MapLine).ToArray()), 480, false); }
        /// <summary>
        /// Pairs each column with the snapshot value at the same index, or an empty string when
        /// snap is shorter: columns A, B, C with snap 1, 2 give (A,1), (B,2), (C,"").
        /// </summary>
        internal (string, string) MapLine(string c, int i) => (c, i < snap.Length ? snap[i] : "");
    }

    private sealed class CalendarLoader
    {
        public MainWindow Owner; public Control target;
        /// <summary>
        /// Fills _calMonth only when it is empty, keeping any month already chosen. It takes the
        /// first seven characters of _today, or the current month from the system clock when _today
        /// is shorter than that.
        /// </summary>
        internal async Task ShowCalendarAsync() { if (Owner._calMonth.Length == 0) Owner._calMonth = Owner._today.Length < 7 ? DateTime.Today.ToString("yyyy-MM") : Owner._today.Substring(0, 7); await Owner.ShowCalendar(target); }
    }

    private sealed class CalendarContext
    {
        public MainWindow Owner; public DateTime sunday; public Control target; public Func<Task> PreviousWeekAction; public Func<Task> NextWeekAction;
        /// <summary>
        /// Marking the event handled stops it bubbling, so enclosing controls do not also react to
        /// the week button click.
        /// </summary>
        internal async void OnPreviousWeekClicked(object s, RoutedEventArgs e) { e.Handled=true; await Owner.Guard(PreviousWeekAction ??= PreviousWeekAsync); }
        /// <summary>
        /// Stores the Sunday seven days earlier, formatted as yyyy-MM-dd, in _calWeek before
        /// redrawing into the same target.
        /// </summary>
        internal async Task PreviousWeekAsync() { Owner._calWeek = sunday.AddDays(-7).ToString("yyyy-MM-dd"); await Owner.ShowCalendar(target); }
        internal async void OnNextWeekClicked(object s, RoutedEventArgs e) { e.Handled=true; await Owner.Guard(NextWeekAction ??= NextWeekAsync); }
        internal async Task NextWeekAsync() { Owner._calWeek = sunday.AddDays(7).ToString("yyyy-MM-dd"); await Owner.ShowCalendar(target); }
    }

    private sealed class CalendarDay
    {
        public string picked; public int DayNumber; public CalendarContext Navigator; public Func<Task> OpenDayAction;
        internal async void OnDayClicked(object s, RoutedEventArgs e) { e.Handled=true; await Navigator.Owner.Guard(OpenDayAction ??= OpenDayAsync); }
        internal Task OpenDayAsync() => Navigator.Owner.GoToCalDayFlash(picked, DayNumber);
    }

    private sealed class InvoiceRowState
    {
        public int InvoiceId; public MainWindow Owner;
        /// <summary>
        /// The chosen id is written to _billInvoice before Guard starts rendering the invoice desk.
        /// </summary>
        internal async void OnInvoiceSelected(object s, RoutedEventArgs e) { Owner._billInvoice = InvoiceId; await Owner.Guard(Owner.RenderInvoiceDesk); }
    }

    private sealed partial class OfficeScreenState
    {
        public MainWindow Owner; public TextBox box; public string name; public JsonElement data;
        public Func<Task> ScreenAction; public Func<Task> PrimaryAction; public Func<Task> SecondaryAction; public Func<Task> TertiaryAction; public Func<Task> QuaternaryAction;
        internal Task ShowScreenAsync() => Owner.ShowScreen(name);
    }
}
