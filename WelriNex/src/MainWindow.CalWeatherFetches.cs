/*
 * Each method here feeds a MainWindow view through `_api.Call` requests to the backend. A bank
 * file is read as text and sent for import. One calendar day's hourly weather is cached by date.
 * Customers are listed with the current filters. A delete preview fills a panel with counts. The
 * weather map and radar images are loaded. Shared fields such as `_calWxGen`, `_calWxOpen` and
 * `_calWxHourBusy` let results that arrive late be dropped or repainted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tab Ledger: pick a bank file and bring it into Quantum. The file is read in
        /// Vista and passed as text.
        /// </summary>
        private async Task Book_Import(string ledger)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import a bank file", AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Bank file") { Patterns = new[] { "*.csv", "*.txt", "*.ofx", "*.qbo", "*.qfx", "*.iif" } } }
            });
            // Closing the picker without choosing a file returns with nothing sent.
            if (files.Count == 0) return;
            await using (var s = await files[0].OpenReadAsync())
            using (var r = new StreamReader(s))
            {
                var csv = await r.ReadToEndAsync();
                // A file holding only whitespace is rejected before any request is made.
                if (csv.Trim().Length == 0) throw new InvalidOperationException("That file is empty.");
                var res = await _api.Call("books_save", new Dictionary<string, object?> {
                    ["op"] = "import", ["filename"] = files[0].Name, ["csv"] = csv, ["ledger"] = ledger });
                // The server's note is shown when it is non-empty; otherwise a fixed message is
                // shown.
                _booksFlash = JsonFields.S(res, "note").Length > 0 ? JsonFields.S(res, "note") : "Import is running in the background.";
                // Register and tab are set before rendering, so the books view reopens on the bank
                // tab of this ledger.
                _booksRegister = ledger; _booksTab = "bank";
                await RenderBooks();
            }
        }

        /// <summary>
        /// Fill one pending calendar slot's hour chart, for days from today up to
        /// sixteen days ahead. A no-op once the date is charted or a fetch for it is
        /// already running.
        /// </summary>
        private async Task FetchCalWeatherHour(CalWxSlot slot, int gen)
        {
            var ymd = slot.Ymd;
            if (ymd.Length == 0 || !slot.Ready) return;
            // The date is already cached, so the slot is only repainted, and only if it is still
            // the open slot of the current generation.
            if (_calWxHours.ContainsKey(ymd))
            {
                if (gen == _calWxGen && ReferenceEquals(_calWxOpen, slot)) PaintCalWx(slot);
                return;
            }
            var src = JsonFields.S(slot.Day, "source");
            // These sources get no hourly fetch.
            if (src == "archive" || src == "climate" || src == "none") return;
            // The first ten characters of `_today` give the date when it is long enough; otherwise
            // the local system date is used.
            var today = _today.Length >= 10 ? _today.Substring(0, 10) : DateTime.Today.ToString("yyyy-MM-dd");
            var hourHorizon = AddYmd(today, 16);
            // yyyy-MM-dd strings sort in date order, so ordinal comparison keeps only today
            // through today plus sixteen days. An empty horizon also stops the fetch.
            if (hourHorizon.Length == 0 || string.CompareOrdinal(ymd, today) < 0
                || string.CompareOrdinal(ymd, hourHorizon) > 0) return;
            // Set.Add returns false when a fetch for this date is already running, so concurrent
            // calls do not duplicate the request.
            if (!_calWxHourBusy.Add(ymd)) return;
            try
            {
                var full = await _api.Call("weather_day", new Dictionary<string, object?> { ["date"] = ymd });
                // A newer generation started while awaiting, so this result is discarded and not
                // cached.
                if (gen != _calWxGen) return;
                if (!JsonFields.B(full, "ok") || JsonFields.S(full, "date") != ymd) return;
                // Clone keeps the element usable after the response's JSON document is gone.
                _calWxHours[ymd] = full.Clone();
                // The slot is repainted only while its popup is still open on this slot.
                if (ReferenceEquals(_calWxOpen, slot) && _calWxPop?.IsOpen == true)
                    PaintCalWx(slot);
            }
            catch { }
            finally { _calWxHourBusy.Remove(ymd); }
        }

        // ---- Customer book ----

        async System.Threading.Tasks.Task<System.Text.Json.JsonElement> FetchCustomerListQuery()
        {
            // Portal mode sends only the search text. The full list sends every filter plus the
            // page number, with a page size of 40.
            if (_clientPortal)
                return await _api.Call("portal", new System.Collections.Generic.Dictionary<string, object?> {
                    ["op"] = "list", ["q"] = _clientQuery });
            return await _api.Call("clients_list", new System.Collections.Generic.Dictionary<string, object?> {
                ["q"] = _clientQuery, ["letter"] = _clientLetter, ["status"] = _clientStatus,
                ["staff"] = _clientStaff, ["kind"] = _clientKind, ["page"] = _clientPage, ["per"] = 40 });
        }

        async Task Client_Delete(StackPanel info, int id)
        {
            var box = new BulletBox { info = info };
            try
            {
                // If the preview call throws, the catch below replaces the panel's contents with
                // the error text.
                var c = await _api.Call("client_delete_preview", new Dictionary<string, object?> { ["id"] = id });
                box.info.Children.Clear();
                AddBullet(JsonFields.I(c, "invoices") + " invoice(s) will be archived (kept for accounting)", ref box);
                AddBullet(JsonFields.I(c, "work_orders") + " work order(s) will be archived", ref box);
                AddBullet(JsonFields.I(c, "appointments") + " appointment(s) will be archived", ref box);
                AddBullet(JsonFields.I(c, "transactions") + " transaction(s) will be archived", ref box);
                AddBullet(JsonFields.I(c, "credits") + " credit / gift record(s) will be archived", ref box);
                AddBullet("The customer profile is permanently removed.", ref box);
            }
            catch (Exception ex)
            {
                box.info.Children.Clear();
                box.info.Children.Add(new TextBlock { Text = ex.Message, Foreground = BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap });
            }
        }

        // ---- Weather tab: map and radar pictures ----
        static async System.Threading.Tasks.Task FetchWxPictures(string basemap, Image map, string thumb, Image radar)
        {
            try
            {
                if (basemap.Length > 0)
                {
                    // The basemap and radar load one after the other. A null image leaves the old
                    // source in place. An exception from the first load means the radar is not
                    // attempted.
                    var img = await FetchPicture(basemap);
                    if (img is not null) map.Source = img;
                }
                if (thumb.Length > 0)
                {
                    var r = await FetchPicture(thumb);
                    if (r is not null) radar.Source = r;
                }
            }
            catch { }
        }
    }
}
