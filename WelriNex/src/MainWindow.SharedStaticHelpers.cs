using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Microsoft.Win32;

namespace WelriNex;

public partial class MainWindow : Window
{
    private void CloseSticky()
    {
        // Margin and clipping are reset along with the children so the next content shown in the
        // overlay starts from the default placement, not the previous one's offset.
        if (_overlay == null) return;
        _overlay.IsVisible = false;
        _overlay.Children.Clear();
        _overlay.Margin = new Thickness(0);
        _overlay.ClipToBounds = false;
    }
    private static FontFamily FontFamilyFor(string key)
    {
        // Checks run in this order, so a key holding both "Mono" and "Inter" gets the monospace
        // stack. Any unmatched key falls back to Georgia.
        if (key.Contains("Courier", StringComparison.OrdinalIgnoreCase) || key.Contains("Mono", StringComparison.OrdinalIgnoreCase))
            return new FontFamily("Courier New, Consolas, monospace");
        if (key.Contains("Inter", StringComparison.OrdinalIgnoreCase))
            return new FontFamily("Inter, Segoe UI, sans-serif");
        if (key.Contains("Segoe", StringComparison.OrdinalIgnoreCase) || key.Contains("system", StringComparison.OrdinalIgnoreCase))
            return new FontFamily("Segoe UI, Inter, sans-serif");
        return new FontFamily("Georgia, serif");
    }

    private async Task OpenPayroll() => await OpenScreen("payroll");

    private static readonly string[] AssignedStripes =
        { "#FFF7ED", "#F0FDF4", "#EFF6FF", "#F5F3FF", "#FDF2F8", "#F0FDFA", "#FEFCE8" };
    /// <summary>
    /// Seven tones whose background colours match AssignedStripes entry for entry; keep the two
    /// tables in the same order and length.
    /// </summary>
    private static readonly (string Band, string Header, string Ink)[] ScheduleTones =
    {
        ("#FFF7ED", "#FFEDD5", "#9A3412"),
        ("#F0FDF4", "#DCFCE7", "#166534"),
        ("#EFF6FF", "#DBEAFE", "#1E40AF"),
        ("#F5F3FF", "#EDE9FE", "#5B21B6"),
        ("#FDF2F8", "#FCE7F3", "#9D174D"),
        ("#F0FDFA", "#CCFBF1", "#115E59"),
        ("#FEFCE8", "#FEF9C3", "#854D0E"),
    };

    private async Task OpenNewStaffEditor()
    {
        OpenStaffEditor(default);
        await Task.CompletedTask;
    }

    private static readonly FontFamily FaSolid =
        new("avares://WelriNex/Assets/Fonts/fa-solid-900.ttf#Font Awesome 6 Free Solid");

    private static readonly string[] PhoneTypes =
    {
        "Mobile", "Mobile — don't text", "Home", "Work", "Office", "Spouse",
        "Emergency", "Billing", "Landline", "Fax", "Other",
    };

