/*
 * Handles checklist drag-and-drop and editing, confirm and archive dialog buttons, and customer
 * document uploads for the main window, through small handler classes whose public fields hold the
 * controls and owners they act on. Library items start a drag that carries "section<TAB>text". A
 * drop zone keeps only the text after the tab and adds it to its own group's title through
 * ActionMenu. Edits and removals call the "checklist" API and then reload the checklist, with a
 * quiet flag blocking re-entry. Uploads send picked files one at a time to "client_docs" and then
 * repaint the tiles, using a generation counter so that older repaints stop.
 */
global using System;global using System.Collections.Generic;global using System.Diagnostics;global using System.IO;global using System.Linq;global using System.Net.Http;global using System.Runtime.InteropServices;global using System.Threading.Tasks;global using Avalonia;global using Avalonia.Controls;global using Avalonia.Controls.ApplicationLifetimes;global using Avalonia.Layout;global using Avalonia.Media;global using Avalonia.Media.Imaging;global using Avalonia.Themes.Fluent;global using Avalonia.Threading;global using Avalonia.Interactivity;global using Avalonia.Input;
global using System.Globalization;global using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class AddButtonClickHandler
    {
        internal async void OnAddClick(object? sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and cached in GuardedAction, so every
            // later click passes the same instance to Guard.
            await Filter.Owner.Owner.Guard(GuardedAction ??= new Func<Task>(ClickAddAsync));
        }

        // Library items are dragged as "section<TAB>text".
        internal async void OnItemPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // A press on the add button itself must not start a drag, so the button's own click
            // still reaches OnAddClick.
            if (e.Source == add) return;
            var data = new DataObject();
            data.Set(DataFormats.Text, sec + "\t" + text);
            await DragDrop.DoDragDrop(e, data, DragDropEffects.Copy);
        }

        internal async Task ClickAddAsync()
        {
            var section = Filter.Owner.newSec.Text?.Trim() ?? "";
            // An empty or whitespace-only new-section box falls back to the item's own section.
            if (section.Length == 0) section = sec;
            await Filter.Owner.AddItemToSection(text, section);
        }
    }

    private sealed class ItemMatcher
    {
        public string sec;
        public string text;

        internal bool Matches((string, string) x)
        {
            // Both parts are compared ignoring case, so ("Kitchen", "Sink") matches ("kitchen",
            // "SINK").
            return x.Item1.Equals(sec, StringComparison.OrdinalIgnoreCase) && x.Item2.Equals(text, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class DropZoneHandler
    {
        public ClGroup Group;
        public Border box;
        public ActionMenu Menu;

        internal void OnDragOver(object? sender, DragEventArgs e)
        {
            // Setting Copy and Handled marks this zone as accepting the drag, and the border is
            // highlighted while it hovers.
            e.DragEffects = DragDropEffects.Copy;
            box.BorderBrush = BrushOf("#7C3AED");
            e.Handled = true;
        }

        internal void OnDragLeave(object? sender, DragEventArgs e)
        {
            box.BorderBrush = BrushOf("#4C1D95");
        }

        internal async void OnDrop(object? sender, DragEventArgs e)
        {
            // The resting border colour is restored on drop as well as on leave.
            box.BorderBrush = BrushOf("#4C1D95");
            var raw = e.Data.Get(DataFormats.Text) as string ?? "";
            var parts = raw.Split('\t', 2, StringSplitOptions.None);
            // For example, "Prep\tWipe counters" yields "Wipe counters", and text without a tab is
            // used whole. The dragged section is discarded, so the item goes to this zone's
            // Group.Title.
            var itemText = parts.Length == 2 ? parts[1] : raw;
            // Blank drops return early and are left unhandled.
            if (itemText.Trim().Length == 0) return;
            e.Handled = true;
            try
            {
                await Menu.AddItemToSection(itemText, Group.Title);
            }
            catch (Exception ex)
            {
                // Failures are shown in the note banner rather than escaping this async void
                // handler.
                Menu.note.Text = ex.Message;
                Menu.note.IsVisible = true;
            }
        }
    }

    private sealed class ChecklistEditor
    {
        public TextBox field;
        public ClLine held;
        public DropZoneHandler Owner;
        public Func<Task> GuardAction;

        // An emptied saved item is removed; any other change saves the checklist.
        internal async void OnEditCommitted(object? sender, RoutedEventArgs e)
        {
            var menu = Owner.Menu;
            // While a save and reload are in progress, quiet is true, so any commit raised then is
            // ignored.
            if (menu.quiet) return;
            var value = field.Text?.Trim() ?? "";
            // An unchanged trimmed value does nothing, so a commit with no edit sends no request.
            if (value == held.Text) return;
            held.Text = value;
            try
            {
                menu.quiet = true;
                // An Id above zero marks a saved item. An emptied item that was never saved takes
                // the SaveChecklist path instead.
                if (value.Length == 0 && held.Id > 0)
                    await menu.Owner._api.Call("checklist", new() { ["op"] = "remove_item", ["item_id"] = held.Id });
                else
                    await menu.SaveChecklist();
                // Both paths reload afterwards, so the list is rebuilt from the saved checklist.
                await menu.ReloadChecklist();
            }
            catch (Exception ex)
            {
                menu.note.Text = ex.Message;
                menu.note.IsVisible = true;
            }
            finally
            {
                // Clearing quiet in finally keeps a failed save from blocking every later edit.
                menu.quiet = false;
            }
        }

        internal async void OnRemoveClicked(object? sender, RoutedEventArgs e)
        {
            await Owner.Menu.Owner.Guard(GuardAction ??= new Func<Task>(RemoveEditedItem));
        }

        internal async Task RemoveEditedItem()
        {
            // An item that was never saved (Id of zero or less) is removed only locally.
            if (held.Id > 0)
                await Owner.Menu.Owner._api.Call("checklist", new() { ["op"] = "remove_item", ["item_id"] = held.Id });
            Owner.Group.Items.Remove(held);
            await Owner.Menu.ReloadChecklist();
        }
    }

    private sealed class GroupFilter
    {
        public string section;

        internal bool MatchesSection(ClGroup g)
        {
            // Group titles are matched ignoring case.
            return g.Title.Equals(section, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ConfirmDialogHandler
    {
        /// <summary>
        /// Confirmed stays false when the window is closed by Cancel or any other way. It is meant
        /// to be read after the window closes.
        /// </summary>
        public bool Confirmed;
        public Window win;

        internal void OnConfirmClicked(object? sender, RoutedEventArgs e)
        {
            Confirmed = true;
            win.Close();
        }

        internal void OnCancelClicked(object? sender, RoutedEventArgs e)
        {
            win.Close();
        }

        internal void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only Enter confirms; every other key is ignored here.
            if (e.Key != Key.Enter) return;
            Confirmed = true;
            win.Close();
        }
    }

    private sealed class ArchiveDialogState
    {
        /// <summary>
        /// Behaves like ConfirmDialogHandler but has no keyboard shortcut.
        /// </summary>
        public bool Confirmed;
        public Window win;

        internal void OnOkClicked(object? sender, RoutedEventArgs e)
        {
            Confirmed = true;
            win.Close();
        }

        internal void OnCancelClicked(object? sender, RoutedEventArgs e)
        {
            win.Close();
        }
    }

    private sealed partial class AttachmentPanelHandler
    {
        public Border bar;
        public Border barIn;
        /// <summary>
        /// The generation number of the latest repaint, compared by RefreshDocuments' staleness
        /// callback.
        /// </summary>
        public int paintGen;
        public MainWindow Owner;
        public WrapPanel grid;
        public int clientId;
        public TextBlock msg;
        public Button add;
        public TextBlock prog;

        internal void SetProgress(double pct)
        {
            double width = bar.Bounds.Width;
            // Before layout the bar's width can still be near zero, so 280 is used instead. With a
            // 300-wide bar, 40 gives 120, and 150 is clamped to 100, giving 300.
            if (width < 8d) width = 280d;
            barIn.Width = Math.Max(0d, width * Math.Clamp(pct, 0d, 100d) / 100d);
        }

        // Repaints the tiles. A newer repaint makes this one stale, so it stops drawing.
        internal async Task RefreshDocuments()
        {
            // Call one sets gen to 1. If call two then raises paintGen to 2, call one's check
            // returns false and it stops drawing.
            int gen = ++paintGen;
            await Owner.RenderClientDocs(clientId, msg, grid, () => gen == paintGen);
        }

        // Uploads each picked file in turn; a failed file is reported and the rest go on.
        internal async void OnAddClicked(object? sender, RoutedEventArgs e)
        {
            // Disabled during picking and uploading to prevent overlapping runs. The finally block
            // re-enables it even when the picker throws or nothing is picked.
            add.IsEnabled = false;
            try
            {
                var files = await Owner.PickCustomerMedia("Add customer photos, videos, or documents");
                if (files.Count == 0) return;
                int failures = 0;
                msg.IsVisible = false;
                for (int i = 0; i < files.Count; i++)
                {
                    var name = files[i].Item1;
                    var data = files[i].Item2;
                    prog.IsVisible = true;
                    bar.IsVisible = true;
                    SetProgress(0d);
                    prog.Text = "Uploading " + (i + 1).ToString() + " of " + files.Count.ToString() + " · " + name;
                    try
                    {
                        // A zero-length file is routed to the catch below and counted as a
                        // failure.
                        if (data.Length < 1) throw new InvalidOperationException("Could not read " + name + ".");
                        // Progress is staged at 0, 40 and 100 around the request rather than
                        // tracking bytes sent.
                        SetProgress(40d);
                        await Owner._api.Call("client_docs", new()
                        {
                            ["op"] = "upload",
                            ["client_id"] = clientId.ToString(CultureInfo.InvariantCulture),
                            ["name"] = name,
                            ["data_base64"] = Convert.ToBase64String(data)
                        });
                        SetProgress(100d);
                    }
                    catch (Exception ex)
                    {
                        failures++;
                        msg.IsVisible = true;
                        msg.Foreground = BrushOf("#B91C1C");
                        // Each failure overwrites the message, so only the last one stays visible.
                        msg.Text = ex.Message.Length > 0 ? ex.Message : "Could not save " + name;
                    }
                }
                prog.IsVisible = false;
                bar.IsVisible = false;
                if (failures == 0)
                {
                    msg.IsVisible = true;
                    msg.Foreground = BrushOf("#047857");
                    // Three files give "Saved 3 files."; a single file gives "Saved.".
                    msg.Text = files.Count != 1 ? "Saved " + files.Count.ToString() + " files." : "Saved.";
                }
                // The tiles are repainted even when some uploads failed.
                await RefreshDocuments();
            }
            finally
            {
                add.IsEnabled = true;
            }
        }
    }
}
