using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("WelriNex.Tests")]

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
    /// <summary><see cref="Base"/> without the trailing slash, for pages opened on the server.</summary>
    public static string BaseUrl => Base.TrimEnd('/');
    /// <summary>The server's base URL, ending in "/": the WELRINEX_API setting (a stand-in server for runs
    /// and tests), else the host of <see cref="Endpoint"/>. Read on every call so a changed setting applies.</summary>
    public static string Base => Environment.GetEnvironmentVariable("WELRINEX_API") is { Length: > 0 } b ? b.TrimEnd('/') + "/" : Endpoint[..^"desktop_api.php".Length];
    /// <summary>
    /// Two clients are kept so the longer 130s timeout applies only to calls made deliberately
    /// through CallSlow; everything else is bounded at 45s.
    /// </summary>
    private readonly HttpClient _http = Client(45);
    private readonly HttpClient _slow = Client(130);

    public MvApi() => _current = this;

    private static MvApi? _current;
    /// <summary>The client made last (the main window's); the static helpers that stand in for older
    /// server helpers go through it, so they carry the signed-in token and tenant.</summary>
    public static MvApi Current => _current ??= new MvApi();

    /// <summary>A caller's body as desktop_api keys: a dictionary as it is, a JSON text or any other
    /// object (anonymous, JsonObject, a form record) by its JSON properties.</summary>
    public static Dictionary<string, object?> Keys(object? body) => body switch
    {
        null => new(),
        Dictionary<string, object?> d => new(d),
        string json => JsonSerializer.Deserialize<Dictionary<string, object?>>(string.IsNullOrWhiteSpace(json) ? "{}" : json) ?? new(),
        _ => JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(body)) ?? new()
    };

    public string Token { get; set; } = "";
    public string Tenant { get; set; } = "";

    // Self-session marker for the live-update firehose. _selfLive counts self-writes in flight, while
    // LiveHeld keeps an older response from clearing a local hold that was armed by an in-flight mutation.
    private int _selfLive;
    private long _liveHoldUntil;

    private static HttpClient Client(int seconds) => new(new SocketsHttpHandler
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    }) { Timeout = TimeSpan.FromSeconds(seconds), BaseAddress = new Uri(Base) };

    /// <summary>The ordinary client, for fragments that build their own requests to this host
    /// (relative paths resolve against <see cref="Base"/>).</summary>
    public HttpClient Http => _http;

    /// <summary>Called whenever ANY request returns a live moment -- including sign-in and the loop's
    /// presence ping. Without this the number the client carries only moved when a load asked for it,
    /// so another session's change appeared on the next manual refresh at best; now every answer is
    /// what a shared-database reader would call looking again.</summary>
    public event Action<string, long, string, bool, string>? LiveSeen;

    public Task<JsonElement> Call(string action, Dictionary<string, object?>? extra = null, CancellationToken ct = default)
        => Send(_http, action, extra, ct);

    // The collections desk's calls. The token they are handed is this client's own, which every call
    // already carries.
    public Task<JsonElement> GenerateCollectionInvoiceAsync(string token, int appointmentId)
        => Call("collections", new() { ["op"] = "gen_invoice", ["appointment_id"] = appointmentId });
    public Task<JsonElement> BillingInvoiceAsync(string token, int id) => Call("invoice_open", new() { ["id"] = id });
    public Task<JsonElement> ArchiveInvoiceAsync(string token, int id) => Call("invoice_pay", new() { ["do"] = "archive", ["id"] = id });
    public Task<JsonElement> PacketsAsync(string token) => Call("packet", new() { ["op"] = "list" });

    public Task<JsonElement> PilotOpsReportAsync(string slug) => Call("report", new() { ["slug"] = slug });
    public Task<JsonElement> ReviewsQueueAsync() => Call("review", new() { ["op"] = "list" });

    /// <summary>A call whose refusal is an answer, not a fault: ok is false (and data empty) when the
    /// server refused.</summary>
    public async Task<(bool ok, JsonElement data)> PostOk(string action, Dictionary<string, object?> extra)
    {
        try { return (true, await Call(action, extra)); }
        catch (MvAuthException) { return (false, default); }
    }

    // The client-portal REST routes (/api/client/v1/...) some panes were written against, onto the
    // actions that do those jobs; a route that no action does is kept and goes to the same host.
    public Task<JsonElement> GetAsync(string path) => path.EndsWith("/notifications") ? Call("notifications") : GetApp(path);
    public Task<JsonElement> PostJsonStr(string path, string json) => PostAsync(path, json);
    public Task<JsonElement> PostAsync(string path, object? body)
    {
        var keys = Keys(body);
        switch (path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            case [.., "bookings", var id, var op and ("approve" or "decline")]:
                keys["op"] = op; keys["id"] = id;
                return Call("booking_decide", keys);
            case [.., "notifications", var id, "read"]:
                keys["id"] = id;
                return Call("notification_read", keys);
            case [.., "notifications", "readall"]:
                return Call("notification_read", keys);
            case [.., "notifications", "delete"]:
                return Call("notification_delete", keys);
        }
        return PostApp(path, keys);
    }

    /// <summary>A record written REST-style: a client ("/api/clients/{id}") is client_save with the id
    /// and the fields as they are; any other path is PUT to the same host.</summary>
    public Task<JsonElement> Put(string path, object fields)
    {
        var keys = Keys(fields);
        if (!path.StartsWith("/api/clients/")) return SendApp(HttpMethod.Put, path, keys, default);
        keys["id"] = path.TrimEnd('/').Split('/')[^1];
        return Call("client_save", keys);
    }

    /// <summary>The SQL backup's company count ("select"), below 0 when no backup drive is set. No
    /// desktop_api action does this job, so it keeps its own route on the app host.</summary>
    public async Task<int> RunPayroll(string act)
    {
        var r = await PostApp("run_payroll", new() { ["act"] = act });
        return r.TryGetProperty("count", out _) ? JsonFields.I(r, "count") : -1;
    }

    // Mail files are saved where the other server PDFs go (%TEMP%/WelriNexPdf), under a safe name.
    static string PdfPath(string name)
    {
        var dir = Path.Combine(Path.GetTempPath(), "WelriNexPdf");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9._-]", "_"));
    }

    /// <summary>Where a message's PDF is written (the caller renders it there).</summary>
    public Task<string> ExportMessage(int id) => Task.FromResult(PdfPath($"mail-{id}.pdf"));

    /// <summary>Fetches one attachment (mail_file get) to a local file and gives its path; the
    /// server's file name wins over the listed one.</summary>
    public async Task<string> DownloadMailAttachment(int id, string name)
    {
        var r = await Call("mail_file", new() { ["op"] = "get", ["id"] = id });
        string file = JsonFields.S(r, "filename");
        string path = PdfPath(file.Length > 0 ? file : name.Length > 0 ? name : "attachment");
        await File.WriteAllBytesAsync(path, Convert.FromBase64String(JsonFields.S(r, "pdf_base64")));
        return path;
    }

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
        using var req = new HttpRequestMessage(HttpMethod.Post, Base + "desktop_api.php");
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
    public Task<JsonElement> PostApp(string path, Dictionary<string, object?> payload, CancellationToken ct = default)
        => SendApp(HttpMethod.Post, path, payload, ct);

    /// <summary>GET on the same host and client, for the app host's routes that only read (path may carry a query).</summary>
    public Task<JsonElement> GetApp(string path, CancellationToken ct = default) => SendApp(HttpMethod.Get, path, null, ct);

    private async Task<JsonElement> SendApp(HttpMethod method, string path, Dictionary<string, object?>? payload, CancellationToken ct)
    {
        // The leading slash is trimmed so "/x" and "x" build the same URL without a double slash.
        string url = Base + path.TrimStart('/');
        using var req = new HttpRequestMessage(method, url);
        if (payload != null) req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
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

/// <summary>
/// The server helper that older fragments call as <c>Api.X</c>. Each member is a thin call onto
/// <see cref="MvApi.Current"/>: the desktop_api action that does the same job elsewhere in the app, or,
/// where no action does, the route the caller names on the same host (PostApp / GetApp). The keys the
/// callers send and read pass through as they are.
/// </summary>
public static class Api
{
    static MvApi M => MvApi.Current;

    // The job a route (or a route's verb) does, as the desktop_api action and op that do it elsewhere.
    static readonly Dictionary<string, (string Action, string? Op)> Jobs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["/office/customer"] = ("client_save", null),
        ["/office/invoice_pay"] = ("invoice_pay", null),
        ["/office/credit"] = ("client_credit", null),
        ["/planedge/backup/backup"] = ("backup_run", null),
        ["/planedge/backup/restore"] = ("backup_restore", null),
        ["/planedge/backup/start"] = ("backup_restore", null),
        ["dispatch_jobs"] = ("dispatch", "day"),
        ["competition.php"] = ("competition_research", "search"),
        ["giftcards.php"] = ("gift", null),
        ["save_company_profile"] = ("settings_save", null),
        ["save_website_settings"] = ("settings_save", null),
        ["refresh_sms_gateway_status"] = ("sms_check", "ping"),
        ["run_payroll"] = ("payroll", "run"),
        ["payroll_get"] = ("payroll", "get"),
        ["office/sms-monitor"] = ("smsmon", "list"),
    };

    // A body's own "action" verb becomes the op, since "action" names the desktop_api action.
    static Task<JsonElement> Send(string route, Dictionary<string, object?> keys, bool get = false)
    {
        if (!Jobs.TryGetValue(route, out var job))
            return get ? M.GetApp(keys.Count == 0 ? route : route + (route.Contains('?') ? "&" : "?") + Query(keys)) : M.PostApp(route, keys);
        if (keys.Remove("action", out var verb)) keys["op"] = verb;
        if (job.Op != null) keys["op"] = job.Op;
        return M.Call(job.Action, keys);
    }

    static string Query(Dictionary<string, object?> keys)
        => string.Join("&", keys.Select(kv => Enc(kv.Key) + "=" + Enc($"{kv.Value}")));

    // "verb&k=v&..." (the file routes' query form): the verb, then the pairs as keys.
    static (string Verb, Dictionary<string, object?> Keys) Verb(string query)
    {
        var parts = query.Split('&');
        var keys = new Dictionary<string, object?>();
        foreach (var p in parts.Skip(1))
        {
            int eq = p.IndexOf('=');
            if (eq > 0) keys[Uri.UnescapeDataString(p[..eq])] = Uri.UnescapeDataString(p[(eq + 1)..]);
        }
        return (parts[0], keys);
    }

    static async Task<(JsonElement? data, string? err)> Tried(Func<Task<JsonElement>> call)
    {
        try { return (await call(), null); }
        catch (Exception e) { return (null, e.Message); }
    }

    /// <summary>The host's base address without the trailing slash, for pages opened in the browser.</summary>
    public static string BaseUrl => MvApi.BaseUrl;
    public static string Stamp => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
    public static string Enc(string? s) => Uri.EscapeDataString(s ?? "");
    public static string Str(JsonElement e, string name) => JsonFields.S(e, name);
    /// <summary>A company-local date as the server draws it (yyyy/MM/dd), as opposed to a wire date.</summary>
    public static bool Local(string? date) => DateTime.TryParseExact(date, "yyyy/M/d", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// <summary>The reply, or null with the refusal's status when the server refused.</summary>
    public static async Task<ApiReply> PostAsync(string path, object? body)
    {
        var keys = MvApi.Keys(body);
        try
        {
            // The delete route previews with an empty confirm and deletes with "D".
            return new(await (path == "/office/customer_delete"
                ? M.Call($"{keys.GetValueOrDefault("confirm")}" == "D" ? "client_delete" : "client_delete_preview", keys)
                : Send(path, keys)), 200);
        }
        catch (MvAuthException e) { return new(null, e.Status); }
    }

    public static Task<JsonElement> Post(string route, object? body) => Send(route, MvApi.Keys(body));
    public static Task<JsonElement> Get(string path) => M.GetApp(path);
    public static Task<JsonElement> Call(string method, string path)
        => method.Equals("GET", StringComparison.OrdinalIgnoreCase) ? M.GetApp(path) : M.PostApp(path, new());

    /// <summary>A file route with a verb query ("dispatch_jobs&amp;date=..."): the verb's action where one does
    /// the job, else the file itself on the host. Failures come back as err.</summary>
    public static Task<(JsonElement? data, string? err)> Get(string file, string query)
    {
        var (verb, keys) = Verb(query);
        return Tried(() => Jobs.ContainsKey(verb) ? Send(verb, keys) : M.GetApp(file + "?action=" + query));
    }

    public static Task<(JsonElement? data, string? err)> Post(string file, string query, System.Text.Json.Nodes.JsonObject body)
    {
        var (verb, keys) = Verb(query);
        foreach (var kv in MvApi.Keys(body)) keys[kv.Key] = kv.Value;
        return Tried(() => Jobs.ContainsKey(verb) ? Send(verb, keys) : M.PostApp(file + "?action=" + query, MvApi.Keys(body)));
    }

    public static async Task<JsonElement?> Get(string file, Dictionary<string, string?> query, IProgress<double>? progress = null)
    {
        var r = await Send(file, query.ToDictionary(kv => kv.Key, kv => (object?)kv.Value), get: true);
        progress?.Report(1);
        return r;
    }

    public static async Task<JsonElement?> Post(string file, Dictionary<string, string?> body)
        => await Send(file, body.ToDictionary(kv => kv.Key, kv => (object?)kv.Value));

    public static Task<JsonElement> Client(int id) => M.Call("client_open", new() { ["id"] = id });

    /// <summary>A board flag; true when the host took it.</summary>
    public static async Task<bool> Act(string name, object? body) => JsonFields.B(await M.PostApp(name, MvApi.Keys(body)), "ok");

    /// <summary>"report.X" is the report action's slug X.</summary>
    public static Task<JsonElement> Data(string name, object? body)
    {
        var keys = MvApi.Keys(body);
        if (!name.StartsWith("report.")) return M.PostApp(name, keys);
        keys["slug"] = name["report.".Length..];
        return M.Call("report", keys);
    }

    /// <summary>Prints a local file as the export picker does: the "printto" verb to the named printer,
    /// or "print" (the Windows print flow) with none; if printing cannot start, the file is opened.</summary>
    public static void OpenPath(string path, string? printer)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true, Verb = printer == null ? "print" : "printto" };
            if (printer != null) psi.Arguments = "\"" + printer.Replace("\"", "") + "\"";
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch (Exception) { }
        }
    }

    /// <summary>The largest download the updater takes as a build.</summary>
    public const long MaxPortableExeBytes = 512L * 1024 * 1024;

    /// <summary>The update feed (MainWindow.UpdateFeed): channel, version as the build, notes and the
    /// download url; all empty when the feed cannot be read, which callers show as "could not check".</summary>
    public static async Task<(string channel, string build, string notes, string url)> CheckUpdate()
    {
        try
        {
            using var doc = JsonDocument.Parse(await M.Http.GetStringAsync(MainWindow.UpdateFeed + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            var r = doc.RootElement;
            return (JsonFields.S(r, "channel"), JsonFields.S(r, "version"), JsonFields.S(r, "notes"), JsonFields.S(r, "url"));
        }
        catch (Exception) { return ("", "", "", ""); }
    }

    public static Task<JsonElement> Weather(string start, string end) => M.Call("weather_range", new() { ["start"] = start, ["end"] = end });
    public static Task<JsonElement> WeatherHours(string start, string end) => M.Call("weather_day", new() { ["date"] = start, ["end"] = end });

    public static async Task<JsonElement?> ScreenAsync(string name, string? hint)
    {
        var keys = new Dictionary<string, object?> { ["screen"] = name };
        if (hint != null) keys["date"] = hint;
        return await M.Call("screen", keys);
    }

    // The client notification choices (client_notify): the client id is the route's /clients/{id} segment.
    static int ClientId(string url)
    {
        var seg = new Uri(url).AbsolutePath.Split('/');
        int at = Array.IndexOf(seg, "clients");
        return at >= 0 && at + 1 < seg.Length && int.TryParse(seg[at + 1], out int id) ? id : 0;
    }

    static async Task<JsonElement?> Notify(string op, int clientId, object? body)
    {
        var keys = MvApi.Keys(body);
        keys["op"] = op;
        keys["client_id"] = clientId;
        return await M.Call("client_notify", keys);
    }

    public static Task<JsonElement?> PatchAsync(string url, string json) => Notify("save", ClientId(url), json);
    public static Task<JsonElement?> PutAsync(string url, string json) => Notify(url.EndsWith("/email-prefs") ? "email_set" : "sms_set", ClientId(url), json);
    public static Task<JsonElement?> GetTextPrefsAsync(int id) => Notify("get", id, null);

    public static async Task<(bool ok, JsonElement val, string msg)> GetJsonAsync(string path, params (string Key, string Value)[] query)
    {
        try { return (true, await Send(path, query.ToDictionary(q => q.Key, q => (object?)q.Value), get: true), ""); }
        catch (Exception e) { return (false, default, e.Message); }
    }
}

public partial class App
{
    /// <summary>The server client the main window signed in with.</summary>
    public static MvApi? Api => MvApi.Current;
}

/// <summary>The signed-in session: its token, and the client that carries it.</summary>
internal static class Session
{
    public static string Token => MvApi.Current.Token;
    public static MvApi Http => MvApi.Current;
}

/// <summary>What Api.PostAsync hands back: the reply (null when the server refused) and the HTTP status.
/// Callers that read a response message get one built from the two.</summary>
public sealed record ApiReply(JsonElement? data, int status)
{
    public static implicit operator HttpResponseMessage(ApiReply r)
        => new((HttpStatusCode)r.status) { Content = new StringContent(r.data?.GetRawText() ?? "") };
}

internal static class JsonFields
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

    // The older fragments' names for the same readers.
    public static List<JsonElement> A(JsonElement e, string name) => List(e, name);
    public static List<JsonElement> Arr(JsonElement e, string name) => List(e, name);
    public static List<JsonElement> Items(JsonElement e, string name) => List(e, name);
    public static int Int(JsonElement e, string name) => I(e, name);
    public static int Num(JsonElement e, string name) => I(e, name);
    public static double N(JsonElement e, string name) => D(e, name);
    public static bool Bool(JsonElement e, string name) => B(e, name);
    public static bool Flag(JsonElement e, string name) => B(e, name);
    public static string Get(JsonElement e, string name) => S(e, name);
    public static string Prop(JsonElement e, string name) => S(e, name);
    public static JsonElement P(JsonElement e, string name) => O(e, name);
    public static JsonElement Q(JsonElement e, string name) => O(e, name);
    public static JsonElement Element(JsonElement e, string name) => O(e, name);
    public static JsonElement GetObj(JsonElement e, string name) => O(e, name);

    /// <summary>
    /// A field that reads as "" (missing, null or an empty string) gives the fallback.
    /// </summary>
    public static string S(JsonElement e, string name, string fallback) => S(e, name) is { Length: > 0 } s ? s : fallback;
    // The availability editor reads a JsonObject; it is read by the same rules as an element.
    public static string S(System.Text.Json.Nodes.JsonNode? n, string name, string fallback)
        => S(n is System.Text.Json.Nodes.JsonObject o ? JsonSerializer.SerializeToElement(o) : default, name, fallback);
    /// <summary>
    /// A field that reads as 0 gives the fallback (or the other field's value).
    /// </summary>
    public static int I(JsonElement e, string name, int fallback) => I(e, name) is int n && n != 0 ? n : fallback;
    public static int I(JsonElement e, string name, string other) => I(e, name, I(e, other));
    public static double N(JsonElement e, string name, double fallback) => D(e, name) is double n && n != 0 ? n : fallback;
    /// <summary>
    /// Only a missing or null field gives the fallback; any other value reads as B does.
    /// </summary>
    public static bool B(JsonElement e, string name, bool fallback) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined
        ? B(e, name) : fallback;
    public static bool Bool(JsonElement e, string name, bool fallback) => B(e, name, fallback);
    /// <summary>
    /// Like I, for ids and sizes past int: a missing, null, fractional or out-of-range value reads as 0.
    /// </summary>
    public static long L(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        ? (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out long s) ? s : 0L)) : 0L;
    // A money amount as decimal; NaN, infinity or a value past decimal's range reads as 0.
    public static decimal F(double x) => double.IsFinite(x) && Math.Abs(x) < (double)decimal.MaxValue ? (decimal)x : 0m;
    public static bool Has(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out _);
    /// <summary>
    /// The field as it is (any kind); a missing field, or a non-object e, gives default (ValueKind Undefined).
    /// </summary>
    public static JsonElement O(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    public static JsonValueKind O(JsonElement e) => e.ValueKind;
    // The item at index; default when e is no array or the index is outside it.
    public static JsonElement EL(JsonElement e, int index) => e.ValueKind == JsonValueKind.Array && index >= 0 && index < e.GetArrayLength() ? e[index] : default;
    /// <summary>
    /// The field, or null when it is missing (a null field is still found).
    /// </summary>
    public static JsonElement? Find(JsonElement? e, string name) => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) ? v : null;
    // The first item whose "id" reads as id; default when none does.
    public static JsonElement Find(JsonElement list, int id)
    { if (list.ValueKind == JsonValueKind.Array) foreach (var x in list.EnumerateArray()) if (I(x, "id") == id) return x; return default; }
    public static JsonElement? Labels(JsonElement? e) => Find(e, "labels");
    // A reply that may be absent (null) reads as an empty one.
    public static string S(JsonElement? e, string name) => S(e ?? default, name);
    public static bool Bool(JsonElement? e, string name) => B(e ?? default, name);
    public static bool Has(JsonElement? e, string name) => Has(e ?? default, name);
    public static List<JsonElement> List(JsonElement? e, string name) => List(e ?? default, name);
    // The books panes hand over the parsed document itself; it is read at its root.
    public static string S(JsonDocument d, string name) => S(d.RootElement, name);
    public static JsonElement O(JsonDocument d, string name) => O(d.RootElement, name);
    public static JsonElement EL(JsonDocument d, int index) => EL(d.RootElement, index);
    public static List<JsonElement> List(JsonDocument d, string name) => List(d.RootElement, name);
    /// <summary>
    /// The reply's "data" object when it has one, else the reply itself.
    /// </summary>
    public static JsonElement D(JsonElement e) => O(e, "data") is { ValueKind: JsonValueKind.Object } d ? d : e;
    // Cloned, so the element outlives the parsed document.
    public static JsonElement Parse(string json) { using var doc = JsonDocument.Parse(json); return doc.RootElement.Clone(); }
    // A reply body read as JSON; a body that is not JSON (an error page) gives the empty element.
    public static JsonElement ToJson(this string json) { try { return Parse(json); } catch (JsonException) { return default; } }
    // A field as it stands (absent: the empty element, which is not JSON null), or as text with a fallback.
    public static JsonElement Resolve(this JsonElement e, string name) => O(e, name);
    public static string Resolve(this JsonElement e, string name, string fallback) => S(e, name, fallback);
    // An object's fields as an editable JsonObject (typed as its dictionary, so TryGetValue is open); anything
    // else gives an empty one.
    public static IDictionary<string, System.Text.Json.Nodes.JsonNode?> Obj(JsonElement e)
        => e.ValueKind == JsonValueKind.Object ? System.Text.Json.Nodes.JsonObject.Create(e.Clone()) ?? new() : new();
    public static Dictionary<string, object?> NewBody() => new();
    public static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());
    /// <summary>
    /// A mailto: link for the default mail program; cc is left out when empty. Every part is
    /// percent-encoded except the addresses' "@", which some mail programs do not decode.
    /// </summary>
    public static string DeepLink(string cc, string to, string subject, string body)
        => "mailto:" + Addr(to) + "?" + (string.IsNullOrEmpty(cc) ? "" : "cc=" + Addr(cc) + "&")
            + "subject=" + Uri.EscapeDataString(subject ?? "") + "&body=" + Uri.EscapeDataString(body ?? "");
    static string Addr(string? a) => Uri.EscapeDataString(a ?? "").Replace("%40", "@");
}