    /// <summary>
    /// Shared client so connections are reused; a request fails after 12 seconds.
    /// </summary>
    private static readonly HttpClient MapHttp = new() { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// Labels and screens are not one to one: "Invoices" and "Weekly budget" both open
    /// "accounting", while "Accounting" opens "books". The label is the bold title, the hint the
    /// grey subtitle, and the screen the value passed to ShowScreenAsync.
    /// </summary>
    private static readonly (string label, string screen, string hint)[] MoreModules =
    {
        ("Assigned Schedule", "assigned", "Tap your name for the next 7 days"),
        ("Accounting", "books", "Cash, bank, and the books"),
        ("Invoices", "accounting", "Invoices and payments"),
        ("Weekly budget", "accounting", "Budget stays with accounting"),
        ("Bookings", "bookings", "Portal requests"),
        ("Checklists", "checklists", "Job templates"),
        ("Collections", "collections", "Open balances"),
        ("Competition research", "competition", "Market notes"),
        ("Dispatch", "dispatch", "Today's run"),
        ("Estimates", "estimates", "Quotes"),
        ("Gift cards", "giftcards", "Cards on file"),
        ("Help", "help", "Staff articles"),
        ("Marketing", "marketing", "Lead sources"),
        ("Payment log", "payments", "Money received"),
        ("Reports", "reports", "Revenue figures"),
        ("Reviews", "reviews", "Review requests"),
        ("Sales", "sales", "Leads pipeline - Mac-first CRM"),
        ("Service quality", "quality", "Quality follow-up"),
        ("Settings", "settings", "Company profile"),
        ("Website", "website", "Public site profile"),
        ("SMS monitor", "sms", "Texts in and out"),
        ("Staff", "staff", "Office users"),
        ("Payroll", "payroll", "Pay runs"),
        ("System mon", "sysmon", "Host, backup, restore"),
        ("Work orders", "workorders", "Printed jobs"),
    };

    private static readonly FontFamily IconFont = new("Segoe MDL2 Assets, Segoe Fluent Icons, Segoe UI Symbol");
    /// <summary>
    /// Keys compare ignoring case, so "#fff" and "#FFF" share one brush.
    /// </summary>
    private static readonly Dictionary<string, IBrush> _brushCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Bitmap> _wxArt = new();
    private static readonly object PictureLock = new();
    private static readonly HttpClient WebPictures = CreateWebPictures();
    private static readonly Dictionary<string, Bitmap> PictureCache = new();
    private static readonly Queue<string> PictureOrder = new();
    private static readonly Dictionary<string, (byte[] street, byte[] map)> PlaceMem = new();
    private static readonly FontFamily Mono = new("Consolas, DejaVu Sans Mono, monospace");
    private static readonly string[] StickyColors =
    {
        "#fefce8", "#fce7f3", "#dbeafe", "#d1fae5", "#fef3c7", "#e0e7ff", "#f3e8ff", "#fed7aa",
        "#ffe4e6", "#ffedd5", "#fef9c3", "#ecfccb", "#a7f3d0", "#ccfbf1", "#e0f2fe",
    };

    internal static TextBox CreateTextBox(string text, string mark)
    {
        var box = new TextBox { Text = text, Watermark = mark };
        box.MinHeight = 32;
        return box;
    }

    // Rounded button with an optional border.
    internal static Button CreateButton(string text, string bg, string fg, string border,
        double w, double h, double size, Action go)
    {
        var b = new Button();
        b.Classes.Add("quiet");
        // A positive width fixes the size. Zero or less gives NaN, so the button sizes to its text
        // with 12 px side padding and a smaller corner radius.
        b.Width = w > 0 ? w : double.NaN;
        b.Height = h;
        b.MinWidth = 0;
        b.MinHeight = h;
        b.Padding = new Thickness(w > 0 ? 0 : 12, 0);
        b.Background = BrushOf(bg);
        // An empty border string means no outline: transparent brush and zero thickness.
        b.BorderBrush = border.Length > 0 ? BrushOf(border) : Brushes.Transparent;
        b.BorderThickness = new Thickness(border.Length > 0 ? 1 : 0);
        b.CornerRadius = new CornerRadius(w > 0 ? 14 : 10);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        b.VerticalContentAlignment = VerticalAlignment.Center;
        b.Cursor = new Cursor(StandardCursorType.Hand);
        b.Content = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(fg),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Marking the click handled keeps it from also reaching handlers on parent controls.
        b.Click += (_, e) => { e.Handled = true; go(); };
        return b;
    }

    private struct ColumnLayoutState { public StackPanel column; public double inner; public Border page; public List<Border> pages; public double used; }
    private struct PdfWriterState { public System.IO.Stream Stream; public long[] offsets; }

    private static void StartNewPage(ref ColumnLayoutState p)
    {
        // The page's 40 px padding on each side leaves 736 x 976 px for the column.
        p.column = new StackPanel { Spacing = 12, Width = p.inner, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Stretch };
        // 96 dpi preview surface: 8.5in x 11in (816 x 1056 px)
        p.page = new Border { Width = 816, Height = 1056, Background = BrushOf("#E8EDF5"), Padding = new Thickness(40), Child = p.column };
        p.pages.Add(p.page);
        // Height accounting restarts for the fresh page.
        p.used = 0;
    }

    // PDF objects are numbered blocks:
    // within block i: 3+3i = page, 4+3i = content, 5+3i = resources.
    internal static int PageObjectId(int i) => 3 + i * 3;
    /// <summary>
    /// Example: page 0 uses objects 3, 4, 5 and page 1 uses 6, 7, 8. Ids below 3 are never given to
    /// a page.
    /// </summary>
    internal static int ContentObjectId(int i) => 4 + i * 3;
    internal static int ResourcesObjectId(int i) => 5 + i * 3;

    private static void WriteAscii(string s, ref PdfWriterState w)
    {
        // ASCII encoding turns any non-ASCII character into '?', so only ASCII text survives into
        // the PDF.
        var b = System.Text.Encoding.ASCII.GetBytes(s);
        w.Stream.Write(b, 0, b.Length);
    }

    private static void BeginObject(int id, ref PdfWriterState w)
    {
        // The offset is taken before the "N 0 obj" header is written, because the PDF
        // cross-reference table points at the header's first byte. offsets must have room for id.
        w.offsets[id] = w.Stream.Position;
        WriteAscii(id + " 0 obj\n", ref w);
    }

    /// <summary>
    /// Any other key, null included, reads as "All".
    /// </summary>
    internal static string AgingBucketLabel(string b) => b switch
    {
        "current" => "Current",
        "30" => "1–30 days",
        "60" => "31–60 days",
        "90" => "61–90 days",
        "90plus" => "90+ days",
        _ => "All",
    };

    /// <summary>
    /// Rows with no invoice get the taller height, 84 px against 56.
    /// </summary>
    private static double RowHeight(CollLine line) => line.NoInvoice ? 84 : 56;

    // The collections statement's options: the end-date box and balance ticks (at depth 0 the plain ones,
    // deeper the "proposed" ones), the values they last gave, and whether a PDF was asked for.
    private TextBox fEnd;
    private CheckBox cBalance;
    private CheckBox cbEnd;
    private CheckBox cbBalance;
    private DateTimeOffset? _statementEnd;
    private bool _statementBalance;
    private int _statementDepth;
    private DateTimeOffset? _statementProposedEnd;
    private bool _statementProposedBalance;
    private bool _wantPdf;

    private async Task StartAsync()
    {
        // An end date that does not parse leaves the previous _statementEnd in place.
        if (DateTimeOffset.TryParse(fEnd?.Text, out var d)) _statementEnd = d;
        _statementBalance = cBalance?.IsChecked == true;

        // At depth 0 any proposed values are cleared. Deeper, a proposed end is set only when its
        // box is ticked and the date parses; otherwise the earlier proposal stays.
        if (_statementDepth == 0)
        {
            _statementProposedEnd = null;
            _statementProposedBalance = false;
        }
        else
        {
            if (cbEnd?.IsChecked == true && DateTimeOffset.TryParse(fEnd?.Text, out var be))
                _statementProposedEnd = be;
            if (cbBalance != null) _statementProposedBalance = cbBalance.IsChecked == true;
        }

        // The PDF flag is cleared before reopening, so this opens the screen rather than producing
        // a PDF.
        _wantPdf = false;

        await OpenScreen("collections", null, null);
    }

    // A desk route query ("route=X&k=v") through MvApi, as JSON text. packettype_save is the packet
    // action's add (as MainWindow.MonthPillsCardHover.cs's Add packet; the name is the packet's title); other routes keep their
    // route on the host. A refusal comes back as {"id": null, "error": ...}, the shape the callers read.
    private async Task<string> P(string query)
    {
        var keys = query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => (object?)Uri.UnescapeDataString(p[1]));
        keys.Remove("route", out var route);
        try
        {
            return ($"{route}" == "packettype_save"
                ? await _api.Call("packet", new() { ["op"] = "add", ["title"] = keys.GetValueOrDefault("name") })
                : await _api.PostApp($"{route}", keys)).GetRawText();
        }
        catch (MvAuthException e) { return JsonSerializer.Serialize(new { id = (int?)null, error = e.Message }); }
    }

