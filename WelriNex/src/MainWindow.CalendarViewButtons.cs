/*
 * Builds the calendar toolbar's buttons and decides which job records the calendar shows. Mode
 * buttons store the chosen mode in _calMode and set _needsRefresh before a second click handler
 * repaints. CalHit filters jobs by applying the cancelled/held toggle, then the provider filter,
 * then the free-text search.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using System;
using System.Text.Json;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // Set when a calendar view button picks a new mode.
        private bool _needsRefresh;

        private Button ViewBtn(string mode, string label)
        {
            // The selected mode gets white text on dark purple, and every other mode gets dark
            // text on white.
            bool sel = (_calMode == mode);
            var b = new Button { Content = new TextBlock { Text = label, Foreground = sel ? Brushes.White : BrushOf("#111827"), FontWeight = FontWeight.Bold, FontSize = 12 }, Background = sel ? BrushOf("#4C1D95") : Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5), Margin = new Thickness(4, 2) };
            // This handler is added before the refresh handler, and click handlers run in the
            // order they were added, so _calMode already holds the new mode when the repaint runs.
            b.Click += delegate { _calMode = mode; _needsRefresh = true; };
            // The refresh itself: the view's closure repaints the calendar in the new mode.
            b.Click += new ModeViewState { Owner = this, mode = mode }.OnRefreshClick;
            return b;
        }
        private Button CalNav(string text, bool today)
        {
            // The today flag makes the button wider, adds padding and uses a smaller font and a
            // purple border, so a word label fits beside the 32-pixel arrow buttons. No click
            // handler is attached here, so the caller must wire up navigation.
            var b = new Button { Height = 32, MinWidth = today ? 64 : 32, Margin = new Thickness(today ? 6 : 3, 0), Padding = new Thickness(today ? 12 : 0, 0), Background = Brushes.White, BorderBrush = BrushOf(today ? "#7C3AED" : "#CBD5E1"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock { Text = text, FontSize = today ? 13 : 18, FontWeight = FontWeight.SemiBold, Foreground = BrushOf(today ? "#5B21B6" : "#1E293B"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            return b;
        }
        private static Button ModeLook(string label, bool solid)
        {
            // This has the same shape as ViewBtn's button but attaches no handler, and a solid
            // button uses a lighter purple than a selected mode.
            return new Button { Content = new TextBlock { Text = label, Foreground = solid ? Brushes.White : BrushOf("#111827"), FontWeight = FontWeight.Bold, FontSize = 12 }, Background = solid ? BrushOf("#7C3AED") : Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5), Margin = new Thickness(4, 2) };
        }

        private bool CalHit(JsonElement job)
        {   // cancelled/status toggle + provider filter + name/service/city search
            // Both cancelled checks apply only while _hideCalCxl is on. With it off, cancelled and
            // held jobs go on to the provider and search checks.
            if (_hideCalCxl && JsonFields.B(job, "cancelled")) return false;
            if (_hideCalCxl)
            {   // status-based hide
                string stc = JsonFields.S(job, "status");
                if (stc.Equals("Hold", StringComparison.OrdinalIgnoreCase) || stc.Equals("Held", StringComparison.OrdinalIgnoreCase) || stc.Equals("Cancelled", StringComparison.OrdinalIgnoreCase)) return false;
            }
            // An empty _provFilter lets every provider through.
            if (_provFilter.Length > 0 && !string.Equals(JsonFields.S(job, "provider"), _provFilter, StringComparison.OrdinalIgnoreCase)) return false;   // per-provider filter
            if (_calQuery.Length == 0) return true;
            // The fields are joined with spaces and lowercased, so the query is a case-insensitive
            // substring match that can span neighbouring fields. For example, "smith plumb"
            // matches name "Smith" followed by service "Plumbing".
            string hay = string.Join(" ", new[] { JsonFields.S(job, "name"), JsonFields.S(job, "service"), JsonFields.S(job, "city"), JsonFields.S(job, "provider"), JsonFields.S(job, "phone"), JsonFields.S(job, "address") }).ToLowerInvariant();
            return hay.Contains(_calQuery.ToLowerInvariant());
        }
    }
}
