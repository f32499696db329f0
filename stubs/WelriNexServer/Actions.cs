// The stand-in server's desktop_api.php actions, one handler each, computed from the store.
// This file holds the frame every screen needs; each area adds its own actions beside it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WelriNexServer;

/// <summary>One request as a handler sees it.</summary>
public sealed record Call(Store Store, JsonObject Req, Session? Session, string Method, string Query, string Path = "")
{
    public string Str(string key) => Req[key] switch
    {
        null => "",
        JsonValue v when v.TryGetValue(out string? s) => s.Trim(),
        JsonNode n => n.ToJsonString(),
    };

    public long Long(string key) => long.TryParse(Str(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    public JsonObject Obj(string key) => Req[key] as JsonObject ?? new JsonObject();

    public static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

public static partial class Actions
{
    /// <summary>Actions that answer without a signed-in session.</summary>
    public static readonly HashSet<string> Open = ["login"];

    public static readonly Dictionary<string, Func<Call, JsonObject>> All = new()
    {
        ["login"] = Login,
        ["logout"] = c => { c.Store.Close(c.Session!.Token); return new JsonObject(); },
        ["shell"] = Shell,
        ["live"] = _ => new JsonObject(),
        ["screen"] = Screen,
        ["settings_page"] = SettingsPage,
        ["settings_save"] = SettingsSave,
        ["notifications"] = c => new JsonObject { ["items"] = new JsonArray(c.Store.Rows("notifications").Select(n => (JsonNode)n.DeepClone()).ToArray()) },
    };

    // Each area's file (Actions.<Area>.cs) adds its actions to All here.
    static Actions()
    {
        AddAppointments();
        AddClients();
        AddAdmin();
        AddSales();
        AddMessages();
        AddDispatch();
        AddStaff();
        AddBilling();
        AddBooks();
    }

    public static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))).ToLowerInvariant();

    static bool Admin(JsonObject user) => (string?)user["role"] == "admin";

    static JsonObject Login(Call c)
    {
        if (!string.Equals(c.Str("tenant"), c.Store.Tenant, StringComparison.OrdinalIgnoreCase))
            throw new Refusal(401, "Unknown company code.");
        var user = c.Store.Rows("users").FirstOrDefault(u =>
            string.Equals((string?)u["username"], c.Str("username"), StringComparison.OrdinalIgnoreCase));
        if (user == null || (string?)user["password_sha256"] != Hash((string?)c.Req["password"] ?? ""))
            throw new Refusal(401, "Wrong username or password.");
        var session = c.Store.Open(user);
        var company = c.Store.Company.DeepClone().AsObject();
        company["today"] = Call.Today;
        return new JsonObject
        {
            ["token"] = session.Token,
            ["tenant"] = c.Store.Tenant,
            ["can_backup"] = Admin(user),
            ["user"] = new JsonObject { ["name"] = user["name"]?.DeepClone(), ["username"] = user["username"]?.DeepClone(), ["role"] = user["role"]?.DeepClone() },
            ["company"] = company,
        };
    }