    private async Task ShowAddPacketDialog()
    {
        var title = new TextBox { Watermark = "Packet name" };
        title.MinHeight = 34;
        var note = new TextBlock { Foreground = BrushOf("#047857"), TextWrapping = TextWrapping.Wrap };
        var win = DeskWindow("Add packet", 420, 180);
        var add = DeskBtn("Add", "#6D28D9", async () =>
        {
            // The name is URL-escaped; a null text box sends an empty name.
            var t = JsonSerializer.Deserialize<JsonElement>(await P("route=packettype_save&name=" + Uri.EscapeDataString(title.Text ?? "")));
            // A non-null id counts as saved. Anything else keeps the dialog open and shows the
            // returned error or the stock message.
            if (t.Resolve("id").ValueKind != JsonValueKind.Null) { win.Close(); await OpenScreen("marketing"); }
            else note.Text = t.Resolve("error", "Could not add the packet.");
        });
        win.Content = new StackPanel { Margin = new Thickness(16), Spacing = 8, Children = { title, add, note } };
        Pop(win);
        await Task.CompletedTask;
    }

    internal static Border CreateCard(string title, string blurb, Control body) => new()
    {
        Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(14), Padding = new Thickness(14),
        Child = new StackPanel { Spacing = 8, Children =
        {
            new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") },
            new TextBlock { Text = blurb, FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap },
            body,
        } },
    };

    // Closure state for the service suggestions: the query and the matches ranked so far.
    private struct SearchRankState { public string query; public List<string> ranked; }

