using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace WelriNex;

/// <summary>
/// A Control has exactly one parent, which Avalonia stores in two places — StyledElement.Parent
/// and Visual.VisualParent — and only the control that currently holds it can take it out.
///
/// Reparenting by hand from outside is brittle, since the owner changes per screen, and clearing
/// only one of the two parents leaves the next add to fail.
///
/// The guard instead does the release inside the add itself: a Harmony postfix on every Panel
/// constructor hooks the children collection's validation, so a control that is still parented
/// is taken out of its old owner before the add goes on. A reentrancy set keeps the removal this
/// triggers from recursing.
/// </summary>
internal static class TreeGuard
{
    /// <summary>
    /// Controls whose release is in progress. Removing a child can fire validation again, and this
    /// set stops that from recursing.
    /// </summary>
    private static readonly HashSet<Control> Busy = new();
    private static bool _armed;
    private static int _patched;

    public static void Install()
    {
        // Arms once per process. A failed attempt still counts as armed and is not retried.
        if (_armed) return;
        _armed = true;

        Harmony? harmony = null;
        try
        {
            harmony = new Harmony("com.welrinex.tree");

            foreach (var c in typeof(Panel).GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                Patch(harmony, c, nameof(AfterPanel));
        }
        catch (Exception ex)
        {
            // Rolls back any constructors already patched, so panels never end up half guarded.
            try { harmony?.UnpatchAll(); } catch { }
            // A zero count makes SelfTest throw, which is how a failed install shows up.
            _patched = 0;
            Program.WriteCrash("tree guard did not arm: " + ex);
        }
    }

    private static void Patch(Harmony harmony, MethodBase? method, string postfix)
    {
        if (method == null) return;
        harmony.Patch(method, postfix: new HarmonyMethod(
            typeof(TreeGuard).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)!));
        _patched++;
    }

    private static void AfterPanel(Panel __instance)
    {
        // Replaces any validator the children collection already had, so every panel built after
        // install routes adds through OnPanelChild.
        __instance.Children.Validate = OnPanelChild;
    }

    private static void OnPanelChild(Control? item)
    {
        if (item is null) throw new ArgumentNullException(nameof(item), "A null control cannot be added to a Controls collection.");
        // Runs before the add goes on, so the control is free by the time the collection takes it.
        if (item.Parent is not null || item.GetVisualParent() is not null) Release(item);
    }

    /// <summary>Take a control out of whatever it is currently parented into, through the owner Avalonia expects.</summary>
    public static void Release(Control c)
    {
        // Both parent records are checked, because they can disagree, and either one blocks the
        // next add.
        if (c is null || (c.Parent is null && c.GetVisualParent() is null)) return;
        if (!Busy.Add(c)) return;
        try
        {
            // Capped at six passes so a parent that never lets go cannot loop forever.
            for (int guard = 0; guard < 6 && (c.Parent is not null || c.GetVisualParent() is not null); guard++)
            {
                // The visual parent comes first because it is the one that blocks the add. The
                // logical parent is the fallback.
                var owner = (c.GetVisualParent() as Control) ?? (c.Parent as Control);
                if (owner is null) { ForceClear(c); return; }
                var before = c.GetVisualParent();
                bool removed = false;

                switch (owner)
                {
                    // The membership check makes sure only the container actually holding the
                    // control is changed.
                    case Panel p when p.Children.Contains(c):
                        p.Children.Remove(c); removed = true; break;
                    case Decorator d when d.Child == c:
                        d.Child = null; removed = true; break;
                    case ContentControl cc when cc.Content == c:
                        cc.Content = null; removed = true; break;
                }
                // Reflection lets an unknown holder with a public settable Child still give the
                // control up properly.
                if (!removed)
                {
                    // The owner is not one of the known holders: clear a writable Child property
                    // that still points at us.
                    var childProp = owner.GetType().GetProperty("Child", BindingFlags.Instance | BindingFlags.Public);
                    if (childProp != null && childProp.CanWrite && childProp.GetValue(owner) == c)
                    { childProp.SetValue(owner, null); removed = true; }
                }
                // Done once both records are clear. Otherwise the loop climbs to the next owner.
                if (c.Parent is null && c.GetVisualParent() is null) return;
                // If nothing was removed, or the visual parent did not change, further passes
                // cannot help.
                if (!removed || c.GetVisualParent() == before) { ForceClear(c); return; }
            }
        }
        finally { Busy.Remove(c); }
    }

    /// <summary>Last resort: drop the visual parent record so the next add starts clean.</summary>
    private static void ForceClear(Control c)
    {
        // Take it out of the holder's visual children first, then reset the visual parent
        // record directly, since it has no public setter.
        var holder = c.GetVisualParent();
        if (holder != null)
        {
            var visualKids = typeof(Visual).GetProperty("VisualChildren", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.GetValue(holder) as IList;
            if (visualKids != null && visualKids.Contains(c))
            { try { visualKids.Remove(c); } catch { } }
        }
        // The private setter is only touched when removing from the holder's visual children did
        // not clear the record.
        if (c.GetVisualParent() == null) return;
        try
        {
            var meth = typeof(Visual).GetMethod("SetVisualParent", BindingFlags.Instance | BindingFlags.NonPublic);
            meth?.Invoke(c, new object?[] { null });
        }
        catch { }
    }

    /// <summary>Check the guard: two stacks, a grid and one border, every add pattern used here.</summary>
    public static void SelfTest()
    {
        if (_patched < 1) throw new InvalidOperationException("Tree guard did not patch visual adds (" + _patched + ").");

        // Each move checks both sides: the new parent is set, and the old container no longer
        // lists the border.
        var a = new StackPanel();
        var c = new Border();
        a.Children.Add(c);
        var b = new StackPanel();
        b.Children.Add(c);
        if (c.Parent != b || a.Children.Contains(c)) throw new InvalidOperationException("A parented border did not move onto the new stack.");

        // A layout container of another kind.
        var g = new Grid();
        g.Children.Add(c);
        if (c.Parent != g || b.Children.Contains(c)) throw new InvalidOperationException("A parented border did not move onto the new grid.");

        // Adding onto the control's own parent.
        g.Children.Add(c);
        if (c.Parent != g || g.Children.Count != 1) throw new InvalidOperationException("Adding a border onto the stack that already holds it broke the panel.");

        // And a fresh stack must still hold children afterwards.
        Panel s = new StackPanel();
        // Checks that the guard does not block ordinary adds of unparented controls.
        s.Children.Add(new Border());
        s.Children.Add(new TextBlock { Text = "ok" });
        if (s.Children.Count != 2) throw new InvalidOperationException("A new stack did not keep both children.");
    }
}
