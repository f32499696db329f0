/*
 * Shows a reusable pointer-anchored popup: the constructor builds one bordered panel holding a
 * bold title and a stack of lines, Show points it at a host control, refills the lines and opens
 * it, and Hide closes it.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace WelriNex;

// A small dark popup that follows the pointer, with a title and a few lines.
internal sealed class ChartTip
{
    /// <summary>
    /// Light dismiss is off, so the popup stays open until Hide is called; the offsets put it below
    /// and slightly left of the pointer.
    /// </summary>
    private readonly Popup _pop = new()
    {
        Placement = PlacementMode.Pointer,
        IsLightDismissEnabled = false,
        VerticalOffset = 18,
        HorizontalOffset = -24
    };
    private readonly TextBlock _title = new()
    {
        Foreground = Brushes.White,
        FontWeight = FontWeight.ExtraBold,
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly StackPanel _lines = new() { Spacing = 1 };

    public ChartTip()
    {
        _pop.Child = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1E1B4B")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 6),
            Width = 176,
            BoxShadow = BoxShadows.Parse("0 8 18 0 #38000000"),
            IsHitTestVisible = false,
            Child = new StackPanel
            {
                Spacing = 2,
                Children = { _title, _lines }
            }
        };
    }

    public void Show(Control host, string title, IEnumerable<string> lines)
    {
        _pop.PlacementTarget = host;
        _title.Text = title;
        // An empty title hides its block, so no blank row sits above the lines.
        _title.IsVisible = title.Length > 0;
        // Clearing first makes each Show replace the previous lines instead of appending to them.
        _lines.Children.Clear();
        foreach(string line in lines)
        {
            _lines.Children.Add(new TextBlock
            {
                Text = line,
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
        }
        _pop.IsOpen = true;
    }

    public void Hide()
    {
        _pop.IsOpen = false;
    }
}
