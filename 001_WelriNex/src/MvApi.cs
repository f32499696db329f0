using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelriNex;

/// <summary>
/// Client for the WelriNex Desktop API. Every call is one HTTP POST of a JSON envelope carrying the
/// action name and tenant; the reply must be a JSON object with "ok": true or the call throws. A
/// rejected call carries the HTTP status through MvAuthException so callers can tell a bad credential
/// apart from other refusals.
/// </summary>
public sealed class MvApi
{
    // HTTPS, not HTTP: a plain http:// request would relay the sign-in password and the session in
    // clear text.
    public const string Endpoint = "https://app.welrinex.com/desktop_api.php";
    /// <summary>
    /// Two clients are kept so the longer 130s timeout applies only to calls made deliberately
    /// through CallSlow; everything else is bounded at 45s.
    /// </summary>
    private readonly HttpClient _http = Client(45);
    private readonly HttpClient _slow = Client(130);

    public string Token { get; set; } = "";
    public string Tenant { get; set; } = "";

    // Self-session marker for the live-update firehose. _selfLive counts self-writes in flight, while
    // LiveHeld keeps an older response from clearing a local hold that was armed by an in-flight mutation.
    private int _selfLive;
    private long _liveHoldUntil;

    private static HttpClient Client(int seconds) => new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    }) { Timeout = TimeSpan.FromSeconds(seconds) };

    /// <summary>Called whenever ANY request returns a live moment -- including sign-in and the loop's
    /// presence ping. Without this the number the client carries only moved when a load asked for it,
    /// so another session's change appeared on the next manual refresh at best; now every answer is
    /// what a shared-database reader would call looking again.</summary>
    public event Action<string, long, string, bool, string>? LiveSeen;

    public Task<JsonElement> Call(string action, Dictionary<string, object?>? extra = null, CancellationToken ct = default)
        => Send(_http, action, extra, ct);

    /// <summary>For reads and writes that are slow BY SIZE, not by fault -- the invoice graph on a
    /// client with years of history, the appointment book over five weeks, the printable calendar --
    /// where the ordinary guard fails work that was going to succeed. Use it only where a person is
    /// already waiting for that load, or is owed the server's genuine answer.</summary>
    public Task<JsonElement> CallSlow(string action, Dictionary<string, object?>? extra = null, CancellationToken ct = default)
        => Send(_slow, action, extra, ct);

    private async Task<JsonElement> Send(HttpClient http, string action, Dictionary<string, object?>? extra, CancellationToken ct)
    {
        // The live integer is what a call promises about the data it returns. Arm a local write-settle
        // hold through the whole round trip: the server can answer with the pre-write value while the
        // capture transaction is still open, and a delayed completion must not clear the hold just set.
        // Any other-session freshening request that returns while this hold is active is treated the
        // same way, so that pre-write answer cannot repaint an hour the user has already moved away.
        bool self = IsSelfWrite(action, extra);
        // The hold is armed both before the send and again in finally. The second arm restarts the
        // 2.5s window from completion, so a reply that lands just after the counter drops to zero
        // still falls inside the hold.
        if (self) { Interlocked.Increment(ref _selfLive); ArmLiveHold(); }
        try { return await SendCore(http, action, extra, ct, self); }
        finally { if (self) { Interlocked.Decrement(ref _selfLive); ArmLiveHold(); } }
    }

    // Every mutating action that the web UI also publishes. Reads are omitted deliberately: their
    // response advances the local moment, but -- with the caller's admitted change in hand -- it cannot
    // invent one. Calendar loads, presence
    // pings and invoice-list polls therefore leave SelfLive at 0 and a genuinely foreign change is still
    // accepted. Sub-actions are told apart by their "op" (or, for payments, "method") value.
    private static bool IsSelfWrite(string action, Dictionary<string, object?>? extra)
    {
        // Values are trimmed and lower-cased before matching, so " Save " and "SAVE" both count as
        // "save". A missing or null key gives "", which matches no op.
        string op = Extra(extra, "op"), method = Extra(extra, "method");
        return action switch
        {
            "appt_move" or "appt_save" or "appt_flag" or "appt_status" or "appt_create" or "appt_assign" or
            "client_save" or "appt_delete" or "client_bulk" or "invoice_pay" or "appt_reschedule" or
            "workorder_photo" or "workorder_media" or "client_delete" or "client_credit" or "client_quick" or
            "client_email" or "invoice_save" or "invoice_void" or "lead_convert" or "client_invoice_paid" or
            "invoice_credit" or "invoice_adjust" or "booking_decide" or "workorder_save" or "staff_save" or
            "books_save" or "workorder_photo_delete" or "wo_day" => true,
            "appt_future" => op is "cancel" or "delete",
            "appt_recur" => op is "move" or "delete" or "save" or "cancel" or "bulk",
            "dispatch" => op == "assign",
            "staff" => op is "save" or "delete",
            "pay_charge" => method.Length > 0 && method != "status",
            "invoice_notify" => op == "unapply",
            "client_property" or "client_phone" => op is "save" or "delete" or "primary",
            "portal" => op is "save" or "delete" or "active",
            "collections" => op == "paid_toggle",
            // invoice_send and invoice_email are deliberately absent.
            _ => false
        };
    }

    /// <summary>
    /// A null dictionary, an absent key, or a null value all give "".
    /// </summary>
    private static string Extra(Dictionary<string, object?>? extra, string key)
        => extra != null && extra.TryGetValue(key, out object? value) && value != null
            ? (value.ToString() ?? "").Trim().ToLowerInvariant() : "";
    private async Task<JsonElement> SendCore(HttpClient http, string action, Dictionary<string, object?>? extra, CancellationToken ct, bool self)
    {
        var payload = new Dictionary<string, object?> { ["action"] = action, ["tenant"] = Tenant ?? "" };
        // Caller keys are copied after the envelope keys, so an extra "action" or "tenant" entry
        // overrides the envelope values.
        if (extra != null) foreach (var kv in extra) payload[kv.Key] = kv.Value;
        using var req = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Without a token, no auth headers are sent at all; this is the path sign-in takes.
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.TryAddWithoutValidation("X-MV-Token", Token);
            req.Headers.TryAddWithoutValidation("X-MV-Tenant", Tenant);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        using var resp = await http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        JsonElement root;
        // An empty body parses as {}, which then fails the "ok" check and throws MvAuthException
        // instead of a parse error. Clone is needed because the returned element must outlive the
        // disposed JsonDocument.
        try { using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); root = doc.RootElement.Clone(); }
        catch
        {
            // An unparseable body becomes InvalidOperationException, not MvAuthException, so
            // callers see it as a transport-style fault rather than a definitive server answer.
            throw new InvalidOperationException(resp.IsSuccessStatusCode
                ? "The server returned an unexpected response."
                : $"Server error ({(int)resp.StatusCode}).");
        }
        if (!(root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True))
        {
            // Prefer the server's own `error` text (the update/sign-in flow surfaces it verbatim);
            // the status-code map below is only a last-resort fallback for an empty/garbled body.
            string? err = root.TryGetProperty("error", out var e) ? e.GetString() : null;
            // Rate limit (429): surface the remaining wait in whole minutes, so a blocked user sees
            // how long to wait rather than a bare "Too Many Requests".
            if ((int)resp.StatusCode == 429 && root.TryGetProperty("retry_after", out var ra))
            {
                // A missing, non-numeric or non-positive retry_after adds no wait hint, and the
                // server's error text is kept as is.
                int secs = ra.ValueKind == JsonValueKind.Number && ra.TryGetInt32(out int s) ? s : 0;
                if (secs > 0)
                {
                    // Rounds up to whole minutes with a floor of 1. For example, 61s gives 2
                    // minutes, 60s gives 1, and 5s gives 1.
                    int mins = Math.Max(1, (secs + 59) / 60);
                    err = (string.IsNullOrWhiteSpace(err) ? "Too many sign-in attempts." : err) + (mins == 1 ? " Try again in 1 minute." : $" Try again in {mins} minutes.");
                }
            }
            // Carry the HTTP status through so the caller can tell a bad credential (401) apart from a
            // misconfigured tenant (403) or a plain field rejection (400) -- only a 401 should wipe a
            // remembered password; and a 4xx is a definitive server answer, not a transport fault, so
            // it must not look like one to the caller.
            int code = (int)resp.StatusCode;
            // A 200 whose body lacks "ok": true is still a refusal. It is reported as 400 so
            // callers treat it as a field rejection rather than a success code or a credential
            // failure.
            if (code == 200) code = 400;
            throw new MvAuthException(code, string.IsNullOrWhiteSpace(err) ? "Request failed." : err!);
        }
        // The write is attributed to this session if this call is itself a write, another write is
        // still in flight, or a hold armed within the last 2.5s is still running. Any one of these
        // is enough, so a read that returns mid-write is also reported as self.
        NoteLive(root, action, self || Volatile.Read(ref _selfLive) > 0 || LiveHeld());
        return root;
    }

    // Extends the self-write hold to 2.5s from now; a hold that already runs longer is left as it is.
    private void ArmLiveHold()
    {
        // TickCount64 is monotonic and does not wrap in practice, so the deadline survives
        // wall-clock changes.
        long until = Environment.TickCount64 + 2500;
        for (;;)
        {
            long cur = Interlocked.Read(ref _liveHoldUntil);
            if (cur >= until) return;
            // Compare-and-swap loop: if another thread moved the deadline between the read and the
            // swap, retry. A later deadline is never replaced by an earlier one.
            if (Interlocked.CompareExchange(ref _liveHoldUntil, until, cur) == cur) return;
        }
    }
    private bool LiveHeld() => Environment.TickCount64 < Interlocked.Read(ref _liveHoldUntil);

    // Read from any response and any surface (a slow response that completes after a dialog closed still
    // moves the client's moment). Malformed or absent payloads leave the previous value untouched.
    private void NoteLive(JsonElement root, string action, bool self)
    {
        // If no one is subscribed, the live block is not parsed.
        if (LiveSeen is null) return;
        // If there is no live object, or no positive rev (a number or a numeric string), nothing
        // is raised and listeners keep their last value.
        if (!root.TryGetProperty("live", out var l) || l.ValueKind != JsonValueKind.Object) return;
        long rev = 0;
        if (l.TryGetProperty("rev", out var r))
        {
            if (r.ValueKind == JsonValueKind.Number && r.TryGetInt64(out long n)) rev = n;
            else if (r.ValueKind == JsonValueKind.String && long.TryParse(r.GetString(), out long s)) rev = s;
        }
        if (rev < 1) return;
        string area = "";
        if (l.TryGetProperty("area", out var a) && a.ValueKind == JsonValueKind.String) area = a.GetString() ?? "";
        // Listener exceptions are swallowed so a faulty handler cannot turn an already successful
        // call into a failure.
        try { LiveSeen(Tenant ?? "", rev, area, self, action); } catch { }
    }

    /// <summary>JSON POST to the app host's own endpoints (/portal-pay/bootstrap etc.), outside the
    /// desktop_api.php dispatch. These routes hand back their own already-final JSON object with no
    /// `ok` wrapper, and 200 even for a bad key/a failed finalize -- the caller checks the parsed
    /// object's own status text, because reading only HTTP status would misreport a delivered
    /// "declined"/"match_failed" as a transport failure.</summary>
    public async Task<JsonElement> PostApp(string path, Dictionary<string, object?> payload, CancellationToken ct = default)
    {
        // The leading slash is trimmed so "/x" and "x" build the same URL without a double slash.
        string url = "https://app.welrinex.com/" + path.TrimStart('/');
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        if (!string.IsNullOrEmpty(Token))
        {
            req.Headers.TryAddWithoutValidation("X-MV-Token", Token);
            req.Headers.TryAddWithoutValidation("X-MV-Tenant", Tenant);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        using var resp = await _http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        JsonElement root;
        try { using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body); root = doc.RootElement.Clone(); }
        catch
        {
            throw new InvalidOperationException(resp.IsSuccessStatusCode
                ? "The server returned an unexpected response."
                : $"Server error ({(int)resp.StatusCode}).");
        }
        // There is no "ok" check and no live notification here. The caller must inspect the
        // returned object itself, even on a non-2xx status whose body parsed.
        return root;
    }
}

