/*
 * These nested classes hold the controls and data that the main window's event handlers need, and
 * each exposes methods that are wired to Avalonia events. Printing asks the API for a work-order
 * PDF and passes it to DeliverPdf. The hover handlers stop the running DispatcherTimer and start a
 * new StickyWiggle motion on both enter and leave, and FrameAnimator interpolates scale and angle
 * between keyframes on every tick. SheetOptions holds the open sticky editor's state; the chip,
 * color and font handlers write into it, and save turns the text into HTML and posts it. The
 * handlers reach the window through their Owner, Window or HoverOwner fields, so those fields must
 * be set before any event fires.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class PrintContext
    {
        public MainWindow window;
        public JsonElement wo;
        public Button send;
        public TextBlock statusLine;

        internal async Task OnPrintWorkOrder()
        {
            // The button is disabled before the first await, so a second click while the request
            // is running returns here and no duplicate print job starts.
            if (!send.IsEnabled) return;
            send.IsEnabled = false; send.Content = "Preparing…";
            statusLine.Text = "Building the work order…";
            try
            {
                var r = await window._api.Call("workorder_pdf", new Dictionary<string, object?> { ["id"] = JsonFields.I(wo, "id") });
                // When the reply carries an empty filename, "work-order.pdf" is used, and the
                // preview title is built from the work order's number field.
                await window.DeliverPdf(JsonFields.S(r, "pdf_base64"), JsonFields.S(r, "filename").Length > 0 ? JsonFields.S(r, "filename") : "work-order.pdf", true, "Work order " + JsonFields.S(wo, "number"));
                // On success the button stays disabled and reads "Opened". Only the catch path
                // turns it back on for a retry.
                statusLine.Text = "Print preview opened."; statusLine.Foreground = BrushOf("#047857"); send.Content = "Opened";
            }
            catch (Exception ex) { statusLine.Text = "Could not print. " + ex.Message; statusLine.Foreground = BrushOf("#B91C1C"); send.Content = "Send to printer"; send.IsEnabled = true; }
        }
    }

    // The note "+" lifts and wiggles while the pointer rests on it.
    private sealed class PlusButtonAnimator
    {
        public DispatcherTimer plusMotion;
        public ScaleTransform plusScale;
        public TranslateTransform plusLift;
        public MainWindow Owner;

        internal void OnPlusPointerEnter(object sender, PointerEventArgs e)
        {
            // The previous timer is stopped first so that two animations never drive the same
            // transforms at once. The plus button passes a null rotation and a tilt of 0, so it
            // only scales and lifts.
            plusMotion?.Stop();
            plusMotion = StickyWiggle(plusScale, null, plusLift, 0, true);
        }

        internal void OnPlusPointerLeave(object sender, PointerEventArgs e)
        {
            plusMotion?.Stop();
            // The false flag plays the settle-back motion instead of the rise.
            plusMotion = StickyWiggle(plusScale, null, plusLift, 0, false);
        }
    }

    /// <summary>
    /// Handles hover and press on a mini note shown on the board. The window is reached through
    /// HoverOwner.Owner, so HoverOwner must have its Owner set.
    /// </summary>
    private sealed class StickyFlyoutHandlers
    {
        public Border mini;
        public JsonElement captured;
        public DispatcherTimer motion;
        public ScaleTransform scale;
        public RotateTransform spin;
        public TranslateTransform lift;
        public double tilt;
        public PlusButtonAnimator HoverOwner;

        internal void OnFlyoutEnter(object sender, PointerEventArgs e)
        {
            // Peel back and face the reader while the cursor rests on the note.
            HoverOwner.Owner.ShowStickyFly(mini, captured);
            motion?.Stop();
            motion = StickyWiggle(scale, spin, lift, tilt, true);
        }

        internal void OnFlyoutLeave(object sender, PointerEventArgs e)
        {
            // _fly is checked for null because leaving can happen before any flyout has been
            // created.
            if (HoverOwner.Owner._fly != null) HoverOwner.Owner._fly.IsOpen = false;
            motion?.Stop();
            motion = StickyWiggle(scale, spin, lift, tilt, false);
        }

        internal void OnFlyoutPressed(object sender, PointerPressedEventArgs e)
        {
            // The press is marked handled so it does not also reach handlers further up. The
            // flyout is closed before the editor opens so the two do not overlap.
            e.Handled = true;
            if (HoverOwner.Owner._fly != null) HoverOwner.Owner._fly.IsOpen = false;
            HoverOwner.Owner.OpenStickyEditor(captured);
        }
    }

    // The "more" button lists the notes that did not fit on the board.
    private sealed class MoreMenuHandlers
    {
        public List<JsonElement> rest;
        public Button moreBtn;
        public PlusButtonAnimator HoverOwner;

        internal void OnMoreClicked(object sender, RoutedEventArgs e)
        {
            var list = new StackPanel { Width = 260, Spacing = 1 };
            foreach (var item in rest)
            {
                // The content field is preferred and preview is used when content is empty. Either
                // one is reduced to plain text by StickyPlain.
                var text = StickyPlain(JsonFields.S(item, "content").Length > 0 ? JsonFields.S(item, "content") : JsonFields.S(item, "preview"));
                // Long text is cut to 77 characters plus an ellipsis, so a 100-character note
                // shows 78 characters.
                if (text.Length > 80) text = text.Substring(0, 77) + "…";
                var face = StickyFace(item, 12, 230, false);
                face.Text = text.Length == 0 ? "(empty note)" : text;
                var button = new Button();
                button.Classes.Add("menu");
                // A note with no color of its own falls back to a pale default background.
                button.Background = SafeBrush(JsonFields.S(item, "color").Length > 0 ? JsonFields.S(item, "color") : "#fefce8");
                button.Content = face;
                // Each row gets its own handler object, so every button opens the note from its
                // own loop pass.
                var opener = new NoteOpenHandler { note = item, MenuOwner = this };
                button.Click += opener.OnNoteClicked;
                list.Children.Add(button);
            }
            HoverOwner.Owner.ShowMenu(moreBtn, list, PlacementMode.Bottom);
        }
    }

    private sealed class NoteOpenHandler
    {
        public JsonElement note;
        public MoreMenuHandlers MenuOwner;

        internal void OnNoteClicked(object sender, RoutedEventArgs e)
        {
            // The popup menu is closed before the editor opens.
            MenuOwner.HoverOwner.Owner.ClosePop();
            MenuOwner.HoverOwner.Owner.OpenStickyEditor(note);
        }
    }

    // One tick of a note's hover motion: steps through (t, scale, angle) keyframes.
    private sealed class FrameAnimator
    {
        public DateTime start;
        public double DurationMs;
        public (double, double, double)[] frames;
        public ScaleTransform scale;
        public RotateTransform spin;
        public TranslateTransform lift;
        public bool over;
        public DispatcherTimer timer;

        internal void OnFrame(object sender, EventArgs e)
        {
            // p is the fraction of the duration that has elapsed, clamped to 0..1. For example,
            // 150 ms into a 300 ms run gives 0.5.
            var p = Math.Clamp((DateTime.UtcNow - start).TotalMilliseconds / DurationMs, 0, 1);
            // The first and last keyframes are the default segment, and the loop narrows it to the
            // first keyframe whose time is at or after p. For keyframe times 0, 0.5 and 1 with p =
            // 0.25, the segment is 0..0.5 and u is 0.5.
            var (ta, sa, aa) = frames[0];
            var (tb, sb, ab) = frames[^1];
            for (var i = 1; i < frames.Length; i++)
                if (p <= frames[i].Item1) { (ta, sa, aa) = frames[i - 1]; (tb, sb, ab) = frames[i]; break; }
            // The width floor avoids a division by zero when two keyframes share the same time.
            var seg = Math.Max(0.001, tb - ta);
            var u = (p - ta) / seg;
            // This is linear interpolation inside the segment. With sa = 1, sb = 1.1 and u = 0.5,
            // the scale becomes 1.05.
            var s = sa + (sb - sa) * u;
            var a = aa + (ab - aa) * u;
            scale.ScaleX = s; scale.ScaleY = s;
            if (spin != null) spin.Angle = a;
            // While hovering, the note rises to -5 over the first quarter of the run, so p = 0.1
            // gives -2. On leave it sinks from -5 back to 0.
            lift.Y = over ? -5.0 * Math.Min(1, p / 0.25) : -5.0 * (1 - p);
            if (!over) lift.Y = -5.0 * (1 - p);
            // At the end the timer stops, and a hovered note is pinned at exactly -5 so it does
            // not rest slightly short.
            if (p >= 1)
            {
                timer.Stop();
                if (over) lift.Y = -5;
            }
        }
    }

    // State of the open sticky-note editor: color, font, size, styling and the nag pin.
    private sealed class SheetOptions
    {
        public string color;
        public Border card;
        public TextBox box;
        public int fontIndex;
        public List<Button> fontBtns;
        public string font;
        public int size;
        public TextBlock sizeLabel;
        public bool bold;
        public bool italic;
        public bool under;
        public string align;
        public string textColor;
        public bool IsNag;
        public CheckBox pin;
        public MainWindow Window;
        public int NoteId;

        /// <summary>
        /// Both the card and the text box take the color so the editing area matches the note.
        /// </summary>
        internal void ApplyColor(string c)
        {
            color = c;
            card.Background = SafeBrush(c);
            box.Background = SafeBrush(c);
        }

        /// <summary>
        /// Only the button at fontIndex is highlighted, using the same colors as the styling chips.
        /// </summary>
        internal void RefreshFontButtons()
        {
            for (var i = 0; i < fontBtns.Count; i++)
            {
                var active = i == fontIndex;
                fontBtns[i].Background = active ? BrushOf("#4C1D95") : Brushes.White;
                if (fontBtns[i].Content is TextBlock label)
                    label.Foreground = active ? Brushes.White : BrushOf("#111827");
            }
        }

        internal void DecreaseSize(object sender, RoutedEventArgs e)
        {
            // The size stays within 14..28. Pressing decrease at 14 keeps it at 14, and the label
            // and box are updated either way.
            size = Math.Clamp(size - 1, 14, 28);
            sizeLabel.Text = size.ToString();
            box.FontSize = size;
        }

        internal void IncreaseSize(object sender, RoutedEventArgs e)
        {
            size = Math.Clamp(size + 1, 14, 28);
            sizeLabel.Text = size.ToString();
            box.FontSize = size;
        }

        /// <summary>
        /// Each getter is paired with a toggle or setter and is meant to be used as a chip's IsOn
        /// and toggle delegates.
        /// </summary>
        internal bool GetBold() => bold;

        internal void ToggleBold()
        {
            bold = !bold;
            // ApplyStickyLook is passed all four style values each time, so one change reapplies
            // the whole look.
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal bool GetItalic() => italic;

        internal void ToggleItalic()
        {
            italic = !italic;
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal bool GetUnderline() => under;

        internal void ToggleUnderline()
        {
            under = !under;
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal bool GetAlignLeft() => align == "left";

        internal void SetAlignLeft()
        {
            align = "left";
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal bool GetAlignCenter() => align == "center";

        internal void SetAlignCenter()
        {
            align = "center";
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal bool GetAlignRight() => align == "right";

        internal void SetAlignRight()
        {
            align = "right";
            ApplyStickyLook(box, bold, italic, under, align);
        }

        internal void OnNagChanged(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as not pinned.
            IsNag = pin.IsChecked ?? false;
        }

        /// <summary>
        /// The handler is async void because it is an event handler. The delete work runs inside
        /// Window.Guard.
        /// </summary>
        internal async void OnDeleteClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(DeleteStickyAsync);
        }

        internal async Task DeleteStickyAsync()
        {
            // The note is deleted on the server first. The editor then closes and the window
            // chrome reloads.
            await Window._api.Call("sticky_delete", new Dictionary<string, object?> { ["id"] = NoteId });
            Window.CloseSticky();
            await Window.RefreshChrome();
        }

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            Window.CloseSticky();
        }

        internal async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            await Window.Guard(SaveStickyAsync);
        }

        // The note body goes to the server as encoded HTML with line breaks and styling tags.
        internal async Task SaveStickyAsync()
        {
            // Encoding runs before the <br> and style tags are added, so only the user's text is
            // escaped. For example, "a<b\r\nc" becomes "a&lt;b<br>c". CRLF is folded to LF first;
            // otherwise a stray \r would be left before each <br>.
            var html = WebUtility.HtmlEncode(box.Text ?? "").Replace("\r\n", "\n").Replace("\n", "<br>");
            // The tags nest with underline innermost and italic outermost, so all three options
            // give "<i><b><u>…</u></b></i>".
            if (under) html = "<u>" + html + "</u>";
            if (bold) html = "<b>" + html + "</b>";
            if (italic) html = "<i>" + html + "</i>";
            // The size is sent as a CSS string such as "16px", and the nag pin is sent as 1 or 0.
            await Window._api.Call("sticky_save", new Dictionary<string, object?>
            {
                ["id"] = NoteId,
                ["content"] = html,
                ["color"] = color,
                ["is_nag"] = IsNag ? 1 : 0,
                ["font_size"] = size + "px",
                ["font_family"] = font,
                ["text_align"] = align,
                ["text_color"] = textColor
            });
            Window.CloseSticky();
            // After a save the window's _stickyShown is reset to -1. The delete path does not do
            // this.
            Window._stickyShown = -1;
            await Window.RefreshChrome();
        }

        /// <summary>
        /// A press on this element closes the editor, and marking it handled stops the press from
        /// reaching other handlers.
        /// </summary>
        internal void OnEditorPressed(object sender, PointerPressedEventArgs e)
        {
            Window.CloseSticky();
            e.Handled = true;
        }

        internal void FocusBox()
        {
            box.Focus();
        }
    }

    /// <summary>
    /// Each color swatch gets its own handler that carries the color it applies.
    /// </summary>
    private sealed class ColorPickHandler
    {
        public string pick;
        public SheetOptions Editor;

        internal void OnColorPicked(object sender, RoutedEventArgs e)
        {
            Editor.ApplyColor(pick);
        }
    }

    private sealed class FontChoice
    {
        public int idx;
        public SheetOptions Editor;

        internal void OnFontPicked(object sender, RoutedEventArgs e)
        {
            // The index and the font key are updated together so that the highlighted button, the
            // preview font and the saved font_family agree.
            Editor.fontIndex = idx;
            Editor.font = FontKey(idx);
            Editor.box.FontFamily = FontFamilyFor(Editor.font);
            Editor.RefreshFontButtons();
        }
    }

    // A styling chip (bold, italic, alignment …) that shows whether its option is on.
    private sealed class ToggleChipHandler
    {
        public Func<bool> IsOn;
        public Button ToggleButton;
        public TextBlock ChipLabel;
        public Action toggle;

        internal void RefreshVisuals()
        {
            // IsOn is read after any change, so the chip shows the current state rather than the
            // previous one.
            var active = IsOn();
            ToggleButton.Background = active ? BrushOf("#4C1D95") : Brushes.White;
            ChipLabel.Foreground = active ? Brushes.White : BrushOf("#111827");
        }

        internal void OnChipClicked(object sender, RoutedEventArgs e)
        {
            // The toggle runs before the refresh so the chip's colors show the new value.
            toggle();
            RefreshVisuals();
        }
    }

    private sealed class InkColorChoice
    {
        public string pick;
        public SheetOptions Editor;

        internal void OnTextColorPicked(object sender, RoutedEventArgs e)
        {
            // The color is stored for the save payload and also applied to the box as a live
            // preview.
            Editor.textColor = pick;
            Editor.box.Foreground = SafeBrush(pick);
        }
    }

    // The dialog that picks who works a job.
    private sealed partial class AssignDialog
    {
        /// <summary>
        /// Each entry pairs two strings with the checkbox they belong to. Only the checkbox is read
        /// here.
        /// </summary>
        public List<(string, string, CheckBox)> boxes;
        public TextBlock count;
        public MainWindow Owner;
        public Button apply;
        public int apptId;

        internal void UpdateCount()
        {
            // A null check state counts as unchecked. One checked box gives "1 person on this
            // job." and three give "3 people on this job."
            var n = boxes.Count(t => t.Item3.IsChecked ?? false);
            count.Text = n == 0 ? "Nobody checked. Apply marks this job Unassigned." : n + (n == 1 ? " person on this job." : " people on this job.");
        }

        internal void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            Owner.ClosePop();
        }

        /// <summary>
        /// Dismissing closes the popup just as Cancel does, and nothing is applied.
        /// </summary>
        internal void OnDismissClicked(object sender, RoutedEventArgs e)
        {
            Owner.ClosePop();
        }
    }
}
