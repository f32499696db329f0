/*
 * Builds the cold-call lead views from lead JSON: small controls for one lead (category pill, dial
 * button, status badge, latest note) and a separate lead window. OpenColdLead shows an empty
 * window at once, asks the API for the lead while claiming it, then builds the layout and hands
 * the lead to ApplyColdLead. If the load fails, the window is closed and the error is toasted. All
 * per-window controls and state sit on one CcOpen object that every handler closes over, so
 * BuildColdShell has to run before anything touches those controls. ColdPhone() switches between a
 * narrow one-column layout and a wide two-column one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Themes.Fluent;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Draws the lead's category as a rounded pill: an icon plus the short category text, both in
    /// the foreground color, on the background color. A CornerRadius of 99 makes the ends fully
    /// round at any realistic pill height.
    /// </summary>
    private Control ColdTag(JsonElement lead)
    {
        string fg = JsonFields.S(lead, "category_color");
        string bg = JsonFields.S(lead, "category_bg");
        // Missing category colors fall back to slate text on a pale background, so a lead with no
        // category still gets a visible, bordered pill.
        if (fg.Length == 0) fg = "#334155";
        if (bg.Length == 0) bg = "#F1F5F9";
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        inner.Children.Add(CcGlyph(CcIcon(JsonFields.S(lead, "category_icon")), 11, fg));
        inner.Children.Add(new TextBlock
        {
            Text = JsonFields.S(lead, "category_short"),
            FontSize = 11, FontWeight = FontWeight.Black,
            Foreground = BrushOf(fg), VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Background = BrushOf(bg), BorderBrush = BrushOf(fg), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(99),
            Padding = new Thickness(8, 2), HorizontalAlignment = HorizontalAlignment.Left, Child = inner
        };
    }

    /// <summary>
    /// With no "tel" value this returns a plain "No phone" box, not a button, so there is nothing
    /// to click. When big is true it builds the large green "Call" button; otherwise the caption is
    /// the display phone from "phone".
    /// </summary>
    private Control ColdDial(JsonElement lead, bool big)
    {
        string tel = JsonFields.S(lead, "tel");
        string disp = JsonFields.S(lead, "phone");
        if (tel.Length == 0)
            return new Border
            {
                Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#CBD5E1"),
                BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(big ? 12 : 8),
                Padding = new Thickness(10, big ? 12 : 5),
                Child = new TextBlock { Text = "No phone", Foreground = BrushOf("#94A3B8"), FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center }
            };

        // CcBtn's styling is then partly overridden: the small variant keeps the pale green
        // background, and the big one is repainted solid green with a white label.
        var b = CcBtn(0xF095, big ? "Call" : disp, "#F0FDF4", "#166534", "#16A34A", big);
        if (!big)
        {
            b.Background = BrushOf("#F0FDF4");
        }
        else
        {
            b.Background = BrushOf("#16A34A");
            b.Foreground = Brushes.White;
            b.BorderBrush = BrushOf("#14532D");
            b.Content = CcLabel(0xF095, "Call", "#FFFFFF", 15);
        }
        b.Click += (_, ev) =>
        {
            // Marking the event handled stops the click from bubbling to parent controls that may
            // have their own press handlers.
            ev.Handled = true;
            // The raw "tel" value is used here, unlike CallOut, which strips it to digits first;
            // any failure to launch the handler becomes a toast.
            try { OpenBrowser("tel:" + tel); }
            catch (Exception ex) { Toast(ex.Message); }
        };
        return b;
    }

    /// <summary>
    /// The badge colors and label both come from status. Unknown statuses get the indigo colors and
    /// show their raw text, and an empty or blank status reads "Not called".
    /// </summary>
    private StackPanel ColdStatus(JsonElement lead)
    {
        string status = JsonFields.S(lead, "status");
        (string bg, string fg) = status switch
        {
            "called" => ("#DCFCE7", "#166534"),
            "moved" => ("#EDE9FE", "#5B21B6"),
            "deleted" => ("#E2E8F0", "#334155"),
            _ => ("#EEF2FF", "#3730A3")
        };
        string label = status switch
        {
            "open" => "Not called",
            "called" => "Called",
            "moved" => "Moved to Sales",
            "deleted" => "Deleted",
            _ => string.IsNullOrWhiteSpace(status) ? "Not called" : status
        };
        int n = JsonFields.I(lead, "call_count");
        // The call count is shown only for called leads with more than one call, e.g. call_count 3
        // gives "Called ×3", while 1 adds nothing.
        if (status == "called" && n > 1) label += " ×" + n;

        var s = new StackPanel { Spacing = 3 };
        s.Children.Add(new Border
        {
            Background = BrushOf(bg), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf(fg) }
        });

        // The detail line is joined from pieces, so when the name and time are empty it can end up
        // as just separators, e.g. ", ".
        string line = "";
        if (status == "called" && JsonFields.S(lead, "last_called_by").Length > 0)
            line = (JsonFields.S(lead, "last_result").Length > 0 ? JsonFields.S(lead, "last_result") + " · " : "")
                + JsonFields.S(lead, "last_called_by") + ", " + CcWhen(JsonFields.S(lead, "last_called_at"));
        else if (status == "moved")
            line = JsonFields.S(lead, "moved_by") + ", " + CcWhen(JsonFields.S(lead, "moved_at"))
                + (JsonFields.I(lead, "moved_to_sales_id") > 0 ? " · card #" + JsonFields.I(lead, "moved_to_sales_id") : "");
        else if (status == "deleted")
            line = JsonFields.S(lead, "deleted_by") + ", " + CcWhen(JsonFields.S(lead, "deleted_at"));
        // Trimming spaces, commas and middle dots catches that separator-only case and leaves the
        // detail line out.
        if (line.Trim(' ', ',', '·').Length > 0)
            s.Children.Add(new TextBlock
            {
                Text = line, FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
            });

        // The amber "has it open" notice appears only when "working" is a JSON object with a
        // non-empty "by".
        if (lead.TryGetProperty("working", out var w) && w.ValueKind == JsonValueKind.Object && JsonFields.S(w, "by").Length > 0)
            s.Children.Add(new Border
            {
                Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#F59E0B"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 1), HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock { Text = JsonFields.S(w, "by") + " has it open", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#B45309") }
            });
        return s;
    }

    // The newest note, with who wrote it and how many notes there are.
    private StackPanel ColdNoteCell(JsonElement lead)
    {
        var s = new StackPanel { Spacing = 2 };
        string note = JsonFields.S(lead, "last_note");
        // With no latest note the cell is just a grey dash, and the author and note count are
        // skipped.
        if (note.Length == 0)
        {
            s.Children.Add(new TextBlock { Text = "—", Foreground = BrushOf("#94A3B8") });
            return s;
        }
        s.Children.Add(new TextBlock { Text = note, FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        int n = JsonFields.I(lead, "notes_count");
        string by = JsonFields.S(lead, "last_note_by");
        // The footer reads author, dot, count, with singular for exactly one, e.g. notes_count 1
        // gives "… · 1 note" and 4 gives "… · 4 notes".
        s.Children.Add(new TextBlock
        {
            Text = by + " · " + n + (n == 1 ? " note" : " notes"),
            FontSize = 11, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap
        });
        return s;
    }

    private async Task OpenColdLead(int id)
    {
        // The window is created and shown before the request so the user sees it open right away;
        // the lead is fetched with claim set to true.
        var shell = ColdLeadShell();
        JsonElement lead;
        try
        {
            var d = await _api.Call("cold_call_get", new Dictionary<string, object?> { ["id"] = id, ["claim"] = true });
            lead = d.GetProperty("lead");
        }
        catch (Exception ex)
        {
            // On failure only the empty window exists, because BuildColdShell has not run yet, so
            // it is closed and the error toasted.
            shell.Win.Close();
            Toast(ex.Message);
            return;
        }
        BuildColdShell(shell);

        // Someone else has it open: say so and lock the controls.
        if (JsonFields.Bool(lead, "working", false))
        {
            shell.Warn.Children.Add(CcBanner(JsonFields.S(lead, "working_by") + " is already working this lead — " + JsonFields.S(lead, "working_since"), true));
            shell.Warn.Children.Add(new TextBlock
            {
                Text = "Two people on one lead means two opinions on what was said. Close this and wait for them to finish.",
                FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0)
            });
            // This disables the script picker, the note box, the notes list and the four footer
            // buttons; the close button still works.
            shell.Scripts.IsEnabled = false;
            shell.Note.IsEnabled = false;
            shell.Notes.IsEnabled = false;
            shell.Mark.IsEnabled = false;
            shell.Move.IsEnabled = false;
            shell.Delete.IsEnabled = false;
            shell.Restore.IsEnabled = false;
        }

        // This runs whether or not the lead is locked, and only after BuildColdShell has created
        // the controls it fills.
        ApplyColdLead(shell, lead);
    }

    // The lead window opens at once; BuildColdShell fills it once the lead has loaded.
    private CcOpen ColdLeadShell()
    {
        // ColdPhone() picks 400×700 for the narrow layout and 1000×760 otherwise.
        var win = new Window
        {
            Title = "Cold Call", Width = ColdPhone() ? 400 : 1000, Height = ColdPhone() ? 700 : 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Brushes.White, CanResize = true
        };
        Pop(win);
        // Only Win and Status are set here; every other control on CcOpen stays unset until
        // BuildColdShell.
        return new CcOpen { Win = win, Status = "open" };
    }

    // Deletes the open lead after a confirmation; "Put back on list" can restore it.
    private async Task ColdDelete(CcOpen s)
    {
        // Falls back to "this business" when the title text is null.
        var title = s.Title.Text ?? "this business";
        // If the user cancels, nothing is sent and no state changes.
        if (!await CcConfirm("Delete this lead?", "This takes " + title + " off the call list.", "Delete", "#DC2626")) return;
        // If the API call throws, the exception leaves this method before any local state changes,
        // so the window stays open as it was.
        await _api.Call("cold_call_delete", new Dictionary<string, object?> { ["id"] = s.Id });
        s.Status = "deleted";
        s.Released = true;
        Toast("Lead deleted.");
        // Errors from closing the window are swallowed so the cleanup below still runs.
        try { s.Win.Close(); } catch { }
        // _ccOpen is cleared only if it still points at this window, so another lead window that
        // has since taken its place is kept.
        if (ReferenceEquals(_ccOpen, s)) _ccOpen = null;
        await RenderColdCall(true);
    }

    // Dials the lead through the system's phone handler.
    private Task CallOut(CcOpen s)
    {
        // Keeps only the digits, e.g. "(555) 010-2000" becomes "5550102000"; a leading "+" is
        // dropped too.
        string digits = new string(s.Tel.Where(char.IsDigit).ToArray());
        try { OpenBrowser("tel:" + digits); } catch { Toast("Could not start the call."); }
        return Task.CompletedTask;
    }

    private void BuildColdShell(CcOpen s)
    {
        // The title starts as "Loading…" and Meta starts empty until the lead data fills them.
        s.Title = new TextBlock { Text = "Loading…", FontSize = 19, FontWeight = FontWeight.Black, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        s.Meta = new TextBlock { FontSize = 12.5, Foreground = Brushes.White, Opacity = 0.95, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var titleBlock = new StackPanel();
        titleBlock.Children.Add(s.Title);
        titleBlock.Children.Add(s.Meta);

        var close = new Button
        {
            Content = "×", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255), 1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255), 1),
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10),
            Width = 44, Height = 44, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        ArmPress(close, () => s.Win.Close());
        // The title column takes all the spare width and the close button keeps its own 44-pixel
        // size in the auto column.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(titleBlock);
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        var headerInner = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.Parse("#4C1D95"), 0),
                    new GradientStop(Color.Parse("#6D28D9"), 0.45),
                    new GradientStop(Color.Parse("#7E75F5"), 1)
                }
            },
            Padding = new Thickness(14, 12),
            Child = head
        };

        s.Warn = new StackPanel();
        s.CallWrap = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        s.Info = new StackPanel { Spacing = 4 };
        s.Results = new WrapPanel { Orientation = Orientation.Horizontal };
        s.AfterHint = new TextBlock
        {
            Text = "Tap what happened. It saves who called and when.",
            FontSize = 13, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap
        };
        s.Note = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = ColdPhone() ? 96 : 86,
            Watermark = "What did they say? Who did you talk to? When to call back?",
            BorderBrush = BrushOf("#A78BFA"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10)
        };
        var save = CcBtn(0xF0C7, "Save note", "#5B21B6", "#FFFFFF", "#3B0764", true);
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 6, 0, 0);
        save.Click += async (_, _) => await SaveColdCallNote();
        s.Notes = new StackPanel { Spacing = 0, Margin = new Thickness(0, 8, 0, 0) };
        var noteStack = new StackPanel();
        noteStack.Children.Add(s.Note);
        noteStack.Children.Add(save);
        noteStack.Children.Add(s.Notes);

        s.Scripts = new ComboBox { MinHeight = ColdPhone() ? 46 : 40, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 8) };
        s.Scripts.SelectionChanged += (_, _) =>
        {
            // SuppressScriptChange lets code change the selection without repainting. The Tips
            // check guards against the handler firing before Tips is assigned below.
            if (s.SuppressScriptChange || s.Tips == null) return;
            int i = s.Scripts.SelectedIndex;
            // Indexes outside ScriptSlugs, including -1 for no selection, are ignored.
            if (i < 0 || i >= s.ScriptSlugs.Count) return;
            // The previous index is saved so a failed repaint can put ScriptIndex back and leave
            // the state matching what was last drawn.
            int keep = s.ScriptIndex;
            s.ScriptIndex = i;
            try { PaintColdScript(s); }
            catch (Exception ex) { s.ScriptIndex = keep; Toast("Could not show that script: " + ex.Message); }
        };
        s.Tips = new StackPanel { Spacing = 6 };
        s.ScriptBody = new StackPanel { Spacing = 0 };

        s.Mark = CcBtn(0xF095, "Mark called", "#FFFBEB", "#92400E", "#B45309", false);
        s.Move = CcBtn(0xF090, "Move to Sales Card", "#047857", "#FFFFFF", "#064E3B", false);
        s.Delete = CcBtn(0xF1F8, "Delete", "#FFF1F2", "#9F1239", "#BE123C", false);
        s.Restore = CcBtn(0xF2EA, "Put back on list", "#047857", "#FFFFFF", "#064E3B", false);
        // Restore starts hidden and sits in the same footer as Delete.
        s.Restore.IsVisible = false;
        // Mark, Move and Restore call methods that take no CcOpen argument, while Delete passes
        // this window's CcOpen directly.
        s.Mark.Click += async (_, _) => await MarkColdCalled("");
        s.Move.Click += async (_, _) => await MoveColdToSales();
        s.Delete.Click += async (_, _) => await ColdDelete(s);
        s.Restore.Click += async (_, _) => await ColdCallDone();

        var leadBox = CcBox("Business info", StackOf(s.CallWrap, s.Info));
        var resultBox = CcBox("After the call", StackOf(s.AfterHint, s.Results));
        var noteBox = CcBox("Notes (everyone can see these)", noteStack);
        var scriptBox = CcBox("Phone script", StackOf(s.Tips, s.Scripts, s.ScriptBody));

        Control body;
        // The narrow layout stacks warning, lead info, results, notes and script in one column.
        // The wide one puts everything but the script in the left of two equal columns and the
        // script on the right.
        if (ColdPhone())
        {
            var column = new StackPanel { Margin = new Thickness(10) };
            column.Children.Add(s.Warn);
            column.Children.Add(leadBox);
            column.Children.Add(resultBox);
            column.Children.Add(noteBox);
            column.Children.Add(scriptBox);
            body = column;
        }
        else
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(12) };
            var left = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            left.Children.Add(s.Warn);
            left.Children.Add(leadBox);
            left.Children.Add(resultBox);
            left.Children.Add(noteBox);
            var right = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
            right.Children.Add(scriptBox);
            grid.Children.Add(left);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            body = grid;
        }

        var scroll = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var b in new[] { s.Mark, s.Move, s.Delete, s.Restore })
        {
            b.Margin = new Thickness(0, 0, 8, 6);
            // In the narrow layout the footer buttons get a 52-pixel minimum height, making them
            // larger to tap.
            if (ColdPhone()) b.MinHeight = 52;
            wrap.Children.Add(b);
        }
        var foot = new Border
        {
            Background = BrushOf("#FAF5FF"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 2, 0, 0),
            Padding = new Thickness(12, 10, 12, 10),
            Child = wrap
        };
        // Header and footer are added before the scroll viewer because LastChildFill gives the
        // last child the remaining space, so the scroll viewer fills the middle.
        var dock = new DockPanel { LastChildFill = true, Background = Brushes.White };
        DockPanel.SetDock(headerInner, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(headerInner);
        dock.Children.Add(foot);
        dock.Children.Add(scroll);
        s.Win.Content = dock;
        // Escape closes the window, the same as the × button.
        s.Win.KeyDown += (_, e) => { if (e.Key == Key.Escape) s.Win.Close(); };
    }

    /// <summary>
    /// Stacks the given controls in order with 6-pixel spacing; ColdShell uses it to group each
    /// section's contents before CcBox frames them.
    /// </summary>
    private static StackPanel StackOf(params Control[] kids)
    {
        var panel = new StackPanel { Spacing = 6 };
        foreach (var kid in kids)
            panel.Children.Add(kid);
        return panel;
    }
}
