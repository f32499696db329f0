using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow
{
    private Bitmap? _logo;
    private Bitmap? _tenantLogo;
    private string  _companyName    = "";
    private string  _companyPhone   = "";
    private string  _companyEmail   = "";
    private string  _companyAddress = "";
    private string  _companyCity    = "";

    /// <summary>
    /// Builds the two-sheet preview from the work order JSON and the editor's live controls. Task
    /// text and checkbox states are read once, here, so later edits do not change a preview already
    /// shown. notes must not be null, since its Length is read.
    /// </summary>
    private void PreviewWorkOrder(JsonElement wo, string service, string status, string timeIn, string timeOut, string notes,
        List<(TextBox Task, TextBox Qty, TextBox Done)> rows, List<(string Key, string Label, CheckBox Box)> boxes)
    {
        // With no "customer" property, c is a default JsonElement, and every customer field below
        // is read from it through JsonFields.S.
        var c = wo.TryGetProperty("customer", out var cu) ? cu : default;
        var name = JsonFields.S(c, "name");
        // Only non-empty parts are joined, so a blank city leaves no gap: "12 Oak St", "", "TX",
        // "75001" gives "12 Oak St, TX, 75001".
        var addr = string.Join(", ", new[] { JsonFields.S(c, "address"), JsonFields.S(c, "city"), JsonFields.S(c, "state"), JsonFields.S(c, "zip") }.Where(s => s.Length > 0));

        // 1) Job
        Border Box(string title, Control inner)
        {
            var b = new Border { BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0),
                Padding = new Thickness(12, 8), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            var sp = new StackPanel { Spacing = 3 };
            // The invariant culture keeps the uppercased title the same whatever the user's
            // culture is.
            sp.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 2) });
            sp.Children.Add(inner);
            b.Child = sp;
            return b;
        }
        // An empty value prints as "—", so a missing field still shows a visible line on paper.
        TextBlock Line(string label, string value) =>
            new() { Text = label + "  " + (value.Length > 0 ? value : "—"), FontSize = 13, TextWrapping = TextWrapping.Wrap };

        var sheet = new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1),
            Padding = new Thickness(18), Margin = new Thickness(2, 0, 2, 0), Child = new StackPanel { Spacing = 12 }
        };
        // Child was set to a StackPanel just above, so this cast holds.
        var stack = (StackPanel)sheet.Child!;

        // Head: tenant logo at the left, company details in the middle,
        // work order number and date on the right.
        var mark = _tenantLogo ?? _logo;
        var logoBox = new Border
        {
            Width = 64, Height = 64,
            Background = Brushes.White,
            BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3), VerticalAlignment = VerticalAlignment.Center,
            Child = mark != null
                ? new Image { Source = mark, Stretch = Avalonia.Media.Stretch.Uniform }
                : (Control)new TextBlock { Text = Initials(_companyName.Length > 0 ? _companyName : "MV"), FontWeight = FontWeight.Bold, FontSize = 16, Foreground = BrushOf("#1E1B4B"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        var co = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 16, 0) };
        co.Children.Add(new TextBlock { Text = _companyName.Length > 0 ? _companyName : "WelriNex", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap });
        if (_companyAddress.Length > 0) co.Children.Add(new TextBlock { Text = _companyAddress, FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });
        if (_companyCity.Length > 0)    co.Children.Add(new TextBlock { Text = _companyCity,    FontSize = 12, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap });

        // Phone and email are joined only when present. If both are empty, the contact line is
        // left out entirely.
        var contact = string.Join("   ·   ", new[] { _companyPhone, _companyEmail }.Where(s => s.Length > 0));
        if (contact.Length > 0) co.Children.Add(new TextBlock { Text = contact, FontSize = 12, Foreground = BrushOf("#1E293B"), TextWrapping = TextWrapping.Wrap });

        var right = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(new TextBlock { Text = "WORK ORDER", FontSize = 11, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B"), HorizontalAlignment = HorizontalAlignment.Right });
        right.Children.Add(new TextBlock { Text = JsonFields.S(wo, "number"), FontSize = 22, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A"), HorizontalAlignment = HorizontalAlignment.Right });
        // The date row is added only when the work order has a date, so the number is not followed
        // by an empty line.
        if (JsonFields.S(wo, "date").Length > 0) right.Children.Add(new TextBlock { Text = JsonFields.S(wo, "date"), FontSize = 12, Foreground = BrushOf("#475569"), HorizontalAlignment = HorizontalAlignment.Right });

        // The logo and number columns size to their content, and the company details take the
        // remaining width. logoBox is not given a column, so it stays in column 0.
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        head.Children.Add(logoBox);
        Grid.SetColumn(co, 1); head.Children.Add(co);
        Grid.SetColumn(right, 2); head.Children.Add(right);
        stack.Children.Add(head);

        stack.Children.Add(new Border { Height = 1, Background = BrushOf("#0F172A") });

        // Two side by side, then Home, then Tasks.
        var two = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };

        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(Line("Name:", name));
        left.Children.Add(Line("Phone:", JsonFields.S(c, "phone")));
        left.Children.Add(Line("Email:", JsonFields.S(c, "email")));
        left.Children.Add(Line("Access:", JsonFields.S(c, "access")));

        var jobLines = new StackPanel { Spacing = 2 };
        // Empty parts are skipped. If date, time in and time out are all empty, Line prints "—".
        jobLines.Children.Add(Line("When:", string.Join(" · ", new[] { JsonFields.S(wo, "date"), timeIn, timeOut }.Where(s => s.Length > 0))));
        jobLines.Children.Add(Line("Service:", service));
        jobLines.Children.Add(Line("Status:", status));
        jobLines.Children.Add(Line("Address:", addr));

        var customerBox = Box("Customer", left);
        var jobBox = Box("Job", jobLines);
        two.Children.Add(customerBox);
        Grid.SetColumn(jobBox, 2);
        two.Children.Add(jobBox);
        stack.Children.Add(two);

        var conditionBox = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        var conditionLabels = new[] { "Bedrooms", "Baths", "Sq ft", "Gate" };
        var conditionValues = new[] { JsonFields.S(c, "bedrooms"), JsonFields.S(c, "bathrooms"), JsonFields.S(c, "sqft"), JsonFields.S(c, "gate_code") };
        // The bound of 4 matches the length of both the label and value arrays. They must grow
        // together.
        for (var i = 0; i < 4; i++)
        {
            var cell = new StackPanel();
            cell.Children.Add(new TextBlock { Text = conditionLabels[i], FontSize = 10, Foreground = BrushOf("#64748B") });
            cell.Children.Add(new TextBlock { Text = conditionValues[i].Length > 0 ? conditionValues[i] : "—", FontSize = 16, FontWeight = FontWeight.Black });
            Grid.SetColumn(cell, i);
            conditionBox.Children.Add(cell);
        }
        stack.Children.Add(Box("Home", conditionBox));

        var tasks = new StackPanel { Spacing = 2 };
        var any = false;
        foreach (var r in rows)
        {
            // Rows whose task is empty or only whitespace are left off the sheet, whatever their
            // quantity says.
            if (string.IsNullOrWhiteSpace(r.Task.Text)) continue;
            any = true;
            // ?? only replaces a null quantity with "1". An empty quantity box prints as empty.
            tasks.Children.Add(new TextBlock { Text = (r.Qty.Text ?? "1") + "    " + r.Task.Text + "    " + r.Done.Text, FontSize = 13 });
        }
        // This placeholder shows when rows is empty or every task is blank.
        if (!any) tasks.Children.Add(new TextBlock { Text = "No tasks yet.", Foreground = BrushOf("#94A3B8") });
        stack.Children.Add(Box("Tasks", tasks));

        // Time in and time out, side by side.
        var times = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        // The fixed height keeps the box drawn at full size as a write-in field even when the time
        // is empty.
        var arr = new Border { Height = 28, BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0), Padding = new Thickness(6, 4), Child = new TextBlock { Text = timeIn } };
        var dep = new Border { Height = 28, BorderBrush = BrushOf("#94A3B8"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(0), Padding = new Thickness(6, 4), Child = new TextBlock { Text = timeOut } };
        times.Children.Add(new StackPanel { Children = { new TextBlock { Text = "Time in", FontSize = 10, Foreground = BrushOf("#64748B") }, arr } });
        var depBox = new StackPanel { Children = { new TextBlock { Text = "Time out", FontSize = 10, Foreground = BrushOf("#64748B") }, dep } };
        Grid.SetColumn(depBox, 2);
        times.Children.Add(depBox);
        stack.Children.Add(Box("On site", times));

        if (notes.Length > 0) stack.Children.Add(Box("Notes", new TextBlock { Text = notes, TextWrapping = TextWrapping.Wrap }));

        // Staff notes: a label and blank lines to write on.
        stack.Children.Add(new TextBlock { Text = "Staff notes", FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B") });
        // Four rules drawn with only a bottom border give blank lines to write on.
        for (var i = 0; i < 4; i++)
            stack.Children.Add(new Border { Height = 18, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(0, 0, 0, 1) });

        // 2) Checklist, one box per item, ticked when checked.
        var check = new Border { Background = Brushes.White, BorderBrush = BrushOf("#0F172A"), BorderThickness = new Thickness(1), Padding = new Thickness(18), Margin = new Thickness(2, 14, 2, 0), Child = new StackPanel { Spacing = 8 } };
        var checkStack = (StackPanel)check.Child!;
        checkStack.Children.Add(new TextBlock { Text = "JOB CHECKLIST", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#1E1B4B") });
        checkStack.Children.Add(new TextBlock { Text = JsonFields.S(wo, "number") + (name.Length > 0 ? "   ·   " + name : ""), Foreground = BrushOf("#475569") });
        // The grid below is still added when there are no items. It just stays empty.
        if (boxes.Count == 0) checkStack.Children.Add(new TextBlock { Text = "No checklist on this work order.", Foreground = BrushOf("#94A3B8") });
        var checkGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,20,*") };
        var leftBoxes = new StackPanel { Spacing = 2 };
        var rightBoxes = new StackPanel { Spacing = 2 };
        // Even indexes go left and odd ones go right, so items read across rows: 0 and 1 on the
        // first row, 2 and 3 on the next.
        for (var i = 0; i < boxes.Count; i++)
        {
            var b = boxes[i];
            // IsChecked is a bool?, so a null (indeterminate) state prints as unticked.
            var row = new TextBlock { Text = (b.Box.IsChecked == true ? "☑  " : "☐  ") + b.Label, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            (i % 2 == 0 ? leftBoxes : rightBoxes).Children.Add(row);
        }
        checkGrid.Children.Add(leftBoxes);
        Grid.SetColumn(rightBoxes, 2);
        checkGrid.Children.Add(rightBoxes);
        checkStack.Children.Add(checkGrid);

        var ink = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 16, 0, 0) };
        ink.Children.Add(new StackPanel { Children = {
            new Border { Height = 1, Background = BrushOf("#0F172A"), Margin = new Thickness(0, 18, 12, 4) },
            new TextBlock { Text = "Cleaner signature", FontSize = 11, Foreground = BrushOf("#475569") } } });
        ink.Children.Add(SignCol());
        checkStack.Children.Add(ink);

        var send = new Button { Content = "Send to printer", Classes = { "solid" }, HorizontalAlignment = HorizontalAlignment.Left };
        var statusLine = new TextBlock { FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap };
        // PrintContext (MainWindow.StickyEditorHandlers.cs) is this sheet's send handler: workorder_pdf, then print.
        var print = new PrintContext { window = this, wo = wo, send = send, statusLine = statusLine };
        ArmPress(send, () => _ = print.OnPrintWorkOrder());

        var preview = new StackPanel { Spacing = 0 };
        preview.Children.Add(sheet);
        preview.Children.Add(check);

        var bar = new StackPanel { Spacing = 8, Margin = new Thickness(4, 0, 0, 0) };
        bar.Children.Add(new TextBlock { Text = "Print preview", FontSize = 16, FontWeight = FontWeight.Bold });
        bar.Children.Add(new TextBlock { Text = "Page 1 is the job. Page 2 is the checklist. Send to printer opens the same work order as a PDF.", FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap });
        bar.Children.Add(preview);
        bar.Children.Add(send);
        bar.Children.Add(statusLine);

        ShowSheet(bar, 820, chrome: true);
    }
}
