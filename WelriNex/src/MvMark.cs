/*
 * Renders the app image as a square in the top-left corner, sized by the smaller side of the
 * bounds and read from the asset stream on first render.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace WelriNex;

// The app mark, drawn as a square on the smaller side of the control; the bitmap
// is loaded once and cached.
internal sealed class MvMark : Control
{
    private static Bitmap Art;

    private static Bitmap Mark()
    {
        // The cache is static, so every instance shares one bitmap.
        if (Art != null) return Art;
        using var S = AssetLoader.Open(new Uri("avares://WelriNex/Assets/welrinex.png"));
        return Art = new Bitmap(S);
    }

    public override void Render(DrawingContext dc)
    {
        var Side = Math.Min(Bounds.Width, Bounds.Height);
        // If either side is below 8, nothing is drawn; 100 by 6 gives Side 6 and returns.
        if (Side < 8) return;
        dc.DrawImage(Mark(), new Rect(0, 0, Side, Side));
    }
}
