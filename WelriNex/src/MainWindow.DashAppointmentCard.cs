/*
 * Nested helper classes that hold the per-control state the window's event handlers need: each
 * keeps a reference back to MainWindow plus the data one click requires, and forwards to window
 * methods, mostly wrapped in Guard. Calendar cells open a weather day. KPI tiles map a key to a
 * report or screen. The invoice back state chooses between a client's editor and a screen. The
 * appointment scope steps the dashboard date and filters cancelled jobs. The appointment card
 * builds its action buttons and menu entries and dispatches their clicks. All fields are public
 * and must be assigned by the creator before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using R = System.Text.RegularExpressions.Regex;
using RO = System.Text.RegularExpressions.RegexOptions;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The month calendar that owns its cells.
    private sealed class CalendarNavigation
    {
        /// <summary>
        /// Cells reach the window only through this reference, so it must be set before a cell can
        /// be clicked.
        /// </summary>
        public MainWindow OwnerWindow;
    }

    /// <summary>A month-calendar cell: a left click opens that job's day.</summary>
    private sealed class CalendarCell
    {
        public Border cell;
        public string snap;
        public CalendarNavigation Owner;

        internal async void OnCellPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a left press opens the day; other buttons return without setting e.Handled, so
            // the press keeps routing.
            if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
            await Owner.OwnerWindow.Guard(OpenSnapWeatherDay);
        }

        internal Task OpenSnapWeatherDay() => Owner.OwnerWindow.ShowWeatherDay(snap);
    }

    /// <summary>A dashboard KPI tile: opens the report or screen behind it.</summary>
    private sealed class KpiTarget
    {
        public string which;
        /// <summary>
        /// Read only by the default branch below, as the screen to open for an unrecognised tile
        /// key.
        /// </summary>
        public string dest;
        public MainWindow Window;

        internal async void OnReportClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(OpenSelectedScreen);
        }

        internal Task OpenSelectedScreen()
        {
            switch (which)
            {
                case "week": return Window.OpenReport("weekly-revenue");
                case "month": return Window.OpenReport("monthly-revenue");
                case "avg": return Window.OpenReport("avg-job-value");
                case "quality": return Window.OpenScreen("quality", null, null);
                case "unpaid": return Window.OpenScreen("collections", null, null);
                // Passes the dashboard's current date so the appointments screen opens on the day
                // being viewed.
                case "recurring": return Window.OpenScreen("appointments", null, Window._dashDate);
                case "leads": return Window.OpenScreen("sales", null, null);
                // An unknown key falls back to dest, or to "reports" when dest is empty; for
                // example which "crew" with dest "" opens reports. dest must not be null here,
                // since its Length is read.
                default: return Window.OpenScreen(dest.Length > 0 ? dest : "reports", null, null);
            }
        }
    }

    /// <summary>Back target of an invoice: the client's editor or the screen it came from.</summary>
    private sealed class InvoiceBackState
    {
        /// <summary>
        /// Only "client" with a positive id returns to the client editor; any other kind, or id 0,
        /// goes to screen instead.
        /// </summary>
        public string kind;
        public int id;
        public MainWindow Window;
        public string tab;
        public string screen;

        internal async Task OpenClientOrScreen()
        {
            if (kind == "client" && id > 0)
            {
                // The clients screen is opened and awaited first, and only then the editor is
                // opened on the given tab.
                await Window.OpenScreen("clients", null, null);
                await Window.OpenClientEditor(id, tab);
                return;
            }
            // A screen of "accounting" is sent to the dashboard; any other value is passed through
            // unchanged.
            await Window.OpenScreen(screen == "accounting" ? "dashboard" : screen, null, null);
        }
    }

    /// <summary>Day navigation and the hide-cancelled toggle of the dashboard.</summary>
    private sealed class AppointmentScope
    {
        public MainWindow Window;
        public CheckBox hide;

        internal async void OnPreviousDayClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(ShowPreviousDay);
        }

        /// <summary>
        /// Shift is applied to the date now shown, so repeated clicks step one day at a time from
        /// wherever the dashboard is.
        /// </summary>
        internal Task ShowPreviousDay() => Window.ShowDashboard(MainWindow.Shift(Window._dashDate, -1));

        internal async void OnNextDayClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(ShowNextDay);
        }

        internal Task ShowNextDay() => Window.ShowDashboard(MainWindow.Shift(Window._dashDate, 1));

        internal void OnHideCancelledToggled(object sender, RoutedEventArgs e)
        {
            // Toggle events raised while the dashboard is being built are ignored, so changing the
            // check box during a build does not re-render.
            if (Window._dashBuilding) return;
            // An indeterminate (null) check state counts as not hiding.
            Window._hideCxl = hide.IsChecked ?? false;
            // Re-renders from the last loaded dashboard data instead of fetching again.
            Window.RenderDashboard(Window._lastDash);
        }

        /// <summary>
        /// A job is hidden only when hiding is on and its "cancelled" flag is true; with _hideCxl
        /// false every job passes.
        /// </summary>
        internal bool ShouldShowJob(JsonElement j) => !Window._hideCxl || !JsonFields.B(j, "cancelled");

        internal async void OnTodayClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(ShowToday);
        }

        internal Task ShowToday() => Window.ShowDashboard(Window._today);
    }

    /// <summary>An appointment card on the dashboard with its action buttons and menu.</summary>
    private sealed partial class DashAppointmentCard
    {
        public MainWindow Owner;
        public JsonElement snap;
        public string time;
        public string end;
        public string phone;
        public string email;
        public string name;
        public List<TextBlock> actionLabels;
        public JsonElement job;
        public string maps;
        public StackPanel menuStack;
        public StackPanel clock;
        public Button badge;
        public string status;
        public Border card;
        public StackPanel actions;
        public int clockW;
        public Grid gap;
        public (string, string, double)? stamp;
        public StackPanel text;
        public Func<Task> EditorHandler;
        public Func<Task> InvoiceHandler;
        public Func<Task> ReviewHandler;
        /// <summary>
        /// GuardedPrintWorkflow fills this with RunPrintWorkflow when it is null, so a handler
        /// assigned earlier takes precedence.
        /// </summary>
        public Func<Task> PrintHandler;
        public Func<Task> WorkOrderHandler;

        internal void OpenAppointmentEditor()
        {
            // Opens the editor for the dashboard's date with this card's start and end times.
            Owner.OpenEditor(snap, Owner._dashDate, time, end);
        }

        internal void OnCallClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Keeps only the digits, so "(12) 345-67" becomes "1234567"; a leading "+" is dropped
            // as well.
            string digits = new string(phone.Where(char.IsDigit).ToArray());
            // If no handler can open the tel link, a toast shows the number as originally written.
            try { OpenBrowser("tel:" + digits); }
            catch { Owner.Toast("Windows could not open a dialer for " + phone); }
        }

        internal void OnEmailClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Owner.OpenCompose(email, "Your appointment", "Hi " + name + ",\n\n", 0);
        }

        internal void OnAskEmailClicked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Owner.AskEmail(snap, name);
        }

        internal void OnCardPressed(object sender, PointerPressedEventArgs e)
        {
            // A press already handled by a child control does not open the editor; otherwise the
            // card claims it before opening.
            if (e.Handled) return;
            e.Handled = true;
            OpenAppointmentEditor();
        }

        /// <summary>
        /// Builds a 34-pixel square button. The icon is drawn twice, and an offset copy at 45%
        /// opacity sits behind it as a shadow. A non-empty tag adds a small label that is also
        /// recorded in actionLabels, which must then be non-null. When mark is set, a check mark is
        /// added and the green styling replaces the colours from bgc.
        /// </summary>
        internal Button BuildActionButton(int icon, string tag, string tip, string bgc, string ink, bool mark, Action go)
        {
            var stack = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
            var glyph = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            // Added first so it renders beneath the solid glyph, shifted slightly right and down.
            glyph.Children.Add(new TextBlock
            {
                Text = Ico(icon), FontFamily = IconFont, FontSize = 15, Foreground = BrushOf(ink),
                Margin = new Thickness(0.6, 0.4, 0, 0), Opacity = 0.45
            });
            glyph.Children.Add(new TextBlock { Text = Ico(icon), FontFamily = IconFont, FontSize = 15, Foreground = BrushOf(ink) });
            stack.Children.Add(glyph);
            if (tag.Length > 0)
            {
                var label = new TextBlock
                {
                    Text = tag, FontSize = 8, FontWeight = FontWeight.Black, Foreground = BrushOf(ink),
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0)
                };
                stack.Children.Add(label);
                actionLabels.Add(label);
            }
            if (mark)
                stack.Children.Add(new TextBlock
                {
                    Text = "✓", FontSize = 13, FontWeight = FontWeight.Black, Foreground = BrushOf("#14532D"),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            var button = new Button
            {
                Content = stack,
                Background = BrushOf(bgc),
                BorderBrush = BrushOf("#0F172A"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                Margin = new Thickness(2, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(button, tip);
            button.Classes.Add("quiet");
            // Overrides the background, border brush and thickness set in the initializer above.
            if (mark)
            {
                button.Background = BrushOf("#4ADE80");
                button.BorderBrush = BrushOf("#14532D");
                button.BorderThickness = new Thickness(2);
            }
            button.Click += (_, e) =>
            {
                // Marked handled before go runs, so the click does not route on to the card.
                e.Handled = true;
                go();
            };
            return button;
        }

        internal void OnInvoiceClicked()
        {
            // The invoice target is set before accounting opens; false here and true in
            // OnInvoicePaidClicked is the only difference between the two paths.
            Owner.AimInvoice(snap, false);
            Owner.Guard(OpenAccountingScreen);
        }

        internal Task OpenAccountingScreen() => Owner.OpenScreen("accounting", null, null);

        internal void OnReviewClicked()
        {
            Owner.ArmReviewFocus(JsonFields.S(job, "client_id"), name);
            Owner.Guard(OpenReviewsScreen);
        }

        internal Task OpenReviewsScreen() => Owner.OpenScreen("reviews", null, null);

        internal void OnWorkOrderClicked()
        {
            Owner.AimWorkOrder(snap);
            // Sets the work order's back target to a screen, with no client id or tab, before the
            // desk is rendered.
            Owner.ArmWorkBack("screen", 0, "");
            Owner.Guard(Owner.RenderWorkOrderDesk);
        }

        internal void OnInvoicePaidClicked()
        {
            Owner.AimInvoice(snap, true);
            Owner.Guard(OpenAccountingAfterPayment);
        }

        internal Task OpenAccountingAfterPayment() => Owner.OpenScreen("accounting", null, null);

        internal void OpenMapsLink()
        {
            // Failures to open the maps link are ignored without notice.
            try { OpenBrowser(maps); }
            catch { }
        }

        internal void AddMenuButton(string label, Func<Task> act)
        {
            var context = new MenuButtonContext();
            context.Card = this;
            context.act = act;
            // The check is ordinal and case-sensitive, so "Delete job" gets the red border and
            // text but "delete job" does not.
            bool delete = label.StartsWith("Delete", StringComparison.Ordinal);
            var button = new Button();
            button.Classes.Add("quiet");
            button.Background = Brushes.White;
            button.BorderBrush = BrushOf(delete ? "#BE123C" : "#1E1B4B");
            button.BorderThickness = new Thickness(2);
            button.CornerRadius = new CornerRadius(12);
            button.Padding = new Thickness(14, 12);
            button.Margin = new Thickness(0, 0, 0, 2);
            button.Content = new TextBlock
            {
                Text = label, FontSize = 16, FontWeight = FontWeight.Bold,
                Foreground = BrushOf(delete ? "#9F1239" : "#0F172A")
            };
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Cursor = new Cursor(StandardCursorType.Hand);
            // The click goes to a context object that carries this card and act, so each menu
            // button keeps its own action.
            button.Click += context.OnPopupClick;
            // Buttons are stacked in the order AddMenuButton is called.
            menuStack.Children.Add(button);
        }

        /// <summary>
        /// Same call as RunPrintWorkflow, but with false as the last argument.
        /// </summary>
        internal Task PrintAppointmentPdf() => Owner.PrintApptPdf(JsonFields.I(snap, "id"), null, false);

        // The card's Print: the appointment PDF straight to the printer.
        internal Task RunPrintWorkflow() => Owner.PrintApptPdf(JsonFields.I(snap, "id"), null, true);

        /// <summary>
        /// The first call stores RunPrintWorkflow in PrintHandler if it is empty, and later calls
        /// reuse the stored delegate.
        /// </summary>
        internal Task GuardedPrintWorkflow() => Owner.Guard(PrintHandler ??= RunPrintWorkflow);
    }
}
