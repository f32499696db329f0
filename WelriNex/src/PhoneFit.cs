using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

// The desktop tabs are hand-laid at fixed pixel widths, so a phone window just lops
// them off. This walks the control tree once (an attached marker records each visited
// control), clears large fixed sizes, swaps a two-column star grid for one full-width
// column, and lets rows of tool buttons wrap.
internal sealed class PhoneFit
{
    public static readonly AttachedProperty<bool> DoneProperty =
        AvaloniaProperty.RegisterAttached<PhoneFit, Control, bool>("Done");

    public static void Apply(Control? root)
    {
        if (root == null) return;
        // Only the root's marker is reset. Already visited children stay marked, so a repeat Apply
        // re-relaxes the root alone.
        root.SetValue(DoneProperty, false);
        Walk(root);
    }

    private static void Walk(Control c)
    {
        if (c.GetValue(DoneProperty)) return;
        c.SetValue(DoneProperty, true);
        Relax(c);
        if (c is Grid g) Restack(g);
        if (c is StackPanel tools) WrapTools(tools);
        // Iterates a copy because WrapTools swaps a child out of this panel during the walk.
        if (c is Panel p) { foreach (var ch in p.Children.OfType<Control>().ToArray()) Walk(ch); return; }
        if (c is ContentControl cc && cc.Content is Control inner) Walk(inner);
        if (c is Decorator d && d.Child is Control dc) Walk(dc);
    }

    private static void Relax(Control c)
    {
        // Large fixed minimums would keep a control wider or taller than the phone.
        if (c.MinWidth > 300) c.MinWidth = 0;
        if (c.MinHeight > 400) c.MinHeight = 0;
        // Fixed card widths give way too, but anything about a screen wide stays put.
        // Buttons keep their width: widening one just shoves the action off-screen.
        double w = c.Width;
        // Widths from 150 to just under 700 are freed. Smaller widths and screen-wide ones stay.
        if (!double.IsNaN(w) && w >= 150 && w < 700 && c is not Button)
        {
            c.Width = double.NaN;
            // Left-aligned controls keep their alignment. Any other alignment stretches to fill.
            if (c.HorizontalAlignment != HorizontalAlignment.Left) c.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }

    // A grid of two star columns holding two to six cards stacks into one full-width
    // column. Grids that hold a canvas keep their layout.
    private static void Restack(Grid grid)
    {
        if (grid.Children.OfType<Canvas>().Any()) return;
        var cols = grid.ColumnDefinitions;
        if (cols.Count != 2) return;
        if (!cols[0].Width.IsStar || !cols[1].Width.IsStar) return;
        var kids = grid.Children.OfType<Control>().ToList();
        // Cards only - larger rows of controls are left alone.
        int cards = kids.Count;
        // Two to six children only.
        if (cards < 2 || cards > 6) return;
        grid.ColumnDefinitions = new ColumnDefinitions("*");
        grid.RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Repeat("Auto", kids.Count)));
        // Grid minimums are absolute, not star-relative, so in a narrow phone window
        // the restacked grid would keep them and become wider than its parent.
        grid.MinWidth = 0;
        grid.MinHeight = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            var k = kids[i];
            Grid.SetColumn(k, 0);
            Grid.SetRow(k, i);
            Grid.SetColumnSpan(k, 1);
            Grid.SetRowSpan(k, 1);
            var m = k.Margin;
            // Side margins are dropped, and every card but the first gets at least 8 above it.
            k.Margin = new Thickness(0, i == 0 ? m.Top : Math.Max(m.Top, 8), 0, m.Bottom);
            k.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }

    // A horizontal row of three or more buttons, labels or text boxes wraps its
    // contents instead of clipping.
    private static void WrapTools(StackPanel sp)
    {
        if (sp.Orientation != Orientation.Horizontal || sp.Children.Count < 3) return;
        // A single child of any other type leaves the row unchanged.
        foreach (var k in sp.Children) if (k is not Button and not TextBlock and not TextBox) return;
        if (sp.Parent is not Panel parent) return;
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        wrap.Margin = sp.Margin;
        wrap.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Marked so a later walk skips the replacement. The moved children are not walked, because
        // sp is empty by then.
        wrap.SetValue(DoneProperty, true);
        Grid.SetColumn(wrap, Grid.GetColumn(sp));
        Grid.SetRow(wrap, Grid.GetRow(sp));
        // Carries over the grid and dock placement so the wrap sits where the row was.
        DockPanel.SetDock(wrap, DockPanel.GetDock(sp));
        foreach (var k in sp.Children.ToArray()) { sp.Children.Remove(k); wrap.Children.Add(k); }
        int index = parent.Children.IndexOf(sp);
        // The row's children are already moved, so a row not found in its parent is left empty.
        if (index < 0) return;
        parent.Children[index] = wrap;
    }
}
