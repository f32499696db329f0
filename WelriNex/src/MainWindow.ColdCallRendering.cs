/*
 * Builds the cold-calling screen from the JSON held in _ccPayload: a progress label and bar,
 * status count chips, category tiles, the type/town/status combo boxes and the filtered list of
 * leads. PaintColdChrome repaints all of these in a fixed order from one read of the "counts"
 * object. A category tile click repaints only the tiles, the type combo and the rows.
 * _categoryFilter, _ccTown, _ccQuery and _ccView drive what is shown, and _ccLock is raised while
 * combo selections are set from code. Each lead becomes a table row or a phone card, depending on
 * ColdPhone().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace WelriNex;

/// <summary>COLD CALLING — rendering layer (methods of <see cref="MainWindow"/>).</summary>
public partial class MainWindow
{
    /// <summary>
    /// Full repaint. When the payload has no counts object, left and total fall back to 0, so the
    /// label reads "0 of 0 left" and the bar is all remainder.
    /// </summary>
    void PaintColdChrome()
    {
        var counts = CcCounts();
        int left = counts.ValueKind == JsonValueKind.Object ? JsonFields.I(counts, "left") : 0;
        int total = counts.ValueKind == JsonValueKind.Object ? JsonFields.I(counts, "total") : 0;
        if (_ccLeft != null) _ccLeft.Text = left + " of " + total + " left";
        if (_ccBar != null)
        {
            // Clamped at zero so a payload with left greater than total cannot give a negative
            // done width.
            int done = Math.Max(0, total - left);
            // Done share as a percentage, for example total 40 and left 10 give done 30, dw 75, lw
            // 25 and columns "75*,25*". A total of 0 gives dw 0, which avoids dividing by zero.
            double dw = total > 0 ? Math.Clamp(100.0 * done / total, 0, 100) : 0;
            // The remainder column keeps at least 0.01 so that at 100% done it still formats as
            // "0.01" rather than collapsing to "0".
            double lw = Math.Max(0.01, 100 - dw);
            // Zero stays zero, but any positive share is raised to at least 0.01, because a tiny
            // value such as 0.001 would otherwise format through "0.##" as "0". Invariant culture
            // keeps '.' as the decimal point in the star string.
            double dd = Math.Max(dw <= 0 ? 0 : dw, dw <= 0 ? 0 : 0.01);
            _ccBar.ColumnDefinitions = new ColumnDefinitions(
                dd.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "*," +
                lw.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "*");
        }
        PaintColdChips(counts);
        PaintColdCats();
        SyncColdCombos(counts);
        PaintColdRows();
    }

    /// <summary>
    /// Returns a default JsonElement (ValueKind Undefined) when the payload or its "counts" is not
    /// an object. Every caller checks ValueKind before reading fields.
    /// </summary>
    JsonElement CcCounts() =>
        _ccPayload.ValueKind == JsonValueKind.Object &&
        _ccPayload.TryGetProperty("counts", out var c) && c.ValueKind == JsonValueKind.Object
            ? c : default;

    /// <summary>
    /// The four chips are added in a fixed order, each with a key, a label and three colours handed
    /// to ColdCallChips.AddCountChip. Clearing first keeps repeated repaints from stacking
    /// duplicate chips.
    /// </summary>
    void PaintColdChips(JsonElement counts)
    {
        var chips = new ColdCallChips { counts = counts, Owner = this };
        if (_ccChips == null) return;
        _ccChips.Children.Clear();
        chips.AddCountChip("open", "Not called", "open", "#EEF2FF", "#818CF8", "#3730A3");
        chips.AddCountChip("called", "Called", "called", "#ECFDF5", "#34D399", "#065F46");
        chips.AddCountChip("moved", "Moved to Sales", "moved", "#F5F3FF", "#A78BFA", "#5B21B6");
        chips.AddCountChip("deleted", "Deleted", "deleted", "#F1F5F9", "#94A3B8", "#475569");
    }

    /// <summary>
    /// Draws one button tile per by_category entry, showing the left count, an icon and short name,
    /// and "x of y left". The tile whose category equals _categoryFilter gets a thicker purple
    /// border. Tiles are also rebuilt from scratch on each call.
    /// </summary>
    void PaintColdCats()
    {
        if (_ccCats == null) return;
        _ccCats.Children.Clear();
        var counts = CcCounts();
        if (counts.ValueKind != JsonValueKind.Object) return;
        foreach (var c in JsonFields.List(counts, "by_category"))
        {
            string cat = JsonFields.S(c, "category");
            string col = JsonFields.S(c, "color");
            // Entries without a colour get a slate fallback, which is used for the count text, the
            // icon and the left stripe.
            if (col.Length == 0) col = "#334155";
            bool on = _categoryFilter == cat;
            var tile = new StackPanel { Spacing = 1 };
            tile.Children.Add(new TextBlock
            {
                Text = JsonFields.I(c, "left").ToString(), FontSize = 20, FontWeight = FontWeight.Black,
                Foreground = BrushOf(col)
            });
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            nameRow.Children.Add(CcGlyph(CcIcon(JsonFields.S(c, "icon")), 12, col));
            nameRow.Children.Add(new TextBlock
            {
                Text = JsonFields.S(c, "short"), FontSize = 12, FontWeight = FontWeight.Black,
                Foreground = BrushOf("#1E1B4B"), TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            tile.Children.Add(nameRow);
            tile.Children.Add(new TextBlock
            {
                Text = JsonFields.I(c, "left") + " of " + JsonFields.I(c, "total") + " left",
                FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#64748B")
            });
            var thumb = new Button
            {
                Background = Brushes.White,
                BorderBrush = BrushOf(on ? "#5B21B6" : "#6B7280"),
                BorderThickness = new Thickness(on ? 3 : 1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 8), Margin = new Thickness(0, 0, 6, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new Border { BorderBrush = BrushOf(col), BorderThickness = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 0, 0, 0), Child = tile }
            };
            // The click lambda captures this per-tile copy of the category key.
            string catName = cat;
            thumb.Click += (_, _) =>
            {
                // Toggles the filter: clicking the active tile clears it back to all types, and
                // clicking any other tile selects it. Counts do not change, so chips and the bar
                // are not repainted. The combo is synced first so it matches the tile that is now
                // highlighted.
                _categoryFilter = _categoryFilter == catName ? "" : catName;
                SyncTypeOnly();
                PaintColdCats();
                PaintColdRows();
            };
            _ccCats.Children.Add(thumb);
        }
    }

    /// <summary>
    /// Points the type combo at _categoryFilter without rebuilding its items. An empty or unknown
    /// key selects index 0 ("All types") but leaves the filter untouched. SelectedIndex is written
    /// only when it differs.
    /// </summary>
    void SyncTypeOnly()
    {
        if (_ccTypeBox == null) return;
        _ccLock = true;
        int i = 0;
        if (_categoryFilter.Length > 0)
        {
            int f = _ccTypeKeys.IndexOf(_categoryFilter);
            if (f >= 0) i = f;
        }
        if (_ccTypeBox.SelectedIndex != i) _ccTypeBox.SelectedIndex = i;
        _ccLock = false;
    }

    /// <summary>
    /// Rebuilds the type and town lists from counts. In each, index 0 pairs an empty key with an
    /// "All" label, and each later item carries its count in brackets, so _ccTypeKeys and
    /// _ccTownKeys stay index-aligned with the combo items.
    /// </summary>
    void SyncColdCombos(JsonElement counts)
    {
        _ccLock = true;
        if (_ccTypeBox != null)
        {
            _ccTypeKeys.Clear();
            _ccTypeBox.Items.Clear();
            _ccTypeKeys.Add("");
            _ccTypeBox.Items.Add("All types");
            if (counts.ValueKind == JsonValueKind.Object)
                foreach (var c in JsonFields.List(counts, "by_category"))
                {
                    _ccTypeKeys.Add(JsonFields.S(c, "category"));
                    _ccTypeBox.Items.Add(JsonFields.S(c, "short") + " (" + JsonFields.I(c, "left") + ")");
                }
            // If the saved filter no longer appears (for example category "x" is absent, so
            // IndexOf gives -1), the combo shows index 0 and the filter is cleared so the rows
            // agree with it.
            int i = _categoryFilter.Length == 0 ? 0 : _ccTypeKeys.IndexOf(_categoryFilter);
            _ccTypeBox.SelectedIndex = i < 0 ? 0 : i;
            if (i < 0) _categoryFilter = "";
        }
        if (_ccTownBox != null)
        {
            _ccTownKeys.Clear();
            _ccTownBox.Items.Clear();
            _ccTownKeys.Add("");
            _ccTownBox.Items.Add("All towns");
            if (counts.ValueKind == JsonValueKind.Object)
                foreach (var t in JsonFields.List(counts, "towns"))
                {
                    _ccTownKeys.Add(JsonFields.S(t, "town"));
                    _ccTownBox.Items.Add(JsonFields.S(t, "town") + " (" + JsonFields.I(t, "count") + ")");
                }
            int i = _ccTown.Length == 0 ? 0 : _ccTownKeys.IndexOf(_ccTown);
            _ccTownBox.SelectedIndex = i < 0 ? 0 : i;
            if (i < 0) _ccTown = "";
        }
        if (_ccStatusBox != null)
        {
            // Status labels are added only once. The index of _ccView in _ccStatusKeys is used
            // directly as the item index, so these five labels must stay in the same order as that
            // list. An unknown view shows the first item.
            if (_ccStatusBox.ItemCount == 0)
            {
                _ccStatusBox.Items.Add("Still to work (not called + called)");
                _ccStatusBox.Items.Add("Not called yet");
                _ccStatusBox.Items.Add("Called");
                _ccStatusBox.Items.Add("Moved to Sales");
                _ccStatusBox.Items.Add("Deleted (can put back)");
            }
            int i = _ccStatusKeys.IndexOf(_ccView);
            _ccStatusBox.SelectedIndex = i < 0 ? 0 : i;
        }
        _ccLock = false;
    }

    /// <summary>
    /// Filters every lead through ColdMatch, updates the "shown" count and the empty-state marker,
    /// and then adds one control per match. The alt flag alternates table-row backgrounds, and
    /// cards ignore it.
    /// </summary>
    void PaintColdRows()
    {
        if (_ccRows == null) return;
        _ccRows.Children.Clear();
        var list = new List<JsonElement>();
        foreach (var lead in JsonFields.List(_ccPayload, "leads"))
            if (ColdMatch(lead)) list.Add(lead);
        if (_ccShown != null) _ccShown.Text = list.Count + " shown";
        if (_ccEmpty != null) _ccEmpty.IsVisible = list.Count == 0;
        bool alt = false;
        foreach (var lead in list)
        {
            _ccRows.Children.Add(ColdPhone() ? ColdCard(lead) : ColdTableRow(lead, alt));
            alt = !alt;
        }
    }

    /// <summary>
    /// Category and town must match exactly when set. After that, an empty or blank query accepts
    /// the lead.
    /// </summary>
    bool ColdMatch(JsonElement lead)
    {
        if (_categoryFilter.Length > 0 && JsonFields.S(lead, "category") != _categoryFilter) return false;
        if (_ccTown.Length > 0 && JsonFields.S(lead, "town") != _ccTown) return false;
        string q = _ccQuery.Trim();
        if (q.Length == 0) return true;
        string ql = q.ToLowerInvariant();
        // The query is matched case-insensitively as a substring of these fields joined by spaces,
        // so a query can also match across the boundary between two fields.
        string text = string.Join(" ", new[]
        {
            JsonFields.S(lead, "name"), JsonFields.S(lead, "town"), JsonFields.S(lead, "phone"), JsonFields.S(lead, "description"),
            JsonFields.S(lead, "pitch"), JsonFields.S(lead, "category_short"), JsonFields.S(lead, "last_note"),
            JsonFields.S(lead, "caution"), JsonFields.S(lead, "last_called_by")
        }).ToLowerInvariant();
        if (text.Contains(ql)) return true;
        // Digit fallback: a query such as "(01) 23-4" becomes "01234" and is compared with the
        // phone's digits, so spacing and punctuation differences do not block a match. Fewer than
        // 3 digits skip this step, which keeps short numbers from matching almost every phone.
        string digits = new string(q.Where(char.IsDigit).ToArray());
        if (digits.Length >= 3 && new string(JsonFields.S(lead, "phone").Where(char.IsDigit).ToArray()).Contains(digits))
            return true;
        return false;
    }

    /// <summary>
    /// Header labels take columns 0 to 5 of the same grid layout as the data rows, so headings line
    /// up with the cells below them.
    /// </summary>
    Control ColdHeadRow()
    {
        var g = ColdCols();
        string[] heads = { "Business", "Type", "Town", "Phone", "Status", "Last note" };
        for (int i = 0; i < heads.Length; i++)
        {
            var h = new TextBlock
            {
                Text = heads[i].ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold,
                Foreground = Brushes.White, Margin = new Thickness(6, 0)
            };
            Grid.SetColumn(h, i);
            g.Children.Add(h);
        }
        return g;
    }

    /// <summary>
    /// A flexible business column followed by fixed widths. ColdTableRow repeats this string for
    /// its outer grid, so both must change together.
    /// </summary>
    static Grid ColdCols() => new Grid { ColumnDefinitions = new ColumnDefinitions("*,168,110,150,180,210") };

    /// <summary>
    /// The cells sit inside one full-width Button that opens the lead. The dial control is kept out
    /// of that button and placed as a sibling in an outer grid with the same columns.
    /// </summary>
    Control ColdTableRow(JsonElement lead, bool alt)
    {
        var open = new ColdLeadOpenHandler { Owner = this, id = JsonFields.I(lead, "id") };
        var g = ColdCols();

        var bizStack = new StackPanel { Margin = new Thickness(6, 6) };
        bizStack.Children.Add(new TextBlock
        {
            Text = JsonFields.S(lead, "name"), FontWeight = FontWeight.Black,
            Foreground = BrushOf("#1E1B4B"), TextWrapping = TextWrapping.Wrap
        });
        string desc = JsonFields.S(lead, "description");
        if (desc.Length > 0)
            bizStack.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 12, Foreground = BrushOf("#475569"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
        string caution = JsonFields.S(lead, "caution");
        if (caution.Length > 0) bizStack.Children.Add(ColdCaution(caution));
        g.Children.Add(bizStack);

        var tag = ColdTag(lead);
        tag.Margin = new Thickness(6, 8, 6, 0);
        tag.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(tag, 1);
        g.Children.Add(tag);

        var town = new TextBlock
        {
            Text = JsonFields.S(lead, "town"), Margin = new Thickness(6, 8, 6, 0),
            VerticalAlignment = VerticalAlignment.Top, TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(town, 2);
        g.Children.Add(town);

        var status = ColdStatus(lead);
        status.Margin = new Thickness(6, 6);
        Grid.SetColumn(status, 4);
        g.Children.Add(status);

        var note = ColdNoteCell(lead);
        note.Margin = new Thickness(6, 6);
        Grid.SetColumn(note, 5);
        g.Children.Add(note);

        // last — drawn on top of the row button so the phone keeps working
        var dial = ColdDial(lead, false);
        dial.Margin = new Thickness(6, 6, 6, 6);
        dial.VerticalAlignment = VerticalAlignment.Top;
        dial.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(dial, 3);
        dial.ZIndex = 2;

        // whole row reads as a button: tap opens the lead
        var rowG = new Grid { ColumnDefinitions = new ColumnDefinitions("*,168,110,150,180,210") };
        var row = new Button
        {
            Background = BrushOf(alt ? "#FAF5FF" : "#FFFFFF"),
            BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = g
        };
        // Spanning all six columns makes the button cover the whole row, while the dial occupies
        // only column 3 above it.
        Grid.SetColumnSpan(row, 6);
        row.Click += open.OnOpenLeadClicked;
        rowG.Children.Add(row);
        rowG.Children.Add(dial);
        return rowG;
    }

    /// <summary>
    /// Phone layout: a bordered card with a left colour strip, the name and status, a wrapping line
    /// of tag, town and note count, then the description, caution, and a row with the dial and Open
    /// buttons. On a card, only the Open button is wired to open the lead.
    /// </summary>
    Control ColdCard(JsonElement lead)
    {
        var open = new ColdLeadOpenSwallowHandler { Owner = this, id = JsonFields.I(lead, "id") };
        string bar = JsonFields.S(lead, "category_color");
        // Fallback strip colour when the lead has no category colour.
        if (bar.Length == 0) bar = "#5B21B6";
        var clickBits = new List<Control>();

        var nameRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        nameRow.Children.Add(new TextBlock
        {
            Text = JsonFields.S(lead, "name"), FontSize = 16, FontWeight = FontWeight.Black,
            Foreground = BrushOf("#1E1B4B"), TextWrapping = TextWrapping.Wrap
        });
        var status = ColdStatus(lead);
        Grid.SetColumn(status, 1);
        nameRow.Children.Add(status);
        clickBits.Add(nameRow);

        var line = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var tag = ColdTag(lead);
        tag.Margin = new Thickness(0, 0, 6, 4);
        line.Children.Add(tag);
        string town = JsonFields.S(lead, "town");
        if (town.Length > 0)
        {
            var t = new TextBlock
            {
                Text = town, FontSize = 12, Foreground = BrushOf("#475569"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 4)
            };
            line.Children.Add(t);
        }
        // Zero notes adds nothing. Otherwise 1 gives "1 note" and 3 gives "3 notes".
        int notes = JsonFields.I(lead, "notes_count");
        if (notes > 0)
        {
            var n = new TextBlock
            {
                Text = notes + (notes == 1 ? " note" : " notes"),
                FontSize = 12, Foreground = BrushOf("#475569"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4)
            };
            line.Children.Add(n);
        }
        clickBits.Add(line);

        var col = new StackPanel();
        foreach (var b in clickBits) col.Children.Add(b);
        string desc = JsonFields.S(lead, "description");
        if (desc.Length > 0)
            col.Children.Add(new TextBlock
            {
                Text = desc, FontSize = 13, Foreground = BrushOf("#475569"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0)
            });
        string caution = JsonFields.S(lead, "caution");
        if (caution.Length > 0) col.Children.Add(ColdCaution(caution));

        // Two equal columns split the width between the dial button and Open. The dial stretches
        // to fill its half.
        var btnRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        var dial = ColdDial(lead, true);
        dial.HorizontalAlignment = HorizontalAlignment.Stretch;
        btnRow.Children.Add(dial);
        var det = CcBtn(0xF07C, "Open", "#5B21B6", "#FFFFFF", "#3B0764", true);
        det.Margin = new Thickness(8, 0, 0, 0);
        det.Click += open.OnOpenLeadSwallowClicked;
        Grid.SetColumn(det, 1);
        btnRow.Children.Add(det);
        col.Children.Add(btnRow);

        // Card body grid: column 0 is a 6-pixel strip painted with the category colour, and column
        // 1 holds the padded content column placed there by Pad.
        var card = new Border
        {
            Background = Brushes.White,
            BorderBrush = BrushOf("#6B7280"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(0),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("6,*"),
                Children = { new Border { Background = BrushOf(bar) }, Pad(col, 1) }
            }
        };
        return card;
    }

    /// <summary>
    /// Wraps a control in 12 units of padding and sets the Grid column on the wrapper, not the
    /// child, since the wrapper is what the parent grid lays out.
    /// </summary>
    static Border Pad(Control child, int col)
    {
        var b = new Border { Padding = new Thickness(12), Child = child };
        Grid.SetColumn(b, col);
        return b;
    }

    /// <summary>
    /// Warning line used by both table rows and cards: an amber glyph beside bold amber text that
    /// wraps for long messages.
    /// </summary>
    Control ColdCaution(string text)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4,
            Margin = new Thickness(0, 3, 0, 0)
        };
        row.Children.Add(CcGlyph(0xF071, 12, "#92400E"));
        row.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#92400E"), TextWrapping = TextWrapping.Wrap
        });
        return row;
    }
}
