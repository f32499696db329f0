/*
 * Builds printable pages for a lead and for dispatch routes. OpenLeadSheetAsync refreshes the lead
 * from the API and lays it out on a fixed-size white page inside a scrollable preview window. It
 * then hands printing to an InquiryPrintContext that is wired to the Print button. PrintNowAsync
 * draws the route data held in _dspPrint and the lines in _dspSteps into a bitmap and re-encodes
 * it as JPEG through SkiaSharp. It wraps that image in a PDF with SchedulePdf and passes the
 * base64 result to DeliverPdf. Route printing needs _dspPrint to be filled first, otherwise it
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows one lead as a printable inquiry sheet; the passed element is used as-is only when
        /// the fresh fetch fails or returns no lead object.
        /// </summary>
        private async Task OpenLeadSheetAsync(JsonElement lead)
        {
            // Replaces the lead with the server copy when lead_get returns an object. Any
            // exception, including a network error, is swallowed so the sheet still opens with the
            // data already in hand. Clone gives an element that does not depend on the response
            // document.
            try { var fr = await _api.Call("lead_get", new Dictionary<string, object?> { ["id"] = JsonFields.I(lead, "id") }); if (fr.TryGetProperty("lead", out var fl) && fl.ValueKind == JsonValueKind.Object) lead = fl.Clone(); } catch { }
            // Rows whose formatted text is empty are dropped. The address joins only its non-empty
            // parts, so a lead with just city "Austin" and zip "73301" gives "Austin, 73301".
            // Value is shown only when above zero, as whole-unit currency.
            var rows = new[] {
                FormatKeyValue("Stage", JsonFields.S(lead, "stage")), FormatKeyValue("Phone", JsonFields.S(lead, "phone")), FormatKeyValue("Email", JsonFields.S(lead, "email")),
                FormatKeyValue("Source", JsonFields.S(lead, "source")), FormatKeyValue("Address", string.Join(", ", new[] { JsonFields.S(lead, "address"), JsonFields.S(lead, "city"), JsonFields.S(lead, "state"), JsonFields.S(lead, "zip") }.Where(s => s.Length > 0))),
                FormatKeyValue("Value", JsonFields.D(lead, "value") > 0 ? JsonFields.D(lead, "value").ToString("C0") : "")
            }.Where(s => s.Length > 0);
            // The page is laid out at a fixed 816 by 1056 in portrait shape, and the Viewbox below
            // scales it for display. Layout therefore never depends on the preview window's size.
            var sheet = new Border { Background = Brushes.White, Width = 816, Height = 1056, Padding = new Avalonia.Thickness(48, 42), Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = _companyName, FontSize = 14, FontWeight = FontWeight.Bold },
                    new TextBlock { Text = "Sales inquiry", FontSize = PillH, FontWeight = FontWeight.Black },
                    new TextBlock { Text = "#" + JsonFields.I(lead, "id") + "   ·   " + DateTime.Now.ToString("g"), FontSize = 12, Foreground = BrushOf("#111827") },
                    new Border { Height = 3, Background = Brushes.Black, Margin = new Avalonia.Thickness(0, 4, 0, 8) },
                    new TextBlock { Text = JsonFields.S(lead, "name"), FontSize = 18, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 4, 0, 4) },
                    new TextBlock { Text = string.Join("\n", rows), FontSize = 13, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = "NOTES", FontSize = 11, FontWeight = FontWeight.Black, Margin = new Avalonia.Thickness(0, 10, 0, 0) },
                    new TextBlock { Text = JsonFields.S(lead, "notes").Length > 0 ? JsonFields.S(lead, "notes") : "—", TextWrapping = TextWrapping.Wrap, FontSize = 13 }
                }
            } };

            var printBtn = new Button
            {
                Content = new TextBlock { Text = "Print", Foreground = Brushes.White, FontWeight = FontWeight.Bold },
                Background = BrushOf("#0F172A"),
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(14, 6),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            TextBlock? status = null;
            Window? preview = null;
            // The status line starts hidden and is handed to the print context as its note, so the
            // click handler can show text next to the button.
            status = new TextBlock { Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap, IsVisible = false };
            preview = new Window
            {
                Title = "Print inquiry",
                Width = 760,
                Height = 920,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = BrushOf("#E2E8F0"),
                Topmost = false,
                CanResize = true,
                Content = new ScrollViewer
                {
                    Background = BrushOf("#E2E8F0"),
                    Content = new StackPanel
                    {
                        Spacing = 8,
                        Margin = new Avalonia.Thickness(12),
                        Children =
                        {
                            new StackPanel
                            {
                                // The Print button and the status text sit in one row, so a
                                // message appears beside the button.
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { printBtn, status }
                            },
                            new TextBlock { Text = "Portrait page. Print opens the printer dialog in front of this window.", FontSize = 12, Foreground = BrushOf("#475569") },
                            new Viewbox { Stretch = Stretch.Uniform, MaxHeight = 760, Child = sheet }
                        }
                    }
                }
            };

            // The context gets the refreshed lead, the page element, the status line and the
            // preview window, so the click handler works on the same objects this preview shows.
            var context = new InquiryPrintContext { Main = this, full = lead, sheet = sheet, note = status, preview = preview };
            printBtn.Click += context.PrintInquiry;

            // Any open popup is closed before the preview is shown with Pop.
            ClosePop();
            Pop(preview);
        }

        /// <summary>
        /// Builds a one-page PDF of the current dispatch routes for the given day and sends it to
        /// print; day appears in the heading and the note through Pretty.
        /// </summary>
        private async Task PrintNowAsync(string day)
        {
            // _dspPrint must already hold a JSON object; otherwise the caller gets this exception
            // and its message.
            if (_dspPrint.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("Build routes first.");
            var col = new StackPanel { Width = 680, Spacing = 6, Background = Brushes.White };
            col.Children.Add(new TextBlock { Text = _companyName, FontWeight = FontWeight.Bold, FontSize = 14, Foreground = BrushOf("#0F172A") });
            col.Children.Add(new TextBlock { Text = "Dispatch route", FontSize = PillH, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") });
            col.Children.Add(new TextBlock { Text = Pretty(day) + "   ·   Depart " + JsonFields.S(_dspPrint, "depart"), FontSize = 14, Foreground = BrushOf("#334155") });
            col.Children.Add(new Border { Height = 3, Background = Brushes.Black, Margin = new Avalonia.Thickness(0, 4, 0, 8) });
            // Each team in "routes" gets a bold heading, followed by its stops in list order.
            foreach (var team in JsonFields.List(_dspPrint, "routes"))
            {
                col.Children.Add(new TextBlock { Text = JsonFields.S(team, "team"), FontSize = 16, FontWeight = FontWeight.Bold, Margin = new Avalonia.Thickness(0, 8, 0, 2) });
                foreach (var st in JsonFields.List(team, "stops"))
                {
                    // Each stop line reads like "3.  09:00 – 09:45   Name". The address line below
                    // it is added only when non-empty and is indented 18 pixels.
                    col.Children.Add(new TextBlock { Text = JsonFields.I(st, "n") + ".  " + JsonFields.S(st, "arrive") + " – " + JsonFields.S(st, "leave") + "   " + JsonFields.S(st, "name"), FontSize = 14, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
                    if (JsonFields.S(st, "addr").Length > 0) col.Children.Add(new TextBlock { Text = JsonFields.S(st, "addr"), FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(18, 0, 0, 6) });
                }
            }
            // Lines from _dspSteps are appended after all routes.
            foreach (var step in _dspSteps) col.Children.Add(new TextBlock { Text = step, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#334155") });
            // Measuring with unbounded height yields the column's natural height, so the page
            // grows to fit every stop instead of clipping.
            col.Measure(new Avalonia.Size(680, double.PositiveInfinity));
            // The extra 64 covers the host's 24-pixel top and bottom padding plus spare room, and
            // the page is never shorter than 480. For example, content 1200 high gives a 1264
            // page, while content 300 high gives 480.
            int pageH = Math.Max(480, (int)Math.Ceiling(col.DesiredSize.Height + 64));
            var host = new Border { Width = 740, Height = pageH, Padding = new Avalonia.Thickness(28, 24), Background = Brushes.White, Child = col };
            // The host is never placed in a visible tree, so Measure and Arrange are called by
            // hand to give it a layout before rendering.
            host.Measure(new Avalonia.Size(740, pageH)); host.Arrange(new Avalonia.Rect(0, 0, 740, pageH));
            // The bitmap matches the host's size at 96 DPI, so one pixel equals one layout unit.
            var bmp = new RenderTargetBitmap(new Avalonia.PixelSize(740, pageH), new Avalonia.Vector(96, 96));
            bmp.Render(host);
            using var ms = new MemoryStream();
            bmp.Save(ms);
            // The saved bytes are decoded into a SkiaSharp bitmap so they can be re-encoded as
            // JPEG at quality 86. A null bitmap or null encoded data both raise the same error.
            using var skBmp = SkiaSharp.SKBitmap.Decode(ms.ToArray());
            if (skBmp == null) throw new InvalidOperationException("Could not draw the route.");
            using var skImg = SkiaSharp.SKImage.FromBitmap(skBmp);
            using var skData = skImg.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 86);
            if (skData == null) throw new InvalidOperationException("Could not draw the route.");
            // SchedulePdf receives a single page tuple: JPEG bytes plus pixel width and height.
            byte[] doc = SchedulePdf(new[] { (skData.ToArray(), skBmp.Width, skBmp.Height) });
            // The PDF goes to DeliverPdf as base64, with print set and the job named "Dispatch
            // route".
            await DeliverPdf(Convert.ToBase64String(doc), "dispatch-route.pdf", print: true, job: "Dispatch route", note: "The stops for " + Pretty(day) + ".");
        }
    }
}
