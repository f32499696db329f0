/*
 * Shows a separate window's content inside the main window as an overlay sheet. Mount moves the
 * window's content into a scroll area under a header holding the title and a Close button. It
 * wraps that in a rounded card on a dimming layer and adds the layer to the host's SheetLayer.
 * Each shown window is tracked in Open. Closing the window, or a failed close, runs Remove, which
 * takes the layer down once and completes the dialog task that PresentDialog returns; Present does
 * not wait.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

// A complete satellite window (title bar and all) shown as a phone sheet: title plus
// Close inside the sheet, content scrolling beneath, the app dimmed behind.
internal static class PhoneSheets
{
    /// <summary>
    /// Links a window to its overlay layer; Gone makes removal happen only once.
    /// </summary>
    private sealed class Sheet
    {
        public Window Win = null!;
        public Control Layer = null!;
        public TaskCompletionSource<bool>? Done;
        public bool Gone;
    }

    /// <summary>
    /// The sheets currently shown, used to refuse mounting the same window twice.
    /// </summary>
    private static readonly List<Sheet> Open = new();

    public static void Present(MainWindow host, Window win) => Mount(host, win, modal: false);

    // Dialog-shaped satellite: the returned task completes once the sheet goes away
    // (title Close, or the window being closed elsewhere).
    public static Task PresentDialog(MainWindow host, Window win)
    {
        var done = new TaskCompletionSource<bool>();
        Mount(host, win, modal: true, done);
        return done.Task;
    }

    private static void Mount(MainWindow host, Window win, bool modal, TaskCompletionSource<bool>? done = null)
    {
        // A window already shown is not mounted again, and a waiting dialog completes at once with
        // true.
        if (Open.Any(s => s.Win == win)) { done?.TrySetResult(true); return; }
        var sheets = host.SheetLayer;
        // Without a host layer nothing is shown, and the dialog task completes with false.
        if (sheets == null) { done?.TrySetResult(false); return; }

        var body = win.Content as Control ?? new StackPanel();
        // The content is detached from the window first, since a control can have only one parent.
        win.Content = null;
        string title = string.IsNullOrWhiteSpace(win.Title) ? "WelriNex" : win.Title;

        var close = new Button
        {
            Content = new TextBlock { Text = "Close", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 13 },
            Background = BrushOf("#334155"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 6),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 10, 12, 8) };
        header.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"),
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        var scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
        var inner = new DockPanel { LastChildFill = true, Background = Brushes.White };
        DockPanel.SetDock(header, Dock.Top);
        inner.Children.Add(header);
        inner.Children.Add(scroll);
        var card = new Border
        {
            Margin = new Thickness(4, 6, 4, 6), Background = Brushes.White, CornerRadius = new CornerRadius(16),
            ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 16 40 0 #66000000"),
            Child = inner
        };
        // Modal sheets dim more (alpha CC) than non-modal ones (alpha 99); ZIndex 200 keeps the
        // layer above lower siblings.
        var layer = new Grid { Background = new SolidColorBrush(Color.Parse(modal ? "#CC0F172A" : "#990F172A"), 1.0), ZIndex = 200 };
        layer.Children.Add(card);

        var sheet = new Sheet { Win = win, Layer = layer, Done = done };

        void Remove(Sheet s)
        {
            // Both the Closed handler and the catch paths can reach this; Gone makes any second
            // call do nothing.
            if (s.Gone) return;
            s.Gone = true;
            Open.Remove(s);
            sheets.Children.Remove(layer);
            done?.TrySetResult(true);
        }

        // Close goes through the window so that its Closed handler runs; if closing throws, the
        // sheet is removed directly instead.
        close.Click += (_, _) => { try { win.Close(); } catch { Remove(sheet); } };
        if (!modal)
        {
            // Tap the dimmed area (the layer itself, not the card) to close; modal
            // sheets only go through the Close button.
            layer.PointerPressed += (_, e) => { if (e.Source == layer) { try { win.Close(); } catch { Remove(sheet); } } };
        }
        // Covers windows closed from elsewhere as well as through the sheet's own Close.
        win.Closed += (_, _) => Remove(sheet);
        Open.Add(sheet);
        sheets.Children.Add(layer);
        // The fitting pass runs once the body sits in the sheet, and its failures are ignored so
        // that the sheet still shows.
        try { PhoneFit.Apply(body); } catch { }
    }

    private static IBrush BrushOf(string hex) => new SolidColorBrush(Color.Parse(hex), 1.0);
}
