/*
 * Saves or deletes a settings page through the API and can reopen it; it also moves the weather
 * panel by days, fetching a seven-day range for any nonzero offset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task SaveSettingsPage(string op, string page, Dictionary<string, object> data, string slug, bool reopen)
        {
            await _api.Call("settings_page", new Dictionary<string, object>() { ["op"] = op, ["page"] = page, ["data"] = data, ["slug"] = slug });
            Toast(op == "delete" ? "Removed." : "Saved.");
            if (!reopen) return;
            ClosePop();
            await OpenSettingsPage(page, slug);
        }

        private async System.Threading.Tasks.Task ShiftWeather(int delta)
        {
            Border host = _wxHost;
            if (host == null) return;
            _wxShiftDays += delta;
            if (_wxShiftDays == 0) { PaintWeather(_wxBase); return; } // back to today - no fetch
            DateTimeOffset now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, Zone());
            // The range starts at today plus the offset, so +7 on a Wednesday covers next
            // Wednesday through the following Tuesday.
            DateTime mon = now.Date.AddDays(_wxShiftDays);
            DateTime sun = mon.AddDays(6);
            JsonElement w = await _api.Call("weather_range", new Dictionary<string, object>() { ["start"] = mon.ToString("yyyy-MM-dd"), ["end"] = sun.ToString("yyyy-MM-dd") });
            // If the weather host was replaced during the await, the result is dropped so a stale
            // panel is never painted.
            if (host != _wxHost) return;
            // Throws only when ok is false and no days came back, using error_text when it is
            // present.
            if (!JsonFields.B(w, "ok") && JsonFields.List(w, "days").Count == 0) { throw new InvalidOperationException(JsonFields.S(w, "error_text").Length > 0 ? JsonFields.S(w, "error_text") : "That week is not available."); }
            PaintWeather(w);
        }
    }
}
