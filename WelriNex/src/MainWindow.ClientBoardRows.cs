/*
 * Small handler objects back the client board and related panels of MainWindow. Each one holds the
 * window and the per-row or per-button values an Avalonia event needs, and exposes methods that
 * are wired to those events. Chips, letter buttons and row checkboxes write into window fields
 * such as _clientStaff, _clientLetter, _clientPage and _clientPicked, and several handlers then
 * reset the page and re-render the board. Async click handlers run their work through
 * Window.Guard, while action-menu buttons clear the float layer and turn exceptions into toasts.
 * Header and cell helpers add styled TextBlocks to a Grid, one column at a time.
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

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class BoardReloadScope
        {
            /// <summary>
            /// Filter change to apply; ReloadBoard runs it before redrawing.
            /// </summary>
            public Action act;
            public FilterBar ChipFilters;

            /// <summary>
            /// The order matters: act changes the filter first, then the page goes back to 1 and
            /// the board re-renders, so the redraw uses the new filter and starts at the first page
            /// of its result.
            /// </summary>
            internal async Task ReloadBoard()
            {
                act();
                ChipFilters.FilterOwner._clientPage = 1;
                await ChipFilters.FilterOwner.RenderClientsBoard();
            }
        }

        // The client board's filter chips share their window through this.
        private sealed class FilterBar
        {
            public MainWindow FilterOwner;
        }

        private sealed class StaffFilterChip
        {
            public string snap;
            public FilterBar Scope;

            /// <summary>
            /// Clicking the chip of the staff value already selected clears the filter to an empty
            /// string, and clicking any other chip selects that value. This method neither resets
            /// the page nor re-renders the board.
            /// </summary>
            internal void ToggleStaff()
            {
                Scope.FilterOwner._clientStaff = Scope.FilterOwner._clientStaff == snap ? "" : snap;
            }
        }

        private sealed class LetterBarState
        {
            public MainWindow Window;
            public WrapPanel letters;

            /// <summary>
            /// The label is the text shown, and value is what a click stores in _clientLetter. The
            /// button is drawn highlighted when the current letter equals value. A one-character
            /// label gets 6 units of horizontal padding and a longer label gets 8. Each button gets
            /// its own LetterSelectionScope, so its click handler knows which value it carries.
            /// </summary>
            internal void BuildLetterButton(string label, string value)
            {
                var scope = new LetterSelectionScope { Scope = this, value = value };
                bool on = Window._clientLetter == scope.value;
                var button = new Button
                {
                    Content = new TextBlock
                    {
                        Text = label,
                        FontSize = 13,
                        FontWeight = FontWeight.ExtraBold,
                        Foreground = BrushOf(on ? "#4C1D95" : "#111827")
                    },
                    Background = on ? BrushOf("#EDE9FE") : Brushes.White,
                    BorderBrush = BrushOf(on ? "#6D28D9" : "#0F172A"),
                    BorderThickness = new Thickness(on ? 2 : 1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(label.Length == 1 ? 6 : 8, 1),
                    Margin = new Thickness(1, 1),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                button.Click += scope.OnLetterClicked;
                letters.Children.Add(button);
            }
        }

        private sealed class LetterSelectionScope
        {
            public string value;
            public LetterBarState Scope;

            /// <summary>
            /// Async void is needed for the event signature, and the work runs inside Guard.
            /// </summary>
            internal async void OnLetterClicked(object sender, RoutedEventArgs e)
            {
                await Scope.Window.Guard(SelectLetter);
            }

            /// <summary>
            /// The page is reset to 1 before re-rendering, so a letter change never keeps the page
            /// number of the previous letter.
            /// </summary>
            internal async Task SelectLetter()
            {
                Scope.Window._clientLetter = value;
                Scope.Window._clientPage = 1;
                await Scope.Window.RenderClientsBoard();
            }
        }

        private sealed class ClientRowsScope
        {
            public MainWindow Window;
            public List<JsonElement> rows;
            public CheckBox all;
            public Grid head;

            /// <summary>
            /// Picked state is keyed by the row's "id" field, not by the row object.
            /// </summary>
            internal bool IsClientPicked(JsonElement r)
            {
                return Window._clientPicked.Contains(JsonFields.I(r, "id"));
            }

            /// <summary>
            /// Only the rows in this scope's list are affected. Each id is added when the box is
            /// checked and removed otherwise, and an indeterminate (null) state counts as
            /// unchecked. Repainting afterwards brings the row controls in line with the updated
            /// picked set.
            /// </summary>
            internal void OnSelectAllChanged(object sender, RoutedEventArgs e)
            {
                foreach (JsonElement row in rows)
                {
                    int id = JsonFields.I(row, "id");
                    if (all.IsChecked == true)
                        Window._clientPicked.Add(id);
                    else
                        Window._clientPicked.Remove(id);
                }
                Window.PaintClientRows(rows);
            }

            /// <summary>
            /// Header cell for the client rows grid, placed by column index.
            /// </summary>
            internal void AddHeaderCell(string t, int col)
            {
                var cell = new TextBlock
                {
                    Text = t,
                    FontSize = 13,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf("#475569"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(cell, col);
                head.Children.Add(cell);
            }
        }

        /// <summary>
        /// Per-row handler state. opened holds the TickCount64 value of the last open made through
        /// TryOpenClient, for debouncing.
        /// </summary>
        private sealed class ClientRow
        {
            public CheckBox pick;
            public int id;
            public Control ident;
            public JsonElement snap;
            public long opened;
            public Border stripe;
            public ClientRowsScope Scope;

            /// <summary>
            /// A null IsChecked is treated like unchecked and removes the id.
            /// </summary>
            internal void OnPickChanged(object sender, RoutedEventArgs e)
            {
                if (pick.IsChecked == true)
                {
                    Scope.Window._clientPicked.Add(id);
                    return;
                }
                Scope.Window._clientPicked.Remove(id);
            }

            internal void OpenClient()
            {
                Scope.Window.OpenListedClient(id);
            }

            /// <summary>
            /// No hover card is shown when InChrome reports the pointer's source.
            /// </summary>
            internal void OnRowPointerEntered(object sender, PointerEventArgs e)
            {
                if (InChrome(e.Source))
                    return;
                Scope.Window.ShowClientHover(ident, snap);
            }

            internal void OnRowPointerExited(object sender, PointerEventArgs e)
            {
                Scope.Window.HideClientHover(ident);
            }

            /// <summary>
            /// Repeated opens within 450 ms are dropped. Environment.TickCount64 counts
            /// milliseconds, so an open at 10000 followed by one at 10300 is ignored (a gap of
            /// 300), while one at 10500 opens again. Only an accepted open moves the opened stamp
            /// forward.
            /// </summary>
            internal void TryOpenClient(object src)
            {
                if (InChrome(src))
                    return;
                long now = Environment.TickCount64;
                if (now - opened < 450)
                    return;
                opened = now;
                Scope.Window.OpenListedClient(id);
            }

            /// <summary>
            /// Only left-button presses count. The press is marked handled before opening so that
            /// parent controls don't also react to it.
            /// </summary>
            internal void OnRowPressed(object sender, PointerPressedEventArgs e)
            {
                if (!e.GetCurrentPoint(stripe).Properties.IsLeftButtonPressed)
                    return;
                if (InChrome(e.Source))
                    return;
                e.Handled = true;
                TryOpenClient(e.Source);
            }
        }

        private sealed class ClientBlockContext
        {
            public Action open;
            public MainWindow Window;
            public string mapQuery;

            /// <summary>
            /// Marking the click handled keeps it from bubbling to the enclosing block's handlers
            /// before open runs.
            /// </summary>
            internal void OnMapLinkClicked(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                open();
            }
        }

        private sealed class MapLinkHandler
        {
            public string title;
            public ClientBlockContext Scope;

            /// <summary>
            /// Handled is set first so the row under the link does not react, and the open then
            /// runs under Guard.
            /// </summary>
            internal async void OnOpenMapClicked(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                await Scope.Window.Guard(OpenMap);
            }

            /// <summary>
            /// Combines the shared context's mapQuery with this link's own title.
            /// </summary>
            internal Task OpenMap()
            {
                return Scope.Window.OpenAddressAsync(Scope.mapQuery, title);
            }
        }

        private sealed class AssignedPersonRow
        {
            public MainWindow Window;
            public int id;
            public string name;

            /// <summary>
            /// Opens the schedule of the staff member this row holds, under Guard.
            /// </summary>
            internal async void OnOpenScheduleClicked(object sender, RoutedEventArgs e)
            {
                await Window.Guard(OpenSchedule);
            }

            internal Task OpenSchedule()
            {
                return Window.OpenStaffSchedule(id, name);
            }
        }

        private sealed class ClientActionsScope
        {
            public MainWindow Window;
            public int id;
            public string name;

            /// <summary>
            /// Each button gets a fresh ActionButtonHandler, which keeps the button so hover can
            /// swap its background, along with the action to run. The caller places the returned
            /// button.
            /// </summary>
            internal Button CreateActionButton(string label, string ink, Action go)
            {
                var handler = new ActionButtonHandler { Scope = this, go = go };
                handler.ActionButton = new Button
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 8),
                    CornerRadius = new CornerRadius(8),
                    Content = new TextBlock
                    {
                        Text = label,
                        FontSize = 14,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = BrushOf(ink)
                    },
                    Cursor = new Cursor(StandardCursorType.Hand)
                };
                handler.ActionButton.PointerEntered += handler.OnPointerEntered;
                handler.ActionButton.PointerExited += handler.OnPointerExited;
                handler.ActionButton.Click += handler.OnButtonClick;
                return handler.ActionButton;
            }

            /// <summary>
            /// Guard's result is not awaited, so EditClient returns as soon as Guard returns.
            /// </summary>
            internal void EditClient()
            {
                Window.Guard(OpenClientEditor);
            }

            internal Task OpenClientEditor()
            {
                // Opens the editor for this client id with an empty second argument.
                return Window.OpenClientEditor(id, "");
            }

            internal void OpenDeleteDialog()
            {
                Window.OpenDelete(id, name);
            }
        }

        private sealed class ActionButtonHandler
        {
            public Button ActionButton;
            public Action go;
            public ClientActionsScope Scope;

            internal void OnPointerEntered(object sender, PointerEventArgs e)
            {
                ActionButton.Background = BrushOf("#F1F5F9");
            }

            internal void OnPointerExited(object sender, PointerEventArgs e)
            {
                ActionButton.Background = Brushes.Transparent;
            }

            /// <summary>
            /// The float layer is cleared before go runs, so the menu is gone first. Only
            /// exceptions thrown while go itself executes are caught and shown as a toast, and work
            /// that go starts without waiting lies outside this try.
            /// </summary>
            internal void OnButtonClick(object sender, RoutedEventArgs e)
            {
                e.Handled = true;
                Scope.Window.ClearFloatLayer();
                try
                {
                    go();
                }
                catch (Exception ex)
                {
                    Scope.Window.Toast(ex.Message);
                }
            }
        }

        private sealed class HeaderBuilder
        {
            public Grid head;
            public MainWindow Window;

            /// <summary>
            /// ToUpperInvariant keeps header casing the same whatever the user's culture is.
            /// </summary>
            internal void AddUppercaseHeaderCell(string text, int col)
            {
                var cell = new TextBlock
                {
                    Text = text.ToUpperInvariant(),
                    FontSize = 12,
                    FontWeight = FontWeight.ExtraBold,
                    Foreground = BrushOf("#64748B"),
                    Margin = new Thickness(4, 0)
                };
                Grid.SetColumn(cell, col);
                head.Children.Add(cell);
            }
        }

        private sealed class PortalRowContext
        {
            public JsonElement snap;
            public Grid line;
            public HeaderBuilder Scope;

            internal void OnUserClicked(object sender, RoutedEventArgs e)
            {
                Scope.Window.OpenPortalUser(snap);
            }

            /// <summary>
            /// An empty value shows an em dash instead of a blank cell, and long text is trimmed
            /// with an ellipsis to fit its column. bold switches the weight from SemiBold to
            /// ExtraBold.
            /// </summary>
            internal void AddCell(string text, int col, bool bold = false)
            {
                var cell = new TextBlock
                {
                    Text = text.Length == 0 ? "—" : text,
                    FontSize = 14,
                    FontWeight = bold ? FontWeight.ExtraBold : FontWeight.SemiBold,
                    Foreground = BrushOf("#111827"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(4, 0)
                };
                Grid.SetColumn(cell, col);
                line.Children.Add(cell);
            }

            /// <summary>
            /// Presses whose source is a Button are ignored here, so such a button handles its own
            /// click without the row opening the user a second time.
            /// </summary>
            internal void OnUserPressed(object sender, PointerPressedEventArgs e)
            {
                if (e.Source is Button)
                    return;
                Scope.Window.OpenPortalUser(snap);
            }
        }

        private sealed partial class ClientFormScope
        {
            /// <summary>
            /// Holds the client form's controls and the client id for the form's handlers.
            /// </summary>
            public MainWindow Owner;
            public int id;
            public TextBox first;
            public TextBox last;
            public TextBox phone;
            public TextBox clientId;
            public TextBox email;
            public TextBox pass;
            public TextBox passAgain;
            public bool activeNow;
            public Button toggle;
            public TextBox confirm;

            /// <summary>
            /// The pop-up is closed before the messages view opens, which receives null.
            /// </summary>
            internal void OnMessagesClicked(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
                Owner.OpenMessages(null);
            }
        }
    }
}
