/*
 * Backs several MainWindow popups with small state classes: a menu of screen buttons, a billing
 * popup of selectable choice cards, and a reminder entry box. Each class keeps a reference to the
 * window and the data for one item, so its event handlers can be plain instance methods. In the
 * billing popup, AddChoiceCard fills choices, pressing a card sets pick and restyles all the
 * cards, and confirming reads pick, removes the backdrop, then calls the API or opens another
 * screen. Handler delegates are cached in fields on first use and passed to Guard.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ScreenMenuItemHandler
    {
        internal async Task OpenScreenAsync()
        {
            // Closes the popup of the window two owners up first, then opens the screen with this
            // handler's screen and banner values.
            Owner.Owner.ClosePop();
            await Owner.Owner.OpenScreen(screen, banner, null);
        }
    }

    /// <summary>
    /// Holds the window and the panel a menu is built into; each AddMenuItem call appends one
    /// button.
    /// </summary>
    private sealed class ExtrasMenuState
    {
        public MainWindow window;
        public StackPanel menu;

        internal void AddMenuItem(string label, string screen)
        {
            var item = new MenuItemContext { builder = this, screen = screen };
            var button = new Button { Classes = { "menu" }, Content = label };
            // The "on" class marks the button whose screen equals the window's current _screen,
            // compared as strings.
            button.Classes.Set("on", window._screen == item.screen);
            // Each button gets its own MenuItemContext, so a click knows which screen it belongs
            // to.
            button.Click += item.OnClick;
            menu.Children.Add(button);
        }
    }

    private sealed class MenuItemContext
    {
        public string screen;
        public ExtrasMenuState builder;
        public Func<Task> openTask;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and stored, so later clicks hand Guard
            // the same instance.
            await builder.window.Guard(openTask ??= OpenScreenAsync);
        }

        internal Task OpenScreenAsync()
        {
            // Opens with null banner and third argument, unlike the handler that closes the popup
            // first.
            return builder.window.OpenScreen(screen, null, null);
        }
    }

    /// <summary>
    /// pick holds the key of the selected card; apptId, invId, invPaid and completed describe the
    /// job; after is called with the chosen key once that choice has been carried out.
    /// </summary>
    private sealed class BillingPopup
    {
        public Border shade;
        public MainWindow owner;
        public string pick;
        public StackPanel choices;
        public int apptId;
        public Action<string> after;
        public bool completed;
        public int invId;
        public bool invPaid;
        public string who;

        internal void RemoveBackdrop()
        {
            if (shade != null && owner._overlay != null)
            {
                owner._overlay.Children.Remove(shade);
                // The popup turned the shared overlay on; left on with nothing on it, its dim
                // layer would take every press. Over a sheet the sheet stays.
                if (owner._overlay.Children.Count == 0) owner._overlay.IsVisible = false;
            }
            // Nulling shade makes a second call do nothing, so close, confirm and backdrop press
            // can each call this.
            shade = null;
        }

        internal void AddChoiceCard(string key, string glyph, string glyphBg, string label, string desc)
        {
            var choice = new ChoiceCardContext { popup = this, key = key };
            // A card starts selected when its key matches pick; SelectCard applies the same
            // colours, border and radio glyph later.
            bool selected = pick == choice.key;
            choice.card = new Border
            {
                Background = selected ? BrushOf("#ECFDF5") : Brushes.White,
                BorderBrush = selected ? BrushOf("#10B981") : BrushOf("#E2E8F0"),
                BorderThickness = selected ? new Thickness(2) : new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 8),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Column 0 holds the radio, 1 the glyph box, 2 the text; SelectCard finds the radio as
            // the grid's first child.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
            var radio = new TextBlock
            {
                Text = selected ? "◉" : "○",
                FontSize = 16,
                Foreground = BrushOf(selected ? "#059669" : "#94A3B8"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            var glyphBox = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(8),
                Background = BrushOf(glyphBg),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = glyph,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.Bold, FontSize = 13, Foreground = BrushOf("#0F172A") });
            text.Children.Add(new TextBlock { Text = desc, FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
            grid.Children.Add(radio);
            Grid.SetColumn(glyphBox, 1);
            grid.Children.Add(glyphBox);
            Grid.SetColumn(text, 2);
            grid.Children.Add(text);
            choice.card.Child = grid;
            choice.card.PointerPressed += choice.OnCardPressed;
            choices.Children.Add(choice.card);
        }

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            RemoveBackdrop();
        }

        internal async void OnConfirmClicked(object sender, RoutedEventArgs e)
        {
            // Copied before the backdrop is removed so every branch below works from the choice
            // made at the press.
            string selectedAction = pick;
            RemoveBackdrop();
            try
            {
                // "no_bill" makes no API call and never calls after; only a toast is shown.
                if (selectedAction == "no_bill")
                {
                    owner.Toast("Not billed yet. No invoice was created. You can invoice this job later.");
                    return;
                }
                if (selectedAction == "done_only")
                {
                    await owner._api.Call("appt_status", new Dictionary<string, object> { ["id"] = apptId, ["status"] = "Completed" });
                    after(selectedAction);
                    owner.Toast("Marked completed successfully. This job is Done.");
                    return;
                }
                // For example, "invoice" with completed false first sets the appointment to
                // Completed; with completed true that call is skipped.
                if (selectedAction == "invoice" && !completed)
                    await owner._api.Call("appt_status", new Dictionary<string, object> { ["id"] = apptId, ["status"] = "Completed" });
                owner._billAppt = apptId;
                owner._billInvoice = invId;
                // _billPay is true only for "invoice" on an unpaid invoice, and _billNotify only
                // for "email_text"; both are set before either screen opens.
                owner._billPay = selectedAction == "invoice" && !invPaid;
                owner._billNotify = selectedAction == "email_text";
                // "credit_refund" goes to the refund wizard and returns without calling after.
                if (selectedAction == "credit_refund")
                {
                    owner.ClosePop();
                    owner.OpenRefundWizard(invId, who);
                    return;
                }
                owner.ClosePop();
                await owner.OpenInvoiceDeskAsync();
                after(selectedAction);
            }
            catch (Exception ex)
            {
                // Any failure from the API or from opening a screen is shown as a toast; the
                // backdrop is already gone by then.
                owner.Toast(ex.Message);
            }
        }

        internal void OnBackdropPressed(object sender, PointerPressedEventArgs e)
        {
            // Only a press landing on the shade itself closes the popup; presses inside the popup
            // report another Source.
            if (e.Source == shade)
                RemoveBackdrop();
        }
    }

    private sealed class ChoiceCardContext
    {
        public string key;
        public Border card;
        public BillingPopup popup;

        internal void SelectCard()
        {
            // Sets the new key first, then restyles every Border in choices, so exactly the
            // pressed card shows as selected.
            popup.pick = key;
            foreach (Control child in popup.choices.Children)
            {
                if (child is not Border border)
                    continue;
                bool selected = border == card;
                border.Background = selected ? BrushOf("#ECFDF5") : Brushes.White;
                border.BorderBrush = selected ? BrushOf("#10B981") : BrushOf("#E2E8F0");
                border.BorderThickness = selected ? new Thickness(2) : new Thickness(1);
                // Relies on the radio TextBlock being grid child 0, as AddChoiceCard builds it.
                if (border.Child is Grid grid && grid.Children[0] is TextBlock radio)
                {
                    radio.Text = selected ? "◉" : "○";
                    radio.Foreground = BrushOf(selected ? "#059669" : "#94A3B8");
                }
            }
        }

        internal void OnCardPressed(object sender, PointerPressedEventArgs e)
        {
            // Marking the press handled keeps it from bubbling on to ancestor handlers.
            e.Handled = true;
            SelectCard();
        }
    }

    /// <summary>
    /// The Save button and the Enter key each cache their own delegate; the two save methods do the
    /// same work.
    /// </summary>
    private sealed class ReminderAddState
    {
        public MainWindow owner;
        public TextBox box;
        public Func<Task> saveTask;
        public Func<Task> saveOnEnterTask;

        internal async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            await owner.Guard(saveTask ??= SaveReminderAsync);
        }

        internal async Task SaveReminderAsync()
        {
            // Blank or whitespace-only text returns without saving and leaves the popup open.
            string content = box.Text?.Trim() ?? "";
            if (content.Length == 0)
                return;
            await owner._api.Call("reminder_add", new Dictionary<string, object> { ["content"] = content });
            // The popup closes only after the API call returns, then the window chrome is
            // refreshed.
            owner.ClosePop();
            await owner.RefreshChrome();
        }

        internal async void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter triggers a save; every other key is ignored here.
            if (e.Key == Key.Enter)
                await owner.Guard(saveOnEnterTask ??= SaveReminderOnEnterAsync);
        }

        internal async Task SaveReminderOnEnterAsync()
        {
            string content = box.Text?.Trim() ?? "";
            if (content.Length == 0)
                return;
            await owner._api.Call("reminder_add", new Dictionary<string, object> { ["content"] = content });
            owner.ClosePop();
            await owner.RefreshChrome();
        }
    }

    private sealed partial class ScreenOpener
    {
        public MainWindow Owner;
        public JsonElement data;
        public List<string> cols;
        public string screen;
        /// <summary>
        /// These delegates are cached on first use, the same way as in the other holder classes.
        /// </summary>
        public Func<Task> loadTask;
        public Func<Task> exportTask;
        public Func<Task> refreshTask;
    }
}
