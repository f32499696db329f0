/*
 * Drives the window's asynchronous fills: appointment search hits, calendar weather slots, the
 * client list, a day's work-order cards and document images. Each method calls `_api.Call` with a
 * named operation, reads the JSON reply through `JsonFields`, and builds or updates Avalonia
 * controls. Search, weather and client loads capture a token, generation or sequence number first.
 * After awaiting they compare it with `_searchToken`, `_calWxGen` or `_clientSeq` and drop the
 * result if a newer request has started. Rows kept beyond the reply are cloned, and decoded images
 * are handed to the UI thread for display.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

// Appointment search, client list priming, calendar weather, a day's work orders and document images.
public partial class MainWindow
{
    // Appointment search over a date window around today. Hits are buttons; stale searches are dropped.
    private async Task SearchAsync(Border wrap, StackPanel hits, string q, int token)
    {
        // Every row button created below shares this one result object as its `Owner`.
        var result = new SearchResult { wrap = wrap, Owner = this };
        // The panel is cleared and shown with a placeholder before the await, so a new query
        // replaces old hits at once.
        hits.Children.Clear();
        wrap.IsVisible = true;
        hits.Children.Add(new TextBlock { Text = "Searching…", Margin = new Thickness(10, 8), Foreground = BrushOf("#64748B"), FontSize = 12 });
        try
        {
            // Recent past through six months ahead, so imported work near today is found
            // while a typed name can still reach appointments further out.
            string from = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd");
            string to = DateTime.Today.AddDays(180).ToString("yyyy-MM-dd");
            // The typed query is sent unchanged, together with the window of today minus 30 days
            // through today plus 180 days, both formatted as `yyyy-MM-dd`.
            var data = await _api.Call("appt_search", new Dictionary<string, object?> { ["q"] = q, ["from"] = from, ["to"] = to });
            // A newer search bumps `_searchToken` while this call is pending; this reply is then
            // discarded without touching `hits`, so the newer placeholder or results stay.
            if (token != _searchToken) return;
            hits.Children.Clear();
            var rows = JsonFields.List(data, "rows");
            // An empty row list replaces the placeholder with a no-match message that quotes the
            // query.
            if (rows.Count == 0) { hits.Children.Add(new TextBlock { Text = $"No appointments match \"{q}\".", Margin = new Thickness(10, 8), Foreground = BrushOf("#111827"), FontSize = 12 }); return; }
            foreach (var r in rows)
            {
                var snap = r.Clone();                                      // copy for the closure
                // Each row keeps its own cloned snapshot, so its click handler reads that
                // appointment's fields after the reply document is gone.
                var row = new AppointmentRow { Owner = result, snap = snap };
                string headline = $"{Pretty(JsonFields.S(snap, "date"))}   {JsonFields.S(snap, "time")} – {JsonFields.S(snap, "end")}    {JsonFields.S(snap, "name")}";
                // Empty fields are filtered out before joining. With service and status set but
                // city and provider empty, the line is just service, separator, status, with no
                // doubled separators.
                string detailLine = string.Join("   ·   ", new[] { JsonFields.S(snap, "service"), JsonFields.S(snap, "city"), JsonFields.S(snap, "provider"), JsonFields.S(snap, "status") }.Where(s => s.Length > 0));
                var btn = new Button
                {
                    Background = Brushes.White, BorderBrush = BrushOf("#E5E7EB"), BorderThickness = new Thickness(0, 0, 0, 1),
                    HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 6),
                    Content = new StackPanel { Children =
                    {
                        new TextBlock { Text = headline, Foreground = BrushOf("#111827"), FontWeight = FontWeight.SemiBold, FontSize = 12 },
                        new TextBlock { Text = detailLine, Foreground = BrushOf("#475569"), FontSize = 11 }
                    }}
                };
                // Opening the appointment is left entirely to the row's `HandleOpen`.
                btn.Click += row.HandleOpen;
                hits.Children.Add(btn);
            }
        }
        catch (Exception ex) { if (token != _searchToken) return; hits.Children.Clear(); hits.Children.Add(new TextBlock { Text = ex.Message, Margin = new Thickness(10, 8), Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap }); }
    }

    // Fills the calendar's weather slots for a date range; a newer generation abandons the fill.
    private async Task FillCalWxAsync(string start, string end, int gen, List<CalWxSlot> slots)
    {
        JsonElement data;
        try
        {
            // Any failure of the weather call ends the fill silently and leaves every slot as it
            // was.
            data = await _api.Call("weather_range", new Dictionary<string, object?> { ["start"] = start, ["end"] = end });
        }
        catch { return; }
        // A newer calendar fill has moved `_calWxGen` while this call awaited, so its reply wins
        // and this one is ignored.
        if (gen != _calWxGen) return;
        // Days are indexed by `WxDayKey` of their date, and slots are matched with the same
        // function. Entries with an empty key are skipped, and a later duplicate key overwrites an
        // earlier one.
        var byDay = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var day in JsonFields.List(data, "days"))
        {
            string key = WxDayKey(JsonFields.S(day, "date"));
            // `Clone` makes the element independent of the reply document, because the slot keeps
            // it in `Day`.
            if (key.Length > 0) byDay[key] = day.Clone();
        }
        foreach (var slot in slots)
        {
            if (gen != _calWxGen) return;
            // A slot is filled only when its day exists and all of hi, lo and rain pass `WxRound`.
            // If any is missing, the slot keeps its previous contents.
            if (byDay.TryGetValue(WxDayKey(slot.Ymd), out var day)
                && WxRound(day, "hi", out int hi) && WxRound(day, "lo", out int lo) && WxRound(day, "rain", out int rain))
            {
                slot.Day = day;
                slot.Ready = true;
                // The icon field chooses the glyph, and the label is used only when the icon is
                // empty.
                slot.Glyph.Kind = JsonFields.S(day, "icon").Length > 0 ? JsonFields.S(day, "icon") : JsonFields.S(day, "label");
                slot.Glyph.IsVisible = true;
                slot.Glyph.InvalidateVisual();
                // Hand cursors on the glyph and on `Fit` are set only here, once data is present.
                slot.Glyph.Cursor = new Cursor(StandardCursorType.Hand);
                slot.Hi.Text = $"H {hi}°";
                slot.Lo.Text = $"L {lo}°";
                slot.Rain.Text = $"Prec {rain}%";
                slot.Fit.Cursor = new Cursor(StandardCursorType.Hand);
                // Each text is paired with its own fit container, then `Fit` and `Host` are
                // remeasured so layout picks up the new text lengths.
                WakeWx(slot.HiFit, slot.Hi);
                WakeWx(slot.LoFit, slot.Lo);
                WakeWx(slot.RainFit, slot.Rain);
                slot.Fit.InvalidateMeasure();
                slot.Host.InvalidateMeasure();
            }
        }
    }

    // Loads the client list and applies it unless a newer load has started meanwhile.
    private async Task PrimeClientListAsync()
    {
        // Without a client list control there is nothing to fill.
        if (_clientList is null) return;
        int seq = _clientSeq;
        var data = await LoadClients();
        // A load started after this one has changed `_clientSeq`, so only the latest load applies
        // its data.
        if (seq != _clientSeq) return;
        ApplyClientData(data);
    }

    // Lists a day's appointments with their work-order state, optionally generating work orders first.
    private async Task FillDayWorkOrdersAsync(bool? generate, string date, TextBlock sub, StackPanel list)
    {
        // `generate` is nullable; only true triggers generation, while null and false just list.
        if (generate == true)
        {
            var made = await _api.Call("wo_day", new Dictionary<string, object?> { ["op"] = "generate", ["date"] = date });
            // For example, 3 created, 1 updated and 0 failed gives "3 new · 1 updated · " plus the
            // pretty date; the failed part appears only when the count is above zero.
            sub.Text = $"{JsonFields.I(made, "created")} new · {JsonFields.I(made, "updated")} updated"
                + (JsonFields.I(made, "failed") > 0 ? $" · {JsonFields.I(made, "failed")} failed" : "")
                + $" · {Pretty(date)}";
        }
        // The dashboard is read after any generation call has completed. Errors from either call
        // are not caught here and reach the caller.
        var appointments = JsonFields.List(await _api.Call("dashboard", new Dictionary<string, object?> { ["date"] = date }), "appointments");
        // Clearing waits until the data has arrived, so the old cards stay visible during the
        // calls.
        list.Children.Clear();
        if (appointments.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = $"No appointments on {Pretty(date)}.", Margin = new Thickness(0, 12), Foreground = BrushOf("#64748B") });
            return;
        }
        foreach (var a in appointments)
        {
            var card = new AppointmentCard { Owner = this, snap = a.Clone() };
            string name = JsonFields.S(card.snap, "name");
            // A blank name shows the generic title "Appointment".
            if (name.Length == 0) name = "Appointment";
            card.woId = JsonFields.S(card.snap, "work_order_id");
            // An empty id or the literal "0" both count as having no work order. This flag picks
            // the card colours and status text below.
            card.has = card.woId.Length > 0 && card.woId != "0";
            var open = new Button
            {
                Classes = { "quiet" },
                Content = new TextBlock { Text = "Open", Foreground = Brushes.White, FontWeight = FontWeight.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
                Background = BrushOf("#4F46E5"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
                MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            var print = new Button
            {
                Classes = { "quiet" },
                Content = new TextBlock { Text = "Print", Foreground = BrushOf("#1E3A8A"), FontWeight = FontWeight.Bold, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center },
                Background = Brushes.White, BorderBrush = BrushOf("#C7D2FE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The Open button goes to `OnOpenClicked` and the Print button to `OnOpenWorkOrder`,
            // both on the card with its snapshot.
            open.Click += card.OnOpenClicked;
            print.Click += card.OnOpenWorkOrder;
            // Columns "*,6,*" give two equal halves with a 6-pixel gap. Open stays in column 0 and
            // Print goes to column 2.
            var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*"), Margin = new Thickness(0, 6, 0, 0) };
            buttons.Children.Add(open);
            Grid.SetColumn(print, 2);
            buttons.Children.Add(print);
            // Cards with a work order get a violet fill and border, and the rest are white with a
            // grey border.
            IBrush fill = card.has ? BrushOf("#F5F3FF") : Brushes.White;
            list.Children.Add(new Border
            {
                Background = fill,
                BorderBrush = BrushOf(card.has ? "#DDD6FE" : "#E2E8F0"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(10, 8),
                Child = new StackPanel
                {
                    Spacing = 1,
                    Children =
                    {
                        new TextBlock { Text = JsonFields.S(card.snap, "time") + (JsonFields.S(card.snap, "end").Length > 0 ? " – " + JsonFields.S(card.snap, "end") : ""), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = BrushOf("#6D28D9") },
                        new TextBlock { Text = name, FontSize = 15, FontWeight = FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"), TextWrapping = TextWrapping.Wrap },
                        new TextBlock { Text = JsonFields.S(card.snap, "service") + "  ·  " + (card.has ? "Work order ready" : "No work order"), FontSize = 12, Foreground = BrushOf("#475569"), TextWrapping = TextWrapping.Wrap },
                        buttons
                    }
                }
            });
        }
    }

    // A decoded document image and the frame it is shown in.
    private sealed class ImageHolder
    {
        public Border host;
        public Bitmap bmp;

        /// <summary>
        /// `bmp` must be set before this runs. The host's existing child is replaced by an `Image`
        /// scaled uniformly to fit.
        /// </summary>
        internal void ShowImage() => host.Child = new Image { Source = bmp, Stretch = Stretch.Uniform };
    }

    // Fetches a customer document (or its thumbnail) and shows it in the host; failures leave the host as it is.
    private async Task FillImageAsync(Border host, JsonElement item, bool thumb)
    {
        // The holder carries the host and the decoded bitmap into the UI-thread callback.
        var holder = new ImageHolder { host = host };
        try
        {
            // `thumb` is sent as 1 or 0, and `source` falls back to "customer" when the item has
            // none.
            var file = await _api.Call("client_docs", new Dictionary<string, object?>
            {
                ["op"] = "file",
                ["id"] = JsonFields.I(item, "row_id"),
                ["thumb"] = thumb ? 1 : 0,
                ["source"] = JsonFields.S(item, "source").Length > 0 ? JsonFields.S(item, "source") : "customer"
            });
            string data = JsonFields.S(file, "data_base64");
            // A reply without image data returns early, and the host is left unchanged.
            if (data.Length == 0) return;
            // Invalid base64 or bytes that cannot be decoded as a bitmap throw here. The empty
            // catch below absorbs that.
            holder.bmp = new Bitmap(new MemoryStream(Convert.FromBase64String(data)));
            // Setting `host.Child` is a UI operation, so the swap is posted to the UI thread
            // rather than run on whatever thread resumed the await.
            await Dispatcher.UIThread.InvokeAsync(holder.ShowImage);
        }
        catch { }
    }
}
