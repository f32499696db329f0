using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens the sticky-note editor over the main window. A null note starts a blank note with
    /// default colours and italic on; otherwise the editor is filled from the note's fields.
    /// </summary>
    private async Task PopStickyNote(JsonElement? note)
    {
        // True only when no note was passed, meaning a new note is being created.
        var fresh_ = note is null;
        var current = note.GetValueOrDefault();

        // A note opened from the desktop board gets its content fetched fresh
        // before the editor is built, rather than risking a stale copy.
        if (!fresh_ && JsonFields.I(current, "id") > 0)
        {
            var fresh = await _api.Call("sticky_get", new() { ["id"] = JsonFields.I(current, "id") });
            if (fresh.TryGetProperty("note", out var fn) && fn.ValueKind == JsonValueKind.Object) current = fn;
        }

        // This is checked only after the fetch above, so the fetch still runs when there is no
        // overlay to show the editor in.
        if (_overlay is null) return;
        if (_fly is not null) _fly.IsOpen = false;
        ClosePop();

        // The stored content is preferred, and the preview is used only when the content is empty.
        var src_ = fresh_ ? "" : (JsonFields.S(current, "content").Length > 0 ? JsonFields.S(current, "content") : JsonFields.S(current, "preview"));
        // The tag patterns need whitespace or ">" after the name. So "<b>" and "<b class=x>" count
        // as bold, but "<br>" does not. A note saved with the style flags (is_bold...) counts too.
        bool bold = System.Text.RegularExpressions.Regex.IsMatch(src_, @"<\s*b[\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(src_, @"<\s*strong[\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || JsonFields.B(current, "is_bold");
        // A new note starts italic even though its source is empty.
        bool italic = fresh_ || System.Text.RegularExpressions.Regex.IsMatch(src_, @"<\s*i[\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || System.Text.RegularExpressions.Regex.IsMatch(src_, @"<\s*em[\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || JsonFields.B(current, "is_italic");
        bool under = System.Text.RegularExpressions.Regex.IsMatch(src_, @"<\s*u[\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase) || JsonFields.B(current, "is_underline");
        // The formatting flags above are read from the raw source before it is reduced to plain
        // text for the box.
        string content = StickyPlain(src_);
        string color = fresh_ ? "#fefce8" : (JsonFields.S(current, "color").Length > 0 ? JsonFields.S(current, "color") : "#fefce8");
        var card = new Border();
        string textColor = fresh_ ? "#3f2e1e" : (JsonFields.S(current, "text_color").Length > 0 ? JsonFields.S(current, "text_color") : "#3f2e1e");
        string align = fresh_ ? "left" : (JsonFields.S(current, "text_align").Length > 0 ? JsonFields.S(current, "text_align") : "left");
        string font = fresh_ ? "Georgia, serif" : (JsonFields.S(current, "font_family").Length > 0 ? JsonFields.S(current, "font_family") : "Georgia, serif");
        // The first digit run in font_size is used and clamped to 14–26. For example, "18px" gives
        // 18, "30px" gives 26, and "8px" gives 14. With no digits the size stays at 22.
        int size = 22;
        if (int.TryParse(System.Text.RegularExpressions.Regex.Match(JsonFields.S(current, "font_size"), @"\d+").Value, out var parsedSize))
            size = Math.Clamp(parsedSize, 14, 26);
        bool nag = !fresh_ && JsonFields.B(current, "is_nag");
        // An id of 0 marks an unsaved note. It hides Delete, and the id is left out of the save
        // payload.
        int id = fresh_ ? 0 : JsonFields.I(current, "id");

        var box = new TextBox
        {
            Text = content, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 180, MaxHeight = 280, FontSize = size, FontFamily = FontFamilyFor(font),
            Foreground = SafeBrush(textColor), Background = SafeBrush(color),
            CaretBrush = BrushOf("#111827"), SelectionBrush = BrushOf("#C4B5FD"),
            BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8),
            Watermark = "Write your note here...",
        };
        ApplyStickyLook(box, bold, italic, under, align);

        // Background colour swatches.
        var colorRow = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var hex in StickyColors)
        {
            var chip = new Button
            {
                Width = 16, Height = 16, Margin = new Thickness(1),
                Background = SafeBrush(hex), BorderBrush = BrushOf("#374151"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(0),
            };
            // This updates the captured colour, so Save sends the last swatch clicked. The card is
            // repainted too so the border area matches the box.
            chip.Click += (_, _) => { color = hex; box.Background = SafeBrush(hex); card.Background = SafeBrush(hex); };
            colorRow.Children.Add(chip);
        }

        // Any font string is mapped to one of four slots. Mono or Courier is checked first, then
        // Segoe or system, then Inter, and anything else falls back to 0. For example, "system-ui"
        // gives 1.
        int fontIndex = font.Contains("Mono", StringComparison.OrdinalIgnoreCase) || font.Contains("Courier", StringComparison.OrdinalIgnoreCase) ? 2 :
            font.Contains("Segoe", StringComparison.OrdinalIgnoreCase) || font.Contains("system", StringComparison.OrdinalIgnoreCase) ? 1 :
            font.Contains("Inter", StringComparison.OrdinalIgnoreCase) ? 3 : 0;
        // This replaces the loaded font with its slot's key, so saving writes the key rather than
        // the original string.
        font = FontKey(fontIndex);
        box.FontFamily = FontFamilyFor(font);
        // Font picker: one button per font.
        var fontRow = new StackPanel { Orientation = Orientation.Horizontal };
        var fontBtns = new List<Button>();

        void RefreshFontButtons()
        {
            for (int k = 0; k < fontBtns.Count; k++)
                fontBtns[k].Background = k == fontIndex ? BrushOf("#FDE68A") : Brushes.White;
        }

        // These indices must line up with the fontIndex mapping above.
        foreach (var (idx, label) in new[] { (0, "Georgia"), (1, "System"), (2, "Courier"), (3, "Inter") })
        {
            var fontChip = new Button
            {
                Height = 30, MinWidth = 72, Margin = new Thickness(0, 0, 4, 4),
                Background = Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 0),
                Content = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            fontChip.Click += (_, _) => { fontIndex = idx; font = FontKey(idx); box.FontFamily = FontFamilyFor(font); RefreshFontButtons(); };
            fontBtns.Add(fontChip);
            fontRow.Children.Add(fontChip);
        }
        RefreshFontButtons();

        var sizeLabel = new TextBlock { Text = size.ToString(), Width = 28, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var btnSmall = MakeIconButton("−", -1);
        var btnBig = MakeIconButton("+", 1);
        // Size moves in steps of 2 within 14–26, so from 22 it takes two presses to reach 26.
        btnSmall.Click += (_, _) => { size = Math.Max(14, size - 2); sizeLabel.Text = size.ToString(); };
        btnBig.Click += (_, _) => { size = Math.Min(26, size + 2); sizeLabel.Text = size.ToString(); };

        // Formatting toggles.
        var bBtn = MakeToggleButton("B", () => bold, () => bold = !bold);
        var iBtn = MakeToggleButton("I", () => italic, () => italic = !italic);
        var uBtn = MakeToggleButton("U", () => under, () => under = !under);

        // Left/Center/Right alignment.
        var lBtn = MakeToggleButton("L", () => align == "left", () => align = "left");
        var cBtn = MakeToggleButton("C", () => align == "center", () => align = "center");
        var rBtn = MakeToggleButton("R", () => align == "right", () => align = "right");

        // Text colour swatches.
        var textColorRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var swatch in new[] { "#3f2e1e", "#111827", "#6D28D9", "#BE123C", "#1D4ED8", "#047857" })
        {
            var swatchChip = new Button
            {
                Width = 16, Height = 16, Margin = new Thickness(1),
                Background = SafeBrush(swatch), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(0),
            };
            swatchChip.Click += (_, _) => { textColor = swatch; box.Foreground = SafeBrush(swatch); };
            textColorRow.Children.Add(swatchChip);
        }

        var pinLabel = new TextBlock { Text = "Pin to notifications", FontWeight = FontWeight.Bold, FontSize = 13, Foreground = BrushOf("#111827"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var pin = new CheckBox { Content = pinLabel, IsChecked = nag, Foreground = BrushOf("#111827"), FontWeight = FontWeight.Bold };
        pin.IsCheckedChanged += (_, _) => nag = pin.IsChecked == true;

        var deleteBtn = new Button
        {
            Content = new TextBlock { Text = "Delete", Foreground = Brushes.White, FontWeight = FontWeight.Bold },
            Background = BrushOf("#E11D48"), Foreground = Brushes.White, BorderBrush = BrushOf("#9F1239"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6),
            IsVisible = id > 0,
        };
        // Deleting an existing note, or pressing Delete on an unsaved one, closes the editor and
        // redraws the desktop board.
        // A refusal shows through Guard, as the editor's twin (SheetOptions, MainWindow.StickyEditorHandlers.cs) does.
        deleteBtn.Click += (_, _) => Guard(async () => { if (id > 0) await _api.Call("sticky_delete", new() { ["id"] = id }); CloseSticky(); await RefreshChrome(); });
        var cancelBtn = new Button { Content = new TextBlock { Text = "Cancel", Foreground = BrushOf("#111827"), FontWeight = FontWeight.Bold }, Background = Brushes.White, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 6) };
        cancelBtn.Click += (_, _) => CloseSticky();
        var saveBtn = new Button { Classes = { "solid" }, Content = "Save" };
        saveBtn.Click += (_, _) => Guard(async () =>
        {
            // The size is sent as "Npx", for example 24 becomes "24px", which is the form parsed
            // back at load. The flags below are added only when true.
            var payload = new Dictionary<string, object?> { ["content"] = box.Text ?? "", ["color"] = color, ["text_color"] = textColor, ["text_align"] = align, ["font_family"] = font, ["font_size"] = size + "px" };
            if (bold) payload["bold"] = true;
            if (italic) payload["italic"] = true;
            if (under) payload["underline"] = true;
            if (nag) payload["is_nag"] = true;
            if (id > 0) payload["id"] = id;
            await _api.Call("sticky_save", payload);
            CloseSticky();
            await RefreshChrome();
        });

        var actRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var b in new Control[] { bBtn, iBtn, uBtn, lBtn, cBtn, rBtn, btnSmall, sizeLabel, btnBig, textColorRow })
            actRow.Children.Add(b);

        var editor = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                box,
                // The formatting controls live in one bordered white container.
                new Border
                {
                    Background = Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock { Text = "NOTE COLOR", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                            colorRow,
                            new TextBlock { Text = "FONT", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                            fontRow,
                            actRow,
                        }
                    }
                },
                // Footer: Delete and Pin on the left, Cancel and Save on the right.
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { deleteBtn, pin } },
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { cancelBtn, saveBtn }, [Grid.ColumnProperty] = 1 },
                    },
                }
            }
        };

        card.Width = 560;
        card.MaxHeight = 640;
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        card.Background = SafeBrush(color);
        card.CornerRadius = new CornerRadius(22);
        card.Padding = new Thickness(18);
        card.BoxShadow = BoxShadows.Parse("0 18 40 0 #55000000");
        card.Child = new ScrollViewer { Content = editor };
        // Marking presses inside the card as handled keeps them from bubbling up past the card.
        card.PointerPressed += (_, e) => e.Handled = true;

        var stickyScrim = new Border { Background = Brushes.Transparent };
        // A press on the transparent scrim outside the card closes the editor without saving.
        stickyScrim.PointerPressed += (_, _) => { CloseSticky(); _fly!.IsOpen = false; };
        // Whatever the overlay held before is cleared, so only one editor is ever shown.
        _overlay.Children.Clear();
        // The scrim is added before the card so the card is drawn on top and receives its own
        // clicks.
        _overlay.Children.Add(stickyScrim);
        _overlay.Children.Add(card);
        // A card dismissed before (DismissCenteredModal) leaves the overlay refusing presses.
        _overlay.IsHitTestVisible = true;
        _overlay.IsVisible = true;
        // Focus is posted at Background priority so it runs after the new controls are attached.
        Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Saves the accountant's details, then emails the period currently shown in the books.
    /// </summary>
    private async Task BooksEmail(string name, string email)
    {
        // Settings are saved only if a name or email was given. That save also writes an empty
        // bank_name and a fiscal_month of 0.
        if (name.Length > 0 || email.Length > 0)
            await _api.Call("books_save", new() { ["op"] = "save_settings", ["accountant_name"] = name, ["accountant_email"] = email, ["bank_name"] = "", ["fiscal_month"] = 0 });
        // The email is sent even when both fields are empty, using the shown from/to period as it
        // stands.
        var r = await _api.Call("books_save", new() { ["op"] = "email_accountant", ["email"] = email, ["from"] = _booksShownFrom, ["to"] = _booksShownTo });
        Toast("Sent to " + JsonFields.S(r, "emailed") + ".");
    }
}
