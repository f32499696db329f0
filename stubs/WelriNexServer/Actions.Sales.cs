// The stand-in's sales actions: the lead board (screen "sales"), the lead sheet and its writes
// (lead_save, lead_get, lead_update, lead_move, lead_email, lead_call, lead_stamp, lead_win,
// lead_match, lead_archive, lead_convert), the cold-call list (cold_call_*) and competition
// research (the competitors table: each cleaning company with the ZIP it is near, its distance in
// miles, what it offers, its maps rating, review count and website score), and the estimates
// (action "estimate", by op; an estimates row keeps estimate_number, client_id or lead_id, dates,
// service_address, intro_html, tax_rate, status, notes and items[] {description, quantity,
// unit_price, service_id}).
// A lead row keeps first, last, phone, email, source, value, stage, address, city, state, zip,
// notes, archived, client_id (once converted) and a "log" of what was done on it (calls, emails,
// stamps), newest last. A cold_leads row is a business to call: name, category (of the
// cold_categories table), town, phone, website, description, pitch, caution, status (open, called,
// moved, deleted) and who called, moved or deleted it when; its notes are the cold_notes table.
// Opening one with claim marks it as worked by that user until it is released.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddSales()
    {
        foreach (var kv in Sales.Handlers) All[kv.Key] = kv.Value;
        var screen = All["screen"];
        All["screen"] = c => c.Str("screen") == "sales" ? Sales.Board(c) : screen(c);
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class Sales
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["lead_save"] = Save,
            ["lead_update"] = c => { Write(c, Lead(c)); return new JsonObject(); },
            ["lead_get"] = c => new JsonObject { ["lead"] = View(Lead(c)) },
            ["lead_move"] = Move,
            ["lead_email"] = Email,
            ["lead_call"] = c => Logged(c, "call", "Call logged."),
            ["lead_stamp"] = c => Logged(c, c.Str("kind") is "cleaning" or "assessment" ? c.Str("kind") : throw new Refusal(400, "The stamp must be cleaning or assessment."),
                c.Str("kind") == "cleaning" ? "Marked as wanting a cleaning." : "Marked as wanting an assessment."),
            ["lead_win"] = c => { var l = Lead(c); l["stage"] = "Won"; return Logged(c, "won", "Lead marked won."); },
            ["lead_match"] = MatchLead,
            ["lead_archive"] = c => { Lead(c)["archived"] = true; c.Store.Wrote("leads"); return new JsonObject(); },
            ["lead_convert"] = Convert,
            ["cold_call_list"] = ColdList,
            ["cold_call_get"] = ColdGet,
            ["cold_call_release"] = c => { var l = Cold(c); if (S(l, "working_by") == User(c)) { l.Remove("working_by"); l.Remove("working_since"); c.Store.Wrote("cold_calls"); } return new JsonObject(); },
            ["cold_call_note"] = c => { var l = Cold(c); if (c.Str("note").Length == 0) throw new Refusal(400, "Type a note first."); ColdNote(c, l, "note", c.Str("note")); return new JsonObject { ["notes"] = ColdNotes(c.Store, l), ["lead"] = ColdView(c, l) }; },
            ["cold_call_mark_called"] = ColdCalled,
            ["cold_call_move_to_sales"] = ColdToSales,
            ["cold_call_delete"] = c => ColdStatus(c, "deleted"),
            ["cold_call_restore"] = c => ColdStatus(c, "open"),
            ["competition_research"] = Competition,
            ["estimate"] = Estimate,
        };

        public static readonly string[] Stages = ["New Inquiry", "Contacted", "Site Visit", "Quote Sent", "Won"];

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static string S(JsonObject? r, string k) => F(r, k);

        static long L(JsonObject r, string k) => Clients.L(r, k);
        static double D(JsonObject r, string k) => Clients.D(r, k);
        static bool Archived(JsonObject r) => S(r, "archived") is "true" or "1";
        static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
        static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm", IC);
        public static string Name(JsonObject l) => $"{S(l, "first")} {S(l, "last")}".Trim();

        public static JsonObject Lead(Call c, string key = "id")
        {
            long id = c.Long(key);
            if (id < 1) throw new Refusal(400, "The lead id is missing.");
            return c.Store.Find("leads", id) ?? throw new Refusal(400, "That lead is no longer on the board.");
        }

        /// <summary>The lead as the board's cards and the lead sheet read it.</summary>
        public static JsonObject View(JsonObject l)
        {
            var v = new JsonObject { ["id"] = Store.Id(l), ["name"] = Name(l), ["value"] = D(l, "value"), ["archived"] = Archived(l), ["client_id"] = L(l, "client_id") };
            foreach (var k in new[] { "first", "last", "phone", "email", "source", "stage", "address", "city", "state", "zip", "notes", "service", "service_type", "date" }) v[k] = S(l, k);
            if (S(l, "stage").Length == 0) v["stage"] = Stages[0];
            v["log"] = l["log"]?.DeepClone() ?? new JsonArray();
            return v;
        }

        // ---------- the board ----------

        public static JsonObject Board(Call c)
        {
            bool archived = c.Str("archived") is "1" or "true";
            string q = c.Str("q"), qd = Digits(q);
            var all = c.Store.Rows("leads").ToList();
            var shown = all.Where(l => Archived(l) == archived)
                .Where(l => q.Length == 0 || Name(l).Contains(q, StringComparison.OrdinalIgnoreCase) || S(l, "email").Contains(q, StringComparison.OrdinalIgnoreCase)
                    || (qd.Length >= 3 && Digits(S(l, "phone")).Contains(qd)))
                .ToList();
            var pipeline = new JsonArray();
            foreach (var stage in Stages)
            {
                var leads = shown.Where(l => (S(l, "stage").Length > 0 ? S(l, "stage") : Stages[0]) == stage).OrderByDescending(Store.Id).ToList();
                pipeline.Add(new JsonObject { ["stage"] = stage, ["count"] = leads.Count, ["leads"] = new JsonArray(leads.Select(l => (JsonNode)View(l)).ToArray()) });
            }
            var open = all.Where(l => !Archived(l) && S(l, "stage") != "Won").ToList();
            int won = all.Count(l => !Archived(l) && S(l, "stage") == "Won");
            return new JsonObject
            {
                ["screen"] = "sales",
                ["title"] = "Sales",
                ["subtitle"] = archived ? "Archived leads" : q.Length > 0 ? $"{shown.Count} leads match \"{q}\"" : "Drag a card to move it to another stage.",
                ["kpis"] = new JsonArray(
                    new JsonObject { ["label"] = "Open leads", ["value"] = open.Count.ToString(IC) },
                    new JsonObject { ["label"] = "Pipeline", ["value"] = "$" + open.Sum(l => D(l, "value")).ToString("N0", IC) },
                    new JsonObject { ["label"] = "Won", ["value"] = won.ToString(IC) }),
                ["pipeline"] = pipeline,
                ["archived_count"] = all.Count(Archived),
                ["total_label"] = $"{shown.Count} leads",
            };
        }

        // ---------- writes ----------

        // The keys each field arrives under: the new-lead forms send first_name/lead_source/
        // sales_notes or first/source/notes, the sheet's save estimated_value.
        static readonly (string Key, string[] From)[] Fields =
        [
            ("first", ["first_name", "first"]), ("last", ["last_name", "last"]), ("phone", ["phone"]), ("email", ["email"]),
            ("source", ["lead_source", "source"]), ("notes", ["sales_notes", "notes"]), ("address", ["address"]), ("city", ["city"]),
            ("state", ["state"]), ("zip", ["zip"]), ("value", ["estimated_value", "value"]), ("stage", ["stage"]), ("service", ["service"]),
        ];

        static void Write(Call c, JsonObject l)
        {
            foreach (var (key, from) in Fields)
                foreach (var f in from)
                    if (c.Req.ContainsKey(f)) { l[key] = key == "value" ? (JsonNode)(double.TryParse(c.Str(f), NumberStyles.Float, IC, out var d) ? d : 0) : c.Str(f); break; }
            if (Name(l).Length == 0) throw new Refusal(400, "Enter the lead's name.");
            if (S(l, "email").Length > 0 && !S(l, "email").Contains('@')) throw new Refusal(400, "That email address is not valid.");
            if (S(l, "stage").Length > 0 && !Stages.Contains(S(l, "stage"))) throw new Refusal(400, "Unknown stage: " + S(l, "stage"));
            c.Store.Wrote("leads");
        }

        static JsonObject Save(Call c)
        {
            if (c.Long("id") > 0) { Write(c, Lead(c)); return new JsonObject { ["id"] = c.Long("id") }; }
            var l = new JsonObject { ["stage"] = Stages[0], ["date"] = Call.Today, ["archived"] = false, ["log"] = new JsonArray() };
            Write(c, l);
            c.Store.Insert("leads", l);
            return new JsonObject { ["id"] = Store.Id(l), ["lead"] = View(l) };
        }

        static JsonObject Move(Call c)
        {
            var l = Lead(c);
            string stage = c.Str("stage");
            if (!Stages.Contains(stage)) throw new Refusal(400, "Unknown stage: " + stage);
            l["stage"] = stage;
            Log(l, "moved", stage);
            // Won adds the lead as a customer (the board's Move says so).
            if (stage == "Won" && L(l, "client_id") == 0) l["client_id"] = Store.Id(MakeClient(c.Store, l));
            c.Store.Wrote("leads");
            return new JsonObject { ["stage"] = stage, ["client_id"] = L(l, "client_id") };
        }

        static void Log(JsonObject l, string kind, string note = "") =>
            (l["log"] as JsonArray ?? (JsonArray)(l["log"] = new JsonArray())).Add(new JsonObject { ["kind"] = kind, ["note"] = note, ["at"] = Now });

        static JsonObject Logged(Call c, string kind, string message)
        {
            Log(Lead(c), kind);
            c.Store.Wrote("leads");
            return new JsonObject { ["message"] = message };
        }

        static JsonObject Email(Call c)
        {
            var l = Lead(c);
            if (S(l, "email").Length == 0) throw new Refusal(400, "This lead has no email address.");
            c.Store.Insert("mail", new JsonObject
            {
                ["folder"] = "sent", ["from"] = S(c.Store.Company, "email"), ["to"] = S(l, "email"), ["date"] = Now, ["is_read"] = 1,
                ["subject"] = "Your cleaning inquiry with " + S(c.Store.Company, "name"),
                ["body"] = $"Hi {S(l, "first")},\n\nThank you for reaching out. We would love to help; reply here or call {S(c.Store.Company, "phone")} to set up a time.",
            });
            Log(l, "email", S(l, "email"));
            c.Store.Wrote("leads");
            return new JsonObject { ["to"] = S(l, "email") };
        }

        // ---------- customers ----------

        /// <summary>Clients that look like this lead: the same phone, email or name.</summary>
        static IEnumerable<(JsonObject Client, string Why)> Matches(Store s, JsonObject l)
        {
            string phone = Digits(S(l, "phone")), email = S(l, "email"), name = Name(l);
            foreach (var cl in s.Rows("clients"))
            {
                string cp = Digits(S(cl, "phone"));
                if (phone.Length >= 7 && cp.Length >= 7 && cp[^Math.Min(10, cp.Length)..] == phone[^Math.Min(10, phone.Length)..]) yield return (cl, "Same phone");
                else if (email.Length > 0 && string.Equals(S(cl, "email"), email, StringComparison.OrdinalIgnoreCase)) yield return (cl, "Same email");
                else if (name.Length > 0 && string.Equals(S(cl, "name"), name, StringComparison.OrdinalIgnoreCase)) yield return (cl, "Same name");
            }
        }

        static JsonObject MatchLead(Call c)
        {
            var l = Lead(c);
            return new JsonObject
            {
                ["lead"] = View(l),
                ["client_id"] = L(l, "client_id"),
                ["matches"] = new JsonArray(Matches(c.Store, l).Select(m => (JsonNode)new JsonObject
                    { ["id"] = Store.Id(m.Client), ["name"] = S(m.Client, "name"), ["why"] = m.Why, ["phone"] = S(m.Client, "phone") }).ToArray()),
            };
        }

        public static JsonObject MakeClient(Store s, JsonObject l)
        {
            var cl = new JsonObject
            {
                ["name"] = Name(l), ["first"] = S(l, "first"), ["last"] = S(l, "last"), ["phone"] = S(l, "phone"), ["phone_type"] = "Mobile", ["email"] = S(l, "email"),
                ["address"] = S(l, "address"), ["city"] = S(l, "city"), ["state"] = S(l, "state"), ["zip"] = S(l, "zip"),
                ["status"] = "active", ["type"] = "Residential", ["date"] = Call.Today, ["marketing_source"] = S(l, "source"), ["notes"] = S(l, "notes"),
                ["properties"] = new JsonArray(), ["phones"] = new JsonArray(), ["lead_id"] = Store.Id(l),
            };
            if (S(l, "address").Length > 0)
            {
                long pid = s.Rows("clients").SelectMany(x => (x["properties"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()).Select(p => L(p, "id")).DefaultIfEmpty(0).Max() + 1;
                ((JsonArray)cl["properties"]!).Add(new JsonObject { ["id"] = pid, ["label"] = "Primary", ["address"] = S(l, "address"), ["city"] = S(l, "city"), ["state"] = S(l, "state"), ["zip"] = S(l, "zip"), ["access_details"] = "", ["primary"] = true });
            }
            return s.Insert("clients", cl);
        }

        /// <summary>The lead becomes a customer: the one it is already linked to (unless force_new),
        /// else a new one; picking a matching customer is the app's (lead_match). "won" also moves
        /// it to Won.</summary>
        static JsonObject Convert(Call c)
        {
            var l = Lead(c);
            bool forceNew = c.Str("force_new") is "true" or "1", won = c.Str("won") is "true" or "1";
            long cid = forceNew ? 0 : L(l, "client_id");
            if (cid > 0 && c.Store.Find("clients", cid) == null) cid = 0;
            bool reused = cid > 0;
            if (cid == 0) cid = Store.Id(MakeClient(c.Store, l));
            l["client_id"] = cid;
            if (won) l["stage"] = "Won";
            Log(l, "converted", cid.ToString(IC));
            c.Store.Wrote("leads");
            return new JsonObject { ["client_id"] = cid, ["reused"] = reused };
        }

        // ---------- cold calls ----------

        static readonly (string Key, string Label)[] Results =
            [("no_answer", "No answer"), ("voicemail", "Left voicemail"), ("talked", "Talked to them"), ("call_back", "Call back later"), ("wrong_number", "Wrong number"), ("not_interested", "Not interested")];

        static string User(Call c) => S(c.Session?.User, "name");

        static JsonObject Cold(Call c)
        {
            long id = c.Long("id");
            if (id < 1) throw new Refusal(400, "The lead id is missing.");
            return c.Store.Find("cold_leads", id) ?? throw new Refusal(400, "That business is no longer on the call list.");
        }

        static string Status(JsonObject l) => S(l, "status").Length > 0 ? S(l, "status") : "open";

        static List<JsonObject> NotesOf(Store s, JsonObject l) => s.Rows("cold_notes").Where(n => L(n, "lead_id") == Store.Id(l)).OrderByDescending(Store.Id).ToList();

        static JsonArray ColdNotes(Store s, JsonObject l) => new(NotesOf(s, l).Select(n => (JsonNode)new JsonObject
            { ["id"] = Store.Id(n), ["kind"] = S(n, "kind"), ["body"] = S(n, "body"), ["user_name"] = S(n, "user_name"), ["created_at"] = S(n, "created_at") }).ToArray());

        static void ColdNote(Call c, JsonObject l, string kind, string body)
        {
            c.Store.Insert("cold_notes", new JsonObject { ["lead_id"] = Store.Id(l), ["kind"] = kind, ["body"] = body, ["user_name"] = User(c), ["created_at"] = Now });
            c.Store.Wrote("cold_calls");
        }

        /// <summary>A business as the list rows and the call window read it, its category's look
        /// and its newest note included; "working" names another user who has it open.</summary>
        static JsonObject ColdView(Call c, JsonObject l)
        {
            var cat = c.Store.Rows("cold_categories").FirstOrDefault(k => S(k, "category") == S(l, "category")) ?? new JsonObject();
            var notes = NotesOf(c.Store, l);
            var v = new JsonObject { ["id"] = Store.Id(l), ["status"] = Status(l), ["tel"] = Digits(S(l, "phone")), ["call_count"] = L(l, "call_count"), ["moved_to_sales_id"] = L(l, "moved_to_sales_id"), ["notes_count"] = notes.Count };
            foreach (var k in new[] { "name", "category", "town", "phone", "website", "description", "pitch", "caution", "last_result", "last_called_at", "last_called_by", "moved_at", "moved_by", "deleted_at", "deleted_by" }) v[k] = S(l, k);
            foreach (var k in new[] { "short", "color", "bg", "icon" }) v["category_" + k] = S(cat, k);
            v["last_note"] = notes.Count > 0 ? S(notes[0], "body") : "";
            v["last_note_by"] = notes.Count > 0 ? S(notes[0], "user_name") : "";
            string by = S(l, "working_by");
            if (by.Length > 0 && by != User(c) && DateTime.TryParse(S(l, "working_since"), IC, DateTimeStyles.None, out var since))
                v["working"] = new JsonObject { ["by"] = by, ["minutes"] = (int)(DateTime.Now - since).TotalMinutes };
            return v;
        }

        static readonly Dictionary<string, string[]> Views = new()
        {
            ["active"] = ["open", "called"], ["open"] = ["open"], ["called"] = ["called"], ["moved"] = ["moved"], ["deleted"] = ["deleted"],
        };

        static JsonObject ColdList(Call c)
        {
            string view = Views.ContainsKey(c.Str("view")) ? c.Str("view") : "active";
            var all = c.Store.Rows("cold_leads").ToList();
            var live = all.Where(l => Status(l) != "deleted").ToList();
            var counts = new JsonObject
            {
                ["left"] = live.Count(l => Status(l) == "open"), ["total"] = live.Count,
                ["by_category"] = new JsonArray(c.Store.Rows("cold_categories").Select(k => (JsonNode)new JsonObject
                {
                    ["category"] = S(k, "category"), ["short"] = S(k, "short"), ["color"] = S(k, "color"), ["icon"] = S(k, "icon"),
                    ["left"] = live.Count(l => S(l, "category") == S(k, "category") && Status(l) == "open"),
                    ["total"] = live.Count(l => S(l, "category") == S(k, "category")),
                }).ToArray()),
                ["towns"] = new JsonArray(live.GroupBy(l => S(l, "town")).Where(g => g.Key.Length > 0).OrderBy(g => g.Key)
                    .Select(g => (JsonNode)new JsonObject { ["town"] = g.Key, ["count"] = g.Count() }).ToArray()),
            };
            foreach (var st in new[] { "open", "called", "moved", "deleted" }) counts[st] = all.Count(l => Status(l) == st);
            return new JsonObject
            {
                ["view"] = view,
                ["counts"] = counts,
                ["leads"] = new JsonArray(all.Where(l => Views[view].Contains(Status(l))).OrderBy(l => S(l, "name")).Select(l => (JsonNode)ColdView(c, l)).ToArray()),
            };
        }

        static JsonObject ColdGet(Call c)
        {
            var l = Cold(c);
            var view = ColdView(c, l);
            // Claiming marks the business as this user's while the window is open; another user's
            // claim is shown (view["working"]), not taken over.
            if (c.Str("claim") is "true" or "1" && view["working"] == null)
            {
                l["working_by"] = User(c);
                l["working_since"] = Now;
                c.Store.Wrote("cold_calls");
            }
            var scripts = c.Store.Rows("cold_scripts").ToList();
            var best = scripts.FirstOrDefault(x => S(x, "category") == S(l, "category")) ?? scripts.FirstOrDefault();
            var results = new JsonObject();
            foreach (var (key, label) in Results) results[key] = label;
            return new JsonObject
            {
                ["lead"] = view,
                ["notes"] = ColdNotes(c.Store, l),
                ["scripts"] = new JsonArray(scripts.Select(x => x.DeepClone()).ToArray()),
                ["script"] = best == null ? "" : S(best, "slug"),
                ["results"] = results,
            };
        }

        static JsonObject ColdCalled(Call c)
        {
            var l = Cold(c);
            string result = c.Str("result");
            if (result.Length > 0 && !Results.Any(r => r.Key == result)) throw new Refusal(400, "Unknown call result: " + result);
            if (Status(l) is "moved" or "deleted") throw new Refusal(400, "This business is not on the call list.");
            l["status"] = "called";
            l["last_result"] = result;
            l["last_called_at"] = Now;
            l["last_called_by"] = User(c);
            l["call_count"] = L(l, "call_count") + 1;
            string label = Results.FirstOrDefault(r => r.Key == result).Label ?? "Called";
            string note = c.Str("note");
            ColdNote(c, l, "call", note.Length > 0 ? label + ": " + note : label);
            return new JsonObject { ["lead"] = ColdView(c, l), ["notes"] = ColdNotes(c.Store, l) };
        }

        /// <summary>The business becomes a new Sales card (New Inquiry) carrying its phone, town,
        /// type, website and every note, and leaves the call list.</summary>
        static JsonObject ColdToSales(Call c)
        {
            var l = Cold(c);
            if (Status(l) == "moved") throw new Refusal(400, "This business is already on Sales card #" + L(l, "moved_to_sales_id") + ".");
            var notes = NotesOf(c.Store, l).AsEnumerable().Reverse().Select(n => $"{S(n, "created_at")} {S(n, "user_name")}: {S(n, "body")}");
            var lead = c.Store.Insert("leads", new JsonObject
            {
                ["first"] = S(l, "name"), ["last"] = "", ["phone"] = S(l, "phone"), ["email"] = "", ["source"] = "Cold call", ["value"] = 0, ["stage"] = Stages[0],
                ["address"] = "", ["city"] = S(l, "town"), ["state"] = "", ["zip"] = "", ["date"] = Call.Today, ["archived"] = false, ["cold_lead_id"] = Store.Id(l),
                ["notes"] = string.Join("\n", new[] { S(l, "category"), S(l, "website"), S(l, "description") }.Where(x => x.Length > 0).Concat(notes)),
                ["log"] = new JsonArray(),
            });
            l["status"] = "moved";
            l["moved_to_sales_id"] = Store.Id(lead);
            l["moved_at"] = Now;
            l["moved_by"] = User(c);
            l.Remove("working_by");
            c.Store.Wrote("cold_calls");
            return new JsonObject { ["sales_id"] = Store.Id(lead) };
        }

        // Delete takes the business off the list; restore puts it back (called again if it was).
        static JsonObject ColdStatus(Call c, string status)
        {
            var l = Cold(c);
            if (status == "deleted") { l["deleted_at"] = Now; l["deleted_by"] = User(c); }
            else
            {
                if (Status(l) is "open" or "called") throw new Refusal(400, "This business is already on the call list.");
                status = L(l, "call_count") > 0 ? "called" : "open";
                foreach (var k in new[] { "deleted_at", "deleted_by", "moved_at", "moved_by", "moved_to_sales_id" }) l.Remove(k);
            }
            l["status"] = status;
            l.Remove("working_by");
            c.Store.Wrote("cold_calls");
            return new JsonObject { ["status"] = status };
        }

        // ---------- competition research ----------

        /// <summary>defaults: the company's ZIP and name; search: the companies within the radius
        /// of the ZIP that offer what was asked, best overall first; pdf: the sheet's lines as a PDF.</summary>
        static JsonObject Competition(Call c)
        {
            var co = c.Store.Company;
            switch (c.Str("op"))
            {
                case "defaults":
                    return new JsonObject { ["zip"] = S(co, "zip"), ["name"] = S(co, "name") };
                case "pdf":
                    var lines = (c.Req["lines"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? "").ToList();
                    if (lines.Count == 0) throw new Refusal(400, "There is nothing to print.");
                    return new JsonObject { ["pdf_base64"] = Pdf(S(co, "name") + " - Competition research", lines), ["filename"] = "competition-research.pdf" };
                case "search":
                    string zip = c.Str("zip").Split(' ')[0];
                    if (zip.Length == 0) throw new Refusal(400, "Enter a ZIP or city.");
                    double radius = c.Long("radius") > 0 ? c.Long("radius") : 20;
                    string q = c.Str("q");
                    var rows = c.Store.Rows("competitors").Where(r => S(r, "near_zip") == zip && D(r, "miles") <= radius)
                        .Where(r => q.Length == 0 || q.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => S(r, "offers").Contains(w, StringComparison.OrdinalIgnoreCase)))
                        .Select(r =>
                        {
                            // Overall out of 10: the maps rating weighs most, then how many reviews, then the website.
                            double overall = Math.Round(D(r, "rating") / 5 * 6 + Math.Min(D(r, "reviews"), 400) / 400 * 2.5 + D(r, "site_score") / 10 * 1.5, 1);
                            var v = new JsonObject { ["overall"] = overall, ["rating"] = D(r, "rating"), ["reviews"] = L(r, "reviews"), ["site_score"] = D(r, "site_score"), ["miles"] = D(r, "miles") };
                            foreach (var k in new[] { "name", "address", "phone", "website" }) v[k] = S(r, k);
                            return v;
                        })
                        .OrderByDescending(v => (double)v["overall"]!).ToList();
                    return new JsonObject { ["rows"] = new JsonArray(rows.Select(v => (JsonNode)v).ToArray()), ["area"] = $"Within {radius:0} miles of {zip}", ["company_name"] = S(co, "name") };
            }
            throw new Refusal(400, "Unknown competition research step: " + c.Str("op"));
        }

        // ---------- estimates ----------

        static readonly (string Slug, string Title, string Intro)[] Templates =
        [
            ("standard", "Standard cleaning", "<p>Thank you for the chance to quote your cleaning. Here is what we recommend.</p>"),
            ("deep", "Deep clean first", "<p>We start every new home with a deep clean, then keep it up on your schedule.</p>"),
        ];

        internal static double Total(JsonObject e)
        {
            double sub = (e["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Sum(i => D(i, "quantity") * D(i, "unit_price"));
            return Math.Round(sub * (1 + D(e, "tax_rate") / 100), 2);
        }

        static JsonObject Est(Call c)
        {
            long id = c.Long("id");
            if (id < 1) throw new Refusal(400, "The estimate id is missing.");
            return c.Store.Find("estimates", id) ?? throw new Refusal(400, "That estimate is no longer on file.");
        }

        // Who the estimate is for: its client, else its lead.
        static (string Name, string Email) For(Store s, JsonObject e)
        {
            if (s.Find("clients", L(e, "client_id")) is { } cl) return (S(cl, "name"), S(cl, "email"));
            if (s.Find("leads", L(e, "lead_id")) is { } l) return (Name(l), S(l, "email"));
            return ("", "");
        }

        static JsonObject EstView(Store s, JsonObject e)
        {
            var v = e.DeepClone().AsObject();
            v["total"] = Total(e);
            v["name"] = For(s, e).Name;
            return v;
        }

        static IEnumerable<string> EstLines(Store s, JsonObject e) =>
            new[] { $"Estimate {S(e, "estimate_number")} for {For(s, e).Name}", $"Date {S(e, "estimate_date")}, valid until {S(e, "valid_until")}", S(e, "service_address") }
                .Concat((e["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(i => $"{S(i, "description")}  {D(i, "quantity"):0.##} x ${D(i, "unit_price"):0.00}"))
                .Append($"Tax {D(e, "tax_rate"):0.##}%   Total ${Total(e):0.00}");

        static JsonObject Mailed(Call c, JsonObject e, string to)
        {
            if (!to.Contains('@')) throw new Refusal(400, "There is no email address to send the estimate to.");
            c.Store.Insert("mail", new JsonObject
            {
                ["folder"] = "sent", ["from"] = S(c.Store.Company, "email"), ["to"] = to, ["date"] = Now, ["is_read"] = 1,
                ["subject"] = $"Your estimate {S(e, "estimate_number")} from {S(c.Store.Company, "name")}", ["body"] = string.Join("\n", EstLines(c.Store, e)),
            });
            if (S(e, "status") is "" or "Draft") e["status"] = "Sent";
            // A quote sent on a lead moves its card on to Quote Sent, whichever address it went to.
            if (c.Store.Find("leads", L(e, "lead_id")) is { } l && Array.IndexOf(Stages, S(l, "stage")) < Array.IndexOf(Stages, "Quote Sent")) { l["stage"] = "Quote Sent"; Log(l, "quote", S(e, "estimate_number")); }
            c.Store.Wrote("estimates");
            return new JsonObject { ["to"] = to, ["msg"] = "Estimate sent to " + to + "." };
        }

        static JsonObject Estimate(Call c)
        {
            var s = c.Store;
            var co = s.Company;
            switch (c.Str("op"))
            {
                case "list":
                {
                    long client = c.Long("client_id");
                    string since = c.Long("days") > 0 ? DateTime.Today.AddDays(-c.Long("days")).ToString("yyyy-MM-dd", IC) : "";
                    var rows = s.Rows("estimates").Where(e => client == 0 || L(e, "client_id") == client)
                        .Where(e => string.CompareOrdinal(S(e, "estimate_date"), since) >= 0).OrderByDescending(Store.Id)
                        .Select(e => (JsonNode)new JsonObject
                        {
                            ["id"] = Store.Id(e), ["number"] = S(e, "estimate_number"), ["name"] = For(s, e).Name, ["lead_id"] = L(e, "lead_id"),
                            ["date"] = S(e, "estimate_date"), ["total"] = Total(e), ["status"] = S(e, "status"),
                        });
                    return new JsonObject { ["rows"] = new JsonArray(rows.ToArray()) };
                }
                case "get":
                {
                    var e = Est(c);
                    var cl = s.Find("clients", L(e, "client_id"));
                    var l = s.Find("leads", L(e, "lead_id"));
                    return new JsonObject
                    {
                        ["estimate"] = EstView(s, e), ["client"] = cl?.DeepClone(), ["lead"] = l == null ? null : View(l),
                        ["company"] = new JsonObject { ["name"] = S(co, "name"), ["address"] = S(co, "address"), ["email"] = S(co, "email"), ["phone"] = S(co, "phone"), ["website"] = S(co, "website") },
                    };
                }
                case "next_number":
                    return new JsonObject { ["number"] = "EST-" + (1001 + s.Rows("estimates").Select(Store.Id).DefaultIfEmpty(0).Max()).ToString(IC) };
                case "templates":
                    return new JsonObject
                    {
                        ["templates"] = new JsonArray(Templates.Select(t => (JsonNode)new JsonObject { ["slug"] = t.Slug, ["title"] = t.Title, ["body_html"] = t.Intro }).ToArray()),
                        ["default_slug"] = Templates[0].Slug, ["intro_html"] = Templates[0].Intro, ["company_name"] = S(co, "name"),
                        ["company"] = new JsonObject { ["name"] = S(co, "name"), ["address"] = S(co, "address"), ["email"] = S(co, "email"), ["phone"] = S(co, "phone"), ["website"] = S(co, "website") },
                    };
                case "services":
                    return new JsonObject { ["services"] = new JsonArray(s.Rows("services").Select(x => (JsonNode)new JsonObject { ["id"] = Store.Id(x), ["name"] = S(x, "name"), ["price"] = D(x, "price") }).ToArray()) };
                case "search_people":
                {
                    string q = c.Str("q");
                    bool Hit(JsonObject r, string name) => q.Length > 0 && (name.Contains(q, StringComparison.OrdinalIgnoreCase) || S(r, "email").Contains(q, StringComparison.OrdinalIgnoreCase) || (Digits(q).Length >= 3 && Digits(S(r, "phone")).Contains(Digits(q))));
                    JsonObject Person(JsonObject r, string name) => new() { ["id"] = Store.Id(r), ["name"] = name, ["first"] = S(r, "first"), ["last"] = S(r, "last"), ["phone"] = S(r, "phone"), ["email"] = S(r, "email"), ["address"] = S(r, "address"), ["city"] = S(r, "city"), ["state"] = S(r, "state"), ["zip"] = S(r, "zip") };
                    return new JsonObject
                    {
                        ["people"] = new JsonArray(s.Rows("clients").Where(r => Hit(r, S(r, "name"))).Take(20).Select(r => (JsonNode)Person(r, S(r, "name"))).ToArray()),
                        ["leads"] = new JsonArray(s.Rows("leads").Where(r => !Archived(r) && Hit(r, Name(r))).Take(20).Select(r => (JsonNode)Person(r, Name(r))).ToArray()),
                    };
                }
                case "create_lead":
                {
                    var l = new JsonObject { ["stage"] = Stages[0], ["date"] = Call.Today, ["archived"] = false, ["log"] = new JsonArray() };
                    Write(c, l);
                    s.Insert("leads", l);
                    return new JsonObject { ["lead"] = View(l) };
                }
                case "save":
                {
                    var data = c.Obj("estimate");
                    bool isNew = c.Long("id") < 1;
                    var e = isNew ? new JsonObject { ["estimate_number"] = "EST-" + (1001 + s.Rows("estimates").Select(Store.Id).DefaultIfEmpty(0).Max()).ToString(IC) } : Est(c);
                    foreach (var k in new[] { "client_id", "lead_id", "estimate_date", "valid_until", "service_address", "intro_html", "tax_rate", "status", "notes", "items" })
                        if (data.ContainsKey(k)) e[k] = data[k]?.DeepClone();
                    if (s.Find("clients", L(e, "client_id")) == null && s.Find("leads", L(e, "lead_id")) == null) throw new Refusal(400, "Pick the client or lead this estimate is for.");
                    var items = (e["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                    if (items.Count == 0) throw new Refusal(400, "Add at least one line.");
                    if (items.Any(i => S(i, "description").Length == 0 || D(i, "quantity") <= 0)) throw new Refusal(400, "Each line needs a description and a quantity.");
                    if (S(e, "estimate_date").Length == 0) e["estimate_date"] = Call.Today;
                    if (S(e, "status").Length == 0) e["status"] = "Draft";
                    if (isNew) s.Insert("estimates", e); else s.Wrote("estimates");
                    return new JsonObject { ["id"] = Store.Id(e), ["estimate"] = EstView(s, e) };
                }
                case "delete":
                    s.Delete("estimates", Store.Id(Est(c)));
                    return new JsonObject();
                case "send":
                {
                    var e = Est(c);
                    return Mailed(c, e, For(s, e).Email);
                }
                case "email":
                    return Mailed(c, Est(c), c.Str("to"));
                case "pdf":
                {
                    var e = Est(c);
                    return new JsonObject { ["pdf_base64"] = Pdf(S(co, "name") + " - Estimate " + S(e, "estimate_number"), EstLines(s, e)), ["filename"] = S(e, "estimate_number") + ".pdf" };
                }
            }
            throw new Refusal(400, "Unknown estimate step: " + c.Str("op"));
        }
    }
}
