// The stand-in's admin actions: the company profile and the form pages of the settings sheet
// (settings_page wrapped for pages "company" and "form:company", for "form" records, and for the pages
// read from the store's tables: users, service_types, provider_colors; processors keeps its secrets), and the
// server backups (backup_list, backup_run, quick_backup, backup_status, backup_stop,
// backup_download, backup_restore, backup_delete, and the backup card's state and auto routes).
// A backup run is a row of backup_runs: it runs for a few seconds from its start, its progress is
// computed from the clock, and its archive (a row of backups) counts once the run is done; a
// stopped run leaves none. An archive keeps the tables as they were when it ran; a restore puts them back.
// The website's gallery, offer codes and rebuild (site) are kept in site_photos, site_codes, site_builds; its
// preview of the public site (route website_extras) is computed from the company and the price list.
// The system monitor (sysmon: metrics, info, stress) reads the machine the stand-in runs on; the SQL
// monitor (sqlmon) the calls it answered; the SMS monitor (smsmon, sms_check) the texts of im_messages;
// the email monitor (emailmon, routes email_pull and email_detail) the mail table; finish_emails mails a
// refund receipt.
// The update feed (route windows-version.json) is computed from the releases table, newest version
// first; a release's build is served at downloads/<file>: "MZ", then its version, padded to its size.
using System.Globalization;
using System.Web;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddAdmin()
    {
        foreach (var kv in AdminDesk.Handlers) All[kv.Key] = kv.Value;
        var settings = All["settings_page"];
        All["settings_page"] = c => AdminDesk.SettingsPage(c, settings);
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class AdminDesk
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["backup_list"] = c => new JsonObject { ["backups"] = Archives(c) },
            ["backup_run"] = c => Run(c, c.Str("mode") == "quick" ? "quick" : "full"),
            ["quick_backup"] = c => Run(c, "quick"),
            ["backup_status"] = c => Status(c),
            ["backup_stop"] = Stop,
            ["backup_download"] = Download,
            ["backup_restore"] = Restore,
            ["backup_delete"] = Delete,
            ["sysmon"] = Sysmon,
            ["site"] = Site,
            ["sqlmon"] = SqlMon,
            ["smsmon"] = SmsMon,
            // The gateway is the stand-in itself: it is up while it answers.
            ["sms_check"] = c => new JsonObject { ["up"] = true, ["running"] = true, ["state"] = "ready" },
            ["emailmon"] = EmailMon,
            ["finish_emails"] = FinishEmails,
        };

        public static readonly Dictionary<string, Func<Call, JsonObject>> RouteHandlers = new()
        {
            // The backup card (MainWindow.SettingsBackupSqlPanels.cs OpenBackupDesk) reads its state and sets the schedule here.
            ["planedge/backup/state"] = BackupState,
            ["planedge/backup/auto"] = c =>
            {
                Owner(c);
                c.Store.Company["backup_auto"] = c.Req["enabled"]?.DeepClone() ?? false;
                c.Store.Wrote("backups");
                return BackupState(c);
            },
            // The update feed (WELRINEX_UPDATE_FEED points the app here) and its downloads.
            ["windows-version.json"] = Feed,
            ["downloads/"] = DownloadBuild,
            ["backups/"] = ArchiveFile,
            // The website screen's preview of the public site (Program.cs LoadWebsiteExtras): the company, its
            // offer bar when on, its price list.
            ["website_extras"] = c => new JsonObject
            {
                ["hero"] = new JsonObject { ["title"] = S(c.Store.Company, "name"), ["body"] = B(c.Store.Company["offer_on"]) ? S(c.Store.Company, "offer_text") : "Home cleaning in " + S(c.Store.Company, "city") + "." },
                ["services"] = Arr(c.Store.Rows("services").Select(v => (JsonNode)new JsonObject
                    { ["name"] = S(v, "name"), ["price"] = "$" + S(v, "price"), ["description"] = S(v, "category") + " · " + S(v, "minutes") + " min" })),
                ["branches"] = new JsonArray(new JsonObject { ["name"] = S(c.Store.Company, "name"), ["phone"] = S(c.Store.Company, "phone"),
                    ["address"] = S(c.Store.Company, "address") + ", " + S(c.Store.Company, "city") + ", " + S(c.Store.Company, "state") + " " + S(c.Store.Company, "zip") }),
            },
            // The email monitor's pull (MainWindow.ApptConfirmEmailMonitor.cs PullEmailNow) and a message's card (OpenEmailDetail).
            ["email_pull"] = EmailPull,
            ["email_detail"] = c => Mail(c) is var m && S(m, "folder") == "sent"
                ? MailCard(m, "out", S(m, "to")) : MailCard(m, "in", S(m, "from_name").Length > 0 ? S(m, "from_name") + " <" + S(m, "from") + ">" : S(m, "from")),
            // The help menu's periodic probe (MainWindow.HelpUpdateAbout.cs ProbeUpdate) names its own build: newer says
            // whether the newest release is above it.
            ["api/update"] = c =>
            {
                var f = Feed(c);
                int[] mine = Ver(HttpUtility.ParseQueryString(c.Query)["version"] ?? ""), latest = Ver(S(f, "version"));
                bool newer = mine.Zip(latest, (a, b) => b.CompareTo(a)).FirstOrDefault(d => d != 0) > 0;
                return new JsonObject { ["channel"] = f["channel"]?.DeepClone(), ["latest"] = f["version"]?.DeepClone(), ["newer"] = newer };
            },
        };

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static string S(JsonObject? r, string k) => F(r, k);

        static bool B(JsonNode? n) => Clients.B(n);
        static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());

        // ---------- settings ----------

        // The company sheet's boxes (MainWindow.SettingsPageForms.cs CompanySettings) by the company key each edits.
        static readonly (string Field, string Key)[] CompanyFields =
        [
            ("company_name", "name"), ("company_phone", "phone"), ("company_email", "email"),
            ("company_reply_to", "reply_to"), ("company_service_email", "service_email"),
            ("company_address", "address"), ("company_city", "city"), ("company_state", "state"),
            ("company_zip", "zip"), ("company_website", "website"), ("timezone", "timezone"),
            ("owner_notify_phone", "owner_notify_phone"), ("owner_notify_on", "owner_notify_on"),
            ("social_facebook", "social_facebook"), ("social_instagram", "social_instagram"),
            ("social_tiktok", "social_tiktok"), ("social_youtube", "social_youtube"),
            ("social_linkedin", "social_linkedin"), ("social_x", "social_x"), ("social_yelp", "social_yelp"),
            ("social_google", "social_google"), ("social_nextdoor", "social_nextdoor"),
        ];

        internal static JsonObject SettingsPage(Call c, Func<Call, JsonObject> frame)
        {
            string op = c.Str("op"), page = c.Str("page");
            if (page is "company" or "form:company") return op == "get" ? CompanyPage(c.Store) : SaveCompany(c);
            if (page == "website") return op == "get" ? WebsitePage(c.Store) : SaveWebsite(c);
            if (page == "users" && op != "get") return SaveUser(c);
            if (page == "service_types" && op != "get") return SaveService(c);
            if (page == "provider_colors" && op != "get")
            {
                foreach (var st in c.Store.Rows("staff"))
                    if (c.Obj("colors")[Store.Id(st).ToString(IC)] is JsonNode color) st["color"] = color.DeepClone();
                c.Store.Wrote("staff");
                return new JsonObject { ["slug"] = "" };
            }
            // A blank secret box keeps the secret on file (StripeSettings).
            if (page == "processors") foreach (var key in Secrets.Keys) if (S(c.Obj("data"), key).Length == 0) c.Obj("data").Remove(key);
            var r = frame(c);
            if (op == "get") PageFromStore(c.Store, page, r);
            // A form page lists its fields; each shows the value last saved under its key.
            if (op == "get" && S(r, "kind") == "form" && r["fields"] is JsonArray fields)
            {
                var values = r["values"] as JsonObject ?? new JsonObject();
                foreach (var f in fields.OfType<JsonObject>())
                    if (values.ContainsKey(S(f, "key"))) f["value"] = values[S(f, "key")]?.DeepClone();
            }
            // The review request looks a client up by id (MainWindow.SettingsLinksPortal.cs ReviewAskState): the page
            // comes back with that client's card.
            if (op == "get" && page == "review_request" && S(c.Obj("data"), "client_id") is { Length: > 0 } id)
            {
                var cl = c.Store.Find("clients", long.TryParse(id, out var n) ? n : 0) ?? throw new Refusal(400, $"There is no client #{id}.");
                r["person"] = new JsonObject { ["name"] = S(cl, "name"), ["email"] = S(cl, "email"), ["phone"] = S(cl, "phone") };
            }
            return r;
        }

        // The processor's secrets, never read back: the page says only whether each is on file.
        static readonly Dictionary<string, string> Secrets = new()
            { ["secret_key"] = "secret_set", ["live_secret_key"] = "live_secret_set", ["webhook_secret"] = "webhook_set", ["live_webhook_secret"] = "live_webhook_set" };

        // The pages whose lists are tables of the store: the users, the services sold, the providers'
        // colours; the processor's page without its secrets; the duration table's sample job; the review
        // request's sites, the review links page's active rows.
        static void PageFromStore(Store s, string page, JsonObject r)
        {
            switch (page)
            {
                case "users":
                    r["rows"] = Arr(s.Rows("users").Select(u => (JsonNode)new JsonObject
                        { ["id"] = Store.Id(u), ["name"] = S(u, "name"), ["username"] = S(u, "username"), ["email"] = S(u, "email"), ["role"] = S(u, "role"), ["active"] = u["active"] is null || B(u["active"]) }));
                    break;
                case "service_types":
                    r["rows"] = Arr(s.Rows("services").Select(v => (JsonNode)new JsonObject
                        { ["id"] = Store.Id(v), ["name"] = S(v, "name"), ["duration"] = v["minutes"]?.DeepClone(), ["price"] = v["price"]?.DeepClone(), ["description"] = S(v, "description") }));
                    break;
                case "provider_colors":
                    r["items"] = Arr(s.Rows("staff").Where(st => S(st, "active") != "false").Select(st => (JsonNode)new JsonObject
                        { ["key"] = Store.Id(st).ToString(IC), ["label"] = S(st, "name"), ["note"] = S(st, "role"), ["color"] = S(st, "color") }));
                    break;
                case "processors":
                    foreach (var (key, flag) in Secrets) { r[flag] = S(r, key).Length > 0; r.Remove(key); }
                    r["configured"] = S(r, "publishable_key").Length > 0 || S(r, "live_publishable_key").Length > 0;
                    break;
                case "review_request":
                    r["sites"] = ReviewSites(s);
                    break;
                case "job_duration":
                    // The minutes of the band a 1,800 sqft home falls in.
                    r["sample"] = (r["bands"] as JsonArray ?? []).OfType<JsonObject>()
                        .FirstOrDefault(b => Num(b, "sqft_min") <= 1800 && 1800 <= Num(b, "sqft_max"))?["minutes"]?.DeepClone() ?? 0;
                    break;
            }
        }

        // Users & roles (UserEditor, MainWindow.SettingsEditorForms.cs/MainWindow.SettingsLinksPortal.cs): save (id 0 adds a user) and delete; a blank
        // password keeps the one on file.
        static JsonObject SaveUser(Call c)
        {
            var data = c.Obj("data");
            if (c.Str("op") == "delete")
            {
                if (!c.Store.Delete("users", (long)Num(data, "id"))) throw new Refusal(400, "That user is already gone.");
                return new JsonObject { ["slug"] = "" };
            }
            string username = S(data, "username").Trim(), password = S(data, "password");
            if (username.Length == 0) throw new Refusal(400, "Type a username.");
            if (c.Store.Rows("users").Any(u => S(u, "username").Equals(username, StringComparison.OrdinalIgnoreCase) && Store.Id(u) != (long)Num(data, "id")))
                throw new Refusal(400, "The username " + username + " is taken.");
            var user = Num(data, "id") > 0 ? c.Store.Find("users", (long)Num(data, "id")) ?? throw new Refusal(400, "That user is already gone.")
                : password.Length > 0 ? c.Store.Insert("users", new JsonObject()) : throw new Refusal(400, "A new user needs a password.");
            foreach (var key in new[] { "name", "email", "username", "role" }) user[key] = S(data, key).Trim();
            user["active"] = B(data["active"]);
            if (password.Length > 0) user["password_sha256"] = Hash(password);
            c.Store.Wrote("users");
            return new JsonObject { ["slug"] = "" };
        }

        // Service types (ServiceFormState, MainWindow.SettingsEditorForms.cs): add to the services sold, or delete one.
        static JsonObject SaveService(Call c)
        {
            var data = c.Obj("data");
            if (c.Str("op") == "delete")
            {
                if (!c.Store.Delete("services", (long)Num(data, "id"))) throw new Refusal(400, "That service is already gone.");
                return new JsonObject { ["slug"] = "" };
            }
            if (S(data, "name").Trim().Length == 0) throw new Refusal(400, "Type the service's name.");
            if (!int.TryParse(S(data, "default_duration"), out var minutes) || minutes <= 0) throw new Refusal(400, "The minutes are a whole number above 0.");
            if (!double.TryParse(S(data, "default_price"), NumberStyles.Float, IC, out var price) || price < 0) throw new Refusal(400, "The price is a number.");
            c.Store.Insert("services", new JsonObject { ["name"] = S(data, "name").Trim(), ["price"] = price, ["minutes"] = minutes, ["description"] = S(data, "description").Trim() });
            return new JsonObject { ["slug"] = "" };
        }

        static JsonObject CompanyPage(Store s)
        {
            var fields = new JsonObject();
            foreach (var (field, key) in CompanyFields) fields[field] = s.Company[key]?.DeepClone() ?? "";
            fields["logo_set"] = S(s.Company, "logo").Length > 0;
            return new JsonObject { ["kind"] = "company", ["title"] = "Company profile", ["blurb"] = "How the company shows on invoices, mail and the website.", ["fields"] = fields };
        }

        static JsonObject SaveCompany(Call c)
        {
            var data = c.Obj("data");
            if (data.ContainsKey("company_name") && S(data, "company_name").Trim().Length == 0)
                throw new Refusal(400, "The company needs a name.");
            foreach (var key in new[] { "company_email", "company_reply_to", "company_service_email" })
                if (S(data, key).Trim() is { Length: > 0 } mail && !mail.Contains('@'))
                    throw new Refusal(400, mail + " is not an email address.");
            foreach (var (field, key) in CompanyFields)
                if (data.ContainsKey(field))
                    c.Store.Company[key] = data[field] is JsonValue v && v.TryGetValue(out string? t) ? t.Trim() : data[field]?.DeepClone();
            c.Store.Wrote("settings");
            return new JsonObject { ["slug"] = "" };
        }

        // The website page (Settings -> Website) is a form over the company's offer bar and reviews link, the
        // same keys the website screen saves with settings_save.
        static readonly (string Key, string Type, string Label)[] WebsiteFields =
            [("offer_on", "check", "Show the offer bar"), ("offer_text", "area", "Offer text"), ("offer_href", "text", "Offer link"), ("reviews_url", "text", "Google reviews URL")];

        static JsonObject WebsitePage(Store s) => new()
        {
            ["kind"] = "form", ["title"] = "Website", ["blurb"] = "The offer bar and the Google reviews link on the public site.",
            ["fields"] = Arr(WebsiteFields.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key, ["type"] = f.Type, ["label"] = f.Label,
                ["value"] = f.Type == "check" ? (B(s.Company[f.Key]) ? "1" : "0") : S(s.Company, f.Key),
            })),
        };

        static JsonObject SaveWebsite(Call c)
        {
            var data = c.Obj("data");
            foreach (var key in new[] { "offer_href", "reviews_url" })
                if (S(data, key).Trim() is { Length: > 0 } url && !Uri.TryCreate(url, UriKind.Absolute, out _))
                    throw new Refusal(400, url + " is not a web address.");
            foreach (var (key, type, _) in WebsiteFields)
                if (data.ContainsKey(key)) c.Store.Company[key] = type == "check" ? B(data[key]) : S(data, key).Trim();
            c.Store.Wrote("settings");
            return new JsonObject { ["slug"] = "" };
        }

        // ---------- backups ----------

        // How long a run takes on the stand-in, in seconds.
        static double Seconds(string mode) => mode == "quick" ? 1.5 : 3;

        static JsonObject Owner(Call c)
        {
            var user = c.Session?.User ?? throw new Refusal(401, "Please sign in again.");
            if (!Actions.Admin(user)) throw new Refusal(400, "Only the owner can manage backups.");
            return user;
        }

        static DateTime Started(JsonObject run) => DateTime.Parse(S(run, "started"), IC, DateTimeStyles.RoundtripKind);
        static double Elapsed(JsonObject run) => (DateTime.UtcNow - Started(run)).TotalSeconds;

        static string State(JsonObject run) => S(run, "stopped") is { Length: > 0 } ? "stopped"
            : Elapsed(run) >= Seconds(S(run, "mode")) ? "done" : "running";

        static JsonObject? LastRun(Store s) => s.Rows("backup_runs").LastOrDefault();

        // The archives on the server: the seeded ones and those of finished runs, newest first. A seeded
        // archive holds the tables as the seed has them, its size that of their zip.
        static IEnumerable<JsonObject> Ready(Store s) => s.Rows("backups")
            .Select(b => b["tables"] is JsonObject ? b : Kept(b, Snapshot(S(b, "mode"), t => s.Seed[t])))
            .Where(b => s.Rows("backup_runs").FirstOrDefault(r => S(r, "zip") == S(b, "name")) is not { } run || State(run) == "done")
            .OrderByDescending(b => S(b, "created"));

        static JsonArray Archives(Call c)
        {
            Owner(c);
            return Arr(Ready(c.Store).Select(b => (JsonNode)new JsonObject
            {
                ["name"] = S(b, "name"), ["file"] = S(b, "name"), ["size"] = b["size"]?.DeepClone(),
                ["mb"] = (((long?)b["size"] ?? 0) / 1048576.0).ToString("0.0", IC), ["created"] = S(b, "created"), ["mode"] = S(b, "mode"),
            }));
        }

        // The archive holds the working tables; a full one also the price list and the users.
        static string[] Tables(string mode) => mode == "quick" ? ["clients", "appointments", "invoices", "payments", "staff"]
            : ["clients", "appointments", "invoices", "payments", "staff", "services", "users", "settings_pages"];

        // The tables a backup of this mode keeps, copied as they are now.
        static JsonObject Snapshot(string mode, Func<string, JsonNode?> table) => new(Tables(mode).Select(t => KeyValuePair.Create(t, table(t)?.DeepClone())));

        static string Zip(JsonObject tables) => Staff.Zip(tables.Select(t => KeyValuePair.Create(t.Key + ".json", t.Value?.ToJsonString() ?? "[]")));

        static JsonObject Kept(JsonObject b, JsonObject tables)
        {
            b["tables"] = tables;
            b["size"] = Convert.FromBase64String(Zip(tables)).LongLength;
            return b;
        }

        static JsonObject Run(Call c, string mode)
        {
            Owner(c);
            if (LastRun(c.Store) is { } busy && State(busy) == "running")
                return Status(c).Also(o => o["already"] = true);
            var now = DateTime.UtcNow;
            // The mode leads the name: the board's "Restore latest quick" looks for "-quick-".
            string name = $"backup-{mode}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", IC)}.zip";
            c.Store.Insert("backup_runs", new JsonObject { ["mode"] = mode, ["started"] = now.ToString("o", IC), ["zip"] = name, ["by"] = S(c.Session!.User, "username") });
            c.Store.Insert("backups", Kept(new JsonObject { ["name"] = name, ["mode"] = mode, ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) }, Snapshot(mode, c.Store.Table)));
            return Status(c).Also(o => o["message"] = (mode == "quick" ? "The quick backup has started." : "The backup has started.") + " This takes a moment.");
        }

        static JsonObject Status(Call c)
        {
            Owner(c);
            var result = new JsonObject { ["can_backup"] = true, ["backups"] = Archives(c), ["state"] = "idle", ["label"] = "Ready", ["elapsed"] = 0 };
            if (LastRun(c.Store) is not { } run) return result;
            string state = State(run), mode = S(run, "mode");
            double secs = Math.Min(Elapsed(run), Seconds(mode));
            int pct = state == "done" ? 100 : (int)(secs * 100 / Seconds(mode));
            string label = mode == "quick" ? "Quick backup" : "Full backup";
            var log = new JsonArray { new JsonObject { ["t"] = "0:00", ["m"] = label + " started by " + S(run, "by") } };
            if (pct >= 50 || state == "done") log.Add(new JsonObject { ["t"] = "0:01", ["m"] = "Data exported" });
            if (state == "done") log.Add(new JsonObject { ["t"] = "0:0" + (int)Seconds(mode), ["m"] = "Archive written: " + S(run, "zip") });
            if (state == "stopped") log.Add(new JsonObject { ["t"] = "", ["m"] = "Stopped; the partial archive was deleted." });
            var zip = c.Store.Rows("backups").FirstOrDefault(b => S(b, "name") == S(run, "zip"));
            result["state"] = state;
            result["label"] = state == "running" ? label : label + " " + state;
            result["current"] = state == "running" ? (pct < 50 ? "Exporting data" : "Writing the archive") : result["label"]?.DeepClone();
            result["pct"] = pct;
            result["elapsed"] = (long)secs;
            result["file"] = state == "done" ? S(run, "zip") : "";
            result["zip"] = state == "done" ? S(run, "zip") : "";
            result["mb"] = zip == null ? "" : (((long?)zip["size"] ?? 0) / 1048576.0).ToString("0.0", IC);
            result["log"] = log;
            return result;
        }

        static JsonObject Stop(Call c)
        {
            Owner(c);
            if (LastRun(c.Store) is { } run && State(run) == "running")
            {
                run["stopped"] = DateTime.UtcNow.ToString("o", IC);
                var zip = c.Store.Rows("backups").FirstOrDefault(b => S(b, "name") == S(run, "zip"));
                if (zip != null) c.Store.Delete("backups", Store.Id(zip));
                c.Store.Wrote("backups");
            }
            return Status(c);
        }

        static JsonObject Archive(Call c, params string[] keys)
        {
            Owner(c);
            string name = keys.Select(c.Str).FirstOrDefault(n => n.Length > 0) ?? "";
            if (name.Length == 0) throw new Refusal(400, "Say which backup.");
            return Ready(c.Store).FirstOrDefault(b => S(b, "name") == name) ?? throw new Refusal(400, "There is no backup named " + name + ".");
        }

        static JsonObject Download(Call c)
        {
            var b = Archive(c, "file", "name");
            return new JsonObject { ["file"] = S(b, "name"), ["url"] = c.Store.BaseUrl + "backups/" + Uri.EscapeDataString(S(b, "name")), ["size"] = b["size"]?.DeepClone() };
        }

        // The archive behind a download link: a zip of the tables the backup kept when it ran.
        static JsonObject ArchiveFile(Call c)
        {
            string name = Uri.UnescapeDataString(c.Path["backups/".Length..]);
            var b = Ready(c.Store).FirstOrDefault(x => S(x, "name") == name) ?? throw new Refusal(404, "No such backup: " + name);
            return new JsonObject { ["file_base64"] = Zip((JsonObject)b["tables"]!) };
        }

        static JsonObject Delete(Call c)
        {
            var b = Archive(c, "name", "file");
            c.Store.Delete("backups", Store.Id(b));
            return new JsonObject { ["deleted"] = S(b, "name") };
        }

        // Putting a backup back takes the word RESTORE and the signed-in user's own password. With no
        // file named, the newest archive is the one.
        static JsonObject Restore(Call c)
        {
            var user = Owner(c);
            var b = c.Str("file").Length > 0 || c.Str("name").Length > 0 ? Archive(c, "file", "name")
                : Ready(c.Store).FirstOrDefault() ?? throw new Refusal(400, "There is no backup to put back.");
            bool latest = c.Str("file").Length == 0 && c.Str("name").Length == 0;
            if (!latest)
            {
                string word = c.Str("confirm").Length > 0 ? c.Str("confirm") : c.Str("word");
                if (word != "RESTORE") throw new Refusal(400, "Type the word RESTORE.");
                if (Hash((string?)c.Req["password"] ?? "") != S(user, "password_sha256")) throw new Refusal(400, "That is not your sign-in password.");
            }
            // The kept tables replace the live ones.
            foreach (var (table, rows) in (JsonObject)b["tables"]!)
            {
                c.Store.Table(table).Clear();
                foreach (var row in rows?.AsArray() ?? []) c.Store.Table(table).Add(row?.DeepClone());
                c.Store.Wrote(table);
            }
            c.Store.Insert("backup_restores", new JsonObject { ["file"] = S(b, "name"), ["by"] = S(user, "username"), ["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) });
            return new JsonObject { ["mode"] = "restore", ["file"] = S(b, "name"), ["message"] = "Putting " + S(b, "name") + " back. The office reloads when it is done." };
        }

        // ---------- website ----------

        // The website screen's gallery, offer codes and rebuild (MainWindow.WebsiteSiteTab.cs SiteAsync): photos are
        // rows of site_photos, codes of site_codes (one row a code), each rebuild a row of site_builds.
        static JsonObject Site(Call c)
        {
            var s = c.Store;
            JsonObject Photo() => s.Find("site_photos", c.Long("id")) ?? throw new Refusal(400, "That photo is no longer in the gallery.");
            switch (c.Str("op"))
            {
                case "list":
                    return new JsonObject
                    {
                        ["photos"] = Arr(s.Rows("site_photos").Select(p => (JsonNode)new JsonObject { ["id"] = Store.Id(p), ["thumb"] = S(p, "thumb"), ["caption"] = S(p, "caption") })),
                        ["codes"] = Arr(s.Rows("site_codes").Select(k => k.DeepClone())),
                    };
                case "save_photo" when c.Long("id") > 0:
                    Photo()["caption"] = c.Str("caption");
                    break;
                case "save_photo":
                    if (c.Str("content_base64").Length == 0) throw new Refusal(400, "Pick a photo first.");
                    if (s.Rows("site_photos").Count() >= 18) throw new Refusal(400, "The gallery holds 18 photos. Delete one first.");
                    s.Insert("site_photos", new JsonObject { ["caption"] = c.Str("caption"), ["file_name"] = c.Str("file_name"), ["image"] = c.Str("content_base64"), ["thumb"] = c.Str("thumbnail_base64") });
                    break;
                case "delete_photo":
                    s.Delete("site_photos", Store.Id(Photo()));
                    break;
                case "save_code":
                    string code = c.Str("code").ToUpperInvariant();
                    if (code.Length == 0) throw new Refusal(400, "Type the offer code.");
                    if (!int.TryParse(c.Str("pct"), NumberStyles.Integer, IC, out var pct) || pct < 1 || pct > 100)
                        throw new Refusal(400, "The percent off is a whole number from 1 to 100.");
                    // Saving a code that exists changes it.
                    var row = s.Rows("site_codes").FirstOrDefault(k => S(k, "code") == code) ?? s.Insert("site_codes", new JsonObject { ["code"] = code });
                    row["label"] = c.Str("label");
                    row["pct"] = pct;
                    row["active"] = B(c.Req["active"]);
                    s.Wrote("site_codes");
                    return new JsonObject { ["message"] = "Offer code " + code + " saved." };
                case "delete_code":
                    if (!s.Delete("site_codes", c.Long("id"))) throw new Refusal(400, "That offer code is already gone.");
                    break;
                case "rebuild":
                    int photos = s.Rows("site_photos").Count(), codes = s.Rows("site_codes").Count(k => B(k["active"]));
                    s.Insert("site_builds", new JsonObject { ["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC), ["photos"] = photos, ["codes"] = codes });
                    return new JsonObject
                    {
                        ["message"] = "The website was rebuilt.",
                        ["detail"] = (photos == 0 ? "The sample photos" : photos + (photos == 1 ? " photo" : " photos")) + " and " + codes + " live offer codes are on it.",
                    };
                default:
                    throw new Refusal(400, "Unknown website step: " + c.Str("op"));
            }
            s.Wrote("site_photos");
            return new JsonObject();
        }

        // ---------- SQL, SMS and email monitors ----------

        // The stand-in has no database: its SQL monitor's queries are the desktop_api calls it answered
        // (Store.Calls, kept by Logged), the one being answered now the only live one.
        internal static void Logged(Store s, JsonObject req, Session? session)
        {
            var keys = req.DeepClone().AsObject();
            foreach (var k in new[] { "action", "tenant", "password" }) keys.Remove(k);
            string text = keys.ToJsonString();
            s.Calls.Add(new JsonObject
            {
                ["id"] = s.Calls.Count == 0 ? 1 : (long)s.Calls[^1]["id"]! + 1, ["utc"] = DateTime.UtcNow.Ticks, ["at"] = DateTime.Now.ToString("HH:mm:ss", IC),
                ["module"] = req["action"]?.ToString() ?? "", ["verb"] = req["op"]?.ToString() ?? "", ["name"] = S(session?.User, "name"),
                ["sql"] = text.Length > 400 ? text[..400] + "…" : text,
            });
            s.Calls[^1]["title"] = S(s.Calls[^1], "module") + (S(s.Calls[^1], "verb").Length > 0 ? " · " + S(s.Calls[^1], "verb") : "");
            if (s.Calls.Count > 300) s.Calls.RemoveAt(0);
        }

        static JsonObject SqlMon(Call c)
        {
            Owner(c);
            var s = c.Store;
            string op = c.Str("op");
            if (op == "detail")
            {
                var q = s.Calls.FirstOrDefault(x => S(x, "id") == c.Str("id")) ?? throw new Refusal(400, "That query is gone from the buffer.");
                return new JsonObject
                {
                    ["title"] = S(q, "title"), ["good"] = true, ["body"] = S(q, "sql"),
                    ["lines"] = Arr(new[] { ("At", "at"), ("User", "name"), ("Action", "module"), ("Op", "verb") }.Select(l => (JsonNode)new JsonObject { ["label"] = l.Item1, ["value"] = S(q, l.Item2) })),
                };
            }
            if (op is not ("snap" or "lite")) throw new Refusal(400, "Unknown sqlmon op: " + op);
            long now = DateTime.UtcNow.Ticks;
            var minute = s.Calls.Where(x => now - (long)x["utc"]! < TimeSpan.TicksPerMinute).ToList();
            double load = File.Exists("/proc/loadavg") ? double.Parse(File.ReadAllText("/proc/loadavg").Split(' ')[0], IC) : 0;
            var r = new JsonObject
            {
                ["ts"] = DateTime.Now.ToString("HH:mm:ss", IC), ["lite"] = op == "lite",
                ["active_queries"] = 1, ["recent_queries"] = s.Calls.Count, ["total_threads"] = System.Diagnostics.Process.GetCurrentProcess().Threads.Count,
                ["cpu"] = new JsonObject { ["pct"] = Math.Min(100, Math.Round(100 * load / Environment.ProcessorCount)), ["load"] = load, ["cores"] = Environment.ProcessorCount },
                ["sql"] = new JsonObject { ["pct"] = Math.Min(100, minute.Count), ["running"] = 1, ["qps"] = Math.Round(minute.Count / 60.0, 2), ["connected"] = minute.Select(x => S(x, "name")).Distinct().Count() },
            };
            if (op == "snap")
            {
                r["queries"] = Arr(s.Calls.AsEnumerable().Reverse().Take(100).Select(x => (JsonNode)x.DeepClone().AsObject().Also(o =>
                {
                    o["slug"] = s.Tenant; o["live"] = ReferenceEquals(x, s.Calls[^1]);
                    o["sql_short"] = S(x, "sql").Length > 80 ? S(x, "sql")[..80] + "…" : S(x, "sql");
                    // The row as the monitor's detail reads it: the company, then who ran what, where.
                    o["name"] = S(s.Company, "name"); o["user"] = S(x, "name"); o["host"] = "127.0.0.1"; o["db"] = "stand-in store";
                    o["why"] = S(x, "title"); o["caller"] = "desktop_api.php " + S(x, "module"); o["command"] = "Query"; o["state"] = "done"; o["time"] = "0";
                })));
                r["tenants"] = new JsonArray(new JsonObject { ["slug"] = s.Tenant, ["name"] = S(s.Company, "name"), ["db"] = "stand-in store", ["running"] = 1, ["recent"] = minute.Count, ["sleeping"] = 0 });
            }
            return r;
        }

        // The SMS log: the texts in im_messages (sent by the office or received) and the gateway checks
        // (sms_heartbeats), newest first. Ids say the table: m<id> a text, h<id> a check.
        static IEnumerable<JsonObject> SmsLog(Store s) =>
            s.Rows("im_messages").Select(m => new JsonObject
            {
                ["id"] = "m" + Store.Id(m), ["slug"] = S(m, "direction") == "in" ? "reply" : "message", ["body"] = S(m, "body"),
                ["to_number"] = S(m, "direction") == "in" ? S(s.Company, "phone") : S(m, "phone"), ["from_number"] = S(m, "direction") == "in" ? S(m, "phone") : S(s.Company, "phone"),
                ["created_at"] = S(m, "date"), ["sent_at"] = S(m, "date"), ["status"] = S(m, "direction") == "in" ? "inbound" : "sent",
            }).Concat(s.Rows("sms_heartbeats").Select(h => new JsonObject
            {
                ["id"] = "h" + Store.Id(h), ["slug"] = "heartbeat", ["body"] = "Gateway check by " + S(h, "by"), ["to_number"] = S(s.Company, "phone"),
                ["from_number"] = S(s.Company, "phone"), ["created_at"] = S(h, "date"), ["sent_at"] = S(h, "date"), ["status"] = "delivered",
            })).Select(r => r.Also(o => o["tenant"] = s.Tenant)).OrderByDescending(r => S(r, "sent_at"));

        static JsonObject SmsMon(Call c)
        {
            var s = c.Store;
            switch (c.Str("op"))
            {
                case "list":
                    return new JsonObject { ["rows"] = Arr(SmsLog(s).Take(200)) };
                case "heartbeat":
                    s.Insert("sms_heartbeats", new JsonObject { ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC), ["by"] = S(c.Session!.User, "name") });
                    return new JsonObject { ["state"] = "delivered" };
                case "detail":
                    var row = SmsLog(s).FirstOrDefault(r => S(r, "id") == c.Str("id")) ?? throw new Refusal(400, "There is no text " + c.Str("id") + " in the log.");
                    row["gateway_state"] = S(row, "status");
                    row["gateway_response_code"] = 200;
                    row["gateway_response_snippet"] = "accepted by the stand-in gateway";
                    return new JsonObject { ["row"] = row };
                default:
                    throw new Refusal(400, "Unknown smsmon op: " + c.Str("op"));
            }
        }

        // The email monitor: the office's mail (the mail table) as one box; received mail is inbound, sent
        // mail of the last 48 hours delivered. The stand-in delivers at once, so nothing waits in the queue.
        static JsonObject EmRow(Store s, JsonObject m, bool inbound) => new()
        {
            ["id"] = Store.Id(m), ["src"] = "job", ["slug"] = "office", ["dir"] = inbound ? "in" : "out", ["ok"] = true, ["time"] = S(m, "date"),
            ["company"] = S(s.Company, "name"), ["who"] = inbound ? (S(m, "from_name").Length > 0 ? S(m, "from_name") : S(m, "from")) : S(m, "to"), ["subj"] = S(m, "subject"),
        };

        static JsonObject EmailMon(Call c)
        {
            Owner(c);
            var s = c.Store;
            string since = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd", IC);
            switch (c.Str("op"))
            {
                case "snap":
                    if (c.Str("box") is not ("" or "all" or "office")) throw new Refusal(400, "No mailbox " + c.Str("box") + ".");
                    var mail = s.Rows("mail").OrderByDescending(m => S(m, "date")).ToList();
                    return new JsonObject
                    {
                        ["ts"] = DateTime.Now.ToString("HH:mm:ss", IC), ["queue_count"] = 0,
                        ["boxes"] = new JsonArray(new JsonObject { ["slug"] = "office", ["name"] = S(s.Company, "email") }),
                        ["inbound"] = Arr(mail.Where(m => S(m, "folder") == "inbox").Take(50).Select(m => (JsonNode)EmRow(s, m, true))),
                        ["outbound"] = new JsonArray(),
                        ["delivered"] = Arr(mail.Where(m => S(m, "folder") == "sent" && string.CompareOrdinal(S(m, "date"), since) >= 0).Select(m => (JsonNode)EmRow(s, m, false))),
                    };
                case "purge_stuck":
                    return new JsonObject { ["message"] = "No mail has been stuck for 24 hours." };
                case "purge":
                    throw new Refusal(400, "That message is not in the queue: it was delivered.");
                default:
                    throw new Refusal(400, "Unknown emailmon op: " + c.Str("op"));
            }
        }

        static JsonObject Mail(Call c) => c.Store.Find("mail", c.Long("id")) ?? throw new Refusal(400, "That message is no longer there.");

        static JsonObject MailCard(JsonObject m, string dir, string who) => new()
        {
            ["ok"] = true, ["message"] = "", ["subject"] = S(m, "subject"), ["from"] = who, ["dir"] = dir, ["time"] = S(m, "date"), ["body"] = S(m, "body"),
        };

        // A pull announces the received mail that came in since the last pull ("SPEAK:" makes the app say so).
        static JsonObject EmailPull(Call c)
        {
            Owner(c);
            var s = c.Store;
            long seen = (long?)s.Company["mail_pulled"] ?? 0;
            var fresh = s.Rows("mail").Where(m => S(m, "folder") == "inbox" && Store.Id(m) > seen).ToList();
            if (fresh.Count == 0) return new JsonObject { ["ok"] = true, ["message"] = "No new mail." };
            s.Company["mail_pulled"] = fresh.Max(Store.Id);
            return new JsonObject { ["ok"] = true, ["message"] = "SPEAK:" + fresh.Count + (fresh.Count == 1 ? " new message." : " new messages.") };
        }

        // The refund page's receipt (MainWindow.BookingsDeskDetail.cs): a sent mail to the address typed.
        static JsonObject FinishEmails(Call c)
        {
            string to = c.Str("to");
            if (!to.Contains('@')) throw new Refusal(400, (to.Length > 0 ? to : "An empty address") + " is not an email address.");
            var inv = c.Store.Find("invoices", c.Long("id")) ?? throw new Refusal(400, "There is no invoice " + c.Str("id") + ".");
            string amount = double.TryParse(c.Str("refund_amount"), NumberStyles.Float, IC, out var a) ? a.ToString("0.00", IC) : c.Str("refund_amount");
            c.Store.Insert("mail", new JsonObject
            {
                ["folder"] = "sent", ["from"] = S(c.Store.Company, "email"), ["to"] = to, ["subject"] = "Your refund receipt", ["is_read"] = 1,
                ["body"] = $"We refunded ${amount} ({c.Str("refund_method")}) on invoice {(S(inv, "number").Length > 0 ? S(inv, "number") : S(inv, "id"))}.",
                ["date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", IC),
            });
            return new JsonObject();
        }

        // ---------- system monitor ----------

        // The machine the stand-in runs on, as the monitor board reads it (MainWindow.SysmonMaintenance.cs ApplySystemInfo,
        // MainWindow.SmsRowsSysmonInfo.cs PaintInfo). Linux facts come from /proc; elsewhere they are left out.
        static JsonObject Sysmon(Call c)
        {
            Owner(c);
            string op = c.Str("op").Length > 0 ? c.Str("op") : "info";
            var me = System.Diagnostics.Process.GetCurrentProcess();
            if (op == "stress")
            {
                int secs = (int)Math.Clamp(c.Long("seconds"), 1, 5);
                var end = DateTime.UtcNow.AddSeconds(secs);
                int n = c.Str("mode") == "cpu" ? Environment.ProcessorCount : 1;
                Parallel.For(0, n, _ => { while (DateTime.UtcNow < end) Math.Sqrt(DateTime.UtcNow.Ticks); });
                return new JsonObject { ["mode"] = c.Str("mode"), ["seconds"] = secs, ["threads"] = n };
            }
            var drive = new DriveInfo(AppContext.BaseDirectory);
            if (op == "info")
                return new JsonObject
                {
                    ["info"] = new JsonObject
                    {
                        ["hostname"] = Environment.MachineName, ["http_host"] = c.Store.BaseUrl, ["server_addr"] = "127.0.0.1",
                        ["https"] = false, ["remote_addr"] = "127.0.0.1", ["cpu_cores"] = Environment.ProcessorCount,
                        ["ips"] = new JsonArray("127.0.0.1"), ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                        ["app_path"] = AppContext.BaseDirectory, ["server_software"] = "WelriNex stand-in (.NET " + Environment.Version + ")",
                    },
                };
            if (op != "metrics") throw new Refusal(400, "Unknown sysmon op: " + op);
            var m = new JsonObject
            {
                ["ts"] = DateTime.Now.ToString("HH:mm:ss", IC),
                ["cpu_cores"] = Environment.ProcessorCount,
                ["uptime_sec"] = Environment.TickCount64 / 1000,
                ["disk"] = new JsonObject
                {
                    ["total"] = drive.TotalSize, ["free"] = drive.AvailableFreeSpace, ["used"] = drive.TotalSize - drive.AvailableFreeSpace,
                    ["pct"] = drive.TotalSize > 0 ? Math.Round(100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize, 1) : 0,
                },
                ["php_mem"] = new JsonObject { ["usage"] = me.WorkingSet64, ["peak"] = me.PeakWorkingSet64, ["limit"] = "none" },
            };
            if (File.Exists("/proc/loadavg"))
            {
                var l = File.ReadAllText("/proc/loadavg").Split(' ');
                m["load"] = new JsonObject { ["1"] = double.Parse(l[0], IC), ["5"] = double.Parse(l[1], IC), ["15"] = double.Parse(l[2], IC) };
            }
            if (File.Exists("/proc/meminfo"))
            {
                var kb = File.ReadAllLines("/proc/meminfo").Select(x => x.Split(':')).ToDictionary(x => x[0], x => long.Parse(x[1].Trim().Split(' ')[0], IC) * 1024);
                long total = kb["MemTotal"], used = total - kb.GetValueOrDefault("MemAvailable");
                m["mem"] = new JsonObject { ["total"] = total, ["used"] = used, ["pct"] = Math.Round(100.0 * used / total, 1), ["swap_total"] = kb.GetValueOrDefault("SwapTotal"), ["swap_used"] = kb.GetValueOrDefault("SwapTotal") - kb.GetValueOrDefault("SwapFree") };
            }
            // Each core's busy share since boot (/proc/stat: user nice system idle iowait ...).
            if (File.Exists("/proc/stat"))
                m["cores"] = Arr(File.ReadAllLines("/proc/stat").Where(x => x.StartsWith("cpu") && char.IsDigit(x[3])).Select(x =>
                {
                    var f = x.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    double all = f.Skip(1).Take(8).Sum(v => double.Parse(v, IC)), idle = double.Parse(f[4], IC) + double.Parse(f[5], IC);
                    return (JsonNode)new JsonObject { ["id"] = f[0][3..], ["pct"] = all > 0 ? Math.Round(100 * (all - idle) / all, 1) : 0 };
                }));
            m["processes"] = new JsonObject
            {
                ["rows"] = new JsonArray(new JsonObject
                {
                    ["pid"] = me.Id, ["name"] = me.ProcessName, ["user"] = Environment.UserName,
                    ["cpu"] = Math.Round(me.TotalProcessorTime.TotalSeconds, 1), ["rss"] = me.WorkingSet64, ["cmd"] = Environment.CommandLine,
                }),
                ["note"] = "Only the stand-in's own process is listed.",
            };
            return m;
        }

        // ---------- updates ----------

        static int[] Ver(string v) => v.Split('-')[^1].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0]).Take(3).ToArray();

        static IEnumerable<JsonObject> Releases(Store s) => s.Rows("releases")
            .OrderByDescending(r => Ver(S(r, "version"))[0]).ThenByDescending(r => Ver(S(r, "version"))[1]).ThenByDescending(r => Ver(S(r, "version"))[2]);

        static JsonObject Feed(Call c)
        {
            var latest = Releases(c.Store).FirstOrDefault() ?? throw new Refusal(404, "No release is published.");
            return new JsonObject
            {
                ["channel"] = "alpha-" + S(latest, "version"),
                ["version"] = S(latest, "version"),
                ["built"] = S(latest, "built"),
                ["notes"] = S(latest, "notes"),
                ["url"] = c.Store.BaseUrl + "downloads/" + S(latest, "file"),
                ["bytes"] = latest["size"]?.DeepClone(),
                ["changelog"] = Arr(Releases(c.Store).Select(r => (JsonNode)new JsonObject
                {
                    ["version"] = "alpha-" + S(r, "version"), ["built"] = S(r, "built"), ["items"] = r["items"]?.DeepClone() ?? new JsonArray(),
                })),
            };
        }

        static JsonObject DownloadBuild(Call c)
        {
            string file = Uri.UnescapeDataString(c.Path["downloads/".Length..]);
            var r = c.Store.Rows("releases").FirstOrDefault(x => S(x, "file") == file) ?? throw new Refusal(404, "No such download: " + file);
            var head = System.Text.Encoding.ASCII.GetBytes((S(r, "header").Length > 0 ? S(r, "header") : "MZ") + " WelriNex " + S(r, "version") + "\n");
            var bytes = new byte[Math.Max(head.Length, (long?)r["size"] ?? 0)];
            head.CopyTo(bytes, 0);
            return new JsonObject { ["file_base64"] = Convert.ToBase64String(bytes) };
        }

        static JsonObject BackupState(Call c)
        {
            var run = LastRun(c.Store);
            string state = run == null ? "idle" : State(run);
            var last = c.Store.Rows("backup_restores").LastOrDefault();
            return new JsonObject
            {
                ["running"] = state == "running",
                ["locked"] = state == "running",
                ["auto"] = B(c.Store.Company["backup_auto"]),
                ["message"] = run == null ? "" : (S(run, "mode") == "quick" ? "Quick backup " : "Backup ") + (state == "done" ? "finished: " + S(run, "zip") : state) + ".",
                ["run"] = new JsonObject { ["harmony_running"] = false, ["restored"] = last == null ? "" : S(last, "file") },
                ["backups"] = Arr(Ready(c.Store).Select(b => (JsonNode)new JsonObject { ["name"] = S(b, "name"), ["size"] = b["size"]?.DeepClone() })),
            };
        }
    }
}

public static partial class Routes
{
    static void AddAdmin()
    {
        foreach (var kv in Actions.AdminDesk.RouteHandlers) All[kv.Key] = kv.Value;
    }
}
