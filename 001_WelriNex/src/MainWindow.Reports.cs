using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow
{
    /// <summary>
    /// Opens a report by slug (empty for the catalog). Recurring-client reports go to their own
    /// desk; anything else is fetched from the server and painted unless a newer navigation won.
    /// </summary>
    private async Task OpenReport(string slug, string? range = null, int? dayOffset = null)
    {
        // Every call takes a fresh token. The checks after the await compare against it, so only
        // the newest navigation may paint or report an error.
        var token = ++_navToken;
        if (_pop != null) _pop.IsOpen = false;
        if (IsRecurReport(slug))
        {
            await OpenRecurDesk();
            return;
        }
        _reportSlug = slug ?? "";
        if (range != null) _reportRange = range;
        if (dayOffset.HasValue) _reportDay = Math.Max(0, dayOffset.Value);
        Mark("reports");
        ShowBusyPage(_reportSlug.Length == 0 ? "reports" : "report");
        try
        {
            var result = await _api.Call("report", new Dictionary<string, object>
            {
                ["slug"] = _reportSlug,
                ["range"] = _reportRange,
                ["day_offset"] = _reportDay,
            }, default);
            // A newer navigation has started, or there is no host to paint into. Drop this result
            // silently.
            if (token != _navToken || _host == null) return;
            // The server may change the slug, range or day. Keep the current slug when the reply
            // has none.
            _reportSlug = JsonFields.S(result, "slug").Length > 0 ? JsonFields.S(result, "slug") : _reportSlug;
            if (JsonFields.S(result, "range").Length > 0) _reportRange = JsonFields.S(result, "range");
            _reportDay = JsonFields.I(result, "day_offset");
            if (result.TryGetProperty("catalog", out _)) PaintReportCatalog(result);
            else PaintReportDetail(result);
        }
        catch (Exception e)
        {
            // Errors from an outdated navigation are ignored for the same reason as stale results.
            if (token != _navToken) return;
            // Go to sign-in only when a token was actually held. A 401 with no token falls through
            // to the generic failure.
            if (e is MvAuthException auth && auth.Status == 401 && !string.IsNullOrEmpty(_api.Token))
            {
                _api.Token = "";
                StopTimers();
                BuildLogin("Sign in required.");
                return;
            }
            ShowFail("Report", e);
        }
    }
}
