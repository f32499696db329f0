/*
 * Builds the job-detail form for one work order as an Avalonia control tree, reading the work
 * order JSON and, from the wider data JSON, the list of checklist templates. WorkOrderEditor
 * creates an AppointmentEditor, hands it the raw order, its id and appointment id, then fills the
 * editor's fields (text boxes, status combo, line-item rows, checklist boxes, message line).
 * Buttons and combo events call the editor's methods, which use those fields. The layout puts an
 * actions toolbar above a bordered form: a gradient banner, a service and time panel, a customer
 * block, a place row, tasks, notes and a checklist panel, all in a vertical scroller. Initials
 * supplies a text badge when no logo image is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    // The logo stand-in: first letters of the first two words, or the first two letters of a
    // single word, so the "MV" fallback shows as "MV".
    static string Initials(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries skips repeated spaces, so "Blue  Wave Pools" gives "BW" and "Zen"
        // gives "ZE". A one-letter word such as "Q" stays "Q" because the length check avoids
        // slicing past its end. An empty or all-space name gives "".
        string s = words.Length switch { 0 => "", 1 => words[0].Length > 1 ? words[0][..2] : words[0], _ => $"{words[0][0]}{words[1][0]}" };
        return s.ToUpperInvariant();
    }

    // ---------- work order editor (job-detail form) ----------

    private Control WorkOrderEditor(JsonElement wo, JsonElement data)
    {
        // The editor object owns every input control built below, and its event handlers read them
        // back, so each field must be assigned before the layout is returned.
        var editor = new AppointmentEditor { Owner = this, wo = wo };
        editor.id = JsonFields.I(wo, "id");
        editor.apptId = JsonFields.I(wo, "appointment_id");
        // A missing "customer" property leaves cust as the default JsonElement, and every customer
        // lookup below receives that value.
        var cust = wo.TryGetProperty("customer", out var c) ? c : default;

        var name = JsonFields.S(cust, "name");
        string custAddress;
        {
            var a = JsonFields.S(cust, "address");
            var cty = JsonFields.S(cust, "city");
            var st = JsonFields.S(cust, "state");
            var zip = JsonFields.S(cust, "zip");
            // Empty parts are dropped so no ", ," gaps appear. For example, "12 Elm St", "", "TX",
            // "75001" gives "12 Elm St, TX, 75001". If all four parts are empty the result is "",
            // and the header skips the address line.
            custAddress = string.Join(", ", new[] { a, cty, st, zip }.Where(s => s.Length > 0));
        }

        editor.service = BillBox(JsonFields.S(wo, "service"), "Service");
        editor.tin = BillBox(JsonFields.S(wo, "time_in"), "Time in");
        editor.tout = BillBox(JsonFields.S(wo, "time_out"), "Time out");
        editor.notes = new TextBox { Text = JsonFields.S(wo, "notes"), Watermark = "Job notes", AcceptsReturn = true,
            MinHeight = 44, TextWrapping = TextWrapping.Wrap, Background = Brushes.White,
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4), FontSize = 13 };
        editor.prov = new TextBox { Text = JsonFields.S(wo, "provider_notes"), Watermark = "Staff notes", AcceptsReturn = true,
            MinHeight = CalSlot, TextWrapping = TextWrapping.Wrap, Background = Brushes.White,
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4), FontSize = 13 };

        editor.status = new ComboBox { MinHeight = PillH, MinWidth = 96, MaxHeight = 28, FontSize = 12, Padding = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        // These are the known status keys in display order. Underscores in a key become spaces
        // only in the visible text.
        var statuses = new List<string> { "open", "in_progress", "done", "closed", "pending" };
        editor.statusRaw = JsonFields.S(wo, "status");
        // A stored status that MatchesStatus accepts for none of the known keys is put first in
        // the list, so it stays visible and selectable. For example, "on_hold" becomes a leading
        // item shown as "on hold".
        if (editor.statusRaw.Length > 0 && !statuses.Any(editor.MatchesStatus))
        {
            statuses.Insert(0, editor.statusRaw);
        }
        foreach (var s in statuses)
        {
            // Content is for display and Tag keeps the raw key, so "in_progress" shows as "in
            // progress" while its Tag stays "in_progress".
            var item = new ComboBoxItem { Content = s.Replace('_', ' '), Tag = s };
            editor.status.Items.Add(item);
            // An empty stored status defaults to open;
            // otherwise match the stored value case-insensitively.
            if (editor.statusRaw.Length == 0 ? s == "open" : string.Equals(editor.statusRaw, s, StringComparison.OrdinalIgnoreCase))
            {
                editor.status.SelectedItem = item;
            }
        }
        // If the loop selected nothing, the first item is chosen so the combo never opens blank.
        if (editor.status.SelectedIndex < 0 && editor.status.ItemCount > 0)
        {
            editor.status.SelectedIndex = 0;
        }

        editor.items = new StackPanel { Spacing = 4 };
        // The rows list and the items panel start empty together; AddRow is the place that fills
        // both for every line item.
        editor.rows = new List<(TextBox desc, TextBox qty, TextBox price)>();
        // The total line starts hidden; only editor code changes its visibility.
        editor.totalLine = new TextBlock { FontSize = 13, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95"),
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0), IsVisible = false };
        foreach (var it in JsonFields.List(wo, "items"))
        {
            // Quantity and unit price are formatted with the invariant culture, so 2.5 appears as
            // "2.5" and not "2,5" on machines with a comma decimal separator.
            editor.AddRow(JsonFields.S(it, "description"), JsonFields.D(it, "quantity").ToString(System.Globalization.CultureInfo.InvariantCulture), JsonFields.D(it, "unit_price").ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        var addRow = new Button { Content = "+ Add line item", Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = BrushOf("#6D28D9"), FontWeight = FontWeight.Black, HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 4) };
        addRow.Click += editor.OnAddRowClicked;

        editor.checks = new StackPanel { Spacing = 2 };
        editor.boxes = new List<(string key, string section, CheckBox box)>();
        editor.sections = new Dictionary<CheckBox, string>();
        // The boxes list and sections map are created just before this call, so the editor has
        // empty collections ready when it renders the stored checklist. Each entry is reduced to
        // its key, section, label and checked flag.
        editor.RenderChecklist(JsonFields.List(wo, "checklist").Select(ck => (key: JsonFields.S(ck, "key"), section: JsonFields.S(ck, "section"), label: JsonFields.S(ck, "label"), on: JsonFields.B(ck, "on")))); // render the stored checklist

        // Puts an uppercase caption above a control, so Cap("Time in", box) shows "TIME IN" over
        // the box.
        Control Cap(string label, Control body)
        {
            var s = new StackPanel { Spacing = 1 };
            s.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
            s.Children.Add(body);
            return s;
        }

        editor.msg = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#047857"), TextWrapping = TextWrapping.Wrap };

        editor.checklistId = JsonFields.I(wo, "checklist_id");
        editor.tpl = new ComboBox { MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Item 0 is a placeholder tagged 0. Each template after it is tagged with its numeric id.
        editor.tpl.Items.Add(new ComboBoxItem { Content = "Checklist", Tag = 0 });
        // The same checklist_id value as checklistId above, used here only to pick which template
        // item starts selected.
        var curName = JsonFields.I(wo, "checklist_id");
        foreach (var cl in JsonFields.List(data, "checklists"))
        {
            var liItem = new ComboBoxItem { Content = JsonFields.S(cl, "name"), Tag = JsonFields.I(cl, "id") };
            editor.tpl.Items.Add(liItem);
            if (JsonFields.I(cl, "id") == curName)
            {
                editor.tpl.SelectedItem = liItem;
            }
        }
        // With no checklist_id, or an id not found among the templates, the placeholder stays
        // selected.
        if (editor.tpl.SelectedIndex < 0)
        {
            editor.tpl.SelectedIndex = 0;
        }
        // The selection handler is attached only after the initial selection is set, so building
        // the combo does not fire OnChecklistSelectionChanged.
        editor.tplQuiet = false;
        editor.tpl.SelectionChanged += editor.OnChecklistSelectionChanged;

        // Each toolbar button is built by the editor and bound to the editor method passed as its
        // last argument.
        var back = editor.CreateQuietButton("Back", "#1D4ED8", "#FFFFFF", "#1E3A8A", 0xF053, editor.CloseWorkOrderAsync);
        var save = editor.CreateQuietButton("Save", "#059669", "#FFFFFF", "#047857", 0xF0C7, editor.SaveWorkOrderWithToast);
        var print = editor.CreateQuietButton("Print", "#FFFFFF", "#5B21B6", "#C4B5FD", 0xF02F, editor.PrintWorkOrder);
        var pdf = editor.CreateQuietButton("PDF", "#FFFFFF", "#B91C1C", "#FECACA", 0xF1C1, editor.OpenWorkOrderPdfPreview);
        var photos = editor.CreateQuietButton("Site photos", "#FFFFFF", "#0F766E", "#99F6E4", 0xF03E, editor.LinkWorksiteAsync);

        var picker = new Button { Classes = { "quiet" }, Content = "Add items", Background = Brushes.White, Foreground = BrushOf("#4C1D95"),
            FontSize = 11, FontWeight = FontWeight.Bold, BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 0), Height = 28, MinHeight = 28, VerticalAlignment = VerticalAlignment.Center };
        // The "Add items" button is handled by the editor's OnLibraryClick.
        picker.Click += editor.OnLibraryClick;

        // Stretch every form control to the full panel width.
        editor.service.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.tin.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.tout.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.notes.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.prov.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The fixed 28px height matches the "Add items" button, which shares this combo's row.
        editor.tpl.MinHeight = 28;
        editor.tpl.Height = 28;
        editor.tpl.FontSize = 12;
        editor.tpl.HorizontalAlignment = HorizontalAlignment.Stretch;
        editor.tpl.VerticalAlignment = VerticalAlignment.Center;
        addRow.FontSize = 12;
        addRow.Padding = new Thickness(0, 2);
        // PillH is also the status combo's minimum height, so the add-row button lines up with it.
        addRow.Height = PillH;
        editor.status.Margin = new Thickness(2, 1, 2, 1);

        // Time in / time out side by side with a 6px gutter.
        var timeRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
        timeRow.Children.Add(Cap("Time in", editor.tin));
        var secondCap = Cap("Time out", editor.tout);
        // Column 1 is the 6px gutter, so Time out goes into column 2; Time in stays in the default
        // column 0.
        Grid.SetColumn(secondCap, 2);
        timeRow.Children.Add(secondCap);
        var svcPanel = new Border { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 6), Margin = new Thickness(10, 8, 10, 0) };
        var svcStack = new StackPanel { Spacing = 6 };
        svcStack.Children.Add(Cap("Service", editor.service));
        svcStack.Children.Add(timeRow);
        svcPanel.Child = svcStack;

        var header = new StackPanel { Margin = new Thickness(12, 8, 12, 0), Spacing = 1 };
        header.Children.Add(new TextBlock { Text = "CUSTOMER", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        // Falls back to the word "Customer" when the order has no customer name.
        header.Children.Add(new TextBlock { Text = name.Length > 0 ? name : "Customer", FontSize = 16, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        if (custAddress.Length > 0)
        {
            header.Children.Add(new TextBlock { Text = custAddress, FontSize = 13, Foreground = BrushOf("#1E293B"), TextWrapping = TextWrapping.Wrap });
        }
        // The phone goes through PrettyPhone. Empty entries are filtered out before joining, so an
        // email with no phone shows alone, and the line is omitted when both are empty.
        var contact = new[] { PrettyPhone(JsonFields.S(cust, "phone")), JsonFields.S(cust, "email") };
        var contactLine = string.Join("   ·   ", contact.Where(s => s.Length > 0));
        if (contactLine.Length > 0)
        {
            header.Children.Add(new TextBlock { Text = contactLine, FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        }
        var access = JsonFields.S(cust, "access");
        if (access.Length > 0)
        {
            header.Children.Add(new TextBlock { Text = "Access  " + access, FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        }
        // A suffix or prefix is added only when its value is present. For example, bedrooms "3",
        // bathrooms "", sqft "1800" and no gate code give "3 bd   ·   1800 sqft".
        var dirParts = new[] { JsonFields.S(cust, "bedrooms").Length > 0 ? JsonFields.S(cust, "bedrooms") + " bd" : "", JsonFields.S(cust, "bathrooms").Length > 0 ? JsonFields.S(cust, "bathrooms") + " ba" : "", JsonFields.S(cust, "sqft").Length > 0 ? JsonFields.S(cust, "sqft") + " sqft" : "", JsonFields.S(cust, "gate_code").Length > 0 ? "Gate " + JsonFields.S(cust, "gate_code") : "" };
        var directory = string.Join("   ·   ", dirParts.Where(s => s.Length > 0));
        if (directory.Length > 0)
        {
            header.Children.Add(new TextBlock { Text = directory, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        }

        // Receives the joined address, which may be an empty string.
        Control locRow = WoPlaceRow(custAddress);

        // Both photo slots write their feedback to the shared editor.msg line, which sits next to
        // them in the extra row below.
        var p1 = WoPhotoSlot(editor.id, "front", "Page 1", JsonFields.S(wo, "photo_front"), editor.msg, true);
        var p2 = WoPhotoSlot(editor.id, "back", "Page 2", JsonFields.S(wo, "photo_back"), editor.msg, true);

        // Single grouped actions bar; the checklist has its own panel below.
        var toolbar = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        toolbar.Children.Add(back);
        toolbar.Children.Add(save);
        toolbar.Children.Add(print);
        toolbar.Children.Add(pdf);
        // The status combo sits in the top toolbar, not in the form body.
        toolbar.Children.Add(editor.status);

        var extra = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
        extra.Children.Add(photos);
        extra.Children.Add(p1);
        extra.Children.Add(p2);
        // Restyled here to fit the photo row, which overrides the font size of 12 set when the
        // message line was created.
        editor.msg.VerticalAlignment = VerticalAlignment.Center;
        editor.msg.Margin = new Thickness(8, 0, 0, 0);
        editor.msg.FontSize = 11;
        extra.Children.Add(editor.msg);

        var actionsToolbar = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(6, 4), Margin = new Thickness(0, 0, 0, 6)
        };
        var toolbarStack = new StackPanel { Spacing = 2 };
        toolbarStack.Children.Add(toolbar);
        toolbarStack.Children.Add(extra);
        actionsToolbar.Child = toolbarStack;

        // Shows the order number, or "Work order" when the number is empty; long numbers are cut
        // with an ellipsis.
        var docHead = new TextBlock
        {
            Text = JsonFields.S(wo, "number").Length > 0 ? JsonFields.S(wo, "number") : "Work order",
            FontWeight = FontWeight.Black,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        docHead.FontSize = 20;
        var markBadge = new Border
        {
            Background = BrushOf("#FDE68A"), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "WORK ORDER", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#78350F") }
        };
        var docLead = new StackPanel { Orientation = Orientation.Horizontal };
        docLead.Children.Add(markBadge);
        docLead.Children.Add(docHead);

        // Customer name and date are joined, and the line is omitted when both are empty.
        var jobLine = string.Join("   ·   ", new[] { name, JsonFields.S(wo, "date") }.Where(s => s.Length > 0));
        var docMeta = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        docMeta.Children.Add(docLead);
        if (jobLine.Length > 0)
        {
            docMeta.Children.Add(new TextBlock { Text = jobLine, FontSize = 12, Foreground = BrushOf("#EDE9FE"), TextWrapping = TextWrapping.Wrap });
        }
        // Uses the window's company name and phone, with the same drop-empty joining as the lines
        // above.
        var co = string.Join("   ·   ", new[] { _companyName, _companyPhone }.Where(s => s.Length > 0));
        if (co.Length > 0)
        {
            docMeta.Children.Add(new TextBlock { Text = co, FontSize = 11, Foreground = BrushOf("#FDE68A"), TextWrapping = TextWrapping.Wrap });
        }

        var headBadge = new Border
        {
            Width = 32, Height = 32, Background = Brushes.White, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // _tenantLogo is preferred over _logo. With neither set, the badge shows Initials of the
        // company name, e.g. "Blue Wave Pools" gives "BW".
        var badgeLogo = _tenantLogo ?? _logo;
        headBadge.Child = badgeLogo is { }
            ? new Image { Source = badgeLogo, Stretch = Stretch.Uniform }
            : (Control)new TextBlock { Text = Initials(_companyName.Length > 0 ? _companyName : "MV"), FontWeight = FontWeight.Bold, FontSize = 11, Foreground = BrushOf("#5B21B6"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        // The Auto column sizes to the 32px badge, and the text takes the remaining width.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(docMeta);
        Grid.SetColumn(headBadge, 1);
        head.Children.Add(headBadge);

        // A diagonal gradient from the top-left to the bottom-right, with stops at 0, 0.55 and 1.
        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        gradient.GradientStops.Add(new GradientStop(Color.Parse("#5B21B6"), 0));
        gradient.GradientStops.Add(new GradientStop(Color.Parse("#7C3AED"), 0.55));
        gradient.GradientStops.Add(new GradientStop(Color.Parse("#A21CAF"), 1));
        // Only the top corners are rounded, matching the 14px radius of formPanel, whose
        // ClipToBounds trims the banner to that outline.
        var stripe = new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(14, 14, 0, 0), Background = gradient, Child = head }; // hero banner

        // The template combo stretches in column 0, column 1 is a 6px gutter, and the picker
        // button keeps its natural width in column 2.
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,Auto") };
        statusRow.Children.Add(editor.tpl);
        statusRow.Children.Add(picker);
        Grid.SetColumn(picker, 2);

        var checklistPanel = new Border
        {
            BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 6), Margin = new Thickness(10, 8, 10, 10)
        };
        var checklistStack = new StackPanel { Spacing = 4 };
        checklistStack.Children.Add(new TextBlock { Text = "CHECKLIST", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        checklistStack.Children.Add(new TextBlock { Text = "Prints on page 2.", FontSize = 10, Foreground = BrushOf("#64748B") });
        checklistStack.Children.Add(statusRow);
        checklistStack.Children.Add(editor.checks);
        checklistPanel.Child = checklistStack;

        var formPanel = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#7C3AED"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(14),
            ClipToBounds = true, BoxShadow = BoxShadows.Parse("0 8 18 0 #1A7C3AED")
        };
        // Children stack in this order: banner, service panel, customer header, place row, then
        // the tasks, notes and checklist sections added below.
        var formStack = new StackPanel();
        formStack.Children.Add(stripe);
        formStack.Children.Add(svcPanel);
        formStack.Children.Add(header);
        formStack.Children.Add(locRow);

        var invoiceDetail = new StackPanel { Margin = new Thickness(10, 8, 10, 0), Spacing = 2 };
        invoiceDetail.Children.Add(new TextBlock { Text = "TASKS", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        invoiceDetail.Children.Add(editor.items);
        invoiceDetail.Children.Add(addRow);
        invoiceDetail.Children.Add(editor.totalLine);
        formStack.Children.Add(invoiceDetail);

        var notesAndChecklist = new StackPanel { Margin = new Thickness(10, 8, 10, 0), Spacing = 4 };
        notesAndChecklist.Children.Add(new TextBlock { Text = "JOB NOTES", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") });
        notesAndChecklist.Children.Add(editor.notes);
        notesAndChecklist.Children.Add(new TextBlock { Text = "STAFF NOTES", FontSize = 9, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9"), Margin = new Thickness(0, 2, 0, 0) });
        notesAndChecklist.Children.Add(editor.prov);
        formStack.Children.Add(notesAndChecklist);
        formStack.Children.Add(checklistPanel);
        formPanel.Child = formStack;

        // MaxWidth caps the form at 880px on wide windows, while Stretch lets it shrink on narrow
        // ones.
        var page = new StackPanel { MaxWidth = 880, Margin = new Thickness(12, 8, 12, 16), HorizontalAlignment = HorizontalAlignment.Stretch };
        page.Children.Add(actionsToolbar);
        page.Children.Add(formPanel);

        // Disabling horizontal scrolling makes the page take the viewer's width, so wrapping text
        // and the WrapPanel toolbar reflow instead of scrolling sideways. Tall forms still scroll
        // vertically.
        return new ScrollViewer { Content = page, Background = BrushOf("#F5F3FF"), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }
}
