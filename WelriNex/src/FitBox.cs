using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace WelriNex;

/// <summary>A panel that takes at most BoxWidth × BoxHeight (less when less space is offered),
/// measures its children to that size and arranges each over its whole area.</summary>
public sealed class FitBox : Panel
{
    public static readonly StyledProperty<double> BoxWidthProperty =
        AvaloniaProperty.Register<FitBox, double>(nameof(BoxWidth), 120);
    public static readonly StyledProperty<double> BoxHeightProperty =
        AvaloniaProperty.Register<FitBox, double>(nameof(BoxHeight), 64);

    public double BoxWidth { get => GetValue(BoxWidthProperty); set => SetValue(BoxWidthProperty, value); }
    public double BoxHeight { get => GetValue(BoxHeightProperty); set => SetValue(BoxHeightProperty, value); }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded or non-positive offer gets the full box size; otherwise the smaller of
        // offer and box, e.g. 100 offered with BoxWidth 120 gives 100.
        var w = double.IsInfinity(available.Width) || available.Width <= 0 ? BoxWidth : Math.Min(available.Width, BoxWidth);
        var h = double.IsInfinity(available.Height) || available.Height <= 0 ? BoxHeight : Math.Min(available.Height, BoxHeight);
        foreach (var c in Children) c.Measure(new Size(w, h));
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Every child gets the whole final rectangle, so children overlap rather than stack.
        var r = new Rect(final);
        foreach (var c in Children) c.Arrange(r);
        return final;
    }
}
