using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window {
    private sealed partial class ScreenNavContext {
        internal async Task NavigateAsync() {
            // A client link with a positive id opens the clients screen before the editor on the
            // given tab.
            if (kind == "client" && id > 0) { await Window.OpenScreen("clients"); await Window.OpenClientEditor(id, tab); }
            else if (screen == "workorders" || screen == "appointments") await Window.OpenScreen(screen);
            else await Window.OpenScreen(screen);
        }
    }

    private sealed class DeclineBookingHandler {
        public MainWindow Owner = null!;
        public int id;
        public Avalonia.Controls.TextBox reason = null!;

        internal async void OnDeclineClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(DeclineAsync);

        /// <summary>
        /// A blank or whitespace-only reason throws before any call. The popup closes and the
        /// dashboard refreshes only after the call succeeds.
        /// </summary>
        internal async Task DeclineAsync() { string r = reason.Text?.Trim() ?? ""; if (r.Length == 0) throw new InvalidOperationException("Enter a reason."); await Owner._api.Call("booking_decide", new Dictionary<string,object?> { ["id"] = id, ["op"] = "decline", ["reason"] = r }); Owner.ClosePop(); Owner.Toast("Booking declined."); await Owner.ShowDashboard(Owner._dashDate); }
    }

    private sealed class VoidInvoiceHandler {
        public MainWindow Owner = null!;
        public int id;

        internal async void OnVoidClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(VoidAsync);

        /// <summary>
        /// If the call throws, the popup stays open and nothing is refreshed.
        /// </summary>
        internal async Task VoidAsync() { await Owner._api.Call("invoice_void", new Dictionary<string,object?> { ["id"] = id }); Owner.ClosePop(); Owner.Toast("Invoice voided."); await Owner.ShowDashboard(Owner._dashDate); }

        internal void OnCloseClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Owner.ClosePop();
    }

    private sealed partial class InvoicePrintModel {
        public Avalonia.Controls.Border sheet = null!;
        public int id;
        public Window preview = null!;
        public MainWindow Owner = null!;
        public TextBlock note = null!;

        // renders the sheet to a PNG and hands it to the shell's print verb
        internal void OnPrintClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) {
            // On any failure the message goes to the note, and the preview is shown again if it
            // had already been hidden.
            try {
                if (sheet.Parent is Viewbox vb) vb.Child = null;   // detach from the preview's Viewbox before rendering
                // The sheet is laid out and rendered on its own at full page size, so it must not
                // stay inside the preview's scaling Viewbox.
                sheet.Measure(new Size(816, 1056)); sheet.Arrange(new Rect(0, 0, 816, 1056));   // Letter @ 96dpi (8.5x11)
                // Pixel size and 96 DPI match the arranged size, so one layout unit becomes one
                // pixel and the page is neither cropped nor scaled.
                var bmp = new RenderTargetBitmap(new PixelSize(816, 1056), new Vector(96, 96));
                bmp.Render(sheet);
                // The name depends only on the invoice id, so reprinting an invoice overwrites its
                // earlier image.
                string path = Path.Combine(Path.GetTempPath(), "WelriNex-invoice-" + id + ".png");
                bmp.Save(path);
                preview.Hide();           // step out of the way so the shell's print sheet isn't hidden behind WelriNex
                Owner.ClosePop();
                // This is not restored here; without it the main window could stay above the print
                // dialog.
                Owner.Topmost = false;
                // A Verb needs UseShellExecute; the print action comes from whatever the shell
                // registers for PNG files.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" });
            } catch (Exception ex) { note.Text = ex.Message; note.IsVisible = true; if (!preview.IsVisible) Owner.Pop(preview); }
        }
    }

    private sealed class HeaderButtonHandler {
        public MainWindow Owner = null!;
        public string screen = null!;

        internal async void OnScreenClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(OpenScreenAsync);

        internal Task OpenScreenAsync() => Owner.OpenScreen(screen);
    }

    private sealed class RowContext {
        public MainWindow Owner = null!;
        public List<string> cols = null!;
    }

    private sealed class RowClickHandler {
        public string ScreenName = null!;
        public string[] snap = null!;
        public RowContext Context = null!;

        internal async void OnRowPressed(object? sender, PointerPressedEventArgs e) => await Context.Owner.Guard(OpenRowAsync);

        internal Task OpenRowAsync() => Context.Owner.OpenRow(ScreenName, Context.cols, snap);
    }

    private sealed class SheetHolder {
        public MainWindow Owner = null!;
        public Avalonia.Controls.Border real = null!;

        internal void CloseOverlay() => Owner.ClosePop();

        /// <summary>
        /// This replaces whatever the overlay held and blocks clicks to the window beneath. It does
        /// nothing if the overlay doesn't exist yet.
        /// </summary>
        internal void ShowSheetOverlay() { if (Owner._overlay == null) return; Owner._overlay.Background = new SolidColorBrush(Color.Parse("#33000000")); Owner._overlay.Margin = new Thickness(0); Owner._overlay.ClipToBounds = false; Owner._overlay.Children.Clear(); Owner._overlay.Children.Add(real); Owner._overlay.IsHitTestVisible = true; Owner._overlay.IsVisible = true; Owner._sheetOn = true; }
    }

    // Click and left pointer-press both route here; a second trigger within 350 ms is ignored.
    private sealed class DebouncedButtonHandler {
        public Avalonia.Controls.Button Target = null!;
        public long stamp;
        public Action act = null!;

        /// <summary>
        /// The stamp moves only when the action runs, so a trigger ignored while disabled doesn't
        /// restart the 350 ms window.
        /// </summary>
        internal void InvokeThrottled() { if (!Target.IsEnabled) return; long n = Environment.TickCount64; if (n - stamp < 350) return; stamp = n; act(); }

        internal void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs c) => InvokeThrottled();

        /// <summary>
        /// Only left presses count, and they are marked handled so they go no further.
        /// </summary>
        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e) { if (!e.GetCurrentPoint(Target).Properties.IsLeftButtonPressed) return; e.Handled = true; InvokeThrottled(); }
    }

    private sealed class MenuBuilder {
        public MainWindow Owner = null!;
        public StackPanel menu = null!;

        internal void AddMenuItem(string label, string screen, string? banner = null) {
            var handler = new ScreenMenuItemHandler { Owner = this, screen = screen, banner = banner };
            var b = new Button { Classes = { "menu" }, Content = label };
            // Marked current only for the active screen and only when the item has no banner.
            b.Classes.Set("on", Owner._screen == handler.screen && handler.banner == null);
            b.Click += handler.OnMenuItemClick;
            menu.Children.Add(b);
        }

        internal async void OnLogoutClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(Owner.DoLogout);
    }

    private sealed partial class ScreenMenuItemHandler {
        public string screen = null!;
        public string? banner;
        public MenuBuilder Owner = null!;

        internal async void OnMenuItemClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Owner.Guard(OpenScreenAsync);
    }
}
