/*
 * Small handler and state objects that MainWindow wires to controls: opening a visit's work order
 * PDF, appointment menu buttons, slot presses in a day view, sending a packet of selected files,
 * and stepping the appointments list date back or forward. Click handlers hand their async work to
 * Owner.Guard, and several create that delegate once with ??= and reuse it on later clicks.
 * PacketSendState shares its boxes list between two steps: LoadSlots fills it from the "packet"
 * list call, and SendPacket then reads which boxes are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class AppointmentCard
    {
        internal async void OnOpenWorkOrderClicked(object sender, RoutedEventArgs e)
        {
            // The delegate is stored in RenderDeskDelegate on the first click, so later clicks
            // pass the same instance to Guard.
            await Owner.Guard(RenderDeskDelegate ??= RunOpenWorkOrderAsync);
        }

        internal async Task RunOpenWorkOrderAsync()
        {
            // When has is false, only a toast is shown and no API call is made.
            if (!has)
            {
                Owner.Toast("No work order on this visit yet.");
                return;
            }
            var pdf = await Owner._api.Call("workorder_pdf", new Dictionary<string, object> { ["id"] = woId });
            // The filename falls back to "work-order.pdf" when the response's filename is empty.
            await Owner.DeliverPdf(JsonFields.S(pdf, "pdf_base64"),
                JsonFields.S(pdf, "filename").Length > 0 ? JsonFields.S(pdf, "filename") : "work-order.pdf",
                true, "Work order", null);
        }
    }

    private sealed class ApptMenuHandlers
    {
        public MainWindow Owner;
        public Func<Task> PendingAction;

        internal void OnCloseMenuClicked(object sender, RoutedEventArgs e)
        {
            Owner.CloseApptMenu();
        }

        internal async void OnApptMenuClicked(object sender, RoutedEventArgs e)
        {
            // PendingAction is passed to Guard unchanged, so whatever was assigned to it decides
            // what this menu item runs.
            await Owner.Guard(PendingAction);
        }
    }

    private sealed class DayContext
    {
        public string Date;
        public MainWindow Owner;
    }

    private sealed class SlotPressHandler
    {
        public JsonElement snap;
        public DayContext Context;

        internal void OnSlotPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled stops the routed event from reaching further handlers once
            // the appointment opens.
            e.Handled = true;
            Context.Owner.OpenAppt(snap, Context.Date);
        }
    }

    private sealed class PacketSendState
    {
        public MainWindow Owner;
        public StackPanel picks;
        public List<(string, CheckBox)> boxes;
        public JsonElement slot;
        public Button send;
        public TextBox ToBox;
        public TextBox name;
        public TextBox subject;
        public TextBox body;
        public TextBlock note;

        internal async Task LoadSlots()
        {
            var list = await Owner._api.Call("packet", new Dictionary<string, object> { ["op"] = "list" });
            picks.Children.Clear();
            boxes.Clear();
            foreach (var item in JsonFields.List(list, "slots"))
            {
                // A slot starts checked only if it matches the current slot's key and has a file.
                bool isCurrent = JsonFields.S(item, "slot") == JsonFields.S(slot, "slot");
                var box = new CheckBox
                {
                    Content = JsonFields.S(item, "title") + (JsonFields.B(item, "has_file") ? "" : " (no file)"),
                    IsChecked = isCurrent && JsonFields.B(item, "has_file"),
                    IsEnabled = JsonFields.B(item, "has_file")
                };
                // The slot key is kept beside its checkbox so SendPacket can map checked boxes
                // back to slot keys.
                boxes.Add((JsonFields.S(item, "slot"), box));
                picks.Children.Add(box);
            }
        }

        internal async Task SendPacket()
        {
            // Disabling the button blocks a second send during the slow call; it is re-enabled
            // below after success or a caught failure.
            send.IsEnabled = false;
            try
            {
                // GetValueOrDefault counts an indeterminate (null) checkbox as unchecked.
                var slots = boxes.Where(b => b.Item2.IsChecked.GetValueOrDefault()).Select(b => b.Item1).ToList();
                var res = await Owner._api.CallSlow("packet", new Dictionary<string, object>
                {
                    ["op"] = "send",
                    ["to"] = ToBox.Text ?? "",
                    ["name"] = name.Text ?? "",
                    ["subject"] = subject.Text ?? "",
                    ["body"] = body.Text ?? "",
                    ["slots"] = slots
                });
                var attached = string.Join(", ", JsonFields.Strings(res, "attached"));
                // For to "a@b" and attached ["Intake", "Consent"] this gives "Sent to a@b with
                // Intake, Consent."; with nothing attached it gives "Sent to a@b."
                note.Text = "Sent to " + JsonFields.S(res, "to") + (attached.Length > 0 ? " with " + attached + "." : ".");
                note.Foreground = BrushOf("#047857");
            }
            catch (Exception ex)
            {
                // Any exception's message replaces the note, shown in red instead of green.
                note.Text = ex.Message;
                note.Foreground = BrushOf("#BE123C");
            }
            send.IsEnabled = true;
        }
    }

    private sealed partial class AppointmentsScope
    {
        public MainWindow Owner;
        public string name;
        public string other;
        public Func<Task> PrevWeekAction;
        public Func<Task> NextWeekAction;
        public Func<Task> RefreshAction;
        public Func<Task> OpenScreenAction;

        internal async void OnPrevClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(PrevWeekAction ??= PrevWeekAsync);
        }

        internal async Task PrevWeekAsync()
        {
            // When _listDate is empty, _today is the base, so the first click shifts from today;
            // ShowScreen then rebuilds the screen with the new date.
            Owner._listDate = Shift(Owner._listDate.Length > 0 ? Owner._listDate : Owner._today, -1);
            await Owner.ShowScreen(name);
        }

        internal async void OnNextClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(NextWeekAction ??= NextWeekAsync);
        }

        internal async Task NextWeekAsync()
        {
            // Mirrors PrevWeekAsync with a shift of +1.
            Owner._listDate = Shift(Owner._listDate.Length > 0 ? Owner._listDate : Owner._today, 1);
            await Owner.ShowScreen(name);
        }

        internal async void OnRefreshClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(RefreshAction ??= RefreshAsync);
        }

        internal async void OnOpenClicked(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(OpenScreenAction ??= OpenOtherScreenAsync);
        }

        internal Task OpenOtherScreenAsync()
        {
            // Opens the other screen with the current _listDate, so it shows the same date as this
            // list.
            return Owner.OpenScreen(other, null, Owner._listDate);
        }
    }
}
