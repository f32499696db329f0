/*
 * Turns raw JSON collection rows into CollLine records and renders each one as a striped invoice
 * card for the collections list. MakeCollLine pulls the display and search fields out of a row and
 * works out an aging bucket when the row has none. CompareColl orders lines by a sort key and
 * breaks ties on id. CollectionRow lays out one card from the row snapshot, using BucketChip,
 * TrackMark and BurgerGlyph for its small pieces, and leans on the window's Clipboard, Toast and
 * OpenCollectionMenu. Its striping reads line.Index, which MakeCollLine leaves unset.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---------- Collection rows ----------
    private static CollLine MakeCollLine(JsonElement row)
    {
        // Name parts come from splitting on spaces with empty entries dropped, so "Ana  María
        // Ruiz" gives first "Ana" and last "Ruiz". A one-word name fills both First and Last with
        // that word, and an empty name leaves both as "".
        string name = JsonFields.S(row, "name");
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string first = parts.Length > 0 ? parts[0] : "";
        string last = parts.Length > 1 ? parts[^1] : first;
        string phone = JsonFields.S(row, "phone");
        // Only non-empty address pieces are joined, so a missing city or zip does not leave a
        // double space in the search text.
        string addrBits = string.Join(" ",
            new[] { JsonFields.S(row, "address"), JsonFields.S(row, "city"), JsonFields.S(row, "state"),
                    JsonFields.S(row, "zip"), JsonFields.S(row, "service_address") }
            .Where(s => s.Length > 0));
        string number = JsonFields.S(row, "number");
        int days = JsonFields.I(row, "days");
        string bucket = JsonFields.S(row, "bucket");
        if (bucket.Length == 0)
        {
            // Runs only when the row has no bucket of its own. Zero or negative days is "current",
            // and each range includes its upper limit: 30 gives "30", 45 gives "60", 90 gives "90"
            // and 91 gives "90plus".
            bucket = days <= 0 ? "current" : days <= 30 ? "30"
                : days <= 60 ? "60" : days <= 90 ? "90" : "90plus";
        }
        // Hay is one lowercased search string built with the invariant culture. Empty fields here
        // still add their separating space, and the address enters as the single string already
        // joined above.
        string hay = string.Join(" ", new[]
        {
            name, first, last, phone, JsonFields.S(row, "email"),
            addrBits, number, JsonFields.S(row, "service"),
        }).ToLowerInvariant();

        return new CollLine
        {
            Row = row,
            Id = JsonFields.I(row, "id"),
            Name = name,
            First = first,
            Last = last,
            PhoneDigits = new string(phone.Where(char.IsDigit).ToArray()),
            Hay = hay,
            Date = JsonFields.S(row, "date"),
            Bucket = bucket,
            Due = JsonFields.D(row, "due"),
            Days = days,
            NoInvoice = JsonFields.I(row, "no_invoice") == 1 || JsonFields.B(row, "no_invoice"),
        };
    }

    /// <summary>
    /// Returns a negative number when a should come first. "balance" puts the largest Due first,
    /// "client" sorts A to Z by last name, then first name, then full name, ignoring case, and
    /// "aging" puts the most days first. Any other key sorts by Date, newest first.
    /// </summary>
    private static int CompareColl(CollLine a, CollLine b, string sort)
    {
        int c;
        switch (sort)
        {
            case "balance":
                c = b.Due.CompareTo(a.Due);
                break;
            case "client":
                c = string.Compare(a.Last, b.Last, StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = string.Compare(a.First, b.First, StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                break;
            case "aging":
                c = b.Days.CompareTo(a.Days);
                break;
            default: // newest
                // Dates are compared as plain ordinal strings in descending order, so the result
                // is newest-first only when the strings sort lexically, as yyyy-MM-dd strings do.
                c = string.Compare(b.Date, a.Date, StringComparison.Ordinal);
                break;
        }
        if (c != 0) return c;
        // Equal keys fall back to the higher id first, so two lines that both owe 100 with ids 7
        // and 9 show 9 first. Only equal ids return 0.
        return b.Id.CompareTo(a.Id);
    }

    // Row shape: client/amount/aging/date + burger card.
    private Control CollectionRow(CollLine line)
    {
        // Lines flagged as having no invoice get a different layout, and none of the card logic
        // below runs for them.
        if (line.NoInvoice) return NoInvoiceRow(line);
        var snap = line.Row;
        // Odd Index values set alt, which picks the blue-grey background in the returned Border.
        // Even values get white.
        bool alt = (line.Index & 1) == 1;
        // Fields are read again from the raw snapshot rather than from the CollLine. An empty name
        // shows as an em dash, and an empty number falls back to "#" plus the id, for example
        // "#42".
        int id = JsonFields.I(snap, "id");
        string name = JsonFields.S(snap, "name");
        if (name.Length == 0) name = "—";
        string phone = JsonFields.S(snap, "phone");
        string email = JsonFields.S(snap, "email");
        string number = JsonFields.S(snap, "number");
        if (number.Length == 0) number = "#" + id;
        int days = JsonFields.I(snap, "days");
        // Days of 0 or less reads "Current". Otherwise the count is shown, so 12 days gives "12d
        // overdue".
        string ago = days <= 0 ? "Current" : days + "d overdue";
        string bucket = JsonFields.S(snap, "bucket");
        // Reads the row's own bucket field, falling back to the bucket worked out in MakeCollLine
        // when that field is empty.
        if (bucket.Length == 0) bucket = line.Bucket;
        string note = JsonFields.S(snap, "note");
        // Any one of three signals marks the line as ACH pending: the ach flag, a non-empty
        // ach_date, or a status of "ACH Pending" in any letter case.
        bool ach = JsonFields.B(snap, "ach") || JsonFields.S(snap, "ach_date").Length > 0
            || JsonFields.S(snap, "status").Equals("ACH Pending", StringComparison.OrdinalIgnoreCase);
        string achDate = JsonFields.S(snap, "ach_date");
        int opens = JsonFields.I(snap, "opens");
        int sent = JsonFields.I(snap, "sent");
        string stageNum = JsonFields.S(snap, "stage_num");
        string stageLabel = JsonFields.S(snap, "stage_label");

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        left.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Foreground = BrushOf("#0F172A"),
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 240,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        var copyChip = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = new TextBlock
            {
                Text = number,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = BrushOf("#6D28D9"),
                TextDecorations = TextDecorations.Underline,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        // Copies the number exactly as displayed, including the "#id" fallback. If no clipboard is
        // available, nothing happens and no message is shown. Only an exception from the clipboard
        // call shows the "Copy failed" toast.
        copyChip.Click += async (_, _) =>
        {
            try
            {
                var cb = this.Clipboard;
                if (cb is not null) await cb.SetTextAsync(number);
            }
            catch
            {
                Toast("Copy failed");
            }
        };
        left.Children.Add(copyChip);
        if (phone.Length > 0)
        {
            left.Children.Add(new TextBlock
            {
                Text = phone, FontSize = 12, Foreground = BrushOf("#334155"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        if (email.Length > 0)
        {
            left.Children.Add(new TextBlock
            {
                Text = email, FontSize = 11, Foreground = BrushOf("#64748B"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
            });
        }

        // Right rail: balance beside the aging chip.
        var amount = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The balance and the bucket chip sit side by side. The chip's colour comes from the
        // bucket key, while its label prefers the row's aging text.
        amount.Children.Add(new TextBlock
        {
            Text = Money(JsonFields.D(snap, "due")),
            FontWeight = FontWeight.Black,
            FontSize = 14,
            Foreground = BrushOf("#BE123C"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        amount.Children.Add(BucketChip(bucket, JsonFields.S(snap, "aging")));

        // The left details take the star column and the amount the Auto column, so the balance
        // stays pinned to the right edge however long the name is.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        body.Children.Add(left);
        Grid.SetColumn(amount, 1);
        body.Children.Add(amount);

        // One compact sub line.
        string sub = "Inv " + Pretty(JsonFields.S(snap, "date")) + "  ·  Due " + Pretty(JsonFields.S(snap, "due_date"))
            + "  ·  " + ago;
        // The note is appended only when present, giving for example "Inv … · Due … · 12d overdue
        // · call back".
        if (note.Length > 0) sub += "  ·  " + note;
        var subLabel = new TextBlock
        {
            Text = sub,
            FontSize = 11,
            Foreground = BrushOf("#64748B"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Sub line on the left, track/stage mark on the right.
        var strip = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 1, 0, 0),
        };
        strip.Children.Add(subLabel);
        // The mark is placed in the Auto column after the sub line, so a long sub line is trimmed
        // with an ellipsis rather than pushing the mark out of view.
        var mark = TrackMark(opens, sent, stageNum, stageLabel);
        mark.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(mark, 1);
        strip.Children.Add(mark);

        var col = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        col.Children.Add(body);
        col.Children.Add(strip);

        // Whole-card wrapper: the layout plus a pinned "Actions" burger in its own column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The details column holds column 0 of the row grid. The ACH stamp below is also placed in
        // column 0, on top of the details, and the burger goes in column 1.
        row.Children.Add(col);

        // ACH pending stamp.
        if (ach)
        {
            // The stamp is added after the details so it draws over them, centred and tilted 8
            // degrees about its own centre. IsHitTestVisible is false so clicks pass through to
            // the copy chip underneath, and the 0xE6 alpha leaves the white backing slightly
            // see-through.
            var stampHost = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                BorderBrush = BrushOf("#1D4ED8"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 0),
                IsHitTestVisible = false,
                RenderTransform = new RotateTransform(-8),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Child = new TextBlock
                {
                    Text = achDate.Length > 0 ? "ACH PENDING  ·  Dep " + Pretty(achDate) : "ACH PENDING",
                    FontSize = 10,
                    FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#1D4ED8"),
                },
            };
            row.Children.Add(stampHost);
        }

        // ··· actions burger.
        var burger = new Button
        {
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.White,
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = BurgerGlyph(),
        };
        ToolTip.SetTip(burger, "Actions");
        // The handler captures this row's snapshot and passes the raw JSON, together with the
        // button itself, to OpenCollectionMenu.
        burger.Click += (_, _) => OpenCollectionMenu(burger, snap);
        Grid.SetColumn(burger, 1);
        row.Children.Add(burger);

        // Only the bottom edge has a border and corners are square, so stacked cards read as one
        // continuous striped list.
        return new Border
        {
            Background = BrushOf(alt ? "#E8EEF9" : "#FFFFFF"),
            BorderBrush = BrushOf("#334155"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(10, 4, 8, 4),
            Child = row,
        };
    }

    private static Border BucketChip(string bucket, string aging)
    {
        // These are neutral slate colours, kept for any bucket key the switch does not match.
        string bg = "#F8FAFC", fg = "#334155", bd = "#E2E8F0";
        switch (bucket)
        {
            case "current": bg = "#ECFDF5"; fg = "#065F46"; bd = "#A7F3D0"; break;
            case "30": bg = "#FFFBEB"; fg = "#78350F"; bd = "#FDE68A"; break;
            case "60": bg = "#FFF7ED"; fg = "#9A3412"; bd = "#FDBA74"; break;
            case "90": bg = "#FFF1F2"; fg = "#9F1239"; bd = "#FECDD3"; break;
            case "90plus": bg = "#FEE2E2"; fg = "#991B1B"; bd = "#FCA5A5"; break;
        }
        // The row's own aging text wins as the label, and the bucket key is shown only when that
        // text is empty. The 99 corner radius below makes the chip a pill.
        string text = aging.Length > 0 ? aging : bucket;
        return new Border
        {
            Background = BrushOf(bg),
            BorderBrush = BrushOf(bd),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(99),
            Padding = new Thickness(6, 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = BrushOf(fg),
            },
        };
    }

    // Three short dark bars — the burger glyph.
    private static StackPanel BurgerGlyph()
    {
        // Three 2-pixel bars with 3-pixel spacing give a glyph 14 wide and 12 tall, which fits
        // inside the 28-pixel burger button.
        var p = new StackPanel
        {
            Spacing = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        for (int i = 0; i < 3; i++)
        {
            p.Children.Add(new Border
            {
                Width = 14,
                Height = 2,
                Background = BrushOf("#1E293B"),
                CornerRadius = new CornerRadius(1),
            });
        }
        return p;
    }

    // The track/stage mark — a tiny envelope whose fill shows email tracking: green = opened;
    // orange = sent but not viewed; grey = nothing tracked. The stage number rides the corner.
    private static Border TrackMark(int opens, int sent, string stageNum, string stageLabel)
    {
        // Opens take precedence over sends, so any open shows green even when sent is 0. For
        // example, opens 0, sent 2 and label "Reminder" gives orange with the tip "Sent, not
        // viewed · Reminder".
        string bg, bd, fg, glyph, tip;
        if (opens > 0)
        {
            bg = "#ECFDF5"; bd = "#6EE7B7"; fg = "#047857";
            glyph = "✉";
            tip = "Viewed";
        }
        else if (sent > 0)
        {
            bg = "#FFF7ED"; bd = "#FDBA74"; fg = "#C2410C";
            glyph = "✉";
            tip = "Sent, not viewed";
        }
        else
        {
            bg = "#F8FAFC"; bd = "#E2E8F0"; fg = "#94A3B8";
            glyph = "–";
            tip = "No tracked email";
        }
        if (stageLabel.Length > 0) tip += "  ·  " + stageLabel;
        var disc = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = BrushOf(bg),
            BorderBrush = BrushOf(bd),
            BorderThickness = new Thickness(1),
            Child = new TextBlock
            {
                Text = glyph,
                FontSize = 12,
                Foreground = BrushOf(fg),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }
        };
        ToolTip.SetTip(disc, tip);
        // The 20-pixel disc sits centred in a 28 by 22 grid. That leaves room for the stage pip,
        // which is aligned top-right and overlaps the disc's corner.
        var grid = new Grid { Width = 28, Height = 22 };
        grid.Children.Add(disc);
        // The pip is added only when a stage number exists. Otherwise the mark is just the disc
        // with its tooltip.
        if (stageNum.Length > 0)
        {
            var pip = new Border
            {
                Background = Brushes.White,
                BorderBrush = BrushOf("#FFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(3, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = stageNum,
                    FontSize = 8,
                    FontWeight = FontWeight.Black,
                    Foreground = BrushOf("#0F172A"),
                }
            };
            grid.Children.Add(pip);
        }
        // The returned Border is what the caller sets a Margin on and places in the strip's Auto
        // column.
        return new Border { Child = grid, VerticalAlignment = VerticalAlignment.Center };
    }
}
