// The stand-in's client and customer-portal actions: the client book (clients_list, customers,
// search_clients), the record sheet (client_open, its tabs computed from the other tables), the
// client's writes (client_save, client_quick, client_property, client_phone, client_notify,
// client_credit, client_email, client_bulk, client_docs, client_delete and its preview), the
// portal logins (portal) and the address pictures (place_thumb).
// A client row keeps its service addresses in "properties" and its extra numbers in "phones" (ids
// unique over all clients), its notification choices in notify_* keys, and in "date" the day it
// was added. Portal logins are the portal_logins table, files the client_docs table (base64).
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Web;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddClients()
    {
        foreach (var kv in Clients.Handlers) All[kv.Key] = kv.Value;
        var settings = All["settings_page"];
        All["settings_page"] = c => c.Str("page") == "portal" && c.Str("op") is "get" or "link" or "toggle" ? Clients.PortalSettings(c, settings) : settings(c);
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class Clients
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["clients_list"] = ClientsList,
            ["customers"] = Customers,
            // The caller reads a bare array, which the frame cannot send (every reply is an object
            // with ok); the hits go under "clients".
            ["search_clients"] = c => new JsonObject { ["clients"] = Arr(Matching(c.Store, c.Str("query")).Take(20).Select(cl => Card(c.Store, cl))) },
            ["client_open"] = OpenClient,
            ["client_save"] = c => { var cl = SaveClient(c, c.Long("id")); return new JsonObject { ["id"] = Store.Id(cl), ["client"] = Card(c.Store, cl) }; },
            ["client_quick"] = Quick,
            ["client_property"] = Property,
            ["client_phone"] = Phone,
            ["client_notify"] = Notify,
            ["client_credit"] = Credit,
            ["client_email"] = c => { var cl = Client(c, "id", "client_id"); cl["email"] = NeedEmail(c.Str("email")); c.Store.Wrote("clients"); return Card(c.Store, cl); },
            ["client_bulk"] = Bulk,
            ["client_docs"] = Docs,
            ["client_delete_preview"] = c => Preview(c.Store, Client(c, "id")),
            ["client_delete"] = DeleteClient,
            ["portal"] = Portal,
            ["place_thumb"] = PlaceThumb,
        };

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // ---------- readers ----------

        static string S(JsonObject? r, string k) => F(r, k);

        internal static long L(JsonObject? r, string k) => long.TryParse(S(r, k), NumberStyles.Integer, IC, out var n) ? n : 0;
        internal static bool Num(string s, out double d) => double.TryParse(s.Trim().TrimStart('$').Replace(",", ""), NumberStyles.Float, IC, out d);
        internal static double D(JsonObject? r, string k) => Num(S(r, k), out var d) ? d : 0;

        internal static bool B(JsonNode? n, bool dflt = false) => n switch
        {
            JsonValue v when v.TryGetValue(out bool b) => b,
            JsonValue v when v.TryGetValue(out double d) => d != 0,
            JsonValue v when v.TryGetValue(out string? s) => s.Trim().ToLowerInvariant() is "1" or "true" or "on" or "yes",
            _ => dflt,
        };

        static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
        static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm", IC);

        static JsonObject Client(Call c, params string[] keys)
        {
            long id = keys.Select(c.Long).FirstOrDefault(n => n > 0);
            if (id <= 0) throw new Refusal(400, "The client id is missing.");
            return c.Store.Find("clients", id) ?? throw new Refusal(404, $"There is no client #{id}.");
        }

        static string Name(JsonObject cl) => $"{S(cl, "first")} {S(cl, "last")}".Trim() is { Length: > 0 } n ? n : S(cl, "name");

        internal static string NeedEmail(string e)
        {
            e = e.Trim();
            int at = e.IndexOf('@');
            if (at < 1 || e.LastIndexOf('.') < at + 2 || e.EndsWith('.') || e.Contains(' ')) throw new Refusal(400, "Enter a valid email address.");
            return e;
        }

        // Records of another table that belong to a client (archived ones are kept for accounting only).
        static IEnumerable<JsonObject> Linked(Store s, string table, long id) => s.Rows(table).Where(r => L(r, "client_id") == id && !B(r["archived"]));

        static IEnumerable<JsonObject> Payments(Store s, JsonObject cl) =>
            s.Rows("payments").Where(p => !B(p["archived"]) && (L(p, "client_id") == Store.Id(cl) || (!p.ContainsKey("client_id") && S(p, "client") == Name(cl))));

        static double Total(JsonObject inv) => D(inv, "total");
        static double Owed(JsonObject inv) => inv.ContainsKey("due") ? D(inv, "due") : Total(inv) - D(inv, inv.ContainsKey("paid") ? "paid" : "amount_paid");
        // A void invoice is owed nothing: it counts in no balance.
        static double Due(JsonObject inv) => Billing.Void(inv) ? 0 : Owed(inv);

        // The list's status words: Active, Lead or Former ("inactive" reads as Former; an active
        // client typed Lead or Former Customer shows as that).
        static string Status(JsonObject cl) => S(cl, "status").ToLowerInvariant() switch
        {
            "" or "active" => S(cl, "type") == "Lead" ? "Lead" : S(cl, "type").StartsWith("Former", StringComparison.OrdinalIgnoreCase) ? "Former" : "Active",
            "lead" => "Lead",
            "inactive" or "former" or "archived" => "Former",
            var x => char.ToUpperInvariant(x[0]) + x[1..],
        };

        static JsonObject Row(Store s, JsonObject cl)
        {
            long id = Store.Id(cl);
            var appts = Linked(s, "appointments", id).Select(a => View(s, a)).ToList();
            var invs = Linked(s, "invoices", id).ToList();
            string today = Call.Today;
            var r = new JsonObject { ["id"] = id, ["name"] = Name(cl) };
            foreach (var k in new[] { "first", "last", "phone", "email", "address", "city", "state", "zip", "type", "marketing_source" }) r[k] = S(cl, k);
            r["status"] = Status(cl);
            r["recurring"] = S(cl, "type").StartsWith("Recurring", StringComparison.OrdinalIgnoreCase) || appts.Any(a => B(a["recurring"]));
            r["unpaid"] = invs.Any(i => Due(i) > 0.009);
            r["paid"] = invs.Any(i => Total(i) > 0 && Owed(i) <= 0.009);
            r["activity"] = appts.Select(a => S(a, "date")).Where(d => d.Length > 0 && string.CompareOrdinal(d, today) <= 0).DefaultIfEmpty(S(cl, "date")).Max() ?? "";
            r["staff"] = Arr(appts.SelectMany(a => S(a, "provider").Split(", ")).Where(n => n is not ("" or "Unassigned")).Distinct().Select(n => (JsonNode?)n));
            return r;
        }

        // The whole client as the forms fill from it: the record, plus the key names other readers use.
        static JsonObject Card(Store s, JsonObject cl)
        {
            var o = cl.DeepClone().AsObject();
            o["name"] = Name(cl);
            o["client_id"] = Store.Id(cl);
            o["first_name"] = S(cl, "first");
            o["last_name"] = S(cl, "last");
            o["beds"] = S(cl, "bedrooms");
            o["detail"] = S(cl, "address_descriptor");
            o["properties"] = Props(cl);
            return o;
        }

        static IEnumerable<JsonObject> Matching(Store s, string q)
        {
            string digits = new(q.Where(char.IsDigit).ToArray());
            return s.Rows("clients").Where(cl => q.Length == 0
                || new[] { Name(cl), S(cl, "email"), S(cl, "address"), S(cl, "city"), S(cl, "zip"), S(cl, "company") }.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase))
                || (digits.Length >= 3 && new string(S(cl, "phone").Where(char.IsDigit).ToArray()).Contains(digits)))
                .OrderBy(Name, StringComparer.OrdinalIgnoreCase);
        }

        // ---------- the client book ----------

        static JsonObject ClientsList(Call c)
        {
            var s = c.Store;
            if (c.Str("view") == "Portal") return PortalList(s, c.Str("q"));
            string letter = c.Str("letter"), status = B(c.Req["leads_only"]) ? "Lead" : c.Str("status"), staff = c.Str("staff"), kind = c.Str("kind"), source = c.Str("source");
            // "kind" carries either a tag (recurring, paid, unpaid) or, from the board, the client type.
            var rows = Matching(s, c.Str("q")).Select(cl => (cl, r: Row(s, cl))).Where(x =>
                (letter.Length == 0 || (S(x.cl, "last").Length > 0 ? S(x.cl, "last") : Name(x.cl)).StartsWith(letter, StringComparison.OrdinalIgnoreCase))
                && (status.Length == 0 || string.Equals(S(x.r, "status"), status, StringComparison.OrdinalIgnoreCase))
                && (staff.Length == 0 || (staff == "Unassigned" ? x.r["staff"]!.AsArray().Count == 0 : x.r["staff"]!.AsArray().Any(n => (string?)n == staff)))
                && (kind.Length == 0 || (kind is "recurring" or "paid" or "unpaid" ? B(x.r[kind]) : string.Equals(S(x.cl, "type"), kind, StringComparison.OrdinalIgnoreCase)))
                && (source.Length == 0 || string.Equals(S(x.cl, "marketing_source"), source, StringComparison.OrdinalIgnoreCase)))
                .Select(x => x.r).ToList();
            int per = c.Long("per") > 0 ? (int)c.Long("per") : 40, pages = Math.Max(1, (rows.Count + per - 1) / per);
            int page = (int)Math.Clamp(c.Long("page"), 1, pages);
            var shown = rows.Skip((page - 1) * per).Take(per).ToList();
            var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            int In(IEnumerable<JsonObject> t, DateTime from) => t.Count(r => DateTime.TryParse(S(r, "date"), IC, DateTimeStyles.None, out var d) && d >= from && d < from.AddMonths(1));
            return new JsonObject
            {
                ["records"] = Arr(shown), ["rows"] = Arr(shown.Select(r => r.DeepClone())),
                ["total"] = rows.Count, ["page"] = page, ["pages"] = pages, ["per"] = per,
                ["from"] = rows.Count == 0 ? 0 : (page - 1) * per + 1, ["to"] = (page - 1) * per + shown.Count,
                ["kpis"] = new JsonObject
                {
                    ["leads"] = In(s.Rows("leads"), month), ["leads_prev"] = In(s.Rows("leads"), month.AddMonths(-1)),
                    ["new_clients"] = In(s.Rows("clients"), month), ["new_clients_prev"] = In(s.Rows("clients"), month.AddMonths(-1)),
                    ["total"] = s.Rows("clients").Count(),
                },
                ["types"] = Words(s, "client_types", "type"),
                ["sources"] = Words(s, "marketing_sources", "marketing_source"),
                ["staff"] = Arr(s.Rows("staff").Where(m => B(m["active"], true)).Select(m => (JsonNode?)S(m, "name"))),
            };
        }

        // The company's list (company settings) followed by any other value the clients carry.
        static JsonArray Words(Store s, string companyKey, string clientKey) =>
            Arr((s.Company[companyKey] as JsonArray ?? new JsonArray()).Select(n => (string?)n ?? "")
                .Concat(s.Rows("clients").Select(cl => S(cl, clientKey))).Where(w => w.Length > 0).Distinct().Select(w => (JsonNode?)w));

        static JsonObject Customers(Call c)
        {
            if (c.Str("op") != "search") throw new Refusal(400, "Unknown customers op: " + c.Str("op"));
            int limit = c.Long("limit") > 0 ? (int)c.Long("limit") : 20;
            // qb_id is the QuickBooks customer id where the client has one, else the client's own id.
            return new JsonObject
            {
                ["customers"] = Arr(Matching(c.Store, c.Str("q")).Take(limit).Select(cl => (JsonNode?)new JsonObject
                {
                    ["id"] = Store.Id(cl), ["full_name"] = Name(cl), ["email"] = S(cl, "email"), ["phone"] = S(cl, "phone"),
                    ["qb_id"] = S(cl, "qb_id").Length > 0 ? S(cl, "qb_id") : Store.Id(cl).ToString(IC),
                })),
            };
        }

        // ---------- the record sheet ----------

        static JsonObject OpenClient(Call c)
        {
            var s = c.Store;
            var cl = Client(c, "id");
            long id = Store.Id(cl);
            var appts = Linked(s, "appointments", id).Select(a => View(s, a)).OrderByDescending(a => S(a, "date") + S(a, "start_hm"), StringComparer.Ordinal).ToList();
            var invs = Linked(s, "invoices", id).OrderByDescending(i => S(i, "date"), StringComparer.Ordinal).Select(i =>
            {
                var v = i.DeepClone().AsObject();
                v["total"] = Total(i).ToString("0.00", IC);
                v["due"] = Math.Round(Due(i), 2);
                v["paid"] = (Total(i) - Owed(i)).ToString("0.00", IC);
                return v;
            }).ToList();
            var credits = Linked(s, "credits", id).ToList();
            var gifts = Linked(s, "gift_cards", id).ToList();
            var card = Card(s, cl);
            card["job_count"] = appts.Count;
            var login = s.Rows("portal_logins").FirstOrDefault(p => L(p, "client_id") == id);
            return new JsonObject
            {
                ["client"] = card,
                ["properties"] = Props(cl),
                ["phones"] = cl["phones"]?.DeepClone() ?? new JsonArray(),
                ["appointments"] = Arr(appts),
                ["invoices"] = Arr(invs),
                ["work_orders"] = Arr(Linked(s, "work_orders", id).Select(w => w.DeepClone())),
                // Estimates under the names the sheet's tab reads, as the estimate list gives them.
                ["estimates"] = Arr(Linked(s, "estimates", id).Select(e => e.DeepClone().AsObject().Also(v =>
                    { v["number"] = S(e, "estimate_number"); v["date"] = S(e, "estimate_date"); v["total"] = Sales.Total(e); }))),
                ["review_links"] = ReviewSites(s),
                ["credits"] = Arr(credits.Select(x => x.DeepClone())),
                ["gifts"] = Arr(gifts.Select(x => x.DeepClone())),
                ["gift_cards"] = Arr(gifts.Select(x => x.DeepClone())),
                ["payments"] = Arr(Payments(s, cl).Select(p => p.DeepClone())),
                ["credit_balance"] = Math.Round(credits.Sum(x => D(x, "amount")), 2),
                ["account_balance"] = Math.Round(invs.Sum(i => D(i, "due")), 2),
                ["portal"] = login == null ? new JsonObject { ["exists"] = false } : PortalView(s, login),
            };
        }

        // ---------- the client's writes ----------

        // Request keys by the client key they fill: first/last come as first_name/last_name or as
        // first/last (the REST-style form); the new-client profile sends source, pickup, returned, bring.
        static readonly (string Key, string[] From)[] Fields =
        [
            ("first", ["first_name", "first"]), ("last", ["last_name", "last"]), ("email", ["email"]), ("phone", ["phone"]),
            ("phone_type", ["phone_type"]), ("address", ["address"]), ("address_descriptor", ["address_descriptor", "descriptor"]),
            ("city", ["city"]), ("state", ["state"]), ("zip", ["zip"]), ("company", ["company"]), ("type", ["type"]),
            ("marketing_source", ["marketing_source", "source"]), ("notes", ["notes"]), ("access", ["access"]),
            ("marketing_notes", ["marketing_notes"]), ("bedrooms", ["bedrooms"]), ("bathrooms", ["bathrooms"]), ("sqft", ["sqft"]),
            ("status", ["status"]),
        ];

        static readonly (string Key, string[] From)[] Flags =
        [
            ("pickup_keys", ["pickup_keys", "pickup"]), ("return_keys", ["return_keys", "returned"]), ("bring_keys", ["bring_keys", "bring"]),
            ("notify_email", ["notify_email"]), ("notify_sms", ["notify_sms"]), ("notify_retention", ["notify_retention"]),
        ];

        /// <summary>Writes what the request carries onto the client (a new one when id is 0); keys
        /// the request leaves out keep their values, so partial saves (the marketing tab) work.</summary>
        static JsonObject SaveClient(Call c, long id)
        {
            var s = c.Store;
            var old = id > 0 ? s.Find("clients", id) ?? throw new Refusal(404, $"There is no client #{id}.") : null;
            var cl = old?.DeepClone().AsObject() ?? new JsonObject { ["status"] = "active", ["date"] = Call.Today, ["properties"] = new JsonArray(), ["phones"] = new JsonArray() };
            foreach (var (key, from) in Fields)
                if (from.FirstOrDefault(c.Req.ContainsKey) is { } k) cl[key] = c.Str(k);
            foreach (var (key, from) in Flags)
                if (from.FirstOrDefault(c.Req.ContainsKey) is { } k) cl[key] = B(c.Req[k]);
            foreach (var k in new[] { "pictures", "photos" })
                if (c.Req[k] is JsonArray a) cl[k] = a.DeepClone();
            // The profile form's phones[]{number,label}: the first is the main number, the rest are extra.
            var more = (c.Req["phones"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(p => S(p, "number").Trim().Length > 0).ToList();
            if (more.Count > 0 && !c.Req.ContainsKey("phone")) { cl["phone"] = S(more[0], "number").Trim(); cl["phone_type"] = S(more[0], "label"); more.RemoveAt(0); }
            // Name falls back to the stored name; a form that sends first and last empty still means no name.
            if (Name(cl).Length == 0 || (new[] { "first_name", "first", "last_name", "last" }.Any(c.Req.ContainsKey) && (S(cl, "first") + S(cl, "last")).Trim().Length == 0))
                throw new Refusal(400, "Enter the client's first or last name.");
            if (S(cl, "email").Length > 0) cl["email"] = NeedEmail(S(cl, "email"));
            cl["name"] = Name(cl);
            var phones = cl["phones"] as JsonArray ?? (JsonArray)(cl["phones"] = new JsonArray());
            foreach (var p in more) phones.Add(new JsonObject { ["id"] = NextSub(s, "phones", phones), ["phone"] = S(p, "number").Trim(), ["phone_type"] = S(p, "label") });
            if (c.Req.ContainsKey("address") && S(cl, "address").Length > 0)
            {
                // The client's address is its primary service address.
                var props = cl["properties"] as JsonArray ?? (JsonArray)(cl["properties"] = new JsonArray());
                var primary = props.OfType<JsonObject>().FirstOrDefault(p => B(p["primary"])) ?? props.OfType<JsonObject>().FirstOrDefault();
                if (primary == null) props.Add(primary = new JsonObject { ["id"] = NextSub(s, "properties", props), ["label"] = "Primary", ["primary"] = true });
                foreach (var k in new[] { "address", "city", "state", "zip" }) primary[k] = S(cl, k);
                if (c.Req.ContainsKey("access")) primary["access_details"] = S(cl, "access");
                foreach (var k in new[] { "bedrooms", "bathrooms", "sqft" }) if (c.Req.ContainsKey(k)) primary[k] = S(cl, k);
            }
            if (old == null) return s.Insert("clients", cl);
            foreach (var k in cl.Select(kv => kv.Key).ToList()) old[k] = cl[k]?.DeepClone();
            s.Wrote("clients");
            return old;
        }

        // The next id of a list held inside client rows (properties, phones): unique over all clients.
        static long NextSub(Store s, string key, JsonArray? extra = null) =>
            s.Rows("clients").SelectMany(cl => (cl[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                .Concat((extra ?? new JsonArray()).OfType<JsonObject>()).Select(Store.Id).DefaultIfEmpty(0).Max() + 1;

        static JsonObject Quick(Call c)
        {
            var appt = c.Long("appointment_id") > 0 ? c.Store.Find("appointments", c.Long("appointment_id")) ?? throw new Refusal(404, "That appointment is gone.") : null;
            var cl = SaveClient(c, 0);
            if (appt != null) { appt["client_id"] = Store.Id(cl); c.Store.Wrote("appointments"); }
            return Card(c.Store, cl);
        }

        static JsonArray Props(JsonObject cl) => Arr((cl["properties"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(p =>
        {
            var v = p.DeepClone().AsObject();
            v["primary"] = B(p["primary"]);
            v["is_primary"] = B(p["primary"]);
            v["access"] = S(p, "access_details");
            v["beds"] = S(p, "bedrooms");
            return v;
        }));

        static JsonObject Property(Call c)
        {
            var s = c.Store;
            var cl = Client(c, "client_id");
            var props = cl["properties"] as JsonArray ?? (JsonArray)(cl["properties"] = new JsonArray());
            string op = c.Str("op");
            JsonObject Pick() => props.OfType<JsonObject>().FirstOrDefault(p => Store.Id(p) == c.Long("property_id")) ?? throw new Refusal(404, "That property is gone.");
            void MakePrimary(JsonObject p)
            {
                foreach (var o in props.OfType<JsonObject>()) o["primary"] = ReferenceEquals(o, p);
                foreach (var k in new[] { "address", "city", "state", "zip" }) cl[k] = S(p, k);
                cl["access"] = S(p, "access_details");
            }
            switch (op)
            {
                case "list":
                    return new JsonObject { ["properties"] = Props(cl) };
                case "save":
                {
                    if (c.Str("address").Length == 0) throw new Refusal(400, "The address is required.");
                    var p = c.Long("property_id") > 0 ? Pick() : null;
                    if (p == null) props.Add(p = new JsonObject { ["id"] = NextSub(s, "properties"), ["primary"] = props.Count == 0 });
                    foreach (var k in new[] { "label", "address", "city", "state", "zip", "access_details", "bedrooms", "bathrooms", "sqft" })
                        if (c.Req.ContainsKey(k)) p[k] = c.Str(k);
                    if (B(p["primary"])) MakePrimary(p);
                    break;
                }
                case "primary":
                    MakePrimary(Pick());
                    break;
                case "delete":
                {
                    var p = Pick();
                    props.Remove(p);
                    if (B(p["primary"]) && props.OfType<JsonObject>().FirstOrDefault() is { } next) MakePrimary(next);
                    break;
                }
                default:
                    throw new Refusal(400, "Unknown client_property op: " + op);
            }
            s.Wrote("clients");
            return new JsonObject { ["properties"] = Props(cl) };
        }

        static JsonObject Phone(Call c)
        {
            var cl = Client(c, "client_id");
            var phones = cl["phones"] as JsonArray ?? (JsonArray)(cl["phones"] = new JsonArray());
            switch (c.Str("op"))
            {
                case "save":
                    if (c.Str("phone").Count(char.IsDigit) < 7) throw new Refusal(400, "Enter a phone number.");
                    phones.Add(new JsonObject { ["id"] = NextSub(c.Store, "phones"), ["phone"] = c.Str("phone"), ["phone_type"] = c.Str("phone_type").Length > 0 ? c.Str("phone_type") : "Mobile" });
                    break;
                case "delete":
                    if (!phones.Remove(phones.OfType<JsonObject>().FirstOrDefault(p => Store.Id(p) == c.Long("phone_id")))) throw new Refusal(404, "That phone number is gone.");
                    break;
                default:
                    throw new Refusal(400, "Unknown client_phone op: " + c.Str("op"));
            }
            c.Store.Wrote("clients");
            return new JsonObject { ["phones"] = phones.DeepClone() };
        }

        // The customer notifications come from the sms_notifications table (slug, group, title,
        // blurb, freq, on, email: the company's defaults); a client's own choices override them.
        static JsonObject Notify(Call c)
        {
            var s = c.Store;
            var cl = Client(c, "client_id", "id");
            string op = c.Str("op");
            if (op is not ("get" or "save" or "email_set" or "sms_set")) throw new Refusal(400, "Unknown client_notify op: " + op);
            if (op != "get")
            {
                foreach (var k in new[] { "notify_email", "notify_sms", "notify_retention" })
                    if (c.Req.ContainsKey(k)) cl[k] = B(c.Req[k]);
                // The per-notification switch: slug and on (the REST-style form sends survey and active).
                string slug = c.Str("slug").Length > 0 ? c.Str("slug") : c.Str("survey");
                if (op != "save" && slug.Length > 0)
                {
                    if (!s.Rows("sms_notifications").Any(n => S(n, "slug") == slug)) throw new Refusal(400, "Unknown notification: " + slug);
                    var on = c.Req["on"] ?? c.Req["active"] ?? throw new Refusal(400, "Say whether the notification is on.");
                    string key = op == "email_set" ? "notify_email_slugs" : "notify_sms_slugs";
                    var map = cl[key] as JsonObject ?? (JsonObject)(cl[key] = new JsonObject());
                    map[slug] = B(on);
                }
                s.Wrote("clients");
            }
            bool Own(string key, JsonObject n, string field, out bool v)
            {
                bool dflt = B(n[field], field == "on");
                v = (cl[key] as JsonObject)?[S(n, "slug")] is JsonNode x ? B(x) : dflt;
                return v != dflt;
            }
            var items = s.Rows("sms_notifications").Select(n =>
            {
                bool custom = Own("notify_sms_slugs", n, "on", out var on) | Own("notify_email_slugs", n, "email", out var email);
                return (Group: S(n, "group"), Item: new JsonObject
                {
                    ["slug"] = S(n, "slug"), ["title"] = S(n, "title"), ["blurb"] = S(n, "blurb"), ["freq"] = S(n, "freq"),
                    ["on"] = on, ["email"] = email, ["custom"] = custom,
                });
            }).ToList();
            bool mail = B(cl["notify_email"], true), sms = B(cl["notify_sms"], true), keep = B(cl["notify_retention"], true);
            return new JsonObject
            {
                ["client_id"] = Store.Id(cl),
                ["notify_email"] = mail, ["notify_sms"] = sms, ["notify_retention"] = keep,
                ["modified"] = !mail || !sms || !keep || items.Any(i => B(i.Item["custom"])),
                ["groups"] = Arr(items.GroupBy(i => i.Group).Select(g => (JsonNode?)new JsonObject { ["label"] = g.Key, ["items"] = Arr(g.Select(i => i.Item)) })),
                ["owner_email"] = S(cl, "email"), ["owner_phone"] = S(cl, "phone"),
            };
        }

        static JsonObject Credit(Call c)
        {
            var cl = Client(c, "client_id", "id");
            if (!Num(c.Str("amount"), out var amount) || amount == 0) throw new Refusal(400, "Enter a credit amount.");
            c.Store.Insert("credits", new JsonObject { ["client_id"] = Store.Id(cl), ["date"] = Call.Today, ["amount"] = Math.Round(amount, 2), ["note"] = c.Str("note") });
            double balance = Linked(c.Store, "credits", Store.Id(cl)).Sum(x => D(x, "amount"));
            return new JsonObject { ["message"] = $"Credit of ${amount.ToString("0.00", IC)} saved.", ["credit_balance"] = Math.Round(balance, 2) };
        }

        static JsonObject Bulk(Call c)
        {
            var ids = (c.Req["ids"] as JsonArray ?? new JsonArray()).Select(n => long.TryParse(n?.ToString(), out var x) ? x : 0).ToList();
            if (ids.Count == 0) throw new Refusal(400, "Select at least one customer.");
            if (c.Str("type").Length == 0) throw new Refusal(400, "The client type is missing.");
            var rows = ids.Select(id => c.Store.Find("clients", id) ?? throw new Refusal(404, $"There is no client #{id}.")).ToList();
            foreach (var cl in rows) cl["type"] = c.Str("type");
            c.Store.Wrote("clients");
            return new JsonObject { ["updated"] = rows.Count };
        }

        // ---------- files ----------

        static string Kind(string name) => Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".webp" or ".bmp" or ".heic" or ".heif" => "image",
            ".mp4" or ".mov" or ".m4v" or ".webm" or ".avi" => "video",
            ".txt" or ".md" or ".csv" or ".log" => "text",
            _ => "file",
        };

        static JsonObject DocItem(JsonObject d) => new()
        {
            ["id"] = Store.Id(d), ["row_id"] = Store.Id(d), ["name"] = S(d, "name"), ["kind"] = Kind(S(d, "name")), ["source"] = "customer",
            ["date"] = S(d, "date"), ["size"] = S(d, "data_base64").Length / 4 * 3, ["client_id"] = L(d, "client_id"),
        };

        // An appointment's photo or video (appt_media), with the visit it belongs to.
        static JsonObject MediaItem(Store s, JsonObject m)
        {
            var v = s.Find("appointments", L(m, "appointment_id")) is { } a ? View(s, a) : new JsonObject();
            var o = new JsonObject
            {
                ["id"] = Store.Id(m), ["row_id"] = Store.Id(m), ["name"] = S(m, "filename"), ["kind"] = S(m, "media_type") == "video" ? "video" : "image",
                ["source"] = "appointment", ["appointment_id"] = L(m, "appointment_id"),
            };
            foreach (var k in new[] { "date", "time", "end", "service", "provider", "status", "city" }) o[k] = S(v, k);
            return o;
        }

        static JsonObject Docs(Call c)
        {
            var s = c.Store;
            switch (c.Str("op"))
            {
                case "list":
                case "gallery":
                {
                    long id = Store.Id(Client(c, "client_id"));
                    var items = Linked(s, "client_docs", id).Select(DocItem).ToList();
                    if (c.Str("op") == "gallery")
                    {
                        var appts = Linked(s, "appointments", id).Select(Store.Id).ToHashSet();
                        items.AddRange(s.Rows("appt_media").Where(m => appts.Contains(L(m, "appointment_id")))
                            .OrderByDescending(m => L(m, "appointment_id") == c.Long("appointment_id")).Select(m => MediaItem(s, m)));
                    }
                    return new JsonObject { ["items"] = Arr(items) };
                }
                case "upload":
                {
                    long id = Store.Id(Client(c, "client_id"));
                    string name = Path.GetFileName(c.Str("name")), data = c.Str("data_base64");
                    if (name.Length == 0) throw new Refusal(400, "The file name is missing.");
                    if (data.Length == 0 || !Convert.TryFromBase64String(data, new byte[data.Length], out _)) throw new Refusal(400, "The file data is missing or is not base64.");
                    var d = s.Insert("client_docs", new JsonObject { ["client_id"] = id, ["name"] = name, ["data_base64"] = data, ["date"] = Call.Today });
                    return DocItem(d);
                }
                case "file":
                {
                    // A thumbnail is the file itself: the stand-in keeps no scaled copies.
                    bool appt = c.Str("source") == "appointment";
                    var d = s.Find(appt ? "appt_media" : "client_docs", c.Long("id")) ?? throw new Refusal(404, "That file is gone.");
                    string name = S(d, appt ? "filename" : "name");
                    return new JsonObject { ["id"] = Store.Id(d), ["name"] = name, ["kind"] = appt ? (S(d, "media_type") == "video" ? "video" : "image") : Kind(name), ["data_base64"] = S(d, "data_base64") };
                }
                case "delete":
                    if (!s.Delete("client_docs", c.Long("id"))) throw new Refusal(404, "That file is gone.");
                    return new JsonObject();
                default:
                    throw new Refusal(400, "Unknown client_docs op: " + c.Str("op"));
            }
        }

        // ---------- delete ----------

        // What a delete takes with it: the linked records are kept, marked archived.
        static readonly string[] Archived = ["invoices", "work_orders", "appointments", "estimates", "credits", "gift_cards", "client_docs"];

        static JsonObject Preview(Store s, JsonObject cl)
        {
            long id = Store.Id(cl);
            int appts = Linked(s, "appointments", id).Count();
            return new JsonObject
            {
                ["invoices"] = Linked(s, "invoices", id).Count(), ["work_orders"] = Linked(s, "work_orders", id).Count(),
                ["appointments"] = appts, ["transactions"] = Payments(s, cl).Count(),
                ["credits"] = Linked(s, "credits", id).Count() + Linked(s, "gift_cards", id).Count(),
                ["started"] = appts > 0,
            };
        }

        static JsonObject DeleteClient(Call c)
        {
            var s = c.Store;
            var cl = Client(c, "id");
            if (c.Str("confirm") != "D") throw new Refusal(400, "Type D to confirm the delete.");
            long id = Store.Id(cl);
            string name = Name(cl), today = Call.Today;
            var rows = Archived.SelectMany(t => Linked(s, t, id).Select(r => (t, r))).Concat(Payments(s, cl).Select(r => ("payments", r))).ToList();
            foreach (var (t, r) in rows)
            {
                r["archived"] = true;
                r["client_name"] = name;
                // A visit still to come leaves the calendar.
                if (t == "appointments" && string.CompareOrdinal(S(r, "date"), today) >= 0) r["status"] = "Cancelled";
            }
            foreach (var p in s.Rows("portal_logins").Where(p => L(p, "client_id") == id)) p["client_id"] = "";
            s.Delete("clients", id);
            return new JsonObject { ["message"] = $"{name} deleted; {rows.Count} linked record(s) archived.", ["archived"] = rows.Count };
        }

        // ---------- portal logins ----------

        // The settings sheet's portal page (settings_page, page "portal", MainWindow.SettingsBackupSqlPanels.cs/MainWindow.SettingsLinksPortal.cs/MainWindow.PortalDocsStripeSaves.cs):
        // the page record with the logins as rows, and link (data: id, client_id) and toggle (data: id).
        internal static JsonObject PortalSettings(Call c, Func<Call, JsonObject> page)
        {
            var data = c.Obj("data");
            if (c.Str("op") == "get")
            {
                var r = page(c);
                var rows = PortalList(c.Store, S(data, "q"))["rows"]!.AsArray();
                foreach (var v in rows.OfType<JsonObject>()) v["client_name"] = S(v, "client");
                r["rows"] = rows.DeepClone();
                return r;
            }
            var p = LoginById(c.Store, L(data, "id"));
            if (c.Str("op") == "link") Link(c.Store, p, S(data, "client_id"));
            else p["active"] = !B(p["active"]);
            c.Store.Wrote("portal_logins");
            return new JsonObject { ["slug"] = c.Str("slug") };
        }

        internal static JsonObject LoginById(Store s, long id) => s.Find("portal_logins", id) ?? throw new Refusal(404, "That portal login is gone.");

        // Links a login to a client by id ("" unlinks).
        internal static void Link(Store s, JsonObject p, string clientId) =>
            p["client_id"] = clientId.Length == 0 ? "" : s.Find("clients", long.TryParse(clientId, out var n) ? n : 0) is { } cl ? Store.Id(cl).ToString(IC) : throw new Refusal(400, $"There is no client #{clientId}.");

        static string PortalUrl(Store s) => S(s.Company, "portal_url").Length > 0 ? S(s.Company, "portal_url") : S(s.Company, "website").TrimEnd('/') + "/portal/";

        static JsonObject PortalView(Store s, JsonObject p)
        {
            var cl = s.Find("clients", L(p, "client_id"));
            return new JsonObject
            {
                ["id"] = Store.Id(p), ["exists"] = true, ["email"] = S(p, "email"),
                ["name"] = $"{S(p, "first_name")} {S(p, "last_name")}".Trim(), ["first_name"] = S(p, "first_name"), ["last_name"] = S(p, "last_name"),
                ["phone"] = S(p, "phone"), ["client_id"] = cl == null ? "" : Store.Id(cl).ToString(IC), ["client"] = cl == null ? "" : Name(cl),
                ["active"] = B(p["active"]), ["is_active"] = B(p["active"]),
                ["last_login"] = S(p, "last_login_at"), ["last_login_at"] = S(p, "last_login_at"), ["created_at"] = S(p, "created_at"),
                ["password"] = S(p, "password"), ["portal_url"] = PortalUrl(s),
            };
        }

        static JsonObject PortalList(Store s, string q)
        {
            var rows = s.Rows("portal_logins").Select(p => PortalView(s, p))
                .Where(v => q.Length == 0 || new[] { "name", "email", "client", "phone" }.Any(k => S(v, k).Contains(q, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(v => S(v, "email"), StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var v in rows) v.Remove("password");
            return new JsonObject { ["rows"] = Arr(rows), ["total"] = rows.Count };
        }

        static string NeedPassword(Call c) => c.Str("password").Length >= 8 ? c.Str("password") : throw new Refusal(400, "Password must be at least 8 characters.");

        static void Mail(Store s, string to, string subject, string body) =>
            s.Insert("mail", new JsonObject { ["folder"] = "sent", ["from"] = S(s.Company, "email"), ["to"] = to, ["subject"] = subject, ["body"] = body, ["date"] = Now, ["is_read"] = 1 });

        static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        // The panes name a login by id (the portal list) or by email (the client sheet's portal tab).
        static JsonObject Portal(Call c)
        {
            var s = c.Store;
            string op = c.Str("op");
            // The client sheet's wizard steps arrive under their own names too.
            op = op switch { "send_reset" => "reset", "set_active" => "active", "set_password" => "password", "create" => "save", _ => op };
            JsonObject? ByEmail() => s.Rows("portal_logins").FirstOrDefault(p => string.Equals(S(p, "email"), c.Str("email"), StringComparison.OrdinalIgnoreCase));
            JsonObject Login() => c.Long("id") > 0
                ? LoginById(s, c.Long("id"))
                : c.Str("email").Length > 0 ? ByEmail() ?? throw new Refusal(404, "There is no portal login for " + c.Str("email") + ".")
                : throw new Refusal(400, "Say which portal login (id or email).");
            void Taken(string email, JsonObject? self)
            {
                if (s.Rows("portal_logins").Any(p => !ReferenceEquals(p, self) && string.Equals(S(p, "email"), email, StringComparison.OrdinalIgnoreCase)))
                    throw new Refusal(400, email + " already has a portal login.");
            }
            JsonObject Done(JsonObject p, string message) { s.Wrote("portal_logins"); var v = PortalView(s, p); v["message"] = message; return v; }
            switch (op)
            {
                case "list":
                    return PortalList(s, c.Str("q"));
                case "status":
                {
                    NeedEmail(c.Str("email"));
                    return ByEmail() is { } p ? PortalView(s, p) : new JsonObject { ["exists"] = false, ["email"] = c.Str("email") };
                }
                case "save":
                {
                    if (c.Long("id") > 0)
                    {
                        var p = Login();
                        foreach (var k in new[] { "first_name", "last_name", "phone" }) if (c.Req.ContainsKey(k)) p[k] = c.Str(k);
                        if (c.Req.ContainsKey("client_id")) Link(s, p, c.Str("client_id"));
                        return Done(p, "Portal profile saved.");
                    }
                    string email = NeedEmail(c.Str("email"));
                    Taken(email, null);
                    var row = new JsonObject
                    {
                        ["email"] = email, ["password"] = NeedPassword(c), ["first_name"] = c.Str("first_name"), ["last_name"] = c.Str("last_name"),
                        ["phone"] = c.Str("phone"), ["active"] = true, ["created_at"] = Now, ["last_login_at"] = "",
                    };
                    // Without a client id, the login goes with the client that has its email.
                    Link(s, row, c.Str("client_id") is { Length: > 0 } and not "0" ? c.Str("client_id")
                        : s.Rows("clients").FirstOrDefault(cl => string.Equals(S(cl, "email"), email, StringComparison.OrdinalIgnoreCase)) is { } m ? Store.Id(m).ToString(IC) : "");
                    return Done(s.Insert("portal_logins", row), "Portal login created.");
                }
                case "email":
                {
                    var p = Login();
                    string email = NeedEmail(c.Str("email"));
                    Taken(email, p);
                    p["email"] = email;
                    return Done(p, "Portal email saved.");
                }
                case "open":
                {
                    // The office opens the portal as this customer: a one-time sign-in link.
                    var p = Login();
                    p["open_token"] = Token();
                    var v = Done(p, "Portal opened.");
                    v["url"] = PortalUrl(s) + "?login=" + S(p, "open_token");
                    return v;
                }
                case "password":
                {
                    var p = Login();
                    p["password"] = NeedPassword(c);
                    return Done(p, "Portal password saved.");
                }
                case "reset":
                {
                    var p = Login();
                    p["reset_token"] = Token();
                    p["reset_expires"] = DateTime.Now.AddHours(24).ToString("yyyy-MM-dd HH:mm", IC);
                    string link = PortalUrl(s) + "reset?token=" + S(p, "reset_token");
                    // Named by id, the office mails the link itself (MainWindow.ClientFormActions.cs); by email, the server sends it.
                    bool sent = c.Long("id") <= 0;
                    if (sent) Mail(s, S(p, "email"), "Reset your customer portal password", $"Use this link to reset your portal password. It is valid for 24 hours:\n\n{link}\n");
                    var v = Done(p, sent ? "Reset link sent to " + S(p, "email") + "." : "Reset link created.");
                    v["link"] = link;
                    v["email_sent"] = sent;
                    return v;
                }
                case "active":
                {
                    var p = Login();
                    p["active"] = B(c.Req["active"] ?? throw new Refusal(400, "Say whether the login is active."));
                    return Done(p, B(p["active"]) ? "Portal login activated." : "Portal login deactivated.");
                }
                case "delete":
                {
                    var p = Login();
                    if (c.Long("id") > 0 && c.Str("confirm") != "D") throw new Refusal(400, "Type D to confirm the delete.");
                    s.Delete("portal_logins", Store.Id(p));
                    return new JsonObject { ["message"] = "Portal login deleted. The customer record is unchanged." };
                }
                case "send_welcome":
                {
                    var p = Login();
                    p["password"] = NeedPassword(c);
                    string first = c.Str("first_name").Length > 0 ? c.Str("first_name") : S(p, "first_name");
                    Mail(s, S(p, "email"), "Your customer portal login",
                        $"Hello {first},\n\nYour {S(s.Company, "name")} customer portal is ready.\n\nPortal: {PortalUrl(s)}\nUsername: {S(p, "email")}\nPassword: {S(p, "password")}\n");
                    var v = Done(p, "Welcome email sent.");
                    v["email_sent"] = true;
                    return v;
                }
                default:
                    throw new Refusal(400, "Unknown portal op: " + op);
            }
        }

        // ---------- address pictures ----------

        // The real server asks an outside imagery service for a street view and a map of the
        // address. The stand-in draws two small PNGs of its own instead (a house front on a street,
        // and a street grid with a pin), tinted from the address so different addresses differ.
        static JsonObject PlaceThumb(Call c)
        {
            string addr = c.Str("addr");
            if (addr.Length == 0) throw new Refusal(400, "The address is missing.");
            byte[] h = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(addr.ToLowerInvariant()));
            const int W = 96, H = 72;
            string street = Png(W, H, (x, y) =>
                y < 30 ? (0xBF, 0xDB, 0xFE)
                : y >= 56 ? (y == 63 && x % 12 < 6 ? (0xFA, 0xCC, 0x15) : (0x6B, 0x72, 0x80))
                : x is > 30 and < 66 && y >= 36 ? (x is > 44 and < 52 && y >= 44 ? (0x78, 0x35, 0x0F) : (h[0], h[1], h[2]))
                : x is > 26 and < 70 && y >= 30 ? (0x99, 0x1B, 0x1B)
                : (0x86, 0xEF, 0xAC));
            string map = Png(W, H, (x, y) =>
                Math.Abs(x - W / 2) + Math.Abs(y - H / 2) < 5 ? (0xDC, 0x26, 0x26)
                : (x + h[3]) % 24 < 3 || (y + h[4]) % 20 < 3 ? (0xFF, 0xFF, 0xFF)
                : (0xEE, 0xE8, 0xD5));
            return new JsonObject { ["addr"] = addr, ["street"] = street, ["map"] = map };
        }

        static string Png(int w, int h, Func<int, int, (int R, int G, int B)> pixel)
        {
            var raw = new byte[h * (1 + w * 3)];
            for (int y = 0, i = 0; y < h; y++)
            {
                raw[i++] = 0;
                for (int x = 0; x < w; x++) { var (r, g, b) = pixel(x, y); raw[i++] = (byte)r; raw[i++] = (byte)g; raw[i++] = (byte)b; }
            }
            using var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw);
            using var png = new MemoryStream();
            png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
            byte[] head = [.. Be(w), .. Be(h), 8, 2, 0, 0, 0];
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", []);
            return Convert.ToBase64String(png.ToArray());
        }

        static byte[] Be(int n) => [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];

        static void Chunk(Stream o, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            o.Write(Be(data.Length));
            o.Write(t);
            o.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in t.Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            o.Write(Be((int)~crc));
        }
    }
}

/// <summary>The settings sheet's portal page buttons (MainWindow.SettingsBackupSqlPanels.cs), posted to the app host:
/// find a customer for a login, unlink it, switch it on or off.</summary>
public static partial class Routes
{
    static void AddClients()
    {
        static JsonObject Login(Call c) => c.Session == null ? throw new Refusal(401, "Please sign in again.") : Actions.Clients.LoginById(c.Store, c.Long("login"));
        All["planedge/portals/clients"] = c =>
        {
            Login(c);
            var people = c.Store.Rows("clients").Where(cl => c.Str("q").Length > 0 && ((string?)cl["name"] ?? "").Contains(c.Str("q"), StringComparison.OrdinalIgnoreCase) || c.Str("q") == cl["id"]?.ToString());
            return new JsonObject { ["ok"] = true, ["people"] = new JsonArray(people.Select(cl => (JsonNode?)new JsonObject { ["id"] = cl["id"]?.DeepClone(), ["name"] = cl["name"]?.DeepClone() }).ToArray()) };
        };
        // The geocoders, reached through the app's WELRINEX_GEOCODER setting (this host + "/geo", the
        // geocoder's own host following): an address or a zip is found among the clients and their
        // properties, where the clients carry lat/lng. The others (the fallbacks) have no route: not found.
        var places = (Call c) => c.Store.Rows("clients").Where(cl => cl["lat"] != null).SelectMany(cl => (cl["properties"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Append(cl).Select(p => (Line: $"{p["address"]}, {p["city"]}, {p["state"]}, {p["zip"]}", Zip: (string?)p["zip"] ?? "", City: (string?)p["city"] ?? "", Cl: cl)));
        All["geo/geocoding.geo.census.gov/"] = c =>
        {
            string q = HttpUtility.ParseQueryString(c.Query)["address"] ?? "";
            var hits = places(c).Where(p => q.Length > 0 && p.Line.StartsWith(q.Split(',')[0].Trim() + ",", StringComparison.OrdinalIgnoreCase)).Take(1);
            return new JsonObject { ["result"] = new JsonObject { ["addressMatches"] = new JsonArray(hits.Select(p => (JsonNode?)new JsonObject
            {
                ["matchedAddress"] = p.Line.ToUpperInvariant(),
                ["coordinates"] = new JsonObject { ["x"] = p.Cl["lng"]!.DeepClone(), ["y"] = p.Cl["lat"]!.DeepClone() },
            }).ToArray()) } };
        };
        All["geo/api.zippopotam.us/us/"] = c =>
        {
            var hit = places(c).FirstOrDefault(p => p.Zip == c.Path.Split('/')[^1]);
            if (hit.Cl == null) throw new Refusal(404, "No such zip.");
            return new JsonObject { ["places"] = new JsonArray(new JsonObject
            {
                ["place name"] = hit.City, ["latitude"] = hit.Cl["lat"]!.ToString(), ["longitude"] = hit.Cl["lng"]!.ToString(),
            }) };
        };
        All["planedge/portals/clear"] = c => { Actions.Clients.Link(c.Store, Login(c), ""); c.Store.Wrote("portal_logins"); return new JsonObject { ["ok"] = true }; };
        All["planedge/portals/on"] = c =>
        {
            var p = Login(c);
            p["active"] = !Actions.Clients.B(p["active"]);
            c.Store.Wrote("portal_logins");
            return new JsonObject { ["ok"] = true, ["active"] = p["active"]!.DeepClone() };
        };
    }
}
