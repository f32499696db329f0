/*
 * Turns settings-page editors into save payloads and builds some of those editors. Each save
 * method reads the current text and check states of its controls into dictionaries and lists and
 * passes them to SettingsAct with the "save" operation. RateRows builds the band rows that
 * SaveRateRows later reads. ResetIndustryBands calls the API directly and then reopens the page.
 * BindTypeahead wires a delayed customer search to a text box.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Text.Json;
using Avalonia.Threading;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// A null text becomes an empty string, and an unchecked or indeterminate checkbox becomes
        /// false. Checkbox keys are written second, so a key present in both dictionaries ends up
        /// holding the checkbox value.
        /// </summary>
        private async Task SaveBoxes(string page, Dictionary<string, TextBox> boxes, Dictionary<string, CheckBox> checks, string slug)
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            foreach (var kv in boxes) data[kv.Key] = kv.Value.Text ?? "";
            foreach (var kv in checks) data[kv.Key] = (kv.Value.IsChecked == true);
            await SettingsAct(page, "save", data, slug, true);
        }

        /// <summary>
        /// Entries with a non-empty "key" go into a name-to-color map; the others become id/color
        /// pairs. Both shapes are sent under "colors". If even one entry has a key, only the map is
        /// sent. For example, keys "a" and "b" give {"colors":{"a":…,"b":…}}.
        /// </summary>
        private async Task EstSaveList(string page, System.Collections.Generic.List<(JsonElement ex, TextBox box)> eboxes)
        {
            var list = new List<Dictionary<string, object>>();
            var colors = new Dictionary<string, object>();
            foreach (var pair in eboxes)
            {
                string val = pair.box.Text ?? "";
                string key = JsonFields.S(pair.ex, "key");
                if (key.Length > 0) { colors[key] = val; continue; }
                list.Add(new Dictionary<string, object> { { "id", JsonFields.I(pair.ex, "id") }, { "color", val } });
            }

            Dictionary<string, object> data = colors.Count > 0 ? new Dictionary<string, object> { { "colors", colors } } : new Dictionary<string, object> { { "colors", list } };
            await SettingsAct(page, "save", data, "", true);
        }

        /// <summary>
        /// Rows are sent in the order given, and a row's checked radio button becomes its
        /// is_default flag.
        /// </summary>
        private async Task TemplateSaveList(System.Collections.Generic.List<(string slug, TextBox title, TextBox body, RadioButton radio)> rows)
        {
            var list = new List<Dictionary<string, object>>();
            foreach (var item in rows)
            {
                list.Add(new Dictionary<string, object> {
                    { "slug", item.slug },
                    { "title", item.title.Text ?? "" },
                    { "body", item.body.Text ?? "" },
                    { "is_default", item.radio.IsChecked == true }
                });
            }

            await SettingsAct("estimate_templates", "save", new Dictionary<string, object> { { "rows", list } }, "", true);
        }

        /// <summary>
        /// Returns the live list of band rows. Clicking "Add band" appends to that same list later,
        /// so a caller holding it sees rows added after this method returns.
        /// </summary>
        private System.Collections.Generic.List<(TextBox min, TextBox max, TextBox rate, TextBox flat)> RateRows(string key, string title, JsonElement data, StackPanel stack)
        {
            StackPanel block = new StackPanel { Spacing = 4 };
            block.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold });
            var rows = new System.Collections.Generic.List<(TextBox min, TextBox max, TextBox rate, TextBox flat)>();
            Action<JsonElement> add = (JsonElement r) =>
            {
                // A row that isn't a JSON object, including default, fills the boxes with min "0",
                // an empty max, rate "0.12" and flat fee "0".
                var tmin = SetBox(r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, "sqft_min") : "0", false);
                var tmax = SetBox(r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, "sqft_max") : "", false);
                var trate = SetBox(r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, "rate_per_sqft") : "0.12", false);
                var tflat = SetBox(r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, "flat_fee") : "0", false);
                Grid g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
                g.Margin = new Thickness(0, 2);
                tmin.Margin = new Thickness(0, 0, 4, 0); tmax.Margin = new Thickness(0, 0, 4, 0); trate.Margin = new Thickness(0, 0, 4, 0);
                Grid.SetColumn(tmax, 1); Grid.SetColumn(trate, 2); Grid.SetColumn(tflat, 3);
                g.Children.Add(tmin); g.Children.Add(tmax); g.Children.Add(trate); g.Children.Add(tflat);
                block.Children.Add(g); rows.Add((tmin, tmax, trate, tflat));
            };
            foreach (JsonElement row in JsonFields.List(data, key)) add(row);
            // With no stored bands, one blank band is shown so the editor is never empty.
            if (rows.Count == 0) add(default);
            // The button is added after the initial rows, so bands added by clicking appear below
            // it in the block.
            var ghost = DeskGhost("Add band", delegate { add(default); return Task.CompletedTask; });
            block.Children.Add(ghost); stack.Children.Add(block);
            return rows;
        }

        /// <summary>
        /// Sends the office and restaurant band lists together under one commercial_rates save.
        /// </summary>
        private async Task SaveRateRows(string page, System.Collections.Generic.List<(TextBox min, TextBox max, TextBox rate, TextBox flat)> off, System.Collections.Generic.List<(TextBox min, TextBox max, TextBox rate, TextBox flat)> rest)
        {
            Dictionary<string, object> list = new Dictionary<string, object>();
            list["office"] = CollectPriceRows(off);
            list["restaurant"] = CollectPriceRows(rest);
            await SettingsAct("commercial_rates", "save", list, "", true);
        }

        /// <summary>
        /// The toast is shown and the popup closed before the page is reloaded with its restored
        /// bands.
        /// </summary>
        private async Task ResetIndustryBands()
        {
            await _api.Call("settings_page", new Dictionary<string, object> { { "op", "reset" }, { "page", "commercial_rates" } });
            Toast("Industry bands restored."); ClosePop();
            await OpenSettingsPage("commercial_rates", "");
        }

        private async Task DurSave(System.Collections.Generic.List<(int id, TextBox label, TextBox min, TextBox max, TextBox minutes)> rows, System.Collections.Generic.Dictionary<string, TextBox> extraBoxes, TextBox notes)
        {
            var bandsOut = new System.Collections.Generic.List<Dictionary<string, object>>();
            // Band values stay as the typed strings. Null text falls back to "0" for min and max
            // and to "60" for minutes.
            foreach (var r in rows) bandsOut.Add(new Dictionary<string, object> { { "id", r.id }, { "label", r.label.Text ?? "" }, { "sqft_min", r.min.Text ?? "0" }, { "sqft_max", r.max.Text ?? "0" }, { "minutes", r.minutes.Text ?? "60" } });
            var eout = new Dictionary<string, object>();
            foreach (var kv in extraBoxes) eout[kv.Key] = kv.Value.Text ?? "0";
            // Notes are written after the extras loop, so an extras box keyed "notes" is
            // overwritten.
            eout["notes"] = notes.Text ?? "";
            await SettingsAct("job_duration", "save", new Dictionary<string, object> { { "bands", bandsOut }, { "extras", eout } }, "", true);
        }

        private void DurAddExtra(JsonElement extras, Dictionary<string, TextBox> extraBoxes, StackPanel stack, string key, string label)
        {
            // Registering under an existing key replaces the earlier box in extraBoxes, though
            // both stay on screen.
            var tb = SetBox(JsonFields.S(extras, key), false); extraBoxes[key] = tb; stack.Children.Add(SetLabeled(label, tb));
        }

        // True when a reply carries "ok": true, as _api.Call replies always do.
        private static bool OK(JsonElement r) =>
            r.ValueKind == JsonValueKind.Object && r.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

        private void BindTypeahead(TextBox q, StackPanel hits, Action<string, string> add)
        {
            // The timer is declared first so the Tick handler can refer to it and stop it.
            DispatcherTimer timer = null;
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            // Each text change restarts the 220 ms timer, so a search runs only after typing
            // pauses. Stopping it here makes each pause produce exactly one search.
            timer.Tick += async delegate
            {
                timer.Stop();
                JsonElement res = await _api.Call("customers", new Dictionary<string, object> { { "op", "search" }, { "q", (q.Text ?? "").Trim() }, { "limit", 12 } });
                // On a non-ok reply the previous hits are left in place.
                if (!OK(res)) return;
                hits.Children.Clear();
                foreach (JsonElement row in JsonFields.List(res, "customers"))
                {
                    string label = JsonFields.S(row, "full_name");
                    string email = JsonFields.S(row, "email");
                    if (email.Length > 0) label = label + " - " + email;
                    string nm = JsonFields.S(row, "full_name");
                    string nameFallback = JsonFields.S(row, "email");
                    string name = nm.Length > 0 ? nm : nameFallback;
                    // The value handed back is the full name, else the email, else "Customer #"
                    // followed by the qb_id.
                    string value = name.Length > 0 ? name : "Customer #" + JsonFields.S(row, "qb_id");
                    Button btn = DeskGhost(label.Length > 0 ? label : value, async delegate
                   {
                       // The chosen customer's qb_id and display value go to the caller's add
                       // callback before the popup closes.
                       add(JsonFields.S(row, "qb_id"), value);
                       ClosePop();
                   });
                    btn.HorizontalContentAlignment = HorizontalAlignment.Left;
                    hits.Children.Add(btn);
                }
                // The list was cleared above, so an empty result set leaves it empty and shows
                // this toast.
                if (hits.Children.Count == 0) Toast("No matches");
            };
            q.TextChanged += delegate { timer.Stop(); timer.Start(); };
        }
    }
}
