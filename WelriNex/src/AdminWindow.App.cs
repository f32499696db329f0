/*
 * Runs the actions and layout of one appointment card on the dashboard. Each action reads fields
 * from the card's snap JSON and hands them to Owner. Server changes go through _api and are
 * followed by ShowDashboard(_dashDate), which redraws the same day; other actions open wizards or
 * menus. AddStatusChip builds the time and day stack inside clock. RelayoutActions sizes the
 * action buttons to the card's width: it runs on every size change, and once after the card
 * attaches, when Bounds has a measured width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class DashAppointmentCard
    {
        internal async Task FlagAppointmentAsync()
        {
            await Owner._api.Call("appt_flag", new Dictionary<string, object?> { ["id"] = JsonFields.I(snap, "id") });
            // Reloading the dashboard for the current date makes the card show the server's state
            // after the flag.
            await Owner.ShowDashboard(Owner._dashDate);
        }

        internal async Task OpenBillFlowAsync()
        {
            // The price is formatted with the invariant culture, so the decimal separator is a dot
            // in any locale. The empty lambda is a no-op callback.
            await Owner.StartJobWrapAsync(JsonFields.I(snap, "id"), _ => { }, name,
                JsonFields.D(snap, "price").ToString(CultureInfo.InvariantCulture), snap, JsonFields.S(snap, "status"));
        }

        internal Task OpenRefund()
        {
            Owner.OpenRefundWizard(JsonFields.I(snap, "invoice_id"), name);
            return Task.CompletedTask;
        }

        internal Task OpenRecurring()
        {
            int id = JsonFields.I(snap, "id");
            // An id below 1 means there is no stored appointment to repeat, so the user gets a
            // toast instead.
            if (id < 1)
            {
                Owner.Toast("Save the appointment first.");
                return Task.CompletedTask;
            }
            // The opener carries the id and the card, so Guard can be given a parameterless
            // Func<Task>.
            var recurring = new RecurringVisitsOpener { id = id, Card = this };
            return Owner.Guard(recurring.InvokeRecurring);
        }

        internal async Task DeleteAppointmentAsync()
        {
            await Owner._api.Call("appt_delete", new Dictionary<string, object?> { ["id"] = JsonFields.I(snap, "id") });
            await Owner.ShowDashboard(Owner._dashDate);
        }

        internal void OpenMenu()
        {
            Owner.OpenApptMenu(snap, Owner._dashDate);
        }

        internal void AddStatusChip(string raw, bool spin)
        {
            // Splits at the first space into at most two pieces: "9:30 Tue" gives time "9:30" and
            // day "TUE". Without a space, day stays empty; a blank raw falls back to raw itself.
            var parts = raw.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string time = parts.Length > 0 ? parts[0] : raw;
            string day = parts.Length > 1 ? parts[1].ToUpperInvariant() : "";
            // Negative spacing pulls the time row and the day row tightly together.
            var stack = new StackPanel { Spacing = -2, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(new TextBlock
            {
                Text = time, FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"),
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            });
            // The second row is built only when there is a day label, a spinner, or both.
            if (day.Length > 0 || spin)
            {
                var below = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center };
                if (day.Length > 0)
                    below.Children.Add(new TextBlock
                    {
                        Text = day, FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B"),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                if (spin)
                    below.Children.Add(Owner.TurnSpinner());
                stack.Children.Add(below);
            }
            clock.Children.Add(stack);
        }

        internal async void OnPickStatusClick(object? sender, RoutedEventArgs e)
        {
            // Handling the click here stops it bubbling to the card's own handlers.
            e.Handled = true;
            await Owner.Guard(PickStatusAsync);
        }

        internal Task PickStatusAsync()
        {
            return Owner.PickQuickStatus(badge, snap, status);
        }

        // The day-card action row scales down on narrow tiles instead of wrapping.
        internal void RelayoutActions()
        {
            double w = card.Bounds.Width;
            // Before layout the width can be NaN or tiny, so the resize waits for a real
            // measurement.
            if (w < 80 || double.IsNaN(w)) return;

            int n = Math.Max(1, actions.Children.Count);
            // Worked example with clockW 60 and 4 buttons: at w 300, max(72, 144) / 4 = 36,
            // clamped to 34. At w 200, max(72, 44) / 4 = 18.
            double slot = Math.Clamp((Math.Max(n * 18, w - clockW - 96)) / n, 18, 34);

            foreach (var child in actions.Children)
                if (child is Button b)
                {
                    b.Width = slot; b.Height = slot;
                    b.Margin = new Thickness(slot < 28 ? 1 : 2, 0, 0, 0);
                }

            foreach (var lbl in actionLabels) lbl.IsVisible = slot >= 28;

            // The gap shows on wide cards or whenever a stamp exists. With a stamp on a narrow
            // card it shrinks to 46, and its watermark only shows past 680.
            bool roomy = w > 520 || stamp != null;
            gap.IsVisible = roomy;
            gap.Width = stamp != null && w <= 520 ? 46 : 64;
            foreach (var g in gap.Children)
                if (g is WmMark wm) wm.IsVisible = stamp == null || w > 680;

            // The meta line gets what remains after the clock, the action row and the gap
            // allowance, but never less than 48.
            if (text.Children.Count > 1 && text.Children[1] is TextBlock metaLine)
                metaLine.MaxWidth = Math.Max(48, w - clockW - 12 - slot * n - (gap.IsVisible ? 78 : 12));
        }

        internal void OnSizeChanged(object? sender, SizeChangedEventArgs e)
        {
            RelayoutActions();
        }

        internal void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Posting at Loaded priority defers the first layout pass until the card has real
            // Bounds.
            Dispatcher.UIThread.Post(RelayoutActions, DispatcherPriority.Loaded);
        }
    }
}
