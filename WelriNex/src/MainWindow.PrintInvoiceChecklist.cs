/*
 * Fetches printable documents from the server API and shows them. Work orders and checklists come
 * back as base64 PDFs. Invoices are rebuilt locally as an Avalonia page inside a preview window.
 * Each method calls _api.Call with an operation name and an argument dictionary, then reads string
 * fields with JsonFields.S. Empty file names are replaced with defaults, and an empty PDF payload
 * throws InvalidOperationException. Checklist printing tries a server-supplied HTML print page
 * first, then a shell print of a temp PDF copy, and finally just opens the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Needs a saved appointment (id of 1 or more). The notes key is added only when notes is
    /// non-null, so an empty string is still sent. The print flag goes to DeliverPdf with the title
    /// "Work order" and a null last argument.
    /// </summary>
    private async Task PrintApptPdf(int apptId, string? notes, bool print)
    {
        if (apptId < 1)
        {
            throw new InvalidOperationException("Save the appointment first.");
        }
        var args = new Dictionary<string, object> { ["appointment_id"] = apptId };
        if (notes != null) { args["notes"] = notes; }
        JsonElement res = await _api.Call("appt_pdf", args, default);
        string pdf = JsonFields.S(res, "pdf_base64");
        string fileName = JsonFields.S(res, "filename");
        if (pdf.Length == 0)
        {
            throw new InvalidOperationException("No work order file came back.");
        }
        if (fileName.Length == 0) { fileName = "work-order.pdf"; }
        await DeliverPdf(pdf, fileName, print, "Work order", null);
    }

    /// <summary>
    /// When pdfOnly is true, the sanitised PDF goes to OpenServerPdf and nothing is written here.
    /// Otherwise the checklist is sent to printing.
    /// </summary>
    private async Task PrintChecklist(int id, bool pdfOnly)
    {
        JsonElement res = await _api.Call("checklist", new Dictionary<string, object> { ["op"] = "pdf", ["id"] = id }, default);
        string pdf = JsonFields.S(res, "pdf_base64");
        string fileName = JsonFields.S(res, "filename");
        if (fileName.Length == 0) { fileName = "checklist.pdf"; }
        if (pdf.Length == 0)
        {
            throw new InvalidOperationException("No PDF came back.");
        }
        // Strips the server's file name down to IsSlugChar characters before it is used in a temp
        // path. For example, "check list/1.pdf" becomes "checklist1.pdf". If nothing survives, the
        // default name is used again.
        string safeName = string.Concat(fileName.Where(IsSlugChar));
        if (safeName.Length == 0) { safeName = "checklist.pdf"; }
        if (pdfOnly)
        {
            await OpenServerPdf(pdf, safeName);
            return;
        }
        // The PDF is decoded before the HTML branch is chosen, so a PDF that is not valid base64
        // throws FormatException even when an HTML page is present.
        byte[] bytes = Convert.FromBase64String(pdf);
        string html = JsonFields.S(res, "html_base64");
        if (html.Length > 0)
        {
            // Derives the HTML name from the sanitised name, so "checklist1.pdf" becomes
            // "checklist1-print.html" in the temp folder. A later print of the same checklist
            // overwrites it.
            string htmlPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(safeName) + "-print.html");
            await File.WriteAllBytesAsync(htmlPath, Convert.FromBase64String(html), default);
            OpenChecklistPrint(htmlPath);
            return;
        }
        // The "print-" prefix keeps this copy apart from any file OpenServerPdf writes under the
        // plain name.
        string printPath = Path.Combine(Path.GetTempPath(), "print-" + safeName);
        await File.WriteAllBytesAsync(printPath, bytes, default);
        // The "print" verb asks the shell's file handler to print. If Process.Start throws, the
        // PDF is opened with the default handler instead and the toast reports the exception
        // message.
        try
        {
            Process.Start(new ProcessStartInfo(printPath) { UseShellExecute = true, Verb = "print" });
        }
        catch (Exception ex)
        {
            Process.Start(new ProcessStartInfo(printPath) { UseShellExecute = true });
            Toast("The print preview did not open (" + ex.Message + "). The checklist PDF is open so you can print it there.");
        }
    }

    /// <summary>
    /// The number parameter is shown only when the invoice JSON has no "number" value.
    /// </summary>
    private async Task PrintInvoice(int id, string number)
    {
        var model = new InvoicePrintModel { id = id, Owner = this };
        if (model.id < 1)
        {
            throw new InvalidOperationException("This invoice has no id, so it cannot be printed.");
        }
        JsonElement res = await _api.Call("invoice_open", new Dictionary<string, object> { ["id"] = model.id }, default);
        // Accepts a response with the invoice wrapped in an "invoice" object or a bare invoice.
        // The client is a default JsonElement when it is missing or not an object.
        JsonElement inv = res.TryGetProperty("invoice", out var invEl) && invEl.ValueKind == JsonValueKind.Object ? invEl : res;
        JsonElement client = inv.TryGetProperty("client", out var clientEl) && clientEl.ValueKind == JsonValueKind.Object ? clientEl : default;

        var lines = new StackPanel { Spacing = 4 };
        // Items with an empty description are skipped. The amount shown is "amount" when it is
        // above zero, otherwise quantity × unit_price. For example, 3 × 12.50 prints as
        // Money(37.5).
        foreach (var item in JsonFields.List(inv, "items"))
        {
            string desc = JsonFields.S(item, "description");
            if (desc.Length == 0) { continue; }
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90") };
            row.Children.Add(new TextBlock { Text = desc, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            var amountText = new TextBlock
            {
                Text = Money(JsonFields.D(item, "amount") > 0 ? JsonFields.D(item, "amount") : JsonFields.D(item, "quantity") * JsonFields.D(item, "unit_price")),
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(amountText, 1);
            row.Children.Add(amountText);
            lines.Children.Add(row);
        }

        string name = JsonFields.S(client, "name");
        if (name.Length == 0) { name = "Customer"; }
        // Empty address parts are dropped before joining. "12 Elm", "", "OH", "44101" becomes "12
        // Elm, OH, 44101".
        string address = string.Join(", ", new[]
        {
            JsonFields.S(client, "address"),
            JsonFields.S(client, "city"),
            JsonFields.S(client, "state"),
            JsonFields.S(client, "zip"),
        }.Where(s => s.Length > 0));

        // The page has a fixed size. The Viewbox below scales it for the preview, so page content
        // never reflows to the window width.
        var sheet = new Border
        {
            Background = Brushes.White,
            Width = 816,
            Height = 1056,
            Padding = new Thickness(48, 42, 48, 42),
        };
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new TextBlock { Text = _companyName, FontSize = 14, FontWeight = FontWeight.Bold });
        body.Children.Add(new TextBlock { Text = "Invoice", FontSize = PillH, FontWeight = FontWeight.Black });
        body.Children.Add(new TextBlock
        {
            Text = (JsonFields.S(inv, "number").Length > 0 ? JsonFields.S(inv, "number") : number) + "   ·   " + Pretty(JsonFields.S(inv, "invoice_date")),
            FontSize = 12,
        });
        body.Children.Add(new Border { Height = 3, Background = Brushes.Black, Margin = new Thickness(0, 4, 0, 8) });
        body.Children.Add(new TextBlock { Text = name, FontSize = 18, FontWeight = FontWeight.Bold });
        body.Children.Add(new TextBlock { Text = address, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new TextBlock { Text = JsonFields.S(client, "email"), FontSize = 13 });
        body.Children.Add(lines);
        body.Children.Add(new TextBlock
        {
            Text = "Total " + Money(JsonFields.D(inv, "total")) + "    Paid " + Money(JsonFields.D(inv, "amount_paid")) + "    Due " + Money(JsonFields.D(inv, "due")),
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 12, 0, 0),
        });
        body.Children.Add(new TextBlock
        {
            Text = JsonFields.S(inv, "notes"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });
        sheet.Child = body;
        // The sheet, note and preview are stored on the model so OnPrintClick can reach them after
        // this method returns.
        model.sheet = sheet;

        var printButton = new Button
        {
            Content = new TextBlock { Text = "Print", Foreground = Brushes.White, FontWeight = FontWeight.Bold },
            Background = BrushOf("#0F172A"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The note starts hidden and is placed next to the Print button in the toolbar.
        model.note = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        model.preview = new Window
        {
            Title = "Print invoice",
            Width = 760,
            Height = 920,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = BrushOf("#E2E8F0"),
            Topmost = false,
            CanResize = true,
        };
        printButton.Click += model.OnPrintClick;

        var scroll = new ScrollViewer { Background = BrushOf("#E2E8F0") };
        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(12) };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(printButton);
        bar.Children.Add(model.note);
        stack.Children.Add(bar);
        stack.Children.Add(new TextBlock
        {
            Text = "Portrait page. Print opens the printer dialog in front of this window.",
            FontSize = 12,
            Foreground = BrushOf("#475569"),
        });
        // Stretch.Uniform keeps the page's aspect ratio while fitting it into at most 760 units of
        // height.
        stack.Children.Add(new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 760, Child = model.sheet });
        scroll.Content = stack;
        model.preview.Content = scroll;

        // ClosePop runs before Pop, so the invoice preview is opened through the same popup path
        // as other pops.
        ClosePop();
        Pop(model.preview);
        await Task.CompletedTask;
    }

    // Characters allowed in a file name taken from the server: letters, digits, dot, dash, underscore.
    private static bool IsSlugChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_';
}
