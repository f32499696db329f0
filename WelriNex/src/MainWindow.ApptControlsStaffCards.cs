using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The Job Details floater — a plain read-only work-order card.  A field
    /// with no data is simply left out.  One Close button at the bottom.
    /// </summary>
    private void OpenWorkOrder(JsonElement job)
    {
        var body = new StackPanel { Spacing = 4 };
        void AddDetailRow(string k, string v)
        {
            // Every row goes through this check, so an empty field never gets a label pill.
            if (v.Length == 0) return;                      // no data -> no box
            body.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("130,*"),
                Margin = new Thickness(0, 2),
                Children =
                {
                    Pill(k, "#6B7280", "#F3F4F6"),
                    new TextBlock { Text = v, Foreground = BrushOf("#111827"),
                        FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                },
            });
        }
        var title = new TextBlock { Text = "Work order", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = BrushOf("#065F46") };
        AddDetailRow("Customer", JsonFields.S(job, "name"));
        AddDetailRow("Phone", JsonFields.S(job, "phone"));
        // Only the non-empty address parts are joined. Example: street and city alone give "12 Oak
        // St, Springfield".
        AddDetailRow("Address", string.Join(", ", new[] { JsonFields.S(job, "address"), JsonFields.S(job, "city"), JsonFields.S(job, "state"), JsonFields.S(job, "zip") }.Where(s => s.Length > 0)));
        // This text always contains the three spaces, so the When row appears even with no date or
        // time. The end time is appended only when present.
        AddDetailRow("When", $"{Pretty(JsonFields.S(job, "date"))}   {JsonFields.S(job, "time")}"
            + (JsonFields.S(job, "end").Length > 0 ? $" – {JsonFields.S(job, "end")}" : ""));
        AddDetailRow("Service", JsonFields.S(job, "service"));
        AddDetailRow("Team", JsonFields.S(job, "provider"));
        var _price = JsonFields.D(job, "price");
        // A zero or negative price is left off the card.
        if (_price > 0) AddDetailRow("Price", Money(_price));
        AddDetailRow("Access", JsonFields.S(job, "access"));
        AddDetailRow("Notes",  JsonFields.S(job, "notes"));
        var close = Solid("Close", "#059669");
        close.Click += (_, _) => ClosePop();
        var hold = new StackPanel { Spacing = 8 };
        hold.Children.Add(title); hold.Children.Add(body); hold.Children.Add(close);
        ShowSheet(hold, 640);
    }

    /// <summary>
    /// The label for a stored frequency value.  An unknown value is shown as
    /// stored; an empty one asks for a pick.
    /// </summary>
    private static string FreqLabel(string v) => v switch
    {
        "weekly"      => "Every Week",
        "every2weeks" => "Every 2 Weeks",
        "every3weeks" => "Every 3 Weeks",
        "every4weeks" => "Every 4 Weeks",
        "monthly"     => "Every Month",
        "every2months"=> "Every 2 Months",
        _             => v.Length == 0 ? "Select frequency" : v,
    };

    // ------------------------------------------------ the availability editor

    // Empty date and times fall back to the job's own date, time and end (OpenEditModal).
    private void OpenEditor(JsonElement job, string ymd = "", string startText = "", string endText = "")
    {
        OpenEditModal(job, ymd, startText, endText);
    }
    /// <summary>Date box content: a real yyyy-MM-dd.  A calendar pick comes
    /// back that way already; a typed date gets normalised; anything else
    /// falls back to the given value.</summary>
    private static string Ymd(string raw, string fallback)
    {
        var s = (raw ?? "").Trim();
        // The regex checks only the shape, so an already-ISO value is returned untouched and never
        // goes through DateTime parsing.
        if (Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$")) return s;
        // A typed date is read under the current culture, so day/month order follows the machine's
        // settings. Null or blank input fails the parse and returns the fallback.
        return DateTime.TryParse(s, out var d) ? d.ToString("yyyy-MM-dd") : fallback;
    }
    /// <summary>Start + minutes -> finish, in the 12-hour form.  A start that
    /// will not parse counts as 9 AM today.</summary>
    private static string AddMinutes(string start, int mins)
    {
        // The fallback start comes from DateTime.Today, so it is 9 AM on the current day.
        if (!DateTime.TryParse(start, out var t)) t = DateTime.Today.AddHours(9);
        // Invariant culture keeps the AM/PM marker in English. The result wraps past midnight,
        // e.g. "9:30 AM" + 90 gives "11:00 AM" and "11:30 PM" + 60 gives "12:30 AM".
        return t.AddMinutes(mins).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }


    /// <summary>Minutes between two 12-hour times, or 0 when either will not
    /// parse.  Today is used for both so only the wall-clock part matters;
    /// across midnight lands in the 0..1440 range rather than going negative.</summary>
    private static int MinutesBetween(string start, string end)
    {
        if (!DateTime.TryParse(start, out var a) || !DateTime.TryParse(end, out var b)) return 0;
        // Time-only strings parse onto the same date, so a range that crosses midnight comes out
        // negative here.
        var m = (b - a).TotalMinutes;
        // Example: "10:00 PM" to "1:30 AM" is -1230, and adding 1440 gives 210.
        if (m < 0) m += 1440;                       // crossed midnight
        // This can only exceed 1440 when the parsed strings carry different dates. Such a gap
        // reports 0, the same as an unparseable time.
        return m > 1440 ? 0 : (int)Math.Round(m);
    }

    /// <summary>Every appointment box, put through the same recipe once:
    /// a fixed height, a border in the rim colour, a generous corner and a
    /// side pad.</summary>
    private static TextBox ApptBox(string watermark, string text) => new()
    {
        Watermark   = watermark,
        Text        = text,
        Height      = CalSlot,
        BorderBrush = BrushOf("#CBD5E1"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding     = new Thickness(8, 0),    // horizontal only: lets the box center its own text
    };

    private static Button Solid(string label, string color)
    {
        var fill = BrushOf(color);                          // one source for both states
        var b = new Button
        {
            Classes   = { "ink" } /* dark border reads on any fill */,
            // bold manually so no styling miss downgrades it.
            Content = new TextBlock { Text = label, Foreground = Brushes.White, FontWeight = FontWeight.Bold },
            Background = fill,
            BorderBrush = BrushOf("#0F172A"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor   = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
        };
        var hover = BrushOf(Lift(color));                   // ONE-time brush, not one per pointer event
        // These handlers overwrite Background on every enter and exit. A background set elsewhere
        // on this button lasts only until the pointer next leaves it.
        b.PointerEntered += (_, _) => b.Background = hover;
        b.PointerExited  += (_, _) => b.Background = fill;
        return b; }

    /// <summary>The same tone one notch lighter — Solid's hover step.</summary>
    private static string Lift(string hex)
    {
        // Each channel rises by 28 and is capped at 255. Example: "#059669" gives "#21B285".
        byte Up(byte v) => (byte)Math.Min(255, v + 28);
        // Color.Parse throws on text it cannot read, so Solid must only be handed parseable
        // colours.
        var c = Color.Parse(hex);
        // The output is always six hex digits, so any alpha in the input is dropped from the hover
        // colour.
        return $"#{Up(c.R):X2}{Up(c.G):X2}{Up(c.B):X2}";
    }

    private static Button Chip(string label, bool on) => new()
    {
        Content = new TextBlock { Text = label, Foreground = on ? Brushes.White : BrushOf("#111827"), FontWeight = FontWeight.SemiBold, FontSize = 11 },
        Background = on ? BrushOf("#6D28D9") : Brushes.White,
        BorderBrush = BrushOf("#111827"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 4),
        Margin = new Thickness(0, 0, 6, 6),
        Cursor   = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
    };

    private static void PaintChoice((Button card, TextBlock radio) choice, bool on)
    {
        // These colours and glyphs must stay in step with the ones Choice sets at construction, or
        // a repainted tile won't match a fresh one.
        choice.card.BorderBrush = BrushOf(on ? "#6D28D9" : "#E5E7EB");
        choice.card.Background  = on ? BrushOf("#F5F3FF") : Brushes.White;
        choice.radio.Text       = on ? "●" : "○";
        choice.radio.Foreground = BrushOf(on ? "#6D28D9" : "#CBD5E1");
    }

    /// <summary>A radio-style tile for the on-site payment choice.</summary>
    private static (Button card, TextBlock radio) Choice(string title, string hint, bool on)
    {
        var radio = new TextBlock
        {
            Text = on ? "●" : "○",
            FontSize = 16,
            Foreground = BrushOf(on ? "#6D28D9" : "#CBD5E1"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var card = new Button
        {
            Background = on ? BrushOf("#F5F3FF") : Brushes.White,
            BorderBrush = BrushOf(on ? "#6D28D9" : "#E5E7EB"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    radio,
                    new StackPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111827"), FontSize = 13 },
                            new TextBlock { Text = hint, FontSize = 11, Foreground = BrushOf("#6B7280") },
                        },
                    },
                },
            },
        };
        return (card, radio);
    }

    /// <summary>An access flag with its toggle anchored to the right edge.</summary>
    private static (Border col, CheckBox toggle) Flag(string label, string bg, string ink, bool on)
    {
        var toggle = new CheckBox
        {
            IsChecked = on,
            Foreground = Brushes.White,
        };
        var col = new Border
        {
            Background = BrushOf(bg),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 4),
            Height = 32,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock { Text = label, Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
                    toggle,
                },
            },
        };
        // The toggle must sit in column 1 (the Auto column) so the label takes the remaining width
        // and the box stays at the right edge.
        Grid.SetColumn(toggle, 1);
        return (col, toggle);
    }

    private static StackPanel Stack(Control a, Control b) => new StackPanel { Spacing = 4, Children = { a, b } };

    // ------------------------------------------------------- staff management

    private static bool AssignedOnRoster(JsonElement s)
    {
        // An id below 1 means no saved staff record, so the person is left off the roster.
        if (JsonFields.I(s, "id") < 1) return false;             // no staff sheet on file
        if (!JsonFields.B(s, "active")) return false;            // inactive
        // Both status fields are checked, and either one alone can exclude the person.
        foreach (var f in new[]{"status", "employment_status"})
        { var st = ScheduleKey(JsonFields.S(s, f)); if (st is "inactive" or "archived" or "terminated") return false; }
        return true;
    }

    /// <summary>The stripe a row gets — the name's work-order color straight
    /// off the roster.  A blank or malformed color falls back to the default
    /// cleaner color #7C3AED.</summary>
    private static string AssignedColor(string raw)
    {
        var c = (raw ?? "").Trim();
        if (c.Length == 0) return "#7C3AED";
        if (c[0] != '#') c = "#" + c;
        // The length counts the leading '#', so "#abc", "#aabbcc" and "#aabbccdd" pass. Example:
        // "abc" becomes "#abc", while "12345" becomes "#12345" (length 6) and gets the default.
        bool ok = c.Length is 4 or 7 or 9 && c.Skip(1).All(ch => Uri.IsHexDigit(ch));
        return ok ? c : "#7C3AED";
    }

    /// <summary>One person row for the board — a solid-filled row, never a list. A click opens the
    /// person's schedule, or in a picker runs its pick instead.</summary>
    private Button AssignedRow((int id, string name, string sub, string phone, string color) person, string stripe, Func<Task>? pick = null)
    {
        var subs = new List<string>();
        if (person.sub.Length > 0) subs.Add(person.sub);
        if (person.phone.Length > 0) subs.Add(Phone(person.phone));
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 8, 8, 8), Children =
        {
            new TextBlock { Text = person.name, FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
        } };
        if (subs.Count > 0) info.Children.Add(new TextBlock { Text = string.Join("  ·  ", subs), FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var row = new Grid { MinHeight = 72, ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children =
        {
            info,
            new TextBlock { Text = Ico('\uE76C'), FontFamily = IconFont, FontSize = 22, Foreground = BrushOf("#64748B"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) }.Also(t => Grid.SetColumn(t, 1)),
        } };
        return new Button { Classes = { "quiet" }, MinHeight = 72, Padding = new Thickness(0), Background = BrushOf(stripe),
            BorderBrush = BrushOf(person.color), BorderThickness = new Thickness(10, 0, 0, 0), CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center, ClipToBounds = true,
            Content = row,
        }.Also(b => { var id = person.id; var name = person.name; b.Click += async (_, _) => await Guard(pick ?? (() => OpenStaffSchedule(id, name))); });
    }

    /// <summary>One staff member as a card: a round colour badge with the
    /// initials on the left, and beside it the name, the status/type pills,
    /// title, email, phone, emergency contact, pairs and the masked SSN,
    /// followed by the card's action buttons.</summary>
    private Border StaffCard(JsonElement s)
    {
        TextBlock Line(string color, string text)
            => new TextBlock
            {
                Text = text, FontSize = 12, Foreground = BrushOf(color),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };

        // A missing colour falls back to #8B5CF6 for the badge.
        var color = JsonFields.S(s, "color"); if (color.Length == 0) color = "#8B5CF6";
        var name = JsonFields.S(s, "name");
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // An active person always shows "Active". Otherwise the raw status text is shown, and
        // StaffPill turns an empty one into a dash.
        meta.Children.Add(StaffPill(JsonFields.B(s, "active") ? "Active" : JsonFields.S(s, "status"), JsonFields.B(s, "active") ? "#065F46" : "#9F1239", JsonFields.B(s, "active") ? "#D1FAE5" : "#FFE4E6"));
        meta.Children.Add(StaffPill(JsonFields.S(s, "employment_type"), "#5B21B6", "#EDE9FE"));

        var facts = new StackPanel { Spacing = 3 };
        facts.Children.Add(new TextBlock { Text = name, FontWeight = FontWeight.Bold, FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        facts.Children.Add(meta);   // status + role, tight under the name
        if (JsonFields.S(s, "title").Length > 0)
            facts.Children.Add(Line("#334155", JsonFields.S(s, "title")));
        if (JsonFields.S(s, "email").Length > 0)
            facts.Children.Add(Line("#1D4ED8", JsonFields.S(s, "email")));
        if (JsonFields.S(s, "phone").Length > 0)
            facts.Children.Add(Line("#334155", Phone(JsonFields.S(s, "phone"))));
        // Name and phone are joined and trimmed, so the line appears when either part is present.
        var emergency = (JsonFields.S(s, "emergency_contact_name") + " " + JsonFields.S(s, "emergency_contact_phone")).Trim();
        if (emergency.Length > 0)
            facts.Children.Add(Line("#64748B", $"Emergency {emergency}"));
        if (JsonFields.S(s, "pairs").Length > 0)
            facts.Children.Add(Line("#6D28D9", JsonFields.S(s, "pairs")));
        facts.Children.Add(Line("#111827", $"SSN {JsonFields.S(s, "ssn_masked")}"));
        var id = JsonFields.I(s, "id");
        // bar is assigned below before the first AddDashLink call. The local function captures it,
        // and every call must come after that assignment.
        WrapPanel bar;
        void AddDashLink(string label, Func<Task> act)
        {
            var b = Solid(label, "#6D28D9");
            // The handler is async void, so a throw would escape it. Errors are caught and shown
            // as an error sheet posted to the UI thread.
            b.Click += async (_, _) => { try { await act(); } catch (Exception ex) { Avalonia.Threading.Dispatcher.UIThread.Post(() => Toast(ex.Message, true)); } };
            bar.Children.Add(b);
        }
        bar = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The card's actions open the desktop_api staff sheets: availability (MainWindow.StaffAvailabilityColdCall.cs), the week
        // schedule (MainWindow.StaffSchedulePages.cs), the staff editor (MainWindow.StaffSchedulePages.cs) and remove (MainWindow.LiveRefresh.cs).
        AddDashLink("Availability", () => OpenStaffAvailability(id, name));
        string staffName = name; int staffId = id;
        AddDashLink("Schedule", () => OpenStaffSchedule(staffId, staffName));
        AddDashLink("Edit", () => { OpenStaffEditor(s); return Task.CompletedTask; });
        AddDashLink("Remove", () => RemoveStaff(id, name));
        facts.Children.Add(bar);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("44,*"), Margin = new Thickness(0, 0, 0, 6) };
        layout.Children.Add(new Border
        {
            Width = CalSlot, Height = CalSlot, CornerRadius = new CornerRadius(18), Background = BrushOf(color),
            Child = new TextBlock { Text = JsonFields.S(s, "initials"), Foreground = Brushes.White, FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        Grid.SetColumn(facts, 1);
        layout.Children.Add(facts);

        return new Border
        {
            Width = 280, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(12),
            Background = Brushes.White, BorderBrush = BrushOf("#D1D5DB"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(16),
            Child = layout,
        };
    }

    /// <summary>Little tag for a staff member's type/status.</summary>
    private static Border StaffPill(string text, string fg, string bg) => new Border
    {
        Background = BrushOf(bg), CornerRadius = new CornerRadius(999), Padding = new Thickness(8, 1),
        Child = new TextBlock { Text = text.Length > 0 ? text : "—", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf(fg) },
    };
}

// x.Also(f) runs f on x and hands x back, so a control can be finished inside an initializer.
internal static class AlsoExtension
{
    public static T Also<T>(this T x, Action<T> act)
    {
        act(x);
        return x;
    }
}
