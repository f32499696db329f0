/*
 * Holds the estimate editor's output and line-item helpers inside the main window. One helper
 * turns an estimate into a PDF and either opens it or hands it to the OS print dialog. Small
 * handler classes keep the values their event callbacks need. Each helper keeps an
 * EstimateEditorState in Owner, and reaches the window's API client, Guard, popup and toasts
 * through Owner.Owner. Line rows share the editor's svcOf map, lines list and items panel, and
 * call RecalculateTotals after every edit, pick or removal.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;

using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class EstimateEditorState
    {
        /// <summary>
        /// Sends the estimate to a printer. We cannot draw to a printer directly without
        /// native code, so we make the same printable PDF the other buttons do, save it, and
        /// hand it to the operating system, which opens its own print dialog. That is the one
        /// path that prints to any printer on any computer with nothing extra installed.
        /// When not printing, the PDF is simply opened.
        /// </summary>
        internal async Task PrintEstimateFlow(bool print)
        {
            // The id from PromptAsync is sent with op "pdf"; the reply carries the file as base64
            // text in pdf_base64 and a suggested name in filename.
            int id = await PromptAsync(false);
            JsonElement r = await Owner._api.Call("estimate", new() { ["op"] = "pdf", ["id"] = id });
            string b64 = JsonFields.S(r, "pdf_base64"), name = JsonFields.S(r, "filename");
            // An empty payload is thrown to the caller, while an empty name just falls back to
            // estimate.pdf.
            if (b64.Length == 0) throw new InvalidOperationException("No estimate file came back.");
            if (name.Length == 0) name = "estimate.pdf";

            // Viewing goes through OpenServerPdf with the raw base64, so no temp file is written
            // on this path.
            if (!print)
            {
                await Owner.OpenServerPdf(b64, name);
                return;
            }

            // Characters the OS forbids in file names are dropped, so "Job 12/3.pdf" becomes "Job
            // 123.pdf". If nothing is left, estimate.pdf is used.
            string safe = new(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
            string path = Path.Combine(Path.GetTempPath(), "print-" + (safe.Length > 0 ? safe : "estimate.pdf"));
            // The temp file is overwritten on each print of the same name. Malformed base64 throws
            // here, before any process is started.
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));

            // Pull our window down before the print dialog opens so it is not stuck behind
            // this place and looks like nothing happened.
            Owner.Topmost = false;
            try
            {
                // "verb=print" puts the operating system's own print dialog on screen, where
                // the person picks the printer, the paper and the number of copies and presses
                // Print. We do not need to know what they chose, and they get the standard
                // dialog they already use for every other app.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
            }
            catch (Exception x)
            {
                // If the shell cannot print directly the PDF still opens in its viewer, which
                // has its own print button, so the estimate is never stuck at this point.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                // If opening the plain viewer also throws, that exception leaves the catch and
                // goes to the caller.
                Owner.Toast("The print dialog did not open (" + x.Message + "). The estimate PDF is open so you can print it there.");
            }
        }
    }

    /// <summary>
    /// Predicate holder for finding a JSON item by its "slug" field. The comparison is ordinal and
    /// case-sensitive.
    /// </summary>
    private sealed class SlugMatcher
    {
        public string slug;

        internal bool MatchesSlug(JsonElement t)
        {
            return JsonFields.S(t, "slug") == slug;
        }
    }

    /// <summary>
    /// Compares a list item's ToString text with statusText, ignoring case. IsNotStatus is the
    /// exact negation of IsStatus.
    /// </summary>
    private sealed class StatusMatcher
    {
        public string statusText;

        internal bool IsNotStatus(object x)
        {
            return !string.Equals(x.ToString(), statusText, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsStatus(object x)
        {
            return string.Equals(x.ToString(), statusText, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The email estimate dialog: the address box, the busy note while sending and the
    /// done panel. A draft estimate moves to Sent once the server has sent it.
    /// </summary>
    private sealed class EmailDialog
    {
        /// <summary>
        /// Every handler dereferences these fields, so all of them must be set before the handlers
        /// are wired.
        /// </summary>
        public Window win;
        public TextBox toBox;
        public TextBlock doneMsg;
        public StackPanel form;
        public Button send;
        public TextBlock busy;
        public StackPanel done;
        public EstimateEditorState Owner;

        /// <summary>
        /// Close and Done both just close the window; closing sends nothing and undoes nothing.
        /// </summary>
        internal void OnCloseClick(object a, RoutedEventArgs b)
        {
            win.Close();
        }

        internal void OnDoneClick(object a, RoutedEventArgs b)
        {
            win.Close();
        }

        internal async void OnSendClick(object a, RoutedEventArgs b)
        {
            // A null Text counts as empty after trimming.
            string to = toBox.Text?.Trim() ?? "";
            if (to.Length == 0)
            {
                doneMsg.Text = "";
                // The red note goes in as the form's third child, and no request is made.
                form.Children.Insert(2, new TextBlock { Text = "Enter an email address.", Foreground = BrushOf("#B91C1C") });
                return;
            }
            // Send is disabled and the form hidden before the await, so a second click cannot
            // start another send while the first is pending.
            send.IsEnabled = false;
            form.IsVisible = false;
            busy.IsVisible = true;
            try
            {
                // The editor's current id is sent with the trimmed address.
                JsonElement r = await Owner.Owner._api.Call("estimate", new() { ["op"] = "email", ["id"] = Owner.id, ["to"] = to });
                string sentTo = JsonFields.S(r, "to");
                // The address the server reports is shown when present; otherwise the typed one
                // is.
                if (sentTo.Length == 0) sentTo = to;
                busy.IsVisible = false;
                done.IsVisible = true;
                doneMsg.Text = "Sent to " + sentTo;
                // Only a Draft moves to Sent, compared without case. The stored name, the label
                // and the combo selection are all updated. If the combo has no "Sent" item,
                // FirstOrDefault returns null and the selection clears.
                if (string.Equals(Owner.statusName, "Draft", StringComparison.OrdinalIgnoreCase))
                {
                    Owner.statusName = "Sent";
                    Owner.statusLine.Text = "Sent";
                    Owner.status.SelectedItem = Owner.status.Items.Cast<object>()
                        .FirstOrDefault(x => string.Equals(x.ToString(), "Sent", StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception x)
            {
                // On failure the form comes back with Send enabled, and the error text is inserted
                // as its second child.
                busy.IsVisible = false;
                form.IsVisible = true;
                send.IsEnabled = true;
                form.Children.Insert(1, new TextBlock { Text = x.Message, Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap });
            }
        }
    }

    private sealed class EstimateButtonHandler
    {
        /// <summary>
        /// The click runs GuardedAction under the window's Guard rather than calling it directly.
        /// </summary>
        public Func<Task> GuardedAction;
        public EstimateEditorState Owner;

        internal async void OnRunClick(object a, RoutedEventArgs b)
        {
            await Owner.Owner.Guard(GuardedAction);
        }
    }

    private sealed class InlineMarkHandler
    {
        /// <summary>
        /// Carries the mark string that a click passes to ApplyMark.
        /// </summary>
        public string mark;
        public EstimateEditorState Owner;

        internal void OnMarkClick(object a, RoutedEventArgs b)
        {
            Owner.ApplyMark(mark);
        }
    }

    /// <summary>
    /// One line of the estimate: the service box with its catalog suggestions, quantity,
    /// price and the line amount.
    /// </summary>
    private sealed class LineItemRow
    {
        /// <summary>
        /// suppressPick is true while ApplyPick writes the box, so OnTextChanged only recalculates.
        /// hold makes the next deferred HideIfUnfocused skip once.
        /// </summary>
        public bool suppressPick;
        public bool hold;
        public TextBox ItemBox;
        public TextBox PriceBox;
        public Border suggestBox;
        public StackPanel suggest;
        public Control row;
        public TextBox QtyBox;
        public TextBlock AmountText;
        public EstimateEditorState Owner;

        /// <summary>
        /// In the tuple, Item1 goes into svcOf as the service id, Item2 is the display name and
        /// Item3 is the price. The price box is only overwritten when Item3 is positive, so a pick
        /// priced 0 keeps the typed price.
        /// </summary>
        internal void ApplyPick((string, string, double) pick)
        {
            suppressPick = true;
            hold = true;
            ItemBox.Text = pick.Item2;
            Owner.svcOf[ItemBox] = pick.Item1;
            if (pick.Item3 > 0) PriceBox.Text = pick.Item3.ToString("0.00", CultureInfo.InvariantCulture);
            suggestBox.IsVisible = false;
            Owner.RecalculateTotals();
            suppressPick = false;
        }

        /// <summary>
        /// When all is true the typed text is ignored, so the list starts with the popular block.
        /// </summary>
        internal void ShowSuggestions(bool all)
        {
            suggest.Children.Clear();
            string text = all ? "" : (ItemBox.Text ?? "").Trim();
            if (text.Length == 0)
            {
                // The most used services first, then (when asked for all) the rest of the catalog.
                var top = new List<(string, string, double)>();
                // Popular names are matched to catalog entries by name, ignoring case. Names with
                // no entry yield a default tuple with a null name and are skipped, and so are
                // repeats.
                foreach (string name in Owner.popular)
                {
                    var hit = Owner.catalog.FirstOrDefault(s => s.Item2.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(hit.Item2) && !top.Any(r => r.Item2.Equals(hit.Item2, StringComparison.OrdinalIgnoreCase)))
                        top.Add(hit);
                }
                if (top.Count > 0)
                {
                    suggest.Children.Add(new TextBlock { Text = "MOST USED", FontSize = 10, FontWeight = FontWeight.Black,
                        Foreground = BrushOf("#6D28D9"), Margin = new Thickness(8, 6, 8, 2) });
                    foreach (var h in top) AddChip(h);
                }
                // After the popular block, up to 40 more named catalog entries are added, skipping
                // any already shown.
                if (all)
                {
                    int n = 0;
                    foreach (var s in Owner.catalog)
                    {
                        if (s.Item2.Length != 0 && !top.Any(r => r.Item2.Equals(s.Item2, StringComparison.OrdinalIgnoreCase)))
                        {
                            AddChip(s);
                            if (++n >= 40) break;
                        }
                    }
                }
            }
            else
            {
                // Typed text is matched as a substring, ignoring case. Up to 8 matches are shown
                // while typing, for example "gut" lists the first 8 services containing it.
                int k = 0;
                foreach (var s in Owner.catalog)
                {
                    if (s.Item2.Length != 0 && s.Item2.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        AddChip(s);
                        k++;
                        if (!all && k >= 8) break;
                        if (all && k >= 40) break;
                    }
                }
            }
            // The popup shows only if at least one chip or heading was added.
            suggestBox.IsVisible = suggest.Children.Count > 0;
        }

        internal void AddChip((string, string, double) pick)
        {
            // Each chip gets its own SuggestionChip, so every button keeps its own pick. The label
            // adds the price only when it is positive.
            var chip = new SuggestionChip { Owner = this, pick = pick };
            chip.chip = new Button
            {
                Content = chip.pick.Item3 > 0 ? chip.pick.Item2 + "    " + Money(chip.pick.Item3) : chip.pick.Item2,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 5),
                FontSize = 12,
                Foreground = BrushOf("#1E1B4B"),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            chip.chip.Click += chip.OnChipClick;
            // The tunnel route lets the chip see the press before its children do, and
            // handledEventsToo runs it even if the press was already marked handled.
            chip.chip.AddHandler(InputElement.PointerPressedEvent, chip.OnChipPointerPressed, RoutingStrategies.Tunnel, true);
            suggest.Children.Add(chip.chip);
        }

        internal void OnGotFocus(object a, GotFocusEventArgs b)
        {
            ShowSuggestions(false);
        }

        internal void OnTextChanged(object a, TextChangedEventArgs b)
        {
            if (suppressPick)
            {
                Owner.RecalculateTotals();
                return;
            }
            // Only typing in the focused item box clears the linked service id, making the line
            // free text, and refreshes suggestions. Text set while unfocused only recalculates.
            if (ItemBox.IsFocused)
            {
                Owner.svcOf[ItemBox] = "";
                ShowSuggestions(false);
            }
            Owner.RecalculateTotals();
        }

        internal void OnLostFocus(object a, RoutedEventArgs b)
        {
            // Hiding is posted at Background priority so that it runs after the focus change has
            // settled.
            Dispatcher.UIThread.Post(HideIfUnfocused, DispatcherPriority.Background);
        }

        internal void HideIfUnfocused()
        {
            // hold is consumed once, so the hide that follows a pick is skipped.
            if (hold)
            {
                hold = false;
                return;
            }
            if (!ItemBox.IsFocused) suggestBox.IsVisible = false;
        }

        internal void OnShowAllClick(object a, RoutedEventArgs b)
        {
            ShowSuggestions(true);
        }

        internal void OnRemoveClick(object a, RoutedEventArgs b)
        {
            // Removal from lines works by value-tuple equality of the four control references. The
            // row also leaves the panel and the service map before totals are recalculated.
            Owner.items.Children.Remove(row);
            Owner.lines.Remove((ItemBox, QtyBox, PriceBox, AmountText));
            Owner.svcOf.Remove(ItemBox);
            Owner.RecalculateTotals();
        }
    }

    private sealed class SuggestionChip
    {
        public (string, string, double) pick;
        public Button chip;
        public LineItemRow Owner;

        internal void OnChipClick(object a, RoutedEventArgs b)
        {
            Owner.ApplyPick(pick);
        }

        internal void OnChipPointerPressed(object a, PointerPressedEventArgs e)
        {
            // Only a left press picks; other buttons pass through and are not marked handled.
            if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            Owner.ApplyPick(pick);
        }
    }

    /// <summary>
    /// The new lead form: its fields go to the server, and the lead that comes back is
    /// picked for this estimate.
    /// </summary>
    private sealed class LeadForm
    {
        public TextBox FirstNameBox;
        public TextBox LastNameBox;
        public TextBox phone;
        public TextBox email;
        public TextBox street;
        public TextBox city;
        public TextBox StateBox;
        public TextBox zip;
        public EstimateEditorState Owner;

        internal async void OnCreateClick(object a, RoutedEventArgs b)
        {
            // Runs CreateLeadAsync under the window's Guard.
            await Owner.Owner.Guard(CreateLeadAsync);
        }

        internal async Task CreateLeadAsync()
        {
            // Each field is trimmed, with null as empty, and lead_source is always "Estimate".
            JsonElement r = await Owner.Owner._api.Call("estimate", new()
            {
                ["op"] = "create_lead",
                ["first_name"] = FirstNameBox.Text?.Trim() ?? "",
                ["last_name"] = LastNameBox.Text?.Trim() ?? "",
                ["phone"] = phone.Text?.Trim() ?? "",
                ["email"] = email.Text?.Trim() ?? "",
                ["address"] = street.Text?.Trim() ?? "",
                ["city"] = city.Text?.Trim() ?? "",
                ["state"] = StateBox.Text?.Trim() ?? "",
                ["zip"] = zip.Text?.Trim() ?? "",
                ["lead_source"] = "Estimate"
            });
            // The reply must hold a "lead" object. Anything else throws before the popup closes,
            // so the form stays open with its entries.
            if (!r.TryGetProperty("lead", out JsonElement lead) || lead.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("Could not add lead.");
            // The new lead is selected for the estimate first, then the popup closes and the toast
            // shows.
            Owner.SelectLead(lead);
            Owner.Owner.ClosePop();
            Owner.Owner.Toast("Lead added.");
        }
    }

    private sealed partial class HomeTilesBuilder
    {
        /// <summary>
        /// Holds state shared by the tile-building code: a query string, the JSON data, the editor
        /// it belongs to and a click handler.
        /// </summary>
        public string Query;
        public JsonElement data;
        public EstimateEditorState Owner;
        public EventHandler<RoutedEventArgs> Handler;
    }
}
