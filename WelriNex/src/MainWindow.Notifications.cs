/*
 * Builds several window actions that call the server through _api and then update Avalonia
 * controls: a refund page filled from an invoice summary, SMS photo loading, invoice generation
 * followed by a move to the accounting screen, and a small import chooser card. Geocode turns a
 * free-text address into coordinates by trying the Census geocoder and then Nominatim, and returns
 * null when neither gives a match. Guard wraps async work: it shows the busy bar, sends failures
 * to the login error box or a toast, and retries once after dropping cached surfaces when
 * ParentClash matches. The shared _refundEpoch counter lets only the latest refund request paint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows a loading line at once, then asks the server for the invoice summary.
        /// </summary>
        private async Task FillRefund(StackPanel page, int invoiceId, Grid host)
        {
            // A newer request makes this one stale.
            int epoch = ++_refundEpoch;
            // Clearing first leaves the loading text as the only child until PaintRefund runs.
            page.Children.Clear();
            var loading = new TextBlock();
            loading.FontSize = 12;
            loading.Foreground = BrushOf("#334155");
            loading.TextWrapping = TextWrapping.Wrap;
            loading.Text = "Loading…";
            page.Children.Add(loading);
            JsonElement res;
            try
            {
                var d = new Dictionary<string,object>();
                d["op"] = "summary"; d["id"] = invoiceId;
                res = await _api.Call("invoice_adjust", d);
            }
            catch (Exception ex)
            {
                // On failure the error message replaces the loading text in place and nothing is
                // painted.
                loading.Text = ex.Message;
                return;
            }
            // If FillRefund was called again during the await, _refundEpoch has moved on: for
            // example, this call took 3 and a later one took 4, so this result is dropped.
            if (epoch != _refundEpoch) return;
            // Clone gives an element that stays valid apart from the response's JSON document.
            PaintRefund(res.Clone(), invoiceId, page, host, epoch);
        }

        /// <summary>
        /// Sets the image source only when SmsBitmap returns a bitmap; any exception leaves the
        /// image unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task SmsPhoto(int threadId, int messageId, Image img)
        {
            try
            {
                var b = await SmsPhotoBytes(threadId, messageId);
                var bmp = SmsBitmap(b);
                if (bmp != null) img.Source = bmp;
            }
            catch { }
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no appointment, or when the response
        /// gives an invoice id below 1.
        /// </summary>
        private async Task GenerateInvoice(int appointmentId)
        {
            if (appointmentId < 1)
                throw new InvalidOperationException("This visit has no appointment to invoice.");
            var d = new Dictionary<string,object>();
            d["op"] = "gen_invoice"; d["appointment_id"] = appointmentId;
            var res = await _api.Call("collections", d);
            int invoiceId = JsonFields.I(res, "invoice_id");
            if (invoiceId < 1)
                throw new InvalidOperationException("The invoice was not created.");
            // The billing fields and ArmInvoiceBack are set before OpenScreen, which is awaited
            // last, so the accounting screen opens with them in place.
            _collInvoiceReturn = true;
            _billInvoice = invoiceId;
            _billPay = false;
            ArmInvoiceBack("screen", 0, "");
            await OpenScreen("accounting", null, null);
        }

        /// <summary>
        /// Returns null for a blank or whitespace-only query.
        /// </summary>
        private static async Task<(double Lat, double Lon, string Formatted)?> Geocode(string query)
        {
            string q = query.Trim();
            if (q.Length == 0) return null;
            // First the US Census geocoder.
            try
            {
                string url = "https://geocoding.geo.census.gov/geocoder/locations/onelineaddress?benchmark=Public_AR_Current&format=json&address=" + Uri.EscapeDataString(q);
                string text = await MapHttp.GetStringAsync(ZipGeo.Via(url));
                using (var doc = JsonDocument.Parse(text))
                {
                    JsonElement result, matches;
                    if (doc.RootElement.TryGetProperty("result", out result) && result.TryGetProperty("addressMatches", out matches) && matches.GetArrayLength() > 0)
                    {
                        // Only the first address match is used: y is latitude and x is longitude,
                        // and the label falls back to the trimmed query.
                        var m = matches[0];
                        double lat = m.GetProperty("coordinates").GetProperty("y").GetDouble();
                        double lon = m.GetProperty("coordinates").GetProperty("x").GetDouble();
                        JsonElement matched;
                        string label = m.TryGetProperty("matchedAddress", out matched) ? (matched.GetString() ?? q) : q;
                        return (lat, lon, label);
                    }
                }
            }
            catch { }
            // Then OpenStreetMap.
            try
            {
                // Reached when the Census call throws or finds no match. Nominatim gives lat and
                // lon as strings, so they are parsed with the invariant culture to keep the dot as
                // the decimal separator.
                string url = "https://nominatim.openstreetmap.org/search?format=json&limit=1&countrycodes=us&q=" + Uri.EscapeDataString(q);
                using (var req = new HttpRequestMessage(HttpMethod.Get, ZipGeo.Via(url)))
                {
                    // Nominatim expects an identifying User-Agent, and TryAddWithoutValidation
                    // adds it without format checks.
                    req.Headers.TryAddWithoutValidation("User-Agent", "WelriNex/1.8");
                    using (var resp = await MapHttp.SendAsync(req))
                    {
                        string text = await resp.Content.ReadAsStringAsync();
                        using (var doc = JsonDocument.Parse(text))
                        {
                            // A non-array body or an empty array falls through to the final null.
                            if (doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0)
                            {
                                var hit = doc.RootElement[0];
                                double lat = double.Parse(hit.GetProperty("lat").GetString() ?? "0", CultureInfo.InvariantCulture);
                                double lon = double.Parse(hit.GetProperty("lon").GetString() ?? "0", CultureInfo.InvariantCulture);
                                JsonElement name;
                                string label = hit.TryGetProperty("display_name", out name) ? (name.GetString() ?? q) : q;
                                return (lat, lon, label);
                            }
                        }
                    }
                }
            }
            catch { return null; }
            return null;
        }

        /// <summary>
        /// A 401 while a token is held clears the token, stops timers and shows the sign-in form;
        /// cancellation is ignored without a message.
        /// </summary>
        private async Task Guard(Func<Task> work)
        {
            // The busy bar is shown before the work and hidden after it, whatever the outcome.
            if (_busyBar != null) _busyBar.IsVisible = true;
            try
            {
                bool retry = false;
                try
                {
                    await work();
                }
                catch (MvAuthException ex) when (ex.Status == 401 && !string.IsNullOrEmpty(_api.Token))
                {
                    // With the token now empty, the when filter is false for any later 401, so
                    // only the first such failure rebuilds the login.
                    _api.Token = "";
                    StopTimers();
                    BuildLogin("Sign in required.");
                }
                catch (InvalidOperationException ex) when (ParentClash(ex) && !_parentRetry)
                {
                    // The !_parentRetry filter limits this to one retry; a clash during the retry
                    // is caught by the inner handler instead.
                    retry = true;
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Network and timeout failures get one fixed message; any other exception shows
                    // its own message, or a generic one when the message is empty.
                    var m = ex is HttpRequestException or TimeoutException ? "The server did not respond."
                        : ex.Message is { Length: > 0 } s ? s : "Something went wrong.";
                    // With the login form present and no token, the error goes to the form rather
                    // than a toast.
                    if (_loginError != null && string.IsNullOrEmpty(_api.Token))
                        ShowLoginFault(m);
                    else
                        Toast(m);
                }
                // The retry runs after the catch blocks end, so its own exceptions are handled
                // here and not by the handlers above.
                if (retry)
                {
                    // A control was still attached elsewhere: drop cached surfaces and try once more.
                    _parentRetry = true;
                    try
                    {
                        try
                        {
                            DropCachedSurfaces();
                            await work();
                        }
                        catch (Exception ex)
                        {
                            // Any failure of the second attempt, a clash included, goes to the
                            // login box or to ShowFail with the current screen name, or "This
                            // screen" when _screen is empty.
                            if (_loginError != null && string.IsNullOrEmpty(_api.Token))
                                ShowLoginFault(ex.Message);
                            else
                                ShowFail(_screen.Length > 0 ? _screen : "This screen", ex);
                        }
                    }
                    finally
                    {
                        // Reset in finally so the next Guard call can retry once again.
                        _parentRetry = false;
                    }
                }
            }
            finally
            {
                if (_busyBar != null) _busyBar.IsVisible = false;
            }
        }

        // Shows the message in the sign-in form's error box; the box is the text block's parent.
        private void ShowLoginFault(string message)
        {
            // Does nothing when the sign-in form has not been built.
            if (_loginError is null) return;
            _loginError.Text = message;
            if (_loginError.Parent is Border box) box.IsVisible = true;
        }

        private async Task HearNotes()
        {
            // Skips the call while signed out; the mute setting is applied before the items reach
            // MvAudio.
            if (_api.Token.Length == 0) return;
            var res = await _api.Call("notifications", null);
            MvAudio.Muted = _prefs.AudioMuted;
            MvAudio.Consider(JsonFields.List(res, "items"));
        }

        /// <summary>
        /// Only builds the chooser card; the bank or card import starts from whichever button is
        /// clicked.
        /// </summary>
        private async Task ImportBooks()
        {
            var checking = DeskBtn("Business checking", "#0F172A", () => ImportBankLedgerAsync());
            var card = DeskBtn("Business credit card", "#4C1D95", () => ImportCardLedgerAsync());
            var body = new StackPanel();
            body.Spacing = 8;
            var lead = new TextBlock();
            lead.Text = "Choose business checking or the business credit card first.";
            lead.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(lead);
            var note = new TextBlock();
            note.Text = "Checking is the company bank account. The credit card is company spending. A card purchase is an expense. A payment from checking to the card is a transfer.";
            note.TextWrapping = TextWrapping.Wrap;
            note.FontSize = 12;
            note.Foreground = BrushOf("#57534E");
            body.Children.Add(note);
            body.Children.Add(checking);
            body.Children.Add(card);
            ShowCard("Import a file", body, 460, false);
            // The method finishes at once; this await adds no delay.
            await Task.CompletedTask;
        }
    }
}
