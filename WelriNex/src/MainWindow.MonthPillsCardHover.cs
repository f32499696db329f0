/*
 * Handles hover and press behaviour for the month view. On pointer enter, a pill or card is made
 * larger, gets a shadow and is raised in z-order; on leave it eases back. Each hover holder keeps
 * its own generation counter, and every enter or leave increments it. The handler then passes that
 * value, along with a delegate that reads the live counter, to EaseMonth. After awaiting, a leave
 * handler restores rest state only if no newer event has moved the counter. Pills restore by
 * clearing the hot index and re-running LayoutPills. Cards restore the size, shadow and z-order
 * they stored.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class CardHover
    {
        internal async void OnCardPointerLeft(object sender, PointerEventArgs e)
        {
            // Incrementing gen marks this leave as the latest event; the comparison after the
            // await relies on it.
            int pending = ++gen;
            // The reader is created once and cached, and it returns the live counter rather than
            // this call's pending value.
            await EaseMonth(pending, GenerationReader ??= () => gen, scale, lift, 1d, 0d, 0d);
            // If an enter or leave ran during the ease, gen has moved on and that newer handler
            // owns the visual state, so the reset is skipped.
            if (pending != gen)
                return;
            Stack.hot = -1;
            card.BoxShadow = restShadow;
            Stack.cell.ZIndex = 0;
            Stack.LayoutCards();
        }
    }

    /// <summary>Lays out the appointment pills of one month cell, in one or two columns.</summary>
    private sealed class MonthPillsContext
    {
        public Canvas canvas = null!;
        public bool two;
        public int hot;
        public List<Border> pills = null!;
        public Border cell = null!;

        /// <summary>
        /// Positions every pill except the hot one. For example, at width 140 in two-column mode,
        /// pillW is max(40, 130/2) = 65 and pillH is 15, so pill 3 (column 1, row 1) lands at left
        /// 4+69 = 73 and top 20+17 = 37.
        /// </summary>
        internal void LayoutPills()
        {
            double width = canvas.Bounds.Width;
            // Before measurement the canvas width can be 0 or NaN, and NaN fails every comparison,
            // so it is checked explicitly and replaced with 140.
            if (width < 24d || double.IsNaN(width))
                width = 140d;
            double pillW = two ? Math.Max(40d, (width - 10d) / 2d) : Math.Max(40d, width - 8d);
            double pillH = two ? 15d : 18d;
            for (int i = 0; i < pills.Count; i++)
            {
                // The hot pill keeps the enlarged size its enter handler gave it.
                if (i == hot)
                    continue;
                int col = two ? i % 2 : 0;
                int row = two ? i / 2 : i;
                pills[i].Width = pillW;
                pills[i].Height = pillH;
                // Resetting ZIndex to 1 undoes the 80 a previously hot pill received.
                pills[i].ZIndex = 1;
                Canvas.SetLeft(pills[i], 4d + col * (pillW + 4d));
                Canvas.SetTop(pills[i], 20d + row * (pillH + 2d));
            }
        }

        internal void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            LayoutPills();
        }
    }

    /// <summary>
    /// index must equal the pill's position in Layout.pills, or LayoutPills will skip the wrong
    /// pill while this one is hot.
    /// </summary>
    private sealed class MonthPillState
    {
        public int gen;
        public int index;
        public Border pill = null!;
        public ScaleTransform scale = null!;
        public TranslateTransform lift = null!;
        public BoxShadows restShadow;
        public MonthPillsContext Layout = null!;
        public Func<int>? EnterGenerationSource;
        public Func<int>? LeaveGenerationSource;

        internal async void OnPillPointerEntered(object sender, PointerEventArgs e)
        {
            int pending = ++gen;
            // Setting hot before any relayout stops a canvas resize from shrinking this pill while
            // it is hovered.
            Layout.hot = index;
            Layout.cell.ZIndex = 30;
            pill.ZIndex = 80;
            double restW = pill.Width;
            // An unset Width is NaN, so restW falls back to 80.
            if (double.IsNaN(restW) || restW < 20d)
                restW = 80d;
            // Estimates the label width as characters times a per-character width plus 22 of
            // padding, kept between restW and max(restW, 280); a 20-character tag in one column
            // gives 20*6.3+22 = 148, and a null Tag gives 22, which is clamped up to restW.
            double hotW = Math.Clamp(((pill.Tag as string) ?? "").Length * (Layout.two ? 5.8 : 6.3) + 22d, restW, Math.Max(restW, 280d));
            pill.Width = hotW;
            pill.Height = Layout.two ? 20 : 22;
            pill.BoxShadow = BoxShadows.Parse("0 8 16 0 #59000000");
            // Raising the cell to ZIndex 30 first lets the enlarged pill draw over neighbouring
            // cells during the ease.
            await EaseMonth(pending, EnterGenerationSource ??= GetGeneration, scale, lift, 1.06, 0d, -1d);
        }

        internal int GetGeneration()
        {
            return gen;
        }

        internal async void OnPillPointerLeft(object sender, PointerEventArgs e)
        {
            int pending = ++gen;
            await EaseMonth(pending, LeaveGenerationSource ??= GetCurrentGeneration, scale, lift, 1d, 0d, 0d);
            if (pending != gen)
                return;
            Layout.hot = -1;
            pill.BoxShadow = restShadow;
            Layout.cell.ZIndex = 0;
            // Re-running layout after hot is cleared returns this pill to its column size and
            // position.
            Layout.LayoutPills();
        }

        internal int GetCurrentGeneration()
        {
            return gen;
        }
    }

    private sealed class ApptOpenHandler
    {
        public MainWindow Owner = null!;
        public JsonElement snap;
        public string DateKey = "";

        internal void OnPillPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled stops it from bubbling further, for example to handlers on
            // the cell.
            e.Handled = true;
            Owner.OpenAppt(snap, DateKey);
        }
    }

    /// <summary>
    /// Cards store their own rest size, shadow and z-order, so leaving restores them directly
    /// instead of re-running a layout.
    /// </summary>
    private sealed class CardHoverHandler
    {
        public int gen;
        public Border cell = null!;
        public Border card = null!;
        public double hotW;
        public double hotH;
        public ScaleTransform scale = null!;
        public TranslateTransform lift = null!;
        public double hotScale;
        public double restW;
        public double restH;
        public BoxShadows restShadow;
        public int restZ;
        public Func<int>? EnterGenerationSource;
        public Func<int>? LeaveGenerationSource;

        internal async void OnCardPointerEntered(object sender, PointerEventArgs e)
        {
            int pending = ++gen;
            cell.ZIndex = 30;
            card.ZIndex = 90;
            card.Width = hotW;
            card.Height = hotH;
            card.BoxShadow = BoxShadows.Parse("0 10 18 0 #5C000000");
            await EaseMonth(pending, EnterGenerationSource ??= GetCardEnterGeneration, scale, lift, hotScale, -2d, -2d);
        }

        internal int GetCardEnterGeneration()
        {
            return gen;
        }

        internal async void OnCardPointerLeft(object sender, PointerEventArgs e)
        {
            int pending = ++gen;
            await EaseMonth(pending, LeaveGenerationSource ??= GetCardLeaveGeneration, scale, lift, 1d, 0d, 0d);
            // Same check as for pills: a newer enter must not be overwritten by stale rest values.
            if (pending != gen)
                return;
            card.Width = restW;
            card.Height = restH;
            card.BoxShadow = restShadow;
            card.ZIndex = restZ;
            cell.ZIndex = 0;
        }

        internal int GetCardLeaveGeneration()
        {
            return gen;
        }
    }

    private sealed class AddPacketDialog
    {
        public TextBox title = null!;
        public TextBlock note = null!;
        public Window win = null!;
        public MainWindow Owner = null!;

        internal async Task SubmitAsync()
        {
            // If the call throws, the lines below do not run, so the dialog stays open and the
            // packet list is not reloaded.
            JsonElement added = await Owner._api.Call("packet", new Dictionary<string, object>
            {
                ["op"] = "add",
                ["title"] = title.Text ?? "",
            }, default);
            // The shown title comes from the server's reply, not from the text box.
            note.Text = "Added " + JsonFields.S(added, "title") + ".";
            win.Close();
            await Owner.ReloadPackets();
        }
    }

    private sealed class PacketActions
    {
        public JsonElement snap;
        public MainWindow Owner = null!;

        internal async Task OpenPacketEditorAsync()
        {
            Owner.OpenPacketEditor(snap);
            // Returns an already-completed task, so an awaiting caller continues as soon as the
            // editor call returns.
            await Task.CompletedTask;
        }

        internal async Task OpenPacketSendAsync()
        {
            Owner.OpenPacketSend(snap);
            await Task.CompletedTask;
        }
    }

    private sealed class ClientLinkHandler
    {
        public JsonElement job;
        public MainWindow Owner = null!;

        internal void OnClientLinkPressed(object sender, PointerPressedEventArgs e)
        {
            e.Handled = true;
            // Missing, non-numeric, zero or negative client_id values all reach the toast.
            if (!int.TryParse(JsonFields.S(job, "client_id"), out int clientId) || clientId < 1)
            {
                Owner.Toast("This appointment has no customer on file.");
                return;
            }
            // The returned task is discarded, so this handler does not wait for the editor.
            _ = Owner.Guard(() => Owner.OpenClientEditor(clientId, ""));
        }
    }

    private sealed partial class AppointmentMenu
    {
        public MainWindow Owner = null!;
        public int Slot;
        public Grid stack = null!;
        public JsonElement snap;
        public string name = "";
        public string DateKey = "";
        public bool paid;
        public string phone = "";
        public string addr = "";
        public Func<Task>? OpenClientAction;
        public Func<Task>? OpenPacketAction;
        public Func<Task>? SendPacketAction;
        public Func<Task>? ReminderAction;
        public Func<Task>? CancelAction;
        public Func<Task>? ArchiveAction;
    }
}
