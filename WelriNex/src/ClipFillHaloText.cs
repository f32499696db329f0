using System;
using System.Runtime.CompilerServices;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Security;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data.Core.Plugins;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Fonts.Inter;


namespace WelriNex;

/// <summary>Takes the full available width and the child's height.</summary>
public sealed class ClipFill : Decorator
{
    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size available)
    {
        // With no child this takes no space at all, even though a child would fill the width.
        if (Child is not { } c) return default;
        // Fill the available width; when it is unbounded, fall back to the child's
        // natural width.
        c.Measure(available);
        // An infinite width cannot be returned from measure, so the child's own width stands in.
        // For example, 800 available gives 800, and infinity with a child wanting 120 gives 120.
        double natW = double.IsInfinity(available.Width) ? c.DesiredSize.Width : available.Width;
        double w = Math.Max(0, natW);
        return new global::Avalonia.Size(w, c.DesiredSize.Height);
    }
    protected override global::Avalonia.Size ArrangeOverride(global::Avalonia.Size finalSize)
    {
        // The child always gets the whole final rectangle, so it stretches to the full width.
        Child?.Arrange(new global::Avalonia.Rect(finalSize)); return finalSize;
    }
}
/// <summary>
/// Text with a white halo around it. Avalonia has no text effect, so the glyphs
/// are turned into a geometry, stroked twice in white (a wide translucent pass
/// and a narrower solid one) and then filled with the ink brush.
/// </summary>
public sealed class HaloText : Control
{
    public static readonly StyledProperty<string> TextProperty =
        AvaloniaProperty.Register<HaloText, string>(nameof(Text), "");
    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<HaloText, double>(nameof(Size), 12);
    public static readonly StyledProperty<FontWeight> WeightProperty =
        AvaloniaProperty.Register<HaloText, FontWeight>(nameof(Weight), FontWeight.Bold);
    public static readonly StyledProperty<IBrush?> InkProperty =
        AvaloniaProperty.Register<HaloText, IBrush?>(nameof(Ink), Brushes.Black);

    public string Text  { get => GetValue(TextProperty);  set => SetValue(TextProperty, value); }
    public double Size  { get => GetValue(SizeProperty);  set => SetValue(SizeProperty, value); }
    public FontWeight Weight { get => GetValue(WeightProperty); set => SetValue(WeightProperty, value); }
    public IBrush? Ink  { get => GetValue(InkProperty);   set => SetValue(InkProperty, value); }

    static HaloText()
    {
        AffectsRender<HaloText>(TextProperty, SizeProperty, WeightProperty, InkProperty);
        // Ink is left out on purpose: a colour change repaints but never changes the size.
        AffectsMeasure<HaloText>(TextProperty, SizeProperty, WeightProperty);
    }

    /// <summary>
    /// Built fresh on each measure and render, so it always reflects the current property values.
    /// The white brush only matters for metrics, because the geometry is filled with Ink later.
    /// </summary>
    private FormattedText Make() => new FormattedText(
        Text ?? "",
        System.Globalization.CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(FontFamily.Default, FontStyle.Normal, Weight, FontStretch.Normal),
        Size, Brushes.White);

    // Room around the shape for the glow to swell into.
    private double Pad => Math.Clamp(Size * 0.28, 1.35, 3.2);

    protected override global::Avalonia.Size MeasureOverride(global::Avalonia.Size available)
    {
        var ft = Make();
        double p = Pad;
        // The vertical pad is 1.5 times p instead of 2, because the glyph is offset only 0.4 times
        // p from the top. Rounding up avoids clipping fractional pixels.
        return new global::Avalonia.Size(Math.Ceiling(ft.Width  + p * 2),
                      Math.Ceiling(ft.Height + p * 1.5));
    }

    public override void Render(DrawingContext context)
    {
        if (string.IsNullOrEmpty(Text)) return;
        var ft = Make();
        double p = Pad;
        var shape = ft.BuildGeometry(new global::Avalonia.Point(p, p * 0.4));
        if (shape == null) return;

        // Two strokes from the one shape: the glow is the wider, translucent pass,
        // drawn at the same outline, so it reads as the letter edged in light.
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)),
                           p * 2.4, null, PenLineCap.Round, PenLineJoin.Round, 10);
        var crisp = new Pen(Brushes.White, p * 1.45, null, PenLineCap.Round, PenLineJoin.Round, 10);
        // Order matters: wide glow, then the solid white edge, then the ink fill on top, which
        // covers the inner half of both strokes.
        context.DrawGeometry(null, glow, shape);
        context.DrawGeometry(null, crisp, shape);
        context.DrawGeometry(Ink ?? Brushes.Black, null, shape);
    }
}
