/*
 * Builds the schedule and print views for the main window. ScheduleDay turns one day's visits and
 * time-off entries into a tinted card. SchedulePdf packs pre-rendered JPEG pages into PDF bytes
 * with an exact cross-reference table. PrintRouteSheet and PrintPlain stack up text blocks (for
 * routes, also a snapshot of the dispatch map) and pass them to PrintSheet, which shows them on a
 * white sheet in a preview window with a Print button. OpenStaffForms lists staff forms from an
 * API call, QueueCollections defers collections rendering to background priority, and CollMatch
 * tests a collection line against a search query token by token.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one day card in two parts. The header band holds the weekday, an optional TODAY
    /// badge, a visit-count sub-line and the large day number. The body holds time-off pills, an
    /// empty-day message when there are no visits, and one white row per visit. Null jobs or offs
    /// lists are treated as empty.
    /// </summary>
    private Border ScheduleDay(DateTime day, int index, List<(string Start, string End, string Status, string Service, string Client, string Phone)> jobs, List<(string T, string N)> offs)
    {
        // The tone is picked cyclically, so any non-negative index works; with a seven-entry
        // palette, index 9 would use entry 2.
        var tone = ScheduleTones[index % ScheduleTones.Length];
        // A fixed en-US culture keeps weekday names and digits the same whatever the machine
        // locale is.
        var c = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        var isToday = day.Date == DateTime.Today;
        var jj = jobs ?? new List<(string Start, string End, string Status, string Service, string Client, string Phone)>();
        var oo = offs ?? new List<(string T, string N)>();
        var jc = jj.Count;
        var hasOff = oo.Count > 0;
        // Visits take priority over time off in the sub-line: 0 visits with one off entry gives
        // "Time off", 1 gives "1 visit", 3 gives "3 visits".
        var sub = jc == 1 ? "1 visit" : jc > 1 ? jc + " visits" : hasOff ? "Time off" : "Nothing scheduled";

        // Dated header band: day + big date + sub-line.
        var dowBlock = new TextBlock
        {
            Text = day.ToString("dddd", c).ToUpperInvariant(),
            FontSize = 13,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(tone.Ink),
            LetterSpacing = 0.8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var titleStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleStack.Children.Add(dowBlock);
        if (isToday)
        {
            titleStack.Children.Add(new Border
            {
                Background = BrushOf("#7C3AED"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "TODAY", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
            });
        }
        var dateBlock = new TextBlock
        {
            Text = day.Day.ToString(c),
            FontSize = 32,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(tone.Ink),
            VerticalAlignment = VerticalAlignment.Center,
            FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
        };
        var titleCol = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        titleCol.Children.Add(titleStack);
        titleCol.Children.Add(new TextBlock
        {
            Text = sub,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf(tone.Ink),
        });
        // The title column takes the remaining width, and the day number sits at the right edge in
        // the Auto column.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(titleCol);
        Grid.SetColumn(dateBlock, 1);
        header.Children.Add(dateBlock);

        var body = new StackPanel { Spacing = 8, Margin = new Thickness(10, 8, 10, 10) };
        if (hasOff)
        {
            foreach (var tMulti in oo)
            {
                // Underscores in the type become spaces. For the label, both parts empty gives
                // "Time off", only one non-empty gives that part alone, and both non-empty are
                // joined with a middle dot.
                var raw = (tMulti.T ?? "").Replace('_', ' ').Trim();
                var note = (tMulti.N ?? "").Trim();
                var label = raw.Length == 0 && note.Length == 0 ? "Time off" : note.Length == 0 ? raw : raw.Length == 0 ? note : raw + " · " + note;
                // A corner radius of 999 makes the border a pill whatever its height.
                body.Children.Add(new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(999),
                    Padding = new Thickness(10, 5),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock
                    {
                        Text = label,
                        FontSize = 12,
                        FontWeight = FontWeight.Bold,
                        Foreground = BrushOf("#9F1239"),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                });
            }
        }
        // The empty-day wording and weight depend on whether the day has time off, so a day off
        // reads "No visits on this day off." instead of the plain message.
        if (jc == 0)
        {
            body.Children.Add(new TextBlock
            {
                Text = hasOff ? "No visits on this day off." : "Nothing scheduled",
                FontSize = 14,
                FontWeight = hasOff ? FontWeight.SemiBold : FontWeight.Bold,
                Foreground = BrushOf("#64748B"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        foreach (var j in jj)
        {
            // ScheduleClock's result is used as it comes back. An empty start shows as a dash so
            // the row keeps its time column, while an empty end adds no line at all.
            var startVisit = ScheduleClock(j.Start);
            if (startVisit.Length == 0) startVisit = "—"; // unplanned, never invent a time
            var endVisit = ScheduleClock(j.End);

            var times = new StackPanel { Width = 88, Spacing = 1, VerticalAlignment = VerticalAlignment.Top };
            times.Children.Add(new TextBlock
            {
                Text = startVisit,
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#0F172A"),
                FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
            });
            if (endVisit.Length > 0)
            {
                times.Children.Add(new TextBlock
                {
                    Text = endVisit,
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#64748B"),
                    FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
                });
            }

            var what = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Top };
            // A blank client name falls back to the placeholder "Client" so every row has a
            // heading.
            what.Children.Add(new TextBlock
            {
                Text = j.Client.Trim().Length > 0 ? j.Client.Trim() : "Client",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#0F172A"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
            if (j.Service.Trim().Length > 0)
            {
                what.Children.Add(new TextBlock
                {
                    Text = j.Service.Trim(),
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf(tone.Ink),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            }
            if (j.Phone.Trim().Length > 0)
            {
                what.Children.Add(new TextBlock
                {
                    Text = j.Phone.Trim(),
                    FontSize = 13,
                    Foreground = BrushOf("#475569"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
            }
            // The status is passed through ScheduleKey before it is compared with the four done
            // words; any other status adds no badge.
            var skey = ScheduleKey(j.Status);
            if (skey is "completed" or "finished" or "complete" or "done")
            {
                what.Children.Add(new TextBlock
                {
                    Text = "DONE",
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = BrushOf("#047857"),
                    Margin = new Thickness(0, 2, 0, 0),
                });
            }

            // The columns are a fixed 88 for the times (matching the times panel width), a 10 gap,
            // and the rest for details; times sits in column 0 by default.
            var rowInner = new Grid { ColumnDefinitions = new ColumnDefinitions("88,10,*") };
            rowInner.Children.Add(times);
            what.SetValue(Grid.ColumnProperty, 2);
            rowInner.Children.Add(what);

            body.Children.Add(new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 10),
                Child = rowInner,
            });
        }

        // Today gets a 2-wide purple border, and other days a 1-wide dark border at alpha 0x14
        // (about 8% opacity). ClipToBounds keeps the square-cornered header band inside the
        // rounded card.
        return new Border
        {
            Background = BrushOf(tone.Band),
            BorderBrush = isToday
                ? BrushOf("#7C3AED")
                : new SolidColorBrush(Avalonia.Media.Color.FromArgb(0x14, 0x0F, 0x17, 0x2A)),
            BorderThickness = new Thickness(isToday ? 2 : 1),
            CornerRadius = new CornerRadius(16),
            ClipToBounds = true,
            Child = new StackPanel
            {
                Children =
                {
                    new Border
                    {
                        Background = BrushOf(tone.Header),
                        Padding = new Thickness(12, 8),
                        Child = header,
                    },
                    body,
                },
            },
        };
    }

    /// <summary>
    /// Builds a PDF 1.4 document with one full-page JPEG image per page.
    /// Offsets track stream bytes so the xref table stays exact.
    /// </summary>
    private static byte[] SchedulePdf(IReadOnlyList<(byte[] Jpeg, int PxW, int PxH)> pages)
    {
        // Fixed object numbering: 1 catalog, 2 pages, then per page
        // (4+3i content, 5+3i image).
        int ContentObj(int i) => 4 + i * 3;
        int ImageObj(int i) => 5 + i * 3;

        // An empty list is rejected before anything is written, so a returned PDF always has at
        // least one page.
        if (pages.Count == 0) throw new InvalidOperationException("Nothing to print.");
        int n = pages.Count;
        // The object count is the catalog and pages tree plus three objects per page; 2 pages give
        // 8 objects. offsets gets 9 slots, so each index equals an object number and slot 0 stays
        // for the xref free entry.
        int total = 2 + n * 3;
        var offsets = new long[total + 1];

        // MemoryStream keeps byte positions exact with the JPEG binary data.
        var ms = new System.IO.MemoryStream();
        // W writes ASCII, so for this PDF syntax the byte count equals the character count and
        // ms.Position stays a true byte offset.
        void W(string s)
        {
            var b = System.Text.Encoding.ASCII.GetBytes(s);
            ms.Write(b, 0, b.Length);
        }
        // Start records each object's byte offset just before its "N 0 obj" header, and the xref
        // table is written from these offsets.
        void Start(int id) { offsets[id] = ms.Position; W(id + " 0 obj\n"); }

        try
        {
            W("%PDF-1.4\n");
            Start(1); W("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
            // The Kids references come from PageObjectId, which must give the same ids that
            // Start(PageObjectId(i)) uses below, or the page tree points at the wrong objects.
            string kids = string.Join(" ", Enumerable.Range(0, n).Select(i => PageObjectId(i) + " 0 R"));
            Start(2); W("<< /Type /Pages /Count " + n + " /Kids [" + kids + "] >>\nendobj\n");

            for (int i = 0; i < n; i++)
            {
                var (jpeg, pxW, pxH) = pages[i];
                const double pw = CalGrid;
                // The page width is fixed at CalGrid points and the height keeps the image's
                // aspect ratio: a 1000x1500 px image gives a height of 1.5 times CalGrid. A zero
                // or negative pixel width falls back to 792 and avoids division by zero.
                double ph = pxW <= 0 ? 792 : CalGrid * pxH / pxW;
                // The q/Q pair saves and restores the graphics state. cm scales the image's unit
                // square to pw by ph so it fills the page, and Do paints the page's Im0 resource.
                var content = "q\n" + pw.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + " 0 0 " + ph.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
                    + " 0 0 cm\n/Im0 Do\nQ\n";
                // The content is encoded before writing so /Length gives its exact byte count.
                var contentBytes = System.Text.Encoding.ASCII.GetBytes(content);

                Start(PageObjectId(i));
                W("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 "
                    + pw.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " "
                    + ph.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "] /Contents "
                    + ContentObj(i) + " 0 R /Resources << /XObject << /Im0 " + ImageObj(i) + " 0 R >> >> >>\nendobj\n");

                Start(ContentObj(i));
                // /Length counts only the content bytes; the newline written before endstream is
                // not included.
                W("<< /Length " + contentBytes.Length + " >>\nstream\n");
                ms.Write(contentBytes, 0, contentBytes.Length);
                W("\nendstream\nendobj\n");

                Start(ImageObj(i));
                // DCTDecode embeds the JPEG bytes unchanged. /Width and /Height come from the
                // tuple and must match the JPEG's pixel size, and DeviceRGB expects a
                // three-component JPEG.
                W("<< /Type /XObject /Subtype /Image /Width " + pxW + " /Height " + pxH
                    + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n");
                ms.Write(jpeg, 0, jpeg.Length);
                W("\nendstream\nendobj\n");
            }

            long xref = ms.Position;
            // The xref table has one subsection starting at object 0 with total+1 entries. Entry 0
            // is the free list head with generation 65535. Each entry is exactly 20 bytes: a
            // 10-digit offset, a space, a 5-digit generation, a space, "n" or "f", a space and a
            // newline.
            W("xref\n0 " + (total + 1) + "\n0000000000 65535 f \n");
            for (int i = 1; i <= total; i++)
                W(offsets[i].ToString("0000000000", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
            // startxref gives the byte offset where the "xref" keyword begins, recorded before the
            // table was written.
            W("trailer << /Size " + (total + 1) + " /Root 1 0 R >>\nstartxref\n"
                + xref.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n%%EOF");

            return ms.ToArray();
        }
        finally
        {
            // ToArray has already copied the bytes out by the time the stream is disposed, so the
            // returned array is still usable.
            ms?.Dispose();
        }
    }

    /// <summary>
    /// Fetches the list with staff op=forms and adds one row per form: its name plus Word and PDF
    /// buttons bound to a FormEntry that holds that form's JSON and this window. An empty result
    /// shows a placeholder line instead, and the card is 480 wide.
    /// </summary>
    private async Task OpenStaffForms()
    {
        // Each staff form opens as Word or PDF through staff op=form_file (FormEntry).
        var res = await _api.Call("staff", new() { ["op"] = "forms" });
        var list = new StackPanel { Spacing = 6 };
        foreach (var form in JsonFields.List(res, "forms"))
        {
            var entry = new FormEntry { snap = form, Window = this };
            list.Children.Add(ToolRow(new TextBlock { Text = JsonFields.S(form, "name"), MinWidth = 220, VerticalAlignment = VerticalAlignment.Center },
                DeskGhost("Word", entry.OpenDocxFileAsync), DeskGhost("PDF", entry.OpenPdfFileAsync)));
        }
        if (list.Children.Count == 0) list.Children.Add(new TextBlock { Text = "No staff forms yet." });
        ShowCard("Staff forms", list, 480, true);
    }

    private void PrintRouteSheet(string day)
    {
        // Printing needs the route result to be a JSON object; anything else throws with a message
        // asking the user to build routes first.
        if (_dspPrint.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Build routes first.");
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = _companyName, FontWeight = FontWeight.Bold });
        stack.Children.Add(new TextBlock { Text = "Dispatch route", FontSize = 22, FontWeight = FontWeight.Black });
        stack.Children.Add(new TextBlock { Text = Pretty(day) + "   ·   Depart " + JsonFields.S(_dspPrint, "depart") });
        stack.Children.Add(new Border { Height = 3, Background = Brushes.Black, Margin = new Thickness(0, 4, 0, 8) });
        // The board's map as it stands, tiles, pins and route drawn; skipped if it can't be rendered.
        // Laid out again at print size first, it reloaded its tiles and overlays, and the page took
        // them before they were drawn: an empty grey box.
        if (_dspMapView != null)
        {
            try
            {
                // The live map control is rendered at its current on-screen size at scale 1 and 96
                // DPI, so pixels match device-independent units one to one.
                var rtb = new RenderTargetBitmap(PixelSize.FromSize(_dspMapView.Bounds.Size, 1), new Avalonia.Vector(96, 96));
                rtb.Render(_dspMapView);
                stack.Children.Add(new Border
                {
                    BorderBrush = Brushes.Black, BorderThickness = new Thickness(2),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = new Image { Source = rtb, Height = 300, Stretch = Avalonia.Media.Stretch.Uniform },
                });
            }
            catch { /* print route without the map */ }
        }
        // Each team gets a heading, then one line per stop in the form "n.  arrive – leave   name
        // addr".
        foreach (var team in JsonFields.List(_dspPrint, "routes"))
        {
            stack.Children.Add(new TextBlock { Text = JsonFields.S(team, "team"), FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 8, 0, 2) });
            foreach (var s in JsonFields.List(team, "stops"))
                stack.Children.Add(new TextBlock
                {
                    Text = JsonFields.I(s, "n") + ".  " + JsonFields.S(s, "arrive") + " – " + JsonFields.S(s, "leave") + "   " + JsonFields.S(s, "name") + "   " + JsonFields.S(s, "addr"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                });
        }
        // The lines in _dspSteps are appended in 10-point text after all the teams.
        foreach (var step in _dspSteps)
            stack.Children.Add(new TextBlock { Text = step, FontSize = 10, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        PrintSheet("Print route", stack);
    }

    /// <summary>
    /// Each line of the body becomes its own wrapped text block. The body is split on LF only, so a
    /// CRLF body keeps a carriage return at the end of each line.
    /// </summary>
    private void PrintPlain(string title, string body)
    {
        var stack = new StackPanel { Spacing = 4 };
        foreach (var line in body.Split('\n'))
            stack.Children.Add(new TextBlock { Text = line, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        PrintSheet(title, stack);
    }

    /// <summary>
    /// The sheet is 816 by at least 1056 units, which is 8.5 by 11 inches at 96 units per inch. The
    /// Viewbox only scales its display in the preview (up to 760 high); the sheet control itself
    /// keeps its full size. The Print click handler gets the sheet, title, preview and owner
    /// through a PrintSheetContext.
    /// </summary>
    private void PrintSheet(string title, Control body)
    {
        var sheet = new Border { Background = Brushes.White, Width = 816, MinHeight = 1056, Padding = new Thickness(48, 42), Child = body };
        var print = new Button
        {
            Content = new TextBlock { Text = "Print", Foreground = Brushes.White, FontWeight = FontWeight.Bold },
            Background = BrushOf("#0F172A"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6), HorizontalAlignment = HorizontalAlignment.Left,
        };
        var preview = new Avalonia.Controls.Window
        {
            Title = title, Width = 760, Height = 900,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = BrushOf("#E2E8F0"),
        };
        print.Click += new PrintSheetContext { sheet = sheet, title = title, preview = preview, owner = this }.OnPrintClicked;
        preview.Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(12), Spacing = 8,
                Children =
                {
                    print,
                    new Viewbox { MaxHeight = 760, Stretch = Avalonia.Media.Stretch.Uniform, Child = sheet },
                }
            }
        };
        ClosePop();
        Pop(preview);
    }

    private void QueueCollections()
    {
        // Posting at Background priority lets pending input and layout run first. The returned
        // task is discarded, so exceptions from RenderCollectionsAsync are not observed here.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { _ = RenderCollectionsAsync(); },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// The query is split on spaces and every token must match, so an empty or all-space query
    /// matches any line. A token matches through Hay (an ordinal, case-sensitive Contains), through
    /// the first or last name ignoring case, or through the phone digits.
    /// </summary>
    private static bool CollMatch(CollLine line, string qLow, string qDigits)
    {
        var tokens = qLow.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return true;
        foreach (var t in tokens)
        {
            var byHay = line.Hay.Contains(t);
            var byName = line.First.Contains(t, StringComparison.OrdinalIgnoreCase)
                || line.Last.Contains(t, StringComparison.OrdinalIgnoreCase);
            // Digit token: matches the line's phone digits when it has at least three digits.
            var tDigits = new string(t.Where(char.IsDigit).ToArray());
            // For example, the token "555-12" reduces to "55512" and is looked for in the phone
            // digits, while "a1" reduces to "1", which is too short to match by phone.
            var byPhone = tDigits.Length >= 3 && line.PhoneDigits.Contains(tDigits);
            if (!(byHay || byName || byPhone)) return false;
        }
        return true;
    }
}
