/*
 * Builds two Office screens in code: a service-quality board of customer ratings and an SMS
 * monitor of inbound and outbound texts. The quality screen is repainted from the board held in
 * _quality, using the _qScore, _qFrom and _qTo filters that survive each repaint, so its score
 * buttons and Filter redraw without a server call. The SMS monitor fetches up to 180 rows on every
 * render, sorts them newest first and draws each one with a delete button. Sending a text from the
 * monitor's composer or deleting a receipt calls RenderSmsMonitor again, which reloads from the
 * server. Both screens replace everything in _host and then update the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Score filter for the quality list: 0 means every score and 1 to 5 keeps only that score; it
    /// is kept between repaints so the chosen button stays highlighted.
    /// </summary>
    private int _qScore;

    // One fixed header treatment for every Office screen, so the tables share a single look:
    // bold, small, slate text over a faint gray with a navy rule underneath.
    private static Border OfficeHeader(List<string> cols)
    {
        // Math.Max keeps at least one star column, so an empty column list still yields a valid
        // grid.
        var grid = new Grid { ColumnDefinitions = Star(Math.Max(1, cols.Count)), Background = BrushOf("#F1F5F9") };
        for (var i = 0; i < cols.Count; i++)
        {
            // Header text is upper-cased here, so callers can pass names in any case.
            var cell = new TextBlock { Text = cols[i].ToUpperInvariant(), FontSize = 10, FontWeight = FontWeight.Bold,
                Foreground = BrushOf("#334155"), Margin = new Thickness(8, 8) };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
        return new Border { Child = grid, BorderBrush = BrushOf("#1E293B"), BorderThickness = new Thickness(0, 0, 0, 1.5) };
    }
    // Status wording gets a color class: paid/sent = green, new/unread/open = blue,
    // overdue/failed = red, the rest stay neutral ink.
    private Avalonia.Media.IBrush StatusInk(string text)
    {
        // Matching is on trimmed, lower-cased text, so " Paid " and "PAID" both turn green;
        // wording not listed below falls through to the neutral ink.
        switch (text.Trim().ToLowerInvariant())
        {
            case "paid": case "sent": case "won": case "confirmed": case "completed": case "complete":
            case "approved": case "active":
                return BrushOf("#047857");
            case "new": case "unread": case "open": case "pending": case "quoted":
                return BrushOf("#1D4ED8");
            case "overdue": case "failed": case "error": case "cancelled": case "canceled": case "past due": case "void":
                return BrushOf("#BE123C");
        }
        return BrushOf("#111827");
    }

    // Is a string a phone number? 10 or 11 digits.
    private static bool LooksPhone(string raw)
    {
        // Every non-digit is dropped before counting, so "(555) 123-4567" gives 10 digits and
        // passes, and a leading country code "1" makes 11.
        var d = new string(raw.Where(char.IsDigit).ToArray());
        return d.Length is 10 or 11;
    }

    private async Task RenderQuality()
    {
        // Without a session token the screen isn't loaded at all; only the sign-in notice shows.
        if ((Session.Token ?? "") == "") { ShowMessage("Sign in to Office first.", ""); return; }
        // The board comes from desktop_api's quality_board (NavQuality, MainWindow.QualitySmsNav.cs), which keeps it in
        // _quality so the score buttons and Filter can repaint from memory.
        await NavQuality();
    }

    // Service quality: an average + counts by score over a chosen range, a score/date filter over the
    // list, and per row an email, a text, a copy of the rating or a request for a public review.
    // A notice for the Office screens: the headline, with the server's detail after it.
    private void ShowMessage(string text, string detail) => Toast(detail.Length > 0 ? text + " " + detail : text);

    // mailto: deep links go to the default mail program.
    private Task OpenAsync(string url)
    {
        // Opening is synchronous; the completed task lets button handlers treat it like the other
        // async actions.
        OpenBrowser(url);
        return Task.CompletedTask;
    }

    private Task TextCompose(string phone, string text)
    {
        OpenSmsComposer(phone, text);
        return Task.CompletedTask;
    }

    private async Task CopyAsync(string text)
    {
        // With no top level there is no clipboard and nothing is copied, but the toast still
        // shows.
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip != null) await clip.SetTextAsync(text.Trim());
        Toast("Rating copied.");
    }

    // Same as RatingActions.DeleteRatingAsync (MainWindow.PaymentCreditQuality.cs).
    private async Task QualityDeleteAsync(JsonElement rating)
    {
        // The server takes the rating's id as an integer; the board is then reloaded through
        // RenderQuality, so the deleted row drops out of the fresh data.
        await _api.Call("quality_delete", new Dictionary<string, object> { { "id", JsonFields.I(rating, "id") } });
        await RenderQuality();
    }

    private void PaintQuality()
    {
        // Returns quietly before any host panel exists, so a filter click can't throw during
        // startup.
        if (_host is null) return;
        // The summary cards read from all, the whole board, while the score bars and the list use
        // rows, which the score and date filters have narrowed.
        var all = JsonFields.List(_quality, "rows");
        var rows = all.Where(MatchesFilters).ToList();
        var today = DateTime.Today;
        // Each range is measured from local midnight today; a row whose "when" doesn't parse
        // counts only toward Overall.
        var ranges = new (string Label, Func<JsonElement, bool> Keep)[] {
            ("Overall", _ => true),
            ("Last 30 days", r => DateTime.TryParse(JsonFields.S(r, "when"), out var d) && d >= today.AddDays(-30)),
            ("This month",   r => DateTime.TryParse(JsonFields.S(r, "when"), out var d) && d.Year == today.Year && d.Month == today.Month),
            ("Last week",    r => DateTime.TryParse(JsonFields.S(r, "when"), out var d) && d >= today.AddDays(-7)),
        };
        // Only real scores count; the score buttons and the date range narrow the list further.
        bool MatchesFilters(JsonElement r)
        {
            var score = JsonFields.I(r, "score");
            // A score of 0 or below, which includes a missing score, is dropped before any filter
            // is applied.
            if (score <= 0 || (_qScore != 0 && score != _qScore)) return false;
            var hasWhen = DateTime.TryParse(JsonFields.S(r, "when"), out var when);
            // A From or To that doesn't parse sets no bound; a bound that does parse excludes rows
            // with no readable date. Both bounds compare whole days and include the boundary day.
            if (DateTime.TryParse(_qFrom, out var from) && (!hasWhen || when.Date < from.Date)) return false;
            if (DateTime.TryParse(_qTo, out var to) && (!hasWhen || when.Date > to.Date)) return false;
            return true;
        }
        // Average needs at least one real score, so the top line never shows a meaningless "0.0".
        (double avg, double stars, int n) Avg(Func<JsonElement, bool> keep)
        {
            // The same positive-score rule as the list applies, but the score and date filters
            // don't, so the cards always describe the whole board.
            var scored = all.Where(r => JsonFields.I(r, "score") > 0).Where(keep).ToList();
            // The middle value repeats the average; callers here keep only the first and the
            // count.
            return scored.Count == 0 ? (0, 0, 0) : (scored.Average(r => JsonFields.I(r, "score")), scored.Average(r => JsonFields.I(r, "score")), scored.Count);
        }
        // A plain button for a rating's actions; each caller styles its own.
        static Button Button(string text, EventHandler<RoutedEventArgs> click)
        {
            var b = new Button { Content = text, FontSize = 12, Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
            b.Click += click;
            return b;
        }
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(8, 8, 16, 12) };
        stack.Children.Add(new TextBlock { Text = "Service quality", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        stack.Children.Add(new TextBlock { Text = "Private ratings from customers. A public review goes out only when you send it.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // Summary cards side by side
        var cards = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var (label, keep) in ranges)
        {
            var (avg, _, n) = Avg(keep);
            // Math.Round rounds halves to even, so an average of 3.5 shows four stars but 4.5 also
            // shows four. The filled count is capped at 5, so the empty count never goes negative.
            var starText = n == 0 ? "☆☆☆☆☆" : new string('★', Math.Clamp((int)Math.Round(avg), 0, 5)) + new string('☆', Math.Max(0, 5 - (int)Math.Round(avg)));
            cards.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), MinWidth = 150, Margin = new Thickness(0, 0, 8, 8), Child = new StackPanel {
                Children = {
                    new TextBlock { Text = label.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.Bold, Foreground = BrushOf("#64748B") },
                    new TextBlock { Text = n == 0 ? "—" : avg.ToString("0.0"), FontSize = 26, FontWeight = FontWeight.Black, Foreground = BrushOf("#111827") },
                    new TextBlock { Text = starText, FontSize = 14, Foreground = BrushOf("#F59E0B") },
                    new TextBlock { Text = n + (n == 1 ? " rating" : " ratings"), FontSize = 11, Foreground = BrushOf("#475569") } } } });
        }
        stack.Children.Add(cards);
        // Score bars
        var bars = new StackPanel { Spacing = 3 };
        // Percentages are shares of the filtered list, so with one score button picked the chosen
        // score shows 100% and the rest show 0%.
        var total = rows.Count;
        for (var s = 5; s >= 1; s--)
        {
            var n = rows.Count(r => JsonFields.I(r, "score") == s);
            // For example, 3 fives out of 12 ratings gives 25%, a bar 55 wide (25 × 2.2) and the
            // label "25% (3)". A full 100% bar is 220 wide.
            var pct = total == 0 ? 0 : 100.0 * n / total;
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("36,*,70") };
            row.Children.Add(new TextBlock { Text = s + "★", FontWeight = FontWeight.Bold, Foreground = BrushOf("#B45309") });
            // The 4-pixel minimum leaves a visible stub for a score with no ratings.
            var bar = new Border { Height = 10, CornerRadius = new CornerRadius(6), Background = BrushOf("#FDE68A"), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, pct * 2.2), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bar, 1); row.Children.Add(bar);
            var pctText = new TextBlock { Text = pct.ToString("0") + "% (" + n + ")", FontSize = 11, Foreground = BrushOf("#334155"), HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(pctText, 2); row.Children.Add(pctText);
            bars.Children.Add(row);
        }
        stack.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = bars });
        // Controls row: score filter + date range
        var filters = new WrapPanel { Orientation = Orientation.Horizontal };
        void AddFilterButton(string label, int score)
        {
            var pick = new Button { Content = label, Margin = new Thickness(0, 0, 6, 6) };
            // The "solid" class marks the active score button.
            if (_qScore == score) pick.Classes.Add("solid");
            // Clicking only changes the filter and repaints from the board in memory; nothing is
            // fetched.
            pick.Click += (_, _) => { _qScore = score; PaintQuality(); };
            filters.Children.Add(pick);
        }
        AddFilterButton("All", 0);
        for (var v = 5; v >= 1; v--)
            AddFilterButton(v + " stars", v);
        var fromBox = new TextBox { Watermark = "From", Text = _qFrom, Width = 120, MinHeight = 32 };
        var toBox = new TextBox { Watermark = "To", Text = _qTo, Width = 120, MinHeight = 32 };
        var apply = new Button { Content = "Filter", Margin = new Thickness(6, 0, 0, 6) };
        apply.Classes.Add("solid");
        // Text is stored exactly as typed; clearing a box gives an empty string, which doesn't
        // parse and so removes that bound on the next paint.
        apply.Click += (_, _) => { _qFrom = fromBox.Text ?? ""; _qTo = toBox.Text ?? ""; PaintQuality(); };
        filters.Children.Add(fromBox); filters.Children.Add(toBox); filters.Children.Add(apply);
        stack.Children.Add(filters);
        // List
        stack.Children.Add(new TextBlock { Text = total + (total == 1 ? " rating" : " ratings"), FontSize = 12, Foreground = BrushOf("#64748B") });
        // This wording appears whenever the filtered list is empty, including when filters hide
        // every rating.
        if (total == 0) stack.Children.Add(new TextBlock { Text = "No ratings yet. Requests stay off until Service rating is turned on in Communications.", Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        foreach (var rating in rows)
        {
            // Clone gives an element that no longer depends on the parent JSON document, so the
            // button handlers below can still read it after the board is replaced.
            var r = rating.Clone();
            var score = JsonFields.I(r, "score");
            // A score above 5 shows five filled stars and no empty ones, because the empty count
            // never goes below zero.
            var stars = new string('★', Math.Clamp(score, 0, 5)) + new string('☆', Math.Max(0, 5 - score));
            var who = JsonFields.S(r, "name");
            var mail = JsonFields.S(r, "email");
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The greeting falls back to "there" when the name is blank; subject and body name the
            // row's service and its "when" text.
            var mark = Button("Email customer", (_, _) => _ = OpenAsync(JsonFields.DeepLink("", mail, "Thanks for your feedback on " + JsonFields.S(r, "service"), "Hi " + (string.IsNullOrWhiteSpace(who) ? "there" : who) + ",\n\nWe wanted to follow up on " + JsonFields.S(r, "service") + " on " + JsonFields.S(r, "when") + ".")));
            mark.Background = Brushes.White; mark.BorderBrush = BrushOf("#334155"); mark.BorderThickness = new Thickness(1); mark.CornerRadius = new CornerRadius(8); mark.Padding = new Thickness(8, 3);
            // The review request quotes the customer's own comment at the end of the body;
            // "[review link]" is literal text in the draft.
            var draft = Button(score >= 4 ? "Request public review" : "Request public review", (_, _) => _ = OpenAsync(JsonFields.DeepLink("", mail, "Thanks from Harborview Cleaning, " + who, "Hi " + (string.IsNullOrWhiteSpace(who) ? "there" : who) + ",\n\nWe'd love a review. A link is below if you post it: [review link].\n\n" + JsonFields.S(r, "comment"))));
            draft.Background = BrushOf("#ECFDF5"); draft.BorderBrush = BrushOf("#047857"); draft.BorderThickness = new Thickness(1); draft.CornerRadius = new CornerRadius(8); draft.Padding = new Thickness(8, 3);
            // Only the digits of the stored phone are handed to the SMS composer; the message ends
            // with opt-out wording.
            var text = Button("Text customer", (_, _) => _ = TextCompose(JsonFields.Digits(JsonFields.S(r, "phone")), "Hi " + (string.IsNullOrWhiteSpace(who) ? "there" : who) + ", this is Harborview Cleaning following up on " + JsonFields.S(r, "service") + " . Reply STOP to opt out."));
            text.Background = Brushes.White; text.BorderBrush = BrushOf("#0369A1"); text.BorderThickness = new Thickness(1); text.CornerRadius = new CornerRadius(8); text.Padding = new Thickness(8, 3);
            // The copied text has three lines: stars and score with the name, then date, service
            // and provider, then the comment. CopyAsync trims the result.
            var copy = Button("Copy rating", (_, _) => _ = CopyAsync(stars + " " + score + "/5  " + who + "\n" + JsonFields.S(r, "when") + " for " + JsonFields.S(r, "service") + " by " + JsonFields.S(r, "provider") + "\n" + JsonFields.S(r, "comment")));
            copy.Background = Brushes.White; copy.BorderBrush = BrushOf("#334155"); copy.BorderThickness = new Thickness(1); copy.CornerRadius = new CornerRadius(8); copy.Padding = new Thickness(8, 3);
            // Buttons are added in the order email, text, copy, review request; the admin-only
            // delete is appended after them.
            actions.Children.Add(mark); actions.Children.Add(text); actions.Children.Add(copy); actions.Children.Add(draft);
            // Delete is admin-only.
            if (OfficeAdmin())
            {
                // The × sends the delete at once; there is no confirmation step here.
                var del = Button("×", (_, _) => _ = QualityDeleteAsync(r));
                del.Background = Brushes.White; del.Foreground = BrushOf("#BE123C"); del.BorderBrush = BrushOf("#FECACA"); del.BorderThickness = new Thickness(1); del.CornerRadius = new CornerRadius(8); del.Width = 28;
                actions.Children.Add(del);
            }
            stack.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = new StackPanel {
                Spacing = 2,
                Children = { new TextBlock { Text = stars + "   " + score + "/5", FontSize = 16, Foreground = BrushOf("#B45309"), FontWeight = FontWeight.Bold },
                             new TextBlock { Text = who, FontSize = 15, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") },
                             new TextBlock { Text = string.Join("   ·   ", new[] { JsonFields.S(r, "when"), JsonFields.S(r, "service"), JsonFields.S(r, "provider") }.Where(s => s.Length > 0)), FontSize = 12, Foreground = BrushOf("#475569") },
                             new TextBlock { Text = JsonFields.S(r, "comment"), FontSize = 13, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                             actions } } });
        }
        // The finished screen replaces whatever was in the host before it.
        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer { Content = stack, Background = BrushOf("#F8FAFC") });
        if (_status is not null) _status.Text = WithStatus("Service quality");
    }
}

// SMS monitor: inbound and outbound messages merged into one list, newest first.
public partial class MainWindow
{
    // The office's sending number is the company phone.
    private string OfficeSmsSender() => _companyPhone;

    // The monitor's inline composer: a number and a message, sent through im_sms (as the new-text
    // popup sends, MainWindow.SmsMessageThreads.cs); onSent runs after a send goes out.
    private Control SmsCompose(string label, string sender, string to, string body, EventHandler onSent)
    {
        // The label is used as the number box's watermark, and the prefilled number and body come
        // from the caller.
        var toBox = new TextBox { Text = to, Watermark = label };
        var bodyBox = new TextBox { Text = body, Watermark = "Text message…", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 60 };
        var note = new TextBlock { FontSize = 12, IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var send = DeskBtn("Send text", "#0369A1", async () =>
        {
            var phone = (toBox.Text ?? "").Trim();
            var text = (bodyBox.Text ?? "").Trim();
            // Both fields are trimmed first, so text that is only spaces counts as empty and
            // nothing is sent.
            if (phone.Length == 0 || text.Length == 0) { note.Text = "Add a number and a message."; note.IsVisible = true; return; }
            // The contact id goes out empty, so the send is addressed only by the typed phone
            // number.
            await _api.Call("im_sms", new Dictionary<string, object?> { ["contact_id"] = "", ["phone"] = phone, ["text"] = text });
            // Only the message is cleared; the number stays so a follow-up text goes to the same
            // person.
            bodyBox.Text = "";
            note.Text = "Text sent."; note.IsVisible = true;
            // onSent runs only after the call returns without throwing, and it receives this
            // window as the sender.
            onSent(this, EventArgs.Empty);
        });
        var panel = new StackPanel { Spacing = 6 };
        // The "From" line appears only when a sending number is known.
        if (sender.Length > 0) panel.Children.Add(new TextBlock { Text = "From " + sender, FontSize = 12, Foreground = BrushOf("#64748B") });
        panel.Children.Add(toBox);
        panel.Children.Add(bodyBox);
        panel.Children.Add(note);
        panel.Children.Add(send);
        return new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = panel };
    }

    // One receipt off the monitor, on the monitor's own route (desktop_api's smsmon has no delete);
    // in and out are logged apart, so the direction goes with the id. Then done.
    private async Task DeleteReceiptAsync(JsonElement row, Action done)
    {
        try
        {
            // Both id and direction are sent, because an id alone doesn't say which log the
            // receipt is in.
            await _api.PostApp("office/sms-monitor/delete", new Dictionary<string, object?> { ["id"] = JsonFields.S(row, "id"), ["direction"] = JsonFields.S(row, "direction") });
            // done runs only after the post succeeds; a failure goes to the catch and shows the
            // server's message as the detail.
            done();
        }
        catch (Exception ex) { ShowMessage("Couldn't delete the receipt.", ex.Message); }
    }

    private async Task RenderSmsMonitor()
    {
        // Same sign-in guard as the quality screen: without a token nothing is fetched.
        if ((Session.Token ?? "") == "") { ShowMessage("Sign in to Office first.", ""); return; }
        // The limit caps the fetch at 180 rows, newest or not; sorting happens here on the client.
        var (ok, val, msg) = await WelriNex.Api.GetJsonAsync("office/sms-monitor", ("limit", "180"));
        if (!ok) { ShowMessage("Couldn't load SMS monitor.", msg); return; }
        // Newest first; missing or unparseable dates sort last.
        var rows = new List<JsonElement>(JsonFields.List(val, "rows"));
        // "when" is read as a whole number, so a row whose value isn't numeric counts as 0 and
        // sorts after every dated row.
        static long When(JsonElement r) => long.TryParse(JsonFields.S(r, "when"), out var t) ? t : 0;
        // Comparing b to a gives descending order; List.Sort isn't stable, so rows with equal
        // times may appear in any order.
        rows.Sort((a, b) => When(b).CompareTo(When(a)));
        // Only a JSON true counts as connected; a missing flag or any other value shows the
        // warning banner.
        var connected = val.TryGetProperty("connected", out var c) && c.ValueKind == JsonValueKind.True;

        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(8, 8, 16, 12) };
        stack.Children.Add(new TextBlock { Text = "SMS monitor", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111827") });
        stack.Children.Add(new TextBlock { Text = "Inbound and outbound messages. A reply shows under the message it answers, even when it is from an outside sender.", FontSize = 12, Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        if (!connected) stack.Children.Add(new Border { Background = BrushOf("#FFFBEB"), BorderBrush = BrushOf("#B45309"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8),
            Child = new TextBlock { Text = string.IsNullOrWhiteSpace(msg) ? "Chat source not reachable from this office. See setup." : msg, Foreground = BrushOf("#92400E"), TextWrapping = Avalonia.Media.TextWrapping.Wrap } });
        // After a send the whole monitor reloads, so the new outbound row shows up in the list.
        var compose = SmsCompose("To", OfficeSmsSender(), "", "", (_, _) => { _ = RenderSmsMonitor(); });
        stack.Children.Add(compose);
        stack.Children.Add(new TextBlock { Text = rows.Count + (rows.Count == 1 ? " message" : " messages"), FontSize = 12, Foreground = BrushOf("#64748B") });
        // A table_count of 0 gets the missing-tables explanation; any other count with no rows
        // gets the plain empty notice.
        if (rows.Count == 0) stack.Children.Add(new TextBlock { Text = JsonFields.I(val, "table_count") == 0
            ? "No SMS tables in this database. The public server's SMS log lives in gsms_db / soltebex_messaging (sms_message_in_logs, sms_message_out_logs)."
            : "No messages logged yet.", Foreground = BrushOf("#64748B"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        foreach (var r in rows)
        {
            bool isIn = JsonFields.S(r, "direction") == "in";
            // The other party is reduced to digits; when none remain the heading says "customer"
            // instead.
            string party = JsonFields.S(r, "sender"), other = JsonFields.Digits(JsonFields.S(r, "other"));
            string body = JsonFields.S(r, "message");
            // Parts are joined even when empty, so a row missing a field still shows the
            // separators.
            string when = JsonFields.S(r, "when") + "   ·   " + JsonFields.S(r, "who") + "   ·   " + JsonFields.S(r, "network") + "   ·   " + JsonFields.S(r, "sender_email");
            // out = our side, in = the customer's side.
            string status = JsonFields.S(r, "status");
            // Only inbound "processed" and outbound "sent" or "delivered" get friendly wording;
            // any other status is shown as the raw value.
            string deliveryNote = isIn
                ? (status == "processed" ? "Customer's reply" : status)
                : (status == "sent" ? "Sent by Harborview Cleaning" : status == "delivered" ? "Affirmed by the network" : status);
            var inner = new StackPanel { Spacing = 4 };
            inner.Children.Add(new TextBlock { Text = when, FontSize = 11, Foreground = BrushOf("#64748B") });
            // The heading's color comes from StatusInk on the delivery note, so the friendly
            // phrases stay neutral ink while a raw status such as "failed" turns red.
            inner.Children.Add(new TextBlock { Text = (isIn ? "Customer’s reply" : ("Harborview Cleaning to " + (other == "" ? "customer" : other))) + " — " + deliveryNote, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = StatusInk(deliveryNote) });
            // Bubble on status: sent-by-us or affirmed-by-them gets a blue bubble, the customer's
            // reply a soft green one, anything still in flight a muted grey.
            bool highlight = status == "sent" || status == "delivered";
            // The sent/delivered check comes first and ignores direction; after that, inbound
            // bubbles are green and outbound ones grey.
            inner.Children.Add(new Border { HorizontalAlignment = HorizontalAlignment.Left,
                Background = highlight ? BrushOf("#EFF6FF") : (isIn ? BrushOf("#ECFDF5") : BrushOf("#F8FAFC")), BorderBrush = highlight ? BrushOf("#BFDBFE") : (isIn ? BrushOf("#BBF7D0") : BrushOf("#E2E8F0")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 8), Child = new TextBlock { Text = (string.IsNullOrWhiteSpace(body) ? "(no text)" : body), FontSize = 13, Foreground = BrushOf("#111827"), TextWrapping = Avalonia.Media.TextWrapping.Wrap } });
            // A compact plain button; chrome buttons read tall.
            var del = new Button { Content = "×", Width = 26, Padding = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
            ToolTip.SetTip(del, "Delete this receipt");
            del.Background = Brushes.White; del.Foreground = BrushOf("#64748B"); del.BorderBrush = BrushOf("#CBD5E1"); del.BorderThickness = new Thickness(1); del.CornerRadius = new CornerRadius(8);
            // After a successful delete the monitor reloads from the server; on failure the notice
            // shows and the list stays as it is.
            del.Click += (_, _) => _ = DeleteReceiptAsync(r, () => _ = RenderSmsMonitor());
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            line.Children.Add(inner); Grid.SetColumn(inner, 0);
            line.Children.Add(del); Grid.SetColumn(del, 1);
            stack.Children.Add(new Border { Background = Brushes.White, BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8), Child = line });
        }
        // Unlike PaintQuality, this render clears _host with no null check.
        _host.Children.Clear();
        _host.Children.Add(new ScrollViewer { Content = stack, Background = BrushOf("#F8FAFC") });
        if (_status is not null) _status.Text = WithStatus("SMS monitor");
    }
}
