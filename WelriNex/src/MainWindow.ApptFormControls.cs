/*
 * Builds the controls used on the appointment form. Small string helpers split names, treat
 * zero-like amounts as blank and hide a "0000" lock code. Styled boxes, buttons, pills and tiles
 * are also built here, along with two paired inputs: a time picker and a number box with a slider.
 * Each pair keeps its two sides in step through a local guard flag, so one side's update does not
 * echo back. ApptJobPanel shows only a hint until the appointment has an id of 1 or more. After
 * that it lays out the sections and posts PaintApptChecklist and PaintApptMedia to the UI thread.
 * ShowApptPhoto decodes base64 file data and either opens a video in the system player or shows an
 * image in a popup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // First and last names come as one string, split on the first space.
    private static string FirstOf(string name)
    {
        // The count of 2 keeps everything after the first space together, so "Ann Mary Lee" gives
        // "Ann"; an empty or all-space name leaves no parts and gives "".
        var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "" : parts[0];
    }
    private static string LastOf(string name)
    {
        var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // For "Ann Mary Lee" this gives "Mary Lee"; a single word gives "".
        return parts.Length > 1 ? parts[1] : "";
    }

    private static bool HouseBlank(string? value)
    {
        // Null, whitespace, and zero written as 0, 0.0 or 0.00 count as blank; other spellings
        // such as "00" or "0.000" do not.
        var v = (value ?? "").Trim();
        return v.Length == 0 || v == "0" || v == "0.0" || v == "0.00";
    }

    // A lock code of "0000" counts as no code, so the field shows an empty box.
    private static string RealAccess(string? raw)
    {
        var v = (raw ?? "").Trim();
        // Surrounding whitespace is trimmed first, so " 0000 " also becomes empty; any other code
        // is returned trimmed.
        return v.Equals("0000", StringComparison.OrdinalIgnoreCase) ? "" : v;
    }

    // A white, dark-ink text box matching the design fields.
    private static TextBox Field(string text, double width = 0)
    {
        // A width of 0 or less leaves Width as NaN, so the box takes its size from the layout
        // instead of a fixed width.
        var tb = new TextBox { Text = text, Width = width > 0 ? width : double.NaN, MinHeight = 30, FontSize = 13, FontWeight = FontWeight.SemiBold,
            Foreground = BrushOf("#0F172A"), BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        return tb;
    }

    // The same box holding a value, with its caption as the watermark (sign-in form, refund and
    // receipt forms).
    private static TextBox Field(string label, string text)
    {
        var tb = Field(text);
        tb.Watermark = label;
        return tb;
    }

    // A time picker: hour / minute / AM-PM dropdowns kept in sync with a "hh:mm tt" text box
    // that is returned alongside it. Everything is the same height.
    private static (Control picker, TextBox box) TimeSelect(string text)
    {
        // This box holds the time value the caller reads and writes; typing into it or setting its
        // Text moves the dropdowns, and picking in the dropdowns rewrites it.
        var box = new TextBox { Text = text ?? "" };

        var hour = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold, MinHeight = CalSlot };
        for (int h = 1; h <= 12; h++) hour.Items.Add(h.ToString(CultureInfo.InvariantCulture));

        var minute = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold, MinHeight = CalSlot };
        var minutes = new System.Collections.Generic.List<string>();
        // Minutes come only in steps of five, 00 through 55, twelve entries.
        for (int m = 0; m < 60; m += 5) minutes.Add(m.ToString("00", CultureInfo.InvariantCulture));
        minute.ItemsSource = minutes;

        var ap = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeight.SemiBold, MinHeight = CalSlot };
        ap.Items.Add("AM"); ap.Items.Add("PM");

        // One flag serves both directions: while the box is being written from the dropdowns,
        // fromBox returns at once, and while the dropdowns are being set from the box, pushBox
        // does.
        bool sync = false;
        void pushBox()
        {
            if (sync) return;
            sync = true;
            // A dropdown with no selection adds nothing, because a null string concatenates as
            // empty; for example, no minute chosen gives "8: AM".
            box.Text = (hour.SelectedItem as string) + ":" + (minute.SelectedItem as string) + " " + (ap.SelectedItem as string);
            sync = false;
        }
        hour.SelectionChanged += (_, _) => pushBox();
        minute.SelectionChanged += (_, _) => pushBox();
        ap.SelectionChanged += (_, _) => pushBox();

        // Set the dropdowns from a "hh:mm tt" string.
        void fromBox()
        {
            if (sync) return;
            // Trace for "2:37 pm": pm is true, digits is "2:37", h is 2 and mm is 37, so the
            // dropdowns show 2, 35 and PM.
            var t = (box.Text ?? "").Trim();
            sync = true;
            try
            {
                bool pm = t.EndsWith("PM", StringComparison.OrdinalIgnoreCase);
                // TrimEnd strips any trailing run of these letters and spaces, leaving just the
                // hour and minute text.
                string digits = t.TrimEnd('A', 'a', 'P', 'p', 'M', 'm', ' ');
                var p = digits.Split(':');
                // An unparsable hour falls back to 8 and the minute to 0, so an empty box gives
                // 8:00 AM.
                int h = p.Length > 0 && int.TryParse(p[0].Trim(), out var hp) ? hp : 8;
                int mm = p.Length > 1 && int.TryParse(p[1].Trim(), out var mp) ? mp : 0;
                // Hour 0 or 12 maps to 12, because the hour list runs 1 through 12.
                int hi = h % 12; hi = hi == 0 ? 12 : hi;
                hour.SelectedItem = hi.ToString(CultureInfo.InvariantCulture);
                // Minutes are rounded down to the five-minute list, for example 37 becomes 35.
                minute.SelectedItem = (mm - mm % 5).ToString("00", CultureInfo.InvariantCulture);
                ap.SelectedItem = pm ? "PM" : "AM";
            }
            catch { }
            finally { sync = false; }
        }
        // Any change to Text, including one made by code outside this method, is parsed back into
        // the dropdowns.
        box.PropertyChanged += (_, ev) => { if (ev.Property == TextBox.TextProperty) fromBox(); };
        // This initial run selects the dropdowns for the starting text.
        fromBox();

        // The columns are hour, an 8-wide gap holding the colon, minute, a plain 8-wide gap, and
        // AM/PM.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*") };
        grid.Children.Add(hour);
        var colon = new TextBlock { Text = ":", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#334155"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(colon, 1); grid.Children.Add(colon);
        Grid.SetColumn(minute, 2); grid.Children.Add(minute);
        Grid.SetColumn(ap, 4); grid.Children.Add(ap);
        // The box is not placed in the grid; the caller decides where, or whether, to show it.
        return (grid, box);
    }

    private static TextBlock Muted(string text) => new TextBlock
    {
        Text = text, FontSize = 10, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 2)
    };

    private static StackPanel Stack(params Control[] kids)
    {
        var s = new StackPanel { Spacing = 2 };
        foreach (var k in kids) s.Children.Add(k);
        return s;
    }

    // A bordered panel with a purple title, used for the checklist and media sections.
    private static Border Section(string title, params Control[] kids)
    {
        var inner = new StackPanel { Spacing = 4 };
        inner.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95") });
        foreach (var k in kids) inner.Children.Add(k);
        return new Border { BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6), Background = Brushes.White, Child = inner };
    }

    /// <summary>
    /// An id below 1 means the appointment has not been saved yet, so no sections are built.
    /// </summary>
    private Control ApptJobPanel(int id, string email, string clientId)
    {
        var outer = new StackPanel { Spacing = 8 };
        if (id < 1)
        {
            outer.Children.Add(new TextBlock { Text = "Save the appointment first. Then you can attach a checklist and add photos.", Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            return outer;
        }
        var checklist = new StackPanel { Spacing = 6 };
        var media = new StackPanel { Spacing = 6 };
        outer.Children.Add(Section("CHECKLIST", checklist));
        outer.Children.Add(Section("PHOTOS & VIDEO", media));
        outer.Children.Add(CustomerPhotosSection(clientId, id));
        // Posting defers both painters until after the panel is returned and placed; their tasks
        // are discarded, so this method does not wait for them.
        Dispatcher.UIThread.Post(() => { _ = PaintApptChecklist(checklist, id); _ = PaintApptMedia(media, id, email); });
        return outer;
    }

    private static TextBlock ErrLine(string text) => new TextBlock { Text = text, Foreground = BrushOf("#B91C1C"), TextWrapping = TextWrapping.Wrap };

    // Rounded button that runs an async action when clicked.
    private Button JobBtn(string text, string bg, string fg, Func<Task> go)
    {
        var b = new Button
        {
            Content = text, Background = BrushOf(bg), Foreground = BrushOf(fg), FontWeight = FontWeight.Bold, FontSize = 12,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 6, 6),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // The caller supplies the work as a delegate that returns a task, and the click handler
        // awaits it.
        b.Click += async (_, _) => await go();
        return b;
    }

    // ---------- Checklist + media on the appointment dialog ----------
    private void ShowApptPhoto(string name, string mime, string b64, string kind)
    {
        // Empty data means nothing came back, so the user gets a toast and no window opens.
        if (b64.Length == 0) { Toast("No file came back."); return; }
        try
        {
            // Text that is not valid base64 throws here and is shown by the outer catch as a
            // toast.
            var bytes = Convert.FromBase64String(b64);
            var w = new Window { Title = name.Length > 0 ? name : "Worksite file", Width = 840, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = BrushOf("#0F172A") };
            // Data counts as video when the kind says so or the MIME type starts with "video";
            // everything else is treated as an image.
            if (kind == "video" || mime.StartsWith("video", StringComparison.OrdinalIgnoreCase))
            {
                // Video is written to a temp file and opened in the default player.
                var path = Path.Combine(Path.GetTempPath(), "mv-media-" + Guid.NewGuid().ToString("N") + ".mp4");
                File.WriteAllBytes(path, bytes);
                w.Content = new StackPanel { Margin = new Thickness(16), Spacing = 8, Children = {
                    new TextBlock { Text = "Video saved. Opening it in your player.", Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = path, Foreground = BrushOf("#CBD5E1"), TextWrapping = TextWrapping.Wrap } } };
                Pop(w);
                // UseShellExecute lets the OS open the file with its default app; if that fails, a
                // toast appears but the info window stays open.
                try { var p = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }; System.Diagnostics.Process.Start(p); }
                catch (Exception ex) { Toast(ex.Message); }
            }
            else
            {
                // Bytes that do not decode as an image throw before Pop, so the error shows as a
                // toast and no window appears.
                var img = new Avalonia.Controls.Image { Source = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(bytes)), Stretch = Avalonia.Media.Stretch.Uniform, Margin = new Thickness(8) };
                w.Content = img;
                Pop(w);
            }
        }
        catch (Exception ex) { Toast(ex.Message); }
    }

    private static Button PillBtn(string text, string bg, string border)
    {
        // White label on a filled pill; the fill lightens while the pointer is over it.
        IBrush fill = BrushOf(bg), hover = BrushOf(Lift(bg));
        var b = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
            Background = fill, BorderBrush = BrushOf(border), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4), Margin = new Thickness(4, 2, 0, 0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        b.Classes.Add("ink");
        // Hover swaps the Background directly: the Lift brush on enter, and the original fill on
        // exit.
        b.PointerEntered += (_, _) => b.Background = hover;
        b.PointerExited += (_, _) => b.Background = fill;
        return b;
    }

    // A labelled on/off check box inside a bordered pill.
    private static (Border pill, CheckBox box) TogglePill(string label, string bg, string border, string ink, bool on)
    {
        // The caller reads or observes IsChecked on the returned box; the pill is only the visual
        // wrapper.
        var box = new CheckBox { IsChecked = on, Margin = new Thickness(6, 0, 0, 0) };
        var pill = new Border { Background = BrushOf(bg), BorderBrush = BrushOf(border), BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 2), Margin = new Thickness(0, 2, 4, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = {
                    new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(ink), VerticalAlignment = VerticalAlignment.Center },
                    box } } };
        return (pill, box);
    }

    // A number that can be typed in a box or dragged on a slider, kept in step.
    private static (StackPanel wrap, TextBox box, Slider slider) NumPair(string label, string value, double min, double max, double step, string accent)
    {
        // A blank or zero-like value shows an empty box, not a 0.
        var box = Field(HouseBlank(value) ? "" : (value ?? "").Trim(), 0);
        // Starts at the bottom of the range while the value is blank.
        double start = 0; double.TryParse(HouseBlank(value) ? "" : (value ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out start);
        var slider = new Slider { Minimum = min, Maximum = max, SmallChange = step, LargeChange = step, TickFrequency = step,
            IsSnapToTickEnabled = true, MinHeight = 28,
            Value = Math.Clamp(start == 0 && min > 0 ? min : start, min, max), Foreground = BrushOf(accent) };
        bool locked = false;
        bool drag = false;   // set while the handle is held; only then does the slider write to the box
        // The handler is registered with handledEventsToo set to true, so it still runs when the
        // slider's own input handling marks the press as handled.
        slider.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, _) => drag = true,
            Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        // Dragging writes the whole number into the box.
        slider.PropertyChanged += (_, e) =>
        {
            if (locked || e.Property != Slider.ValueProperty) return;
            locked = true;
            // Only a press-and-drag writes to the box, so a slider change caused by pressing Enter
            // in the box does not rewrite what was typed; 12.5 rounds to 13.
            if (drag) box.Text = ((int)Math.Round(slider.Value, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);
            locked = false;
        };
        slider.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => drag = false,
            Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        box.KeyUp += (_, e) =>
        {
            // The box pushes its value to the slider only on Enter, not on every keystroke.
            if (locked || e.Key != Avalonia.Input.Key.Enter) return;
            if (double.TryParse((box.Text ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v))
                slider.Value = Math.Clamp(v, min, max);
        };
        var wrap = new StackPanel { Spacing = 1, Children = { Muted(label.ToUpperInvariant()), box, slider } };
        return (wrap, box, slider);
    }

    // A picture tile with a small label on the top-left corner.
    private static (Border box, Avalonia.Controls.Image pic) MapBox(string kicker)
    {
        // UniformToFill crops the image to cover the 96-high tile, and the tile's ClipToBounds
        // keeps the overflow inside the rounded border.
        var pic = new Avalonia.Controls.Image { Stretch = Avalonia.Media.Stretch.UniformToFill };

        var link = new Border
        {
            Background = BrushOf("#CC0F172A"), CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(4),
            IsHitTestVisible = false,
            Child = new TextBlock { Text = kicker, FontSize = 9, FontWeight = FontWeight.Black, Foreground = Brushes.White, Margin = new Thickness(4, 1) }
        };
        var box = new Border
        {
            Height = 96, Background = BrushOf("#E5E7EB"), BorderBrush = BrushOf("#64748B"), BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8), ClipToBounds = true, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Child = new Grid { Children = { pic, link } }
        };
        // No source or click handler is set here; the caller fills pic.Source and wires clicks on
        // box.
        return (box, pic);
    }
}
