/*
 * Nested helper classes of MainWindow that carry the state that lead-related click handlers and
 * async steps need. Each keeps a back-reference to the window together with the lead's id or JSON
 * record. Buttons built by LeadActions.AddButton send their clicks through
 * LeadActionButtonHandler, which closes the popup and then runs the chosen action through Guard.
 * Server changes are named commands sent with _api.Call, such as lead_convert, lead_move and
 * lead_archive, and most of them then show the sales screen again. Printing renders the inquiry
 * sheet to a temporary PNG and hands that file to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // turn the lead into a brand-new customer, then open the booking for it
        private sealed partial class BookingOpener
        {
            internal async Task OpenBookedAsync()
            {
                // won is sent as false with force_new true, and the booking opens only after the
                // call returns, because its client comes from the reply p.
                JsonElement p = await Owner._api.Call("lead_convert", new Dictionary<string, object?> { ["id"] = id, ["won"] = false, ["force_new"] = true });
                Owner.OpenBooked(full, JsonFields.S(p, "client_id"), assess);
            }
        }

        /// <summary>
        /// opens the booking for an already known client id without calling the server, unlike
        /// OpenBookedAsync; both fields start as null! and must be set before the click handler is
        /// attached.
        /// </summary>
        private sealed class BookedClickHandler
        {
            public string ClientId = null!;
            public BookingOpener Booking = null!;

            internal void OnBookedClick(object? sender, RoutedEventArgs e)
            {
                Booking.Owner.OpenBooked(Booking.full, ClientId, Booking.assess);
            }
        }

        /// <summary>
        /// the window and lead id shared by MoveStageState, so that handler needs no reference back
        /// to the lead JSON.
        /// </summary>
        private sealed class LeadContext
        {
            public MainWindow Window = null!;
            public int id;
        }

        // a click on a stage target moves the lead there
        private sealed class MoveStageState
        {
            public string pick = null!;
            public LeadContext Context = null!;
            /// <summary>
            /// created on the first click by the ??= in OnMoveClick and reused for every later
            /// click.
            /// </summary>
            public Func<Task>? Step;

            /// <summary>
            /// async void matches the event-handler signature, so the click returns to the UI at
            /// the first await.
            /// </summary>
            internal async void OnMoveClick(object? sender, RoutedEventArgs e)
            {
                await Context.Window.Guard(Step ??= new Func<Task>(MoveLeadAsync));
            }

            internal async Task MoveLeadAsync()
            {
                // the popup is closed and the sales screen shown only after the move call
                // completes, so a throwing call skips both.
                await Context.Window._api.Call("lead_move", new Dictionary<string, object?> { ["id"] = Context.id, ["stage"] = pick });
                Context.Window.ClosePop();
                await Context.Window.ShowScreen("sales");
            }
        }

        // the lead's action buttons
        private sealed class LeadActions
        {
            public MainWindow Window = null!;
            public StackPanel stack = null!;
            public JsonElement lead;
            public int id;

            /// <summary>
            /// each button gets its own handler object holding go, and buttons are appended in call
            /// order, so the order of AddButton calls is the order of the menu.
            /// </summary>
            internal void AddButton(string label, Func<Task> go)
            {
                LeadActionButtonHandler handler = new LeadActionButtonHandler { Owner = this, Action = go };
                Button b = new Button
                {
                    Content = label,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = Brushes.White,
                    BorderBrush = MainWindow.BrushOf("#0F172A"),
                    BorderThickness = new Thickness(1.5),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 6)
                };
                b.Click += handler.OnActionClick;
                stack.Children.Add(b);
            }

            /// <summary>
            /// synchronous actions return a completed task so they fit the Func&lt;Task&gt; that
            /// AddButton expects.
            /// </summary>
            internal Task OpenLeadDetail()
            {
                Window.OpenLead(lead);
                return Task.CompletedTask;
            }

            internal Task DialLeadPhone() => Window.DialLead(JsonFields.S(lead, "phone"));

            internal Task EmailLeadAction() => Window.EmailLead(lead);

            internal Task PrintLeadAction() => Window.PrintLead(lead);

            /// <summary>
            /// both schedule actions call BeginSchedule on the same lead, differing only in the
            /// flag: false here, true below.
            /// </summary>
            internal Task ScheduleLeadDefault() => Window.BeginSchedule(lead, false);

            internal Task ScheduleLeadFlagged() => Window.BeginSchedule(lead, true);

            internal Task OpenMoveMenuForLead()
            {
                Window.OpenMoveMenu(lead);
                return Task.CompletedTask;
            }

            internal Task StartFreshEstimate() => Window.OpenFreshEstimate();

            /// <summary>
            /// opens the appointments screen with null for the middle argument and the window's
            /// _today.
            /// </summary>
            internal Task OpenAppointments() => Window.OpenScreen("appointments", null, Window._today);

            internal async Task ConvertLeadAsync()
            {
                // won is true but force_new is not sent; when the reply's reused check is true,
                // the toast says the lead was linked to an existing customer, otherwise it says
                // the lead was converted.
                JsonElement p = await Window._api.Call("lead_convert", new Dictionary<string, object?> { ["id"] = id, ["won"] = true });
                await Window.ShowScreen("sales");
                Window.Toast(JsonFields.B(p, "reused") ? "Lead linked to the existing customer." : "Lead converted.");
            }

            internal async Task ConvertLeadNewCustomerAsync()
            {
                // same conversion with force_new true, so the toast always names the new client id
                // taken from the reply.
                JsonElement p = await Window._api.Call("lead_convert", new Dictionary<string, object?> { ["id"] = id, ["won"] = true, ["force_new"] = true });
                await Window.ShowScreen("sales");
                Window.Toast("New customer " + JsonFields.S(p, "client_id") + " created.");
            }

            internal async Task ArchiveLeadAsync()
            {
                // the toast runs only if both the archive call and the screen reload finish
                // without throwing.
                await Window._api.Call("lead_archive", new Dictionary<string, object?> { ["id"] = id });
                await Window.ShowScreen("sales");
                Window.Toast("Lead archived.");
            }
        }

        private sealed class LeadActionButtonHandler
        {
            public Func<Task> Action = null!;
            public LeadActions Owner = null!;

            internal async void OnActionClick(object? sender, RoutedEventArgs e)
            {
                // the popup is closed before the action runs, so it stays closed even when the
                // action fails.
                Owner.Window.ClosePop();
                await Owner.Window.Guard(Action);
            }
        }

        // render the lead's inquiry sheet to a PNG and hand it to the shell's print verb
        private sealed class InquiryPrintContext
        {
            public Border sheet = null!;
            public JsonElement full;
            public Window preview = null!;
            public MainWindow Main = null!;
            public TextBlock note = null!;

            internal void PrintInquiry(object? sender, RoutedEventArgs e)
            {
                try
                {
                    // render the sheet at full size (detach it from the viewbox so it isn't scaled down)
                    if (sheet.Parent is Viewbox box) box.Child = null;
                    // 816 by 1056 pixels at the 96 DPI set below is 8.5 by 11 inches.
                    sheet.Measure(new Size(816, 1056)); sheet.Arrange(new Rect(0, 0, 816, 1056));
                    RenderTargetBitmap rtb = new RenderTargetBitmap(new PixelSize(816, 1056), new Vector(96, 96));
                    rtb.Render(sheet);
                    // the name depends only on the lead id, so printing the same lead again
                    // overwrites its file; an id of 42 gives WelriNex-inquiry-42.png in the temp
                    // folder.
                    string path = Path.Combine(Path.GetTempPath(), "WelriNex-inquiry-" + JsonFields.I(full, "id") + ".png");
                    rtb.Save(path);
                    preview.Hide();
                    Main.ClosePop();
                    // Topmost is cleared before the print process starts, since a topmost window
                    // would stay above the window the shell opens.
                    Main.Topmost = false;
                    // Verb is only honoured with UseShellExecute, and the print verb goes to
                    // whatever application the system has set for PNG files.
                    var psi = new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" };
                    Process.Start(psi);
                }
                catch (Exception ex) { note.Text = ex.Message; note.IsVisible = true; if (!preview.IsVisible) Main.Pop(preview); }
            }
        }

        // the new-lead form
        private sealed partial class LeadFormContext
        {
            public MainWindow Window = null!;
            public TextBox first = null!;
            public TextBox last = null!;
            public TextBox phone = null!;
            public TextBox email = null!;
            public TextBox source = null!;
            public TextBox notes = null!;
            /// <summary>
            /// the save step is created on the first click and reused afterwards, the same way as
            /// in MoveStageState.
            /// </summary>
            public Func<Task>? Step;

            internal async void OnSaveClick(object? sender, RoutedEventArgs e)
            {
                await Window.Guard(Step ??= new Func<Task>(SaveLeadAsync));
            }
        }
    }
}
