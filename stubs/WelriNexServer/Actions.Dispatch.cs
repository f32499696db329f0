// The stand-in's dispatch board, work orders, checklist library and marketing packets, computed
// from the appointments, clients and staff tables (with work_orders, checklists and packets); and
// a small replacement of the road router (OSRM's route service) that routes the points it is given
// along straight legs.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddDispatch()
    {
        All["dispatch"] = Dispatch.Board;
        All["workorder_open"] = c => WorkOrders.Open(c, c.Long("id") > 0 ? WorkOrders.Get(c) : c.Long("appointment_id") > 0 ? WorkOrders.For(c.Store, Appt(c, "appointment_id")) : null);
        All["workorder_save"] = WorkOrders.Save;
        All["workorder_photo"] = WorkOrders.Photo;
        All["workorder_photo_delete"] = WorkOrders.Photo;
        All["workorder_media"] = WorkOrders.Media;
        All["workorder_checklist"] = c => new JsonObject { ["items"] = Arr(Checklists.Lines(Checklists.Get(c))) };
        All["workorder_library"] = c => new JsonObject
        {
            ["items"] = Arr(c.Store.Rows("checklists").Where(t => !On(t, "archived"))
                .SelectMany(t => Checklists.Lines(t).Select(i => i.Also(x => x["template_name"] = F(t, "name"))))
                .Where(i => c.Str("q").Length == 0 || F(i, "label").Contains(c.Str("q"), StringComparison.OrdinalIgnoreCase) || F(i, "section").Contains(c.Str("q"), StringComparison.OrdinalIgnoreCase))),
        };
        All["workorder_pdf"] = WorkOrders.Pdf;
        All["wo_day"] = WorkOrders.Day;
        All["checklist"] = Checklists.Act;
        All["checklist_save"] = Checklists.Act;
        All["packet"] = Packets.Act;
        var screen = All["screen"];
        All["screen"] = c => c.Str("screen") == "workorders" ? WorkOrders.Screen(c) : screen(c);
    }

    /// <summary>A work order (work_orders: number, appointment_id, client_id, date, service, status,
    /// times, notes, items[], checklist[] and the two page photos) belongs to one appointment, which
    /// carries its id as work_order_id.</summary>
    public static class WorkOrders
    {
        public static JsonObject Get(Call c) =>
            c.Store.Find("work_orders", c.Long("id")) ?? throw new Refusal(400, "That work order is no longer on file.");

        /// <summary>The appointment's work order, made from the appointment when it has none yet.</summary>
        public static JsonObject For(Store s, JsonObject a)
        {
            if (s.Find("work_orders", Lng(a, "work_order_id")) is { } wo) return wo;
            var run = a["checklist"] as JsonObject;
            wo = s.Insert("work_orders", new JsonObject
            {
                ["appointment_id"] = Store.Id(a), ["client_id"] = Lng(a, "client_id"), ["date"] = F(a, "date"),
                ["service"] = F(a, "service"), ["status"] = "open", ["time_in"] = Pretty(F(a, "start")), ["time_out"] = Pretty(F(a, "end")),
                ["notes"] = F(a, "notes"), ["provider_notes"] = "", ["checklist_id"] = Lng(run, "template_id"),
                ["items"] = Arr([new JsonObject { ["description"] = F(a, "service"), ["quantity"] = 1, ["unit_price"] = Num(a, "price") }]),
                ["checklist"] = Arr(((run?["items"] as JsonArray) ?? []).OfType<JsonObject>().Select(i => new JsonObject
                    { ["key"] = F(i, "section") + "|" + F(i, "label"), ["section"] = F(i, "section"), ["label"] = F(i, "label"), ["on"] = On(i, "done") })),
            });
            wo["number"] = "WO-" + (1000 + Store.Id(wo)).ToString(Inv);
            a["work_order_id"] = Store.Id(wo);
            return wo;
        }

        static JsonObject View(Store s, JsonObject wo)
        {
            var v = wo.DeepClone().AsObject();
            var cl = s.Find("clients", Lng(wo, "client_id")) ?? new JsonObject();
            var a = s.Find("appointments", Lng(wo, "appointment_id"));
            var place = Place(a ?? new JsonObject(), cl);
            v["customer"] = new JsonObject
            {
                ["name"] = F(cl, "name"), ["address"] = F(place, "address"), ["city"] = F(place, "city"), ["state"] = F(place, "state"), ["zip"] = F(place, "zip"),
                ["phone"] = F(cl, "phone"), ["email"] = F(cl, "email"), ["access"] = F(a, "access").Length > 0 ? F(a, "access") : F(cl, "access"),
                ["bedrooms"] = F(cl, "bedrooms"), ["bathrooms"] = F(cl, "bathrooms"), ["sqft"] = F(cl, "sqft"), ["gate_code"] = F(cl, "gate_code"),
            };
            foreach (var side in new[] { "front", "back" })
            {
                v.Remove("photo_" + side + "_base64");
                v["photo_" + side] = F(wo, "photo_" + side + "_base64").Length > 0 ? $"wo_photo/{Store.Id(wo)}/{side}" : "";
            }
            return v;
        }

        /// <summary>The work-order desk: the open order (or none), the recent ones and the checklists to pick.</summary>
        public static JsonObject Open(Call c, JsonObject? wo)
        {
            var recent = c.Store.Rows("work_orders").OrderByDescending(w => F(w, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id).Take(20)
                .Select(w => new JsonObject
                {
                    ["id"] = Store.Id(w), ["number"] = F(w, "number"), ["name"] = F(c.Store.Find("clients", Lng(w, "client_id")), "name"),
                    ["status"] = F(w, "status"), ["service"] = F(w, "service"), ["date"] = F(w, "date"),
                });
            return new JsonObject
            {
                ["work_order"] = wo == null ? null : View(c.Store, wo),
                ["recent"] = Arr(recent),
                ["checklists"] = Arr(c.Store.Rows("checklists").Where(t => !On(t, "archived")).Select(t => new JsonObject { ["id"] = Store.Id(t), ["name"] = F(t, "name") })),
            };
        }

        static readonly string[] Statuses = ["open", "in_progress", "done", "closed", "pending"];

        public static JsonObject Save(Call c)
        {
            var wo = Get(c);
            string status = c.Str("status").Length > 0 ? c.Str("status") : F(wo, "status");
            if (!Statuses.Contains(status) && status != F(wo, "status")) throw new Refusal(400, "Unknown work order status: " + status);
            var items = (c.Req["items"] as JsonArray ?? []).OfType<JsonObject>().Where(i => F(i, "description").Trim().Length > 0).ToList();
            if (items.Any(i => Num(i, "quantity") <= 0 || Num(i, "unit_price") < 0)) throw new Refusal(400, "A line item needs a quantity above 0 and a price of 0 or more.");
            wo["status"] = status;
            foreach (var k in new[] { "service", "time_in", "time_out", "notes", "provider_notes" }) if (c.Req.ContainsKey(k)) wo[k] = c.Str(k);
            if (c.Req.ContainsKey("checklist_id")) wo["checklist_id"] = c.Long("checklist_id");
            wo["items"] = Arr(items.Select(i => new JsonObject { ["description"] = F(i, "description").Trim(), ["quantity"] = Num(i, "quantity"), ["unit_price"] = Num(i, "unit_price") }));
            if (c.Req["checklist"] is JsonArray list)
                wo["checklist"] = Arr(list.OfType<JsonObject>().Select(i => new JsonObject { ["key"] = F(i, "key"), ["section"] = F(i, "section"), ["label"] = F(i, "label"), ["on"] = On(i, "on") }));
            c.Store.Wrote("work_orders");
            return Open(c, wo);
        }

        /// <summary>The before and after pages (side front or back): a picture kept on the order, or taken off it.</summary>
        public static JsonObject Photo(Call c)
        {
            var wo = Get(c);
            string side = c.Str("side");
            if (side is not ("front" or "back")) throw new Refusal(400, "The side is front or back.");
            if (c.Req.ContainsKey("data_base64"))
            {
                string data = c.Str("data_base64");
                if (data.Length == 0 || !Convert.TryFromBase64String(data, new byte[data.Length], out _)) throw new Refusal(400, "The photo data is missing or is not base64.");
                wo["photo_" + side + "_base64"] = data;
                wo["photo_" + side + "_name"] = c.Str("filename");
            }
            else if (F(wo, "photo_" + side + "_base64").Length == 0) throw new Refusal(400, "There is no photo on that page.");
            else { wo.Remove("photo_" + side + "_base64"); wo.Remove("photo_" + side + "_name"); }
            c.Store.Wrote("work_orders");
            return Open(c, wo);
        }

        /// <summary>The visit's photos and videos, kept with the appointment's own (appt_media).</summary>
        public static JsonObject Media(Call c)
        {
            var a = Appt(c, "appointment_id");
            var files = c.Store.Rows("appt_media").Where(m => Lng(m, "appointment_id") == Store.Id(a)).ToList();
            switch (c.Str("op"))
            {
                case "list":
                    return new JsonObject
                    {
                        ["media"] = Arr(files.Select(m => new JsonObject
                        {
                            ["id"] = Store.Id(m), ["media_type"] = F(m, "media_type"), ["filename"] = F(m, "filename"),
                            ["url"] = $"wo_media/{Store.Id(m)}", ["thumb_url"] = F(m, "media_type") == "photo" ? $"wo_media/{Store.Id(m)}" : "",
                        })),
                    };
                case "upload":
                {
                    if (files.Count >= MediaMax) throw new Refusal(400, $"This appointment already has {MediaMax} files.");
                    string name = c.Str("filename"), data = c.Str("data_base64");
                    if (name.Length == 0) throw new Refusal(400, "The file name is missing.");
                    if (data.Length == 0 || !Convert.TryFromBase64String(data, new byte[data.Length], out _)) throw new Refusal(400, "The file data is missing or is not base64.");
                    string ext = Path.GetExtension(name).ToLowerInvariant();
                    bool video = ext is ".mp4" or ".mov" or ".webm" or ".m4v";
                    c.Store.Insert("appt_media", new JsonObject
                    {
                        ["appointment_id"] = Store.Id(a), ["work_order_id"] = c.Long("work_order_id"), ["media_type"] = video ? "video" : "photo",
                        ["filename"] = name, ["mime"] = video ? "video/" + ext.TrimStart('.') : ext is ".png" ? "image/png" : "image/jpeg", ["data_base64"] = data, ["date"] = Ymd(Today),
                    });
                    return new JsonObject();
                }
                case "delete":
                {
                    var m = files.FirstOrDefault(f => Store.Id(f) == c.Long("id")) ?? throw new Refusal(400, "That file is gone.");
                    c.Store.Delete("appt_media", Store.Id(m));
                    return new JsonObject();
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
        }

        public static JsonObject Pdf(Call c)
        {
            var wo = Get(c);
            var v = View(c.Store, wo);
            var cust = (JsonObject)v["customer"]!;
            var lines = new List<string>
            {
                $"{F(wo, "service")}  {F(wo, "date")}  {F(wo, "time_in")} - {F(wo, "time_out")}    Status: {F(wo, "status").Replace('_', ' ')}",
                $"Customer: {F(cust, "name")}  {F(cust, "phone")}  {F(cust, "email")}",
                $"Address: {string.Join(", ", new[] { F(cust, "address"), F(cust, "city"), F(cust, "state"), F(cust, "zip") }.Where(x => x.Length > 0))}",
            };
            foreach (var i in (wo["items"] as JsonArray ?? []).OfType<JsonObject>())
                lines.Add($"  {F(i, "description")}  {Num(i, "quantity"):0.##} x ${Num(i, "unit_price"):0.00}");
            if (F(wo, "notes").Length > 0) lines.Add("Notes: " + F(wo, "notes"));
            if (F(wo, "provider_notes").Length > 0) lines.Add("Staff notes: " + F(wo, "provider_notes"));
            foreach (var i in (wo["checklist"] as JsonArray ?? []).OfType<JsonObject>())
                lines.Add((On(i, "on") ? "[x] " : "[  ] ") + (F(i, "section").Length > 0 ? F(i, "section") + ": " : "") + F(i, "label"));
            return new JsonObject { ["pdf_base64"] = Actions.Pdf($"{F(c.Store.Company, "name")} - Work order {F(wo, "number")}", lines), ["filename"] = $"work-order-{F(wo, "number")}.pdf" };
        }

        /// <summary>A day's work orders: generate makes one for every live visit that has none
        /// (and brings the others' service and times up to date); complete marks the visits and
        /// their orders done.</summary>
        public static JsonObject Day(Call c)
        {
            string day = Ymd(NeedDay(c, "date"));
            var visits = Appts(c.Store).Where(a => F(a, "date") == day && !Cancelled(a)).ToList();
            switch (c.Str("op"))
            {
                case "generate":
                {
                    int created = 0, updated = 0;
                    foreach (var a in visits)
                    {
                        if (c.Store.Find("work_orders", Lng(a, "work_order_id")) is { } wo)
                        {
                            wo["service"] = F(a, "service"); wo["date"] = F(a, "date");
                            updated++;
                        }
                        else { For(c.Store, a); created++; }
                    }
                    c.Store.Wrote("work_orders");
                    return new JsonObject { ["created"] = created, ["updated"] = updated, ["failed"] = 0 };
                }
                case "complete":
                {
                    int jobs = 0, orders = 0;
                    foreach (var a in visits)
                    {
                        if (F(a, "status") != "Completed") { a["status"] = "Completed"; jobs++; }
                        if (c.Store.Find("work_orders", Lng(a, "work_order_id")) is { } wo && F(wo, "status") != "done") { wo["status"] = "done"; orders++; }
                    }
                    c.Store.Wrote("appointments");
                    return new JsonObject { ["jobs"] = jobs, ["work_orders"] = orders };
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
        }

        /// <summary>The Work orders list: one record per order, newest first.</summary>
        public static JsonObject Screen(Call c)
        {
            string q = c.Str("q");
            var rows = c.Store.Rows("work_orders").OrderByDescending(w => F(w, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id)
                .Select(w => (w, cells: new[] { F(w, "number"), F(w, "date"), F(c.Store.Find("clients", Lng(w, "client_id")), "name"), F(w, "service"), F(w, "status").Replace('_', ' ') }))
                .Where(r => q.Length == 0 || r.cells.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            return new JsonObject
            {
                ["screen"] = "workorders", ["title"] = "Work orders", ["total"] = rows.Count.ToString(Inv),
                ["columns"] = Arr(new[] { "Number", "Date", "Customer", "Service", "Status" }.Select(x => (JsonNode?)x)),
                ["rows"] = Arr(rows.Select(r => (JsonNode?)Arr(r.cells.Select(x => (JsonNode?)x)))),
                ["records"] = Arr(rows.Select(r => new JsonObject { ["id"] = Store.Id(r.w), ["cells"] = Arr(r.cells.Select(x => (JsonNode?)x)) })),
            };
        }
    }

    /// <summary>The checklist library: templates in checklists (name, items[] of section and label,
    /// kind, archived), loose library lines in checklist_library.</summary>
    public static class Checklists
    {
        public static JsonObject Get(Call c) =>
            c.Store.Rows("checklists").FirstOrDefault(t => Store.Id(t) == c.Long("id") && !On(t, "archived")) ?? throw new Refusal(400, "That checklist is no longer on file.");

        /// <summary>A template's lines, each given a lasting id the first time it is read.</summary>
        public static IEnumerable<JsonObject> Lines(JsonObject t) => ((t["items"] as JsonArray) ?? []).OfType<JsonObject>()
            .Select(i => new JsonObject { ["id"] = Lng(i, "id"), ["section"] = F(i, "section"), ["label"] = F(i, "label") });

        static void Number(Store s)
        {
            long next = s.Rows("checklists").SelectMany(t => ((t["items"] as JsonArray) ?? []).OfType<JsonObject>()).Select(i => Lng(i, "id")).DefaultIfEmpty(0).Max();
            foreach (var i in s.Rows("checklists").SelectMany(t => ((t["items"] as JsonArray) ?? []).OfType<JsonObject>()).Where(i => Lng(i, "id") == 0))
                i["id"] = ++next;
        }

        static string Name(Call c, long except)
        {
            string name = c.Str("name");
            if (name.Length == 0) throw new Refusal(400, "The checklist needs a name.");
            if (c.Store.Rows("checklists").Any(t => Store.Id(t) != except && !On(t, "archived") && string.Equals(F(t, "name"), name, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(400, $"A checklist named {name} already exists.");
            return name;
        }

        static JsonObject Make(Call c, string name, IEnumerable<JsonObject> items) =>
            c.Store.Insert("checklists", new JsonObject { ["name"] = name, ["kind"] = "custom", ["items"] = Arr(items.Select(i => new JsonObject { ["section"] = F(i, "section"), ["label"] = F(i, "label") })) });

        public static JsonObject Act(Call c)
        {
            Number(c.Store);
            switch (c.Str("op"))
            {
                case "list":
                    return new JsonObject
                    {
                        ["templates"] = Arr(c.Store.Rows("checklists").Where(t => !On(t, "archived")).Select(t => new JsonObject
                        {
                            ["id"] = Store.Id(t), ["kind"] = F(t, "kind").Length > 0 ? F(t, "kind") : "custom", ["name"] = F(t, "name"),
                            ["description"] = F(t, "description"), ["item_count"] = Lines(t).Count(),
                            ["assign_count"] = Appts(c.Store).Count(a => Lng(a["checklist"] as JsonObject, "template_id") == Store.Id(t)),
                        })),
                    };
                case "create":
                case "new":
                    return new JsonObject { ["id"] = Store.Id(Make(c, Name(c, 0), [])) };
                case "rename":
                {
                    var t = Get(c);
                    t["name"] = Name(c, Store.Id(t));
                    break;
                }
                case "duplicate":
                {
                    var t = Get(c);
                    string name = F(t, "name") + " (copy)";
                    for (int n = 2; c.Store.Rows("checklists").Any(x => !On(x, "archived") && F(x, "name") == name); n++) name = $"{F(t, "name")} (copy {n})";
                    var copy = Make(c, name, Lines(t));
                    return new JsonObject { ["id"] = Store.Id(copy), ["copied"] = Lines(t).Count() };
                }
                case "archive":
                    Get(c)["archived"] = true;
                    break;
                case "create_item":
                {
                    string text = c.Str("text"), section = c.Str("section").Length > 0 ? c.Str("section") : "General";
                    if (text.Length == 0) throw new Refusal(400, "Type the item first.");
                    var line = new JsonObject { ["section"] = section, ["label"] = text };
                    if (c.Long("id") > 0) ((JsonArray)(Get(c)["items"] ??= new JsonArray())).Add(line);
                    else if (c.Store.Rows("checklist_library").Any(i => F(i, "label") == text && F(i, "section") == section)) throw new Refusal(400, "That item is already in the library.");
                    else c.Store.Insert("checklist_library", line);
                    Number(c.Store);
                    break;
                }
                case "search_items":
                {
                    string q = c.Str("q");
                    var all = c.Store.Rows("checklist_library").Concat(c.Store.Rows("checklists").Where(t => !On(t, "archived")).SelectMany(Lines))
                        .Select(i => (text: F(i, "label"), section: F(i, "section"))).Distinct()
                        .Where(i => q.Length == 0 || i.text.Contains(q, StringComparison.OrdinalIgnoreCase) || i.section.Contains(q, StringComparison.OrdinalIgnoreCase));
                    return new JsonObject { ["items"] = Arr(all.Select(i => new JsonObject { ["text"] = i.text, ["section"] = i.section })) };
                }
                case "save":
                {
                    var t = Get(c);
                    t["name"] = Name(c, Store.Id(t));
                    var old = Lines(t).ToList();
                    var items = new JsonArray();
                    foreach (var sec in (c.Req["sections"] as JsonArray ?? []).OfType<JsonObject>())
                        foreach (var it in (sec["items"] as JsonArray ?? []).OfType<JsonObject>().Where(i => F(i, "text").Trim().Length > 0))
                        {
                            string title = F(sec, "title").Trim().Length > 0 ? F(sec, "title").Trim() : "General", text = F(it, "text").Trim();
                            // A line that stays keeps its id.
                            var same = old.FirstOrDefault(o => F(o, "section") == title && F(o, "label") == text);
                            if (same != null) old.Remove(same);
                            items.Add(new JsonObject { ["id"] = same == null ? 0 : Lng(same, "id"), ["section"] = title, ["label"] = text });
                        }
                    t["items"] = items;
                    Number(c.Store);
                    break;
                }
                case "get":
                {
                    var t = Get(c);
                    return new JsonObject
                    {
                        ["template"] = new JsonObject
                        {
                            ["id"] = Store.Id(t), ["name"] = F(t, "name"),
                            ["sections"] = Arr(Lines(t).GroupBy(i => F(i, "section")).Select(g => new JsonObject
                            {
                                ["title"] = g.Key, ["items"] = Arr(g.Select(i => new JsonObject { ["id"] = Lng(i, "id"), ["text"] = F(i, "label") })),
                            })),
                        },
                    };
                }
                case "remove_item":
                {
                    long id = c.Long("item_id");
                    var owner = c.Store.Rows("checklists").FirstOrDefault(t => ((t["items"] as JsonArray) ?? []).OfType<JsonObject>().Any(i => Lng(i, "id") == id))
                        ?? throw new Refusal(400, "That checklist item is already gone.");
                    var items = (JsonArray)owner["items"]!;
                    items.Remove(items.OfType<JsonObject>().First(i => Lng(i, "id") == id));
                    break;
                }
                case "pdf":
                {
                    var t = Get(c);
                    var lines = Lines(t).GroupBy(i => F(i, "section")).SelectMany(g => new[] { g.Key.ToUpperInvariant() }.Concat(g.Select(i => "[  ] " + F(i, "label")))).ToList();
                    string html = $"<h1>{System.Net.WebUtility.HtmlEncode(F(t, "name"))}</h1>" + string.Concat(Lines(t).GroupBy(i => F(i, "section")).Select(g =>
                        $"<h2>{System.Net.WebUtility.HtmlEncode(g.Key)}</h2><ul>" + string.Concat(g.Select(i => $"<li>&#9744; {System.Net.WebUtility.HtmlEncode(F(i, "label"))}</li>")) + "</ul>"));
                    return new JsonObject
                    {
                        ["pdf_base64"] = Actions.Pdf(F(t, "name"), lines), ["filename"] = $"checklist-{Store.Id(t)}.pdf",
                        ["html_base64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(html)),
                    };
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
            c.Store.Wrote("checklists");
            return new JsonObject();
        }
    }

    /// <summary>Marketing packets: the pieces the office sends (packets: slot, title, blurb, welcome,
    /// file), the welcome settings (packet_settings) and what was sent (packet_sends).</summary>
    public static class Packets
    {
        static JsonObject Slot(Call c) =>
            c.Store.Rows("packets").FirstOrDefault(p => F(p, "slot") == c.Str("slot") && c.Str("slot").Length > 0) ?? throw new Refusal(400, "No such packet: " + c.Str("slot"));

        static JsonObject Settings(Store s) => s.Rows("packet_settings").FirstOrDefault() ?? s.Insert("packet_settings", new JsonObject { ["intake_title"] = "", ["intake_blurb"] = "" });

        static bool Has(JsonObject p) => F(p, "file_base64").Length > 0;

        public static JsonObject Act(Call c)
        {
            var set = Settings(c.Store);
            switch (c.Str("op"))
            {
                case "list":
                    return new JsonObject
                    {
                        ["slots"] = Arr(c.Store.Rows("packets").Select(p => new JsonObject
                        {
                            ["slot"] = F(p, "slot"), ["title"] = F(p, "title"), ["blurb"] = F(p, "blurb"), ["welcome"] = On(p, "welcome"),
                            ["has_file"] = Has(p), ["file_name"] = F(p, "file_name"),
                            ["thumb"] = F(p, "file_name").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "" : F(p, "file_base64"),
                        })),
                        ["intake_title"] = F(set, "intake_title"), ["intake_blurb"] = F(set, "intake_blurb"),
                        ["history"] = Arr(c.Store.Rows("packet_sends").Select(h => h.DeepClone())),
                    };
                case "add":
                {
                    string title = c.Str("title");
                    if (title.Length == 0) throw new Refusal(400, "The packet needs a name.");
                    long n = c.Store.Rows("packets").Select(p => long.TryParse(F(p, "slot").TrimStart('p'), out var k) ? k : 0).DefaultIfEmpty(0).Max() + 1;
                    var p = c.Store.Insert("packets", new JsonObject { ["slot"] = "p" + n, ["title"] = title, ["blurb"] = "", ["welcome"] = false });
                    return new JsonObject { ["id"] = Store.Id(p), ["slot"] = F(p, "slot"), ["title"] = title };
                }
                case "upload":
                {
                    var p = Slot(c);
                    string name = c.Str("filename"), data = c.Str("data_base64");
                    if (!new[] { ".pdf", ".png", ".jpg", ".jpeg" }.Contains(Path.GetExtension(name).ToLowerInvariant())) throw new Refusal(400, "A packet file is a PDF or a picture (png, jpg).");
                    if (data.Length == 0 || !Convert.TryFromBase64String(data, new byte[data.Length], out _)) throw new Refusal(400, "The file data is missing or is not base64.");
                    p["file_name"] = name; p["file_base64"] = data;
                    break;
                }
                case "save":
                    if (c.Str("slot").Length > 0)
                    {
                        var p = Slot(c);
                        if (c.Req.ContainsKey("title") && c.Str("title").Length == 0) throw new Refusal(400, "The packet needs a name.");
                        foreach (var k in new[] { "title", "blurb" }) if (c.Req.ContainsKey(k)) p[k] = c.Str(k);
                        if (c.Req.ContainsKey("welcome")) p["welcome"] = On(c.Req, "welcome");
                    }
                    else
                    {
                        foreach (var k in new[] { "intake_title", "intake_blurb" }) if (c.Req.ContainsKey(k)) set[k] = c.Str(k);
                        // Without a slot, welcome names the packets that go with a welcome email.
                        if (c.Req["welcome"] is JsonArray on) foreach (var p in c.Store.Rows("packets")) p["welcome"] = on.Any(x => x?.ToString() == F(p, "slot"));
                    }
                    break;
                case "remove":
                {
                    var p = Slot(c);
                    if (!Has(p)) throw new Refusal(400, "That packet has no file.");
                    p.Remove("file_base64"); p.Remove("file_name");
                    break;
                }
                case "delete":
                    c.Store.Delete("packets", Store.Id(Slot(c)));
                    return new JsonObject();
                case "clear_history":
                {
                    int n = c.Store.Table("packet_sends").Count;
                    c.Store.Table("packet_sends").Clear();
                    c.Store.Wrote("packets");
                    return new JsonObject { ["message"] = $"Cleared {n} sent packet record(s)." };
                }
                case "download":
                {
                    var p = Slot(c);
                    if (!Has(p)) throw new Refusal(400, "That packet has no file yet.");
                    return new JsonObject { ["pdf_base64"] = F(p, "file_base64"), ["filename"] = F(p, "file_name") };
                }
                case "print":
                case "save_pdfs":
                {
                    var ready = c.Store.Rows("packets").Where(Has).ToList();
                    if (ready.Count == 0) throw new Refusal(400, "No packet has a file yet.");
                    // save_pdfs: each packet's file into the folder the desk picked on this machine.
                    if (c.Str("op") == "save_pdfs")
                        foreach (var p in ready) File.WriteAllBytes(Path.Combine(c.Str("dir"), Path.GetFileName(F(p, "file_name"))), Convert.FromBase64String(F(p, "file_base64")));
                    return new JsonObject
                    {
                        ["n"] = ready.Count, ["filename"] = "packets.pdf",
                        ["pdf_base64"] = Actions.Pdf(F(c.Store.Company, "name") + " - Packets", ready.Select(p => $"{F(p, "title")}: {F(p, "file_name")}")),
                    };
                }
                case "send":
                {
                    string to = Actions.Clients.NeedEmail(c.Str("to"));
                    var picked = (c.Req["slots"] as JsonArray ?? []).Select(x => x?.ToString() ?? "").ToList();
                    var sent = c.Store.Rows("packets").Where(p => picked.Contains(F(p, "slot"))).ToList();
                    if (sent.Count == 0) throw new Refusal(400, "Pick at least one packet to send.");
                    if (sent.FirstOrDefault(p => !Has(p)) is { } bare) throw new Refusal(400, $"{F(bare, "title")} has no file yet.");
                    string subject = c.Str("subject").Length > 0 ? c.Str("subject") : string.Join(", ", sent.Select(p => F(p, "title")));
                    Send(c.Store, false, to, subject, c.Str("body") + "\n\nAttached: " + string.Join(", ", sent.Select(p => F(p, "file_name"))));
                    c.Store.Insert("packet_sends", new JsonObject { ["to"] = to, ["name"] = c.Str("name"), ["slots"] = Arr(sent.Select(p => (JsonNode?)F(p, "slot"))), ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv) });
                    return new JsonObject { ["to"] = to, ["attached"] = Arr(sent.Select(p => (JsonNode?)F(p, "title"))) };
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
            c.Store.Wrote("packets");
            return new JsonObject();
        }
    }

    public static class Dispatch
    {
        /// <summary>A day's jobs as the board reads them: the client's name, address and map point,
        /// the times and the team (cleaner_ids, provider_id the first of them).</summary>
        static JsonObject Job(Store s, JsonObject a)
        {
            var cl = s.Find("clients", Lng(a, "client_id")) ?? new JsonObject();
            var team = Team(a);
            return new JsonObject
            {
                ["id"] = Store.Id(a), ["appointment_id"] = Store.Id(a), ["client_id"] = Lng(a, "client_id"),
                ["name"] = F(cl, "name"), ["service"] = F(a, "service"),
                ["addr"] = string.Join(", ", new[] { F(cl, "address"), F(cl, "city"), F(cl, "state") }.Where(x => x.Length > 0)),
                ["lat"] = Num(cl, "lat"), ["lng"] = Num(cl, "lng"),
                ["start_time"] = F(a, "start"), ["end_time"] = F(a, "end"),
                ["cleaner_ids"] = Ids(team), ["provider_id"] = team.Count > 0 ? team[0] : 0,
            };
        }

        static JsonObject Cleaner(JsonObject st)
        {
            var parts = F(st, "name").Split(' ', 2);
            return new JsonObject
            {
                ["id"] = Store.Id(st), ["provider_id"] = Store.Id(st), ["name"] = F(st, "name"),
                ["first_name"] = parts[0], ["last_name"] = parts.Length > 1 ? parts[1] : "",
                ["email"] = F(st, "email"), ["phone"] = F(st, "phone"), ["color"] = F(st, "color"), ["active"] = true,
            };
        }

        static List<JsonObject> DayJobs(Store s, string day) =>
            Ordered(Appts(s).Where(a => F(a, "date") == day && !Cancelled(a))).ToList();

        public static JsonObject Board(Call c)
        {
            switch (c.Str("op"))
            {
                case "day":
                {
                    string day = c.Str("date").Length > 0 ? Ymd(NeedDay(c, "date")) : Ymd(Today);
                    var jobs = Arr(DayJobs(c.Store, day).Select(a => Job(c.Store, a)));
                    var cleaners = Arr(c.Store.Rows("staff").Where(st => F(st, "active") != "false").Select(Cleaner));
                    // The hash moves whenever a job, its team or the crew changes, so a watching board rebuilds.
                    string hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(jobs.ToJsonString() + cleaners.ToJsonString()))).ToLowerInvariant();
                    return new JsonObject { ["date"] = day, ["hash"] = hash, ["jobs"] = jobs, ["cleaners"] = cleaners };
                }
                case "assign":
                {
                    var a = Appt(c, "appointment_id");
                    long pid = c.Long("provider_id");
                    if (c.Store.Find("staff", pid) == null) throw new Refusal(400, "No staff member has id " + pid + ".");
                    var team = Team(a);
                    if (On(c.Req, "remove")) team.Remove(pid);
                    else if (!team.Contains(pid)) team.Add(pid);
                    a["team"] = Ids(team);
                    c.Store.Wrote("appointments");
                    return new JsonObject { ["cleaner_ids"] = Ids(team) };
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
        }

        /// <summary>phone.php?action=dispatch_email_preview: one cleaner's route mail for the day,
        /// the stops in time order from the departure the board sends.</summary>
        public static JsonObject EmailPreview(Call c, System.Collections.Specialized.NameValueCollection q)
        {
            var st = c.Store.Find("staff", long.TryParse(q["provider_id"], out var pid) ? pid : 0) ?? throw new Refusal(400, "No such cleaner.");
            string day = Day(q["date"] ?? "") is DateTime d ? Ymd(d) : throw new Refusal(400, "The date is missing or is not a date (yyyy-MM-dd).");
            var jobs = DayJobs(c.Store, day).Where(a => Team(a).Contains(pid)).Select(a => Job(c.Store, a)).ToList();
            if (jobs.Count == 0) throw new Refusal(400, $"{F(st, "name")} has no jobs on {day}.");
            string depart = (q["depart_display"] ?? "").Length > 0 ? q["depart_display"]! : "8:00 AM";
            var lines = new List<string> { $"Hi {F(st, "name").Split(' ')[0]},", "", $"Your route for {day}, departing {depart}:" };
            int n = 0;
            foreach (var j in jobs) lines.Add($"{++n}. {Pretty(F(j, "start_time"))} - {F(j, "name")}, {F(j, "addr")}");
            string plain = string.Join("\n", lines);
            return new JsonObject
            {
                ["subject"] = $"Your route for {day}", ["plain"] = plain, ["html"] = plain.Replace("\n", "<br>"),
                ["recipients"] = Arr([new JsonObject { ["name"] = F(st, "name"), ["email"] = F(st, "email") }]),
                ["urls"] = "",
            };
        }

        // ---------- the road router ----------

        const double MetresPerSecond = 11.2;   // about 25 mph across town

        static double Metres((double lat, double lng) a, (double lat, double lng) b)
        {
            double R = 6371000, dLat = (b.lat - a.lat) * Math.PI / 180, dLng = (b.lng - a.lng) * Math.PI / 180;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(a.lat * Math.PI / 180) * Math.Cos(b.lat * Math.PI / 180) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 2 * R * Math.Asin(Math.Sqrt(h));
        }

        /// <summary>route/v1/driving/{lng,lat;lng,lat...}: OSRM's answer shape, each leg a straight
        /// line between the points, its distance from the coordinates and its time at town speed.</summary>
        public static JsonObject Route(Call c)
        {
            string chain = c.Path[(c.Path.LastIndexOf('/') + 1)..];
            var points = new List<(double lat, double lng)>();
            foreach (var pair in Uri.UnescapeDataString(chain).Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = pair.Split(',');
                if (xy.Length != 2 || !double.TryParse(xy[0], NumberStyles.Float, Inv, out var lng) || !double.TryParse(xy[1], NumberStyles.Float, Inv, out var lat)
                    || Math.Abs(lat) > 90 || Math.Abs(lng) > 180)
                    throw new Refusal(400, "Invalid coordinate: " + pair);
                points.Add((lat, lng));
            }
            if (points.Count < 2) throw new Refusal(400, "A route needs at least two coordinates.");
            var q = HttpUtility.ParseQueryString(c.Query);
            var legs = new JsonArray();
            double total = 0;
            for (int i = 0; i + 1 < points.Count; i++)
            {
                double m = Math.Round(Metres(points[i], points[i + 1]), 1), sec = Math.Round(m / MetresPerSecond, 1);
                total += m;
                var leg = new JsonObject { ["distance"] = m, ["duration"] = sec, ["summary"] = "" };
                if (q["steps"] == "true")
                    leg["steps"] = Arr(
                    [
                        new JsonObject { ["distance"] = m, ["duration"] = sec, ["name"] = "", ["maneuver"] = new JsonObject { ["type"] = "depart" } },
                        new JsonObject { ["distance"] = 0, ["duration"] = 0, ["name"] = "", ["maneuver"] = new JsonObject { ["type"] = "arrive" } },
                    ]);
                legs.Add(leg);
            }
            var route = new JsonObject { ["distance"] = Math.Round(total, 1), ["duration"] = Math.Round(total / MetresPerSecond, 1), ["legs"] = legs };
            if (q["overview"] != "false")
                route["geometry"] = new JsonObject { ["type"] = "LineString", ["coordinates"] = Arr(points.Select(p => (JsonNode?)new JsonArray(p.lng, p.lat))) };
            return new JsonObject
            {
                ["code"] = "Ok", ["routes"] = Arr([route]),
                ["waypoints"] = Arr(points.Select(p => (JsonNode?)new JsonObject { ["name"] = "", ["location"] = new JsonArray(p.lng, p.lat) })),
            };
        }
    }
}

public static partial class Routes
{
    const string PlainTile = "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEUlEQVR42mN4+vw1VsQwtCQA4jWtwRT+fPoAAAAASUVORK5CYII=";

    static void AddDispatch()
    {
        // The road router, reached through the app's WELRINEX_OSRM setting (this host + "/osrm").
        All["osrm/route/v1/driving/"] = Actions.Dispatch.Route;
        // The map's street tiles (the app's WELRINEX_TILES setting: this host + "/tiles"): imagery,
        // so every tile is the same plain light-grey picture.
        All["tiles/"] = _ => new JsonObject { ["file_base64"] = PlainTile };
        // A work order's page photos and a visit's media, as the desk's pictures fetch them.
        All["wo_photo/"] = c =>
        {
            var parts = c.Path.Split('/');
            var wo = parts.Length == 3 && long.TryParse(parts[1], out var id) ? c.Store.Find("work_orders", id) : null;
            string data = wo == null ? "" : (string?)wo["photo_" + parts[2] + "_base64"] ?? "";
            return data.Length > 0 ? new JsonObject { ["file_base64"] = data } : throw new Refusal(404, "No such photo.");
        };
        // The app host's jobs payload, which a work order's or an invoice's Back reads (Program.cs
        // Show): the jobs screen, the Work orders list, drawn from it when Back returns there.
        All["jobs_ui"] = Actions.WorkOrders.Screen;
        All["wo_media/"] = c =>
        {
            var m = long.TryParse(c.Path["wo_media/".Length..], out var id) ? c.Store.Find("appt_media", id) : null;
            return ((string?)m?["data_base64"] ?? "").Length > 0 ? new JsonObject { ["file_base64"] = m!["data_base64"]!.DeepClone() } : throw new Refusal(404, "No such file.");
        };
        // phone.php takes its verb in the query (?action=...); the dispatch board asks it for route mails.
        var phone = All.GetValueOrDefault("phone.php");
        All["phone.php"] = c =>
        {
            var q = HttpUtility.ParseQueryString(c.Query);
            if (q["action"] == "dispatch_email_preview")
            {
                if (c.Session == null) throw new Refusal(401, "Please sign in again.");
                return Actions.Dispatch.EmailPreview(c, q);
            }
            return phone != null ? phone(c) : throw new Refusal(400, "Unknown action: " + q["action"]);
        };
    }
}
