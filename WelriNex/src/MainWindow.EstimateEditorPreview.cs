/*
 * Lists recent quotes in a dialog, deletes a quote after the user confirms, and holds the estimate
 * editor's working state. LoadEstimates fetches rows through _api.Call and rebuilds the dialog
 * body on the UI thread; each row's Edit button closes the dialog, sets the estimate fields and
 * re-renders the Estimate page through Guard. DeleteEstimate follows a similar path after a
 * confirmation. EstimateEditorState keeps the intro text together with a list of formatting marks,
 * redraws the formatted preview whenever either changes, and recomputes line, tax and grand totals
 * from the text boxes.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Collections.Generic;
using System.Linq;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ---- Recent estimates ----
    async Task LoadEstimates(Window win, StackPanel body)
    {
        try
        {
            // Asks for the last 60 days of quotes; the row list is read before any UI work so that
            // a failed call lands in the catch block.
            var r = await _api.Call("estimate", new Dictionary<string, object?> { ["op"] = "list", ["days"] = 60 });
            var rows = JsonFields.List(r, "rows");
            // All changes to body are marshalled onto the UI thread, whichever thread the await
            // resumed on.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Earlier content is removed first so that repeated loads never stack rows.
                body.Children.Clear();
                if (rows.Count == 0)
                {
                    body.Children.Add(new TextBlock { Text = "No quotes in the last 60 days.", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 18), Foreground = BrushOf("#64748B") });
                    return;
                }
                foreach (var row in rows)
                {
                    // Clone gives an element that no longer depends on the source JsonDocument, so
                    // the Edit handler below can still read it after the loop has finished.
                    var snap = row.Clone();
                    string name = JsonFields.S(snap, "name");
                    // A row with no name but lead_id 42 is shown as "Lead #42".
                    if (name.Length == 0 && JsonFields.I(snap, "lead_id") > 0) name = "Lead #" + JsonFields.I(snap, "lead_id");
                    var editBtn = EstBtn("Edit", "#5B21B6", "#FFFFFF", false);
                    editBtn.Click += async (_, _) =>        // a fresh, normal Estimate page with this quote loaded
                    {
                        win.Close();
                        // These fields are set after the dialog is closed and before
                        // RenderEstimateDesk runs under Guard; the client is reset to 0.
                        _estId = JsonFields.I(snap, "id"); _estClient = 0; _estEditing = true;
                        await Guard(RenderEstimateDesk);
                    };
                    var info = new StackPanel { Margin = new Thickness(8, 6) };
                    // Falls back to the id when there is no number, e.g. id 17 with an empty
                    // number shows "#17 · name".
                    info.Children.Add(new TextBlock { Text = (JsonFields.S(snap, "number").Length > 0 ? JsonFields.S(snap, "number") : "#" + JsonFields.I(snap, "id")) + " · " + name, FontWeight = FontWeight.Black, FontSize = 13 });
                    info.Children.Add(new TextBlock { Text = JsonFields.S(snap, "date") + " · " + Money(JsonFields.D(snap, "total")) + " · " + JsonFields.S(snap, "status"), FontSize = 11, Foreground = BrushOf("#64748B") });
                    // The info column takes the remaining width and the Edit button sits at its
                    // natural size on the right.
                    var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 6) };
                    cell.Children.Add(info);
                    Grid.SetColumn(editBtn, 1); editBtn.Margin = new Thickness(8); editBtn.VerticalAlignment = VerticalAlignment.Center;
                    cell.Children.Add(editBtn);
                    body.Children.Add(new Border { Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Child = cell });
                }
            });
        }
        catch (System.Exception ex)
        {
            // On any failure, the exception message replaces whatever the body held.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                body.Children.Clear();
                body.Children.Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#B91C1C") });
            });
        }
    }

    // ---- Delete an estimate (confirmed) ----
    async Task DeleteEstimate(JsonElement e)
    {
        string num = JsonFields.S(e, "number"); if (num.Length == 0) num = "this estimate";
        // Any result other than "yes" leaves the estimate untouched.
        if (await AskChoice("Delete estimate", "Delete " + num + "? This cannot be undone.",
            ("yes", "Delete", "#B91C1C"), ("no", "Cancel", "#64748B")) != "yes") return;
        await Guard(async () =>
        {
            await _api.Call("estimate", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = JsonFields.I(e, "id") });
            // After the delete succeeds the page is rebuilt, so the removed quote is no longer
            // shown.
            await RenderEstimateDesk();                       // back to a fresh Estimate page
        });
    }

    // ---- Estimate editor: status, intro formatting, template pick and totals ----
    private sealed partial class EstimateEditorState
    {
        public string statusName;
        public ComboBox status;
        public TextBlock statusLine;
        public TextBlock preview;
        public TextBox intro;
        /// <summary>
        /// Each mark covers Len characters of the intro from Start; RebuildPreview only styles the
        /// tags "b", "i" and "u".
        /// </summary>
        public List<(int Start, int Len, string Tag)> marks;
        /// <summary>
        /// While true, a change to the intro text keeps the marks instead of discarding them.
        /// </summary>
        public bool holdIntro;
        /// <summary>
        /// While true, changes to the template selection are ignored.
        /// </summary>
        public bool suppressTpl;
        public ComboBox tpl;
        public List<JsonElement> tplRows;
        public List<(TextBox Desc, TextBox Qty, TextBox Price, TextBlock Amt)> lines;
        public TextBox tax;
        public TextBlock subEl;
        public TextBlock taxEl;
        public TextBlock totEl;
        public Dictionary<TextBox, string> svcOf;
        public List<string> popular;
        public List<(string Name, string Description, double Price)> catalog;
        public StackPanel items;
        public TextBlock billName;
        public TextBlock billPhone;
        public TextBlock billEmail;
        public TextBlock billAddr;
        public string whoEmail;
        public string clientId;
        public int leadId;
        public bool lockWho;
        public TextBox who;
        public TextBox addr;
        public StackPanel hits;
        public MainWindow Owner;
        public int findToken;
        public int id;
        public TextBox date;
        public TextBox until;
        public TextBox notes;
        public TextBlock number;
        public string coName;
        public Grid lineHead;
        public Func<Task> RenderAction;

        internal bool IsNotCurrentStatus(object x)
        {
            // Case-insensitive, so "draft" and "Draft" count as the same status.
            return !string.Equals(x.ToString(), statusName, StringComparison.OrdinalIgnoreCase);
        }

        internal bool IsCurrentStatus(object x)
        {
            return string.Equals(x.ToString(), statusName, StringComparison.OrdinalIgnoreCase);
        }

        internal void OnStatusChanged(object? sender, SelectionChangedEventArgs e)
        {
            // With no selection the status falls back to "Draft".
            statusName = status.SelectedItem?.ToString() ?? "Draft";
            statusLine.Text = statusName;
        }

        // Shows the intro with its bold / italic / underline marks applied.
        internal void RebuildPreview()
        {
            preview.Inlines?.Clear();
            string text = intro.Text ?? "";
            // The preview is only shown when there is text and at least one mark.
            if (text.Length == 0 || marks.Count == 0)
            {
                preview.IsVisible = false;
                return;
            }
            preview.IsVisible = true;
            // Each character gets at most one tag; where marks overlap, the mark added later
            // overwrites, so bold and italic never combine.
            var fmt = new string?[text.Length];
            foreach (var m in marks)
            {
                // Clamping keeps marks made on longer, earlier text from indexing past the current
                // end.
                int from = Math.Clamp(m.Start, 0, text.Length);
                int to = Math.Clamp(m.Start + m.Len, 0, text.Length);
                for (int k = from; k < to; k++) fmt[k] = m.Tag;
            }
            int start = 0;
            string? cur = fmt.Length != 0 ? fmt[0] : null;
            // The loop runs to text.Length inclusive so that the last run is emitted. For "abcd"
            // with mark (1,2,"b"), fmt is [null,b,b,null], which yields "a", a bold "bc", then
            // "d".
            for (int i = 1; i <= text.Length; i++)
            {
                string? next = i < text.Length ? fmt[i] : null;
                if (i == text.Length || next != cur)
                {
                    var run = new Run(text.Substring(start, i - start));
                    // A run with no tag or an unknown tag stays plain.
                    if (cur == "b") run.FontWeight = FontWeight.Bold;
                    else if (cur == "i") run.FontStyle = FontStyle.Italic;
                    else if (cur == "u") run.TextDecorations = TextDecorations.Underline;
                    preview.Inlines?.Add(run);
                    cur = next;
                    start = i;
                }
            }
        }

        internal void OnIntroTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Typed edits drop all marks, since their positions would no longer line up with the
            // text.
            if (!holdIntro) marks.Clear();
            RebuildPreview();
        }

        internal void ApplyMark(string tag)
        {
            string text = intro.Text ?? "";
            int from = intro.SelectionStart;
            int to = intro.SelectionEnd;
            // A selection made right to left has its ends swapped.
            if (to < from) { int t = to; to = from; from = t; }
            from = Math.Clamp(from, 0, text.Length);
            to = Math.Clamp(to, 0, text.Length);
            // An empty selection adds no mark.
            if (to <= from) return;
            marks.Add((from, to - from, tag));
            RebuildPreview();
        }

        internal void OnTemplateChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (suppressTpl) return;
            int idx = tpl.SelectedIndex;
            // An index of -1 (nothing selected) or one beyond the loaded rows is ignored.
            if (idx < 0 || idx >= tplRows.Count) return;
            // holdIntro stays set while Text is assigned, so the resulting text-change event keeps
            // the marks; the cleared list is handed to IntroPlain along with the template body.
            holdIntro = true;
            marks.Clear();
            intro.Text = IntroPlain(JsonFields.S(tplRows[idx], "body_html"), marks);
            holdIntro = false;
            RebuildPreview();
        }

        internal void RecalculateTotals()
        {
            double sum = 0;
            foreach (var l in lines)
            {
                // A failed parse leaves 0, so blank or non-numeric quantity and price fields add
                // nothing; the invariant culture means '.' is the decimal point.
                double.TryParse(l.Qty.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var q);
                double.TryParse(l.Price.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p);
                // Each line is rounded to cents before it is added, so the subtotal matches the
                // sum of the amounts shown, e.g. qty 2 × price 10.5 gives 21.00.
                var amt = Math.Round(q * p, 2);
                l.Amt.Text = Money(amt);
                sum += amt;
            }
            double.TryParse(tax.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var rate);
            // Tax is a percentage of the subtotal: a subtotal of 200 with tax "8.25" gives 16.50
            // tax and a total of 216.50.
            var taxAmt = Math.Round(sum * rate / 100.0, 2);
            subEl.Text = Money(sum);
            taxEl.Text = Money(taxAmt);
            totEl.Text = Money(sum + taxAmt);
        }
    }
}