internal static class J
{
    // Lenient field readers over the loose JSON the server returns.
    public static string S(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined
        ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()) : "";
    /// <summary>
    /// A missing, null, fractional or out-of-range value reads as 0, so 0 cannot be told apart from
    /// absent.
    /// </summary>
    public static int I(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out int s) ? s : 0)) : 0;
    // Parses a number that may arrive as a JSON number or as a string (read with the invariant culture).
    public static double D(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double n) ? n : (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s) ? s : 0d)) : 0d;
    /// <summary>
    /// Only true, "1", "true" or "True" read as true; a missing field, false, "yes" or 2 read as
    /// false.
    /// </summary>
    public static bool B(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) &&
        (v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && (v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString()) is "1" or "true" or "True"));
    public static List<JsonElement> List(JsonElement e, string name)
    {
        var output = new List<JsonElement>();
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array)
            foreach (var item in v.EnumerateArray()) output.Add(item);
        return output;
    }
    public static List<string> Strings(JsonElement e, string name)
    { var o = new List<string>(); foreach (var x in List(e, name)) o.Add(x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()); return o; }
    /// <summary>
    /// Entries that are neither a number nor a numeric string are dropped, so the result can be
    /// shorter than the array.
    /// </summary>
    public static List<double> Doubles(JsonElement e, string name)
    { var o = new List<double>(); foreach (var x in List(e, name)) { if (x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out double n)) o.Add(n); else if (x.ValueKind == JsonValueKind.String && double.TryParse(x.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double s)) o.Add(s); } return o; }
    /// <summary>
    /// Non-array rows are skipped; non-string cells keep their raw JSON text.
    /// </summary>
    public static List<string[]> Rows(JsonElement e)
    { var o = new List<string[]>(); foreach (var row in List(e, "rows")) if (row.ValueKind == JsonValueKind.Array) { var cells = new List<string>(); foreach (var c in row.EnumerateArray()) cells.Add(c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.ToString()); o.Add(cells.ToArray()); } return o; }
}
