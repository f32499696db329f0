// The stand-in's staff actions: the staff board and editor (staff op list/save/delete and the
// older staff_save), days off (op availability_set, kept in staff_time_off), a person's schedule
// (op schedule: their appointments and days off), the staff forms (op forms/form_file, from the
// staff_forms table), the dashboard's top cleaners by month (cleaners), payroll runs (payroll,
// payroll_runs) and the weekly budget document (budget_doc, budget_docs).
// A staff row keeps name (first and last joined, as the other areas read it), active and color
// beside the editor's fields; a removed person stays in the table as archived, so past jobs keep
// their name.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddStaff()
    {
        foreach (var kv in Staff.Handlers) All[kv.Key] = kv.Value;
        var screen = All["screen"];
        All["screen"] = c => c.Str("screen") switch { "payroll" => Staff.PayrollScreen(c), "reports" => Staff.ReportsScreen(c), _ => screen(c) };
    }

    internal static class Staff
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["staff"] = c => c.Str("op") switch
            {
                "list" => new JsonObject { ["staff"] = Arr(People(c.Store).Select(s => (JsonNode?)Card(s))) },
                "save" => Save(c),
                "delete" => Remove(c),
                "availability_set" => SetAvailability(c),
                "schedule" => Schedule(c),
                "forms" => new JsonObject { ["forms"] = Arr(c.Store.Rows("staff_forms").Select(f => (JsonNode?)new JsonObject { ["id"] = Store.Id(f), ["name"] = F(f, "name") })) },
                "form_file" => FormFile(c),
                var op => throw new Refusal(400, "Unknown staff op: " + op),
            },
            ["staff_save"] = SaveOld,
            ["payroll"] = c => c.Str("op") switch
            {
                "run" => RunPayroll(c),
                "get" => GetRun(c),
                "refresh" => Draft(c, r => { Fill(c.Store, r); return "Refreshed from the schedule."; }),
                "approve" => Draft(c, r => { r["status"] = "approved"; return "Approved."; }),
                "delete" => Draft(c, r => { c.Store.Table("payroll_runs").Remove(r); return "Deleted."; }).Also(o => o["removed"] = 1),
                "pay" or "paid" => Move(c, "approved", "paid", "Only an approved payroll can be marked paid."),
                "reopen" => Move(c, "approved", "draft", "Only an approved payroll can be reopened."),
                "line_update" => LineUpdate(c, LineRun(c, c.Long("id")), c.Long("id"), c.Req),
                "save_line" => LineUpdate(c, Draft(c), Lng(c.Obj("line"), "id"), c.Obj("line")),
                "remove" => DropLine(c, LineRun(c, c.Long("id")), c.Long("id")),
                "drop_line" => DropLine(c, Draft(c), c.Long("line_id")),
                "add_person" => AddPerson(c),
                "pdf" => RunPdf(c),
                var op => throw new Refusal(400, "Unknown payroll op: " + op),
            },
            ["cleaners"] = Cleaners,
            ["budget_doc"] = BudgetDoc,
            ["report"] = Report,
        };

        static readonly string[] Fields = ["first", "last", "title", "email", "phone", "address", "date_of_birth", "hire_date",
            "emergency_contact_name", "emergency_contact_phone", "color", "notes", "status", "employment_type"];

        static IEnumerable<JsonObject> People(Store s) => s.Rows("staff").Where(r => !On(r, "archived")).OrderBy(r => F(r, "name"), StringComparer.OrdinalIgnoreCase);

        static JsonObject Person(Call c, string key = "id")
        {
            long id = c.Long(key);
            if (id < 1) throw new Refusal(400, "The staff id is missing.");
            var s = c.Store.Find("staff", id);
            return s == null || On(s, "archived") ? throw new Refusal(400, "That person is no longer on staff.") : s;
        }

        static string First(JsonObject s) => F(s, "first").Length > 0 ? F(s, "first") : F(s, "name").Split(' ', 2)[0];
        static string Last(JsonObject s) => F(s, "last").Length > 0 || F(s, "first").Length > 0 ? F(s, "last") : F(s, "name").Split(' ', 2).ElementAtOrDefault(1) ?? "";

        /// <summary>The person as the board, the editor and the rosters read them.</summary>
        static JsonObject Card(JsonObject s)
        {
            string first = First(s), last = Last(s), status = F(s, "status").Length > 0 ? F(s, "status") : On(s, "active") ? "Active" : "Inactive";
            string ssn = F(s, "ssn");
            var v = new JsonObject
            {
                ["id"] = Store.Id(s), ["name"] = F(s, "name"), ["first"] = first, ["last"] = last, ["active"] = On(s, "active"),
                ["status"] = status, ["employment_status"] = status, ["employment_type"] = F(s, "employment_type").Length > 0 ? F(s, "employment_type") : "Hourly",
                ["initials"] = string.Concat(new[] { first, last }.Where(x => x.Length > 0).Select(x => char.ToUpperInvariant(x[0]))),
                ["ssn_masked"] = ssn.Length >= 4 ? "***-**-" + ssn[^4..] : "not on file",
                ["pay_rate"] = Num(s, "pay_rate"), ["preferred_ids"] = Ids(IdList(s["preferred_ids"])), ["pairs"] = F(s, "pairs"),
                ["role"] = F(s, "role"),
            };
            foreach (var k in new[] { "title", "email", "phone", "address", "date_of_birth", "hire_date", "emergency_contact_name", "emergency_contact_phone", "color", "notes" }) v[k] = F(s, k);
            return v;
        }

        /// <summary>op=save: a new person when id is 0, else the edit; a blank SSN keeps the saved one.</summary>
        static JsonObject Save(Call c)
        {
            var st = c.Obj("staff");
            string first = F(st, "first").Trim(), last = F(st, "last").Trim();
            if (first.Length == 0) throw new Refusal(400, "Enter the first name.");
            string email = F(st, "email").Trim();
            if (email.Length > 0 && !email.Contains('@')) throw new Refusal(400, "The email is not an email address: " + email);
            if (!double.TryParse(F(st, "pay_rate").Trim().TrimStart('$') is { Length: > 0 } pr ? pr : "0", NumberStyles.Any, Inv, out var rate) || rate < 0)
                throw new Refusal(400, "The pay rate is not an amount: " + F(st, "pay_rate"));
            foreach (var k in new[] { "date_of_birth", "hire_date" })
                if (F(st, k).Trim().Length > 0 && Day(F(st, k).Trim()) == null) throw new Refusal(400, $"The {k.Replace('_', ' ')} is not a date (YYYY-MM-DD).");
            string color = F(st, "color").Trim();
            if (color.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")) throw new Refusal(400, "The color is not #RRGGBB: " + color);
            string ssn = new(F(st, "ssn").Where(char.IsDigit).ToArray());
            if (F(st, "ssn").Trim().Length > 0 && ssn.Length != 9) throw new Refusal(400, "The SSN needs 9 digits.");
            bool adding = c.Long("id") == 0;
            var s = adding ? new JsonObject { ["role"] = "cleaner" } : Person(c);
            foreach (var k in Fields) s[k] = F(st, k).Trim();
            if (color.Length == 0) s["color"] = "#8B5CF6";
            if (F(s, "status").Length == 0) s["status"] = "Active";
            s["name"] = $"{first} {last}".Trim();
            s["active"] = F(s, "status") == "Active";
            s["pay_rate"] = rate;
            s["preferred_ids"] = Ids(IdList(st["preferred_ids"]).Where(id => id != Store.Id(s)));
            s["pairs"] = string.Join(", ", IdList(s["preferred_ids"]).Select(id => c.Store.Find("staff", id)).OfType<JsonObject>().Select(p => F(p, "name")));
            if (ssn.Length == 9) s["ssn"] = ssn;
            else if (On(st, "clear_ssn")) s["ssn"] = "";
            if (F(st, "login_password").Length > 0) s["password_sha256"] = Hash(F(st, "login_password"));
            if (adding) c.Store.Insert("staff", s); else c.Store.Wrote("staff");
            return new JsonObject { ["id"] = Store.Id(s), ["message"] = (adding ? "Added " : "Saved ") + F(s, "name") + "." };
        }

        /// <summary>The older editor's save: name, email, role and active.</summary>
        static JsonObject SaveOld(Call c)
        {
            string name = c.Str("name");
            if (name.Length == 0) throw new Refusal(400, "Enter the name.");
            var s = c.Long("id") == 0 ? new JsonObject { ["color"] = "#8B5CF6" } : Person(c);
            s["name"] = name;
            s.Remove("first"); s.Remove("last");
            s["email"] = c.Str("email");
            s["role"] = c.Str("role");
            s["active"] = On(c.Req, "active");
            s["status"] = On(c.Req, "active") ? "Active" : "Inactive";
            if (Store.Id(s) == 0) c.Store.Insert("staff", s); else c.Store.Wrote("staff");
            return new JsonObject { ["id"] = Store.Id(s) };
        }

        static JsonObject Remove(Call c)
        {
            var s = Person(c);
            s["archived"] = true;
            s["active"] = false;
            s["status"] = "Archived";
            c.Store.Wrote("staff");
            return new JsonObject { ["removed"] = Store.Id(s) };
        }

        static JsonObject SetAvailability(Call c)
        {
            var s = Person(c);
            var dates = (c.Req["dates"] as JsonArray ?? []).Select(d => d is JsonValue v && v.TryGetValue(out string? t) ? t.Trim() : "").ToList();
            if (dates.Count == 0) throw new Refusal(400, "Pick at least one day.");
            if (dates.FirstOrDefault(d => Day(d) == null) is { } bad) throw new Refusal(400, "Not a date (yyyy-MM-dd): " + bad);
            long id = Store.Id(s);
            var table = c.Store.Table("staff_time_off");
            foreach (var old in c.Store.Rows("staff_time_off").Where(o => Lng(o, "staff_id") == id && dates.Contains(F(o, "date"))).ToList()) table.Remove(old);
            if (!On(c.Req, "available"))
            {
                string reason = c.Str("reason_type").Length > 0 ? c.Str("reason_type") : "personal";
                foreach (var d in dates.Distinct()) c.Store.Insert("staff_time_off", new JsonObject { ["staff_id"] = id, ["date"] = d, ["reason_type"] = reason, ["reason_note"] = c.Str("reason_note") });
            }
            c.Store.Wrote("staff");
            return new JsonObject { ["message"] = $"{dates.Distinct().Count()} day(s) marked {(On(c.Req, "available") ? "available" : "off")} for {F(s, "name")}." };
        }

        /// <summary>op=schedule: the person's jobs and days off from..to (or from and a number of days).</summary>
        static JsonObject Schedule(Call c)
        {
            var s = Person(c, c.Long("id") > 0 ? "id" : "staff_id");
            var from = NeedDay(c, "from");
            var to = c.Str("to").Length > 0 ? NeedDay(c, "to") : from.AddDays(Math.Max(1, c.Long("days")) - 1);
            if (to < from) throw new Refusal(400, "The schedule ends before it starts.");
            string f = Ymd(from), t = Ymd(to);
            bool In(JsonObject r) => string.CompareOrdinal(F(r, "date"), f) >= 0 && string.CompareOrdinal(F(r, "date"), t) <= 0;
            long id = Store.Id(s);
            var jobs = Ordered(Appts(c.Store).Where(a => In(a) && Team(a).Contains(id))).Select(a => View(c.Store, a));
            var off = c.Store.Rows("staff_time_off").Where(o => Lng(o, "staff_id") == id && In(o)).OrderBy(o => F(o, "date"), StringComparer.Ordinal)
                .Select(o => (JsonNode?)new JsonObject { ["date"] = F(o, "date"), ["reason_type"] = F(o, "reason_type"), ["reason_note"] = F(o, "reason_note") });
            return new JsonObject { ["id"] = id, ["name"] = F(s, "name"), ["from"] = f, ["to"] = t, ["jobs"] = Arr(jobs), ["time_off"] = Arr(off) };
        }

        /// <summary>op=form_file: the form's text as a one-page PDF or a plain Word file.</summary>
        static JsonObject FormFile(Call c)
        {
            var form = c.Store.Find("staff_forms", c.Long("form_id")) ?? throw new Refusal(400, "That form is not on file.");
            string ext = c.Str("ext"), slug = System.Text.RegularExpressions.Regex.Replace(F(form, "name").ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            var lines = F(form, "body").Split('\n');
            string b64 = ext switch
            {
                "pdf" => Pdf(F(form, "name"), lines),
                "docx" => Docx(F(form, "name"), lines),
                _ => throw new Refusal(400, "A form comes as pdf or docx, not " + ext),
            };
            return new JsonObject { ["file_base64"] = b64, ["filename"] = slug + "." + ext };
        }

        static string Docx(string title, IEnumerable<string> lines)
        {
            static string X(string s) => System.Security.SecurityElement.Escape(s);
            string Para(string s, bool bold = false) => $"<w:p><w:r>{(bold ? "<w:rPr><w:b/></w:rPr>" : "")}<w:t xml:space=\"preserve\">{X(s)}</w:t></w:r></w:p>";
            var parts = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
                ["word/document.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + Para(title, true) + string.Concat(lines.Select(l => Para(l))) + "</w:body></w:document>",
            };
            return Zip(parts);
        }

        /// <summary>A zip of text files (name, then its text), as base64.</summary>
        internal static string Zip(IEnumerable<KeyValuePair<string, string>> parts)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var p in parts)
                    using (var w = new StreamWriter(zip.CreateEntry(p.Key).Open(), new UTF8Encoding(false))) w.Write(p.Value);
            return Convert.ToBase64String(ms.ToArray());
        }

        // ---------- reports ----------

        /// <summary>The reports desk: the dashboard chart tiles, the web reports and the moved modules,
        /// with this month's numbers as its KPI line.</summary>
        public static JsonObject ReportsScreen(Call c)
        {
            string month = Ymd(Today)[..8];
            var done = Appts(c.Store).Where(a => !Cancelled(a) && F(a, "date").StartsWith(month, StringComparison.Ordinal)).ToList();
            string[] tiles = ["Revenue", "Jobs volume", "Status mix", "Top cleaners", "daily-revenue", "Payroll", "Staff"];
            return new JsonObject
            {
                ["screen"] = "reports", ["title"] = "Reports", ["report_count"] = tiles.Length,
                ["records"] = Arr(tiles.Select(t => (JsonNode?)new JsonObject { ["name"] = t })),
                ["kpis"] = Arr(new[] { ("Jobs this month", done.Count.ToString(Inv)), ("Booked", Money(done.Sum(a => Num(a, "price")))) }
                    .Select(k => (JsonNode?)new JsonObject { ["label"] = k.Item1, ["value"] = k.Item2 })),
            };
        }

        // The web reports: title, category, blurb, colour, and how the rows are bucketed (d: days, w: weeks, m: months).
        static readonly Dictionary<string, (string Title, string Cat, string Blurb, string Color, char By)> Reports = new()
        {
            ["daily-revenue"] = ("Daily revenue", "Revenue", "Jobs and booked revenue per day.", "#059669", 'd'),
            ["weekly-revenue"] = ("Weekly revenue", "Revenue", "Jobs, booked and paid per week.", "#059669", 'w'),
            ["monthly-revenue"] = ("Monthly revenue", "Revenue", "Jobs, booked and paid per month.", "#059669", 'm'),
            ["revenue-trend"] = ("Revenue trend", "Revenue", "Paid per month against the same month a year before.", "#7C3AED", 'm'),
            ["avg-job-value"] = ("Average job value", "Revenue", "Jobs and their average price per month.", "#7C3AED", 'm'),
            ["jobs-completed"] = ("Jobs completed", "Jobs", "Completed and booked jobs per month.", "#0284C7", 'm'),
            ["completion-rate"] = ("Completion rate", "Jobs", "Completed, cancelled and the share done per month.", "#047857", 'm'),
            ["staff-workload"] = ("Staff workload", "Team", "Jobs and hours per person over the months.", "#B45309", 'm'),
            // The app opens its recurring desk (appt_recur clients/schedule) for this slug instead of asking for rows.
            ["recurring"] = ("Recurring clients", "Jobs", "Clients with upcoming recurring visits; cancel, change or delete several at once.", "#0D9488", 'm'),
        };

        /// <summary>report: the catalog (no slug) or one report: its rows (a header row first) and its
        /// chart, from the appointments and payments over range buckets (days, weeks or months) that
        /// end day_offset days back.</summary>
        static JsonObject Report(Call c)
        {
            string slug = c.Str("slug");
            int range = c.Long("range") > 0 ? (int)Math.Min(c.Long("range"), 90) : 6;
            long back = Math.Max(0, c.Long("day_offset"));
            if (slug.Length == 0)
                return new JsonObject
                {
                    ["range"] = range.ToString(Inv), ["day_offset"] = back,
                    ["catalog"] = Arr(Reports.Select(r => (JsonNode?)new JsonObject { ["category"] = r.Value.Cat, ["slug"] = r.Key, ["title"] = r.Value.Title, ["blurb"] = r.Value.Blurb, ["color"] = r.Value.Color })),
                };
            if (!Reports.TryGetValue(slug, out var rep)) throw new Refusal(400, "No such report: " + slug);
            var end = Today.AddDays(-back);
            var buckets = rep.By switch
            {
                // Days come 30 at a time, the window the desk's day bar steps by ("Prior 30 days").
                'd' => Enumerable.Range(0, 30).Select(i => end.AddDays(i - 29)).Select(d => (Label: d.ToString("MMM dd", Inv), From: d, To: d.AddDays(1))),
                'w' => Enumerable.Range(0, range).Select(i => end.AddDays(-(int)end.DayOfWeek + 7 * (i - range + 1))).Select(d => (Label: "Week of " + d.ToString("MMM d", Inv), From: d, To: d.AddDays(7))),
                _ => Enumerable.Range(0, range).Select(i => new DateTime(end.Year, end.Month, 1).AddMonths(i - range + 1)).Select(d => (Label: d.ToString("MMM yyyy", Inv), From: d, To: d.AddMonths(1))),
            };
            var appts = Appts(c.Store).Select(a => (Row: a, Day: Day(F(a, "date")) ?? DateTime.MinValue)).ToList();
            var pays = c.Store.Rows("payments").Select(p => (Day: Day(F(p, "date")) ?? DateTime.MinValue, Amount: Num(p, "amount"))).ToList();
            var b = buckets.Select(k =>
            {
                var all = appts.Where(a => a.Day >= k.From && a.Day < k.To).Select(a => a.Row).ToList();
                var jobs = all.Where(a => !Cancelled(a)).ToList();
                double Paid(int years) => pays.Where(p => p.Day >= k.From.AddYears(years) && p.Day < k.To.AddYears(years)).Sum(p => p.Amount);
                return (k.Label, Jobs: jobs, Booked: jobs.Sum(a => Num(a, "price")), Paid: Paid(0), Prior: Paid(-1),
                    Done: jobs.Count(a => F(a, "status") == "Completed"), Off: all.Count - jobs.Count);
            }).ToList();
            string[] head; IEnumerable<string[]> rows; string kind = "bar", unit = "money";
            string[] labels = b.Select(x => x.Label).ToArray();
            List<(string Label, IEnumerable<double> Data, string Color)> sets;
            switch (slug)
            {
                case "daily-revenue":
                    head = ["Day", "Jobs", "Revenue"];
                    rows = b.Select(x => new[] { x.Label, x.Jobs.Count.ToString(Inv), Money(x.Booked) });
                    sets = [("Revenue", b.Select(x => x.Booked), "#059669")];
                    break;
                case "revenue-trend":
                    head = ["Month", "Paid", "A year before"];
                    rows = b.Select(x => new[] { x.Label, Money(x.Paid), Money(x.Prior) });
                    sets = [("Paid", b.Select(x => x.Paid), "#7C3AED"), ("A year before", b.Select(x => x.Prior), "#A78BFA")];
                    kind = "line";
                    break;
                case "avg-job-value":
                    head = ["Month", "Jobs", "Average"];
                    rows = b.Select(x => new[] { x.Label, x.Jobs.Count.ToString(Inv), Money(x.Jobs.Count > 0 ? x.Booked / x.Jobs.Count : 0) });
                    sets = [("Average job", b.Select(x => x.Jobs.Count > 0 ? Math.Round(x.Booked / x.Jobs.Count, 2) : 0), "#7C3AED")];
                    kind = "line";
                    break;
                case "jobs-completed":
                    head = ["Month", "Completed", "Booked"];
                    rows = b.Select(x => new[] { x.Label, x.Done.ToString(Inv), x.Jobs.Count.ToString(Inv) });
                    sets = [("Completed", b.Select(x => (double)x.Done), "#0284C7"), ("Booked", b.Select(x => (double)x.Jobs.Count), "#7DD3FC")];
                    unit = "count";
                    break;
                case "completion-rate":
                    head = ["Month", "Completed", "Cancelled", "Done"];
                    double Rate(int done, int all) => all > 0 ? Math.Round(100.0 * done / all, 1) : 0;
                    rows = b.Select(x => new[] { x.Label, x.Done.ToString(Inv), x.Off.ToString(Inv), Rate(x.Done, x.Jobs.Count + x.Off).ToString("0.#", Inv) + "%" });
                    sets = [("Done", b.Select(x => Rate(x.Done, x.Jobs.Count + x.Off)), "#047857")];
                    kind = "line"; unit = "percent";
                    break;
                case "staff-workload":
                    var team = b.SelectMany(x => x.Jobs).SelectMany(a => Team(a).Select(id => (Id: id, Job: a))).GroupBy(t => t.Id)
                        .Select(g => (Name: F(c.Store.Find("staff", g.Key), "name"), Jobs: g.Count(), Hours: g.Sum(t => Hours(t.Job))))
                        .Where(t => t.Name.Length > 0).OrderByDescending(t => t.Jobs).ThenBy(t => t.Name, StringComparer.Ordinal).ToList();
                    head = ["Person", "Jobs", "Hours"];
                    rows = team.Select(t => new[] { t.Name, t.Jobs.ToString(Inv), t.Hours.ToString("0.##", Inv) });
                    labels = team.Select(t => t.Name).ToArray();
                    sets = [("Jobs", team.Select(t => (double)t.Jobs), "#F59E0B")];
                    unit = "count";
                    break;
                default: // weekly-revenue, monthly-revenue
                    head = [rep.By == 'w' ? "Week" : "Month", "Jobs", "Booked", "Paid"];
                    rows = b.Select(x => new[] { x.Label, x.Jobs.Count.ToString(Inv), Money(x.Booked), Money(x.Paid) });
                    sets = [("Paid", b.Select(x => x.Paid), "#059669"), ("Booked", b.Select(x => x.Booked), "#A7F3D0")];
                    break;
            }
            JsonArray Row(IEnumerable<string> cells) => Arr(cells.Select(x => (JsonNode?)x));
            return new JsonObject
            {
                ["slug"] = slug, ["title"] = rep.Title, ["range"] = range.ToString(Inv), ["day_offset"] = back,
                ["rows"] = Arr(rows.Prepend(head).Select(r => (JsonNode?)Row(r))),
                ["chart"] = new JsonObject
                {
                    ["chartType"] = kind, ["unit"] = unit, ["labels"] = Row(labels),
                    ["datasets"] = Arr(sets.Select(s => (JsonNode?)new JsonObject { ["label"] = s.Label, ["borderColor"] = s.Color, ["backgroundColor"] = s.Color,
                        ["data"] = Arr(s.Data.Select(v => (JsonNode?)Math.Round(v, 2))) })),
                },
            };
        }

        /// <summary>The weekly budget document: one per week (its Monday), in budget_docs; only an admin writes it.</summary>
        static JsonObject BudgetDoc(Call c)
        {
            string week = c.Str("week");
            if (Day(week) is not { } monday || monday.DayOfWeek != DayOfWeek.Monday) throw new Refusal(400, "The week is the date of its Monday (yyyy-MM-dd).");
            var doc = c.Store.Rows("budget_docs").FirstOrDefault(d => F(d, "week") == week);
            switch (c.Str("op"))
            {
                case "get":
                    return new JsonObject { ["week"] = week, ["title"] = F(doc, "title"), ["html"] = F(doc, "html"), ["updated_at"] = F(doc, "updated_at") };
                case "save":
                    if ((string?)c.Session!.User["role"] != "admin") throw new Refusal(400, "Only an admin can change the weekly budget.");
                    doc ??= c.Store.Insert("budget_docs", new JsonObject { ["week"] = week });
                    doc["title"] = c.Str("title");
                    doc["html"] = (string?)c.Req["html"] ?? "";
                    doc["updated_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                    c.Store.Wrote("budget");
                    return new JsonObject { ["updated_at"] = doc["updated_at"]!.DeepClone() };
                default:
                    throw new Refusal(400, "Unknown budget_doc op: " + c.Str("op"));
            }
        }

        /// <summary>The month's jobs (not cancelled) per person, most first: the top cleaners chart.</summary>
        static JsonObject Cleaners(Call c)
        {
            if (!DateTime.TryParseExact(c.Str("month"), "yyyy-MM", Inv, DateTimeStyles.None, out var m)) throw new Refusal(400, "The month is missing or is not yyyy-MM.");
            string prefix = m.ToString("yyyy-MM-", Inv);
            var counts = Appts(c.Store).Where(a => !Cancelled(a) && F(a, "date").StartsWith(prefix, StringComparison.Ordinal))
                .SelectMany(Team).GroupBy(id => id)
                .Select(g => (Name: F(c.Store.Find("staff", g.Key), "name"), Count: g.Count()))
                .Where(x => x.Name.Length > 0).OrderByDescending(x => x.Count).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
            return new JsonObject
            {
                ["month"] = m.ToString("yyyy-MM", Inv),
                ["labels"] = Arr(counts.Select(x => (JsonNode?)x.Name)),
                ["counts"] = Arr(counts.Select(x => (JsonNode?)x.Count)),
            };
        }

        // ---------- payroll: a run is a row of payroll_runs (from, to, status, lines) ----------
        // Each line is one person: their jobs on the schedule in the period (job pay: hours x rate
        // when hourly, a percent of the price when 1099), wages (the jobs' pay, or clocked hours x
        // rate), and bonus, profit share and deductions typed in by the office.

        static readonly string[] PayKeys = ["wages", "bonus", "profit_share", "deductions", "rate"];

        static double Hours(JsonObject a) =>
            TimeSpan.TryParse(F(a, "start"), Inv, out var s) && TimeSpan.TryParse(F(a, "end"), Inv, out var e) && e > s ? (e - s).TotalHours : 0;

        static JsonObject NewLine(Store st, JsonObject person, long lineId) => new()
        {
            ["id"] = lineId, ["staff_id"] = Store.Id(person), ["name"] = F(person, "name"),
            ["employment_type"] = F(person, "employment_type").Length > 0 ? F(person, "employment_type") : "Hourly",
            ["pay_method"] = F(person, "employment_type") == "1099" ? "percent" : "hourly", ["rate"] = Num(person, "pay_rate"),
            ["bonus"] = 0, ["profit_share"] = 0, ["deductions"] = 0, ["notes"] = "", ["jobs"] = new JsonArray(), ["wages"] = 0,
        };

        // Line ids are unique over all runs (the line ops name a line by its id alone); the run being
        // filled may not be stored yet.
        static long NextLineId(Store st, JsonObject run) => st.Rows("payroll_runs").Append(run).SelectMany(r => Lines(r)).Select(Store.Id).DefaultIfEmpty(0).Max() + 1;
        static IEnumerable<JsonObject> Lines(JsonObject run) => (run["lines"] as JsonArray ?? []).OfType<JsonObject>();

        /// <summary>The line's jobs and wages from the schedule; what the office typed is kept.</summary>
        static void Price(Store st, JsonObject run, JsonObject line)
        {
            long id = Lng(line, "staff_id");
            var jobs = Ordered(Appts(st).Where(a => !Cancelled(a) && Team(a).Contains(id)
                && string.CompareOrdinal(F(a, "date"), F(run, "from")) >= 0 && string.CompareOrdinal(F(a, "date"), F(run, "to")) <= 0)).ToList();
            bool percent = F(line, "pay_method") == "percent";
            double rate = Num(line, "rate");
            line["jobs"] = Arr(jobs.Select(a => (JsonNode?)new JsonObject
            {
                ["date"] = F(a, "date"), ["start"] = Pretty(F(a, "start")), ["end"] = Pretty(F(a, "end")), ["hours"] = Math.Round(Hours(a), 2),
                ["label"] = F(a, "service") + " · " + F(st.Find("clients", Lng(a, "client_id")), "name"),
                ["job_pay"] = Math.Round(percent ? Num(a, "price") * rate / 100 : Hours(a) * rate, 2),
            }));
            line["appointments"] = jobs.Count;
            line["hours"] = Math.Round(jobs.Sum(Hours), 2);
            line["wages"] = F(line, "clocked_hours").Length > 0 && !percent ? Math.Round(Num(line, "clocked_hours") * rate, 2)
                : Math.Round((line["jobs"] as JsonArray)!.OfType<JsonObject>().Sum(j => Num(j, "job_pay")), 2);
            Total(line);
        }

        static void Total(JsonObject line) => line["total"] = Math.Round(Num(line, "wages") + Num(line, "bonus") + Num(line, "profit_share") - Num(line, "deductions"), 2);

        /// <summary>Everyone with a job in the period gets a line; lines already there are priced again.</summary>
        static void Fill(Store st, JsonObject run)
        {
            var lines = run["lines"] as JsonArray ?? (JsonArray)(run["lines"] = new JsonArray());
            var worked = Appts(st).Where(a => !Cancelled(a) && string.CompareOrdinal(F(a, "date"), F(run, "from")) >= 0 && string.CompareOrdinal(F(a, "date"), F(run, "to")) <= 0)
                .SelectMany(Team).Distinct().ToList();
            foreach (var id in worked.Where(id => Lines(run).All(l => Lng(l, "staff_id") != id)))
                if (st.Find("staff", id) is { } person) lines.Add(NewLine(st, person, NextLineId(st, run)));
            foreach (var line in Lines(run).ToList()) Price(st, run, line);
        }

        static JsonObject RunPayroll(Call c)
        {
            var from = Day(c.Str("from").Length > 0 ? c.Str("from") : c.Str("week_from")) ?? throw new Refusal(400, "Enter the first day of the pay period (YYYY-MM-DD).");
            var to = Day(c.Str("to").Length > 0 ? c.Str("to") : c.Str("week_to")) ?? throw new Refusal(400, "Enter the last day of the pay period (YYYY-MM-DD).");
            if (to < from) throw new Refusal(400, "The pay period ends before it starts.");
            if ((to - from).TotalDays > 31) throw new Refusal(400, "A pay period is at most a month.");
            // Running the same dates again opens that payroll.
            if (c.Store.Rows("payroll_runs").FirstOrDefault(r => F(r, "from") == Ymd(from) && F(r, "to") == Ymd(to)) is { } old)
                return new JsonObject { ["id"] = Store.Id(old), ["message"] = "That payroll is already on file; it is open." };
            var run = new JsonObject { ["from"] = Ymd(from), ["to"] = Ymd(to), ["status"] = "draft", ["lines"] = new JsonArray() };
            Fill(c.Store, run);
            c.Store.Insert("payroll_runs", run);
            return new JsonObject { ["id"] = Store.Id(run), ["message"] = $"Payroll for {Lines(run).Count()} people is ready as a draft." };
        }

        static JsonObject Run(Call c, long id) => c.Store.Find("payroll_runs", id) ?? throw new Refusal(400, "That payroll is not on file.");

        static JsonObject LineRun(Call c, long lineId)
        {
            var run = c.Store.Rows("payroll_runs").FirstOrDefault(r => Lines(r).Any(l => Store.Id(l) == lineId)) ?? throw new Refusal(400, "That payroll line is not on file.");
            return F(run, "status") == "draft" ? run : throw new Refusal(400, "Reopen the payroll to change it.");
        }

        static JsonObject Draft(Call c)
        {
            var run = Run(c, c.Long("id"));
            return F(run, "status") == "draft" ? run : throw new Refusal(400, "Only a draft payroll can be changed. Reopen it first.");
        }

        static JsonObject Draft(Call c, Func<JsonObject, string> act)
        {
            string msg = act(Draft(c));
            c.Store.Wrote("payroll");
            return new JsonObject { ["message"] = msg };
        }

        static JsonObject Move(Call c, string from, string to, string refusal)
        {
            var run = Run(c, c.Long("id"));
            if (F(run, "status") != from) throw new Refusal(400, refusal);
            run["status"] = to;
            c.Store.Wrote("payroll");
            return new JsonObject { ["status"] = to };
        }

        static JsonObject LineUpdate(Call c, JsonObject run, long lineId, JsonObject f)
        {
            var line = Lines(run).FirstOrDefault(l => Store.Id(l) == lineId) ?? throw new Refusal(400, "That payroll line is not on file.");
            var amounts = new Dictionary<string, double>();
            foreach (var k in PayKeys)
                if (f.ContainsKey(k))
                {
                    string t = F(f, k).Trim().TrimStart('$');
                    if (!double.TryParse(t.Length > 0 ? t : "0", NumberStyles.Any, Inv, out var v) || v < 0)
                        throw new Refusal(400, $"The {k.Replace('_', ' ')} is not an amount: {F(f, k)}");
                    amounts[k] = v;
                }
            string method = F(f, "pay_method").Trim().ToLowerInvariant();
            if (f.ContainsKey("pay_method") && method is not ("hourly" or "percent" or "")) throw new Refusal(400, "The pay method is hourly or percent.");
            string clocked = F(f, "clocked_hours").Trim();
            if (clocked.Length > 0 && (!double.TryParse(clocked, NumberStyles.Any, Inv, out var hrs) || hrs < 0)) throw new Refusal(400, "The clocked hours are not a number: " + clocked);
            foreach (var kv in amounts) line[kv.Key] = kv.Value;
            if (method.Length > 0) line["pay_method"] = method;
            if (f.ContainsKey("notes")) line["notes"] = F(f, "notes");
            line["clocked_hours"] = clocked;
            // Typed wages stand; clocked hours (or a new rate or method) price the wages again.
            if (clocked.Length > 0 || !amounts.ContainsKey("wages")) Price(c.Store, run, line);
            else Total(line);
            c.Store.Wrote("payroll");
            return new JsonObject { ["line"] = line.DeepClone() };
        }

        static JsonObject DropLine(Call c, JsonObject run, long lineId)
        {
            var lines = (JsonArray)run["lines"]!;
            var line = Lines(run).FirstOrDefault(l => Store.Id(l) == lineId);
            if (line == null) return new JsonObject { ["removed"] = 0 };
            lines.Remove(line);
            c.Store.Wrote("payroll");
            return new JsonObject { ["removed"] = 1 };
        }

        static JsonObject AddPerson(Call c)
        {
            var run = Draft(c);
            long sid = c.Long("staff_id") > 0 ? c.Long("staff_id") : c.Long("cleaner_id");
            var person = c.Store.Find("staff", sid) ?? throw new Refusal(400, "Choose a person from staff.");
            if (Lines(run).Any(l => Lng(l, "staff_id") == sid)) throw new Refusal(400, F(person, "name") + " is already on this payroll.");
            var line = NewLine(c.Store, person, NextLineId(c.Store, run));
            ((JsonArray)run["lines"]!).Add(line);
            Total(line);
            c.Store.Wrote("payroll");
            return new JsonObject { ["line"] = line.DeepClone() };
        }

        static string Label(string ymd) => Day(ymd)?.ToString("MMM d, yyyy", Inv) ?? ymd;

        static JsonObject RunView(JsonObject run)
        {
            var v = run.DeepClone().AsObject();
            v["status"] = F(run, "status");
            v["from_label"] = Label(F(run, "from"));
            v["to_label"] = Label(F(run, "to"));
            v["hours_label"] = Lines(run).Sum(l => Num(l, "hours")).ToString("0.##", Inv) + " hours";
            v["people"] = Lines(run).Count();
            v["total"] = Math.Round(Lines(run).Sum(l => Num(l, "total")), 2);
            return v;
        }

        static JsonObject GetRun(Call c)
        {
            var run = Run(c, c.Long("id"));
            var on = Lines(run).Select(l => Lng(l, "staff_id")).ToHashSet();
            return new JsonObject
            {
                ["run"] = RunView(run),
                ["staff"] = Arr(People(c.Store).Where(s => On(s, "active") && !on.Contains(Store.Id(s))).Select(s => (JsonNode?)new JsonObject { ["id"] = Store.Id(s), ["name"] = F(s, "name") })),
            };
        }

        static JsonObject RunPdf(Call c)
        {
            var run = Run(c, c.Long("id"));
            var v = RunView(run);
            var lines = new List<string> { $"{F(v, "from_label")} - {F(v, "to_label")}   Status: {F(run, "status")}", $"{F(v, "hours_label")}, {F(v, "people")} people, total ${Num(v, "total"):0.00}", "" };
            foreach (var l in Lines(run))
                lines.Add($"{F(l, "name")}: {F(l, "appointments")} visits, wages ${Num(l, "wages"):0.00} + bonus ${Num(l, "bonus"):0.00} + profit share ${Num(l, "profit_share"):0.00} - deductions ${Num(l, "deductions"):0.00} = ${Num(l, "total"):0.00}");
            return new JsonObject { ["pdf_base64"] = Pdf($"{F(c.Store.Company, "name")} - Payroll", lines), ["filename"] = $"payroll-{F(run, "from")}.pdf" };
        }

        /// <summary>The payroll desk: the runs on file, newest first, and last week (Saturday to Friday) to run.</summary>
        public static JsonObject PayrollScreen(Call c)
        {
            int back = ((int)Today.DayOfWeek - (int)DayOfWeek.Friday + 7) % 7;
            var lastFriday = Today.AddDays(back == 0 ? -7 : -back);
            var runs = c.Store.Rows("payroll_runs").OrderByDescending(r => F(r, "from"), StringComparer.Ordinal).ToList();
            return new JsonObject
            {
                ["screen"] = "payroll", ["title"] = "Payroll", ["count"] = runs.Count,
                ["week_from"] = Ymd(lastFriday.AddDays(-6)), ["week_to"] = Ymd(lastFriday),
                ["hint"] = runs.Count == 0 ? "No payroll yet. Pick the week and run it." : "Open a payroll to approve it, mark it paid or print it.",
                ["columns"] = Arr(new[] { "Period", "Status", "People", "Total" }.Select(x => (JsonNode?)x)),
                ["records"] = Arr(runs.Select(r => { var v = RunView(r); return (JsonNode?)new JsonObject { ["id"] = Store.Id(r), ["run_id"] = Store.Id(r),
                    ["cells"] = Arr(new[] { $"{F(v, "from_label")} – {F(v, "to_label")}", F(r, "status"), F(v, "people"), "$" + Num(v, "total").ToString("N2", Inv) }.Select(x => (JsonNode?)x)) }; })),
            };
        }
    }
}

public static partial class Routes
{
    // The payroll desk's "How payroll works" (Api.Post("payroll_help")).
    static void AddStaff() => All["payroll_help"] = _ => new JsonObject
    {
        ["title"] = "How payroll works",
        ["body"] = "Pay is calculated from visits on the schedule. The week runs Saturday through Friday. Running the same dates again opens that payroll.",
        ["details"] = "Approve a draft, then mark it paid. Reopen puts an approved payroll back to draft. Delete is only for a draft. Refresh pulls the schedule in again and keeps bonuses, profit share and deductions.",
    };
}