    private static void FillRankedMatches(IEnumerable<string> src, ref SearchRankState a)
    {
        foreach (var s in src)
        {
            // Empty strings and case-insensitive duplicates of entries already ranked are skipped.
            if (s.Length == 0 || a.ranked.Any(x => x.Equals(s, StringComparison.OrdinalIgnoreCase))) continue;
            // An empty query lets every remaining string through.
            if (a.query.Length > 0 && s.IndexOf(a.query, StringComparison.OrdinalIgnoreCase) < 0) continue;
            a.ranked.Add(s);
            // Stops once the list holds eight names.
            if (a.ranked.Count >= 8) break;
        }
    }

    internal static List<string> ReadDeviceNames()
    {
        var res = new List<string>();
        try
        {
            // The per-user device list is tried first. Every registry error is swallowed, so the
            // method returns an empty list rather than throwing. On non-Windows systems both reads
            // fail into the catch.
            using var par = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices");
            if (par != null) foreach (var n in par.GetValueNames()) { if (!string.IsNullOrWhiteSpace(n)) res.Add(n); }
        }
        catch { }
        // The machine-wide printer key is read only when the per-user list gave nothing.
        if (res.Count == 0)
            try { using var p = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers");
                  if (p != null) res.AddRange(p.GetSubKeyNames()); } catch { }
        return res;
    }

    // One value of an entry form, with its label in small capitals above it.
    internal static Border CreateFieldBox(string label, Control box) => new()
    {
        Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"),
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 4), Margin = new Thickness(4, 0, 0, 0),
        Child = new StackPanel { Spacing = 2, Children =
        {
            new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#6D28D9") },
            box,
        } },
    };

    // A label, a control with an optional suffix, and an amount pulled off to the right.
    internal static Grid CreateAmountRow(string label, Control field, string suffix, string amount, out TextBlock amtBox)
    {
        // The label column takes the leftover width and is right-aligned, so it sits against the
        // field.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        grid.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right,
            Foreground = BrushOf("#4B5563"), Margin = new Thickness(0, 0, 8, 0) });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        row.Children.Add(field);
        if (suffix.Length > 0)
            row.Children.Add(new TextBlock { Text = suffix, VerticalAlignment = VerticalAlignment.Center,
                Foreground = BrushOf("#4B5563") });
        Grid.SetColumn(row, 1);
        grid.Children.Add(row);
        // MinWidth 78 keeps amounts lined up across stacked rows.
        var chip = new TextBlock { Text = amount, FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center, MinWidth = 78, TextAlignment = TextAlignment.Right,
            Foreground = BrushOf("#111827"), Margin = new Thickness(12, 0, 0, 0) };
        // Handed back so the caller can update the amount later without rebuilding the row.
        amtBox = chip;
        Grid.SetColumn(amtBox, 2);
        grid.Children.Add(amtBox);
        return grid;
    }

    private async void HandleClickAsync(object? _, RoutedEventArgs __)
    {
        await OpenScreen(_screen);
    }

    private async Task OpenAccounting()
    {
        await OpenScreen("accounting");
    }

    /// <summary>
    /// Null is treated as empty and matches nothing. Matching ignores case.
    /// </summary>
    internal static bool IsCardPaymentMethod(string m) => (m ?? "").ToLowerInvariant() is "visa" or "amex" or "card" or "mastercard" or "discover" or "stripe" or "square" or "credit" or "diners" or "jcb";
    internal static bool IsTerminalMethod(string m) => (m ?? "").ToLowerInvariant() is "terminal" or "offline_card" or "cc_terminal";
    /// <summary>
    /// Overlaps the other checks: "visa" is both card and electronic, "terminal" is both terminal
    /// and electronic, but "card", "square" and "credit" are not electronic.
    /// </summary>
    internal static bool IsElectronicPaymentMethod(string m) => (m ?? "").ToLowerInvariant() is "other" or "visa" or "amex" or "mastercard" or "discover" or "applepay" or "terminal" or "googlepay" or "stripe" or "fbpay";

    internal static StackPanel CreateLabeledStack(string label, Control body) => new()
    {
        Spacing = 1,
        Children =
        {
            new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#6D28D9") },
            body,
        },
    };

    internal static Border CreateSection(string title, Control inner)
    {
        var card = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0), Padding = new Thickness(12, 8), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            Child = new StackPanel { Spacing = 3, Children =
            {
                new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 2) },
                inner,
            } },
        };
        return card;
    }

    /// <summary>
    /// An empty value shows as a dash so the line never ends bare after the label.
    /// </summary>
    internal static TextBlock CreateInfoLine(string label, string value) =>
        new() { Text = label + "  " + (value.Length > 0 ? value : "—"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
}
