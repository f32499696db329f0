/*
 * Builds and saves a work order's checklist and bill lines. RenderChecklist rebuilds the checklist
 * panel from (key, section, label, on) records, grouped under section headings, and keeps the
 * boxes list and the sections map in step with the checkboxes on screen. SaveWorkOrder reads the
 * bill rows and those two collections back out and posts them with the header fields as
 * "workorder_save". The PDF, print and add-item actions all save through it first. BillRowEditor
 * keeps one bill row's amount and the editor's total current as its quantity or price text
 * changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class AppointmentEditor
    {
        internal void RenderChecklist(IEnumerable<(string key, string section, string label, bool on)> list)
        {
            checks.Children.Clear();
            boxes.Clear();
            sections.Clear();
            // The "\0" sentinel is unlike any normal section name, so the first record opens a
            // heading and creates the WrapPanel that the later rows go into.
            string last = "\0";
            WrapPanel? wrap = null;
            foreach (var (key, rawSection, label, on) in list)
            {
                string sec = rawSection.Length > 0 ? rawSection : "Checklist";
                // A heading is only added when the section changes, so records are expected
                // grouped by section. For sections A, B, A the loop renders three headings, with A
                // appearing twice.
                if (!string.Equals(sec, last, StringComparison.Ordinal))
                {
                    last = sec;
                    checks.Children.Add(new TextBlock
                    {
                        Text = sec.ToUpperInvariant(), FontSize = 10,
                        FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"),
                        Margin = new Thickness(0, 6, 0, 2),
                    });
                    wrap = new WrapPanel();
                    checks.Children.Add(wrap);
                }
                var box = new CheckBox
                {
                    Content = label, IsChecked = on, FontSize = 11,
                    Foreground = BrushOf("#0F172A"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var host = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 2) };
                host.Width = 240;

                // Take it off the sheet; the next Save sends the checklist without it.
                var remove = new Button
                {
                    Content = "×", Width = 22, Height = 22, Padding = new Thickness(0),
                    Background = Brushes.Transparent, Foreground = BrushOf("#E11D48"),
                    FontWeight = FontWeight.Black, FontSize = 12, BorderThickness = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // A record with an empty key gets "section|label", for example "Brakes|Pads". This
                // is the same form AddChecklistItem uses for its duplicate check.
                string k = key.Length > 0 ? key : sec + "|" + label;
                string lbl = label;
                // Captures this row's panel, because wrap is reassigned when the next section
                // starts and the click handler must remove the host from the panel it was added
                // to.
                var rowWrap = wrap;
                remove.Click += (_, _) =>
                {
                    rowWrap?.Children.Remove(host);
                    // Matches by CheckBox reference, so another row with the same key or label is
                    // left in place.
                    boxes.RemoveAll(c => ReferenceEquals(c.Item3, box));
                    sections.Remove(box);
                };

                host.Children.Add(box);
                host.Children.Add(remove);
                // wrap is set here because the first record always passes the section-change test
                // above.
                wrap!.Children.Add(host);
                boxes.Add((k, lbl, box));
                sections[box] = sec;
            }
            // Children is only empty when the input list was empty.
            if (checks.Children.Count == 0)
                checks.Children.Add(new TextBlock
                    { Text = "No checklist items yet.", FontSize = 12, Foreground = BrushOf("#64748B") });
        }

        /// <summary>Sends the sheet's lines and checklist to the server. With `toast` the
        /// work order is repainted and a toast shown; otherwise the save is noted inline.</summary>
        internal async Task SaveWorkOrder(bool toast)
        {
            var lines = new List<Dictionary<string, object?>>();
            foreach (var (d, q, p) in rows)
            {
                // If parsing fails, the value is 0. Quantity 0, whether blank, unreadable or
                // typed, is then sent as 1. A row with quantity "" and price "40" saves as 1 × 40.
                double.TryParse(q.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double qty);
                double.TryParse(p.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double amt);
                if (qty == 0) qty = 1;
                lines.Add(new() { ["description"] = d.Text ?? "", ["quantity"] = qty, ["unit_price"] = amt });
            }
            var checklist = new List<Dictionary<string, object?>>();
            foreach (var (key, label, box) in boxes)
                checklist.Add(new()
                {
                    ["key"] = key, ["label"] = label,
                    ["section"] = sections.TryGetValue(box, out var s) ? s : "",
                    ["on"] = box.IsChecked ?? false,
                });

            // Sends the header fields with both lists in one call. The returned element is only
            // used when a toast is requested, to repaint the work order.
            var el = await Owner._api.Call("workorder_save", new Dictionary<string, object?>
            {
                ["id"] = id, ["service"] = service.Text ?? "", ["status"] = CurrentStatus(),
                ["time_in"] = tin.Text ?? "", ["time_out"] = tout.Text ?? "",
                ["notes"] = notes.Text ?? "", ["provider_notes"] = prov.Text ?? "",
                ["checklist_id"] = checklistId, ["items"] = lines,
                ["checklist"] = checklist,
            });
            if (toast) { Owner.PaintWorkOrder(el); Owner.Toast("Work order saved."); }
            else msg.Text = "Saved.";
        }

        /// <summary>Saves first, then has the server render the work order as a PDF and
        /// hands it to the user to print or open.</summary>
        internal async Task OpenWorkOrderPdf(bool print)
        {
            msg.Foreground = BrushOf("#5B21B6");
            msg.Text = print ? "Saving, then opening print…" : "Saving, then opening the PDF…";
            // Saves first so the server renders the current edits. If the save throws, the PDF is
            // not requested and the messages below are not shown.
            await SaveWorkOrder(false);
            var el = await Owner._api.Call("workorder_pdf", new()
            {
                ["id"] = id,
            });
            string f = JsonFields.S(el, "filename");
            // Uses "work-order.pdf" when the server returns no filename. The title is built from
            // the number field of wo.
            await Owner.DeliverPdf(JsonFields.S(el, "pdf_base64"), f.Length > 0 ? f : "work-order.pdf", print,
                "Work order " + JsonFields.S(wo, "number"), null);
            msg.Foreground = BrushOf("#047857");
            msg.Text = print ? "Print preview opened." : "PDF opened.";
        }

        internal Task SaveWorkOrderWithToast() => SaveWorkOrder(true);
        internal Task PrintWorkOrder() => OpenWorkOrderPdf(true);

        internal async Task CloseWorkOrderAsync()
        {
            Owner.CloseWorkOrder();
            await Task.CompletedTask;
        }
        internal Task OpenWorkOrderPdfPreview() => OpenWorkOrderPdf(false);

        internal Button CreateQuietButton(string text, string bg, string fg, string border, int icon, Func<Task> go)
        {
            // icon 0 means plain text content; any other value gets a glyph label coloured with
            // the foreground colour.
            var b = new Button { Content = icon == 0 ? (object)text : Owner.GlyphLabel(icon, text, fg) };
            b.Classes.Add("quiet");
            b.Background = BrushOf(bg);
            b.Foreground = BrushOf(fg);
            b.BorderBrush = BrushOf(border);
            b.BorderThickness = new Thickness(1);
            b.CornerRadius = new CornerRadius(8);
            b.Height = 28; b.MinHeight = 28;
            b.MinWidth = 0;
            b.Padding = new Thickness(8, 0);
            b.Margin = new Thickness(2, 1);
            b.FontSize = 11; b.FontWeight = FontWeight.Bold;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.VerticalContentAlignment = VerticalAlignment.Center;
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
            b.Cursor = new Cursor(StandardCursorType.Hand);
            // The action runs through Owner.Guard rather than being awaited directly.
            b.Click += async (_, _) => await Owner.Guard(go);
            return b;
        }
        internal async void OnChecklistSelectionChanged(object? a, SelectionChangedEventArgs b)
        {
            if (tplQuiet) return;
            // Only an item whose Tag is a positive int loads a checklist. Other items, and any
            // change made while tplQuiet is set, are ignored.
            if (tpl.SelectedItem is ComboBoxItem it && it.Tag is int tid && tid > 0)
                await Owner.Guard(new ChecklistItemContext { Owner = this, ItemId = tid }.LoadChecklistAsync);
        }

        internal void OnLibraryClick(object? o, RoutedEventArgs e)
            => Owner.WoLibrary((section, label) => AddChecklistItem(section, label));

        internal async Task LinkWorksiteAsync()
        {
            // An apptId below 1 is treated as no linked appointment. The worksite view is not
            // opened and a red message is shown.
            if (apptId < 1) { msg.Text = "No appointment linked."; msg.Foreground = BrushOf("#B91C1C"); return; }
            Owner.WoWorksite(apptId, id);
            await Task.CompletedTask;
        }
        internal void AddChecklistItem(string section, string label)
        {
            // The key is built from section and label, so an item already present under the same
            // section and label is skipped, even if it was loaded with a server key.
            string key = section + "|" + label;
            if (boxes.Any(b => b.Item1 == key)) return;            // already there
            // Turns the current boxes back into records, keeping their order and checked state, so
            // the re-render does not lose ticks. The delegate is cached in BoxToRecord on first
            // use.
            var all = boxes.Select(BoxToRecord ??= ToChecklistRecord).ToList();
            // The new item is appended at the end. If its section already appears earlier, the
            // render gives it a second heading for that section.
            all.Add((key, section, label, false));
            RenderChecklist(all);
            // Saves without a toast so the added item is stored straight away.
            Owner.Guard(AsyncHandler ??= SaveWithoutToast);
        }
        /// <summary>
        /// Reorders the boxes tuple (key, label, box) into the (key, section, label, on) shape that
        /// RenderChecklist expects.
        /// </summary>
        internal (string, string, string, bool) ToChecklistRecord((string key, string label, CheckBox box) b)
            => (b.key, sections.TryGetValue(b.box, out var s) ? s : "", b.label, b.box.IsChecked ?? false);
        internal Task SaveWithoutToast() => SaveWorkOrder(false);
    }

    private sealed class BillRowEditor
    {
        public TextBox QuantityBox = null!, PriceBox = null!;
        public TextBlock AmountText = null!;
        public Control line = null!;
        public TextBox DescriptionBox = null!;
        public AppointmentEditor Owner = null!;
        public Predicate<(TextBox, TextBox, TextBox)>? RowMatcher;

        internal void UpdateAmount()
        {
            // Unparsable text counts as 0 here, unlike SaveWorkOrder, which turns a zero quantity
            // into 1. For example, 2 × 12.5 shows 25.
            double.TryParse(QuantityBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double qty);
            double.TryParse(PriceBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out double price);
            AmountText.Text = Money(qty * price);
            Owner.RecalculateTotal();
        }
        internal void OnQuantityChanged(object? _, TextChangedEventArgs _e) => UpdateAmount();
        internal void OnPriceChanged(object? _, TextChangedEventArgs _e) => UpdateAmount();
        internal void OnRemoveLine(object? _, RoutedEventArgs _e)
        {
            Owner.items.Children.Remove(line);
            // The row is found by reference to its description box, so a duplicate description on
            // another row does not match.
            Owner.rows.RemoveAll(RowMatcher ??= MatchesLine);
            Owner.RecalculateTotal();
        }
        internal bool MatchesLine((TextBox d, TextBox q, TextBox p) r) => ReferenceEquals(r.d, DescriptionBox);
    }

    private sealed partial class ChecklistItemContext
    {
        /// <summary>
        /// The positive id taken from the selected combo item's Tag.
        /// </summary>
        public int ItemId;
        public AppointmentEditor Owner = null!;
    }
}
