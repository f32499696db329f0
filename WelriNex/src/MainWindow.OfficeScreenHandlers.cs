/*
 * Nested helper classes of MainWindow connect UI events to async work on the owning window. Click
 * handlers build their Func<Task> delegate on first use, cache it in a field with ??=, and pass it
 * to Guard. A pressed office row records its selection on the window, resolves an id, and passes
 * the activation to Guard through an OfficeActivator. Booking handlers send a decision through the
 * API and then refresh the bookings screen. InvoiceCommands holds the controls and values of the
 * invoice view.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class OfficeScreenState
        {
            /// <summary>
            /// Returns the task from OpenScreen without awaiting it, so the caller that receives
            /// the delegate does the awaiting.
            /// </summary>
            internal Task OpenPaymentsScreen()
            {
                return Owner.OpenScreen("payments", null, null);
            }

            /// <summary>
            /// This is async void because it is an event handler. The ??= makes the delegate on the
            /// first click and reuses the cached one on later clicks.
            /// </summary>
            internal async void OnSalesClicked(object sender, RoutedEventArgs e)
            {
                await Owner.Guard(TertiaryAction ??= OpenSalesScreen);
            }

            internal Task OpenSalesScreen()
            {
                return Owner.OpenScreen("sales", null, null);
            }

            internal async void OnAppointmentsClicked(object sender, RoutedEventArgs e)
            {
                await Owner.Guard(QuaternaryAction ??= OpenAppointmentsScreen);
            }

            internal Task OpenAppointmentsScreen()
            {
                return Owner.OpenScreen("appointments", null, null);
            }
        }

        /// <summary>
        /// Per-row state: the row's border, its index, its cell texts and the screen it belongs to.
        /// </summary>
        private sealed class OfficeRowState
        {
            public Border line;
            public int pick;
            public string[] row;
            public OfficeScreenState Navigation;

            internal async void OnRowPressed(object sender, PointerPressedEventArgs e)
            {
                var activator = new OfficeActivator { Press = this };
                // Only a left-button press goes on. Any other button returns before the window's
                // selection changes.
                if (!e.GetCurrentPoint(line).Properties.IsLeftButtonPressed) return;
                // The pick is written to the window before activation starts.
                Navigation.Owner._officePick = pick;
                activator.id = ScreenId(Navigation.data, pick);
                // On the workorders screen, when ScreenId gives 0, the first cell is parsed as the
                // id instead. For example, row[0] = "42" gives id 42. A non-numeric or empty row
                // keeps 0.
                if (Navigation.name == "workorders" && activator.id == 0 && row.Length != 0
                    && int.TryParse(row[0], out var rowId))
                    activator.id = rowId;
                await Navigation.Owner.Guard(activator.ActivateOfficeAsync);
            }
        }

        /// <summary>
        /// Holds the resolved id and the pressed row, so activation can be passed to Guard as a
        /// parameterless method.
        /// </summary>
        private sealed class OfficeActivator
        {
            public int id;
            public OfficeRowState Press;

            internal Task ActivateOfficeAsync()
            {
                return Press.Navigation.Owner.OfficeActivate(Press.Navigation.name, id, Press.row);
            }
        }

        /// <summary>
        /// Shared by the approve and decline buttons of one booking popup, keyed by the booking id.
        /// </summary>
        private sealed class BookingDecisionHandlers
        {
            public MainWindow Window;
            public int id;
            public TextBox reason;
            public Func<Task> ApproveAction;
            public Func<Task> DeclineAction;

            internal async void OnApproveClicked(object sender, RoutedEventArgs e)
            {
                await Window.Guard(ApproveAction ??= ApproveBookingAsync);
            }

            internal async Task ApproveBookingAsync()
            {
                // Both decisions use the same API method, and the op value tells them apart.
                await Window._api.Call("booking_decide", new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["op"] = "approve"
                });
                // The popup closes and the toast shows only after Call returns without throwing.
                // After that the bookings screen is shown again.
                Window.ClosePop();
                Window.Toast("Booking approved.");
                await Window.ShowScreen("bookings");
            }

            internal async void OnDeclineClicked(object sender, RoutedEventArgs e)
            {
                await Window.Guard(DeclineAction ??= DeclineBookingAsync);
            }

            internal async Task DeclineBookingAsync()
            {
                await Window._api.Call("booking_decide", new Dictionary<string, object?>
                {
                    ["id"] = id,
                    ["op"] = "decline",
                    ["reason"] = reason.Text ?? ""
                });
                Window.ClosePop();
                Window.Toast("Booking declined.");
                await Window.ShowScreen("bookings");
            }
        }

        private sealed class SmsComposerHandler
        {
            public MainWindow Window;
            /// <summary>
            /// The value passed unchanged to OpenSmsComposer when the button is clicked.
            /// </summary>
            public string snap;

            internal void OnSmsClicked(object sender, RoutedEventArgs e)
            {
                Window.OpenSmsComposer(snap);
            }
        }

        private sealed partial class InvoiceCommands
        {
            public TextBlock saveHint;
            public Border savePill;
            public List<string> commonServices;
            public MainWindow Owner;
            public bool paid;
            public Action paintTotals;
            public StackPanel items;
            /// <summary>
            /// One entry per line item, holding the service, quantity and rate boxes.
            /// </summary>
            public List<(TextBox svc, TextBox qty, TextBox rate)> rows;
            public JsonElement inv;
            public TextBox tax;
            public ComboBox ccPick;
            public int id;
            public TextBox invDate;
            public TextBox dueDate;
            public TextBox svcDate;
            public TextBox svcAddr;
            public TextBox notes;
            public DispatcherTimer saver;
            public bool @partial;
            public JsonElement client;
            public string name;
            public double dueAmt;
            public string coName;
            public string coEmail;
            public double creditBal;
            public bool canPay;
            public Grid tableHead;
            public double paidAmt;
            public StackPanel totals;
            public TextBlock subAmt;
            public TextBlock taxAmt;
            public TextBlock ccAmt;
            public TextBlock totalAmt;
            public TextBlock dueValue;
            public TextBlock dueHead;
            public StackPanel dueBlock;
            public Func<Task> PayAction;
            public Func<Task> SaveAction;
            public EventHandler<RoutedEventArgs> ClickHandler;
            public Func<Task> RetryAction;

            /// <summary>
            /// Sets the save status text and colours through BrushOf. An empty text hides the pill,
            /// and any non-empty text shows it.
            /// </summary>
            internal void ApplySaveHint(string text, string fg, string bg)
            {
                saveHint.Text = text;
                saveHint.Foreground = BrushOf(fg);
                savePill.Background = BrushOf(bg);
                savePill.IsVisible = text.Length > 0;
            }
        }
    }
}
