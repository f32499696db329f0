/*
 * Nested helper classes on the main window hold their own controls and a reference back to the
 * window. They handle editing packet slots, emailing an appointment's photos and videos behind a
 * timed progress bar, marking a day's jobs completed, and opening a work order from an appointment
 * card. Each action sends an "op" request through Owner._api, then updates its own controls or
 * asks the window to reload or repaint. Only the email send handler catches its own errors; the
 * other methods leave exceptions to their callers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class PacketSlotEditor
    {
        internal async Task DownloadPacketAsync()
        {
            var res = await Owner._api.CallSlow("packet", new() { ["op"] = "download", ["slot"] = key });
            // The server's base64 PDF content and file name are handed on to the window's PDF
            // opener.
            await Owner.OpenServerPdf(JsonFields.S(res, "pdf_base64"), JsonFields.S(res, "filename"));
        }

        internal async Task RemovePacketAsync()
        {
            await Owner._api.Call("packet", new() { ["op"] = "remove", ["slot"] = key });
            // The labels are reset in place after removal, without reloading the packet list.
            file.Text = "No file yet";
            note.Text = "File removed.";
        }

        internal async Task SavePacketAsync()
        {
            await Owner._api.Call("packet", new()
            {
                ["op"] = "save", ["slot"] = key,
                ["title"] = title.Text ?? "", ["blurb"] = blurb.Text ?? "", ["welcome"] = ((ToggleButton)welcome).IsChecked == true,
            });
            note.Text = "Saved."; note.Foreground = BrushOf("#047857");
            // Reloading afterwards lets the window's packet list show the saved title and blurb.
            await Owner.ReloadPackets();
        }

        internal async Task DeletePacketAsync()
        {
            // A null title falls back to "this packet" in the prompt.
            var choice = await Owner.AskChoice("Delete packet", "Hide " + (title.Text ?? "this packet") + " and remove its file?", new[]
            {
                ("yes", "Delete", "#B91C1C"),
                ("no", "Cancel", "#64748B"),
            });
            // Any answer other than "yes" returns before any delete request is sent.
            if (choice != "yes") return;
            await Owner._api.Call("packet", new() { ["op"] = "delete", ["slot"] = key });
            // The editor window is closed before the list reloads, so the reload runs with the
            // editor already gone.
            win.Close();
            await Owner.ReloadPackets();
        }
    }

    private sealed class EmailFormState
    {
        public double pct;
        public Border bar;
        public Border barIn;
        public TextBlock status;
        public TextBlock spin;
        public DispatcherTimer timer;
        public MainWindow Owner;
        public TextBox to;
        public Button send;
        public Button cancel;
        public int id;

        internal void OnProgressTick(object? sender, EventArgs e)
        {
            // Progress rises 7 points per tick and stops at 92, so it never reads complete before
            // the server answers: starting from 8 it runs 15, 22, … 85, 92 and then holds.
            pct = Math.Min(92, pct + 7);
            // Before layout the bar's width can still be near zero, so 280 is used instead; at 50%
            // that gives an inner width of 140.
            double full = bar.Bounds.Width; if (full < 8) full = 280;
            barIn.Width = full * pct / 100;
            status.Text = "Sending photos and videos…  " + (int)pct + "%";
            // Starting at 8 and adding 7 flips the parity on each tick, so the glyph alternates
            // until it reaches 92, where it stays on one glyph.
            spin.Text = pct % 2 == 0 ? "⟳" : "⟲";
        }

        internal void OnTimerStopped(object? sender, RoutedEventArgs e)
        {
            // The menu closes only when no send is running.
            if (!timer.IsEnabled) Owner.CloseApptMenu();
        }

        internal async void OnSendClicked(object? sender, RoutedEventArgs e)
        {
            // While the timer runs a send is in progress, so repeated clicks are ignored.
            if (timer.IsEnabled) return;
            string addr = (to.Text ?? "").Trim();
            // The address check only requires a non-empty value containing '@'.
            if (addr.Length == 0 || !addr.Contains('@'))
            {
                status.IsVisible = true;
                status.Foreground = BrushOf("#B91C1C");
                status.Text = "Enter the email address to send these photos to.";
                Owner.Toast("Enter an email address.");
                return;
            }
            // Both buttons stay disabled until the send either finishes or fails.
            send.IsEnabled = false; cancel.IsEnabled = false;
            status.IsVisible = true; status.Foreground = BrushOf("#5B21B6");
            bar.IsVisible = true; spin.IsVisible = true; pct = 8;
            status.Text = "Sending photos and videos…  8%";
            timer.Start();
            try
            {
                var res = await Owner._api.Call("appt_media", new() { ["op"] = "email", ["appointment_id"] = id, ["to"] = addr });
                timer.Stop();
                double full = bar.Bounds.Width; if (full < 8) full = 280;
                barIn.Width = full;
                int n = JsonFields.I(res, "count");
                // If the server returns no "to" field, the address the user typed is shown
                // instead.
                string sentTo = JsonFields.S(res, "to"); if (sentTo.Length == 0) sentTo = addr;
                status.Foreground = BrushOf("#047857");
                // For example, a count of 1 reads "Sent 1 file to …", and a count of 0 reads "Sent
                // to …".
                status.Text = n > 0 ? "Sent " + n + " file" + (n == 1 ? "" : "s") + " to " + sentTo + "." : "Sent to " + sentTo + ".";
                Owner.Toast(status.Text);
                // This short pause keeps the result visible before the menu closes.
                await Task.Delay(700);
                Owner.CloseApptMenu();
            }
            catch (Exception ex)
            {
                // On failure the timer stops and the bar is hidden, and the buttons are re-enabled
                // at the end of the block so the user can try again.
                timer.Stop();
                spin.IsVisible = false; bar.IsVisible = false;
                status.IsVisible = true; status.Foreground = BrushOf("#B91C1C");
                status.Text = ex.Message.Length > 0 ? ex.Message : "Could not email the photos.";
                Owner.Toast(status.Text); send.IsEnabled = true; cancel.IsEnabled = true;
            }
        }
    }

    private sealed class DayCompletionPanel
    {
        public MainWindow Owner;
        public Button done;
        public TextBlock sub;
        public string date;
        public StackPanel list;
        public Func<Task>? CompleteDayDelegate;

        internal async void OnBackClicked(object? sender, RoutedEventArgs e)
        {
            Owner.CloseApptMenu();
            if (Owner._screen == "dashboard")
                await Owner.ShowDashboard(Owner._dashDate);          // the desktop: repaint the week's budget boxes behind
            else
                await Owner.RenderWeek(0);                           // the phone: repaint its Today panel behind
        }

        internal async void OnCompleteClicked(object? sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and the same instance is reused for every
            // later click.
            await Owner.Guard(CompleteDayDelegate ??= CompleteDayAsync);
        }

        internal async Task CompleteDayAsync()
        {
            done.IsEnabled = false;
            sub.Text = "Marking jobs and work orders completed…";
            var res = await Owner._api.Call("wo_day", new() { ["op"] = "complete", ["date"] = date });
            // For example, the server fields jobs=3 and work_orders=2 read "3 appointments and 2
            // work orders marked completed."
            sub.Text = JsonFields.I(res, "jobs") + " appointments and " + JsonFields.I(res, "work_orders") + " work orders marked completed.";
            // The day's list is refilled into the same status text and list panel.
            await Owner.FillDayWorkOrdersAsync(false, date, sub, list);
            done.IsEnabled = true;
        }
    }

    private sealed partial class AppointmentCard
    {
        public JsonElement snap;
        public bool has;
        public string woId;
        public MainWindow Owner;
        public Func<Task>? RenderDeskDelegate;

        internal void OnOpenClicked(object? sender, RoutedEventArgs e)
        {
            Owner.CloseApptMenu();
            // The work order is targeted and the way back is armed before the desk renders, and
            // the render is started without being awaited.
            Owner.AimWorkOrder(snap);
            Owner.ArmWorkBack("screen", 0, "");
            _ = Owner.Guard(Owner.RenderWorkOrderDesk);
        }

        internal async void OnOpenWorkOrder(object? sender, RoutedEventArgs e)
        {
            // As with day completion, the delegate is cached on first use and reused for every
            // later click.
            await Owner.Guard(RenderDeskDelegate ??= RunOpenWorkOrderAsync);
        }
    }
}
