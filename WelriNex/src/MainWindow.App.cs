/*
 * Small holder classes that bind state to click handlers and Guard callbacks. MenuButtonContext
 * closes the popup, then runs its action. RecurringVisitsOpener binds an id and card to a
 * parameterless call. StatusOption asks for confirmation, calls appt_status, shows a toast, may
 * offer to cancel later visits, then redraws the dashboard. EmailPrompt only holds its fields
 * here.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow
{
    private sealed class MenuButtonContext
    {
        public Func<Task> act;
        public DashAppointmentCard Card;

        internal async void OnPopupClick(object? sender, RoutedEventArgs e)
        {
            e.Handled = true;
            Card.Owner.ClosePop();
            // Through Guard, so a step's thrown message reaches the screen as the other menus' do.
            await Card.Owner.Guard(act);
        }
    }

    private sealed class RecurringVisitsOpener
    {
        public int id;
        public DashAppointmentCard Card;

        internal Task InvokeRecurring()
        {
            // The empty lambda is a no-op callback.
            return Card.Owner.OpenRecurringVisits(id, _ => { });
        }
    }

    private sealed class StatusContext
    {
        public MainWindow Owner;
        public string now;
        public int id;
    }

    private sealed class StatusOption
    {
        public bool same;
        public string key;
        public string label;
        public string color;
        public StatusContext Context;

        internal async void OnOptionClick(object? sender, RoutedEventArgs ev)
        {
            ev.Handled = true;
            Context.Owner.ClosePop();
            // Choosing the status the appointment already has just closes the popup, with no
            // prompt and no call.
            if (same) return;

            string answer = await Context.Owner.AskChoice("Change appointment status?",
                "Change from " + Context.now + " to " + key + "?\n\nThis updates the appointment in the database immediately.",
                new (string, string, string)[]
                {
                    ("yes", "Yes, " + label, color),
                    ("no", "Keep " + Context.now, "#64748B")
                });
            // Any answer other than "yes" leaves the status untouched.
            if (answer != "yes") return;

            await Context.Owner._api.Call("appt_status", new Dictionary<string, object?>
                { ["id"] = Context.id, ["status"] = key });
            // "Completed" is shown to the user as "Finished"; other keys appear as they are.
            Context.Owner.Toast("Appointment is now " + (key == "Completed" ? "Finished" : key) + ".");
            // Any key starting with "Cancel", in any case, also calls OfferCancelFuture for this
            // id before the redraw.
            if (key.StartsWith("Cancel", StringComparison.OrdinalIgnoreCase))
                await Context.Owner.OfferCancelFuture(Context.id);
            await Context.Owner.ShowDashboard(Context.Owner._dashDate);
        }
    }

    private sealed partial class EmailPrompt
    {
        public MainWindow Owner;
        public string id;
        public TextBlock err;
        public TextBox box;
        public Func<Task> Submit;
    }
}
