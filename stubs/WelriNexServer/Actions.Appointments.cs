// The stand-in's dashboard, calendar, appointment, booking and weather actions, computed from the
// appointments table (with clients, staff, services, bookings, invoices, payments and checklists).
// An appointment row keeps date (yyyy-MM-dd), start and end (HH:mm), team (staff ids) and status;
// View turns it into the job the app's boards, cards and editors read.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const int MediaMax = 30;

    static void AddAppointments()
    {
        var own = new Dictionary<string, Func<Call, JsonObject>>
        {
            ["dashboard"] = Dashboard,
            ["calendar"] = Calendar,
            ["appt_week"] = Week,
            ["appt_search"] = Search,
            ["appt_get"] = c => new JsonObject { ["appointment"] = View(c.Store, Appt(c)) },
            ["appt_meta"] = Meta,
            ["appt_clients"] = ApptClients,
            ["appt_save"] = Save,
            ["appt_status"] = c => Change(c, a => a["status"] = c.Str("status").Length > 0 ? c.Str("status") : throw new Refusal(400, "The status is missing.")),
            // The day card's "1-Day T/O" sends the id alone and flips the flag; the editor's toggle sends its value.
            ["appt_flag"] = c => Change(c, a => a["turnover"] = c.Req.ContainsKey("turnover") ? On(c.Req, "turnover") : !On(a, "turnover")),
            ["appt_delete"] = ApptDelete,
            ["appt_reschedule"] = Reschedule,
            ["appt_assign"] = Assign,
            ["appt_recur"] = Recur,
            // The recurring list's bulk calls send their verb in "action" (MainWindow.PaymentDialogRecurVisits.cs,
            // MainWindow.BulkEditReportHandlers.cs), which replaces the envelope's action name; they arrive as these.
            ["cancel"] = c => Bulk(c, "cancel"),
            ["delete"] = c => Bulk(c, "delete"),
            ["edit"] = c => Bulk(c, "edit"),
            ["appt_future"] = Future,
            ["appt_notify_opts"] = NotifyOpts,
            ["appt_notify_send"] = NotifySend,
            ["appt_media"] = Media,
            ["appt_checklist"] = Checklist,
            // The notes editor sends the appointment's id under "client_id" (MainWindow.ClientDocsUploads.cs).
            ["appointment_update"] = c => Change(c, a => a["notes"] = c.Req.ContainsKey("notes") ? c.Str("notes") : throw new Refusal(400, "The notes are missing."), "client_id"),
            ["appt_rebuild"] = c => { var a = Appt(c, c.Long("id") > 0 ? "id" : "client_id"); a["note_text"] = string.Join("\n", WorkOrder(View(c.Store, a), F(a, "notes"))); c.Store.Wrote("appointments"); return new JsonObject { ["msg"] = "Appointment note rebuilt.", ["note"] = a["note_text"]!.DeepClone() }; },
            ["appt_pdf"] = ApptPdf,
            ["send_appt_confirmations"] = SendConfirmations,
            ["reminder_add"] = ReminderAdd,
            ["booking_decide"] = BookingDecide,
            ["weather"] = c => Forecast(c, Today, Today.AddDays(9)),
            ["weather_range"] = WeatherRange,
            ["weather_month"] = WeatherMonth,
            ["weather_day"] = WeatherDay,
        };
        foreach (var kv in own) All[kv.Key] = kv.Value;
        var screen = All["screen"];
        All["screen"] = c => c.Str("screen") == "bookings" ? BookingsScreen(c) : screen(c);
    }

    // ---------- readers and helpers ----------

    static string F(JsonObject? r, string k) => r?[k] switch
    {
        null => "",
        JsonValue v when v.TryGetValue(out string? s) => s,
        JsonNode n => n.ToJsonString(),
    };

    static double Num(JsonObject r, string k) => double.TryParse(F(r, k).TrimStart('$'), NumberStyles.Any, Inv, out var d) ? d : 0;
    static long Lng(JsonObject r, string k) => long.TryParse(F(r, k), NumberStyles.Integer, Inv, out var n) ? n : 0;
    static bool On(JsonObject r, string k) => F(r, k) is "true" or "True" or "1";
    static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
    static JsonArray Ids(IEnumerable<long> ids) => Arr(ids.Select(i => (JsonNode?)i));
    static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    static DateTime Today => DateTime.Today;
    static DateTime? Day(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d) ? d : null;
    static DateTime NeedDay(Call c, string key) => Day(c.Str(key)) ?? throw new Refusal(400, $"The {key} is missing or is not a date (yyyy-MM-dd).");
    static string Money(double v) => "$" + v.ToString("N0", Inv);

    /// <summary>Ids sent as an array (numbers or strings) or as one comma-separated string.</summary>
    static List<long> IdList(JsonNode? n) =>
        (n is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : x?.ToJsonString() ?? "")
            : n is JsonValue one && one.TryGetValue(out string? line) ? line.Split(',') : n is JsonValue num ? [num.ToJsonString()] : [])
        .Select(s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var id) ? id : 0).Where(id => id > 0).ToList();

    /// <summary>"9:00 AM", "09:00" or "14:30" as "HH:mm"; blank stays blank, anything else is refused.</summary>
    static string Hm(string s, string what)
    {
        if (s.Length == 0) return "";
        if (DateTime.TryParse(s, Inv, DateTimeStyles.NoCurrentDateDefault, out var t)) return t.ToString("HH:mm", Inv);
        throw new Refusal(400, $"The {what} time is not a time: {s}");
    }

    static string Pretty(string hm) => DateTime.TryParseExact(hm, "HH:mm", Inv, DateTimeStyles.None, out var t) ? t.ToString("h:mm tt", Inv) : "";

    static IEnumerable<JsonObject> Appts(Store s) => s.Rows("appointments");
    static IEnumerable<JsonObject> Ordered(IEnumerable<JsonObject> rows) => rows.OrderBy(a => F(a, "date"), StringComparer.Ordinal).ThenBy(a => F(a, "start"), StringComparer.Ordinal);
    static bool Cancelled(JsonObject a) => F(a, "status").StartsWith("Cancel", StringComparison.OrdinalIgnoreCase);
    static bool Ahead(JsonObject a) => string.CompareOrdinal(F(a, "date"), Ymd(Today)) >= 0;
    static List<long> Team(JsonObject a) => IdList(a["team"]);

    static JsonObject Appt(Call c, string key = "id")
    {
        long id = c.Long(key);
        if (id < 1) throw new Refusal(400, "The appointment id is missing.");
        return c.Store.Find("appointments", id) ?? throw new Refusal(404, "That appointment is no longer on the book.");
    }

    static JsonObject Change(Call c, Action<JsonObject> edit, string key = "id")
    {
        edit(Appt(c, key));
        c.Store.Wrote("appointments");
        return new JsonObject();
    }

    /// <summary>The appointment as the app reads it: client, address, times, team and flags.</summary>
    static JsonObject View(Store s, JsonObject a)
    {
        var cl = s.Find("clients", Lng(a, "client_id")) ?? new JsonObject();
        var team = Team(a).Select(id => s.Find("staff", id)).OfType<JsonObject>().ToList();
        string status = F(a, "status").Length > 0 ? F(a, "status") : "Active";
        string first = F(a, "first").Length > 0 ? F(a, "first") : F(cl, "first"), last = F(a, "last").Length > 0 ? F(a, "last") : F(cl, "last");
        var v = new JsonObject
        {
            ["id"] = Store.Id(a), ["client_id"] = Lng(a, "client_id"),
            ["name"] = F(cl, "name").Length > 0 ? F(cl, "name") : $"{first} {last}".Trim(), ["first"] = first, ["last"] = last,
            ["date"] = F(a, "date"), ["time"] = Pretty(F(a, "start")), ["end"] = Pretty(F(a, "end")), ["start_hm"] = F(a, "start"), ["end_hm"] = F(a, "end"),
            ["service"] = F(a, "service"), ["price"] = Num(a, "price"), ["status"] = status,
            ["cancelled"] = Cancelled(a), ["completed"] = status == "Completed",
            ["provider"] = team.Count > 0 ? string.Join(", ", team.Select(t => F(t, "name"))) : "Unassigned",
            ["provider_id"] = team.Count > 0 ? Store.Id(team[0]).ToString(Inv) : "",
            ["team"] = Arr(team.Select(t => (JsonNode?)Store.Id(t).ToString(Inv))),
            ["color"] = team.Count > 0 ? F(team[0], "color") : "",
            ["invoice_url"] = "",
            ["properties"] = cl["properties"]?.DeepClone() ?? new JsonArray(),
            ["doc_count"] = s.Rows("appt_media").Count(m => Lng(m, "appointment_id") == Store.Id(a)),
        };
        var place = Place(a, cl);
        foreach (var k in new[] { "phone", "email" }) v[k] = F(cl, k);
        foreach (var k in new[] { "address", "city", "state", "zip" }) v[k] = F(place, k);
        foreach (var k in new[] { "notes", "bedrooms", "beds", "bathrooms", "sqft", "access", "property_id", "frequency", "invoice_id", "work_order_id", "ach_deposit" }) v[k] = F(a, k);
        foreach (var k in new[] { "paid", "ach", "recurring", "assessment", "turnover", "flagged" }) v[k] = On(a, k);
        // A visit with an invoice is paid when its invoice is.
        if (s.Find("invoices", Lng(a, "invoice_id")) is { } inv) v["paid"] = F(inv, "status") == "paid";
        return v;
    }

    /// <summary>The service address: the client's property the visit names (property_id); without one, the client's own.</summary>
    static JsonObject Place(JsonObject a, JsonObject cl) =>
        (cl["properties"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(p => Lng(a, "property_id") > 0 && Store.Id(p) == Lng(a, "property_id")) ?? cl;

    // ---------- the day, the week and the calendar ----------

    static JsonObject Week(Call c)
    {
        var anchor = c.Str("date").Length > 0 ? NeedDay(c, "date") : Today;
        string mode = c.Str("mode").Length > 0 ? c.Str("mode") : "week";
        DateTime start, end;
        switch (mode)
        {
            case "day": start = end = anchor; break;
            case "span": start = anchor; end = anchor.AddDays(Math.Max(1, c.Long("span")) - 1); break;
            case "week": start = anchor.AddDays(-(int)anchor.DayOfWeek); end = start.AddDays(6); break;
            case "month": start = new DateTime(anchor.Year, anchor.Month, 1); end = start.AddMonths(1).AddDays(-1); break;
            default: throw new Refusal(400, "Unknown calendar view: " + mode);
        }
        var byDay = Appts(c.Store).GroupBy(a => F(a, "date")).ToDictionary(g => g.Key, g => g.ToList());
        var days = new JsonArray();
        for (var d = start; d <= end; d = d.AddDays(1))
            days.Add(new JsonObject
            {
                ["date"] = Ymd(d), ["label"] = d.ToString("ddd", Inv), ["dom"] = d.Day.ToString(Inv),
                ["jobs"] = Arr(Ordered(byDay.GetValueOrDefault(Ymd(d)) ?? []).Select(a => View(c.Store, a))),
            });
        var prev = mode == "month" ? start.AddMonths(-1) : start.AddDays(-(end - start).Days - 1);
        return new JsonObject { ["mode"] = mode, ["start"] = Ymd(start), ["end"] = Ymd(end), ["focus"] = Ymd(anchor), ["prev"] = Ymd(prev), ["next"] = Ymd(end.AddDays(1)), ["days"] = days };
    }

    static JsonObject Calendar(Call c)
    {
        if (!DateTime.TryParseExact(c.Str("month"), "yyyy-MM", Inv, DateTimeStyles.None, out var m)) throw new Refusal(400, "The month is missing or is not yyyy-MM.");
        string prefix = m.ToString("yyyy-MM-", Inv);
        var days = new JsonObject();
        foreach (var g in Appts(c.Store).Where(a => !Cancelled(a) && F(a, "date").StartsWith(prefix)).GroupBy(a => F(a, "date")).OrderBy(g => g.Key))
            days[g.Key] = g.Count();
        return new JsonObject { ["month"] = m.ToString("yyyy-MM", Inv), ["days"] = days };
    }

    static JsonObject Search(Call c)
    {
        string q = c.Str("q"), from = c.Str("from"), to = c.Str("to");
        if (q.Length == 0) throw new Refusal(400, "Type a name, service or city to search for.");
        if (from.Length > 0 && Day(from) == null || to.Length > 0 && Day(to) == null) throw new Refusal(400, "The from and to dates are yyyy-MM-dd.");
        var rows = Ordered(Appts(c.Store).Where(a => (from.Length == 0 || string.CompareOrdinal(F(a, "date"), from) >= 0) && (to.Length == 0 || string.CompareOrdinal(F(a, "date"), to) <= 0)))
            .Select(a => View(c.Store, a))
            .Where(v => new[] { "name", "service", "city", "provider", "phone", "email", "address", "status", "notes" }.Any(k => F(v, k).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Take(100);
        return new JsonObject { ["rows"] = Arr(rows) };
    }

    static JsonObject Meta(Call c)
    {
        var services = c.Store.Rows("services").ToList();
        var used = Appts(c.Store).GroupBy(a => F(a, "service"), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        return new JsonObject
        {
            ["team"] = Arr(c.Store.Rows("staff").Where(s => F(s, "active") != "false").Select(s => new JsonObject { ["id"] = Store.Id(s), ["name"] = F(s, "name"), ["color"] = F(s, "color"), ["active"] = true })),
            ["services"] = Arr(services.Select(s => (JsonNode?)F(s, "name"))),
            ["popular"] = Arr(services.OrderByDescending(s => used.GetValueOrDefault(F(s, "name"))).Take(5).Select(s => (JsonNode?)F(s, "name"))),
            ["groups"] = Arr(services.GroupBy(s => F(s, "category")).Select(g => new JsonObject { ["category"] = g.Key, ["names"] = Arr(g.Select(s => (JsonNode?)F(s, "name"))) })),
        };
    }

    static JsonObject ApptClients(Call c)
    {
        string q = c.Str("q"), digits = new(q.Where(char.IsDigit).ToArray());
        var hits = c.Store.Rows("clients")
            .Where(p => q.Length > 0 && (new[] { "name", "phone", "email", "address", "city", "zip" }.Any(k => F(p, k).Contains(q, StringComparison.OrdinalIgnoreCase))
                || digits.Length >= 3 && new string(F(p, "phone").Where(char.IsDigit).ToArray()).Contains(digits)))
            .Take(20)
            .Select(p => p.DeepClone().AsObject().Also(o => o["detail"] = string.Join(" · ", new[] { F(p, "address"), F(p, "city") }.Where(x => x.Length > 0))));
        return new JsonObject { ["clients"] = Arr(hits) };
    }

    // ---------- writing appointments ----------

    static JsonObject Save(Call c)
    {
        long id = c.Long("id"), cid = c.Long("client_id");
        var a = id > 0 ? Appt(c) : new JsonObject();
        if (id < 1 && cid < 1) throw new Refusal(400, "Pick a customer first.");
        if (cid > 0 && c.Store.Find("clients", cid) == null) throw new Refusal(400, "No such customer: " + cid);
        var date = NeedDay(c, "date");
        if (c.Str("service").Length == 0) throw new Refusal(400, "Choose a service before saving.");
        string start = Hm(c.Str("start"), "start"), end = Hm(c.Str("end"), "end");
        if (!double.TryParse(c.Str("price").Length > 0 ? c.Str("price").TrimStart('$') : "0", NumberStyles.Any, Inv, out var price) || price < 0)
            throw new Refusal(400, "The price is not a number.");
        var team = IdList(c.Req["team"]);
        if (team.Count == 0 && c.Long("provider_id") > 0) team.Add(c.Long("provider_id"));
        if (team.FirstOrDefault(t => c.Store.Find("staff", t) == null) is > 0 and var bad) throw new Refusal(400, "No staff member has id " + bad + ".");
        if (cid > 0) a["client_id"] = cid;
        a["first"] = c.Str("first_name"); a["last"] = c.Str("last_name");
        a["service"] = c.Str("service"); a["date"] = Ymd(date); a["start"] = start; a["end"] = end; a["price"] = price;
        foreach (var k in new[] { "notes", "bedrooms", "beds", "bathrooms", "sqft", "access", "property_id", "frequency" }) a[k] = c.Str(k);
        foreach (var k in new[] { "assessment", "turnover", "recurring" }) a[k] = On(c.Req, k);
        a["team"] = Ids(team);
        a["status"] = c.Str("status").Length > 0 ? c.Str("status") : F(a, "status").Length > 0 ? F(a, "status") : "Active";
        if (id > 0) c.Store.Wrote("appointments");
        else
        {
            c.Store.Insert("appointments", a);
            if (On(a, "recurring") && Step(F(a, "frequency"), date) != date) Repeat(c.Store, a, date);
        }
        return new JsonObject { ["id"] = Store.Id(a), ["date"] = Ymd(date) };
    }

    static DateTime Step(string freq, DateTime d) => freq switch
    {
        "weekly" => d.AddDays(7), "every2weeks" => d.AddDays(14), "every3weeks" => d.AddDays(21), "every4weeks" => d.AddDays(28),
        "monthly" => d.AddMonths(1), "every2months" => d.AddMonths(2), _ => d,
    };

    // A new recurring appointment books its series ahead: one visit per step of its frequency for
    // the next thirteen weeks, each carrying the first visit's id as series_id.
    static void Repeat(Store s, JsonObject first, DateTime date)
    {
        first["series_id"] = Store.Id(first);
        for (var d = Step(F(first, "frequency"), date); d <= date.AddDays(91); d = Step(F(first, "frequency"), d))
        {
            var next = first.DeepClone().AsObject();
            next["date"] = Ymd(d);
            next["status"] = "Active";
            s.Insert("appointments", next);
        }
    }

    static JsonObject ApptDelete(Call c)
    {
        long id = Store.Id(Appt(c));
        foreach (var m in c.Store.Rows("appt_media").Where(m => Lng(m, "appointment_id") == id).ToList()) c.Store.Delete("appt_media", Store.Id(m));
        c.Store.Delete("appointments", id);
        return new JsonObject();
    }

    /// <summary>A new date, and where sent a new time, provider and status (appt_reschedule, appt_recur move).</summary>
    static JsonObject Reschedule(Call c) => Change(c, a =>
    {
        a["date"] = Ymd(NeedDay(c, "date"));
        if (c.Req.ContainsKey("start")) a["start"] = Hm(c.Str("start"), "start");
        if (c.Req.ContainsKey("end")) a["end"] = Hm(c.Str("end"), "end");
        long pid = c.Long("provider_id");
        var team = Team(a);
        if (pid > 0 && c.Store.Find("staff", pid) == null) throw new Refusal(400, "No staff member has id " + pid + ".");
        // Moving a job to another provider hands it to them; the lead of a crew stays with the crew.
        if (pid > 0) a["team"] = Ids(team.Contains(pid) ? team.Where(t => t != pid).Prepend(pid) : [pid]);
        else if (c.Str("provider") == "Unassigned") a["team"] = new JsonArray();
        if (c.Str("status").Length > 0) a["status"] = c.Str("status");
    });

    static JsonObject Assign(Call c)
    {
        var a = Appt(c);
        string op = c.Str("op");
        if (op == "open")
            return new JsonObject
            {
                ["assigned"] = Arr(Team(a).Select(t => (JsonNode?)t.ToString(Inv))),
                ["staff"] = Arr(c.Store.Rows("staff").Select(s => new JsonObject { ["id"] = Store.Id(s), ["name"] = F(s, "name"), ["active"] = F(s, "active") != "false" })),
            };
        if (op is not ("save" or "set")) throw new Refusal(400, "Unknown op: " + op);
        if (!c.Req.ContainsKey(op == "set" ? "staff" : "team")) throw new Refusal(400, "The team is missing.");
        var ids = IdList(c.Req[op == "set" ? "staff" : "team"]);
        if (ids.FirstOrDefault(t => c.Store.Find("staff", t) == null) is > 0 and var bad) throw new Refusal(400, "No staff member has id " + bad + ".");
        a["team"] = Ids(ids.Distinct());
        c.Store.Wrote("appointments");
        return new JsonObject();
    }

    // ---------- recurring and future visits ----------

    static JsonObject Recur(Call c)
    {
        switch (c.Str("op"))
        {
            case "move": return Reschedule(c);
            case "list":
            {
                var a = Appt(c);
                long sid = Lng(a, "series_id");
                var rows = Ordered(Appts(c.Store).Where(x => !Cancelled(x) && Ahead(x) && (sid > 0 ? Lng(x, "series_id") == sid : Lng(x, "client_id") == Lng(a, "client_id"))))
                    .Select(x => View(c.Store, x)).ToList();
                return new JsonObject
                {
                    ["count"] = rows.Count, ["client_name"] = F(View(c.Store, a), "name"), ["mode"] = sid > 0 ? "series" : "client",
                    ["items"] = Arr(rows.Select(v => new JsonObject
                    {
                        ["id"] = F(v, "id"), ["date"] = F(v, "date"), ["current"] = Lng(v, "id") == Store.Id(a), ["service"] = F(v, "service"),
                        ["provider"] = F(v, "provider"), ["provider_id"] = F(v, "provider_id"), ["start"] = F(v, "start_hm"), ["end"] = F(v, "end_hm"),
                    })),
                };
            }
            case "clients":
            {
                var clients = Appts(c.Store).Where(a => On(a, "recurring") && !Cancelled(a) && Ahead(a)).GroupBy(a => Lng(a, "client_id")).Select(g =>
                {
                    var cl = c.Store.Find("clients", g.Key) ?? new JsonObject();
                    var next = Ordered(g).First();
                    var freqs = g.Select(a => F(a, "frequency")).Where(f => f.Length > 0).GroupBy(f => f).OrderByDescending(f => f.Count()).Select(f => f.Key).ToList();
                    return new JsonObject
                    {
                        ["client_id"] = g.Key.ToString(Inv), ["name"] = F(cl, "name"), ["frequency"] = freqs.FirstOrDefault() ?? "", ["also"] = string.Join(", ", freqs.Skip(1)),
                        ["next"] = F(next, "date"), ["upcoming"] = g.Count(), ["service"] = F(next, "service"), ["city"] = F(cl, "city"), ["phone"] = F(cl, "phone"),
                    };
                }).OrderBy(o => F(o, "name"));
                return new JsonObject { ["clients"] = Arr(clients) };
            }
            case "schedule":
            {
                long cid = c.Long("client_id");
                var cl = c.Store.Find("clients", cid) ?? throw new Refusal(400, "No such customer: " + c.Str("client_id"));
                var rows = Ordered(Appts(c.Store).Where(a => Lng(a, "client_id") == cid && On(a, "recurring") && Ahead(a))).ToList();
                return new JsonObject
                {
                    ["client_id"] = cid.ToString(Inv), ["name"] = F(cl, "name"), ["city"] = F(cl, "city"), ["phone"] = F(cl, "phone"),
                    ["frequency"] = rows.Select(a => F(a, "frequency")).FirstOrDefault(f => f.Length > 0) ?? "",
                    ["items"] = Arr(rows.Select(a => new JsonObject
                    {
                        ["id"] = Store.Id(a).ToString(Inv), ["date"] = F(a, "date"), ["start"] = Pretty(F(a, "start")), ["end"] = Pretty(F(a, "end")),
                        ["service"] = F(a, "service"), ["status"] = F(a, "status"), ["price"] = Num(a, "price"),
                    })),
                };
            }
            default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
        }
    }

    static JsonObject Bulk(Call c, string verb)
    {
        if (c.Str("op") != "bulk") throw new Refusal(400, "Unknown action: " + verb);
        var rows = IdList(c.Req["ids"]).Select(i => c.Store.Find("appointments", i)).OfType<JsonObject>().ToList();
        if (rows.Count == 0) throw new Refusal(400, "Pick at least one visit.");
        if (verb == "edit")
        {
            long days = c.Long("days");
            if (c.Req.ContainsKey("days") && (days == 0 || Math.Abs(days) > 120)) throw new Refusal(400, "The day shift is a whole number from -120 to 120, other than 0.");
            string start = Hm(c.Str("start"), "start"), end = Hm(c.Str("end"), "end");
            if (start.Length == 0 != (end.Length == 0)) throw new Refusal(400, "Send both a start and an end.");
            double price = 0;
            if (c.Str("price").Length > 0 && (!double.TryParse(c.Str("price"), NumberStyles.Any, Inv, out price) || price < 0)) throw new Refusal(400, "The price is not a number.");
            if (days == 0 && start.Length == 0 && c.Str("price").Length == 0) throw new Refusal(400, "Send a day shift, a time or a price.");
            foreach (var a in rows)
            {
                if (days != 0 && Day(F(a, "date")) is { } d) a["date"] = Ymd(d.AddDays(days));
                if (start.Length > 0) { a["start"] = start; a["end"] = end; }
                if (c.Str("price").Length > 0) a["price"] = price;
            }
        }
        else if (verb == "cancel") rows.ForEach(a => a["status"] = "Cancelled");
        else rows.ForEach(a => c.Store.Table("appointments").Remove(a));
        c.Store.Wrote("appointments");
        return new JsonObject { ["count"] = rows.Count };
    }

    static JsonObject Future(Call c)
    {
        string op = c.Str("op");
        if (op is "cancel" or "cancel_list")
        {
            var rows = IdList(c.Req["ids"]).Select(i => c.Store.Find("appointments", i)).OfType<JsonObject>().Where(a => !Cancelled(a)).ToList();
            if (!c.Req.ContainsKey("ids")) throw new Refusal(400, "The visits to cancel are missing.");
            rows.ForEach(a => a["status"] = "Cancelled");
            if (rows.Count > 0) c.Store.Wrote("appointments");
            return new JsonObject { ["cancelled"] = rows.Count, ["count"] = rows.Count };
        }
        if (op != "list") throw new Refusal(400, "Unknown op: " + op);
        var appt = Appt(c);
        var others = Ordered(Appts(c.Store).Where(a => Store.Id(a) != Store.Id(appt) && Lng(a, "client_id") == Lng(appt, "client_id") && !Cancelled(a) && Ahead(a))).ToList();
        return new JsonObject
        {
            ["count"] = others.Count, ["client_name"] = F(View(c.Store, appt), "name"),
            ["items"] = Arr(others.Select(a => new JsonObject
            {
                ["id"] = Store.Id(a).ToString(Inv), ["date"] = F(a, "date"), ["start"] = Pretty(F(a, "start")), ["end"] = Pretty(F(a, "end")),
                ["service"] = F(a, "service"), ["status"] = F(a, "status"),
            })),
        };
    }

    // ---------- telling people ----------

    /// <summary>Keeps an outgoing email (mail, folder sent) or text (im_messages, out); false when there is no address.</summary>
    static bool Send(Store s, bool sms, string to, string subject, string body)
    {
        if (sms ? !to.Any(char.IsDigit) : !to.Contains('@')) return false;
        string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv);
        if (sms) s.Insert("im_messages", new JsonObject { ["direction"] = "out", ["phone"] = to, ["body"] = body, ["date"] = now, ["is_read"] = 1 });
        else s.Insert("mail", new JsonObject { ["folder"] = "sent", ["from"] = F(s.Company, "email"), ["to"] = to, ["subject"] = subject, ["body"] = body, ["date"] = now, ["is_read"] = 1 });
        return true;
    }

    static string Told(Store s, bool sms, string to, string subject, string body, string who) =>
        Send(s, sms, to, subject, body) ? $"{who} sent to {to}." : $"{who}: no {(sms ? "phone number" : "email address")} on file, not sent.";

    static JsonObject? Provider(Call c, JsonObject a) =>
        c.Store.Find("staff", c.Long("provider_id")) ?? Team(a).Select(t => c.Store.Find("staff", t)).OfType<JsonObject>().FirstOrDefault();

    static JsonObject NotifyOpts(Call c)
    {
        var a = Appt(c);
        var v = View(c.Store, a);
        var p = Provider(c, a);
        string email = c.Str("email").Length > 0 ? c.Str("email") : F(v, "email"), phone = c.Str("phone").Length > 0 ? c.Str("phone") : F(v, "phone");
        // Each channel as the notify dialog reads it: ticked when there is an address, locked with the reason when not.
        JsonObject Rule(string to, bool sms) => (sms ? to.Any(char.IsDigit) : to.Contains('@'))
            ? new JsonObject { ["on"] = true, ["lock"] = false, ["why"] = "" }
            : new JsonObject { ["on"] = false, ["lock"] = true, ["why"] = sms ? "No phone number on file." : "No email address on file." };
        return new JsonObject
        {
            ["provider"] = F(p, "name"), ["provider_email"] = F(p, "email"), ["provider_phone"] = F(p, "phone"), ["email"] = email, ["phone"] = phone,
            ["cust_email"] = Rule(email, false), ["cust_sms"] = Rule(phone, true), ["prov_email"] = Rule(F(p, "email"), false), ["prov_sms"] = Rule(F(p, "phone"), true),
        };
    }

    static JsonObject NotifySend(Call c)
    {
        var a = Appt(c);
        var v = View(c.Store, a);
        var p = Provider(c, a);
        string who = c.Str("customer").Length > 0 ? c.Str("customer") : F(v, "name");
        string moved = $"The {F(v, "service")} appointment for {who} has moved from {c.Str("old_when")} to {c.Str("new_when")}.";
        string sign = F(c.Store.Company, "name") + " · " + F(c.Store.Company, "phone");
        var r = new JsonObject();
        if (On(c.Req, "cust_email")) r["cust_email"] = Told(c.Store, false, F(v, "email"), "Your appointment has moved", $"Hi {who},\n\n{moved}\n\n{sign}", "Customer email");
        if (On(c.Req, "cust_sms")) r["cust_sms"] = Told(c.Store, true, F(v, "phone"), "", moved + " " + sign, "Customer text");
        if (On(c.Req, "prov_email")) r["prov_email"] = Told(c.Store, false, F(p, "email"), "A job has moved", moved, "Provider email");
        if (On(c.Req, "prov_sms")) r["prov_sms"] = Told(c.Store, true, F(p, "phone"), "", moved, "Provider text");
        return r;
    }

    static (string Subject, string Body) Confirmation(Store s, JsonObject v)
    {
        string when = (Day(F(v, "date"))?.ToString("dddd, MMMM d", Inv) ?? F(v, "date")) + " at " + F(v, "time");
        string where = string.Join(", ", new[] { F(v, "address"), F(v, "city") }.Where(x => x.Length > 0));
        return ($"Your {F(v, "service")} on {when}",
            $"Hi {F(v, "first")},\n\nThis confirms your {F(v, "service")} on {when}{(where.Length > 0 ? " at " + where : "")}.\n\n{F(s.Company, "name")} · {F(s.Company, "phone")}");
    }

    internal static JsonObject SendConfirmations(Call c)
    {
        var v = View(c.Store, Appt(c, "appointment_id"));
        var (subject, body) = Confirmation(c.Store, v);
        var lines = new List<string>();
        if (On(c.Req, "send_email")) lines.Add(Told(c.Store, false, F(v, "email"), subject, body, "Email"));
        if (On(c.Req, "send_text")) lines.Add(Told(c.Store, true, F(v, "phone"), subject, body, "Text"));
        if (lines.Count == 0) throw new Refusal(400, "Pick email or text.");
        return new JsonObject { ["message"] = string.Join(" ", lines) };
    }

    /// <summary>estimate_schedule_api.php: one confirmation channel per call, answered per channel.</summary>
    internal static JsonObject SendApptConfirm(Call c)
    {
        if (c.Session == null) throw new Refusal(401, "auth");
        if (c.Str("action") != "send_appt_confirm") throw new Refusal(400, "Unknown action: " + c.Str("action"));
        var v = View(c.Store, Appt(c, "appointment_id"));
        var (subject, body) = Confirmation(c.Store, v);
        var reply = new JsonObject();
        foreach (var (key, sms) in new[] { ("email", false), ("sms", true) })
            if (On(c.Req, key))
                reply[key] = Send(c.Store, sms, F(v, sms ? "phone" : "email"), subject, body)
                    ? new JsonObject { ["ok"] = true, ["to"] = F(v, sms ? "phone" : "email"), ["note"] = "" }
                    : new JsonObject { ["ok"] = false, ["error"] = sms ? "No phone number on file" : "No email address on file" };
        if (reply.Count == 0) throw new Refusal(400, "Pick email or text.");
        return reply;
    }

    static JsonObject ReminderAdd(Call c)
    {
        if (c.Str("content").Length == 0) throw new Refusal(400, "The reminder is empty.");
        c.Store.Insert("reminders", new JsonObject { ["content"] = c.Str("content"), ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv), ["user"] = c.Session!.User["username"]?.DeepClone() });
        return new JsonObject();
    }

    // ---------- photos, checklists and papers ----------

    static JsonObject Media(Call c)
    {
        string op = c.Str("op");
        switch (op)
        {
            case "file":
            {
                var m = c.Store.Find("appt_media", c.Long("id")) ?? throw new Refusal(404, "That file is gone.");
                return new JsonObject { ["name"] = F(m, "filename"), ["mime"] = F(m, "mime"), ["data_base64"] = F(m, "data_base64"), ["media_type"] = F(m, "media_type") };
            }
            case "delete":
                if (!c.Store.Delete("appt_media", c.Long("media_id") > 0 ? c.Long("media_id") : c.Long("id"))) throw new Refusal(404, "That file is gone.");
                return new JsonObject();
        }
        long id = Store.Id(Appt(c, "appointment_id"));
        var files = c.Store.Rows("appt_media").Where(m => Lng(m, "appointment_id") == id).ToList();
        switch (op)
        {
            case "list":
                JsonObject Row(JsonObject m) => new()
                {
                    ["id"] = Store.Id(m), ["media_type"] = F(m, "media_type"), ["filename"] = F(m, "filename"),
                    // The editor's panel fetches the thumbnail from thumb_url; the day desk's reads thumb_base64.
                    ["thumb_url"] = F(m, "media_type") == "photo" ? $"wo_media/{Store.Id(m)}" : "",
                    ["thumb_base64"] = F(m, "media_type") == "photo" ? F(m, "data_base64") : "",
                };
                return new JsonObject { ["media"] = Arr(files.Select(Row)), ["items"] = Arr(files.Select(Row)), ["max"] = MediaMax };
            case "upload":
            case "add":
            {
                if (files.Count >= MediaMax) throw new Refusal(400, $"This appointment already has {MediaMax} files.");
                string name = op == "upload" ? c.Str("filename") : Path.GetFileName(c.Str("path")), data = op == "upload" ? c.Str("data_base64") : "";
                if (name.Length == 0) throw new Refusal(400, "The file name is missing.");
                if (op == "upload" && (data.Length == 0 || !Convert.TryFromBase64String(data, new byte[data.Length], out _))) throw new Refusal(400, "The file data is missing or is not base64.");
                string ext = Path.GetExtension(name).ToLowerInvariant();
                string mime = ext switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp", ".mp4" => "video/mp4", ".mov" => "video/quicktime", ".webm" => "video/webm", _ => "application/octet-stream" };
                var m = c.Store.Insert("appt_media", new JsonObject
                {
                    ["appointment_id"] = id, ["media_type"] = (op == "upload" ? c.Str("kind") : c.Str("type")) == "video" ? "video" : "photo",
                    ["filename"] = name, ["mime"] = mime, ["data_base64"] = data, ["path"] = c.Str("path"), ["date"] = Ymd(Today),
                });
                return new JsonObject { ["id"] = Store.Id(m) };
            }
            case "email":
            {
                string to = new[] { "to", "recipient", "email" }.Select(c.Str).FirstOrDefault(x => x.Length > 0) ?? "";
                if (to.IndexOf('@') < 1) throw new Refusal(400, "Enter a valid email address.");
                if (files.Count == 0) throw new Refusal(400, "There are no photos or videos on this appointment.");
                var v = View(c.Store, c.Store.Find("appointments", id)!);
                Send(c.Store, false, to, $"Photos: {F(v, "name")} · {F(v, "date")}", "Attached: " + string.Join(", ", files.Select(m => F(m, "filename"))));
                return new JsonObject { ["count"] = files.Count, ["to"] = to, ["message"] = $"Emailed {files.Count} file(s) to {to}." };
            }
            default: throw new Refusal(400, "Unknown op: " + op);
        }
    }

    /// <summary>An appointment's checklist is its "checklist" {template_id, template_name, items[]};
    /// a customer's own copy of a template is kept on the client under checklist_custom.</summary>
    static JsonObject Checklist(Call c)
    {
        string op = c.Str("op");
        if (op == "print")
            return new JsonObject { ["message"] = "Blank checklist ready to print for " + ((string?)c.Obj("company")["name"] is { Length: > 0 } n ? n : F(c.Store.Company, "name")) + "." };
        var a = Appt(c, "appointment_id");
        var cl = c.Store.Find("clients", Lng(a, "client_id"));
        var run = a["checklist"] as JsonObject;
        var items = run?["items"] as JsonArray;
        JsonObject Item(long itemId) => items?.OfType<JsonObject>().FirstOrDefault(i => Store.Id(i) == itemId) ?? throw new Refusal(400, "No such checklist item: " + itemId);
        void Remember() => ((cl!["checklist_custom"] ??= new JsonObject()).AsObject())[F(run, "template_id")] =
            Arr(items!.OfType<JsonObject>().Select(i => new JsonObject { ["section"] = F(i, "section"), ["label"] = F(i, "label") }));
        switch (op)
        {
            case "get":
            case "list":
            {
                var custom = run == null ? null : cl?["checklist_custom"]?[F(run, "template_id")] as JsonArray;
                return new JsonObject
                {
                    ["state"] = run == null ? "none" : "attached",
                    ["run"] = run == null ? null : new JsonObject { ["template_id"] = Lng(run, "template_id"), ["template_name"] = F(run, "template_name") },
                    ["items"] = Arr((items ?? []).OfType<JsonObject>().Select(i => new JsonObject
                    {
                        ["id"] = Store.Id(i), ["section"] = F(i, "section"), ["label"] = F(i, "label"), ["done"] = On(i, "done"),
                        ["text"] = F(i, "label"), ["category"] = F(i, "section"), ["is_checked"] = On(i, "done"),
                    })),
                    ["templates"] = Arr(c.Store.Rows("checklists").Select(t => new JsonObject
                    {
                        ["id"] = Store.Id(t), ["name"] = F(t, "name"), ["title"] = F(t, "name"),
                        ["count"] = (t["items"] as JsonArray)?.Count ?? 0, ["item_count"] = (t["items"] as JsonArray)?.Count ?? 0,
                    })),
                    ["has_custom_for_customer"] = custom != null, ["custom_count"] = custom?.Count ?? 0, ["custom_title"] = F(run, "template_name"),
                };
            }
            case "toggle": Item(c.Long("item_id"))["done"] = On(c.Req, c.Req.ContainsKey("checked") ? "checked" : "done"); break;
            case "item_delete": items!.Remove(Item(c.Long("item_id"))); break;
            case "remove_item":
                items!.Remove(Item(c.Long("id")));
                if (cl != null) Remember();
                break;
            case "attach":
            {
                var t = c.Store.Find("checklists", c.Long("template_id")) ?? throw new Refusal(400, "Pick a checklist.");
                foreach (var x in c.Str("scope") == "future" ? FutureVisits(c.Store, a).Prepend(a) : [a])
                {
                    var source = cl?["checklist_custom"]?[Store.Id(t).ToString(Inv)] as JsonArray ?? t["items"] as JsonArray ?? [];
                    int n = 0;
                    x["checklist"] = new JsonObject
                    {
                        ["template_id"] = Store.Id(t), ["template_name"] = F(t, "name"),
                        ["items"] = Arr(source.OfType<JsonObject>().Select(i => new JsonObject { ["id"] = (long)++n, ["section"] = F(i, "section"), ["label"] = F(i, "label"), ["done"] = false })),
                    };
                }
                break;
            }
            case "detach":
            case "detach_all": a.Remove("checklist"); break;
            case "save_as_template":
            case "save_custom":
            case "pdf":
            {
                if (run == null || items == null) throw new Refusal(400, "Attach a checklist first.");
                if (op == "pdf")
                {
                    var v = View(c.Store, a);
                    var lines = items.OfType<JsonObject>().Select(i => (On(i, "done") ? "[x] " : "[  ] ") + (F(i, "section").Length > 0 ? F(i, "section") + ": " : "") + F(i, "label"));
                    return new JsonObject { ["pdf_base64"] = Pdf($"{F(run, "template_name")} - {F(v, "name")} - {F(v, "date")}", lines), ["filename"] = $"checklist-{Store.Id(a)}.pdf" };
                }
                if (op == "save_as_template")
                {
                    if (c.Str("name").Length == 0) throw new Refusal(400, "The checklist needs a name.");
                    c.Store.Insert("checklists", new JsonObject { ["name"] = c.Str("name"), ["items"] = Arr(items.OfType<JsonObject>().Select(i => new JsonObject { ["section"] = F(i, "section"), ["label"] = F(i, "label") })) });
                    return new JsonObject { ["message"] = "Saved as " + c.Str("name") + "." };
                }
                if (cl == null) throw new Refusal(400, "This appointment has no customer.");
                Remember();
                int applied = 0;
                if (c.Str("scope") == "future")
                    foreach (var x in FutureVisits(c.Store, a).Where(x => F(x["checklist"] as JsonObject, "template_id") == F(run, "template_id")))
                    {
                        var copy = run.DeepClone().AsObject();
                        foreach (var i in copy["items"]!.AsArray().OfType<JsonObject>()) i["done"] = false;
                        x["checklist"] = copy;
                        applied++;
                    }
                c.Store.Wrote("appointments");
                return new JsonObject { ["applied_future"] = applied };
            }
            default: throw new Refusal(400, "Unknown op: " + op);
        }
        c.Store.Wrote("appointments");
        return new JsonObject();
    }

    static IEnumerable<JsonObject> FutureVisits(Store s, JsonObject a) =>
        Appts(s).Where(x => Store.Id(x) != Store.Id(a) && Lng(x, "client_id") == Lng(a, "client_id") && !Cancelled(x) && Ahead(x)).ToList();

    /// <summary>The work order's lines: when, who, where, what and the notes.</summary>
    static IEnumerable<string> WorkOrder(JsonObject v, string notes) => new[]
    {
        $"{F(v, "service")}  {F(v, "date")}  {F(v, "time")} - {F(v, "end")}",
        $"Customer: {F(v, "name")}  {F(v, "phone")}  {F(v, "email")}",
        $"Address: {string.Join(", ", new[] { F(v, "address"), F(v, "city"), F(v, "state"), F(v, "zip") }.Where(x => x.Length > 0))}",
        $"Team: {F(v, "provider")}    Status: {F(v, "status")}    Price: ${Num(v, "price"):0.00}",
        F(v, "access").Length > 0 ? "Access: " + F(v, "access") : "",
        string.Join("   ", new[] { ("bedrooms", " bd"), ("bathrooms", " ba"), ("sqft", " sqft") }.Where(p => F(v, p.Item1).Length > 0).Select(p => F(v, p.Item1) + p.Item2)),
        notes.Length > 0 ? "Notes: " + notes : "",
    }.Where(l => l.Length > 0);

    static JsonObject ApptPdf(Call c)
    {
        var a = Appt(c, "appointment_id");
        var v = View(c.Store, a);
        var lines = WorkOrder(v, c.Req.ContainsKey("notes") ? c.Str("notes") : F(a, "notes")).SelectMany(l => l.Split('\n'));
        return new JsonObject { ["pdf_base64"] = Pdf($"{F(c.Store.Company, "name")} - Work order #{Store.Id(a)}", lines), ["filename"] = $"work-order-{Store.Id(a)}.pdf" };
    }

    /// <summary>A one-page PDF (Helvetica, US Letter) with a title and up to 44 lines, as base64.</summary>
    static string Pdf(string title, IEnumerable<string> lines)
    {
        static string Esc(string s) => new(s.Select(ch => ch is >= ' ' and <= '~' ? ch : '?').ToArray().SelectMany(ch => ch is '(' or ')' or '\\' ? new[] { '\\', ch } : [ch]).ToArray());
        var text = new StringBuilder($"BT /F1 16 Tf 50 740 Td ({Esc(title)}) Tj /F1 11 Tf 0 -10 Td");
        foreach (var l in lines.Take(44)) text.Append($" 0 -15 Td ({Esc(l)}) Tj");
        text.Append(" ET");
        string[] objs =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Length; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(pdf.ToString()));
    }

    // ---------- bookings ----------

    static JsonObject BookingView(Store s, JsonObject b)
    {
        var cl = s.Find("clients", Lng(b, "client_id")) ?? new JsonObject();
        string name = F(cl, "name").Length > 0 ? F(cl, "name") : F(b, "name");
        string when = (Day(F(b, "date"))?.ToString("ddd MMM d", Inv) ?? "") + (F(b, "time").Length > 0 ? " · " + Pretty(F(b, "time")) : "");
        var v = new JsonObject
        {
            ["id"] = Store.Id(b), ["client_id"] = Lng(b, "client_id"), ["appointment_id"] = Lng(b, "appointment_id"),
            ["name"] = name, ["first"] = F(cl, "first").Length > 0 ? F(cl, "first") : name.Split(' ')[0],
            ["when"] = when, ["time"] = Pretty(F(b, "time")), ["amount"] = Num(b, "amount"),
        };
        foreach (var k in new[] { "phone", "email", "address", "city" }) v[k] = F(cl, k).Length > 0 ? F(cl, k) : F(b, k);
        foreach (var k in new[] { "service", "date", "status", "note", "reason", "decided" }) v[k] = F(b, k);
        return v;
    }

    static JsonObject BookingsScreen(Call c)
    {
        string q = c.Str("q");
        var rows = c.Store.Rows("bookings").Select(b => BookingView(c.Store, b))
            .Where(v => q.Length == 0 || new[] { "name", "service", "phone", "email" }.Any(k => F(v, k).Contains(q, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(v => F(v, "status") == "pending" ? 0 : 1).ThenBy(v => F(v, "date"), StringComparer.Ordinal).ToList();
        var pending = rows.Where(v => F(v, "status") == "pending").ToList();
        string[] keys = ["id", "when", "name", "service", "phone", "status"];
        return new JsonObject
        {
            ["screen"] = "bookings", ["title"] = "Bookings",
            ["columns"] = Arr(keys.Select(k => (JsonNode?)(char.ToUpperInvariant(k[0]) + k[1..]))),
            ["rows"] = Arr(rows.Select(v => (JsonNode?)Arr(keys.Select(k => (JsonNode?)F(v, k))))),
            ["records"] = Arr(rows),
            ["total"] = pending.Count.ToString(Inv),
            ["work_market_value"] = pending.Sum(v => Num(v, "amount")).ToString("N2", Inv),
        };
    }

    static JsonObject BookingDecide(Call c)
    {
        var b = c.Store.Find("bookings", c.Long("id")) ?? throw new Refusal(404, "That booking request is gone.");
        string op = c.Str("op").Length > 0 ? c.Str("op") : c.Str("decision");
        if (F(b, "status") != "pending") throw new Refusal(400, "This booking was already " + F(b, "status") + ".");
        switch (op)
        {
            case "approve":
            {
                var service = c.Store.Rows("services").FirstOrDefault(s => string.Equals(F(s, "name"), F(b, "service"), StringComparison.OrdinalIgnoreCase));
                double amount = Num(b, "amount") > 0 ? Num(b, "amount") : service != null ? Num(service, "price") : 0;
                if (c.Str("amount").Length > 0 && (!double.TryParse(c.Str("amount").TrimStart('$'), NumberStyles.Any, Inv, out amount) || amount < 0)) throw new Refusal(400, "The amount is not a number.");
                if (c.Store.Find("clients", Lng(b, "client_id")) == null)
                {
                    var parts = F(b, "name").Split(' ', 2);
                    var cl = c.Store.Insert("clients", new JsonObject
                    {
                        ["name"] = F(b, "name"), ["first"] = parts[0], ["last"] = parts.Length > 1 ? parts[1] : "", ["phone"] = F(b, "phone"), ["email"] = F(b, "email"),
                        ["address"] = F(b, "address"), ["city"] = F(b, "city"), ["status"] = "active", ["type"] = "Residential",
                    });
                    b["client_id"] = Store.Id(cl);
                }
                string start = F(b, "time").Length > 0 ? F(b, "time") : "09:00";
                var appt = c.Store.Insert("appointments", new JsonObject
                {
                    ["client_id"] = Lng(b, "client_id"), ["service"] = F(b, "service"), ["date"] = F(b, "date").Length > 0 ? F(b, "date") : Ymd(Today),
                    ["start"] = start, ["end"] = DateTime.ParseExact(start, "HH:mm", Inv).AddMinutes(service != null && Num(service, "minutes") > 0 ? Num(service, "minutes") : 120).ToString("HH:mm", Inv),
                    ["price"] = amount, ["notes"] = F(b, "note"), ["team"] = new JsonArray(), ["status"] = "Active",
                });
                b["status"] = "approved"; b["appointment_id"] = Store.Id(appt); b["amount"] = amount;
                if (c.Store.Find("notifications", c.Long("note")) is { } n) n["is_read"] = 1;
                break;
            }
            case "decline":
                // The reason is asked for by the app's decline forms; the portal route sends none.
                b["status"] = "declined"; b["reason"] = c.Str("reason");
                break;
            case "to_sales":
            {
                var v = BookingView(c.Store, b);
                // The lead lands in the Contacted column, where the app's bookings desk says it goes;
                // a lead's name is kept as first and last, as the pipeline reads it.
                var parts = F(v, "name").Split(' ', 2);
                c.Store.Insert("leads", new JsonObject { ["first"] = parts[0], ["last"] = parts.Length > 1 ? parts[1] : "", ["phone"] = F(v, "phone"), ["email"] = F(v, "email"), ["service"] = F(v, "service"), ["notes"] = F(v, "note"), ["source"] = "booking", ["stage"] = "Contacted", ["date"] = Ymd(Today) });
                b["status"] = "sales";
                break;
            }
            default: throw new Refusal(400, "Unknown op: " + op);
        }
        b["decided"] = Ymd(Today);
        c.Store.Wrote("bookings");
        return new JsonObject();
    }

    // ---------- the dashboard ----------

    static JsonObject InvoiceView(Store s, JsonObject i)
    {
        var cl = s.Find("clients", Lng(i, "client_id")) ?? new JsonObject();
        double total = Num(i, "total"), due = i.ContainsKey("due") ? Num(i, "due") : Math.Max(0, total - Num(i, "paid"));
        return new JsonObject
        {
            ["id"] = Store.Id(i), ["number"] = F(i, "number"), ["name"] = F(cl, "name").Length > 0 ? F(cl, "name") : F(i, "name"),
            ["email"] = F(cl, "email"), ["date"] = F(i, "date"), ["total"] = total, ["due"] = due,
            ["status"] = F(i, "status").Length > 0 ? F(i, "status") : due > 0 ? "unpaid" : "paid",
        };
    }

    static JsonObject Kpi(string key, string label, string value, string tone, string screen) =>
        new() { ["key"] = key, ["label"] = label, ["value"] = value, ["tone"] = tone, ["screen"] = screen };

    /// <summary>The day each session's dashboard last showed, which the day step moves from.</summary>
    static readonly Dictionary<string, DateTime> DashDay = new();

    /// <summary>Route schedule/stepdate: the dashboard's ‹ › send only a step of days.</summary>
    public static JsonObject StepDate(Call c)
    {
        if (c.Session == null) throw new Refusal(400, "Please sign in again.");
        if (c.Long("step") == 0 && c.Str("step") != "0") throw new Refusal(400, "The step is a whole number of days.");
        var day = DashDay.GetValueOrDefault(c.Session.Token, Today).AddDays(c.Long("step"));
        DashDay[c.Session.Token] = day;
        return new JsonObject { ["date"] = Ymd(day) };
    }

    static JsonObject Dashboard(Call c)
    {
        var s = c.Store;
        var day = c.Str("date").Length > 0 ? NeedDay(c, "date") : Today;
        if (c.Session != null) DashDay[c.Session.Token] = day;
        string ymd = Ymd(day), month = day.ToString("yyyy-MM", Inv);
        var appts = Appts(s).ToList();
        var live = appts.Where(a => !Cancelled(a)).ToList();
        var pays = s.Rows("payments").Select(p => (Day: Day(F(p, "date")) ?? DateTime.MinValue, Amount: Num(p, "amount"))).ToList();
        double Paid(DateTime from, DateTime to) => pays.Where(p => p.Day >= from && p.Day < to).Sum(p => p.Amount);
        DateTime weekStart = day.AddDays(-(int)day.DayOfWeek), monthStart = new(day.Year, day.Month, 1);
        var invoices = s.Rows("invoices").Select(i => InvoiceView(s, i)).ToList();
        // Void and archived invoices are off the books (collections leaves them out too), so the
        // Unpaid card and list count only the rest.
        var unpaid = s.Rows("invoices").Where(i => !On(i, "archived") && !Billing.Void(i)).Select(i => InvoiceView(s, i)).Where(i => Num(i, "due") > 0).ToList();
        var monthJobs = live.Where(a => F(a, "date").StartsWith(month)).ToList();
        var bookings = s.Rows("bookings").ToList();
        var months = Enumerable.Range(1, 12).Select(m => new DateTime(day.Year, m, 1)).ToList();
        JsonArray Series(Func<DateTime, double> f) => Arr(months.Select(m => (JsonNode?)Math.Round(f(m), 2)));
        IEnumerable<JsonObject> In(DateTime m) => live.Where(a => F(a, "date").StartsWith(m.ToString("yyyy-MM", Inv)));
        var statuses = appts.Where(a => F(a, "date").StartsWith(month)).GroupBy(a => F(a, "status").Length > 0 ? F(a, "status") : "Active").ToList();
        var cleaners = monthJobs.SelectMany(a => Team(a).Select(t => F(s.Find("staff", t), "name"))).Where(n => n.Length > 0).GroupBy(n => n).ToList();
        int recurring = live.Where(a => On(a, "recurring") && Ahead(a)).Select(a => Lng(a, "client_id")).Distinct().Count();
        return new JsonObject
        {
            ["date"] = ymd,
            ["date_label"] = day.ToString("dddd, MMMM d, yyyy", Inv),
            ["appointments"] = Arr(Ordered(appts.Where(a => F(a, "date") == ymd)).Select(a => View(s, a))),
            ["kpis"] = new JsonArray
            {
                Kpi("week", "This week", Money(Paid(weekStart, weekStart.AddDays(7))), "emerald", ""),
                Kpi("month", "This month", Money(Paid(monthStart, monthStart.AddMonths(1))), "sky", ""),
                Kpi("avg", "Avg job", Money(monthJobs.Count > 0 ? monthJobs.Average(a => Num(a, "price")) : 0), "violet", ""),
                Kpi("unpaid", "Unpaid", Money(unpaid.Sum(i => Num(i, "due"))), "rose", "collections"),
                Kpi("recurring", "Recurring", recurring + (recurring == 1 ? " client" : " clients"), "teal", "appointments"),
                Kpi("bookings", "Bookings", bookings.Count(b => F(b, "status") == "pending") + " pending", "amber", "bookings"),
            },
            ["charts"] = new JsonObject
            {
                ["labels"] = Arr(months.Select(m => (JsonNode?)m.ToString("MMM", Inv))),
                ["revenue"] = Series(m => Paid(m, m.AddMonths(1))),
                ["prior"] = Series(m => Paid(m.AddYears(-1), m.AddYears(-1).AddMonths(1))),
                ["projected"] = Series(m => In(m).Where(a => Ahead(a) && F(a, "status") != "Completed").Sum(a => Num(a, "price"))),
                ["jobs_completed"] = Series(m => In(m).Count(a => F(a, "status") == "Completed")),
                ["jobs_booked"] = Series(m => In(m).Count()),
                ["status_labels"] = Arr(statuses.Select(g => (JsonNode?)g.Key)),
                ["status_counts"] = Arr(statuses.Select(g => (JsonNode?)g.Count())),
                ["cleaner_labels"] = Arr(cleaners.Select(g => (JsonNode?)g.Key)),
                ["cleaner_counts"] = Arr(cleaners.Select(g => (JsonNode?)g.Count())),
            },
            ["unpaid"] = Arr(unpaid.OrderBy(i => F(i, "date"), StringComparer.Ordinal).Select(i => i.DeepClone())),
            ["recent"] = Arr(invoices.OrderByDescending(i => F(i, "date"), StringComparer.Ordinal).Take(6).Select(i => i.DeepClone())),
            ["bookings"] = Arr(bookings.Where(b => F(b, "status") == "pending").Select(b => BookingView(s, b))),
            ["approved"] = Arr(bookings.Where(b => F(b, "status") == "approved").OrderByDescending(b => F(b, "decided"), StringComparer.Ordinal).Take(5).Select(b => BookingView(s, b))),
        };
    }

    // ---------- weather ----------
    // The real forecast comes from an outside weather service that this machine cannot reach. The
    // stand-in computes a plain, repeatable one from the date alone: a seasonal curve for the
    // highs, and a per-day wobble for the spread and the chance of rain.

    static JsonObject WxDay(DateTime d)
    {
        uint h = unchecked((uint)(d.Year * 400 + d.DayOfYear) * 2654435761u);
        int hi = (int)Math.Round(78 + 18 * Math.Cos((d.DayOfYear - 200) * 2 * Math.PI / 365.25)) + (int)(h % 9) - 4;
        int lo = hi - 14 - (int)(h / 9 % 7), rain = (int)(h / 63 % 10) * 10;
        var (icon, label) = hi < 36 && rain >= 40 ? ("snow", "Snow") : rain >= 80 ? ("storm", "Thunderstorms") : rain >= 60 ? ("rain", "Rain showers")
            : rain >= 40 ? ("drizzle", "Light rain") : rain >= 20 ? ("partly", "Partly cloudy") : ("sun", "Sunny");
        return new JsonObject
        {
            ["date"] = Ymd(d), ["hi"] = hi, ["lo"] = lo, ["rain"] = rain, ["icon"] = icon, ["label"] = label, ["wind"] = 4 + (int)(h / 630 % 12),
            ["narrative"] = $"{label}. High {hi}°, low {lo}°, {rain}% chance of rain.",
        };
    }

    static string Place(Store s) => string.Join(", ", new[] { F(s.Company, "city"), F(s.Company, "state") }.Where(x => x.Length > 0));

    static JsonObject Forecast(Call c, DateTime from, DateTime to)
    {
        if (to < from || (to - from).Days > 62) throw new Refusal(400, "The forecast range is at most 62 days, start before end.");
        var days = new JsonArray();
        for (var d = from; d <= to; d = d.AddDays(1)) days.Add(WxDay(d));
        return new JsonObject { ["place"] = Place(c.Store), ["today_index"] = Today >= from && Today <= to ? (Today - from).Days : 0, ["days"] = days };
    }

    static JsonObject WeatherRange(Call c) => Forecast(c, NeedDay(c, "start"), NeedDay(c, "end"));

    static JsonObject WeatherMonth(Call c)
    {
        if (!DateTime.TryParseExact(c.Str("ym"), "yyyy-MM", Inv, DateTimeStyles.None, out var m)) throw new Refusal(400, "The month is missing or is not yyyy-MM.");
        return Forecast(c, m, m.AddMonths(1).AddDays(-1));
    }

    static JsonObject WeatherDay(Call c)
    {
        var d = NeedDay(c, "date");
        var day = WxDay(d);
        int hi = (int)Num(day, "hi"), lo = (int)Num(day, "lo"), rain = (int)Num(day, "rain");
        var hours = new JsonArray();
        for (int hr = 6; hr <= 21; hr++)
            hours.Add(new JsonObject
            {
                ["time"] = $"{Ymd(d)}T{hr:00}:00", ["label"] = new DateTime(1, 1, 1, hr, 0, 0).ToString("h tt", Inv),
                ["icon"] = day["icon"]!.DeepClone(), ["sky"] = day["label"]!.DeepClone(),
                ["temp"] = lo + (int)Math.Round((hi - lo) * Math.Sin((hr - 6) / 18.0 * Math.PI)),
                ["rain"] = Math.Clamp(rain + (hr * 37 + d.DayOfYear * 11) % 21 - 10, 0, 100),
                ["wind"] = 3 + (hr * 7 + d.DayOfYear) % 10,
            });
        return new JsonObject
        {
            ["date"] = Ymd(d), ["place"] = Place(c.Store), ["narrative"] = day["narrative"]!.DeepClone(),
            ["summary"] = new JsonObject { ["hi"] = hi, ["lo"] = lo, ["rain"] = rain, ["label"] = day["label"]!.DeepClone(), ["icon"] = day["icon"]!.DeepClone() },
            ["hours"] = hours,
        };
    }
}

public static partial class Routes
{
    static void AddAppointments()
    {
        All["estimate_schedule_api.php"] = Actions.SendApptConfirm;
        All["schedule/stepdate"] = Actions.StepDate;
        // The confirmation dialog posts to this route of the host (PcCall, MainWindow.ApptConfirmEmailMonitor.cs) and reads ok and message itself.
        All["send_appt_confirmations"] = c =>
        {
            if (c.Session == null) throw new Refusal(401, "auth");
            var r = Actions.SendConfirmations(c);
            r["ok"] = true;
            return r;
        };
    }
}
