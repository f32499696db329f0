using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ---------------------------------------------------------------------
        // records
        // ---------------------------------------------------------------------

        /// <summary>Lead face with card actions.</summary>
        private Control LeadFace(JsonElement lead)
        {
            // A missing phone reads as an empty string, which hides the phone link below and
            // changes what the Call action does.
            int id = JsonFields.I(lead, "id");
            string phone = JsonFields.S(lead, "phone");
            JsonFields.S(lead, "email");
            string name = JsonFields.S(lead, "name");

            StackPanel root = new() { Spacing = 2 };
            Grid head = new();
            head.ColumnDefinitions = new ColumnDefinitions("*,Auto");
            head.Children.Add(new TextBlock
            {
                Text = name,
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                Foreground = BrushOf("#111827"),
                TextWrapping = TextWrapping.Wrap
            });
            Button remove = new() { Content = "×", Width = 22, Height = 22, Background = Brushes.Transparent, Foreground = BrushOf("#B91C1C"), FontWeight = FontWeight.Bold, Padding = new Thickness(0) };
            // The × on the card closes the lead by id.
            remove.Click += (_, _) => CloseLead(id);
            Grid.SetColumn(remove, 1);
            head.Children.Add(remove);
            root.Children.Add(head);

            if (phone.Length > 0)
            {
                Button ph = new() { Background = Brushes.Transparent, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left, Content = new TextBlock { Text = phone, FontSize = 12, Foreground = BrushOf("#1D4ED8"), TextDecorations = TextDecorations.Underline } };
                ph.Click += (_, _) => DialLead(phone);
                root.Children.Add(ph);
            }

            string src = JsonFields.S(lead, "source");
            StackPanel meta = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
            if (src.Length > 0)
            {
                Border badge = new() { Background = BrushOf("#EEF2FF"), CornerRadius = new CornerRadius(8), Child = new TextBlock { Text = src, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#3730A3") }, Padding = new Thickness(6, 1) };
                meta.Children.Add(badge);
            }
            // A value is shown only when it is above zero. "C0" formats it as currency in the
            // current culture with no decimals.
            if (JsonFields.D(lead, "value") > 0)
            {
                meta.Children.Add(new TextBlock { Text = JsonFields.D(lead, "value").ToString("C0"), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#047857"), VerticalAlignment = VerticalAlignment.Center });
            }
            // The meta row is added only if it holds a badge or a value, so no empty row takes up
            // spacing.
            if (meta.Children.Count > 0)
            {
                root.Children.Add(meta);
            }

            WrapPanel actions = new() { Orientation = Orientation.Horizontal };
            if (phone.Length > 0)
            {
                actions.Children.Add(DashLink("Call", () => DialLead(phone)));
            }
            else
            {
                // Call is always shown, so the action row keeps the same layout. Without a phone
                // it only explains why.
                actions.Children.Add(DashLink("Call", () =>
                {
                    Toast("No phone number on this lead.");
                    return Task.CompletedTask;
                }));
            }

            actions.Children.Add(DashLink("Email", () => EmailLead(lead)));
            actions.Children.Add(DashLink("Print", () => PrintLead(lead)));
            actions.Children.Add(DashLink("Schedule clean", () => BeginSchedule(lead, false)));
            actions.Children.Add(DashLink("+Assess", () => BeginSchedule(lead, true)));
            actions.Children.Add(DashLink("Move", () =>
            {
                OpenMoveMenu(lead);
                return Task.CompletedTask;
            }));
            actions.Children.Add(DashLink("Quote", () =>
            {
                // The lead's estimate, seeded from its service and total (estimate_for_lead).
                return OpenEstimateForLead(lead);
            }));
            actions.Children.Add(DashLink("More", () =>
            {
                OpenLeadMenu(lead);
                return Task.CompletedTask;
            }));
            root.Children.Add(actions);
            return root;
        }

        // The card's × archives the lead, as the lead menu's Archive does (LeadArchiveScope).
        private Task CloseLead(int id) => Guard(new LeadArchiveScope { Owner = this, id = id }.ArchiveLeadAsync);

        /// <summary>Count pill for a pipeline stage header.</summary>
        private static Border CountPill(string text)
        {
            Border b = new() { Background = Brushes.White, CornerRadius = new CornerRadius(8), Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") }, Padding = new Thickness(6, 1) };
            // The pill goes in column 1, which is the Auto column of a "*,Auto" header grid.
            Grid.SetColumn(b, 1);
            return b;
        }

        // ---------------------------------------------------------------------
        // lead actions
        // ---------------------------------------------------------------------

        private async void OpenLead(JsonElement lead)
        {
            // The lead's own sheet (lead_get, then save, call, stamp, convert, archive); the card's
            // Quote opens its estimate.
            await OpenShown(lead);
        }

        private Task DialLead(string phone)
        {
            // Only digits are kept, so separators and a leading '+' are dropped before dialling.
            string digits = new(phone.Where(char.IsDigit).ToArray());
            // Fewer than 7 digits counts as no number. For example, "ext. 12" leaves "12" and is
            // refused.
            if (digits.Length < 7)
            {
                Toast("No phone number on this lead.");
                return Task.CompletedTask;
            }
            try
            {
                OpenBrowser("tel:" + digits);
            }
            catch
            {
                Toast("Windows could not open a dialer for " + phone);
            }
            return Task.CompletedTask;
        }

        private async Task EmailLead(JsonElement lead)
        {
            await DesktopPortal.RunEmailAsync(Client, lead, this, (token, because) =>
            {
                Toast(because);
                return Task.CompletedTask;
            });
        }

        private async Task BeginSchedule(JsonElement lead, bool assess)
        {
            try
            {
                // The lead's customer, one it matches (asked), or a new one (OfferLead, lead_match).
                await OfferLead(lead, assess);
            }
            catch (Exception ex)
            {
                Toast("Could not schedule: " + ex.Message);
            }
        }

        private void OpenBooked(JsonElement lead, string clientId, bool assess)
        {
            // Both "" and "0" mean no customer was found, so no booking is started.
            if (clientId.Length == 0 || clientId == "0")
            {
                Toast("Could not attach a customer.");
                return;
            }

            // An id of 0 makes this a new booking. The service is "Assessment" for assessments,
            // otherwise the lead's service, falling back to "Cleaning". The booking counts as
            // recurring whenever the lead has any frequency.
            JsonElement booking = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
            {
                ["id"] = 0,
                ["client_id"] = clientId,
                ["name"] = JsonFields.S(lead, "name"),
                ["first"] = JsonFields.S(lead, "first"),
                ["last"] = JsonFields.S(lead, "last"),
                ["phone"] = JsonFields.S(lead, "phone"),
                ["email"] = JsonFields.S(lead, "email"),
                ["address"] = JsonFields.S(lead, "address"),
                ["city"] = JsonFields.S(lead, "city"),
                ["state"] = JsonFields.S(lead, "state"),
                ["zip"] = JsonFields.S(lead, "zip"),
                ["service"] = assess ? "Assessment" : (JsonFields.S(lead, "service").Length > 0 ? JsonFields.S(lead, "service") : "Cleaning"),
                ["price"] = JsonFields.D(lead, "value"),
                ["notes"] = JsonFields.S(lead, "notes"),
                ["bedrooms"] = JsonFields.S(lead, "bedrooms"),
                ["bathrooms"] = JsonFields.S(lead, "bathrooms"),
                ["sqft"] = JsonFields.S(lead, "sqft"),
                ["access"] = JsonFields.S(lead, "access"),
                ["frequency"] = JsonFields.S(lead, "frequency"),
                ["recurring"] = JsonFields.S(lead, "frequency").Length > 0,
                ["status"] = "Scheduled",
                ["assessment"] = assess
            });

            // The open sheet is closed before the editor opens, so the two never show at once.
            ClosePop();
            // Times default to a 9:00–11:00 AM slot, on _today or the local date.
            OpenEditor(booking, _today.Length > 0 ? _today : DateTime.Today.ToString("yyyy-MM-dd"), "9:00 AM", "11:00 AM");
        }

        private void OpenMoveMenu(JsonElement lead)
        {
            int id = JsonFields.I(lead, "id");
            StackPanel stack = new() { Spacing = 4, Width = 260 };
            stack.Children.Add(new TextBlock { Text = "Move card", FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap, FontSize = 16 });
            string[] stages = ["New Inquiry", "Contacted", "Site Visit", "Quote Sent", "Won"];
            foreach (string pick in stages)
            {
                Button b = new()
                {
                    Content = pick,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Background = pick == JsonFields.S(lead, "stage") ? BrushOf("#EDE9FE") : Brushes.White,
                    BorderBrush = BrushOf("#334155"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(8, 6)
                };
                b.Click += async (_, _) =>
                {
                    // The result of the move is not checked, so the toast and the refresh follow
                    // whatever the call returns.
                    await DesktopPortal.MoveLeadStageAsync(Client, id, pick);
                    Toast(pick == "Won" ? "Lead won — added as a customer." : "Moved to " + pick + ".");
                    ClosePop();
                    await OpenSalesScreen();
                };
                stack.Children.Add(b);
            }
            ShowSheet(stack, 300, true);
        }

        /// <summary>The lead's tap menu — the same get-things-done actions the
        /// pipeline card has, plus opening the record.</summary>
        private void OpenLeadMenu(JsonElement lead)
        {
            int id = JsonFields.I(lead, "id");
            StackPanel stack = new() { Spacing = 4, Width = 280 };
            stack.Children.Add(new TextBlock { Text = JsonFields.S(lead, "name"), FontWeight = FontWeight.Bold, FontSize = 16 });

            void Add(string label, Func<Task> action)
            {
                Button b = new() { Content = label, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 7) };
                // The sheet closes before the action runs, so actions that open their own sheet,
                // such as Move card, do not stack on this one.
                b.Click += async (_, _) => { ClosePop(); await action(); };
                stack.Children.Add(b);
            }

            Add("Open lead", () =>
            {
                OpenLead(lead);
                return Task.CompletedTask;
            });
            Add("Call", () => DialLead(JsonFields.S(lead, "phone")));
            Add("Email", () => EmailLead(lead));
            Add("Print inquiry", () => PrintLead(lead));
            Add("Schedule cleaning", () => BeginSchedule(lead, false));
            Add("Schedule assessment", () => BeginSchedule(lead, true));
            Add("Move card", () => { OpenMoveMenu(lead); return Task.CompletedTask; });
            Add("New estimate", () =>
            {
                return OpenEstimateForLead(lead);
            });
            Add("Day's schedule", () =>
            {
                // The day's jobs with their map: the dispatch screen on that day.
                return OpenScreen("dispatch", null, _today.Length > 0 ? _today : DateTime.Today.ToString("yyyy-MM-dd"));
            });
            Add("Convert to customer", async () =>
            {
                bool ok = await DesktopPortal.ConvertLeadAsync(Client, id);
                Toast(ok ? "Lead converted to a customer." : "Could not convert the lead.");
                await OpenSalesScreen();
            });
            Add("Add as new customer", async () =>
            {
                var r = await DesktopPortal.PostAsync(Client, "addClientFromIntake.php", new List<KeyValuePair<string, string>> { new("intake_id", id.ToString()) });
                // Success needs both an HTTP success status and a body that ResultOk accepts.
                bool ok = r.IsSuccessStatusCode && DesktopPortal.ResultOk(r.Body);
                Toast(ok ? "Added as a new customer." : "Could not add the customer.");
                await OpenSalesScreen();
            });
            Add("Archive", async () =>
            {
                await DesktopPortal.ArchiveLeadAsync(Client, id);
                Toast("Lead archived.");
                await OpenSalesScreen();
            });

            ShowSheet(stack, 320, true);
        }

        private async Task PrintLead(JsonElement lead)
        {
            string path;
            // Building the page and opening it are caught separately. If opening fails, the file
            // already exists, so its path is shown instead.
            try
            {
                path = DesktopPortal.WriteLeadPrintPage(lead);
            }
            catch (Exception ex)
            {
                Toast("Could not build the print page: " + ex.Message);
                return;
            }
            try
            {
                OpenBrowser(path);
                Toast("Opened the print page — use the Print button there.");
            }
            catch
            {
                Toast("Printed page saved to " + path);
            }
            // This keeps the method awaitable alongside the other card actions, which all return a
            // Task.
            await Task.CompletedTask;
        }

        private void OpenNewLead()
        {
            TextBox first = new() { Watermark = "First name", MinHeight = 32 };
            TextBox last = new() { Watermark = "Last name", MinHeight = 32 };
            TextBox phone = new() { Watermark = "Phone", MinHeight = 32 };
            TextBox email = new() { Watermark = "Email", MinHeight = 32 };
            // The source is prefilled with "Website" and can be edited.
            TextBox source = new() { Watermark = "Source", Text = "Website", MinHeight = 32 };
            TextBox notes = new() { Watermark = "Notes", AcceptsReturn = true, MinHeight = 70, TextWrapping = TextWrapping.Wrap };
            Button save = new() { Content = "Save lead", HorizontalAlignment = HorizontalAlignment.Right };
            save.Classes.Add("solid");
            save.Click += async (_, _) =>
            {
                var r = await DesktopPortal.PostAsync(Client, "saveLead.php", new List<KeyValuePair<string, string?>>
                {
                    new("action", "add"),
                    new("first", first.Text),
                    new("last", last.Text),
                    new("phone", phone.Text),
                    new("email", email.Text),
                    new("source", source.Text),
                    new("notes", notes.Text),
                    new("token", Token ?? string.Empty),
                    new("device_id", Environment.MachineName)
                });
                bool ok = r.IsSuccessStatusCode && DesktopPortal.ResultOk(r.Body);
                Toast(ok ? "Lead saved." : "Could not save the lead.");
                // The sheet stays open on failure, so the entered text is kept for another try.
                if (ok)
                {
                    ClosePop();
                    await OpenSalesScreen();
                }
            };
            StackPanel stack = new() { Spacing = 6 };
            stack.Children.Add(first);
            stack.Children.Add(last);
            stack.Children.Add(phone);
            stack.Children.Add(email);
            stack.Children.Add(source);
            stack.Children.Add(notes);
            stack.Children.Add(save);
            ShowCard("Add lead", stack, 420, false);
        }

        /// <summary>
        /// A stable key for a range pulled at an anchor: the view mode plus the
        /// anchor date.
        /// </summary>
        private string WeekCacheKey(string anchor, string mode)
        {
            // For example, "week|" followed by a yyyy-MM-dd anchor. CalendarViewKey builds the
            // same shape from the selected date.
            return mode + "|" + anchor;
        }

        /// <summary>Remembers a range, keeping the cache to a handful of views.</summary>
        private void RememberWeek(string key, JsonElement data)
        {
            // The element is cloned so the cached copy does not depend on the JsonDocument it came
            // from. A read served from memory is cloned again when it is handed out.
            _weekMem[key] = data.Clone();
            // Removing the key and then adding it moves it to the end, so _weekOrder runs from
            // oldest to newest write. A plain memory hit in LoadWeek does not move a key.
            _weekOrder.Remove(key);
            _weekOrder.Add(key);
            // At most 18 ranges are kept. Storing a 19th distinct key evicts whichever key was
            // written longest ago.
            while (_weekOrder.Count > 18)
            {
                string old = _weekOrder[0];
                _weekOrder.RemoveAt(0);
                _weekMem.Remove(old);
            }
        }

        /// <summary>
        /// Fetches a range and remembers it, so panning hits memory instead of
        /// the network.
        /// </summary>
        private async Task<JsonElement> FetchWeek(string key, string anchor, string mode)
        {
            int span = 3;
            JsonElement data;
            string apology = "";
            try
            {
                data = await _api.Call("appt_week", new()
                {
                    { "date", anchor },
                    { "mode", mode },
                    { "span", span }
                });
            }
            catch (Exception ex) { data = default; apology = ex.Message; }
            // Undefined data means the server gave no usable range. The apology may still carry
            // text to show.
            if (data.ValueKind == JsonValueKind.Undefined)
            {
                if (_weekMem.TryGetValue(key, out JsonElement held))
                {
                    // The server wobbled; the range already in hand is better than
                    // the apology — and a wobble must not evict what we had.
                    _weekMem[key] = held.Clone();
                    // The held range is moved to the newest position so that a failed read does
                    // not leave it first in line for eviction.
                    _weekOrder.Remove(key);
                    _weekOrder.Add(key);
                    return held.Clone();
                }
                if (apology.Length > 0)
                {
                    // No range on hand and the server is down — say so once.
                    if (_flashTimer is null || !_flashTimer.IsEnabled)
                    {
                        Toast(apology);
                    }
                }
                // An empty "days" array is returned instead of Undefined, so callers can read
                // fields and always get an empty list.
                return JsonSerializer.Deserialize<JsonElement>("{\"days\":[]}");
            }

            RememberWeek(key, data);
            // Prefer the copy RememberWeek kept under this key, falling back to the raw response.
            return _weekMem.TryGetValue(key, out JsonElement kept) ? kept : data;
        }

        /// <summary>Fetches the ranges around the edge just rendered, in memory only.</summary>
        private void WarmWeeks(JsonElement data, string mode)
        {
            if (!DateTime.TryParse(JsonFields.S(data, "start"), out DateTime s))
            {
                return;
            }

            if (mode == "week")
            {
                if (!DateTime.TryParse(JsonFields.S(data, "end"), out DateTime e))
                {
                    return;
                }
                // The returned tasks are not awaited. Each fetch finishes on its own, and its
                // result reaches the calendar only through _weekMem.
                LoadWeek(e.AddDays(1).ToString("yyyy-MM-dd"), "week");
                LoadWeek(e.AddDays(8).ToString("yyyy-MM-dd"), "week");
                LoadWeek(s.AddDays(-7).ToString("yyyy-MM-dd"), "week");
                if (!string.IsNullOrEmpty(_today))
                {
                    LoadWeek(_today, "week");
                }
                return;
            }

            // 3-day moves by three.
            if (mode == "span" && DateTime.TryParse(JsonFields.S(data, "end"), out DateTime endV))
            {
                // The same pattern for 3-day views: end + 1 is the next span, end + 4 the one
                // after, and start − 3 the previous one.
                LoadWeek(endV.AddDays(1).ToString("yyyy-MM-dd"), "span");
                LoadWeek(endV.AddDays(4).ToString("yyyy-MM-dd"), "span");
                LoadWeek(s.AddDays(-3).ToString("yyyy-MM-dd"), "span");
                return;
            }

            if (mode == "day")
            {
                LoadWeek(s.AddDays(1).ToString("yyyy-MM-dd"), "day");
                LoadWeek(s.AddDays(-1).ToString("yyyy-MM-dd"), "day");
                return;
            }

            if (mode == "month")
            {
                // Anchoring on the 1st gives every month one stable cache key. It also avoids
                // AddMonths clamping a day such as the 31st to a shorter month's last day.
                DateTime first = new(s.Year, s.Month, 1);
                LoadWeek(first.AddMonths(1).ToString("yyyy-MM-dd"), "month");
                LoadWeek(first.AddMonths(-1).ToString("yyyy-MM-dd"), "month");
            }
        }

        // The calendar's day list that RenderWeek fills.
        private StackPanel CalList = new();

        // The rest of the calendar RenderWeek draws into: the title line (a tap goes to today on
        // the day and map views), the weeks toggle, the scroller round the list, the loading cue,
        // and the split view's job list beside its map.
        private readonly TextBlock _calDate = new();
        private readonly CheckBox _calWeeks = new() { Content = "Weeks" };
        private readonly ScrollViewer _scroller = new();
        private readonly Border _calCue = new();
        private readonly StackPanel _splitList = new();
        private bool useSplitView = true;
        private static readonly bool _runningOnAndroid = OperatingSystem.IsAndroid();
        // Bumped by every render; a render that finds it moved on is stale.
        private int _calToken;
        // Running while a failure message is up, so a second one is not stacked on it.
        private Avalonia.Threading.DispatcherTimer? _flashTimer;
        // "DAY:yyyy-MM-dd/embed" for each day whose list position the user holds.
        private readonly HashSet<string> _heldScrolls = new();
        // Ranges of up to 10 days as last drawn, by CalendarViewKey.
        private readonly Dictionary<string, JsonElement> _calCache = new();
        // The day NativeListSet brings into view.
        private string _listLand = "";

        // The map the split view shows, which the highlight goes to.
        private MapView _windowView => CalList.Children.OfType<MapView>().FirstOrDefault() ?? new MapView(new List<JsonElement>(), false, 0);

        private void TodayOnPointer(object? sender, PointerPressedEventArgs e) => _ = DashCalGo();

        private void LandListOnDay(string ymd) => _listLand = ymd;

        private void ResetToToday() => _listLand = _today.Length > 0 ? _today : DateTime.Today.ToString("yyyy-MM-dd");

        private string JobCharge(JsonElement job) => JsonFields.D(job, "price") > 0 ? Money(JsonFields.D(job, "price")) : "";

        // Every day as its own list, at the height given.
        private Control CompactDay(JsonElement day, int height)
        {
            Control list = Agenda(new List<JsonElement> { day });
            list.Height = height;
            return list;
        }

        /// <summary>
        /// Fills the list view from RenderWeek's lines, "date:start-end name done charge;…" one day
        /// a line, and brings the landing day into view.
        /// </summary>
        private void NativeListSet(string lines)
        {
            CalList.Children.Clear();
            Control? land = null;
            foreach (string line in lines.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                string ymd = colon < 0 ? line : line[..colon];
                TextBlock head = new() { Text = Pretty(ymd), FontWeight = FontWeight.Bold, FontSize = 14, Foreground = BrushOf("#111827"), Margin = new Thickness(0, 6, 0, 0) };
                CalList.Children.Add(head);
                if (ymd == _listLand)
                {
                    land = head;
                }
                foreach (string item in line[(colon + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Times first, then the name (which may hold spaces), the done flag and the charge.
                    string[] parts = item.Split(' ');
                    if (parts.Length < 3)
                    {
                        continue;
                    }
                    string name = string.Join(" ", parts[1..^2]);
                    string text = parts[0].Replace("-", " – ") + "    " + name + (parts[^2] == "1" ? "    ✓" : "") + (parts[^1].Length > 0 ? "    " + parts[^1] : "");
                    CalList.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = BrushOf("#111827"), Margin = new Thickness(8, 2, 0, 0) });
                }
            }
            land?.BringIntoView();
        }

        // Keeps the drawn range on disk under its view key.
        private static void PersistCalView(string key, JsonElement data)
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelriNex", "calendar");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, key.Replace('|', '_') + ".json"), data.GetRawText());
            }
            catch
            {
                // A range that cannot be kept is only drawn.
            }
        }

        /// <summary>
        /// Draws the range around the selected calendar date as a list, a split
        /// list and map, compact days or the full grid, to match the view.
        /// </summary>
        private async Task<bool> RenderWeek(int cache = 0)
        {
            // cache: 1 or 2 lets an empty read carry forward to the range the
            // server named; 0 never carries.
            // Where this list is not mounted, the calendar on screen is the desktop one
            // (RenderAppointments): repaint that instead, and only while it is showing.
            if (CalList.Parent == null) return _screen == "appointments" && await RenderAppointments(cache);
            DateTime anchorDate = DateTime.TryParse(_listDate.Length > 0 ? _listDate : _today, out DateTime parsedDate) ? parsedDate : DateTime.Today;

            // The token is taken before the load starts, so any render that starts later
            // invalidates this one. The checks against _calToken and CalendarViewKey() further
            // down stop a stale render from overwriting the one now on screen.
            int token = ++_calToken;
            string viewKey = CalendarViewKey();

            JsonElement data = await LoadWeek(anchorDate.ToString("yyyy-MM-dd"), _calMode);
            // Map and list are grouped with month here, so the weeks toggle is switched off and
            // made untappable for them.
            bool monthMode = _calMode == "month" || _calMode == "map" || _calMode == "list";

            string painted = CalTitle(data);
            List<JsonElement> days = JsonFields.List(data, "days");
            // A range counts as carried only when it has no days but does name a start, and cache
            // is 1 or 2.
            bool carried = days.Count == 0 && JsonFields.S(data, "start").Length > 0 && (cache == 1 || cache == 2);

            // Landing = the day the server itself resolved for the requested value,
            // except today stays on the same Sunday-opening layout as every week.
            if (_calMode == "list")
            {
                string landing = JsonFields.S(data, "focus_land");
                bool todayWindow = DateTime.TryParse(JsonFields.S(data, "start"), out DateTime todayWindowStart) && todayWindowStart.Date == DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
                bool cachedHold = !string.IsNullOrEmpty(landing) && DateTime.TryParse(landing, out DateTime landingDay) && _heldScrolls.Contains("DAY:" + landingDay.ToString("yyyy-MM-dd") + "/embed");
                if (landing.Length > 0 && !cachedHold && days.Any(day => JsonFields.S(day, "date") == landing))
                {
                    LandListOnDay(landing);
                }
                else if (!todayWindow || landing == DateTime.Today.ToString("yyyy-MM-dd") || (string.IsNullOrEmpty(_listDate) && !carried))
                {
                    ResetToToday();
                }
            }

            if (_calMode == "day" || _calMode == "map")
            {
                bool showingToday = painted == "Today";
                _calDate.Text = CalTitle(data) + (showingToday ? "" : "  (today)");
                _calDate.Cursor = new Cursor(StandardCursorType.Hand);
                _calDate.PointerPressed -= TodayOnPointer;
                _calDate.PointerPressed += TodayOnPointer;
            }
            else if (_calMode == "span")
            {
                _calDate.Text = CalTitle(data);
                _calDate.Cursor = null;
                _calDate.PointerPressed -= TodayOnPointer;
            }
            else
            {
                _calDate.Text = CalTitle(data);
                _calDate.Cursor = null;
                _calDate.PointerPressed -= TodayOnPointer;
            }

            if (monthMode)
            {
                _calWeeks.IsChecked = false;
                _calWeeks.IsHitTestVisible = false;
            }
            else
            {
                _calWeeks.IsHitTestVisible = true;
            }

            int total = 0;
            foreach (JsonElement day in days)
            {
                total += JsonFields.List(day, "jobs").Count;
            }

            if (days.Count == 0)
            {
                CalList.Children.Clear();
                CalList.Children.Add(new TextBlock
                {
                    Text = _calMode == "list" ? "" : token == _calToken ? "The host is up, but no readable range was returned for this date. Tap Today to re-derive from the server." : "Could not read the schedule just now — still waiting for the server.",
                    Foreground = BrushOf("#1D4ED8"),
                    Margin = new Thickness(12)
                });
                if (JsonFields.S(data, "prev") == "cached")
                {
                    Toast("Showing a cached range — server is slow right now.");
                }
                return false;
            }

            if (_calMode == "list")
            {
                // Each day becomes one line: "date:" followed by "start-end name done charge;" for
                // each job, with done written as 1 or 0.
                StringBuilder sb = new();
                foreach (JsonElement day in days)
                {
                    sb.Append(JsonFields.S(day, "date")).Append(':');
                    foreach (JsonElement job in JsonFields.List(day, "jobs"))
                    {
                        sb.Append(JsonFields.S(job, "start_hm")).Append('-').Append(JsonFields.S(job, "end_hm")).Append(' ').Append(JsonFields.S(job, "name")).Append(' ').Append(JsonFields.B(job, "completed") ? "1" : "0").Append(' ').Append(JobCharge(job)).Append(';');
                    }
                    sb.Append('\n');
                }
                NativeListSet(sb.ToString());
                // The token and view are checked only after NativeListSet, so the list is always
                // set but the summary toast is skipped if the view has moved on.
                if (token != _calToken || CalendarViewKey() != viewKey)
                {
                    return false;
                }
                Toast(total == 0 ? painted + "  —  no jobs scheduled." : painted + "  —  " + total + " job" + (total == 1 ? "" : "s") + ".");
                return true;
            }

            // For "list" mode this flag is never used, because list mode has already returned
            // above.
            bool compact = days.Count > 1 && (_calMode == "list" || (_calWeeks.IsChecked != true && _calMode != "day" && _calMode != "span"));
            bool split = days.Count > 1 && (_calMode == "week" || _calMode == "span");

            // The split layout needs a list of at least 640 wide. Either the set Width or the
            // measured Bounds is accepted, since Width is NaN when unset.
            if (split && useSplitView && !_runningOnAndroid && (CalList.Width >= 640 || CalList.Bounds.Width >= 640))
            {
                // Job list on the left, live map on the right — in step.
                _splitList.Children.Clear();
                foreach (Control c in new[] { TimeBoard(days) })
                {
                    _splitList.Children.Add(c);
                }
                CalList.Children.Clear();
                // The map height is 17 per day, capped at 68. For example, 3 days gives 51, and 7
                // days gives 119, which is capped to 68.
                CalList.Children.Add(new MapView(days, false, days.Count * 17 > 68 ? 68 : days.Count * 17));

                // Column + slot identity for the map's highlight: one entry per day
                // with the start times of its jobs, in document order.
                string payload = "";
                foreach (JsonElement d in days)
                {
                    // The payload format is "date;hm,hm,…|" for each day, with the days in the
                    // order the server sent them.
                    payload += JsonFields.S(d, "date") + ";" + string.Join(",", JsonFields.List(d, "jobs").Select(j => JsonFields.S(j, "start_hm"))) + "|";
                }
                _windowView.SetMapData(payload);
            }
            else if (compact)
            {
                // Every day as its own list. ScrollViewer does not measure its
                // content, so each day needs a real height to be reachable at all.
                double avail = _scroller.Bounds.Height;
                // The day height falls back in order: the scroller's height − 8, then CalList's
                // set height − 8, then 600. A height of 100 or less is treated as not laid out
                // yet.
                double dayHeight = avail > 100 ? avail - 8 : CalList.Height > 100 ? CalList.Height - 8 : 600;
                CalList.Children.Clear();
                foreach (JsonElement day in days)
                {
                    CalList.Children.Add(CompactDay(day, (int)dayHeight));
                }
            }
            else
            {
                CalList.Children.Clear();
                foreach (Control c in new[] { TimeBoard(days) })
                {
                    CalList.Children.Add(c);
                }
            }

            if (token == _calToken && CalendarViewKey() == viewKey)
            {
                // Drop the loading overlay once the focused day is inside the
                // range on screen, or the list is already showing.
                string focus = Uri.UnescapeDataString(JsonFields.S(data, "focus"));
                // Dates are compared as ordinal strings, which matches date order only for the
                // zero-padded yyyy-MM-dd form.
                bool drift = !string.IsNullOrEmpty(viewKey) && focus.Length > 0
                    && string.Compare(focus, JsonFields.S(days[0], "date"), StringComparison.Ordinal) >= 0
                    && string.Compare(focus, JsonFields.S(days[^1], "date"), StringComparison.Ordinal) <= 0;
                if (_calCue.IsVisible && (drift || _scroller.Opacity >= 0.5))
                {
                    _calCue.IsVisible = false;
                }
                // Only ranges of up to 10 days go into _calCache and the persisted view. A
                // month-sized read is not stored there.
                if (days.Count <= 10)
                {
                    _calCache[CalendarViewKey()] = data.Clone();
                    PersistCalView(CalendarViewKey(), data);
                }
                // The summary toast is shown only while the window is not active.
                if (!IsActive)
                {
                    Toast(total == 0 ? painted + "  —  no jobs scheduled." : painted + "  —  " + total + " job" + (total == 1 ? "" : "s") + ".");
                }
            }

            return true;
        }

        /// <summary>The calendar window's key: the view mode plus the selected date.</summary>
        private string CalendarViewKey()
        {
            // With no date selected, _today is used as the anchor.
            string anchor = string.IsNullOrEmpty(_listDate) ? _today : _listDate;
            return _calMode + "|" + anchor;
        }

        /// <summary>
        /// A rendering of the read — each day's jobs with their times, people,
        /// status and flags. The background re-read repaints only when this
        /// differs from what is on screen.
        /// </summary>
        private static string CalendarFingerprint(JsonElement data)
        {
            StringBuilder sb = new();
            foreach (JsonElement day in JsonFields.List(data, "days"))
            {
                sb.Append(JsonFields.S(day, "date")).Append('\n');
                foreach (JsonElement job in JsonFields.List(day, "jobs"))
                {
                    // Cancelled/completed/paid ride the fingerprint too, so a
                    // status change repaints.
                    sb.Append(JsonFields.S(job, "id")).Append('\u001F')
                      .Append(JsonFields.S(job, "time")).Append('\u001F')
                      .Append(JsonFields.S(job, "end")).Append('\u001F')
                      .Append(JsonFields.S(job, "start_hm")).Append('\u001F')
                      .Append(JsonFields.S(job, "end_hm")).Append('\u001F')
                      .Append(JsonFields.S(job, "name")).Append('\u001F')
                      .Append(JsonFields.S(job, "first")).Append('\u001F')
                      .Append(JsonFields.S(job, "last")).Append('\u001F')
                      .Append(JsonFields.S(job, "status")).Append('\u001F')
                      .Append(JsonFields.S(job, "service")).Append('\u001F')
                      .Append(JsonFields.S(job, "provider")).Append('\u001F')
                      .Append(JsonFields.S(job, "color")).Append('\u001F')
                      .Append(JsonFields.S(job, "city")).Append('\u001F')
                      .Append(JsonFields.S(job, "invoice_id")).Append('\u001F')
                      .Append(JsonFields.S(job, "client_id")).Append('\u001F')
                      .Append(JsonFields.B(job, "cancelled") ? '1' : '0')
                      .Append(JsonFields.B(job, "completed") ? '1' : '0')
                      .Append(JsonFields.B(job, "paid") ? '1' : '0')
                      .Append(JsonFields.B(job, "ach") ? '1' : '0')
                      .Append(JsonFields.B(job, "recurring") ? '1' : '0')
                      .Append(JsonFields.B(job, "assessment") ? '1' : '0')
                      .Append(JsonFields.B(job, "turnover") ? '1' : '0')
                      .Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>Previous/next moves by a day, three days, a week or a month to match the view.</summary>
        private string StepCal(string edge, int dir)
        {
            if (!DateTime.TryParse(edge, out DateTime d))
            {
                d = DateTime.Today;
            }

            // List and map step by weeks.
            string eff = _calMode is "list" or "map" ? "week" : _calMode;
            if (eff == "month")
            {
                // Month view steps month by month, not by 30/31 days.
                DateTime first = new(d.Year, d.Month, 1);
                first = first.AddMonths(dir);
                return first.ToString("yyyy-MM-dd");
            }

            // A week steps back 7 days but forward only 1. This suggests the edge is the first day
            // for back steps and the last day for forward steps.
            if (dir < 0 && eff == "week")
            {
                return d.AddDays(-7).ToString("yyyy-MM-dd");
            }

            if (dir > 0 && eff == "week")
            {
                return d.AddDays(1).ToString("yyyy-MM-dd");
            }

            int span = eff == "day" ? 1 : (eff == "span" ? 3 : 7);
            // For day and span views, a back step moves −1 or −3, a forward step moves +1, and dir
            // 0 moves forward by the full span.
            return d.AddDays(dir < 0 ? -span : dir > 0 && eff != "week" ? 1 : span).ToString("yyyy-MM-dd");
        }

        /// <summary>Title text for the calendar: a month name in month view, a span otherwise.</summary>
        private string CalTitle(JsonElement data)
        {
            // Month view shows "MMMM yyyy" from the start date. If the start does not parse, it
            // falls through to the start–end span form.
            if (_calMode == "month" && DateTime.TryParse(JsonFields.S(data, "start"), out DateTime start))
            {
                return start.ToString("MMMM yyyy");
            }

            if (_calMode == "day")
            {
                return Pretty(JsonFields.S(data, "start"));
            }

            if (_calMode == "span")
            {
                return "3-day   " + Pretty(JsonFields.S(data, "start")) + "  –  " + Pretty(JsonFields.S(data, "end"));
            }

            return Pretty(JsonFields.S(data, "start")) + "  –  " + Pretty(JsonFields.S(data, "end"));
        }

        /// <summary>
        /// The split view's map of the range: a column per day, a dot per job at its start hour
        /// (7:00–21:00); the slots named by SetMapData ("date;hm,hm,…|") are lit.
        /// </summary>
        private sealed class MapView : Control
        {
            private readonly List<JsonElement> _days;
            private readonly HashSet<string> _lit = new();

            public MapView(List<JsonElement> days, bool interactive, int height)
            {
                _days = days;
                Height = height;
                IsHitTestVisible = interactive;
            }

            public void SetMapData(string payload)
            {
                _lit.Clear();
                foreach (string day in payload.Split('|', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = day.Split(';');
                    foreach (string hm in parts.Length > 1 ? parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>())
                    {
                        _lit.Add(parts[0] + ";" + hm);
                    }
                }
                InvalidateVisual();
            }

            public override void Render(DrawingContext context)
            {
                if (_days.Count == 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
                {
                    return;
                }
                double w = Bounds.Width / _days.Count;
                for (int i = 0; i < _days.Count; i++)
                {
                    context.FillRectangle(i % 2 == 0 ? Brushes.WhiteSmoke : Brushes.White, new Rect(i * w, 0, w, Bounds.Height));
                    string ymd = JsonFields.S(_days[i], "date");
                    foreach (JsonElement job in JsonFields.List(_days[i], "jobs"))
                    {
                        string hm = JsonFields.S(job, "start_hm");
                        string[] t = hm.Split(':');
                        double hour = t.Length > 0 && double.TryParse(t[0], out double h) ? h + (t.Length > 1 && double.TryParse(t[1], out double m) ? m / 60 : 0) : 7;
                        double y = Math.Clamp((hour - 7) / 14, 0, 1) * (Bounds.Height - 6) + 3;
                        context.DrawEllipse(_lit.Contains(ymd + ";" + hm) ? Brushes.RoyalBlue : Brushes.Gray, null, new Point(i * w + w / 2, y), 3, 3);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The lead desk's server calls, onto the desktop_api actions that do the same jobs (lead_match,
    /// lead_email, lead_move, lead_convert, lead_archive, lead_save). The HttpClient the callers hand in
    /// is MvApi's own, so each call goes through <see cref="MvApi.Current"/>.
    /// </summary>
    internal static class DesktopPortal
    {
        static MvApi M => MvApi.Current;

        // The customer this lead matches, or null when it matches none.
        public static async Task<string?> FindClientForLeadAsync(System.Net.Http.HttpClient client, JsonElement lead)
        {
            var r = await M.Call("lead_match", new() { ["id"] = JsonFields.I(lead, "id") });
            return JsonFields.I(r, "client_id") > 0 ? JsonFields.S(r, "client_id") : null;
        }

        // The outcome is reported as text either way.
        public static async Task RunEmailAsync(System.Net.Http.HttpClient client, JsonElement lead, MainWindow owner, Func<string?, string, Task> report)
        {
            try { await M.Call("lead_email", new() { ["id"] = JsonFields.I(lead, "id") }); }
            catch (Exception ex) { await report(null, ex.Message); return; }
            await report(null, "Email sent to " + JsonFields.S(lead, "name") + ".");
        }

        public static Task MoveLeadStageAsync(System.Net.Http.HttpClient client, int id, string stage)
            => M.Call("lead_move", new() { ["id"] = id, ["stage"] = stage });

        public static async Task<bool> ConvertLeadAsync(System.Net.Http.HttpClient client, int id)
        {
            try { await M.Call("lead_convert", new() { ["id"] = id }); return true; }
            catch (MvAuthException) { return false; }
        }

        public static Task ArchiveLeadAsync(System.Net.Http.HttpClient client, int id)
            => M.Call("lead_archive", new() { ["id"] = id });

        // The portal's form posts. saveLead.php is the lead_save job (its own "action" verb becomes the
        // op); other files keep their route. A refusal is a status, not an exception.
        public static async Task<(bool IsSuccessStatusCode, string Body)> PostAsync(System.Net.Http.HttpClient client, string file, IEnumerable<KeyValuePair<string, string?>> form)
        {
            var keys = form.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
            try
            {
                // addClientFromIntake.php makes the lead (the intake) a brand-new customer: lead_convert with force_new.
                if (file == "addClientFromIntake.php") return (true, (await M.Call("lead_convert", new() { ["id"] = keys["intake_id"], ["force_new"] = true })).GetRawText());
                if (file != "saveLead.php") return (true, (await M.PostApp(file, keys)).GetRawText());
                if (keys.Remove("action", out var verb)) keys["op"] = verb;
                return (true, (await M.Call("lead_save", keys)).GetRawText());
            }
            catch (MvAuthException ex) { return (false, JsonSerializer.Serialize(new { ok = false, error = ex.Message })); }
        }

        public static bool ResultOk(string body)
        {
            try { return JsonFields.B(JsonDocument.Parse(body).RootElement, "ok"); }
            catch (JsonException) { return false; }
        }

        // A plain page with the lead's details and a Print button, written to a temp file.
        public static string WriteLeadPrintPage(JsonElement lead)
        {
            static string H(string s) => System.Net.WebUtility.HtmlEncode(s);
            var sb = new StringBuilder("<!doctype html><meta charset=\"utf-8\"><title>Lead</title><button onclick=\"print()\">Print</button><h1>")
                .Append(H(JsonFields.S(lead, "name"))).Append("</h1><table>");
            foreach (var key in new[] { "phone", "email", "address", "city", "source", "stage", "notes" })
                sb.Append("<tr><th>").Append(key).Append("</th><td>").Append(H(JsonFields.S(lead, key))).Append("</td></tr>");
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"lead-{JsonFields.I(lead, "id")}.html");
            System.IO.File.WriteAllText(path, sb.Append("</table>").ToString());
            return path;
        }
    }
}
