/*
 * Backs the appointment editor: the fields hold its controls and working state, and the methods
 * keep them in step with JSON payloads and user input. Property rows from the server fill the unit
 * picker, house-size inputs, access notes, address and map thumbnails. Typing in the service box
 * drives a popup of catalog matches. The duration combo and slider both rewrite the end time. The
 * flags suppressSvc, adjLock and svcHold are shared guards: code sets them around its own writes
 * so the matching event handlers skip or hold instead of re-entering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class AppointmentCommands
        {
            /// <summary>
            /// True while the editor is for a new appointment; ApplyAchPill never shows the pill in
            /// that case.
            /// </summary>
            public bool creating;
            /// <summary>
            /// Null until the first payload that qualifies for the pill; after that the same Border
            /// is reused and only shown or hidden.
            /// </summary>
            public Border achPill;
            public StackPanel title;
            public MainWindow Owner;
            public Grid statusHost;
            /// <summary>
            /// One entry per segment of the status bar; the array index becomes the grid column,
            /// and OnBrush is painted only on the segment whose Key matches status.
            /// </summary>
            public (string Key, string Label, string Detail, string OnBrush)[] statuses;
            /// <summary>
            /// Compared case-insensitively against the status keys by RebuildStatusButtons and
            /// MatchesStatus.
            /// </summary>
            public string status;
            public Popup taskPopup;
            public string clientId;
            public TextBlock addrText;
            public string email;
            public TextBox first;
            public ComboBox unit;
            public Button delProp;
            /// <summary>
            /// Each house input is a row, text box and slider passed together to SetNumericInput;
            /// note that make is filled from the property's "beds" field while beds takes
            /// "bedrooms".
            /// </summary>
            public (StackPanel Row, TextBox Box, Slider Bar) beds;
            public (StackPanel Row, TextBox Box, Slider Bar) baths;
            public (StackPanel Row, TextBox Box, Slider Bar) make;
            public (StackPanel Row, TextBox Box, Slider Bar) sqft;
            public TextBox access;
            /// <summary>
            /// String form of the chosen property's id; LoadUnits reselects the row with this id,
            /// and an empty value means no property has been chosen yet.
            /// </summary>
            public string propertyId;
            public (Border frame, Image img) street;
            public (Border frame, Image img) map;
            public TextBlock thumbNote;
            /// <summary>
            /// Below 1 is treated as an unsaved appointment by LoadUnits, which then applies the
            /// whole property row instead of only filling blanks.
            /// </summary>
            public int id;
            public JsonElement job;
            /// <summary>
            /// Follows the typed text unless suppressSvc is set; PickService sets it to the exact
            /// picked name.
            /// </summary>
            public string chosenService;
            public bool suppressSvc;
            public TextBox service;
            public Border serviceHits;
            /// <summary>
            /// While true, HideServiceHitsIfUnfocused leaves the match list open; PickService
            /// clears it.
            /// </summary>
            public bool svcHold;
            public StackPanel serviceList;
            /// <summary>
            /// FilterServices searches only catalog; services is consulted only by
            /// ShowPopularServices, and only when catalog is empty.
            /// </summary>
            public List<(string Group, string Name)> catalog;
            public List<string> services;
            public List<string> popular;
            public bool statusLock;
            public ComboBox statusBox;
            public TextBlock error;
            public TextBox end;
            public TextBox start;
            /// <summary>
            /// Raised while code moves the duration combo or slider, so each handler ignores
            /// changes the other one made.
            /// </summary>
            public bool adjLock;
            public ComboBox duration;
            /// <summary>
            /// Index 0 is never applied as a duration by either duration handler.
            /// </summary>
            public (string Label, int Mins)[] durOpts;
            public Slider durAdj;
            /// <summary>
            /// The slider result snaps to the nearest of these minute values; the first entry seeds
            /// the search, so it must not be empty.
            /// </summary>
            public int[] durSnap;
            public bool lockPrice;
            public TextBox price;
            public Slider slider;
            public List<(string name, string initials, CheckBox box)> teamBoxes;
            public TextBlock teamFace;
            public CheckBox teamNone;
            public bool suppressTeam;
            public StackPanel teamHost;
            public HashSet<string> picked;
            public Border teamMenu;
            public Popup errorPop;
            public Control errorField;
            public TextBlock errorNote;
            public bool turnLive;
            public (Border, CheckBox) turn;
            public TextBox notes;
            public Control customerBox;
            public Button saveHead;
            public TextBox last;
            public TextBox date;
            public string ymd;
            public (Border, CheckBox) assess;
            public bool recur;
            public string freq;
            public Border taskMenu;
            public TextBlock emailText;
            public string phone;
            public TextBlock phoneText;
            public WrapPanel freqWrap;
            public Button cancel;
            public int token;

            /// <summary>
            /// Returns at once unless the payload is an object with an "ach" property, so payloads
            /// without that field leave the pill as it is. The pill shows only for an existing,
            /// unpaid appointment whose invoice_id is neither empty nor "0" and whose ach flag is
            /// true; invoice_id "0" hides it.
            /// </summary>
            internal void ApplyAchPill(JsonElement src)
            {
                if (src.ValueKind != JsonValueKind.Object || !src.TryGetProperty("ach", out _))
                    return;
                string inv = JsonFields.S(src, "invoice_id");
                bool linkedInv = inv.Length > 0 && inv != "0";
                bool isAch = !creating && !JsonFields.B(src, "paid") && linkedInv && JsonFields.B(src, "ach");
                if (!isAch)
                {
                    if (achPill is not null)
                        achPill.IsVisible = false;
                    return;
                }
                string dep = JsonFields.S(src, "ach_deposit");
                // ach_deposit is shown when present; otherwise the tooltip gives a general
                // estimate.
                string tipText = "Estimated deposit day: " + (dep.Length > 0 ? dep : "3-5 business days after the bank payment was started");
                if (achPill is null)
                {
                    achPill = new Border
                    {
                        Background = BrushOf("#16A34A"),
                        BorderBrush = BrushOf("#14532D"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(6, 2),
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Child = new TextBlock { Text = "ACH PENDING", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                    };
                    // A left press opens the tooltip at once instead of waiting for hover, and is
                    // marked handled so it does not reach the title beneath.
                    achPill.PointerPressed += (_, e) =>
                    {
                        if (!e.GetCurrentPoint(achPill).Properties.IsLeftButtonPressed)
                            return;
                        e.Handled = true;
                        ToolTip.SetIsOpen(achPill, true);
                    };
                    title.Children.Add(achPill);
                }

                // Visibility and tooltip settings are reapplied on every qualifying call, so the
                // tip follows the latest payload.
                achPill.IsVisible = true;
                ToolTip.SetTip(achPill, tipText);
                ToolTip.SetShowDelay(achPill, 100);
                ToolTip.SetPlacement(achPill, PlacementMode.Top);
            }

            internal void OnPopupClosed(object sender, RoutedEventArgs e)
            {
                Owner.ClosePop();
            }

            /// <summary>
            /// Clears and recreates every segment, so calling it after status changes repaints
            /// which segment is active.
            /// </summary>
            internal void RebuildStatusButtons()
            {
                statusHost.Children.Clear();
                for (int k = 0; k < statuses.Length; k++)
                {
                    var (key, label, detail, onBrush) = statuses[k];
                    bool active = status.Equals(key, StringComparison.OrdinalIgnoreCase);
                    // Only the first segment draws a left border, and each later one relies on its
                    // neighbour's right edge, so joins stay one pixel. The first rounds its left
                    // corners and the last its right ones; with a single status both apply.
                    var seg = new Button
                    {
                        Background = active ? BrushOf(onBrush) : Brushes.White,
                        BorderBrush = BrushOf("#374151"),
                        BorderThickness = new Thickness(k == 0 ? 1 : 0, 1, 1, 1),
                        CornerRadius = new CornerRadius(k == 0 ? 6 : 0, k == statuses.Length - 1 ? 6 : 0,
                                                        k == statuses.Length - 1 ? 6 : 0, k == 0 ? 6 : 0),
                        Padding = new Thickness(2, 5),
                        Margin = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Cursor = new Cursor(StandardCursorType.Hand),
                        Content = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.SemiBold,
                            Foreground = active ? Brushes.White : BrushOf("#111827"),
                            HorizontalAlignment = HorizontalAlignment.Center },
                    };
                    ToolTip.SetTip(seg, detail);
                    // Each segment gets a click handler built for its own key.
                    seg.Click += StatusClick(key);
                    Grid.SetColumn(seg, k);
                    statusHost.Children.Add(seg);
                }
            }

            internal void ToggleTaskPopup(object sender, RoutedEventArgs e)
            {
                // Marked handled so the click does not travel further up and act on the popup
                // again.
                e.Handled = true;
                taskPopup.IsOpen = !taskPopup.IsOpen;
            }

            internal void OpenMapsSearch()
            {
                // Skips text shorter than two characters and the "—" placeholder, and escapes the
                // address into the search query.
                string addr = (addrText.Text ?? "").Trim();
                if (addr.Length < 2 || addr == "—")
                    return;
                string url = "https://www.google.com/maps/search/?api=1&query=" + Uri.EscapeDataString(addr);
                try
                {
                    // Any failure to launch the browser is swallowed, so a click never throws into
                    // the UI.
                    OpenBrowser(url);
                }
                catch { }
            }

            internal void OnStreetPressed(object sender, PointerPressedEventArgs e)
            {
                // The street and map thumbnails both run the same address search.
                OpenMapsSearch();
            }

            internal void OnMapPressed(object sender, PointerPressedEventArgs e)
            {
                OpenMapsSearch();
            }

            internal void OnEmailPressed(object sender, PointerPressedEventArgs e)
            {
                // Composes only when an email is known; the greeting uses whatever is currently in
                // the first-name box.
                if (email.Length > 0)
                    Owner.OpenCompose(email, "Your appointment", "Hi " + first.Text + ",\n\n", 0);
            }

            internal void UpdateDeleteButton()
            {
                // Visible only when the selected item carries a JsonElement row with an id above 0
                // that is not primary; no selection hides it.
                bool del = (unit.SelectedItem as ComboBoxItem) is { Tag: JsonElement r }
                    && JsonFields.I(r, "id") > 0 && !JsonFields.B(r, "primary");
                delProp.IsVisible = del;
            }

            // Only fills what is still empty; an existing appointment keeps its own values.
            internal void FillMissingHouseFields(JsonElement p)
            {
                // HouseBlank decides per box; a box that already has text is left untouched, so
                // values typed in the editor survive.
                if (HouseBlank(beds.Box.Text)) SetNumericInput(beds, JsonFields.S(p, "bedrooms"));
                if (HouseBlank(baths.Box.Text)) SetNumericInput(baths, JsonFields.S(p, "bathrooms"));
                if (HouseBlank(make.Box.Text)) SetNumericInput(make, JsonFields.S(p, "beds"));
                if (HouseBlank(sqft.Box.Text)) SetNumericInput(sqft, JsonFields.S(p, "sqft"));
                if (string.IsNullOrWhiteSpace(access.Text))
                {
                    // access_details is tried first and access second, each passed through
                    // RealAccess; the box is written only if one yields text.
                    string acc = RealAccess(JsonFields.S(p, "access_details"));
                    if (acc.Length == 0) acc = RealAccess(JsonFields.S(p, "access"));
                    if (acc.Length > 0) access.Text = acc;
                }
            }

            // Apply a property row to fields + thumbs.
            internal void ApplyProperty(JsonElement p)
            {
                // Unlike FillMissingHouseFields, this overwrites every field for which the row has
                // a non-empty value; empty values leave the field as it was.
                propertyId = JsonFields.I(p, "id").ToString();
                // Empty parts are dropped at both levels: address "A St", city "Town", state ""
                // and zip "100" give "A St · Town, 100".
                var pAddr = string.Join(" · ", new[] { JsonFields.S(p, "address"), string.Join(", ", new[] { JsonFields.S(p, "city"), JsonFields.S(p, "state"), JsonFields.S(p, "zip") }.Where(s => s.Length > 0)) }.Where(s => s.Length > 0));
                if (pAddr.Length > 0) addrText.Text = pAddr;
                if (JsonFields.S(p, "bedrooms").Length > 0) SetNumericInput(beds, JsonFields.S(p, "bedrooms"));
                if (JsonFields.S(p, "bathrooms").Length > 0) SetNumericInput(baths, JsonFields.S(p, "bathrooms"));
                if (JsonFields.S(p, "beds").Length > 0) SetNumericInput(make, JsonFields.S(p, "beds"));
                if (JsonFields.S(p, "sqft").Length > 0) SetNumericInput(sqft, JsonFields.S(p, "sqft"));
                string acc = RealAccess(JsonFields.S(p, "access_details"));
                if (acc.Length == 0) acc = RealAccess(JsonFields.S(p, "access"));
                if (acc.Length > 0) access.Text = acc;
                // Thumbs are loaded from addrText, which keeps the earlier address when this row
                // had none.
                string addr = (addrText.Text ?? "").Trim();
                if (addr.Length > 1 && addr != "—")
                    Owner.LoadThumbs(addr, street.img, map.img, thumbNote);
            }

            internal void OnUnitSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // A user pick applies the whole row, overwriting fields; the delete button is
                // refreshed even when the selection was cleared.
                if (unit.SelectedItem is ComboBoxItem it && it.Tag is JsonElement r)
                    ApplyProperty(r);
                UpdateDeleteButton();
            }

            internal void LoadUnits(List<JsonElement> rows)
            {
                // Detached while the list is rebuilt so clearing, adding and selecting do not fire
                // ApplyProperty; it is reattached before the chosen row is applied by hand below.
                unit.SelectionChanged -= OnUnitSelectionChanged;
                unit.Items.Clear();
                ComboBoxItem? sel = null;
                foreach (var p in rows)
                {
                    string lab = JsonFields.S(p, "label");
                    if (lab.Length == 0) lab = JsonFields.S(p, "address");
                    if (lab.Length == 0) lab = "Unit";
                    if (JsonFields.B(p, "primary")) lab += "  ·  primary";
                    // Clone gives each tag an element that stays usable apart from the document it
                    // came from.
                    var cbi = new ComboBoxItem { Content = lab, Tag = p.Clone() };
                    unit.Items.Add(cbi);
                    // A row matching propertyId always wins, even over an earlier primary row;
                    // otherwise the first primary row is chosen. With rows [primary 5, 9] and
                    // propertyId "9", row 9 is selected.
                    if (propertyId.Length > 0 && JsonFields.I(p, "id").ToString() == propertyId) { sel = cbi; continue; }
                    if (sel is null && JsonFields.B(p, "primary")) sel = cbi;
                }
                unit.SelectedItem = sel;
                // The picker is hidden when there are no rows, and the selection stays null.
                unit.IsVisible = rows.Count > 0;
                unit.SelectionChanged += OnUnitSelectionChanged;
                if (sel?.Tag is JsonElement pr)
                {
                    // A new appointment takes the whole row; an existing one only has its blank
                    // fields filled.
                    if (id < 1) ApplyProperty(pr);
                    else FillMissingHouseFields(pr);
                }
                UpdateDeleteButton();
            }

            internal void PickService(string pick)
            {
                chosenService = pick;
                // The write is made under suppressSvc so OnServiceTextChanged neither refilters
                // nor replaces chosenService.
                suppressSvc = true;
                service.Text = pick;
                suppressSvc = false;
                serviceHits.IsVisible = false;
                svcHold = false;
                // Restores the box's plain border and background after a pick.
                service.BorderBrush = BrushOf("#CBD5E1");
                service.BorderThickness = new Thickness(1);
                service.Background = Brushes.White;
            }

            internal void ShowServiceMatches(IEnumerable<(string Group, string Name)> rows)
            {
                serviceList.Children.Clear();
                // A header is added whenever a non-empty group differs from the last header, so
                // input must arrive grouped to show each header once; rows with an empty group get
                // no header and do not reset lastGroup.
                string? lastGroup = null;
                bool any = false;
                foreach (var (group, name) in rows)
                {
                    // Each button gets its own selector carrying its row's name.
                    var handler = new PickSelector { owner = this };
                    any = true;
                    if (group.Length > 0 && !string.Equals(group, lastGroup, StringComparison.Ordinal))
                    {
                        lastGroup = group;
                        serviceList.Children.Add(new TextBlock
                        {
                            Text = group, FontSize = 10, FontWeight = FontWeight.Bold,
                            Foreground = BrushOf("#6D28D9"), Margin = new Thickness(8, 6, 8, 2),
                        });
                    }
                    handler.pick = name;
                    var item = new Button
                    {
                        Background = Brushes.White,
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        BorderBrush = BrushOf("#E5E7EB"),
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(8, 5),
                        Content = new TextBlock { Text = handler.pick, FontSize = 12, Foreground = BrushOf("#111827") },
                        Cursor = new Cursor(StandardCursorType.Hand),
                    };
                    // Taken in the tunnel phase, as ArmPress does: the button itself handles the press.
                    item.AddHandler(InputElement.PointerPressedEvent, handler.OnPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
                    serviceList.Children.Add(item);
                }
                if (!any)
                    serviceList.Children.Add(new TextBlock { Text = "No matching service types", FontSize = 12, Foreground = BrushOf("#64748B"), Margin = new Thickness(8, 6) });
                // The popup is shown even when nothing matched, so the "no matching" note is
                // visible.
                serviceHits.IsVisible = true;
            }

            // Empty box → two most-used services.
            internal void ShowPopularServices()
            {
                // Keeps popular names in order, dropping blanks and case-insensitive duplicates.
                // When a catalog or service list exists, names not found there (catalog preferred)
                // are dropped too. For popular ["Deep", "deep", "X"] with a catalog holding only
                // "Deep", the list is ["Deep"].
                var empty = new List<string>();
                bool hasCatalog = catalog.Count > 0 || services.Count > 0;
                foreach (var name in popular)
                {
                    if (name.Length == 0) continue;
                    if (hasCatalog && !(catalog.Count > 0
                        ? catalog.Any(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        : services.Any(s => s.Equals(name, StringComparison.OrdinalIgnoreCase)))) continue;
                    if (empty.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))) continue;
                    empty.Add(name);
                }
                ShowServiceMatches(empty.Select(n => ("Most used", n)));
            }

            internal void FilterServices()
            {
                string q = (service.Text ?? "").Trim();
                // An empty box falls back to the popular list rather than matching every catalog
                // row.
                if (q.Length == 0) { ShowPopularServices(); return; }
                var popSet = new HashSet<string>(popular, StringComparer.OrdinalIgnoreCase);
                // Case-insensitive substring match on name or group; popular names sort first,
                // then by group and name.
                var rows = catalog
                    .Where(r => r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || r.Group.Contains(q, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => popSet.Contains(r.Name))
                    .ThenBy(r => r.Group)
                    .ThenBy(r => r.Name);
                ShowServiceMatches(rows);
            }

            internal void OnServiceGotFocus(object sender, GotFocusEventArgs e)
            {
                // Focus always opens the list: popular names for an empty box, filtered matches
                // otherwise.
                if ((service.Text ?? "").Trim().Length == 0) ShowPopularServices();
                else FilterServices();
            }

            internal void OnServicePointerPressed(object sender, PointerPressedEventArgs e)
            {
                // A press on an unfocused box is left to OnServiceGotFocus; a press on the focused
                // box reopens the list, for example after a pick hid it.
                if (!service.IsFocused) return;
                if ((service.Text ?? "").Trim().Length == 0) ShowPopularServices();
                else FilterServices();
            }

            internal void OnServiceTextChanged(object sender, TextChangedEventArgs e)
            {
                // Ignored during PickService writes; otherwise free text becomes the chosen
                // service without a pick, and the list is refiltered only while the box has focus.
                if (suppressSvc) return;
                chosenService = service.Text?.Trim() ?? "";
                if (service.IsFocused) FilterServices();
            }

            // Defer past PointerPressed: Click runs before Pressed here, so hiding first made
            // pick() no-op and the click closed the popup with the old text still in the box.
            internal void OnServiceLostFocus(object sender, RoutedEventArgs e)
            {
                Dispatcher.UIThread.Post(HideServiceHitsIfUnfocused, DispatcherPriority.Background);
            }

            internal void HideServiceHitsIfUnfocused()
            {
                // Runs at Background priority after pending input; the list stays if svcHold is
                // set or focus has returned to the box.
                if (svcHold) return;
                if (!service.IsFocused) serviceHits.IsVisible = false;
            }

            internal bool MatchesStatus((string Key, string Label, string Detail, string OnBrush) s)
            {
                // Case-insensitive key match, usable as a predicate over statuses.
                return s.Key.Equals(status, StringComparison.OrdinalIgnoreCase);
            }

            internal void SetDurationMinutes(int minutes)
            {
                // Non-positive minutes are ignored; only the end is recomputed from the current
                // start text, and start is never changed.
                if (minutes <= 0) return;
                end.Text = AddMinutes(start.Text ?? "", minutes);
            }

            internal void OnDurationChanged(object sender, SelectionChangedEventArgs e)
            {
                if (adjLock) return;
                int j = duration.SelectedIndex;
                // Choosing index 0 leaves the end time alone. Any combo change resets the slider
                // to 0 under adjLock, so the slider handler skips that reset.
                if (j > 0 && j < durOpts.Length) SetDurationMinutes(durOpts[j].Mins);
                adjLock = true; durAdj.Value = 0; adjLock = false;
            }

            internal void OnDurationSliderChanged(object sender, AvaloniaPropertyChangedEventArgs e)
            {
                if (adjLock || e.Property != Slider.ValueProperty) return;
                // The slider is an offset in 30-minute steps from the selected option, or from 60
                // when none is selected or it is under 15 minutes.
                int delta = (int)Math.Round(durAdj.Value);
                if (delta == 0) return;
                int j = duration.SelectedIndex;
                int baseMin = j > 0 && j < durOpts.Length ? durOpts[j].Mins : 60;
                if (baseMin < 15) baseMin = 60;
                // Clamped to 15–480 and snapped to the nearest durSnap value; the strict
                // comparison gives ties to the earlier entry. Base 90 with slider 2 gives 150; if
                // durSnap holds 120 and 180, both are 30 away and 120 wins.
                int target = Math.Clamp(baseMin + delta * 30, 15, 480);
                int best = durSnap[0];
                foreach (var s in durSnap) if (Math.Abs(s - target) < Math.Abs(best - target)) best = s;
                // The combo is moved under adjLock, so OnDurationChanged returns early; that is
                // why the end time is set explicitly here.
                adjLock = true;
                for (int k = 0; k < durOpts.Length; k++) if (durOpts[k].Mins == best) { duration.SelectedIndex = k; break; }
                SetDurationMinutes(best);
                // The slider springs back to 0, so each move is measured from the newly selected
                // option.
                durAdj.Value = 0;
                adjLock = false;
            }
        }
    }
}
