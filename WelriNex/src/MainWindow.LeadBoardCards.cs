/*
 * Runs the sales board in the main window. Search, Enter in the search box and the archive toggle
 * store their state on the window and redraw the "sales" screen. Lead cards begin a drag once the
 * pointer moves far enough, and board columns take the drop, send a "lead_move" call and redraw
 * the board. A press that never reaches the drag distance opens the lead instead. Small handler
 * objects carry the window, card or column values each event needs, and clicks run their work
 * through Owner.Guard.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class MainWindowHandlers
    {
        internal async Task ToggleSalesArchive()
        {
            // Flips the flag before redrawing, so the rebuilt screen uses the new archive state.
            Owner._salesArchived = !Owner._salesArchived;
            await Owner.ShowScreen("sales");
        }

        internal async void OnColdCallClick(object sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and cached in LeadPickerAction, so later
            // clicks pass the same instance to Guard.
            await Owner.Guard(LeadPickerAction ??= OpenColdCallScreen);
        }

        internal Task OpenColdCallScreen()
        {
            return Owner.OpenScreen("coldcall", null, null);
        }

        internal async void OnSearchClick(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(SearchAction ??= RunSearch);
        }

        internal async Task RunSearch()
        {
            // Null text becomes an empty query, and surrounding spaces are removed, so "  smith "
            // is stored as "smith".
            Owner._query = search.Text?.Trim() ?? "";
            await Owner.ShowScreen("sales");
        }

        // Enter in the search box runs the search.
        internal async void OnSearchKeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than Enter is ignored and leaves the query unchanged.
            if (e.Key != Key.Enter)
            {
                return;
            }
            Owner._query = search.Text?.Trim() ?? "";
            await Owner.Guard(RefreshAction ??= ShowSalesScreen);
        }

        internal Task ShowSalesScreen()
        {
            return Owner.ShowScreen("sales");
        }
    }

    private sealed class LeadColumnDropHandlers
    {
        public Border column;
        public MainWindow Owner;
        public string stage;

        internal void OnColumnDragOver(object sender, DragEventArgs e)
        {
            // Only drags that carry text get the Move effect. The highlight is applied either way.
            e.DragEffects = e.Data.Contains(DataFormats.Text) ? DragDropEffects.Move : DragDropEffects.None;
            column.BorderBrush = BrushOf("#7C3AED");
            e.Handled = true;
        }

        internal void OnColumnDragLeave(object sender, DragEventArgs e)
        {
            // Puts back the resting border colour that the drag-over handler replaced.
            column.BorderBrush = BrushOf("#8A6A3B");
        }

        internal async void OnColumnDrop(object sender, DragEventArgs e)
        {
            var move = new LeadMoveContext();
            move.Scope = this;
            column.BorderBrush = BrushOf("#8A6A3B");
            string text = e.Data.GetText();
            e.Handled = true;
            // The payload must parse as an id of 1 or more. Text such as "abc" or "0" ends the
            // drop after the border reset, with no server call.
            if (!int.TryParse(text, out move.id) || move.id < 1)
            {
                return;
            }
            await Owner.Guard(move.MoveLeadAsync);
        }
    }

    private sealed class LeadMoveContext
    {
        public int id;
        public LeadColumnDropHandlers Scope;

        internal async Task MoveLeadAsync()
        {
            // Sends the dropped id together with this column's stage. The screen redraw below runs
            // only after this call finishes, so a throwing call leaves the board as it was.
            await Scope.Owner._api.Call("lead_move", new Dictionary<string, object>
            {
                ["id"] = id,
                ["stage"] = Scope.stage
            }, default(CancellationToken));
            await Scope.Owner.ShowScreen("sales");
        }
    }

    private sealed class LeadCardContext
    {
        /// <summary>
        /// Where the pointer went down on the card. Null means there is no pending press: the press
        /// landed on a button, or a drag has already started.
        /// </summary>
        public Point? press;
        public Border card;
        public int id;
        public MainWindow Owner;
        public JsonElement item;

        internal void OnCardPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Presses on buttons inside the card are left to the button and never start a drag.
            if (e.Source is Button)
            {
                return;
            }
            press = e.GetPosition(card);
            // Capture keeps move and release events coming to the card while the pointer is
            // outside it.
            e.Pointer.Capture(card);
        }

        internal async void OnCardPointerMoved(object sender, PointerEventArgs e)
        {
            if (press is not Point start)
            {
                return;
            }
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
            {
                return;
            }
            Point now = e.GetPosition(card);
            // Measures the Manhattan distance: 10 right and 5 down gives 15 and starts a drag,
            // while 7 and 6 gives 13 and does nothing.
            if (Math.Abs(now.X - start.X) + Math.Abs(now.Y - start.Y) < 14d)
            {
                return;
            }
            // Clearing the press before dragging stops the later release from also opening the
            // lead.
            press = null;
            e.Pointer.Capture(null);
            var data = new DataObject();
            data.Set(DataFormats.Text, id.ToString());
            card.Opacity = 0.55;
            // The card stays dimmed until DoDragDrop completes, then returns to full opacity.
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Move);
            card.Opacity = 1d;
        }

        internal async void OnCardPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            e.Pointer.Capture(null);
            // A release with no pending press, after a drag or a press on a button, only frees the
            // capture.
            if (!press.HasValue)
            {
                return;
            }
            press = null;
            if (e.Source is Button)
            {
                return;
            }
            // Reached only when press and release happen without crossing the drag distance.
            Owner.OpenLead(item);
        }
    }

    private sealed partial class LeadArchiveScope
    {
        public MainWindow Owner;
        public int id;
        public string phone;
        public JsonElement lead;
        public Func<Task> PrimaryAction;

        internal async void OnPrimaryActionClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Unless PrimaryAction was set beforehand, the click archives the lead.
            await Owner.Guard(PrimaryAction ??= ArchiveLeadAsync);
        }

        internal void OnCallClick(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            // Keeps only the digits, so "(12) 34-5" becomes "12345". Any exception from opening
            // the tel: link is swallowed.
            string digits = new string(phone.Where(char.IsDigit).ToArray());
            try
            {
                OpenBrowser("tel:" + digits);
            }
            catch
            {
            }
        }

        internal Button CreateActionButton(string label, Func<Task> go)
        {
            // The button's click goes to an ActionButtonContext that holds this scope and the
            // given action.
            var handler = new ActionButtonContext();
            handler.Scope = this;
            handler.go = go;
            var button = new Button();
            button.Content = new TextBlock
            {
                Text = label,
                FontSize = 11d,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#111827"),
                Margin = new Thickness(1d, 0d, 0d, 0d)
            };
            button.Margin = new Thickness(2d, 4d, 4d, 0d);
            button.Padding = new Thickness(10d, 4d, 8d, 4d);
            button.MinHeight = PillH;
            button.Background = BrushOf("#F8FAFC");
            button.BorderBrush = BrushOf("#334155");
            button.BorderThickness = new Thickness(1d);
            button.CornerRadius = new CornerRadius(6d);
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.ClipToBounds = false;
            button.Click += handler.OnGuardedClickAsync;
            return button;
        }

        internal Task DialAction()
        {
            return Owner.DialLead(phone);
        }

        /// <summary>
        /// Shows a toast and returns a completed task, so an awaiting caller continues immediately.
        /// </summary>
        internal Task MissingPhoneAction()
        {
            Owner.Toast("No phone number on this lead.");
            return Task.CompletedTask;
        }

        internal Task EmailAction()
        {
            return Owner.EmailLead(lead);
        }

        internal Task PrintAction()
        {
            return Owner.PrintLead(lead);
        }

        internal Task ScheduleAction()
        {
            return Owner.BeginSchedule(lead, false);
        }

        internal Task ScheduleOtherAction()
        {
            return Owner.BeginSchedule(lead, true);
        }

        internal Task OpenMoveMenuAction()
        {
            // The move menu opens synchronously, and a completed task is returned so the method
            // fits a Func<Task>.
            Owner.OpenMoveMenu(lead);
            return Task.CompletedTask;
        }

        internal Task EstimateAction()
        {
            return Owner.OpenEstimateForLead(lead);
        }

        internal Task LeadMenuAction()
        {
            Owner.OpenLeadMenu(lead);
            return Task.CompletedTask;
        }
    }
}
