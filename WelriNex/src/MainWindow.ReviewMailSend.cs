using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.VisualTree;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using SkiaSharp;
using HarmonyLib;
using Microsoft.Win32;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // The review pages' own routes on the server (the WELRINEX_API setting), through MvApi's client.
        static string ServerUrl => Api.BaseUrl;
        // A review route's request body: the fields as JSON.
        static HttpContent Body(object fields) => new StringContent(JsonSerializer.Serialize(fields), System.Text.Encoding.UTF8, "application/json");

        /// <summary>
        /// Builds the email sheet for the queue's current position from a draft that may be a
        /// default element when loading failed; err is shown in the footer from the start.
        /// </summary>
        void ShowReviewMail(RevQueue q, JsonElement draft, string err)
        {
            // Local factory for the small purple caps labels above each field.
            TextBlock Lab(string text) => new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6"),
            };
            string name = JsonFields.S(draft, "name"), city = JsonFields.S(draft, "city");
            // Joins name and city with a middle dot when both are present, for example "Shop ·
            // Town"; with only a city, the city stands alone.
            if (city.Length > 0) name = name.Length > 0 ? name + " · " + city : city;
            // For a batch of 5 ids at I = 1 this reads "Email 2 of 5 · 3 left after this".
            string prog = q.Single ? "Review email"
                : $"Email {q.I + 1} of {q.Ids.Count} · {q.Ids.Count - q.I - 1} left after this";
            var tpl = new ComboBox { MinHeight = CalSlot, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.White, Foreground = BrushOf("#0F172A") };
            // A default JsonElement, as passed when the draft could not be loaded, has ValueKind
            // Undefined, so the template list starts empty.
            var choices = draft.ValueKind == JsonValueKind.Object ? JsonFields.List(draft, "templates") : new List<JsonElement>();
            // The draft's own template wins; an empty value falls back to the one the queue last
            // remembered.
            string current = JsonFields.S(draft, "template");
            if (current.Length == 0) current = q.Tpl;
            foreach (JsonElement t in choices)
                tpl.Items.Add(new ComboBoxItem { Content = JsonFields.S(t, "title"), Tag = JsonFields.S(t, "slug") });
            // The quiet flag is held up while the selection is set in code, and the handler below
            // ignores changes while it is up.
            _revTplQuiet = true;
            // The loop does not stop at the first match, so with repeated slugs the last matching
            // item is selected.
            for (int i = 0; i < tpl.ItemCount; i++)
                if (tpl.Items[i] is ComboBoxItem it && it.Tag as string == current) tpl.SelectedIndex = i;
            // With no match the first template is chosen; with no templates SelectedIndex stays at
            // -1.
            if (tpl.SelectedIndex < 0 && tpl.ItemCount > 0) tpl.SelectedIndex = 0;
            _revTplQuiet = false;
            tpl.SelectionChanged += (_, _) =>
            {
                // Only records the slug on the queue; the open draft's subject and text are not
                // reloaded here.
                if (_revTplQuiet || (tpl.SelectedItem as ComboBoxItem)?.Tag is not string slug) return;
                q.Tpl = slug;
            };
            TextBox to = RevField(JsonFields.S(draft, "to")), subject = RevField(JsonFields.S(draft, "subject"));
            var body = new TextBox
            {
                Text = JsonFields.S(draft, "text"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
                MinHeight = 80, FontSize = 14, Background = Brushes.White, Foreground = BrushOf("#0F172A"),
                BorderBrush = BrushOf("#DDD6FE"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 8), VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            // Holds validation and server errors and sits beside the buttons in the footer.
            var errLine = new TextBlock { Text = err, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#E11D48"), TextWrapping = TextWrapping.Wrap };
            var send = new Button
            {
                Content = new TextBlock { Text = q.Single ? "Send" : "Send & next", Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 12 },
                Background = BrushOf("#6D28D9"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 8),
            };
            var skipBtn = new Button
            {
                Content = new TextBlock { Text = "Skip", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#0F172A") },
                Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8),
            };
            // A single email has no next id, so Skip is hidden.
            skipBtn.IsVisible = !q.Single;
            var doneTitle = new TextBlock { Text = "Batch complete", FontWeight = FontWeight.Black, Foreground = BrushOf("#065F46"), HorizontalAlignment = HorizontalAlignment.Center };
            var doneN = new TextBlock { FontSize = 14, FontWeight = FontWeight.Bold, Foreground = BrushOf("#047857"), HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            var okBtn = RevBtn("OK", "#047857", "#FFFFFF", "#047857");
            // Hidden until the last id of the batch is sent, then filled with the sent and stored
            // counts.
            var done = new Border
            {
                IsVisible = false, Margin = new Thickness(0, 12, 0, 0), Background = BrushOf("#ECFDF5"),
                BorderBrush = BrushOf("#059669"), BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
                Child = new StackPanel { Spacing = 8, Children = { doneTitle, doneN, okBtn } },
            };
            // The send goes through desktop_api (review op=send_one, SendReview), which then opens the
            // next draft.
            ArmPress(send, () => SendReview(to, errLine, q, subject, body, doneTitle, doneN, done));
            // Skip moves to the next id while one remains, and loads that customer's draft. Only the
            // last id reaches the else branch, where q.I + 1 equals q.Ids.Count, so the sheet reads,
            // for example, "Skipped 5 of 5".
            ArmPress(skipBtn, () => { if (q.I + 1 < q.Ids.Count) { q.I++; RevQueueSave(q); Guard(OpenCurrentReview); } else ShowSheet(RevMessage("No more reviews", $"Skipped {q.I + 1} of {q.Ids.Count}."), 420); });
            // OK closes the sheet and reloads the reviews list without waiting for it.
            ArmPress(okBtn, () => { ClosePop(); _ = Guard(ReloadReviews); });
            var close = new Button { Content = new TextBlock { Text = "✕", FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B"), FontSize = 16 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Top };
            // Clearing the ids empties the queue before closing, so no later position remains to
            // resume.
            ArmPress(close, () => { q.Ids.Clear(); ClosePop(); });

            // Header rows: title and progress with the close button in the Auto column, then each
            // field's label and control; the message box itself goes in the grid's middle row.
            var header = new StackPanel { Spacing = 6, Margin = new Thickness(16, 16, 16, 0), Children =
            {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new StackPanel { Children =
                            {
                                    new TextBlock { Text = "Review request" + (name.Length > 0 ? "  —  " + name : ""), FontSize = 18, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95"), TextWrapping = TextWrapping.Wrap },
                                    new TextBlock { Text = prog, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") },
                                }},
                            Put(close, 1),
                    }},
                    Lab("TEMPLATE"), tpl,
                    Lab("TO"), to, new TextBlock { Text = "Two addresses? Separate with a comma.", FontSize = 10, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, -2, 0, 0) },
                    Lab("SUBJECT"), subject,
                    Lab("MESSAGE"),
                } };
            var footer = new StackPanel { Spacing = 8, Margin = new Thickness(16, 8, 16, 16), Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { send, skipBtn, errLine } },
                done,
            } };
            Grid.SetRow(header, 0);
            // The body sits in the star row, so the message box takes whatever height the header
            // and footer leave.
            Grid.SetRow(body, 1);
            body.Margin = new Thickness(16, 6, 16, 0);
            Grid.SetRow(footer, 2);
            // Height follows the window but stays between 520 and 760: a 900 high window gives
            // min(760, 860) = 760, a 500 high one gives 460, raised to 520.
            var sheet = new Grid { Width = 640, Height = Math.Max(520, Math.Min(760, Bounds.Height - 40)), RowDefinitions = new RowDefinitions("Auto,*,Auto"), Children =
            {
                header,
                body,
                footer,
            } };
            ShowSheet(sheet, 700, chrome: false);
        }

        /// <summary>
        /// Checks the fields, posts the current id's email, and on success either opens the next
        /// draft or shows the batch summary in the done panel.
        /// </summary>
        async Task SendCurrentReview(RevQueue q, TextBox to, TextBox subject, TextBox body,
            TextBlock err, Border done, TextBlock doneTitle, TextBlock doneN)
        {
            // Both checks return before any request, leaving the queue position unchanged.
            if (to.Text.Trim().Length == 0) { err.Text = "Add a To address"; return; }
            if (body.Text.Trim().Length == 0) { err.Text = "The message is empty"; return; }
            err.Text = "";
            // Any exception from the request, parsing or opening the next draft shows
            // "Unreachable"; if it comes after the increment below, the queue has already moved
            // on.
            try
            {
                // The route takes the current id, q.Ids[q.I]; To and Subject are trimmed but the
                // message text is sent as typed.
                var r = await Client.PostAsync($"{ServerUrl}/api/reviews/{q.Ids[q.I]}/send",
                    Body(new { to = to.Text.Trim(), subject = subject.Text.Trim(), text = body.Text }));
                string raw = await r.Content.ReadAsStringAsync();
                var m = raw.ToJson();
                // Success needs a JSON object whose "ok" is literally true; "ok": 1 or "ok":
                // "true" counts as failure.
                bool ok = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("ok", out var okProp) && okProp.ValueKind == JsonValueKind.True;
                // The server's "error" text is preferred, otherwise the status code, so a 200
                // reply without ok shows "HTTP 200".
                if (!r.IsSuccessStatusCode || !ok) { err.Text = JsonFields.S(m, "error", $"HTTP {(int)r.StatusCode}"); return; }
                // Advancing first means the check below sees whether another id remains; when one
                // does, its draft is opened and this method ends.
                q.I++;
                if (q.I < q.Ids.Count) { await OpenCurrentReview(); return; }
                // Only the final response's "sent" and "stored" arrays feed the summary.
                done.IsVisible = true;
                doneN.Inlines!.Clear();
                int sent = JsonFields.List(m, "sent").Count;
                int stored = JsonFields.List(m, "stored").Count;
                // With 3 sent and 2 stored the line reads "3 emails sent · 2 ready for SMS"; with
                // 1 sent the plural s is dropped, and with both zero the line stays empty.
                if (sent > 0) doneN.Inlines!.Add(new Run($"{sent} email{(sent == 1 ? "" : "s")} sent") { FontWeight = FontWeight.ExtraBlack });
                if (sent > 0 && stored > 0)
                    doneN.Inlines!.Add(new Run(" · ") { Foreground = BrushOf("#94A3B8") });
                if (stored > 0)
                    doneN.Inlines!.Add(new Run($"{stored} ready for SMS") { FontWeight = FontWeight.ExtraBlack, Foreground = BrushOf("#B45309") });
            }
            catch { err.Text = "Unreachable"; }
        }

        // Review site URLs: a name/icon picker plus a URL per site.
        void OpenReviewUrls()
        {
            // Starts empty; the watermark only hints at the expected form.
            var name = RevField(""); name.Watermark = "Name (Google)";
            var icon = new ComboBox { MinHeight = 34, Background = Brushes.White };
            // Fixed icon slugs; the first is selected by default and "link" is the generic choice.
            foreach (string i in new[] {"google","apple","facebook","yelp","angi","bbb","nextdoor","tripadvisor","link"})
                icon.Items.Add(new ComboBoxItem { Content = i, Tag = i });
            icon.SelectedIndex = 0;
            var reviewUrl = RevField(""); reviewUrl.Watermark = "https://maps.google.com/…";
            var list = new StackPanel { Spacing = 6 };
            var add = RevBtn("Add site", "#6D28D9", "#FFFFFF", "#6D28D9");
            ArmPress(add, async () =>
            {
                // A blank URL adds nothing; a blank name is still sent.
                if (reviewUrl.Text.Trim().Length == 0) return;
                // The icon falls back to "link" when no item is selected.
                var r = await Client.PostAsync($"{ServerUrl}/api/review_urls",
                    Body(new { name = name.Text.Trim(), icon = (icon.SelectedItem as ComboBoxItem)?.Tag as string ?? "link", url = reviewUrl.Text.Trim() }));
                // A successful reply carries the updated list and redraws it; on failure nothing
                // changes and the input fields keep their text.
                if (r.IsSuccessStatusCode) FillReviewUrls(list, (await r.Content.ReadAsStringAsync()).ToJson());
            });
            var close = new Button { Content = new TextBlock { Text = "✕", FontWeight = FontWeight.Black, Foreground = BrushOf("#64748B"), FontSize = 16 }, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            ArmPress(close, () => ClosePop());
            var form = new StackPanel { Width = 480, Margin = new Thickness(16), Spacing = 8, Children =
            {
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 0, 0, 8), Children =
                {
                    new TextBlock { Text = "Review site URLs", FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95") },
                    Put(close, 1),
                }},
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children =
                {
                    name, Put(icon, 1, new Thickness(8, 0, 0, 0)),
                }},
                reviewUrl,
                add,
                list,
            } };
            // The sheet appears first and the list fills in when the fetch returns, so it starts
            // empty.
            ShowSheet(form, 530, chrome: false);
            // Guard wraps the initial fetch; a failed status leaves the list empty.
            Guard(async () =>
            {
                var r = await Client.GetAsync($"{ServerUrl}/api/get_review_urls");
                if (r.IsSuccessStatusCode) FillReviewUrls(list, (await r.Content.ReadAsStringAsync()).ToJson());
            });
        }

        // Rewrites the whole list from the server's answer.
        void FillReviewUrls(StackPanel list, JsonElement data)
        {
            // Every call rebuilds all rows, so earlier Save and delete handlers go with their
            // controls.
            list.Children.Clear();
            var sources = JsonFields.List(data, "sources");
            // An empty or missing "sources" array shows a placeholder instead of rows.
            if (sources.Count == 0) { list.Children.Add(new TextBlock { Text = "No sites yet.", FontSize = 14, Foreground = BrushOf("#64748B") }); return; }
            foreach (JsonElement source in sources)
            {
                // Cloned so the row's handlers can still read the element after the parsed
                // document is gone.
                JsonElement s = source.Clone();
                // Each row captures its own id for its Save and delete routes.
                int id = JsonFields.I(s, "id");
                var n = RevField(JsonFields.S(s, "name")); n.FontWeight = FontWeight.Bold; n.FontSize = 12;
                var u = RevField(JsonFields.S(s, "url")); u.Watermark = "https://"; u.FontSize = 12;
                var save = new Button { Content = new TextBlock { Text = "Save", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#6D28D9") }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 2) };
                var drop = new Button { Content = new TextBlock { Text = "✕", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#E11D48") }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4, 2) };
                list.Children.Add(new Border { BorderBrush = BrushOf("#EDE9FE"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(8, 6), Child = new Grid { ColumnDefinitions = new ColumnDefinitions("4*,6*,Auto,Auto"), Margin = new Thickness(0, 0, 0, 6), Children = { n, Put(u, 1, new Thickness(4, 0, 0, 0)), Put(save, 2), Put(drop, 3) } } });
                ArmPress(save, async () =>
                {
                    // Only name and URL are editable; the stored icon is sent back unchanged, or
                    // "link" if it has none.
                    var r = await Client.PostAsync($"{ServerUrl}/api/review_urls/{id}",
                        Body(new { name = n.Text.Trim(), icon = JsonFields.S(s, "icon", "link"), url = u.Text.Trim() }));
                    if (r.IsSuccessStatusCode) FillReviewUrls(list, (await r.Content.ReadAsStringAsync()).ToJson());
                });
                ArmPress(drop, async () =>
                {
                    // The delete reply is not checked; the list is fetched again, so a failed
                    // delete simply redraws the row.
                    await Client.PostAsync($"{ServerUrl}/api/review_urls/{id}/del", new StringContent(""));
                    var r = await Client.GetAsync($"{ServerUrl}/api/get_review_urls");
                    if (r.IsSuccessStatusCode) FillReviewUrls(list, (await r.Content.ReadAsStringAsync()).ToJson());
                });
            }
        }
        // Places a control in a grid column (optionally with a margin) and hands it back, for inline Children lists.
        static Control Put(Control c, int col, Thickness? margin = null)
        {
            // The margin is only changed when one is given, so a control keeps its own margin
            // otherwise.
            if (margin is { } m) c.Margin = m;
            return PlaceInColumn(col, c);
        }
        // A short end-of-batch message in the review card style.
        static Control RevMessage(string title, string text) => new StackPanel
        {
            Spacing = 6, Margin = new Thickness(4),
            Children =
            {
                new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Black, Foreground = BrushOf("#4C1D95") },
                new TextBlock { Text = text, FontSize = 13, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap },
            },
        };
        /// <summary>
        /// White rounded card with a dark border and soft purple shadow; ClipToBounds keeps
        /// children inside the rounded corners.
        /// </summary>
        static Border RevCard(Control child) => new Border
        {
            Background = Brushes.White, BorderBrush = BrushOf("#1E1B4B"), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(16), ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 8 20 0 #144C1D95"), Child = child,
        };
        /// <summary>
        /// Outlined button used by the sheets; fg sets both the label's colour and the button's
        /// foreground.
        /// </summary>
        static Button RevBtn(string label, string bg, string fg, string border) => new Button
        {
            Content = new TextBlock { Text = label, FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf(fg) },
            Background = BrushOf(bg), Foreground = BrushOf(fg), BorderBrush = BrushOf(border),
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
    }
}
