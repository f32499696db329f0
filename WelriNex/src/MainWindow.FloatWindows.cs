using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Text.Json;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ---------------- floating app windows ----------------
        // Messages / Photo / Notifications / Radar: floating, draggable,
        // minimizable, min/max/close caption — all visible on open.
        private MainWindow.FloatWin EnsureWin(string id, string title, string header, string accent,
            double width, double height, int glyph = 0, Action<StackPanel>? seed = null)
        {
            EnsureFloats();
            // On reopen the title, colors, size, glyph and seed arguments are ignored; the window
            // comes back at its stored Width and Height, not at any size it was dragged to with
            // the grip.
            if (_floatWins.TryGetValue(id, out var existing))
            {
                // Generic reopen: show an existing app window (un-minimize / un-hide) without recreating.
                bool unmin = existing.Min;
                existing.Min = false;                          // was a stranded minimized state -> invisible
                existing.BodyHost.IsVisible = true;
                existing.Chrome.Width = existing.Width;
                existing.Chrome.Height = existing.Height;      // EnsureWin owns the size; don't reuse a stale maximized/minimized height
                // Clears any width cap so the restored Width applies in full.
                existing.Chrome.MaxWidth = double.PositiveInfinity;
                existing.Chrome.IsVisible = true;
                existing.Chrome.Opacity = 1;
                if (unmin)
                {
                    // Restore the fill and the body panel's corner radius that the minimized pill changed;
                    // existing content is never cleared.
                    var bk = existing.Chrome.Child as Grid;                                // the same Grid the build path added
                    // The fill Border is the first child of the chrome's grid, and the first child
                    // of its DockPanel is the caption Border, because the build path adds the
                    // caption before the body.
                    if (bk != null && bk.Children.Count > 0 && bk.Children[0] is Border fillBorder)
                    {
                        fillBorder.Background = Brushes.White;
                        if (fillBorder.Child is DockPanel dpane && dpane.Children.Count > 0 && dpane.Children[0] is Border bodyPanel)
                            bodyPanel.CornerRadius = new CornerRadius(12, 12, 0, 0);
                    }
                }
                if (existing.TitleText != null) existing.TitleText.Text = existing.FullTitle;
                if (existing.TitleGlyph != null) existing.TitleGlyph.IsVisible = true;
                if (existing.MinGlyph != null) existing.MinGlyph.Text = Ico(0xE921);
                if (existing.Head != null) { existing.Head.Padding = new Thickness(10, 6); existing.Head.CornerRadius = new CornerRadius(12, 12, 0, 0); }
                // These lines undo the pill constraints. A NaN caption height lets the caption
                // auto-size again.
                existing.Chrome.MinHeight = 0;
                existing.Chrome.MaxHeight = double.PositiveInfinity;
                existing.Chrome.ClipToBounds = false;
                existing.Chrome.CornerRadius = new CornerRadius(12);
                if (existing.Head != null) existing.Head.Height = double.NaN;
                StyleMiniButtons(existing, false);             // restore full-size caption glyphs
                SyncFloatLayer();
                ParkMinis();                                   // re-seat any remaining minimized windows on the rail
                Fade(existing.Chrome);
                return existing;
            }

            // content area below the caption
            var body = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(0, 0, 12, 12), ClipToBounds = true };
            // Caption buttons.
            var minGlyph = new TextBlock { Text = Ico(0xE921), FontFamily = IconFont, FontSize = 11,
                Foreground = Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var minus = new Button { Width = 22, Height = 22, Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0), CornerRadius = new CornerRadius(6),
                Padding = new Avalonia.Thickness(3),
                Content = minGlyph };
            Arrow(minus);
            // × close button
            var closeGlyph = new TextBlock { Text = "×", FontWeight = FontWeight.SemiBold, FontSize = 14,
                Foreground = Brushes.White,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
            var close = new Button { Width = 22, Height = 22, Margin = new Avalonia.Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new CornerRadius(6), Padding = new Avalonia.Thickness(2, 0),
                Content = closeGlyph };
            Arrow(close);
            var titleText = new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                FontSize = 13,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Cursor = new Cursor(StandardCursorType.SizeAll)
            };
            var head = new Border
            {
                Background = BrushOf(header),
                CornerRadius = new CornerRadius(12, 12, 0, 0),
                Padding = new Avalonia.Thickness(10, 6),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Spacing = 8,
                            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock { Text = "⋮⋮", Foreground = BrushOf(accent),
                                    FontWeight = FontWeight.Bold, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                                    Margin = new Avalonia.Thickness(0, 0, 2, 0),
                                    Cursor = new Cursor(StandardCursorType.SizeAll) },
                                titleText
                            }
                        }
                    }
                }
            };
            var actions = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

            actions.Children.Add(minus);
            // maximize toggle — photo window only (smsphoto), placed next to the ×.
            Button? maxBtn = null;
            Avalonia.Controls.TextBlock? maxGlyph = null;
            if (id == "smsphoto")
            {
                maxGlyph = new Avalonia.Controls.TextBlock { Text = Ico(0xE922), FontFamily = IconFont,
                    FontSize = 10, Foreground = Brushes.White,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
                maxBtn = new Button { Width = 22, Height = 22, Margin = new Avalonia.Thickness(2, 0, 0, 0),
                    Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0),
                    CornerRadius = new CornerRadius(6), Padding = new Avalonia.Thickness(2),
                    Content = maxGlyph };
                Arrow(maxBtn);
                ToolTip.SetTip(maxBtn, "Maximize");
                actions.Children.Add(maxBtn);
            }
            actions.Children.Add(close);
            Grid.SetColumn(actions, 1);
            ((Grid)head.Child).Children.Add(actions);
            TextBlock? titleGlyph = null;
            // The left StackPanel is the grid's first child because the actions panel was appended
            // after it. Inserting at index 1 puts the icon after the drag dots.
            if (glyph != 0 && head.Child is Grid hg && hg.Children[0] is StackPanel hStack)
            {
                titleGlyph = new TextBlock
                {
                    Text = Ico(glyph), FontFamily = IconFont, FontSize = 14,
                    Margin = new Avalonia.Thickness(0, 0, 2, 0), Foreground = BrushOf(accent),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                // Order: [⋮⋮][icon][title] — icon between drag-dots and title.
                hStack.Children.Insert(1, titleGlyph);
            }
            // Seeded controls are appended after the close button, since close is already in the
            // actions panel.
            if (seed != null)
                seed(actions);
            // resize grip in the bottom-right corner
            var grip = new ResizeGrip { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                Margin = new Avalonia.Thickness(0, 0, 6, 6), ZIndex = 4 };

            var inner = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(head, Dock.Top);
            inner.Children.Add(head);
            inner.Children.Add(body);
            var fill = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), ClipToBounds = true, Child = inner };
            // outline ring drawn above the content; ignores input
            var ring = new Border
            {
                BorderBrush = BrushOf("#0F172A"), BorderThickness = new Avalonia.Thickness(1.5),
                CornerRadius = new CornerRadius(12), Background = Brushes.Transparent,
                IsHitTestVisible = false
            };
            var layers = new Grid();
            layers.Children.Add(fill);
            layers.Children.Add(grip);
            layers.Children.Add(ring);
            var chrome = new Border
            {
                Width = width, Height = height, Background = Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0), CornerRadius = new CornerRadius(12),
                ClipToBounds = false,
                BoxShadow = Avalonia.Media.BoxShadows.Parse("0 18 40 0 #66000000"),
                Child = layers
            };
            // Known ids get a short pill label; any other id uses the full title.
            String winPill = id == "notes" ? "Notifications" : id == "messages" ? "Messages" : id == "radar" ? "Radar" : id == "smsphoto" ? "Photo" : title;
            var win = new MainWindow.FloatWin { Chrome = chrome, BodyHost = body, Width = width, Height = height, FullTitle = title, Pill = winPill,
                TitleText = titleText, TitleGlyph = titleGlyph, MinGlyph = minGlyph,
                MinBtn = minus, CloseBtn = close, CloseGlyph = closeGlyph, Head = head, MaxBtn = maxBtn, MaxGlyph = maxGlyph };
            if (maxBtn != null) maxBtn.Click += (_, __) => ToggleMax(win);
            // Minimize and close work on this window's parts through its DragState (MainWindow.CollectionsListView.cs). Close
            // hides the float; a bare Close(win) here closed the main window.
            var ds = new DragState { Owner = this, win = win, minGlyph = minGlyph, body = body, grip = grip, actions = actions,
                minus = minus, close = close, titleGlyph = titleGlyph, titleText = titleText, chrome = chrome, head = head,
                fill = fill, ring = ring, Id = id };
            minus.Click += ds.OnMinClicked;
            close.Click += ds.OnCloseFloatClicked;

            // resize from the bottom-right grip
            bool resizing = false; Avalonia.Point resizeStart = new Avalonia.Point(); double resizeWidth = 0, resizeHeight = 0;
            grip.PointerPressed += (_, e) =>
            {
                resizing = true;
                // Measured against the grip's parent grid, whose top-left corner stays put while
                // the chrome grows, so the pointer delta stays consistent for the whole resize.
                resizeStart = e.GetPosition(grip.Parent as Control);
                resizeWidth = chrome.Width; resizeHeight = chrome.Height;
                // Captured so move and release events keep arriving after the pointer leaves the
                // small grip.
                e.Pointer.Capture(grip);
                e.Handled = true;
            };
            grip.PointerMoved += (_, e) =>
            {
                if (!resizing) return;
                var p = e.GetPosition(grip.Parent as Control);
                // Each axis has a floor of 300 x 240. A 500-wide window dragged 250 px left would
                // come to 250, so it stops at 300.
                chrome.Width = Math.Max(300, resizeWidth + (p.X - resizeStart.X));
                chrome.Height = Math.Max(240, resizeHeight + (p.Y - resizeStart.Y));
            };
            grip.PointerReleased += (_, _) => { if (resizing) { resizing = false; } };
            // Clears the flag even when no release arrives, so the grip never stays in resize
            // mode.
            grip.PointerCaptureLost += (_, _) => { resizing = false; };

            // drag from the header only (translated-position drag)
            bool drag = false;
            Avalonia.Point start = new Avalonia.Point();
            head.PointerPressed += (_, e) =>
            {
                drag = true;
                // Measured against Root rather than the chrome, because the chrome itself moves
                // under the pointer through its transform; deltas measured against the chrome
                // would stay near zero.
                start = e.GetPosition(Root);
                DragShift(chrome).X = 0;
                DragShift(chrome).Y = 0;
                // Clamped here so a window can never commit a negative Canvas position.
                Canvas.SetLeft(chrome, Math.Max(0, Canvas.GetLeft(chrome)));
                Canvas.SetTop(chrome, Math.Max(0, Canvas.GetTop(chrome)));
                draggingWindow = win;
                if (titleText != null) titleText.Foreground = BrushOf("#0F172A"); // drag-state title text
                _vtDrag = false; _vtHold = false;
                _dragPx = e.GetPosition(this as Visual);
                DragChrome(e.Pointer, chrome);
                e.Pointer.Capture(head);
                e.Handled = true;
            };
            head.PointerMoved += (_, e) =>
            {
                if (!drag) return;
                var p = e.GetPosition(Root);
                // Only the render transform moves during the drag; Canvas.Left/Top stay fixed
                // until CommitDrag folds the offset in on release.
                DragShift(chrome).X = p.X - start.X;
                DragShift(chrome).Y = p.Y - start.Y;
            };
            head.PointerReleased += (_, _) =>
            {
                if (drag)
                {
                    drag = false;
                    CommitDrag(chrome);
                    // Only clears the shared field when it still points at this window.
                    if (draggingWindow == win) draggingWindow = null;
                    if (titleText != null) titleText.Foreground = Brushes.White; // restore resting caption text
                    _vtHold = false; _vtDrag = false;
                }
            };
            // Capture loss ends the drag and restores the caption text color, but it does not
            // commit the offset.
            head.PointerCaptureLost += (_, _) => { drag = false; if (draggingWindow == win) draggingWindow = null; if (titleText != null) titleText.Foreground = Brushes.White; _vtHold = false; _vtDrag = false; };

            // Default position per window.
            Canvas.SetLeft(chrome, id == "messages" ? 180 : (id == "radar" ? 220 : 420));
            Canvas.SetTop(chrome, id == "radar" ? 96 : 72);
            _floats.Children.Add(chrome);
            // Registered by id so the next EnsureWin call with the same id takes the reopen path
            // instead of building again.
            _floatWins[id] = win;
            SyncFloatLayer();
            Fade(chrome);       // window fade on create
            return win;
        }

        // Translated-position drag: move the chrome visually and
        // commit the position to the canvas only after the drag.
        private static TranslateTransform DragShift(Border chrome)
        {
            // Any RenderTransform that is not a TranslateTransform is replaced by a new one.
            if (chrome.RenderTransform is TranslateTransform t) return t;
            t = new TranslateTransform();
            chrome.RenderTransform = t;
            return t;
        }

        private static void CommitDrag(Border chrome)
        {
            if (!(chrome.RenderTransform is TranslateTransform t)) return;
            Canvas.SetLeft(chrome, Math.Max(0, Canvas.GetLeft(chrome) + t.X));
            Canvas.SetTop(chrome, Math.Max(0, Canvas.GetTop(chrome) + t.Y));
            // Zeroed after folding into Left/Top so the offset is not applied twice. For example,
            // Left 420 plus a shift of -500 commits as 0.
            t.X = 0;
            t.Y = 0;
        }

        private void Reveal(MainWindow.FloatWin win, Avalonia.Controls.Control anchor)
        {
            EnsureFloats();
            var layer = _floats;
            win.Min = false;
            win.BodyHost.IsVisible = true;
            win.Chrome.Width = win.Width;
            win.Chrome.Height = win.Height;
            win.Chrome.IsVisible = true;
            win.Chrome.Opacity = 1;
            win.Chrome.ZIndex = 8;
            if (anchor != null)
            {
                // If the anchor and the float layer share no visual ancestor, this is null and the
                // point is mapped into Root instead. The point sits 6 px below the anchor's
                // bottom-left corner.
                var target = anchor.TranslatePoint(new Point(0, anchor.Bounds.Height + 6), layer)
                    ?? anchor.TranslatePoint(new Point(0, anchor.Bounds.Height + 6), Root);
                if (target != null)
                {
                    // Widths of 1 or less mean the layer has not been laid out yet, so the
                    // fallback goes to Root and then to the window's own Width.
                    double parentW = layer.Bounds.Width > 1 ? layer.Bounds.Width : (Root.Bounds.Width > 1 ? Root.Bounds.Width : Width);
                    double parentH = layer.Bounds.Height > 1 ? layer.Bounds.Height : (Root.Bounds.Height > 1 ? Root.Bounds.Height : Height);
                    // The Math.Max keeps the upper bound at or above 8, because Math.Clamp throws
                    // when min exceeds max. With a 1000-wide layer and a 400-wide window, left
                    // stays within 8..592; a window wider than the layer pins to 8.
                    double left = Math.Clamp(target.Value.X, 8, Math.Max(8, parentW - win.Width - 8));
                    // Top is capped at the layer height minus 48, so at least 48 px of the window
                    // stays inside the layer. With a 700-high layer, top stays within 8..652.
                    double top = Math.Clamp(target.Value.Y, 8, Math.Max(8, parentH - 48));
                    // Clears any leftover drag offset so it is not added on top of the new Canvas
                    // position.
                    if (win.Chrome.RenderTransform is TranslateTransform t) { t.X = 0; t.Y = 0; }
                    Canvas.SetLeft(win.Chrome, left);
                    Canvas.SetTop(win.Chrome, top);
                }
            }
            // Raise the revealed window above every other floating window: move it to the END
            // of the float layer's children (last child paints topmost). Only its z-order changes.
            layer.Children.Remove(win.Chrome);
            layer.Children.Add(win.Chrome);
            SyncFloatLayer();
        }

        private static async void Fade(Border chrome)
        {
            // Waits about one frame so the window first renders at full opacity before dimming.
            await System.Threading.Tasks.Task.Delay(16);
            chrome.Opacity = 0.7;
            chrome.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 22 48 0 #88000000");
            await System.Threading.Tasks.Task.Delay(75);
            chrome.Opacity = 1;
            // Must match the resting shadow given in EnsureWin so the window ends in its normal
            // look.
            chrome.BoxShadow = Avalonia.Media.BoxShadows.Parse("0 18 40 0 #66000000");
        }

        // The compact minimized caption. Scales the caption controls/title small
        // so the shrunk float = pill + title, then restores the full-size captions
        // for open floats. Min hides the decorative dots glyph.
        private static void StyleMiniButtons(MainWindow.FloatWin win, bool mini)
        {
            const double s = 16; // mini glyph size (vs 22)
            if (win.MinBtn != null)
            {
                win.MinBtn.Width = mini ? s : 22; win.MinBtn.Height = mini ? s : 22;
                win.MinBtn.Padding = new Avalonia.Thickness(mini ? 1 : 3);
                win.MinBtn.Margin = new Avalonia.Thickness(mini ? 2 : 0, 0, 0, 0);
                win.MinBtn.Background = Brushes.Transparent;
                win.MinBtn.BorderThickness = new Avalonia.Thickness(0);
            }
            if (win.MinGlyph != null) win.MinGlyph.FontSize = mini ? 9 : 11;
            if (win.CloseBtn != null)
            {
                win.CloseBtn.Width = mini ? s : 22; win.CloseBtn.Height = mini ? s : 22;
                win.CloseBtn.Margin = new Avalonia.Thickness(mini ? 0 : 2, 0, 0, 0);
                win.CloseBtn.Padding = new Avalonia.Thickness(0);
                win.CloseBtn.Background = Brushes.Transparent;
                win.CloseBtn.BorderThickness = new Avalonia.Thickness(0);
            }
            if (win.CloseGlyph != null) win.CloseGlyph.FontSize = mini ? 12 : 14;
            // The maximize button is hidden when minimized, so the pill holds only minimize, close
            // and title.
            if (win.MaxBtn != null) { win.MaxBtn.Width = mini ? s : 22; win.MaxBtn.Height = mini ? s : 22; win.MaxBtn.IsVisible = !mini; }
            if (win.MaxGlyph != null) win.MaxGlyph.FontSize = mini ? 9 : 10;
            if (win.TitleText != null) win.TitleText.FontSize = mini ? 11 : 13;
            // Keep caption buttons vertically centered in the pill (clear of the rounded corners).
            if (win.MinBtn != null) win.MinBtn.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            if (win.CloseBtn != null) win.CloseBtn.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            // The drag dots are the first child of the caption's left stack (win.Head.Child grid).
            var capGrid = win.Head?.Child as Avalonia.Controls.Grid;
            if (capGrid != null && capGrid.Children.Count > 0 && capGrid.Children[0] is Avalonia.Controls.StackPanel capLeft && capLeft.Children.Count > 0)
            {
                // Matched by its text so that only the drag dots are hidden; the title icon sits
                // at index 1 and stays visible.
                if (capLeft.Children[0] is Avalonia.Controls.TextBlock dots && dots.Text == "⋮⋮")
                    dots.IsVisible = !mini; // minimized caption = buttons + title only
            }
            // NaN returns the caption to auto height when the window is restored.
            if (win.Head != null) win.Head.Height = mini ? PillH : double.NaN; // shrink the caption bar to the pill
        }

        // Center a float inside the live layout bounds (falling back to 1200x800)
        // and remember that spot as the window's home position.
        private void CenterFloat(MainWindow.FloatWin win)
        {
            EnsureFloats();
            var layer = _floats;
            double availW = layer.Bounds.Width > 1 ? layer.Bounds.Width : (Root.Bounds.Width > 1 ? Root.Bounds.Width : Width);
            double availH = layer.Bounds.Height > 1 ? layer.Bounds.Height : (Root.Bounds.Height > 1 ? Root.Bounds.Height : Height);
            // A layout narrower than 40 px is treated as not yet measured, falling back to the
            // window size or else 1200 x 800.
            if (availW < 40) availW = Width > 40 ? Width : 1200;
            if (availH < 40) availH = Height > 40 ? Height : 800;
            if (win.Chrome.RenderTransform is TranslateTransform t) { t.X = 0; t.Y = 0; }
            // A 1200-wide area and a 500-wide window give left 350. A window wider than the area
            // stays at 8.
            double left = Math.Max(8, (availW - win.Width) / 2);
            double top = Math.Max(8, (availH - win.Height) / 2);
            Canvas.SetLeft(win.Chrome, left);
            Canvas.SetTop(win.Chrome, top);
            // Stored as the home position for this window.
            win.HomeLeft = left;
            win.HomeTop = top;
        }

        // The float being dragged by its header, and where the drag started in the main window.
        private MainWindow.FloatWin? draggingWindow;
        private bool _vtDrag, _vtHold;
        private Avalonia.Point _dragPx;

        // A float taken by its header comes to the front of the other floats.
        private void DragChrome(Avalonia.Input.IPointer pointer, Border chrome)
        {
            if (_floats == null) return;
            int top = 0;
            foreach (var c in _floats.Children) top = Math.Max(top, c.ZIndex);
            chrome.ZIndex = top + 1;
        }
    }
}
