/*
 * Small handler objects hold the state one MainWindow control needs and turn Avalonia events into
 * calls on the window. Click handlers for the lead menu, lead rows, login form, footer, rail, top
 * bar and screen buttons send their async work through the window's Guard. Resize handlers forward
 * to layout methods or queue a sticky repaint on the UI dispatcher. Each object's fields must be
 * set before its handler is attached, because handlers use owner and the stored controls without
 * checks.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class LeadMenu
    {
        internal Task ShowFreshEstimate() => Window.OpenFreshEstimate();

        /// <summary>
        /// OpenFollowUps runs synchronously here, so returning a completed task lets this fit the
        /// same Func&lt;Task&gt; shape as the other menu actions.
        /// </summary>
        internal Task ShowFollowUps()
        {
            Window.OpenFollowUps(data);
            return Task.CompletedTask;
        }

        // Navigate, as the menu's Competition Research does: OpenScreen would draw the office grid over the desk.
        internal Task ShowCompetition() => Window.Navigate("competition");
    }

    private sealed class LeadMenuButtonHandler
    {
        public Func<Task> Action;
        public LeadMenu Actions;

        /// <summary>
        /// Runs whatever Action was assigned through Guard on the menu's window.
        /// </summary>
        internal async void HandleClick(object sender, RoutedEventArgs e)
        {
            await Actions.Window.Guard(Action);
        }
    }

    /// <summary>
    /// Shared by the rows of one picker: owner runs the schedule, win is the picker to close, and
    /// assess is passed on to BeginSchedule.
    /// </summary>
    private sealed class LeadPickerState
    {
        public MainWindow owner;
        public Window win;
        public bool assess;
    }

    private sealed class LeadRowState
    {
        public JsonElement snap;
        public LeadPickerState context;
        public Func<Task> action;

        internal async void HandleClick(object sender, RoutedEventArgs e)
        {
            // On the first click a null action is replaced by RunScheduleAsync and stored, so
            // later clicks reuse the same delegate; a preassigned action is kept.
            await context.owner.Guard(action ??= RunScheduleAsync);
        }

        internal async Task RunScheduleAsync()
        {
            // The picker is closed before BeginSchedule is awaited, so it is already gone while
            // scheduling runs.
            context.win.Close();
            await context.owner.BeginSchedule(snap, context.assess);
        }
    }

    private sealed class LoginFormState
    {
        public bool revealed;
        public MainWindow owner;
        public Button Eye;

        internal void TogglePassword(object sender, RoutedEventArgs e)
        {
            revealed = !revealed;
            // A PasswordChar of '\0' shows the text plainly, while '●' masks it; the Eye label is
            // only updated when its content is a TextBlock.
            owner._passBox.PasswordChar = revealed ? '\0' : '●';
            if (Eye.Content is TextBlock label)
                label.Text = revealed ? "Hide" : "Show";
        }

        internal void OpenForgotPassword(object sender, RoutedEventArgs e)
        {
            string slug = (owner._tenantBox?.Text ?? owner._prefs.Tenant).Trim().ToLowerInvariant();
            slug = new string(slug.Where(ch => char.IsLetterOrDigit(ch) || ch == '-').ToArray());
            // An empty slug falls back to "app", which, like a typed "app", opens the base login
            // page instead of a tenant portal.
            if (slug.Length == 0) slug = "app";
            MainWindow.OpenBrowser(slug == "app"
                ? MvApi.Base + "login.php"
                : "https://" + slug + ".service.example/portal/forgot.php");
        }

        internal async void HandleLogin(object sender, RoutedEventArgs e)
        {
            await owner.Guard(owner.DoLogin);
        }

        internal async void HandleKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await owner.Guard(owner.DoLogin);
        }

        internal async void HandleKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                await owner.Guard(owner.DoLogin);
        }

        internal void OpenSignup(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to open the browser is shown as a login fault rather than escaping the
                // event handler.
                MainWindow.OpenBrowser(MvApi.Base + "signup.php?from=app");
            }
            catch (Exception ex)
            {
                owner.ShowLoginFault(ex.Message);
            }
        }
    }

    private sealed class FooterHandlers
    {
        public MainWindow owner;
        public Grid footGrid;

        internal void HandleExtrasClick(object sender, RoutedEventArgs e)
        {
            owner.OpenExtras();
        }

        internal async void HandleLogoutClick(object sender, RoutedEventArgs e)
        {
            await owner.Guard(owner.DoLogout);
        }

        internal void FitFootOnResize(object sender, SizeChangedEventArgs e)
        {
            // Uses the footGrid stored when the handler was set up.
            owner.FitFoot(footGrid);
        }

        internal void ParkMinisOnResize(object sender, SizeChangedEventArgs e)
        {
            owner.ParkMinis();
        }

        internal void FitRailOnResize(object sender, SizeChangedEventArgs e)
        {
            owner.FitRail();
        }
    }

    private sealed class RailButtonScope
    {
        public MainWindow owner;
        public string screen;
        public Func<Task> action;

        internal async void HandleClick(object sender, RoutedEventArgs e)
        {
            // Uses the same lazy delegate caching as the lead rows; OpenScreen is given null for
            // both of its other arguments.
            await owner.Guard(action ??= OpenScreenAsync);
        }

        internal Task OpenScreenAsync() => owner.OpenScreen(screen, null, null);
    }

    private sealed class TopBarHandlers
    {
        public MainWindow owner;
        public Button msg;
        public Button bell;
        public Button calBtn;
        public Grid zone;
        public Func<Task> MailAction;
        public Func<Task> DashboardAction;

        internal async void HandleMailClick(object sender, RoutedEventArgs e)
        {
            await owner.Guard(MailAction ??= OpenMailAsync);
        }

        internal Task OpenMailAsync() => owner.OpenScreen("mail", null, null);

        internal void HandleMoreClick(object sender, RoutedEventArgs e)
        {
            // Makes the More button a toggle: if the shared popup is open and anchored on it, the
            // click closes it. If the popup is open on another target, OpenMore runs instead.
            if (owner._pop != null && owner._pop.IsOpen && owner._pop.PlacementTarget == owner._moreBtn)
            {
                owner.ClosePop();
                return;
            }
            owner.OpenMore();
        }

        internal void UpdateStickyOnResize(object sender, SizeChangedEventArgs e)
        {
            double width = owner._remScroller.Bounds.Width;
            // Skips widths under 40 and changes of less than 8 from the last sticky width; for
            // example, 300 after 305 is ignored.
            if (width < 40 || Math.Abs(width - owner._stickyW) < 8) return;
            // Background priority lets the current layout pass finish before PaintStickies runs.
            Dispatcher.UIThread.Post(owner.PaintStickies, DispatcherPriority.Background);
        }

        internal void HandleMessagesClick(object sender, RoutedEventArgs e)
        {
            owner.OpenMessages(msg);
        }

        internal void HandleNotesClick(object sender, RoutedEventArgs e)
        {
            owner.OpenNotes(bell);
        }

        internal void ParkMinisOnSize(object sender, SizeChangedEventArgs e)
        {
            owner.ParkMinis();
        }

        internal void HandleDateClick(object sender, PointerPressedEventArgs e)
        {
            // The date text is clicked through PointerPressed, and the calendar is anchored on it
            // rather than on calBtn.
            owner.OpenCalendar(owner._dateText);
        }

        internal void HandleCalendarClick(object sender, RoutedEventArgs e)
        {
            owner.OpenCalendar(calBtn);
        }

        internal async void HandleDashboardClick(object sender, RoutedEventArgs e)
        {
            await owner.Guard(DashboardAction ??= OpenDashboardAsync);
        }

        internal Task OpenDashboardAsync() => owner.OpenScreen("dashboard", null, null);

        internal void ResizeStickies(object sender, SizeChangedEventArgs e)
        {
            // Room is the zone width minus the message and bell buttons and 18 for spacing; a
            // 500-wide zone with two 40-wide buttons gives 402.
            double used = msg.Bounds.Width + bell.Bounds.Width + 18;
            double room = zone.Bounds.Width - used;
            if (room < 80 || Math.Abs(room - owner._stickyCeiling) < 8) return;
            owner._stickyCeiling = room;
            // Resetting _stickyW to -1 stops the width test in UpdateStickyOnResize from matching
            // the old painted width.
            owner._stickyW = -1;
            Dispatcher.UIThread.Post(owner.PaintStickies, DispatcherPriority.Background);
        }
    }

    private sealed class ScreenOpenHandler
    {
        public MainWindow owner;
        public string screen;
        public Func<Task> action;

        internal async void HandleClick(object sender, RoutedEventArgs e)
        {
            // Uses the same lazy delegate caching as RailButtonScope, opening the named screen
            // with null for the other two arguments.
            await owner.Guard(action ??= OpenScreenAsync);
        }

        internal Task OpenScreenAsync() => owner.OpenScreen(screen, null, null);
    }
}
