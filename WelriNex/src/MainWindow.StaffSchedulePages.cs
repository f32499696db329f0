using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ===== shared sheets =====

    private static TextBlock FieldCap(string text) =>
        new() { Text = text, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6B7280") };

    // A small flat button of the schedule sheet's week bar.
    private static Button WeekBtn(string text, string bg, string fg, Action act)
    {
        var b = new Button { Content = text, Background = BrushOf(bg), Foreground = BrushOf(fg), FontWeight = FontWeight.Bold,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        b.Click += (_, _) => act();
        return b;
    }

    // After a staff change the live watch starts over and pulls at once, so open screens catch up.
    private Task RestartRealtimeAsync()
    {
        StartLiveWatch();
        return PullLive();
    }

    // The staff pages' server calls, written against PHP pages ("page.php?k=v"). A page whose job the
    // staff action does goes there (staff_schedule.php: op schedule; staff_write.php?action=save: op
    // save) with the query and form keys as they are; any other page keeps its route on the same host.
    // A read hands back the reply's named part, or the whole reply when it has none.
    private async Task<JsonElement> GetAsync(string url, string part)
    {
        var r = url.StartsWith("staff_schedule.php") ? await _api.Call("staff", PageKeys(url, "schedule")) : await _api.GetApp(url);
        return r.TryGetProperty(part, out var p) ? p : r;
    }

    private Task<JsonElement> MutateAsync(string url, Dictionary<string, object?> form)
    {
        var keys = PageKeys(url, null);
        foreach (var kv in form) keys[kv.Key] = kv.Value;
        if (!url.StartsWith("staff_write.php") || $"{keys.GetValueOrDefault("action")}" != "save") return _api.PostApp(url, form);
        keys.Remove("action");
        keys["op"] = "save";
        return _api.Call("staff", keys);
    }

    private static Dictionary<string, object?> Form(Dictionary<string, string> body) => body.ToDictionary(kv => kv.Key, kv => (object?)kv.Value);

    // A page URL's query as keys, with the op when one is given.
    private static Dictionary<string, object?> PageKeys(string url, string? op)
    {
        var keys = new Dictionary<string, object?>();
        int q = url.IndexOf('?');
        if (q >= 0)
            foreach (var pair in url[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                keys[Uri.UnescapeDataString(pair.Split('=')[0])] = Uri.UnescapeDataString(pair[(pair.IndexOf('=') + 1)..]);
        if (op != null) keys["op"] = op;
        return keys;
    }

    // The staff member's own shift calendar — one week at a time of
    // everything booked for them.
    private async Task OpenStaffSchedule(int id, string name)
    {
        var labelHolder = new TextBlock();
        var week = new StackPanel();
        // Weeks run from the anchor day, not a fixed weekday. The Today button starts the week on
        // today itself.
        DateTime anchor = DateTime.Today;
        // Each week is read on its own (staff op=schedule) by the desktop_api schedule state
        // (MainWindow.StaffAvailabilityColdCall.cs), which also keeps the week on screen for the PDF.
        var st = new ScheduleState { Owner = this, start = anchor, rangeBlock = labelHolder, week = week, staffId = id, staffName = name,
            nameBlock = new TextBlock { Text = name, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6B7280") } };
        Control Leg(string color, string label) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.Parse(color)), VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6B7280") },
            },
        };

        void SetWeek(DateTime from)
        {
            // The label spans seven days inclusive: from through from plus 6.
            st.start = from;
            _ = st.LoadWeekAsync();
        }

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new Grid
        {
            Children =
            {
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Children =
                    {
                        new TextBlock { Text = "Schedule", FontSize = 19, FontWeight = FontWeight.Bold },
                        st.nameBlock,
                    },
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        WeekBtn("‹", "#EEF2F7", "#334155", () => { anchor = anchor.AddDays(-7); SetWeek(anchor); }),
                        WeekBtn("Today", "#EEF2F7", "#334155", () => { anchor = DateTime.Today; SetWeek(anchor); }),
                        WeekBtn("›", "#EEF2F7", "#334155", () => { anchor = anchor.AddDays(7); SetWeek(anchor); }),
                        WeekBtn("PDF", "#7C3AED", "#FFFFFF", st.ExportPdf),
                    },
                },
            },
        });
        panel.Children.Add(new TextBlock
        {
            Text = "This is the staff member's calendar: every job booked for them and every request below. Use the assignment toggle there when a request is okay.",
            FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 20,
            Children =
            {
                Leg("#7C3AED", "Shift"), Leg("#F97316", "Off the job list"), Leg("#DC2626", "Time off"), Leg("#CA8A04", "Awaiting reply"),
            },
        });
        panel.Children.Add(labelHolder);
        panel.Children.Add(week);

        SetWeek(anchor);
        ShowSheet(panel, 600);
        await Task.CompletedTask;
    }

    private static (int, int) ScheduleSafe() => (0, 0);

    private static string ScheduleRange(DateTime from, DateTime to)
    {
        // Labels always use en-US month names whatever the machine culture. Same month gives "MMM
        // d – d, yyyy", same year "MMM d – MMM d, yyyy", otherwise both dates carry a year.
        var us = CultureInfo.GetCultureInfo("en-US");
        if (from.Year == to.Year && from.Month == to.Month)
            return from.ToString("MMM d", us) + " – " + to.ToString("d, yyyy", us);
        if (from.Year == to.Year)
            return from.ToString("MMM d", us) + " – " + to.ToString("MMM d, yyyy", us);
        return from.ToString("MMM d, yyyy", us) + " – " + to.ToString("MMM d, yyyy", us);
    }

    private static string ScheduleClock(string raw)
    {
        string text = (raw ?? "").Trim();
        if (text.Length == 0) return "";
        // Invariant culture is tried first, then the machine culture, e.g. "14:30" becomes "2:30
        // PM". Text neither can parse is returned trimmed, unchanged.
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
            || DateTime.TryParse(text, out parsed))
            return parsed.ToString("h:mm tt", CultureInfo.GetCultureInfo("en-US"));
        return text;
    }

    /// <summary>
    /// Folds case, spaces, underscores and hyphens, so "Canceled", "CANCELED" and "cancel-ed" all
    /// become "canceled".
    /// </summary>
    private static string ScheduleKey(string status) =>
        (status ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");

    private void PaintWeek(StackPanel week, DateTime from, JsonElement data)
    {
        // Jobs and off-blocks, per day.
        var jobsByDay = new Dictionary<DateTime, List<(string Time, string End, string Status, string Service, string Client, string Address)>>();
        var offByDay = new Dictionary<DateTime, List<(string Type, string Note)>>();
        foreach (var j in JsonFields.List(data, "jobs"))
        {
            var normalizedStatus = ScheduleKey(JsonFields.S(j, "status"));
            // Both spellings of cancelled are matched. Jobs whose date fails to parse are also
            // left out. The raw status, not the key, is kept for display.
            bool removedFromSchedule = normalizedStatus is "cancelled" or "canceled" or "archived";
            if (!removedFromSchedule && DateTime.TryParse(JsonFields.S(j, "date"), out var d))
            {
                // Keyed by calendar date, so a time part in the date field doesn't split one day
                // into two.
                var key = d.Date;
                if (!jobsByDay.TryGetValue(key, out var nextList))
                    jobsByDay[key] = nextList = new List<(string, string, string, string, string, string)>();
                nextList.Add((JsonFields.S(j, "time"), JsonFields.S(j, "end"), JsonFields.S(j, "status"), JsonFields.S(j, "service"),
                              JsonFields.S(j, "name"), JsonFields.S(j, "address")));
            }
        }
        foreach (var o in JsonFields.List(data, "time_off"))
        {
            if (DateTime.TryParse(JsonFields.S(o, "date"), out var d))
            {
                var key = d.Date;
                if (!offByDay.TryGetValue(key, out var nextList))
                    offByDay[key] = nextList = new List<(string, string)>();
                nextList.Add((JsonFields.S(o, "reason_type"), JsonFields.S(o, "reason_note")));
            }
        }
        foreach (var list in jobsByDay.Values)
            list.Sort((a, b) =>
            {
                // A time that fails to parse becomes midnight, so those jobs sort first. Equal
                // times fall back to client name, ignoring case.
                DateTime.TryParse(a.Time, out var left); DateTime.TryParse(b.Time, out var right);
                int compare = left.TimeOfDay.CompareTo(right.TimeOfDay);
                return compare == 0 ? string.Compare(a.Client, b.Client, StringComparison.OrdinalIgnoreCase) : compare;
            });

        // Cleared so each paint replaces the previous week rather than appending to it.
        week.Children.Clear();
        for (int i = 0; i < 7; i++)
        {
            var day = from.Date.AddDays(i);
            // Days with nothing booked or no time off pass null lists to ScheduleDay.
            jobsByDay.TryGetValue(day, out var jobsForDay);
            offByDay.TryGetValue(day, out var offForDay);
            week.Children.Add(ScheduleDay(day, i, jobsForDay, offForDay));
        }
    }

    // The schedule page cut across letter-sized PAGES at day boundaries, each
    // page getting its own footer and page number. Returns the pages top to
    // bottom, ready to hand to either a preview window or the printer.
    private List<Border> SchedulePages(string staffName, DateTime from, JsonElement data)
    {
        const double gutter = 12;
        // 736 plus the 80 of side margins gives the 816-wide page, and 816 by 1056 is 8.5 by 11
        // inches at 96 units per inch.
        double inner = 736;             // between the margins
        // 1056 page height minus 40 top margin and the 40-high footer band leaves 976 for content.
        double contentLimit = 976;      // usable height of one page
        string company = _companyName.Length > 0 ? _companyName : "WelriNex";

        // The header block: company, staff name, week range.
        var headerStack = new StackPanel { Spacing = 2, Width = inner };
        headerStack.Children.Add(new TextBlock
        {
            Text = $"{company} · Schedule", FontSize = 13, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#5B21B6"), TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI, sans-serif"),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = staffName, FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
            TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI, sans-serif"),
        });
        headerStack.Children.Add(new TextBlock
        {
            Text = ScheduleRange(from, from.AddDays(6)), FontSize = 14, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#334155"), FontFamily = new FontFamily("Segoe UI, sans-serif"),
        });
        var headerBlock = headerStack;

        // Build the flow blocks once, measure each at content width, then
        // pour them into pages, so a day block never carries its cards onto
        // the next page.
        var blocks = new List<Control> { headerBlock };
        var weekFlow = new StackPanel();
        PaintWeek(weekFlow, from, data);        // each day becomes a block
        var weekBlocks = weekFlow.Children.OfType<Control>().ToList();
        foreach (var child in weekBlocks)
        {
            // Each day block is detached from weekFlow before being added to a page column,
            // because an Avalonia control can have only one parent.
            weekFlow.Children.Remove(child);
            child.Width = inner;                // day blocks flow to the page width
            child.Margin = new Thickness(0);    // page spacing acts as the gap now
            blocks.Add(child);
        }

        var pages = new List<Border>();
        StackPanel? column = null;              // the visible page's content column
        Border? page = null;
        double used = 0;

        void NewPage()
        {
            column = new StackPanel { Width = inner, Spacing = 12, Margin = new Thickness(40, 40, 40, 0) };
            var content = new Grid();
            content.Children.Add(column);
            content.Children.Add(new Border
            {
                Height = 40, VerticalAlignment = VerticalAlignment.Bottom,
                Background = BrushOf("#111827"),
                Child = new TextBlock
                {
                    Text = $"Page {pages.Count + 1}", FontSize = 9, Foreground = BrushOf("#FFFFFF"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(40, 0),
                },
            });
            page = new Border { Width = inner + 80, Height = 1056, Background = BrushOf("#FFFFFF"), Child = content };
            pages.Add(page);
            used = 0;
        }

        foreach (var block in blocks)
        {
            block.Width = inner;
            // Measuring with unbounded height gives the block's natural height. The floor of 1
            // keeps an empty block from measuring as zero.
            block.Measure(new Size(inner, double.PositiveInfinity));
            double height = Math.Max(1, block.DesiredSize.Height);
            // Start a page before a block that would overflow, e.g. used 900 + gutter 12 + height
            // 80 = 992 > 976. The used > 0 test means a block is never pushed off an empty page,
            // so no page is left blank.
            if ((page is null) || (used > 0 && used + gutter + height > contentLimit)) NewPage();
            // A single block taller than 976 gets a page of its own, stretched to keep the 40 top
            // margin and 40 footer: a 1200-high block gives a 1280-high page.
            if (height > contentLimit && used == 0 && page is not null)
                page.Height = 80 + height;              // one huge block: the sheet grows alone
            column!.Children.Add(block);
            // The gutter only counts between blocks, matching the column's Spacing of 12.
            used += (used > 0 ? gutter : 0) + height;
        }
        // Guarantees at least one page is returned.
        if (pages.Count == 0) NewPage();
        return pages;
    }

    // Mount a screen over the window: one sheet of work at a time. Wide
    // windows get a centred dialog card over a dimmed backdrop that closes
    // on an outside click; narrow windows get the screen filling the window.
    private void MountSchedule(Control screen)
    {
        // Without an overlay the screen falls back to an ordinary sheet.
        if (_overlay is null) { ShowSheet(screen, 440); return; }
        // Any open popup is closed first so it doesn't float above the new screen.
        if (_pop is not null) { _pop.IsOpen = false; _pop.Child = null; }

        bool dialog = Bounds.Width >= 760;
        var host = new Grid
        {
            Background = dialog ? new SolidColorBrush(Color.Parse("#990F172A"), 1) : Brushes.Transparent,
        };
        Control body;
        if (dialog)
        {
            var card = new Border
            {
                Width = Math.Min(440, Math.Max(320, Bounds.Width - 48)),
                Height = Math.Min(860, Math.Max(520, Bounds.Height - 48)),
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                CornerRadius = new CornerRadius(22), ClipToBounds = true,
                Background = BrushOf("#E8EDF5"),
                BoxShadow = BoxShadows.Parse("0 18 40 0 #66000000"),
                Child = screen,
            };
            // Only presses on the backdrop itself close the screen. Presses inside the card have a
            // different source.
            host.PointerPressed += (_, e) => { if (e.Source == host) { e.Handled = true; CloseSchedule(); } };
            body = card;
        }
        else
        {
            var card = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = BrushOf("#E8EDF5"),
                Child = screen,
            };
            body = card;
        }
        host.Children.Add(body);
        // The host now paints the dim backdrop. CloseSchedule restores the overlay's own
        // background.
        _overlay.Background = null;                 // outside clicks reach the host
        _overlay.Children.Clear();
        _overlay.Children.Add(host);
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
    }

    private void CloseSchedule()
    {
        if (_overlay is null) return;
        _overlay.IsVisible = false;
        _overlay.Children.Clear();
        _overlay.Background = new SolidColorBrush(Color.Parse("#66000000"), 1);
    }

    // the staff-editor form — add AND edit, one renderer serving both modes.
    // The SSN is never shown: blank keeps what's saved.
    private void OpenStaffEditor(JsonElement Profile)
    {
        TextBox Box(string text, string mark) => new() { Text = text, Watermark = mark, MinHeight = 32 };
        // An id of 0 marks add mode: no profile object was passed.
        int StaffId = Profile.ValueKind == JsonValueKind.Object ? JsonFields.I(Profile, "id") : 0;
        TextBox first = Box(ReadField("first"), "First name"), last = Box(ReadField("last"), "Last name"),
                title = Box(ReadField("title"), "Title"), email = Box(ReadField("email"), "Email"),
                phone = Box(ReadField("phone"), "Phone"), address = Box(ReadField("address"), "Address"),
                DateOfBirthBox = Box(ReadField("date_of_birth"), "Birth date YYYY-MM-DD"),
                hire = Box(ReadField("hire_date"), "Hire date YYYY-MM-DD"),
                EmergencyContactNameBox = Box(ReadField("emergency_contact_name"), "Emergency contact"),
                EmergencyContactPhoneBox = Box(ReadField("emergency_contact_phone"), "Emergency phone"),
                rate = Box(Profile.ValueKind == JsonValueKind.Object ? JsonFields.D(Profile, "pay_rate").ToString("0.00", CultureInfo.InvariantCulture) : "0", "Pay rate"),
                color = Box(ReadField("color").Length > 0 ? ReadField("color") : "#8B5CF6", "#RRGGBB"),
                notes = new TextBox { Text = ReadField("notes"), Watermark = "Notes", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64 };
        ComboBox Combo(string[] items, string sel)
        {
            var c = new ComboBox { ItemsSource = items, SelectedItem = sel, MinHeight = 32 };
            return c;
        }
        var status = Combo(new[] { "Active", "Inactive", "On Leave" }, ReadField("status").Length > 0 ? ReadField("status") : "Active");
        var EmploymentTypeCombo = Combo(new[] { "Hourly", "1099" }, ReadField("employment_type").Length > 0 ? ReadField("employment_type") : "Hourly");
        var SsnBox = Box("", "SSN — leave blank to keep the saved number");
        var clear = new CheckBox { Content = "Clear saved SSN", IsChecked = false };
        var pass = new TextBox { Watermark = "Login password — leave blank to keep it", PasswordChar = '•' };
        var mates = new TextBox
        {
            Text = string.Join(",", JsonFields.List(Profile, "preferred_ids").Select(x => x.ValueKind == JsonValueKind.Number ? x.GetInt32().ToString() : x.ToString())),
            Watermark = "Pairs with — staff ids, comma separated",
        };
        // A local function, so it can be called above its declaration.
        string ReadField(string k) => Profile.ValueKind == JsonValueKind.Object ? JsonFields.S(Profile, k) : "";

        // The save is the desktop_api editor's (StaffEditorState, MainWindow.PropertiesAndStaffEditor.cs): staff op=save, then the
        // board again; the live watch restarts after it.
        var editor = new StaffEditorState
        {
            Owner = this, StaffId = StaffId, Profile = Profile, first = first, last = last, title = title, email = email, phone = phone,
            address = address, DateOfBirthBox = DateOfBirthBox, hire = hire, EmergencyContactNameBox = EmergencyContactNameBox,
            EmergencyContactPhoneBox = EmergencyContactPhoneBox, rate = rate, color = color, notes = notes, status = status,
            EmploymentTypeCombo = EmploymentTypeCombo, SsnBox = SsnBox, clear = clear, pass = pass, mates = mates,
        };
        var save = DeskBtn("Save", "#7C3AED", async () =>
        {
            await editor.SaveAsync();
            _ = RestartRealtimeAsync();
        });

        var col = new StackPanel { Spacing = 6 };
        col.Children.Add(FieldCap("Name")); col.Children.Add(first); col.Children.Add(last);
        col.Children.Add(FieldCap("Job")); col.Children.Add(title); col.Children.Add(status); col.Children.Add(EmploymentTypeCombo); col.Children.Add(rate); col.Children.Add(color);
        col.Children.Add(FieldCap("Contact")); col.Children.Add(email); col.Children.Add(phone); col.Children.Add(address);
        col.Children.Add(FieldCap("Dates")); col.Children.Add(DateOfBirthBox); col.Children.Add(hire);
        col.Children.Add(FieldCap("Emergency")); col.Children.Add(EmergencyContactNameBox); col.Children.Add(EmergencyContactPhoneBox);
        col.Children.Add(FieldCap("Secure")); col.Children.Add(SsnBox); col.Children.Add(clear); col.Children.Add(pass);
        col.Children.Add(FieldCap("Pairs with")); col.Children.Add(mates);
        col.Children.Add(FieldCap("Notes")); col.Children.Add(notes);
        col.Children.Add(save);
        var scroll = new ScrollViewer { Content = col, MaxHeight = 640 };
        ShowSheet(scroll, 460);
    }
}
