/*
 * Shows a borderless popup for one email-monitor item and fills it from an "emailmon" detail call.
 * If the call fails it offers to delete the entry, and if the server sets can_purge it offers a
 * purge. The window appears at once with "Loading…" and is filled in after the await, so every
 * later change is made to controls that are already on screen. The three NewEstimate methods reset
 * the shared _est* fields, bump _navToken, switch to "estimates" and then render the estimate
 * desk.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow
    {
        /// <summary>
        /// The src, slug and id triple goes unchanged into the detail request and, unless the
        /// response overrides it, into the purge request; every failure path returns with the
        /// window still open.
        /// </summary>
        async Task OpenClientDetailSrc(string src, string slug, string id)
        {
            // This block serves as both title and status: green while loading, red on failure,
            // then the item title coloured by "good".
            TextBlock status = new TextBlock { Text = "Loading…", Foreground = BrushOf("#86efac"), FontWeight = FontWeight.Black, FontSize = 16, TextWrapping = TextWrapping.Wrap };
            // The label column is a fixed 110 wide and values take the rest; rows are only added
            // after a successful response, one per "lines" entry.
            Grid grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
            TextBlock body = new TextBlock { Foreground = BrushOf("#d1fae5"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
            Border bodyCard = new Border { Background = BrushOf("#050505"), BorderBrush = BrushOf("#333333"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0), Child = body };
            StackPanel missingRows = new StackPanel { Spacing = 8 };
            // Stays hidden until the detail request fails, then holds the delete confirmation.
            Border missingPanel = new Border
            {
                IsVisible = false,
                Background = BrushOf("#452a0a"),
                BorderBrush = BrushOf("#b45309"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0),
                Child = missingRows
            };
            TextBlock missingText = new TextBlock { Text = "This item is missing or could not be opened. Delete it from the list?", Foreground = BrushOf("#fef3c7"), FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap };
            Button missingYes = new Button { Content = "Yes, delete", Background = BrushOf("#e11d48"), Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 12, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), HorizontalAlignment = HorizontalAlignment.Right };
            Button missingNo = new Button { Content = "No", Background = BrushOf("#334155"), Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 12, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), Margin = new Thickness(0, 0, 8, 0) };
            missingRows.Children.Add(missingText);
            missingRows.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { missingNo, missingYes } });
            // Shown only when the response sets can_purge.
            Button purge = new Button { Content = "Purge from queue", IsVisible = false, Background = BrushOf("#e11d48"), Foreground = Brushes.White, FontWeight = FontWeight.Black, FontSize = 12, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            Button X = new Button { Content = "\u00D7", Foreground = BrushOf("#94A3B8"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), FontSize = 20, Padding = new Thickness(8, 0) };
            Grid titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            titleRow.Children.Add(status);
            Grid.SetColumn(X, 1); titleRow.Children.Add(X);
            // Top to bottom the popup shows the title row, label grid, body card, missing panel
            // and purge button.
            StackPanel popupBody = new StackPanel { Children = { titleRow, grid, bodyCard, missingPanel, purge } };

            // The 8C alpha makes the window a dim translucent backdrop, and the card's 24 margin
            // leaves that backdrop visible around it.
            Window win = new Window { Width = 920, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner, SystemDecorations = SystemDecorations.None, Background = BrushOf("#8C000000") };
            Border card = new Border { Background = BrushOf("#0b0b0b"), BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 14), Margin = new Thickness(24) };
            card.Child = new ScrollViewer { Content = popupBody };
            win.Content = card;
            X.Click += (_, __) => win.Close();
            // "No" only closes the popup and sends no request.
            missingNo.Click += (_, __) => win.Close();
            // The window is shown before the request, so "Loading…" stays visible during the
            // await.
            Pop(win);

            JsonElement r;
            try
            {
                r = await _api.Call("emailmon", new Dictionary<string, object> { ["op"] = "detail", ["src"] = src, ["slug"] = slug, ["id"] = id });
            }
            catch (Exception ex)
            {
                // A thrown exception shows its message and reveals the delete prompt.
                status.Text = "Could not open";
                status.Foreground = BrushOf("#fca5a5");
                body.Text = ex.Message;
                missingPanel.IsVisible = true;
                return;
            }
            // A response without ok true counts as missing; a non-empty error string is shown,
            // otherwise a generic message.
            if (!JsonFields.B(r, "ok"))
            {
                status.Text = "Could not open";
                status.Foreground = BrushOf("#fca5a5");
                body.Text = JsonFields.S(r, "error").Length > 0 ? JsonFields.S(r, "error") : "This item is gone from the mailbox or send log.";
                missingPanel.IsVisible = true;

                // Confirming sends a purge for the same triple. When ok is true the email monitor
                // view is refreshed before the popup closes; otherwise the server error replaces
                // the prompt text, falling back to "Could not delete." when error is absent or
                // null.
                missingYes.Click += async (_, __) =>
                {
                    try
                    {
                        var delr = await _api.Call("emailmon", new Dictionary<string, object> { ["op"] = "purge", ["src"] = src, ["slug"] = slug, ["id"] = id });
                        if (JsonFields.B(delr, "ok")) { await RefreshEmailMonitorIfShown(); win.Close(); }
                        else { missingText.Text = delr.TryGetProperty("error", out var error) ? error.GetString() ?? "Could not delete." : "Could not delete."; }
                    }
                    catch (Exception ex) { missingText.Text = ex.Message; }
                };
                return;
            }
            // Defaults to true, and only a JSON false turns it red: a missing "good" or "good": 0
            // stays green because 0 has Number kind, not False.
            bool good = !r.TryGetProperty("good", out var g) || g.ValueKind != JsonValueKind.False;
            status.Text = JsonFields.S(r, "title").Length > 0 ? JsonFields.S(r, "title") : "Details";
            status.Foreground = BrushOf(good ? "#86efac" : "#fca5a5");
            // Tracks the index of the RowDefinition just added, so label and value share row n for
            // the nth line.
            int row = 0;
            foreach (var it in JsonFields.List(r, "lines"))
            {
                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                TextBlock lab = new TextBlock { Text = JsonFields.S(it, "label"), Foreground = BrushOf("#94A3B8"), FontWeight = FontWeight.Bold, FontSize = 13, Margin = new Thickness(0, 3) };
                TextBlock val = new TextBlock { Text = JsonFields.S(it, "value"), Foreground = BrushOf("#e2e8f0"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 3, 0, 3) };
                Grid.SetRow(lab, row); Grid.SetRow(val, row); Grid.SetColumn(val, 1);
                grid.Children.Add(lab); grid.Children.Add(val);
                row++;
            }

            string body_text = JsonFields.S(r, "body");
            bool body_is_html = JsonFields.B(r, "html");
            // HTML bodies are passed through PlainMail and shown as dark text on a white card;
            // plain bodies keep the dark card.
            body.Text = body_is_html ? PlainMail(body_text) : body_text;
            if (body_is_html)
            {
                bodyCard.Background = Brushes.White;
                body.Foreground = BrushOf("#111827");
            }
            // An empty resulting body hides the card entirely.
            bodyCard.IsVisible = body.Text.Length > 0;

            if (JsonFields.B(r, "can_purge"))
            {
                // The purge target can differ from the opened item, and each empty purge_* field
                // falls back to the value used to open it. For example, purge_src "sent" with
                // purge_id "" purges id under "sent".
                string psrc = JsonFields.S(r, "purge_src");
                string pslug = JsonFields.S(r, "purge_slug");
                string pid = JsonFields.S(r, "purge_id");
                if (psrc.Length == 0) psrc = src;
                if (pslug.Length == 0) pslug = slug;
                if (pid.Length == 0) pid = id;
                purge.IsVisible = true;
                purge.Click += async (_, __) =>
                {
                    try
                    {
                        var pr = await _api.Call("emailmon", new Dictionary<string, object> { ["op"] = "purge", ["src"] = psrc, ["slug"] = pslug, ["id"] = pid });
                        // Success refreshes the monitor and closes; a non-ok reply changes
                        // nothing, and an exception's message replaces the body text.
                        if (JsonFields.B(pr, "ok")) { await RefreshEmailMonitorIfShown(); win.Close(); }
                    }
                    catch (Exception ex) { body.Text = ex.Message; }
                };
            }
        }

        /// <summary>
        /// Starts an estimate seeded from a client record, taking the client id and name from it
        /// and clearing any pending lead.
        /// </summary>
        async Task NewEstimateClient(JsonElement rec)
        {
            // Every navigation increments the shared counter, so the token identifies this
            // request.
            int navToken = ++_navToken;
            // Closes any open popup before switching views.
            if (_pop != null) _pop.IsOpen = false;
            _estId = 0;
            _estClient = JsonFields.I(rec, "id");
            _estClientName = JsonFields.S(rec, "name");
            // Clone keeps the element usable after the JsonDocument behind rec is disposed.
            _estSeedClient = rec.Clone();
            _estHasSeedClient = true;
            _estHasPendingLead = false;
            _estEditing = true;
            Mark("estimates");
            if (navToken != _navToken) return; // superseded by a newer navigation
            // The desk reads the _est* fields set above.
            await RenderEstimateDesk();
        }

        /// <summary>
        /// Starts an estimate from a lead with no client id (0) but the lead's name. The clone is
        /// stored as the pending lead and the seed-client flag is cleared.
        /// </summary>
        async Task NewEstimateFromLead(JsonElement lead)
        {
            int navToken = ++_navToken;
            if (_pop != null) _pop.IsOpen = false;
            _estId = 0;
            _estClient = 0;
            _estClientName = JsonFields.S(lead, "name");
            _estPendingLead = lead.Clone();
            _estHasPendingLead = true;
            _estHasSeedClient = false;
            _estEditing = true;
            Mark("estimates");
            if (navToken != _navToken) return; // superseded by a newer navigation
            await RenderEstimateDesk();
        }

        /// <summary>
        /// Clears the id, client and name and both flags; the previously stored seed and lead
        /// elements remain in their fields.
        /// </summary>
        async Task NewEstimateBlank()
        {
            int navToken = ++_navToken;
            if (_pop != null) _pop.IsOpen = false;
            _estId = 0;
            _estClient = 0;
            _estClientName = "";
            _estHasPendingLead = false;
            _estHasSeedClient = false;
            _estEditing = true;
            Mark("estimates");
            if (navToken != _navToken) return; // superseded by a newer navigation
            await RenderEstimateDesk();
        }
    }
}
