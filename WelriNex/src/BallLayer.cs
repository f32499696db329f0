/*
 * Reports a hit when any visible child's layout bounds contain the point, stopping at the first
 * match.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering;

namespace WelriNex;

// A plain panel: the custom hit test checks visible children only, so clicks
// anywhere else pass through.
internal sealed class BallLayer : Canvas, ICustomHitTest
{
    public bool HitTest(Point p)
    {
        foreach (var child in Children)
            if (child is Visual v && v.IsVisible && v.Bounds.Contains(p)) return true;
        return false;
    }
}
