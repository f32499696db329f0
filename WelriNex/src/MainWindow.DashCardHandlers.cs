/*
 * Small context objects hold the state that dashboard cards, rows and prompts need, and expose
 * instance methods that serve as event handlers or as Func<Task> actions. Each keeps a reference
 * to the MainWindow and the values its clicks require, such as an id, an email, a JSON snapshot or
 * a report slug. Async clicks are passed to the window's Guard. Where the delegate is kept in a
 * field with ??=, it is created on the first click and the same instance is reused afterwards.
 * Chart cards open a web report when the chart is pressed. The invoice and booking contexts add
 * links to a WrapPanel and route each action to a window method. Shared state such as _revMonths,
 * _billInvoice and _reportDay lives on the window and is set before a render or a screen change
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window {
    private sealed partial class EmailPrompt {
        /// <summary>
        /// Event handlers must return void, so the work runs as SubmitAsync inside Guard; the
        /// delegate is cached in Submit on the first click.
        /// </summary>
        internal async void SaveClick(object? sender, RoutedEventArgs e) {
            await Owner.Guard(Submit ??= SubmitAsync);
        }

        internal async Task SubmitAsync() {
            // An empty id or "0" means no customer record, so the error is shown and no API call
            // is made.
            if (id.Length == 0 || id == "0") {
                err.Text = "This appointment is not linked to a customer, so there is nowhere to save the email.";
                err.IsVisible = true;
                return;
            }
            string email = (box.Text ?? "").Trim();
            // This is a loose check: there must be an '@', no spaces, and the last '.' must come
            // after the '@'. For "a@b", the last dot is at -1, which is below 2, so it is
            // rejected; for "a.b@c", 1 is below 4, so it is also rejected.
            if (!email.Contains('@') || email.LastIndexOf('.') < email.IndexOf('@') + 1 || email.Contains(' ')) {
                err.Text = "Enter a valid email address.";
                err.IsVisible = true;
                return;
            }
            // Once the save returns, the popup closes and the dashboard for the current _dashDate
            // is rebuilt so it reflects the new email.
            await Owner._api.Call("client_email", new Dictionary<string, object> { ["id"] = id, ["email"] = email }, default);
            Owner.ClosePop();
            await Owner.ShowDashboard(Owner._dashDate);
        }
    }

    private sealed class ChartCardState {
        public int Offset;
        public string[] rank = null!;
        public Color[] amber = null!;
        public MainWindow Window = null!;
        public string[] labels = null!;
        public Func<Task>? BackHandler;
        public Func<Task>? ForwardHandler;

        /// <summary>
        /// Returns len minus Offset, floored at zero; with len 12, Offset 3 gives 9, and Offset 15
        /// gives 0.
        /// </summary>
        internal int ClampOffset(int len) => Math.Max(0, len - Offset);

        internal int RankOf((string, double) p) {
            // Names not found in rank get 9 instead of -1.
            int i = Array.IndexOf(rank, p.Item1);
            return i >= 0 ? i : 9;
        }

        /// <summary>
        /// The index is clamped to the palette's last entry, so positions past its end reuse the
        /// final colour.
        /// </summary>
        internal Color ColorAt((string, double) p, int i) => amber[Math.Min(i, amber.Length - 1)];

        /// <summary>
        /// The head is docked to the top and the chart, added last, fills the rest because
        /// LastChildFill is true; a press anywhere on the chart opens the report for this slug and
        /// range.
        /// </summary>
        internal Control BuildChartCard(Control head, Control chart, string slug, string range) {
            ReportLinkContext link = new() { ChartOwner = this, slug = slug, range = range };
            chart.PointerPressed += link.OnPointerPressed;
            DockPanel dock = new() { LastChildFill = true };
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            dock.Children.Add(chart);
            Border card = new() { Background = BrushOf("#FFFFFF"), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12) };
            card.Padding = new Thickness(8, 6);
            card.Child = dock;
            card.VerticalAlignment = VerticalAlignment.Stretch;
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            return card;
        }

        internal void OnRevenueBackClick(object? sender, RoutedEventArgs e) {
            // Shrinks the revenue window by one month, never below 1, then re-renders from
            // _lastDash.
            Window._revMonths = Math.Max(1, Window._revMonths - 1);
            Window.RenderDashboard(Window._lastDash);
        }

        internal void OnRevenueForwardClick(object? sender, RoutedEventArgs e) {
            // Grows the window up to the label count (at least 1); with 6 labels and _revMonths at
            // 6, it stays 6.
            Window._revMonths = Math.Min(Math.Max(1, labels.Length), Window._revMonths + 1);
            Window.RenderDashboard(Window._lastDash);
        }

        internal async void OnCleanersBackClick(object? sender, RoutedEventArgs e) {
            await Window.Guard(BackHandler ??= RunCleanersBack);
        }

        /// <summary>
        /// Back and forward move the cleaners view by -1 and +1 through ShiftCleaners, each inside
        /// Guard.
        /// </summary>
        internal Task RunCleanersBack() => Window.ShiftCleaners(-1);

        internal async void OnCleanersForwardClick(object? sender, RoutedEventArgs e) {
            await Window.Guard(ForwardHandler ??= RunCleanersForward);
        }

        internal Task RunCleanersForward() => Window.ShiftCleaners(1);
    }

    private sealed class ReportLinkContext {
        public string slug = "";
        public string range = "";
        public ChartCardState ChartOwner = null!;
        public Func<Task>? OpenReportAction;

        internal async void OnPointerPressed(object? sender, PointerPressedEventArgs e) {
            // The press is marked handled so it does not also reach parent controls, and
            // _reportDay is reset to 0 before the report opens.
            e.Handled = true;
            ChartOwner.Window._reportDay = 0;
            await ChartOwner.Window.Guard(OpenReportAction ??= OpenWebReport);
        }

        internal Task OpenWebReport() => ChartOwner.Window.OpenWebReport(slug, range, 0);
    }

    private sealed class InvoiceRowContext {
        public WrapPanel bar = null!;
        public int id;
        public string email = "";
        public string number = "";
        public string name = "";
        public double total;
        public MainWindow Window = null!;

        internal void AddDashLink(string label, Func<Task> go) {
            bar.Children.Add(Window.DashLink(label, go));
        }

        internal async Task OpenInvoiceAsync() {
            // An id below 1 throws before any billing state on the window is changed.
            if (id < 1) throw new InvalidOperationException("This invoice has no id, so it cannot be opened.");
            // The billing fields are set before OpenScreen so the accounting screen can read them;
            // opening and paying differ only in _billPay.
            Window._billInvoice = id;
            Window._billAppt = 0;
            Window._billPay = false;
            Window._banner = "";
            await Window.OpenScreen("accounting", null, null);
        }

        internal async Task PayInvoiceAsync() {
            if (id < 1) throw new InvalidOperationException("This invoice has no id, so it cannot be paid.");
            Window._billInvoice = id;
            Window._billAppt = 0;
            Window._billPay = true;
            Window._banner = "";
            await Window.OpenScreen("accounting", null, null);
        }

        internal Task EmailInvoice() {
            // Without an address, only a toast is shown, and a completed task is returned so
            // callers can still await it.
            if (email.Length == 0) {
                Window.Toast("No email on this invoice.");
                return Task.CompletedTask;
            }
            // For number "1042" and name "Ann", the subject is "Invoice 1042" and the body begins
            // "Hi Ann,".
            Window.OpenCompose(email, "Invoice " + number, "Hi " + name + ",\n\nPlease find invoice " + number + " for " + Money(total) + ".\n\nThank you,\n" + Window._companyName + "\n", 0);
            return Task.CompletedTask;
        }

        internal Task PrintInvoice() => Window.PrintDashInvoice(id, number);

        internal Task VoidInvoice() => Window.VoidDashInvoice(id, name, number);
    }

    private sealed class BookingActionsContext {
        public WrapPanel bar = null!;
        public JsonElement snap;
        public string name = "";
        public MainWindow Window = null!;

        internal void AddDashLink(string label, Func<Task> go) {
            bar.Children.Add(Window.DashLink(label, go));
        }

        /// <summary>
        /// Accept and decline pass the same snapshot to DecideBooking and differ only in the flag.
        /// </summary>
        internal Task AcceptBooking() => Window.DecideBooking(snap, true);

        internal Task DeclineBooking() => Window.DecideBooking(snap, false);

        internal Task EmailBooking() => Window.MailBooking(snap);

        internal Task CallClient() {
            // The phone is read from the snapshot's "phone" field and dialled with the client
            // name.
            Window.DialPhone(JsonFields.S(snap, "phone"), name);
            return Task.CompletedTask;
        }

        internal Task ViewBooking() {
            Window.OpenBookingVisit(snap, true);
            return Task.CompletedTask;
        }

        internal Task MailBookingReminder() => Window.MailBooking(snap);

        internal Task RedialClient() {
            Window.DialPhone(JsonFields.S(snap, "phone"), name);
            return Task.CompletedTask;
        }
    }

    private sealed class AppointmentContext {
        public int appt;
        public int cid;
        public BookingActionsContext Parent = null!;

        internal async Task OpenAppointmentEditor() {
            JsonElement res = await Parent.Window._api.Call("appt_get", new Dictionary<string, object> { ["id"] = appt }, default);
            // A reply without an "appointment" object throws, so the editor never opens on stale
            // data.
            if (!res.TryGetProperty("appointment", out JsonElement row) || row.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("That appointment is no longer on the book.");
            string date = JsonFields.S(row, "date");
            // The row is cloned so that it remains usable independently of the response it came
            // from; an empty date falls back to _today.
            Parent.Window.OpenEditor(row.Clone(), date.Length > 0 ? date : Parent.Window._today, JsonFields.S(row, "time"), JsonFields.S(row, "end"));
        }

        internal Task OpenClientEditor() => Parent.Window.OpenClientEditor(cid, "");
    }

    private sealed class GuardedClickContext {
        public MainWindow Window = null!;
        public Func<Task> go = null!;

        internal async void OnClick(object? sender, RoutedEventArgs e) {
            // The click is marked handled before the stored action runs inside Guard.
            e.Handled = true;
            await Window.Guard(go);
        }
    }

    private sealed partial class ScreenNavContext {
        /// <summary>
        /// Plain fields with no behaviour in this part of the class.
        /// </summary>
        public string kind = "";
        public int id;
        public MainWindow Window = null!;
        public string tab = "";
        public string screen = "";
    }
}