    static bool Unread(JsonObject row) => !(row["is_read"] is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out int n) && n != 0));

    static JsonObject Shell(Call c) => new()
    {
        ["can_backup"] = Admin(c.Session!.User),
        ["logo"] = c.Store.Company["logo"]?.DeepClone() ?? "",
        ["badges"] = new JsonObject
        {
            ["mail"] = c.Store.Rows("mail").Count(m => (string?)m["folder"] == "inbox" && Unread(m)),
            ["messages"] = c.Store.Rows("im_messages").Count(m => (string?)m["direction"] == "in" && Unread(m)),
            ["notifications"] = c.Store.Rows("notifications").Count(Unread),
            ["bookings"] = c.Store.Rows("bookings").Count(b => (string?)b["status"] == "pending"),
        },
    };

    /// <summary>The list screens: which table each shows, its title and columns (the row keys).</summary>
    static readonly Dictionary<string, (string Title, string Table, string[] Keys)> Screens = new()
    {
        ["clients"] = ("Clients", "clients", ["id", "name", "phone", "email", "city", "status"]),
        ["payments"] = ("Payments", "payments", ["id", "date", "client", "method", "amount"]),
        ["invoices"] = ("Invoices", "invoices", ["id", "number", "date", "total", "paid", "status"]),
        ["notifications"] = ("Notifications", "notifications", ["id", "type", "title", "body"]),
        ["staff"] = ("Staff", "staff", ["id", "name", "phone", "email", "role"]),
    };

    static JsonObject Screen(Call c)
    {
        string name = c.Str("screen"), q = c.Str("q");
        var result = new JsonObject { ["screen"] = name, ["title"] = name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : "" };
        // The website desk's offer bar and reviews link, as the company keeps them.
        if (name == "website") foreach (var key in CompanyKeys[^4..]) result[key] = c.Store.Company[key]?.DeepClone();
        // The settings screen's company boxes (MainWindow.SettingsAndPayrollDesks.cs SettingsDesk), one record per box: its label and value.
        if (name == "settings") result["records"] = new JsonArray(CompanyLabels.Zip(CompanyKeys).Select(p => (JsonNode)new JsonObject { ["name"] = p.First, ["note"] = c.Store.Company[p.Second]?.DeepClone() }).ToArray());
        if (!Screens.TryGetValue(name, out var s)) { result["columns"] = new JsonArray(); result["rows"] = new JsonArray(); return result; }
        result["title"] = s.Title;
        result["columns"] = new JsonArray(s.Keys.Select(k => (JsonNode)(char.ToUpperInvariant(k[0]) + k[1..])).ToArray());
        var rows = c.Store.Rows(s.Table)
            .Select(r => s.Keys.Select(k => r[k] is JsonValue v && v.TryGetValue(out string? t) ? t : r[k]?.ToJsonString() ?? "").ToArray())
            .Where(cells => q.Length == 0 || cells.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(c.Long("take") > 0 ? (int)c.Long("take") : int.MaxValue);
        result["rows"] = new JsonArray(rows.Select(cells => (JsonNode)new JsonArray(cells.Select(x => (JsonNode)x).ToArray())).ToArray());
        return result;
    }

    static readonly string[] CompanyKeys = ["name", "phone", "email", "address", "city", "state", "zip", "website", "timezone", "offer_on", "offer_text", "offer_href", "reviews_url"];
    static readonly string[] CompanyLabels = ["Company", "Phone", "Email", "Address", "City", "State", "ZIP", "Website", "Timezone"];

    static JsonObject SettingsSave(Call c)
    {
        foreach (var key in CompanyKeys)
            if (c.Req.ContainsKey(key)) c.Store.Company[key] = c.Req[key]?.DeepClone();
        // The settings screen sends the website as website_url.
        if (c.Req.ContainsKey("website_url")) c.Store.Company["website"] = c.Req["website_url"]?.DeepClone();
        if ((string?)c.Store.Company["name"] is null or "") throw new Refusal(400, "The company needs a name.");
        c.Store.Wrote("settings");
        return new JsonObject();
    }

    /// <summary>A settings page is a record of the settings_pages table (page, slug, kind, title,
    /// blurb, what its editor reads, values). A form page's saves go into its values; any other page's
    /// saves stand over the lists of the same name (rates, duration bands, templates), and its rows
    /// are added, saved (by id), toggled and deleted in place.</summary>
    static JsonObject SettingsPage(Call c)
    {
        string op = c.Str("op"), page = c.Str("page"), slug = c.Str("slug");
        var data = c.Obj("data");
        if (op == "search")
        {
            string q = (string?)data["q"] ?? "";
            var people = c.Store.Rows("clients")
                .Where(p => q.Length > 0 && ((string?)p["name"] ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(p => (JsonNode)new JsonObject { ["id"] = p["id"]?.DeepClone(), ["name"] = p["name"]?.DeepClone() });
            return new JsonObject { ["people"] = new JsonArray(people.ToArray()) };
        }
        // A page opened with a slug (one email template) is its own record if it has one, else the page's.
        var pages = c.Store.Rows("settings_pages").Where(p => (string?)p["page"] == page).ToList();
        var rec = pages.FirstOrDefault(p => ((string?)p["slug"] ?? "") == slug) ?? pages.FirstOrDefault(p => ((string?)p["slug"] ?? "") == "");
        if (page == "company" && op == "get") return c.Store.Company.DeepClone().AsObject().Also(o => { o["kind"] = "company"; o["title"] = "Company profile"; });
        if (rec == null) throw new Refusal(400, "No such settings page: " + page);
        var values = rec["values"] as JsonObject ?? (JsonObject)(rec["values"] = new JsonObject());
        bool form = (string?)rec["kind"] == "form";
        if (op == "get")
        {
            var r = rec.DeepClone().AsObject();
            if (!form) foreach (var kv in values) r[kv.Key] = kv.Value?.DeepClone();
            return r;
        }
        var rows = rec["rows"] as JsonArray ?? (JsonArray)(rec["rows"] = new JsonArray());
        long id = long.TryParse(data["id"]?.ToString(), out var n) ? n : 0;
        JsonObject Row() => rows.OfType<JsonObject>().FirstOrDefault(r => Store.Id(r) == id) ?? throw new Refusal(400, "That entry is no longer on the page.");
        switch (op)
        {
            case "reset":
            case "restore":
            case "clear":
                values.Clear();
                break;
            case "toggle" when data.ContainsKey("id"):
                Row()["active"] = !((bool?)Row()["active"] ?? true);
                break;
            case "toggle":
                // A notification's email or text switch (the comms page's items).
                foreach (var item in (rec["groups"] as JsonArray ?? []).SelectMany(g => g?["items"] as JsonArray ?? []).OfType<JsonObject>().Where(i => (string?)i["slug"] == (string?)data["slug"]))
                    item[(string?)data["channel"] + "_on"] = data["on"]?.DeepClone();
                break;
            case "add":
            case "upload":
            case "save" when id == 0 && data.ContainsKey("id"):
                var added = data.DeepClone().AsObject();
                added["id"] = rows.OfType<JsonObject>().Select(Store.Id).DefaultIfEmpty(0).Max() + 1;
                added["active"] ??= true;
                // A company document (DoUpload, MainWindow.PortalDocsStripeSaves.cs) is listed by its type, file name and expiry.
                if (op == "upload") (added["type"], added["name"], added["expires"]) = (data["doc_type"]?.DeepClone(), data["filename"]?.DeepClone(), data["expires_on"]?.DeepClone());
                rows.Add(added);
                break;
            case "save" when id > 0:
                foreach (var kv in data) Row()[kv.Key] = kv.Value?.DeepClone();
                break;
            case "delete":
                rows.Remove(Row());
                break;
            case "brand_colors_save":
                // A colour page's items, by key (MainWindow.SettingsPageForms.cs ColorSettings).
                foreach (var item in (rec["items"] as JsonArray ?? []).OfType<JsonObject>())
                    if (c.Obj("colors")[(string?)item["key"] ?? ""] is JsonNode color) item["color"] = color.DeepClone();
                break;
            case "save" when data.ContainsKey("kind"):
                // One band of the commercial rates (RateSettings): the first row of its kind.
                var bands = (values[(string?)data["kind"] ?? ""] ?? rec[(string?)data["kind"] ?? ""])?.DeepClone() as JsonArray ?? [];
                var band = new JsonObject { ["sqft_min"] = data["from"]?.DeepClone(), ["sqft_max"] = data["to"]?.DeepClone(), ["rate_per_sqft"] = data["rate"]?.DeepClone(), ["flat_fee"] = data["minimum"]?.DeepClone() };
                if (bands.Count > 0) bands[0] = band; else bands.Add(band);
                values[(string?)data["kind"] ?? ""] = bands;
                break;
            default:
                foreach (var kv in data) values[kv.Key] = kv.Value?.DeepClone();
                break;
        }
        c.Store.Wrote("settings");
        return new JsonObject { ["slug"] = slug };
    }

    static T Also<T>(this T x, Action<T> f) { f(x); return x; }

    /// <summary>The sites a review request offers: the active review links the business keeps (Settings, Review links).</summary>
    static JsonArray ReviewSites(Store s) => new(s.Rows("settings_pages").Where(p => (string?)p["page"] == "review_links")
        .SelectMany(p => p["rows"] as JsonArray ?? []).OfType<JsonObject>().Where(r => (bool?)r["active"] ?? true).Select(r => (JsonNode)r.DeepClone()).ToArray());
}

/// <summary>The app host's own routes (posted with MvApi.PostApp), by path.</summary>
public static partial class Routes
{
    public static readonly Dictionary<string, Func<Call, JsonObject>> All = new();

    // Each area's file adds its routes to All here.
    static Routes()
    {
        AddAppointments();
        AddClients();
        AddAdmin();
        AddDispatch();
        AddStaff();
        AddBooks();
        AddBilling();
        AddMessages();
    }
}
